/*
 * Builds and reads JSON with plain string work, not a parser. Quote writes a complete string
 * literal. ExtractString and ExtractInt find a key's value through ValueStart, which scans the raw
 * text for the first quoted key followed by a colon, at any nesting depth, and then read the value
 * in place.
 */
using System;
using System.Globalization;
using System.Text;

namespace NoteMark.Util
{
    /// <summary>手写 JSON 的小工具：字符串转义，以及不做完整解析、按键名在原文里查找取值。</summary>
    public static class JsonUtil
    {
        /// <summary>完整的 JSON 字符串字面量（含两侧引号）；null 视为空串。</summary>
        public static string Quote(string s)
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 16);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// 原文中第一个 "key" 的字符串值（已反转义）；没有该键、值不是字符串或字符串不完整时返回 null。
        /// 键名连同引号一起匹配，所以 "content" 不会命中 "reasoning_content"。
        /// </summary>
        public static string ExtractString(string json, string key)
        {
            int p = ValueStart(json, key);
            // Only a string value qualifies. A value that starts with anything but a quote, such
            // as a number, true or null, gives null.
            if (p < 0 || json[p] != '"') return null;
            var sb = new StringBuilder();
            for (int i = p + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character means the string is cut off, so the result is
                // null.
                if (++i >= json.Length) return null;
                char e = json[i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int code;
                        // Needs four hex digits with at least one character after them. Otherwise
                        // the 'u' is kept literally and the following characters are read as plain
                        // text.
                        if (i + 4 < json.Length
                            && int.TryParse(json.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            // The two halves of a surrogate pair arrive as two escapes and join
                            // up as two UTF-16 units here.
                            sb.Append((char)code);
                            i += 4;
                        }
                        else sb.Append('u');
                        break;
                    default: sb.Append(e); break;   // \" \\ \/ and anything unknown
                }
            }
            // No closing quote was found, so the string is incomplete.
            return null;
        }

        /// <summary>原文中第一个 "key" 的整数值；没有或不是整数时为 0。</summary>
        public static int ExtractInt(string json, string key)
        {
            int p = ValueStart(json, key);
            if (p < 0) return 0;
            int end = p;
            // Reads an optional minus and the digits after it. So 12.5 gives 12, a quoted "5" or
            // true gives 0, and a number too large for int fails the parse and gives 0.
            if (end < json.Length && json[end] == '-') end++;
            while (end < json.Length && json[end] >= '0' && json[end] <= '9') end++;
            int v;
            return int.TryParse(json.Substring(p, end - p), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>第一个后面跟着冒号的 "key" 的值的起点；找不到时为 -1。</summary>
        private static int ValueStart(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return -1;
            string needle = "\"" + key + "\"";
            int from = 0;
            while (true)
            {
                int k = json.IndexOf(needle, from, StringComparison.Ordinal);
                if (k < 0) return -1;
                int i = SkipSpace(json, k + needle.Length);
                // A match without a following colon, such as the key's text used as a value or an
                // array item, is skipped, and the search resumes one character later.
                if (i < json.Length && json[i] == ':')
                {
                    i = SkipSpace(json, i + 1);
                    // Whitespace after the colon is skipped. A colon at the very end gives -1, so
                    // callers can index json[p] without a bounds check.
                    return i < json.Length ? i : -1;
                }
                from = k + 1;
            }
        }

        private static int SkipSpace(string s, int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            return i;
        }
    }
}
