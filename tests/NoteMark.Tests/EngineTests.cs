/*
 * Unit tests for the parsing and styling engine that need no OneNote store. Inline Markdown is
 * parsed into Inline trees and flattened by Dump into a compact notation. Block parsing is checked
 * per block type, and the highlighter, LaTeX-to-Unicode, diagram, StyleSet, exporter and CSS theme
 * resolver run on small inputs. Page builds a minimal page in memory, and private PageOps helpers
 * are reached by reflection to check what an update carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using NoteMark.Engine;
using Xunit;

public class EngineTests
{
    public EngineTests() { TestEnv.Init(); ThemeConfig.EnsureDefaultThemes(); }

    static string Dump(List<Inline> runs) => string.Join("", runs.Select(Dump));
    /// <summary>
    /// Flattens one node: text as is, containers as a letter and their children in brackets, so
    /// bold around italic x gives B(I(x)). An unknown node type gives "?" so that a new kind fails
    /// the assertion visibly.
    /// </summary>
    static string Dump(Inline r)
    {
        switch (r)
        {
            case InlineText t: return t.Text;
            case InlineBold b: return "B(" + Dump(b.Children) + ")";
            case InlineItalic i: return "I(" + Dump(i.Children) + ")";
            case InlineStrike s: return "S(" + Dump(s.Children) + ")";
            case InlineHighlight h: return "H(" + Dump(h.Children) + ")";
            case InlineUnderline u: return "U(" + Dump(u.Children) + ")";
            case InlineCode c: return "C(" + c.Code + ")";
            case InlineLatex l: return "L(" + l.Tex + ")";
            case InlineLink k: return "A(" + k.Url + "|" + Dump(k.Children) + ")";
            case InlineImage m: return "IMG(" + m.Alt + "|" + m.Path + ")";
            case InlineAutolink a: return "AU(" + a.Url + ")";
        }
        return "?";
    }

    /// <summary>
    /// Some text stays literal: underscores inside a word, spaced asterisks, a $ before a digit or
    /// space, and invalid or unknown character references. Code spans keep their content raw, and a
    /// link URL may hold balanced brackets.
    /// </summary>
    [Theory]
    [InlineData("a **b** *c* __d__ _e_", "a B(b) I(c) B(d) I(e)")]
    [InlineData("***x*** ~~s~~ ==h== <u>u</u>", "B(I(x)) S(s) H(h) U(u)")]
    [InlineData("**a *b* c**", "B(a I(b) c)")]
    [InlineData("snake_case_name and 2 * 3 * 4", "snake_case_name and 2 * 3 * 4")]
    [InlineData("`a*b*` and ``x ` y``", "C(a*b*) and C(x ` y)")]
    [InlineData(@"\*no\* \$5 \\ \[x]", @"*no* $5 \ [x]")]
    [InlineData("$x^2$ costs $5 and $10, $ a$ $$", "L(x^2) costs $5 and $10, $ a$ $$")]
    [InlineData("[**t**](http://a/b_(c)) ![alt](img/p.png) <https://x.y/z>", "A(http://a/b_(c)|B(t)) IMG(alt|img/p.png) AU(https://x.y/z)")]
    [InlineData("&lt;a&gt; &amp; &#20013; &#x4E2D; &bogus; &#xD800;", "<a> & 中 中 &bogus; &#xD800;")]
    public void InlineParsing(string md, string expected)
    {
        Assert.Equal(expected, Dump(InlineParser.Parse(md)));
    }

    [Fact]
    public void PlainTextStaysTextAndEntitiesCanStayLiteral()
    {
        // Passing false keeps entities and leading spaces literal, giving a single text run.
        var r = InlineParser.Parse("  plain &amp; text", false);
        Assert.Single(r);
        Assert.Equal("  plain &amp; text", ((InlineText)r[0]).Text);
        // #1114112 is 0x110000, one past the last Unicode code point, so it gives null. #x1F600
        // above the BMP gives a surrogate pair.
        Assert.Null(InlineParser.DecodeCharRef("#1114112"));
        Assert.Equal("\U0001F600", InlineParser.DecodeCharRef("#x1F600"));
    }

    [Fact]
    public void BlocksParse()
    {
        // A table, list, quote, details, diagram fence, formula, rule and [toc], separated by
        // blank lines or their own fences.
        var blocks = MarkdownParser.ParseDocument(string.Join("\n",
            "| A | B | C |", "|:--|:-:|--:|", "| 1 | **2** |", "",
            "- [ ] todo", "  - child", "3. three", "",
            "> quoted **x**", "> more", "",
            "<details><summary>Sum</summary>", "inner", "</details>", "",
            "```mermaid", "graph TD", "```", "$$", "a^2", "$$", "***", "[toc]"));
        var t = Assert.IsType<MdTable>(blocks[0]);
        // The delimiter row :--, :-: and --: gives left, center and right for three columns.
        Assert.Equal(3, t.ColumnCount);
        Assert.Equal(new[] { "left", "center", "right" }, t.Alignments);
        // Rows include the header, so row 1 is the body row, whose cells keep their raw Markdown.
        Assert.Equal(2, t.Rows.Count);
        Assert.Equal("**2**", t.Rows[1][1]);
        var lists = blocks.OfType<MarkdownParser.ListBlock>().SelectMany(l => l.Items).ToList();
        // The first item is an unticked task, and its indented line becomes its child.
        Assert.True(lists[0].IsTask && !lists[0].TaskDone);
        Assert.Equal("child", Dump(lists[0].Children[0].Content).Trim());
        Assert.Contains(lists, i => i.Ordered && i.Number == 3);
        var q = blocks.OfType<QuoteBlock>().Single();
        // The quote keeps its source lines and parses its content as nested blocks.
        Assert.Equal("> quoted **x**\n> more", q.Source);
        Assert.Equal("quoted B(x)", Dump(((Paragraph)q.Children[0]).Content));
        var d = blocks.OfType<DetailsBlock>().Single();
        Assert.Equal("Sum", d.Summary);
        Assert.Equal("mermaid", blocks.OfType<DiagramBlock>().Single().Language);
        Assert.Equal(new[] { "a^2" }, blocks.OfType<LatexBlock>().Single().Lines);
        Assert.Equal("***", blocks.OfType<HRule>().Single().Source);
        Assert.Single(blocks.OfType<Toc>());
    }

    [Fact]
    public void HeadingKeepsAHashThatEndsItsLastWord()
    {
        // A # attached to the last word stays as content (C#), while a separated closing ## is
        // stripped.
        var blocks = MarkdownParser.ParseDocument("# C#\n## Title ##");
        Assert.Equal(new[] { "C#", "Title" }, blocks.OfType<Heading>().Select(h => Dump(h.Content)));
    }

    [Fact]
    public void HighlightGivesOneEscapedMarkupPerLine()
    {
        var lines = new List<string> { "int x = 5; // a<b", "/* open", "still */ return \"s&\";", "" };
        string[] m = Highlighter.HighlightBlock("csharp", lines);
        Assert.Equal(4, m.Length);
        // The keyword, number and comment get colour spans, and < in the comment is escaped to
        // &lt;.
        Assert.Matches(@"^<span style='color:#[0-9A-F]{6}'>int</span> x = <span style='color:#[0-9A-F]{6}'>5</span>; <span style='color:#[0-9A-F]{6}'>// a&lt;b</span>$", m[0]);
        Assert.StartsWith("<span", m[1]);
        Assert.Contains(">still */</span>", m[2]);
        Assert.Contains("\"s&amp;\"</span>", m[2]);
        Assert.Equal("", m[3]);
        Assert.DoesNotContain("font-family", string.Join("", m));
        // An unknown language gives escaped plain text and keeps double spaces.
        Assert.Equal(new[] { "a &lt;&amp;&gt;  b" }, Highlighter.HighlightBlock("nolang", new List<string> { "a <&>  b" }));
        // SafeHref rejects a javascript: scheme despite the leading space and mixed case, and
        // leaves an https URL unescaped.
        Assert.Null(Highlighter.SafeHref(" JavaScript:alert(1)"));
        Assert.Equal("https://a?b=1&c", Highlighter.SafeHref("https://a?b=1&c"));
        Assert.Equal("&quot;&amp;", Highlighter.EscapeAttr("\"&"));
    }

    [Fact]
    public void LatexAndDiagramRules()
    {
        // Commands map to symbols, ^2 to a superscript, and \sqrt{...} to √(...).
        Assert.Equal("α² ≤ √(x+1)", LatexInline.ToUnicode(@"\alpha^2 \le \sqrt{x+1}"));
        Assert.Equal("∑ᵢ xᵢ", LatexInline.ToUnicode(@"\sum_i x_i"));
        // An environment has no Unicode form, so the result is null.
        Assert.Null(LatexInline.ToUnicode(@"\begin{matrix}"));
        Assert.Equal("flowchart", DiagramRenderer.NormalizeLang("Flow"));
        Assert.Null(DiagramRenderer.NormalizeLang("python"));
        Assert.Equal("default", DiagramRenderer.MermaidTheme(null));
        byte[] png = new DiagramRenderer().Render("mermaid", new List<string> { "graph TD", "A-->B" });
        // 0x89 is the first byte of the PNG signature.
        Assert.Equal(0x89, png[0]);
    }

    /// <summary>
    /// A page with ID P1 and a PageTitle style at index 0; the body is inserted after it.
    /// </summary>
    static XmlDocument Page(string body) => PageXml.Load(
        "<one:Page xmlns:one='" + PageXml.Ns + "' ID='P1'><one:QuickStyleDef index='0' name='PageTitle' font='Calibri' fontSize='20.0'/>" + body + "</one:Page>");

    [Fact]
    public void UpdateXmlCarriesDefsAndOutlinesWithoutPrivateAttributes()
    {
        var doc = Page("<one:Title><one:OE><one:T><![CDATA[Old]]></one:T></one:OE></one:Title>"
            + "<one:Outline objectID='O1' notemark-touched='1'><one:OEChildren><one:OE objectID='E1'><one:T><![CDATA[x]]></one:T></one:OE></one:OEChildren></one:Outline>"
            + "<one:Outline objectID='O2'><one:OEChildren/></one:Outline>");
        var styles = new StyleSet(doc, ThemeConfig.LoadDefault().Style);
        int h2 = styles.Resolve("h2");
        // Resolving h2 adds a def at the next free index, 1. No body style exists yet, so
        // BodyIndex is -1.
        Assert.Equal(1, h2);
        Assert.Equal("h2", styles.StyleNameOf(1));
        Assert.Equal(-1, styles.BodyIndex());
        var t = typeof(PageOps);
        var touched = (List<XmlElement>)t.GetMethod("GetTouchedOutlines", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { doc });
        // Only the outline marked notemark-touched is returned: O1, not O2.
        Assert.Equal("O1", touched.Single().GetAttribute("objectID"));
        var build = t.GetMethod("BuildUpdateXml", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(XmlDocument), typeof(List<XmlElement>), typeof(StyleSet) }, null);
        string xml = (string)build.Invoke(null, new object[] { doc, touched, styles });
        Assert.DoesNotContain("notemark-touched", xml);
        var up = PageXml.Load(xml);
        var nsm = PageXml.Nsm(up);
        Assert.Equal("P1", up.DocumentElement.GetAttribute("ID"));
        // The update keeps the page ID, both style defs and the touched outline, and drops the
        // title and the private attribute.
        Assert.Equal(2, up.SelectNodes("/one:Page/one:QuickStyleDef", nsm).Count);
        Assert.Single(up.SelectNodes("/one:Page/one:Outline", nsm));
        Assert.Null(up.SelectSingleNode("//one:Title", nsm));
        // Stripping happens on the copy, and the source element keeps its mark.
        Assert.Equal("1", touched[0].GetAttribute("notemark-touched"));

        t.GetMethod("SetPageTitle", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { doc, "a<b" });
        // The title is stored entity-escaped in the CDATA, so a<b becomes a&lt;b.
        Assert.Equal("a&lt;b", ((XmlCDataSection)doc.SelectSingleNode("//one:Title/one:OE/one:T", PageXml.Nsm(doc)).FirstChild).Value);
        var bare = Page("<one:Outline/>");
        t.GetMethod("SetPageTitle", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { bare, "T" });
        // A page without a Title gets one as child 1, right after its QuickStyleDef.
        Assert.Equal("Title", bare.DocumentElement.ChildNodes[1].LocalName);
    }

    [Fact]
    public void ExportKeepsWhatIsNestedUnderAHeading()
    {
        var doc = Page("<one:QuickStyleDef index='1' name='h2' font='Calibri' fontSize='14.0'/><one:Outline><one:OEChildren>"
            + "<one:OE quickStyleIndex='1'><one:T><![CDATA[Head]]></one:T><one:OEChildren><one:OE><one:T><![CDATA[nested]]></one:T></one:OE></one:OEChildren></one:OE>"
            + "</one:OEChildren></one:Outline>");
        // A paragraph nested under a heading OE is exported after the heading line.
        Assert.Equal("## Head\nnested", MarkdownExporter.ExportPage(doc, null).Replace("\r\n", "\n").TrimEnd());
    }

    [Fact]
    public void ThemeRulesForOtherElementsEndingInTheNameDoNotCount()
    {
        // Only rules whose selector ends in the element itself count. "#write h1" sets the heading
        // colour but ".md-toc-h1" does not, and tbody's size leaves the 16px body base.
        var ts = TyporaStyle.Resolve(CssSheet.Parse("body { font-size: 16px } #write h1 { color: #112233 } .md-toc-h1 { color: #999999 } tbody { font-size: 10px }"));
        Assert.Equal("#112233", ts.HeadColor[0]);
        Assert.Equal(16, ts.BasePx);
    }
}
