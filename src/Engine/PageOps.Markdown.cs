/*
 * Converts between OneNote page XML and Markdown text, and finds the outlines and OEs that these
 * conversions and edits act on. Read paths load page or hierarchy XML through the app wrapper and
 * pick an outline or top-level OEs by focus text, selection or timestamp. Each OE is then turned
 * into Markdown, using stored notemark metadata while it still matches the page and rebuilding
 * from styles, lists, tables and tags otherwise. Write helpers strip an OE down to its metadata
 * and nested children and append one themed monospace span per source line. Each public method
 * loads its own document; of these methods, only CreatePageFromMarkdown submits a page update,
 * once, after rendering and titling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using NoteMark.Util;

namespace NoteMark.Engine
{
    /// <summary>
    /// 原生页面 ↔ Markdown 的双向转换。
    /// 每个公开方法自成一次读或写，不跨调用持有 OneNote 对象。
    /// </summary>
    public static partial class PageOps
    {
        // 当前编辑的是"源码视图"（整块代码区都是等宽源码）——我们自己渲染出来的那种，而不是用户手敲的 ```
        public static bool IsSourceView(XmlElement outline)
        {
            // An outline counts as source view purely because it carries the notemark:src meta;
            // the value itself is not inspected here.
            return PageXml.HasMeta(outline, "notemark:src");
        }

        /// <summary>
        /// Returns the objectID of the source-line OE whose normalized text equals the normalized
        /// firstLine, or null. A blank firstLine returns null before the page is fetched, and the
        /// page is re-read with piBasic on every call.
        /// </summary>
        private static string FindSourceLineId(OneNote.Interop.OneNoteApp app, string pageId,
            string outlineId, string firstLine)
        {
            string key = NormalizeWs(firstLine);
            if (key.Length == 0) return null;
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
            var nsm = PageXml.Nsm(doc);
            // 先限定在当前 outline 里找，找不到再全页找
            string id = FindSourceLineIdIn(doc, nsm, outlineId, key);
            // With a null outlineId the first pass already scanned every outline. With an empty
            // string it matched only outlines whose objectID is empty, and no page-wide retry
            // follows.
            if (id == null && !string.IsNullOrEmpty(outlineId))
                id = FindSourceLineIdIn(doc, nsm, null, key);
            return id;
        }

        private static string FindSourceLineIdIn(XmlDocument doc, XmlNamespaceManager nsm,
            string outlineId, string key)
        {
            // 只认带 notemark:lsrc 的源码行
            foreach (XmlElement o in doc.SelectNodes("//one:Outline", nsm))
            {
                // A null outlineId disables this filter so every outline is scanned; otherwise
                // objectID must match ordinally.
                if (outlineId != null && !string.Equals(o.GetAttribute("objectID"), outlineId, StringComparison.Ordinal)) continue;
                foreach (XmlElement oe in o.SelectNodes(".//one:OE", nsm))
                {
                    if (!PageXml.HasMeta(oe, "notemark:lsrc")) continue;
                    // This is whole-line equality after whitespace normalization, so the key "int
                    // x" does not match the line "int x = 1;".
                    if (NormalizeWs(LineTextOf(oe)) != key) continue;   // 不能用 StartsWith
                    string id = oe.GetAttribute("objectID");
                    // A matching OE without an objectID is skipped and the search goes on, so the
                    // first matching line that has an ID wins, in document order.
                    if (!string.IsNullOrEmpty(id)) return id;
                }
            }
            return null;
        }

        // 从一个源码 OE 往上找它对应的正常内容 OE（即源码框上方最近的那个非背景、非源码 OE）
        private static XmlElement NearestContentOeAbove(XmlElement oe)
        {
            // Walks preceding siblings only, never up to a parent, so the first OE in its
            // OEChildren yields null. The walk also stops at the first sibling node that is not an
            // element, since the cast then gives null.
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            for (var prev = oe.PreviousSibling as XmlElement; prev != null; prev = prev.PreviousSibling as XmlElement)
            {
                if (prev.LocalName != "OE") continue;
                if (PageXml.GetMeta(prev, MetaType) != null) continue;            // 带区域类型的 OE
                if (PageXml.GetMeta(prev, "notemark:cid") != null) continue;      // 源码 OE
                if (LineTextOf(prev).Trim().Length == 0) continue;                // 空行/背景行
                // An OE whose direct children include a table, image, ink drawing or list is
                // passed over even when it has text; the first sibling surviving all these tests
                // is returned.
                if (prev.SelectSingleNode("one:Table|one:Image|one:InkDrawing|one:List", nsm) != null) continue;
                return prev;
            }
            return null;
        }

        private static XmlElement AncestorOutline(XmlElement oe)
        {
            // Climbs parents until an element whose local name is Outline, in any namespace, and
            // returns null when the OE is not inside an outline at all.
            var p = oe.ParentNode as XmlElement;
            while (p != null && p.LocalName != "Outline") p = p.ParentNode as XmlElement;
            return p;
        }

        // 按文本找目标 OE：精确相等优先，其次包含，再次被包含（≥4 字）；同级取文本最短的。
        // 表格内的 OE 与源码视图都跳过
        private static XmlElement FindTargetOe(XmlDocument doc, string key)
        {
            // A null key is treated as empty and returns null, so an empty search never matches an
            // OE.
            key = NormalizeWs(key ?? "");
            if (key.Length == 0) return null;
            var nsm = PageXml.Nsm(doc);
            XmlElement best = null;
            int bestRank = int.MaxValue;
            int bestLen = int.MaxValue;
            foreach (XmlElement oe in doc.SelectNodes("//one:OE", nsm))
            {
                // Table-cell OEs, OEs outside any outline and OEs of source-view outlines are
                // never candidates.
                if (PageXml.IsInsideTable(oe)) continue;
                var outline = AncestorOutline(oe);
                if (outline == null || IsSourceView(outline)) continue;
                string t = NormalizeWs(LineTextOf(oe));
                if (t.Length == 0) continue;
                int rank;
                // Worked example for key "hello world": text "hello world" ranks 0, "hello world
                // again" ranks 1, "world" ranks 2 (5 characters, contained in the key), and "wor"
                // is dropped because it is under 4 characters.
                if (t == key) rank = 0;
                else if (t.Contains(key)) rank = 1;
                else if (t.Length >= 4 && key.Contains(t)) rank = 2;
                else continue;
                // A lower rank always wins. Within one rank the shorter text wins, and on an exact
                // tie the earlier OE in document order is kept because the comparison is strict.
                if (rank < bestRank || (rank == bestRank && t.Length < bestLen))
                {
                    bestRank = rank;
                    bestLen = t.Length;
                    best = oe;
                }
            }
            return best;
        }

        // OE 是否带有渲染痕迹（非正文样式、列表编号字号、待办、分隔线、区域类型或段距）
        private static bool IsRenderedOe(XmlDocument doc, XmlElement oe)
        {
            // Any single mark is enough. An OE with body style, no sized list number, no tag, no
            // list-like or rule-like text, no area type and no spacing attribute counts as
            // unrendered.
            var nsm = PageXml.Nsm(doc);
            if (oe.HasAttribute("quickStyleIndex"))
            {
                // 非正文样式即视为已渲染
                string qn = QuickStyleNameOf(oe);
                // A quickStyleIndex whose name resolves to null does not count as rendered by
                // itself.
                if (qn != null && !qn.Equals("p", StringComparison.Ordinal)) return true;
            }
            // Only a Number element that carries a fontSize attribute counts here; bullets, and
            // numbers without a size, fall through to the later checks.
            if (oe.SelectSingleNode("one:List/one:Number[@fontSize]", nsm) != null) return true;
            if (PageXml.HasTodoTag(oe)) return true;
            // Text that merely looks like a list item or a horizontal rule counts as rendered even
            // when the OE has no List element.
            if (IsTextListText(LineTextOf(oe))) return true;
            if (MarkdownExporter.IsHr(LineTextOf(oe))) return true;
            if (PageXml.GetMeta(oe, MetaType) != null) return true;
            // Any one of the three spacing attributes counts, whatever its value.
            if (oe.HasAttribute("spaceBetween") || oe.HasAttribute("spaceAfter") || oe.HasAttribute("spaceBefore")) return true;
            return false;
        }

        // 把一个顶层 OE 渲染成等价的 Markdown 文本（供编辑器源码视图与复制使用）
        private static string BuildOeMd(XmlDocument doc, XmlElement oe)
        {
            // Tries the most specific form first: area types (code, latex, diagram, quote,
            // details, table), then a bare table, stored raw Markdown, rules, headings, to-dos,
            // text lists and real lists, and finally plain inline text. The first branch that
            // returns wins, so reordering the branches changes how an OE with several marks
            // exports.
            var nsm = PageXml.Nsm(doc);
            string type = PageXml.GetMeta(oe, MetaType);
            if (type == "code" || type == "latex" || type == "diagram")
            {
                string txt = PageXml.GetMeta(oe, "notemark:src");
                // Stored source meta is decoded when present; otherwise the body is read back from
                // the area's table cells.
                string body = txt != null ? PageXml.DecodeMeta(txt) : AreaBodyText(doc, oe);
                if (type == "code")
                {
                    bool tb = oe.SelectSingleNode("one:Table", nsm) != null;
                    // A code area that holds a table is read cell by cell. Otherwise its plain
                    // code group is read, passing whether the linenum meta is exactly "1".
                    string cur = tb ? AreaBodyText(doc, oe)
                        : string.Join("\n", PlainCodeLines(PageXml.PlainCodeGroup(oe), PageXml.GetMeta(oe, "notemark:linenum") == "1").ToArray());
                    // For code areas, text currently on the page overrides the stored source
                    // whenever it has any non-whitespace, so in-place edits are exported. An area
                    // whose text is blank falls back to the stored source.
                    if (cur.Trim().Length > 0) body = cur;
                }
                if (type == "latex") return "$$\n" + body + "\n$$";
                string lang = PageXml.GetMeta(oe, MetaLang);
                // Code and diagram areas become fenced blocks tagged with the language meta. For
                // example, language "py" with body "x = 1" gives "```py\nx = 1\n```". A missing
                // language concatenates as empty, giving a bare fence.
                return "```" + lang + "\n" + body + "\n```";
            }
            if (type == "quote")
            {
                string txt = PageXml.GetMeta(oe, "notemark:src");
                // A stored quote source wins only when it decodes to non-empty text; otherwise the
                // quote is rebuilt from its table.
                if (!string.IsNullOrEmpty(txt)) { string q = PageXml.DecodeMeta(txt); if (!string.IsNullOrEmpty(q)) return q; }
                var qs = new StringBuilder();
                foreach (XmlElement q in oe.SelectNodes("one:Table//one:OE", nsm))
                {
                    string qt = (MarkdownExporter.InlineOeToMd(q) ?? "").Trim();
                    if (qt.Length == 0) continue;
                    if (MarkdownExporter.IsHr(qt)) qt = "---";
                    // Each non-blank cell line becomes one "> " line, and rule-like lines are
                    // normalized to "---". Blank lines are dropped instead of being kept as a bare
                    // ">".
                    qs.Append("> ").Append(qt).Append('\n');
                }
                return qs.ToString().TrimEnd('\n');
            }
            if (type == "details")
            {
                string dt = PageXml.GetMeta(oe, "notemark:src");
                // Details areas have no freshness check: any stored source is returned as is, even
                // if the visible table differs.
                if (dt != null) return PageXml.DecodeMeta(dt);
                return DetailsTableToMd(oe, nsm);
            }
            if (type == "table")
            {
                var t = oe.SelectSingleNode("one:Table", nsm) as XmlElement;
                // A table-typed OE without a direct Table child exports as an empty string.
                if (t == null) return "";
                return TableOeToMd(t, nsm);
            }
            if (type == null)
            {
                // 独立表格块（select-and-convert）
                var table = oe.SelectSingleNode("one:Table", nsm) as XmlElement;
                // An untyped OE holding a table exports as a Markdown table before any inline
                // handling is tried.
                if (table != null) return TableOeToMd(table, nsm);
            }
            // 保存了原始 Markdown 且正文与记录一致时，直接还原
            string esc = PageXml.GetMeta(oe, "notemark:esc");
            string escText = PageXml.GetMeta(oe, "notemark:esctext");
            // Raw Markdown is reused only while the OE's current text still equals the recorded
            // text. Once the line is edited, the OE is rebuilt from its formatting instead. A raw
            // value that decodes to empty also falls through.
            if (esc != null && escText != null
                && string.Equals(LineTextOf(oe), PageXml.DecodeMeta(escText), StringComparison.Ordinal))
            {
                string raw = PageXml.DecodeMeta(esc);
                if (!string.IsNullOrEmpty(raw)) return raw;
            }
            string inline = MarkdownExporter.InlineOeToMd(oe) ?? "";
            // This comes after the raw-Markdown check, so an hr OE with matching esc metadata
            // returns that raw text first.
            if (type == "hr")
            {
                string src = PageXml.GetMeta(oe, "notemark:src");
                return string.IsNullOrEmpty(src) ? "---" : PageXml.DecodeMeta(src);
            }
            // Untyped lines that look like rules export as "---" whatever their exact characters.
            if (MarkdownExporter.IsHr(inline)) return "---";
            string qn = QuickStyleNameOf(oe);
            // Quick style names "h1" to "h6" give that many '#' marks: "h3" with text "Intro"
            // gives "### Intro". Heading text is taken as plain text, so inline formatting is
            // dropped.
            if (qn != null && qn.Length == 2 && qn[0] == 'h' && qn[1] >= '1' && qn[1] <= '6')
                return new string('#', qn[1] - '0') + " " + (MarkdownExporter.InlineOeToPlain(oe) ?? "").Trim();
            bool? todo = PageXml.TodoStateOf(oe);
            if (todo.HasValue)
            {
                // 剥掉开头的两个全角空格缩进
                string ttext = inline;
                if (ttext.StartsWith("\u3000\u3000", StringComparison.Ordinal))
                    ttext = ttext.Substring("\u3000\u3000".Length);
                // A checked to-do gives "- [x] " and an unchecked one "- [ ] ", followed by the
                // inline text with its trailing whitespace removed.
                return (todo.Value ? "- [x] " : "- [ ] ") + ttext.TrimEnd();
            }
            var list = oe.SelectSingleNode("one:List", nsm) as XmlElement;
            if (list == null)
            {
                // 正文里手写的 "- " / "* " / "+ " / "数字. " 开头文本仍要按 Markdown 列表导出
                string plain = MarkdownExporter.InlineOeToPlain(oe) ?? "";
                string itemBody;
                string marker = MarkdownExporter.ListPrefix(plain, out itemBody);
                if (marker != null && itemBody.Length > 0)
                {
                    // indent counts leading full-width, no-break and ordinary spaces and tabs, and
                    // markerLen is whatever lies between the indent and itemBody. If "  - foo"
                    // yields itemBody "foo", both are 2, and their sum 4 is passed as
                    // InlineOeToMd's offset argument.
                    int indent = plain.Length - plain.TrimStart('\u3000', '\u00A0', ' ', '\t').Length;
                    int markerLen = plain.Length - indent - itemBody.Length;
                    return marker + MarkdownExporter.InlineOeToMd(oe, indent + markerLen).Trim();
                }
                // A marker with an empty body exports as the marker alone.
                if (marker != null) return marker;
                return inline.Trim();
            }
            var num = list.SelectSingleNode("one:Number", nsm) as XmlElement;
            if (num != null)
            {
                string pre = (num.GetAttribute("text") ?? "").Trim();
                // A Number whose text is empty or whitespace falls back to "1."; otherwise its own
                // text, such as "3.", is kept as the prefix.
                if (pre.Length == 0) pre = "1.";
                return pre + " " + inline.Trim();
            }
            // Any other List child, such as a bullet, exports as "- ".
            return "- " + inline.Trim();
        }

        /// <summary>
        /// Each cell joins its non-blank OE lines with single spaces, and rows without cells are
        /// dropped. Short rows are padded to the widest row, and the first row becomes the header.
        /// Example: rows [a, b] and [c] give "| a | b |", "| --- | --- |" and "| c |  |".
        /// </summary>
        private static string TableOeToMd(XmlElement table, XmlNamespaceManager nsm)
        {
            var rows = new List<List<string>>();
            foreach (XmlElement r in table.SelectNodes("one:Row", nsm))
            {
                var cs = new List<string>();
                foreach (XmlElement c in r.SelectNodes("one:Cell", nsm))
                {
                    var sb = new StringBuilder();
                    foreach (XmlElement q in c.SelectNodes("one:OEChildren/one:OE", nsm))
                    {
                        string qt = (MarkdownExporter.InlineOeToMd(q) ?? "").Trim();
                        if (qt.Length == 0) continue;
                        if (sb.Length > 0) sb.Append(' ');
                        sb.Append(qt);
                    }
                    // '|' is escaped so cell text cannot open a new column, and line breaks become
                    // spaces because a Markdown table row must stay on one line.
                    cs.Add(sb.ToString().Replace("|", "\\|").Replace('\n', ' ').Replace('\r', ' '));
                }
                if (cs.Count > 0) rows.Add(cs);
            }
            // A table without any cells exports as "".
            if (rows.Count == 0) return "";
            int cols = 0;
            foreach (var row in rows) if (row.Count > cols) cols = row.Count;
            var md = new StringBuilder();
            for (int i = 0; i < rows.Count; i++)
            {
                md.Append('|');
                for (int j = 0; j < cols; j++) md.Append(' ').Append(j < rows[i].Count ? rows[i][j] : "").Append(" |");
                md.Append('\n');
                if (i == 0)
                {
                    md.Append('|');
                    for (int j = 0; j < cols; j++) md.Append(" --- |");
                    md.Append('\n');
                }
            }
            return md.ToString().TrimEnd('\n');
        }

        private static string DetailsTableToMd(XmlElement oe, XmlNamespaceManager nsm)
        {
            // The first kept line becomes the summary and each later line follows on its own line.
            // If no line is kept, the result is just "<details>\n</details>".
            var sb = new StringBuilder("<details>\n");
            bool first = true;
            foreach (XmlElement q in oe.SelectNodes("one:Table//one:OE", nsm))
            {
                // 跳过空行与 ⓘ 开头的提示行
                string t = (MarkdownExporter.InlineOeToMd(q) ?? "").Trim();
                if (t.Length == 0 || t.StartsWith("ⓘ", StringComparison.Ordinal)) continue;
                // 剥掉 ▶ 标记（连同累积的 "▶ ▶ ..."），避免每次同步多一层
                t = t.TrimStart('▶', ' ').Trim();
                if (first) { sb.Append("<summary>").Append(t).Append("</summary>\n"); first = false; }
                else sb.Append(t).Append('\n');
            }
            sb.Append("</details>");
            return sb.ToString();
        }

        /// <summary>
        /// Reads only OEs directly inside cells of the direct Table child's rows; each line is
        /// right-trimmed and stripped of its line number. Unlike the quote and table exporters,
        /// blank lines are kept so vertical spacing survives; only trailing newlines of the whole
        /// body are trimmed.
        /// </summary>
        private static string AreaBodyText(XmlDocument doc, XmlElement oe)
        {
            var nsm = PageXml.Nsm(doc);
            var sb = new StringBuilder();
            foreach (XmlElement q in oe.SelectNodes("one:Table/one:Row/one:Cell/one:OEChildren/one:OE", nsm))
            {
                string t = (MarkdownExporter.InlineOeToPlain(q) ?? "").TrimEnd();
                sb.Append(AreaText.StripLineNumber(t)).Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }

        private static bool IsHrOe(XmlElement oe, string text)
        {
            // Either the hr area type or rule-like text is enough.
            return PageXml.GetMeta(oe, MetaType) == "hr" || MarkdownExporter.IsHr(text);
        }
        private static bool IsHeadingOe(XmlElement oe)
        {
            // This is the same h1–h6 test BuildOeMd uses for headings; names such as "h7" or "h10"
            // are rejected.
            string style = QuickStyleNameOf(oe);
            return style != null && style.Length == 2 && style[0] == 'h' && style[1] >= '1' && style[1] <= '6';
        }

        // 清除 OE 上的水平线分隔符表示
        private static bool ClearHrCopy(XmlElement oe)
        {
            // Handles two forms. An image with alt "hr" on an OE without text is removed.
            // Otherwise, rule-like text in the first T is replaced by an empty CDATA section,
            // keeping the T element. When neither form is present it returns false and the OE is
            // left untouched.
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            var img = oe.SelectSingleNode("one:Image", nsm) as XmlElement;
            if (img != null && string.Equals(img.GetAttribute("alt"), "hr", StringComparison.Ordinal)
                && (PageXml.TextOf(oe) ?? "").Trim().Length == 0)
            { oe.RemoveChild(img); return true; }
            var t = oe.SelectSingleNode("one:T", nsm) as XmlElement;
            if (t == null) return false;
            if (!MarkdownExporter.IsHr(PageXml.TextOf(oe) ?? "")) return false;
            while (t.FirstChild != null) t.RemoveChild(t.FirstChild);
            t.AppendChild(oe.OwnerDocument.CreateCDataSection(""));
            return true;
        }

        // 源码视图中的源码 OE：必须带 notemark:lsrc，且没有非正文样式与段距；
        // 再由等宽/背景样式或与记录的 esctext 不一致来确认
        private static bool IsSourceLineOe(XmlElement oe)
        {
            // The lsrc meta is required. A non-body quick style or any spacing attribute rules the
            // OE out; ShowOeSource removes all of these when it writes a source line. A positive
            // match then needs monospace or background markup, or text that differs from the
            // recorded esctext.
            if (!PageXml.HasMeta(oe, "notemark:lsrc")) return false;
            if (oe.HasAttribute("quickStyleIndex") && !IsBodyStyleIndex(oe, oe.GetAttribute("quickStyleIndex"))) return false;
            if (oe.HasAttribute("spaceBefore") || oe.HasAttribute("spaceAfter") || oe.HasAttribute("spaceBetween")) return false;
            if (LooksLikeSourceOe(oe))
                return true;
            var esc = PageXml.GetMeta(oe, "notemark:esctext");
            if (esc != null && !string.Equals(PageXml.TextOf(oe) ?? "", PageXml.DecodeMeta(esc), StringComparison.Ordinal))
                return true;
            return false;
        }
        private static bool IsBodyStyleIndex(XmlElement oe, string index)
        {
            var doc = oe.OwnerDocument;
            var r = doc != null ? doc.DocumentElement : null;
            // A missing document root or an empty index returns false.
            if (r == null || string.IsNullOrEmpty(index)) return false;
            for (var c = r.FirstChild; c != null; c = c.NextSibling)
            {
                var d = c as XmlElement;
                // Only direct children of the root in the page namespace are examined. The first
                // definition with a matching index decides, and its name must be "p", ignoring
                // case. An index with no definition does not count as body style.
                if (d == null || d.LocalName != "QuickStyleDef" || d.NamespaceURI != PageXml.Ns) continue;
                if (string.Equals(d.GetAttribute("index"), index, StringComparison.Ordinal))
                    return string.Equals(d.GetAttribute("name"), "p", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
        private static bool LooksLikeSourceOe(XmlElement oe)
        {
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            foreach (XmlElement t in oe.SelectNodes("one:T", nsm))
            {
                // Whitespace is removed before searching, so spaced-out markup such as "background
                // :" still matches "background:".
                string s = Regex.Replace(t.InnerText ?? "", @"\s+", "");
                if (s.IndexOf("Consolas", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("background:", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // 清掉 OE 上会撑高行的正文样式/段距/对齐，注入等宽源码 span
        // bgOverride 非空时覆盖 --src-bg
        private static void ShowOeSource(XmlDocument doc, XmlElement oe, string line, ThemeConfig theme, string bgOverride)
        {
            // Every attribute that could change line height, spacing or alignment is removed
            // before the source span is appended.
            oe.RemoveAttribute("quickStyleIndex");
            oe.RemoveAttribute("spaceBefore");
            oe.RemoveAttribute("spaceAfter");
            oe.RemoveAttribute("spaceBetween");
            oe.RemoveAttribute("style");
            // Iterates backwards so that removing a child does not shift the indexes still to be
            // visited.
            for (int i = oe.ChildNodes.Count - 1; i >= 0; i--)
            {
                var ch = oe.ChildNodes[i] as XmlElement;
                // Only the listed page-namespace content elements are removed; any other child
                // stays in place.
                if (ch != null && ch.NamespaceURI == PageXml.Ns)
                    switch (ch.LocalName)
                    {
                        case "T": case "List": case "Table": case "Image": case "InkDrawing":
                        case "InkParagraph": case "InsertedFile": case "FutureObject":
                        case "InkWord": case "MediaFile":
                            oe.RemoveChild(ch);
                            break;
                    }   // Meta / LinkedNote / OEChildren 保留不动
            }
            AppendSourceT(doc, oe, line, theme, bgOverride);
        }

        private static void AppendSourceT(XmlDocument doc, XmlElement oe, string line, ThemeConfig theme, string bgOverride)
        {
            // 颜色统一经 CssVal.SafeColor 清洗，非法值回落默认色
            string fg = CssVal.SafeColor(theme?.GetVar("--src-fg", null), "#444444");
            string bg = CssVal.SafeColor(
                !string.IsNullOrEmpty(bgOverride) ? bgOverride : theme?.GetVar("--src-bg", null),
                "#FDFDFD");
            // '&' must be escaped first. Otherwise the '&' inside the "&lt;" and "&gt;" produced
            // below would be escaped again.
            string esc = (line ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            if (esc.Length == 0)
            {
                // 空行：只放一个空格
                AppendOeText(oe, PageXml.T(doc,
                    "<span style='font-family:Consolas;color:" + fg + ";background:" + bg + "'> </span>"));
                return;
            }
            // A non-empty line is escaped into the span and followed by a trailing space. For
            // example, "a<b" is written as "a&lt;b".
            AppendOeText(oe, PageXml.T(doc,
                "<span style='font-family:Consolas;color:" + fg + ";background:" + bg + "'>" + esc + "</span> "));
        }
        private static void AppendOeText(XmlElement oe, XmlElement t)
        {
            XmlNode before = null;   // 文本必须插在 OEChildren/LinkedNote 之前
            foreach (XmlNode ch in oe.ChildNodes)
            {
                var e = ch as XmlElement;
                if (e == null || e.NamespaceURI != PageXml.Ns) continue;
                if (e.LocalName == "OEChildren" || e.LocalName == "LinkedNote") { before = ch; break; }
            }
            // When there is no OEChildren or LinkedNote, the T is simply appended at the end.
            if (before != null) oe.InsertBefore(t, before); else oe.AppendChild(t);
        }

        // 按首个代码/公式/图表块写 outline 的区域类型/语言标签
        private static void ApplyAreaMeta(XmlDocument doc, XmlElement outline, List<Block> blocks)
        {
            // Only the first code, latex or diagram block in list order sets the meta, and the
            // method returns right after it; blocks of other kinds are passed over. With no such
            // block the outline's meta is left as it was. A null language is stored as "", and
            // latex sets only the type.
            foreach (var b in blocks)
            {
                if (b is CodeBlock cb) { PageXml.SetMeta(outline, MetaType, "code"); PageXml.SetMeta(outline, MetaLang, cb.Language ?? ""); return; }
                if (b is LatexBlock) { PageXml.SetMeta(outline, MetaType, "latex"); return; }
                if (b is DiagramBlock db) { PageXml.SetMeta(outline, MetaType, "diagram"); PageXml.SetMeta(outline, MetaLang, db.Language ?? ""); return; }
            }
        }

        // 整个 outline 的 Markdown（源码视图底稿 / 同步落盘用）
        public static string ExportOutlineMd(XmlDocument doc, XmlElement outline)
        {
            var nsm = PageXml.Nsm(doc);
            // Maps quick-style index to name for the exporter; a later definition with the same
            // index overwrites an earlier one.
            var qsById = new Dictionary<string, string>();
            foreach (XmlElement d in doc.SelectNodes("//one:QuickStyleDef", nsm))
                qsById[d.GetAttribute("index")] = d.GetAttribute("name");
            var tagMap = new Dictionary<string, string>();
            foreach (XmlElement t in doc.SelectNodes("//one:TagDef", nsm))
            {
                string a = t.GetAttribute("alias");
                // Tags are keyed by index and prefer alias, falling back to name when alias is
                // absent or empty.
                if (string.IsNullOrEmpty(a)) a = t.GetAttribute("name");
                tagMap[t.GetAttribute("index")] = a;
            }
            var sb = new StringBuilder();
            var children = outline.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
            // An outline without OEChildren exports as "".
            if (children == null) return "";
            // ExportOeChildren is non-public, so it is looked up by name and called through
            // reflection with these seven arguments in this order. A change to its name or
            // parameter list shows up only at run time, as an exception from this call.
            typeof(MarkdownExporter)
                .GetMethod("ExportOeChildren", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { children, 0, qsById, tagMap, sb, null, null });
            // Trailing whitespace of the whole export is trimmed.
            return sb.ToString().TrimEnd();
        }

        // ============================================================
        // 页面写入
        // ============================================================

        // 找到"当前"内容 Outline：有焦点文本就找包含它的 Outline；否则挑 lastModifiedTime 最新的那个
        private static XmlElement FindTargetOutline(XmlDocument doc, string focusText)
        {
            // Focus text takes priority: the first outline in document order with an OE matching
            // it is returned. Matching is containment in either direction after normalization, and
            // the reverse direction applies only to OE texts of 4 or more characters.
            var nsm = PageXml.Nsm(doc);
            if (!string.IsNullOrEmpty(focusText))
            {
                var key = NormalizeWs(focusText);
                if (key.Length > 0)
                {
                    foreach (XmlElement o in doc.SelectNodes("//one:Outline", nsm))
                        foreach (XmlElement oe in o.SelectNodes(".//one:OE", nsm))
                        {
                            var t = NormalizeWs(PageXml.TextOf(oe));
                            // 包含即算命中（双向）：原生侧可能渲染成"▎macro"或"ⓘmacro"，
                            // 而编辑器里点击的是 "macro"；只做严格相等会永远匹配不上
                            if (t.Length > 0 && (t.Contains(key) || (t.Length >= 4 && key.Contains(t))))
                                return o;
                        }
                }
            }
            // Fallback picks the outline with the latest parsable lastModifiedTime. Missing or
            // unparsable timestamps are ignored, and on equal times the earlier outline is kept.
            XmlElement best = null;
            DateTime bestTime = DateTime.MinValue;
            foreach (XmlElement o in doc.SelectNodes("//one:Outline", nsm))
            {
                var ts = o.GetAttribute("lastModifiedTime");
                DateTime d;
                if (!string.IsNullOrEmpty(ts) && DateTime.TryParse(ts, out d) && d > bestTime)
                { bestTime = d; best = o; }
            }
            // If no outline has a usable timestamp, the first outline is taken; a page with no
            // outlines returns null.
            if (best == null) foreach (XmlElement o in doc.SelectNodes("//one:Outline", nsm)) { best = o; break; }
            return best;
        }

        // 只做两个典型转换：trim + 连续空白压成单个空格（NBSP/制表符/换行都属于连续空白）
        private static string NormalizeWs(string s)
        {
            // Null becomes "", so callers can compare results without null checks.
            return RxWhitespace.Replace((s ?? "").Trim(), " ");
        }

        // ============================================================
        // 读：导出某页 Markdown（纯读，不改变页面，不持有对象）
        // ============================================================
        public static string ExportMarkdown(OneNote.Interop.OneNoteApp app, string pageId, string imageDir)
        {
            // piBinaryData is used so image data is part of the XML that the image saver writes to
            // disk.
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBinaryData));
            return ExportMarkdownFromDocument(doc, imageDir);
        }
        public static string ExportMarkdownFromDocument(XmlDocument doc, string imageDir)
        {
            // A null document exports as "".
            if (doc == null) return "";
            int imgSeq = 0;
            // relDir is only the last folder name of imageDir, after trailing separators are
            // removed. For example, "notes/img/" gives "img", and images are then referenced as
            // "img/image1.png".
            var relDir = string.IsNullOrEmpty(imageDir) ? null : Path.GetFileName(imageDir.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var written = new List<string>();
            // Each saved image takes the next sequence number (image1, image2, …), with the
            // reported format as extension or "png" when it is null. With no imageDir, every image
            // returns null. A failed write is logged and returns null, but its number is still
            // used up, so names can skip.
            var saver = new ImageSaver((fmt, data, alt) =>
            {
                if (string.IsNullOrEmpty(imageDir)) return null;
                string name = "image" + (++imgSeq) + "." + (fmt ?? "png");
                try
                {
                    if (!Directory.Exists(imageDir)) Directory.CreateDirectory(imageDir);
                    string p = Path.Combine(imageDir, name);
                    File.WriteAllBytes(p, data);
                    written.Add(p);
                    return string.IsNullOrEmpty(relDir) ? name : (relDir + "/" + name);
                }
                catch (Exception ex) { Log.Error(ex, "导出图片失败: " + name); return null; }
            });
            string title = MarkdownExporter.ExportTitle(doc);
            string body = MarkdownExporter.ExportPage(doc, saver);
            // Cleanup runs only after ExportPage, once written holds every file produced by this
            // export; an earlier run would delete images that are still to be referenced.
            if (!string.IsNullOrEmpty(imageDir)) CleanupStaleImages(imageDir, written);
            var sb = new StringBuilder();
            // The title becomes a "# " heading line ahead of the body; a page without a title gets
            // the body alone.
            if (!string.IsNullOrEmpty(title)) sb.AppendLine("# " + title);
            sb.Append(body);
            return sb.ToString();
        }

        // 删除目录里本次导出没再用到的旧图片，防止图片目录随反复导出无限膨胀。
        // 只动形如 image<数字>.<图片扩展名> 的文件——不碰用户手动命名的资源
        private static void CleanupStaleImages(string imageDir, List<string> written)
        {
            try
            {
                if (!Directory.Exists(imageDir)) return;
                // keep holds full paths and is matched case-insensitively against the paths
                // Directory.GetFiles returns for the same imageDir.
                var keep = new HashSet<string>(written, StringComparer.OrdinalIgnoreCase);
                int removed = 0;
                foreach (var file in Directory.GetFiles(imageDir))
                {
                    // For example, "image12.PNG" and "image3.jpeg" are candidates, while
                    // "image.png", "photo1.png" and "image1.webp" are never touched.
                    if (!Regex.IsMatch(Path.GetFileName(file), @"^image\d+\.(png|jpe?g|gif|bmp|tiff?)$", RegexOptions.IgnoreCase))
                        continue;
                    if (keep.Contains(file)) continue;
                    // A file that cannot be deleted is skipped silently and not counted.
                    try { File.Delete(file); removed++; } catch { }
                }
                if (removed > 0) Log.Info("导出清理旧图片 {0} 张: {1}", removed, imageDir);
            }
            catch (Exception ex) { Log.Error(ex, "清理旧导出图片失败: " + imageDir); }
        }

        // 列出分区内所有页面（id/标题/层级）。纯读
        public static List<SectionPageInfo> ListSectionPages(OneNote.Interop.OneNoteApp app, string sectionId)
        {
            var list = new List<SectionPageInfo>();
            // An empty section ID returns an empty list without calling OneNote.
            if (string.IsNullOrEmpty(sectionId)) return list;
            var doc = PageXml.Load(app.GetHierarchy(sectionId, Microsoft.Office.Interop.OneNote.HierarchyScope.hsPages));
            var nsm = PageXml.Nsm(doc);
            foreach (XmlElement p in doc.SelectNodes("//one:Page", nsm))
            {
                string id = p.GetAttribute("ID");
                if (string.IsNullOrEmpty(id)) continue;
                string title = p.GetAttribute("name");
                var t = p.SelectSingleNode("one:Title//one:T", nsm) as XmlElement;
                // The first T under Title, normalized, is preferred over the name attribute when
                // it has text.
                if (t != null && !string.IsNullOrEmpty(t.InnerText)) title = NormalizeWs(t.InnerText);
                // int.TryParse sets level to 0 on failure, so the following check restores 1 for a
                // missing or unparsable pageLevel, as it does for zero or negative values.
                int level = 1; int.TryParse(p.GetAttribute("pageLevel"), out level); if (level <= 0) level = 1;
                list.Add(new SectionPageInfo { Id = id, Title = title ?? "", PageLevel = level });
            }
            return list;
        }

        // 读取分区名（用于侧边栏标题）
        public static string GetSectionName(OneNote.Interop.OneNoteApp app, string sectionId)
        {
            if (string.IsNullOrEmpty(sectionId)) return "";
            try
            {
                var doc = PageXml.Load(app.GetHierarchy(sectionId, Microsoft.Office.Interop.OneNote.HierarchyScope.hsSelf));
                var nsm = PageXml.Nsm(doc);
                var s = doc.SelectSingleNode("//one:Section", nsm) as XmlElement;
                return s == null ? "" : s.GetAttribute("name");
            }
            catch { return ""; }
        }

        // 导出某页为无图片文件的 Markdown，仅用于发给 AI；图片占位替换成 [图片]。
        // 用 piBasic 读取，纯读不改页面
        public static string ExportPageForAi(OneNote.Interop.OneNoteApp app, string pageId)
        {
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
            // With no image directory, no image files are written, and every literal "![](image)"
            // in the output is replaced by "[图片]".
            return ExportMarkdownFromDocument(doc, null).Replace("![](image)", "[图片]");
        }

        public static string CreatePageFromMarkdown(OneNote.Interop.OneNoteApp app, string sectionId, string title, string md)
        {
            // Fails before any page is created when no section is open.
            if (string.IsNullOrEmpty(sectionId)) throw new InvalidOperationException("当前没有打开的分区，无法新建页面。");
            string pageId = app.CreateNewPage(sectionId);
            try
            {
                var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
                int n = RenderIntoDocument(doc, md);
                // This exception is thrown inside the try, so the catch below deletes the page
                // that was just created.
                if (n == 0) throw new InvalidOperationException("AI 整理结果为空，未写入页面。");
                SetPageTitle(doc, title);   // 先设标题，再一次性提交
                app.UpdatePageContentWithRetry(doc.DocumentElement.OuterXml, 3);
                return pageId;
            }
            catch { try { app.DeleteHierarchy(pageId, true); } catch { } throw; }
        }
        public static string ExportSelectionMarkdown(OneNote.Interop.OneNoteApp app, string pageId)
        {
            // piSelection is used so the XML carries the selected attributes that SelectedTopOes
            // reads.
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piSelection));
            var oes = SelectedTopOes(doc);
            // No selected top-level OE means an empty string is returned.
            if (oes.Count == 0) return "";
            string md = MarkdownExporter.ExportOes(doc, oes, null);
            return md.Replace("![](image)", "[图片]");
        }

        /// <summary>
        /// An OE counts as selected when it, or one of its T children, has selected set to partial
        /// or all. Each one is lifted to the top-level OE of its outline, so a selected nested
        /// bullet and its parent both give that top OE, which is added once. Results follow the
        /// order of first hit in document order.
        /// </summary>
        private static List<XmlElement> SelectedTopOes(XmlDocument doc)
        {
            var nsm = PageXml.Nsm(doc);
            var oes = new List<XmlElement>();
            var seen = new HashSet<XmlElement>();
            // 选中的 OE 归到它所在 outline 的顶层 OE；表格内的 OE 与源码视图跳过
            foreach (XmlElement oe in doc.SelectNodes("//one:Outline//one:OE[@selected='partial' or @selected='all' or one:T[@selected='partial' or @selected='all']]", nsm))
            {
                if (PageXml.IsInsideTable(oe)) continue;
                var outline = AncestorOutline(oe);
                if (outline == null || IsSourceView(outline)) continue;
                var c = outline.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                if (c == null) continue;
                var top = oe;
                while (top != null && top.ParentNode != c) top = top.ParentNode as XmlElement;
                if (top != null && seen.Add(top)) oes.Add(top);
            }
            return oes;
        }
    }
}
