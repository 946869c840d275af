using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TelvaRia.Pdf;
using Xunit;

namespace TelvaRia.Tests
{
    public class OfficeTests
    {
        private const string Types = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>";
        private const string Rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>";
        private const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";

        private static string Cell(string text) { return "<w:tc><w:p><w:r><w:t>" + text + "</w:t></w:r></w:p></w:tc>"; }

        // 最小 Open XML 包：成对给出「条目路径, XML」
        private static string Zip(string dir, string name, params string[] entries)
        {
            string path = Path.Combine(dir, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i + 1 < entries.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                        w.Write(entries[i + 1]);
            return path;
        }

        private static string Docx(string dir, string name)
        {
            return Zip(dir, name, "[Content_Types].xml", Types, "_rels/.rels", Rels, "word/document.xml",
                "<w:document " + W + "><w:body><w:p><w:r><w:t>季度报告正文</w:t></w:r></w:p>"
                + "<w:p><w:r><w:t>请访问</w:t></w:r><w:hyperlink><w:r><w:t>官网</w:t></w:r></w:hyperlink><w:r><w:t>了解详情</w:t></w:r></w:p>"
                + "<w:tbl><w:tr>" + Cell("项目甲") + Cell("Alpha42") + "</w:tr></w:tbl></w:body></w:document>");
        }

        private static string PdfText(string pdf)
        {
            return PdfTextExtractor.ExtractAll(pdf).Replace(" ", "");
        }

        [Fact]
        public void DocxXlsxPptxReachThePdfTextLayer()
        {
            string dir = ToolHarness.NewDir();
            var files = new[]
            {
                Docx(dir, "a.docx"),
                Zip(dir, "b.xlsx", "xl/sharedStrings.xml",
                    "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>销售额</t></si></sst>",
                    "xl/worksheets/sheet1.xml",
                    "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\">"
                    + "<c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\"><v>1234</v></c></row></sheetData></worksheet>"),
                Zip(dir, "c.pptx", "ppt/slides/slide1.xml",
                    "<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" "
                    + "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><p:cSld><p:spTree><p:sp><p:txBody>"
                    + "<a:p><a:r><a:t>幻灯片标题</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>")
            };

            var result = ToolHarness.Run("office2pdf", files, Path.Combine(dir, "out"));

            Assert.True(result.Success, result.Error);
            Assert.Equal(3, result.OutputFiles.Count);
            string word = PdfText(result.OutputFiles[0]);
            Assert.Contains("季度报告正文", word);
            Assert.Contains("项目甲", word);
            Assert.Contains("Alpha42", word);
            Assert.Contains("请访问官网了解详情", word);
            string sheet = PdfText(result.OutputFiles[1]);
            Assert.Contains("销售额", sheet);
            Assert.Contains("1234", sheet);
            Assert.Contains("幻灯片标题", PdfText(result.OutputFiles[2]));
        }

        [Fact]
        public void DocGoesThroughLibreOffice()
        {
            string soffice = Environment.GetEnvironmentVariable("RALSARIO_LIBREOFFICE");
            Assert.False(string.IsNullOrEmpty(soffice), "RALSARIO_LIBREOFFICE 未设置");
            string dir = ToolHarness.NewDir();
            string docx = Docx(dir, "legacy.docx");
            var p = Process.Start(new ProcessStartInfo(soffice, "-env:UserInstallation=" + new Uri(Path.Combine(dir, "prof")).AbsoluteUri
                + " --headless --convert-to doc --outdir \"" + dir + "\" \"" + docx + "\"") { UseShellExecute = false });
            p.WaitForExit(180000);
            string doc = Path.Combine(dir, "legacy.doc");
            Assert.True(File.Exists(doc));

            var result = ToolHarness.Run("office2pdf", new[] { doc }, Path.Combine(dir, "out"));

            Assert.True(result.Success, result.Error);
            string text = PdfText(result.OutputFiles.Single());
            Assert.Contains("季度报告正文", text);
            Assert.Contains("项目甲", text);
            Assert.Contains("Alpha42", text);
        }

        [Fact]
        public void UnconvertibleLegacyFileTellsWhereToPlaceTheComponent()
        {
            // 检测每个进程只做一次，这里走同一条「组件没有产出」的报错路径
            string dir = ToolHarness.NewDir();
            string bad = Path.Combine(dir, "bad.ppt");
            File.WriteAllBytes(bad, new byte[] { 0x50, 0x4B, 3, 4, 1, 2, 3 });

            var result = ToolHarness.Run("office2pdf", new[] { bad }, Path.Combine(dir, "out"));

            Assert.False(result.Success);
            Assert.Contains("没有生成 PDF", result.Error);
            Assert.Contains("tools\\LibreOfficePortable\\", result.Error);
            Assert.False(File.Exists(Path.Combine(dir, "out", "bad.pdf")));
        }
    }
}
