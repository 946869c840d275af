/*
 * Provides filesystem helpers used when producing output files: naming, directory creation, lock
 * checks, size formatting and opening Explorer. ChangeExtension ties several together. It takes
 * the input's base name, replaces characters that are invalid in file names, adds the new
 * extension in the output folder, and asks UniquePath for a name that does not collide with an
 * existing file. EnsureDirectory rethrows failures as an IOException with a readable message.
 * IsAdministrator, IsFileLocked and OpenFolder swallow errors and return a default or log instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace TelvaRia.Core
{
    public static class FileHelper
    {
        // 当前进程是否以管理员身份运行
        public static bool IsAdministrator()
        {
            try
            {
                // Any failure to read the current identity is treated as not being an
                // administrator.
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal pr = new WindowsPrincipal(id);
                    return pr.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        // 确保输出目录存在，创建失败时给出可读的错误
        public static void EnsureDirectory(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) { throw new ArgumentException("输出目录不能为空。"); }
            try
            {
                // Wrapped so the message names the directory that failed; the original exception
                // is kept as the InnerException.
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
            }
            catch (Exception ex)
            {
                throw new IOException("无法创建输出目录「" + dir + "」：" + ex.Message +
                    "。请更换一个可写的目录（例如桌面），或以管理员身份运行。", ex);
            }
        }

        // 清理文件名非法字符
        public static string SafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) { return "输出文件"; }
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                bool bad = false;
                // Each character found in InvalidChars becomes an underscore; on Windows, for
                // example, "a/b:c" becomes "a_b_c". If nothing remains after trimming, a fixed
                // default name is used.
                foreach (char b in InvalidChars) { if (c == b) { bad = true; break; } }
                sb.Append(bad ? '_' : c);
            }
            string clean = sb.ToString().Trim();
            if (clean.Length == 0) { return "输出文件"; }
            return clean;
        }

        public static string UniquePath(string fullPath)
        {
            if (!File.Exists(fullPath)) { return fullPath; }
            string dir = Path.GetDirectoryName(fullPath) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(fullPath);
            string ext = Path.GetExtension(fullPath);
            // Tries "name(1).ext", "name(2).ext" and so on. If report.pdf and report(1).pdf exist,
            // the result is report(2).pdf. Once 9999 numbered names are taken, it appends eight
            // hex characters from a new GUID instead.
            for (int i = 1; i < 10000; i++)
            {
                string candidate = Path.Combine(dir, name + "(" + i + ")" + ext);
                if (!File.Exists(candidate)) { return candidate; }
            }
            return Path.Combine(dir, name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
        }

        public static string ChangeExtension(string inputPath, string outputDir, string newExtension)
        {
            string baseName = Path.GetFileNameWithoutExtension(inputPath);
            return UniquePath(Path.Combine(outputDir, SafeFileName(baseName) + newExtension));
        }

        public static string FormatSize(long bytes)
        {
            // Units are powers of 1024. For example, 1536 bytes gives "1.5 KB" and 5,242,880 gives
            // "5.0 MB". "F1" uses the current culture's decimal separator.
            if (bytes < 1024) { return bytes + " B"; }
            if (bytes < 1024 * 1024) { return (bytes / 1024.0).ToString("F1") + " KB"; }
            // The 1024L literal keeps the gigabyte bound in long arithmetic.
            if (bytes < 1024L * 1024 * 1024) { return (bytes / 1024.0 / 1024.0).ToString("F1") + " MB"; }
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("F2") + " GB";
        }

        // 文件是否被其它进程独占
        public static bool IsFileLocked(string path)
        {
            try
            {
                // Opening for read/write with no sharing fails when another process has the file
                // open. IO and access errors count as locked, while any other exception, such as
                // an invalid path argument, counts as not locked.
                using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
            catch { return false; }
        }

        public static void OpenFolder(string dir, string selectFile = null)
        {
            try
            {
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
                // If the file exists, Explorer opens its folder and highlights it; otherwise it
                // just opens the folder. Both paths are quoted so that spaces survive.
                string arg = (!string.IsNullOrEmpty(selectFile) && File.Exists(selectFile))
                    ? "/select,\"" + selectFile + "\""
                    : "\"" + dir + "\"";
                Process.Start("explorer.exe", arg);
            }
            catch (Exception ex)
            {
                LogService.Instance.Warn("打开输出文件夹失败：" + ex.Message);
            }
        }

        // 临时目录
        public static string TempDirectory
        {
            get
            {
                // Unlike DataDirectory, creation errors here are not caught and reach the caller.
                string t = Path.Combine(Path.GetTempPath(), "TelvaRia");
                if (!Directory.Exists(t)) { Directory.CreateDirectory(t); }
                return t;
            }
        }

        private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars();
    }
}
