/*
 * Holds a section's id, title and page level, which defaults to one.
 */
namespace NoteMark.Engine
{
    public sealed class SectionPageInfo
    {
        public string Id;
        public string Title;
        public int PageLevel = 1;
    }
}
