/*
 * Defines the inline syntax tree: an abstract base, leaf nodes holding text, code, TeX, URLs or
 * image alt and path strings, and container nodes (bold, italic, strike, underline, highlight,
 * link) whose child lists let styles nest, so bold inside a link inside italic is three levels
 * deep. All fields are public and mutable, and constructors store the given references without
 * null checks or copying.
 */
using System.Collections.Generic;

namespace NoteMark.Engine
{
    /// <summary>インライン要素</summary>
    public abstract class Inline { }

    /// <summary>プレーンテキスト</summary>
    public sealed class InlineText : Inline
    {
        public string Text;
        public InlineText(string t) { Text = t; }
    }

    /// <summary>太字</summary>
    public sealed class InlineBold : Inline
    {
        /// <summary>
        /// The list passed in becomes this field itself, so the caller and the node share one list
        /// and later edits through either are visible to both.
        /// </summary>
        public List<Inline> Children;
        public InlineBold(List<Inline> children) { Children = children; }
    }

    /// <summary>イタリック</summary>
    public sealed class InlineItalic : Inline
    {
        public List<Inline> Children;
        public InlineItalic(List<Inline> children) { Children = children; }
    }

    /// <summary>取り消し線</summary>
    public sealed class InlineStrike : Inline
    {
        public List<Inline> Children;
        public InlineStrike(List<Inline> children) { Children = children; }
    }

    /// <summary>下線</summary>
    public sealed class InlineUnderline : Inline
    {
        public List<Inline> Children;
        public InlineUnderline(List<Inline> children) { Children = children; }
    }

    /// <summary>インラインコード</summary>
    public sealed class InlineCode : Inline
    {
        public string Code;
        public InlineCode(string code) { Code = code; }
    }

    /// <summary>ハイライト</summary>
    public sealed class InlineHighlight : Inline
    {
        public List<Inline> Children;
        public InlineHighlight(List<Inline> children) { Children = children; }
    }

    /// <summary>数式</summary>
    public sealed class InlineLatex : Inline
    {
        public string Tex;
        public InlineLatex(string tex) { Tex = tex; }
    }

    /// <summary>リンク</summary>
    public sealed class InlineLink : Inline
    {
        public List<Inline> Children;
        public string Url;
        /// <summary>
        /// The parameters are url first, then children, which is the reverse of the field order.
        /// </summary>
        public InlineLink(string url, List<Inline> children) { Url = url; Children = children; }
    }

    /// <summary>画像</summary>
    public sealed class InlineImage : Inline
    {
        public string Alt;
        public string Path;
        public InlineImage(string alt, string path) { Alt = alt; Path = path; }
    }

    /// <summary>自動リンク</summary>
    public sealed class InlineAutolink : Inline
    {
        public string Url;
        public InlineAutolink(string url) { Url = url; }
    }
}
