/*
 * Sends OpenAI-style chat completion requests over one shared HttpClient and turns each reply into
 * an AiResult. Complete builds a system and user message pair and hands it to Chat, which posts
 * either a plain request or an SSE stream request. ChatWithTools always streams and also collects
 * tool calls, leaving any further round to the caller. Each request owns a linked
 * CancellationTokenSource whose deadline is first set for the whole request and then pushed
 * forward by Touch on every line read, so it works as an idle timer. Failures in Chat and
 * ChatWithTools come back as Ok=false results carrying a Chinese message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using NoteMark.Util;

namespace NoteMark.Ai
{
    /// <summary>
    /// AI 接口调用（OpenAI 兼容的 Chat Completions）：一次性 / 流式补全 + 工具调用多轮对话。
    ///
    /// 实现走原生网络栈：共享的 System.Net.Http.HttpClient 发 POST+header，
    /// 流式响应按 SSE 逐行读取。
    ///
    /// 超时：先按整次请求用 CancelAfter 设上限；
    /// 收到响应头后改用"手动空闲计时器"——每收到一行数据就 CancelAfter 重新计时。
    /// </summary>
    public sealed class AiProvider
    {
        // 响应体上限（8 MB）：模型失控输出几 GB 时整体读进内存会把插件带进内存墙，恢复前先封顶。
        private const int MaxResponseChars = 8 * 1024 * 1024;

        /// <summary>所有请求共用的 HttpClient；自身不设超时，超时由各请求的 CancellationTokenSource 控制。</summary>
        private static readonly HttpClient Shared;

        /// <summary>
        /// Runs once before the class is first used, so every request shares the same client and
        /// protocol setting; an exception from setting the protocol is swallowed and the client is
        /// still usable.
        /// </summary>
        static AiProvider()
        {
            Shared = CreateSharedClient();
            // 部分环境默认未启用 TLS 1.2：把它并进来，保证现代服务端能握上手；SSLv3 等极不安全选项不主动启用。
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The per-host limit is only raised, never lowered, and ServicePointManager settings apply
        /// to the whole process, not just this client.
        /// </summary>
        private static HttpClient CreateSharedClient()
        {
            // 放宽每个主机的并发连接上限；HttpClient 本身不设超时，超时交给 CancelAfter 控制。
            try
            {
                if (System.Net.ServicePointManager.DefaultConnectionLimit < 32)
                {
                    System.Net.ServicePointManager.DefaultConnectionLimit = 32;
                }
            }
            catch
            {
            }
            return new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        /// <summary>重新设置（续期）cts 的超时，最少 5 秒；cts 已释放时忽略。</summary>
        private static void Touch(CancellationTokenSource cts, int seconds)
        {
            // CancelAfter replaces any pending deadline, so each call restarts the countdown; a
            // request of 3 seconds becomes 5. Calls after the source is disposed are ignored.
            try
            {
                cts.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, seconds)));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>一次性补全（等完整回复后返回）。失败时返回 Ok=false 及中文错误信息。</summary>
        public AiResult Complete(AiConfig cfg, AiActionInfo action, string text, string instruction, CancellationToken ct)
        {
            // Simplest form: no streaming callback and no extra context, so the reply is read in
            // one piece.
            return Complete(cfg, action, text, instruction, null, null, ct);
        }

        /// <summary>一次性补全；若传入 <paramref name="streamDelta"/>，则改用流式（SSE）请求，
        /// 把逐段下来的正文即时回调给调用方。</summary>
        public AiResult Complete(AiConfig cfg, AiActionInfo action, string text, string instruction,
                                 AiDeltaHandler streamDelta, CancellationToken ct)
        {
            return Complete(cfg, action, text, instruction, streamDelta, null, ct);
        }

        /// <summary>一次性补全；在用户消息前拼接 <paramref name="extraContext"/>
        /// 作为上下文信息发给模型。传入 null/空白时不附加任何上下文。</summary>
        public AiResult Complete(AiConfig cfg, AiActionInfo action, string text, string instruction,
                                 AiDeltaHandler streamDelta, string extraContext, CancellationToken ct)
        {
            // The system prompt depends on the action and the instruction; the user prompt also
            // carries the text being worked on.
            string sys = AiActions.SystemPrompt(action, instruction);
            string user = AiActions.UserPrompt(action, text, instruction);
            if (!string.IsNullOrWhiteSpace(extraContext))
            {
                // The context goes before the prompt under a bracketed heading with a blank line
                // between, for example "【上下文信息】\n- 所在页面：X\n\n" followed by the prompt.
                user = "【上下文信息】\n" + extraContext.Trim() + "\n\n" + user;
            }

            var messages = new List<AiMessage>
            {
                new AiMessage("system", sys),
                new AiMessage("user", user)
            };
            return Chat(cfg, messages, streamDelta, ct);
        }

        /// <summary>把若干条消息发给模型；若传入 <paramref name="streamDelta"/>，走 SSE 流式，
        /// 否则一次性等完整回复。</summary>
        public AiResult Chat(AiConfig cfg, IList<AiMessage> messages, AiDeltaHandler streamDelta,
                             CancellationToken ct)
        {
            // The start time is taken before validation, so even the early failures report an
            // elapsed time.
            DateTime started = DateTime.UtcNow;
            try
            {
                // Validation failures return status 0 because no request was sent.
                if (cfg == null || !cfg.IsConfigured)
                {
                    return Fail("尚未配置服务地址或模型", 0, started);
                }
                if (messages == null || messages.Count == 0)
                {
                    return Fail("没有可发送的消息", 0, started);
                }

                // Only the presence of a delta callback chooses streaming.
                bool stream = streamDelta != null;
                // A non-positive configured timeout falls back to 60 seconds.
                int baseTimeout = cfg.TimeoutSeconds > 0 ? cfg.TimeoutSeconds : 60;

                string body = BuildBody(cfg, messages, stream);

                // 先按整次请求设超时（流式至少 120 秒）；流式读取时改为空闲计时：每读到一行数据就续期。
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(cfg.BaseUrl)))
                {
                    // First deadline for the whole request: streaming uses the larger of 120 and
                    // twice the base, so 60 gives 120 and 90 gives 180; a plain request uses the
                    // base itself.
                    Touch(cts, stream ? Math.Max(120, baseTimeout * 2) : baseTimeout);
                    if (!string.IsNullOrEmpty(cfg.ApiKey))
                    {
                        // No Authorization header is sent when the key is empty;
                        // TryAddWithoutValidation adds the value without the client's header
                        // format checks.
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.ApiKey);
                    }
                    if (stream)
                    {
                        request.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
                    }
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // read afterwards under the same token; GetResult blocks the calling thread
                    // until then.
                    using (var resp = Shared.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult())
                    {
                        int status = (int)resp.StatusCode;
                        if (!resp.IsSuccessStatusCode)
                        {
                            // The error body is read as a whole string and passed to FriendlyError
                            // to pull out the server's message.
                            string raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            return Fail(FriendlyError(raw, status), status, started);
                        }

                        // The idle limit after the headers is at least 60 seconds, so a base of 30
                        // gives 60 and 100 gives 100. Only the streaming path renews with it;
                        // ReadWhole runs under the first deadline.
                        int idle = Math.Max(60, baseTimeout);

                        if (stream)
                        {
                            // The lambda renews the linked source's deadline each time ReadStream
                            // reads a line.
                            return ReadStream(resp, cfg, streamDelta, started, cts.Token,
                                () => Touch(cts, idle));
                        }
                        return ReadWhole(resp, started);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // ct is the caller's own token: if it fired, the user cancelled; otherwise the
                // linked source fired because a deadline passed.
                return Fail(ct.IsCancellationRequested ? "已取消" : "请求超时，请检查网络或代理", 0, started);
            }
            catch (HttpRequestException ex)
            {
                // Network-level failures get a fixed message, while the exception itself goes to
                // the log.
                Log.Error(ex, "AI 网络请求失败");
                return Fail("网络请求失败，请检查服务地址、网络或代理", 0, started);
            }
            catch (Exception ex)
            {
                // Any other exception, including ones raised while reading, is reported with its
                // own message.
                Log.Error(ex, "AI 请求失败");
                return Fail("请求失败：" + ex.Message, 0, started);
            }
        }

        // ===== 工具调用（多轮） =====

        /// <summary>带工具定义的流式对话：把 messages + tools 一并发出去，一次请求里接住
        /// 正文增量（逐段回调）和工具调用（ToolCalls）。
        /// 本方法只发起一次请求，多轮循环由调用方在每次返回后判断并自己发下一次。</summary>
        public AiResult ChatWithTools(AiConfig cfg, IList<AiMessage> messages, string toolsJson,
                                      AiDeltaHandler streamDelta, CancellationToken ct)
        {
            DateTime started = DateTime.UtcNow;
            try
            {
                if (cfg == null || !cfg.IsConfigured)
                {
                    return Fail("尚未配置服务地址或模型", 0, started);
                }
                if (messages == null || messages.Count == 0)
                {
                    return Fail("没有可发送的消息", 0, started);
                }

                int baseTimeout = cfg.TimeoutSeconds > 0 ? cfg.TimeoutSeconds : 60;
                // The body always asks for streaming here and carries the tool definitions.
                string body = BuildBody(cfg, messages, true, toolsJson);

                // 读取超时是"空闲计时器"——每收到一行数据就续期；模型思考该调哪个工具、
                // 为它们拼参数时可能长时间不出数据，所以至少放宽到 90 秒。
                int idle;

                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(cfg.BaseUrl)))
                {
                    // One value serves as both the first deadline and the per-line renewal, unlike
                    // Chat; a base of 60 gives 120 and a base of 30 gives 90.
                    idle = Math.Max(90, baseTimeout * 2);
                    Touch(cts, idle);
                    if (!string.IsNullOrEmpty(cfg.ApiKey))
                    {
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.ApiKey);
                    }
                    request.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                    using (var resp = Shared.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult())
                    {
                        int status = (int)resp.StatusCode;
                        if (!resp.IsSuccessStatusCode)
                        {
                            string raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            // RawError keeps the unparsed error body for the caller, which Chat
                            // does not do.
                            var result = Fail(FriendlyError(raw, status), status, started);
                            result.RawError = raw;
                            return result;
                        }
                        return ReadStreamWithTools(resp, streamDelta, started, cts.Token,
                            () => Touch(cts, idle));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return Fail(ct.IsCancellationRequested ? "已取消" : "请求超时，请检查网络或代理", 0, started);
            }
            catch (HttpRequestException ex)
            {
                Log.Error(ex, "AI 对话网络请求失败");
                return Fail("网络请求失败，请检查服务地址、网络或代理", 0, started);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AI 对话请求失败");
                return Fail("请求失败：" + ex.Message, 0, started);
            }
        }

        /// <summary>读取带工具调用的 SSE 流：累积正文、思考内容，并按 index 拼接各工具调用的参数。
        /// 被取消、超时、读取出错或超限时丢弃未完成的工具调用，只保留已收到的正文。</summary>
        private static AiResult ReadStreamWithTools(HttpResponseMessage resp, AiDeltaHandler onDelta, DateTime started,
                                                    CancellationToken ct, Action activity)
        {
            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            // SortedDictionary makes tool calls come out ordered by their stream index whatever
            // order the fragments arrive in; callArgs holds the argument fragments under the same
            // index.
            var calls = new SortedDictionary<int, AiToolCall>();
            var callArgs = new Dictionary<int, StringBuilder>();
            // Holds the last non-empty finish_reason seen in any chunk.
            string finishReason = null;
            bool cancelled = false;
            bool overflow = false;
            int promptTokens = 0;
            int completionTokens = 0;
            int status = (int)resp.StatusCode;

            try
            {
                // Disposing the stream on cancellation unblocks a ReadLine waiting on the network;
                // the read then throws and the catch blocks below turn that into a cancellation
                // when nothing was received.
                using (Stream stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (ct.Register(() =>
                {
                    try
                    {
                        stream.Dispose();
                    }
                    catch
                    {
                    }
                }))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    while (true)
                    {
                        // Checked before every blocking read, so a cancel that lands between lines
                        // ends the loop.
                        ct.ThrowIfCancellationRequested();
                        string line = reader.ReadLine();
                        // A null line means the stream ended without a [DONE] marker; that is
                        // still treated as a normal end.
                        if (line == null)
                        {
                            break;
                        }
                        if (activity != null)
                        {
                            // Activity is reported before filtering, so keep-alive and other
                            // non-data lines also renew the idle timer.
                            activity();
                        }
                        line = line.Trim();
                        // Only "data:" lines carry chunks; event, id and comment lines of the SSE
                        // format are skipped.
                        if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        // Drops the five-character "data:" prefix, so "data: {…}" becomes "{…}".
                        string data = line.Substring(5).Trim();
                        if (data == "[DONE]")
                        {
                            break;
                        }

                        // A chunk that does not parse as a JSON object is ignored rather than
                        // ending the read.
                        Dictionary<string, object> chunk = AiJson.ParseObject(data);
                        if (chunk == null)
                        {
                            continue;
                        }
                        // Usage is read before choices are checked, because it can come in a chunk
                        // with an empty choices list; missing fields keep the earlier values.
                        Dictionary<string, object> usage = AiJson.Obj(chunk, "usage");
                        if (usage != null)
                        {
                            promptTokens = AiJson.Int(usage, "prompt_tokens", promptTokens);
                            completionTokens = AiJson.Int(usage, "completion_tokens", completionTokens);
                        }
                        object[] choices = AiJson.Arr(chunk, "choices");
                        if (choices == null || choices.Length == 0)
                        {
                            continue;
                        }
                        // Only the first choice is used.
                        var choice = choices[0] as Dictionary<string, object>;
                        if (choice == null)
                        {
                            continue;
                        }
                        string reason = AiJson.Str(choice, "finish_reason", null);
                        if (!string.IsNullOrEmpty(reason))
                        {
                            finishReason = reason;
                        }
                        Dictionary<string, object> delta = AiJson.Obj(choice, "delta");
                        if (delta == null)
                        {
                            continue;
                        }

                        // Reasoning text is collected for the result but is never passed to the
                        // delta callback.
                        string think = AiJson.Str(delta, "reasoning_content", null);
                        if (!string.IsNullOrEmpty(think))
                        {
                            reasoning.Append(think);
                        }
                        string piece = AiJson.Str(delta, "content", null);
                        if (!string.IsNullOrEmpty(piece))
                        {
                            content.Append(piece);
                            // The limit is checked after appending, so the kept content can pass
                            // the cap by one piece; the break leaves the read loop and the
                            // overflow flag also discards tool calls.
                            if (content.Length > MaxResponseChars)
                            {
                                overflow = true;
                                break;
                            }
                            if (onDelta != null)
                            {
                                try
                                {
                                    // Exceptions from the callback are swallowed so that a failing
                                    // consumer does not stop the read.
                                    onDelta(piece);
                                }
                                catch
                                {
                                }
                            }
                        }

                        object[] toolCalls = AiJson.Arr(delta, "tool_calls");
                        if (toolCalls == null)
                        {
                            continue;
                        }
                        foreach (object item in toolCalls)
                        {
                            var tc = item as Dictionary<string, object>;
                            if (tc == null)
                            {
                                continue;
                            }
                            // A missing index counts as 0. The first fragment for an index creates
                            // the call and its argument buffer; later fragments usually carry only
                            // argument text, so id and name are set only when present.
                            int index = AiJson.Int(tc, "index", 0);
                            AiToolCall call;
                            StringBuilder args;
                            if (!calls.TryGetValue(index, out call))
                            {
                                call = new AiToolCall();
                                calls[index] = call;
                                args = new StringBuilder();
                                callArgs[index] = args;
                            }
                            else
                            {
                                args = callArgs[index];
                            }
                            string id = AiJson.Str(tc, "id", null);
                            if (!string.IsNullOrEmpty(id))
                            {
                                call.Id = id;
                            }
                            Dictionary<string, object> fn = AiJson.Obj(tc, "function");
                            if (fn == null)
                            {
                                continue;
                            }
                            string name = AiJson.Str(fn, "name", null);
                            if (!string.IsNullOrEmpty(name))
                            {
                                call.Name = name;
                            }
                            string argPiece = AiJson.Str(fn, "arguments", null);
                            if (!string.IsNullOrEmpty(argPiece))
                            {
                                args.Append(argPiece);
                                if (args.Length > MaxResponseChars)
                                {
                                    overflow = true;
                                    // This break leaves only the foreach; the overflow check below
                                    // leaves the read loop.
                                    break;
                                }
                            }
                        }
                        if (overflow)
                        {
                            break;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Marking the read as cancelled makes the code below drop every tool call, because
                // their arguments may be incomplete.
                cancelled = true;
                if (content.Length == 0)
                {
                    // ct is the linked token, cancelled by a timeout too: the caller tells them apart.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // A read error can cut a tool call's arguments short, so the calls are dropped too.
                cancelled = true;
                if (content.Length == 0)
                {
                    if (ct.IsCancellationRequested)
                    {
                        // A read failure caused by the disposal on cancellation becomes a
                        // cancellation again, so the caller reports cancel or timeout instead of a
                        // read error.
                        throw new OperationCanceledException(ct);
                    }
                    Log.Error(ex, "AI 对话流式读取失败");
                    return Fail("读取流式响应失败：" + ex.Message, status, started);
                }
                Log.Error(ex, "AI 对话流式读取中断（已保留已接收内容）");
            }

            // The result is Ok even after an interruption, as long as some content was received;
            // NormalizeResult is applied to the text first.
            var result = new AiResult
            {
                Ok = true,
                Content = AiActions.NormalizeResult(content.ToString()),
                Status = status,
                ElapsedMs = Elapsed(started),
                PromptTokens = promptTokens,
                CompletionTokens = completionTokens,
                Reasoning = reasoning.Length > 0 ? reasoning.ToString() : null,
                FinishReason = finishReason
            };
            // A cancel that ended the read without an exception did not set the flag, so the token is
            // checked again here.
            if (ct.IsCancellationRequested)
            {
                cancelled = true;
            }

            // Tool calls are returned only when the stream ended without cancellation or overflow.
            if (!cancelled && !overflow)
            {
                foreach (KeyValuePair<int, AiToolCall> pair in calls)
                {
                    AiToolCall call = pair.Value;
                    StringBuilder args;
                    call.Arguments = callArgs.TryGetValue(pair.Key, out args) ? args.ToString() : "{}";
                    if (string.IsNullOrEmpty(call.Id))
                    {
                        // A call without an id gets one from its index, for example index 2 gives
                        // "call_2", so a tool reply can still name it.
                        call.Id = "call_" + pair.Key.ToString();
                    }
                    result.ToolCalls.Add(call);
                }
            }
            else if (calls.Count > 0)
            {
                Log.Info("AI 对话在工具调用生成过程中中断（{1}），已丢弃 {0} 个未完成的调用",
                    calls.Count, overflow ? "响应超限" : "取消/超时");
            }

            // Empty content is accepted when tool calls came back; only a reply with neither
            // content nor calls counts as a failure.
            if (result.Content.Length == 0 && result.ToolCalls.Count == 0)
            {
                return Fail("模型返回内容为空", status, started);
            }
            // When the server reported no completion usage, it is estimated from the text.
            if (result.CompletionTokens == 0)
            {
                result.CompletionTokens = EstimateTokens(result.Content);
            }
            return result;
        }

        /// <summary>一次性读完整个响应体（受大小上限约束），取出正文与用量。</summary>
        private static AiResult ReadWhole(HttpResponseMessage resp, DateTime started)
        {
            int status = (int)resp.StatusCode;
            // Null here means the body passed the character cap.
            string raw = ReadBodyLimited(resp);
            if (raw == null)
            {
                // The message states the cap in MB, computed from MaxResponseChars.
                return Fail("响应体超过 " + (MaxResponseChars / (1024 * 1024)) + " MB 上限，已中止读取", status, started);
            }
            // The reply text is pulled from the raw JSON by its "content" key and then normalised;
            // an empty result counts as failure.
            string content = AiActions.NormalizeResult(JsonUtil.ExtractString(raw, "content"));
            if (string.IsNullOrEmpty(content))
            {
                return Fail("模型返回内容为空", status, started);
            }
            var result = new AiResult
            {
                Ok = true,
                Content = content,
                Status = status,
                ElapsedMs = Elapsed(started)
            };
            ReadUsage(raw, result);
            return result;
        }

        /// <summary>读取响应体；超过 <see cref="MaxResponseChars"/> 时返回 null。</summary>
        private static string ReadBodyLimited(HttpResponseMessage resp)
        {
            using (Stream stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var buffer = new char[65536];
                var sb = new StringBuilder();
                while (true)
                {
                    int read = reader.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        break;
                    }
                    // Checked before appending, so the returned body never exceeds the cap; with
                    // 100 characters of room left, a 65536-character read returns null. The cap
                    // counts characters, not bytes.
                    if (sb.Length + read > MaxResponseChars)
                    {
                        return null;
                    }
                    sb.Append(buffer, 0, read);
                }
                return sb.ToString();
            }
        }

        /// <summary>逐行读取 SSE 流，把正文增量回调给调用方；中途中断时保留已接收内容。</summary>
        private static AiResult ReadStream(HttpResponseMessage resp, AiConfig cfg, AiDeltaHandler onDelta,
                                           DateTime started, CancellationToken ct, Action activity)
        {
            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            int promptTokens = 0;
            int completionTokens = 0;
            int status = (int)resp.StatusCode;
            bool overflow = false;

            try
            {
                using (Stream stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (ct.Register(() =>
                {
                    try
                    {
                        stream.Dispose();
                    }
                    catch
                    {
                    }
                }))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        string line = reader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }
                        if (activity != null)
                        {
                            activity();
                        }
                        line = line.Trim();
                        if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        string data = line.Substring(5).Trim();
                        if (data == "[DONE]")
                        {
                            break;
                        }

                        // Each field is pulled from the line by key instead of parsing the whole
                        // chunk; if the extraction throws, the line is skipped.
                        string piece, think;
                        try
                        {
                            piece = JsonUtil.ExtractString(data, "content");
                            think = JsonUtil.ExtractString(data, "reasoning_content");
                        }
                        catch
                        {
                            continue;
                        }
                        if (!string.IsNullOrEmpty(think))
                        {
                            reasoning.Append(think);
                        }
                        if (!string.IsNullOrEmpty(piece))
                        {
                            content.Append(piece);
                            if (content.Length > MaxResponseChars)
                            {
                                overflow = true;
                                break;
                            }
                            try
                            {
                                // onDelta is non-null here because Chat calls this method only
                                // when a callback was given.
                                onDelta(piece);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // With nothing received, the cancellation goes up to Chat, which decides between
                // cancel and timeout.
                if (content.Length == 0)
                {
                    // ct is the linked token, cancelled by a timeout too: the caller tells them apart.
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (content.Length == 0)
                {
                    if (ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(ct);
                    }
                    Log.Error(ex, "AI 流式读取失败");
                    return Fail("读取流式响应失败：" + ex.Message, status, started);
                }
                Log.Error(ex, "AI 流式读取中断（已保留已接收内容）");
            }

            // An overflow is only logged; the truncated content is still returned as a successful
            // result.
            if (overflow)
            {
                Log.Error("AI 流式响应超过 {0} MB 上限，已中止读取（保留已接收内容）", MaxResponseChars / (1024 * 1024));
            }

            string text = AiActions.NormalizeResult(content.ToString());
            if (string.IsNullOrEmpty(text))
            {
                return Fail("模型返回内容为空", status, started);
            }
            var result = new AiResult
            {
                Ok = true,
                Content = text,
                Status = status,
                ElapsedMs = Elapsed(started),
                PromptTokens = promptTokens,
                CompletionTokens = completionTokens,
                Reasoning = reasoning.Length > 0 ? reasoning.ToString() : null
            };
            if (result.CompletionTokens == 0)
            {
                result.CompletionTokens = EstimateTokens(text);
            }
            if (result.PromptTokens == 0)
            {
                // A missing prompt count is estimated as half the estimated completion tokens, so
                // 100 gives 50.
                result.PromptTokens = Math.Max(0, EstimateTokens(text) / 2);
            }
            return result;
        }

        /// <summary>从完整响应里读出令牌用量；没有补全用量时按正文粗估。</summary>
        private static void ReadUsage(string raw, AiResult r)
        {
            try
            {
                // If extraction throws, the counts set so far are kept and the rest stay at their
                // defaults.
                r.PromptTokens = JsonUtil.ExtractInt(raw, "prompt_tokens");
                r.CompletionTokens = JsonUtil.ExtractInt(raw, "completion_tokens");
                if (r.CompletionTokens == 0)
                {
                    r.CompletionTokens = EstimateTokens(r.Content);
                }
            }
            catch
            {
            }
        }

        private static string BuildBody(AiConfig cfg, IList<AiMessage> messages, bool stream)
        {
            return BuildBody(cfg, messages, stream, null);
        }

        private static string BuildBody(AiConfig cfg, IList<AiMessage> messages, bool stream,
                                        string toolsJson)
        {
            // A NaN or out-of-range temperature, such as 2.5, is replaced by 0.3.
            double temp = cfg.Temperature;
            if (double.IsNaN(temp) || temp < 0 || temp > 2)
            {
                temp = 0.3;
            }
            // A non-positive token limit falls back to 2048.
            int maxTokens = cfg.MaxTokens > 0 ? cfg.MaxTokens : 2048;

            var sb = new StringBuilder();
            sb.Append("{\"model\":").Append(JsonUtil.Quote(cfg.Model));
            sb.Append(",\"messages\":[");
            for (int i = 0; i < messages.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendMessage(sb, messages[i]);
            }
            sb.Append(']');
            // 工具定义（OpenAI 规范）：附上工具列表，由模型自行决定是否调用。
            if (!string.IsNullOrWhiteSpace(toolsJson))
            {
                // The tools text is inserted as it is, so it must already be a valid JSON array.
                sb.Append(",\"tools\":").Append(toolsJson);
                sb.Append(",\"tool_choice\":\"auto\"");
            }
            // Invariant culture keeps '.' as the decimal point; "0.##" gives at most two decimals,
            // so 0.333 is written as 0.33 and 1 as 1.
            sb.Append(",\"temperature\":").Append(temp.ToString("0.##", CultureInfo.InvariantCulture));
            sb.Append(",\"max_tokens\":").Append(maxTokens);
            sb.Append(stream ? ",\"stream\":true}" : ",\"stream\":false}");
            return sb.ToString();
        }

        private static void AppendMessage(StringBuilder sb, AiMessage m)
        {
            sb.Append("{\"role\":").Append(JsonUtil.Quote(m.Role));
            // An assistant message that carries tool calls sends content as null when it has no
            // text, and its tool_calls JSON is inserted as it is.
            bool hasToolCalls = string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(m.ToolCallsJson);
            if (hasToolCalls && string.IsNullOrEmpty(m.Content))
            {
                sb.Append(",\"content\":null");
            }
            else
            {
                sb.Append(",\"content\":").Append(JsonUtil.Quote(m.Content ?? ""));
            }
            if (hasToolCalls)
            {
                sb.Append(",\"tool_calls\":").Append(m.ToolCallsJson);
            }
            // Tool replies carry the id of the call they answer (an empty string if none) and,
            // when set, the tool name.
            if (string.Equals(m.Role, "tool", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(",\"tool_call_id\":").Append(JsonUtil.Quote(m.ToolCallId ?? ""));
                if (!string.IsNullOrEmpty(m.Name))
                {
                    sb.Append(",\"name\":").Append(JsonUtil.Quote(m.Name));
                }
            }
            sb.Append('}');
        }

        private static string Endpoint(string baseUrl)
        {
            // A base URL that already ends in /chat/completions is kept; otherwise the path is
            // appended after trailing slashes are removed, so a base ending in /v1/ becomes
            // /v1/chat/completions.
            string u = (baseUrl ?? "").Trim().TrimEnd('/');
            if (u.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            {
                return u;
            }
            return u + "/chat/completions";
        }

        private static string FriendlyError(string raw, int status)
        {
            // Uses the server's "message" field when present; otherwise a generic text is used.
            string msg = JsonUtil.ExtractString(raw, "message");
            if (string.IsNullOrEmpty(msg))
            {
                msg = "服务返回错误";
            }
            // 401 and 403, 429, and 5xx get their own explanations; any other status appends the
            // status code to the message.
            if (status == 401 || status == 403)
            {
                return "API Key 无效或无权限（HTTP " + status + "）：" + msg;
            }
            if (status == 429)
            {
                return "请求过于频繁或额度不足（HTTP 429）：" + msg;
            }
            if (status >= 500)
            {
                return "服务端错误（HTTP " + status + "）：" + msg;
            }
            return msg + "（HTTP " + status + "）";
        }

        private static AiResult Fail(string error, int status, DateTime start)
        {
            // Status is 0 for failures that happen before any response is received.
            return new AiResult
            {
                Ok = false,
                Error = error,
                Status = status,
                ElapsedMs = Elapsed(start)
            };
        }

        private static long Elapsed(DateTime start)
        {
            // UTC is used so that local clock changes such as daylight saving do not skew the
            // measurement.
            return (long)(DateTime.UtcNow - start).TotalMilliseconds;
        }

        /// <summary>粗估令牌数（不依赖 tokenizer：CJK 每 1.5 个字符按 1 个 token、其余非空白字符每 4 个按 1 个 token）。</summary>
        public static int EstimateTokens(string text)
        {
            // Characters at or above U+2E80 count as CJK and other whitespace is ignored. For
            // example "你好 ab" gives 2/1.5 + 2/4 ≈ 1.83, which is rounded up to 2.
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            int cjk = 0, other = 0;
            foreach (char ch in text)
            {
                if (ch >= 0x2E80)
                {
                    cjk++;
                }
                else if (!char.IsWhiteSpace(ch))
                {
                    other++;
                }
            }
            return (int)Math.Ceiling(cjk / 1.5 + other / 4.0);
        }
    }
}
