using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using iTextSharp.text.pdf;
using TelvaRia.Core;
using TelvaRia.Pdf;
using Xunit;

namespace TelvaRia.Tests
{
    public class PageToolTests
    {
        // 每页一行文字 Page1..PageN
        private static string Pages(string dir, string name, int count)
        {
            return ToolHarness.MakePdf(dir, name, Enumerable.Range(1, count).Select(i => "Page" + i).ToArray());
        }

        private static JobResult Ok(string id, string input, string dir, params string[] options)
        {
            var result = ToolHarness.Run(id, new[] { input }, dir, options);
            Assert.True(result.Success, result.Error);
            return result;
        }

        private static List<string> Texts(string path)
        {
            return PdfTextExtractor.ExtractPages(path);
        }

        private static int Count(string text, string word)
        {
            return Regex.Matches(text, Regex.Escape(word)).Count;
        }

        [Fact]
        public void MergeKeepsListOrder()
        {
            string dir = ToolHarness.NewDir();
            string a = ToolHarness.MakePdf(dir, "a.pdf", "Alpha1", "Alpha2");
            string b = ToolHarness.MakePdf(dir, "b.pdf", "Bravo1");
            var result = ToolHarness.Run("merge", new[] { b, a }, Path.Combine(dir, "out"));
            Assert.True(result.Success, result.Error);
            Assert.Single(result.OutputFiles);
            Assert.Equal(new[] { "Bravo1", "Alpha1", "Alpha2" }, Texts(result.OutputFiles[0]));
        }

        [Fact]
        public void SplitEveryNPages()
        {
            string dir = ToolHarness.NewDir();
            var result = Ok("split", Pages(dir, "s.pdf", 5), Path.Combine(dir, "out"), "PerPages", "2");
            Assert.Equal(new[] { "Page1|Page2", "Page3|Page4", "Page5" },
                result.OutputFiles.Select(f => string.Join("|", Texts(f))));
        }

        [Fact]
        public void SplitByCustomGroups()
        {
            string dir = ToolHarness.NewDir();
            var result = Ok("split", Pages(dir, "s.pdf", 5), Path.Combine(dir, "out"),
                "SplitMode", "自定义范围分组", "RangeGroups", "1,3;4-5");
            Assert.Equal(new[] { "Page1|Page3", "Page4|Page5" },
                result.OutputFiles.Select(f => string.Join("|", Texts(f))));
        }

        [Fact]
        public void ExtractKeepsChosenPages()
        {
            string dir = ToolHarness.NewDir();
            var result = Ok("extract", Pages(dir, "e.pdf", 4), Path.Combine(dir, "out"), "Pages", "2,4");
            Assert.Equal(new[] { "Page2", "Page4" }, Texts(result.OutputFiles.Single()));
        }

        [Fact]
        public void DeleteDropsChosenPages()
        {
            string dir = ToolHarness.NewDir();
            var result = Ok("delete", Pages(dir, "d.pdf", 4), Path.Combine(dir, "out"), "Pages", "2-3");
            Assert.Equal(new[] { "Page1", "Page4" }, Texts(result.OutputFiles.Single()));
        }

        [Fact]
        public void DeleteRefusesEveryPage()
        {
            string dir = ToolHarness.NewDir();
            string output = Path.Combine(dir, "out");
            var result = ToolHarness.Run("delete", new[] { Pages(dir, "d.pdf", 3) }, output, "Pages", "1-3");
            Assert.False(result.Success);
            Assert.Contains("不能把全部页面都删除", result.Error);
            Assert.False(Directory.Exists(output) && Directory.GetFiles(output).Length > 0);
        }

        [Fact]
        public void RotateTurnsChosenPagesByDefaultAngle()
        {
            string dir = ToolHarness.NewDir();
            var result = Ok("rotate", Pages(dir, "r.pdf", 3), Path.Combine(dir, "out"), "Pages", "2");
            using (var reader = new PdfReader(result.OutputFiles.Single()))
            {
                Assert.Equal(new[] { 0, 90, 0 }, Enumerable.Range(1, 3).Select(reader.GetPageRotation));
            }
        }

        [Fact]
        public void ReorderFollowsOrder()
        {
            string dir = ToolHarness.NewDir();
            var result = Ok("reorder", Pages(dir, "o.pdf", 3), Path.Combine(dir, "out"), "Order", "3,1,2");
            Assert.Equal(new[] { "Page3", "Page1", "Page2" }, Texts(result.OutputFiles.Single()));
        }

        [Fact]
        public void ReorderRepeatsPages()
        {
            string dir = ToolHarness.NewDir();
            var result = Ok("reorder", Pages(dir, "o.pdf", 3), Path.Combine(dir, "out"), "Order", "3,1,1");
            Assert.Equal(new[] { "Page3", "Page1", "Page1" }, Texts(result.OutputFiles.Single()));
        }

        [Fact]
        public void TextWatermarkOnEveryPage()
        {
            string dir = ToolHarness.NewDir();
            var result = Ok("textwm", Pages(dir, "w.pdf", 2), Path.Combine(dir, "out"));
            var texts = Texts(result.OutputFiles.Single());
            Assert.Equal(2, texts.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Contains("Page" + (i + 1), texts[i]);
                Assert.Equal(1, Count(texts[i], "示例工坊专用"));
            }
        }

        [Fact]
        public void TextWatermarkTiles()
        {
            string dir = ToolHarness.NewDir();
            var result = Ok("textwm", Pages(dir, "w.pdf", 1), Path.Combine(dir, "out"),
                "WmText", "TILE", "Position", "平铺");
            // A4 上 48pt「TILE」：3 列 × 8 行
            Assert.Equal(24, Count(Texts(result.OutputFiles.Single())[0], "TILE"));
        }

        [Fact]
        public void ImageWatermarkAddsImageToPages()
        {
            string dir = ToolHarness.NewDir();
            string png = Path.Combine(dir, "logo.png");
            using (var bmp = new Bitmap(60, 30))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
                bmp.Save(png, ImageFormat.Png);
            }
            var result = Ok("imagewm", Pages(dir, "i.pdf", 2), Path.Combine(dir, "out"), "ImagePath", png);
            string output = result.OutputFiles.Single();
            using (var reader = new PdfReader(output))
            {
                for (int p = 1; p <= 2; p++)
                {
                    var xobjects = reader.GetPageN(p).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
                    Assert.NotNull(xobjects);
                    Assert.Contains(xobjects.Keys.Cast<PdfName>(), k =>
                        PdfName.Image.Equals(((PdfDictionary)PdfReader.GetPdfObject(xobjects.Get(k))).GetAsName(PdfName.Subtype)));
                }
            }
            Assert.Equal(new[] { "Page1", "Page2" }, Texts(output));
        }

        [Fact]
        public void PageNumbersOnEveryPage()
        {
            string dir = ToolHarness.NewDir();
            var texts = Texts(Ok("pagenum", Pages(dir, "n.pdf", 3), Path.Combine(dir, "out")).OutputFiles.Single());
            for (int i = 0; i < 3; i++)
                Assert.Contains("第 " + (i + 1) + " 页", texts[i]);
        }

        [Fact]
        public void PageNumbersSkipFirst()
        {
            string dir = ToolHarness.NewDir();
            var texts = Texts(Ok("pagenum", Pages(dir, "n.pdf", 2), Path.Combine(dir, "out"),
                "SkipFirst", "True").OutputFiles.Single());
            Assert.DoesNotContain("第", texts[0]);
            Assert.Contains("第 2 页", texts[1]);
        }

        [Fact]
        public void ClearedOpacityTakesTheDefaultUnderACommaCulture()
        {
            string dir = ToolHarness.NewDir();
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var result = Ok("textwm", Pages(dir, "g.pdf", 1), Path.Combine(dir, "out"), "Opacity", "");
                using (var reader = new PdfReader(result.OutputFiles.Single()))
                {
                    var states = reader.GetPageN(1).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Extgstate);
                    var gs = (PdfDictionary)PdfReader.GetPdfObject(states.Get(states.Keys.Cast<PdfName>().Single()));
                    Assert.Equal(0.25, gs.GetAsNumber(new PdfName("ca")).DoubleValue, 3);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void NumbersAndWatermarksSitOnTheRotatedPageAsSeen()
        {
            // A4 竖版加 /Rotate 90：看到的是 842 × 595 的横版
            string dir = ToolHarness.NewDir();
            string pdf = Path.Combine(dir, "rot.pdf");
            using (var reader = new PdfReader(Pages(dir, "p.pdf", 1)))
            using (var fs = new FileStream(pdf, FileMode.Create))
            {
                var stamper = new PdfStamper(reader, fs);
                reader.GetPageN(1).Put(PdfName.Rotate, new PdfNumber(90));
                stamper.Close();
            }
            using (var bmp = PdfRenderer.Render(Ok("pagenum", pdf, Path.Combine(dir, "n")).OutputFiles.Single(), 1, 72))
                Assert.True(RenderTests.DarkPixels(bmp, 371, 540, 471, 580) > 10);
            using (var bmp = PdfRenderer.Render(Ok("textwm", pdf, Path.Combine(dir, "w"),
                "Position", "上方居中", "Angle", "0", "WmColor", "黑色", "Opacity", "1").OutputFiles.Single(), 1, 72))
                Assert.True(RenderTests.DarkPixels(bmp, 221, 20, 621, 80) > 50);
        }
    }
}
