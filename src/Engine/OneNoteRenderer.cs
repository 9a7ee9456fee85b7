/*
 * Converts parsed Markdown blocks and inline runs into OneNote page XML (OE, T and Table elements)
 * built on one shared XmlDocument. RenderBlocks walks the blocks, and AppendOne dispatches on each
 * block's type. Paragraphs, headings and list items turn their inline runs into HTML span markup
 * through AppendMarkup. Code, quotes, details, diagrams, formulas and tables become Table elements
 * wrapped in an OE that carries notemark metadata. Theme values are fetched through Theme() each
 * time they are needed, with hard-coded colours as fallback. _quoteColor is the only mutable
 * state: the quote and details branches set it around their children and then restore it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace NoteMark.Engine
{
    /// <summary>
    /// AST → OneNote OE 的共享渲染器：块、列表、表格与段内标记都走这一条路径。
    /// </summary>
    public sealed class OneNoteRenderer
    {
        /// <summary>
        /// The target document. Every element here is created from it, so returned elements belong
        /// to this document and must be inserted into it.
        /// </summary>
        private readonly XmlDocument _doc;
        /// <summary>
        /// Maps names such as "h2" to OneNote quick style indexes, used for headings outside
        /// quotes.
        /// </summary>
        private readonly StyleSet _styles;
        /// <summary>
        /// May be null. Inline images then fall back to placeholder text, and diagrams and formulas
        /// are never turned into images.
        /// </summary>
        private readonly ImageCollector _images;
        /// <summary>
        /// Null when the short constructor is used. Theme() then loads the default theme on every
        /// call.
        /// </summary>
        private readonly ThemeConfig _theme;
        /// <summary>
        /// Null means diagram and formula images are never attempted, so both render as code areas.
        /// </summary>
        private readonly DiagramRenderer _diagrams;
        /// <summary>
        /// Foreground colour of the enclosing quote or details block while its children render, and
        /// null outside any quote. Paragraphs, list items and quoted headings pass it to
        /// ApplyTextTheme as the override.
        /// </summary>
        private string _quoteColor;

        /// <summary>
        /// Leaves theme and diagram renderer null, so theme values come from
        /// ThemeConfig.LoadDefault and diagram blocks always take the code-area fallback.
        /// </summary>
        public OneNoteRenderer(XmlDocument doc, StyleSet styles, ImageCollector images)
            : this(doc, styles, images, null, null) { }

        public OneNoteRenderer(XmlDocument doc, StyleSet styles, ImageCollector images,
                               ThemeConfig theme, DiagramRenderer diagrams)
        {
            _doc = doc; _styles = styles; _images = images; _theme = theme; _diagrams = diagrams;
        }

        /// <summary>当前渲染主题（未注入时回落到默认主题）。</summary>
        private ThemeConfig Theme()
        {
            if (_theme != null) return _theme;
            // Without an injected theme the default is reloaded on each call. A load failure
            // yields null, and every caller then uses its own hard-coded fallback values.
            try { return ThemeConfig.LoadDefault(); } catch { return null; }
        }

        /// <summary>给正文 OE 套主题的基础字族/字色。
        /// 色彩覆盖 colorOverride 优先；没有任何值就不写 style。</summary>
        private void ApplyTextTheme(XmlElement oe, string colorOverride)
        {
            // Nothing is written without a theme or its style section, so the OE keeps no style
            // attribute.
            var t = Theme(); if (t == null || t.Style == null) return;
            var ty = t.Style;
            string css = "";
            if (!string.IsNullOrEmpty(ty.BaseFont)) css += "font-family:" + ty.BaseFont + ";";
            string color = colorOverride;
            if (string.IsNullOrEmpty(color)) color = ty.BaseColor;
            if (!string.IsNullOrEmpty(color)) css += "color:" + color + ";";
            // Example: BaseFont "Calibri", no override and BaseColor "#333333" give
            // "font-family:Calibri;color:#333333", with the trailing semicolon trimmed. Any
            // earlier style on the OE is replaced.
            if (css.Length > 0) oe.SetAttribute("style", css.TrimEnd(';'));
        }

        /// <summary>行距：写进 OE 的 spaceBetween。
        /// 基准字号取给定字号或 OE 样式里的字号，都没有时用主题基础字号。</summary>
        public void ApplyLineSpacing(XmlElement oe) { ApplyLineSpacing(oe, null); }

        /// <summary>
        /// An explicit size wins, then a font-size inside the OE's own style, then the theme prose
        /// size. ApplyTextTheme writes no font-size, so paragraphs and list items in this file fall
        /// through to BasePt.
        /// </summary>
        private void ApplyLineSpacing(XmlElement oe, string fontSizePt)
        {
            var t = Theme(); if (t == null || oe == null) return;
            double basePt;
            // TryParsePt leaves basePt at 0 on failure, and the next check relies on that.
            if (!TryParsePt(fontSizePt, out basePt)) TryParsePt(RunSizeOf(oe.GetAttribute("style")), out basePt);
            if (basePt <= 0) basePt = BasePt();
            oe.SetAttribute("spaceBetween", t.LineSpacingPtFor(basePt));
        }

        /// <summary>主题散文字号（磅）——行距倍数的基准，缺省 12pt。</summary>
        private double BasePt()
        {
            // With no theme or no style section, px is null and the literal "12.0" is parsed,
            // giving 12.
            var t = Theme(); var px = t != null && t.Style != null ? t.Style.BasePx : null;
            double pt;
            // A BasePx value is converted by CssVal.Pt and reparsed. If that text does not parse,
            // the result is still 12.0.
            return TryParsePt(px.HasValue ? CssVal.Pt(px.Value) : "12.0", out pt) ? pt : 12.0;
        }

        /// <summary>
        /// Reads the first number in the text, with an optional pt or px unit; px is scaled by
        /// 0.75. "16px" gives 12, "10.5pt" gives 10.5 and "14" is taken as points. Zero, negative
        /// numbers and text without digits return false.
        /// </summary>
        private static bool TryParsePt(string size, out double pt)
        {
            pt = 0;
            if (string.IsNullOrEmpty(size)) return false;
            var m = System.Text.RegularExpressions.Regex.Match(size, @"(-?\d+(?:\.\d+)?)\s*(pt|px)?",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            double v;
            if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v) || v <= 0) return false;
            pt = string.Equals(m.Groups[2].Value, "px", StringComparison.OrdinalIgnoreCase) ? v * 0.75 : v;
            return true;
        }

        /// <summary>
        /// Extracts a font-size value from an inline style, stopping at a semicolon, quote or
        /// brace. "font-family:X;font-size: 14px" gives "14px"; with no declaration present it
        /// returns null.
        /// </summary>
        private static string RunSizeOf(string style)
        {
            if (string.IsNullOrEmpty(style)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(style, @"font-size\s*:\s*([^;'""}]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>块级元素（代码/表/引用/图表/HR）OE 的段落间距：前后各 6pt。</summary>
        public void ApplyBlockSpace(XmlElement oe)
        {
            // The same theme-independent constant is written before and after.
            oe.SetAttribute("spaceBefore", ThemeConfig.BlockSpacePt);
            oe.SetAttribute("spaceAfter", ThemeConfig.BlockSpacePt);
        }

        // ---------------------------------------------------- 顶层块渲染
        public List<XmlElement> RenderBlocks(List<Block> blocks) { return RenderBlocks(blocks, false); }

        /// <param name="inQuote">块序列在引用内渲染：标题用加粗文字而非标题样式。</param>
        public List<XmlElement> RenderBlocks(List<Block> blocks, bool inQuote)
        {
            var result = new List<XmlElement>();
            AppendBlocks(blocks, result, inQuote);
            return result;
        }

        /// <summary>
        /// Shared by RenderBlocks and by the quote and details branches. Those branches pass
        /// inQuote true, so nested headings use the bold-span form.
        /// </summary>
        private void AppendBlocks(List<Block> blocks, List<XmlElement> result, bool inQuote)
        {
            foreach (var b in blocks) AppendOne(b, result, inQuote);
        }

        /// <summary>
        /// Dispatches on the block's runtime type; the first match renders and returns. A block of
        /// any other type adds nothing to result.
        /// </summary>
        private void AppendOne(Block b, List<XmlElement> result, bool inQuote)
        {
            var li = b as MarkdownParser.ListBlock;
            if (li != null)
            {
                // Each top-level item becomes its own OE at depth 0. Nested items are built
                // recursively inside MakeListItem.
                foreach (var it in li.Items) result.Add(MakeListItem(it, 0));
                return;
            }
            var hd = b as Heading;
            if (hd != null)
            {
                // Inside a quote no heading quick style is used; the level is mapped to a bold
                // font size instead.
                if (inQuote)
                {
                    var oe = PageXml.El(_doc, "OE");
                    ApplyTextTheme(oe, _quoteColor);
                    ApplyLineSpacing(oe);
                    oe.SetAttribute("spaceAfter", ThemeConfig.ParagraphSpacePt);
                    // Level 1 gives 12 + 5 × 1.5 = 19.5pt, level 3 gives 16.5pt and level 6 gives
                    // 12.0pt.
                    double pt = 12 + (6 - hd.Level) * 1.5;
                    oe.AppendChild(MakeT(
                        "<span style='font-weight:bold;font-size:" + pt.ToString("0.0", CultureInfo.InvariantCulture) + "pt'>" +
                        RunMarkup(hd.Content) + "</span>"));
                    result.Add(oe);
                }
                else
                {
                    // The quick style index comes from StyleSet. Spacing attributes are written
                    // only when HeadingSpace returns true for that level.
                    var oe = PageXml.El(_doc, "OE", "quickStyleIndex", _styles.Resolve("h" + hd.Level).ToString());
                    string hs, hsa;
                    if (StyleSet.HeadingSpace("h" + hd.Level, out hs, out hsa))
                    {
                        oe.SetAttribute("spaceBefore", hs);
                        oe.SetAttribute("spaceAfter", hsa);
                    }
                    oe.AppendChild(MakeT(RunMarkup(hd.Content)));
                    result.Add(oe);
                }
                return;
            }
            var pr = b as Paragraph;
            if (pr != null)
            {
                // Theme font and colour come first (the quote colour when inside a quote), then
                // line spacing, then the paragraph spaceAfter constant.
                var oe = PageXml.El(_doc, "OE");
                ApplyTextTheme(oe, _quoteColor);
                ApplyLineSpacing(oe);
                oe.SetAttribute("spaceAfter", ThemeConfig.ParagraphSpacePt);
                AppendInlines(oe, pr.Content);
                result.Add(oe);
                return;
            }
            var hr = b as HRule;
            if (hr != null)
            {
                // The rule is a centred run of box-drawing characters in a small Consolas span.
                // The metadata keeps the trimmed source marker, or "---" when none was recorded.
                var oe = PageXml.El(_doc, "OE", "alignment", "center");
                ApplyBlockSpace(oe);
                PageXml.SetMeta(oe, "notemark:type", "hr");
                PageXml.SetMeta(oe, "notemark:src", string.IsNullOrEmpty(hr.Source) ? "---" : hr.Source.Trim());
                var th = Theme(); string hrc = th != null ? th.HrColor() : "#9E9E9E";
                oe.AppendChild(MakeT("<span style='font-family:Consolas;font-size:8pt;color:" + hrc + "'>" + new string('─', ThemeConfig.HrChars) + "</span>"));
                result.Add(oe);
                return;
            }
            var cb = b as CodeBlock;
            if (cb != null)
            {
                // MakeCodeOes returns a one-element list. The hard-coded shading passed here is
                // replaced by the theme code background inside MakeBlockArea.
                foreach (var o in MakeCodeOes(cb.Language, cb.Lines, "code", "#F5F5F5", true))
                    result.Add(o);
                return;
            }
            var di = b as DiagramBlock;
            if (di != null)
            {
                result.Add(RenderDiagramBlock(di));
                return;
            }
            var tx = b as LatexBlock;
            if (tx != null)
            {
                result.Add(RenderLatexBlock(tx));
                return;
            }
            var qb = b as QuoteBlock;
            if (qb != null)
            {
                // 尾部空行整条剔除。
                var srcC = new List<Block>(qb.Children);
                while (srcC.Count > 0 && IsBlankPara(srcC[srcC.Count - 1])) srcC.RemoveAt(srcC.Count - 1);
                var children = new List<XmlElement>();
                // The quote colour is set before the children render and restored in finally.
                // Paragraphs, list items and headings read it while inside the quote, and blocks
                // after the quote get the outer quote's colour back, even when rendering throws.
                var th = Theme(); string outerColor = _quoteColor; _quoteColor = th != null ? th.QuoteFg(null) : null;
                try { AppendBlocks(srcC, children, true); } finally { _quoteColor = outerColor; }
                // All quoted children sit in one shaded single-cell table. Source metadata is
                // written only when the quote recorded its text.
                var el = MakeQuoteTable(children);
                if (!string.IsNullOrEmpty(qb.Source)) PageXml.SetMeta(el, "notemark:src", PageXml.EncodeMeta(qb.Source));
                result.Add(el);
                return;
            }
            var dt = b as DetailsBlock;
            if (dt != null)
            {
                // `<details>` 折叠块：OneNote 没有折叠控件，退化为「引用块 + 首行提示」，
                // metadata 保留原始源码。
                var children = new List<XmlElement>();
                // Same colour save and restore as the quote branch, but here the try block also
                // covers building the hint line.
                var th = Theme(); string outerColor = _quoteColor; _quoteColor = th != null ? th.QuoteFg(null) : null;
                try
                {
                    var hint = PageXml.El(_doc, "OE");
                    // The hint uses a fixed grey passed as the colour override, not the quote
                    // colour.
                    ApplyTextTheme(hint, "#8A8A8A");
                    ApplyLineSpacing(hint);
                    hint.AppendChild(MakeT("<span style='font-size:9pt;font-style:italic'>" +
                        Highlighter.Escape("ⓘ 折叠内容 · OneNote 不支持折叠，导出时保留 <details> 源码") + "</span>"));
                    children.Add(hint);
                    var srcC = new List<Block>(dt.Children);
                    while (srcC.Count > 0 && IsBlankPara(srcC[srcC.Count - 1])) srcC.RemoveAt(srcC.Count - 1);
                    // Trailing blank paragraphs are trimmed as for quotes, and the children follow
                    // the hint in the same cell.
                    AppendBlocks(srcC, children, true);
                }
                finally { _quoteColor = outerColor; }
                var el = MakeQuoteTable(children);
                PageXml.SetMeta(el, "notemark:type", "details");
                // Unlike quotes, source metadata is always written, as an empty string when Source
                // is null.
                PageXml.SetMeta(el, "notemark:src", PageXml.EncodeMeta(dt.Source ?? ""));
                result.Add(el);
                return;
            }
            var tb = b as MdTable;
            if (tb != null) { result.Add(MakeTable(tb)); return; }
            // No table of contents is generated; only a grey italic [TOC] marker is emitted.
            if (b is Toc)
            {
                var oe = PageXml.El(_doc, "OE");
                oe.AppendChild(MakeT("<span style='font-style:italic;color:#7F7F7F'>[TOC]</span>"));
                result.Add(oe);
                return;
            }
        }

        // ---------------------------------------------------- 代码区

        /// <summary>区块（代码/引用/源码）OE：外层 OE 带 notemark 元数据，内含一个单列 Table；
        /// 代码块按主题取底色，可选加行号。</summary>
        public XmlElement MakeBlockArea(string lang, List<string> lines,
            string type, string shading, bool highlight, bool bordersVisible = true)
        {
            // Layout: an outer OE with block spacing and notemark metadata, holding one table
            // built by MakeAreaTable.
            var oe = PageXml.El(_doc, "OE");
            ApplyBlockSpace(oe);
            PageXml.SetMeta(oe, "notemark:type", type);
            if (!string.IsNullOrEmpty(lang)) PageXml.SetMeta(oe, "notemark:lang", lang);
            var th = Theme();
            // For code blocks the caller's shading is ignored in favour of the theme code
            // background.
            if (type == "code") shading = th != null ? th.CodeBg("#F5F5F5") : "#F5F5F5"; // 代码块底色

            // Line numbers need all four conditions: highlighting on, type "code", a theme present
            // and its CodeLineNumbers flag set.
            bool lineNumbers = highlight && type == "code" && th != null && th.CodeLineNumbers;
            if (lineNumbers) PageXml.SetMeta(oe, "notemark:linenum", "1"); // 标记带行号
            // Every line, blank ones included, is joined with "\n" and stored encoded in the
            // metadata.
            PageXml.SetMeta(oe, "notemark:src", PageXml.EncodeMeta(string.Join("\n", lines.ToArray())));
            oe.AppendChild(MakeAreaTable(lines, lang, shading, highlight, lineNumbers, bordersVisible));
            return oe;
        }

        /// <summary>图表块渲染：能渲染就把 PNG 嵌进页面，否则回退为代码区；
        /// metadata 保留 notemark:src / notemark:lang。</summary>
        public XmlElement RenderDiagramBlock(DiagramBlock dia)
        {
            var oe = PageXml.El(_doc, "OE");
            ApplyBlockSpace(oe);
            PageXml.SetMeta(oe, "notemark:type", "diagram");
            if (!string.IsNullOrEmpty(dia.Language)) PageXml.SetMeta(oe, "notemark:lang", dia.Language);
            string code = string.Join("\n", dia.Lines.ToArray());
            PageXml.SetMeta(oe, "notemark:src", PageXml.EncodeMeta(code));

            byte[] png = null;
            // An image is attempted only when a diagram renderer exists and reports Available, and
            // an image collector exists. Otherwise png stays null.
            if (_diagrams != null && _diagrams.Available && _images != null)
                png = _diagrams.Render(dia.Language, dia.Lines);
            if (png != null)
            {
                // A null result from MakeImageBytes also drops through to the code-area fallback
                // below.
                var img = _images.MakeImageBytes("png", dia.Language + " 图表", png);
                if (img != null)
                {
                    oe.AppendChild(img);
                    // 记下渲染时的 Mermaid 主题
                    PageXml.SetMeta(oe, "notemark:mtheme", DiagramRenderer.MermaidTheme(Theme()));
                    return oe;
                }
            }
            // Fallback: the diagram source as a highlighted code area without line numbers. The OE
            // keeps type "diagram" and the same source metadata either way.
            oe.AppendChild(MakeAreaTable(dia.Lines, dia.Language, Theme() != null ? Theme().CodeBg("#F5F5F5") : "#F5F5F5", true, false, true));
            return oe;
        }

        /// <summary>块公式：去掉首尾空行；主题要求时渲染成图片，否则放进代码区（单行先转 Unicode）。</summary>
        public XmlElement RenderLatexBlock(LatexBlock tex)
        {
            // Null Lines becomes an empty list. The trimming loops stop at one line, so ["",
            // "x^2", ""] becomes ["x^2"] and ["", ""] becomes [""].
            var lines = new List<string>(tex.Lines ?? new List<string>());
            while (lines.Count > 1 && lines[lines.Count - 1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            while (lines.Count > 1 && lines[0].Trim().Length == 0) lines.RemoveAt(0);
            // Only the local reference is replaced, so the caller's LatexBlock keeps its untrimmed
            // lines.
            tex = new LatexBlock { Lines = lines };
            var oe = PageXml.El(_doc, "OE");
            ApplyBlockSpace(oe);
            PageXml.SetMeta(oe, "notemark:type", "latex");
            PageXml.SetMeta(oe, "notemark:src", PageXml.EncodeMeta(string.Join("\n", tex.Lines.ToArray())));
            byte[] png = null;
            // Reads _theme directly instead of Theme(), so without an injected theme formulas are
            // never rendered to images.
            if (_theme != null && _theme.LatexToImage && _diagrams != null && _diagrams.Available && _images != null)
                png = _diagrams.Render("latex", tex.Lines);
            if (png != null)
            {
                var img = _images.MakeImageBytes("png", "latex", png);
                if (img != null) { oe.AppendChild(img); return oe; }
            }
            var show = new List<string>(tex.Lines);
            // Only a single-line formula is converted to Unicode; multi-line formulas stay raw
            // TeX. An empty conversion result also keeps the TeX.
            if (show.Count == 1)
            {
                var plain = LatexInline.ToUnicode(show[0]);
                if (!string.IsNullOrEmpty(plain)) show[0] = plain;
            }
            // The formula goes into a pale amber area with no highlighting and no line numbers.
            oe.AppendChild(MakeAreaTable(show, "", "#FFF8E1", false, false, true));
            return oe;
        }

        /// <summary>代码区 OE；主题关闭代码边框时，代码块不显示边框。</summary>
        internal List<XmlElement> MakeCodeOes(string lang, List<string> lines, string type, string shading, bool highlight)
        {
            var th = Theme();
            // Borders are hidden only for type "code" when a theme exists and its CodeBorder is
            // false; every other case keeps borders.
            bool bordersVisible = !(type == "code" && th != null && !th.CodeBorder);
            return new List<XmlElement> { MakeBlockArea(lang, lines, type, shading, highlight, bordersVisible: bordersVisible) };
        }

        /// <summary>每行的 markup：高亮时交给 Highlighter，否则只转义；没有行时给一个空行。</summary>
        internal static string[] CodeLineMarkups(string lang, List<string> lines, bool highlight)
        {
            // Null or empty input becomes one empty line, so the result always has at least one
            // entry. Without highlighting each line is only escaped.
            var src = (lines ?? new List<string>());
            if (src.Count == 0) src = new List<string> { "" };
            if (!highlight) return System.Array.ConvertAll(src.ToArray(), Highlighter.Escape);
            return Highlighter.HighlightBlock(lang, src);
        }

        /// <summary>区块格体：单列 Table，每行一个带底色的 Cell；
        /// 字体/字号/字色读当前主题，可在行首加行号。</summary>
        public XmlElement MakeAreaTable(List<string> lines, string lang, string shading,
            bool highlight, bool lineNumbers = false, bool bordersVisible = true)
        {
            // Null or empty input becomes one blank line, so the table always has at least one
            // row.
            if (lines == null || lines.Count == 0) lines = new List<string> { "" };
            var content = new List<string>(lines);  // 空行是代码内容本身，原样保留
            // markups[i] is read for each line below, so the highlighter's result must have one
            // entry per input line.
            string[] markups = highlight
                ? Highlighter.HighlightBlock(lang, content)
                : System.Array.ConvertAll(content.ToArray(), Highlighter.Escape);
            var th = Theme();
            // 区块格体的字体/字号读当前主题（默认 Consolas/10.0pt）
            string font = th != null ? th.CodeFont("Consolas") : "Consolas";
            string size = th != null ? th.CodeSizePt("10.0") : "10.0";
            string lnColor = lineNumbers ? Highlighter.LineNumberColor() : null;

            var t = PageXml.El(_doc, "Table", "bordersVisible", bordersVisible ? "true" : "false");
            var cols = PageXml.El(_doc, "Columns");
            // The single column is locked at the theme table width, or 620pt without a theme.
            double tw = th != null ? th.TableWidthPt(620) : 620.0;
            cols.AppendChild(PageXml.El(_doc, "Column",
                "index", "0", "width", tw.ToString("0.0", CultureInfo.InvariantCulture), "isLocked", "true"));
            t.AppendChild(cols);

            for (int i = 0; i < content.Count; i++)
            {
                var row = PageXml.El(_doc, "Row");
                var cell = PageXml.El(_doc, "Cell", "shadingColor", shading);
                var ch = PageXml.El(_doc, "OEChildren");
                var oe = PageXml.El(_doc, "OE");
                // Highlighted rows add the theme code foreground to the style; plain rows carry
                // only font and size. Both forms put the optional line-number prefix before the
                // line markup.
                if (highlight)
                {
                    // 主题前景色（默认 #1F1F1F）
                    string fg = th != null ? th.CodeFg("#1F1F1F") : "#1F1F1F";
                    oe.SetAttribute("style", "font-family:" + font + ";font-size:" + size + "pt;color:" + fg);
                    oe.AppendChild(MakeT((lineNumbers
                        ? AreaText.LineNumPrefix(i + 1, content.Count, lnColor) : "") + markups[i]));
                }
                else
                {
                    oe.SetAttribute("style", "font-family:" + font + ";font-size:" + size + "pt");
                    oe.AppendChild(MakeT((lineNumbers
                        ? AreaText.LineNumPrefix(i + 1, content.Count, lnColor) : "") + markups[i]));
                }
                // Each source line gets its own Row and shaded Cell, so the shading repeats on
                // every row.
                ch.AppendChild(oe); cell.AppendChild(ch); row.AppendChild(cell); t.AppendChild(row);
            }
            return t;
        }

        /// <summary>空段落：没有内容，或只有空白文字。</summary>
        private static bool IsBlankPara(Block b)
        {
            // Only paragraphs can be blank. A paragraph is blank when it has no runs or only
            // whitespace text runs: [" "] is blank, but [" ", code] is not.
            var p = b as Paragraph;
            if (p == null) return false;
            if (p.Content == null || p.Content.Count == 0) return true;
            foreach (var r in p.Content)
            {
                var t = r as InlineText;
                if (t != null && (t.Text ?? "").Trim().Length == 0) continue;
                return false;
            }
            return true;
        }

        /// <summary>引用区：OneNote 没原生 blockquote，把 children 放进一个不显示边框、
        /// 锁列宽的单格表；没有内容时放一个空 OE。</summary>
        public XmlElement MakeQuoteTable(List<XmlElement> innerOes)
        {
            var oe = PageXml.El(_doc, "OE");
            ApplyBlockSpace(oe);

            var th = Theme();
            double tw = th != null ? th.TableWidthPt(620) : 620.0;
            string bg = th != null ? th.QuoteBg("#F1F1F1") : "#F1F1F1";

            var t = PageXml.El(_doc, "Table", "bordersVisible", "false");
            var cols = PageXml.El(_doc, "Columns");
            cols.AppendChild(PageXml.El(_doc, "Column",
                "index", "0", "width", tw.ToString("0.0", CultureInfo.InvariantCulture), "isLocked", "true"));
            t.AppendChild(cols);

            var row = PageXml.El(_doc, "Row");
            var cell = PageXml.El(_doc, "Cell", "shadingColor", bg);
            var cl = PageXml.El(_doc, "OEChildren");
            foreach (var x in innerOes) cl.AppendChild(x);
            // An empty OEChildren gets one empty OE, so the cell still has content.
            if (cl.ChildNodes.Count == 0) cl.AppendChild(PageXml.El(_doc, "OE"));
            cell.AppendChild(cl); row.AppendChild(cell); t.AppendChild(row);
            oe.AppendChild(t);
            return oe;
        }

        /// <summary>
        /// Each cell's raw text is parsed into inlines here. tb.Rows[r][c] is read for every c
        /// below ColumnCount, so each row needs at least that many entries.
        /// </summary>
        private XmlElement MakeTable(MdTable tb)
        {
            var oe = PageXml.El(_doc, "OE");
            ApplyBlockSpace(oe);
            PageXml.SetMeta(oe, "notemark:type", "table");
            var th = Theme(); var st = th != null ? th.Style : null;
            var t = PageXml.El(_doc, "Table", "bordersVisible", "true");
            var cols = PageXml.El(_doc, "Columns");
            // Every column gets a fixed, unlocked 160pt width, unlike the theme-width locked
            // column of area tables.
            for (int c = 0; c < tb.ColumnCount; c++) cols.AppendChild(PageXml.El(_doc, "Column", "index", c.ToString(), "width", "160.0"));
            t.AppendChild(cols);
            for (int r = 0; r < tb.Rows.Count; r++)
            {
                var row = PageXml.El(_doc, "Row");
                for (int c = 0; c < tb.ColumnCount; c++)
                {
                    var cell = PageXml.El(_doc, "Cell");
                    // Row 0 is treated as the header and gets the header background.
                    if (r == 0) cell.SetAttribute("shadingColor", th != null ? th.TableHeaderBg("#EDEDED") : "#EDEDED");
                    var ch = PageXml.El(_doc, "OEChildren");
                    var cell_oe = PageXml.El(_doc, "OE");
                    // 跟随主题的基础字体与颜色（表头可另有前景色）。
                    if (st != null)
                    {
                        string css = "";
                        if (!string.IsNullOrEmpty(st.BaseFont)) css += "font-family:" + st.BaseFont + ";";
                        // Header cells use TableHeaderFg when it is set, otherwise the base
                        // colour. Body cells always use the base colour.
                        string fg = (r == 0 && th != null) ? th.TableHeaderFg(null) : null;
                        if (string.IsNullOrEmpty(fg)) fg = st.BaseColor;
                        if (!string.IsNullOrEmpty(fg)) css += "color:" + fg + ";";
                        if (css.Length > 0) cell_oe.SetAttribute("style", css.TrimEnd(';'));
                    }
                    if (tb.Alignments != null && c < tb.Alignments.Count)
                    {
                        string al = tb.Alignments[c];
                        // Only center and right are written; "left" or any other value leaves no
                        // alignment attribute.
                        if (al == "center" || al == "right") cell_oe.SetAttribute("alignment", al);
                    }
                    var inl = InlineParser.Parse(tb.Rows[r][c]);
                    // Cell inlines go through AppendInlines, so images in a cell are embedded
                    // after the cell text.
                    AppendInlines(cell_oe, inl);
                    ch.AppendChild(cell_oe); cell.AppendChild(ch); row.AppendChild(cell);
                }
                t.AppendChild(row);
            }
            oe.AppendChild(t);
            return oe;
        }

        // ---------------------------------------------------- 列表项（递归）
        public XmlElement MakeListItem(ListItem item, int depth)
        {
            var oe = PageXml.El(_doc, "OE");
            ApplyTextTheme(oe, _quoteColor);
            ApplyLineSpacing(oe);
            // List items share the paragraph theme, quote colour and line spacing, but use the
            // list-item spacing constant.
            oe.SetAttribute("spaceAfter", ThemeConfig.ListItemSpacePt);
            // Only top-level items get a leading full-width space before the marker. Deeper levels
            // are indented by OEChildren nesting.
            string pad = depth == 0 ? "\u3000" : "";   // 全角空格（缩进层级）
            var sb = new StringBuilder();
            if (item.IsTask)
            {
                // Task items get a to-do tag, with its definition ensured in the document, and no
                // bullet or number text.
                PageXml.AddTodoTag(oe, PageXml.EnsureTodoTagDef(_doc), item.TaskDone);
                // Content goes through AppendMarkup, not AppendInlines, so an image in a list item
                // shows as bracketed text, not an embedded picture.
                AppendMarkup(item.Content, sb);
                oe.AppendChild(PageXml.T(_doc, sb.ToString()));
            }
            else
            {
                // Ordered items print the parsed number, for example "3. ", and unordered items
                // print a bullet. The marker and the content go into separate T elements.
                string marker = item.Ordered ? (item.Number + ". ") : "• ";
                if (pad.Length > 0) oe.AppendChild(PageXml.T(_doc, pad + marker));
                else oe.AppendChild(PageXml.T(_doc, marker));
                sb.Length = 0;
                AppendMarkup(item.Content, sb);
                oe.AppendChild(PageXml.T(_doc, sb.ToString()));
            }
            if (item.Children.Count > 0)
            {
                var ch = PageXml.El(_doc, "OEChildren");
                // Children recurse with depth + 1 inside one OEChildren under this item.
                foreach (var it in item.Children) ch.AppendChild(MakeListItem(it, depth + 1));
                oe.AppendChild(ch);
            }
            return oe;
        }

        // ---------------------------------------------------- 段内标记 → CDATA 文本
        /// <summary>把行内节点序列转成 OneNote T 的 HTML 片段。</summary>
        public string RunMarkup(List<Inline> runs)
        {
            var sb = new StringBuilder();
            AppendMarkup(runs, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Null runs produce nothing. Inlines are matched by type in order, nested kinds recurse
        /// through Wrap, and an inline of any unlisted type adds nothing.
        /// </summary>
        public void AppendMarkup(List<Inline> runs, StringBuilder sb)
        {
            foreach (var r in runs ?? new List<Inline>())
            {
                var txt = r as InlineText;
                // Plain text is escaped before it enters the HTML fragment.
                if (txt != null) { sb.Append(Highlighter.Escape(txt.Text)); continue; }
                var bo = r as InlineBold;
                if (bo != null) { Wrap(sb, "font-weight:bold", bo.Children); continue; }
                var it = r as InlineItalic;
                if (it != null) { Wrap(sb, "font-style:italic", it.Children); continue; }
                var st = r as InlineStrike;
                if (st != null) { Wrap(sb, "text-decoration:line-through", st.Children); continue; }
                var un = r as InlineUnderline;
                if (un != null) { Wrap(sb, "text-decoration:underline", un.Children); continue; }
                var hi = r as InlineHighlight;
                if (hi != null) { Wrap(sb, "background:#FFFF00", hi.Children); continue; }
                var code = r as InlineCode;
                if (code != null)
                {
                    var th = Theme();
                    // Font and colours come from the theme but pass through CssVal.SafeFont and
                    // SafeColor, with the defaults as fallback, before they reach the style
                    // attribute.
                    string ff = CssVal.SafeFont(th != null ? th.CodeFont("Consolas") : "Consolas", "Consolas");
                    string cb = CssVal.SafeColor(th != null ? th.CodeBg("#EFEFEF") : "#EFEFEF", "#EFEFEF");
                    string cf = CssVal.SafeColor(th != null ? th.CodeFg("#1F1F1F") : "#1F1F1F", "#1F1F1F");
                    sb.Append("<span style='font-family:").Append(ff).Append(";color:").Append(cf)
                      .Append(";background:").Append(cb).Append("'>")
                      .Append(Highlighter.Escape(code.Code)).Append("</span>");
                    continue;
                }
                var lx = r as InlineLatex;
                if (lx != null)
                {
                    // 段内公式：能转 Unicode 就用它，否则保留 `$tex$` 原文
                    var math = LatexInline.ToUnicode(lx.Tex);
                    // A converted formula is shown in brown. An unconvertible one keeps its
                    // dollar-wrapped source in italic Consolas.
                    sb.Append(!string.IsNullOrEmpty(math) ? "<span style='color:#7C4D03'>" + Highlighter.Escape(math) + "</span>"
                        : "<span style='font-family:Consolas;font-style:italic;color:#7C4D03'>$" + Highlighter.Escape(lx.Tex) + "$</span>");
                    continue;
                }
                var link = r as InlineLink;
                if (link != null)
                {
                    // 可点击链接
                    var safe = Highlighter.SafeHref(link.Url);
                    if (safe == null) { AppendMarkup(link.Children, sb); continue; }   // javascript: 等危险协议只留可读文字
                    sb.Append("<a href=\"").Append(Highlighter.EscapeAttr(safe)).Append("\">");
                    AppendMarkup(link.Children, sb);
                    sb.Append("</a>");
                    continue;
                }
                var al = r as InlineAutolink;
                if (al != null)
                {
                    var safeA = Highlighter.SafeHref(al.Url);
                    // A rejected autolink still shows its escaped URL, as plain text without an
                    // anchor.
                    if (safeA == null) { sb.Append(Highlighter.Escape(al.Url)); continue; }
                    sb.Append("<a href=\"").Append(Highlighter.EscapeAttr(safeA)).Append("\">")
                      .Append(Highlighter.Escape(al.Url)).Append("</a>");
                    continue;
                }
                var im = r as InlineImage;
                // Images become bracketed text here, using the alt text or else the file name from
                // the path; only AppendInlines embeds pictures.
                if (im != null) { sb.Append("[图片:").Append(Highlighter.Escape(im.Alt ?? Path.GetFileName(im.Path))).Append("]"); continue; }
            }
        }

        /// <summary>
        /// Example: bold inside italic gives &lt;span style='font-style:italic'&gt;&lt;span
        /// style='font-weight:bold'&gt;x&lt;/span&gt;&lt;/span&gt;.
        /// </summary>
        private void Wrap(StringBuilder sb, string style, List<Inline> children)
        {
            sb.Append("<span style='").Append(style).Append("'>");
            AppendMarkup(children, sb);
            sb.Append("</span>");
        }

        /// <summary>段落：文字合并进一个 T，图片逐个追加；图片做不出来时留一段灰色占位文字。</summary>
        public void AppendInlines(XmlElement oe, List<Inline> runs)
        {
            // Images are pulled out of the run and embedded after all the text, so [text "a",
            // image, text "b"] becomes one T "ab" followed by the image.
            var sb = new StringBuilder();
            var images = new List<InlineImage>();
            foreach (var r in runs ?? new List<Inline>())
            {
                var im = r as InlineImage;
                if (im != null) images.Add(im);
                else AppendMarkup(new List<Inline> { r }, sb);
            }
            // A T is written when there is text or when there are no images at all. An empty
            // paragraph therefore still has a T, while an image-only paragraph has none.
            if (sb.Length > 0 || images.Count == 0)
                oe.AppendChild(MakeT(sb.ToString()));
            foreach (var im in images)
            {
                // A missing collector or a null MakeImage result leaves a grey italic placeholder
                // with the alt text, or the path when alt is null.
                var img = _images != null ? _images.MakeImage(im.Path, im.Alt) : null;
                if (img != null) oe.AppendChild(img);
                else
                {
                    var t = PageXml.El(_doc, "T");
                    t.AppendChild(_doc.CreateCDataSection("<span style='font-style:italic;color:#7F7F7F'>[图片:" + Highlighter.Escape(im.Alt ?? im.Path) + "]</span>"));
                    oe.AppendChild(t);
                }
            }
        }

        /// <summary>
        /// Wraps markup in a T through PageXml.T on the shared document.
        /// </summary>
        private XmlElement MakeT(string markup)
        {
            return PageXml.T(_doc, markup);
        }
    }
}
