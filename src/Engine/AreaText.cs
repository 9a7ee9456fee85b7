/*
 * Produces a colored line-number prefix for code lines and can later recognize that prefix and
 * remove it. The parser accepts up to six leading spaces or tabs, one to six digits and exactly
 * two spaces, which matches the padded number plus two spaces that LineNumPrefix writes.
 */
using System;

namespace NoteMark.Engine
{
    /// <summary>自动行号文本的生成与剥离。</summary>
    public static class AreaText
    {
        /// <summary>整个区域使用一致的列宽，保持与编辑器区域相同的垂直对齐。</summary>
        public static string LineNumPrefix(int n, int total, string color = null)
        {
            int w = Math.Max(2, total.ToString().Length);
            string safeColor = CssVal.SafeColor(color, "#A6A6A6");
            return "<span style='color:" + safeColor + "'>" + Highlighter.Escape(n.ToString().PadLeft(w) + "  ") + "</span>";
        }

        /// <summary>
        /// 安全剥离自动生成的行号前缀（`^[ ]*\d+  `）。若当前数字不匹配期望值（expected），
        /// 认定为用户手动输入的代码，不误剥离，原样返回。缺省传 -1 时维持宽松模式。
        /// </summary>
        public static string StripLineNumber(string text)
        {
            return StripLineNumber(text, -1);
        }

        public static string StripLineNumber(string text, int expected)
        {
            if (!TryParseLineNumber(text, out int value, out int len)) return text;
            if (expected >= 0 && value != expected) return text;
            return text.Substring(len);
        }

        public static bool HasLineNumber(string text, int expected)
        {
            return TryParseLineNumber(text, out int value, out int len) && value == expected;
        }

        private static bool TryParseLineNumber(string text, out int number, out int length)
        {
            number = 0; length = 0;
            if (string.IsNullOrEmpty(text)) return false;
            int n = text.Length;
            int i = 0;
            // 可选的前导空白（最多 6 个）。
            while (i < n && i < 6 && (text[i] == ' ' || text[i] == '\t')) i++;
            int digitStart = i;
            while (i < n && i - digitStart < 7 && (text[i] >= '0' && text[i] <= '9')) i++;
            int digitCount = i - digitStart;
            if (digitCount < 1 || digitCount > 6) return false;
            if (i + 1 >= n || text[i] != ' ' || text[i + 1] != ' ') return false;
            if (!int.TryParse(text.Substring(digitStart, digitCount), out int parsed)) return false;
            number = parsed;
            // The length covers the padding, the digits and both spaces. For example, " 12  x"
            // gives number 12 and length 5.
            length = i + 2;
            return true;
        }
    }
}
