/*
 * Converts images between files, PNG bytes, GDI+ Bitmaps and JPEG bytes. ImageSharp handles
 * decoding, resizing and JPEG encoding, and GDI+ handles Bitmap objects. PNG byte arrays are the
 * common exchange format. Files are decoded to PNG first, Bitmaps are saved as PNG before
 * ImageSharp reads them, and ImageSharp results come back as PNG wrapped in a new Bitmap. Bitmaps
 * returned by DecodeToBitmap, BytesToBitmap and ResizeBitmap are new objects that the caller must
 * dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageSharp = SixLabors.ImageSharp;

namespace TelvaRia.Core
{
    // 图像读写 / 高质量处理。
    // 读取以 ImageSharp 为主，GDI+ 兜底；可写 PNG 或 JPG。
    public static class ImageService
    {
        public static Size Identify(string path)
        {
            // Identify reads the image header only, so the size is known without decoding the
            // pixels.
            ImageSharp.IImageInfo info = ImageSharp.Image.Identify(path);
            if (info == null) throw new NotSupportedException("不支持的图片格式：" + Path.GetFileName(path));
            return new Size(info.Width, info.Height);
        }

        // 读取任意支持格式并返回 PNG 字节（GDI 无法读的 WebP 等也能处理）
        public static byte[] DecodeToPng(string path)
        {
            try
            {
                using (ImageSharp.Image img = ImageSharp.Image.Load(path))
                using (MemoryStream ms = new MemoryStream())
                {
                    // Whatever the source format, the result is PNG bytes, which GDI+ can then
                    // read.
                    ImageSharp.ImageExtensions.SaveAsPng(img, ms);
                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                // 兜底：用 GDI+ 读取并以 PNG 落地
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(path))
                using (Bitmap bmp = new Bitmap(img))
                using (MemoryStream ms = new MemoryStream())
                {
                    // Reached only if ImageSharp failed. If GDI+ also cannot read the file, its
                    // exception propagates and the ImageSharp error is discarded.
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        // 读取任意支持格式的图片为 Bitmap（调用方负责 Dispose）
        public static Bitmap DecodeToBitmap(string path)
        {
            // Routing through PNG means formats that only ImageSharp understands still produce a
            // GDI+ Bitmap.
            byte[] png = DecodeToPng(path);
            // GDI+ 在位图的整个生命周期里都要读这个流，所以不释放它
            return new Bitmap(new MemoryStream(png));
        }

        // 从 PNG 字节得到 Bitmap
        public static Bitmap BytesToBitmap(byte[] bytes)
        {
            // 同上：流随位图一起存活
            return new Bitmap(new MemoryStream(bytes));
        }

        // Bitmap → JPG 字节
        public static byte[] BitmapToJpeg(Bitmap bmp, int quality)
        {
            byte[] png;
            using (MemoryStream ms = new MemoryStream())
            {
                // The Bitmap is first saved as lossless PNG so that ImageSharp can load it for
                // JPEG encoding.
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            using (ImageSharp.Image img = ImageSharp.Image.Load(png))
            using (MemoryStream ms = new MemoryStream())
            {
                ImageSharp.Formats.Jpeg.JpegEncoder enc = new ImageSharp.Formats.Jpeg.JpegEncoder();
                // Quality is clamped to 10–100; for example, 0 becomes 10 and 150 becomes 100.
                enc.Quality = Math.Max(10, Math.Min(100, quality));
                ImageSharp.ImageExtensions.SaveAsJpeg(img, ms, enc);
                return ms.ToArray();
            }
        }

        // 用 ImageSharp 把任意图片字节标准化为 PNG 字节，失败则原样返回
        public static byte[] NormalizeBytes(byte[] bytes)
        {
            try
            {
                using (ImageSharp.Image img = ImageSharp.Image.Load(bytes))
                using (MemoryStream ms = new MemoryStream())
                {
                    ImageSharp.ImageExtensions.SaveAsPng(img, ms);
                    return ms.ToArray();
                }
            }
            catch
            {
                // Unreadable input is returned unchanged, so callers may receive bytes that are
                // not PNG.
                return bytes;
            }
        }

        // 按最大宽度等比缩放
        public static Bitmap ResizeBitmap(Bitmap source, int maxWidth)
        {
            // Never upscales. A non-positive limit, or an image already within the width, yields a
            // plain copy, which is still a new Bitmap the caller owns.
            if (maxWidth <= 0 || source.Width <= maxWidth)
            {
                return new Bitmap(source);
            }
            int newW = maxWidth;
            // Height keeps the aspect ratio, is rounded, and is at least 1. For example, 3000×2000
            // with maxWidth 1200 gives 1200×800.
            int newH = Math.Max(1, (int)Math.Round(source.Height * (double)maxWidth / source.Width));
            using (ImageSharp.Image img = ImageSharp.Image.Load(BitmapToPng(source)))
            {
                // Lanczos3 resampling runs on a PNG copy in ImageSharp, so the source Bitmap is
                // left untouched.
                ImageSharp.Processing.ProcessingExtensions.Mutate(img, x => ImageSharp.Processing.ResizeExtensions.Resize(x, newW, newH,
                    ImageSharp.Processing.KnownResamplers.Lanczos3));
                using (MemoryStream ms = new MemoryStream())
                {
                    ImageSharp.ImageExtensions.SaveAsPng(img, ms);
                    return BytesToBitmap(ms.ToArray());
                }
            }
        }

        public static byte[] BitmapToPng(Bitmap bmp)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public static void SaveBitmap(Bitmap bmp, string outputPath, bool jpeg, int quality)
        {
            // PNG is encoded in memory and written in one call; the JPEG path goes through
            // BitmapToJpeg and its quality clamp.
            if (!jpeg)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    File.WriteAllBytes(outputPath, ms.ToArray());
                }
            }
            else
            {
                File.WriteAllBytes(outputPath, BitmapToJpeg(bmp, quality));
            }
        }
    }
}
