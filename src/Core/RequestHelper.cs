/*
 * Provides extension methods over ToolRequest for tool implementations. Validate checks the input,
 * and NewOutput/NewOutputNamed build paths in the output directory. ForEachFile drives per-file
 * work with cancellation checks and progress. Done records each produced file in the request's
 * JobContext, so Context must be set before these helpers are used.
 */
using System;
using System.IO;
using TelvaRia.Pdf;

namespace TelvaRia.Core
{
    /// <summary>请求与输出路径的便捷扩展方法，让各功能文件专注业务逻辑。</summary>
    public static class RequestHelper
    {
        /// <summary>基于源文件名生成新的输出路径（输出目录由用户指定）。</summary>
        public static string NewOutput(this ToolRequest r, string sourcePath, string extension)
        {
            // The directory is created on every call, so callers need not prepare it.
            FileHelper.EnsureDirectory(r.OutputDirectory);
            return FileHelper.ChangeExtension(sourcePath, r.OutputDirectory, extension);
        }

        /// <summary>基于指定文件名生成输出路径。</summary>
        public static string NewOutputNamed(this ToolRequest r, string baseName, string extension)
        {
            FileHelper.EnsureDirectory(r.OutputDirectory);
            // The base name is sanitised before the extension is appended, and UniquePath then
            // settles the final path in the output directory.
            string name = FileHelper.SafeFileName(baseName) + extension;
            return FileHelper.UniquePath(Path.Combine(r.OutputDirectory, name));
        }

        /// <summary>登记输出文件并写入日志。</summary>
        public static void Done(this ToolRequest r, string outputPath)
        {
            // Null, empty or non-existent paths are ignored silently, so only files that actually
            // exist on disk reach JobResult.OutputFiles.
            if (string.IsNullOrEmpty(outputPath) || !File.Exists(outputPath)) return;
            r.Context.OutputFiles.Add(outputPath);
            r.Context.Say("完成 → " + outputPath);
        }

        /// <summary>校验输入：至少 min 个文件；可选扩展名白名单。</summary>
        public static void Validate(this ToolRequest r, int minFiles, params string[] extensions)
        {
            if (r.Files == null || r.Files.Count < minFiles)
                throw new ArgumentException(minFiles > 1 ? "此功能需要至少选择 " + minFiles + " 个文件，请先拖入文件。" : "请先拖入需要处理的文件。");
            foreach (var f in r.Files)
            {
                if (!File.Exists(f))
                    throw new FileNotFoundException("文件不存在：" + f, f);
                // Passing null for extensions skips the type check. Checking stops at the first
                // missing or rejected file.
                if (extensions != null)
                {
                    // Path.GetExtension keeps the leading dot, so candidates must be written like
                    // ".pdf". The comparison ignores case, and a file without an extension yields
                    // "", which matches no dotted candidate.
                    string e = Path.GetExtension(f).ToLowerInvariant();
                    bool ok = false;
                    foreach (var candidate in extensions)
                        if (candidate.ToLowerInvariant() == e) { ok = true; break; }
                    if (!ok) throw new ArgumentException("文件「" + Path.GetFileName(f) + "」的类型不支持此功能。");
                }
            }
        }

        /// <summary>用于打开 PDF 的密码（加密 PDF 必填）。</summary>
        public static string OpenPassword(this ToolRequest r) { return r.Get("OpenPassword"); }

        /// <summary>解析页码范围。</summary>
        public static int[] Pages(this ToolRequest r, string key, int maxPage)
        {
            // A missing option reaches PdfIO.ParsePageRange as "" via Get.
            return PdfIO.ParsePageRange(r.Get(key), maxPage);
        }

        /// <summary>逐个文件执行，统一进度与异常提示（含文件名）。遇到取消立即停止。</summary>
        public static void ForEachFile(this ToolRequest r, Action<string, int> action, string actionName)
        {
            // Expects Files to be non-null, as Validate checks. An empty list runs nothing.
            int n = r.Files.Count;
            for (int i = 0; i < n; i++)
            {
                // Cancellation is checked before each file, so a cancel takes effect at the latest
                // before the next file starts.
                r.Context.ThrowIfCancelled();
                string f = r.Files[i];
                // Progress is reported as step i + 1 of n before the file is processed. For
                // example, the second of three files reports 2/3 while it is still running.
                r.Context.Progress(i + 1, n, actionName + "：" + Path.GetFileName(f));
                try
                {
                    action(f, i);
                }
                catch (OperationCanceledException)
                {
                    // 取消照原样抛出，由 JobRunner 报告为「已取消」
                    throw;
                }
                catch (Exception ex)
                {
                    string msg = ExceptionHelper.Friendly(ex);
                    LogService.Instance.Error(Path.GetFileName(f) + " 处理失败：" + msg);
                    // Any other exception from the action is logged and rethrown as IOException
                    // naming the file. The first failure ends the loop and the
                    // original stays as InnerException.
                    throw new IOException("文件「" + Path.GetFileName(f) + "」处理失败：" + msg, ex);
                }
            }
        }
    }
}
