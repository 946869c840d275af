/*
 * Checks the "txt2pdf" and "img2pdf" tools on files generated in a fresh directory. Results are
 * read back through PdfIO page sizes, PdfTextExtractor text and PdfPig image extraction. Images
 * are solid-colour fills at chosen pixel sizes, so page sizes and pixel colours can be predicted
 * exactly.
 */
using System.IO;
using System.Linq;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TelvaRia.Pdf;
using Xunit;

namespace TelvaRia.Tests
{
    public class ToPdfTests
    {
        // 按扩展名保存（.png / .webp …），尺寸即像素数
        private static string MakeImage(string dir, string name, int w, int h)
        {
            string path = Path.Combine(dir, name);
            // The fill colour (R 30, G 60, B 200) is what the WebP test checks at the page centre.
            using (var img = new Image<Rgba32>(w, h, new Rgba32(30, 60, 200)))
                img.Save(path);
            return path;
        }

        /// <summary>
        /// Returns {width, height} for each page, counting pages from 1 as the reader does.
        /// </summary>
        private static float[][] PageSizes(string pdf)
        {
            using (var reader = PdfIO.Open(pdf))
                return Enumerable.Range(1, reader.NumberOfPages)
                    .Select(p => new[] { reader.GetPageSize(p).Width, reader.GetPageSize(p).Height }).ToArray();
        }

        [Fact]
        public void TextKeepsEveryLineWithOrWithoutBom()
        {
            string dir = ToolHarness.NewDir();
            string bom = Path.Combine(dir, "带BOM（测试）.txt");
            string plain = Path.Combine(dir, "plain.md");
            // UTF8Encoding(true) writes a byte order mark, which must not reach the PDF as U+FEFF;
            // the second file has none and uses LF instead of CRLF.
            File.WriteAllText(bom, "第一行：晨光工具箱（全角括号）\r\nSecond line ascii", new UTF8Encoding(true));
            File.WriteAllText(plain, "无签名的中文行\nlast line", new UTF8Encoding(false));

            var res = ToolHarness.Run("txt2pdf", new[] { bom, plain }, dir);

            Assert.True(res.Success, res.Error);
            Assert.Equal(2, res.OutputFiles.Count);
            string a = PdfTextExtractor.ExtractAll(res.OutputFiles[0]);
            Assert.Contains("第一行：晨光工具箱（全角括号）", a);
            Assert.Contains("Second line ascii", a);
            Assert.DoesNotContain("\uFEFF", a, System.StringComparison.Ordinal);
            string b = PdfTextExtractor.ExtractAll(res.OutputFiles[1]);
            Assert.Contains("无签名的中文行", b);
            Assert.Contains("last line", b);
        }

        [Fact]
        public void MergedImagesGiveOnePageEachAtImageSize()
        {
            string dir = ToolHarness.NewDir();
            var files = new[] { MakeImage(dir, "1.png", 300, 200), MakeImage(dir, "2.png", 120, 400), MakeImage(dir, "3.png", 50, 60) };

            // In merge mode each image gets its own page whose size in points equals its size in
            // pixels, e.g. 300×200 px gives a 300×200 page.
            var res = ToolHarness.Run("img2pdf", files, dir, "ImageMode", "多图合并为一个 PDF");

            Assert.True(res.Success, res.Error);
            Assert.Single(res.OutputFiles);
            var sizes = PageSizes(res.OutputFiles[0]);
            // Sizes are flattened in page order, so image order is checked as well.
            Assert.Equal(new[] { 300f, 200f, 120f, 400f, 50f, 60f }, sizes.SelectMany(s => s).ToArray());
        }

        [Fact]
        public void SeparateImagesOnA4GiveOneFileEach()
        {
            string dir = ToolHarness.NewDir();
            var files = new[] { MakeImage(dir, "a.png", 300, 200), MakeImage(dir, "b.jpg", 200, 300), MakeImage(dir, "c.gif", 40, 40) };

            // Without ImageMode each image becomes its own file, and A4 forces every page to
            // 595×842 whatever the image size or format.
            var res = ToolHarness.Run("img2pdf", files, dir, "PageSize", "A4");

            Assert.True(res.Success, res.Error);
            Assert.Equal(3, res.OutputFiles.Count);
            foreach (var pdf in res.OutputFiles)
                Assert.Equal(new[] { new[] { 595f, 842f } }, PageSizes(pdf));
        }

        [Fact]
        public void WebpIsDecoded()
        {
            string dir = ToolHarness.NewDir();
            string webp = MakeImage(dir, "pic.webp", 160, 90);

            var res = ToolHarness.Run("img2pdf", new[] { webp }, dir);

            Assert.True(res.Success, res.Error);
            Assert.Equal(new[] { new[] { 160f, 90f } }, PageSizes(res.OutputFiles.Single()));
            // 页面上嵌入的图片像素与源图一致（WebP 有损，允许少许偏差）
            byte[] png;
            // PdfPig reads the embedded image independently of the PDF library under test.
            using (var doc = UglyToad.PdfPig.PdfDocument.Open(res.OutputFiles[0]))
                Assert.True(doc.GetPage(1).GetImages().Single().TryGetPng(out png));
            using (var img = Image.Load<Rgba32>(png))
            {
                // (80, 45) is the centre of the 160×90 image; R < 40 and B > 190 allow small lossy
                // drift from the source R 30 / B 200.
                var c = img[80, 45];
                Assert.True(c.R < 40 && c.B > 190, c.ToString());
            }
        }

        [Fact]
        public void UnsupportedExtensionIsRefused()
        {
            string dir = ToolHarness.NewDir();
            string pdf = ToolHarness.MakePdf(dir, "x.pdf", "text");

            // A PDF passed to the image tool must be refused with a readable message rather than
            // converted.
            var res = ToolHarness.Run("img2pdf", new[] { pdf }, dir);

            Assert.False(res.Success);
            Assert.Contains("类型不支持此功能", res.Error);
        }
    }
}
