/*
 * Turns code-block lines into inline HTML, and provides escaping helpers for text, attributes and
 * links. HighlightBlock looks up the fence language in a table built once by BuildLangs, picks
 * four colors from the default theme, and runs HighlightLine on each line. HighlightLine scans
 * left to right and wraps comments, strings, numbers and keywords in colored spans. An unclosed
 * block comment or multi-line string is carried to the next line through the open and openKind ref
 * variables. Unknown languages get escaped text only.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NoteMark.Engine
{
    /// <summary>转义与代码高亮：每行一段 inline HTML，关键字/字符串/注释/数字着色。</summary>
    internal static class Highlighter
    {
        /// <summary>
        /// Per-language scanning rules; one instance may be registered under several aliases.
        /// </summary>
        private sealed class Lang
        {
            /// <summary>
            /// Null for markup languages. Lookup is case-sensitive except for the SQL set.
            /// </summary>
            public HashSet<string> Keywords;
            public string[] LineComments = new string[0];
            /// <summary>
            /// Set as a pair; a null BlockOpen means the language has no block comments.
            /// </summary>
            public string BlockOpen, BlockClose;
            public string Quotes = "\"'";
            public string MultiLineQuotes = "";   // 可跨行的字符串定界符（JS 模板串等）
            public bool TripleQuotes;             // Python 三引号
            public bool Markup;                   // HTML/XML：<!-- --> 注释、标签名作关键字
        }

        /// <summary>
        /// Built once when the class loads and only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, Lang> Langs = BuildLangs();

        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The ampersand is replaced first so the entities added after it are not escaped
            // twice.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        public static string EscapeAttr(string s)
        {
            return Escape(s).Replace("\"", "&quot;");
        }

        /// <summary>
        /// Returns the trimmed URL, or null for empty input or a javascript, vbscript, data or file
        /// scheme. Relative links and other schemes pass through.
        /// </summary>
        public static string SafeHref(string url)
        {
            if (url == null) return null;
            string u = url.Trim();
            if (u.Length == 0) return null;
            // 协议名去掉空白/控制字符后比较，防 "java\tscript:" 之类绕过
            var sb = new StringBuilder();
            // The scheme is the text before the first colon, lowercased with whitespace and
            // control characters dropped, so " Java\tScript:x" still yields javascript.
            foreach (char c in u)
            {
                if (c == ':') break;
                if (!char.IsWhiteSpace(c) && !char.IsControl(c)) sb.Append(char.ToLowerInvariant(c));
            }
            // With no colon at all there is no scheme, and the URL is returned as is.
            string scheme = u.IndexOf(':') >= 0 ? sb.ToString() : "";
            if (scheme == "javascript" || scheme == "vbscript" || scheme == "data" || scheme == "file") return null;
            return u;
        }

        public static string LineNumberColor()
        {
            var th = ThemeConfig.LoadDefault();
            // Reads the theme's --code-linenum, with #A6A6A6 passed to CssVal.SafeColor as the
            // fallback.
            return CssVal.SafeColor(th != null ? th.GetVar("--code-linenum", null) : null, "#A6A6A6");
        }

        public static string[] HighlightBlock(string lang, List<string> lines)
        {
            if (lines == null) return new string[0];
            var result = new string[lines.Count];
            Lang spec;
            // Names are trimmed and lowercased before lookup, so "Python " finds python. No name
            // or an unknown name gives escaped lines with no spans.
            if (string.IsNullOrEmpty(lang) || !Langs.TryGetValue(lang.Trim().ToLowerInvariant(), out spec))
            {
                for (int i = 0; i < lines.Count; i++) result[i] = Escape(lines[i]);
                return result;
            }
            // Colors are resolved once per block, not once per line.
            string[] colors = Colors();
            // These carry state from one line to the next, so lines must be processed in order.
            string open = null;   // 跨行未闭合的块注释或字符串的结束符
            int openKind = 0;     // 2 = 字符串, 3 = 注释
            for (int i = 0; i < lines.Count; i++)
                result[i] = HighlightLine(lines[i] ?? "", spec, colors, ref open, ref openKind);
            return result;
        }

        // 关键字 / 字符串 / 注释 / 数字；主题变量优先，其次 Typora 主题的 hljs 颜色，再按代码底色选默认
        private static string[] Colors()
        {
            var th = ThemeConfig.LoadDefault();
            string[] vars = { "--code-kw", "--code-str", "--code-com", "--code-num" };
            // Dark or light defaults follow the theme's code background as judged by IsDark;
            // without a theme the light set is used.
            bool dark = th != null && IsDark(th.CodeBg(null));
            string[] defaults = dark
                ? new[] { "#C678DD", "#98C379", "#7F848E", "#D19A66" }
                : new[] { "#D73A49", "#032F62", "#6A737D", "#005CC5" };
            var colors = new string[4];
            for (int k = 0; k < 4; k++)
            {
                string v = th != null ? th.GetVar(vars[k], null) : null;
                // Style.Hljs is read with the same index k, so its entries are taken in the order
                // keyword, string, comment, number.
                if (string.IsNullOrEmpty(v) && th != null && th.Style != null) v = th.Style.Hljs[k];
                string c = CssVal.SafeColor(v, defaults[k]);
                if (string.Equals(c, "#7C4D03", StringComparison.OrdinalIgnoreCase)) c = defaults[k];
                colors[k] = c;
            }
            return colors;
        }

        private static bool IsDark(string color)
        {
            string c = CssVal.NormColor(color);
            // Anything not in #RRGGBB form counts as light.
            if (string.IsNullOrEmpty(c) || c.Length < 7 || c[0] != '#') return false;
            int v;
            if (!int.TryParse(c.Substring(1, 6), System.Globalization.NumberStyles.HexNumber, null, out v)) return false;
            int r = (v >> 16) & 0xFF, g = (v >> 8) & 0xFF, b = v & 0xFF;
            // Weighted brightness of the first six hex digits: #2D2D2D gives 45 and is dark, while
            // #F5F5F5 gives 245 and is not.
            return (r * 299 + g * 587 + b * 114) / 1000 < 128;
        }

        private static string HighlightLine(string line, Lang spec, string[] colors, ref string open, ref int openKind)
        {
            var sb = new StringBuilder();
            int i = 0, n = line.Length;
            // Checks run in a fixed order: carried-over state, line comment, block comment, triple
            // quote, quote, number, word, and finally a single escaped character. Earlier checks
            // win, so a triple quote is never read as an empty string followed by a quote.
            while (i < n)
            {
                // Continues a comment or string opened on an earlier line. If its closer isn't on
                // this line, the rest of the line takes that color and open stays set.
                if (open != null)
                {
                    int end = line.IndexOf(open, i, StringComparison.Ordinal);
                    // A single-character closer is searched escape-aware, so a backslash-escaped
                    // backtick does not end a JS template string.
                    if (openKind == 2 && open.Length == 1)
                        end = FindQuoteEnd(line, i, open[0]);
                    int stop = end < 0 ? n : end + open.Length;
                    // openKind 3 picks the comment color (index 2); anything else picks the string
                    // color (index 1).
                    Span(sb, line.Substring(i, stop - i), colors[openKind == 3 ? 2 : 1]);
                    i = stop;
                    if (end >= 0) open = null;
                    continue;
                }
                char c = line[i];
                string lc = StartsAny(line, i, spec.LineComments);
                // A line comment colors the rest of the line and ends the scan; prefixes are tried
                // in spec order.
                if (lc != null) { Span(sb, line.Substring(i), colors[2]); break; }
                if (spec.BlockOpen != null && string.CompareOrdinal(line, i, spec.BlockOpen, 0, spec.BlockOpen.Length) == 0)
                {
                    int end = line.IndexOf(spec.BlockClose, i + spec.BlockOpen.Length, StringComparison.Ordinal);
                    int stop = end < 0 ? n : end + spec.BlockClose.Length;
                    Span(sb, line.Substring(i, stop - i), colors[2]);
                    // For an unclosed block comment, its closer is remembered for later lines.
                    if (end < 0) { open = spec.BlockClose; openKind = 3; }
                    i = stop;
                    continue;
                }
                // Needs three characters left on the line; only Python turns this on.
                if (spec.TripleQuotes && i + 2 < n && (c == '"' || c == '\'') && line[i + 1] == c && line[i + 2] == c)
                {
                    string q = new string(c, 3);
                    int end = line.IndexOf(q, i + 3, StringComparison.Ordinal);
                    int stop = end < 0 ? n : end + 3;
                    Span(sb, line.Substring(i, stop - i), colors[1]);
                    if (end < 0) { open = q; openKind = 2; }
                    i = stop;
                    continue;
                }
                // Any quote in spec.Quotes starts a string, except a single quote that
                // IsRustLifetime rejects. That check applies to every non-markup language.
                if (spec.Quotes.IndexOf(c) >= 0 && !(c == '\'' && spec.Markup == false && IsRustLifetime(line, i)))
                {
                    int end = FindQuoteEnd(line, i + 1, c);
                    int stop = end < 0 ? n : end + 1;
                    Span(sb, line.Substring(i, stop - i), colors[1]);
                    // An unclosed string stays open into later lines only for MultiLineQuotes
                    // delimiters (the backtick in JS and Go); otherwise it simply ends at the end
                    // of the line.
                    if (end < 0 && spec.MultiLineQuotes.IndexOf(c) >= 0) { open = c.ToString(); openKind = 2; }
                    i = stop;
                    continue;
                }
                if (char.IsDigit(c) && (i == 0 || !IsWordChar(line[i - 1])))
                {
                    int j = i + 1;
                    // "0x1F" skips the x and then takes the hex letters. "3.14" takes the dot
                    // because a digit follows it, while "1.e" stops at the dot. Letters and
                    // underscores are taken too, so 10u and 1_000 each stay one number.
                    if (c == '0' && j < n && (line[j] == 'x' || line[j] == 'X')) j++;
                    while (j < n && (char.IsLetterOrDigit(line[j]) || line[j] == '_' || (line[j] == '.' && j + 1 < n && char.IsDigit(line[j + 1])))) j++;
                    Span(sb, line.Substring(i, j - i), colors[3]);
                    i = j;
                    continue;
                }
                if (IsWordStart(c))
                {
                    int j = i + 1;
                    while (j < n && IsWordChar(line[j])) j++;
                    string w = line.Substring(i, j - i);
                    // In markup, any word directly after '<' or '/' is treated as a tag name and
                    // gets the keyword color, so both <div and </div are colored.
                    bool tag = spec.Markup && i > 0 && (line[i - 1] == '<' || line[i - 1] == '/');
                    if (tag || (spec.Keywords != null && spec.Keywords.Contains(w))) Span(sb, w, colors[0]);
                    else sb.Append(Escape(w));
                    i = j;
                    continue;
                }
                // Anything else, such as operators and spaces, is copied one escaped character at
                // a time.
                sb.Append(Escape(c.ToString()));
                i++;
            }
            return sb.ToString();
        }

        private static int FindQuoteEnd(string line, int from, char q)
        {
            for (int j = from; j < line.Length; j++)
            {
                // A backslash skips the character after it, so in "a\"b" the escaped quote is
                // passed over. Returns the closing quote's index, or -1 if there is none.
                if (line[j] == '\\') { j++; continue; }
                if (line[j] == q) return j;
            }
            return -1;
        }

        // Rust 生命周期 'a 与字符字面量 'a' 区分：后面两个字符内没有闭合引号就不当字符串
        private static bool IsRustLifetime(string line, int i)
        {
            // A lifetime only when two more characters follow, the next one starts a word, the one
            // after it is not a quote, and no later quote appears on the line. So &'a str is a
            // lifetime, while 'a' and 'ab' are read as strings.
            return i + 2 < line.Length && IsWordStart(line[i + 1]) && line[i + 2] != '\'' && line.IndexOf('\'', i + 1) < 0;
        }

        private static string StartsAny(string line, int i, string[] prefixes)
        {
            // The first matching prefix wins; an empty prefix list never matches.
            foreach (var p in prefixes)
                if (string.CompareOrdinal(line, i, p, 0, p.Length) == 0) return p;
            return null;
        }

        private static bool IsWordStart(char c) { return char.IsLetter(c) || c == '_' || c == '$' || c == '@'; }
        private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '$'; }

        private static void Span(StringBuilder sb, string text, string color)
        {
            // Empty text produces no span; the text is escaped, and color is inserted as given.
            if (text.Length == 0) return;
            sb.Append("<span style='color:").Append(color).Append("'>").Append(Escape(text)).Append("</span>");
        }

        private static Dictionary<string, Lang> BuildLangs()
        {
            // Keys are ordinal, so lookup relies on HighlightBlock lowercasing the name first.
            var d = new Dictionary<string, Lang>(StringComparer.Ordinal);
            // Keywords shared by the C-like language sets below.
            const string cBase = "if else for while do switch case default break continue return goto sizeof typedef struct union enum const static extern volatile void char short int long float double signed unsigned true false null";
            Add(d, new Lang { Keywords = Words(cBase + " auto register inline bool class namespace template typename public private protected virtual override new delete this using try catch throw nullptr operator friend constexpr include define"), LineComments = new[] { "//", "#" }, BlockOpen = "/*", BlockClose = "*/" },
                "c", "cpp", "c++", "h", "hpp", "cc", "objc");
            Add(d, new Lang { Keywords = Words(cBase + " abstract as base bool byte catch checked class decimal delegate event explicit finally fixed foreach implicit in interface internal is lock namespace new object operator out override params private protected public readonly ref sbyte sealed stackalloc string this throw try typeof uint ulong unchecked unsafe ushort using virtual var async await get set partial yield nameof"), LineComments = new[] { "//" }, BlockOpen = "/*", BlockClose = "*/" },
                "cs", "c#", "csharp");
            Add(d, new Lang { Keywords = Words(cBase + " abstract assert boolean byte catch class extends final finally implements import instanceof interface native new package private protected public super synchronized this throw throws transient try var record fun val object companion data when is in override open lateinit"), LineComments = new[] { "//" }, BlockOpen = "/*", BlockClose = "*/" },
                "java", "kotlin", "kt", "scala", "groovy");
            Add(d, new Lang { Keywords = Words("if else for while do switch case default break continue return function var let const new delete typeof instanceof in of this class extends super import export from as async await yield try catch finally throw true false null undefined void static get set interface type enum implements private public protected readonly declare namespace abstract any number string boolean"), LineComments = new[] { "//" }, BlockOpen = "/*", BlockClose = "*/", Quotes = "\"'`", MultiLineQuotes = "`" },
                "js", "javascript", "jsx", "ts", "typescript", "tsx", "mjs", "node");
            Add(d, new Lang { Keywords = Words("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var true false nil iota"), LineComments = new[] { "//" }, BlockOpen = "/*", BlockClose = "*/", Quotes = "\"'`", MultiLineQuotes = "`" },
                "go", "golang");
            Add(d, new Lang { Keywords = Words("as async await break const continue crate dyn else enum extern false fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait true type unsafe use where while"), LineComments = new[] { "//" }, BlockOpen = "/*", BlockClose = "*/" },
                "rust", "rs");
            Add(d, new Lang { Keywords = Words("and as assert async await break class continue def del elif else except False finally for from global if import in is lambda None nonlocal not or pass raise return True try while with yield self print"), LineComments = new[] { "#" }, TripleQuotes = true },
                "python", "py", "python3");
            Add(d, new Lang { Keywords = Words("if then else elif fi for while until do done case esac function in return local export echo exit set unset source alias cd read shift break continue"), LineComments = new[] { "#" } },
                "bash", "sh", "shell", "zsh", "console");
            Add(d, new Lang { Keywords = Words("begin break catch class continue data do dynamicparam else elseif end exit filter finally for foreach from function if in param process return switch throw trap try until using var while"), LineComments = new[] { "#" }, BlockOpen = "<#", BlockClose = "#>" },
                "powershell", "ps1", "ps");
            Add(d, new Lang { Keywords = Words("alias and begin break case class def defined do else elsif end ensure false for if in module next nil not or redo rescue retry return self super then true undef unless until when while yield require attr_accessor puts"), LineComments = new[] { "#" } },
                "ruby", "rb");
            Add(d, new Lang { Keywords = Words("abstract and array as break callable case catch class clone const continue declare default do echo else elseif empty enddeclare endfor endforeach endif endswitch endwhile extends final finally fn for foreach function global goto if implements include instanceof insteadof interface isset list match namespace new or print private protected public require return static switch throw trait try unset use var while yield true false null"), LineComments = new[] { "//", "#" }, BlockOpen = "/*", BlockClose = "*/" },
                "php");
            Add(d, new Lang { Keywords = Words("and break do else elseif end false for function goto if in local nil not or repeat return then true until while"), LineComments = new[] { "--" } },
                "lua");
            var sql = "select from where insert into values update set delete create table drop alter add index view primary key foreign references join inner left right outer full on as and or not null is in between like group by order having limit offset distinct union all case when then else end exists count sum avg min max asc desc default unique check constraint begin commit rollback transaction with";
            // SQL keywords match in any case, unlike the ordinal sets of the other languages.
            var sqlWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in sql.Split(' ')) sqlWords.Add(w);
            Add(d, new Lang { Keywords = sqlWords, LineComments = new[] { "--" }, BlockOpen = "/*", BlockClose = "*/" },
                "sql", "mysql", "postgresql", "sqlite", "plsql", "tsql");
            // JSON has only double-quoted strings and no comments.
            Add(d, new Lang { Keywords = Words("true false null"), Quotes = "\"" }, "json", "jsonc");
            Add(d, new Lang { Keywords = Words("true false null yes no on off"), LineComments = new[] { "#" } }, "yaml", "yml", "toml", "ini");
            Add(d, new Lang { Keywords = Words("important"), BlockOpen = "/*", BlockClose = "*/" }, "css", "scss", "less");
            // Markup languages have no keyword set; tag names are colored by the Markup rule
            // instead.
            Add(d, new Lang { Markup = true, BlockOpen = "<!--", BlockClose = "-->" }, "html", "xml", "htm", "svg", "xaml", "vue");
            return d;
        }

        private static HashSet<string> Words(string s)
        {
            // Repeated spaces are ignored, and duplicate words collapse in the set.
            return new HashSet<string>(s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        private static void Add(Dictionary<string, Lang> d, Lang l, params string[] names)
        {
            // A later registration of the same alias replaces the earlier one.
            foreach (var n in names) d[n] = l;
        }
    }
}
