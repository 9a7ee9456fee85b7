using System;
using System.Collections.Generic;

namespace NoteMark.Engine
{
    public class DiagramRenderer
    {
        public bool Available { get { return true; } }
        public byte[] Render(string lang, List<string> lines) { throw new NotImplementedException(); }
        public static bool IsFenceLang(string lang) { throw new NotImplementedException(); }
        public static string NormalizeLang(string lang) { throw new NotImplementedException(); }
        public static string MermaidTheme(ThemeConfig theme) { throw new NotImplementedException(); }
    }
}
