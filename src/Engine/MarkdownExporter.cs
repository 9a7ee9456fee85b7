/*
 * Converts OneNote page XML into Markdown text. ExportPage walks each outline's OE containers, and
 * ExportOes exports a list of OEs picked by the caller. Both first build per-call maps from tag
 * and quick-style indexes to names, plus an ExpCtx holding the theme's code font. Each OE is then
 * sent to one of several outputs: plain-code fencing, recorded-source replay, table export, or
 * heading, list, to-do or paragraph lines. Inline markup from one:T elements goes through
 * ConvertInline, which keeps a stack of inherited span states and one WrapCtx of currently open
 * markers, so adjacent runs with the same formatting share one pair of markers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using NoteMark.Util;

namespace NoteMark.Engine
{
    // OneNote 页面 XML（OE）-> Markdown。
    // inline 部分是 one:T 里的 HTML 片段：
    //   · <span style="xxx">文本</span>：按 style(font-weight / line-through / 等宽字体
    //          / background) 还原成 Markdown 记号；
    //   · <a href="...">文本</a>：输出为 <链接> 或 [文本](链接)。
    public static class MarkdownExporter
    {
        // 识别的 inline 标签，其余按自由文本原样保留
        private static readonly HashSet<string> KnownTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                                                            { "span", "a", "br", "b", "strong", "i", "em", "u", "s", "strike", "font" };

        /// <summary>
        /// Every Outline's OEChildren is written at depth 0 into one shared builder. The whole
        /// result is then trimmed at the end and gets exactly one newline, so a page without
        /// outlines yields just a newline.
        /// </summary>
        public static string ExportPage(XmlDocument page, ImageSaver saveImage)
        {
            StringBuilder sb = new StringBuilder();
            XmlNamespaceManager nsm = PageXml.Nsm(page);
            // The context, the tag map and the style map are rebuilt on every call and passed down
            // explicitly, so nothing is shared between exports.
            ExpCtx ctx = CreateCtx();
            Dictionary<string, string> tagNames = BuildTagNames(page);
            Dictionary<string, string> styleNames = BuildStyleNames(page);

            foreach (XmlElement outline in page.SelectNodes("one:Page/one:Outline", nsm))
            {
                XmlElement children = outline.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                if (children != null)
                    ExportOeChildren(children, 0, styleNames, tagNames, sb, saveImage, ctx);
            }
            return sb.ToString().TrimEnd() + Environment.NewLine;
        }

        // 把一组 OE（可能属于不同容器）导出为 Markdown 文本，供复制到剪贴板。
        public static string ExportOes(XmlDocument page, IList<XmlElement> oes, ImageSaver saveImage)
        {
            // Missing input gives an empty string rather than a newline, and unlike ExportPage the
            // normal result carries no trailing newline either.
            if (page == null || oes == null || oes.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            XmlNamespaceManager nsm = PageXml.Nsm(page);
            ExpCtx ctx = CreateCtx();
            Dictionary<string, string> tagNames = BuildTagNames(page);
            Dictionary<string, string> styleNames = BuildStyleNames(page);

            // 纯代码块会被拆成「一行一个 OE」，整体重排；已被某个代码块吸收的兄弟 OE 不能再单独导出
            HashSet<XmlElement> swallowed = new HashSet<XmlElement>();
            // The swallowed set only works when a code host comes before its group members in oes;
            // a member listed earlier is not in the set yet and is processed on its own.
            foreach (XmlElement oe in oes)
            {
                if (oe == null || swallowed.Contains(oe)) continue;
                // A code OE without a one:Table child is the plain form and is fenced here; a code
                // OE that holds a table goes through ExportOe and then ExportTable instead.
                if (PageXml.GetMeta(oe, "notemark:type") == "code" && oe.SelectSingleNode("one:Table", nsm) == null)
                {
                    List<XmlElement> grp = PageXml.PlainCodeGroup(oe);
                    // Group entries from index 1 on are marked so that later iterations skip them;
                    // the whole group, including entry 0, is still passed on for its text lines.
                    for (int i = 1; i < grp.Count; i++) swallowed.Add(grp[i]);
                    ExportPlainCode(oe, grp, tagNames, sb, saveImage, ctx);
                    continue;
                }
                // Every selected OE starts at depth 0 whatever its real nesting, so indentation
                // only reflects the children it brings along.
                ExportOe(oe, 0, styleNames, tagNames, sb, saveImage, ctx);
            }
            return sb.ToString().TrimEnd();
        }

        // 每次导出读一次主题里的代码字体；读不到时仍是 Consolas
        private static ExpCtx CreateCtx()
        {
            // The catch covers both loading the theme and reading its font; in either failure the
            // parameterless ExpCtx keeps its field initializer value.
            try { return new ExpCtx { CodeFont = ThemeConfig.LoadDefault().CodeFont("Consolas") }; }
            catch { return new ExpCtx(); }
        }

        // ---------------- 标签 / 样式元数据 ----------------

        private static Dictionary<string, string> BuildTagNames(XmlDocument page)
        {
            // Maps each TagDef index string to its alias, or to its name when the alias is empty.
            // The whole document is searched, and TagDefs without an index are skipped.
            Dictionary<string, string> map = new Dictionary<string, string>();
            XmlNamespaceManager nsm = PageXml.Nsm(page);
            foreach (XmlElement td in page.SelectNodes("//one:TagDef", nsm))
            {
                string alias = td.GetAttribute("alias");
                if (string.IsNullOrEmpty(alias)) alias = td.GetAttribute("name");
                string index = td.GetAttribute("index");
                if (!string.IsNullOrEmpty(index)) map[index] = alias;  // 后写覆盖先写
            }
            return map;
        }

        // quickStyleIndex -> style 名（h1/h2/.../p ...）, 用于判断标题
        private static Dictionary<string, string> BuildStyleNames(XmlDocument page)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            XmlNamespaceManager nsm = PageXml.Nsm(page);
            // An index attribute that is missing reads as an empty string, so such entries land
            // under the key ""; ExportOe never looks that key up because it skips an empty
            // quickStyleIndex.
            foreach (XmlElement qsd in page.SelectNodes("//one:QuickStyleDef", nsm))
                map[qsd.GetAttribute("index")] = qsd.GetAttribute("name");
            return map;
        }

        /// <summary>
        /// 页面标题（Title 下第一个 OE 的文本）；没有或为空时返回 null。
        /// </summary>
        public static string ExportTitle(XmlDocument page)
        {
            XmlNamespaceManager nsm = PageXml.Nsm(page);

            // Only the first OE under Title is used; any further title OEs are ignored.
            XmlElement oe = page.SelectSingleNode("one:Page/one:Title/one:OE", nsm) as XmlElement;
            if (oe == null) return null;

            string t = InlineToMd(PageXml.TextOf(oe)).Trim();
            // Trim runs before this check, so a title made only of whitespace also returns null.
            if (string.IsNullOrEmpty(t)) return null;

            return t;
        }

        // ---------------- OE 层 ----------------

        // 纯代码块每行的文本；带行号时剔掉行号装饰
        private static List<string> PlainCodeTextLines(List<XmlElement> group, bool lineNum)
        {
            List<string> lines = new List<string>();
            foreach (XmlElement oe in group)
            {
                string text = PageXml.TextOf(oe);
                // The expected number is the line's 1-based position in the group: the third OE is
                // checked against 3.
                if (lineNum) text = AreaText.StripLineNumber(text, lines.Count + 1);
                // 末尾对齐用的 NBSP 是编辑痕迹，导出去掉；\t 是代码正文，保留
                text = text.TrimEnd('\u00A0');
                lines.Add(text);
            }
            // An empty group still yields one empty line, so the fence always encloses at least
            // one line.
            if (lines.Count == 0) lines.Add("");
            return lines;
        }

        // 纯代码块 -> 围栏；语言取主块记录的 lang（没有则空）。
        private static void ExportPlainCode(XmlElement host, List<XmlElement> group, Dictionary<string, string> tagNames, StringBuilder sb, ImageSaver saveImage, ExpCtx ctx)
        {
            // Line-number stripping is on only for the exact value "1"; a missing lang becomes an
            // empty fence info string.
            bool lineNum = PageXml.GetMeta(host, "notemark:linenum") == "1";
            string lang = PageXml.GetMeta(host, "notemark:lang") ?? "";

            List<string> lines = PlainCodeTextLines(group, lineNum);

            // With lang "cs" the opening fence is "```cs". The blank line after the closing fence
            // keeps the next block apart from this one.
            sb.AppendLine("```" + lang);
            foreach (string ln in lines) sb.AppendLine(ln);
            sb.AppendLine("```");
            sb.AppendLine();
        }

        /// <summary>
        /// Only direct element children whose local name is OE are exported. The swallowed set is
        /// local to this container, so a code group is only absorbed among siblings of the same
        /// OEChildren.
        /// </summary>
        private static void ExportOeChildren(XmlElement children, int depth, Dictionary<string, string> styleNames, Dictionary<string, string> tagNames, StringBuilder sb, ImageSaver saveImage, ExpCtx ctx)
        {
            // 纯代码块的兄弟 OE 紧挨在主块后面；主块吸收掉它们，不再单独导出
            HashSet<XmlElement> swallowed = new HashSet<XmlElement>();
            XmlNamespaceManager nsm = PageXml.Nsm(children.OwnerDocument);
            foreach (XmlNode node in children.ChildNodes)
            {
                XmlElement oe = node as XmlElement;
                if (oe == null || oe.LocalName != "OE") continue;
                if (swallowed.Contains(oe)) continue;

                // The plain-code test matches the one in ExportOes: a code type marker and no
                // table child.
                if (PageXml.GetMeta(oe, "notemark:type") == "code" && oe.SelectSingleNode("one:Table", nsm) == null)
                {
                    List<XmlElement> grp = PageXml.PlainCodeGroup(oe);
                    for (int i = 1; i < grp.Count; i++) swallowed.Add(grp[i]);
                    ExportPlainCode(oe, grp, tagNames, sb, saveImage, ctx);
                    continue;
                }

                ExportOe(oe, depth, styleNames, tagNames, sb, saveImage, ctx);
            }
        }

        // 顶层 OE 若记录了原始输入且文本未被改动，返回原始输入；否则 null
        private static string EscapeSourceOf(XmlElement oe, string text, int depth)
        {
            // Replay applies only at depth 0. It also needs non-empty esc metadata, present
            // esctext metadata equal (ordinal) to the current text, and no to-do state, List or
            // Image on the OE. If any condition fails, null is returned and the caller renders the
            // OE normally.
            if (depth != 0) return null;
            string meta = PageXml.GetMeta(oe, "notemark:esc");
            if (string.IsNullOrEmpty(meta)) return null;
            string info = PageXml.GetMeta(oe, "notemark:esctext");
            if (info == null) return null;
            if (!string.Equals(text, PageXml.DecodeMeta(info), StringComparison.Ordinal)) return null;   // 内容被用户动过
            if (PageXml.TodoStateOf(oe).HasValue) return null;
            XmlNamespaceManager nsm = PageXml.Nsm(oe.OwnerDocument);
            if (oe.SelectSingleNode("one:List", nsm) != null) return null;
            if (oe.SelectSingleNode("one:Image", nsm) != null) return null;
            // The decoded source must itself be non-empty; an empty one also gives null.
            string src = PageXml.DecodeMeta(meta);
            return string.IsNullOrEmpty(src) ? null : src;
        }

        private static void ExportOe(XmlElement oe, int depth, Dictionary<string, string> styleNames, Dictionary<string, string> tagNames, StringBuilder sb, ImageSaver saveImage, ExpCtx ctx)
        {
            // 整块记录了原始输入（notemark:src）时，直接导出原始输入
            string kind = PageXml.GetMeta(oe, "notemark:type");
            // Replay needs both a non-empty type and src metadata. Types other than the four
            // handled below, such as "hr", fall through; an hr that carries src is then written at
            // the hr branch further down.
            if (!string.IsNullOrEmpty(kind) && PageXml.HasMeta(oe, "notemark:src"))
            {
                string src = PageXml.DecodeMeta(PageXml.GetMeta(oe, "notemark:src"));
                // A diagram goes into a fence labelled with its lang and latex goes between $$
                // lines. Details and quote sources are written as their normalized lines with no
                // wrapper, and every kind ends with a blank line.
                if (kind == "diagram")
                {
                    string lang = PageXml.GetMeta(oe, "notemark:lang") ?? "";
                    sb.AppendLine("```" + lang);
                    foreach (string line in MarkdownParser.NormalizeLines(src)) sb.AppendLine(line);
                    sb.AppendLine("```"); sb.AppendLine(); return;
                }
                else if (kind == "latex") { sb.AppendLine("$$"); foreach (string line in MarkdownParser.NormalizeLines(src)) sb.AppendLine(line); sb.AppendLine("$$"); sb.AppendLine(); return; }
                else if (kind == "details") { foreach (string line in MarkdownParser.NormalizeLines(src)) sb.AppendLine(line); sb.AppendLine(); return; }
                else if (kind == "quote") { foreach (string line in MarkdownParser.NormalizeLines(src)) sb.AppendLine(line); sb.AppendLine(); return; }
            }

            // 一个 OE 内挂一张表：代码区域 / 公式区域 / 引用 / 普通表格
            XmlNamespaceManager nsm = PageXml.Nsm(oe.OwnerDocument);
            // Only the first one:Table child is used. Because of the return below, any text,
            // images or OEChildren beside the table in the same OE are not written.
            XmlElement table = oe.SelectSingleNode("one:Table", nsm) as XmlElement;
            if (table != null)
            {
                // 第一格的底色决定区域类型
                XmlElement firstCell = table.SelectSingleNode("one:Row/one:Cell", nsm) as XmlElement;
                // A table with no cell gives an empty shading, which never counts as the math
                // colour.
                string shading = firstCell != null ? firstCell.GetAttribute("shadingColor") : "";

                // 行号与语言取自主块的元数据
                bool lineNum = PageXml.GetMeta(oe, "notemark:linenum") == "1";
                string lang = PageXml.GetMeta(oe, "notemark:lang") ?? "";

                ExportTable(table, shading, sb, saveImage, ctx, lineNum, lang);
                return;
            }

            // 横线：有原始输入则原样导出，否则写朴素的横线记号
            if (PageXml.GetMeta(oe, "notemark:type") == "hr")
            {
                // The recorded source is decoded and written as-is. Unlike most other blocks, no
                // blank line follows the hr.
                string src = PageXml.GetMeta(oe, "notemark:src");
                sb.AppendLine(string.IsNullOrEmpty(src) ? "---" : PageXml.DecodeMeta(src));
                return;
            }

            string text = PageXml.TextOf(oe);

            // Escaped-source replay comes before the heading, list and hr checks, so a matching OE
            // is written exactly as recorded.
            string escaped = EscapeSourceOf(oe, text, depth);
            if (escaped != null) { sb.AppendLine(escaped); return; }

            // A text line made of repeated box-drawing characters becomes a Markdown rule; see
            // IsHr for the exact test.
            if (IsHr(text)) { sb.AppendLine("---"); return; }

            // -------- 标题（按样式名 h1..h6 解释） --------
            string quickStyle = oe.GetAttribute("quickStyleIndex");
            string styleName;
            // A heading needs a non-empty quickStyleIndex that is found in the style map and whose
            // name passes IsHeading.
            if (!string.IsNullOrEmpty(quickStyle) && styleNames.TryGetValue(quickStyle, out styleName) && IsHeading(styleName))
            {
                // For style name "h3", Substring(1) is "3", so "### " is written. Headings get no
                // depth indentation, even when nested.
                int level = int.Parse(styleName.Substring(1));
                sb.Append(new string('#', level)).Append(' ')
                  .Append(InlineOeToMd(oe))
                  .AppendLine();
                AppendImages(oe, sb, saveImage);
                // What is nested under a heading OE follows it one level deeper, as under a
                // paragraph.
                XmlElement sub = oe.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                if (sub != null) ExportOeChildren(sub, depth + 1, styleNames, tagNames, sb, saveImage, ctx);
                return;
            }

            // -------- 列表项 / 待办 / 普通段落 --------
            XmlElement list = oe.SelectSingleNode("one:List", nsm) as XmlElement;
            // Two spaces per level: depth 2 gives four spaces before the marker.
            string indent = new string(' ', depth * 2);
            string rendered = InlineOeToMd(oe);                       // 带格式的 Markdown
            // Prefix detection uses plain text so that formatting markers cannot hide a typed
            // bullet or number.
            string raw = InlineOeToPlain(oe) ?? "";                   // 列表前缀的判定用纯文本

            // 正文里手打的 •/1./☑/☐ 前缀换成 Markdown 列表记号
            string listMarker = ListPrefix(raw, out string listBody);
            if (listMarker != null)
            {
                // The skip count is the length of the prefix plus any leading whitespace that
                // ListPrefix trimmed. For example, "  3. x" with body "x" skips 5 characters of
                // emitted text.
                rendered = InlineOeToMd(oe, raw.Length - listBody.Length);                         // 前缀一并丢弃
            }

            // A to-do state wins over a typed marker and over a OneNote list; in that case a
            // detected typed prefix is still dropped from the rendered text.
            bool? todo = PageXml.TodoStateOf(oe);
            if (todo.HasValue)
            {
                string md = rendered;
                // At most one pair of leading ideographic spaces is removed, and only when the
                // text starts with both.
                if (md.StartsWith("\u3000\u3000", StringComparison.Ordinal)) md = md.Substring(2);
                sb.Append(indent).Append(todo.Value ? "- [x] " : "- [ ] ").Append(md).AppendLine();
            }
            else if (listMarker != null)
            {
                // The marker already ends with its space, as in "- ", "12. " or "- [x] ".
                sb.Append(indent).Append(listMarker).Append(rendered).AppendLine();
            }
            else if (list != null)
            {
                // The Number element's text is used as written, so "2." gives "2. text"; a missing
                // or empty text falls back to "1.". A list without Number is written as a "- "
                // bullet.
                XmlElement number = list.SelectSingleNode("one:Number", PageXml.Nsm(oe.OwnerDocument)) as XmlElement;
                if (number != null)
                {
                    string t = number.GetAttribute("text");
                    if (string.IsNullOrEmpty(t)) t = "1.";
                    sb.Append(indent).Append(t).Append(' ').Append(InlineOeToMd(oe)).AppendLine();
                }
                else
                {
                    sb.Append(indent).Append("- ").Append(InlineOeToMd(oe)).AppendLine();
                }
            }
            else
            {
                // 有子容器的空 OE 不落出空行
                string md = rendered;
                // The comparison is case-sensitive and made on trimmed text; only then is the
                // whole line replaced with the lowercase form.
                if (md.Trim() == "[TOC]") md = "[toc]";
                // An empty OE that has no children still writes a blank line, which keeps
                // paragraph breaks.
                if (md.Length > 0 || !HasChildren(oe))
                    sb.AppendLine(md);
            }
            // Images come after the OE's line and are not indented, even for list and to-do items.
            AppendImages(oe, sb, saveImage);

            // 子节点
            XmlElement children = oe.SelectSingleNode("one:OEChildren", PageXml.Nsm(oe.OwnerDocument)) as XmlElement;
            if (children != null)
            {
                // 普通段落下的子项全是待办时，不再加一级缩进
                int childDepth = depth + 1;
                // Only plain paragraphs qualify. Counting n keeps a container with no OE children
                // from counting as all to-do. Example: at depth 1 with three to-do children, the
                // children stay at depth 1 and get 2 spaces of indent instead of 4.
                if (!todo.HasValue && listMarker == null && list == null)
                {
                    bool all = true; int n = 0;
                    foreach (XmlElement item in children.SelectNodes("one:OE", PageXml.Nsm(oe.OwnerDocument)))
                    {
                        n++;
                        if (!PageXml.HasTodoTag(item)) { all = false; break; }
                    }
                    if (n > 0 && all) childDepth = depth;
                }
                ExportOeChildren(children, childDepth, styleNames, tagNames, sb, saveImage, ctx);
            }
        }

        // style 中是否指定了该 font-family
        private static bool ContainsFont(string style, string font)
        {
            // Matching is a case-insensitive substring test on "font-family:" directly followed by
            // the font name, with nothing between the colon and the name.
            if (string.IsNullOrEmpty(style) || string.IsNullOrEmpty(font)) return false;
            return style.IndexOf("font-family:" + font, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------------- 图片 ----------------

        private static void AppendImages(XmlElement oe, StringBuilder sb, ImageSaver saveImage)
        {
            // Every direct one:Image child gets its own line; when saving gives no path, the
            // placeholder "image" stands in its place.
            foreach (XmlNode img in oe.SelectNodes("one:Image", PageXml.Nsm(oe.OwnerDocument)))
            {
                string rel = SaveImageElement((XmlElement)img, saveImage);
                sb.AppendLine("![](" + (rel ?? "image") + ")");
            }
        }

        /// <summary>
        /// 把 Image 里的 one:Data 解码并交给 saveImage 保存，返回图片引用路径。
        /// 损坏的 base64 记日志后返回 null。
        /// </summary>
        private static string SaveImageElement(XmlElement img, ImageSaver saveImage)
        {
            // Returns null when there is no Data element, the data is blank or saveImage is null.
            // An empty format becomes "png", and the image's alt attribute is passed to the saver.
            XmlElement data = img.SelectSingleNode("one:Data", PageXml.Nsm(img.OwnerDocument)) as XmlElement;
            if (data == null) return null;

            string b64 = data.InnerText;
            if (string.IsNullOrWhiteSpace(b64)) return null;

            try
            {
                byte[] bytes = Convert.FromBase64String(b64);
                string format = img.GetAttribute("format");
                if (string.IsNullOrEmpty(format)) format = "png";
                return saveImage != null ? saveImage(format, bytes, img.GetAttribute("alt")) : null;
            }
            catch (Exception ex)
            {
                NoteMark.Util.Log.Error(ex, "导出图片数据失败（base64 无法解码）");
                return null;
            }
        }

        private static void ExportTable(XmlElement table, string shading, StringBuilder sb,
                                        ImageSaver saveImage, ExpCtx ctx, bool lineNum, string lang)
        {
            // Builds a rows-by-cells grid first, then writes it in one of three shapes: a fenced
            // code or math block, a block quote, or a pipe table.
            XmlNodeList rows = table.SelectNodes("one:Row", PageXml.Nsm(table.OwnerDocument));
            // A table without rows writes nothing at all, not even a separating blank line.
            if (rows == null || rows.Count == 0) return;

            List<List<CellText>> grid = new List<List<CellText>>(); // rows x columns
            foreach (XmlElement tr in rows)
            {
                List<CellText> row = new List<CellText>();
                foreach (XmlElement tc in tr.SelectNodes("one:Cell", PageXml.Nsm(table.OwnerDocument)))
                {
                    CellText ct = new CellText();
                    // Each OE in a cell adds one entry to both Lines and MdLines, so the two lists
                    // stay index-aligned. Each image adds one more entry to both lists as well.
                    foreach (XmlElement coe in tc.SelectNodes("one:OEChildren/one:OE", PageXml.Nsm(table.OwnerDocument)))
                    {
                        string markup = CdataMarkup(coe);                       // 原始 inline 标签
                        string style = coe.GetAttribute("style") ?? "";
                        ct.Lines.Add(InlineToPlain(markup));                    // 纯文本
                        ct.MdLines.Add(InlineToMd(markup));                     // Markdown
                        // The cell counts as monospace when either the inline markup or the OE's
                        // own style names the theme code font or Consolas.
                        string cellFont = ctx != null ? ctx.CodeFont : "Consolas";    // 主题里的代码字体
                        if (ContainsFont(markup, cellFont) || ContainsFont(markup, "Consolas")
                            || ContainsFont(style, cellFont) || ContainsFont(style, "Consolas"))
                            ct.Mono = true;
                        if ((markup != null && markup.Contains("font-style:italic"))
                            || style.Contains("font-style:italic"))
                            ct.Italic = true;
                        // 单元格内的图片：导出为 Markdown 图片语法
                        foreach (XmlElement cimg in coe.SelectNodes("one:Image", PageXml.Nsm(table.OwnerDocument)))
                        {
                            string rel = SaveImageElement(cimg, saveImage) ?? "image";
                            ct.Lines.Add("![](" + rel + ")");
                            ct.MdLines.Add("![](" + rel + ")");
                            // An image also marks the cell as monospace, so a single-column table
                            // can stay fenced even when it holds images.
                            ct.Mono = true;
                        }
                    }
                    row.Add(ct);
                }
                grid.Add(row);
            }

            // -------- 整块等宽的单列表格：公式区域 / 代码区域 --------
            bool allMono = grid.Count > 0 && grid.TrueForAll(r => r.TrueForAll(cell => cell.Mono));

            // The comparison is exact and case-sensitive on the shading attribute's text.
            bool isMath = shading == "#FFF8E1";   // 公式区域底色
            if (grid.TrueForAll(r => r.Count == 1) && allMono)
            {
                // 去掉末尾的空行
                // Trailing rows are trimmed before the line-number check, and at least one row
                // always remains.
                while (grid.Count > 1 && grid[grid.Count - 1][0].AllEmpty()) grid.RemoveAt(grid.Count - 1);
                // 每行都以对应行号开头时才剔掉行号
                bool withLineNum = lineNum;
                // Numbers are stripped only when every remaining row's first plain line carries
                // number i+1. For rows "1 a", "2 b", "x", the third row fails, so all numbers are
                // kept.
                if (withLineNum)
                {
                    for (int i = 0; i < grid.Count; i++)
                    {
                        if (grid[i][0].Lines.Count == 0 || !AreaText.HasLineNumber(grid[i][0].Lines[0], i + 1)) { withLineNum = false; break; }
                    }
                }

                if (isMath)
                {
                    sb.AppendLine("$$");
                    // Each math row is written as its plain lines joined with "<br>": a cell with
                    // lines "a" and "b" gives "a<br>b".
                    foreach (var row in grid) sb.AppendLine(row[0].Joined());
                    sb.AppendLine("$$");
                }
                else
                {
                    sb.AppendLine("```" + lang);
                    for (int i = 0; i < grid.Count; i++)
                    {
                        string line = grid[i][0].Joined();
                        // When stripping applies, it works on the joined line, so only the number
                        // at the start of the row's first line is checked.
                        sb.AppendLine(withLineNum ? AreaText.StripLineNumber(line, i + 1) : line);
                    }
                    sb.AppendLine("```");
                }
                sb.AppendLine();
                return;
            }

            // -------- 普通单列 -> 块引用 --------
            if (grid.TrueForAll(r => r.Count == 1))
            {
                while (grid.Count > 1 && grid[grid.Count - 1][0].AllEmpty()) grid.RemoveAt(grid.Count - 1);
                // Each plain line is checked for a rule and written as "> ---". Otherwise the
                // matching Markdown line is used, falling back to the plain line when it has no
                // counterpart.
                foreach (var row in grid)
                {
                    CellText ct = row[0];
                    for (int i = 0; i < ct.Lines.Count; i++)
                    {
                        if (IsHr(ct.Lines[i])) { sb.AppendLine("> ---"); continue; }
                        string md = i < ct.MdLines.Count ? ct.MdLines[i] : ct.Lines[i];
                        if (md == null) md = "";
                        // CRLF is normalized first. Each "<br>"-separated segment becomes its own
                        // quoted line with trailing whitespace removed.
                        foreach (string seg in md.Replace("\r\n", "\n").Split(new string[] { "<br>" }, StringSplitOptions.None))
                        {
                            string text = seg.TrimEnd();
                            if (text == "<br>") continue;
                            sb.AppendLine("> " + text);
                        }
                    }
                }
                sb.AppendLine();
                return;
            }

            // -------- 多列表格 -> Markdown 表格，第一行作表头 --------
            int cols = 0;
            // The column count is the widest row, and shorter rows are padded with empty cells.
            foreach (var row in grid) cols = Math.Max(cols, row.Count);

            for (int r = 0; r < grid.Count; r++)
            {
                StringBuilder line = new StringBuilder("|");
                for (int c = 0; c < cols; c++)
                {
                    string cellText = c < grid[r].Count ? grid[r][c].MdJoined() : "";
                    // Literal pipes are escaped, so "a|b" becomes "a\|b"; a cell with several
                    // lines is joined with "<br>" so it stays on one table row.
                    line.Append(" ").Append(cellText.Replace("|", "\\|")).Append(" |");
                }
                sb.AppendLine(line.ToString());
                // The separator row follows the first row only, which makes that row the header;
                // with 3 columns it is "| --- | --- | --- |".
                if (r == 0)
                {
                    StringBuilder sepRow = new StringBuilder("|");
                    for (int c = 0; c < cols; c++) sepRow.Append(" --- |");
                    sb.AppendLine(sepRow.ToString());
                }
            }
            sb.AppendLine();
        }

        // ---------------- 识别辅助 ----------------

        internal static bool IsHr(string text)
        {
            // Spaces and tabs are ignored. Every other character must be U+2500 or U+2015, all the
            // same one, and there must be at least 8 of them. "── ── ── ──" passes, while mixing
            // the two characters fails.
            if (string.IsNullOrEmpty(text)) return false;
            char seg = '\0';             // 首个线条字符，须整行同一种
            int n = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == ' ' || c == '\t') continue;
                if (c != '\u2500' && c != '\u2015') return false;
                if (seg == '\0') seg = c; else if (c != seg) return false;
                n++;
            }
            return n >= 8;
        }

        private static bool IsHeading(string styleName)
        {
            // Only lowercase "h" followed by one digit from 1 to 6 counts, so "H1", "h7" and "h10"
            // are not headings.
            return styleName != null
                && styleName.Length == 2
                && styleName[0] == 'h'
                && styleName[1] >= '1' && styleName[1] <= '6';
        }

        private static bool HasTag(XmlElement oe, Dictionary<string, string> tagNames, string tagName)
        {
            XmlElement tag = oe.SelectSingleNode("one:Tag", PageXml.Nsm(oe.OwnerDocument)) as XmlElement;
            if (tag == null) return false;
            string name;
            return tagNames.TryGetValue(tag.GetAttribute("index"), out name) && name == tagName;
        }

        private static bool HasChildren(XmlElement oe)
        {
            // Any child node of OEChildren counts, not only OE elements.
            XmlNode c = oe.SelectSingleNode("one:OEChildren", PageXml.Nsm(oe.OwnerDocument));
            return c != null && c.ChildNodes.Count > 0;
        }

        // 把 OE 内所有 one:T 的内容拼成字符串（保留 <span> / <a>）。
        private static string CdataMarkup(XmlElement oe)
        {
            // The InnerText of each one:T is concatenated without a separator. Markup stored in
            // CDATA therefore comes back as text that ConvertInline can scan.
            StringBuilder sb = new StringBuilder();
            foreach (XmlNode t in oe.SelectNodes("one:T", PageXml.Nsm(oe.OwnerDocument)))
                sb.Append(t.InnerText);
            return sb.ToString();
        }

        public static string InlineOeToMd(XmlElement oe)
        {
            return InlineToMd(CdataMarkup(oe));
        }

        // 跳过开头 skipPrefix 个文本字符（如已识别的列表前缀）
        public static string InlineOeToMd(XmlElement oe, int skipPrefix)
        {
            // The skip count is applied to emitted text characters, which is what ListPrefix
            // measured on the plain form.
            return InlineToMd(CdataMarkup(oe), skipPrefix);
        }

        public static string InlineOeToPlain(XmlElement oe)
        {
            return InlineToPlain(CdataMarkup(oe));
        }

        /// <summary>
        /// 识别行首手打的列表前缀：• -> "- "，"3. " -> "3. "，☑/☐ -> 待办。
        /// body 返回去掉前缀后的正文；不是列表项时返回 null。
        /// </summary>
        public static string ListPrefix(string inline, out string body)
        {
            // Leading ideographic spaces, NBSP, spaces, tabs and line breaks are trimmed first, so
            // body comes back trimmed even when null is returned. Checks run in this order:
            // bullet, number, then checkbox.
            body = (inline ?? "").TrimStart('\u3000', '\u00A0', ' ', '\t', '\r', '\n');
            if (body.StartsWith("•"))
            {
                int n = 1;
                while (n < body.Length && (body[n] == ' ' || body[n] == '\u00A0' || body[n] == '\u3000' || body[n] == '\t')) n++;
                body = body.Substring(n);
                return "- ";
            }

            Match num = Regex.Match(body, @"^(\d+)\.[ \u00A0\u3000\t]+");
            if (num.Success)
            {
                body = body.Substring(num.Length);
                return num.Groups[1].Value + ". ";
            }

            if (body.StartsWith("☑") || body.StartsWith("☐"))
            {
                bool done = body.StartsWith("☑");
                // The checkbox can be followed by any whitespace or none, because the default
                // TrimStart removes whatever is there.
                body = body.Substring(1).TrimStart();
                return done ? "- [x] " : "- [ ] ";
            }
            return null;
        }

        /// <summary>
        /// inline HTML -> Markdown 文本。
        /// </summary>
        public static string InlineToMd(string markup, int skipPrefix = 0)
        {
            return ConvertInline(markup, false, skipPrefix);
        }

        public static string InlineToPlain(string markup)
        {
            // Plain mode uses the same scanner but writes no markers, so link text and tag
            // contents appear bare.
            return ConvertInline(markup, true, 0);
        }

        /// <summary>
        /// inline 转换：
        /// 1) 遍历 <tag ...>文本</tag>，按 style 还原记号
        /// 2) 不认识的标签按自由文本原样保留
        /// </summary>
        private static string ConvertInline(string markup, bool plain, int skipPrefix)
        {
            if (string.IsNullOrEmpty(markup)) return "";

            // Without any '<', entities are decoded and the prefix is cut by characters.
            // "&lt;b&gt;" thus turns into literal "<b>" that is never parsed as a tag.
            if (markup.IndexOf('<') < 0)
            {
                string raw = DecodeEntities(markup);
                if (skipPrefix <= 0) return raw;
                return skipPrefix >= raw.Length ? "" : raw.Substring(skipPrefix);
            }

            StringBuilder sb = new StringBuilder();
            // Each frame carries the full formatting state its text inherits; root, with every
            // flag false, applies outside any tag.
            List<TagFrame> stack = new List<TagFrame>();
            SpanState root = new SpanState();
            WrapCtx wrap = new WrapCtx();
            // A non-null href means the scanner is inside a link, and text is collected into
            // linkText instead of being emitted.
            string href = null;                       // 正在收集的 <a> 链接目标
            StringBuilder linkText = new StringBuilder();

            int i = 0;
            while (i < markup.Length)
            {
                if (markup[i] == '<')
                {
                    int end; string tagName; string attrs; bool closing; bool selfClose;
                    // A '<' that does not start a parseable tag, or starts a tag outside
                    // KnownTags, is written straight to sb, or to the link text inside a link. It
                    // bypasses EmitText, so it neither closes open markers nor counts toward
                    // skipPrefix. The rest of that tag then goes through the text branch as
                    // ordinary text.
                    if (!TryParseTag(markup, i, out end, out tagName, out attrs, out closing, out selfClose))
                    { (href != null ? linkText : sb).Append('<'); i++; continue; }
                    if (!KnownTags.Contains(tagName)) { (href != null ? linkText : sb).Append('<'); i++; continue; }

                    // KnownTags already matched case-insensitively; lowercasing lets the
                    // comparisons below stay exact.
                    string tn = tagName.ToLowerInvariant();

                    // <br> / <br/> 独立单元，不进栈，输出为空格
                    if (tn == "br")
                    {
                        // Outside a link, the space goes through EmitText, so it extends an open
                        // marker and counts toward skipPrefix.
                        if (href != null) linkText.Append(' ');
                        else EmitText(sb, " ", stack.Count > 0 ? stack[stack.Count - 1].State : root, plain, wrap, ref skipPrefix);
                        i = end + 1;
                        continue;
                    }

                    if (!closing)
                    {
                        // <a href="...">：开始收集链接文本
                        if (tn == "a")
                        {
                            // A missing href becomes "", which still starts link mode. A nested
                            // opening <a> resets the text collected so far.
                            href = GetAttr(attrs, "href") ?? "";
                            linkText.Length = 0;
                        }

                        // 先继承上一层的状态，再叠加本层的 style
                        SpanState parent = stack.Count > 0 ? stack[stack.Count - 1].State : root;
                        SpanState st = new SpanState
                        {
                            Bold = parent.Bold, Italic = parent.Italic, Strike = parent.Strike,
                            High = parent.High, Mono = parent.Mono, Latex = parent.Latex, Underline = parent.Underline
                        };

                        // The new state starts as a copy of the parent's flags, so a tag can only
                        // add formatting, never remove it.
                        ApplySpanStyle(attrs, tn, st);

                        // 等宽段中只改颜色的 span 仍算等宽，避免反引号被拆开
                        if (wrap.MonoOpen && !st.Mono && !st.Latex && !st.Bold && !st.Italic)
                        {
                            // The "color:#" test runs on the raw style without whitespace removal,
                            // so the colour must follow the colon directly.
                            string sp = GetAttr(attrs, "style") ?? "";
                            if (sp.IndexOf("color:#", StringComparison.OrdinalIgnoreCase) >= 0)
                                st.Mono = true;
                        }
                        stack.Add(new TagFrame { Tag = tn, State = st });
                    }
                    else
                    {
                        // </a>：输出 <链接> 或 [文本](链接)
                        if (tn == "a" && href != null)
                        {
                            // Markers are closed before the link is written, so the link never
                            // sits inside open ** or backtick markers. Link text itself carries no
                            // markers.
                            CloseWrap(wrap, sb);                          // 先把未收口的记号收干净
                            string linkShown = linkText.ToString().Trim();
                            if (linkShown.Length == 0) linkShown = href;  // 无文本退回 URL 本身
                            // With link text "docs" and href "page.md" the output is
                            // "[docs](page.md)"; text equal to the href gives "<page.md>".
                            if (linkShown == href) sb.Append('<').Append(href).Append('>');
                            else sb.Append('[').Append(linkShown).Append("](").Append(href).Append(')');
                            href = null;
                        }
                        // 关闭最近打开的同名标签
                        PopTag(stack, tn);
                    }
                    i = end + 1;
                }
                else
                {
                    // The text runs up to the next '<'. Entities are decoded after slicing, so a
                    // decoded '<' is never taken for a tag.
                    int next = markup.IndexOf('<', i);
                    if (next < 0) next = markup.Length;                  // 剩余文本一次性吃掉
                    string rawText = DecodeEntities(markup.Substring(i, next - i));
                    if (href != null) linkText.Append(rawText);           // 链接内部文本单独收集
                    else EmitText(sb, rawText, stack.Count > 0 ? stack[stack.Count - 1].State : root, plain, wrap, ref skipPrefix);
                    i = next;
                }
            }

            // Open markers are closed before an unclosed link's text is appended, so that text
            // ends up after the closing markers.
            CloseWrap(wrap, sb);
            if (href != null) sb.Append(linkText.ToString());  // 未闭合的 <a>：退回纯文本
            return sb.ToString();
        }

        // -------- 记号还原状态 ----------

        private sealed class ExpCtx
        {
            public string CodeFont = "Consolas";             // 主题里的代码字体
        }

        /// <summary>
        /// Holds one table cell: Lines has the plain text and MdLines the Markdown, one entry per
        /// OE or image. Mono is set when any OE or image marks the cell as monospace.
        /// </summary>
        private sealed class CellText
        {
            public readonly List<string> Lines = new List<string>();
            public readonly List<string> MdLines = new List<string>();
            public bool Mono;
            public bool Italic;

            public string Joined()
            {
                return string.Join("<br>", Lines.ToArray());
            }
            public string MdJoined()
            {
                return string.Join("<br>", MdLines.ToArray());
            }

            public bool AllEmpty()
            {
                // A cell with no lines also counts as empty, so trailing rows of empty cells are
                // trimmed.
                for (int i = 0; i < Lines.Count; i++) if (!string.IsNullOrEmpty(Lines[i])) return false;
                return true;
            }
        }

        private sealed class SpanState
        {
            /// <summary>
            /// Formatting flags for one tag level; the OR of the parent's flags and the tag's own.
            /// </summary>
            public bool Bold, Italic, Strike, High, Mono, Latex, Underline;
        }

        private sealed class TagFrame
        {
            public string Tag;
            public SpanState State;
        }

        private sealed class WrapCtx
        {
            /// <summary>
            /// MonoOpen is true from the moment an opening backtick is written until it is closed.
            /// Wrap holds the opening string, and CloseOf derives the matching closing string from
            /// it.
            /// </summary>
            public bool MonoOpen;
            public string Wrap;   // 当前打开的粗体/斜体等记号，null 表示无
        }

        /// <summary>按状态拼出开头记号</summary>
        private static string WrapOf(SpanState st)
        {
            // Markers are joined in a fixed order: underline, bold, italic, strike, highlight.
            // Bold with italic gives "***", for example.
            string w = "";
            if (st.Underline) w += "<u>";
            if (st.Bold) w += "**";
            if (st.Italic) w += "*";
            if (st.Strike) w += "~~";
            if (st.High) w += "==";
            return w;
        }

        private static string CloseOf(string wrap)
        {
            if (wrap == null) return null;
            // Only the leading <u> needs a different closing tag; the rest of the string is
            // reused, so "<u>**" closes as "**</u>".
            if (wrap.StartsWith("<u>", StringComparison.Ordinal)) return wrap.Substring(3) + "</u>";
            return wrap;
        }

        private static void CloseWrap(WrapCtx w, StringBuilder sb)
        {
            // The backtick is closed before the other markers.
            if (w.MonoOpen) { sb.Append('`'); w.MonoOpen = false; }
            if (w.Wrap != null) { sb.Append(CloseOf(w.Wrap)); w.Wrap = null; }
        }

        private static void EmitText(StringBuilder sb, string text, SpanState st, bool plain, WrapCtx w, ref int skipPrefix)
        {
            if (string.IsNullOrEmpty(text)) return;

            // skipPrefix is shared by reference across calls. With 2 to skip, a chunk "•" uses 1
            // and writes nothing, and the next chunk " item" loses one character and writes
            // "item".
            if (skipPrefix > 0)
            {
                int cut = Math.Min(skipPrefix, text.Length);
                skipPrefix -= cut;
                if (cut >= text.Length) return;
                text = text.Substring(cut);
            }

            // 纯文本直接拼接，不加任何记号
            if (plain) { sb.Append(text); return; }

            // LaTeX 原样输出，不加任何记号
            if (st.Latex)
            {
                // LaTeX text closes every open marker first and is written with none of its own.
                CloseWrap(w, sb);
                sb.Append(text);
                return;
            }

            // 等宽文本包在反引号里
            if (st.Mono)
            {
                // Any open formatting marker is closed first. Consecutive monospace runs then
                // share a single opening backtick.
                if (w.Wrap != null) { sb.Append(CloseOf(w.Wrap)); w.Wrap = null; }
                if (!w.MonoOpen) { sb.Append('`'); w.MonoOpen = true; }
                sb.Append(text);
                return;
            }

            // The first non-monospace text closes an open backtick before anything else is
            // written.
            if (w.MonoOpen) { sb.Append('`'); w.MonoOpen = false; }

            string ws = WrapOf(st);
            // 纯空白跟随当前打开的记号，不单独开闭
            if (text.Trim().Length == 0)
            {
                // Whitespace-only text extends an open marker. Bold "a", a space, then bold "b"
                // therefore gives "**a b**" instead of two separate bold runs.
                if (w.Wrap != null) { sb.Append(text); return; }
                CloseWrap(w, sb);
                sb.Append(text);
                return;
            }

            // Text without formatting closes whatever is open and is written bare.
            if (ws.Length == 0)
            {
                CloseWrap(w, sb);
                sb.Append(text);
                return;
            }

            if (w.Wrap == ws) { sb.Append(text); return; }   // 记号相同，继续延伸

            // A change of markers closes the old ones and opens the new ones; markers otherwise
            // stay open until a change or the end of the markup.
            CloseWrap(w, sb);
            sb.Append(ws).Append(text);
            w.Wrap = ws;
        }

        private static void PopTag(List<TagFrame> stack, string tag)
        {
            // The nearest frame with the same name is removed, searching from the top; frames
            // above it stay. Without a match, nothing changes.
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                if (string.Equals(stack[i].Tag, tag, StringComparison.OrdinalIgnoreCase))
                {
                    stack.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>把标签与 style 转成 Markdown 记号状态</summary>
        private static void ApplySpanStyle(string attrs, string tag, SpanState st)
        {
            // b/strong, i/em and u set their flag and return without reading a style attribute.
            // All other known tags are interpreted through their style only.
            if (tag == "b" || tag == "strong") { st.Bold = true; return; }
            if (tag == "i" || tag == "em") { st.Italic = true; return; }
            if (tag == "u") { st.Underline = true; return; }

            string style = GetAttr(attrs, "style");
            if (string.IsNullOrEmpty(style)) return;

            // 去掉空白再匹配（如 "font-style: italic"）
            style = Regex.Replace(style, @"\s+", "");

            // 公式文字颜色
            if (style.IndexOf("7C4D03", StringComparison.OrdinalIgnoreCase) >= 0)
            { st.Latex = true; return; }

            // These substring checks run on the style with all whitespace removed, so
            // "font-weight: bold" matches too.
            if (style.IndexOf("font-weight:bold", StringComparison.OrdinalIgnoreCase) >= 0) st.Bold = true;
            if (style.IndexOf("font-style:italic", StringComparison.OrdinalIgnoreCase) >= 0) st.Italic = true;
            if (style.IndexOf("line-through", StringComparison.OrdinalIgnoreCase) >= 0) st.Strike = true;

            // The monospace test that follows returns early, so a background inside a monospace
            // style never becomes a "==" highlight.
            if (style.IndexOf("underline", StringComparison.OrdinalIgnoreCase) >= 0) st.Underline = true;

            // 等宽：Consolas / Courier / #EFEFEF，或同时带字体与背景
            if (style.IndexOf("Consolas", StringComparison.OrdinalIgnoreCase) >= 0
                || style.IndexOf("Courier", StringComparison.OrdinalIgnoreCase) >= 0
                || style.IndexOf("#EFEFEF", StringComparison.OrdinalIgnoreCase) >= 0
                || (style.IndexOf("font-family:", StringComparison.OrdinalIgnoreCase) >= 0
                    && style.IndexOf("background:", StringComparison.OrdinalIgnoreCase) >= 0))
            { st.Mono = true; return; }

            // 背景高亮
            if (style.IndexOf("background:", StringComparison.OrdinalIgnoreCase) >= 0) st.High = true;
        }

        /// <summary>从属性串中取指定属性的值；没有时返回 null</summary>
        private static string GetAttr(string attrs, string name)
        {
            // Each name runs up to '=' or whitespace, and the value is either quoted or bare; a
            // name without a value reads as "". The first case-insensitive match wins, so `href='a
            // b' style=x` gives "a b" for href.
            if (string.IsNullOrEmpty(attrs)) return null;

            int i = 0;
            while (i < attrs.Length)
            {
                while (i < attrs.Length && char.IsWhiteSpace(attrs[i])) i++;
                int nameStart = i;
                while (i < attrs.Length && attrs[i] != '=' && !char.IsWhiteSpace(attrs[i])) i++;
                string attrName = attrs.Substring(nameStart, i - nameStart);

                while (i < attrs.Length && char.IsWhiteSpace(attrs[i])) i++;
                string attrValue = "";
                if (i < attrs.Length && attrs[i] == '=')
                {
                    i++;
                    while (i < attrs.Length && char.IsWhiteSpace(attrs[i])) i++;
                    if (i < attrs.Length && (attrs[i] == '"' || attrs[i] == '\''))
                    {
                        char q = attrs[i];
                        i++;
                        int vs = i;
                        while (i < attrs.Length && attrs[i] != q) i++;
                        attrValue = attrs.Substring(vs, i - vs);
                        // An unterminated quote takes the rest of the string as the value.
                        if (i < attrs.Length) i++;
                    }
                    else
                    {
                        int vs = i;
                        while (i < attrs.Length && !char.IsWhiteSpace(attrs[i])) i++;
                        attrValue = attrs.Substring(vs, i - vs);
                    }
                }

                if (string.Equals(attrName, name, StringComparison.OrdinalIgnoreCase))
                    return attrValue;
            }
            return null;
        }

        /// <summary>
        /// 解析一个 HTML 标签。返回 false 表示不成标签，按自由文本原样保留。
        /// 引号内的 '>' 不算标签结束。
        /// </summary>
        private static bool TryParseTag(string s, int start, out int end, out string name, out string attrs, out bool closing, out bool selfClose)
        {
            // A name needs at least one letter, digit, ':' or '-' right after '<' or "</", so "<
            // b>" is not a tag. Quoted text may contain '>', and without a closing '>' false is
            // returned.
            end = -1; name = null; attrs = null; closing = false; selfClose = false;
            int i = start + 1;
            if (i >= s.Length) return false;
            if (s[i] == '/') { closing = true; i++; }

            int nameStart = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == ':' || s[i] == '-')) i++;
            if (i == nameStart) return false;
            name = s.Substring(nameStart, i - nameStart);

            int attrStart = i;
            bool inStr = false;
            char quote = '\0';
            while (i < s.Length)
            {
                char c = s[i];
                if (inStr) { if (c == quote) inStr = false; i++; continue; }
                if (c == '"' || c == '\'') { inStr = true; quote = c; i++; continue; }
                if (c == '>') break;
                i++;
            }
            if (i >= s.Length) return false;

            attrs = s.Substring(attrStart, i - attrStart);
            // A trailing slash is removed from the attributes: "<br/>" gives empty attributes, and
            // "<br />" gives a single space.
            if (attrs.EndsWith("/")) { selfClose = true; attrs = attrs.Substring(0, attrs.Length - 1); }
            end = i;
            return true;
        }

        internal static string DecodeEntities(string s)
        {
            // Handles six named entities plus decimal and hexadecimal numeric ones. Unknown names
            // such as "&copy;" and a '&' without a nearby ';' are kept literally.
            if (s.IndexOf('&') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            int p = 0;
            while (p < s.Length)
            {
                if (s[p] != '&') { sb.Append(s[p]); p++; continue; }
                int semi = s.IndexOf(';', p + 1);
                // The ';' must come within 10 characters of the '&', which allows names of up to 9
                // characters.
                if (semi > p && semi - p <= 10)
                {
                    string ent = s.Substring(p + 1, semi - p - 1);
                    bool decoded = true;
                    switch (ent)
                    {
                        case "quot": sb.Append('"'); break;
                        case "apos": sb.Append('\''); break;
                        case "amp": sb.Append('&'); break;
                        case "lt": sb.Append('<'); break;
                        case "gt": sb.Append('>'); break;
                        case "nbsp": sb.Append('\u00A0'); break;
                        default:
                            decoded = false;
                            // 数字实体（十进制 / 十六进制）
                            if (ent.Length > 1 && ent[0] == '#')
                            {
                                try
                                {
                                    int code = ent.Length > 2 && (ent[1] == 'x' || ent[1] == 'X')
                                        ? Convert.ToInt32(ent.Substring(2), 16) : Convert.ToInt32(ent.Substring(1));
                                    // Zero, values above U+10FFFF and unparsable numbers keep the
                                    // entity literal. Surrogate values make ConvertFromUtf32
                                    // throw, and the empty catch gives the same literal result.
                                    // "&#x4E2D;" and "&#20013;" both become one character.
                                    if (code > 0 && code <= 0x10FFFF) { sb.Append(char.ConvertFromUtf32(code)); decoded = true; }
                                }
                                catch { }
                            }
                            break;
                    }
                    if (decoded) { p = semi + 1; continue; }
                }
                // On a failed decode only the '&' is copied, and scanning resumes at the next
                // character, so the rest of the entity is copied as plain text.
                sb.Append(s[p]);
                p++;
            }
            return sb.ToString();
        }
    }
}
