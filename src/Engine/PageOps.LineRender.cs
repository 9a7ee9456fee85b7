/*
 * Renders Markdown-style source lines on a OneNote page in memory and writes the page back with a
 * single update. RenderSelection (Ctrl+Enter) and RenderCurrentLine (Enter) load the page XML in
 * the selection view and record a fingerprint. They rewrite the selected or focused lines, run
 * IndentTopLevelTasks, and read the page again to compare fingerprints. They then strip selection
 * attributes from touched outlines, send the update and navigate the caret back to a rendered
 * line. RenderLineRun walks the direct OE children of one OEChildren and replaces runs of source
 * lines with rendered blocks, tagging the owning Outline with notemark-touched. The Retheme
 * helpers and RefreshLatexAreaTheme rewrite style declarations in place and report whether
 * anything changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using NoteMark.Util;

namespace NoteMark.Engine
{
    /// <summary>
    /// 页面级操作：渲染当前行 / 选中内容。
    /// 在内存中改写页面 XML，再用 UpdatePageContent 一次写回。
    /// </summary>
    public static partial class PageOps
    {
        // ---------------- 选中内容渲染（Ctrl+Enter）----------------

        /// <summary>选中内容渲染入口（内存路径）：对选中范围内的行套用对应格式；无可渲染的选中行时回退当前行。</summary>
        public static int RenderSelection(OneNote.Interop.OneNoteApp app, string pageId, string focusText)
        { bool caretRestored; return RenderSelection(app, pageId, focusText, out caretRestored); }

        /// <summary>
        /// Full Ctrl+Enter path. It returns the number of blocks rendered, and 0 when nothing was
        /// written; caretRestored is true only after NavigateTo succeeded.
        /// </summary>
        public static int RenderSelection(OneNote.Interop.OneNoteApp app, string pageId, string focusText,
                                          out bool caretRestored)
        {
            caretRestored = false;
            // 内存编辑：piSelection 取页面，就地把选中行转成相应格式，整页一次写回；
            // 收尾将光标导回渲染行（NavigateTo）。
            XmlDocument doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piSelection));
            // The seed is the selected line found by FindSelectedOe. If its Outline is in source
            // view, the whole call stops with an exception before anything is rewritten.
            XmlElement selSeed = FindSelectedOe(doc);
            XmlElement selOutline = selSeed != null ? AncestorOutline(selSeed) : null;
            if (selOutline != null && IsSourceView(selOutline))
                throw new InvalidOperationException("当前处于整页源码视图，无法转换选中内容。请先退出源码视图。");
            // The seed's objectID becomes the preferred caret target. It is used only if that line
            // ends up among the single-line heading, paragraph or rule renders.
            string preferredCaret = selSeed != null ? selSeed.GetAttribute("objectID") : null;
            // 冲突守卫：记录读取时的页面指纹；渲染期间若页面变化，基于最新内容重算
            string stamp = PageStamp(doc);
            StyleSet styles; string caretLineId;
            // Selection rendering is tried first. A result of 0 means no selected line qualified,
            // and the line given by focusText is then rendered instead, with offset and extraLines
            // both 0.
            int rendered = RenderSelectionInDocument(doc, preferredCaret, out styles, out caretLineId);
            if (rendered == 0)
                rendered = RenderCurrentLineInDocument(doc, focusText, 0, 0, out styles, out caretLineId);
            { var outlines = GetTouchedOutlines(doc); if (outlines.Count > 0) rendered += IndentTopLevelTasks(doc, outlines); }
            // The page is read again, in the selection view, only when something was rendered
            // and a fingerprint exists. A differing fingerprint throws away the in-memory result
            // and renders again from the newer page, so edits made elsewhere in the meantime are
            // not overwritten.
            if (rendered > 0 && !string.IsNullOrEmpty(stamp))
            {
                // 用选区视图重读并比对指纹；变化则基于最新内容重新渲染
                XmlDocument now = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piSelection));
                // Fingerprints are compared ordinally. Any difference discards every in-memory
                // change made to the old document.
                if (!string.Equals(PageStamp(now), stamp, StringComparison.Ordinal))
                {
                    Log.Info("Ctrl+Enter: 渲染期间页面已变化，基于最新内容重新渲染");
                    // The seed, the caret preference and the styles are all recomputed from the
                    // fresh document, because element references from the old document do not
                    // belong to it.
                    doc = now;
                    selSeed = FindSelectedOe(doc);
                    preferredCaret = selSeed != null ? selSeed.GetAttribute("objectID") : null;
                    rendered = RenderSelectionInDocument(doc, preferredCaret, out styles, out caretLineId);
                    if (rendered == 0)
                        rendered = RenderCurrentLineInDocument(doc, focusText, 0, 0, out styles, out caretLineId);
                    { var outlines = GetTouchedOutlines(doc); if (outlines.Count > 0) rendered += IndentTopLevelTasks(doc, outlines); }
                }
            }
            // With nothing rendered, the page is not updated and the caret is not moved.
            if (rendered == 0) return 0;
            // Only the touched outlines are cleaned of selection attributes and serialized into
            // the update XML, together with the styles from whichever pass produced the kept
            // result.
            var touched = GetTouchedOutlines(doc);
            StripSelectionAttrs(touched);
            string xml = BuildUpdateXml(doc, touched, styles);
            // The second argument is 2 here, against 3 on the Enter path.
            app.UpdatePageContentWithRetry(xml, 2);
            // 收尾：将光标导回渲染行
            if (!string.IsNullOrEmpty(caretLineId))
            {
                // A navigation failure is only logged. The content is already written, so the
                // rendered count is still returned and caretRestored stays false.
                try { app.NavigateTo(pageId, caretLineId, false); caretRestored = true; }
                catch (Exception ex) { Log.Error(ex, "转换后恢复光标失败"); }
            }
            return rendered;
        }

        /// <summary>范围渲染：按所在 OEChildren 分组收集选中行，逐组生成并应用渲染任务。</summary>
        static int RenderSelectionInDocument(XmlDocument doc, string preferredCaretId,
            out StyleSet styles, out string caretLineId)
        {
            // Both outputs start as null, so a result of 0 returns null styles and no caret line.
            styles = null; caretLineId = null;
            var nsm = PageXml.Nsm(doc);
            // 用户选区：只收集选区内的行（非整页），按所在 OEChildren 分组。
            var groups = new Dictionary<XmlElement, HashSet<XmlElement>>();
            // Matches each OE under an Outline that is marked selected, partially or fully, either
            // on itself or on one of its T runs.
            foreach (XmlElement oe in doc.SelectNodes(
                "//one:Outline//one:OE[@selected='partial' or @selected='all' or one:T[@selected='partial' or @selected='all']]", nsm))
            {
                // 表格单元格行不改写 XML —— 改为渲染外层引用块占位 OE
                XmlElement el = oe;
                // A line inside a table cell is not rewritten itself. QuoteHostOf maps it to the
                // quote host OE around the table, and the line is skipped when there is no host.
                if (PageXml.IsInsideTable(oe))
                {
                    el = QuoteHostOf(oe);
                    if (el == null) continue;
                }
                var outline = AncestorOutline(el);
                // Lines in a source-view outline are never collected.
                if (outline == null || IsSourceView(outline)) continue;
                var children = el.ParentNode as XmlElement;
                // Only lines whose parent is an OEChildren can be grouped, because the group key
                // is that parent.
                if (children == null || children.LocalName != "OEChildren") continue;
                // 上溯到 children 的直接子行
                XmlElement top = el;
                while (top != null && top.ParentNode != children) top = top.ParentNode as XmlElement;
                if (top == null) continue;
                // Lines are grouped by their parent OEChildren. The HashSet collapses duplicates,
                // for example two selected cells of one table that both map to the same quote
                // host.
                HashSet<XmlElement> set;
                if (!groups.TryGetValue(children, out set))
                    groups[children] = set = new HashSet<XmlElement>();
                set.Add(top);
            }
            if (groups.Count == 0) return 0;
            // One render context is shared by every group: the default theme, a diagram renderer
            // and an image collector bound to this document.
            RenderCtx ctx = new RenderCtx { Theme = ThemeConfig.LoadDefault(), Diagrams = new DiagramRenderer(), Images = new ImageCollector(doc) };
            // A missing theme passes a null style to StyleSet.
            styles = new StyleSet(doc, ctx.Theme != null ? ctx.Theme.Style : null);
            int count = 0;
            var touchedIds = new List<string>();
            foreach (var kv in groups)
            {
                XmlElement children = kv.Key;
                // 选中行在该 OEChildren 内的下标
                HashSet<int> picked = new HashSet<int>();
                // The index counts OE elements only and skips text nodes and other elements. This
                // is the same counting by which it is later used to index oes.
                int ci = 0;
                foreach (XmlNode cn in children.ChildNodes)
                {
                    XmlElement c = cn as XmlElement;
                    if (c == null || c.LocalName != "OE") continue;
                    if (kv.Value.Contains(c)) picked.Add(ci);
                    ci++;
                }
                if (picked.Count == 0) continue;
                int n; List<XmlElement> oes; List<string> lineText; bool[] opaque, inFence, inTex, inDetails;
                // n is the line count returned with the per-line arrays. It bounds the picked
                // indexes below.
                n = BuildLineContext(children, out oes, out lineText, out opaque, out inFence, out inTex, out inDetails);
                List<int> idxs = new List<int>(picked);
                idxs.Sort();
                // 排除越界行，以及非列表、不透明且不是引用宿主的行
                idxs.RemoveAll(t => t < 0 || t >= n || (!IsListOe(oes[t]) && opaque[t] && !IsQuoteHost(oes[t])));
                if (idxs.Count == 0) continue;
                // Jobs come from the sorted indexes. Each job covers lines Start through End of
                // oes.
                var jobs = CollectLineJobs(idxs, oes, lineText, opaque, inFence, inTex, inDetails, 0, styles);
                // 记录纯标题/段落单行渲染的 objectID（渲染后光标回到这行）
                foreach (var j in jobs)
                {
                    // Only headings, paragraphs and horizontal rules can become caret targets.
                    if (!(j.Block is Heading || j.Block is Paragraph || j.Block is HRule)) continue;
                    // A job spanning several lines records no caret target; only one where Start
                    // equals End does.
                    if (j.Start != j.End) continue;
                    string id = oes[j.Start].GetAttribute("objectID");
                    if (!string.IsNullOrEmpty(id)) touchedIds.Add(id);
                }
                // ApplyLineJobs rewrites this group and adds its rendered count. Its two extra
                // outputs are discarded here.
                count += ApplyLineJobs(children, oes, jobs, styles, ctx,
                                       out string _, out bool[] _);
            }
            // 渲染后光标优先回到原来选中的那行，否则回到第一个记录的行
            if (!string.IsNullOrEmpty(preferredCaretId) && touchedIds.Contains(preferredCaretId))
                caretLineId = preferredCaretId;
            else if (touchedIds.Count > 0)
                caretLineId = touchedIds[0];
            // The sum over all groups. It stays 0 when every group was filtered out, which makes
            // the caller fall back to the current line.
            return count;
        }

        static int RenderCurrentLineInDocument(XmlDocument doc, string focusText, int offset, int extraLines,
                                               out StyleSet styles, out string cursorLineId)
        {
            // Wraps the fixed text in a delegate so that both entry styles share one
            // implementation.
            return RenderCurrentLineInDocument(doc, new Func<string>(() => focusText), offset, extraLines,
                                               out styles, out cursorLineId);
        }

        /// <summary>渲染当前行（Enter）—— 内存路线：
        /// 读取页面 → 内存渲染聚焦行 → 一次 UpdatePageContent 写回 → 光标 NavigateTo 回原 OE。
        /// focusText：敲键前光标那一行的文本。</summary>
        public static int RenderCurrentLine(OneNote.Interop.OneNoteApp app, string pageId,
                                            string focusText, int offset, int extraLines)
        {
            bool caretRestored;
            // The caret flag from the full overload is discarded. Callers of this overload cannot
            // tell whether the caret moved.
            return RenderCurrentLine(app, pageId, new Func<string>(() => focusText), offset, extraLines, out caretRestored);
        }

        /// <summary>Enter 内存渲染入口（焦点行文本由 focusProvider 在渲染时提供）。</summary>
        public static int RenderCurrentLine(OneNote.Interop.OneNoteApp app, string pageId,
                                            Func<string> focusProvider, int offset, int extraLines)
        {
            bool caretRestored;
            // Passing null for newerQueued means the job is never treated as stale, so the caret
            // is restored whenever the other conditions hold.
            return RenderCurrentLine(app, pageId, focusProvider, offset, extraLines, out caretRestored, null);
        }

        /// <summary>Enter 内存渲染完整入口（渲染期间页面有变化则基于最新内容重算；
        /// newerQueued 返回 true 表示本次任务已过期 → 不恢复光标）。</summary>
        public static int RenderCurrentLine(OneNote.Interop.OneNoteApp app, string pageId,
                                            Func<string> focusProvider, int offset, int extraLines,
                                            out bool caretRestored, Func<bool> newerQueued = null)
        {
            caretRestored = false;
            // The selection view is needed so the render can locate the focused line in the page
            // XML.
            XmlDocument doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piSelection));
            // 冲突守卫：记录读取时的页面指纹；渲染期间若页面变化，丢弃本次基于旧内容的
            // 结果并基于最新内容重算——不能把别处的编辑吞掉。
            string stamp = PageStamp(doc);
            StyleSet styles; string cursorLineId;
            // focusProvider is called inside each render pass, so a re-render after a page change
            // can get an updated focus text.
            int rendered = RenderCurrentLineInDocument(doc, focusProvider, offset, extraLines, out styles, out cursorLineId);
            { var outlines = GetTouchedOutlines(doc); if (outlines.Count > 0) rendered += IndentTopLevelTasks(doc, outlines); }
            // Same conflict guard as Ctrl+Enter: the second read uses the selection view
            // again, so the re-render can still find the focused line. If the page is unchanged,
            // the first result is kept and written.
            if (rendered > 0 && !string.IsNullOrEmpty(stamp))
            {
                XmlDocument fresh = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piSelection));
                // An ordinal mismatch means the page changed between the two reads, and the first
                // result is thrown away.
                if (!string.Equals(PageStamp(fresh), stamp, StringComparison.Ordinal))
                {
                    Log.Info("Enter: 渲染期间页面已变化，基于最新内容重新渲染");
                    doc = fresh;
                    // The fresh document is rendered with the same offset and extraLines, and its
                    // styles and cursor line id replace those of the first pass.
                    rendered = RenderCurrentLineInDocument(doc, focusProvider, offset, extraLines, out styles, out cursorLineId);
                    { var outlines = GetTouchedOutlines(doc); if (outlines.Count > 0) rendered += IndentTopLevelTasks(doc, outlines); }
                }
            }
            // With nothing rendered, no update is sent and the caret is left where it is.
            if (rendered == 0) return 0;
            var touched = GetTouchedOutlines(doc);
            StripSelectionAttrs(touched);
            string xml = BuildUpdateXml(doc, touched, styles);
            // The write goes through UpdatePageContentWithRetry with 3 as the second argument.
            app.UpdatePageContentWithRetry(xml, 3);
            // The caret is moved only when offset is positive and rendering produced a line id.
            // With offset 0 the written content is returned without navigation.
            if (offset > 0 && !string.IsNullOrEmpty(cursorLineId))
            {
                // When a newer job is queued, the written render is kept and caretRestored stays
                // false, so this job does not move the caret.
                if (newerQueued != null && newerQueued()) return rendered;  // 本次已过期，不恢复光标
                try
                {
                    app.NavigateTo(pageId, cursorLineId, false);
                    // NavigateTo puts the caret on the rendered line, and the simulated Home key
                    // then moves it to the start of that line.
                    PressHome();
                    caretRestored = true;
                }
                catch (Exception ex) { Log.Error(ex, "回车渲染后恢复光标失败"); }
            }
            return rendered;
        }

        /// <summary>模拟按下并松开 Home 键（NavigateTo 之后把光标放到行首）。</summary>
        static void PressHome()
        {
            try
            {
                // The second call, with KEYEVENTF_KEYUP, releases the key. Any failure is
                // ignored, because the render has already been written.
                byte sc = (byte)MapVirtualKey(VK_HOME, MAPVK_VK_TO_VSC); // VK_HOME → 扫描码
                // A flags value of 0 sends the key-down event.
                keybd_event(VK_HOME, sc, 0u, UIntPtr.Zero);
                keybd_event(VK_HOME, sc, KEYEVENTF_KEYUP, UIntPtr.Zero);
            }
            catch { }
        }

        /// <summary>表格各列宽统一写回（pt）；有改动时返回 true。</summary>
        static bool SetTableWidth(XmlElement table, double widthPt, XmlNamespaceManager nsm)
        {
            bool changed = false;
            // The width is formatted with one decimal in the invariant culture, so 620 becomes
            // "620.0" whatever the system locale is.
            string widthText = widthPt.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            foreach (XmlElement col in table.SelectNodes("one:Columns/one:Column", nsm))
            {
                // The comparison is on text. A column holding "620" is rewritten to "620.0" and
                // counts as changed, while one already holding "620.0" does not.
                if (!string.Equals(col.GetAttribute("width"), widthText, StringComparison.Ordinal))
                { col.SetAttribute("width", widthText); changed = true; }
            }
            return changed;
        }

        // 主题改变后刷新 OE 内 CDATA 中 span 的字体/颜色
        static bool RethemeRuns(XmlElement oe, string font, string color, RethemeCtx ctx)
        {
            // The namespace manager comes from the owning document, because the one: prefix used
            // in the XPath needs it.
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            bool touched = false;
            // Only the direct T runs of this OE are scanned. Lines nested below it are not touched
            // here.
            foreach (XmlElement t in oe.SelectNodes("one:T", nsm))
            {
                foreach (XmlNode cn in t.ChildNodes)
                {
                    XmlCDataSection cd = cn as XmlCDataSection;
                    if (cd == null) continue;
                    string cur = cd.Value ?? "";
                    // CDATA without a span tag is skipped before any regex work.
                    if (cur.IndexOf("<span", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // 逐个遍历 span / a 标签；链接 <a> 内的 span 保持不变
                    bool inLink = false;
                    string next = RxSpanOrLinkTag.Replace(cur, m =>
                    {
                        string tag = m.Value;
                        // The code treats a non-empty group 1 as a closing tag and group 2 as the
                        // tag name.
                        bool close = m.Groups[1].Value.Length > 0;
                        bool isAnchor = m.Groups[2].Value.Equals("a", StringComparison.OrdinalIgnoreCase);
                        // An opening a tag sets inLink and its closing tag clears it. Anchor tags
                        // themselves are always returned unchanged.
                        if (isAnchor) { inLink = !close; return tag; }
                        if (close || inLink) return tag;   // 关闭 span 或链接内的 span：跳过不改
                        // Spans set in a symbol or emoji font keep their styling, so glyphs are
                        // not moved to a text font.
                        if (tag.IndexOf("Segoe UI Symbol", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            tag.IndexOf("Segoe UI Emoji", StringComparison.OrdinalIgnoreCase) >= 0) return tag;
                        bool hasFont = tag.IndexOf("font-family", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool hasColor = tag.IndexOf("color", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool hasBg = tag.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0;
                        // A span with none of font-family, color or background is left as it is.
                        if (!hasFont && !hasColor && !hasBg) return tag;
                        // 代码 span：有代码主题时整体刷新至主题，否则保留原样
                        if (hasBg)
                        {
                            // A span with a background is a code span. It changes only when a code
                            // theme exists and the span declares a font; otherwise the original
                            // syntax styling stays.
                            if (!ctx.HasCodeTheme || !hasFont) return tag;   // 无代码主题 / 无字体声明 → 保留
                            string fix = RxRunFontDecl.Replace(tag, "font-family:" + ctx.CodeFont);
                            bool hasSpanColor = RxRunColorDecl.IsMatch(fix);
                            if (hasSpanColor) fix = RxRunColorDecl.Replace(fix, "color:" + ctx.CodeFg);
                            // 背景改为代码主题底色；原无前景色时一并补上
                            fix = RxRunBgDecl.Replace(fix, hasSpanColor
                                ? "background:" + ctx.CodeBg : "color:" + ctx.CodeFg + ";background:" + ctx.CodeBg);
                            return fix;
                        }
                        // 特殊色 span 保留
                        if (tag.IndexOf("#7C4D03", StringComparison.OrdinalIgnoreCase) >= 0) return tag;
                        string rt = tag;
                        // The font is replaced only when the caller gave one and the span declares
                        // font-family. The color is replaced only when it is non-empty and a color
                        // declaration matches. No missing declaration is ever added.
                        if (!string.IsNullOrEmpty(font) && hasFont) rt = RxRunFontDecl.Replace(rt, "font-family:" + font);
                        if (!string.IsNullOrEmpty(color) && RxRunColorDecl.IsMatch(rt)) rt = RxRunColorDecl.Replace(rt, "color:" + color);
                        return rt;
                    });
                    // The CDATA is written back only when the text actually differs, so the
                    // returned flag reports real changes.
                    if (!string.Equals(next, cur, StringComparison.Ordinal))
                    { cd.Value = next; touched = true; }
                }
            }
            return touched;
        }

        /// <summary>
        /// Applies the same rules as RethemeRuns to each T run's style attribute rather than to
        /// span tags in CDATA, and also refreshes the font size to sizePt followed by "pt".
        /// </summary>
        static bool RethemeTextStyle(XmlElement oe, string font, string sizePt, string color, RethemeCtx ctx)
        {
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            bool touched = false;
            foreach (XmlElement t in oe.SelectNodes("one:T", nsm))
            {
                string cur = t.GetAttribute("style");
                if (string.IsNullOrEmpty(cur)) continue;
                // Runs styled with a symbol or emoji font are skipped entirely.
                if (cur.IndexOf("Segoe UI Symbol", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cur.IndexOf("Segoe UI Emoji", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // 代码块 run（含 background 的）：有代码主题时整体刷新至主题，否则保留语法色与码字体
                if (cur.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Code runs without a code theme or without a font-family declaration keep
                    // their syntax colors and code font.
                    if (!ctx.HasCodeTheme || cur.IndexOf("font-family", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string fix = RxRunFontDecl.Replace(cur, "font-family:" + ctx.CodeFont);
                    bool hasColor = RxRunColorDecl.IsMatch(fix);
                    if (hasColor) fix = RxRunColorDecl.Replace(fix, "color:" + ctx.CodeFg);
                    // As with code spans, a run that had no color gains one in front of its new
                    // background, and a run that had one keeps only the replaced color.
                    fix = RxRunBgDecl.Replace(fix, hasColor
                        ? "background:" + ctx.CodeBg : "color:" + ctx.CodeFg + ";background:" + ctx.CodeBg);
                    if (!string.Equals(fix, cur, StringComparison.Ordinal)) { t.SetAttribute("style", fix); touched = true; }
                    continue;
                }
                // 正文 run：继续 font/size/color 属性刷新
                string next = cur;
                // Each of font, size and color is replaced only if the caller supplied a value and
                // the run already has that declaration. For example, with sizePt "11" a run
                // declaring a font size becomes font-size:11pt, and a run without one stays
                // without.
                if (!string.IsNullOrEmpty(font) && RxRunFontDecl.IsMatch(next))
                    next = RxRunFontDecl.Replace(next, "font-family:" + font);
                if (!string.IsNullOrEmpty(sizePt) && RxRunSizeDecl.IsMatch(next))
                    next = RxRunSizeDecl.Replace(next, "font-size:" + sizePt + "pt");
                if (!string.IsNullOrEmpty(color) && RxRunColorDecl.IsMatch(next))
                    next = RxRunColorDecl.Replace(next, "color:" + color);
                if (!string.Equals(next, cur, StringComparison.Ordinal))
                { t.SetAttribute("style", next); touched = true; }
            }
            return touched;
        }

        // 源码视图：含 font-family 的 span 颜色用 --src-fg，背景用 --src-bg（代码行用代码底色）
        static bool RethemeSourceOutline(XmlElement outline, ThemeConfig theme, XmlNamespaceManager nsm)
        {
            // Without a theme, nothing is changed and false is returned.
            if (theme == null) return false;
            // SafeColor falls back to the literal defaults when the theme variable is missing or
            // rejected.
            string fg = CssVal.SafeColor(theme.GetVar("--src-fg", null), "#444444");
            string bg = CssVal.SafeColor(theme.GetVar("--src-bg", null), "#FDFDFD");
            string codeBg = theme.CodeBg("#F5F5F5");
            bool touched = false;
            foreach (XmlElement oe in outline.SelectNodes(".//one:OE", nsm))
            {
                // The encoded original source line of this row. It is used here only to decide
                // whether the row is code.
                string lsrc = PageXml.GetMeta(oe, "notemark:lsrc"); // 编码的原始行（decode）
                // 代码围栏行（```...）应被识别为代码行，与渲染体保持一致的底色
                bool isCodeRow = IsFenceSourceMark(lsrc);
                if (!isCodeRow && lsrc != null && (lsrc.IndexOf(':') < 0 || lsrc.StartsWith("gz:", StringComparison.Ordinal)))
                { if (lsrc != SourceMarkLine) isCodeRow = PageXml.DecodeMeta(lsrc).TrimStart().StartsWith("```", StringComparison.Ordinal); }
                string rowBg = isCodeRow ? codeBg : bg; // 代码行用代码底色，其余用源码底色
                foreach (XmlElement t in oe.SelectNodes("one:T", nsm))
                {
                    foreach (XmlNode cn in t.ChildNodes)
                    {
                        XmlCDataSection cd = cn as XmlCDataSection;
                        if (cd == null) continue;
                        string cur = cd.Value ?? "";
                        if (cur.IndexOf("<span", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        string next = RxSpanOpen.Replace(cur, m =>
                        {
                            string tag = m.Value;
                            // Only spans declaring font-family are recolored. All other spans pass
                            // through unchanged.
                            if (tag.IndexOf("font-family", StringComparison.OrdinalIgnoreCase) < 0) return tag;
                            string rt = tag;
                            // The foreground and background are replaced only where they are
                            // already declared. No new declarations are inserted.
                            if (RxRunColorDecl.IsMatch(rt)) rt = RxRunColorDecl.Replace(rt, "color:" + fg);
                            if (RxRunBgDecl.IsMatch(rt)) rt = RxRunBgDecl.Replace(rt, "background:" + rowBg);
                            return rt;
                        });
                        if (!string.Equals(next, cur, StringComparison.Ordinal)) { cd.Value = next; touched = true; }
                    }
                }
            }
            return touched;
        }

        static bool RefreshLatexAreaTheme(XmlElement outline, ThemeConfig theme, XmlNamespaceManager nsm)
        {
            // Falls back to the default theme, and to the literal font and size defaults when no
            // theme loads at all.
            ThemeConfig t = theme ?? ThemeConfig.LoadDefault();
            string font = t != null ? t.CodeFont("Consolas") : "Consolas";
            string size = t != null ? t.CodeSizePt("10.0") : "10.0";
            bool touched = false;
            // 公式区表格：列宽按主题，单元格行统一代码字体与字号。
            bool inLatexArea = PageXml.GetMeta(outline, MetaType) == "latex";
            // Only direct OEChildren/OE rows are checked, because this is where the formula tables
            // sit.
            foreach (XmlElement row in outline.SelectNodes("one:OEChildren/one:OE", nsm)) // 顶层 OE（表格所在）
            {
                if (!inLatexArea && PageXml.GetMeta(row, MetaType) != "latex") continue; // 非公式行跳过
                XmlElement tbl = row.SelectSingleNode("one:Table", nsm) as XmlElement;
                if (tbl != null)
                {
                    // Column widths come from the theme's TableWidthPt with 620 passed as the
                    // fallback. Without a theme the widths are left alone.
                    if (t != null) touched |= SetTableWidth(tbl, t.TableWidthPt(620), nsm);
                    foreach (XmlElement oe in tbl.SelectNodes("one:Row/one:Cell/one:OEChildren/one:OE", nsm))
                    {
                        // Each cell line's style is replaced wholesale, for example with
                        // "font-family:Consolas;font-size:10.0pt" under the fallbacks, which drops
                        // any other declarations it had.
                        string want = "font-family:" + font + ";font-size:" + size + "pt";
                        if (!string.Equals(oe.GetAttribute("style"), want, StringComparison.Ordinal))
                        { oe.SetAttribute("style", want); touched = true; }
                    }
                    continue;
                }
            }
            return touched;
        }

        /// <summary>给所属 Outline 打上已变更标记（notemark-touched）。</summary>
        static void MarkTouched(XmlElement oeChildren)
        {
            // When no Outline can be found, nothing is marked.
            var outline = PageXml.OutlineOf(oeChildren);
            if (outline != null) outline.SetAttribute("notemark-touched", "1");
        }

        /// <summary>所属 Outline 的宽度（one:Size/@width，无则 0）。</summary>
        static double OutlineWidthPt(XmlElement children)
        {
            if (children == null) return 0;
            // The Outline is usually the direct parent; otherwise the ancestors are searched.
            var outline = children.ParentNode as XmlElement;
            if (outline == null || outline.LocalName != "Outline")
                outline = AncestorOutline(children);
            if (outline == null) return 0;
            var sz = outline.SelectSingleNode("one:Size", PageXml.Nsm(children.OwnerDocument)) as XmlElement;
            if (sz == null) return 0;
            double w = 0;
            // The width is parsed with the invariant culture. A missing or unparsable width leaves
            // w at 0, the same result as having no Size element.
            double.TryParse(sz.GetAttribute("width"), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out w);
            return w;
        }

        /// <summary>逐行渲染一个 OEChildren 下的 OE（多行块一并合并）。</summary>
        static int RenderLineRun(XmlElement children, StyleSet styles, RenderCtx ctx)
        {
            int rendered = 0;
            int idx = 0;
            // 按文档顺序收集直接子 OE
            var oes = new System.Collections.Generic.List<XmlElement>();
            foreach (XmlNode n in children.ChildNodes)
            { XmlElement oe = n as XmlElement; if (oe == null || oe.LocalName != "OE") continue; oes.Add(oe); }
            while (idx < oes.Count)
            {
                XmlElement oe = oes[idx];
                // Native list enhancement runs first and independently. The same line still goes
                // through the source-line checks below.
                if (EnhanceNativeListOe(children.OwnerDocument, oe, styles, ctx))
                { MarkTouched(children); rendered++; }
                // 含嵌套子行的 OE 原样跳过
                if (HasNestedOe(oe)) { idx++; continue; }
                string lineText = SourceLineText(oe);

                // Setext 标题：下一行全为 '='（至少 3 个）时合并为一级标题
                if (idx + 1 < oes.Count && !HasRenderBlockingChild(oes[idx + 1])
                    && !HasNestedOe(oes[idx + 1])
                    && PageXml.GetMeta(oes[idx + 1], MetaType) == null
                    && !lineText.TrimStart().StartsWith("#", StringComparison.Ordinal)
                    && !IsHeadingOe(oe))
                {
                    string nextTrim = LineTextOf(oes[idx + 1]).Trim();
                    int setextLevel = 0;
                    // Example: a next line of "===" gives a trimmed length of 3 and nothing left
                    // after trimming '=', so the level is 1. "==" is too short and "=x=" leaves
                    // text, so neither merges.
                    if (nextTrim.Length >= 3 && nextTrim.TrimEnd('=').Length == 0) setextLevel = 1;
                    if (setextLevel > 0)
                    {
                        Heading h = new Heading { Level = setextLevel, Content = InlineParser.Parse(lineText.Trim()) };
                        // If in-place rendering fails, the line falls through to the checks below
                        // as an ordinary line.
                        if (RenderBlockInPlace(children, oe, h, styles, ctx, lineText))
                        {
                            if (oes[idx + 1].ParentNode == children) children.RemoveChild(oes[idx + 1]);
                            MarkTouched(children);
                            rendered++;
                            // Both the title line and its underline are consumed.
                            idx += 2;
                            continue;
                        }
                    }
                }

                if (IsHrOe(oe, lineText))
                {
                    // 分隔线：已是 90 个 '─' 的规范形式则不动，否则按源码重渲
                    int hrLen = ThemeConfig.HrChars;
                    // Spaces are removed before the length check, so a rule written with spaces
                    // between its characters still counts.
                    string noSpaces = lineText.Replace(" ", ""); // 去掉空格后比较
                    bool canonical = PageXml.GetMeta(oe, MetaType) == "hr"
                        && noSpaces.Length == hrLen && noSpaces.Trim('─').Length == 0;
                    string hrSrc = PageXml.GetMeta(oe, "notemark:src");
                    // The rule source comes from the decoded notemark:src meta when present,
                    // otherwise from a plain "---".
                    hrSrc = !string.IsNullOrEmpty(hrSrc) ? PageXml.DecodeMeta(hrSrc) : "---";
                    // A canonical rule is not re-rendered, but idx still advances. This stops a
                    // repeated run from rewriting it.
                    if (!canonical && RenderBlockInPlace(children, oe, new HRule { Source = hrSrc }, styles, ctx, hrSrc))
                    { MarkTouched(children); rendered++; }
                    idx++;
                    continue;
                }

                // Lines that are not render candidates are skipped one at a time.
                if (!IsRenderCandidate(oe, lineText, styles)) { idx++; continue; }

                if (TryFenceMark(lineText, out char fenceCh, out int fenceLen))
                {
                    // 围栏：向后寻找结束行；中途遇到同字符的新开始标记则放弃；无结束行跳过。
                    int endIdx = -1;
                    List<string> bodyLines = new List<string>();
                    for (int j = idx + 1; j < oes.Count; j++)
                    {
                        string raw = LineTextOf(oes[j]);
                        // The closing test runs before the reopening test, so a line matching the
                        // opener's closing form always ends the block.
                        if (IsFenceCloseFor(raw, lineText)) { endIdx = j; break; }
                        if (TryFenceMark(raw.TrimStart(), out char cc, out int cl) && cc == fenceCh)
                            break;
                        bodyLines.Add(raw);
                    }
                    // Without a closing line, only the opening line is skipped. The body lines are
                    // then visited one by one on later iterations.
                    if (endIdx < 0) { idx++; continue; }
                    string lang = "";
                    // The text after the marker is the language. For "```cs " with fenceLen 3 the
                    // rest is "cs ", which trims to "cs"; an empty rest leaves lang as "".
                    string opening = lineText.TrimStart().Substring(fenceLen);
                    if (opening.Trim().Length > 0) lang = opening.Trim();
                    var newOEs = MakeFenceOes(children.OwnerDocument, styles, ctx, lang, bodyLines);
                    // The objectID is copied only when the opening line has no lsrc meta, so the
                    // first new line keeps the identity of the line the caret was on.
                    if (!PageXml.HasMeta(oe, "notemark:lsrc"))
                        CopyObjectId(newOEs[0], oe); // 保留原行 objectID（光标定位用）
                    // The first new OE takes the opener's place, and the rest are chained after it
                    // in order.
                    children.ReplaceChild(newOEs[0], oe);
                    for (int k = 1; k < newOEs.Count; k++)
                        children.InsertAfter(newOEs[k], newOEs[k - 1]);
                    // 清除原正文行与结束行（已由新块替代）
                    for (int k = idx + 1; k <= endIdx && k < oes.Count; k++)
                        if (oes[k].ParentNode == children) children.RemoveChild(oes[k]);
                    MarkTouched(children);
                    rendered++;
                    // Scanning resumes after the closing line.
                    idx = endIdx + 1;
                    continue;
                }

                // $$ 块（单行或多行）：取到闭合 $$ 之间的内容 → LaTeX 块；无闭合跳过
                string trimLine = lineText.TrimStart();
                if (trimLine.StartsWith("$$"))
                {
                    List<string> blines = null;
                    int endIdx;
                    string firstRaw = trimLine.Substring(2);
                    int close0 = firstRaw.IndexOf("$$", StringComparison.Ordinal);
                    // Example: "$$x^2$$" gives firstRaw "x^2$$", close0 3 and a single line "x^2".
                    // "$$$$" gives an empty line list that is still rendered.
                    if (close0 >= 0)
                    {
                        blines = new List<string>();
                        if (close0 > 0) blines.Add(firstRaw.Substring(0, close0));
                        endIdx = idx;
                    }
                    else
                    {
                        var acc = new List<string>();
                        // A blank remainder after the opening $$ is not kept as a line.
                        if (firstRaw.Trim().Length > 0) acc.Add(firstRaw);
                        endIdx = -1;
                        for (int j = idx + 1; j < oes.Count; j++)
                        {
                            string raw = LineTextOf(oes[j]);
                            int cl = raw.IndexOf("$$", StringComparison.Ordinal);
                            if (cl >= 0)
                            {
                                // On the closing line, only the text before $$ is kept. Anything
                                // after it on that line is dropped together with the line.
                                if (cl > 0) acc.Add(raw.Substring(0, cl));
                                endIdx = j;
                                break;
                            }
                            acc.Add(raw);
                        }
                        if (endIdx >= 0) blines = acc;
                    }
                    // An unclosed $$ block is skipped, and the lines that follow are examined on
                    // their own.
                    if (blines == null) { idx++; continue; }
                    OneNoteRenderer r = new OneNoteRenderer(children.OwnerDocument, styles, ctx.Images, ctx.Theme, ctx.Diagrams);
                    var newOE = r.RenderLatexBlock(new LatexBlock { Lines = blines });
                    // Unlike a fence, the LaTeX block always takes the opener's objectID.
                    CopyObjectId(newOE, oe);
                    children.ReplaceChild(newOE, oe);
                    for (int k = idx + 1; k <= endIdx; k++)
                        if (oes[k].ParentNode == children) children.RemoveChild(oes[k]);
                    MarkTouched(children);
                    rendered++;
                    idx = endIdx + 1;
                    continue;
                }

                if (lineText.TrimStart().StartsWith("|"))
                {
                    // 表格：第二行为分隔行时，收集其后连续的 | 行整组渲染
                    int endIdx = -1;
                    if (idx + 1 < oes.Count)
                    {
                        string l2 = LineTextOf(oes[idx + 1]) ?? "";
                        if (l2.TrimStart().StartsWith("|")
                            && MarkdownParser.IsTableSeparator(l2))
                        {
                            endIdx = idx + 1;
                            // The table extends over every directly following line that starts
                            // with |, after optional whitespace.
                            while (endIdx + 1 < oes.Count && (LineTextOf(oes[endIdx + 1]) ?? "").TrimStart().StartsWith("|"))
                                endIdx++;
                        }
                    }
                    if (endIdx >= 0)
                    {
                        System.Text.StringBuilder tb = new System.Text.StringBuilder();
                        for (int k = idx; k <= endIdx; k++) tb.Append(LineTextOf(oes[k])).Append('\n');
                        List<Block> tbl = MarkdownParser.ParseDocument(tb.ToString());
                        // The group is rendered only when parsing yields exactly one table block.
                        if (tbl.Count == 1 && tbl[0] is MdTable
                            && RenderBlockInPlace(children, oe, tbl[0], styles, ctx, null))
                        {
                            for (int k = idx + 1; k <= endIdx; k++)
                                if (oes[k].ParentNode == children) children.RemoveChild(oes[k]);
                            MarkTouched(children);
                            rendered++;
                            // Setting idx to endIdx, followed by the increment below, moves
                            // scanning past the table. On failure only the first line is consumed,
                            // and later lines are tried separately.
                            idx = endIdx;
                        }
                        idx++;
                    }
                    else idx++;
                    continue;
                }

                if (IsDetailsOpenLine(lineText))
                {
                    // <details>…</details>：收集至 </details> 为止整组渲染为折叠块（其余行保留）
                    int endIdx = -1;
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // The scan starts at the opening line itself, so a details block opened and
                    // closed on one line ends with endIdx equal to idx.
                    for (int k = idx; k < oes.Count; k++)
                    {
                        string raw = LineTextOf(oes[k]) ?? "";
                        if (k > idx) sb.Append('\n');
                        sb.Append(raw);
                        if (IsDetailsCloseLine(raw)) { endIdx = k; break; }
                    }
                    if (endIdx >= 0)
                    {
                        // The lines are joined with newlines and parsed. The group is rendered
                        // only as a single details block.
                        List<Block> det = MarkdownParser.ParseDocument(sb.ToString());
                        if (det.Count == 1 && det[0] is DetailsBlock
                            && RenderBlockInPlace(children, oe, det[0], styles, ctx, null))
                        {
                            for (int k = idx + 1; k <= endIdx; k++)
                                if (oes[k].ParentNode == children) children.RemoveChild(oes[k]);
                            MarkTouched(children);
                            rendered++;
                            idx = endIdx + 1;
                            continue;
                        }
                    }
                    // With no closing line or a failed render, only the opening line is consumed.
                    idx++;
                    continue;
                }

                if (MarkdownParser.IsQuoteLine(lineText))
                {
                    // 连续引用行合并渲染
                    int endIdx = idx;
                    while (endIdx + 1 < oes.Count)
                    {
                        XmlElement ne = oes[endIdx + 1];
                        // A quote run stops at a line with a blocking child, nested lines or an
                        // area line, as well as at the first non-quote line.
                        if (HasRenderBlockingChild(ne) || HasNestedOe(ne) || IsAreaLine(ne)) break;
                        if (!MarkdownParser.IsQuoteLine(LineTextOf(ne))) break;
                        endIdx++;
                    }
                    System.Text.StringBuilder qb = new System.Text.StringBuilder();
                    for (int k = idx; k <= endIdx; k++) qb.Append(LineTextOf(oes[k])).Append('\n');
                    List<Block> quote = MarkdownParser.ParseDocument(qb.ToString());
                    bool qDone = quote.Count == 1 && quote[0] is QuoteBlock
                        && RenderBlockInPlace(children, oe, quote[0], styles, ctx,
                            qb.ToString().TrimEnd('\n'));
                    if (qDone)
                    {
                        for (int k = idx + 1; k <= endIdx; k++)
                            if (oes[k].ParentNode == children) children.RemoveChild(oes[k]);
                        MarkTouched(children);
                        rendered++;
                    }
                    // On failure only the first quote line is consumed, so the next one gets its
                    // own attempt.
                    idx = qDone ? endIdx + 1 : idx + 1;
                    continue;
                }

                string trimmed = lineText.TrimStart();
                // Every remaining case is parsed as one line. A null result means a plain
                // paragraph, and that line is left untouched.
                Block block = MarkdownParser.ParseSingleLine(trimmed);
                if (block == null) { idx++; continue; } // 纯文本段落：不碰

                if (RenderBlockInPlace(children, oe, block, styles, ctx, trimmed))
                {
                    MarkTouched(children);
                    rendered++;
                }
                idx++;
            }
            // The count is in blocks, not lines: a fence or a table that replaced several lines
            // adds 1.
            return rendered;
        }
    }
}
