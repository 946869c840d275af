/*
 * Converts legacy Office files to PDF by running a local soffice executable headless, one process
 * per file. The executable path is found once and cached through a Lazy. Each conversion works in
 * its own temporary folder, which holds a private user profile and the output directory. After the
 * process exits or is stopped on timeout, the single PDF produced is moved to the requested output
 * path and the temporary folder is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TelvaRia.Core;

namespace TelvaRia.Converters
{
    // 老版二进制格式（doc / xls / ppt）→ PDF：调用随包的 LibreOffice 便携版
    // （soffice --headless，本地进程，不联网）。
    public static class LibreOfficeBridge
    {
        /// <summary>
        /// This text is appended to both the "not found" error and the "no PDF produced" error.
        /// </summary>
        private const string PlaceHint = "请把 LibreOffice 便携版解压到程序目录 tools\\LibreOfficePortable\\ 后重试，" +
                                         "或先用 Office / WPS 把文件另存为 docx / xlsx / pptx 再转换。";

        // 单个文件最长 5 分钟
        private const int TimeoutMs = 300000;

        /// <summary>
        /// Detection runs once, on first use, like OcrService; a converter placed later is only
        /// seen after a restart.
        /// </summary>
        private static readonly Lazy<string> LazyExe = new Lazy<string>(Detect);

        /// <summary>
        /// Reading this property triggers detection the first time it is used.
        /// </summary>
        public static bool IsAvailable { get { return LazyExe.Value != null; } }

        /// <summary>
        /// Throws InvalidOperationException if no executable was found, or if no non-empty PDF
        /// appears in the output folder.
        /// </summary>
        public static void ConvertToPdf(string input, string output, JobContext ctx)
        {
            var exe = LazyExe.Value;
            if (exe == null)
                throw new InvalidOperationException("未检测到老格式便携转换组件：" + PlaceHint);

            // Eight hex characters from a new Guid give each call its own folder, so parallel
            // conversions do not share output or profile directories.
            var dir = Path.Combine(FileHelper.TempDirectory, "lo_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
            try
            {
                // 独立的临时用户配置，首次运行和并行运行都不弹窗、不互相锁定
                var profile = new Uri(Path.Combine(dir, "profile")).AbsoluteUri;
                // The output folder and input path are wrapped in quotes so paths with spaces stay
                // one argument each.
                var arguments = "-env:UserInstallation=" + profile + " --headless --norestore --convert-to pdf --outdir \""
                                + outDir + "\" \"" + input + "\"";
                var startInfo = new ProcessStartInfo(exe, arguments);
                // The output streams can only be redirected when UseShellExecute is false.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                ctx.Say("正在用便携组件转换：" + Path.GetFileName(input));
                using (var process = Process.Start(startInfo))
                {
                    // 异步读掉控制台输出，避免缓冲区写满卡住进程
                    process.OutputDataReceived += delegate { };
                    // The empty handlers only drain the streams. Nothing that is read is kept.
                    process.ErrorDataReceived += delegate { };
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // If the process is still running after the timeout, it is killed and the code
                    // goes on. Whether any PDF exists is decided only by the directory check
                    // below.
                    if (!process.WaitForExit(TimeoutMs))
                    {
                        // A failed Kill, for example when the process has just exited, is ignored.
                        try { process.Kill(); } catch { }
                        ctx.Say("便携组件超过 " + TimeoutMs / 60000 + " 分钟未完成，已停止。");
                    }
                }

                // The output name is chosen by the converter, so the first PDF in the folder is
                // taken rather than a known name.
                var pdf = Directory.GetFiles(outDir, "*.pdf").FirstOrDefault();
                if (pdf == null || new FileInfo(pdf).Length == 0)
                    throw new InvalidOperationException("便携转换组件没有生成 PDF：请确认该文件能用 Office / WPS 正常打开；" + PlaceHint);
                // File.Move does not overwrite, so an existing output file is deleted first.
                if (File.Exists(output)) File.Delete(output);
                File.Move(pdf, output);
                ctx.Say("便携组件转换完成：" + Path.GetFileName(output));
            }
            finally
            {
                // Cleanup errors are swallowed, so a locked temporary file never hides the real
                // result or exception.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            }
        }

        // 环境变量优先，其次随包 tools\ 下的便携版，最后是常见安装目录
        private static string Detect()
        {
            // Candidates are checked in array order and the first existing file wins.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var candidates = new[]
            {
                Environment.GetEnvironmentVariable("RALSARIO_LIBREOFFICE"),
                Path.Combine(baseDir, "tools", "LibreOfficePortable", "App", "libreoffice", "program", "soffice.exe"),
                Path.Combine(baseDir, "tools", "libreoffice", "program", "soffice.exe"),
                @"C:\Program Files\LibreOffice\program\soffice.exe",
                @"C:\Program Files (x86)\LibreOffice\program\soffice.exe"
            };
            // Null or empty entries, such as an unset environment variable, are skipped before
            // File.Exists is called.
            return candidates.FirstOrDefault(exe => !string.IsNullOrEmpty(exe) && File.Exists(exe));
        }
    }
}
