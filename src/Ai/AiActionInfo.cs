/*
 * Defines the AI action kinds and the organize options, plus a static catalog of AiActionInfo
 * entries describing each built-in action. Items exposes the fixed list read-only, Find looks an
 * entry up by id, and ForOrganize returns one of three separate organize entries chosen by mode.
 */
using System;
using System.Collections.Generic;

namespace NoteMark.Ai
{
    public enum AiAction
    {
        Polish,
        Translate,
        Summarize,
        Write,
        ToTodo,
        TodoTriage,
        TodoExtract,
        TranslateEx,
        Organize,
        Custom
    }

    public enum AiOrganizeMode
    {
        Overview,
        Merge,
        Suggestions,
        /// <summary>
        /// An alias with the same value as Suggestions, so both names select the same entry in
        /// ForOrganize.
        /// </summary>
        SuggestionsOnly = Suggestions
    }

    public enum AiOrganizeOutput
    {
        NewPage,
        InsertAtCursor
    }

    public enum AiOrganizeDepth
    {
        Compact,
        Standard,
        Detailed
    }

    /// <summary>流式输出的文本增量（在网络线程上回调）。</summary>
    public delegate void AiDeltaHandler(string delta);

    /// <summary>内置 AI 动作的描述：菜单项、快捷键（Ctrl+Shift+1~8 按菜单顺序）与提示词选择。</summary>
    public sealed class AiActionInfo
    {
        /// <summary>
        /// Find matches this id ignoring case.
        /// </summary>
        public string Id;
        public string Label;
        public string Screentip;
        public bool ShowInMenu = true;
        public bool NeedsSelection = true;
        public bool NeedsInstruction;
        public AiAction Action;
        public AiOrganizeMode OrganizeMode;

        /// <summary>
        /// List order is the menu order. The first eight entries keep ShowInMenu true, and the last
        /// two are hidden from menus.
        /// </summary>
        private static readonly List<AiActionInfo> _items = new List<AiActionInfo>
        {
            new AiActionInfo { Id = "polish", Label = "润色", Screentip = "润色选中内容：语句更通顺，保持原意与结构", Action = AiAction.Polish },
            new AiActionInfo { Id = "translate", Label = "翻译", Screentip = "中文译为英文，其他语言译为中文", Action = AiAction.Translate },
            new AiActionInfo { Id = "summarize", Label = "总结", Screentip = "把选中内容总结为要点列表", Action = AiAction.Summarize },
            new AiActionInfo { Id = "totodo", Label = "转为待办", Screentip = "把会议记录、需求等文字拆成待办清单", Action = AiAction.ToTodo },
            new AiActionInfo { Id = "todotriage", Label = "待办排序", Screentip = "按优先级重排并分组选中的待办清单", Action = AiAction.TodoTriage },
            new AiActionInfo { Id = "todoextract", Label = "提取待办", Screentip = "从选中的整页笔记中找出尚未完成的行动项", Action = AiAction.TodoExtract },
            new AiActionInfo { Id = "translateex", Label = "翻译（指定语言/术语）", Screentip = "指定目标语言、术语表或双语对照后翻译", Action = AiAction.TranslateEx, NeedsInstruction = true },
            new AiActionInfo { Id = "custom", Label = "自定义指令", Screentip = "按你输入的要求处理选中内容", Action = AiAction.Custom, NeedsInstruction = true },
            new AiActionInfo { Id = "write", Label = "AI 帮写", Screentip = "按写作要求生成内容，无需选中文字", Action = AiAction.Write, NeedsSelection = false, NeedsInstruction = true, ShowInMenu = false },
            new AiActionInfo { Id = "organize", Label = "整理分区", Screentip = "读取分区内所选页面，生成总览、合并或整理建议", Action = AiAction.Organize, NeedsSelection = false, ShowInMenu = false }
        };

        /// <summary>
        /// Indexed by the numeric mode value, so the order must stay Overview, Merge, Suggestions
        /// (0, 1, 2).
        /// </summary>
        private static readonly AiActionInfo[] _organize =
        {
            OrganizeItem(AiOrganizeMode.Overview, "分区总览"),
            OrganizeItem(AiOrganizeMode.Merge, "分区合并"),
            OrganizeItem(AiOrganizeMode.Suggestions, "整理建议")
        };

        public static IList<AiActionInfo> Items
        {
            // Callers cannot add or remove entries, but each entry is a shared object with public,
            // writable fields.
            get { return _items.AsReadOnly(); }
        }

        public static AiActionInfo Find(string id)
        {
            // Returns null for a null or empty id and for an unknown id. "organize" finds the list
            // entry, not one of the per-mode entries.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var a in _items)
                if (string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        public static AiActionInfo ForOrganize(AiOrganizeMode mode)
        {
            int i = (int)mode;
            // A value outside 0 to 2, such as (AiOrganizeMode)7, falls back to the Overview entry.
            return i >= 0 && i < _organize.Length ? _organize[i] : _organize[0];
        }

        private static AiActionInfo OrganizeItem(AiOrganizeMode mode, string label)
        {
            // All three per-mode entries share the id "organize" and differ only in label and
            // mode.
            return new AiActionInfo
            {
                Id = "organize",
                Label = label,
                Screentip = label,
                Action = AiAction.Organize,
                OrganizeMode = mode,
                NeedsSelection = false,
                ShowInMenu = false
            };
        }
    }
}
