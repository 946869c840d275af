/*
 * Writes page-number text onto the selected pages of each input PDF and saves one new file per
 * input. The options are read from the request once, clamped, and shared by all files. For each
 * page, the text comes from the format string and is placed by a named position and a margin on
 * the page box as displayed. Progress and cancellation are checked once per page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TelvaRia.Core;

namespace TelvaRia.Pdf
{
    /// <summary>给 PDF 加页码。</summary>
    public static class PdfPageNumberService
    {
        public static List<string> AddPageNumbers(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            string position = r.Get("NumPosition", "页面底部居中");
            // Clamped ranges: font size 6–72, margin 5–100 points, and a start number of at least
            // 0.
            float fontSize = Math.Max(6, Math.Min(72, r.GetInt("NumFontSize", 12)));
            int start = Math.Max(0, r.GetInt("StartNumber", 1));
            // {n} is start + page − 1; with start 5, page 3 shows 7. {t} is the file's total page
            // count, not the number of selected pages.
            string format = r.Get("NumFormat", "第 {n} 页");   // {n}=页码 {t}=总页数
            bool skipFirst = r.GetBool("SkipFirst", false);
            int margin = Math.Max(5, Math.Min(100, r.GetInt("NumMargin", 28)));
            string range = r.Get("Pages", "");

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string outputFile = RequestHelper.NewOutput(r, file, "_已加页码.pdf");
                using (var reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                using (var fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                {
                    var stamper = new PdfStamper(reader, fs);
                    int total = reader.NumberOfPages;
                    // A blank Pages option stamps every page.
                    int[] pages = PdfIO.ParsePageRange(range, total);
                    int done = 0;
                    foreach (int pageNo in pages)
                    {
                        r.Context.ThrowIfCancelled();
                        // Progress is counted before the skip, so a skipped page 1 still moves the
                        // bar.
                        r.Context.Progress(++done, pages.Length, "加页码：第 " + pageNo + " 页");
                        // Only physical page 1 is skipped and the numbers are not shifted: page 2
                        // still shows start + 1.
                        if (skipFirst && pageNo == 1) continue;

                        // The stamper turns the content of a rotated page with it, so positions are
                        // measured on the page as seen (GetPageSizeWithRotation).
                        Rectangle box = reader.GetPageSizeWithRotation(pageNo);
                        int number = start + (pageNo - 1);
                        string text = format.Replace("{n}", number.ToString()).Replace("{t}", total.ToString());

                        PdfContentByte cb = stamper.GetOverContent(pageNo);
                        cb.BeginText();
                        cb.SetFontAndSize(PdfFonts.ChineseBaseFont(), fontSize);
                        cb.SetColorFill(BaseColor.Black);
                        float x = 0, y = 0;
                        int alignment = PdfContentByte.ALIGN_CENTER;
                        switch (position)
                        {
                            case "页面底部左侧":
                                x = box.Left + margin; y = box.Bottom + margin; alignment = PdfContentByte.ALIGN_LEFT; break;
                            case "页面底部右侧":
                                x = box.Right - margin; y = box.Bottom + margin; alignment = PdfContentByte.ALIGN_RIGHT; break;
                            case "页面顶部左侧":
                                // The y value is the text baseline, so top positions also subtract
                                // the font size. Top 842, margin 28, size 12 gives y = 802.
                                x = box.Left + margin; y = box.Top - margin - fontSize; alignment = PdfContentByte.ALIGN_LEFT; break;
                            case "页面顶部居中":
                                // The centred positions keep the ALIGN_CENTER default set above.
                                x = box.Left + box.Width / 2f; y = box.Top - margin - fontSize; break;
                            case "页面顶部右侧":
                                x = box.Right - margin; y = box.Top - margin - fontSize; alignment = PdfContentByte.ALIGN_RIGHT; break;
                            default: // 页面底部居中
                                x = box.Left + box.Width / 2f; y = box.Bottom + margin; break;
                        }
                        cb.ShowTextAligned(alignment, text, x, y, 0);
                        cb.EndText();
                    }
                    // Close writes the stamped document to fs; it must run before the using block
                    // disposes the stream.
                    stamper.Close();
                }
                RequestHelper.Done(r, outputFile);
            }, "批量添加页码");

            return r.Context.OutputFiles;
        }
    }
}
