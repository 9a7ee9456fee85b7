/*
 * Renders Markdown source lines already on a OneNote page into formatted content, re-applies the
 * current theme to previously rendered content, and writes new Markdown into pages: importing a
 * file, inserting at the cursor, appending, replacing the body, replacing a selection, and setting
 * the title. Each operation loads page XML through the app, edits the XmlDocument in memory, and
 * marks every Outline it changed with a private notemark-touched attribute. BuildUpdateXml then
 * copies only the marked Outlines, plus the page's TagDef and QuickStyleDef elements, strips the
 * marker and submits the result with UpdatePageContentWithRetry. RethemeKeys is shared
 * process-wide; it remembers per page the theme fingerprint of the last full retheme so later
 * refreshes with an unchanged theme skip the whole-page steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using NoteMark.Engine;
using NoteMark.Util;

namespace NoteMark.Engine {
    public static partial class PageOps {
        /// <summary>
        /// Names of one:Meta entries kept on OEs; MetaType values tested in this file include
        /// quote, details, code, latex, diagram, table and hr.
        /// </summary>
        public const string MetaType = "notemark:type";
        public const string MetaLang = "notemark:lang";
        public const string MetaCaret = "notemark:caret";
        /// <summary>
        /// Source marks have the form "kind:hash" (see SourceMarkFor); IsFenceSourceMark matches by
        /// ordinal prefix, so any kind beginning with "fence" counts as a fence.
        /// </summary>
        public const string SourceMarkLine = "line";
        public const string SourceMarkFence = "fence";
        /// <summary>
        /// Applied to every regex field below: matching ignores case and the patterns are compiled
        /// once per process.
        /// </summary>
        private const RegexOptions RxHot = RegexOptions.IgnoreCase | RegexOptions.Compiled;

        /// <summary>
        /// Win32 keyboard imports: keybd_event with KEYEVENTF_KEYUP sends a key release, and
        /// MapVirtualKey with MAPVK_VK_TO_VSC translates a virtual-key code such as VK_HOME to its
        /// scan code.
        /// </summary>
        [DllImport("user32.dll")] static extern void keybd_event(
            byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);
        [DllImport("user32.dll")] static extern uint MapVirtualKey(uint uCode, uint uMapType);
        const byte VK_HOME = 0x24;
        const uint KEYEVENTF_KEYUP = 0x0002, MAPVK_VK_TO_VSC = 0;

        private const string CodeHashVersion = "hl3";
        /// <summary>
        /// 32 MiB, i.e. 33,554,432 bytes; ImportMarkdown compares the file length against it before
        /// reading, so oversized files are rejected without being loaded.
        /// </summary>
        const long MaxImportBytes = 32L * 1024 * 1024;
        /// <summary>
        /// Limit on the UTF-16 character count of the outgoing update XML (12,582,912 chars), not
        /// its byte size; BuildUpdateXml divides it back down to show "12" in its error message.
        /// </summary>
        const int MaxSubmitChars = 12 * 1024 * 1024;

        /// <summary>
        /// Null returns false rather than throwing; "fence:…" passes, "line:…" does not.
        /// </summary>
        private static bool IsFenceSourceMark(string mark) {
            return mark != null && mark.StartsWith(SourceMarkFence, StringComparison.Ordinal);
        }

        // 源记录哈希改用确定性 FNV-1a（string.GetHashCode 跨进程随机化）
        private static string SourceTextHash(string text) {
            // Standard 64-bit FNV-1a: start at the offset basis, then for each UTF-16 char XOR it
            // in and multiply by the FNV prime, wrapping mod 2^64 under unchecked. Whole 16-bit
            // chars are XORed, not bytes, so non-ASCII text hashes differently from byte-wise FNV.
            // Null hashes like empty; the result is always 16 lowercase, zero-padded hex digits.
            unchecked {
                ulong h = 14695981039346656037UL;
                string s = text ?? "";
                for (int i = 0; i < s.Length; i++) {
                    h ^= s[i];
                    h *= 1099511628211UL;
                }
                return h.ToString("x16");
            }
        }

        /// <summary>
        /// Result is the kind, a colon and the 16-digit hash, e.g. "line:" followed by the hash of
        /// that line; SourceMarkHash takes the hash back out.
        /// </summary>
        private static string SourceMarkFor(string kind, string line) {
            return kind + ":" + SourceTextHash(line);
        }

        /// <summary>
        /// Returns everything after the first colon, or null when there is no colon or nothing
        /// follows it: "fence:00ab" gives "00ab", "line:" and "abc" give null.
        /// </summary>
        private static string SourceMarkHash(string mark) {
            if (mark == null) return null;
            int idx = mark.IndexOf(':');
            if (idx < 0 || idx + 1 >= mark.Length) return null;
            return mark.Substring(idx + 1);
        }

        // 代码区主题刷新可跳过（幂等）判定
        private static bool IsRethemeFresh(string pageId, string key) {
            // True only for a non-empty page ID whose stored key equals this key ordinally;
            // RememberRetheme never stores null, so a null key is never fresh.
            string last;
            return !string.IsNullOrEmpty(pageId)
                && RethemeKeys.TryGetValue(pageId, out last)
                && string.Equals(last, key, StringComparison.Ordinal);
        }

        /// <summary>
        /// An empty page ID or null key is ignored; otherwise the last write for a page wins.
        /// </summary>
        private static void RememberRetheme(string pageId, string key) {
            if (!string.IsNullOrEmpty(pageId) && key != null) RethemeKeys[pageId] = key;
        }

        // 读改过程中页面被其它客户端修改的探测：OneNote 每次内容变更都会
        // 更新 Page 元素的 lastModifiedTime
        private static string PageStamp(XmlDocument doc) {
            // Null for a null document or missing root; an absent attribute yields an empty
            // string, which RenderPending treats as having no baseline.
            XmlElement root = doc != null ? doc.DocumentElement : null;
            return root != null ? root.GetAttribute("lastModifiedTime") : null;
        }

        // 渲染前用户光标所在 OE 的 objectID
        private static string SelectedOeId(XmlDocument doc) {
            // Null when no OE is selected or the selected OE has no objectID, so callers never
            // navigate to an empty ID.
            XmlElement oe = FindSelectedOe(doc);
            if (oe == null) return null;
            string id = oe.GetAttribute("objectID");
            return !string.IsNullOrEmpty(id) ? id : null;
        }

        /// <summary>公共便捷方法：加载页面、渲染待办并提交（带重试）。返回渲染出的项数。</summary>
        public static int RenderPending(OneNote.Interop.OneNoteApp app, string pageId, bool refreshCodeAreas) {
            // Convenience overload that discards the caret-restored flag.
            bool restored;
            return RenderPending(app, pageId, refreshCodeAreas, out restored);
        }

        /// <summary>渲染待办；caretRestored 表示是否已恢复光标导航。</summary>
        public static int RenderPending(OneNote.Interop.OneNoteApp app, string pageId, bool refreshCodeAreas, out bool caretRestored) {
            caretRestored = false;
            // piSelection is requested so selection attributes are present for SelectedOeId; the
            // later freshness re-read only needs piBasic.
            string xml = app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piSelection);
            XmlDocument doc = PageXml.Load(xml);
            ThemeConfig theme = ThemeConfig.LoadDefault();
            string key = null;
            bool fullRetheme = false;
            // Only when code areas are refreshed: if the theme's current fingerprint no longer
            // matches the one recorded when it was loaded, the cached theme is dropped and
            // reloaded before its fingerprint becomes the retheme key.
            if (refreshCodeAreas) {
                if (theme != null && !string.Equals(theme.Fingerprint(), theme.LoadedFingerprint, StringComparison.Ordinal)) {
                    ThemeConfig.InvalidateCache();
                    theme = ThemeConfig.LoadDefault();
                }
                // With no theme the key is "". First refresh of a page has no stored key, so
                // fullRetheme is true; a second refresh with the same fingerprint gets false and
                // skips the whole-page retheme steps.
                key = theme != null ? theme.Fingerprint() : "";
                fullRetheme = !IsRethemeFresh(pageId, key);
            }

            string oldStamp = PageStamp(doc);              // 读入时的页面戳（读改竞态探测基线）
            string caretOe = SelectedOeId(doc);            // 用户渲染前的光标位置
            StyleSet styles;
            int n = RenderPendingInDocument(doc, refreshCodeAreas, theme, null, fullRetheme, out styles);
            // Re-reading happens only when something changed and a stamp was captured. If the
            // stamps differ, the first pass's edits are abandoned with the old document and the
            // render is rerun on the fresh copy; the stamp is not checked a second time.
            if (n > 0 && !string.IsNullOrEmpty(oldStamp)) {
                // 读改之间页面若被其它客户端改过（共享笔记本），
                // 基线应来自当前内容而非读入时的过期快照
                XmlDocument latest = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
                if (!string.Equals(PageStamp(latest), oldStamp, StringComparison.Ordinal)) {
                    // 直接复用已加载的 theme / fullRetheme
                    NoteMark.Util.Log.Info("F5: 渲染期间页面已变化，基于最新内容重新渲染");
                    doc = latest;
                    n = RenderPendingInDocument(doc, refreshCodeAreas, theme, null, fullRetheme, out styles);
                }
            }
            // With nothing changed the page is not written, but the key is still recorded so the
            // next refresh with this theme takes the cheaper path.
            if (n == 0) {
                // 无待渲染：不重写页面
                if (fullRetheme) RememberRetheme(pageId, key);
                return 0;
            }

            // Only Outlines marked during rendering are submitted, so untouched Outlines are left
            // out of the update.
            List<XmlElement> touched = GetTouchedOutlines(doc);
            StripSelectionAttrs(touched);
            string updateXml = BuildUpdateXml(doc, touched, styles);
            app.UpdatePageContentWithRetry(updateXml, 2);
            // Recorded only after the update call returns; if it throws, no key is stored and the
            // next refresh repeats the full retheme.
            if (fullRetheme) RememberRetheme(pageId, key);

            // 恢复光标：按渲染前记录的 objectID 导航
            if (!string.IsNullOrEmpty(caretOe)) {
                try {
                    app.NavigateTo(pageId, caretOe, false);
                    caretRestored = true;
                } catch (Exception e) {
                    NoteMark.Util.Log.Error(e, "F5 渲染后恢复光标失败");
                }
            }

            return n;
        }


        /// <summary>
        /// Every RenderPendingInDocument overload ends in the six-parameter one; those that omit
        /// fullRetheme pass true, so callers without a key always get the full retheme.
        /// </summary>
        public static int RenderPendingInDocument(XmlDocument doc, bool refreshCodeAreas) {
            StyleSet st;
            return RenderPendingInDocument(doc, refreshCodeAreas, out st);
        }

        public static int RenderPendingInDocument(XmlDocument doc, bool refreshCodeAreas, ThemeConfig theme, DiagramRenderer diagrams) {
            StyleSet st;
            return RenderPendingInDocument(doc, refreshCodeAreas, theme, diagrams, out st);
        }

        // 在指定页面内容 XML 上执行一遍渲染，不进行 OneNote API 调用。
        public static int RenderPendingInDocument(XmlDocument doc, bool refreshCodeAreas, out StyleSet styles) {
            return RenderPendingInDocument(doc, refreshCodeAreas, null, null, out styles);
        }

        /// <summary>
        /// A null theme is later replaced by ThemeConfig.LoadDefault and null diagrams by a new
        /// DiagramRenderer.
        /// </summary>
        public static int RenderPendingInDocument(XmlDocument doc, bool refreshCodeAreas, ThemeConfig theme, DiagramRenderer diagrams, out StyleSet styles) {
            return RenderPendingInDocument(doc, refreshCodeAreas, theme, diagrams, true, out styles);
        }

        // fullRetheme=false 时跳过 RefreshOldDetails / RethemeDocument /
        // RefreshLatexAreaTheme / RefreshDiagramAreas 等全页重主题步骤。
        public static int RenderPendingInDocument(XmlDocument doc, bool refreshCodeAreas, ThemeConfig theme, DiagramRenderer diagrams, bool fullRetheme, out StyleSet styles) {
            // Works only on the in-memory document. The returned number sums rendered lines,
            // changed outlines, upgraded tables and moved tasks, so callers should only test it
            // for zero versus non-zero.
            int n = 0;
            XmlNamespaceManager nsm = PageXml.Nsm(doc);

            // One context is shared by every step below, so images and diagrams from the whole
            // page go through the same collector and renderer.
            ImageCollector images = new ImageCollector(doc);
            RenderCtx renderCtx = new RenderCtx();
            renderCtx.Theme = theme ?? ThemeConfig.LoadDefault();
            renderCtx.Diagrams = diagrams ?? new DiagramRenderer();
            renderCtx.Images = images;
            // The style set receives the theme's text style, which is null when there is no theme
            // or it carries no style.
            styles = new StyleSet(doc, renderCtx.Theme != null ? renderCtx.Theme.Style : null);

            // First pass: source-view Outlines are skipped; RenderLineRun handles the Outline's
            // top-level lines and RenderNestedSourceLines the lines inside child OEChildren.
            foreach (XmlElement outline in doc.SelectNodes("//one:Outline", nsm)) {
                if (IsSourceView(outline)) continue;
                XmlElement children = outline.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                if (children == null) continue;

                n += RenderLineRun(children, styles, renderCtx);

                // 也处理被嵌入的源文本子项
                n += RenderNestedSourceLines(children, styles, renderCtx);
            }

            if (refreshCodeAreas) {

                // 先刷新旧样式的 details 占位，再按当前主题重渲染整页
                if (fullRetheme) {
                    // Old details tables are replaced before RethemeDocument runs, so the freshly
                    // rendered replacements are themed in the same pass.
                    n += RefreshOldDetails(doc, styles, renderCtx);
                    n += RethemeDocument(doc, styles, renderCtx.Theme);
                }

                // RefreshCodeArea runs on every refresh and receives fullRetheme itself; LaTeX and
                // diagram areas are refreshed only on a full retheme. Each changed Outline adds
                // one to n, however many areas changed inside it.
                foreach (XmlElement outline in doc.SelectNodes("//one:Outline", nsm)) {
                    if (IsSourceView(outline)) continue;
                    bool touchedOutline = RefreshCodeArea(doc, outline, fullRetheme, renderCtx.Theme);
                    if (fullRetheme) {
                        touchedOutline |= RefreshLatexAreaTheme(outline, renderCtx.Theme, nsm);
                        touchedOutline |= RefreshDiagramAreas(outline, renderCtx, nsm);
                    }
                    if (touchedOutline) {
                        outline.SetAttribute("notemark-touched", "1");
                        n++;
                    }
                }
            }

            // Runs on every code-area refresh, including the cheaper non-full path.
            if (refreshCodeAreas) {
                n += UpgradeLegacyQuoteTables(doc, styles, renderCtx);
            }

            // Runs even when refreshCodeAreas is false, so every render also nests top-level to-do
            // items.
            n += IndentTopLevelTasks(doc);

            return n;
        }

        // 旧版多列引用表格：按源码重新渲染为当前的引用形式。
        private static int UpgradeLegacyQuoteTables(XmlDocument doc, StyleSet styles, RenderCtx ctx) {
            // Upgrades a quote OE only when it has a direct Table with more than one column, a
            // non-empty notemark:src, source that parses to exactly one QuoteBlock, and an
            // OEChildren parent. A two-column quote table qualifies; a single-column one is
            // skipped.
            int n = 0;
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            List<XmlElement> oes = new List<XmlElement>();
            // The OEs are snapshotted into a list first because RenderBlockInPlace replaces nodes
            // while the loop runs.
            foreach (XmlElement oe in doc.SelectNodes("//one:OE", nsm)) oes.Add(oe);
            foreach (XmlElement oeTable in oes) {
                if (PageXml.GetMeta(oeTable, MetaType) != "quote") continue;
                XmlElement tbl = oeTable.SelectSingleNode("one:Table", nsm) as XmlElement;
                if (tbl == null) continue;
                if (tbl.SelectNodes("one:Columns/one:Column", nsm).Count <= 1) continue;
                string raw = PageXml.DecodeMeta(PageXml.GetMeta(oeTable, "notemark:src"));
                if (string.IsNullOrEmpty(raw)) continue;
                var parsed = MarkdownParser.ParseDocument(raw, false);
                if (parsed.Count != 1 || !(parsed[0] is QuoteBlock)) continue;
                XmlElement parent = oeTable.ParentNode as XmlElement;
                if (parent == null || parent.LocalName != "OEChildren") continue;
                // The parent OEChildren is marked only when the in-place render reports success,
                // so failed upgrades leave the Outline unsubmitted.
                if (RenderBlockInPlace(parent, oeTable, parsed[0], styles, ctx, raw)) {
                    MarkTouched(parent);
                    n++;
                }
            }
            return n;
        }

        // 旧版渲染的 `<details>` 表格（单元格内含 `▶`）：按源码重新渲染并就地替换。
        private static int RefreshOldDetails(XmlDocument doc, StyleSet styles, RenderCtx ctx) {
            // Runs in two phases: collect details OEs whose first cell's first OE text contains ▶,
            // then re-render each from notemark:src. Collecting first keeps the replacements from
            // disturbing the XPath scan.
            int n = 0;
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            List<XmlElement> targets = new List<XmlElement>();
            foreach (XmlElement oe in doc.SelectNodes("//one:OE", nsm)) {
                if (PageXml.GetMeta(oe, MetaType) != "details") continue;
                XmlElement cell = oe.SelectSingleNode("one:Table/one:Row/one:Cell/one:OEChildren/one:OE", nsm) as XmlElement;
                if (cell == null) continue;
                if ((PageXml.TextOf(cell) ?? "").IndexOf('▶') >= 0) targets.Add(oe);
            }
            foreach (XmlElement target in targets) {
                string raw = PageXml.DecodeMeta(PageXml.GetMeta(target, "notemark:src"));
                if (string.IsNullOrEmpty(raw)) continue;
                var parsed = MarkdownParser.ParseDocument(raw);
                // The source must parse to exactly one DetailsBlock and render to exactly one
                // element; anything else leaves the old table as it is.
                if (parsed.Count != 1 || !(parsed[0] is DetailsBlock)) continue;
                OneNoteRenderer ren = new OneNoteRenderer(doc, styles, ctx.Images, ctx.Theme, ctx.Diagrams);
                List<XmlElement> rendered = ren.RenderBlocks(parsed);
                if (rendered.Count != 1) continue;
                CopyObjectId(rendered[0], target);
                XmlNode parentNode = target.ParentNode;
                if (parentNode == null) continue;
                parentNode.ReplaceChild(rendered[0], target);
                // The Outline is looked up after ReplaceChild, because only then is the rendered
                // element inside the page tree.
                XmlElement touched = rendered[0].SelectSingleNode("ancestor::one:Outline", nsm) as XmlElement;
                if (touched != null) touched.SetAttribute("notemark-touched", "1");
                n++;
            }
            return n;
        }

        private static int IndentTopLevelTasks(XmlDocument doc) {
            return IndentTopLevelTasks(doc, null);
        }

        /// <summary>
        /// Does nothing when the page has no to-do TagDef. With only null, every Outline is a
        /// candidate; otherwise just the given ones. Detached Outlines and source views are
        /// skipped. n counts both stripped to-do prefixes and tasks moved under a parent line.
        /// </summary>
        private static int IndentTopLevelTasks(XmlDocument doc, List<XmlElement> only) {
            if (!HasTodoTagDef(doc)) return 0;
            int n = 0;
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            List<XmlElement> candidates = only;
            if (candidates == null) {
                candidates = new List<XmlElement>();
                foreach (XmlElement outline in doc.SelectNodes("//one:Outline", nsm)) candidates.Add(outline);
            }
            foreach (XmlElement outline in candidates) {
                if (outline == null || outline.ParentNode == null || IsSourceView(outline)) continue;
                XmlElement children = outline.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                if (children == null) continue;
                // Prefix stripping looks at OEs at any depth, while the nesting below only looks
                // at direct children of the Outline.
                foreach (XmlElement oe in children.SelectNodes(".//one:OE", nsm)) {
                    if (PageXml.HasTodoTag(oe) && PageXml.StripTodoPrefix(oe)) {
                        outline.SetAttribute("notemark-touched", "1");
                        n++;
                    }
                }
                // 顶层待办项：挂到前一个文本行之下
                List<XmlNode> items = new List<XmlNode>();
                // Children are snapshotted because NestTaskRun moves to-do OEs out of this
                // OEChildren.
                foreach (XmlNode node in children.ChildNodes) items.Add(node);
                XmlElement prev = null;
                List<XmlElement> run = new List<XmlElement>();
                // prev is the last plain text line. Area lines reset it, so tasks after a code or
                // similar area are not attached above it; list lines leave it alone. Example: A,
                // task1, task2, B, task3 puts task1 and task2 under A and task3 under B, while
                // tasks before any plain line stay top level.
                foreach (XmlNode node in items) {
                    XmlElement oe = node as XmlElement;
                    if (oe == null || oe.LocalName != "OE") continue;
                    if (PageXml.HasTodoTag(oe)) {
                        run.Add(oe);
                        continue;
                    }
                    if (run.Count > 0) {
                        n += NestTaskRun(outline, prev, run, nsm);
                        run.Clear();
                    }
                    if (IsAreaLine(oe)) prev = null;
                    else if (!IsTextListLine(oe)) prev = oe;
                }
                if (run.Count > 0) n += NestTaskRun(outline, prev, run, nsm);
            }
            return n;
        }

        /// <summary>
        /// Only direct TagDef children of the page root are checked; the first one
        /// PageXml.IsTodoTagDef accepts ends the search.
        /// </summary>
        private static bool HasTodoTagDef(XmlDocument doc) {
            XmlElement root = doc != null ? doc.DocumentElement : null;
            if (root == null) return false;
            foreach (XmlElement td in root.SelectNodes("one:TagDef", PageXml.Nsm(doc))) {
                if (PageXml.IsTodoTagDef(td)) return true;
            }
            return false;
        }

        // run 内待办项降级挂到紧邻的上一个文本行名下的子层
        private static int NestTaskRun(XmlElement outline, XmlElement prev, List<XmlElement> run, XmlNamespaceManager nsm) {
            // Returns 0 and moves nothing when there is no preceding line. Tasks are appended
            // after any existing children of prev, keeping their original order, and the count
            // moved is returned.
            if (prev == null || run.Count == 0) return 0;
            XmlDocument doc = prev.OwnerDocument;
            XmlElement childrenEl = prev.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
            if (childrenEl == null) {
                childrenEl = PageXml.El(doc, "OEChildren");
                prev.AppendChild(childrenEl);
            }
            foreach (XmlElement e in run) {
                if (e.ParentNode != null) e.ParentNode.RemoveChild(e); // 从原父层摘除
                childrenEl.AppendChild(e);
            }
            outline.SetAttribute("notemark-touched", "1");
            return run.Count;
        }

        // 渲染嵌套在子层 OEChildren 中的源文本行（递归）
        private static int RenderNestedSourceLines(XmlElement children, StyleSet styles, RenderCtx ctx) {
            // For each OE, only its first OEChildren is examined. Lines are snapshotted because
            // rendering replaces them in place; blank source lines are skipped. Recursion runs
            // after rendering, so levels below, including ones produced by rendering, are also
            // visited, and depth follows the nesting depth.
            int n = 0;
            foreach (object node in children.ChildNodes) {
                XmlElement oe = node as XmlElement;
                if (oe == null || oe.LocalName != "OE") continue;
                XmlElement sub = null;
                foreach (object child in oe.ChildNodes) {
                    XmlElement el = child as XmlElement;
                    if (el != null && el.LocalName == "OEChildren") {
                        sub = el;
                        break;
                    }
                }
                if (sub == null) continue;
                List<XmlElement> lines = new List<XmlElement>();
                foreach (object child in sub.ChildNodes) {
                    XmlElement el = child as XmlElement;
                    if (el != null && el.LocalName == "OE") lines.Add(el);
                }
                foreach (XmlElement line in lines) {
                    if (!IsSourceLineOe(line)) continue;
                    string text = SourceLineText(line) ?? "";
                    if (text.Trim().Length == 0) continue;
                    Block block = MarkdownParser.ParseSingleLine(text, false);
                    // A line counts only when it parses as a single block and renders in place;
                    // the sub-level is then marked so its Outline is submitted.
                    if (block != null && RenderBlockInPlace(sub, line, block, styles, ctx, text)) {
                        MarkTouched(sub);
                        n++;
                    }
                }
                n += RenderNestedSourceLines(sub, styles, ctx);
            }
            return n;
        }

        private static int RethemeDocument(XmlDocument doc, StyleSet styles, ThemeConfig theme) {
            // n starts with the number of style definitions StyleSet updated in place.
            int n = styles != null ? styles.UpdateExistingDefs() : 0;
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            var ctx = new RethemeCtx();
            // Without a theme the quote, header and width values fall back to the literals here,
            // and the code fields stay null with HasCodeTheme false.
            ctx.QuoteBg = theme != null ? theme.QuoteBg("#F1F1F1") : "#F1F1F1";
            ctx.QuoteBorder = CssVal.SafeColor(theme != null ? theme.GetVar("--quote-border", null) : null, "#D0D0D0");
            ctx.HeadBg = theme != null ? theme.TableHeaderBg("#EDEDED") : "#EDEDED";
            ctx.WidthPt = theme != null ? theme.TableWidthPt(620.0) : 620.0;
            ctx.HasCodeTheme = theme != null;
            ctx.CodeFont = theme != null ? theme.CodeFont("Consolas") : null;
            ctx.CodeBg = theme != null ? theme.CodeBg("#EFEFEF") : null;
            ctx.CodeFg = theme != null ? theme.CodeFg("#1F1F1F") : null;
            // Text theming is enabled only when both the theme style and the style set exist;
            // otherwise RethemeWalk leaves fonts and colours alone and only adjusts spacing.
            if (theme != null && theme.Style != null && styles != null) {
                TyporaStyle ts = theme.Style;
                ctx.HasTextTheme = true;
                ctx.BodyFont = ts.BaseFont;
                ctx.BodyColor = ts.BaseColor;
                ctx.QuoteColor = theme.QuoteFg(null);
                // Quote text falls back to the body colour when the theme gives no quote
                // foreground.
                if (string.IsNullOrEmpty(ctx.QuoteColor)) ctx.QuoteColor = ts.BaseColor;
                ctx.HeadFg = theme.TableHeaderFg(null);
                // Index 0..5 corresponds to h1..h6; for example h3 fills slot 2.
                for (int idx = 0; idx < 6; idx++) {
                    string f, s, c;
                    bool? bold;
                    styles.HeadingStyle("h" + (idx + 1), out f, out s, out c, out bold);
                    ctx.HeadFonts[idx] = f;
                    ctx.HeadSizes[idx] = s;
                    ctx.HeadColors[idx] = c;
                }
            }
            ctx.Theme = theme;
            ctx.BodyPt = BodyFontPt(theme);
            ctx.LineSpacing = theme != null ? theme.LineSpacingPtFor(ctx.BodyPt) : null;
            for (int idx = 0; idx < 6; idx++) {
                string before, after;
                // Heading spacing comes from StyleSet, independent of the theme; when it reports
                // no value the slot stays null and SetOeSpace leaves that attribute untouched.
                if (StyleSet.HeadingSpace("h" + (idx + 1), out before, out after)) {
                    ctx.HeadSpaceBefore[idx] = before;
                    ctx.HeadSpaceAfter[idx] = after;
                }
            }

            // Source-view Outlines are rethemed by RethemeSourceOutline; all others are walked
            // with the Outline's own type as the inherited context.
            foreach (XmlElement outline in doc.SelectNodes("//one:Outline", nsm)) {
                if (IsSourceView(outline)) {
                    if (RethemeSourceOutline(outline, theme, nsm)) {
                        outline.SetAttribute("notemark-touched", "1");
                        n++;
                    }
                    continue;
                }
                XmlElement children = outline.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                if (children == null) continue;
                if (RethemeWalk(children, PageXml.GetMeta(outline, MetaType), false, null, ctx, nsm)) {
                    outline.SetAttribute("notemark-touched", "1");
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// An OE is a quote host only if it has a direct Table and either it or its enclosing
        /// Outline carries the quote type.
        /// </summary>
        private static bool IsQuoteHost(XmlElement oe) {
            if (oe == null) return false;
            XmlNamespaceManager nsm = PageXml.Nsm(oe.OwnerDocument);
            if (oe.SelectSingleNode("one:Table", nsm) == null) return false;
            if (PageXml.GetMeta(oe, MetaType) == "quote") return true;
            XmlElement outline = AncestorOutline(oe);
            return outline != null && PageXml.GetMeta(outline, MetaType) == "quote";
        }

        /// <summary>
        /// Starts at oe itself and climbs the ancestors, returning the nearest quote host or null.
        /// </summary>
        private static XmlElement QuoteHostOf(XmlElement oe) {
            XmlElement cur = oe;
            while (cur != null) {
                if (cur.LocalName == "OE" && IsQuoteHost(cur)) return cur;
                cur = cur.ParentNode as XmlElement;
            }
            return null;
        }

        // 嵌套引用表格：单列，且每个单元格都有底色
        private static bool IsNestedQuoteTable(XmlElement table, XmlNamespaceManager nsm) {
            // Requires exactly one column, at least one cell, and a non-empty shadingColor on
            // every cell: one column with three shaded rows passes, and a single unshaded cell
            // fails it.
            if (table.SelectNodes("one:Columns/one:Column", nsm).Count != 1) return false;
            XmlNodeList cells = table.SelectNodes("one:Row/one:Cell", nsm);
            if (cells.Count == 0) return false;
            foreach (XmlElement c in cells) {
                if (string.IsNullOrEmpty(c.GetAttribute("shadingColor"))) return false;
            }
            return true;
        }

        // colorOverride 非空时（表头行）正文统一该颜色
        private static bool RethemeWalk(XmlElement container, string ctxType, bool inQuote, string colorOverride, RethemeCtx ctx, XmlNamespaceManager nsm, bool spacing = true) {
            // Returns true if any attribute changed. ctxType is inherited from the enclosing
            // Outline or block, inQuote selects the quote text colour, colorOverride wins over
            // both, and spacing=false stops paragraph spacing inside table cells.
            bool changed = false;
            foreach (var lr in container.ChildNodes) {
                XmlElement oe = lr as XmlElement;
                if (oe == null || oe.LocalName != "OE") continue;
                // Lines carrying notemark:cid are skipped entirely, including their children.
                if (PageXml.GetMeta(oe, "notemark:cid") != null) continue;
                if (IsSourceLineOe(oe)) continue; // 源码行归 RethemeSourceOutline
                string type = PageXml.GetMeta(oe, MetaType);
                string effType = type != null ? type : ctxType;
                // 无类型标记且不含表格/图片的行不沿用父类型
                bool freeTable = type == null && (effType == "code" || effType == "latex" || effType == "diagram");
                if (freeTable && oe.SelectSingleNode("one:Table|one:Image", nsm) == null) effType = null;
                // Code, LaTeX and diagram blocks only get block spacing; their content is not
                // rethemed here and they are not descended into.
                if (effType == "code" || effType == "latex" || effType == "diagram") {
                    changed |= SetOeSpace(oe, ThemeConfig.BlockSpacePt, ThemeConfig.BlockSpacePt, null);
                    continue;
                }
                // Untyped container OEs pass through: their children are walked with no context
                // type and the same quote and colour state, and the container itself gets no
                // spacing.
                if (IsContainerOe(oe) && type == null) {
                    XmlElement oec = oe.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                    if (oec != null) changed |= RethemeWalk(oec, null, inQuote, colorOverride, ctx, nsm, spacing);
                    continue;
                }
                XmlElement subTable = oe.SelectSingleNode("one:Table", nsm) as XmlElement;
                if (subTable != null) {
                    // Quote and details tables get the theme width and quote shading on every
                    // cell; their cells are walked as quote content with any colour override
                    // cleared.
                    if (effType == "quote" || effType == "details") {
                        changed |= SetTableWidth(subTable, ctx.WidthPt, nsm);
                        foreach (XmlElement c in subTable.SelectNodes("one:Row/one:Cell", nsm))
                            changed |= SetCellShading(c, ctx.QuoteBg);
                        foreach (XmlElement oec in subTable.SelectNodes("one:Row/one:Cell/one:OEChildren", nsm))
                            changed |= RethemeWalk(oec, null, true, null, ctx, nsm);
                    } else if (effType == "table") {
                        // Row 0 is the header: its cells get the header shading and its text the
                        // header foreground. Other rows keep the incoming override. Cells are
                        // walked with spacing off.
                        XmlNodeList rows = subTable.SelectNodes("one:Row", nsm);
                        for (int ri = 0; ri < rows.Count; ri++) {
                            string co = null;
                            if (ri == 0) foreach (XmlElement c in rows[ri].SelectNodes("one:Cell", nsm))
                                changed |= SetCellShading(c, ctx.HeadBg);
                            co = ri == 0 ? ctx.HeadFg : colorOverride;
                            foreach (XmlElement oec in rows[ri].SelectNodes("one:Cell/one:OEChildren", nsm))
                                changed |= RethemeWalk(oec, null, inQuote, co, ctx, nsm, false);
                        }
                    } else if (inQuote && IsNestedQuoteTable(subTable, nsm)) {
                        // 引用框里的嵌套引用：铺引用底色
                        foreach (XmlElement c in subTable.SelectNodes("one:Row/one:Cell", nsm))
                            changed |= SetCellShading(c, ctx.QuoteBg);
                        foreach (XmlElement oec in subTable.SelectNodes("one:Row/one:Cell/one:OEChildren", nsm))
                            changed |= RethemeWalk(oec, null, true, null, ctx, nsm);
                    } else {
                        foreach (XmlElement oec in subTable.SelectNodes("one:Row/one:Cell/one:OEChildren", nsm))
                            changed |= RethemeWalk(oec, null, inQuote, colorOverride, ctx, nsm, false);
                    }
                    // Block spacing is applied only to typed quote, details and table hosts, after
                    // their contents are rethemed.
                    if ((effType == "quote" || effType == "details" || effType == "table")) changed |= SetOeSpace(oe, ThemeConfig.BlockSpacePt, ThemeConfig.BlockSpacePt, null);
                    continue;
                }
                string text = LineTextOf(oe);
                // A horizontal rule is recognised either by its text or by its type meta.
                bool isHr = MarkdownExporter.IsHr(text) || PageXml.GetMeta(oe, MetaType) == "hr";
                if (isHr) {
                    changed |= RefreshHrOe(oe, ctx);
                    continue;
                }
                // Fixed-tone lines keep their fonts and colours; they only receive paragraph
                // spacing after and line spacing based on their own font size, or the body size
                // when none is found.
                if (IsFixedToneLine(oe, text)) {
                    if (spacing && ctx.Theme != null)
                        changed |= SetOeSpace(oe, null, ThemeConfig.ParagraphSpacePt, ctx.Theme.LineSpacingPtFor(LineFontPt(oe) ?? ctx.BodyPt));
                    continue;
                }
                bool isP = true;
                if (oe.HasAttribute("quickStyleIndex")) {
                    string qn = QuickStyleNameOf(oe);
                    // Quick style names h1..h6 map to heading levels 0..5, so "h3" uses slot 2.
                    // Heading spacing is applied even without a text theme.
                    if (qn != null && qn.Length == 2 && qn[0] == 'h' && qn[1] >= '1' && qn[1] <= '6') {
                        isP = false;
                        int level = qn[1] - '1';
                        if (ctx.HasTextTheme) {
                            changed |= SetOeStyle(oe, ctx.HeadFonts[level], ctx.HeadSizes[level], ctx.HeadColors[level]);
                            changed |= RethemeRuns(oe, ctx.HeadFonts[level], ctx.HeadColors[level], ctx);
                            changed |= RethemeTextStyle(oe, ctx.HeadFonts[level], ctx.HeadSizes[level], ctx.HeadColors[level], ctx);
                        }
                        // 标题段落前后距离
                        changed |= SetOeSpace(oe, ctx.HeadSpaceBefore[level], ctx.HeadSpaceAfter[level], null);
                    } else if (qn == "cite") {
                        isP = false;
                        if (ctx.HasTextTheme) {
                            string col = colorOverride != null ? colorOverride : (inQuote ? ctx.QuoteColor : ctx.BodyColor);
                            changed |= SetOeStyle(oe, ctx.BodyFont, null, col);
                            changed |= RethemeRuns(oe, ctx.BodyFont, col, ctx);
                            changed |= RethemeTextStyle(oe, ctx.BodyFont, null, col, ctx);
                        }
                    } else {
                        // Any other quick style counts as a paragraph only if named exactly "p";
                        // an OE without quickStyleIndex keeps isP true.
                        isP = qn != null && qn.Equals("p", StringComparison.Ordinal);
                    }
                }
                // 仅含图片的段落：只设间距，不改字体、不递归
                if (text.Trim().Length == 0 && oe.SelectSingleNode("one:Image", nsm) != null) {
                    if (spacing) changed |= SetOeSpace(oe, "6.0", "6.0", null);
                    continue;
                }
                if (isP && ctx.HasTextTheme && !isHr) {
                    // Colour precedence: an explicit override, then the quote colour inside
                    // quotes, then the body colour.
                    string col = colorOverride != null ? colorOverride : (inQuote ? ctx.QuoteColor : ctx.BodyColor);
                    changed |= SetOeStyle(oe, ctx.BodyFont, null, col);
                    changed |= RethemeRuns(oe, ctx.BodyFont, col, ctx);
                    changed |= RethemeTextStyle(oe, ctx.BodyFont, null, col, ctx);
                }
                // Markdown 段落维持 6pt；列表/待办 4pt。
                if (spacing && isP && !isHr && ctx.Theme != null) {
                    string lp;
                    // List items (ListPrefix returns non-null) and to-do tagged lines get the
                    // tighter list spacing; other paragraphs get paragraph spacing. Line spacing
                    // follows the line's own font size, else the body size.
                    bool cp = MarkdownExporter.ListPrefix(text, out lp) != null || PageXml.HasTodoTag(oe);
                    changed |= SetOeSpace(oe, null, cp ? ThemeConfig.ListItemSpacePt : ThemeConfig.ParagraphSpacePt, ctx.Theme.LineSpacingPtFor(LineFontPt(oe) ?? ctx.BodyPt));
                }
                XmlElement oeChild = oe.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                // Child lines inherit the quote state, colour override and spacing flag of this
                // line.
                if (oeChild != null) changed |= RethemeWalk(oeChild, null, inQuote, colorOverride, ctx, nsm, spacing);
            }
            return changed;
        }

        // 内容固定色调的段落：[TOC] 及 "ⓘ 折叠内容"。
        private static bool IsFixedToneLine(XmlElement oe, string text) {
            // "[TOC]" must match exactly after trimming; the other case needs ⓘ at the start and
            // the folded-content phrase anywhere in the text.
            if (text == null) return false;
            string t = text.Trim();
            if (t == "[TOC]") return true;
            return t.StartsWith("ⓘ", StringComparison.Ordinal)
                && t.IndexOf("折叠内容", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Each null argument leaves its attribute alone. Values are compared as strings, so "6"
        /// versus "6.0" counts as a change. Returns true only if something was written.
        /// </summary>
        private static bool SetOeSpace(XmlElement oe, string before, string after, string between) {
            bool changed = false;
            if (before != null && !string.Equals(oe.GetAttribute("spaceBefore"), before, StringComparison.Ordinal)) {
                oe.SetAttribute("spaceBefore", before);
                changed = true;
            }
            if (after != null && !string.Equals(oe.GetAttribute("spaceAfter"), after, StringComparison.Ordinal)) {
                oe.SetAttribute("spaceAfter", after);
                changed = true;
            }
            if (between != null && !string.Equals(oe.GetAttribute("spaceBetween"), between, StringComparison.Ordinal)) {
                oe.SetAttribute("spaceBetween", between);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Only declarations already present in the style are rewritten; a missing font-family,
        /// font-size or color is not added. Example:
        /// "font-family:Calibri;font-size:11pt;color:#000" with font Georgia, no size and colour
        /// #333 becomes "font-family:Georgia;font-size:11pt;color:#333". A style that ends up empty
        /// removes the attribute.
        /// </summary>
        private static bool SetOeStyle(XmlElement oe, string font, string sizePt, string color) {
            string css = oe.GetAttribute("style") ?? "";
            string updated = css;
            // The whole match, including any spacing around the colon, is replaced, so
            // "font-family : X" becomes "font-family:Y".
            if (!string.IsNullOrEmpty(font)) updated = RxRunFontDecl.Replace(updated, "font-family:" + font);
            if (!string.IsNullOrEmpty(sizePt)) updated = RxRunSizeDecl.Replace(updated, "font-size:" + sizePt + "pt");
            if (!string.IsNullOrEmpty(color)) updated = RxRunColorDecl.Replace(updated, "color:" + color);
            // 去除多余的 ;; 及首尾分隔符
            if (!string.Equals(css, updated, StringComparison.Ordinal))
                updated = RxMultiSemicolon.Replace(updated, ";").Trim(';', ' ');
            if (string.Equals(css, updated, StringComparison.Ordinal)) return false;
            if (updated.Length == 0) {
                oe.RemoveAttribute("style");
            } else {
                oe.SetAttribute("style", updated);
            }
            return true;
        }

        private static bool SetCellShading(XmlElement cell, string shadingColor) {
            // Compared case-insensitively, so "#f1f1f1" against "#F1F1F1" is not a change and
            // nothing is written.
            if (string.Equals(cell.GetAttribute("shadingColor"), shadingColor, StringComparison.OrdinalIgnoreCase)) return false;
            cell.SetAttribute("shadingColor", shadingColor);
            return true;
        }
        /// <summary>
        /// Maps page ID to the theme key of that page's last full retheme. It is static and lives
        /// for the process, and the concurrent dictionary allows reads and writes from different
        /// threads.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> RethemeKeys = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Group 1 holds the property name and colon; the value runs up to the next semicolon or
        /// quote character.
        /// </summary>
        static readonly Regex RxRunFontDecl = new Regex(@"(font-family\s*:\s*)[^;'""]*", RxHot);
        static readonly Regex RxRunSizeDecl = new Regex(@"(font-size\s*:\s*)[^;'""]*", RxHot);
        /// <summary>
        /// The lookbehind rejects a name preceded by a hyphen or word character, so
        /// background-color or border-color are not matched as color.
        /// </summary>
        static readonly Regex RxRunColorDecl = new Regex(@"(?<![-\w])(color\s*:\s*)[^;'""]*", RxHot);
        /// <summary>
        /// Matches background and background-color with the same lookbehind guard.
        /// </summary>
        static readonly Regex RxRunBgDecl = new Regex(@"(?<![-\w])(background(?:-color)?\s*:\s*)[^;'""]*", RxHot);
        /// <summary>
        /// Two or more semicolons, optionally separated by whitespace, are collapsed to one by
        /// SetOeStyle.
        /// </summary>
        static readonly Regex RxMultiSemicolon = new Regex(@";(?:\s*;)+", RxHot);
        /// <summary>
        /// Opening or closing span and a tags; group 1 is the slash, group 2 the tag name.
        /// </summary>
        static readonly Regex RxSpanOrLinkTag = new Regex(@"<(/?)(span|a)\b[^>]*>", RxHot);
        static readonly Regex RxSpanOpen = new Regex(@"<span\b[^>]*>", RxHot);
        /// <summary>
        /// Group 1 captures the style attribute value of a span tag, quoted with either quote
        /// character.
        /// </summary>
        static readonly Regex RxSpanStyle = new Regex(@"<span\b[^>]*?\bstyle\s*=\s*['""]([^'""]*)['""]", RxHot);
        /// <summary>
        /// A whole font-family or font-size declaration including its trailing semicolon, so
        /// removing a match leaves no stray separator.
        /// </summary>
        static readonly Regex RxFontDecl = new Regex(@"(?<![-\w])font-(?:family|size)\s*:[^;'""]*;?", RxHot);
        static readonly Regex RxWhitespace = new Regex(@"\s+", RxHot);
        /// <summary>
        /// A closing details tag, allowing whitespace before the bracket.
        /// </summary>
        static readonly Regex RxDetailsCloseTag = new Regex(@"</details\s*>", RxHot);
        /// <summary>
        /// Matches padding or margin property names, with an optional side suffix, up to the colon.
        /// </summary>
        static readonly Regex RxBlockSpacing = new Regex(@"(?<![-\w])(?:padding|margin)(?:-(?:top|right|bottom|left))?\s*:", RxHot);

        // 带 notemark-touched 标记的 Outline（文档顺序）
        private static List<XmlElement> GetTouchedOutlines(XmlDocument doc) {
            // Only Outline elements carrying the marker are returned, in document order.
            var list = new List<XmlElement>();
            foreach (XmlElement o in doc.SelectNodes("//one:Outline[@notemark-touched='1']", PageXml.Nsm(doc))) list.Add(o);
            return list;
        }

        // UpdatePageContent 的输入：Page(ID) + 样式/标签定义 + 给定 Outline 的副本（去掉私有属性）
        private static string BuildUpdateXml(XmlDocument doc, List<XmlElement> outlines, StyleSet styles) {
            // Delegates without the title; the style set argument is not used.
            return BuildUpdateXml(doc, outlines, false);
        }

        /// <summary>
        /// Builds a new document whose Page carries only the source ID. The direct TagDef and
        /// QuickStyleDef children are copied because the copied content refers to them by index.
        /// Outlines are deep-copied and the marker is removed from each copy and its descendants,
        /// leaving the source document as it was. A null list sends no Outlines.
        /// </summary>
        private static string BuildUpdateXml(XmlDocument doc, List<XmlElement> outlines, bool withTitle) {
            var outDoc = new XmlDocument();
            XmlElement root = doc.DocumentElement;
            XmlElement page = outDoc.CreateElement("one", "Page", PageXml.Ns);
            page.SetAttribute("ID", root.GetAttribute("ID"));
            outDoc.AppendChild(page);
            foreach (XmlNode n in root.ChildNodes) {
                var e = n as XmlElement;
                if (e == null || e.NamespaceURI != PageXml.Ns) continue;
                if (e.LocalName == "TagDef" || e.LocalName == "QuickStyleDef" || (withTitle && e.LocalName == "Title"))
                    page.AppendChild(outDoc.ImportNode(e, true));
            }
            foreach (XmlElement o in outlines ?? new List<XmlElement>()) {
                var copy = (XmlElement)outDoc.ImportNode(o, true);
                copy.RemoveAttribute("notemark-touched");
                foreach (XmlElement d in copy.SelectNodes(".//*[@notemark-touched]")) d.RemoveAttribute("notemark-touched");
                page.AppendChild(copy);
            }
            string xml = outDoc.OuterXml;
            // The check counts characters of the final XML string; past the limit nothing is
            // submitted and the caller gets an exception.
            if (xml.Length > MaxSubmitChars)
                throw new InvalidOperationException("页面内容过大（超过 " + (MaxSubmitChars / 1024 / 1024) + " MB），无法提交给 OneNote。");
            return xml;
        }

        // 设置（或新建）页面标题 one:Title/one:OE/one:T
        private static void SetPageTitle(XmlDocument doc, string title) {
            // When no Title exists, a new one is inserted before the first content element
            // (Outline, Image, InkDrawing and similar) so it precedes the page content, or
            // appended when there is none.
            XmlElement root = doc.DocumentElement;
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            var te = root.SelectSingleNode("one:Title", nsm) as XmlElement;
            if (te == null) {
                te = PageXml.El(doc, "Title");
                XmlNode anchor = null;
                foreach (XmlNode c in root.ChildNodes) {
                    string ln = c.LocalName;
                    if (ln == "Outline" || ln == "Image" || ln == "InkDrawing" || ln == "InsertedFile" || ln == "MediaFile" || ln == "FutureObject") { anchor = c; break; }
                }
                if (anchor != null) root.InsertBefore(te, anchor); else root.AppendChild(te);
            }
            var oe = te.SelectSingleNode("one:OE", nsm) as XmlElement;
            if (oe == null) oe = (XmlElement)te.AppendChild(PageXml.El(doc, "OE"));
            // Every existing T under the title OE is removed and one escaped T is added; other
            // children of that OE are kept, and a null title becomes empty text.
            foreach (XmlNode t in oe.SelectNodes("one:T", nsm)) oe.RemoveChild(t);
            oe.AppendChild(PageXml.T(doc, Highlighter.Escape(title ?? "")));
        }

        private static int RenderIntoDocument(XmlDocument doc, string md) {
            return RenderIntoDocument(doc, md, null);
        }

        // Markdown 渲染进页面末尾的新 Outline；返回块数
        private static int RenderIntoDocument(XmlDocument doc, string md, string baseDir) {
            // Returns the number of parsed blocks, not OEs. With zero blocks the document is left
            // as it was; otherwise the new Outline goes after every existing root child.
            int blocks;
            List<XmlElement> oes = RenderMarkdownOes(doc, md, baseDir, out blocks);
            if (blocks == 0) return 0;
            XmlElement outline = PageXml.El(doc, "Outline");
            XmlElement children = PageXml.El(doc, "OEChildren");
            foreach (XmlElement oe in oes) children.AppendChild(oe);
            outline.AppendChild(children);
            doc.DocumentElement.AppendChild(outline);
            return blocks;
        }

        // 解析 Markdown 并按当前主题渲染成 OE 列表（未挂到页面上）
        private static List<XmlElement> RenderMarkdownOes(XmlDocument doc, string md, string baseDir, out int blocks) {
            // Null input is treated as empty, and null blocks are dropped before counting so
            // blocks matches what is rendered.
            List<Block> parsed = MarkdownParser.ParseDocument(md ?? "");
            parsed.RemoveAll(b => b == null);
            blocks = parsed.Count;
            if (blocks == 0) return new List<XmlElement>();
            ThemeConfig theme = ThemeConfig.LoadDefault();
            // A fresh theme, style set and image collector are built per call; the collector's
            // BaseDir gets the supplied directory. The returned OEs belong to doc but are not
            // attached anywhere.
            var images = new ImageCollector(doc) { BaseDir = baseDir };
            var styles = new StyleSet(doc, theme != null ? theme.Style : null);
            var renderer = new OneNoteRenderer(doc, styles, images, theme, new DiagramRenderer());
            return renderer.RenderBlocks(parsed);
        }

        /// <summary>
        /// Flattens inline runs to plain text: text, code and LaTeX give their raw content,
        /// autolinks their URL, images their alt text, and formatting or link runs are flattened
        /// recursively. Unlisted inline types add nothing; for example bold "Hi" followed by text "
        /// there" gives "Hi there".
        /// </summary>
        private static string InlinePlainText(List<Inline> runs) {
            var sb = new System.Text.StringBuilder();
            foreach (Inline r in runs ?? new List<Inline>()) {
                if (r is InlineText tx) sb.Append(tx.Text);
                else if (r is InlineCode cd) sb.Append(cd.Code);
                else if (r is InlineLatex lx) sb.Append(lx.Tex);
                else if (r is InlineAutolink al) sb.Append(al.Url);
                else if (r is InlineImage im) sb.Append(im.Alt);
                else if (r is InlineBold b) sb.Append(InlinePlainText(b.Children));
                else if (r is InlineItalic it) sb.Append(InlinePlainText(it.Children));
                else if (r is InlineStrike st) sb.Append(InlinePlainText(st.Children));
                else if (r is InlineUnderline un) sb.Append(InlinePlainText(un.Children));
                else if (r is InlineHighlight hl) sb.Append(InlinePlainText(hl.Children));
                else if (r is InlineLink lk) sb.Append(InlinePlainText(lk.Children));
            }
            return sb.ToString();
        }

        // F4：.md → 当前分区新页面；开头的一级标题作页面标题
        public static int ImportMarkdown(OneNote.Interop.OneNoteApp app, string path, out string newPageId) {
            newPageId = null;
            // The size check runs before ReadAllText, so files over 32 MiB are never read.
            var fi = new System.IO.FileInfo(path);
            if (!fi.Exists) throw new InvalidOperationException("文件不存在：" + path);
            if (fi.Length > MaxImportBytes) throw new InvalidOperationException("文件过大（超过 32 MB），无法导入。");
            string md = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
            string sectionId = app.CurrentSectionId();
            if (string.IsNullOrEmpty(sectionId)) throw new InvalidOperationException("当前没有打开的分区，无法导入。");

            // The default title is the file name without extension; it is replaced only when the
            // first non-blank line is a level-1 heading.
            List<string> lines = MarkdownParser.NormalizeLines(md);
            string title = System.IO.Path.GetFileNameWithoutExtension(path);
            int first = 0;
            while (first < lines.Count && lines[first].Trim().Length == 0) first++;
            if (first < lines.Count) {
                // Up to three leading spaces, exactly one # followed by a space or tab, and an
                // optional closing run of #. "# My *Notes* #" gives the title "My Notes" after
                // inline flattening; "## Sub" does not match. The heading line is removed from the
                // body.
                Match hm = Regex.Match(lines[first], @"^\s{0,3}#[ \t]+(.+?)(?:[ \t]+#+)?[ \t]*$");
                if (hm.Success) {
                    title = InlinePlainText(InlineParser.Parse(hm.Groups[1].Value)).Trim();
                    lines.RemoveAt(first);
                }
            }
            string body = string.Join("\n", lines.ToArray());
            // Nothing is created only when the body is blank and the title is empty.
            if (body.Trim().Length == 0 && string.IsNullOrEmpty(title)) return 0;

            // If any step after page creation throws, the new page is deleted (errors during
            // deletion are ignored) and the original exception is rethrown, so a failed import
            // leaves no half-built page.
            string pageId = app.CreateNewPage(sectionId);
            try {
                var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
                // The base directory is the folder of the file's full path, handed to the image
                // collector.
                int n = RenderIntoDocument(doc, body, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
                SetPageTitle(doc, title);
                // Unlike the other operations here, the whole page XML is submitted, since the
                // page is new; newPageId is set only after that succeeds.
                app.UpdatePageContentWithRetry(doc.DocumentElement.OuterXml, 3);
                newPageId = pageId;
                return n;
            } catch { try { app.DeleteHierarchy(pageId, true); } catch { } throw; }
        }

        public static string GetPageTitle(OneNote.Interop.OneNoteApp app, string pageId) {
            // Returns "" when the page has no title OE; otherwise the title text is reduced to
            // plain text with whitespace normalised.
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
            var oe = doc.SelectSingleNode("one:Page/one:Title/one:OE", PageXml.Nsm(doc)) as XmlElement;
            if (oe == null) return "";
            return NormalizeWs(MarkdownExporter.InlineToPlain(PageXml.TextOf(oe)) ?? "");
        }

        // 在光标所在段之后插入（光标在空行上则替换该空行）；光标不在页面上时追加到页末
        public static int InsertMarkdownAtCursor(OneNote.Interop.OneNoteApp app, string pageId, string markdown, string baseDir, out bool caretRestored) {
            // With no selected OE the Markdown is appended to the page instead and caretRestored
            // stays false. Empty rendering returns 0 without writing anything.
            caretRestored = false;
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piSelection));
            XmlElement sel = FindSelectedOe(doc);
            if (sel == null) return AppendToPage(app, pageId, markdown, baseDir);
            int blocks;
            List<XmlElement> oes = RenderMarkdownOes(doc, markdown, baseDir, out blocks);
            if (blocks == 0) return 0;
            XmlElement parent = (XmlElement)sel.ParentNode;
            // A line counts as blank only if it has no type meta, only whitespace text, no nested
            // OE and no image or table. A blank line is replaced: the first new OE is given its
            // objectID and the line itself is removed after the new OEs are inserted.
            bool blank = PageXml.GetMeta(sel, MetaType) == null && LineTextOf(sel).Trim().Length == 0
                && !HasNestedOe(sel) && sel.SelectSingleNode("one:Image|one:Table", PageXml.Nsm(doc)) == null;
            if (blank) CopyObjectId(sel, oes[0]);
            XmlNode after = sel;
            // New OEs are inserted one after another after the selected line, keeping their order.
            foreach (XmlElement oe in oes) { parent.InsertAfter(oe, after); after = oe; }
            if (blank) parent.RemoveChild(sel);
            // The caret meta must be set before the update so it is saved with the page;
            // MoveCaretToMark then finds it by reading the page back.
            MarkCaretTarget(oes);
            MarkTouched(parent);
            var touched = GetTouchedOutlines(doc);
            StripSelectionAttrs(touched);
            app.UpdatePageContentWithRetry(BuildUpdateXml(doc, touched, null), 3);
            caretRestored = MoveCaretToMark(app, pageId);
            return blocks;
        }

        // 插入后光标落点：{{cursor}} 所在段（去掉标记），否则最后一个插入的段；用 notemark:caret 标记
        private static void MarkCaretTarget(List<XmlElement> oes) {
            // Removes the cursor marker from every text CDATA in all inserted OEs; the first OE
            // that held it becomes the target. A target inside a table is moved up to the nearest
            // enclosing OE until it is outside any table. Without a marker the last inserted OE is
            // the target.
            XmlElement target = null;
            foreach (XmlElement oe in oes) {
                foreach (XmlNode t in oe.SelectNodes(".//one:T", PageXml.Nsm(oe.OwnerDocument))) {
                    var cd = t.FirstChild as XmlCDataSection;
                    if (cd == null || cd.Value.IndexOf(TemplateLibrary.CursorMarker, StringComparison.Ordinal) < 0) continue;
                    cd.Value = cd.Value.Replace(TemplateLibrary.CursorMarker, "");
                    if (target == null) {
                        target = t.ParentNode as XmlElement;
                        while (target != null && PageXml.IsInsideTable(target)) {
                            XmlElement up = target.ParentNode as XmlElement;
                            while (up != null && up.LocalName != "OE") up = up.ParentNode as XmlElement;
                            target = up;
                        }
                    }
                }
            }
            if (target == null && oes.Count > 0) target = oes[oes.Count - 1];
            if (target != null) PageXml.SetMeta(target, MetaCaret, "1");
        }

        private static bool MoveCaretToMark(OneNote.Interop.OneNoteApp app, string pageId) {
            try {
                // Reads the page back so the marked OE is found with the objectID it has after the
                // update. The meta is removed and that Outline written again, then the view
                // navigates to it. Any exception is logged and reported as false.
                var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
                XmlElement oe = doc.SelectSingleNode("//one:OE[one:Meta[@name='" + MetaCaret + "']]", PageXml.Nsm(doc)) as XmlElement;
                if (oe == null) return false;
                PageXml.RemoveMeta(oe, MetaCaret);
                XmlElement outline = AncestorOutline(oe);
                if (outline != null) app.UpdatePageContentWithRetry(BuildUpdateXml(doc, new List<XmlElement> { outline }, null), 2);
                string id = oe.GetAttribute("objectID");
                if (string.IsNullOrEmpty(id)) return false;
                app.NavigateTo(pageId, id, false);
                return true;
            } catch (Exception e) {
                NoteMark.Util.Log.Error(e, "插入后恢复光标失败");
                return false;
            }
        }

        // 页面 Markdown（同 ExportPageForAi）的 [offset, offset+limit) 片段
        public static string ReadPageRange(OneNote.Interop.OneNoteApp app, string pageId, int offset, int limit, out int total) {
            // Offsets and lengths count characters of the exported Markdown, and the page is
            // exported on every call. Negative inputs clamp to 0. Example: total 100, offset 90,
            // limit 50 returns 10 chars; offset 100 returns "". total is always set.
            string md = ExportPageForAi(app, pageId) ?? "";
            total = md.Length;
            if (offset < 0) offset = 0;
            if (limit < 0) limit = 0;
            if (offset >= total) return "";
            return md.Substring(offset, Math.Min(limit, total - offset));
        }

        // 先按标题匹配，再扫描至多 maxScan 个页面的正文
        public static List<SectionPageInfo> SearchPages(OneNote.Interop.OneNoteApp app, string sectionId, string query, int maxScan) {
            // Title matches come first in section order, then body matches. maxScan limits only
            // body exports, so 0 or less means titles only. Matching is case-insensitive ordinal
            // on the trimmed query.
            var hits = new List<SectionPageInfo>();
            if (string.IsNullOrWhiteSpace(query)) return hits;
            string q = query.Trim();
            var rest = new List<SectionPageInfo>();
            foreach (SectionPageInfo p in ListSectionPages(app, sectionId)) {
                if ((p.Title ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) hits.Add(p);
                else rest.Add(p);
            }
            int scanned = 0;
            foreach (SectionPageInfo p in rest) {
                if (scanned >= maxScan) break;
                // The counter goes up before the export, so pages whose export fails and is logged
                // still use up the scan budget.
                scanned++;
                string body;
                try { body = ExportPageForAi(app, p.Id); } catch (Exception e) { NoteMark.Util.Log.Error(e, "搜索读取页面失败: " + p.Id); continue; }
                if (body != null && body.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) hits.Add(p);
            }
            return hits;
        }

        // 追加到页面最后一个 Outline 末尾（没有 Outline 时新建）
        public static int AppendToPage(OneNote.Interop.OneNoteApp app, string pageId, string markdown, string baseDir) {
            // Targets the last top-level non-source-view Outline. If there is none, or it has no
            // OEChildren, a new Outline is created and becomes the one submitted. Returns the
            // parsed block count, and 0 means nothing was written.
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            XmlElement last = null;
            foreach (XmlElement o in doc.SelectNodes("one:Page/one:Outline", nsm)) if (!IsSourceView(o)) last = o;
            XmlElement children = last != null ? last.SelectSingleNode("one:OEChildren", nsm) as XmlElement : null;
            int n;
            if (children == null) {
                n = RenderIntoDocument(doc, markdown, baseDir);
                if (n == 0) return 0;
                XmlNodeList all = doc.SelectNodes("one:Page/one:Outline", nsm);
                last = (XmlElement)all[all.Count - 1];
            } else {
                List<XmlElement> oes = RenderMarkdownOes(doc, markdown, baseDir, out n);
                if (n == 0) return 0;
                foreach (XmlElement oe in oes) children.AppendChild(oe);
            }
            app.UpdatePageContentWithRetry(BuildUpdateXml(doc, new List<XmlElement> { last }, null), 3);
            return n;
        }

        // 删除全部正文 Outline（保留标题），再写入新内容；空 Markdown 只清空
        public static int ReplacePageBody(OneNote.Interop.OneNoteApp app, string pageId, string markdown, string baseDir) {
            // All top-level Outlines are removed, source views included; the title and other root
            // children stay. Blank Markdown only clears the page.
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
            XmlNamespaceManager nsm = PageXml.Nsm(doc);
            var old = new List<XmlElement>();
            foreach (XmlElement o in doc.SelectNodes("one:Page/one:Outline", nsm)) old.Add(o);
            foreach (XmlElement o in old) o.ParentNode.RemoveChild(o);
            int n = string.IsNullOrWhiteSpace(markdown) ? 0 : RenderIntoDocument(doc, markdown, baseDir);
            // Each old Outline with an objectID is deleted on the page through the app; Outlines
            // without an ID are skipped.
            foreach (XmlElement o in old) {
                string id = o.GetAttribute("objectID");
                if (!string.IsNullOrEmpty(id)) app.DeletePageContentWithRetry(pageId, id, 2);
            }
            if (n > 0) {
                // RenderIntoDocument appends at the end, so the last Outline is the newly rendered
                // one and the only one submitted.
                XmlNodeList added = doc.SelectNodes("one:Page/one:Outline", nsm);
                app.UpdatePageContentWithRetry(BuildUpdateXml(doc, new List<XmlElement> { (XmlElement)added[added.Count - 1] }, null), 3);
            }
            return n;
        }

        // 选中的顶层段（与 ExportSelectionMarkdown 同一规则）替换为渲染结果；返回被替换的段数，0 表示没有选区（改为光标处插入）
        public static int ReplaceSelectionMarkdown(OneNote.Interop.OneNoteApp app, string pageId, string markdown, string baseDir, out bool deletedOnly) {
            // deletedOnly is true for blank Markdown, in which case selected lines are removed and
            // nothing is inserted.
            deletedOnly = string.IsNullOrWhiteSpace(markdown);
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piSelection));
            var nsm = PageXml.Nsm(doc);
            var tops = SelectedTopOes(doc);
            // With no selected top-level OEs the Markdown goes in at the cursor, 0 is returned and
            // deletedOnly is forced to false.
            if (tops.Count == 0) {
                deletedOnly = false;
                bool moved;
                InsertMarkdownAtCursor(app, pageId, markdown, baseDir, out moved);
                return 0;
            }
            int blocks;
            List<XmlElement> oes = deletedOnly ? new List<XmlElement>() : RenderMarkdownOes(doc, markdown, baseDir, out blocks);
            XmlElement first = tops[0];
            // Rendered OEs are inserted before the first selected line in order, then each
            // selected line is removed. Parents are collected once each and marked before removal
            // so their Outlines are submitted.
            foreach (XmlElement oe in oes) first.ParentNode.InsertBefore(oe, first);
            var parents = new List<XmlElement>();
            foreach (XmlElement t in tops) {
                var parent = (XmlElement)t.ParentNode;
                if (!parents.Contains(parent)) parents.Add(parent);
                MarkTouched(parent);
                parent.RemoveChild(t);
            }
            // OEChildren 不能为空：整框删空时留一个空段
            foreach (XmlElement parent in parents)
                if (parent.SelectSingleNode("one:OE", nsm) == null) parent.AppendChild(PageXml.El(doc, "OE")).AppendChild(PageXml.T(doc, ""));
            var touched = GetTouchedOutlines(doc);
            StripSelectionAttrs(touched);
            app.UpdatePageContentWithRetry(BuildUpdateXml(doc, touched, null), 3);
            // Returns the number of selected lines replaced, not the number of rendered blocks.
            return tops.Count;
        }

        public static void SetPageTitleById(OneNote.Interop.OneNoteApp app, string pageId, string title) {
            // The title is trimmed, and the update carries the Title and definitions but no
            // Outlines, so body content is not resubmitted.
            var doc = PageXml.Load(app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
            SetPageTitle(doc, (title ?? "").Trim());
            app.UpdatePageContentWithRetry(BuildUpdateXml(doc, new List<XmlElement>(), true), 3);
        }
    }
}
