/*
 * Runs one user message through a request, tool and request loop on a background thread. Send
 * claims the busy flag and starts Run. Run appends the user turn to the session, then each round
 * builds a trimmed message list, calls the provider, stores the assistant reply and runs any
 * requested tools, feeding each result back as a tool message. The loop ends on a reply without
 * tool calls, an error, the tool-round limit or cancellation, and each of these ends reports
 * through the sink and saves the session. Before every request the history is repaired so every
 * tool call has an answer, and older turns are folded into a short note.
 */
using NoteMark.Util;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace NoteMark.Ai.Chat
{
    // 小 Agent：把一轮多次的「请求—工具—再请求」折叠成一条发送。
    //
    // 关键约束：
    //   * 整个请求过程在后台线程上跑，绝不阻塞对话面板的消息泵；
    //   * 工具执行走 AiToolExecutor，本线程阻塞等结果；
    //   * 停止/关闭时必须能立刻退出：发送中止令牌，工具执行同样看令牌；
    //   * 一条用户消息生成的内容必须和会话记录一起落盘——中途停了也要保留已经收到的部分。
    public sealed class AiAgent
    {
        private const int MaxToolResultChars = 6000;   // 工具结果进入后续请求上下文前的截断长度
        /// <summary>
        /// A turn is a block that starts at a user message; blocks older than this count are folded
        /// even when the character budget could still hold them.
        /// </summary>
        private const int KeepRecentUserTurns = 8;     // 结构化重放时保留最近多少轮用户发言原文

        private readonly ChatSession _session;
        private readonly AiToolExecutor _tools;
        private readonly ChatStore _store;
        private readonly Action<AiAgentEvent> _sink;

        /// <summary>
        /// Set by Send and cleared in Run's finally only while it still refers to that run's
        /// source; Cancel reads it without locking, so null simply means there is nothing to
        /// cancel.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Claimed with CompareExchange in Send and reset in Run's finally, so at most one Run is
        /// active per agent.
        /// </summary>
        private int _busy;   // 1 = 后台线程在跑
        private Thread _thread;
        /// <summary>
        /// Throttle state for streamed text: the tick of the last flush, and the text not yet
        /// emitted.
        /// </summary>
        private int _deltaTickMs;
        private readonly StringBuilder _deltaBuf = new StringBuilder();

        public AiAgent(ChatSession session, AiToolExecutor tools, ChatStore store, Action<AiAgentEvent> sink)
        {
            _session = session;
            _tools = tools;
            _store = store;
            _sink = sink;
        }

        /// <summary>
        /// A volatile read, so a polling thread sees the flag that Run's finally clears.
        /// </summary>
        public bool IsBusy { get { return Volatile.Read(ref _busy) == 1; } }

        /// <summary>
        /// Only signals the token; Run notices it between steps, keeps what it already has and
        /// emits Stopped. The local copy guards against the finishing thread nulling _cts between
        /// the check and the call, and the catch absorbs the ObjectDisposedException raised if Run
        /// has already disposed the source.
        /// </summary>
        public void Cancel()
        {
            CancellationTokenSource cts = _cts;
            if (cts == null)
                return;
            try { cts.Cancel(); } catch { }
        }

        // 前台线程调用。忙的时候返回 false。
        public bool Send(string userContent)
        {
            // Blank input is rejected before the busy flag is taken, so it never starts a run.
            if (string.IsNullOrWhiteSpace(userContent))
                return false;
            // Atomic 0 to 1 claim: a second Send during a run returns false instead of starting a
            // parallel thread that would interleave messages in the same session.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return false;

            // Each run gets its own token source, captured by the lambda, so Run cancels and
            // disposes exactly this one even if _cts later points elsewhere.
            CancellationTokenSource cts = new CancellationTokenSource();
            _cts = cts;
            _thread = new Thread(() => Run(userContent, cts));
            // A background thread, so a request still in flight does not keep the process alive on
            // exit.
            _thread.IsBackground = true;
            _thread.Name = "NoteMark.AiChat";
            _thread.Start();
            return true;
        }

        private void Run(string userContent, CancellationTokenSource cts)
        {
            try
            {
                // Configuration is reloaded on every message, so settings changed between sends
                // apply to the next one.
                AiConfig cfg = AiConfig.Load();
                if (!cfg.IsConfigured)
                {
                    Emit(new AiAgentEvent { Kind = AiAgentEventKind.Error, Text = "尚未配置 AI 服务，请先在「AI 配置」里填写服务地址与模型。" });
                    return;
                }

                // The user message is recorded only after the configuration check, so an
                // unconfigured send leaves the session untouched.
                _session.AddMessage(new AiMessage("user", userContent));

                string system = BuildSystem(cfg);
                string toolsJson = AiToolRegistry.BuildToolsJson();
                AiProvider provider = new AiProvider();
                // Starts from the quick-task settings, then Clone puts in the chat token limit;
                // when ChatMaxTokens is zero or less, the quick-task MaxTokens stays.
                AiConfig requestCfg = cfg.ForQuickTask();
                requestCfg = Clone(requestCfg, cfg.ChatMaxTokens);

                int rounds = 0;
                do
                {
                    // Rebuilt from the session every round, so tool results added in the previous
                    // round are included.
                    List<AiMessage> msgs = BuildMessages(system, cfg.ChatMaxContext);
                    Emit(new AiAgentEvent { Kind = AiAgentEventKind.AssistantStart });

                    AiResult r = provider.ChatWithTools(requestCfg, msgs, toolsJson, OnProviderDelta, cts.Token);
                    // Emits any trailing buffered text, so this round's Delta events come before
                    // the error, tool or done events that follow.
                    FlushDelta();

                    if (!r.Ok)
                    {
                        // A failed result after a stop counts as a stop, not an error; whatever
                        // the session already holds is saved on the Stopped path.
                        if (cts.IsCancellationRequested)
                            break; // 按停止走，已收到的内容保留
                        Emit(new AiAgentEvent { Kind = AiAgentEventKind.Error, Text = r.Error });
                        _store.Save(_session);
                        return;
                    }

                    // A reply with no text and no tool calls is not stored, so the history gets no
                    // blank assistant messages.
                    if (!string.IsNullOrEmpty(r.Content) || r.HasToolCalls)
                    {
                        AiMessage amsg = new AiMessage("assistant", r.Content);
                        if (r.HasToolCalls)
                            amsg.ToolCallsJson = BuildToolCallsJson(r.ToolCalls);
                        _session.AddMessage(amsg);
                    }
                    if (cts.IsCancellationRequested)
                        break; // 停止时已收到的正文按 Ok 返回：同样走停止

                    if (!r.HasToolCalls)
                    {
                        Emit(new AiAgentEvent { Kind = AiAgentEventKind.TurnDone, Text = r.Content, Final = r, TotalTokens = r.TotalTokens });
                        _store.Save(_session);
                        return;
                    }

                    // Counts replies that asked for tools. With ChatMaxToolRounds 3, rounds 1 to 3
                    // run their tools and the fourth such reply gets failure results instead; a
                    // setting of 0 or less still allows one round.
                    rounds++;
                    if (rounds > Math.Max(1, cfg.ChatMaxToolRounds))
                    {
                        // 已收到的工具调用还是要各补一条结果，否则下一轮对话会被拒绝（孤立的 tool_call）。
                        foreach (AiToolCall call in r.ToolCalls)
                            AddToolResult(call, AiToolResult.Fail("工具调用次数超过上限，该操作未执行。"));
                        Emit(new AiAgentEvent { Kind = AiAgentEventKind.Error, Text = "工具调用次数超过上限（" + cfg.ChatMaxToolRounds + " 次），已停止。可以把需求拆小一些再试。" });
                        _store.Save(_session);
                        return;
                    }

                    // Tools run one after another on this thread; once a stop is seen, each
                    // remaining call still gets a failure result, so the assistant message never
                    // keeps an unanswered call.
                    foreach (AiToolCall call in r.ToolCalls)
                    {
                        if (cts.IsCancellationRequested)
                        {
                            AddToolResult(call, AiToolResult.Fail("用户已停止，该操作未执行。"));
                            continue;
                        }
                        Emit(new AiAgentEvent { Kind = AiAgentEventKind.ToolStart, ToolName = call.Name });
                        // Blocks this thread until the executor returns; the token is passed along
                        // so the tool can see a stop.
                        AiToolResult tr = _tools.Execute(call, cts.Token);
                        Emit(new AiAgentEvent { Kind = AiAgentEventKind.ToolDone, ToolName = call.Name, ToolResult = tr, Text = tr.Summary });
                        AddToolResult(call, tr);
                    }
                }
                while (!cts.IsCancellationRequested);

                // Reached only through the breaks or the loop condition, and every one of them
                // means cancellation was requested.
                Emit(new AiAgentEvent { Kind = AiAgentEventKind.Stopped, Text = "已停止生成，已收到的内容已保留。" });
                _store.Save(_session);
            }
            catch (Exception ex)
            {
                // Any exception ends the run with an Error event; the save has its own catch, so a
                // failing store cannot throw out of the thread.
                Log.Error(ex, "AI 对话失败");
                Emit(new AiAgentEvent { Kind = AiAgentEventKind.Error, Text = "对话失败：" + ex.Message });
                try { _store.Save(_session); } catch { }
            }
            finally
            {
                FlushDelta();
                // The busy flag is released before _cts is cleared. A new Send may already have
                // stored its own source at that point, so the reference check below keeps that
                // newer one in place.
                Interlocked.Exchange(ref _busy, 0);
                if (ReferenceEquals(_cts, cts))
                    _cts = null;
                try { cts.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Appends each streamed chunk and flushes once 800 characters have gathered or 50 ms have
        /// passed since the last flush; the unchecked subtraction stays correct when TickCount
        /// wraps. Example: ten 20-character chunks within 30 ms stay buffered, and the next chunk
        /// after the 50 ms mark sends all 200 characters as one Delta.
        /// </summary>
        private void OnProviderDelta(string delta)
        {
            if (string.IsNullOrEmpty(delta))
                return;
            _deltaBuf.Append(delta);
            int now = Environment.TickCount;
            // 攒一小段再发，节流前台 marshal 的频率即可——太细的刷新会把 strip 的对账打满。
            if (_deltaBuf.Length >= 800 || unchecked(now - _deltaTickMs) >= 50)
            {
                _deltaTickMs = now;
                FlushDelta();
            }
        }

        private void FlushDelta()
        {
            if (_deltaBuf.Length == 0)
                return;
            string s = _deltaBuf.ToString();
            // Setting Length to 0 empties the builder so the same instance is reused.
            _deltaBuf.Length = 0;
            Emit(new AiAgentEvent { Kind = AiAgentEventKind.Delta, Text = s });
        }

        /// <summary>
        /// A null call stores nothing, and a null result stores a tool message with null content.
        /// The id and name tie the message to its call, so RepairHistory counts that call as
        /// answered.
        /// </summary>
        private void AddToolResult(AiToolCall call, AiToolResult result)
        {
            if (call == null)
                return;
            string data = result != null ? result.DataJson : null;
            if (data != null && data.Length > MaxToolResultChars)
                data = Truncate(data, MaxToolResultChars);
            _session.AddMessage(new AiMessage("tool", data) { ToolCallId = call.Id, Name = call.Name });
        }

        private string BuildSystem(AiConfig cfg)
        {
            // A session with no context falls back to an empty snapshot, so the prompt still
            // builds.
            ChatContextSnapshot ctx = _session.Context ?? new ChatContextSnapshot();

            StringBuilder sb = new StringBuilder();
            sb.Append(AiActions.ChatSystemPrompt(ctx.Compose()));
            // This rule is added after the shared chat prompt on every request.
            sb.Append("\n- 删除页面会移入 OneNote 回收站，且只允许当前分区内的页面；仅在用户明确要求时调用 delete_page，执行前面板会让用户确认。\n");
            return sb.ToString();
        }

        // 把会话记录转成这次请求要发的消息列表：
        //   * 最近若干轮对话（按用户发言切分）原样保留；
        //   * 更早的压缩进一段折叠说明，而不是简单丢弃——否则模型会忘了「之前说过什么」；
        //   * 工具结果单条截断，防止一次读全书就把上下文顶满。
        private List<AiMessage> BuildMessages(string system, int maxContext)
        {
            List<AiMessage> msgs = new List<AiMessage>();
            msgs.Add(new AiMessage("system", system));

            // Repair runs before splitting, so filler results sit in the same block as their
            // assistant message.
            List<AiMessage> history = RepairHistory(_session.SnapshotMessages());
            if (history.Count == 0)
                return msgs;

            // 按用户发言切块；工具结果的截断发生在切块之后，所以不会撕开一组 tool_calls。
            List<List<AiMessage>> blocks = new List<List<AiMessage>>();
            foreach (AiMessage m in history)
            {
                // A new block starts at every user message; messages before the first user message
                // form a leading block of their own.
                if (blocks.Count == 0 || string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))
                    blocks.Add(new List<AiMessage>());
                blocks[blocks.Count - 1].Add(m);
            }

            // Only the newest KeepRecentUserTurns blocks are candidates; with 12 blocks, keepStart
            // is 4 and blocks 0 to 3 are always folded.
            int keepStart = Math.Max(0, blocks.Count - KeepRecentUserTurns);
            // maxContext is treated as a character budget and raised to at least 4000.
            int budget = Math.Max(4000, maxContext);

            // 先按字符预算从最新往回收，超了就停；但至少保留最后一轮。
            List<List<AiMessage>> kept = new List<List<AiMessage>>();
            for (int i = blocks.Count - 1; i >= keepStart; i--)
            {
                int n = BlockLength(blocks[i]);
                // The newest block is kept even if it alone exceeds the budget; after that the
                // walk stops at the first block that does not fit, so the kept blocks stay
                // contiguous. Example: a budget of 4000 with newest blocks of 3000, 1500 and 200
                // characters keeps only the 3000 one.
                if (kept.Count > 0 && n > budget)
                    break;
                kept.Insert(0, blocks[i]);
                budget -= n;
            }

            // The folded blocks are always the oldest ones, indices 0 to foldedCount-1, which is
            // the range BuildFoldNote walks.
            int foldedCount = blocks.Count - kept.Count;
            if (foldedCount > 0)
            {
                string fold = BuildFoldNote(blocks, foldedCount);
                if (!string.IsNullOrEmpty(fold))
                    msgs.Add(new AiMessage("system", "[早前对话已折叠]\n" + fold));
            }

            foreach (List<AiMessage> block in kept)
            {
                foreach (AiMessage m in block)
                {
                    // The stored message is left as it is; a truncated copy with the same id and
                    // name is sent instead.
                    if (string.Equals(m.Role, "tool", StringComparison.OrdinalIgnoreCase) && m.Content != null && m.Content.Length > MaxToolResultChars)
                        msgs.Add(new AiMessage("tool", Truncate(m.Content, MaxToolResultChars)) { ToolCallId = m.ToolCallId, Name = m.Name });
                    else
                        msgs.Add(m);
                }
            }
            return msgs;
        }

        // OpenAI 兼容接口约定：任何一条带 tool_calls 的 assistant 消息，每一个 tool_call 之后都必须
        // 紧跟一条 role=tool、tool_call_id 相同的消息。历史里偶尔会出现缺口（例如停止时中途打断）——
        // 此时服务器会直接拒绝整个请求，这段历史就永久废了。
        // 修法是在发请求前把缺失的补上一条「未执行」：这样模型知道结果不存在而不是又调用一次，
        // 也不会把本轮留下的真实 assistant 文本弄丢。
        private static List<AiMessage> RepairHistory(List<AiMessage> history)
        {
            List<AiMessage> fixedHistory = new List<AiMessage>(history.Count);
            int i = 0;
            // Single pass: each assistant message with tool calls takes the run of tool messages
            // right after it, and each of its ids missing from that run gets a filler result
            // appended after them. Example: calls a, b and c followed by results for a and c give
            // a, c, then a filler for b.
            while (i < history.Count)
            {
                AiMessage m = history[i];
                i++;
                // Null entries are dropped from the repaired list.
                if (m == null)
                    continue;
                fixedHistory.Add(m);

                if (!string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrWhiteSpace(m.ToolCallsJson))
                    continue;

                List<string> ids = ToolCallIds(m.ToolCallsJson);
                if (ids.Count == 0)
                    continue;

                // 紧跟在这条 assistant 后面的连续 tool 消息，逐条记下它们认领的 id。
                HashSet<string> answered = new HashSet<string>(StringComparer.Ordinal);
                while (i < history.Count && history[i] != null
                    && string.Equals(history[i].Role, "tool", StringComparison.OrdinalIgnoreCase))
                {
                    AiMessage t = history[i];
                    i++;
                    fixedHistory.Add(t);
                    if (!string.IsNullOrEmpty(t.ToolCallId))
                        answered.Add(t.ToolCallId);
                }

                foreach (string id in ids)
                {
                    if (answered.Contains(id))
                        continue;
                    fixedHistory.Add(new AiMessage("tool", "{\"ok\":false,\"error\":\"该操作未执行（历史补齐）\"}") { ToolCallId = id });
                }
            }

            // tool 消息前面若没有它的 assistant（会话从中间被截断过），服务器同样会拒绝。整条删掉。
            while (fixedHistory.Count > 0
                && fixedHistory[0] != null
                && string.Equals(fixedHistory[0].Role, "tool", StringComparison.OrdinalIgnoreCase))
                fixedHistory.RemoveAt(0);

            return fixedHistory;
        }

        // 解析 assistant.tool_calls 里每一项的 id。尽量宽松——失败就当没有（不补齐即可，
        // 发出去如果被拒绝总比补上一条假结果强：假结果可能让上下文与实际状态不一致）。
        private static List<string> ToolCallIds(string toolCallsJson)
        {
            List<string> ids = new List<string>();
            try
            {
                // ToolCallsJson 存的是数组本身（见 BuildToolCallsJson）。ParseObject 只吃对象，
                // 所以手工包一层顶层对象再解析。
                string wrapped = "{\"tool_calls\":" + toolCallsJson + "}";
                Dictionary<string, object> root = AiJson.ParseObject(wrapped);
                if (root == null)
                    return ids;
                object[] arr = AiJson.Arr(root, "tool_calls");
                if (arr == null)
                    return ids;
                foreach (object item in arr)
                {
                    Dictionary<string, object> o = item as Dictionary<string, object>;
                    if (o == null)
                        continue;
                    // 顶层字段是 id（OpenAI 约定的 tool_call_id）。
                    string id = AiJson.Str(o, "id", null);
                    if (!string.IsNullOrEmpty(id))
                        ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged, and any ids collected before the failure are still
                // returned.
                Log.Error(ex, "解析历史 tool_calls 失败");
            }
            return ids;
        }

        /// <summary>
        /// Sizes a block as its content plus its stored tool-call JSON; roles and ids are not
        /// counted.
        /// </summary>
        private static int BlockLength(List<AiMessage> block)
        {
            int n = 0;
            foreach (AiMessage m in block)
                n += (m.Content ?? "").Length + (m.ToolCallsJson ?? "").Length;
            return n;
        }

        // 折叠说明：每轮用户发言各取一行，让模型知道「之前聊过什么、改过哪些页面」，
        // 但不重放那些已经过期的工具结果。控制在几百字以内。
        private static string BuildFoldNote(List<List<AiMessage>> blocks, int count)
        {
            StringBuilder sb = new StringBuilder();
            int written = 0;
            // Walks the oldest blocks in order; a block without a user message, such as a leading
            // block, adds no line. The user text comes from the first user message and the reply
            // from the last assistant message with non-blank content.
            for (int i = 0; i < count && i < blocks.Count; i++)
            {
                List<AiMessage> block = blocks[i];
                string userLine = null;
                string assistantLine = null;
                foreach (AiMessage m in block)
                {
                    if (string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase) && userLine == null)
                        userLine = OneLine(m.Content, 40);
                    else if (string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(m.Content))
                        assistantLine = OneLine(m.Content, 40);
                }
                if (userLine == null)
                    continue;
                sb.Append("- 用户：").Append(userLine);
                if (assistantLine != null)
                    sb.Append("；回复：").Append(assistantLine);
                sb.Append('\n');
                // Caps the note at five lines, so with 20 folded turns only the oldest five are
                // summarised.
                if (++written >= 5)
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Example: with max 40, a 50-character line returns its first 40 characters plus an
        /// ellipsis.
        /// </summary>
        private static string OneLine(string text, int max)
        {
            string line = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (line.Length <= max)
                return line;
            return line.Substring(0, max) + "…";
        }

        private static string Truncate(string text, int max)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= max)
                return text ?? "";
            // The notice counts toward max, so a stored truncated copy is not cut again.
            string notice = "\n…（内容已截断，共 " + text.Length + " 字）";
            // Example: 10000 characters with max 6000 keep 6000 minus the notice length, so the
            // result is exactly 6000 long; Math.Max stops the cut from going below zero when the
            // notice is longer than max.
            return text.Substring(0, Math.Max(0, max - notice.Length)) + notice;
        }

        /// <summary>
        /// Produces the array form that ToolCallIds later wraps and parses; a null id or name
        /// becomes an empty string, and empty arguments become an empty object.
        /// </summary>
        private static string BuildToolCallsJson(List<AiToolCall> calls)
        {
            List<object> arr = new List<object>();
            foreach (AiToolCall c in calls)
            {
                Dictionary<string, object> fn = new Dictionary<string, object>();
                fn["name"] = c.Name ?? "";
                fn["arguments"] = string.IsNullOrEmpty(c.Arguments) ? "{}" : c.Arguments;
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["id"] = c.Id ?? "";
                o["type"] = "function";
                o["function"] = fn;
                arr.Add(o);
            }
            return AiJson.Serialize(arr);
        }

        // 对话的预算必须独立于「快捷动作」：动作只写几百字，而对话要读书、要多轮工具调用。
        // 否则一轮正文稍长就会被截断，模型在下一轮看到自己写了半截的消息，于是越修越乱。
        private static AiConfig Clone(AiConfig src, int maxTokens)
        {
            // Only the listed fields are copied; any other setting on the new object keeps
            // AiConfig's default.
            AiConfig c = new AiConfig();
            c.BaseUrl = src.BaseUrl;
            c.Model = src.Model;
            c.ApiKey = src.ApiKey;
            c.Temperature = src.Temperature;
            c.MaxTokens = maxTokens > 0 ? maxTokens : src.MaxTokens;
            c.TimeoutSeconds = src.TimeoutSeconds;
            c.ProfileName = src.ProfileName;
            return c;
        }

        // 事件在后台线程上发出；sink 内部自己负责 Control.Invoke。
        private void Emit(AiAgentEvent e)
        {
            // Sink exceptions are logged and swallowed, so a failing handler cannot abort the run
            // between session updates.
            try
            {
                if (_sink != null)
                    _sink(e);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AI 对话事件回调失败");
            }
        }
    }
}
