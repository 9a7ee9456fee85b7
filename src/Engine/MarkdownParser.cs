/*
 * Converts Markdown text into a list of Block objects. It splits the text into lines and calls
 * ParseBlock repeatedly with a shared cursor. Each call tests the current line against block kinds
 * in a fixed priority (fence, $$ math, details, ATX heading, setext heading, rule, toc, quote,
 * table, list, paragraph) and moves the cursor past at least one line. Inline text goes to
 * InlineParser. Fences whose language DiagramRenderer accepts become diagram blocks. Details
 * bodies and quote contents are parsed again through ParseDocument, so nesting works by recursion.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace NoteMark.Engine
{
    /// <summary>
    /// Converts a Markdown text into a tree of Blocks. Not a complete implementation of the
    /// CommonMark spec, but it covers the vast majority of what people actually write in notes.
    /// </summary>
    public static class MarkdownParser
    {
        /// <summary>
        /// Whitespace is required after the hashes, so "#tag" and seven hashes are not headings.
        /// Trailing closing hashes are stripped from the text when whitespace comes before them,
        /// so "# C#" keeps its hash.
        /// </summary>
        static readonly Regex RxHeading = new Regex(@"^(#{1,6})\s+(.*?)\s*(?:(?<!\S)#+)?\s*$");
        /// <summary>
        /// Group 3 holds the marker spacing plus an optional task box, so "- [x] done" gives " [x]
        /// " and "- [ ]" may end the line; group 1 is the leading whitespace used for nesting
        /// depth.
        /// </summary>
        static readonly Regex RxUl = new Regex(@"^(\s*)([-*+])(\s+\[[ xX]\](?:\s+|$)|\s+)(.*)$");
        /// <summary>
        /// Up to nine digits before "." or ")", so the largest number, 999999999, still fits the
        /// int.Parse below.
        /// </summary>
        static readonly Regex RxOl = new Regex(@"^(\s*)(\d{1,9})[.)](\s+)(.*)$");
        /// <summary>
        /// Up to three leading spaces, then three or more of one of "-", "*" or "_", optionally
        /// spaced: "- - -" and "***" both match.
        /// </summary>
        static readonly Regex RxHr = new Regex(@"^\s{0,3}((-\s*){3,}|(\*\s*){3,}|(_\s*){3,})$");
        /// <summary>
        /// Group 1 is the fence run, which must be at least three of one char; group 2 is the info
        /// string, and it may not contain backticks.
        /// </summary>
        static readonly Regex RxFence = new Regex(@"^\s{0,3}(`{3,}|~{3,})\s*([^`]*)$");
        /// <summary>
        /// Group 1 is the text after "&gt;" and one optional space, which becomes the quote's inner
        /// line.
        /// </summary>
        static readonly Regex RxQuote = new Regex(@"^\s{0,3}>\s?(.*)$");
        /// <summary>
        /// Only requires "$$" after leading whitespace; group 1 is what follows it on the same
        /// line.
        /// </summary>
        static readonly Regex RxLatexOpen = new Regex(@"^\s*\$\$\s*(.*)$");
        // Inline math: a `$...$` pair with a non-whitespace character at both ends and no digit
        // right after the closing `$`, which excludes text like `$100 and $200`.
        static readonly Regex RxInlineLatex = new Regex(@"\$(?!\$)(?=[^\s$])(?:[^$\n]*[^\s$\\])\$(?!\d)");

        // <details><summary>…</summary>…</details>
        static readonly Regex RxDetailsOpen = new Regex(@"^\s{0,3}<details(\s[^>]*)?>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches anywhere in a line, so a closing tag on the same line as the opening one also
        /// counts.
        /// </summary>
        static readonly Regex RxDetailsClose = new Regex(@"</details\s*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Lazy [\s\S] lets the summary span line breaks inside the joined details fragment,
        /// stopping at the first closing tag.
        /// </summary>
        static readonly Regex RxSummary = new Regex(@"<summary[^>]*>([\s\S]*?)</summary>", RegexOptions.IgnoreCase);

        /// <summary>
        /// At least two dash cells joined by a pipe are required: "| --- | :-: |" matches, and the
        /// colons mark alignment.
        /// </summary>
        static readonly Regex RxTableSep = new Regex(@"^\s*\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)+\|?\s*$");
        // Italic that would be unambiguous enough for a whole-line heuristic.
        static readonly Regex RxItalic = new Regex(@"(^|\s)(\*[^*\s][^*]*\*|_[^_\s][^_]*_)($|\s)");

        /// <summary>
        /// One open list level on the nesting stack: the indent width of its marker and the item
        /// that deeper lines attach to.
        /// </summary>
        sealed class Frame
        {
            public int Indent;
            public ListItem Item;
        }

        /// <summary>
        /// A list block whose Items are the top-level items; nested items hang off each item's
        /// Children.
        /// </summary>
        public sealed class ListBlock : Block
        {
            public List<ListItem> Items;
        }

        /// <summary>
        /// Defaults to decoding entities in inline text.
        /// </summary>
        public static List<Block> ParseDocument(string md) { return ParseDocument(md, true); }

        /// <summary>
        /// Parses Markdown into blocks. <c>decodeEntities</c> is passed on to the inline parser.
        /// </summary>
        public static List<Block> ParseDocument(string md, bool decodeEntities)
        {
            // A null input gives no lines and therefore an empty result.
            var lines = NormalizeLines(md);
            var root = new List<Block>();
            int i = 0;
            while (i < lines.Count) {
                // Each ParseBlock call consumes at least one line, so the loop ends; blank lines
                // come back as null and are dropped.
                var b = ParseBlock(lines, ref i, decodeEntities);
                if (b != null) root.Add(b);
            }
            return root;
        }

        public static Block ParseSingleLine(string line) { return ParseSingleLine(line, true); }

        public static Block ParseSingleLine(string line, bool decodeEntities)
        {
            // Null or empty input gives null rather than an empty block.
            if (string.IsNullOrEmpty(line)) return null;
            var lines = new List<string> { line };
            int i = 0;
            // Only the first block is returned; with one line there is no next line, so setext
            // headings and tables cannot form here.
            return ParseBlock(lines, ref i, decodeEntities);
        }

        /// <summary>
        /// Determines whether one line of text should be interpreted as Markdown (block syntax
        /// such as headings, quotes, lists, tables, fences and rules, or inline markup).
        /// </summary>
        public static bool LooksLikeMarkdown(string line)
        {
            // Tests run cheapest first and stop at the first hit; the block-syntax checks come
            // before the inline ones.
            if (string.IsNullOrEmpty(line)) return false;
            string t = line.TrimStart();
            if (t.Length == 0) return false;
            if (t.StartsWith("#") && RxHeading.IsMatch(t)) return true;
            if (t.StartsWith("```") || t.StartsWith("~~~")) return true;
            if (t.StartsWith("$$")) return true;
            if (t.StartsWith("<details", StringComparison.OrdinalIgnoreCase)) return true;
            if (t.StartsWith(">")) return true;
            if (t == "[toc]" || t == "[[toc]]") return true;
            // These two checks use the untrimmed line because the patterns carry their own
            // indentation rules.
            if (RxHr.IsMatch(line)) return true;
            if (RxUl.IsMatch(line) || RxOl.IsMatch(line)) return true;
            // A lone "|" is excluded by the length test.
            if (t.Length > 1 && t.StartsWith("|") && t.EndsWith("|")) return true;
            // HasPair needs two non-overlapping copies, so "**bold**" counts but a bare "***" does
            // not.
            if (HasPair(t, "**") || HasPair(t, "~~") || HasPair(t, "==")) return true;
            // At least two backticks anywhere on the line.
            if (t.Contains("`") && t.IndexOf('`') != t.LastIndexOf('`')) return true;
            // A loose check: any "![" or any "[" together with "](" counts as a link or image.
            if (t.Contains("![") || (t.Contains("[") && t.Contains("]("))) return true;
            if (RxInlineLatex.IsMatch(t)) return true;
            if (RxItalic.IsMatch(t)) return true;
            return false;
        }

        /// <summary>
        /// True if the line contains at least one valid <c>$...$</c> inline-math pair.
        /// </summary>
        public static bool HasInlineLatex(string line)
        {
            return !string.IsNullOrEmpty(line) && RxInlineLatex.IsMatch(line);
        }

        /// <summary>
        /// Parses the lines of a blockquote (with the quote marker already stripped) into child
        /// blocks. Fences and <c>$$</c> math blocks are handled here; tables, lists, quotes and
        /// <c>&lt;details&gt;</c> runs are gathered and parsed as their own documents.
        /// </summary>
        static List<Block> ParseQuoteChildren(List<string> inner, bool decodeEntities)
        {
            // The inner lines have already lost their ">" markers. Runs of tables, lists, nested
            // quotes and details are re-joined with "\n" and parsed as small documents of their
            // own.
            var children = new List<Block>();
            int i = 0;
            while (i < inner.Count)
            {
                string line = inner[i];
                string t = line.TrimStart();
                var fm = RxFence.Match(line);
                if (fm.Success)
                {
                    char fch = fm.Groups[1].Value[0];
                    int fn = fm.Groups[1].Value.Length;
                    string flang = fm.Groups[2].Value.Trim();
                    var src = new List<string>();
                    int k = i + 1;
                    bool closed = false;
                    while (k < inner.Count)
                    {
                        var cm = RxFence.Match(inner[k]);
                        // A closing fence must use the same character, be at least as long as the
                        // opener and carry no info string, so "````" closes "```" but "```" does
                        // not close "````".
                        if (cm.Success && cm.Groups[1].Value[0] == fch
                            && cm.Groups[1].Value.Length >= fn
                            && cm.Groups[2].Value.Trim().Length == 0)
                        { k++; closed = true; break; }
                        src.Add(inner[k]); k++;
                    }
                    // An unclosed fence is not consumed as a run; the line falls through to the
                    // later checks.
                    if (closed)
                    {
                        if (flang.Length > 0 && DiagramRenderer.IsFenceLang(flang))
                            children.Add(new DiagramBlock { Language = DiagramRenderer.NormalizeLang(flang), Lines = src });
                        else
                            children.Add(new CodeBlock { Language = flang, Lines = src });
                        i = k; continue;
                    }
                }
                if (t.StartsWith("$$"))
                {
                    // The text after the opening "$$"; a second "$$" in it means the whole block
                    // sits on one line.
                    string after = t.Substring(2);
                    int closeIdx = after.IndexOf("$$", StringComparison.Ordinal);
                    if (closeIdx >= 0)
                    {
                        // $$ E=mc^2 $$ all on one line.
                        var content = new List<string>();
                        // For "$$ x $$" the trimmed line gives after " x $$", so content holds " x
                        // "; "$$$$" leaves the list empty.
                        if (closeIdx > 0) content.Add(after.Substring(0, closeIdx));
                        children.Add(new LatexBlock { Lines = content });
                        i++;
                    }
                    else
                    {
                        var content = new List<string>();
                        // Text after the opener is kept as the first math line only when it is not
                        // blank.
                        if (after.Trim().Length > 0) content.Add(after);
                        int closeLine = -1;
                        int k2 = i + 1;
                        while (k2 < inner.Count)
                        {
                            string line2 = inner[k2];
                            int c = line2.IndexOf("$$", StringComparison.Ordinal);
                            if (c >= 0)
                            {
                                string before = line2.Substring(0, c);
                                // Text before the closing "$$" on the last line is kept only when
                                // it has non-blank characters.
                                if (before.Trim().Length > 0) content.Add(before);
                                closeLine = k2;
                                break;
                            }
                            content.Add(line2);
                            k2++;
                        }
                        if (closeLine < 0)
                        {
                            // Unterminated: parse the opening line on its own and go on.
                            children.AddRange(ParseDocument(line, decodeEntities));
                            i++;
                        }
                        else
                        {
                            children.Add(new LatexBlock { Lines = content });
                            i = closeLine + 1;
                        }
                    }
                    continue;
                }
                // A table starts only when the next inner line is a separator; every following
                // line that starts with "|" joins it.
                if (t.StartsWith("|") && i + 1 < inner.Count && RxTableSep.IsMatch(inner[i + 1]))
                {
                    var sb = new StringBuilder();
                    int j = i;
                    while (j < inner.Count && inner[j].TrimStart().StartsWith("|"))
                    { sb.Append(inner[j]).Append('\n'); j++; }
                    children.AddRange(ParseDocument(sb.ToString(), decodeEntities));
                    i = j;
                    continue;
                }
                if (RxUl.IsMatch(line) || RxOl.IsMatch(line))
                {
                    var sb = new StringBuilder();
                    int j = i;
                    // Only consecutive list-marker lines are gathered; indented continuation text
                    // is handled one line at a time by the fallback below.
                    while (j < inner.Count && (RxUl.IsMatch(inner[j]) || RxOl.IsMatch(inner[j])))
                    { sb.Append(inner[j]).Append('\n'); j++; }
                    children.AddRange(ParseDocument(sb.ToString(), decodeEntities));
                    i = j;
                    continue;
                }
                if (RxQuote.IsMatch(line))
                {
                    var sb = new StringBuilder();
                    int j = i;
                    // Nested ">" lines still carry their second marker, so parsing them again
                    // yields a nested QuoteBlock.
                    while (j < inner.Count && RxQuote.IsMatch(inner[j])) { sb.Append(inner[j]).Append('\n'); j++; }
                    children.AddRange(ParseDocument(sb.ToString(), decodeEntities));
                    i = j;
                    continue;
                }
                if (RxDetailsOpen.IsMatch(line))
                {
                    var sb = new StringBuilder();
                    int j = i;
                    while (j < inner.Count)
                    {
                        // Lines are appended through the first one holding a closing tag; without
                        // a closing tag the run takes every remaining inner line.
                        sb.Append(inner[j]).Append('\n');
                        if (RxDetailsClose.IsMatch(inner[j])) { j++; break; }
                        j++;
                    }
                    children.AddRange(ParseDocument(sb.ToString(), decodeEntities));
                    i = j;
                    continue;
                }
                // Each remaining line is parsed on its own, so consecutive plain lines in a quote
                // become separate blocks rather than one joined paragraph.
                children.AddRange(ParseDocument(line, decodeEntities));
                i++;
            }
            return children;
        }

        /// <summary>
        /// True when sub occurs twice without overlap: for "a**b**" the first hit is at 1 and the
        /// search resumes at 3, finding the second at 4.
        /// </summary>
        static bool HasPair(string s, string sub)
        {
            int first = s.IndexOf(sub, StringComparison.Ordinal);
            if (first < 0) return false;
            return s.IndexOf(sub, first + sub.Length, StringComparison.Ordinal) >= 0;
        }

        // Helpers for other code.
        public static bool IsQuoteLine(string line) { return line != null && RxQuote.IsMatch(line); }
        /// <summary>
        /// Null-tolerant wrappers over the same patterns the parser uses, so callers classify lines
        /// exactly as ParseBlock does.
        /// </summary>
        public static bool IsListLine(string line) { return line != null && (RxUl.IsMatch(line) || RxOl.IsMatch(line)); }
        public static bool IsTableSeparator(string line) { return line != null && RxTableSep.IsMatch(line); }
        /// <summary>
        /// Cells are split with the same escaping rules as table parsing.
        /// </summary>
        public static List<string> SplitTableRow(string line) { return SplitRow(line); }

        /// <summary>
        /// Normalizes line endings and splits the text into lines, dropping the empty entry
        /// left by a trailing newline.
        /// </summary>
        internal static List<string> NormalizeLines(string md)
        {
            // Example: "a\r\nb\n" gives ["a","b"], "a\n\n" gives ["a",""], and "" gives an empty
            // list.
            var lines = new List<string>();
            if (md == null) return lines;
            // CRLF is replaced before lone CR, so "\r\n" becomes one "\n" and not two.
            md = md.Replace("\r\n", "\n").Replace("\r", "\n");
            var parts = md.Split('\n');
            for (int i = 0; i < parts.Length; i++) {
                string line = parts[i];
                // Only the last empty piece is dropped, so blank lines in the middle survive as
                // block separators.
                if (i == parts.Length - 1 && line.Length == 0) break; // final "\n"
                lines.Add(line.TrimEnd('\r'));
            }
            return lines;
        }

        static Block ParseBlock(List<string> lines, ref int i, bool decodeEntities)
        {
            string raw = lines[i];
            // Whitespace-only lines are consumed and produce no block.
            if (raw.Trim().Length == 0) { i++; return null; }

            // Fenced code
            var fm = RxFence.Match(raw);
            if (fm.Success) {
                char ch = fm.Groups[1].Value[0];
                int fence = fm.Groups[1].Value.Length;
                string lang = fm.Groups[2].Value.Trim();
                var src = new List<string>();
                // Without a matching closing fence, every remaining line becomes part of the code.
                i++;
                while (i < lines.Count) {
                    var m = RxFence.Match(lines[i]);
                    if (m.Success && m.Groups[1].Value[0] == ch && m.Groups[1].Value.Length >= fence
                        && m.Groups[2].Value.Trim().Length == 0) { i++; break; }
                    src.Add(lines[i]); i++;
                }
                // An empty info string never becomes a diagram, even if the renderer would accept
                // it.
                if (lang.Length > 0 && DiagramRenderer.IsFenceLang(lang))
                    return new DiagramBlock { Language = DiagramRenderer.NormalizeLang(lang), Lines = src };
                return new CodeBlock { Language = lang, Lines = src };
            }

            // Block LaTeX
            var om = RxLatexOpen.Match(raw);
            if (om.Success && raw.TrimStart().StartsWith("$$")) {
                var blk = new LatexBlock();
                // The pattern's \s* has already eaten the spaces after the opener, so "$$ E=mc^2
                // $$" gives "E=mc^2 $$".
                string afterOpen = om.Groups[1].Value;
                i++;
                // One-line form: $$ E=mc^2 $$
                int closeIdx = afterOpen.IndexOf("$$", StringComparison.Ordinal);
                if (closeIdx >= 0) {
                    string content = afterOpen.Substring(0, closeIdx);
                    if (content.Trim().Length > 0) blk.Lines.Add(content);
                    // "$$$$" yields one empty line so the block still renders as math.
                    if (blk.Lines.Count == 0) blk.Lines.Add("");
                    return blk;
                }
                if (afterOpen.Trim().Length > 0) blk.Lines.Add(afterOpen);
                bool closed = false;
                while (i < lines.Count) {
                    string line = lines[i];
                    int closeAt = line.IndexOf("$$", StringComparison.Ordinal);
                    if (closeAt >= 0) {
                        // Text before the closing "$$" is kept even if blank, whenever the marker
                        // is not at column 0.
                        if (closeAt > 0) blk.Lines.Add(line.Substring(0, closeAt));
                        i++;
                        closed = true;
                        break;
                    }
                    blk.Lines.Add(line);
                    i++;
                }
                // An unclosed opener with nothing after it produces no block; the opener line has
                // already been consumed.
                if (!closed && blk.Lines.Count == 0) return null;
                // An empty block between the $$ markers is kept as a single empty line.
                if (blk.Lines.Count == 0) blk.Lines.Add("");
                return blk;
            }

            // <details> block: handled as its own block, its content parsed as a separate
            // document. Without a closing tag it is not treated as a details block.
            var db = RxDetailsOpen.Match(raw);
            if (db.Success) {
                int startLine = i;
                int j = i;
                // The closing tag may appear after the opening tag on the same line; otherwise
                // later lines are scanned, and j stops at the first line with a close tag.
                bool closed = RxDetailsClose.IsMatch(raw.Substring(db.Length));
                if (!closed) {
                    while (j + 1 < lines.Count) {
                        j++;
                        if (RxDetailsClose.IsMatch(lines[j])) { closed = true; break; }
                    }
                }
                // If no closing tag exists, the parse falls through to the other block kinds with
                // i unchanged.
                if (closed) {
                    var fragment = new StringBuilder();
                    for (int k = startLine; k <= j; k++) {
                        if (k > startLine) fragment.Append('\n');
                        fragment.Append(lines[k]);
                    }
                    // Source keeps the raw fragment through the closing line, so any text after
                    // the closing tag stays in Source.
                    string source = fragment.ToString().TrimEnd();
                    // The body is the fragment after the opening tag, cut at the first closing tag
                    // and with the first summary element removed.
                    string inner = fragment.ToString().Substring(db.Length);
                    var close = RxDetailsClose.Match(inner);
                    if (close.Success) inner = inner.Substring(0, close.Index);
                    var sm = RxSummary.Match(inner);
                    string summary = "";
                    if (sm.Success) {
                        summary = sm.Groups[1].Value.Trim();
                        inner = inner.Remove(sm.Index, sm.Length);
                    }
                    // An empty or missing summary falls back to a fixed label.
                    if (summary.Length == 0) summary = "详情";
                    // The body is parsed as a full document, so it may hold lists, code or further
                    // details.
                    var children = ParseDocument(inner, decodeEntities);
                    i = j + 1;
                    return new DetailsBlock { Summary = summary, Children = children, Source = source };
                }
            }

            // ATX heading
            var hm = RxHeading.Match(raw);
            if (hm.Success) {
                // The closing hashes and surrounding spaces are already excluded from group 2.
                i++;
                return new Heading {
                    Level = hm.Groups[1].Value.Length,
                    Content = InlineParser.Parse(hm.Groups[2].Value, decodeEntities)
                };
            }

            // Setext heading: text followed by a line of ===
            if (i + 1 < lines.Count && raw.Trim().Length > 0 && !RxHr.IsMatch(raw)
                && !RxQuote.IsMatch(raw) && !RxFence.IsMatch(raw) && !RxUl.IsMatch(raw) && !RxOl.IsMatch(raw)
                && !raw.TrimStart().StartsWith("|")) {
                string next = lines[i + 1].Trim();
                // Only a line of three or more "=" qualifies, giving level 1: "Title" over "==="
                // consumes both lines; "---" under text is left for the rule check.
                if (next.Length >= 3 && next.TrimEnd('=').Length == 0) {
                    i += 2;
                    return new Heading { Level = 1, Content = InlineParser.Parse(raw.Trim(), decodeEntities) };
                }
            }

            // Thematic break
            if (RxHr.IsMatch(raw)) { i++; return new HRule { Source = raw.Trim() }; }

            // [toc] / [[toc]] on its own line becomes a table-of-contents block.
            if (raw.Trim() == "[toc]" || raw.Trim() == "[[toc]]") { i++; return new Toc(); }

            // Blockquote (lines may continue without the ">" marker until a blank line or
            // another block starts)
            if (RxQuote.IsMatch(raw)) {
                var quote = new QuoteBlock();
                var inner = new List<string>();
                // Lines are collected with the ">" marker stripped first and then handed to
                // ParseQuoteChildren, so the child blocks themselves don't know they came from
                // a quote.
                while (i < lines.Count) {
                    // The outer loop takes ">" lines; the inner loop adds lazy continuation lines
                    // that are non-blank and start no quote, fence, heading or list.
                    var m = RxQuote.Match(lines[i]);
                    if (!m.Success) break;
                    // Lazy lines are stored as they are, while marked lines lose their ">" marker.
                    inner.Add(m.Groups[1].Value);
                    i++;
                    while (i < lines.Count && lines[i].Trim().Length > 0 && !RxQuote.IsMatch(lines[i])
                        && !RxFence.IsMatch(lines[i]) && !RxHeading.Match(lines[i]).Success
                        && !RxUl.IsMatch(lines[i]) && !RxOl.IsMatch(lines[i])) { inner.Add(lines[i]); i++; }
                }
                quote.Children = ParseQuoteChildren(inner, decodeEntities);
                var src = new StringBuilder();
                // Source rebuilds every inner line with a "> " prefix, including the lazy lines
                // that had none.
                foreach (string l in inner) src.Append("> ").Append(l).Append('\n');
                quote.Source = src.ToString().TrimEnd('\n');
                return quote;
            }

            // Table
            if (raw.TrimStart().StartsWith("|") && i + 1 < lines.Count && RxTableSep.IsMatch(lines[i + 1])) {
                var t = new MdTable();
                var header = SplitRow(raw);
                var sep = SplitRow(lines[i + 1]);
                // Column count is the wider of header and separator; body rows are padded or cut
                // to it.
                t.ColumnCount = Math.Max(header.Count, sep.Count);
                t.Rows.Add(Pad(header, t.ColumnCount));
                for (int c = 0; c < t.ColumnCount; c++) {
                    string d = c < sep.Count ? sep[c].Trim() : "";
                    // ":---:" gives center, "---:" right, and ":---" or "---" left; a lone ":"
                    // stays left because right needs length above one.
                    bool l = d.StartsWith(":"), r = d.EndsWith(":") && d.Length > 1;
                    t.Alignments.Add(l && r ? "center" : r ? "right" : "left");
                }
                i += 2;
                // Body rows continue while the trimmed line starts with "|"; any other line ends
                // the table without being consumed.
                while (i < lines.Count && lines[i].TrimStart().StartsWith("|")) {
                    var row = SplitRow(lines[i]);
                    t.Rows.Add(Pad(row, t.ColumnCount));
                    i++;
                }
                return t;
            }

            // List
            if (RxUl.IsMatch(raw) || RxOl.IsMatch(raw)) {
                // An invisible root item; its Children collect the top-level items, and only those
                // are returned.
                var wrapper = new ListItem { Ordered = false, Content = new List<Inline>() }; // root
                var stack = new Stack<Frame>();
                bool rootOrdered = false;
                bool firstRoot = true;
                while (i < lines.Count) {
                    string line = lines[i];
                    // The blank line is consumed, so it does not reach the next block.
                    if (line.Trim().Length == 0) { i++; break; } // blank line ends list
                    var ul = RxUl.Match(line);
                    var ol = ul.Success ? null : RxOl.Match(line);
                    if (!ul.Success && !ol.Success) {
                        // Indented continuation text joins the current item.
                        if (stack.Count > 0 && line.StartsWith(" ") && line.TrimStart().Length > 0) {
                            stack.Peek().Item.Content.AddRange(InlineParser.Parse(" " + line.TrimStart(), decodeEntities));
                            i++; continue;
                        }
                        break;
                    }
                    // Tabs count as four columns, so "\t  " has indent 6.
                    int indent = CountIndent(ul.Success ? ul.Groups[1].Value : ol.Groups[1].Value);
                    ListItem item;
                    if (ul.Success) {
                        string marker = ul.Groups[3].Value;
                        string rest = ul.Groups[4].Value;
                        item = new ListItem { Ordered = false };
                        bool hasTask = marker.TrimStart().StartsWith("[");
                        if (hasTask) {
                            item.IsTask = true;
                            // Either case of x marks the task done; a space inside the brackets
                            // leaves it open.
                            item.TaskDone = marker.Contains("x") || marker.Contains("X");
                        }
                        item.Content = InlineParser.Parse(rest, decodeEntities);
                    } else {
                        item = new ListItem {
                            Ordered = true,
                            Number = int.Parse(ol.Groups[2].Value),
                            Content = InlineParser.Parse(ol.Groups[4].Value, decodeEntities)
                        };
                    }
                    while (stack.Count > 0 && stack.Peek().Indent >= indent) stack.Pop();
                    // A root-level switch between bulleted and numbered items ends this list
                    // unconsumed, so "- a" then "1. b" yields two list blocks.
                    if (!firstRoot && stack.Count == 0 && item.Ordered != rootOrdered) break;
                    if (firstRoot) { rootOrdered = item.Ordered; firstRoot = false; }
                    var parent = stack.Count > 0 ? stack.Peek().Item : wrapper;
                    parent.Children.Add(item);
                    // Pushed even for an item at an existing depth; the next line's pop removes
                    // it.
                    stack.Push(new Frame { Indent = indent, Item = item });
                    i++;
                }
                if (wrapper.Children.Count == 0) return null;
                return new ListBlock { Items = wrapper.Children };
            }

            // Paragraph (collect until a block boundary)
            var para = new StringBuilder();
            // Paragraph lines stop at the same starts the block branches look for, so the next
            // ParseBlock call picks them up.
            while (i < lines.Count && lines[i].Trim().Length > 0
                && !RxHeading.Match(lines[i]).Success && !RxFence.IsMatch(lines[i])
                && !RxUl.IsMatch(lines[i]) && !RxOl.IsMatch(lines[i]) && !RxQuote.IsMatch(lines[i])
                && !RxHr.IsMatch(lines[i]) && !RxLatexOpen.IsMatch(lines[i])
                && lines[i].Trim() != "[toc]" && lines[i].Trim() != "[[toc]]"
                && !(lines[i].TrimStart().StartsWith("|") && i + 1 < lines.Count && RxTableSep.IsMatch(lines[Math.Min(i + 1, lines.Count - 1)]))) {
                // Lines are trimmed and joined with single spaces; the trailing space is cut
                // before inline parsing.
                para.Append(lines[i].Trim());
                if (i + 1 < lines.Count) para.Append(" ");
                i++;
            }
            // If the first line met a stop test that no branch above consumed, it is skipped so
            // the caller's loop still moves forward.
            if (para.Length == 0) { i++; return null; }
            return new Paragraph { Content = InlineParser.Parse(para.ToString().TrimEnd(), decodeEntities) };
        }

        static int CountIndent(string ws)
        {
            int n = 0;
            // Example: " \t" counts 1 + 4 = 5.
            foreach (char ch in ws) n += ch == '\t' ? 4 : 1;
            return n;
        }

        static List<string> SplitRow(string line)
        {
            string t = line.Trim();
            // One outer pipe is removed at each end; a trailing "\|" is an escaped cell character
            // and is kept.
            if (t.StartsWith("|")) t = t.Substring(1);
            if (t.EndsWith("|") && t.Length > 1 && t[t.Length - 2] != '\\') t = t.Substring(0, t.Length - 1);
            // Split on pipes, but not on escaped \| (which belongs inside a cell).
            var cells = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < t.Length; i++) {
                // "\|" becomes a literal pipe inside the cell: "| a | b\|c |" gives ["a", "b|c"].
                if (t[i] == '\\' && i + 1 < t.Length && t[i + 1] == '|') { cur.Append('|'); i++; continue; }
                if (t[i] == '|') { cells.Add(cur.ToString().Trim()); cur.Clear(); continue; }
                cur.Append(t[i]);
            }
            // The last cell is added even if empty, so "a|" (edge pipes stripped first) still
            // gives the cells seen before the end.
            cells.Add(cur.ToString().Trim());
            return cells;
        }

        static string[] Pad(List<string> row, int n)
        {
            var a = new string[n];
            // Missing cells become "" and extra cells past n are dropped: ["x"] with n = 3 gives
            // ["x","",""].
            for (int i = 0; i < n; i++) a[i] = i < row.Count ? row[i] : "";
            return a;
        }
    }
}
