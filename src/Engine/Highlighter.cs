using System;
using System.Collections.Generic;

namespace NoteMark.Engine
{
    internal static class Highlighter
    {
        public static string Escape(string s) { throw new NotImplementedException(); }
        public static string EscapeAttr(string s) { throw new NotImplementedException(); }
        public static string SafeHref(string url) { throw new NotImplementedException(); }
        public static string[] HighlightBlock(string lang, List<string> lines) { throw new NotImplementedException(); }
        public static string LineNumberColor() { throw new NotImplementedException(); }
    }
}
