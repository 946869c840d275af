/*
 * Keeps a small key/value settings store in memory and persists it to a settings.ini file under
 * the user's application-data folder. Load replaces the in-memory dictionary from the file by
 * parsing key=value lines. Set updates one key and immediately rewrites the whole file. All
 * dictionary access goes through one lock, and read or write failures are logged as warnings
 * instead of thrown, so a settings problem does not stop the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TelvaRia.Core
{
    // 本地配置（仅写 %AppData%，不联网）
    public static class AppSettings
    {
        /// <summary>
        /// Guards Values for Get, Set and Load; Save takes no lock of its own and is only called
        /// from Set, which already holds it.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public static string DataDirectory
        {
            get
            {
                // Evaluated on every access, so the folder is re-created if it was deleted. A
                // failed create is swallowed and the path is still returned, which leaves the
                // later file access to fail and be logged.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelvaRia");
                if (!Directory.Exists(dir))
                {
                    try { Directory.CreateDirectory(dir); }
                    catch { }
                }
                return dir;
            }
        }

        private static string ConfigFile
        {
            get { return Path.Combine(DataDirectory, "settings.ini"); }
        }

        public static string OutputDirectory
        {
            get
            {
                // An empty or whitespace value falls back to a fixed folder on the desktop. Set
                // stores null as "", so clearing the setting restores this default.
                string d = Get("OutputDirectory");
                if (!string.IsNullOrWhiteSpace(d)) { return d; }
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                return Path.Combine(desk, "示例工坊PDF工具箱输出");
            }
            set { Set("OutputDirectory", value); }
        }

        public static string LastCategory
        {
            // Get returns null only for a missing key, so a key saved as an empty string yields ""
            // here, not the default.
            get { return Get("LastCategory") ?? "转 PDF"; }
            set { Set("LastCategory", value); }
        }

        public static string Get(string key)
        {
            lock (Sync)
            {
                string value;
                return Values.TryGetValue(key, out value) ? value : null;
            }
        }

        public static void Set(string key, string value)
        {
            lock (Sync)
            {
                // Null is stored as an empty string so that Save can call Replace on every value.
                Values[key] = value ?? string.Empty;
                Save();
            }
        }

        public static void Load()
        {
            lock (Sync)
            {
                // The dictionary is cleared before reading, so a missing or unreadable file leaves
                // no settings rather than stale ones.
                Values.Clear();
                try
                {
                    if (!File.Exists(ConfigFile)) { return; }
                    foreach (string line in File.ReadAllLines(ConfigFile, Encoding.UTF8))
                    {
                        if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) { continue; }
                        // Splits at the first '=', so a value may itself contain '='. idx <= 0
                        // skips lines with no key. For example, "a=b=c" gives key "a" and value
                        // "b=c". A later duplicate key overwrites an earlier one.
                        int idx = line.IndexOf('=');
                        if (idx <= 0) { continue; }
                        Values[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                    }
                }
                catch (Exception ex)
                {
                    LogService.Instance.Warn("读取本地配置失败（已忽略）：" + ex.Message);
                }
            }
        }

        private static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# 示例工坊全能 PDF 工具箱 本地配置（不涉及网络）");
                foreach (KeyValuePair<string, string> kv in Values)
                {
                    // Line breaks inside a value become spaces because Load reads one entry per
                    // line.
                    sb.Append(kv.Key).Append('=').AppendLine(kv.Value.Replace("\r", " ").Replace("\n", " "));
                }
                File.WriteAllText(ConfigFile, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogService.Instance.Warn("保存本地配置失败（已忽略）：" + ex.Message);
            }
        }
    }
}
