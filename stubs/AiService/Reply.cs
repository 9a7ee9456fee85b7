// Part of the AI service stand-in: computes the "model" reply from the request messages. No canned
// answers: text is restated from the user's message, a tool named in it becomes a tool call, and
// a tool result is summarised from its JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AiServiceStub
{
    public sealed class Reply
    {
        public string Text;
        public string ToolName;
        public string ToolArguments;
        public string ToolCallId;

        public static Reply Compute(object[] messages, object[] tools)
        {
            // Only the last message and the latest user message decide the reply. System messages
            // and earlier user turns never shape it, whereas a real model reads the whole
            // conversation.
            var last = messages[messages.Length - 1] as Dictionary<string, object>;
            if (last != null && Field(last, "role") == "tool")
            {
                return new Reply { Text = FromToolResults(messages) };
            }

            string user = "";
            for (int i = messages.Length - 1; i >= 0; i--)
            {
                var m = messages[i] as Dictionary<string, object>;
                if (m != null && Field(m, "role") == "user")
                {
                    user = Field(m, "content") ?? "";
                    break;
                }
            }

            // At most one tool call is produced per reply, always with index 0, while OpenAI's API
            // may return several calls in parallel.
            string tool = NamedTool(user, tools);
            if (tool != null)
            {
                int at = FindName(user, tool);
                return new Reply { ToolName = tool, ToolArguments = Arguments(user.Substring(at + tool.Length)) };
            }
            return new Reply { Text = Restate(user) };
        }

        private static string Field(Dictionary<string, object> o, string key)
        {
            object v;
            return o.TryGetValue(key, out v) ? v as string : null;
        }

        // ---- tool calls ----

        private static string NamedTool(string text, object[] tools)
        {
            if (tools == null)
            {
                return null;
            }
            string best = null;
            int bestAt = int.MaxValue;
            foreach (object t in tools)
            {
                var def = t as Dictionary<string, object>;
                object fn;
                if (def == null || !def.TryGetValue("function", out fn) || !(fn is Dictionary<string, object>))
                {
                    continue;
                }
                string name = Field((Dictionary<string, object>)fn, "name");
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                int at = FindName(text, name);
                if (at >= 0 && (at < bestAt || (at == bestAt && name.Length > best.Length)))
                {
                    best = name;
                    bestAt = at;
                }
            }
            return best;
        }

        private static bool IsWordChar(char c)
        {
            return c == '_' || (c < 128 && char.IsLetterOrDigit(c));
        }

        /// <summary>First position of <paramref name="name"/> as a whole word, or -1.</summary>
        private static int FindName(string text, string name)
        {
            int from = 0;
            while (true)
            {
                int at = text.IndexOf(name, from, StringComparison.Ordinal);
                if (at < 0)
                {
                    return -1;
                }
                int end = at + name.Length;
                if ((at == 0 || !IsWordChar(text[at - 1])) && (end == text.Length || !IsWordChar(text[end])))
                {
                    return at;
                }
                from = at + 1;
            }
        }

        /// <summary>The JSON object written right after the tool name (taken as written), or "{}".</summary>
        private static string Arguments(string rest)
        {
            string s = rest.TrimStart();
            if (s.Length == 0 || s[0] != '{')
            {
                return "{}";
            }
            int end = ObjectEnd(s);
            if (end >= 0)
            {
                return s.Substring(0, end + 1);
            }
            // Unbalanced: passed on as written, as a model would.
            return s.TrimEnd();
        }

        /// <summary>Index of the bracket that closes the JSON object or array starting at 0, or -1
        /// when the text ends before it closes.</summary>
        public static int ObjectEnd(string s)
        {
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                }
                else if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{' || c == '[')
                {
                    depth++;
                }
                else if ((c == '}' || c == ']') && --depth == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        // ---- text after tool results ----

        private static string FromToolResults(object[] messages)
        {
            int first = messages.Length;
            while (first > 0)
            {
                var m = messages[first - 1] as Dictionary<string, object>;
                if (m == null || Field(m, "role") != "tool")
                {
                    break;
                }
                first--;
            }
            var sb = new StringBuilder();
            for (int i = first; i < messages.Length; i++)
            {
                var m = (Dictionary<string, object>)messages[i];
                string name = Field(m, "name") ?? CallName(messages, first, Field(m, "tool_call_id")) ?? "(未知工具)";
                if (sb.Length > 0)
                {
                    sb.Append("\n\n");
                }
                sb.Append("工具 ").Append(name).Append(" 返回：\n\n").Append(Summary(Field(m, "content")));
            }
            return sb.ToString();
        }

        /// <summary>The name of the assistant tool call with this id, searched before the results.</summary>
        private static string CallName(object[] messages, int before, string callId)
        {
            if (string.IsNullOrEmpty(callId))
            {
                return null;
            }
            for (int i = before - 1; i >= 0; i--)
            {
                var m = messages[i] as Dictionary<string, object>;
                object calls;
                if (m == null || !m.TryGetValue("tool_calls", out calls) || !(calls is object[]))
                {
                    continue;
                }
                foreach (object c in (object[])calls)
                {
                    var call = c as Dictionary<string, object>;
                    object fn;
                    if (call != null && Field(call, "id") == callId && call.TryGetValue("function", out fn)
                        && fn is Dictionary<string, object>)
                    {
                        return Field((Dictionary<string, object>)fn, "name");
                    }
                }
            }
            return null;
        }

        private static string Summary(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return "（空结果）";
            }
            object parsed;
            try
            {
                parsed = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(content);
            }
            catch
            {
                return "（不是合法 JSON）" + Cut(content, 200);
            }
            var obj = parsed as Dictionary<string, object>;
            if (obj == null)
            {
                return "- " + Value(parsed);
            }
            if (obj.Count == 0)
            {
                return "（空对象）";
            }
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, object> pair in obj)
            {
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                sb.Append("- ").Append(pair.Key).Append("：").Append(Value(pair.Value));
            }
            return sb.ToString();
        }

        private static string Value(object v)
        {
            if (v == null)
            {
                return "null";
            }
            if (v is string)
            {
                return "\"" + Cut((string)v, 60) + "\"";
            }
            if (v is bool)
            {
                return (bool)v ? "true" : "false";
            }
            if (v is object[])
            {
                return ((object[])v).Length + " 项";
            }
            var d = v as Dictionary<string, object>;
            if (d != null)
            {
                return "{" + string.Join(", ", d.Keys) + "}";
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static string Cut(string s, int max)
        {
            string one = Regex.Replace(s, @"\s+", " ").Trim();
            return one.Length <= max ? one : one.Substring(0, max) + "…";
        }

        // ---- restating the user's text ----

        private static readonly Regex OnlyReply = new Regex(@"只回复\s*[""“「]?([^\s""”」，。,.！!]+)");
        private static readonly Regex MarkdownBlock = new Regex(@"^(#{1,6}\s|[-*+]\s|\d+[.)]\s|>|\|)");

        private static string Restate(string text)
        {
            string t = (text ?? "").Replace("\r\n", "\n");
            int cut = t.IndexOf("\n\n原文：");
            string head = cut >= 0 ? t.Substring(0, cut) : t;
            Match only = OnlyReply.Match(head);
            if (only.Success)
            {
                return only.Groups[1].Value;
            }

            string source;
            int at = t.IndexOf("原文：\n", StringComparison.Ordinal);
            if (at >= 0)
            {
                source = t.Substring(at + 4);
            }
            else
            {
                source = t;
                if (source.StartsWith("【上下文信息】\n", StringComparison.Ordinal) && source.IndexOf("\n\n", StringComparison.Ordinal) > 0)
                {
                    source = source.Substring(source.IndexOf("\n\n", StringComparison.Ordinal) + 2);
                }
                // A leading label line such as "以下内容：" followed by a blank line is dropped.
                int blank = source.IndexOf("\n\n", StringComparison.Ordinal);
                if (blank > 0 && source.IndexOf('\n') == blank && source.Substring(0, blank).TrimEnd().EndsWith("：", StringComparison.Ordinal))
                {
                    source = source.Substring(blank + 2);
                }
            }

            var sb = new StringBuilder();
            bool fence = false;
            foreach (string raw in source.Split('\n'))
            {
                string line = raw.TrimEnd();
                if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    fence = !fence;
                    sb.Append(line).Append('\n');
                    continue;
                }
                if (fence)
                {
                    sb.Append(raw).Append('\n');
                    continue;
                }
                string trimmed = line.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }
                sb.Append(MarkdownBlock.IsMatch(trimmed) ? trimmed : "- " + trimmed).Append('\n');
            }
            string result = sb.ToString().TrimEnd('\n');
            return result.Length > 0 ? result : "（收到的消息没有文字）";
        }

        // ---- shared helpers ----

        /// <summary>Cuts text into at least <paramref name="minPieces"/> pieces (when long enough),
        /// at most 24 characters each, never between the halves of a surrogate pair.</summary>
        public static List<string> Split(string text, int minPieces)
        {
            var pieces = new List<string>();
            int size = Math.Max(1, Math.Min(24, (text.Length + minPieces - 1) / minPieces));
            int i = 0;
            while (i < text.Length)
            {
                int len = Math.Min(size, text.Length - i);
                if (i + len < text.Length && char.IsHighSurrogate(text[i + len - 1]))
                {
                    len++;
                }
                pieces.Add(text.Substring(i, len));
                i += len;
            }
            return pieces;
        }

        /// <summary>Rough token count: 1 per 1.5 CJK characters plus 1 per 4 other non-space characters.</summary>
        public static int EstimateTokens(string text)
        {
            int cjk = 0, other = 0;
            foreach (char ch in text ?? "")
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
