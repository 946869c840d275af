using System;
using System.Collections.Generic;
using TelvaRia.Core;

namespace TelvaRia.Pdf
{
    public static class PdfSecurityService
    {
        public static List<string> SetPassword(ToolRequest r) { throw new NotImplementedException(); }
        public static List<string> RemovePassword(ToolRequest r) { throw new NotImplementedException(); }
    }
}
