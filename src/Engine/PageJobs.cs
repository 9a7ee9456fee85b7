/*
 * Plain data carriers passed between the engine's planning and rendering steps, with no logic of
 * their own. Callers fill the public fields: RethemeCtx gathers theme values once, LineJob
 * describes one job over a range of lines, and DiagramJob holds a diagram's element, source lines
 * and image bytes. The assembly attribute lets the test assembly reach these internal types.
 */
using System.Collections.Generic;
using System.Xml;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("NoteMark.Tests")]

namespace NoteMark.Engine
{
    /// <summary>Theme values gathered once for PageOps.RethemeDocument.</summary>
    internal sealed class RethemeCtx
    {
        public string QuoteBg, QuoteBorder, HeadBg;
        public double WidthPt;
        public bool HasCodeTheme;
        public string CodeFont, CodeBg, CodeFg;
        public bool HasTextTheme;
        public string BodyFont, BodyColor, QuoteColor, HeadFg;
        /// <summary>
        /// Fixed at six entries, one per heading level h1–h6.
        /// </summary>
        public string[] HeadFonts = new string[6], HeadSizes = new string[6], HeadColors = new string[6];
        public ThemeConfig Theme;
        public double BodyPt;
        public string LineSpacing;
        public string[] HeadSpaceBefore = new string[6], HeadSpaceAfter = new string[6];
    }

    /// <summary>One planned rendering job over lines Start..End of an OEChildren.</summary>
    internal sealed class LineJob
    {
        public int Start, End;
        public Block Block;
        public string Source;
        public bool AppendRow;
        public List<string> Cells;
        public bool AppendQuote;
        public string QuoteLine;
        public bool EnhanceOnly;
        public string FenceLang;
        public List<string> Lines;
    }

    /// <summary>A diagram area to re-render on a theme change.</summary>
    internal sealed class DiagramJob
    {
        public XmlElement Oe;
        public XmlElement Img;
        public string Lang;
        public List<string> Lines;
        public byte[] Png;
    }
}
