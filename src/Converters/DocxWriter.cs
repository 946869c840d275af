using System;

namespace TelvaRia.Converters
{
    public sealed class DocxWriter
    {
        public void AddParagraph(string text) { throw new NotImplementedException(); }
        public void Save(string path) { throw new NotImplementedException(); }
    }
}
