/*
 * Reads theme stylesheet text into a list of rules, each a set of selectors with its declarations.
 * It then answers last-wins lookups for a selector and property, and turns the raw values into
 * normalised colours, fonts and pixel sizes. CssSheet.Parse builds the rules, and Prop searches
 * them from the end. CssVal converts single values and returns null for anything it does not
 * accept, and TyporaStyle.Resolve ties these into one set of fields. Resolve first works out a
 * base font size from html, body and #write, because em and % values for headings, code and line
 * height are computed from it. A null field means the theme gave no usable value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NoteMark.Engine
{
    /// <summary>
    /// 最小 Cascading Style Sheets 解析器（规则集 + 逗号分隔选择器 + 逐属性）。
    /// 和完整解析器的区别：
    ///   1. 不理解 @media / @supports 等规则，整段原样跳过；
    ///   2. 同一属性以文件里最后出现的那条规则为准；
    ///   3. 允许任意空白，所有属性原样保存。
    /// </summary>
    public sealed class CssRule
    {
        // === Fields ===
        public string[] Selectors = new string[0];
        /// <summary>
        /// Property names compare case-insensitively; a later declaration of the same name inside
        /// one rule overwrites the earlier one.
        /// </summary>
        public readonly Dictionary<string, string> Props =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds the parsed rules in file order; Prop relies on that order to let later rules win.
    /// </summary>
    public sealed class CssSheet
    {
        /// <summary>
        /// Exposes the live list, not a copy; Resolve walks it in file order to build the highlight
        /// palette.
        /// </summary>
        public IList<CssRule> Rules { get { return _rules; } }

        /// <summary>解析容错：遇到 @规则就整段跳过，绝不因块里出现 } 而错位。</summary>
        public static CssSheet Parse(string css)
        {
            var sheet = new CssSheet();
            // Null or empty input gives a sheet with no rules.
            if (string.IsNullOrEmpty(css)) return sheet;
            // Comments are removed first so that braces or semicolons inside them cannot throw off
            // the scan.
            css = StripComments(css);

            int i = 0, n = css.Length;
            while (i < n)
            {
                // Each pass takes the text before the next { as the selector list; when no {
                // remains, the rest of the text is ignored.
                int open = css.IndexOf('{', i);
                if (open < 0) break;
                string selText = css.Substring(i, open - i).Trim();

                if (selText.StartsWith("@", StringComparison.Ordinal))
                {
                    // ① 无花括号的 at 规则：@import "x.css";
                    int semi = css.IndexOf(';', i);
                    // If a ; comes before the next {, the at-rule has no block, as with @import
                    // "x.css"; followed by a normal rule, and scanning resumes just after the ;.
                    if (semi >= 0 && semi < open) { i = semi + 1; continue; }
                    // ② @media / @supports / @font-face / @keyframes：整段跳过。
                    i = SkipBlock(css, open);
                    continue;
                }

                // Ordinary rules end at the first }; if no } follows, the body runs to the end of
                // the text.
                int close = css.IndexOf('}', open + 1);
                if (close < 0) close = n;

                var rule = new CssRule();
                var sel = new List<string>();
                foreach (string part in selText.Split(','))
                {
                    // Runs of whitespace collapse to one space, so #write followed by a newline,
                    // some spaces and h1 is stored as #write h1 and can match in Prop.
                    string p = Regex.Replace(part, @"\s+", " ").Trim();
                    if (p.Length > 0) sel.Add(p);
                }
                rule.Selectors = sel.ToArray();

                string body = css.Substring(open + 1, close - open - 1);
                foreach (string decl in body.Split(';'))
                {
                    int colon = decl.IndexOf(':');
                    if (colon <= 0) continue;
                    string name = decl.Substring(0, colon).Trim();
                    string value = decl.Substring(colon + 1).Trim();
                    if (name.Length == 0 || value.Length == 0) continue;
                    rule.Props[name] = value;
                }

                // Rules with no selectors or no usable declarations are not kept.
                if (rule.Selectors.Length > 0 && rule.Props.Count > 0) sheet._rules.Add(rule);
                i = close + 1;
            }
            return sheet;
        }

        /// <summary>
        /// 取选择器在文件中«最后出现»的属性值；命中的规则没有该属性时继续向前找，都没有则返回 null。
        /// <see cref="CssRule.Selectors"/> 中任一元素等于 <paramref name="selector"/>，或以其结尾且前面不连着名字字符（如 #write h1，而非 tbody）即视为命中。
        /// </summary>
        public string Prop(string selector, string prop)
        {
            // Walks the rules from last to first so that a later rule overrides an earlier one;
            // precedence comes from source order only.
            for (int i = _rules.Count - 1; i >= 0; i--)
            {
                CssRule r = _rules[i];
                foreach (string sel in r.Selectors)
                {
                    if (!Matches(sel, selector)) continue;
                    string v;
                    // The break leaves the selector loop for this rule, so the search goes on with
                    // earlier rules; only the first matching selector of each rule is tried.
                    if (!r.Props.TryGetValue(prop, out v)) break; // 此规则没有该属性时，继续向前回溯。
                    return v;
                }
            }
            return null;
        }

        private static bool Matches(string piece, string target)
        {
            // An exact match, ignoring case, is checked first.
            if (string.Equals(piece, target, StringComparison.OrdinalIgnoreCase)) return true;
            if (!piece.EndsWith(target, StringComparison.OrdinalIgnoreCase)) return false;
            // "tbody" or ".md-toc-h1" name another element; "#write h1", "#write>h1" or
            // "pre.md-fences" do not.
            char c = piece[piece.Length - target.Length - 1];
            // With target h1, #write h1 has a space before h1 and matches, while .md-toc-h1 has
            // '-' and does not. With target body, tbody has 't' before it and is rejected. A
            // target starting with '.' or '#' matches any selector ending with it, such as
            // pre.md-fences for .md-fences.
            return !char.IsLetterOrDigit(target[0]) || !(char.IsLetterOrDigit(c) || c == '-' || c == '_');
        }

        /// <summary>跳过一个从 openBrace（含）开始的花括号块，返回块尾之后的下标（块内嵌套花括号也安全）。</summary>
        private static int SkipBlock(string css, int openBrace)
        {
            // The first character read is the opening brace, so depth becomes 1, and the block
            // ends when depth returns to 0. For @media x { a { } } the result is the index after
            // the last }. A block that never closes runs to the end of the text.
            int depth = 0;
            for (int i = openBrace; i < css.Length; i++)
            {
                if (css[i] == '{') depth++;
                else if (css[i] == '}')
                {
                    depth--;
                    if (depth == 0) return i + 1;
                }
            }
            return css.Length;
        }

        /// <summary>去掉 /* … */ 注释；未闭合的注释连同其后内容一并丢弃。</summary>
        private static string StripComments(string css)
        {
            if (css.IndexOf("/*", StringComparison.Ordinal) < 0) return css;
            var sb = new System.Text.StringBuilder(css.Length);
            int i = 0, n = css.Length;
            while (i < n)
            {
                int pos = css.IndexOf("/*", i, StringComparison.Ordinal);
                if (pos < 0) { sb.Append(css, i, n - i); break; }
                sb.Append(css, i, pos - i);
                int end = css.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                if (end < 0) break;
                i = end + 2;
            }
            return sb.ToString();
        }

        // === Fields ===
        private readonly List<CssRule> _rules = new List<CssRule>();
    }

    /// <summary>把一条属性值归一化；不认识的值一律返回 null（由调用方取兜底）。</summary>
    public static class CssVal
    {
        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign, spaces or separators.
        /// </summary>
        private static readonly NumberStyles AsciiNs = NumberStyles.None;

        /// <summary>归一化为 #RRGGBB 大写串；命名色仅收常用的少数几个，其他一律丢弃。</summary>
        public static string NormColor(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            v = v.Trim();
            if (v.Length == 0) return null;

            if (v.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first three channels are read, and any alpha part of rgba is ignored:
                // rgba(51, 51, 51, 0.5) gives #333333.
                Match m = Regex.Match(v, @"rgba?\s*\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})");
                if (!m.Success) return null;
                // CSS 色通道固定 0~255；在这里就拦掉 300,200,100 这类写法。
                int r, g, b;
                if (!int.TryParse(m.Groups[1].Value, AsciiNs, CultureInfo.InvariantCulture, out r)
                    || !int.TryParse(m.Groups[2].Value, AsciiNs, CultureInfo.InvariantCulture, out g)
                    || !int.TryParse(m.Groups[3].Value, AsciiNs, CultureInfo.InvariantCulture, out b)
                    || r > 255 || g > 255 || b > 255) return null;
                return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
            }
            if (v[0] == '#')
            {
                string h = v.Substring(1).Trim();
                // Three-digit shorthand doubles each digit, so #abc becomes #AABBCC.
                if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
                // Four or five hex digits are rejected; six or more keep the first six, so
                // #11223344 becomes #112233.
                if (h.Length < 6) return null;
                for (int i = 0; i < 6; i++)
                    if (!Uri.IsHexDigit(h[i])) return null; // 拦掉 #GGG / #abc;drop 这些非法值
                return "#" + h.Substring(0, 6).ToUpperInvariant();
            }

            // Names compare case-insensitively; any other named colour, including transparent,
            // returns null.
            switch (v.ToLowerInvariant())
            {
                case "white": return "#FFFFFF";
                case "black": return "#000000";
                case "red": return "#FF0000";
                case "green": return "#008000";
                case "blue": return "#0000FF";
                case "silver": return "#C0C0C0";
                case "gray": case "grey": return "#808080";
                case "lightgray": case "lightgrey": return "#D3D3D3";
                case "darkgray": case "darkgrey": return "#A9A9A9";
                case "yellow": return "#FFFF00";
                case "orange": return "#FFA500";
                default: return null;
            }
        }

        /// <summary>值非法则退到 fallback。</summary>
        public static string SafeColor(string v, string fallback)
        {
            string c = NormColor(v);
            // An empty or unrecognised value gives fallback, which may itself be null.
            return !string.IsNullOrEmpty(c) ? c : fallback;
        }

        /// <summary>原样透传（字体名/family），但先剥掉所有高危字符。</summary>
        public static string SafeCssValue(string v, string fallback)
        {
            // Null or empty input gives fallback.
            if (string.IsNullOrEmpty(v)) return fallback;
            var sb = new System.Text.StringBuilder(v.Length);
            foreach (char c in v)
            {
                // Removes line breaks, quotes, braces, angle brackets, semicolons and backslashes
                // and keeps everything else: "Segoe UI"; becomes Segoe UI.
                switch (c)
                {
                    case '\r':
                    case '\n':
                    case '"':
                    case '\'':
                    case '{':
                    case '}':
                    case '<':
                    case '>':
                    case ';':
                    case '\\':
                        continue;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            string s = sb.ToString().Trim();
            // If nothing is left after removal and trimming, fallback is returned.
            return s.Length == 0 ? fallback : s;
        }

        /// <summary>
        /// Behaves exactly like SafeCssValue.
        /// </summary>
        public static string SafeFont(string v, string fallback) { return SafeCssValue(v, fallback); }

        /// <summary>
        /// 长度归一化到 px：px 原样、pt 换算 96dpi、
        /// em/rem/% 按调用方传入的基准字号换算。
        /// 不认识的值一律返回 null，让调用方用兜底。
        /// </summary>
        public static double? SizePx(string v, double basePx)
        {
            if (string.IsNullOrEmpty(v)) return null;
            // The pattern is not anchored, so the first number-and-unit pair anywhere in the value
            // is used. Units must be lowercase, so 12PX returns null.
            Match m = Regex.Match(v, @"(-?[\d.]+)\s*(px|pt|em|rem|%)");
            if (!m.Success) return null;
            double num;
            // Text such as 1.2.3 matches the pattern but fails to parse and returns null.
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out num)) return null;
            switch (m.Groups[2].Value)
            {
                case "px": return num;
                // Points become pixels at 96 dpi: 12pt gives 16 px.
                case "pt": return num * 96 / 72;
                // Both em and rem scale by the caller's basePx, so 1.5em with base 16 gives 24,
                // and 150% with base 16 also gives 24.
                case "em": case "rem": return num * basePx;
                case "%": return num / 100 * basePx;
                default: return null;
            }
        }

        /// <summary>
        /// Converts pixels to points, rounded to one decimal and written with a dot: 16 px gives
        /// 12.0 and 14 px gives 10.5.
        /// </summary>
        public static string Pt(double px) { return Math.Round(px * 72.0 / 96.0, 1).ToString("0.0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// 取 font-family 的第一个族名：剥掉 !important、引号与高危字符；
        /// inherit / initial / unset 返回 null。
        /// </summary>
        public static string FirstFont(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            // "Open Sans", Arial !important gives Open Sans, and a lone Arial !important gives
            // Arial; the suffix is removed from the first family only.
            string first = v.Split(',')[0].Trim();
            first = Regex.Replace(first, @"!important\s*$", "", RegexOptions.IgnoreCase).Trim();
            first = first.Trim(new[] { '"', '\'' }).Trim();
            first = SafeCssValue(first, null);
            if (string.IsNullOrEmpty(first)) return null;
            string lower = first.ToLowerInvariant();
            // The keywords inherit, initial and unset name no font and give null.
            if (lower == "inherit" || lower == "initial" || lower == "unset") return null;
            return first;
        }

        /// <summary>以 16px 为基准调用 SizePx。</summary>
        public static double? PxRaw(string v) { return SizePx(v, 16); }

        public static string FirstNonNull(params string[] vals)
        {
            // Empty strings are skipped like null; if every value is empty, the result is null.
            foreach (string v in vals) if (!string.IsNullOrEmpty(v)) return v;
            return null;
        }
    }

    /// <summary>
    /// 解析后、转成 Word 可用的值：空串/遇到非法时全部返回 null（由调用方取兜底）。
    /// </summary>
    public sealed class TyporaStyle
    {
        /// <summary>
        /// Body font family and #RRGGBB colour, read from body and then from #write.
        /// </summary>
        public string BaseFont, BaseColor;
        public double? BasePx, LineMult, WriteMaxPx;   // Write 基准字号 px；倍数；Write 列最大宽 px
        /// <summary>
        /// The heading arrays run from index 0 for h1 to index 5 for h6.
        /// </summary>
        public readonly string[] HeadFont = new string[6];
        public readonly string[] HeadColor = new string[6];
        public readonly double?[] HeadPx = new double?[6];
        public readonly bool?[] HeadBold = new bool?[6];   // true=粗,false=常规/过细,null=主题未写
        /// <summary>
        /// Code-block colours and font; CodePx is in pixels.
        /// </summary>
        public string CodeBg, CodeFg, CodeFont;
        public double? CodePx;
        /// <summary>
        /// Blockquote and table-header colours as #RRGGBB, or null when the theme gives none.
        /// </summary>
        public string QuoteBg, QuoteFg;
        public string TableHeadBg, TableHeadFg;
        public readonly string[] Hljs = new string[4];  // keyword/string/comment/number

        /// <summary>无主题 CSS 时的空壳：所有属性取兜底。</summary>
        public static TyporaStyle Empty() { return new TyporaStyle(); }

        /// <summary>
        /// 把一份样式表解析成最终一组值：先取全局（html/body/#write）算出 em/% 的
        /// 实际基准，再逐条取各语义部位。family 一律先 FirstFont 处理。
        /// </summary>
        public static TyporaStyle Resolve(CssSheet sheet)
        {
            // With a null sheet every field stays null, the same as Empty().
            var ts = new TyporaStyle();
            if (sheet == null) return ts;

            // The html font-size sets the starting base relative to 16 px, so 62.5% gives 10 px.
            double baseFontPx = CssVal.SizePx(sheet.Prop("html", "font-size"), 16) ?? 16;
            // body is read before #write, so #write values win, and each one's em or % size is
            // relative to the base left by the one before. Example: html 62.5% gives 10, body
            // 1.6em gives 16, #write 1.1em gives 17.6.
            foreach (string probe in new[] { "body", "#write" })
            {
                string f = CssVal.FirstFont(sheet.Prop(probe, "font-family"));
                if (f != null) ts.BaseFont = f;
                string c = CssVal.NormColor(sheet.Prop(probe, "color"));
                if (c != null) ts.BaseColor = c;
                // em/% 的嵌套按父元素 font-size 算。
                string fs = sheet.Prop(probe, "font-size");
                double? bpx = CssVal.SizePx(fs, baseFontPx);
                if (bpx.HasValue) { baseFontPx = bpx.Value; ts.BasePx = bpx.Value; }
                // line-height uses the base just updated for this element, so 24px with a 16 px
                // base gives 1.5.
                double? lm = LineMultOf(sheet.Prop(probe, "line-height"), baseFontPx);
                if (lm.HasValue) ts.LineMult = lm;
                double? mw = CssVal.SizePx(sheet.Prop(probe, "max-width"), baseFontPx);
                if (mw.HasValue) ts.WriteMaxPx = mw;
            }
            // With no font-size on body or #write, BasePx takes the html-derived base, which is 16
            // px by default.
            if (!ts.BasePx.HasValue) ts.BasePx = baseFontPx;

            for (int i = 1; i <= 6; i++)
            {
                string sel = "h" + i;
                ts.HeadFont[i - 1] = CssVal.FirstFont(sheet.Prop(sel, "font-family"));
                ts.HeadColor[i - 1] = CssVal.NormColor(sheet.Prop(sel, "color"));
                // Heading em and % sizes use the final base from body and #write.
                ts.HeadPx[i - 1] = CssVal.SizePx(sheet.Prop(sel, "font-size"), baseFontPx);
                string w = (sheet.Prop(sel, "font-weight") ?? "").Trim().ToLowerInvariant();
                // A weight of 700 gives true, 500 gives false and bold gives true; values such as
                // inherit give null, and with no weight the slot also stays null.
                if (w.Length > 0) ts.HeadBold[i - 1] =
                    (w == "bold" || w == "bolder") ? true as bool? :
                    (w == "normal" || w == "lighter") ? false as bool? :
                    (int.TryParse(w, out int wn) ? (bool?)(wn >= 600) : null);
            }

            // Write 代码块的真正底板是 .md-fences/.md-code-block，不在 pre/code 上——取第一个非空值。
            string fencesBg = CssVal.FirstNonNull(
                sheet.Prop(".md-fences", "background"), sheet.Prop(".md-fences", "background-color"));
            string preBg = CssVal.FirstNonNull(
                sheet.Prop("pre", "background"), sheet.Prop("pre", "background-color"));
            string codeBg = sheet.Prop("code", "background");
            // The code background tries .md-fences, then pre, then code, taking the first that
            // NormColor accepts; .hljs is tried last, below.
            ts.CodeBg = CssVal.NormColor(fencesBg);
            if (ts.CodeBg == null) ts.CodeBg = CssVal.NormColor(preBg);
            if (ts.CodeBg == null) ts.CodeBg = CssVal.NormColor(codeBg);

            string fencesFg = sheet.Prop(".md-fences", "color");
            string preFg = sheet.Prop("pre", "color");
            string codeFg = sheet.Prop("code", "color");
            ts.CodeFg = CssVal.NormColor(fencesFg);
            if (ts.CodeFg == null) ts.CodeFg = CssVal.NormColor(preFg);
            if (ts.CodeFg == null) ts.CodeFg = CssVal.NormColor(codeFg);

            // Font and size take the first non-empty raw value from .md-fences, pre and code; if
            // that value is unusable the result is null, and the next source is not tried.
            ts.CodeFont = CssVal.FirstFont(CssVal.FirstNonNull(
                sheet.Prop(".md-fences", "font-family"), sheet.Prop("pre", "font-family"), sheet.Prop("code", "font-family")));
            ts.CodePx = CssVal.SizePx(CssVal.FirstNonNull(
                sheet.Prop(".md-fences", "font-size"), sheet.Prop("pre", "font-size"), sheet.Prop("code", "font-size")), baseFontPx);

            // Quote colours prefer blockquote over .md-quote and likewise pick the first non-empty
            // raw value before normalising it.
            ts.QuoteBg = CssVal.NormColor(CssVal.FirstNonNull(
                sheet.Prop("blockquote", "background"), sheet.Prop(".md-quote", "background")));
            ts.QuoteFg = CssVal.NormColor(CssVal.FirstNonNull(
                sheet.Prop("blockquote", "color"), sheet.Prop(".md-quote", "color")));

            // The header background checks th background, th background-color and then thead
            // background.
            ts.TableHeadBg = CssVal.NormColor(CssVal.FirstNonNull(
                sheet.Prop("th", "background"), sheet.Prop("th", "background-color"), sheet.Prop("thead", "background")));
            ts.TableHeadFg = CssVal.NormColor(CssVal.FirstNonNull(
                sheet.Prop("th", "color"), sheet.Prop("thead", "color")));

            // 代码高亮色盘：按文件顺序遍历，同一槽位以最后命中的规则为准。
            foreach (CssRule rule in sheet.Rules)
            {
                foreach (string selector in rule.Selectors)
                {
                    // A rule whose selectors fall in different groups sets each of those slots,
                    // and later rules overwrite earlier ones for the same slot.
                    int g = HljsGroup(selector);
                    if (g < 0) continue;
                    string v;
                    // Only the color property is read; other properties on highlight classes are
                    // ignored.
                    if (!rule.Props.TryGetValue("color", out v)) continue;
                    string nv = CssVal.NormColor(v);
                    if (nv != null) ts.Hljs[g] = nv;
                }
            }
            string hljsColor = CssVal.NormColor(sheet.Prop(".hljs", "color"));
            // The .hljs color and background are used only when no other source supplied the code
            // colours.
            if (ts.CodeFg == null) ts.CodeFg = hljsColor;
            // 其他来源都没有代码块底色时，用 .hljs 的背景兜底。
            string hljsBg = CssVal.NormColor(CssVal.FirstNonNull(
                sheet.Prop(".hljs", "background"), sheet.Prop(".hljs", "background-color")));
            if (ts.CodeBg == null) ts.CodeBg = hljsBg;

            return ts;
        }

        /// <summary>line-height：无单位数直接作倍数；带单位者按 <paramref name="baseFontPx"/> 换算出行高倍数。</summary>
        private static double? LineMultOf(string v, double baseFontPx)
        {
            if (string.IsNullOrEmpty(v)) return null;
            double num;
            // A unitless positive number is the multiple itself, so 1.6 gives 1.6. Zero or a
            // negative number falls through to the unit path, where a bare number has no unit and
            // gives null.
            if (double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out num) && num > 0) return num;
            double? px = CssVal.SizePx(v, baseFontPx);
            // A base of zero or less gives null instead of dividing.
            return px.HasValue && baseFontPx > 0 ? px.Value / baseFontPx : null;
        }

        /// <summary>代码块色盘分组：0=关键字 1=字符串 2=注释 3=数字/常量；未知一律 -1。
        /// 按选择器末尾的 hljs-* / cm-* 类名判定。</summary>
        private static int HljsGroup(string selector)
        {
            // Only a class at the very end of the selector counts, so span.hljs-string matches but
            // .hljs-keyword:hover, which ends with a pseudo-class, does not.
            Match m = Regex.Match(selector ?? "", @"(hljs|cm)-[A-Za-z0-9_-]+$");
            if (!m.Success) return -1;
            // The match includes its prefix and is compared exactly and case-sensitively;
            // cm-string-2, for example, falls in the string group.
            switch (m.Value)
            {
                case "hljs-keyword": case "hljs-builtin": case "hljs-selector-tag": case "hljs-doctag":
                case "hljs-tag": case "hljs-name": case "hljs-type": case "hljs-meta":
                case "hljs-built_in": case "hljs-function": case "hljs-title":
                case "cm-keyword": case "cm-builtin": case "hljs-selector-class":
                case "hljs-selector-id": case "hljs-selector-pseudo":
                case "cm-tag": case "cm-def": case "cm-type": case "cm-meta":
                    return 0;
                case "cm-attribute": case "hljs-template-tag": case "hljs-string": case "hljs-regexp":
                case "cm-string-2": case "hljs-attr": case "cm-string": case "hljs-addition":
                case "hljs-meta-string": case "hljs-attribute":
                    return 1;
                case "hljs-comment": case "hljs-quote": case "cm-comment":
                    return 2;
                case "hljs-literal": case "hljs-number": case "hljs-symbol": case "cm-number":
                    return 3;
                default: return -1;
            }
        }
    }
}
