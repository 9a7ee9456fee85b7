using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using OneNote.Interop;
using Microsoft.Office.Interop.OneNote;
using NoteMark.Util;

namespace NoteMark.Engine
{
    /// <summary>页面操作：区域 / 代码 / 图表 / 单行源码。</summary>
    public static partial class PageOps
    {
        /// <summary>
        /// 文本列表行：以 "• "、"☑"、"☐" 开头，或以全角空格缩进且带列表前缀。
        /// </summary>
        private static bool IsTextListText(string text)
        {
            // An empty or null line is never a list line.
            if (string.IsNullOrEmpty(text)) return false;
            if (text.StartsWith("• ") || text.StartsWith("☑") || text.StartsWith("☐")) return true;
            // A full-width-space indent only counts when a Markdown list prefix follows. Plain
            // indented text is not a list line.
            if (!text.StartsWith("\u3000")) return false;
            string marker;
            return MarkdownExporter.ListPrefix(text, out marker) != null;
        }

        /// <summary>
        /// 增量渲染用：原生项目符号列表行（&lt;one:List&gt;）的文本含 Markdown 行内格式时，
        /// 把 T 文本重渲染为行内样式（原生列表符号保留）；递归处理子项。
        /// </summary>
        private static bool EnhanceNativeListOe(XmlDocument doc, XmlElement oe, StyleSet styles, RenderCtx ctx)
        {
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            bool ch = false;
            if (oe.SelectSingleNode("one:List", nsm) != null
                && !PageXml.IsInsideTable(oe))
            {
                string text = PageXml.TextOf(oe);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    List<Inline> inl = InlineParser.Parse(text, false);
                    bool rich = false;
                    // Only lines whose parse contains something other than plain text are
                    // rewritten. Plain lines are left untouched and report no change.
                    foreach (Inline i in inl) { if (!(i is InlineText)) { rich = true; break; } }
                    if (rich)
                    {
                        // 移除原 T 文本，改为渲染后的行内内容
                        for (int i = oe.ChildNodes.Count - 1; i >= 0; i--)
                        {
                            if (!(oe.ChildNodes[i] is XmlElement child)) continue;
                            if (child.LocalName == "T")
                                oe.RemoveChild(child);
                        }
                        OneNoteRenderer r = new OneNoteRenderer(doc, styles, ctx.Images, ctx.Theme, ctx.Diagrams);
                        r.AppendInlines(oe, inl);
                        ch = true;
                    }
                }
            }
            // Children are walked whether or not this line was rewritten, so nested list lines
            // under plain lines are enhanced too.
            XmlElement sub = oe.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
            if (sub != null)
                foreach (object cn in sub.ChildNodes)
                    if (cn is XmlElement se && se.LocalName == "OE" && EnhanceNativeListOe(doc, se, styles, ctx)) ch = true;

            return ch;
        }

        /// <summary>区域行：含 notemark:type 或 notemark:cid meta。</summary>
        private static bool IsAreaLine(XmlElement oe)
        {
            return PageXml.GetMeta(oe, MetaType) != null || PageXml.GetMeta(oe, "notemark:cid") != null;
        }

        /// <summary>文本列表行：带列表前缀且非待办项。</summary>
        private static bool IsTextListLine(XmlElement oe)
        {
            if (oe == null || PageXml.HasTodoTag(oe)) return false;
            string marker;
            return MarkdownExporter.ListPrefix(LineTextOf(oe), out marker) != null;
        }

        /// <summary>是否为可渲染的候选 OE。</summary>
        private static bool IsRenderCandidate(XmlElement oe, StyleSet styles)
        {
            return IsRenderCandidate(oe, null, styles);
        }

        /// <summary>同上，text 为已算好的 OE 文本。
        /// text == null 时自行取；传入时需与 oe 当前内容一致。</summary>
        private static bool IsRenderCandidate(XmlElement oe, string text, StyleSet styles)
        {
            if (PageXml.IsInsideTable(oe)) return false;
            if (IsAreaLine(oe)) return false;                          // 渲染区行由区域机制管理
            // 非源码行带 notemark:esc 时不参与
            if (!IsSourceLineOe(oe) && PageXml.HasMeta(oe, "notemark:esc")) return false;
            // Only lines that sit directly in an OEChildren list qualify.
            if (oe.ParentNode == null || oe.ParentNode.LocalName != "OEChildren") return false;
            if (oe.HasAttribute("quickStyleIndex"))                    // 非正文样式(p)的行不参与
            {
                int sid;
                // When a StyleSet is given and the index parses, the name comes from it. Otherwise
                // the page's QuickStyleDef is searched. An unknown style name disqualifies the
                // line.
                string qname = (styles != null && int.TryParse(oe.GetAttribute("quickStyleIndex"), out sid))
                    ? styles.StyleNameOf(sid) : QuickStyleNameOf(oe);
                if (qname == null || !qname.Equals("p", StringComparison.Ordinal)) return false;
            }
            if (HasRenderBlockingChild(oe)) return false;
            if (text == null) text = PageXml.TextOf(oe);
            if (text == null || text.Trim().Length == 0) return false; // 纯空行→无区域
            // List lines are rejected before the Markdown test, so "• " lines are never rendered
            // even when they look like Markdown.
            if (IsTextListText(text)) return false;                    // 文本列表行(• / ☑ / ☐)不参与
            return MarkdownParser.LooksLikeMarkdown(text);
        }

        /// <summary>
        /// 按 quickStyleIndex 在页面 QuickStyleDef 中查样式名；找不到返回 null。
        /// </summary>
        private static string QuickStyleNameOf(XmlElement oe)
        {
            XmlElement root = oe.OwnerDocument != null ? oe.OwnerDocument.DocumentElement : null;
            if (root == null) return null;
            XmlElement qd = root.SelectSingleNode("one:QuickStyleDef[@index='"
                + oe.GetAttribute("quickStyleIndex") + "']", PageXml.Nsm(root.OwnerDocument)) as XmlElement;
            // A line without quickStyleIndex matches no definition and yields null.
            return qd != null ? qd.GetAttribute("name") : null;
        }

        private static bool IsDetailsOpenLine(string text)
        {
            // Leading whitespace is ignored and the tag test ignores case, so "  <DETAILS open>"
            // counts as an opening line.
            string t = (text ?? "").TrimStart();
            return t.StartsWith("<details", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>任何位置出现 "&lt;/details&gt;" 即视为关闭行。</summary>
        private static bool IsDetailsCloseLine(string text)
        {
            return text != null && RxDetailsCloseTag.IsMatch(text);
        }

        /// <summary>fence 行：去前导空白后以 ``` 或 ~~~ 起始（围栏长度 ≥ 3）。</summary>
        private static bool TryFenceMark(string text, out char ch, out int len)
        {
            // On a false return, ch may still hold the first character. Callers must only use ch
            // and len when the result is true.
            ch = '\0'; len = 0;
            string t = (text ?? "").TrimStart();
            if (t.Length < 3) return false;
            ch = t[0];
            if (ch != '`' && ch != '~') return false;
            int n = 0;
            // The run length is the fence size, so "  ````js" gives '`' and 4. Text after the run
            // is allowed on an opening fence.
            while (n < t.Length && t[n] == ch)
                n++;
            if (n < 3) return false;
            len = n;
            return true;
        }

        /// <summary>裸围栏（trim 后恰为围栏）。</summary>
        private static bool IsBareFence(string text)
        {
            char ch;
            int len;
            if (!TryFenceMark(text, out ch, out len)) return false;
            // A bare fence has nothing but the run after trimming, so "```" is bare and "```js" is
            // not.
            return (text ?? "").Trim().Length == len;
        }

        /// <summary>围栏关闭判据：裸围栏、同字符且 ≥ 开启围栏长度。</summary>
        private static bool IsFenceCloseFor(string closeText, string openText)
        {
            char openCh;
            int openLen;
            if (!TryFenceMark(openText, out openCh, out openLen)) return false;
            if (!IsBareFence(closeText)) return false;
            char ch;
            int len;
            // The result can be ignored here because IsBareFence above already guarantees a fence.
            TryFenceMark(closeText, out ch, out len);
            // For an opening "````", the line "```" does not close it but "`````" does. A "~~~"
            // line never closes a backtick fence.
            return ch == openCh && len >= openLen;
        }

        /// <summary>从 close 下标向前找，首个不在围栏内的 fence 行即围栏开启。</summary>
        private static int FindFenceOpen(List<string> texts, bool[] inFence, int close)
        {
            // inFence must line up index for index with texts. The result is -1 when no opening
            // line exists above close.
            for (int k = close - 1; k >= 0; k--)
            {
                if (inFence[k]) continue;
                char ch;
                int len;
                if (TryFenceMark(texts[k], out ch, out len)) return k;
            }
            return -1;
        }

        /// <summary>刷新代码区域：非表格形态的代码行整组迁移为代码区域；表格形态的代码区域按需套用主题，
        /// 输入指纹变化时重算语法高亮。</summary>
        /// <returns>是否改了内容。</returns>
        private static bool RefreshCodeArea(XmlDocument doc, XmlElement outline, bool applyTheme = false, ThemeConfig theme = null)
        {
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            string type = PageXml.GetMeta(outline, MetaType);
            string lang = PageXml.GetMeta(outline, MetaLang) ?? "";
            var rows = new List<XmlElement>();
            XmlElement kids = outline.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
            if (kids != null)
                foreach (XmlNode n in kids.ChildNodes)
                    if (n is XmlElement oe && oe.LocalName == "OE") rows.Add(oe);

            // 外框本身不是代码区域时，仅当其中有代码行才继续
            if (type != "code")
            {
                bool hasReal = false;
                foreach (XmlElement r in rows)
                    if (PageXml.GetMeta(r, MetaType) == "code") { hasReal = true; break; }
                if (!hasReal) return false;
            }
            bool ch = false;
            // 已随迁移组处理过的行跳过
            var handled = new HashSet<XmlElement>();
            foreach (XmlElement r in rows)
            {
                if (handled.Contains(r)) continue;
                string rt = PageXml.GetMeta(r, MetaType);
                if ((rt ?? type) != "code") continue;
                ThemeConfig themeCfg = theme ?? ThemeConfig.LoadDefault();
                string rlang = PageXml.GetMeta(r, MetaLang) ?? lang;
                bool lineNum = PageXml.GetMeta(r, "notemark:linenum") == "1";
                // The stored flag is captured before applyTheme can change lineNum. Existing cell
                // text still carries numbers from the old setting, so stripping must follow the
                // stored flag while the new markup follows the new flag.
                bool storedLineNum = lineNum;
                XmlElement table = r.SelectSingleNode("one:Table", nsm) as XmlElement;
                if (table == null)
                {
                    // A row without a table is only migrated when it carries its own code type.
                    // Untyped plain rows under a code outline are skipped.
                    if (rt == "code")
                    {
                        // A row without a cid is migrated on its own. Grouped rows are marked
                        // handled before migration, so later rows of the same group are not
                        // migrated twice.
                        List<XmlElement> group = PageXml.GetMeta(r, "notemark:cid") == null
                            ? new List<XmlElement> { r } : PageXml.PlainCodeGroup(r);
                        foreach (XmlElement m in group) handled.Add(m);
                        ch |= MigratePlainCodeGroup(doc, r, group, rlang, themeCfg);
                    }
                    continue;
                }
                // An untyped row only counts as code when its table has exactly one column.
                if (rt == null && table.SelectNodes("one:Columns/one:Column", nsm).Count != 1) continue;
                XmlElement check = table.SelectSingleNode("one:Row/one:Cell", nsm) as XmlElement;
                string expected = themeCfg != null ? themeCfg.CodeBg("#F5F5F5") : "#F5F5F5";
                // Inside a non-code outline, an untyped row also needs its first cell shaded with
                // the theme's code background. Otherwise it is left alone.
                if (rt == null && type != "code" && check != null
                    && !string.Equals(check.GetAttribute("shadingColor"), expected, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (applyTheme)
                {
                    lineNum = themeCfg != null && themeCfg.CodeLineNumbers;
                    string flagValue = PageXml.GetMeta(r, "notemark:linenum");
                    if (lineNum && flagValue != "1") { PageXml.SetMeta(r, "notemark:linenum", "1"); ch = true; }
                    else if (!lineNum && flagValue != null) { PageXml.RemoveMeta(r, "notemark:linenum"); ch = true; }
                    string fg = themeCfg != null ? themeCfg.CodeFg("#1F1F1F") : "#1F1F1F";
                    string font = themeCfg != null ? themeCfg.CodeFont("Consolas") : "Consolas";
                    string size = themeCfg != null ? themeCfg.CodeSizePt("10.0") : "10.0";
                    foreach (XmlElement cell in table.SelectNodes("one:Row/one:Cell", nsm))
                        ch |= SetCellShading(cell, expected);
                    foreach (XmlElement row in table.SelectNodes("one:Row/one:Cell/one:OEChildren/one:OE", nsm))
                        ch |= SetOeStyle(row, font, size, fg);
                    if (themeCfg != null) ch |= SetTableWidth(table, themeCfg.TableWidthPt(620), nsm);
                    string bv = themeCfg != null && themeCfg.CodeBorder ? "true" : "false";
                    if (!string.Equals(table.GetAttribute("bordersVisible"), bv, StringComparison.OrdinalIgnoreCase))
                    { table.SetAttribute("bordersVisible", bv); ch = true; }
                }
                var rowOes = new List<XmlElement>();
                var lines = new List<string>();
                XmlNodeList analyzedRows = table.SelectNodes("one:Row/one:Cell/one:OEChildren/one:OE", nsm);
                for (int i = 0; i < analyzedRows.Count; i++)
                {
                    XmlElement analyzedRow = (XmlElement)analyzedRows[i];
                    string analyzedText = PageXml.TextOf(analyzedRow);
                    if (storedLineNum) analyzedText = AreaText.StripLineNumber(analyzedText, i + 1);
                    rowOes.Add(analyzedRow);
                    lines.Add(analyzedText);
                }
                if (rowOes.Count == 0) continue;
                // 输入指纹未变 → 不动
                string chash = CodeFingerprint(rlang, lines, lineNum, themeCfg);
                // The fingerprint includes the line-number flag and the theme colours. Toggling
                // numbers or switching theme therefore forces re-highlighting even when the code
                // text is unchanged.
                if (PageXml.GetMeta(r, "notemark:chash") == chash) continue;
                string[] highlighted = Highlighter.HighlightBlock(rlang, lines);
                string ln = lineNum ? Highlighter.LineNumberColor() : null;
                // highlighted is indexed per row, so HighlightBlock must return one entry for each
                // input line.
                for (int i = 0; i < rowOes.Count; i++)
                {
                    string newMarkup = (lineNum ? AreaText.LineNumPrefix(i + 1, rowOes.Count, ln) : "") + highlighted[i];
                    XmlElement newT = PageXml.T(doc, newMarkup);
                    XmlNode oldT = rowOes[i].SelectSingleNode("one:T", nsm);
                    if (oldT == null)
                    {
                        rowOes[i].AppendChild(newT);
                        ch = true;
                    }
                    else if (!MarkupEquals(oldT.InnerText, newMarkup))
                    {
                        rowOes[i].ReplaceChild(newT, oldT);
                        ch = true;
                    }
                }
                PageXml.SetMeta(r, "notemark:chash", chash);
                ch = true;
            }
            return ch;
        }

        /// <summary>将原生代码行组迁移为整块代码区域（同 cid 的相邻行并入同组）。</summary>
        private static bool MigratePlainCodeGroup(XmlDocument doc, XmlElement host, List<XmlElement> group,
                                                  string lang, ThemeConfig themeCfg)
        {
            XmlNode parent = host.ParentNode;
            // A row that an earlier migration already detached has no parent and is ignored here.
            if (parent == null || group == null || group.Count == 0) return false;
            // 容器内同区域的行一并归入组
            string region = PageXml.GetMeta(host, "notemark:cid");
            if (!string.IsNullOrEmpty(region))
            {
                foreach (XmlNode n in parent.ChildNodes)
                {
                    if (!(n is XmlElement child) || child.LocalName != "OE" || group.Contains(child)) continue;
                    if (PageXml.GetMeta(child, "notemark:cid") != region) continue;
                    group.Add(child);
                }
            }
            bool storedLineNum = PageXml.GetMeta(host, "notemark:linenum") == "1";
            var lines = new List<string>();
            foreach (XmlElement l in group)
            {
                string text = LineTextOf(l);
                // Line numbers are stripped against the expected position, so the third collected
                // line is stripped as number 3.
                if (storedLineNum) text = AreaText.StripLineNumber(text, lines.Count + 1);
                text = text.TrimEnd('\u00A0');
                lines.Add(text);
            }
            OneNoteRenderer renderer = new OneNoteRenderer(doc, null, null, themeCfg, null);
            XmlElement markupArea = renderer.MakeBlockArea(lang, lines, "code", "#F5F5F5", true,
                themeCfg != null && themeCfg.CodeBorder);
            // The new area is inserted before the old rows are removed, so it takes the host's
            // position.
            parent.InsertBefore(markupArea, host);
            foreach (XmlElement r in group)
                if (r.ParentNode == parent)
                    parent.RemoveChild(r);
            // The hash is built from the lines and the area's own linenum flag. A later
            // RefreshCodeArea over the same lines then finds a matching fingerprint and skips
            // re-highlighting.
            PageXml.SetMeta(markupArea, "notemark:chash", CodeFingerprint(
                lang, lines, PageXml.GetMeta(markupArea, "notemark:linenum") == "1", themeCfg));
            return true;
        }

        /// <summary>取代码行组的文本行（可选剥行号、去行尾不换行空格）；空组返回单个空行。</summary>
        private static List<string> PlainCodeLines(List<XmlElement> group, bool storedLineNum)
        {
            var lines = new List<string>();
            foreach (XmlElement l in group)
            {
                string text = LineTextOf(l);
                if (storedLineNum) text = AreaText.StripLineNumber(text, lines.Count + 1);
                text = text.TrimEnd('\u00A0');
                lines.Add(text);
            }
            // An empty group still yields one empty line, so callers always get at least one row.
            if (lines.Count == 0) lines.Add("");
            return lines;
        }

        /// <summary>代码高亮的输入指纹（FNV-1a）：版本、行号开关、语言、主题相关取值与全部代码行，
        /// 任一变化则需重算。</summary>
        private static string CodeFingerprint(string lang, List<string> lines, bool lineNum, ThemeConfig themeCfg)
        {
            // This is the 64-bit FNV-1a offset basis. Each UTF-16 char is mixed in as a whole
            // value, not byte by byte.
            ulong h = 14695981039346656037UL;
            // The version is mixed in without a separator. Changing CodeHashVersion invalidates
            // every stored chash.
            h = FnvText(h, CodeHashVersion);
            h = FnvField(h, lineNum ? "1" : "0");
            h = FnvField(h, lang ?? "");
            // 主题颜色也属输入：主题改色后需重算
            if (themeCfg != null)
            {
                h = FnvField(h, themeCfg.SelectedTheme ?? "");
                h = FnvField(h, themeCfg.GetVar("--code-linenum", ""));
                h = FnvField(h, themeCfg.CodeBg(""));
                h = FnvField(h, themeCfg.GetVar("--code-kw", ""));
                h = FnvField(h, themeCfg.GetVar("--code-str", ""));
                h = FnvField(h, themeCfg.GetVar("--code-com", ""));
                h = FnvField(h, themeCfg.GetVar("--code-num", ""));
                TyporaStyle ts = themeCfg.Style;
                if (ts != null)
                    for (int k = 0; k < ts.Hljs.Length; k++)
                        h = FnvField(h, ts.Hljs[k] ?? "");
            }
            foreach (string s in lines)
                h = FnvField(h, s ?? "");
            // The result is always 16 lowercase hex digits, with leading zeros kept.
            return h.ToString("x16");
        }

        private static ulong FnvText(ulong h, string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 1099511628211UL;
            }
            return h;
        }

        /// <summary>先混入字段分隔，再混入字段文本。</summary>
        private static ulong FnvField(ulong h, string s)
        {
            h ^= 1UL;
            h *= 1099511628211UL;
            return FnvText(h, s);
        }

        /// <summary>两段标记是否等价：完全相同，或（含标签时）归一后相同。</summary>
        private static bool MarkupEquals(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";
            if (string.Equals(a, b, StringComparison.Ordinal)) return true;
            // Plain text without any tag on either side is compared exactly, with no
            // normalisation.
            if (a.IndexOf('<') < 0 && b.IndexOf('<') < 0) return false;
            return string.Equals(NormalizeMarkup(a), NormalizeMarkup(b), StringComparison.Ordinal);
        }

        /// <summary>归一标记：去掉标签内的空白，标签内双引号统一为单引号；标签外文本原样保留。</summary>
        private static string NormalizeMarkup(string markup)
        {
            // With this normalisation, <span style="c"> and <span style='c'> become the same
            // string. Text outside tags, including its spaces, is kept as is.
            StringBuilder sb = new StringBuilder(markup.Length);
            bool inTag = false;
            foreach (char c in markup)
            {
                if (!inTag)
                {
                    if (c == '<') { inTag = true; sb.Append(c); }
                    else sb.Append(c);
                }
                else if (c == '>') { inTag = false; sb.Append(c); }
                else if (!char.IsWhiteSpace(c)) sb.Append(c == '"' ? '\'' : c);
            }
            return sb.ToString();
        }

        /// <summary>主题变更后重绘外框内的图表区域（mermaid / mindmap）；图表主题未变的跳过。</summary>
        private static bool RefreshDiagramAreas(XmlElement outline, RenderCtx ctx, XmlNamespaceManager nsm)
        {
            // This returns false without touching anything when no diagram renderer or image
            // collector is available.
            if (ctx.Diagrams == null || !ctx.Diagrams.Available || ctx.Images == null) return false;
            string theme = DiagramRenderer.MermaidTheme(ctx.Theme);
            var jobs = new List<DiagramJob>();
            // Only direct OE children of the outline are examined. Nested diagram lines are not
            // refreshed here.
            foreach (XmlElement rep in outline.SelectNodes("one:OEChildren/one:OE", nsm))
            {
                if (PageXml.GetMeta(rep, MetaType) != "diagram") continue;
                string lang = DiagramRenderer.NormalizeLang(PageXml.GetMeta(rep, MetaLang) ?? "");
                if (lang != "mermaid" && lang != "mindmap") continue;
                XmlElement img = rep.SelectSingleNode("one:Image", nsm) as XmlElement;
                // A diagram already drawn with the current mermaid theme is skipped. Lines without
                // an image or without stored source are skipped too.
                if (img == null || PageXml.GetMeta(rep, "notemark:mtheme") == theme) continue;
                string src = PageXml.DecodeMeta(PageXml.GetMeta(rep, "notemark:src"));
                if (string.IsNullOrEmpty(src)) continue;
                jobs.Add(new DiagramJob { Oe = rep, Img = img, Lang = lang,
                    Lines = MarkdownParser.NormalizeLines(src) });
            }

            if (jobs.Count == 0) return false;
            // When more than one job exists, renders run concurrently, so Render must tolerate
            // parallel calls. The XML is only changed afterwards, on this thread.
            if (jobs.Count > 1)
                Parallel.ForEach(jobs, j => j.Png = ctx.Diagrams.Render(j.Lang, j.Lines));
            else
                jobs[0].Png = ctx.Diagrams.Render(jobs[0].Lang, jobs[0].Lines);

            bool ch = false;
            foreach (DiagramJob j in jobs)
                if (j.Png != null)
                {
                    XmlElement imgNew = ctx.Images.MakeImageBytes("png", j.Img.GetAttribute("alt"), j.Png);
                    if (imgNew != null)
                    {
                        j.Img.ParentNode.ReplaceChild(imgNew, j.Img);
                        PageXml.SetMeta(j.Oe, "notemark:mtheme", theme);
                        ch = true;
                    }
                }
            return ch;
        }

        /// <summary>退出代码 / 公式 / 引用区域：在区域首行后插入空行并提交；
        /// 返回新空行的 objectID，找不到返回 null。</summary>
        public static string ExitBlock(OneNoteApp app, string pageId, string focusText)
        {
            XmlDocument doc = PageXml.Load(app.GetPageContent(pageId, PageInfo.piSelection));
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            XmlElement selected = FindSelectedOe(doc);
            XmlElement outline = selected != null ? AncestorOutline(selected) : null;
            if (outline == null)
                outline = FindTargetOutline(doc, focusText);
            if (outline == null) return null;
            // Selection attributes are removed before the outline is written back, so the update
            // does not carry the old selection.
            StripSelectionAttrs(doc);
            string type = PageXml.GetMeta(outline, MetaType) ?? "";
            if (type != "code" && type != "latex" && type != "quote") return null;
            XmlElement kids = outline.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
            if (kids == null) return null;
            XmlElement first = null;
            foreach (object n in kids.ChildNodes)
                if (n is XmlElement e && e.LocalName == "OE") { first = e; break; }
            if (first == null) return null;
            XmlElement blank = PageXml.El(doc, "OE");
            blank.AppendChild(PageXml.T(doc, ""));
            // The blank line becomes the second OE of the area. The lookup after the update relies
            // on that position.
            kids.InsertAfter(blank, first);
            if (type == "code")
                RefreshCodeArea(doc, outline);
            string xml = BuildUpdateXml(doc, new List<XmlElement> { outline }, null);
            app.UpdatePageContentWithRetry(xml, 2);

            // The page is reread after the update because the blank OE was created without an
            // objectID. It is found again through focusText, since the earlier elements belong to
            // the old document.
            XmlDocument after = PageXml.Load(app.GetPageContent(pageId, PageInfo.piBasic));
            XmlElement target = FindTargetOutline(after, focusText);
            if (target == null) return null;
            XmlNodeList oes = target.SelectNodes("one:OEChildren/one:OE", PageXml.Nsm(after));
            if (oes != null && oes.Count >= 2)
            {
                string id = ((XmlElement)oes[1]).GetAttribute("objectID");
                return string.IsNullOrEmpty(id) ? null : id;
            }
            return null;
        }

        /// <summary>把当前已渲染的行切换为源码显示（多行源码拆成多个源码行），并把光标定位到源码行。</summary>
        public static bool ShowSource(OneNoteApp app, string pageId, string focusText)
        {
            XmlDocument doc = PageXml.Load(app.GetPageContent(pageId, PageInfo.piSelection));
            XmlElement oe = FindSelectedOrAreaHost(doc) ?? FindTargetOe(doc, focusText);
            if (oe == null)
                throw new InvalidOperationException("未找到当前段落。请把光标放在目标行中再试一次。");
            // 光标在空行上：改用上方最近的内容行
            if (PageXml.GetMeta(oe, MetaType) == null && LineTextOf(oe).Trim().Length == 0 && !PageXml.HasTodoTag(oe)
                && !HasNestedOe(oe) && oe.SelectSingleNode("one:Image|one:Table|one:InkDrawing", PageXml.Nsm(doc)) == null)
            {
                XmlElement above = NearestContentOeAbove(oe);
                if (above != null) oe = above;
            }
            if (PageXml.HasMeta(oe, "notemark:lsrc"))
            {
                string markHash = SourceMarkHash(PageXml.GetMeta(oe, "notemark:lsrc"));
                // The line counts as unchanged only when a hash is stored and it matches the
                // current source text.
                bool unchanged = markHash != null
                    && string.Equals(markHash, SourceTextHash(SourceLineText(oe)), StringComparison.Ordinal);
                bool isArea = PageXml.GetMeta(oe, MetaType) != null;
                if (!isArea && unchanged && LooksLikeSourceOe(oe))
                {
                    Log.Info("单行源码: 无操作（该行已是源码显示） (focus=\"{0}\")", focusText);
                    return false;
                }
                // A mark without a hash on a line that has no paragraph style or spacing
                // attributes, and looks like source, is treated as already showing source.
                if (!isArea && markHash == null && !oe.HasAttribute("quickStyleIndex") && !oe.HasAttribute("spaceBefore")
                    && !oe.HasAttribute("spaceAfter") && !oe.HasAttribute("spaceBetween") && LooksLikeSourceOe(oe))
                {
                    Log.Info("单行源码: 无操作（该行已是源码显示） (focus=\"{0}\")", focusText);
                    return false;
                }
                // A source line the user has edited and that is not rendered is left alone, so the
                // edit is not overwritten.
                if (!unchanged && !IsRenderedOe(doc, oe))
                {
                    Log.Info("单行源码: 无操作（源码行已被编辑） (focus=\"{0}\")", focusText);
                    return false;
                }
                // The stale mark is dropped before the line is switched again.
                PageXml.RemoveMeta(oe, "notemark:lsrc");
            }
            if (!IsRenderedOe(doc, oe))
            {
                Log.Info("单行源码: 无操作（原始文本行，无需切换） (focus=\"{0}\")", focusText);
                return false;
            }
            StripSelectionAttrs(doc);
            RenderCtx ctx = RenderCtx.Create(new ImageCollector(doc));
            StyleSet styles = new StyleSet(doc, ctx.Theme != null ? ctx.Theme.Style : null);
            string type = PageXml.GetMeta(oe, MetaType);
            string codeBg = type == "code" && ctx.Theme != null ? ctx.Theme.CodeBg("#F5F5F5") : null;
            string md = BuildOeMd(doc, oe);
            if (md.Trim().Length == 0)
                throw new InvalidOperationException("当前行没有可切换的内容：请把光标放在已渲染的段落或源码行上（空行不可切换）。");
            PageXml.RemoveTodoTags(oe);
            // An area line is replaced by a fresh OE that keeps only a copy of its nested
            // children. Any later lines of the same cid group are removed first, with index 0
            // taken as this line.
            if (PageXml.GetMeta(oe, MetaType) != null)
            {
                // 区域行：移除同组后续行，换成只保留子 OE 的新 OE
                if (PageXml.GetMeta(oe, "notemark:cid") != null)
                {
                    List<XmlElement> group = PageXml.PlainCodeGroup(oe);
                    for (int k = 1; k < group.Count; k++)
                        if (group[k].ParentNode != null)
                            group[k].ParentNode.RemoveChild(group[k]);
                }
                XmlElement fresh = PageXml.El(doc, "OE");
                XmlElement sub = oe.SelectSingleNode("one:OEChildren", PageXml.Nsm(doc)) as XmlElement;
                if (sub != null)
                    fresh.AppendChild(sub.CloneNode(true));
                oe.ParentNode.ReplaceChild(fresh, oe);
                oe = fresh;
            }
            // All line breaks are unified before splitting. For example, "a\r\nb\rc" becomes "a",
            // "b", "c".
            string[] srcLines = md.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            string mark = type == "code" ? SourceMarkFence : SourceMarkLine;
            // Each source line records a mark built from its own text, fence style for code and
            // line style otherwise. A later ShowSource can then tell whether the line was edited.
            PageXml.SetMeta(oe, "notemark:lsrc", SourceMarkFor(mark, srcLines[0]));
            ShowOeSource(doc, oe, srcLines[0], ctx.Theme, codeBg);
            XmlNode parent = oe.ParentNode;
            XmlNode prev = oe;
            for (int k = 1; k < srcLines.Length; k++)
            {
                XmlElement next = PageXml.El(doc, "OE");
                PageXml.SetMeta(next, "notemark:lsrc", SourceMarkFor(mark, srcLines[k]));
                AppendSourceT(doc, next, srcLines[k], ctx.Theme, codeBg);
                // Inserting after the previously added line keeps the source lines in their
                // original order.
                parent.InsertAfter(next, prev);
                prev = next;
            }
            XmlElement outline = AncestorOutline(oe);
            if (outline == null) return false;
            outline.SetAttribute("notemark-touched", "1");
            string outlineId = outline.GetAttribute("objectID");
            string xml = BuildUpdateXml(doc, new List<XmlElement> { outline }, styles);
            app.UpdatePageContentWithRetry(xml, 2);
            try
            {
                string lineId = oe.GetAttribute("objectID");
                // A replacement OE has no objectID until the page is updated, so its ID is looked
                // up by outline and first source line.
                if (string.IsNullOrEmpty(lineId))
                    lineId = FindSourceLineId(app, pageId, outlineId, srcLines[0]);
                if (!string.IsNullOrEmpty(lineId))
                    app.NavigateTo(pageId, lineId, false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "源码行定位失败");
            }
            Log.Info("单行源码: 进入源码 (focus=\"{0}\")", focusText);
            return true;
        }

        /// <summary>选中行所在的区域宿主 OE（表格内行上提到承载表格的行）；没有返回 null。</summary>
        private static XmlElement FindAreaHostOe(XmlDocument doc)
        {
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            XmlNodeList sel = doc.SelectNodes(
                "//one:OE[@selected='partial' or @selected='all' or one:T[@selected='partial' or @selected='all']]", nsm);
            foreach (XmlNode n in sel)
            {
                XmlElement e = (XmlElement)n;
                // 表格单元格内行：提升到承载表格的 OE
                while (e != null && PageXml.IsInsideTable(e))
                {
                    XmlElement up = e.ParentNode as XmlElement;
                    while (up != null && up.LocalName != "OE") up = up.ParentNode as XmlElement;
                    e = up;
                }
                if (e == null) continue;
                if (PageXml.GetMeta(e, MetaType) != null) return e;       // 区域行
                XmlElement host = PlainCodeHostOf(e);
                if (host != null && PageXml.GetMeta(host, MetaType) == "code") return host;
            }
            return null;
        }

        /// <summary>求选中行所在的区域宿主（优先）或最深的选中行（表格内行不计）。</summary>
        private static XmlElement FindSelectedOrAreaHost(XmlDocument doc)
        {
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            XmlElement areaHost = null, best = null;
            int bestDepth = -1;
            XmlNodeList sel = doc.SelectNodes(
                "//one:OE[@selected='partial' or @selected='all' or one:T[@selected='partial' or @selected='all']]", nsm);
            foreach (XmlNode n in sel)
            {
                XmlElement e = (XmlElement)n;
                XmlElement host = e;
                while (host != null && PageXml.IsInsideTable(host))
                {
                    XmlElement up = host.ParentNode as XmlElement;
                    while (up != null && up.LocalName != "OE") up = up.ParentNode as XmlElement;
                    host = up;
                }
                if (areaHost == null && host != null)
                {
                    if (PageXml.GetMeta(host, MetaType) != null) areaHost = host;
                    else { XmlElement h = PlainCodeHostOf(host); if (h != null && PageXml.GetMeta(h, MetaType) == "code") areaHost = h; }
                }
                // Table-cell lines never become the fallback. With equal depth the earlier line is
                // kept, because the test is strictly greater.
                if (!PageXml.IsInsideTable(e))
                {
                    int d = OeDepth(e);
                    if (d > bestDepth) { best = e; bestDepth = d; }
                }
            }
            return areaHost ?? best;
        }

        private static XmlElement PlainCodeHostOf(XmlElement oe)
        {
            string region = PageXml.GetMeta(oe, "notemark:cid");
            if (region == null) return null;
            XmlElement host = oe;
            while (true)
            {
                // This walks back over the run of directly preceding OE siblings that share the
                // same cid. It returns the first line of that run, or the line itself when the
                // line before has a different cid.
                XmlNode p = host.PreviousSibling;
                while (p != null && !(p is XmlElement)) p = p.PreviousSibling;
                XmlElement pe = p as XmlElement;
                if (pe == null || pe.LocalName != "OE" || PageXml.GetMeta(pe, "notemark:cid") != region) break;
                host = pe;
            }
            return host;
        }
    }
}
