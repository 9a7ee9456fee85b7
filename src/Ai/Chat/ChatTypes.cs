/*
 * Shared enums for chat agent events, tool risk levels and message bubble roles, plus the approval
 * interface the agent calls before running a risky tool.
 */
using System;
using System.Threading;

namespace NoteMark.Ai.Chat
{
    public enum AiAgentEventKind
    {
        AssistantStart,
        Delta,
        ToolStart,
        ToolDone,
        TurnDone,
        Stopped,
        Error
    }

    /// <summary>工具的风险等级；确认阈值按整数比较，数值不可改动。</summary>
    public enum AiToolLevel
    {
        Read = 0,
        Append = 1,
        Write = 2
    }

    public enum BubbleRole
    {
        User,
        Assistant,
        Tool,
        Error
    }

    /// <summary>执行有风险的工具前征求用户同意；在代理线程上调用并阻塞，true 表示执行。</summary>
    public interface IAiToolGate
    {
        bool Approve(AiToolSpec spec, string preview, string pageTitle, CancellationToken ct);
    }
}
