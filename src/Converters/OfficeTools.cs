/*
 * Converts office documents to PDF one file at a time. Legacy binary extensions go to a separate
 * bridge process. The zip-based formats are opened by OpenXmlReader, which flattens a document,
 * workbook or slide deck into an OfficeDocument: an ordered list of ContentBlocks. BuildPdf then
 * walks that list once and turns each block into an iTextSharp paragraph, table, image or page
 * break on A4 pages with one uniform margin. The reader functions share only the open archive, a
 * map from relationship id to archive path, and the shared-string list for workbooks; they keep no
 * mutable state between Read calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TelvaRia.Core;
using TelvaRia.Pdf;

namespace TelvaRia.Converters
{
    // Word / Excel / PowerPoint → PDF。现代格式（docx / xlsx / pptx）
    // 客户端直接解析 Open XML 成统一的内容模型（段落 / 表格 / 内嵌图片），
    // 老版二进制格式（doc / xls / ppt）调随包便携转换组件，均不联网、不调外部 Office。
    public static class OfficeToPdf
    {
        /// <summary>
        /// Passed to RequestHelper.Validate as the allowed set; the lower-cased extension of each
        /// file later picks which conversion route it takes.
        /// </summary>
        private static readonly string[] AllOfficeExt = { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx" };

        public static List<string> Convert(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, AllOfficeExt);
            // The margin option is clamped into 10..100 points with 36 as the default, so 5
            // becomes 10 and 150 becomes 100; BuildPdf also uses this value to size images.
            var margin = (float)Math.Max(10, Math.Min(100, r.GetInt("OfficeMargin", 36)));

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                // Lower-casing makes ".DOCX" and ".docx" take the same route.
                var ext = Path.GetExtension(file).ToLowerInvariant();
                var output = RequestHelper.NewOutput(r, file, ".pdf");

                // Only the three legacy binary extensions go to the external bridge; the other
                // allowed extensions are zip packages parsed in-process.
                if (ext == ".doc" || ext == ".xls" || ext == ".ppt")
                {
                    r.Context.Say("老版二进制格式，调用随包便携组件（本地进程，不联网）…");
                    LibreOfficeBridge.ConvertToPdf(file, output, r.Context);
                }
                else
                {
                    // Read opens the file as a zip archive, so a legacy file renamed with a modern
                    // extension throws here instead of reaching the bridge.
                    OfficeDocument doc = OpenXmlReader.Read(file);
                    r.Context.Say("已解析 " + doc.Format + " 文档：" + doc.Blocks.Count + " 个内容块（文字 / 表格 / 图片）");
                    BuildPdf(doc, output, margin);
                }
                // Done is reached only after either branch has finished writing the PDF.
                RequestHelper.Done(r, output);
            }, "Office 转 PDF");
            return r.Context.OutputFiles;
        }

        /// <summary>
        /// Renders blocks in list order on A4; each case reads only the fields that the readers set
        /// for that block kind.
        /// </summary>
        private static void BuildPdf(OfficeDocument doc, string output, float margin)
        {
            PdfFactory.WriteDocument(output, iTextSharp.text.PageSize.A4, margin,
                (document, writer) =>
                {
                    foreach (var block in doc.Blocks)
                    {
                        switch (block.Kind)
                        {
                            case BlockKind.Text:
                                {
                                    // A FontSize of zero or less falls back to 12 points; Bold
                                    // selects the bold style, which the readers set for headings
                                    // and slide text.
                                    var font = PdfFonts.Create(block.FontSize <= 0 ? 12f : block.FontSize,
                                        iTextSharp.text.BaseColor.Black, block.Bold ? iTextSharp.text.Font.BOLD : iTextSharp.text.Font.NORMAL);
                                    var para = new Paragraph(block.Text ?? "", font);
                                    para.SpacingAfter = 6;
                                    // Line spacing is 1.45 times the font size, e.g. 12pt text
                                    // gets 17.4pt leading and 18pt headings get 26.1pt.
                                    para.Leading = font.Size * 1.45f;
                                    document.Add(para);
                                    break;
                                }
                            case BlockKind.Table:
                                {
                                    // The column count is taken from the widest row, so ragged
                                    // rows from documents or sheets still fit one grid.
                                    var columns = 1;
                                    foreach (var row in block.Rows)
                                        if (row.Count > columns) columns = row.Count;
                                    // Clamped to 1..24, so a row with 30 values loses its last 6
                                    // cells in the PDF.
                                    columns = Math.Max(1, Math.Min(24, columns));
                                    var table = new PdfPTable(columns);
                                    table.WidthPercentage = 100;
                                    // Wider tables get smaller text: more than 10 columns gives
                                    // 7pt, 7 to 10 columns gives 8pt, and up to 6 columns gives
                                    // 9pt.
                                    var cellFont = PdfFonts.Create(columns > 10 ? 7 : columns > 6 ? 8 : 9);
                                    foreach (var row in block.Rows)
                                    {
                                        for (var c = 0; c < columns; c++)
                                        {
                                            // Short rows are padded with empty cells because
                                            // PdfPTable places cells in sequence; without padding,
                                            // the next row's cells would move up into this row.
                                            var value = c < row.Count ? (row[c] ?? "") : "";
                                            var cell = new PdfPCell(new Phrase(value, cellFont));
                                            cell.PaddingLeft = 3;
                                            cell.PaddingRight = 3;
                                            cell.PaddingTop = 2;
                                            cell.PaddingBottom = 2;
                                            table.AddCell(cell);
                                        }
                                    }
                                    document.Add(table);
                                    // 表格后空一行，避免与下一块粘连
                                    var gap = new Paragraph(" ", cellFont);
                                    gap.SpacingAfter = 4;
                                    document.Add(gap);
                                    break;
                                }
                            case BlockKind.Image:
                                {
                                    try
                                    {
                                        // The bytes have already passed through
                                        // ImageService.NormalizeBytes in the reader; data that
                                        // iTextSharp cannot load throws here.
                                        var image = iTextSharp.text.Image.GetInstance(block.ImageBytes);
                                        // Fits the image within the page width minus both side
                                        // margins and the page height minus three margins, keeping
                                        // the aspect ratio; e.g. A4 (595 × 842) with a 36pt margin
                                        // allows at most 523 × 734.
                                        image.ScaleToFit(document.PageSize.Width - margin * 2, document.PageSize.Height - margin * 3);
                                        image.Alignment = iTextSharp.text.Image.ALIGN_CENTER;
                                        document.Add(image);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A bad image is logged and dropped, so one broken picture
                                        // does not stop the rest of the document.
                                        LogService.Instance.Warn("文档内嵌图片未能加入 PDF：" + ex.Message);
                                    }
                                    break;
                                }
                            case BlockKind.PageBreak:
                                // The readers insert these breaks between sheets and between
                                // slides so that each one starts a new page.
                                document.NewPage();
                                break;
                        }
                    }
                });
        }
    }

    // 统一内容模型 + 三种 Open XML 解析器（docx / xlsx / pptx）。
    public enum BlockKind { Text, Table, Image, PageBreak }

    /// <summary>
    /// One item of the flattened document. Text blocks use Text, Bold and FontSize; Table blocks
    /// use Rows, a list of rows of cell strings; Image blocks use ImageBytes; PageBreak blocks use
    /// none of these.
    /// </summary>
    public sealed class ContentBlock
    {
        public BlockKind Kind { get; set; }
        public string Text { get; set; }
        public bool Bold { get; set; }
        public float FontSize { get; set; }
        public List<List<string>> Rows { get; set; }
        public byte[] ImageBytes { get; set; }
    }

    /// <summary>
    /// Result of one Read call. Format names the source kind in the progress message, and Blocks
    /// keeps reading order; the constructor creates the list, so Blocks is never null.
    /// </summary>
    public sealed class OfficeDocument
    {
        public string Format { get; set; }
        public List<ContentBlock> Blocks { get; private set; }
        public OfficeDocument() { Blocks = new List<ContentBlock>(); }
    }

    /// <summary>
    /// Readers for the three zip-based formats that parse only the XML parts they need with LINQ to
    /// XML, keeping text, tables, images and heading status but no other styling or layout.
    /// </summary>
    public static class OpenXmlReader
    {
        /// <summary>
        /// W, S and P are the body namespaces of the three formats; A is used for images and slide
        /// text, and R for the relationship id on image references.
        /// </summary>
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        // Excel 工作表最多 16384 列（A..XFD）
        private const int MaxSheetColumns = 16384;

        /// <summary>
        /// Opens the archive first and then picks the reader by extension; the archive is disposed
        /// when the reader returns, which is why image bytes are copied into arrays before that.
        /// </summary>
        public static OfficeDocument Read(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
            {
                switch (ext)
                {
                    case ".docx": return ReadDocx(zip);
                    case ".xlsx": return ReadXlsx(zip);
                    case ".pptx": return ReadPptx(zip);
                    default: throw new NotSupportedException("不支持的格式：" + ext);
                }
            }
        }

        // ---------- Word.docx ----------
        private static OfficeDocument ReadDocx(System.IO.Compression.ZipArchive zip)
        {
            var doc = new OfficeDocument { Format = "Word" };
            var entry = zip.GetEntry("word/document.xml");
            // A package without the main document part is rejected; a root without a body gives an
            // empty document.
            if (entry == null) throw new IOException("docx 文件结构异常：找不到 word/document.xml。");
            // Image relationship ids found in the body resolve through this map to archive paths
            // under word/.
            var rels = ReadRelationships(zip, "word/_rels/document.xml.rels", "word");
            XElement body;
            using (var stream = entry.Open())
                body = XDocument.Load(stream).Root.Element(W + "body");
            if (body == null) return doc;

            // Only the body's direct paragraphs and tables are read; other elements at that level,
            // and the text inside them, are skipped.
            foreach (var child in body.Elements())
            {
                if (child.Name == W + "p")
                {
                    var text = ParagraphText(child, W);
                    var heading = IsHeading(child, W);
                    // A blank paragraph adds no text block, but images inside it are still
                    // collected below.
                    if (!string.IsNullOrWhiteSpace(text))
                        doc.Blocks.Add(new ContentBlock { Kind = BlockKind.Text, Text = text, Bold = heading, FontSize = heading ? 18 : 12 });
                    // 段落内嵌图
                    foreach (var blip in child.Descendants(A + "blip").Select(b => (string)b.Attribute(R + "embed")).Where(id => !string.IsNullOrEmpty(id)))
                    {
                        // Each image reference becomes an Image block after the paragraph's text,
                        // in document order; ids missing from the map, or pointing to entries that
                        // are not in the archive, are skipped.
                        var bytes = ReadRelatedImage(zip, rels, blip);
                        if (bytes != null) doc.Blocks.Add(new ContentBlock { Kind = BlockKind.Image, ImageBytes = bytes });
                    }
                }
                else if (child.Name == W + "tbl")
                {
                    var rows = new List<List<string>>();
                    foreach (var row in child.Elements(W + "tr"))
                    {
                        var cells = new List<string>();
                        // Only the cell's direct w:p children are read, so text in a table nested
                        // inside a cell is not included.
                        foreach (var cell in row.Elements(W + "tc"))
                        {
                            // 单元格自己有一个段落列表（w:p），单个单元格里可能不止一段
                            var sb = new StringBuilder();
                            foreach (var cellP in cell.Elements(W + "p"))
                            {
                                // Paragraphs in one cell are joined with a single space, e.g. "A"
                                // and "B" become "A B".
                                if (sb.Length > 0) sb.Append(' ');
                                sb.Append(ParagraphText(cellP, W));
                            }
                            cells.Add(sb.ToString());
                        }
                        rows.Add(cells);
                    }
                    // A table with no rows adds no block.
                    if (rows.Count > 0) doc.Blocks.Add(new ContentBlock { Kind = BlockKind.Table, Rows = rows });
                }
            }
            return doc;
        }

        /// <summary>
        /// Collects text from the paragraph's direct runs and hyperlinks in order; runs nested
        /// inside other wrapper elements contribute nothing.
        /// </summary>
        private static string ParagraphText(XElement paragraph, XNamespace w)
        {
            var sb = new StringBuilder();
            foreach (var run in paragraph.Elements().Where(e => e.Name == w + "r" || e.Name == w + "hyperlink"))
            {
                // 还包含 w:hyperlink 里的文字，按它在段落里的位置
                if (run.Name == w + "hyperlink")
                {
                    // Inside a hyperlink only the text pieces are kept; its tabs and breaks are
                    // dropped.
                    foreach (var t in run.Descendants(w + "t")) sb.Append(t.Value);
                    continue;
                }
                // Within a run, all text pieces come first, then at most one tab (as four spaces)
                // and at most one line break, no matter where they sat in the run or how many
                // there were.
                foreach (var t in run.Elements(w + "t")) sb.Append(t.Value);
                if (run.Element(w + "tab") != null) sb.Append("    ");
                if (run.Element(w + "br") != null) sb.AppendLine();
            }
            return sb.ToString();
        }

        private static bool IsHeading(XElement paragraph, XNamespace w)
        {
            var pPr = paragraph.Element(w + "pPr");
            var style = pPr == null ? null : pPr.Element(w + "pStyle");
            // No pPr, pStyle or val attribute gives "" and so counts as not a heading. Matching is
            // on lower-cased substrings; a single digit 1-9 is the id of a heading style too.
            var val = style == null ? "" : ((string)style.Attribute(w + "val") ?? "");
            var lower = val.ToLowerInvariant();
            // E.g. "Heading2", "Title" and "2" count as headings; "10" and "Normal" do not.
            return lower.Contains("heading") || lower.Contains("title") || lower.Contains("标题")
                || (lower.Length == 1 && lower[0] >= '1' && lower[0] <= '9');
        }

        // ---------- Excel .xlsx ----------
        private static OfficeDocument ReadXlsx(System.IO.Compression.ZipArchive zip)
        {
            var doc = new OfficeDocument { Format = "Excel" };
            // Loaded once and looked up by index for every cell of type s.
            var shared = ReadSharedStrings(zip);
            // Sheet parts are found by path prefix rather than through the workbook, and ordered
            // by the number in the file name so sheet10 comes after sheet2, which plain string
            // order would reverse.
            var sheets = zip.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                                               && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => NaturalNumber(e.FullName)).ToList();
            var firstSheet = 0;
            foreach (var sheet in sheets)
            {
                // Every sheet after the first is preceded by a page break, even when the previous
                // sheet produced no table.
                if (firstSheet++ > 0) doc.Blocks.Add(new ContentBlock { Kind = BlockKind.PageBreak });
                XElement root;
                using (var stream = sheet.Open())
                    root = XDocument.Load(stream).Root;
                if (root == null) continue;
                var rows = new List<List<string>>();
                // Rows are found wherever they sit under the root; each becomes a dense list from
                // column A to the last column that has a cell.
                foreach (var row in root.Descendants(S + "row"))
                {
                    var cells = new Dictionary<int, string>();
                    int maxCol = 0;
                    foreach (var cell in row.Elements(S + "c"))
                    {
                        // A cell without a reference is treated as column A.
                        var cellRef = (string)cell.Attribute("r") ?? "A1";
                        int col = ColumnIndex(cellRef);
                        // ColumnIndex returns MaxSheetColumns for references past the last column,
                        // and those cells are dropped here.
                        if (col >= MaxSheetColumns) continue;
                        var type = (string)cell.Attribute("t") ?? "";
                        string value = "";
                        // Inline strings join all their text pieces; other cells use the raw
                        // stored value, so numbers and dates appear unformatted.
                        if (type == "inlineStr")
                        {
                            value = string.Join("", cell.Descendants(S + "t").Select(t => t.Value));
                        }
                        else
                        {
                            var v = cell.Element(S + "v");
                            value = v == null ? "" : v.Value;
                            if (type == "s")
                            {
                                int idx;
                                // A shared-string index that is not a number, or is out of range,
                                // leaves the raw value in place.
                                if (int.TryParse(value, out idx) && idx >= 0 && idx < shared.Count) value = shared[idx];
                            }
                            else if (type == "b") // 布尔
                            {
                                // Only "1" reads as TRUE; any other stored value, including an
                                // empty one, reads as FALSE.
                                value = value == "1" ? "TRUE" : "FALSE";
                            }
                        }
                        // A repeated reference in one row overwrites the earlier value.
                        cells[col] = value;
                        if (col > maxCol) maxCol = col;
                    }
                    var values = new List<string>();
                    // Gaps are filled with empty strings, e.g. cells only in columns A and C give
                    // three values with an empty middle one.
                    for (var c = 0; c <= maxCol; c++)
                        values.Add(cells.TryGetValue(c, out var v2) ? v2 : "");
                    // Rows whose values are all blank are dropped, so empty rows that only carry
                    // formatting do not become table lines.
                    if (values.Any(v => !string.IsNullOrWhiteSpace(v))) rows.Add(values);
                }
                // A sheet with no kept rows adds no table, leaving only its page break.
                if (rows.Count > 0) doc.Blocks.Add(new ContentBlock { Kind = BlockKind.Table, Rows = rows });
            }
            return doc;
        }

        /// <summary>
        /// Returns shared strings in file order, so a list position equals the index stored in
        /// cells. A missing part or root gives an empty list, and every s cell then keeps its raw
        /// index.
        /// </summary>
        private static List<string> ReadSharedStrings(System.IO.Compression.ZipArchive zip)
        {
            var list = new List<string>();
            var entry = zip.GetEntry("xl/sharedStrings.xml");
            if (entry == null) return list;
            using (var stream = entry.Open())
            {
                var root = XDocument.Load(stream).Root;
                if (root == null) return list;
                foreach (var si in root.Elements(S + "si"))
                    list.Add(string.Join("", si.Descendants(S + "t").Select(t => t.Value)));
            }
            return list;
        }

        /// <summary>
        /// Converts the letter prefix of a cell reference to a zero-based column, counting in base
        /// 26 with A=1. "AB12" gives 1*26+2 = 28 and returns 27; "XFD" gives 16384 and returns
        /// 16383.
        /// </summary>
        private static int ColumnIndex(string reference)
        {
            var idx = 0;
            foreach (var ch in reference)
            {
                // Reading stops at the first non-letter, so the row digits are ignored.
                if (!char.IsLetter(ch)) break;
                idx = idx * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
                // Any value above the sheet limit returns the limit itself, which the caller
                // skips; stopping here also keeps long letter runs from overflowing.
                if (idx > MaxSheetColumns) return MaxSheetColumns;
            }
            // A reference with no leading letters gives 0, which is returned as column 0 rather
            // than -1.
            return Math.Max(0, idx - 1);
        }

        // ---------- PowerPoint .pptx ----------
        private static OfficeDocument ReadPptx(System.IO.Compression.ZipArchive zip)
        {
            var doc = new OfficeDocument { Format = "PowerPoint" };
            // Slide parts are located and ordered the same way as sheets, by the number in the
            // file name.
            var slides = zip.Entries.Where(e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                                                && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => NaturalNumber(e.FullName)).ToList();
            var first = true;
            foreach (var slide in slides)
            {
                // A page break goes before every slide except the first.
                if (!first) doc.Blocks.Add(new ContentBlock { Kind = BlockKind.PageBreak });
                first = false;
                XElement root;
                using (var stream = slide.Open())
                    root = XDocument.Load(stream).Root;
                if (root == null) continue;
                // Each slide's relationships sit in a parallel _rels folder, e.g.
                // ppt/slides/_rels/slide3.xml.rels, with targets relative to ppt/slides.
                var relsPath = "ppt/slides/_rels/" + Path.GetFileName(slide.FullName) + ".rels";
                var rels = ReadRelationships(zip, relsPath, "ppt/slides");
                // Every drawing paragraph anywhere in the slide becomes a bold 20pt text block;
                // blank ones are skipped.
                foreach (var paragraph in root.Descendants(A + "p"))
                {
                    var text = string.Join("", paragraph.Descendants(A + "t").Select(t => t.Value));
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    doc.Blocks.Add(new ContentBlock { Kind = BlockKind.Text, Text = text, FontSize = 20, Bold = true });
                }
                // Images are added after all of the slide's text, so their position on the slide
                // is not kept.
                foreach (var blip in root.Descendants(A + "blip").Select(b => (string)b.Attribute(R + "embed")).Where(id => !string.IsNullOrEmpty(id)))
                {
                    var bytes = ReadRelatedImage(zip, rels, blip);
                    if (bytes != null) doc.Blocks.Add(new ContentBlock { Kind = BlockKind.Image, ImageBytes = bytes });
                }
            }
            return doc;
        }

        /// <summary>
        /// Maps each relationship id to a normalized archive path. A missing part gives an empty
        /// map, entries without an Id or Target are skipped, and a repeated Id keeps the last
        /// target.
        /// </summary>
        private static Dictionary<string, string> ReadRelationships(System.IO.Compression.ZipArchive zip, string relsPath, string baseDir)
        {
            var dict = new Dictionary<string, string>();
            var entry = zip.GetEntry(relsPath);
            if (entry == null) return dict;
            using (var stream = entry.Open())
            {
                var root = XDocument.Load(stream).Root;
                if (root == null) return dict;
                foreach (var rel in root.Elements())
                {
                    var id = (string)rel.Attribute("Id");
                    var target = (string)rel.Attribute("Target");
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(target)) continue;
                    dict[id] = NormalizeZipPath(baseDir, target);
                }
            }
            return dict;
        }

        /// <summary>
        /// Resolves a relationship target against its folder: a leading slash means a package-root
        /// path, "." and empty segments are dropped, and ".." removes one folder without going
        /// above the root. E.g. base "ppt/slides" with "../media/image1.png" gives
        /// "ppt/media/image1.png".
        /// </summary>
        private static string NormalizeZipPath(string baseDir, string target)
        {
            if (target.StartsWith("/")) return target.TrimStart('/');
            var parts = new List<string>(baseDir.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (var seg in target.Replace('\\', '/').Split('/'))
            {
                if (seg == "." || string.IsNullOrEmpty(seg)) continue;
                if (seg == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else parts.Add(seg);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Returns null when the id is unknown or its target is not an entry in the archive.
        /// Otherwise it copies the entry into memory, so the bytes outlive the archive, and passes
        /// them through ImageService.NormalizeBytes.
        /// </summary>
        private static byte[] ReadRelatedImage(System.IO.Compression.ZipArchive zip, Dictionary<string, string> rels, string relId)
        {
            string target;
            if (!rels.TryGetValue(relId, out target)) return null;
            var entry = zip.GetEntry(target);
            if (entry == null) return null;
            using (var stream = entry.Open())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ImageService.NormalizeBytes(ms.ToArray());
            }
        }

        /// <summary>
        /// Concatenates all digits in the file name, so "sheet12.xml" gives 12; names with no
        /// digits, or with digits too large for int, give 0 and sort first.
        /// </summary>
        private static int NaturalNumber(string text)
        {
            int n;
            var digits = new string(Path.GetFileNameWithoutExtension(text).Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out n) ? n : 0;
        }
    }
}
