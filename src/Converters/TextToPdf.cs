/*
 * Lays out plain-text files as PDFs. Paper size and font size are read once per request, and from
 * them a fixed characters-per-line count is derived. Each file is then read as UTF-8 and wrapped
 * into a new PDF using a font made for that size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TelvaRia.Core;
using TelvaRia.Pdf;

namespace TelvaRia.Converters
{
    /// <summary>TXT / LOG / CSV / MD 文本排版为 PDF（中文字体，自动换行）。</summary>
    public static class TextToPdf
    {
        private const float Margin = 50f;

        public static List<string> Convert(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".txt", ".log", ".csv", ".md");
            var pageSize = PdfFactory.PageSize(r.Get("PageSize", "A4"));
            // 字号限制在参数提示的 6 ~ 72 之间
            float fontSize = (float)Math.Max(6, Math.Min(72, r.GetDouble("FontSize", 12)));
            // 一个汉字约占一个字号宽，按正文宽度算每行可容纳的汉字数
            int charsPerLine = Math.Max(1, (int)((pageSize.Width - Margin * 2) / fontSize));

            RequestHelper.ForEachFile(r, (file, index) =>
            {
                // UTF8 读取时会识别并去掉 BOM，无 BOM 的文件同样按 UTF-8 解码
                string text = File.ReadAllText(file, Encoding.UTF8);
                string output = RequestHelper.NewOutput(r, file, ".pdf");
                // A new font is made for every file.
                var font = PdfFonts.Create(fontSize);
                PdfFactory.WriteDocument(output, pageSize, Margin, (doc, writer) =>
                    PdfFactory.AddWrappedText(doc, text, font, fontSize * 1.45f, charsPerLine));
                RequestHelper.Done(r, output);
            }, "TXT 转 PDF");
            return r.Context.OutputFiles;
        }
    }
}
