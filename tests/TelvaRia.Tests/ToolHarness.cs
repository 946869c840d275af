using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TelvaRia.Core;
using TelvaRia.Pdf;

namespace TelvaRia.Tests
{
    /// <summary>Runs a tool the way MainWindow does: ToolRegistry, default options, JobRunner.Run.</summary>
    public static class ToolHarness
    {
        public static ToolItem Find(string id)
        {
            return Enum.GetValues(typeof(ToolCategory)).Cast<ToolCategory>()
                .SelectMany(ToolRegistry.ByCategory).Single(t => t.Id == id);
        }

        /// <summary>Options as ToolOptionsWindow hands them over for the defaults, then the given key/value pairs.</summary>
        public static JobResult Run(string id, IEnumerable<string> files, string outputDir, params string[] options)
        {
            var tool = Find(id);
            var map = tool.Parameters.ToDictionary(p => p.Key, p => p.DefaultValue ?? "");
            for (int i = 0; i + 1 < options.Length; i += 2) map[options[i]] = options[i + 1];
            var request = new ToolRequest { Files = files.ToList(), OutputDirectory = outputDir, Options = map };
            return JobRunner.Run(tool, request, delegate { }, delegate { }, CancellationToken.None);
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "TelvaRiaTests", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A PDF with one page per text, each text near the top left of an A4 page.</summary>
        public static string MakePdf(string dir, string name, params string[] pageTexts)
        {
            string path = Path.Combine(dir, name);
            PdfFactory.WriteDocument(path, PageSize.A4, 36, (doc, writer) =>
            {
                for (int i = 0; i < pageTexts.Length; i++)
                {
                    if (i > 0) doc.NewPage();
                    doc.Add(new Paragraph(pageTexts[i], PdfFonts.Create(14)));
                }
            });
            return path;
        }
    }
}
