/*
 * Data types shared by the chat tools. A context pins the notebook, section and page a tool works
 * in. A result carries a summary for the user, JSON that goes back to the model, and flags for
 * page changes and undo. A spec ties a tool's name, parameters, required names and level to the
 * delegate that runs it.
 */
using System;
using System.Collections.Generic;
using NoteMark.Util;
using OneNote.Interop;

namespace NoteMark.Ai.Chat
{
    // 把模型调用包装成带业务语义的工具。它不绑定任何页面或选区——
    // 页面目标由 Context.PageId / 模型自己挑的 page_id 决定。
    //
    // 安全边界：页面改写/定位/删除都不允许越出 Context 固定的分区。
    // AI 是自然语言入口，不能成为「顺着分区树爬出去」的后门。
    public sealed class AiToolContext
    {
        /// <summary>
        /// Every field defaults to an empty string rather than null.
        /// </summary>
        public string NotebookId = "";
        public string SectionId = "";
        public string SectionName = "";
        public string PageId = "";
        public string PageTitle = "";

        public AiToolContext() { }
    }

    public sealed class AiToolResult
    {
        public bool Ok;
        public bool Changed;            // 实际改动了页面——面板据此刷新列表与预览
        public PageSnapshot Snapshot;   // 写操作需要面板记入撤销栈时使用
        public string Summary = "";     // 给用户看的一句话
        public string DataJson = "{}";  // 回灌给模型的结构化结果
        public string PageId = "";      // 涉及的页面（如有）

        /// <summary>
        /// The same text becomes both the summary and the error field of DataJson; a null error
        /// turns into an empty string only in the JSON.
        /// </summary>
        public static AiToolResult Fail(string error)
        {
            return new AiToolResult
            {
                Ok = false,
                Summary = error,
                DataJson = AiJson.Serialize(new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", error ?? "" }
                })
            };
        }
    }

    public sealed class AiToolParam
    {
        public string Name;
        public string Type;        // string / integer / boolean
        public string Description;
        public AiToolParam() { }
    }

    public sealed class AiToolSpec
    {
        public string Name;
        public string Description;
        public AiToolLevel Level;
        public List<AiToolParam> Params = new List<AiToolParam>();
        public List<string> Required = new List<string>();
        /// <summary>
        /// Takes the app, the pinned context and the parsed arguments keyed by parameter name, and
        /// returns the tool's result.
        /// </summary>
        public Func<OneNoteApp, AiToolContext, Dictionary<string, object>, AiToolResult> Run;
        public AiToolSpec() { }
    }
}
