/*
 * Declares every tool offered to the model and implements each one as a static method run on the
 * command thread. Each entry pairs a name, description, confirmation level, parameter list and Run
 * delegate. Find looks entries up by name for the executor, and BuildToolsJson turns the same list
 * into the OpenAI-style tools array. Implementations read arguments through ArgStr/ArgInt with
 * fallbacks taken from the shared AiToolContext. They report missing input by throwing from
 * Require, which the executor catches and turns into a failed result. Write tools return results
 * with Changed and PageId set, and GetContext, CreatePage and RenamePage also update the context.
 */
using System;
using System.Collections.Generic;
using NoteMark.Engine;

namespace NoteMark.Ai.Chat
{
    /// <summary>
    /// 工具的约定与实现都在这一个文件里：加一个工具 = 在 <see cref="All"/> 列表
    /// 末尾写一条（名字 + 说明文字 + 参数形状 + 一个委托）。
    /// 参数形状用结构化数据（<see cref="BuildToolsJson"/>）发给模型。
    /// </summary>
    public static class AiToolRegistry
    {
        /// <summary>
        /// List order is the order tools appear in the generated JSON, and Find returns the first
        /// entry whose name matches case-insensitively, so names must stay distinct ignoring case.
        /// </summary>
        private static readonly List<AiToolSpec> All = new List<AiToolSpec>
        {
            new AiToolSpec
            {
                Name = "get_context",
                Description = "获取用户当前真正打开的页面与分区（实时状态）。用户说“我现在这页”时用它；默认操作用发送时的快照即可。",
                Level = AiToolLevel.Read,
                Run = GetContext,
            },
            new AiToolSpec
            {
                Name = "read_page",
                Description = "读取页面正文（Markdown）。pageId 省略时读当前页面。内容过长会被截断，用返回的 offset+limit 继续读下一页段。",
                Level = AiToolLevel.Read,
                Params = { P("pageId", "string", "页面 ID，省略表示当前页面"),
                           P("offset", "integer", "字符偏移，默认 0"),
                           P("limit", "integer", "本次读取字符数，默认 6000，最大 12000") },
                Run = ReadPage,
            },
            new AiToolSpec
            {
                Name = "read_selection",
                Description = "读取用户当前选中的笔记内容。返回空字符串表示没有选中任何内容。",
                Level = AiToolLevel.Read,
                Run = ReadSelection,
            },
            new AiToolSpec
            {
                Name = "list_section_pages",
                Description = "列出分区内所有页面（标题、层级、pageId）。需要跨页操作但不知道具体页面时先调用它。",
                Level = AiToolLevel.Read,
                Params = { P("sectionId", "string", "分区 ID，省略表示当前分区") },
                Run = ListSectionPages,
            },
            new AiToolSpec
            {
                Name = "search_pages",
                Description = "按关键词搜索当前分区：先匹配页面标题，再扫描部分页面正文。返回命中的页面列表。",
                Level = AiToolLevel.Read,
                Params = { P("query", "string", "搜索关键词"),
                           P("maxScan", "integer", "最多扫描多少页正文，默认 30") },
                Required = { "query" },
                Run = SearchPages,
            },
            new AiToolSpec
            {
                Name = "insert_markdown",
                Description = "把手写好的 Markdown 插入到当前页面。target=cursor（默认，光标处；不在页面时追加到页末）或 page_end（页末）。",
                Level = AiToolLevel.Append,
                Params = { P("markdown", "string", "要插入的最终 Markdown 正文，不要包含解释性文字"),
                           P("target", "string", "cursor 或 page_end，默认 cursor") },
                Required = { "markdown" },
                Run = InsertMarkdown,
            },
            new AiToolSpec
            {
                Name = "append_to_page",
                Description = "把 Markdown 追加到指定页面末尾（不依赖光标位置）。适合“在页面最后加一节”这类要求。",
                Level = AiToolLevel.Append,
                Params = { P("markdown", "string", "要追加的最终 Markdown 正文"),
                           P("pageId", "string", "页面 ID，省略表示当前页面") },
                Required = { "markdown" },
                Run = AppendToPage,
            },
            new AiToolSpec
            {
                Name = "create_page",
                Description = "在当前分区新建一个页面并写入 Markdown，成功后自动跳转到新页面。标题省略时按时间生成。",
                Level = AiToolLevel.Append,
                Params = { P("title", "string", "页面标题"),
                           P("markdown", "string", "页面正文 Markdown"),
                           P("sectionId", "string", "目标分区 ID，省略表示当前分区") },
                Required = { "markdown" },
                Run = CreatePage,
            },
            new AiToolSpec
            {
                // replace_page 存在的原因：「替换选区」需要用户当前选中了内容，否则退化为
                // "插入到光标处"，清空页面/换模板就会静默失败，所以单独开一个语义直观的
                // 整页正文替换能力。
                Name = "replace_page",
                Description = "整页正文替换（自动保留页面标题）。这是「清空页面」「整页改写」「换成新模板」唯一正确的工具：markdown 传空字符串表示清空正文只留标题。不要用 replace_selection 或 insert_markdown 代替。",
                Level = AiToolLevel.Write,
                Params = { P("markdown", "string", "整页新正文；传空字符串表示清空正文（保留标题）"),
                           P("pageId", "string", "页面 ID，省略表示当前页面") },
                Required = { "markdown" },
                Run = ReplacePage,
            },
            new AiToolSpec
            {
                // replace_selection 与 replace_page 的关系：前者改「用户当前选中的一段」，
                // 后者改「整页正文」，两者面向的目标不同，不能合并——合并后必然出现"用户
                // 没选中任何内容却要替换"的二义场景（实际该落到整页还是光标位置不明确）。
                Name = "replace_selection",
                Description = "用给定 Markdown 替换用户当前选中的内容；markdown 传空字符串表示删除选中内容。只在用户明确说「选中这一段」时使用，不要用它清空整页。没有选中内容时会退化为插入到光标处。",
                Level = AiToolLevel.Write,
                Params = { P("markdown", "string", "替换后的最终 Markdown 正文；空字符串表示删除选中内容") },
                Run = ReplaceSelection,
            },
            new AiToolSpec
            {
                Name = "rename_page",
                Description = "修改页面标题。",
                Level = AiToolLevel.Write,
                Params = { P("title", "string", "新标题"),
                           P("pageId", "string", "页面 ID，省略表示当前页面") },
                Required = { "title" },
                Run = RenamePage,
            },
            new AiToolSpec
            {
                Name = "delete_page",
                Description = "删除页面（移入 OneNote 回收站）。只有用户明确要求删除时才能调用；仅限当前分区。",
                Level = AiToolLevel.Write,
                Params = { P("pageId", "string", "要删除的页面 ID") },
                Required = { "pageId" },
                Run = DeletePage,
            },
            new AiToolSpec
            {
                Name = "navigate_to",
                Description = "在 OneNote 中跳转到指定页面，让用户看到结果。",
                Level = AiToolLevel.Read,
                Params = { P("pageId", "string", "页面 ID，省略表示当前页面"),
                           P("objectId", "string", "页面内对象 ID，可省略") },
                Run = NavigateTo,
            },
        };

        /// <summary>
        /// Exposes the list itself, so callers that modify it change what Find and BuildToolsJson
        /// see.
        /// </summary>
        public static List<AiToolSpec> Items { get { return All; } }

        /// <summary>
        /// A null or empty name returns null, which the executor reports as an unknown tool.
        /// </summary>
        public static AiToolSpec Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (AiToolSpec spec in All)
            {
                if (string.Equals(spec.Name, name, StringComparison.OrdinalIgnoreCase)) return spec;
            }
            return null;
        }

        /// <summary>生成 OpenAI 兼容的 tools 字段（仅在支持工具调用时使用）。</summary>
        public static string BuildToolsJson()
        {
            // Each spec becomes {type:"function", function:{name, description, parameters}}, where
            // parameters is a JSON-schema object whose properties map each parameter name to its
            // type and description.
            List<object> tools = new List<object>();
            foreach (AiToolSpec spec in All)
            {
                Dictionary<string, object> properties = new Dictionary<string, object>();
                foreach (AiToolParam p in spec.Params)
                {
                    properties[p.Name] = new Dictionary<string, object>
                    {
                        { "type", p.Type },
                        { "description", p.Description ?? "" },
                    };
                }
                Dictionary<string, object> parameters = new Dictionary<string, object>
                {
                    { "type", "object" },
                    { "properties", properties },
                };
                // The required key is left out entirely for tools with no required parameters
                // rather than emitted as an empty array.
                if (spec.Required.Count > 0) parameters["required"] = spec.Required.ToArray();
                tools.Add(new Dictionary<string, object>
                {
                    { "type", "function" },
                    { "function", new Dictionary<string, object>
                        {
                            { "name", spec.Name },
                            { "description", spec.Description },
                            { "parameters", parameters },
                        } },
                });
            }
            return AiJson.Serialize(tools);
        }

        // ---------------------------------------------------------- 实现

        private static AiToolResult GetContext(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            // Reads the live OneNote state instead of the context. Page and section ids overwrite
            // the context only when non-empty, but PageTitle is always replaced, becoming empty
            // when no page is open.
            string pageId = app.CurrentPageId() ?? "";
            string sectionId = app.CurrentSectionId() ?? "";
            string title = pageId.Length > 0 ? PageOps.GetPageTitle(app, pageId) : "";
            if (pageId.Length > 0) ctx.PageId = pageId;
            if (sectionId.Length > 0) ctx.SectionId = sectionId;
            ctx.PageTitle = title;
            return Ok("当前页面：" + (title.Length == 0 ? "(无标题)" : title),
                new Dictionary<string, object>
                {
                    { "pageId", pageId },
                    { "pageTitle", title },
                    { "sectionId", sectionId },
                    { "sectionName", PageOps.GetSectionName(app, sectionId) },
                });
        }

        /// <summary>
        /// Reads one window of the page's Markdown; the model pages through longer text by passing
        /// back offset plus the returned length.
        /// </summary>
        private static AiToolResult ReadPage(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            string pageId = ArgStr(args, "pageId", ctx.PageId);
            Require(pageId, "没有可用页面，请先打开一个页面。");
            int offset = ArgInt(args, "offset", 0);
            int limit = ArgInt(args, "limit", 6000);
            // Only the upper bound is clamped: a request for 20000 characters reads 12000; lower
            // values pass through unchanged.
            if (limit > 12000) limit = 12000;
            int total;
            string body = PageOps.ReadPageRange(app, pageId, offset, limit, out total);
            // For example, offset 0 and limit 6000 on a 15000-character page returns 6000
            // characters, so 0 + 6000 < 15000 sets hasMore and the summary reports 6000 of 15000.
            bool hasMore = offset + body.Length < total;
            string title = PageOps.GetPageTitle(app, pageId);
            return Ok(hasMore ? ("已读取前 " + (offset + body.Length) + " 字（共 " + total + " 字，还有后续）")
                : ("已读取全文（" + total + " 字）"),
                new Dictionary<string, object>
                {
                    { "pageId", pageId },
                    { "pageTitle", title },
                    { "markdown", body },
                    { "offset", offset },
                    { "limit", limit },
                    { "total", total },
                    { "hasMore", hasMore },
                });
        }

        private static AiToolResult ReadSelection(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            // Always uses the context page, since the selection belongs to whatever page the
            // session considers current; a null export is treated as no selection.
            Require(ctx.PageId, "当前没有打开的页面。");
            string md = PageOps.ExportSelectionMarkdown(app, ctx.PageId) ?? "";
            return Ok(md.Length == 0 ? "当前没有选中内容" : ("已读取选中内容 " + md.Length + " 字"),
                new Dictionary<string, object> { { "markdown", md }, { "length", md.Length } });
        }

        private static AiToolResult ListSectionPages(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            // Defaults to the session section. The full count is reported in total and in the
            // summary, but at most 80 entries are returned, keeping the reply short for large
            // sections.
            string sectionId = ArgStr(args, "sectionId", ctx.SectionId);
            Require(sectionId, "当前没有打开的分区。");
            List<SectionPageInfo> pages = PageOps.ListSectionPages(app, sectionId);
            List<object> list = new List<object>();
            foreach (SectionPageInfo p in pages)
            {
                if (list.Count >= 80) break;
                list.Add(new Dictionary<string, object>
                {
                    { "title", p.Title }, { "pageId", p.Id }, { "level", p.PageLevel },
                });
            }
            return Ok("分区共 " + pages.Count + " 页",
                new Dictionary<string, object>
                {
                    { "sectionId", sectionId },
                    { "total", pages.Count },
                    { "pages", list },
                });
        }

        private static AiToolResult SearchPages(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            string query = ArgStr(args, "query", "");
            Require(query, "缺少搜索关键词。");
            // sectionId is read with the context section as fallback even though the tool's
            // declared parameters only list query and maxScan.
            string sectionId = ArgStr(args, "sectionId", ctx.SectionId);
            Require(sectionId, "当前没有打开的分区。");
            // maxScan is passed straight to PageOps.SearchPages, which decides how many page
            // bodies to scan; a non-numeric value falls back to 30.
            int maxScan = ArgInt(args, "maxScan", 30);
            List<SectionPageInfo> hits = PageOps.SearchPages(app, sectionId, query, maxScan);
            List<object> list = new List<object>();
            foreach (SectionPageInfo h in hits)
            {
                list.Add(new Dictionary<string, object> { { "title", h.Title }, { "pageId", h.Id } });
            }
            return Ok(hits.Count == 0 ? "没有找到匹配页面" : ("找到 " + hits.Count + " 个匹配页面"),
                new Dictionary<string, object> { { "query", query }, { "hits", list } });
        }

        private static AiToolResult InsertMarkdown(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            Require(ctx.PageId, "当前没有打开的页面。");
            // The markdown is normalised before the emptiness check, so content that normalises to
            // nothing is rejected with "nothing to insert" instead of inserting an empty block.
            string markdown = AiActions.NormalizeResult(ArgStr(args, "markdown", ""));
            Require(markdown, "没有可插入的内容。");
            // Any target other than page_end, including typos, takes the cursor path; this tool
            // always writes to the context page and ignores pageId.
            string target = (ArgStr(args, "target", "cursor") ?? "cursor").Trim().ToLowerInvariant();
            int n;
            if (target == "page_end")
            {
                n = PageOps.AppendToPage(app, ctx.PageId, markdown, null);
            }
            else
            {
                bool added;
                n = PageOps.InsertMarkdownAtCursor(app, ctx.PageId, markdown, null, out added);
            }
            return new AiToolResult
            {
                Ok = true, Changed = true, PageId = ctx.PageId,
                Summary = "已插入 " + n + " 块",
                DataJson = AiJson.Serialize(new Dictionary<string, object>
                {
                    { "ok", true }, { "blocks", n }, { "pageId", ctx.PageId },
                }),
            };
        }

        private static AiToolResult AppendToPage(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            // Unlike insert_markdown, this accepts an explicit pageId, so it can append to a page
            // other than the one open.
            string pageId = ArgStr(args, "pageId", ctx.PageId);
            Require(pageId, "没有可用页面。");
            string markdown = AiActions.NormalizeResult(ArgStr(args, "markdown", ""));
            Require(markdown, "没有可追加的内容。");
            int n = PageOps.AppendToPage(app, pageId, markdown, null);
            return new AiToolResult
            {
                Ok = true, Changed = true, PageId = pageId,
                Summary = "已追加 " + n + " 块到页面末尾",
                DataJson = AiJson.Serialize(new Dictionary<string, object>
                {
                    { "ok", true }, { "blocks", n }, { "pageId", pageId },
                }),
            };
        }

        private static AiToolResult CreatePage(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            string sectionId = ArgStr(args, "sectionId", ctx.SectionId);
            Require(sectionId, "当前没有打开的分区，无法新建页面。");
            // Both the section and non-empty normalised markdown are required before anything is
            // created, so a failed check leaves no empty page behind.
            string markdown = AiActions.NormalizeResult(ArgStr(args, "markdown", ""));
            Require(markdown, "页面正文为空，未新建页面。");
            string title = ArgStr(args, "title", "");
            // A blank title gets a local-time stamp such as "AI 笔记 · 03-14 09:05" in month-day
            // hour:minute form.
            if (string.IsNullOrWhiteSpace(title)) title = "AI 笔记 · " + DateTime.Now.ToString("MM-dd HH:mm");
            string pageId = PageOps.CreatePageFromMarkdown(app, sectionId, title, markdown);
            ctx.PageId = pageId;
            ctx.PageTitle = title;
            // The new page becomes the session's current page before navigation, and a navigation
            // failure is swallowed because the page already exists.
            try { app.NavigateTo(pageId, "", false); } catch { }
            return new AiToolResult
            {
                Ok = true, Changed = true, PageId = pageId,
                Summary = "已新建页面「" + title + "」",
                DataJson = AiJson.Serialize(new Dictionary<string, object>
                {
                    { "ok", true }, { "pageId", pageId }, { "title", title },
                }),
            };
        }

        private static AiToolResult ReplacePage(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            string pageId = ArgStr(args, "pageId", ctx.PageId);
            Require(pageId, "没有可用页面。");
            // markdown is deliberately not checked with Require: an empty or whitespace result
            // clears the body and the summary reports clearing instead of a block count.
            string markdown = AiActions.NormalizeResult(ArgStr(args, "markdown", ""));
            int blocks = PageOps.ReplacePageBody(app, pageId, markdown, null);
            bool empty = string.IsNullOrWhiteSpace(markdown);
            return new AiToolResult
            {
                Ok = true, Changed = true, PageId = pageId,
                Summary = empty ? "已清空页面正文（保留标题）" : ("已整页替换为 " + blocks + " 块"),
                DataJson = AiJson.Serialize(new Dictionary<string, object>
                {
                    { "ok", true }, { "cleared", empty }, { "blocks", blocks }, { "pageId", pageId },
                }),
            };
        }

        private static AiToolResult ReplaceSelection(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            Require(ctx.PageId, "当前没有打开的页面。");
            string markdown = AiActions.NormalizeResult(ArgStr(args, "markdown", ""));
            bool deletedOnly;
            // replaced=0 表示当时没有选中内容，实现会退化为在光标处插入。
            int replaced = PageOps.ReplaceSelectionMarkdown(app, ctx.PageId, markdown, null, out deletedOnly);
            bool empty = string.IsNullOrWhiteSpace(markdown);
            string summary;
            // A positive count means a selection was replaced, or deleted when markdown is blank;
            // zero means the text went to the cursor instead.
            if (replaced > 0)
                summary = empty ? "已删除选中内容（" + replaced + " 段）" : ("已替换选区内容（" + replaced + " 段）");
            else
                summary = "当前没有选中内容，已插入到光标处";
            return new AiToolResult
            {
                Ok = true, Changed = true, PageId = ctx.PageId,
                Summary = summary,
                DataJson = AiJson.Serialize(new Dictionary<string, object>
                {
                    { "ok", true }, { "replaced", replaced }, { "pageId", ctx.PageId },
                }),
            };
        }

        /// <summary>
        /// The title is sent untrimmed to SetPageTitleById, while the summary and returned data
        /// show the trimmed form.
        /// </summary>
        private static AiToolResult RenamePage(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            string pageId = ArgStr(args, "pageId", ctx.PageId);
            Require(pageId, "没有可用页面。");
            string title = ArgStr(args, "title", "");
            Require(title, "新标题为空。");
            PageOps.SetPageTitleById(app, pageId, title);
            // The context title follows the rename only when the renamed page is the session page,
            // compared with ordinal string equality.
            if (pageId == ctx.PageId) ctx.PageTitle = title;
            return new AiToolResult
            {
                Ok = true, Changed = true, PageId = pageId,
                Summary = "已改标题为「" + title.Trim() + "」",
                DataJson = AiJson.Serialize(new Dictionary<string, object>
                {
                    { "ok", true }, { "pageId", pageId }, { "title", title.Trim() },
                }),
            };
        }

        private static AiToolResult DeletePage(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            // Unlike other tools there is no fallback to the context page, so a call without
            // pageId fails here even after the executor's approval.
            string pageId = ArgStr(args, "pageId", "");
            Require(pageId, "缺少要删除的页面 ID。");
            // 安全边界：只允许删除当前分区里的页面，避免模型误删其他分区/笔记本
            List<SectionPageInfo> pages = PageOps.ListSectionPages(app, ctx.SectionId);
            bool inSection = false;
            string title = "";
            // Repeats the section check on the command thread with a fresh listing, so a page that
            // passed the executor's current-page shortcut must still appear in the context
            // section.
            foreach (SectionPageInfo p in pages)
            {
                if (string.Equals(p.Id, pageId, StringComparison.OrdinalIgnoreCase))
                {
                    inSection = true;
                    title = p.Title;
                    break;
                }
            }
            if (!inSection) throw new InvalidOperationException("目标页面不在当前分区，拒绝删除。");
            // The Summary tells the model and user the page went to the OneNote recycle bin; the
            // executor takes no snapshot for this tool.
            app.DeleteHierarchy(pageId, false);
            return new AiToolResult
            {
                Ok = true, Changed = true, PageId = pageId,
                Summary = "已删除页面「" + title + "」，已移入 OneNote 回收站，可从回收站还原。",
                DataJson = AiJson.Serialize(new Dictionary<string, object>
                {
                    { "ok", true }, { "pageId", pageId },
                }),
            };
        }

        private static AiToolResult NavigateTo(OneNote.Interop.OneNoteApp app, AiToolContext ctx, Dictionary<string, object> args)
        {
            string pageId = ArgStr(args, "pageId", ctx.PageId);
            Require(pageId, "没有可用页面。");
            string objectId = ArgStr(args, "objectId", "");
            // An omitted objectId is passed as an empty string, which targets the page itself.
            app.NavigateTo(pageId, objectId ?? "", false);
            return Ok("已跳转到目标页面",
                new Dictionary<string, object> { { "ok", true }, { "pageId", pageId } });
        }

        private static AiToolParam P(string name, string type, string description)
        {
            return new AiToolParam { Name = name, Type = type, Description = description };
        }

        private static AiToolResult Ok(string summary, object data)
        {
            // When data is a dictionary, it is modified in place to carry "ok": true unless it
            // already has an ok key, so every read tool's JSON reports success the same way.
            Dictionary<string, object> dict = data as Dictionary<string, object>;
            if (dict != null && !dict.ContainsKey("ok")) dict["ok"] = true;
            return new AiToolResult { Ok = true, Summary = summary, DataJson = AiJson.Serialize(data) };
        }

        private static void Require(string value, string message)
        {
            // Throws instead of returning a result; Execute's catch turns the message into a
            // failed AiToolResult for the model.
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// A missing key or a null value yields the fallback; non-string values such as the number
        /// 5 become "5", and an explicit empty string is returned as is rather than replaced by the
        /// fallback.
        /// </summary>
        private static string ArgStr(Dictionary<string, object> args, string key, string fallback)
        {
            if (args == null) return fallback;
            object v;
            if (!args.TryGetValue(key, out v) || v == null) return fallback;
            string s = v as string;
            if (s != null) return s;
            return Convert.ToString(v);
        }

        private static int ArgInt(Dictionary<string, object> args, string key, int fallback)
        {
            if (args == null) return fallback;
            object v;
            if (!args.TryGetValue(key, out v) || v == null) return fallback;
            // Numeric values convert directly, with fractions rounded, so 12.7 becomes 13; values
            // that cannot convert, such as "abc" or something too large for an int, fall back
            // instead of failing the tool.
            try
            {
                return Convert.ToInt32(v);
            }
            catch
            {
                return fallback;
            }
        }
    }
}
