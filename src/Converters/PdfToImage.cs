using System;
using System.Collections.Generic;
using TelvaRia.Core;

namespace TelvaRia.Converters
{
    public static class PdfToImage
    {
        public static List<string> Convert(ToolRequest r) { throw new NotImplementedException(); }
    }
}
