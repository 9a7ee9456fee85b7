// Stand-in for an OpenAI-compatible chat completion service (the AI service the add-in calls):
// POST {any prefix}/chat/completions on 127.0.0.1, non-streaming JSON or SSE streaming, tool calls
// streamed as delta.tool_calls, usage, and OpenAI-style error bodies. It is no language model: the
// reply is computed from the request (see Reply.cs).
// Usage: mono AiService.exe PORT MODEL[,MODEL...] [API_KEY]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AiServiceStub
{
    public static class Program
    {
        private static readonly object ConsoleLock = new object();
        private static HashSet<string> _models;
        private static string _apiKey;
        private static int _seq;

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono AiService.exe PORT MODEL[,MODEL...] [API_KEY]");
                return 2;
            }
            _models = new HashSet<string>(args[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            _apiKey = args.Length > 2 && args[2].Length > 0 ? args[2] : null;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Log("AiService listening on http://127.0.0.1:" + port + "/v1");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private static void Log(string line)
        {
            lock (ConsoleLock)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        }

        private static void Serve(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            string what = req.HttpMethod + " " + req.Url.AbsolutePath;
            try
            {
                if (!path.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
                {
                    Error(resp, 404, "unknown path '" + req.Url.AbsolutePath + "'", "invalid_request_error", null);
                    Log(what + " -> 404");
                    return;
                }
                if (req.HttpMethod != "POST")
                {
                    Error(resp, 405, "method " + req.HttpMethod + " not allowed, use POST", "invalid_request_error", null);
                    Log(what + " -> 405");
                    return;
                }
                // With no API_KEY argument, every request is accepted whatever its Authorization
                // header. OpenAI's API answers 401 when no valid key is sent.
                if (_apiKey != null && req.Headers["Authorization"] != "Bearer " + _apiKey)
                {
                    Error(resp, 401, "Incorrect API key provided", "invalid_request_error", "invalid_api_key");
                    Log(what + " -> 401 (bad or missing key)");
                    return;
                }

                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                Dictionary<string, object> root = null;
                string parseError = null;
                try
                {
                    // The serializer accepts text cut off at the end, so the closing brace is checked first.
                    string trimmed = body.Trim();
                    if (Reply.ObjectEnd(trimmed) != trimmed.Length - 1)
                    {
                        throw new FormatException("the JSON text is incomplete or has trailing characters");
                    }
                    root = Json().DeserializeObject(body) as Dictionary<string, object>;
                    if (root == null)
                    {
                        parseError = "request body must be a JSON object";
                    }
                }
                catch (Exception ex)
                {
                    parseError = "could not parse the JSON body: " + ex.Message;
                }
                if (root == null)
                {
                    Error(resp, 400, parseError, "invalid_request_error", null);
                    Log(what + " -> 400 (" + parseError + ")");
                    return;
                }

                string model = root.ContainsKey("model") ? root["model"] as string : null;
                bool stream = root.ContainsKey("stream") && root["stream"] is bool && (bool)root["stream"];
                var tools = root.ContainsKey("tools") ? root["tools"] as object[] : null;
                what += " model=" + (model ?? "(none)") + " stream=" + (stream ? "true" : "false")
                        + " tools=" + (tools != null && tools.Length > 0 ? "yes" : "no");
                if (model == null || !_models.Contains(model))
                {
                    Error(resp, 404, "model '" + (model ?? "") + "' not found", "invalid_request_error", "model_not_found");
                    Log(what + " -> 404 (unknown model)");
                    return;
                }
                // Other request fields, such as max_tokens, temperature, n or tool_choice, are
                // read nowhere, so unlike with OpenAI's API they never change the reply.
                var messages = root.ContainsKey("messages") ? root["messages"] as object[] : null;
                if (messages == null || messages.Length == 0)
                {
                    Error(resp, 400, "'messages' must be a non-empty array", "invalid_request_error", null);
                    Log(what + " -> 400 (no messages)");
                    return;
                }

                Reply reply = Reply.Compute(messages, tools);
                int n = Interlocked.Increment(ref _seq);
                string id = "chatcmpl-" + n;
                if (reply.ToolName != null)
                {
                    reply.ToolCallId = "call_" + n + "_" + reply.ToolName;
                }
                // Both counts are estimates from the raw request body and the reply text, not
                // tokenizer counts like those in the real service's usage figures.
                int promptTokens = Reply.EstimateTokens(body);
                int completionTokens = Reply.EstimateTokens(reply.ToolName != null ? reply.ToolName + reply.ToolArguments : reply.Text);
                if (stream)
                {
                    Streamed(resp, id, model, reply, promptTokens, completionTokens);
                }
                else
                {
                    Whole(resp, id, model, reply, promptTokens, completionTokens);
                }
                Log(what + " -> 200 " + (reply.ToolName != null
                    ? "tool call " + reply.ToolName + " " + reply.ToolArguments
                    : "text (" + reply.Text.Length + " chars)"));
            }
            catch (Exception ex)
            {
                Log(what + " -> failed: " + ex.Message);
                try
                {
                    resp.Abort();
                }
                catch
                {
                }
            }
        }

        private static Dictionary<string, object> Obj(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                d[(string)pairs[i]] = pairs[i + 1];
            }
            return d;
        }

        private static void Send(HttpListenerResponse resp, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            resp.StatusCode = status;
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.OutputStream.Close();
        }

        private static void Error(HttpListenerResponse resp, int status, string message, string type, string code)
        {
            var err = Obj("message", message, "type", type, "param", null, "code", code);
            Send(resp, status, Json().Serialize(Obj("error", err)));
        }

        private static Dictionary<string, object> Usage(int prompt, int completion)
        {
            return Obj("prompt_tokens", prompt, "completion_tokens", completion, "total_tokens", prompt + completion);
        }

        private static object[] ToolCallList(Reply reply, string arguments)
        {
            var fn = Obj("name", reply.ToolName, "arguments", arguments);
            return new object[] { Obj("index", 0, "id", reply.ToolCallId, "type", "function", "function", fn) };
        }

        private static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static void Whole(HttpListenerResponse resp, string id, string model, Reply reply, int prompt, int completion)
        {
            // message.content is the first "content" key of the body: clients may find it by text search.
            Dictionary<string, object> message;
            string finish;
            if (reply.ToolName != null)
            {
                message = Obj("role", "assistant", "content", null, "tool_calls", ToolCallList(reply, reply.ToolArguments));
                finish = "tool_calls";
            }
            else
            {
                message = Obj("role", "assistant", "content", reply.Text);
                finish = "stop";
            }
            var choice = Obj("index", 0, "message", message, "finish_reason", finish);
            var root = Obj("id", id, "object", "chat.completion", "created", Now(), "model", model,
                "choices", new object[] { choice }, "usage", Usage(prompt, completion));
            Send(resp, 200, Json().Serialize(root));
        }

        private static void Streamed(HttpListenerResponse resp, string id, string model, Reply reply, int prompt, int completion)
        {
            resp.StatusCode = 200;
            resp.ContentType = "text/event-stream; charset=utf-8";
            resp.SendChunked = true;
            resp.Headers["Cache-Control"] = "no-cache";
            Stream output = resp.OutputStream;
            long created = Now();
            JavaScriptSerializer json = Json();

            Action<object[], Dictionary<string, object>> chunk = (choices, usage) =>
            {
                var root = Obj("id", id, "object", "chat.completion.chunk", "created", created, "model", model, "choices", choices);
                if (usage != null)
                {
                    root["usage"] = usage;
                }
                Write(output, "data: " + json.Serialize(root) + "\n\n");
            };
            Func<Dictionary<string, object>, string, object[]> delta = (d, finish) =>
                new object[] { Obj("index", 0, "delta", d, "finish_reason", finish) };

            chunk(delta(Obj("role", "assistant"), null), null);
            if (reply.ToolName != null)
            {
                chunk(delta(Obj("tool_calls", ToolCallList(reply, "")), null), null);
                foreach (string piece in Reply.Split(reply.ToolArguments, 2))
                {
                    var fragment = Obj("index", 0, "function", Obj("arguments", piece));
                    chunk(delta(Obj("tool_calls", new object[] { fragment }), null), null);
                }
                chunk(delta(Obj(), "tool_calls"), null);
            }
            else
            {
                foreach (string piece in Reply.Split(reply.Text, 3))
                {
                    chunk(delta(Obj("content", piece), null), null);
                }
                chunk(delta(Obj(), "stop"), null);
            }
            // This final usage chunk with empty choices is always sent. OpenAI's API sends it only
            // when the request asks for it through stream_options.include_usage.
            chunk(new object[0], Usage(prompt, completion));
            Write(output, "data: [DONE]\n\n");
            output.Close();
        }

        private static void Write(Stream output, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }
    }
}
