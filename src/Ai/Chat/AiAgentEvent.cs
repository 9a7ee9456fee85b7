/*
 * Plain data record for one agent event: a kind plus text, tool name, tool result, final result
 * and token total fields.
 */
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    public sealed class AiAgentEvent
    {
        public AiAgentEventKind Kind;
        public string Text;
        public string ToolName;
        public AiToolResult ToolResult;
        public AiResult Final;
        public int TotalTokens;
    }
}
