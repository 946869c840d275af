/*
 * Converts each PDF to a .docx by writing one DocxWriter section per page, with page breaks
 * between pages. Pages that have text become one paragraph per non-blank line. A page with no text
 * is rendered at ScanDpi and passed to OCR when OCR is enabled and available. If there is still no
 * text, the rendered page is embedded as a picture and a warning is logged. The reader stays open
 * for the whole file so blank pages can be rendered from it.
 */
using System;
using System.Collections.Generic;
using TelvaRia.Core;
using TelvaRia.Pdf;

namespace TelvaRia.Converters
{
    // PDF → docx：文字层按行成段；无文字层的页面走 OCR，没有 OCR 时整页作为图片写入（图片型 Word）
    public static class PdfToWord
    {
        // 扫描页的渲染清晰度（兼顾 OCR 识别率与 docx 体积）
        private const double ScanDpi = 200;

        public static List<string> Convert(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            bool useOcr = r.GetBool("UseOcr", true);
            string password = RequestHelper.OpenPassword(r);

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string output = RequestHelper.NewOutput(r, file, ".docx");
                var docx = new DocxWriter();
                using (var reader = PdfIO.Open(file, password))
                {
                    // The page count comes from this extraction, and index i maps to page i+1 of
                    // the reader.
                    List<string> texts = PdfTextExtractor.ExtractPages(file, password);
                    for (int i = 0; i < texts.Count; i++)
                    {
                        r.Context.ThrowIfCancelled();
                        r.Context.Progress(i + 1, texts.Count, "转换第 " + (i + 1) + " / " + texts.Count + " 页");
                        // The break comes before every page except the first, so no blank page is
                        // left at the end.
                        if (i > 0) docx.AddPageBreak();
                        string text = texts[i];
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            // Rendering goes through the open reader, so files opened with only a
                            // user password still render.
                            using (var bmp = PdfRenderer.Render(reader, i + 1, ScanDpi))
                            {
                                bool ocr = useOcr && OcrService.IsAvailable;
                                if (ocr) text = OcrService.Recognize(bmp);
                                if (string.IsNullOrWhiteSpace(text))
                                {
                                    // The page image keeps its pixel size as the aspect ratio.
                                    // DocxWriter scales it to fill the text area.
                                    docx.AddImage(ImageService.BitmapToPng(bmp), bmp.Width, bmp.Height);
                                    // 同一文案只记一次提醒
                                    if (!ocr)
                                        r.Context.Warn(useOcr ? OcrService.StatusText
                                            : "未启用 OCR，无文字层的页面已按图片写入（图片型 Word）。" + OcrService.StatusText);
                                    // Skips the line loop, because this page's content is the
                                    // picture.
                                    continue;
                                }
                            }
                        }
                        foreach (string line in text.Split('\n'))
                        {
                            // Only the trailing carriage return is removed, so leading indentation
                            // stays in the paragraph. Lines that are only whitespace are dropped.
                            string s = line.TrimEnd('\r');
                            if (s.Trim().Length > 0) docx.AddParagraph(s);
                        }
                    }
                }
                // The docx is saved after the reader is disposed. All page content is already held
                // in memory.
                docx.Save(output);
                RequestHelper.Done(r, output);
            }, "PDF 转 Word");
            return r.Context.OutputFiles;
        }
    }
}
