using System;
using System.Drawing;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using TelvaRia.Converters;
using TelvaRia.Core;
using TelvaRia.Pdf;
using Xunit;

namespace TelvaRia.Tests
{
    public class FromPdfTests
    {
        [Fact]
        public void PdfToWordKeepsTextLayerAsParagraphs()
        {
            string dir = ToolHarness.NewDir();
            string pdf = ToolHarness.MakePdf(dir, "a.pdf", "First page <A&B>", "第二页 中文");
            var result = ToolHarness.Run("pdf2word", new[] { pdf }, dir, "UseOcr", "False");
            Assert.True(result.Success, result.Error);
            var doc = OpenXmlReader.Read(result.OutputFiles.Single());
            var texts = doc.Blocks.Where(b => b.Kind == BlockKind.Text).Select(b => b.Text.Trim()).ToList();
            Assert.Equal(new[] { "First page <A&B>", "第二页 中文" }, texts);
            Assert.DoesNotContain(doc.Blocks, b => b.Kind == BlockKind.Image);
        }

        [Fact]
        public void ScannedPdfWithOcrGivesRecognisedWords()
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RALSARIO_TESSERACT")),
                "RALSARIO_TESSERACT must point to tesseract");
            string dir = ToolHarness.NewDir();
            var result = ToolHarness.Run("pdf2word", new[] { MakeScan(dir) }, dir, "UseOcr", "True");
            Assert.True(result.Success, result.Error);
            var doc = OpenXmlReader.Read(result.OutputFiles.Single());
            string all = string.Join(" ", doc.Blocks.Where(b => b.Kind == BlockKind.Text).Select(b => b.Text)).ToUpperInvariant();
            Assert.Contains("HELLO", all);
            Assert.Contains("OCEAN", all);
            Assert.DoesNotContain(doc.Blocks, b => b.Kind == BlockKind.Image);
            Assert.Empty(result.Warnings);
        }

        [Fact]
        public void ScannedPdfWithoutOcrGivesImageWordAndWarning()
        {
            string dir = ToolHarness.NewDir();
            var result = ToolHarness.Run("pdf2word", new[] { MakeScan(dir) }, dir, "UseOcr", "False");
            Assert.True(result.Success, result.Error);
            var doc = OpenXmlReader.Read(result.OutputFiles.Single());
            var image = doc.Blocks.Single(b => b.Kind == BlockKind.Image);
            Assert.DoesNotContain(doc.Blocks, b => b.Kind == BlockKind.Text);
            using (var bmp = new Bitmap(new MemoryStream(image.ImageBytes)))
            {
                // 页面图像保持 A4 比例
                Assert.InRange(bmp.Height / (double)bmp.Width, 1.40, 1.43);
                Assert.True(bmp.GetPixel(bmp.Width / 2, bmp.Height / 2).R > 200);
            }
            Assert.Single(result.Warnings, w => w.Contains("OCR"));
        }

        [Fact]
        public void PdfToImageWritesSelectedPagesAtDpi()
        {
            string dir = ToolHarness.NewDir();
            string pdf = Encrypt(ToolHarness.MakePdf(dir, "plain.pdf", "one", "two", "three"), "pw");
            var jpg = ToolHarness.Run("pdf2img", new[] { pdf }, dir, "ImageFormat", "JPG", "OutDpi", "100", "Pages", "1,3", "OpenPassword", "pw");
            var png = ToolHarness.Run("pdf2img", new[] { pdf }, dir, "ImageFormat", "PNG", "OutDpi", "144", "Pages", "2", "OpenPassword", "pw");
            Assert.True(jpg.Success, jpg.Error);
            Assert.True(png.Success, png.Error);
            Assert.Equal(new[] { "enc_第1页.jpg", "enc_第3页.jpg" }, jpg.OutputFiles.Select(Path.GetFileName));
            Assert.Equal(new[] { "enc_第2页.png" }, png.OutputFiles.Select(Path.GetFileName));
            AssertImage(jpg.OutputFiles[0], 100, System.Drawing.Imaging.ImageFormat.Jpeg);
            AssertImage(png.OutputFiles[0], 144, System.Drawing.Imaging.ImageFormat.Png);
        }

        [Fact]
        public void PdfToTextKeepsEveryPageInOrder()
        {
            string dir = ToolHarness.NewDir();
            string pdf = Encrypt(ToolHarness.MakePdf(dir, "plain.pdf", "Alpha page", "贝塔 页面", "Gamma page"), "pw");
            var result = ToolHarness.Run("pdf2txt", new[] { pdf }, dir, "OpenPassword", "pw");
            Assert.True(result.Success, result.Error);
            string text = File.ReadAllText(result.OutputFiles.Single());
            int a = text.IndexOf("Alpha page"), b = text.IndexOf("贝塔 页面"), c = text.IndexOf("Gamma page");
            Assert.True(a >= 0 && a < b && b < c, text);
        }

        private static void AssertImage(string path, double dpi, System.Drawing.Imaging.ImageFormat format)
        {
            using (var img = new Bitmap(path))
            {
                Assert.Equal(format.Guid, img.RawFormat.Guid);
                // A4 = 595 x 842 pt
                Assert.InRange(img.Width, 595 * dpi / 72 - 1, 595 * dpi / 72 + 1);
                Assert.InRange(img.Height, 842 * dpi / 72 - 1, 842 * dpi / 72 + 1);
                // 页面上有渲染出的文字
                bool dark = false;
                for (int y = 0; y < img.Height / 5 && !dark; y += 2)
                    for (int x = 0; x < img.Width / 3 && !dark; x += 2)
                        dark = img.GetPixel(x, y).R < 100;
                Assert.True(dark, "no text rendered");
            }
        }

        private static string Encrypt(string pdf, string password)
        {
            string output = Path.Combine(Path.GetDirectoryName(pdf), "enc.pdf");
            using (var reader = new PdfReader(pdf))
            using (var fs = new FileStream(output, FileMode.Create))
                PdfEncryptor.Encrypt(reader, fs, PdfWriter.ENCRYPTION_AES_128, password, "owner", PdfWriter.ALLOW_PRINTING);
            return output;
        }

        // 扫描件：白底大号英文画成位图，作为唯一内容放进 A4 页
        private static string MakeScan(string dir)
        {
            string path = Path.Combine(dir, "scan.pdf");
            byte[] png;
            using (var bmp = new Bitmap(1240, 1754))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var font = new Font(FontFamily.GenericSansSerif, 110, FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    g.Clear(Color.White);
                    g.DrawString("HELLO", font, Brushes.Black, 150, 300);
                    g.DrawString("OCEAN", font, Brushes.Black, 150, 550);
                }
                png = ImageService.BitmapToPng(bmp);
            }
            PdfFactory.WriteDocument(path, iTextSharp.text.PageSize.A4, 0, (doc, writer) =>
            {
                var img = iTextSharp.text.Image.GetInstance(png);
                img.ScaleAbsolute(595, 842);
                img.SetAbsolutePosition(0, 0);
                writer.DirectContent.AddImage(img);
            });
            return path;
        }
    }
}
