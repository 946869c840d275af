/*
 * Rebuilds a PDF page by page as images. Each page is rendered at the given dpi, optionally shrunk
 * to maxWidth, and passed through the caller's transform. It is then JPEG-encoded and drawn to
 * fill a new page the same size as the original page as displayed. Page order is kept, and each
 * output page holds only its image. ctx may be null, which turns off progress and cancellation.
 */
using System;
using System.Drawing;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TelvaRia.Core;
using Rectangle = iTextSharp.text.Rectangle;

namespace TelvaRia.Pdf
{
    /// <summary>PDF 公共底座：把每页渲染成图片 → 逐页处理 → 写成新 PDF（保留原尺寸与顺序）。</summary>
    public static class PdfRasterWriter
    {
        public static void Write(string input, string output, string password, double dpi, int jpegQuality,
            int maxWidth, Func<Bitmap, Bitmap> transform, JobContext ctx)
        {
            using (var reader = PdfIO.Open(input, password))
            using (var fs = new FileStream(output, FileMode.Create, FileAccess.Write))
            {
                int total = reader.NumberOfPages;
                var doc = new Document();
                var writer = PdfWriter.GetInstance(doc, fs);
                // The first page size must be set before Open. Later pages set their size before
                // NewPage, because that size applies to the page NewPage starts.
                var firstSize = reader.GetPageSizeWithRotation(1);
                doc.SetPageSize(new Rectangle(firstSize.Width, firstSize.Height));
                doc.Open();

                for (int page = 1; page <= total; page++)
                {
                    if (ctx != null) ctx.ThrowIfCancelled();
                    if (ctx != null) ctx.Progress(page, total, "处理第 " + page + " / " + total + " 页");

                    var size = reader.GetPageSizeWithRotation(page);
                    if (page > 1)
                    {
                        doc.SetPageSize(new Rectangle(size.Width, size.Height));
                        doc.NewPage();
                    }

                    // The rendered bitmap is disposed by the using block; bmpOwned marks when bmp
                    // is a separate copy that the finally block must dispose.
                    using (var bmp0 = PdfRenderer.Render(reader, page, dpi))
                    {
                        Bitmap bmp = bmp0;
                        bool bmpOwned = false;
                        try
                        {
                            // A maxWidth of zero or less turns off downscaling.
                            if (maxWidth > 0 && bmp.Width > maxWidth)
                            {
                                bmp = ImageService.ResizeBitmap(bmp, maxWidth);
                                bmpOwned = true;
                            }
                            if (transform != null)
                            {
                                var transformed = transform(bmp);
                                // A null result or the same bitmap keeps the current one. A new
                                // bitmap replaces it, and the resized copy, if any, is disposed.
                                if (transformed != null && !ReferenceEquals(transformed, bmp))
                                {
                                    if (bmpOwned) bmp.Dispose();
                                    bmp = transformed;
                                    bmpOwned = true;
                                }
                            }
                            var jpeg = ImageService.BitmapToJpeg(bmp, jpegQuality);
                            var img = iTextSharp.text.Image.GetInstance(jpeg);
                            img.SetAbsolutePosition(0, 0);
                            // The image is stretched to the page size in points, so dpi, maxWidth
                            // and the transform change resolution, not layout.
                            img.ScaleAbsolute(size.Width, size.Height);
                            writer.DirectContent.AddImage(img);
                        }
                        finally
                        {
                            if (bmpOwned && bmp != null) bmp.Dispose();
                        }
                    }
                }
                doc.Close();
            }
        }
    }
}
