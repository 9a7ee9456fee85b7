/*
 * Splits text into chunks of at most maxChars characters while keeping paragraphs together where
 * it can. SplitBlocks normalises line endings, trims trailing whitespace and breaks the text on
 * blank lines, except inside ``` or ~~~ fences. Split then packs whole blocks into a buffer,
 * joining them with a blank line. It flushes the buffer when the next block would not fit. A block
 * longer than maxChars is cut into fixed-length pieces.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NoteMark.Ai
{
    public static class AiChunker
    {
        public static List<string> Split(string text, int maxChars)
        {
            List<string> list = new List<string>();
            // Null or empty text yields an empty list, never null.
            if (string.IsNullOrEmpty(text))
            { return list; }
            // A zero or negative limit falls back to 4000 characters.
            if (maxChars <= 0) { maxChars = 4000; }

            List<string> blocks = SplitBlocks(text);
            StringBuilder buf = new StringBuilder();
            foreach (string block in blocks)
            {
                // Hard cut example: a 9000-character block with maxChars 4000 becomes pieces of
                // 4000, 4000 and 1000, each its own chunk.
                if (block.Length > maxChars)
                {
                    // 单块超长：先落当前缓冲，再按长度硬切
                    if (buf.Length > 0) { list.Add(buf.ToString()); buf.Length = 0; }
                    for (int i = 0; i < block.Length; i += maxChars)
                    { list.Add(block.Substring(i, Math.Min(maxChars, block.Length - i))); }
                    continue;
                }
                // Counts the two-character "\n\n" separator, so a 10-character buffer plus a
                // 5-character block measures 17.
                int len = buf.Length == 0 ? block.Length : buf.Length + 2 + block.Length;
                // The buffer is only flushed when it holds something, so an empty chunk is never
                // emitted.
                if (len > maxChars && buf.Length > 0)
                {
                    list.Add(buf.ToString());
                    buf.Length = 0;
                }
                if (buf.Length > 0) { buf.Append("\n\n"); }
                buf.Append(block);
            }
            if (buf.Length > 0) { list.Add(buf.ToString()); }
            return list;
        }

        private static List<string> SplitBlocks(string text)
        {
            List<string> blocks = new List<string>();
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            StringBuilder cur = new StringBuilder();
            bool inFence = false;
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                string ltrim = line.TrimStart();
                // Any line starting with a fence marker flips the state, so blank lines inside a
                // fence stay part of the current block.
                if (ltrim.StartsWith("```", StringComparison.Ordinal) || ltrim.StartsWith("~~~", StringComparison.Ordinal))
                { inFence = !inFence; }
                if (!inFence && line.Trim().Length == 0)
                {
                    // 段落边界
                    if (cur.Length > 0) { blocks.Add(cur.ToString().TrimEnd()); cur.Length = 0; }
                    continue;
                }
                if (cur.Length > 0) { cur.Append('\n'); }
                cur.Append(line);
            }
            if (cur.Length > 0) { blocks.Add(cur.ToString().TrimEnd()); }
            return blocks;
        }
    }
}
