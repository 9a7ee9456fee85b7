using System;

namespace NoteMark.Engine
{
    internal static class LatexInline
    {
        public static string ToUnicode(string tex) { throw new NotImplementedException(); }
    }
}
