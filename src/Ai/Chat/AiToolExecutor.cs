/*
 * Runs one model-issued tool call from start to finish. It parses the JSON arguments and asks the
 * injected gate to approve calls whose level reaches the configured threshold, with delete_page
 * always needing approval. It then sends a closure to the command thread through onWorker, where a
 * page snapshot is taken before writes and the spec's Run delegate is called. Any exception thrown
 * there becomes a failed result. The shared AiToolContext is read for default page, section and
 * title, and it is updated afterwards from the result's PageId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NoteMark.Engine;
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    /// <summary>
    /// 工具执行器：参数解析 + 写操作确认 + 交给命令线程执行 + 捕获页面快照。
    /// 真正触碰 OneNote 的闭包都经由构造时注入的 onWorker 派发到插件命令线程。
    /// </summary>
    public sealed class AiToolExecutor
    {
        /// <summary>
        /// Takes a closure and runs it on the plugin command thread, returning that closure's
        /// result; Execute treats a null return as the thread not responding.
        /// </summary>
        private readonly Func<Func<OneNote.Interop.OneNoteApp, AiToolResult>, AiToolResult> _onWorker;
        private readonly IAiToolGate _gate;
        /// <summary>
        /// Shared, mutable session state that the registry's tool implementations read for defaults
        /// and write back into, so it must be the same instance the chat session inspects.
        /// </summary>
        private readonly AiToolContext _ctx;
        private readonly int _confirmThreshold;   // Level 不低于该值需确认；Level.Append=1, Level.Write=2，0 表示全部确认

        public AiToolExecutor(
            Func<Func<OneNote.Interop.OneNoteApp, AiToolResult>, AiToolResult> onWorker,
            IAiToolGate gate,
            AiToolContext ctx,
            AiConfig cfg)
        {
            _onWorker = onWorker;
            _gate = gate;
            _ctx = ctx ?? new AiToolContext();
            // A missing config or ChatConfirm falls back to "write"; an unrecognised value such as
            // "WRITE " is trimmed and lowercased to "write" and ends in the default threshold.
            string mode = cfg != null ? (cfg.ChatConfirm ?? "write") : "write";
            switch (mode.Trim().ToLowerInvariant())
            {
                case "read":   _confirmThreshold = 0;  break; // 全部工具弹确认
                case "append": _confirmThreshold = 1;  break; // Append 以上弹确认
                default:       _confirmThreshold = 2;  break; // 默认：Write 弹确认
            }
        }

        public AiToolContext Context { get { return _ctx; } }

        /// <summary>
        /// Never throws for bad input: unknown tool, invalid JSON, refusal, cancellation, worker
        /// timeout and exceptions from Run all come back as a failed AiToolResult whose message is
        /// shown to the model.
        /// </summary>
        public AiToolResult Execute(AiToolCall call, CancellationToken ct)
        {
            if (call == null) return AiToolResult.Fail("空的工具调用。");
            AiToolSpec spec = AiToolRegistry.Find(call.Name);
            if (spec == null) return AiToolResult.Fail("未知工具：" + call.Name);

            Dictionary<string, object> args = null;
            if (!string.IsNullOrWhiteSpace(call.Arguments))
            {
                // A non-empty argument string that does not parse as a JSON object is rejected
                // here, while an empty one becomes an empty dictionary so tool implementations can
                // fall back to their defaults.
                args = AiJson.ParseObject(call.Arguments);
                if (args == null) return AiToolResult.Fail("工具参数不是合法 JSON，请重新给出参数。");
            }
            if (args == null) args = new Dictionary<string, object>();

            // 删除页面无论确认模式如何都必须先确认。
            bool isDelete = string.Equals(spec.Name, "delete_page", StringComparison.OrdinalIgnoreCase);

            // 确认门放在执行器内部而不是插件调用点：这样模型经 /chat 触发的所有写操作都必须
            // 过确认，谁也没法绕开。gate 为 null 时全部放行。
            if ((int)spec.Level >= _confirmThreshold || isDelete)
            {
                // With no gate, even delete_page runs without a dialog; only the worker-side
                // section check in DeletePage still applies.
                if (_gate != null)
                {
                    // 删除永远弹框确认：从当前分区解析真正要删的页面标题。
                    // 无法确认“这页在当前分区”就拒绝删除，避免模型误删其它笔记本的页面。
                    string preview = BuildPreview(spec, args);
                    string deleteTitle = _ctx.PageTitle;
                    if (isDelete)
                    {
                        string resolvedTitle;
                        if (!TryResolveDeleteTarget(args, out resolvedTitle))
                        {
                            return AiToolResult.Fail("目标页面不在当前分区，拒绝删除。");
                        }
                        deleteTitle = resolvedTitle;
                    }
                    // Approve receives the cancellation token, so stopping the chat while the
                    // dialog is open produces the "stopped" message rather than the "declined"
                    // one.
                    if (!_gate.Approve(spec, preview, deleteTitle, ct))
                    {
                        return AiToolResult.Fail(ct.IsCancellationRequested
                            ? "用户已停止，操作未执行。" : "用户放弃了该操作。");
                    }
                }
            }
            // Checked again after approval because the user may stop during the dialog; the worker
            // checks a third time since the closure can run later on the command thread.
            if (ct.IsCancellationRequested) return AiToolResult.Fail("用户已停止，操作未执行。");

            AiToolResult result = _onWorker(delegate(OneNote.Interop.OneNoteApp app)
            {
                AiToolResult r;
                PageSnapshot snap = null;
                try
                {
                    if (ct.IsCancellationRequested) return AiToolResult.Fail("用户已停止，操作未执行。");
                    // create_page / delete_page 不给"修改前快照回滚"：前者没有旧快照可还原
                    // （页面都还没创建），后者删除后整页已经没了。
                    if (spec.Level >= AiToolLevel.Append
                        && !IsOneOf(spec.Name, "create_page", "delete_page"))
                    {
                        // The snapshot targets the same page the tool will resolve: an explicit
                        // pageId argument, otherwise the session's current page.
                        string targetId = ResolvePageId(args);
                        if (!string.IsNullOrEmpty(targetId))
                        {
                            snap = PageSnapshots.Capture(app, targetId);
                        }
                    }
                    r = spec.Run(app, _ctx, args);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "AI 工具执行失败: " + spec.Name);
                    r = AiToolResult.Fail(ex.Message);
                }
                if (r == null) r = AiToolResult.Fail("工具没有返回结果。");
                // The snapshot is attached even when Run failed, so a partial write can still be
                // rolled back from the chat panel.
                if (snap != null) r.Snapshot = snap;
                return r;
            });
            // On success, any result that carries a PageId becomes the session's current page for
            // later calls.
            if (result == null) return AiToolResult.Fail("执行超时或命令线程未响应。");

            // 同步会话上下文（写操作会改变当前页面）
            if (!string.IsNullOrEmpty(result.PageId)) _ctx.PageId = result.PageId;
            return result;
        }

        private static bool IsOneOf(string name, params string[] candidates)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string c in candidates)
            {
                if (string.Equals(name, c, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Non-string pageId values are converted with Convert.ToString; a missing, null or blank
        /// value falls back to the context page, which may itself be empty.
        /// </summary>
        private string ResolvePageId(Dictionary<string, object> args)
        {
            object v;
            if (args != null && args.TryGetValue("pageId", out v) && v != null)
            {
                string s = v as string ?? Convert.ToString(v);
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            return _ctx.PageId;
        }

        /// <summary>
        /// Prefers the markdown argument, falls back to title, normalises CRLF and trims; a
        /// 450-character body is shown as its first 300 characters plus an ellipsis.
        /// </summary>
        private static string BuildPreview(AiToolSpec spec, Dictionary<string, object> args)
        {
            string md = null;
            object v;
            if (args.TryGetValue("markdown", out v)) md = v as string;
            if (string.IsNullOrEmpty(md) && args.TryGetValue("title", out v)) md = Convert.ToString(v);
            if (string.IsNullOrEmpty(md)) return "";
            md = md.Replace("\r\n", "\n").Trim();
            return md.Length > 300 ? md.Substring(0, 300) + "…" : md;
        }

        /// <summary>
        /// 删除目标必须是当前页面，或在命令线程上列出的当前分区页面之中。
        /// 无法确认就拒绝删除，避免模型把其它笔记本的页面删掉。
        /// </summary>
        private bool TryResolveDeleteTarget(Dictionary<string, object> args, out string title)
        {
            title = _ctx.PageTitle;
            string pageId = ResolvePageId(args);
            if (string.IsNullOrEmpty(pageId)) return false;
            // The current page is accepted without listing the section; any other id costs an
            // extra command-thread round trip before the dialog appears.
            if (string.Equals(pageId, _ctx.PageId, StringComparison.OrdinalIgnoreCase)) return true;

            bool inSection = false;
            string pageTitle = "";
            AiToolResult listed = _onWorker(delegate(OneNote.Interop.OneNoteApp app)
            {
                List<SectionPageInfo> pages = PageOps.ListSectionPages(app, _ctx.SectionId);
                if (pages != null)
                {
                    foreach (SectionPageInfo p in pages)
                    {
                        if (string.Equals(p.Id, pageId, StringComparison.OrdinalIgnoreCase))
                        {
                            inSection = true;
                            pageTitle = p.Title ?? "";
                            break;
                        }
                    }
                }
                return new AiToolResult { Ok = true };
            });
            if (listed == null || !inSection) return false;
            if (!string.IsNullOrWhiteSpace(pageTitle)) title = pageTitle;
            return true;
        }
    }

    /// <summary>页面修改前快照（供聊天面板回滚）。</summary>
    public sealed class PageSnapshot
    {
        /// <summary>
        /// Snapshot file paths; either may be unset, and the CanRestore properties check both that
        /// a path is set and that the file exists at the moment they are read.
        /// </summary>
        public string XmlPath;
        public string MarkdownPath;
        public string PageId = "";
        public string Title = "";
        public DateTime TakenAt = DateTime.Now;

        public bool CanRestoreXml { get { return !string.IsNullOrEmpty(XmlPath) && File.Exists(XmlPath); } }
        public bool CanRestoreMarkdown { get { return !string.IsNullOrEmpty(MarkdownPath) && File.Exists(MarkdownPath); } }
    }
}
