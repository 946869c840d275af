using System;
using System.Collections.Generic;
using TelvaRia.Core;

namespace TelvaRia.Converters
{
    public static class PdfToText
    {
        public static List<string> Convert(ToolRequest r) { throw new NotImplementedException(); }
    }
}
