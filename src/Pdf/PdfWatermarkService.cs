/*
 * Adds text or image watermarks to PDF pages and offers a raster-based watermark removal. Both add
 * methods validate the request and read options with clamped defaults. Then, for each input file,
 * they open it with PdfIO, stamp each page in the parsed range onto either the under or over
 * content layer through a PdfStamper, and register the output with RequestHelper.Done.
 * RemoveWatermark instead hands each file to PdfRasterWriter with a callback that whitens light,
 * near-grey pixels in the rendered pages. Each method returns the context's accumulated
 * OutputFiles list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TelvaRia.Core;

namespace TelvaRia.Pdf
{
    // 文本 / 图片水印与简易去水印。
    // 水印用 iTextSharp 画在原 PDF 上；去水印走「渲染 + 去除浅色像素」。
    public static class PdfWatermarkService
    {
        public static List<string> AddTextWatermark(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            string text = r.Get("WmText", "示例工坊专用");
            // A blank text is rejected before any file is opened.
            if (string.IsNullOrWhiteSpace(text)) { throw new ArgumentException("请填写水印文字。"); }
            // Font size is clamped to 8–200 and opacity to 0.03–1.0; for example, 300 becomes 200
            // and an opacity of 0 becomes 0.03.
            float fontSize = Math.Max(8, Math.Min(200, r.GetInt("FontSize", 48)));
            float opacity = (float)Math.Max(0.03, Math.Min(1.0, r.GetDouble("Opacity", 0.25)));
            // Angle is in degrees and is not clamped.
            float angle = r.GetInt("Angle", 45);
            string pos = r.Get("Position", "居中");
            string colorName = r.Get("WmColor", "浅灰");
            // By default the watermark goes on the under layer, so the page's existing content is
            // drawn on top of it.
            bool under = r.GetBool("UnderText", true);
            string range = r.Get("Pages", "");

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string output = RequestHelper.NewOutput(r, file, "_文字水印.pdf");
                using (PdfReader reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                using (FileStream fs = new FileStream(output, FileMode.Create, FileAccess.Write))
                {
                    PdfStamper stamper = new PdfStamper(reader, fs);
                    // The range text, empty by default, is turned into page numbers against this
                    // document's page count.
                    int[] pages = PdfIO.ParsePageRange(range, reader.NumberOfPages);
                    int done = 0;
                    foreach (int p in pages)
                    {
                        r.Context.ThrowIfCancelled();
                        // Pre-increment makes the last page report 100 percent.
                        r.Context.Progress(++done, pages.Length, "加水印：第 " + p + " 页");
                        // WithRotation gives the page box as displayed, so positions follow
                        // rotated pages.
                        iTextSharp.text.Rectangle rect = reader.GetPageSizeWithRotation(p);
                        PdfContentByte cb = under ? stamper.GetUnderContent(p) : stamper.GetOverContent(p);
                        PdfGState gs = new PdfGState();
                        gs.FillOpacity = opacity;
                        gs.StrokeOpacity = opacity;
                        // SaveState and RestoreState confine the opacity and colour to this
                        // watermark, so later drawing on the same layer is unaffected.
                        cb.SaveState();
                        cb.SetGState(gs);
                        cb.SetColorFill(ParseColor(colorName));
                        cb.BeginText();
                        cb.SetFontAndSize(PdfFonts.ChineseBaseFont(), fontSize);
                        if (pos == "平铺")
                        {
                            // Tile spacing grows with the text length. At 48 pt with 6 characters,
                            // stepX is 259.2 and stepY is 105.6, and the first tile sits half a
                            // step in from the bottom-left corner.
                            float stepX = Math.Max(120, fontSize * text.Length * 0.9f);
                            float stepY = Math.Max(90, fontSize * 2.2f);
                            for (float y = rect.Bottom + stepY / 2; y < rect.Top; y += stepY)
                            {
                                for (float x = rect.Left + stepX / 2; x < rect.Right; x += stepX)
                                {
                                    // Each tile is centred on its grid point and rotated by the
                                    // angle.
                                    cb.ShowTextAligned(Element.ALIGN_CENTER, text, x, y, angle);
                                }
                            }
                        }
                        else
                        {
                            float x, y;
                            // The resolved point is the centre of the text, since alignment is
                            // ALIGN_CENTER.
                            ResolvePosition(rect, pos, out x, out y);
                            cb.ShowTextAligned(Element.ALIGN_CENTER, text, x, y, angle);
                        }
                        cb.EndText();
                        cb.RestoreState();
                    }
                    // Close writes the stamped document into fs, so it must run before the using
                    // blocks dispose the streams.
                    stamper.Close();
                }
                RequestHelper.Done(r, output);
            }, "添加文字水印");
            return r.Context.OutputFiles;
        }

        public static List<string> AddImageWatermark(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            string imagePath = r.Get("ImagePath", "");
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                throw new ArgumentException("请选择一张水印图片（JPG / PNG / BMP / WebP）。");
            }
            // Scale is a percentage of page width, clamped to 5–200, and opacity is clamped to
            // 0.03–1.0.
            float scale = Math.Max(5, Math.Min(200, r.GetInt("WmScale", 40)));
            float opacity = (float)Math.Max(0.03, Math.Min(1.0, r.GetDouble("Opacity", 0.30)));
            float angle = r.GetInt("Angle", 0);
            string pos = r.Get("Position", "居中");
            bool under = r.GetBool("UnderText", true);
            string range = r.Get("Pages", "");
            // 先解码为 PNG 字节，避免每页重复解码
            byte[] png = ImageService.DecodeToPng(imagePath);

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string output = RequestHelper.NewOutput(r, file, "_图片水印.pdf");
                using (PdfReader reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                using (FileStream fs = new FileStream(output, FileMode.Create, FileAccess.Write))
                {
                    PdfStamper stamper = new PdfStamper(reader, fs);
                    int[] pages = PdfIO.ParsePageRange(range, reader.NumberOfPages);
                    int done = 0;
                    foreach (int p in pages)
                    {
                        r.Context.ThrowIfCancelled();
                        r.Context.Progress(++done, pages.Length, "加图片水印：第 " + p + " 页");
                        iTextSharp.text.Rectangle rect = reader.GetPageSizeWithRotation(p);
                        PdfContentByte cb = under ? stamper.GetUnderContent(p) : stamper.GetOverContent(p);
                        // A fresh Image is built per page from the shared PNG bytes, and its size
                        // and position are then set for that page.
                        iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(png);
                        float w = rect.Width * scale / 100f;
                        // Height keeps the image's aspect ratio. On a page 595 wide at 40 percent,
                        // w is 238, and an 800×400 image gives h 119. Max(1f, …) avoids dividing
                        // by zero.
                        float h = w * img.Height / Math.Max(1f, img.Width);
                        img.ScaleAbsolute(w, h);
                        float x, y;
                        ResolvePosition(rect, pos, out x, out y);
                        // Shifted back by half the size, so the resolved point becomes the image's
                        // centre.
                        img.SetAbsolutePosition(x - w / 2f, y - h / 2f);
                        if (Math.Abs(angle) > 0.01f)
                        {
                            img.RotationDegrees = angle;
                        }
                        PdfGState gs = new PdfGState();
                        gs.FillOpacity = opacity;
                        gs.StrokeOpacity = opacity;
                        cb.SaveState();
                        cb.SetGState(gs);
                        cb.AddImage(img);
                        cb.RestoreState();
                    }
                    stamper.Close();
                }
                RequestHelper.Done(r, output);
            }, "添加图片水印");
            return r.Context.OutputFiles;
        }

        // 简易去水印：渲染后把浅于阈值的灰白像素全部变白（只对灰度接近的浅色做处理，
        // 彩色文字基本不受影响）。局限：与正文重叠 / 深色水印无法完美去除，已作为边界约束。
        public static List<string> RemoveWatermark(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            // Threshold is clamped to 150–250, DPI to 72–400 and JPEG quality to 40–100.
            int threshold = Math.Max(150, Math.Min(250, r.GetInt("Threshold", 205)));
            int dpi = Math.Max(72, Math.Min(400, r.GetInt("WmDpi", 150)));
            int quality = Math.Max(40, Math.Min(100, r.GetInt("WmQuality", 88)));

            r.Context.Say("简易去水印：浅于 " + threshold + " 的灰白像素会被清成白色，深色正文保留。");
            r.Context.Say("局限：深色水印、与正文重叠或嵌入背景图的水印无法完美去除；结果为图片型 PDF。");

            // The delegate captures threshold, so PdfRasterWriter can apply the same whitening to
            // every rendered page bitmap.
            Func<Bitmap, Bitmap> whiten = delegate(Bitmap source) { return WhitenLightPixels(source, threshold); };
            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string output = RequestHelper.NewOutput(r, file, "_去水印.pdf");
                PdfRasterWriter.Write(file, output, RequestHelper.OpenPassword(r),
                    dpi, quality, 0, whiten, r.Context);
                RequestHelper.Done(r, output);
            }, "去除水印");
            return r.Context.OutputFiles;
        }

        // 把比较浅且无彩色的像素替换成白色（24bpp 快速扫描）
        private static Bitmap WhitenLightPixels(Bitmap source, int threshold)
        {
            int w = source.Width; int h = source.Height;
            // The result is always 24-bit RGB. Both bitmaps are locked in that format, so each
            // buffer holds three bytes per pixel.
            Bitmap dest = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            BitmapData srcData = source.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            BitmapData dstData = dest.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                // Both buffers use the source stride. The destination has the same width and
                // format, so its rows line up with the source rows.
                int stride = Math.Abs(srcData.Stride);
                byte[] src = new byte[stride * h];
                byte[] dst = new byte[stride * h];
                Marshal.Copy(srcData.Scan0, src, 0, src.Length);
                byte limit = (byte)threshold;
                // Rows are padded to a multiple of four bytes, so each row starts at y * stride.
                for (int y = 0; y < h; y++)
                for (int i = y * stride; i < y * stride + w * 3; i += 3)
                {
                    // GDI+ stores 24bpp pixels in blue, green, red order.
                    byte b = src[i]; byte gr = src[i + 1]; byte rr = src[i + 2];
                    int maxc = Math.Max(b, Math.Max(gr, rr));
                    int minc = Math.Min(b, Math.Min(gr, rr));
                    // 又浅又无彩色 → 认为是浅灰水印，直接变白
                    if (minc >= limit && (maxc - minc) < 25)
                    {
                        // With threshold 205, (230,230,228) has a minimum of 228 and a spread of
                        // 2, so it turns white. (240,200,240) stays because its minimum is 200,
                        // and (250,220,250) stays because its spread of 30 is not below 25.
                        dst[i] = 255; dst[i + 1] = 255; dst[i + 2] = 255;
                    }
                    else
                    {
                        dst[i] = b; dst[i + 1] = gr; dst[i + 2] = rr;
                    }
                }
                // Row padding bytes in dst are never written and are copied as zeros.
                Marshal.Copy(dst, 0, dstData.Scan0, dst.Length);
            }
            finally
            {
                // Both unlocks run in finally, so neither bitmap stays locked if the copy throws.
                source.UnlockBits(srcData);
                dest.UnlockBits(dstData);
            }
            return dest;
        }

        private static iTextSharp.text.BaseColor ParseColor(string name)
        {
            switch (name)
            {
                case "红色": return iTextSharp.text.BaseColor.Red;
                case "蓝色": return iTextSharp.text.BaseColor.Blue;
                case "黑色": return iTextSharp.text.BaseColor.Black;
                case "白色": return iTextSharp.text.BaseColor.White;
                // Any unrecognised name falls back to light grey.
                default: return iTextSharp.text.BaseColor.LightGray;
            }
        }

        private static void ResolvePosition(iTextSharp.text.Rectangle rect, string position, out float x, out float y)
        {
            // Corner anchors are 60 points in from the top or bottom edge and 140 in from the
            // side. On a page box from (0,0) to (595,842), top-left resolves to (140, 782). Any
            // unrecognised position, including the default, is the page centre.
            float margin = 60;
            switch (position)
            {
                case "左上":
                    x = rect.Left + margin + 80; y = rect.Top - margin; break;
                case "右上":
                    x = rect.Right - margin - 80; y = rect.Top - margin; break;
                case "左下":
                    x = rect.Left + margin + 80; y = rect.Bottom + margin; break;
                case "右下":
                    x = rect.Right - margin - 80; y = rect.Bottom + margin; break;
                case "上方居中":
                    x = rect.Left + rect.Width / 2; y = rect.Top - margin; break;
                case "下方居中":
                    x = rect.Left + rect.Width / 2; y = rect.Bottom + margin; break;
                default:
                    x = rect.Left + rect.Width / 2; y = rect.Bottom + rect.Height / 2; break;
            }
        }
    }
}
