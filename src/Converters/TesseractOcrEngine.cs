/*
 * Runs a local Tesseract executable on one page image at a time and returns the recognized text,
 * or an empty string when no engine exists or any step fails. Detect searches a fixed list of
 * locations, and OcrService keeps the result lazily so all callers share one engine. Each
 * Recognize call writes the page to its own temporary folder, starts the process, waits up to two
 * minutes, reads the text file that Tesseract writes next to the output base name, and then
 * deletes the folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using TelvaRia.Core;

namespace TelvaRia.Converters
{
    // 本地 Tesseract OCR：随包携带 tools/tesseract 时（或从系统安装路径调
    // 用）把扫描件/图片型 PDF 的页面图像识别成可编辑文字，
    // 不联网。没有引擎时返回空文字。
    public sealed class TesseractOcrEngine : IOcrEngine
    {
        private readonly string _exePath;
        private readonly string _tessdataDir;
        private readonly string _languages;

        public string Name { get { return "本地 Tesseract OCR"; } }
        /// <summary>
        /// An engine built with a null path, as Detect does when nothing is found, reports
        /// unavailable, and Recognize then returns an empty string.
        /// </summary>
        public bool IsAvailable { get { return _exePath != null; } }

        public TesseractOcrEngine(string exePath, string tessdataDir, string languages)
        {
            _exePath = exePath;
            _tessdataDir = tessdataDir;
            _languages = languages;
        }

        public string Recognize(Bitmap page)
        {
            if (!IsAvailable) return "";
            // Each call gets a fresh folder named from 8 hex characters of a new GUID, so
            // concurrent pages do not share files.
            var dir = Path.Combine(FileHelper.TempDirectory, "ocr_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            try
            {
                var img = Path.Combine(dir, "page.png");
                File.WriteAllBytes(img, ImageService.BitmapToPng(page));
                // Tesseract appends .txt to this base name, which is why the result is read from
                // output + ".txt".
                var output = Path.Combine(dir, "result");

                // Paths are quoted so folders with spaces work; _languages is passed as a single
                // value, e.g. chi_sim+eng.
                var arguments = "\"" + img + "\" \"" + output + "\" -l " + _languages + " --psm 6"; // psm 6：单块统一正文
                if (!string.IsNullOrEmpty(_tessdataDir))
                    arguments += " --tessdata-dir \"" + _tessdataDir + "\"";

                var startInfo = new ProcessStartInfo(_exePath, arguments);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                using (var process = Process.Start(startInfo))
                {
                    // The console output is read and discarded; the recognized text comes only
                    // from the .txt file. Both streams drain in the background, so a full pipe
                    // cannot block the process and the wait below keeps its timeout.
                    process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEndAsync();
                    // 120000 ms is two minutes; after a timeout the process is killed and the code
                    // still checks for a text file.
                    if (!process.WaitForExit(120000))
                    {
                        try { process.Kill(); } catch { }
                        LogService.Instance.Warn("OCR 单页超时，已跳过该页文字识别。");
                    }
                }

                var txt = output + ".txt";
                if (!File.Exists(txt)) return "";
                // The output is read as UTF-8 and trimmed of surrounding whitespace and newlines.
                return File.ReadAllText(txt, Encoding.UTF8).Trim();
            }
            catch (Exception ex)
            {
                LogService.Instance.Warn("本地 OCR 调用失败：" + ex.Message);
                return "";
            }
            finally
            {
                // Cleanup errors are ignored so they cannot replace the returned text.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            }
        }

        // 在程序目录 tools/、环境变量、系统安装路径里探测 tesseract；
        // tessdata 优先用随包里的，方便「把 tessdata/chi_sim.traineddata 拷进程序目录就能用」。
        public static TesseractOcrEngine Detect()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var candidates = new[]
            {
                Environment.GetEnvironmentVariable("RALSARIO_TESSERACT"),
                Path.Combine(baseDir, "tools", "tesseract", "tesseract.exe"),
                Path.Combine(baseDir, "tools", "Tesseract-OCR", "tesseract.exe"),
                Path.Combine(baseDir, "tools", "tesseract.exe"),
                @"C:\Program Files\Tesseract-OCR\tesseract.exe",
                @"C:\Program Files (x86)\Tesseract-OCR\tesseract.exe"
            };
            // The first candidate that exists wins, so the environment variable overrides the
            // bundled folders, which in turn override the two standard install directories.
            foreach (var exe in candidates)
            {
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) continue;
                var toolDir = Path.GetDirectoryName(exe);
                var tessdata = Path.Combine(toolDir, "tessdata");
                if (!Directory.Exists(tessdata)) tessdata = null;   // 依赖系统自身的 tessdata 环境变量
                // Chinese plus English is used only when the bundled tessdata holds the Chinese
                // model; otherwise, including when tessdata is null, English only.
                var langs = tessdata != null && File.Exists(Path.Combine(tessdata, "chi_sim.traineddata"))
                    ? "chi_sim+eng" : "eng";
                return new TesseractOcrEngine(exe, tessdata, langs);
            }
            // When nothing is found, an unavailable engine is returned rather than null, so
            // callers need no null check.
            return new TesseractOcrEngine(null, null, "eng");
        }
    }

    /// <summary>OCR 引擎：把一页图像识别成文字。</summary>
    public interface IOcrEngine
    {
        string Name { get; }
        bool IsAvailable { get; }
        string Recognize(Bitmap page);
    }

    public static class OcrService
    {
        /// <summary>
        /// Detection runs once, on first use of Engine; Lazy's default mode makes concurrent first
        /// calls share one result, and an engine installed later is not seen until the process
        /// restarts.
        /// </summary>
        private static readonly Lazy<IOcrEngine> LazyEngine = new Lazy<IOcrEngine>(() => TesseractOcrEngine.Detect());

        public static IOcrEngine Engine { get { return LazyEngine.Value; } }
        public static bool IsAvailable { get { return Engine.IsAvailable; } }

        public static string StatusText
        {
            get
            {
                // Tells users where to place the portable engine and what output they get without
                // it.
                if (!IsAvailable)
                    return "未检测到本地 OCR 引擎。请把 Tesseract 便携版放到程序目录 tools\\tesseract\\ " +
                           "（含 tessdata\\chi_sim.traineddata），" +
                           "即可离线识别扫描件文字；当前会输出「图片型 Word」，页面图像完整保留、文字暂不可编辑。";
                return "已检测到本地 OCR 引擎：" + Engine.Name +
                           "（全程离线）";
            }
        }

        public static string Recognize(Bitmap page)
        {
            if (!IsAvailable) return "";
            return Engine.Recognize(page);
        }
    }
}
