/*
 * Helpers for creating PDFs with iTextSharp. WriteDocument owns the file, document and writer
 * lifecycle and hands the open document to a builder callback. AddWrappedText splits text into
 * lines by estimated character width, and PageSize maps option names to page rectangles.
 */
using System;
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TelvaRia.Core;

namespace TelvaRia.Pdf
{
    // 创建 PDF 的统一入口：页面尺寸映射 + 常见参数。
    public static class PdfFactory
    {
        public static void WriteDocument(string outputPath, Rectangle pageSize, float margin,
            Action<Document, PdfWriter> build)
        {
            // FileMode.Create overwrites any existing file; the document is closed before the
            // stream is disposed so iTextSharp can finish writing.
            using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            {
                var document = new Document(pageSize, margin, margin, margin, margin);
                var writer = PdfWriter.GetInstance(document, fs);
                document.Open();
                // If the callback throws, Close is skipped, but the file stream is still disposed.
                build(document, writer);
                document.Close();
            }
        }

        public static void AddWrappedText(Document doc, string text, Font font, float leading, int charsPerLine)
        {
            // All line-ending styles are unified so each source line is handled once; null text
            // gives one blank line.
            var sourceLines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var sourceLine in sourceLines)
            {
                var cur = sourceLine ?? string.Empty;
                if (cur.Length == 0)
                {
                    // A single space makes a blank line still take up vertical space.
                    var empty = new Paragraph(" ", font);
                    empty.Leading = leading;
                    doc.Add(empty);
                    continue;
                }
                var sb = new StringBuilder();
                double slot = 0;
                foreach (var ch in cur)
                {
                    // Characters above U+2E80, where the CJK ranges begin, take one full slot and
                    // others take 0.55; e.g. with 10 slots, 18 Latin letters fit (9.9) and the
                    // 19th starts a new line.
                    double w = ch > 0x2E80 ? 1.0 : 0.55;
                    if (slot + w > charsPerLine)
                    {
                        var paragraph = new Paragraph(sb.ToString(), font);
                        paragraph.Leading = leading;
                        doc.Add(paragraph);
                        sb.Clear(); slot = 0;
                    }
                    sb.Append(ch);
                    slot += w;
                }
                if (sb.Length > 0)
                {
                    var paragraph = new Paragraph(sb.ToString(), font);
                    paragraph.Leading = leading;
                    doc.Add(paragraph);
                }
            }
        }

        public static Rectangle PageSize(string name)
        {
            // Matching is exact and case-sensitive; any other name, and the last named case, gives
            // A4.
            switch (name)
            {
                case "A3": return iTextSharp.text.PageSize.A3;
                case "A5": return iTextSharp.text.PageSize.A5;
                case "Letter": return iTextSharp.text.PageSize.Letter;
                case "B5": return iTextSharp.text.PageSize.B5;
                case "自适应图片": return iTextSharp.text.PageSize.A4;
                default: return iTextSharp.text.PageSize.A4;
            }
        }
    }
}
