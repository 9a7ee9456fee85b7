/*
 * Uses OneNoteApp against the sample store to read the hierarchy, create and update pages, and
 * navigate to an object, then reads the results back as page XML and from the store's own state.
 * The second test checks how UpdatePageContent merges partial XML: left-out outlines and image
 * data are kept, style defs merge by index, and unknown attributes or unknown page ids raise
 * COMExceptions that leave the page unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using OneNote.Interop;
using Microsoft.Office.Interop.OneNote;
using Xunit;

public class OneNoteStoreTests
{
    private const string Ns = "http://schemas.microsoft.com/office/onenote/2013/onenote";
    private static readonly XNamespace One = Ns;

    /// <summary>
    /// Pages and sections carry "ID" while outline elements carry "objectID"; this reads whichever
    /// one the element has.
    /// </summary>
    private static string Id(XElement e) => (string)e.Attribute("objectID") ?? (string)e.Attribute("ID");

    [Fact]
    public void AppCreatesUpdatesAndNavigatesPage()
    {
        var store = TestEnv.OpenSample();
        using (var app = new OneNoteApp())
        {
            string sec = app.CurrentSectionId(), first = app.CurrentPageId();
            var h = XElement.Parse(app.GetHierarchy(sec, HierarchyScope.hsPages));
            Assert.Equal(One + "Section", h.Name);
            Assert.Equal(sec, Id(h));
            Assert.Equal(first, Id(h.Elements(One + "Page").First()));
            // The current section holds two pages, and the current page is the first of them.
            Assert.Equal(2, h.Elements(One + "Page").Count());

            string id = app.CreateNewPage(sec);
            var fresh = XElement.Parse(app.GetPageContent(id, PageInfo.piBasic));
            // The new page already has a title OE with an objectID; the update reuses it, so the
            // title is changed in place.
            string titleOe = Id(fresh.Element(One + "Title").Element(One + "OE"));
            Assert.False(string.IsNullOrEmpty(titleOe));
            // The CDATA holds the literal text "a &lt; b", which the page later reads back as "a <
            // b".
            app.UpdatePageContentWithRetry($"<one:Page xmlns:one='{Ns}' ID='{id}'><one:Title><one:OE objectID='{titleOe}'><one:T><![CDATA[新页]]></one:T></one:OE></one:Title>"
                + "<one:Outline><one:OEChildren><one:OE><one:T><![CDATA[第一行]]></one:T></one:OE><one:OE><one:T><![CDATA[a &lt; b]]></one:T></one:OE></one:OEChildren></one:Outline></one:Page>", 2);

            var basic = XElement.Parse(app.GetPageContent(id, PageInfo.piBasic));
            // An update changes lastModifiedTime.
            Assert.NotEqual(fresh.Attribute("lastModifiedTime").Value, basic.Attribute("lastModifiedTime").Value);
            var oes = basic.Element(One + "Outline").Descendants(One + "OE").ToList();
            // Both new OEs are given distinct, non-empty objectIDs.
            Assert.Equal(2, oes.Select(Id).Where(x => !string.IsNullOrEmpty(x)).Distinct().Count());
            Assert.Equal(titleOe, Id(basic.Element(One + "Title").Element(One + "OE")));
            // The hierarchy name follows the new title, and the new page comes last in the
            // section.
            Assert.Equal("新页", XElement.Parse(app.GetHierarchy(sec, HierarchyScope.hsPages)).Elements(One + "Page").Last().Attribute("name").Value);

            app.NavigateTo(id, Id(oes[1]), false);
            Assert.Equal(id, app.CurrentPageId());
            var sel = XElement.Parse(app.GetPageContent(id, PageInfo.piSelection));
            // Navigating does not count as a modification: the time matches the one after the
            // update.
            Assert.Equal(basic.Attribute("lastModifiedTime").Value, sel.Attribute("lastModifiedTime").Value);
            var marked = sel.Descendants(One + "OE").Single(e => e.Attribute("selected") != null);
            Assert.Equal(Id(oes[1]), Id(marked));
            // The chosen OE is marked "partial" and its T "all".
            Assert.Equal("partial", marked.Attribute("selected").Value);
            Assert.Equal("all", marked.Element(One + "T").Attribute("selected").Value);
            Assert.Equal(2, store.CaretLine);
            Assert.Equal("a < b", store.CaretLineText);
            // The update is written through to the page file 003.xml in the store folder.
            Assert.Contains("第一行", File.ReadAllText(Directory.GetFiles(store.Folder, "003.xml", SearchOption.AllDirectories).Single()));
        }
    }

    [Fact]
    public void UpdateKeepsLeftOutObjectsAndImageDataAndRefusesUnknownAttributes()
    {
        var store = TestEnv.OpenSample();
        using (var app = new OneNoteApp())
        {
            string id = store.ListPages()[1].Item2;
            // piBinaryData includes the image's Data, and piBasic (checked next) leaves it out.
            string data = XElement.Parse(app.GetPageContent(id, PageInfo.piBinaryData)).Descendants(One + "Data").Single().Value;
            var page = XElement.Parse(app.GetPageContent(id, PageInfo.piBasic));
            Assert.Empty(page.Descendants(One + "Data"));
            var outline = page.Element(One + "Outline");
            outline.Descendants(One + "T").First().Value = "改过的文字";

            // the image outline goes back without data; a style def merges by index
            app.UpdatePageContent($"<one:Page xmlns:one='{Ns}' ID='{id}'><one:QuickStyleDef index='1' name='p' fontSize='12.0' />{outline}</one:Page>");
            // a new outline alone: the image outline left out stays
            app.UpdatePageContent($"<one:Page xmlns:one='{Ns}' ID='{id}'><one:Outline><one:OEChildren><one:OE><one:T><![CDATA[附加]]></one:T></one:OE></one:OEChildren></one:Outline></one:Page>");
            var now = XElement.Parse(app.GetPageContent(id, PageInfo.piBinaryData));
            // The image outline that was left out of both updates is still there, next to the
            // added outline.
            Assert.Equal(2, now.Elements(One + "Outline").Count());
            Assert.Equal(data, now.Descendants(One + "Data").Single().Value);
            Assert.Equal("改过的文字", now.Element(One + "Outline").Descendants(One + "T").First().Value);
            // Four style defs remain: the one with index 1 replaced the existing def with that
            // index instead of being added.
            Assert.Equal(4, now.Elements(One + "QuickStyleDef").Count());
            Assert.Equal("12.0", now.Elements(One + "QuickStyleDef").Single(q => (string)q.Attribute("index") == "1").Attribute("fontSize").Value);

            outline.SetAttributeValue("notemark-touched", "1");
            // An attribute outside the schema makes the update fail with a COMException whose
            // message names the attribute.
            var ex = Assert.Throws<COMException>(() => app.UpdatePageContent($"<one:Page xmlns:one='{Ns}' ID='{id}'>{outline}</one:Page>"));
            Assert.Equal(unchecked((int)0x80042001), ex.ErrorCode);
            Assert.Contains("notemark-touched", ex.Message);
            // The refused update did not touch the page's modification time.
            Assert.Equal(now.Attribute("lastModifiedTime").Value, XElement.Parse(app.GetPageContent(id, PageInfo.piBasic)).Attribute("lastModifiedTime").Value);
            // In the interpolated string the doubled braces become literal braces; no page has the
            // resulting ID, and the update throws with its own error code.
            var gone = Assert.Throws<COMException>(() => app.UpdatePageContent($"<one:Page xmlns:one='{Ns}' ID='{{0}}{{1}}{{B0}}' />"));
            Assert.Equal(unchecked((int)0x80042014), gone.ErrorCode);
        }
    }
}
