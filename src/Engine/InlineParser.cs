using System;
using System.Collections.Generic;

namespace NoteMark.Engine
{
    internal static class InlineParser
    {
        public static List<Inline> Parse(string text, bool decodeEntities = true) { throw new NotImplementedException(); }
        public static string DecodeCharRef(string name) { throw new NotImplementedException(); }
    }
}
