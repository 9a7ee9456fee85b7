/*
 * Drives PageOps end to end against the sample OneNote store. A test moves the store's caret,
 * types Markdown lines, then calls a render, show-source, import, export or AI page method, and
 * reads the page XML back through the app to check styles, Meta elements and line text. xUnit
 * makes a new instance per test, so the constructor opens a fresh copy of the sample and a new
 * OneNoteApp, which Dispose releases. The store and PageOps' static retheme memo are shared by the
 * whole process, so the collection defined here turns off parallel runs for every class that joins
 * it. Helpers find an OE by its text and map its quickStyleIndex to a style name.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;
using NoteMark.Engine;
using OneNote.Interop;
using Microsoft.Office.Interop.OneNote;
using OneNoteStub;
using Xunit;

// The store is one per process: these tests run one at a time, after the parallel ones.
[CollectionDefinition("OneNote store", DisableParallelization = true)]
public class OneNoteStoreCollection { }

[Collection("OneNote store")]
public class EngineJobTests : IDisposable
{
    /// <summary>
    /// Sample store for this test, used to move the caret, type, select and list page lines.
    /// </summary>
    readonly PageStore s;
    readonly OneNoteApp app = new OneNoteApp();

    public EngineJobTests()
    {
        TestEnv.Init();
        // Default theme files are ensured before any render or theme test reads them.
        ThemeConfig.EnsureDefaultThemes();
        s = TestEnv.OpenSample();
    }

    public void Dispose() { app.Dispose(); }

    /// <summary>
    /// Opens page n (0-based in ListPages order) and returns its id, which is Item2 of each entry.
    /// </summary>
    string Open(int page) { string id = s.ListPages()[page].Item2; s.OpenPage(id); return id; }
    /// <summary>
    /// Reads the page XML in piBasic form, without binary data.
    /// </summary>
    XmlDocument Doc(string id) => PageXml.Load(app.GetPageContent(id, PageInfo.piBasic));
    /// <summary>
    /// Gives the index of the first page line equal to text, or -1. Several tests assert -1 to
    /// prove that source markup was replaced.
    /// </summary>
    int Line(string text) => s.PageLines().IndexOf(text);
    static XmlNamespaceManager Nsm(XmlDocument d) => PageXml.Nsm(d);

    /// <summary>
    /// Finds the first OE whose T texts, joined, contain text. First throws when none does, which
    /// fails the test.
    /// </summary>
    static XmlElement OeWithText(XmlDocument d, string text) =>
        d.SelectNodes("//one:OE[one:T]", Nsm(d)).Cast<XmlElement>().First(oe => string.Concat(oe.SelectNodes("one:T", Nsm(d)).Cast<XmlNode>().Select(t => t.InnerText)).Contains(text));

    /// <summary>
    /// Gives the name of the QuickStyleDef matching the OE's quickStyleIndex. An OE without that
    /// attribute yields index '' and so null, which ShowSource's test relies on.
    /// </summary>
    static string StyleName(XmlDocument d, XmlElement oe) =>
        ((XmlElement)d.SelectSingleNode("//one:QuickStyleDef[@index='" + oe.GetAttribute("quickStyleIndex") + "']", Nsm(d)))?.GetAttribute("name");

    /// <summary>
    /// Ends the line with Enter, so the caret moves to a fresh line. A block's last line is typed
    /// with TypeText alone so the caret stays on it.
    /// </summary>
    void TypeLine(string text) { s.TypeText(text); s.PressKey("Enter"); }

    [Fact]
    public void EnterRendersTheLineJustTyped()
    {
        string id = Open(2);
        // Go to the end of the last line and open a new one, so typed text never joins existing
        // content.
        s.SetCaret(s.PageLines().Count - 1); s.PressKey("End"); s.PressKey("Enter");
        TypeLine("## 小节 **粗**");
        bool restored;
        // After Enter the caret sits on the empty next line; the callback supplies the caret
        // line's text. restored reports whether the caret was put back.
        int n = PageOps.RenderCurrentLine(app, id, () => s.CaretLineText, 1, 0, out restored, () => false);
        Assert.True(n > 0);
        var d = Doc(id);
        var h = OeWithText(d, "小节");
        Assert.Equal("h2", StyleName(d, h));
        Assert.Contains("font-weight:bold'>粗</span>", h.InnerText);
        Assert.True(restored);
        // The heading shows without its marks as "小节 粗", and the caret is back on the line after
        // it.
        Assert.Equal(Line("小节 粗") + 1, s.CaretLine);
    }

    [Fact]
    public void EnterAddsAQuoteLineToTheQuoteAbove()
    {
        string id = Open(2);
        s.SetCaret(s.PageLines().Count - 1); s.PressKey("End"); s.PressKey("Enter");
        bool restored;
        foreach (var l in new[] { "> 甲", "> 乙" })
        {
            TypeLine(l);
            // Each quote line is rendered right after its Enter.
            Assert.True(PageOps.RenderCurrentLine(app, id, () => s.CaretLineText, 1, 0, out restored, () => false) > 0);
        }
        var d = Doc(id);
        var quote = (XmlElement)d.SelectSingleNode("//one:OE[one:Meta[@name='notemark:type' and @content='quote']]", Nsm(d));
        // The second line joins the quote above, so one quote OE holds both texts in order.
        Assert.Equal("甲乙", string.Concat(quote.SelectNodes(".//one:T", Nsm(d)).Cast<XmlNode>().Select(t => t.InnerText)));
    }

    [Fact]
    public void SelectionRendersListAndTask()
    {
        string id = Open(2);
        s.SetCaret(s.PageLines().Count - 1); s.PressKey("End"); s.PressKey("Enter");
        TypeLine("- 甲");
        s.TypeText("- [x] 完成");
        // The selection runs from the bullet line to the task line.
        s.Select(Line("- 甲"), Line("- [x] 完成"));
        bool placeholder;
        Assert.True(PageOps.RenderSelection(app, id, s.CaretLineText, out placeholder) > 0);
        var d = Doc(id);
        // A bullet item's first T is an ideographic space followed by a bullet.
        Assert.Equal("\u3000• ", OeWithText(d, "甲").SelectSingleNode("one:T", Nsm(d)).InnerText);
        // A ticked task becomes a Tag with completed='true'.
        Assert.Equal("true", ((XmlElement)OeWithText(d, "完成").SelectSingleNode("one:Tag", Nsm(d))).GetAttribute("completed"));
    }

    [Fact]
    public void SelectionRendersAFormulaClosedOnAQuoteOrTableLine()
    {
        string id = Open(2);
        s.SetCaret(s.PageLines().Count - 1); s.PressKey("End"); s.PressKey("Enter");
        // Two formulas are typed. The first closes with $$ inside a quote line and the second
        // inside a table cell, followed by a delimiter row and a data row.
        foreach (var l in new[] { "$$", "x", "> y $$", "> z", "$$", "w", "| v $$ | u |", "|---|---|" }) TypeLine(l);
        s.TypeText("| 1 | 2 |");
        s.Select(Line("$$"), Line("| 1 | 2 |"));
        bool placeholder;
        Assert.True(PageOps.RenderSelection(app, id, s.CaretLineText, out placeholder) > 0);
        var d = Doc(id);
        // Exactly two latex elements result, and no bare $$ line is left.
        Assert.Equal(2, d.SelectNodes("//one:OE[one:Meta[@name='notemark:type' and @content='latex']]", Nsm(d)).Count);
        Assert.Equal(-1, Line("$$"));
    }

    [Fact]
    public void F5RendersWithThemeAndRestylesAfterThemeChange()
    {
        string id = Open(0);
        // each test's store copy has the same page ids: forget the retheme memo of earlier stores
        ((System.Collections.IDictionary)typeof(PageOps).GetField("RethemeKeys", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        // The current selection is kept so that finally can put it back.
        var cfg = ThemeConfig.Load(null);
        string before = cfg.SelectedTheme;
        try
        {
            bool restored;
            Assert.True(PageOps.RenderPending(app, id, true, out restored) > 0);
            var d = Doc(id);
            // Reads the h1 QuickStyleDef's fontColor from a page.
            string Color(XmlDocument x) => ((XmlElement)x.SelectSingleNode("//one:QuickStyleDef[@name='h1']", Nsm(x))).GetAttribute("fontColor");
            // The colour matches the selected theme's first heading colour, normalized with
            // CssVal.NormColor.
            Assert.Equal(CssVal.NormColor(ThemeConfig.LoadDefault().Style.HeadColor[0]), Color(d));
            Assert.Contains("font-weight:bold'>bold", OeWithText(d, "bold").InnerText);
            // pick the first theme whose h1 colour differs and make it the selected one
            cfg.ListThemes().First(t =>
            {
                // SetSelected runs inside the predicate, so the search stops with the first theme
                // whose colour differs already selected. If no theme differs, First throws.
                Assert.True(ThemeConfig.Load(null).SetSelected(t));
                return CssVal.NormColor(ThemeConfig.LoadDefault().Style.HeadColor[0]) != Color(d);
            });
            Assert.True(PageOps.RenderPending(app, id, true, out restored) > 0);
            // A second F5 must restyle the already rendered heading to the new theme's colour.
            Assert.Equal(CssVal.NormColor(ThemeConfig.LoadDefault().Style.HeadColor[0]), Color(Doc(id)));
        }
        finally { ThemeConfig.Load(null).SetSelected(string.IsNullOrEmpty(before) ? ThemeConfig.DefaultThemeFile : before); }
    }

    [Fact]
    public void F5SkipsTheLinesABlockHasTaken()
    {
        string id = Open(2);
        s.SetCaret(s.PageLines().Count - 1); s.PressKey("End"); s.PressKey("Enter");
        // Code, formula and table blocks are each followed by a === line. The last === is typed
        // without Enter.
        foreach (var l in new[] { "```", "a", "```", "===", "$$", "x", "$$", "===", "| a | b |", "|---|---|", "| 1 | 2 |" }) TypeLine(l);
        s.TypeText("===");
        bool restored;
        Assert.True(PageOps.RenderPending(app, id, false, out restored) > 0);
        var lines = s.PageLines();
        Assert.DoesNotContain("```", lines);
        Assert.DoesNotContain("$$", lines);
        Assert.DoesNotContain("| a | b |", lines);
        // Every block's marker lines are consumed, yet all three === lines survive as text.
        Assert.Equal(3, lines.Count(l => l == "==="));
    }

    [Fact]
    public void ShowSourceTogglesBackToMarkdownAndRendersAgain()
    {
        string id = Open(0);
        bool restored;
        // The whole page is rendered first so the heading carries the h1 style.
        PageOps.RenderPending(app, id, true, out restored);
        s.SetCaret(Line("标题"));
        // ShowSource turns the caret line back into its Markdown source.
        Assert.True(PageOps.ShowSource(app, id, s.CaretLineText));
        Assert.Equal("# 标题", s.CaretLineText.Trim());
        // The source line has no quick style, so StyleName gives null.
        Assert.Null(StyleName(Doc(id), OeWithText(Doc(id), "# 标题")));
        bool placeholder;
        Assert.True(PageOps.RenderSelection(app, id, s.CaretLineText, out placeholder) > 0);
        var d = Doc(id);
        Assert.Equal("h1", StyleName(d, OeWithText(d, "标题")));
        // Rendering again leaves no line holding the source text.
        Assert.Equal(-1, Line("# 标题 "));
    }

    /// <summary>
    /// Sample covering every block and inline kind the importer handles. The image line points to
    /// img/p.png, which Import writes next to the file.
    /// </summary>
    const string Md = @"# 导入测试

## 小节

正文 **粗**、*斜*、~~删~~、`code` [链接](https://example.com) 和 $\alpha^2$

- 项目
  - 子项
1. 第一
- [ ] 待办
- [x] 已办

| 列A | 列B |
|:--|--:|
| 1 | **2** |

```js
let x = 1; // 注释
```

> 引用文字

<details><summary>摘要</summary>

折叠内容
</details>

---

$$
E = mc^2
$$

```mermaid
graph TD
A-->B
```

![图](img/p.png)
";

    /// <summary>
    /// Writes Md and an 8×6 PNG into a new folder under TestEnv.Root, imports it as a page and
    /// returns the page id. dir is passed out for export output. Six hex digits of a new Guid keep
    /// folder names apart.
    /// </summary>
    string Import(out string dir)
    {
        Open(2);
        dir = Path.Combine(TestEnv.Root, "md-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(Path.Combine(dir, "img"));
        using (var bmp = new Bitmap(8, 6)) bmp.Save(Path.Combine(dir, "img", "p.png"), ImageFormat.Png);
        string path = Path.Combine(dir, "in.md");
        File.WriteAllText(path, Md);
        string id;
        int n = PageOps.ImportMarkdown(app, path, out id);
        // The import must report at least 12.
        Assert.True(n >= 12);
        return id;
    }

    [Fact]
    public void ImportMarkdownRendersEveryKind()
    {
        string dir, id = Import(out dir);
        Assert.Equal("导入测试", PageOps.GetPageTitle(app, id));
        var d = Doc(id);
        string Meta(string type) => "//one:OE[one:Meta[@name='notemark:type' and @content='" + type + "']]";
        Assert.Equal("h2", StyleName(d, OeWithText(d, "小节")));
        string body = OeWithText(d, "正文").InnerText;
        // Inline styles become HTML spans in the T text, and $\alpha^2$ becomes the Unicode α² in
        // a coloured span.
        foreach (var frag in new[] { "font-weight:bold'>粗", "font-style:italic'>斜", "line-through'>删", "<a href=\"https://example.com\">链接</a>", "color:#7C4D03'>α²" })
            Assert.Contains(frag, body);
        Assert.Equal("\u3000• ", OeWithText(d, "项目").SelectSingleNode("one:T", Nsm(d)).InnerText);
        // The two tasks give two Tag elements.
        Assert.Equal(2, d.SelectNodes("//one:OE[one:Tag]", Nsm(d)).Count);
        Assert.Single(d.SelectNodes(Meta("table"), Nsm(d)));
        var code = (XmlElement)d.SelectSingleNode(Meta("code"), Nsm(d));
        Assert.Matches("<span style='color:#[0-9A-F]{6}'>let</span>", code.InnerText);
        Assert.NotNull(d.SelectSingleNode(Meta("details"), Nsm(d)));
        // The quote is drawn as a table inside an OE that keeps a notemark:src Meta.
        Assert.NotNull(d.SelectSingleNode("//one:OE[one:Meta[@name='notemark:src']]/one:Table//one:T[contains(.,'引用文字')]", Nsm(d)));
        Assert.NotNull(d.SelectSingleNode(Meta("hr"), Nsm(d)));
        Assert.NotNull(d.SelectSingleNode(Meta("latex") + "/one:Image[@alt='latex']", Nsm(d)));
        Assert.NotNull(d.SelectSingleNode(Meta("diagram") + "/one:Image[@alt='mermaid 图表']", Nsm(d)));
        // The local image is embedded as png and keeps its alt text.
        Assert.NotNull(d.SelectSingleNode("//one:OE/one:Image[@alt='图' and @format='png']/one:Size[@width='6.0']", Nsm(d)));
        // The last store XML file holding this page must not keep the private notemark-touched
        // attribute.
        Assert.DoesNotContain("notemark-touched", File.ReadAllText(Directory.GetFiles(s.Folder, "*.xml", SearchOption.AllDirectories).Last(f => File.ReadAllText(f).Contains("导入测试"))));
    }

    [Fact]
    public void ExportWritesImagesAndRoundTripsAnImportedPage()
    {
        string dir, id = Import(out dir);
        string outMd = Path.Combine(dir, "out.md");
        // Images are written to out_图片, and links refer to them by that relative folder.
        string md = PageOps.ExportMarkdown(app, id, Path.Combine(dir, "out_图片"));
        File.WriteAllText(outMd, md);
        // Line endings and trailing spaces are normalized before whole lines are matched.
        var lines = md.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd()).ToList();
        foreach (var l in new[] { "# 导入测试", "## 小节", "- 项目", "1. 第一", "- [ ] 待办", "- [x] 已办", "```js", "let x = 1; // 注释", "> 引用文字", "---", "E = mc^2", "```mermaid", "A-->B" })
            Assert.Contains(l, lines);
        Assert.Contains(lines, l => l.StartsWith("正文 **粗**、*斜*、~~删~~、`code` [链接](https://example.com)"));
        // Table cell padding may vary, so spaces are ignored.
        Assert.Contains(lines, l => l.Replace(" ", "").Contains("|列A|列B|"));
        Assert.Contains(lines, l => l.Contains("](out_图片/image"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(dir, "out_图片"), "image*.png"));
    }

    [Fact]
    public void AiMethodsOnTheCurrentPage()
    {
        string id = Open(2);
        s.SetCaret(Line("这是一页普通笔记，没有 Markdown 标记。"));
        bool moved;
        // {{cursor}} marks where the caret lands and is stripped from the text. The heading and
        // the paragraph give 2, inserted after the plain line.
        Assert.Equal(2, PageOps.InsertMarkdownAtCursor(app, id, "## 插入\n\n开始{{cursor}}这里", null, out moved));
        Assert.True(moved);
        Assert.Equal("开始这里", s.CaretLineText);
        var lines = s.PageLines();
        Assert.Equal(lines.IndexOf("这是一页普通笔记，没有 Markdown 标记。") + 1, lines.IndexOf("插入"));
        // The temporary caret marker must not stay in the page XML.
        Assert.DoesNotContain("notemark:caret", app.GetPageContent(id, PageInfo.piBasic));

        s.Select(Line("插入"), Line("开始这里"));
        Assert.Contains("## 插入", PageOps.ExportSelectionMarkdown(app, id));
        bool deletedOnly;
        // Both selected lines are replaced by one bold paragraph, and deletedOnly is false because
        // new content was written.
        Assert.Equal(2, PageOps.ReplaceSelectionMarkdown(app, id, "**替换**", null, out deletedOnly));
        Assert.False(deletedOnly);
        Assert.Equal(-1, Line("插入"));
        Assert.NotEqual(-1, Line("替换"));

        int total;
        string all = PageOps.ExportPageForAi(app, id);
        // ReadPageRange(2, 5) matches Substring(2, 5) of the full export, and total is the
        // export's length.
        Assert.Equal(all.Substring(2, 5), PageOps.ReadPageRange(app, id, 2, 5, out total));
        Assert.Equal(all.Length, total);
        // A start past the end gives an empty string.
        Assert.Equal("", PageOps.ReadPageRange(app, id, total + 3, -1, out total));

        // The title is trimmed, and < and > read back as given, both from the API and from the
        // first page line.
        PageOps.SetPageTitleById(app, id, "  新标题 <x> ");
        Assert.Equal("新标题 <x>", PageOps.GetPageTitle(app, id));
        Assert.Equal("新标题 <x>", s.PageLines()[0]);
    }

    [Fact]
    public void AiMethodsAcrossPagesOfTheSection()
    {
        Open(0);
        string sec = app.CurrentSectionId();
        // The page is created in the current section and lands last in the list.
        string id = PageOps.CreatePageFromMarkdown(app, sec, "整理结果", "# 概览\n\n独特词语 zebra\n\n- 一\n- 二");
        var pages = PageOps.ListSectionPages(app, sec);
        Assert.Equal("整理结果", pages.Last().Title);
        Assert.Contains("独特词语 zebra", PageOps.ExportPageForAi(app, id));
        // The last argument changes what is searched. With 30, a body word matches
        // case-insensitively; with 0, the title word matches and the body word does not.
        Assert.Equal(new[] { id }, PageOps.SearchPages(app, sec, "ZEBRA", 30).Select(p => p.Id));
        Assert.Equal(new[] { id }, PageOps.SearchPages(app, sec, "整理", 0).Select(p => p.Id));
        Assert.Empty(PageOps.SearchPages(app, sec, "zebra", 0));

        Assert.Equal(1, PageOps.AppendToPage(app, id, "末尾段落", null));
        Assert.EndsWith("末尾段落", PageOps.ExportPageForAi(app, id).TrimEnd());
        Assert.Equal(1, PageOps.ReplacePageBody(app, id, "只剩这一段", null));
        // After ReplacePageBody only the title (exported as a # heading) and the new paragraph
        // remain.
        Assert.Equal("# 整理结果\n只剩这一段", PageOps.ExportPageForAi(app, id).Replace("\r\n", "\n").Trim());
        // Whitespace-only Markdown returns 0 and leaves no Outline on the page.
        Assert.Equal(0, PageOps.ReplacePageBody(app, id, "  ", null));
        Assert.Empty(Doc(id).SelectNodes("//one:Outline", Nsm(Doc(id))).Cast<XmlNode>());
        // Blank content throws instead of creating a page, so the section's page count stays as it
        // was after the first creation.
        Assert.Throws<InvalidOperationException>(() => PageOps.CreatePageFromMarkdown(app, sec, "空", " "));
        Assert.Equal(pages.Count, PageOps.ListSectionPages(app, sec).Count);
    }
}
