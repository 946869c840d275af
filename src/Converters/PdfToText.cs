/*
 * Extracts the whole text layer of each input PDF with the request's open password and writes it
 * as a UTF-8 .txt file named after the source, recording each output.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using TelvaRia.Core;
using TelvaRia.Pdf;

namespace TelvaRia.Converters
{
    // PDF 文字层 → UTF-8 文本，按页顺序，页与页之间空一行
    public static class PdfToText
    {
        public static List<string> Convert(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string text = PdfTextExtractor.ExtractAll(file, RequestHelper.OpenPassword(r));
                string output = RequestHelper.NewOutput(r, file, ".txt");
                File.WriteAllText(output, text, Encoding.UTF8);
                RequestHelper.Done(r, output);
            }, "PDF 提取文字");
            return r.Context.OutputFiles;
        }
    }
}
