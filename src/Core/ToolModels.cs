/*
 * Describes tools and their requests. ToolItem carries a tool's metadata, accepted extensions,
 * parameter definitions and its Execute delegate, and ParameterDef describes one user option and
 * its control kind. ToolRequest carries the files, output folder, option strings and JobContext
 * into the tool. Its typed getters all go through Get and fall back to a default when a value is
 * missing, blank or unparseable.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelvaRia.Core
{
    /// <summary>功能分类（与主窗口左侧菜单按钮的 Tag 同名）。</summary>
    public enum ToolCategory { ToPdf, FromPdf, PageTools, Security }

    /// <summary>参数类型（决定参数窗口里用哪种控件）。</summary>
    public enum ParamKind { Text, Number, Choice, Check, Password }

    /// <summary>功能的执行入口：处理请求，返回生成的文件列表。</summary>
    public delegate List<string> ToolAction(ToolRequest request);

    /// <summary>参数定义。</summary>
    public sealed class ParameterDef
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string DefaultValue { get; set; }
        public string Hint { get; set; }
        public ParamKind Kind { get; set; }
        public string[] Choices { get; set; }

        public static ParameterDef Text(string key, string label, string def, string hint = "") { return new ParameterDef { Key = key, Label = label, DefaultValue = def, Hint = hint, Kind = ParamKind.Text }; }
        public static ParameterDef Number(string key, string label, string def, string hint = "") { return new ParameterDef { Key = key, Label = label, DefaultValue = def, Hint = hint, Kind = ParamKind.Number }; }
        public static ParameterDef Choice(string key, string label, string def, string[] choices, string hint = "") { return new ParameterDef { Key = key, Label = label, DefaultValue = def, Hint = hint, Kind = ParamKind.Choice, Choices = choices }; }
        /// <summary>
        /// Check defaults are stored as "True"/"False", a spelling that GetBool reads back
        /// correctly.
        /// </summary>
        public static ParameterDef Check(string key, string label, bool def, string hint = "") { return new ParameterDef { Key = key, Label = label, DefaultValue = def ? "True" : "False", Hint = hint, Kind = ParamKind.Check }; }
        /// <summary>
        /// Password parameters always default to an empty string.
        /// </summary>
        public static ParameterDef Password(string key, string label, string hint = "") { return new ParameterDef { Key = key, Label = label, DefaultValue = "", Hint = hint, Kind = ParamKind.Password }; }
    }

    /// <summary>功能请求。Options 为用户设置的参数。</summary>
    public sealed class ToolRequest
    {
        public List<string> Files { get; set; }
        public string OutputDirectory { get; set; }
        public Dictionary<string, string> Options { get; set; }
        public JobContext Context { get; set; }

        public string Get(string key, string def = "")
        {
            string v;
            // Missing keys, a null Options map and whitespace-only values all return def. Present
            // values are trimmed, but def is returned exactly as given.
            if (Options != null && Options.TryGetValue(key, out v) && !string.IsNullOrWhiteSpace(v))
                return v.Trim();
            return def;
        }

        public int GetInt(string key, int def)
        {
            int v;
            // When the key is missing, the default is formatted and parsed back. A value like
            // "12.5" or "abc" fails int.TryParse and yields def.
            return int.TryParse(Get(key, def.ToString()), out v) ? v : def;
        }

        public double GetDouble(string key, double def)
        {
            double v;
            // Parsing uses the invariant culture, so option values must use '.' as the decimal
            // point, e.g. "1.5"; the default is written the same way.
            return double.TryParse(Get(key, def.ToString(System.Globalization.CultureInfo.InvariantCulture)), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : def;
        }

        public bool GetBool(string key, bool def)
        {
            // The check is case-insensitive: only "true", "1", "是" and "yes" mean true, so "no",
            // "0" or any other text is false. A missing key maps def through "True"/"False", so it
            // is returned unchanged.
            string s = Get(key, def ? "True" : "False").ToLowerInvariant();
            return s == "true" || s == "1" || s == "是" || s == "yes";
        }
    }

    /// <summary>功能项。</summary>
    public sealed class ToolItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ToolCategory Category { get; set; }
        public string[] Extensions { get; set; }
        public bool AllowMultiple { get; set; }
        public bool RequireMultiple { get; set; }
        public bool SingleOutputForAll { get; set; }
        public string DefaultExtension { get; set; }
        public ParameterDef[] Parameters { get; set; }
        public ToolAction Execute { get; set; }

        public string CategoryName
        {
            get
            {
                switch (Category)
                {
                    case ToolCategory.ToPdf: return "转 PDF";
                    case ToolCategory.FromPdf: return "PDF 转出";
                    case ToolCategory.PageTools: return "页面工具";
                    // The default case covers Security and any value outside the enum.
                    default: return "安全工具";
                }
            }
        }

        public bool Accepts(string path)
        {
            // A tool with a null or empty extension list accepts every path.
            if (Extensions == null || Extensions.Length == 0) return true;
            string ext = Path.GetExtension(path);
            // With a list present, a path without an extension is rejected. Otherwise the dotted
            // extension is compared against each candidate, ignoring case.
            if (string.IsNullOrEmpty(ext)) return false;
            ext = ext.ToLowerInvariant();
            foreach (var candidate in Extensions)
                if (candidate.ToLowerInvariant() == ext) return true;
            return false;
        }
    }
}
