/*
 * Renders chosen PDF pages to image files, one file per page. Format and DPI are read once per
 * request. Each input PDF is opened with the request's password, the page list is parsed against
 * its page count, and every page is rendered, saved and recorded in turn. Cancellation is checked
 * before each page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelvaRia.Core;
using TelvaRia.Pdf;

namespace TelvaRia.Converters
{
    // PDF 每页渲染为 JPG / PNG，一页一个文件
    public static class PdfToImage
    {
        public static List<string> Convert(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            // Only "PNG" in any letter case gives PNG output. Every other value, including an
            // empty one, gives JPG.
            bool jpeg = !string.Equals(r.Get("ImageFormat", "JPG"), "PNG", StringComparison.OrdinalIgnoreCase);
            string ext = jpeg ? ".jpg" : ".png";
            // DPI 限制在 72 ~ 600，像素宽 = 页宽（pt）× dpi / 72
            double dpi = Math.Max(72, Math.Min(600, r.GetInt("OutDpi", 150)));

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                using (var reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                {
                    // The page list is in the order RequestHelper.Pages returns. An empty result
                    // is treated as an invalid range, not as "no pages".
                    int[] pages = RequestHelper.Pages(r, "Pages", reader.NumberOfPages);
                    if (pages.Length == 0)
                        throw new ArgumentException("页码范围无效，可用页码 1-" + reader.NumberOfPages + "。");
                    string name = Path.GetFileNameWithoutExtension(file);
                    int done = 0;
                    foreach (int p in pages)
                    {
                        r.Context.ThrowIfCancelled();
                        // Progress counts pages done within the current file, not page numbers.
                        // For pages 5, 9 it reports 1/2, then 2/2.
                        r.Context.Progress(++done, pages.Length, "导出第 " + p + " 页");
                        using (var bmp = PdfRenderer.Render(reader, p, dpi))
                        {
                            string output = RequestHelper.NewOutputNamed(r, name + "_第" + p + "页", ext);
                            // JPEG quality is fixed at 90. The PNG path is also chosen through the
                            // jpeg flag.
                            ImageService.SaveBitmap(bmp, output, jpeg, 90);
                            RequestHelper.Done(r, output);
                        }
                    }
                }
            }, "PDF 转图片");
            return r.Context.OutputFiles;
        }
    }
}
