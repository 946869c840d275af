/*
 * Builds a minimal Word .docx package entirely in memory. Callers append paragraphs, inline PNG
 * pictures and page breaks in reading order, then call Save once. The body list and image list are
 * shared state, and they are linked by number: the n-th image added is embedded as rId n, stored
 * as media/image n.png and given drawing id n. Save then writes the content-types part, the
 * package and document relationship parts, document.xml and every PNG into a single zip archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TelvaRia.Converters
{
    // 纯托管的 docx 写入器：只写最小的 WordprocessingML 包（段落 / 内嵌 PNG / 分页符），A4 纵向。
    public sealed class DocxWriter
    {
        /// <summary>
        /// These are the standard Office Open XML namespaces. The root element in Save binds them
        /// to the prefixes w, r, wp, a and pic.
        /// </summary>
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";

        // A4 = 11906 x 16838 twip，四边 720 twip（0.5 英寸）；1 twip = 635 EMU
        private const int PageW = 11906, PageH = 16838, Margin = 720;
        /// <summary>
        /// Width of the text area in EMU: (11906 − 2 × 720) × 635 = 10466 × 635 = 6,645,910. The
        /// height below works out to (16838 − 1440 − 400) × 635 = 9,523,730.
        /// </summary>
        private const long MaxImageW = (PageW - 2 * Margin) * 635L;
        // 高度多留 400 twip，避免图片所在段落被挤到下一页
        private const long MaxImageH = (PageH - 2 * Margin - 400) * 635L;

        /// <summary>
        /// Children of w:body, kept in the order they were added. Save places sectPr after all of
        /// them, so it is always the last child of the body.
        /// </summary>
        private readonly List<XElement> _body = new List<XElement>();
        /// <summary>
        /// PNG bytes in the order they were added. Index i is written as image i+1 with
        /// relationship rId(i+1), so this order must match the numbers AddImage has already used.
        /// </summary>
        private readonly List<byte[]> _images = new List<byte[]>();

        /// <summary>
        /// A null text gives an empty paragraph. Every call makes exactly one paragraph with one
        /// run, and line breaks are not split here.
        /// </summary>
        public void AddParagraph(string text)
        {
            // 去掉 XML 不允许的控制字符（PDF 文字层里偶尔会有）
            var clean = new string((text ?? "").Where(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)).ToArray());
            // xml:space="preserve" keeps leading and trailing spaces in the text, which would
            // otherwise be dropped.
            _body.Add(new XElement(W + "p", new XElement(W + "r",
                new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), clean))));
        }

        /// <summary>Adds a PNG as an inline picture, scaled to fit the page's text area.</summary>
        public void AddImage(byte[] png, int widthPx, int heightPx)
        {
            // The image is appended before the count is read, so n is 1-based and equals this
            // image's slot in _images. It is then used for the rId, the media name and the docPr
            // id.
            _images.Add(png);
            int n = _images.Count;
            // One factor is applied to both axes, so the aspect ratio is kept and the larger side
            // fills its limit. Small images are enlarged too, so pixel size only fixes the shape.
            // For example, 1000 × 2000 px gives min(6645.91, 4761.865), which is 4761.865, so cx =
            // 4,761,865 and cy = 9,523,730 EMU.
            double scale = Math.Min(MaxImageW / (double)widthPx, MaxImageH / (double)heightPx);
            long cx = (long)(widthPx * scale), cy = (long)(heightPx * scale);
            string name = "image" + n + ".png";

            // The picture points to its bytes only through r:embed = rId n. The matching
            // Relationship is created later in Save from the same position in _images.
            var pic = new XElement(PIC + "pic",
                new XElement(PIC + "nvPicPr",
                    new XElement(PIC + "cNvPr", new XAttribute("id", 0), new XAttribute("name", name)),
                    new XElement(PIC + "cNvPicPr")),
                new XElement(PIC + "blipFill",
                    new XElement(A + "blip", new XAttribute(R + "embed", "rId" + n)),
                    new XElement(A + "stretch", new XElement(A + "fillRect"))),
                new XElement(PIC + "spPr",
                    new XElement(A + "xfrm",
                        new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                        new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                    new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))));

            // The extent repeats the cx/cy from xfrm. Zero wrap distances keep the picture inline
            // with no extra spacing.
            var inline = new XElement(WP + "inline",
                new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
                new XElement(WP + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
                new XElement(WP + "docPr", new XAttribute("id", n), new XAttribute("name", "图片 " + n)),
                new XElement(A + "graphic",
                    new XElement(A + "graphicData", new XAttribute("uri", PIC.NamespaceName), pic)));

            // Each image gets its own paragraph with a single drawing run.
            _body.Add(new XElement(W + "p", new XElement(W + "r", new XElement(W + "drawing", inline))));
        }

        /// <summary>
        /// A run holding a page-type w:br moves the following content to a new page. It adds one
        /// paragraph of its own.
        /// </summary>
        public void AddPageBreak()
        {
            _body.Add(new XElement(W + "p", new XElement(W + "r",
                new XElement(W + "br", new XAttribute(W + "type", "page")))));
        }

        /// <summary>
        /// Builds every part from the current state and writes the archive. FileMode.Create
        /// replaces an existing file. The added content is not cleared, so a second call writes the
        /// same content again.
        /// </summary>
        public void Save(string path)
        {
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";
            const string relBase = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

            var types = new XElement(ct + "Types",
                new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")),
                new XElement(ct + "Override", new XAttribute("PartName", "/word/document.xml"),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")));

            var packageRels = new XElement(rel + "Relationships",
                new XElement(rel + "Relationship", new XAttribute("Id", "rId1"),
                    new XAttribute("Type", relBase + "officeDocument"), new XAttribute("Target", "word/document.xml")));

            // Has one image relationship per stored PNG, numbered rId1..rIdN in list order. With
            // no images this is an empty Relationships element.
            var docRels = new XElement(rel + "Relationships",
                _images.Select((img, i) => new XElement(rel + "Relationship", new XAttribute("Id", "rId" + (i + 1)),
                    new XAttribute("Type", relBase + "image"), new XAttribute("Target", "media/image" + (i + 1) + ".png"))));

            // The page size and margins come from the same constants used for image scaling.
            // Header, footer and gutter are zero.
            var sectPr = new XElement(W + "sectPr",
                new XElement(W + "pgSz", new XAttribute(W + "w", PageW), new XAttribute(W + "h", PageH)),
                new XElement(W + "pgMar", new XAttribute(W + "top", Margin), new XAttribute(W + "right", Margin),
                    new XAttribute(W + "bottom", Margin), new XAttribute(W + "left", Margin),
                    new XAttribute(W + "header", 0), new XAttribute(W + "footer", 0), new XAttribute(W + "gutter", 0)));

            // The prefixes are declared once on the root so that descendant elements serialize
            // with short prefixes instead of repeated xmlns attributes.
            var document = new XElement(W + "document",
                new XAttribute(XNamespace.Xmlns + "w", W.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "wp", WP.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "a", A.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "pic", PIC.NamespaceName),
                new XElement(W + "body", _body, sectPr));

            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // The content-types part is written first. Its Default entries cover every .rels,
                // .xml and .png entry that follows.
                WriteXml(zip, "[Content_Types].xml", types);
                WriteXml(zip, "_rels/.rels", packageRels);
                WriteXml(zip, "word/document.xml", document);
                WriteXml(zip, "word/_rels/document.xml.rels", docRels);
                // Writes the media files using the same i+1 numbering as the relationship targets.
                for (int i = 0; i < _images.Count; i++)
                {
                    using (var s = zip.CreateEntry("word/media/image" + (i + 1) + ".png").Open())
                        s.Write(_images[i], 0, _images[i].Length);
                }
            }
        }

        /// <summary>
        /// Each XML part gets a UTF-8 declaration with standalone="yes" and is written without
        /// indentation.
        /// </summary>
        private static void WriteXml(ZipArchive zip, string name, XElement root)
        {
            using (var s = zip.CreateEntry(name).Open())
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(s, SaveOptions.DisableFormatting);
        }
    }
}
