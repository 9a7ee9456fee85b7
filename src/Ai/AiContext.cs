/*
 * Builds a short bulleted note naming the section, page and notebook, in that order, for a model
 * prompt; blank values are skipped and the others are trimmed.
 */
using System.Text;

namespace NoteMark.Ai
{
    /// <summary>把所在分区、页面标题和笔记本名拼成"页面上下文"，作为附加信息发给模型；
    /// 三者都为空时返回空字符串。</summary>
    public static class AiContext
    {
        public static string Compose(string pageTitle, string sectionName, string notebookName)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(sectionName))
            {
                sb.Append("- 所在分区：").Append(sectionName.Trim()).Append('\n');
            }
            if (!string.IsNullOrWhiteSpace(pageTitle))
            {
                sb.Append("- 所在页面：").Append(pageTitle.Trim()).Append('\n');
            }
            if (!string.IsNullOrWhiteSpace(notebookName))
            {
                sb.Append("- 笔记本：").Append(notebookName.Trim()).Append('\n');
            }
            // With no usable name the closing style instruction is left out too, so the result is
            // an empty string rather than an instruction with nothing to refer to.
            if (sb.Length == 0) return "";
            sb.Append("- 用户处理的是该页面中的一部分内容，请沿用页面已有的术语、语气与结构风格。");
            return sb.ToString();
        }
    }
}
