/*
 * Checks the AI layer's helpers on fixed inputs. These are the JsonUtil field scanners for
 * streamed chunks and error bodies, the AiJson parser and serializer, AiDiff segments, the action
 * table, config save and load with profile fallbacks, and how wide a chat bubble lays out styled
 * text. The first class needs no OneNote store. It calls TestEnv.Init before each test, and the
 * config tests share the on-disk config directory. PageSnapshotTests joins the serial "OneNote
 * store" collection because it rewrites a sample page and checks that a snapshot puts it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NoteMark.Ai;
using NoteMark.Util;
using Xunit;

public class AiTypesTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so TestEnv.Init runs before each test body in
    /// this class.
    /// </summary>
    public AiTypesTests() { TestEnv.Init(); }

    [Fact]
    public void ExtractString_ReadsStreamChunkAndErrorBodies()
    {
        // reasoning_content comes first in the text, and "content" must not match inside it.
        string chunk = "{\"choices\":[{\"delta\":{\"reasoning_content\":\"想\",\"content\" : \"a\\\"b\\\\c\\/\\n\\t\\ud83d\\ude00\\u4e2d\"}}]}";
        Assert.Equal("a\"b\\c/\n\t\U0001F600中", JsonUtil.ExtractString(chunk, "content"));
        Assert.Equal("想", JsonUtil.ExtractString(chunk, "reasoning_content"));
        // A JSON null value gives null, not the text "null".
        Assert.Null(JsonUtil.ExtractString("{\"delta\":{\"content\":null,\"tool_calls\":[]}}", "content"));
        // The first "role" here is a value, not a key.
        Assert.Equal("x", JsonUtil.ExtractString("{\"a\":\"role\",\"role\":\"x\"}", "role"));
        // The key is found at any nesting depth, here inside the error object.
        Assert.Equal("bad key", JsonUtil.ExtractString("{\"error\":{\"message\":\"bad key\",\"type\":\"auth\"}}", "message"));
        // In an HTML body the quoted word has no colon after it, so it is not a key and the result
        // is null.
        Assert.Null(JsonUtil.ExtractString("<html><body>502 \"message\" Bad Gateway", "message"));
        Assert.Null(JsonUtil.ExtractString("{\"message\":\"cut off \\u12", "message"));
        // ExtractInt skips whitespace after the colon and reads 5 from the nested usage object.
        Assert.Equal(5, JsonUtil.ExtractInt("{\"usage\":{\"prompt_tokens\": 5,\"completion_tokens\":1}}", "prompt_tokens"));
        // A null number reads as 0.
        Assert.Equal(0, JsonUtil.ExtractInt("{\"prompt_tokens\":null}", "prompt_tokens"));
    }

    [Fact]
    public void Quote_RoundTripsThroughParser()
    {
        string s = "引号\" 反斜杠\\ 换行\r\n制表\t控制\u0001 😀";
        // Quote must escape the quote, backslash, CR, LF, tab and control character so that the
        // built object parses back to the same string.
        var o = AiJson.ParseObject("{\"v\":" + JsonUtil.Quote(s) + ",\"n\":" + JsonUtil.Quote(null) + "}");
        Assert.Equal(s, AiJson.Str(o, "v", null));
        // Str turns a JSON null into its default (null), so the "" here shows that Quote(null)
        // emits an empty JSON string.
        Assert.Equal("", AiJson.Str(o, "n", null));
    }

    [Fact]
    public void AiJson_ReadsToolCallChunk()
    {
        // In one streamed chunk, the tool call carries its own index (1), separate from the choice
        // index (0).
        var chunk = AiJson.ParseObject("{\"choices\":[{\"index\":0,\"delta\":{\"content\":null,\"tool_calls\":[{\"index\":1,\"id\":\"call_1\",\"function\":{\"name\":\"read_page\",\"arguments\":\"{}\"}}]},\"finish_reason\":null}],\"usage\":{\"prompt_tokens\":12}}");
        var choice = (Dictionary<string, object>)AiJson.Arr(chunk, "choices")[0];
        var delta = AiJson.Obj(choice, "delta");
        // JSON null values fall back to the supplied default, which is null here.
        Assert.Null(AiJson.Str(delta, "content", null));
        Assert.Null(AiJson.Str(choice, "finish_reason", null));
        var tc = (Dictionary<string, object>)AiJson.Arr(delta, "tool_calls")[0];
        Assert.Equal(1, AiJson.Int(tc, "index", 0));
        Assert.Equal("read_page", AiJson.Str(AiJson.Obj(tc, "function"), "name", null));
        Assert.Equal(12, AiJson.Int(AiJson.Obj(chunk, "usage"), "prompt_tokens", 0));
        // A missing key yields the default of 7.
        Assert.Equal(7, AiJson.Int(chunk, "missing", 7));
        // Obj on a key holding a number gives null instead of throwing.
        Assert.Null(AiJson.Obj(choice, "index"));
        // A top-level array and a broken SSE line both give null, so callers test for null rather
        // than catch.
        Assert.Null(AiJson.ParseObject("[1,2]"));
        Assert.Null(AiJson.ParseObject("data: {broken"));
        // Past JavaScriptSerializer's default limit of 2M characters.
        string big = new string('x', 3 * 1024 * 1024);
        // 3 * 1024 * 1024 = 3,145,728 characters must survive Serialize and then ParseObject with
        // their length unchanged.
        Assert.Equal(big.Length, AiJson.Str(AiJson.ParseObject(AiJson.Serialize(new Dictionary<string, object> { { "t", big } })), "t", null).Length);
    }

    [Fact]
    public void DiffCompose_AppliesTickedRemovalsAndAdditionsOnly()
    {
        // Paragraphs are split on blank lines. 甲 is kept, 乙 removed, 丙 kept and 丁 added, giving
        // four segments in document order.
        var segs = AiDiff.Compute("甲\n\n乙\n\n丙", "甲\n\n丙\n\n丁");
        Assert.Equal("Keep Removed Keep Added", string.Join(" ", segs.Select(s => s.Kind)));
        // Segments start accepted, so Compose drops the removed paragraph and keeps the added one,
        // which yields the new text.
        Assert.Equal("甲\n\n丙\n\n丁", AiDiff.Compose(segs));
        // Unticking every segment reverses this: removals stay and additions go, so the old text
        // comes back.
        foreach (var s in segs) s.Accepted = false;
        Assert.Equal("甲\n\n乙\n\n丙", AiDiff.Compose(segs));
    }

    [Fact]
    public void ActionTable_MenuOrderAndOrganizeModes()
    {
        // Only items flagged ShowInMenu are taken, in table order.
        var menu = AiActionInfo.Items.Where(a => a.ShowInMenu).Select(a => a.Id).ToArray();
        Assert.Equal(new[] { "polish", "translate", "summarize", "totodo", "todotriage", "todoextract", "translateex", "custom" }, menu);
        // "write" exists but works without a selection.
        Assert.False(AiActionInfo.Find("write").NeedsSelection);
        Assert.Null(AiActionInfo.Find("nope"));
        Assert.Null(AiActionInfo.Find(null));
        // ForOrganize maps SuggestionsOnly to an item with OrganizeMode Suggestions and its own
        // label. The plain "organize" entry uses Overview.
        var sug = AiActionInfo.ForOrganize(AiOrganizeMode.SuggestionsOnly);
        Assert.Equal(AiOrganizeMode.Suggestions, sug.OrganizeMode);
        Assert.Equal("整理建议", sug.Label);
        Assert.Equal(AiOrganizeMode.Overview, AiActionInfo.Find("organize").OrganizeMode);
    }

    [Fact]
    public void ConfigSave_FromNewInstanceKeepsChatFieldsAndEncryptsKey()
    {
        // The chat-panel fields are first saved through a loaded instance.
        var loaded = AiConfig.Load();
        loaded.ChatWidth = 512;
        loaded.ChatSide = "left";
        loaded.ChatEnterSend = false;
        loaded.Save();

        // What the settings dialog saves: a new instance with the connection fields only.
        new AiConfig { BaseUrl = "http://127.0.0.1:1/v1", Model = "m1", ApiKey = "sk-秘密-123", Temperature = 0.75 }.Save();

        // After the new instance saved only connection fields, both its values and the earlier
        // chat fields read back.
        var back = AiConfig.Load();
        Assert.Equal(512, back.ChatWidth);
        Assert.Equal("left", back.ChatSide);
        Assert.False(back.ChatEnterSend);
        Assert.Equal("sk-秘密-123", back.ApiKey);
        Assert.Equal(0.75, back.Temperature);
        Assert.True(back.IsConfigured);
        // The key is stored encrypted, so its prefix never appears in ai.json.
        string file = File.ReadAllText(Path.Combine(AiConfig.ConfigDir, "ai.json"));
        Assert.DoesNotContain("sk-", file);

        // An instance loaded before another save writes back only what it changed.
        var stale = AiConfig.Load();
        // Another save replaces the connection fields and sets no key.
        new AiConfig { BaseUrl = "http://127.0.0.1:2/v1", Model = "m2" }.Save();
        stale.ChatWidth = 400;
        // The stale instance changed only ChatWidth, so its save must not bring back m1 or the
        // earlier key.
        stale.Save();
        back = AiConfig.Load();
        Assert.Equal("m2", back.Model);
        Assert.Equal("", back.ApiKey);
        Assert.Equal(400, back.ChatWidth);
    }

    [Fact]
    public void Profiles_FallBackToSelfWhenMissingOrUnconfigured()
    {
        // The main profile names a fast and a deep profile. Only the fast one has a URL, model and
        // key.
        var c = new AiConfig { BaseUrl = "http://a/v1", Model = "main", FastProfile = "fast", DeepProfile = "deep" };
        c.NamedProfiles["fast"] = new AiConfig { BaseUrl = "http://b/v1", Model = "small", ApiKey = "k-fast" };
        c.NamedProfiles["deep"] = new AiConfig { BaseUrl = "http://b/v1" };
        c.Save();
        // Reloading reads the named profiles back from disk.
        c = AiConfig.Load();
        Assert.Equal("k-fast", c.ForQuickTask().ApiKey);
        // The deep profile lacks a model and key, so ForLongText returns the very instance it was
        // called on.
        Assert.Same(c, c.ForLongText());
    }

    [Fact]
    public void ChatBubble_ShortStyledReplyStaysOnOneLine()
    {
        // A heading's larger bold font, a bold phrase, a list item's indent and bullet and
        // inline code's font and spaces all count toward the bubble's width.
        // Mono lays out and wraps a text box only once its form is shown.
        using var form = new System.Windows.Forms.Form { Width = 1200, Height = 300 };
        form.Show();
        foreach (string text in new[] { "## A heading of a few words", "**A bold phrase of a few words**", "- A list item of a few words", "Run `call(a, b)` with a few words" })
        {
            // Each text gets its own assistant bubble in a form 1200 px wide, far wider than these
            // short replies need.
            var bubble = new NoteMark.Ai.Chat.MessageBubble(NoteMark.Ai.Chat.BubbleRole.Assistant);
            form.Controls.Add(bubble);
            bubble.SetText(text);
            // The reported width only appears in the failure message; the check is on the inner
            // rich text box.
            bubble.MeasureHeight(1000, out int width);
            var box = bubble.Controls.OfType<System.Windows.Forms.RichTextBox>().Single();
            // Messages are pumped so the box lays out its text before line positions are read.
            System.Windows.Forms.Application.DoEvents();
            Assert.True(box.GetLineFromCharIndex(box.TextLength - 1) == 0, text + " wraps in a bubble " + width + " px wide");
        }
    }
}

/// <summary>
/// This class edits the shared sample store, so it runs serially with EngineJobTests.
/// </summary>
[Collection("OneNote store")]
public class PageSnapshotTests
{
    [Fact]
    public void RestorePutsPageBack_XmlFirstThenMarkdown()
    {
        var s = TestEnv.OpenSample();
        // Page 1 of the sample holds text around an embedded image.
        string id = s.ListPages()[1].Item2;
        using (var app = new OneNote.Interop.OneNoteApp())
        {
            // Page XML fetched with binary data, in which each embedded image appears as a
            // one:Data element.
            Func<string> images = () => app.GetPageContent(id, Microsoft.Office.Interop.OneNote.PageInfo.piBinaryData);
            string before = NoteMark.Engine.PageOps.ExportPageForAi(app, id), xmlBefore = images();
            // The snapshot is taken before any change. It keeps an XML file at XmlPath and a
            // Markdown export.
            var snap = NoteMark.Ai.Chat.PageSnapshots.Capture(app, id);
            NoteMark.Engine.PageOps.ReplacePageBody(app, id, "改写后", null);
            NoteMark.Engine.PageOps.SetPageTitleById(app, id, "新标题");

            // With the XML file present, Restore brings back the exact export (title and body) and
            // every image.
            Assert.True(NoteMark.Ai.Chat.PageSnapshots.Restore(app, snap));
            Assert.Equal(before, NoteMark.Engine.PageOps.ExportPageForAi(app, id));
            Assert.Equal(CountData(xmlBefore), CountData(images()));

            // Deleting the XML file forces the Markdown path on the next Restore.
            File.Delete(snap.XmlPath);
            NoteMark.Engine.PageOps.ReplacePageBody(app, id, "再次改写", null);
            // Without the XML file the Markdown export is rendered back into the body (layout may differ).
            Assert.True(NoteMark.Ai.Chat.PageSnapshots.Restore(app, snap));
            string md = NoteMark.Engine.PageOps.ExportPageForAi(app, id);
            // The text around the image must return, the rewritten body must be gone, and the
            // image count must be unchanged.
            Assert.Contains("下面是一张小图：", md);
            Assert.Contains("图片下方的文字。", md);
            Assert.DoesNotContain("再次改写", md);
            Assert.Equal(CountData(xmlBefore), CountData(images()));
        }
    }

    /// <summary>
    /// Counts "&lt;one:Data" by splitting: n matches give n+1 pieces. For example, two images give
    /// three pieces and a count of 2.
    /// </summary>
    static int CountData(string xml) => xml.Split(new[] { "<one:Data" }, StringSplitOptions.None).Length - 1;
}
