using System;
using TelvaRia.Core;

namespace TelvaRia.Converters
{
    public static class LibreOfficeBridge
    {
        public static bool IsAvailable { get { return false; } }
        public static void ConvertToPdf(string input, string output, JobContext ctx) { throw new NotImplementedException(); }
    }
}
