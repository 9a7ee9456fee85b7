/*
 * Holds one parsed template: its file path, front-matter metadata and the body left after
 * stripping.
 */
namespace NoteMark.Engine
{
    /// <summary>单个模板条目。</summary>
    public sealed class TemplateItem
    {
        public string FilePath;
        public string Name;
        public string Category;
        public string Description;
        public string Title;
        public int Order;
        public string Body;
    }
}
