/*
 * Defines the parsed Markdown block tree as plain field classes with no behavior. Container blocks
 * hold child Blocks, while list items nest through their own Children.
 */
using System.Collections.Generic;

namespace NoteMark.Engine
{
    /// <summary>Markdown block; consumers type-test the concrete classes.</summary>
    public abstract class Block { }

    public sealed class Heading : Block
    {
        public int Level;
        /// <summary>
        /// Content starts as null here and in Paragraph, unlike the pre-filled lists below, so the
        /// builder must assign it.
        /// </summary>
        public List<Inline> Content;
    }

    public sealed class Paragraph : Block
    {
        public List<Inline> Content;
    }

    public sealed class HRule : Block
    {
        public string Source;
    }

    public sealed class Toc : Block { }

    public sealed class CodeBlock : Block
    {
        public string Language = "";
        public List<string> Lines = new List<string>();
    }

    public sealed class DiagramBlock : Block
    {
        public string Language;
        public List<string> Lines = new List<string>();
    }

    public sealed class LatexBlock : Block
    {
        public List<string> Lines = new List<string>();
    }

    public sealed class QuoteBlock : Block
    {
        /// <summary>
        /// Quote and details blocks nest full Block lists, so they can hold code, tables or further
        /// quotes.
        /// </summary>
        public List<Block> Children = new List<Block>();
        public string Source;
    }

    public sealed class DetailsBlock : Block
    {
        public string Summary;
        public List<Block> Children = new List<Block>();
        public string Source;
    }

    public sealed class MdTable : Block
    {
        public int ColumnCount;
        public List<string[]> Rows = new List<string[]>();
        public List<string> Alignments = new List<string>();
    }

    /// <summary>
    /// ListItem does not derive from Block; sub-items go in Children rather than in a block list.
    /// </summary>
    public sealed class ListItem
    {
        public bool Ordered;
        public int Number;
        public bool IsTask;
        public bool TaskDone;
        public List<Inline> Content = new List<Inline>();
        public List<ListItem> Children = new List<ListItem>();
    }

    /// <summary>Saves one exported image; returns the relative link or null.</summary>
    public delegate string ImageSaver(string format, byte[] data, string alt);
}
