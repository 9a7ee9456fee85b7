/*
 * Turns the text of one paragraph into a flat list of inline nodes in a single left-to-right scan.
 * Parse collects plain characters in a StringBuilder. Whenever a construct matches at the current
 * position, it flushes that buffer as a text node and appends the construct's node. Nested content
 * (link labels, emphasis, underline) is parsed by calling Parse again on the inner substring.
 * TryDelimited, FindClose, TryLink and FindBacktickClose only look ahead and report positions, so
 * the cursor is only ever moved by Parse. When a construct fails to close, its opening characters
 * are kept as literal text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace NoteMark.Engine
{
    /// <summary>段内 Markdown → Inline 序列：强调、代码、公式、链接/图片、自动链接、转义与字符实体。</summary>
    internal static class InlineParser
    {
        // 与 MarkdownParser.RxInlineLatex 同一规则，锚定在当前位置
        static readonly Regex RxLatexAt = new Regex(@"\G\$(?!\$)(?=[^\s$])(?:[^$\n]*[^\s$\\])\$(?!\d)");
        /// <summary>
        /// Matches only at the given start position. Group 1 is the address without the angle
        /// brackets, and only http, https, ftp and mailto forms qualify.
        /// </summary>
        static readonly Regex RxAutolinkAt = new Regex(@"\G<((?:https?|ftp)://[^\s<>]+|mailto:[^\s<>]+)>", RegexOptions.IgnoreCase);
        /// <summary>
        /// The characters a backslash may escape; a backslash before anything else stays in the
        /// text as it is.
        /// </summary>
        const string Punct = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";

        /// <summary>
        /// decodeEntities is passed unchanged into every nested Parse call, so turning it off also
        /// affects link labels and emphasis contents. Null or empty text gives an empty list.
        /// </summary>
        public static List<Inline> Parse(string text, bool decodeEntities = true)
        {
            var result = new List<Inline>();
            if (string.IsNullOrEmpty(text)) return result;
            var buf = new StringBuilder();
            int i = 0, n = text.Length;
            while (i < n)
            {
                char c = text[i];
                // An escaped punctuation character goes straight into the text buffer, so for
                // example \* can never open emphasis.
                if (c == '\\' && i + 1 < n && Punct.IndexOf(text[i + 1]) >= 0) { buf.Append(text[i + 1]); i += 2; continue; }
                if (c == '`')
                {
                    // The close must be a backtick run of exactly the same length: in "``a`b``"
                    // the single backtick inside is skipped and the span holds "a`b". With no
                    // close, the whole opening run is kept literally and scanning resumes after
                    // it.
                    int run = RunLength(text, i, '`');
                    int close = FindBacktickClose(text, i + run, run);
                    if (close < 0) { buf.Append(text, i, run); i += run; continue; }
                    string code = text.Substring(i + run, close - i - run);
                    // One space is stripped from each end only when both ends have one and the
                    // content is not all spaces, so "`` `x` ``" yields "`x`" while a span of only
                    // spaces keeps them.
                    if (code.Length >= 2 && code[0] == ' ' && code[code.Length - 1] == ' ' && code.Trim().Length > 0)
                        code = code.Substring(1, code.Length - 2);
                    Flush(result, buf);
                    result.Add(new InlineCode(code));
                    i = close + run;
                    continue;
                }
                if (c == '$')
                {
                    // The pattern needs a non-space right after the opening $, a closing $ not
                    // preceded by a space or backslash, and no digit after it. So "$5 and $6"
                    // stays text, while "$x^2$" becomes a formula holding "x^2".
                    var m = RxLatexAt.Match(text, i);
                    if (m.Success)
                    {
                        Flush(result, buf);
                        result.Add(new InlineLatex(m.Value.Substring(1, m.Length - 2)));
                        i += m.Length;
                        continue;
                    }
                    // A failed $ run is copied whole, so "$$" is not retried starting at its
                    // second dollar.
                    int run = RunLength(text, i, '$');
                    buf.Append(text, i, run); i += run;
                    continue;
                }
                if (c == '!' && i + 1 < n && text[i + 1] == '[')
                {
                    string label, url; int end;
                    // TryLink starts at the '[' after the '!'; if it fails, the '!' falls through
                    // and ends up as plain text.
                    if (TryLink(text, i + 1, out label, out url, out end))
                    {
                        Flush(result, buf);
                        result.Add(new InlineImage(label, url));
                        i = end;
                        continue;
                    }
                }
                if (c == '[')
                {
                    string label, url; int end;
                    if (TryLink(text, i, out label, out url, out end))
                    {
                        Flush(result, buf);
                        // The label is parsed recursively, so emphasis inside link text becomes
                        // child nodes; a title in the parentheses is checked by TryLink but not
                        // kept.
                        result.Add(new InlineLink(url, Parse(label, decodeEntities)));
                        i = end;
                        continue;
                    }
                }
                if (c == '<')
                {
                    var am = RxAutolinkAt.Match(text, i);
                    if (am.Success)
                    {
                        Flush(result, buf);
                        result.Add(new InlineAutolink(am.Groups[1].Value));
                        i += am.Length;
                        continue;
                    }
                    // Only the first "</u>" after the opener closes it. The check close > i + 3
                    // rejects an empty "<u></u>", which then stays literal text.
                    if (string.Compare(text, i, "<u>", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        int close = text.IndexOf("</u>", i + 3, StringComparison.OrdinalIgnoreCase);
                        if (close > i + 3)
                        {
                            Flush(result, buf);
                            result.Add(new InlineUnderline(Parse(text.Substring(i + 3, close - i - 3), decodeEntities)));
                            i = close + 4;
                            continue;
                        }
                    }
                }
                if (c == '&' && decodeEntities)
                {
                    int semi = text.IndexOf(';', i + 1);
                    // The name must be non-empty and the ';' at most ten characters past the '&'.
                    // So "&amp;" (distance 4) is tried, while an '&' with no ';' nearby is kept as
                    // text; unknown names also stay literal.
                    if (semi > i + 1 && semi - i <= 10)
                    {
                        string dec = DecodeCharRef(text.Substring(i + 1, semi - i - 1));
                        if (dec != null) { buf.Append(dec); i = semi + 1; continue; }
                    }
                }
                if (c == '*' || c == '_' || c == '~' || c == '=')
                {
                    int run = RunLength(text, i, c);
                    Inline node = null; int end = -1;
                    // ~~ and == only form strikethrough and highlight with a run of exactly two;
                    // "~~~" or a single '=' is kept literally.
                    if (c == '~' || c == '=')
                    {
                        if (run == 2) node = TryDelimited(text, i, new string(c, 2), decodeEntities, out end);
                    }
                    else
                    {
                        // For * and _ the double form is tried first, then the single. Traced for
                        // "***x***": "**" opens at 0, FindClose meets the lone '*' at 2 and skips
                        // it, then reaches the run at 4 and returns 5. The inner text "*x*" then
                        // becomes italic inside bold.
                        if (run >= 2) node = TryDelimited(text, i, new string(c, 2), decodeEntities, out end);
                        if (node == null) node = TryDelimited(text, i, c.ToString(), decodeEntities, out end);
                    }
                    if (node != null) { Flush(result, buf); result.Add(node); i = end; continue; }
                    // When nothing closes, the whole delimiter run is copied, so its later
                    // characters are not tried again as openers.
                    buf.Append(text, i, run); i += run;
                    continue;
                }
                buf.Append(c);
                i++;
            }
            Flush(result, buf);
            return result;
        }

        /// <summary>name 为 &amp; 与 ; 之间的文字；未知时返回 null。</summary>
        public static string DecodeCharRef(string name)
        {
            // MarkdownExporter's entity table: the one entity decodes, or the text comes back unchanged.
            if (string.IsNullOrEmpty(name) || name.IndexOf('&') >= 0) return null;
            string ent = "&" + name + ";";
            // An unknown name is detected by the exporter handing the input back untouched.
            // Rejecting names containing '&' keeps a second entity from being decoded inside this
            // one.
            string dec = MarkdownExporter.DecodeEntities(ent);
            return dec == ent ? null : dec;
        }

        // 强调类：开符后不能是空白；'_' 不能在词内开闭
        private static Inline TryDelimited(string text, int i, string delim, bool decode, out int end)
        {
            end = -1;
            int from = i + delim.Length;
            // The opener must be followed by a non-space character; end stays -1 on every failure
            // path.
            if (from >= text.Length || char.IsWhiteSpace(text[from])) return null;
            char c = delim[0];
            if (c == '_' && i > 0 && char.IsLetterOrDigit(text[i - 1])) return null;
            int close = FindClose(text, from, delim);
            if (close < 0) return null;
            // Inner content is parsed with the same entity setting, and end points just past the
            // closing delimiter.
            var inner = Parse(text.Substring(from, close - from), decode);
            end = close + delim.Length;
            if (delim == "**" || delim == "__") return new InlineBold(inner);
            if (delim == "*" || delim == "_") return new InlineItalic(inner);
            if (delim == "~~") return new InlineStrike(inner);
            // Only "==" reaches this line, since Parse calls this method with no other delimiter.
            return new InlineHighlight(inner);
        }

        /// <summary>
        /// Returns the index where the closing delimiter starts, or -1. A character after a
        /// backslash and whole code spans are skipped, so delimiters inside them never close. In a
        /// run longer than the delimiter, the close is taken from the run's end.
        /// </summary>
        private static int FindClose(string text, int from, string delim)
        {
            char c = delim[0];
            int n = text.Length;
            for (int j = from; j < n; j++)
            {
                char ch = text[j];
                if (ch == '\\') { j++; continue; }
                if (ch == '`')
                {
                    int run = RunLength(text, j, '`');
                    int close = FindBacktickClose(text, j + run, run);
                    j = (close < 0 ? j + run : close + run) - 1;
                    continue;
                }
                if (ch != c) continue;
                int len = RunLength(text, j, c);
                // 单符号遇到成对的 "**" 视为内层粗体整体跳过
                if (delim.Length == 1 && len == 2) { j += len - 1; continue; }
                if (len < delim.Length) { j += len - 1; continue; }
                int at = j + len - delim.Length;
                // The close needs content before it (at > from) and a non-space just before the
                // run. Traced for "*a **b** c*": both "**" runs are skipped and the '*' at 10 is
                // returned, giving the inner text "a **b** c".
                bool ok = at > from && !char.IsWhiteSpace(text[j - 1]);
                // '_' may not close when a letter or digit follows it, mirroring the rule for the
                // opener.
                if (ok && c == '_' && at + delim.Length < n && char.IsLetterOrDigit(text[at + delim.Length])) ok = false;
                if (ok) return at;
                j += len - 1;
            }
            return -1;
        }

        // [label](url "title")：label 可嵌套方括号，url 可用 <> 包裹
        private static bool TryLink(string text, int open, out string label, out string url, out int end)
        {
            label = url = null; end = -1;
            int depth = 0, j = open, n = text.Length;
            for (; j < n; j++)
            {
                char ch = text[j];
                if (ch == '\\') { j++; continue; }
                // Only the ']' that brings the depth back to zero ends the label, so "[a [b]
                // c](u)" keeps "a [b] c" as its label.
                if (ch == '[') depth++;
                else if (ch == ']' && --depth == 0) break;
            }
            // The ']' must be followed at once by '('; a label with no matching ']' also fails
            // here.
            if (j >= n || j + 1 >= n || text[j + 1] != '(') return false;
            label = text.Substring(open + 1, j - open - 1);
            int k = j + 2;
            while (k < n && text[k] == ' ') k++;
            int destStart = k, destEnd;
            // An angle-bracket destination runs to the first '>' and may contain spaces. Otherwise
            // the destination ends at a space or at a ')' that balances no earlier '(', so
            // "[a](f(x))" gives the url "f(x)".
            if (k < n && text[k] == '<')
            {
                int gt = text.IndexOf('>', k + 1);
                if (gt < 0) return false;
                url = text.Substring(k + 1, gt - k - 1);
                k = gt + 1;
            }
            else
            {
                int paren = 0;
                for (; k < n; k++)
                {
                    char ch = text[k];
                    if (ch == '\\') { k++; continue; }
                    if (ch == ' ') break;
                    if (ch == '(') paren++;
                    else if (ch == ')') { if (paren == 0) break; paren--; }
                }
                destEnd = Math.Min(k, n);
                url = text.Substring(destStart, destEnd - destStart);
            }
            while (k < n && text[k] == ' ') k++;
            // A title in matching quotes is skipped over, and its text is not returned.
            if (k < n && (text[k] == '"' || text[k] == '\''))
            {
                int q = text.IndexOf(text[k], k + 1);
                if (q < 0) return false;
                k = q + 1;
                while (k < n && text[k] == ' ') k++;
            }
            if (k >= n || text[k] != ')') return false;
            end = k + 1;
            return true;
        }

        /// <summary>
        /// Skips any backtick run of another length as a whole so it cannot pair; -1 means no run
        /// of exactly run backticks remains.
        /// </summary>
        private static int FindBacktickClose(string text, int from, int run)
        {
            int j = from;
            while (j < text.Length)
            {
                int k = text.IndexOf('`', j);
                if (k < 0) return -1;
                int len = RunLength(text, k, '`');
                if (len == run) return k;
                j = k + len;
            }
            return -1;
        }

        /// <summary>
        /// Count of consecutive c starting at i; zero when text[i] is not c.
        /// </summary>
        private static int RunLength(string text, int i, char c)
        {
            int j = i;
            while (j < text.Length && text[j] == c) j++;
            return j - i;
        }

        /// <summary>
        /// Empties the buffer into the list. If the list already ends with a text node, the text is
        /// appended to it, so Flush never places a second text node right after another.
        /// </summary>
        private static void Flush(List<Inline> result, StringBuilder buf)
        {
            if (buf.Length == 0) return;
            var last = result.Count > 0 ? result[result.Count - 1] as InlineText : null;
            if (last != null) last.Text += buf.ToString();
            else result.Add(new InlineText(buf.ToString()));
            buf.Clear();
        }
    }
}
