/*
 * Runs an offline end-to-end check of the converters, PDF services and windows, and returns a text
 * report. It writes sample inputs into a fresh timestamped folder: a BOM-prefixed UTF-8 text file
 * with a full-width-bracket Chinese name, a drawn PNG and a generated docx. Each check then runs
 * through the step delegate, which counts passes and failures without stopping. Later checks reuse
 * files produced by earlier ones through captured variables, so one early failure leaves them null
 * and makes dependent checks fail too. The report is also saved to LogPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using TelvaRia.Converters;
using TelvaRia.Pdf;

namespace TelvaRia.Core
{
    /// <summary>本地离线全功能自检（纯托管，不需要 Office/LibreOffice）。</summary>
    public static class SelfTest
    {
        /// <summary>
        /// The file name is fixed, so each run overwrites the previous report, while sample files
        /// go to a separate folder per run.
        /// </summary>
        public static string LogPath { get { return Path.Combine(FileHelper.TempDirectory, "selftest.log"); } }

        public static string Run()
        {
            var report = new StringBuilder();
            // Folder names have one-second resolution, so two runs in the same second share a
            // folder; CreateDirectory accepts an existing one.
            string dir = Path.Combine(FileHelper.TempDirectory, "selftest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(dir);
            int pass = 0, fail = 0;

            report.AppendLine("晨光全能 PDF 工具箱 v1.1.0 · 本地离线自检报告");
            report.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            report.AppendLine("素材目录：" + dir);
            report.AppendLine("------------------------------------------------------------");

            // Wraps each check: success increments pass and logs a pass line. Any exception
            // increments fail and records the friendly message plus the exception chain.
            Action<string, Action> step = delegate (string name, Action action)
            {
                try { action(); pass++; report.AppendLine("[通过] " + name); }
                catch (Exception ex)
                {
                    fail++;
                    report.AppendLine("[失败] " + name + " → " + ExceptionHelper.Friendly(ex));
                    Exception cur = ex; int guard = 0;
                    // guard++ < 4 allows four iterations: the outer exception and at most three
                    // inner ones.
                    while (cur != null && guard++ < 4)
                    {
                        report.AppendLine("        异常：" + cur.GetType().Name + "：" + cur.Message);
                        cur = cur.InnerException;
                    }
                }
            };

            // ===== 准备素材（全角括号、中文文件名、带 BOM 的 UTF-8）=====
            string txt = Path.Combine(dir, "测试（客户版）.txt");
            // Passing true writes a byte-order mark, so the text converter is given a BOM-prefixed
            // input.
            File.WriteAllText(txt, "晨光全能 PDF 工具箱 自检文本（全角括号）\r\n第二行：PDF 合并、拆分、压缩、水印。\r\nThird line: local offline processing only.", new UTF8Encoding(true));
            string png = Path.Combine(dir, "测试图片.png");
            // A 320×220 white bitmap with a rectangle and text is saved as PNG. It is used for
            // image conversion, the image watermark and the multi-image merge.
            using (var bmp = new Bitmap(320, 220))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.DrawRectangle(Pens.DarkBlue, 20, 20, 280, 180);
                    using (var f = new Font("Microsoft YaHei", 18, GraphicsUnit.Pixel))
                        g.DrawString("晨光测试图", f, Brushes.DarkBlue, 45, 90);
                }
                bmp.Save(png, ImageFormat.Png);
            }
            string docx = Path.Combine(dir, "自检文档.docx");
            var w = new DocxWriter();
            w.AddParagraph("晨光自检文档（中文 + 全角括号）");
            w.AddParagraph("第二段文字，用于验证纯托管 OOXML 解析。");
            // DocxWriter produces the docx here, so the Office conversion step needs no external
            // input file.
            w.Save(docx);

            // These hold outputs of earlier steps; each stays null if its producing step fails.
            string pdf = null, imagePdf = null, officePdf = null, encryptedPdf = null, multiPdf = null;

            // ===== 转 PDF =====
            step("TXT → PDF（UTF-8 BOM / 中文 / 全角括号）", delegate
            {
                var r = TextToPdf.Convert(Req(dir, txt));
                pdf = r[0]; AssertFile(pdf);
            });
            step("图片 → PDF（PNG 解码）", delegate
            {
                var r = ImageToPdf.Convert(Req(dir, png, "ImageMode", "每张图片单独生成 PDF"));
                imagePdf = r[0]; AssertFile(imagePdf);
            });
            step("多图合并为一个 PDF", delegate
            {
                // The same PNG passed three times yields the three pages that the later split,
                // extract, delete and reorder steps work on.
                var r = ImageToPdf.Convert(Req(dir, new[] { png, png, png }, "ImageMode", "多图合并为一个 PDF"));
                multiPdf = r[0]; AssertFile(multiPdf);
                if (PdfIO.PageCount(multiPdf) != 3) throw new Exception("合并页数应为 3");
            });
            step("Word docx → PDF（纯托管，不需要本机 Office）", delegate
            {
                var r = OfficeToPdf.Convert(Req(dir, docx));
                officePdf = r[0]; AssertFile(officePdf);
            });

            // ===== PDF 处理 =====
            step("PDF 信息读取（页数 / 尺寸）", delegate
            {
                PdfInfo info = PdfIO.ReadInfo(pdf);
                if (info.PageCount < 1) throw new Exception("页数为 0");
            });
            step("PDF 文字层解析（PdfPig）", delegate
            {
                string txtAll = PdfTextExtractor.ExtractAll(pdf);
                // Passes only if the extracted text layer contains Chinese characters written into
                // the source text.
                if (!txtAll.Contains("晨光")) throw new Exception("未提取到中文文字");
            });
            step("纯托管页面渲染（预览底座）", delegate
            {
                using (Bitmap bmp = PdfRenderer.Render(pdf, 1, 96))
                {
                    // Rendering page 1 at 96 DPI must give at least 100×100 pixels.
                    if (bmp.Width < 100 || bmp.Height < 100) throw new Exception("渲染尺寸异常");
                }
            });
            step("PDF → JPG 图片", delegate { AssertFile(PdfToImage.Convert(Req(dir, pdf, "ImageFormat", "JPG", "OutDpi", "120"))[0]); });
            step("PDF → PNG 图片", delegate { AssertFile(PdfToImage.Convert(Req(dir, pdf, "ImageFormat", "PNG", "OutDpi", "100"))[0]); });
            step("PDF 提取文字 → TXT", delegate { AssertFile(PdfToText.Convert(Req(dir, pdf))[0]); });
            step("PDF → Word docx", delegate { AssertFile(PdfToWord.Convert(Req(dir, pdf, "UseOcr", "False"))[0]); }); // 文字层文件不启 OCR
            step("扫描图片型 PDF → 图片型 Word（OCR 降级）", delegate { AssertFile(PdfToWord.Convert(Req(dir, imagePdf, "UseOcr", "False"))[0]); });
            step("PDF 合并", delegate
            {
                var r = PdfPageService.Merge(Req(dir, new[] { pdf, officePdf }));
                AssertFile(r[0]);
                if (PdfIO.PageCount(r[0]) < 2) throw new Exception("合并后页数不足");
            });
            step("PDF 拆分（每 N 页）", delegate
            {
                // Splitting one page per part on the three-page file must produce exactly three
                // outputs.
                var r = PdfPageService.Split(Req(dir, multiPdf, "PerPages", "1"));
                if (r.Count != 3) throw new Exception("拆出份数应为 3，实际 " + r.Count);
                AssertFile(r[0]);
            });
            step("PDF 拆分（自定义范围分组）", delegate
            {
                // The groups "1-2;3" are expected to produce at least two files.
                var r = PdfPageService.Split(Req(dir, multiPdf, "SplitMode", "自定义范围分组", "RangeGroups", "1-2;3"));
                if (r.Count < 2) throw new Exception("分组数量不足");
            });
            step("提取指定页面", delegate
            {
                var r = PdfPageService.Extract(Req(dir, multiPdf, "Pages", "2-3"));
                AssertFile(r[0]);
                // Extracting pages 2-3 of three must leave exactly two pages.
                if (PdfIO.PageCount(r[0]) != 2) throw new Exception("提取页数应为 2");
            });
            step("删除指定页面", delegate
            {
                var r = PdfPageService.DeletePages(Req(dir, multiPdf, "Pages", "2"));
                AssertFile(r[0]);
                // Deleting page 2 of three must leave exactly two pages.
                if (PdfIO.PageCount(r[0]) != 2) throw new Exception("删页后应剩 2 页");
            });
            step("页面旋转 90 度", delegate { AssertFile(PdfPageService.Rotate(Req(dir, pdf, "Angle", "90"))[0]); });
            step("页面旋转 270 度", delegate { AssertFile(PdfPageService.Rotate(Req(dir, pdf, "Angle", "270"))[0]); });
            step("重排页面顺序", delegate { AssertFile(PdfPageService.Reorder(Req(dir, multiPdf, "Order", "3,1,2"))[0]); });
            step("自动去除白边", delegate { AssertFile(PdfPageService.AutoCrop(Req(dir, pdf, "CropDpi", "72"))[0]); });
            step("压缩 · 轻度", delegate { AssertFile(PdfCompressService.Compress(Req(dir, pdf, "Level", "轻度", "Dpi", "90"))[0]); });
            step("压缩 · 普通", delegate { AssertFile(PdfCompressService.Compress(Req(dir, pdf, "Level", "普通", "Dpi", "80"))[0]); });
            step("压缩 · 强力", delegate { AssertFile(PdfCompressService.Compress(Req(dir, pdf, "Level", "强力", "Dpi", "72"))[0]); });
            step("设置打开密码 + 权限密码", delegate
            {
                // The user password set here is the one later used to open the file and to remove
                // the encryption, so those two steps depend on this one.
                var r = PdfSecurityService.SetPassword(Req(dir, pdf, "UserPassword", "123456", "OwnerPassword", "admin888", "ForbidCopy", "True"));
                encryptedPdf = r[0]; AssertFile(encryptedPdf);
            });
            step("加密 PDF 用密码打开", delegate
            {
                PdfInfo info = PdfIO.ReadInfo(encryptedPdf, "123456");
                // Opening with the user password must still report Encrypted, which shows the flag
                // was written.
                if (!info.Encrypted) throw new Exception("加密标记丢失");
            });
            step("移除简易加密密码", delegate
            {
                var r = PdfSecurityService.RemovePassword(Req(dir, encryptedPdf, "SourcePassword", "123456"));
                AssertFile(r[0]);
                // Reading the output without any password must show it is no longer encrypted.
                if (PdfIO.ReadInfo(r[0]).Encrypted) throw new Exception("密码未被移除");
            });
            step("添加文字水印", delegate { AssertFile(PdfWatermarkService.AddTextWatermark(Req(dir, pdf, "WmText", "晨光测试"))[0]); });
            step("添加平铺文字水印", delegate { AssertFile(PdfWatermarkService.AddTextWatermark(Req(dir, pdf, "Position", "平铺", "FontSize", "24"))[0]); });
            step("添加图片水印", delegate { AssertFile(PdfWatermarkService.AddImageWatermark(Req(dir, pdf, "ImagePath", png))[0]); });
            step("批量添加页码", delegate { AssertFile(PdfPageNumberService.AddPageNumbers(Req(dir, pdf, "NumFormat", "第 {n} 页"))[0]); });
            step("简易去除水印（浅色白化）", delegate { AssertFile(PdfWatermarkService.RemoveWatermark(Req(dir, pdf, "WmDpi", "90"))[0]); });

            // ===== 本地界面：主窗口 + 蓝白主题、关于/免责/参数/打赏/预览窗口（实际加载 XAML）=====
            step("主窗口 + 蓝白主题 XAML 加载", delegate
            {
                // Constructing and closing each window checks that it can be built with its
                // markup.
                var w2 = new TelvaRia.Views.MainWindow();
                w2.Close();
            });
            step("关于 / 免责声明 / 参数窗口 XAML 加载", delegate
            {
                var about = new TelvaRia.Views.AboutWindow(); about.Close();
                var dis = new TelvaRia.Views.DisclaimerWindow(); dis.Close();
                // Takes the first ToPdf tool by index, so this step fails if that category is
                // empty.
                var sample = ToolRegistry.ByCategory(ToolCategory.ToPdf)[0];
                var opt = new TelvaRia.Views.ToolOptionsWindow(sample); opt.Close();
            });
            step("预览窗口（PDF 首页渲染）", delegate
            {
                var pv = new TelvaRia.Views.PreviewWindow(pdf);
                pv.Close();
            });
            step("打赏支持窗口 + 8 个品牌素材加载", delegate
            {
                var sf = new TelvaRia.Views.SupportWindow();
                sf.Close();
                string[] keys = { "qr_shipinhao.png", "qr_douyin.png", "qr_bilibili.png", "qr_wechat.png",
                                  "qr_xiaohongshu.png", "pay_wechat.jpg", "pay_alipay.jpg", "app.png" };
                // Each of the eight keys must load through BrandAssets; the first one returning
                // null fails the step.
                foreach (string key in keys)
                    if (BrandAssets.LoadImage(key) == null) throw new Exception("品牌素材缺失：" + key);
            });
            step("二维码放大窗口 XAML 加载", delegate
            {
                var qv = new TelvaRia.Views.QrViewWindow("测试", "Resources/qr_douyin.png", "测试", "", null);
                qv.Close();
            });

            report.AppendLine("------------------------------------------------------------");
            // The total is pass + fail, which equals the number of step calls that ran.
            report.AppendLine("合计：" + (pass + fail) + " 项，通过 " + pass + " 项，失败 " + fail + " 项。");
            report.AppendLine("OCR 引擎：" + OcrService.StatusText);
            report.AppendLine("老格式便携组件：" + (LibreOfficeBridge.IsAvailable ? "已放置" : "未放置（docx/xlsx/pptx 不受影响）"));

            string result = report.ToString();
            // A failure writing the report file is ignored; the report string is returned either
            // way.
            try { File.WriteAllText(LogPath, result, new UTF8Encoding(false)); } catch { }
            return result;
        }

        private static ToolRequest Req(string dir, string file, params string[] options)
        {
            // A single-file shortcut that wraps the path in an array for the overload below.
            return Req(dir, new[] { file }, options);
        }

        private static ToolRequest Req(string dir, string[] files, params string[] options)
        {
            var map = new Dictionary<string, string>();
            // Options are read as key/value pairs. An unpaired trailing key is dropped and a
            // repeated key keeps its last value; for example ("Level", "普通", "Dpi") yields only
            // Level.
            for (int i = 0; i + 1 < options.Length; i += 2) map[options[i]] = options[i + 1];
            var fl = new List<string>();
            foreach (var f in files) fl.Add(f);
            // The context has no-op callbacks and CancellationToken.None, so services can call
            // Done and the progress helpers without going through JobRunner.
            return new ToolRequest
            {
                Files = fl,
                OutputDirectory = dir,
                Options = map,
                Context = new JobContext(dir, delegate { }, delegate { }, CancellationToken.None),
            };
        }

        private static void AssertFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new Exception("未生成输出文件：" + path);
            // Outputs under 100 bytes count as failures, even when the file exists.
            if (new FileInfo(path).Length < 100) throw new Exception("输出文件异常过小：" + path);
        }
    }
}
