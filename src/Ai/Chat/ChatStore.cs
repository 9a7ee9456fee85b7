/*
 * Persists chat sessions under a chat folder in AiConfig.ConfigDir: one JSON file per session,
 * named by its ID; an index.txt with one pipe-separated line per session holding ID, title, update
 * time and message count; and a last.txt with the last opened session ID. The in-memory Index is
 * rebuilt by Load, updated by Save, Delete and Prune, kept sorted newest first, and rewritten to
 * disk after each change. File access and Index changes run under _ioLock so that a background
 * Save cannot interleave with UI-thread calls. Failures are logged or ignored, so callers get null
 * or an unchanged index instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    /// <summary>
    /// 会话持久化：每个会话一个 JSON 文件 + 一份轻量索引 + 最近打开的会话 ID。
    /// 目录在配置目录下的 chat 子目录。
    /// </summary>
    public sealed class ChatStore
    {
        private readonly object _ioLock = new object(); // 后台线程 Save 与 UI 线程 Load/Delete 互斥
        public static string ChatDir {
            get { return Path.Combine(AiConfig.ConfigDir, "chat"); }
        }
        static string IndexPath {
            get { return Path.Combine(ChatDir, "index.txt"); }
        }
        static string LastPath {
            get { return Path.Combine(ChatDir, "last.txt"); }
        }

        public readonly List<ChatIndexEntry> Index = new List<ChatIndexEntry>();
        public string LastSessionId = "";

        public void Load() {
            lock (_ioLock) LoadCore();
        }

        void LoadCore() {
            // The Index is cleared first, so a read failure leaves it empty rather than holding
            // stale entries.
            Index.Clear();
            try {
                if (!Directory.Exists(ChatDir)) Directory.CreateDirectory(ChatDir);
                if (File.Exists(IndexPath)) {
                    foreach (string line in File.ReadAllLines(IndexPath, Encoding.UTF8)) {
                        string s = (line ?? "").Trim();
                        // Skips blank lines and lines starting with '#', such as the header
                        // SaveIndex writes.
                        if (s.Length == 0 || s[0] == '#') continue;
                        string[] f = s.Split('|');
                        // Lines with fewer than four fields are ignored; titles never contain '|',
                        // because SaveIndex replaces it.
                        if (f.Length < 4) continue;
                        ChatIndexEntry e = new ChatIndexEntry();
                        e.Id = f[0];
                        e.Title = f[1];
                        DateTime dt;
                        // An unparsable time leaves the entry's default of the current time.
                        if (DateTime.TryParseExact(f[2], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                            e.Updated = dt;
                        e.Count = ParseInt(f[3]);
                        if (String.IsNullOrEmpty(e.Id) || !File.Exists(SessionPath(e.Id))) continue;   // 索引与文件脱节就丢弃
                        Index.Add(e);
                    }
                }
                if (File.Exists(LastPath))
                    LastSessionId = File.ReadAllText(LastPath, Encoding.UTF8).Trim();
            } catch (Exception ex) {
                Log.Error(ex, "读取对话会话索引失败");
            }
            SortIndex();
        }

        public ChatSession LoadSession(string id) {
            if (String.IsNullOrEmpty(id)) return null;
            lock (_ioLock) return LoadSessionCore(id);
        }

        ChatSession LoadSessionCore(string id) {
            try {
                string p = SessionPath(id);
                if (!File.Exists(p)) return null;
                // Returns null for a missing file, a null deserialization result, or any read or
                // parse error.
                ChatSession s = AiJson.Deserialize<ChatSession>(File.ReadAllText(p, Encoding.UTF8));
                if (s == null) return null;
                // Null collections and context are replaced so callers can use them without
                // checks; an ID missing from the JSON falls back to the requested one.
                if (s.Messages == null) s.Messages = new List<AiMessage>();
                if (s.Context == null) s.Context = new ChatContextSnapshot();
                if (String.IsNullOrEmpty(s.Id)) s.Id = id;
                // Dates can come back from deserialization as UTC; they are converted to local
                // time to match the DateTime.Now values the model uses.
                if (s.Created.Kind == DateTimeKind.Utc) s.Created = s.Created.ToLocalTime();
                if (s.Updated.Kind == DateTimeKind.Utc) s.Updated = s.Updated.ToLocalTime();
                if (s.Context.CapturedAt.Kind == DateTimeKind.Utc) s.Context.CapturedAt = s.Context.CapturedAt.ToLocalTime();
                if (s.Context.SectionPages == null) s.Context.SectionPages = new List<SectionPageRef>();
                return s;
            } catch (Exception ex) {
                Log.Error(ex, "读取对话会话失败: " + id);
                return null;
            }
        }

        public void Save(ChatSession session) {
            if (session == null || String.IsNullOrEmpty(session.Id)) return;
            lock (_ioLock) {
                try {
                    if (!Directory.Exists(ChatDir)) Directory.CreateDirectory(ChatDir);
                    // Updated and the title are set before serializing, so the JSON file and the
                    // index row agree.
                    session.Updated = DateTime.Now;
                    session.RefreshTitle();
                    string json = AiJson.Serialize(session);
                    WriteAtomic(SessionPath(session.Id), json);
                    // The index lookup ignores the case of the ID.
                    ChatIndexEntry found = Index.Find(delegate(ChatIndexEntry e) {
                        return String.Equals(e.Id, session.Id, StringComparison.OrdinalIgnoreCase);
                    });
                    if (found == null) {
                        found = new ChatIndexEntry();
                        found.Id = session.Id;
                        Index.Add(found);
                    }
                    found.Title = String.IsNullOrEmpty(session.Title) ? "新对话" : session.Title;
                    found.Updated = session.Updated;
                    // MessageCount takes the session's own lock, so the count is consistent even
                    // while another thread appends.
                    found.Count = session.MessageCount;
                    // Sorted before writing, so index.txt is stored newest first.
                    SortIndex();
                    SaveIndex();
                } catch (Exception ex) {
                    Log.Error(ex, "保存对话会话失败: " + session.Id);
                }
            }
        }

        public void Delete(string id) {
            if (String.IsNullOrEmpty(id)) return;
            lock (_ioLock) {
                try {
                    string p = SessionPath(id);
                    // A failed file delete is only logged; the index entry is still removed and
                    // the index rewritten.
                    if (File.Exists(p)) File.Delete(p);
                } catch (Exception ex) {
                    Log.Error(ex, "删除对话会话失败: " + id);
                }
                Index.RemoveAll(delegate(ChatIndexEntry e) {
                    return String.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase);
                });
                SaveIndex();
            }
        }

        /// <summary>原子覆盖：先写临时文件再 Replace，避免写入一半时崩溃把会话整份截断。Replace 不可用时回退到 Copy。</summary>
        static void WriteAtomic(string path, string content) {
            // The temp file sits next to the target, in the same directory.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content, Encoding.UTF8);
            try {
                if (File.Exists(path)) {
                    // Replace needs an existing destination; on a first write, or if Replace
                    // throws, the overwriting Copy below is used.
                    try { File.Replace(tmp, path, null); return; } catch { /* 回退下方 Copy */ }
                }
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            } finally {
                // Runs on every path, including after a successful Replace, and removes any
                // leftover temp file; errors during this cleanup are ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        public void SetLast(string id) {
            // The in-memory value is set before the write, so it changes even if writing last.txt
            // fails.
            LastSessionId = id ?? "";
            lock (_ioLock) {
                try {
                    if (!Directory.Exists(ChatDir)) Directory.CreateDirectory(ChatDir);
                    WriteAtomic(LastPath, LastSessionId);
                } catch { }
            }
        }

        /// <summary>只保留最近 keep 个会话，清掉多出来的。</summary>
        public void Prune(int keep) {
            // A keep of zero or less falls back to 20.
            if (keep <= 0) keep = 20;
            lock (_ioLock) {
                try {
                    int guard = 0;
                    // guard limits the loop to 500 deletions.
                    while (Index.Count > keep && guard++ < 500) {
                        // 优先删最旧的空会话；没有空会话就删最旧的那一个。
                        ChatIndexEntry drop = null;
                        // The Index is sorted newest first, so scanning from the end finds the
                        // oldest empty session. Example: keep 2 with counts [5, 0, 3] from newest
                        // to oldest drops the 0 entry and leaves [5, 3].
                        for (int i = Index.Count - 1; i >= 0; i--)
                            if (Index[i].Count <= 0) { drop = Index[i]; break; }
                        if (drop == null) drop = Index[Index.Count - 1];
                        Delete(drop.Id);
                    }
                } catch (Exception ex) { Log.Error(ex, "清理对话会话失败"); }
            }
        }

        static string SessionPath(string id) {
            return Path.Combine(ChatDir, id + ".json");
        }

        void SaveIndex() {
            try {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# id|title|updated|count");
                foreach (ChatIndexEntry e in Index) {
                    // Pipes and line breaks in titles become spaces, so each entry stays a single
                    // line that LoadCore can parse.
                    string title = (e.Title ?? "").Replace("|", " ").Replace("\r", " ").Replace("\n", " ");
                    sb.AppendLine(e.Id + "|" + title + "|" + e.Updated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + "|" + e.Count.ToString());
                }
                File.WriteAllText(IndexPath, sb.ToString(), Encoding.UTF8);
            } catch (Exception ex) {
                Log.Error(ex, "写入对话会话索引失败");
            }
        }

        void SortIndex() {
            Index.Sort(delegate(ChatIndexEntry a, ChatIndexEntry b) {
                // Comparing b to a sorts by Updated in descending order.
                return b.Updated.CompareTo(a.Updated);
            });
        }

        static int ParseInt(string s) {
            int n;
            // A non-numeric count becomes 0, which Prune treats as an empty session.
            return Int32.TryParse(s, out n) ? n : 0;
        }
    }
}
