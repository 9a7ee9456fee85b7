/*
 * Defines the chat data model: a page reference, a context snapshot that renders the editing
 * environment as text sent with a message, a session with a locked message list, and a
 * metadata-only index row. ChatSession guards Messages with SyncRoot, so one thread can append
 * while another reads copies, counts or sizes. RefreshTitle takes the session title from the first
 * user message that still has text once the context header is removed. SyncRoot carries
 * ScriptIgnore, so JavaScriptSerializer-based serialization leaves it out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    /// <summary>分区下的一个页面：ID + 展示标题，供引用与「写入此分区新页」用。</summary>
    public sealed class SectionPageRef
    {
        public string Id = "";
        public string Title = "";
    }

    /// <summary>上下文快照：发往模型前附加的编辑环境（页/选区/分区页列表）。</summary>
    public sealed class ChatContextSnapshot
    {
        /// <summary>
        /// Selection text longer than this many characters is cut in Compose.
        /// </summary>
        public const int MaxSelectionChars = 8000;

        public string NotebookId = "";
        public string SectionId = "";
        public string SectionName = "";
        public string PageId = "";
        public string PageTitle = "";
        public string SelectionMarkdown = "";
        /// <summary>当前分区的页面名册，不含正文。</summary>
        public List<SectionPageRef> SectionPages = new List<SectionPageRef>();
        public int PageCharCount;
        public DateTime CapturedAt = DateTime.Now;

        public bool HasPage { get { return !String.IsNullOrEmpty(PageId); } }
        public bool HasSelection { get { return !String.IsNullOrWhiteSpace(SelectionMarkdown); } }
        public bool HasSectionPages { get { return SectionPages != null && SectionPages.Count > 0; } }

        /// <summary>把环境渲染成一段紧凑的文本。</summary>
        public string Compose() {
            // Each field becomes a "- " line only when it has a value; an empty snapshot still
            // produces the default-target sentence.
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(NotebookId))
                sb.Append("- 笔记本 ID：").Append(NotebookId).Append('\n');
            if (!String.IsNullOrEmpty(SectionName))
                sb.Append("- 所在分区：").Append(SectionName).Append('\n');
            if (!String.IsNullOrEmpty(SectionId))
                sb.Append("- 分区 ID：").Append(SectionId).Append('\n');
            // A page line is written if either the title or the ID is set; a missing title is
            // shown as a placeholder.
            if (!String.IsNullOrEmpty(PageTitle) || !String.IsNullOrEmpty(PageId))
                sb.Append("- 当前页面：").Append(String.IsNullOrEmpty(PageTitle) ? "(无标题)" : PageTitle)
                  .Append("，pageId=").Append(PageId).Append('\n');
            if (PageCharCount > 0)
                sb.Append("- 页面长度：约 ").Append(PageCharCount).Append(" 字\n");
            if (HasSectionPages) {
                sb.Append("- 用户已引用整个分区「").Append(String.IsNullOrEmpty(SectionName) ? "(未命名)" : SectionName)
                  .Append("」，共 ").Append(SectionPages.Count).Append(" 页：\n");
                const int cap = 40;                              // 名册本身进上下文 → 注入块先封顶，全量拉取走工具
                int showN = Math.Min(cap, SectionPages.Count);
                for (int i = 0; i < showN; i++) {
                    SectionPageRef r = SectionPages[i];
                    sb.Append("  · ").Append(String.IsNullOrEmpty(r.Title) ? "(无标题)" : r.Title)
                      .Append("，pageId=").Append(r.Id).Append('\n');
                }
                // Example: 55 pages lists the first 40, then one line saying 15 more are available
                // through the tool.
                if (SectionPages.Count > showN)
                    sb.Append("  · …另有 ").Append(SectionPages.Count - showN).Append(" 页（需要时用 list_section_pages 查看全部）\n");
            }
            // Exactly one default-target sentence is added: section-wide when section pages are
            // attached, otherwise the current page. It has no trailing newline, so the selection
            // block opens with its own.
            if (HasSectionPages) sb.Append("- 默认操作对象是上面列出的整个分区；跨页改动前先确认目标页面，正文用 read_page 按需读取。");
            else sb.Append("- 默认操作对象是上面的当前页面；需要其他页面时先搜索或列目录。");
            if (HasSelection) {
                string sel = SelectionMarkdown.Trim();
                // Truncation is measured on the trimmed text, while the length shown is that of
                // the untrimmed SelectionMarkdown; 9000 characters, for example, keeps the first
                // 8000 and adds the read_selection hint.
                bool truncated = sel.Length > MaxSelectionChars;
                if (truncated) sel = sel.Substring(0, MaxSelectionChars);
                sb.Append("\n用户勾选了「引用选中内容」，以下是选区的 Markdown 原文（")
                  .Append(SelectionMarkdown.Length).Append(" 字");
                if (truncated) sb.Append("，此处只截取前 ").Append(MaxSelectionChars).Append(" 字，其余请用 read_selection 分段读取");
                sb.Append("）：\n");
                sb.Append(sel).Append('\n');
                sb.Append("用户说「这段/选中内容」时指的就是上面这部分。\n");
            }
            return sb.ToString();
        }
    }

    /// <summary>一个会话 = 一条消息时间线 + 进入该会话时刻的上下文 + 当时所用模型。</summary>
    public sealed class ChatSession
    {
        public static ChatSession Create(string model) {
            ChatSession s = new ChatSession();
            // The ID is the first 12 hex characters of a dash-free GUID; ChatStore also uses it as
            // the session's file name.
            s.Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            s.Title = "新对话";
            s.Model = model ?? "";
            return s;
        }

        public void AddMessage(AiMessage message) {
            if (message == null) return;
            lock (SyncRoot) {
                // Recreates the list if deserialization left it null.
                if (Messages == null) Messages = new List<AiMessage>();
                Messages.Add(message);
            }
        }

        public List<AiMessage> SnapshotMessages() {
            // Returns a copy, so callers can enumerate while another thread appends; the message
            // objects themselves are shared, not copied.
            lock (SyncRoot) return new List<AiMessage>(Messages ?? new List<AiMessage>());
        }

        // 计数需要原子读取，不能在另一线程仍在追加时读到半截状态。
        public int MessageCount { get { lock (SyncRoot) return Messages == null ? 0 : Messages.Count; } }

        public int TotalChars() {
            lock (SyncRoot) {
                if (Messages == null) return 0;
                int n = 0;
                // Null content counts as zero characters.
                foreach (AiMessage m in Messages) n += (m.Content ?? "").Length;
                return n;
            }
        }

        /// <summary>用第一条真实用户输入当标题（不带上下文块）。</summary>
        public void RefreshTitle() {
            // Iterates a snapshot, so no lock is held during the scan.
            foreach (AiMessage m in SnapshotMessages()) {
                if (!String.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)) continue;
                string c = m.Content ?? "";
                // 发出去的用户文本是「上下文头 + 【用户消息】+ 原文」；标题要显示原文，不显示上下文块
                int k = c.LastIndexOf("【用户消息】", StringComparison.Ordinal);
                // The last marker is used, so earlier marker text inside the context header does
                // not end up in the title.
                if (k >= 0) c = c.Substring(k + "【用户消息】".Length);
                string one = c.Replace("\r", " ").Replace("\n", " ").Trim();
                if (one.Length == 0) continue;
                // Example: a 25-character message gives its first 20 characters plus an ellipsis;
                // if no user message has text, the title is left unchanged.
                Title = one.Length <= 20 ? one : one.Substring(0, 20) + "…";
                return;
            }
        }

        public string Id = "";
        public string Title = "";
        public DateTime Created = DateTime.Now;
        /// <summary>
        /// ChatStore.Save overwrites this on every save.
        /// </summary>
        public DateTime Updated = DateTime.Now;
        public List<AiMessage> Messages = new List<AiMessage>();
        /// <summary>该会话最近一次抓取的上下文，用于展示。</summary>
        public ChatContextSnapshot Context = new ChatContextSnapshot();
        public string Model = "";
        /// <summary>
        /// Excluded from serialization; it exists only to lock Messages.
        /// </summary>
        [ScriptIgnore]
        public readonly object SyncRoot = new object();
    }

    /// <summary>侧栏列表的一行，只有元数据，不加载消息。</summary>
    public sealed class ChatIndexEntry
    {
        public string Id = "";
        public string Title = "";
        public DateTime Updated = DateTime.Now;
        /// <summary>
        /// Message count as of the last save; ChatStore.Prune drops sessions with zero first.
        /// </summary>
        public int Count;
    }
}
