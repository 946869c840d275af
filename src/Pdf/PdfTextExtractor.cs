using System;
using System.Collections.Generic;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace TelvaRia.Pdf
{
    /// <summary>PDF 文字层解析（PdfPig，纯托管）。</summary>
    public static class PdfTextExtractor
    {
        /// <summary>
        /// One string per page, in page order, lines separated by newlines. A page without a text
        /// layer gives an empty string.
        /// </summary>
        public static List<string> ExtractPages(string path, string password = null)
        {
            var options = new ParsingOptions();
            if (!string.IsNullOrEmpty(password)) options.Password = password;
            var pages = new List<string>();
            using (var document = PdfDocument.Open(path, options))
            {
                foreach (var page in document.GetPages())
                    pages.Add(ContentOrderTextExtractor.GetText(page).Trim());
            }
            return pages;
        }

        public static string ExtractAll(string path, string password = null)
        {
            return string.Join(Environment.NewLine + Environment.NewLine, ExtractPages(path, password));
        }
    }
}
