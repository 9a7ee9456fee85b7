/*
 * Runs the add-in's ribbon callbacks and hotkeys end to end against a fresh sample page store,
 * then checks page lines, quick-style names, saved settings and the message boxes that were shown.
 * The constructor opens the store, registers HostForm as the foreground frame window, installs the
 * key sink and starts a 50 ms sweep timer, and only then connects a new OneMarkAddIn. Commands run
 * on the CommandRouter worker thread, so tests wait with Drain or poll with Until before they read
 * effects. Dispose disconnects, stops the sweeper and restores the theme and live-mode values
 * captured when the instance was built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;
using NoteMark;
using NoteMark.Addin;
using NoteMark.Engine;
using NoteMark.License;
using NoteMark.Util;
using OneNote.Interop;
using OneNoteStub;
using Xunit;

/// <summary>
/// The add-in's non-AI jobs, driven as the OneNote host drives them: OneMarkAddIn's callbacks, and
/// keys through the win32 stand-in's hook chain with OneNote's window in front. Effects are read
/// from the store stand-in. Message boxes the code shows are recorded and closed; file dialogs
/// (Mono's managed ones) are filled in and accepted.
/// </summary>
[Collection("OneNote store")]
public class JobTests : IDisposable
{
    /// <summary>
    /// Dispose calls this with a null class and zero sizes, so every test leaves the same window
    /// list it found.
    /// </summary>
    [DllImport("user32")] static extern int StubRegisterWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string cls, int x, int y, int w, int h, int visible, int fg);
    /// <summary>
    /// Key and EnterPageFirst read a nonzero result as "a hook swallowed this key".
    /// </summary>
    [DllImport("user32")] static extern int StubDeliverKey(int vk, int down);
    [DllImport("user32")] static extern void StubSetKeySink(KeySink sink);
    delegate void KeySink(int vk, int down);

    /// <summary>
    /// 0xA2 is VK_LCONTROL, so Ctrl here means the left Control key; the others are the standard
    /// virtual-key codes for the keys they are named after.
    /// </summary>
    const int Enter = 0x0D, Ctrl = 0xA2, F4 = 0x73, F5 = 0x74, F8 = 0x77, Comma = 0xBC, Backslash = 0xDC;
    /// <summary>
    /// The menu XML the add-in returns uses this customUI namespace, so Elements(Ui + "button")
    /// only matches when the names line up.
    /// </summary>
    static readonly XNamespace Ui = "http://schemas.microsoft.com/office/2009/07/customui";
    static readonly Form HostForm = new Form { Text = "OneNote" };   // a real window, as the host registers its own
    /// <summary>
    /// Reading Handle creates the native window, so the handle exists before the constructor
    /// registers it.
    /// </summary>
    static readonly IntPtr Frame = HostForm.Handle;
    static KeySink sink;   // kept alive while the native side holds it

    readonly PageStore s;
    OneMarkAddIn addin;
    /// <summary>
    /// Holds the control ids the add-in invalidated; Take hands them over in order and clears them,
    /// so each assert sees only the invalidations since the previous Take.
    /// </summary>
    readonly Recorder ribbon = new Recorder();
    /// <summary>
    /// Each entry is "title|text" for a form Sweep closed; the text part is empty for forms that
    /// are not message boxes.
    /// </summary>
    readonly List<string> boxes = new List<string>();
    /// <summary>
    /// Forms already handled, so a form that stays open across several 50 ms ticks is recorded and
    /// closed only once.
    /// </summary>
    readonly HashSet<Form> seen = new HashSet<Form>();
    readonly System.Threading.Timer closer;
    /// <summary>
    /// Field initializers run before the constructor body, so both values are read before this
    /// test's Connect and can be put back in Dispose.
    /// </summary>
    readonly string themeBefore = ThemeConfig.Load(null).SelectedTheme;
    readonly bool liveBefore = CommandRouter.LiveEnabled;
    /// <summary>
    /// The default declines every form, so anything that opens is recorded and closed unless a test
    /// installs Accept.
    /// </summary>
    Func<Form, bool> fileDialog = f => false;

    sealed class Recorder : IRibbonUI
    {
        /// <summary>
        /// The lock lets InvalidateControl and Take run on different threads, since the timer and
        /// the worker may both be active.
        /// </summary>
        readonly List<string> ids = new List<string>();
        public void InvalidateControl(string id) { lock (ids) ids.Add(id); }
        public string[] Take() { lock (ids) { var a = ids.ToArray(); ids.Clear(); return a; } }
    }

    /// <summary>What the host passes to callbacks: a control with public Id and Tag.</summary>
    public sealed class Ctl { public string Id { get; set; } public string Tag { get; set; } }

    /// <summary>
    /// The order matters: the store and window registration come first, and Connect comes last, so
    /// the add-in starts with OneNote's frame already in front and the sink in place.
    /// </summary>
    public JobTests()
    {
        TestEnv.Init();
        s = TestEnv.OpenSample();
        // every store copy has the same page ids: forget the engine's retheme memo of earlier copies
        ((System.Collections.IDictionary)typeof(PageOps).GetField("RethemeKeys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        // Visible and foreground flags are both 1, which is what lets the hook chain act on
        // hotkeys in these tests.
        StubRegisterWindow(Frame, "Framework::CFrame", 0, 0, 1200, 800, 1, 1);
        // the host: keys no hook swallowed reach the page (the add-in sends Home / End itself)
        sink = (vk, down) => { if (down != 0 && (vk == 0x24 || vk == 0x23)) s.PressKey(vk == 0x24 ? "Home" : "End"); };
        StubSetKeySink(sink);
        // The timer fires first after 50 ms and then every 50 ms on a thread-pool thread, which is
        // why Sweep takes locks and closes forms through BeginInvoke.
        closer = new System.Threading.Timer(_ => Sweep(), null, 50, 50);
        Connect();
    }

    public void Dispose()
    {
        // The add-in is disconnected first so it stops acting before the sweeper is stopped and
        // the settings are restored.
        Disconnect();
        closer.Dispose();
        // One last sweep after the timer is gone closes any form that appeared during the final
        // tick.
        Sweep();
        StubSetKeySink(null);
        StubRegisterWindow(Frame, null, 0, 0, 0, 0, 0, 0);
        // A null or empty theme at construction is restored as the default theme file, so
        // SetSelected never receives an empty name.
        ThemeConfig.Load(null).SetSelected(string.IsNullOrEmpty(themeBefore) ? ThemeConfig.DefaultThemeFile : themeBefore);
        CommandRouter.LiveEnabled = liveBefore;
        // Writes the restored value back, since the live toggle persists its state under the
        // "livemode" setting.
        CommandRouter.PersistLiveMode();
    }

    void Connect()
    {
        // OnConnection takes the custom array by ref as an Array, so an empty object array is
        // passed.
        Array custom = new object[0];
        addin = new OneMarkAddIn();
        addin.OnConnection(null, ext_ConnectMode.ext_cm_Startup, null, ref custom);
        // Handing over the Recorder captures every later InvalidateControl call; the licence test
        // calls Connect again after Disconnect and gets a fresh add-in that reads the same
        // Recorder.
        addin.OnRibbonLoad(ribbon);
    }

    void Disconnect()
    {
        Array custom = new object[0];
        addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
    }

    /// <summary>Hands each new form to the file-dialog driver, or records and closes it (the toast is left alone).</summary>
    void Sweep()
    {
        Form[] forms;
        // The UI thread may change OpenForms while it is being copied; if the copy throws, this
        // tick is skipped and the next one tries again.
        try { forms = Application.OpenForms.Cast<Form>().ToArray(); } catch { return; }
        foreach (var f in forms)
        {
            // Forms without a handle or not yet visible are not added to seen, so a later tick
            // picks them up once they are shown.
            if (f.GetType().Name == "ToastForm" || !f.IsHandleCreated || !f.Visible) continue;
            // HashSet.Add returns false for a form already handled, which skips it.
            lock (seen) if (!seen.Add(f)) continue;
            // A true result means the file-dialog driver took the form and will close it itself.
            if (fileDialog(f)) continue;
            // Reads the private msgbox_text field by reflection; for forms without that field the
            // null-conditional and the as cast yield null.
            string text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string;
            lock (boxes) boxes.Add(f.Text + "|" + text);
            // Close has to run on the form's own thread; an exception, for example from a form
            // that is already gone, is ignored.
            try { f.BeginInvoke((Action)f.Close); } catch { }
        }
    }

    string[] Boxes() { lock (boxes) return boxes.ToArray(); }

    /// <summary>Fills Mono's file dialog with a path and accepts it; reports the name it offered.</summary>
    static Func<Form, bool> Accept(string path, Action<string> offered = null) => f =>
    {
        // Any other form type returns false, so Sweep records and closes it like a message box.
        if (f.GetType().Name != "DialogForm") return false;
        f.BeginInvoke((Action)(() =>
        {
            // The file-name box is the only ComboBox with the DropDown style, which tells it apart
            // from the dialog's other combo boxes.
            var name = f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            // The callback receives the name the dialog offered before it is overwritten; the
            // export test uses this to check the suggested file name.
            offered?.Invoke(name.Text);
            name.Text = path;
            // Clicking whichever of Open or Save exists lets the same driver serve both the import
            // and the export dialog.
            f.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        }));
        // Returns at once; the filling and the click happen later on the dialog's thread through
        // BeginInvoke.
        return true;
    };

    /// <summary>Presses the keys in order and releases them; true when a hook swallowed the last one.</summary>
    static bool Key(params int[] vks)
    {
        bool swallowed = false;
        // Only the press of the last key decides the result: Key(Ctrl, Backslash) presses Ctrl,
        // then Backslash (whose result is kept), then releases Backslash and finally Ctrl.
        foreach (var vk in vks) swallowed = StubDeliverKey(vk, 1) != 0;
        foreach (var vk in vks.Reverse()) StubDeliverKey(vk, 0);
        return swallowed;
    }

    /// <summary>
    /// The private router field is read again on every access, so after a reconnect it refers to
    /// the new add-in's router.
    /// </summary>
    CommandRouter Router => (CommandRouter)typeof(OneMarkAddIn).GetField("router", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(addin);

    /// <summary>Waits until the command worker has run everything queued before this call.</summary>
    void Drain() { Router.InvokeOnWorker(w => 0, 10000); }

    /// <summary>Enter through the hook chain; the page gets it before the worker looks (as OneNote has it when a render starts).</summary>
    void EnterPageFirst()
    {
        using (var started = new ManualResetEventSlim())
        using (var gate = new ManualResetEventSlim())
        {
            // This job occupies the worker and blocks on gate for up to 5 s, so any command the
            // Enter posts has to wait behind it.
            var busy = new Thread(() => Router.InvokeOnWorker(w => { started.Set(); return gate.Wait(5000); }, 5000));
            busy.Start();
            // Waiting for started makes sure the worker is already blocked before the key goes in.
            Assert.True(started.Wait(5000));
            // Enter is expected to pass through the hooks unswallowed, just as OneNote would
            // receive it.
            Assert.False(Key(Enter));
            // The page takes the Enter while the worker is still held, so the new line exists
            // before the posted command reads the page.
            s.PressKey("Enter");
            gate.Set();
            // Joining ensures the blocking job has returned; the render itself finishes later,
            // which is why callers then poll with Until.
            busy.Join();
        }
    }

    static bool Until(Func<bool> cond, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 20 ms; with the default 5000 ms that is at most about 250 tries.
        while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Thread.Sleep(20); }
        // One last check after the deadline, so a condition that becomes true during the final
        // sleep still counts.
        return cond();
    }

    static Ctl C(string id, string tag = null) => new Ctl { Id = id, Tag = tag };
    /// <summary>
    /// Compares trimmed lines and returns the first exact match, or -1 when none matches.
    /// </summary>
    int Line(string text) => s.PageLines().FindIndex(l => l.Trim() == text);
    /// <summary>
    /// The caret goes onto the matching line and End moves it to the line's end, so typed text or a
    /// new line follows that text.
    /// </summary>
    void CaretAfter(string text) { s.SetCaret(Line(text)); s.PressKey("End"); }

    XmlDocument Page()
    {
        var d = new XmlDocument();
        // piBasic content of whatever page is current at the time of the call.
        d.LoadXml(s.GetPageContent(s.CurrentPage, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
        return d;
    }

    /// <summary>quickStyleIndex name of the line whose text is exactly text, null for none.</summary>
    string StyleOf(string text)
    {
        var d = Page();
        var nsm = PageXml.Nsm(d);
        // Only outline OEs that have T children are considered; each one's text is all of its T
        // runs joined, with tags removed.
        var oe = d.SelectNodes("//one:Outline//one:OE[one:T]", nsm).Cast<XmlElement>()
            .First(e => string.Concat(e.SelectNodes("one:T", nsm).Cast<XmlNode>().Select(t => Plain(t.InnerText))) == text);
        // The OE's quickStyleIndex selects the QuickStyleDef with the same index; for example
        // quickStyleIndex "2" finds the def with index='2' and returns its name, such as "h1". The
        // null-conditional returns null when no def matches.
        return ((XmlElement)d.SelectSingleNode("//one:QuickStyleDef[@index='" + oe.GetAttribute("quickStyleIndex") + "']", nsm))?.GetAttribute("name");
    }

    /// <summary>
    /// Tags are stripped before entities are decoded, so "&lt;span&gt;a &amp;lt; b&lt;/span&gt;"
    /// becomes "a &lt; b"; decoding first would turn escaped text into tags that the regex then
    /// removes.
    /// </summary>
    static string Plain(string html) => System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", ""));

    string H1Color()
    {
        var d = Page();
        // Returns null when the page has no h1 def; the theme tests poll this value to see when a
        // restyle has reached the page.
        return ((XmlElement)d.SelectSingleNode("//one:QuickStyleDef[@name='h1']", PageXml.Nsm(d)))?.GetAttribute("fontColor");
    }

    // ---------------- live mode (jobs 1-3) ----------------

    [Fact]
    public void LiveToggleFromRibbonAndHotkeyIsPersistedAndRefreshesBothButtons()
    {
        // Passing false turns live mode off; reading the pressed state through the Home button's
        // id shows that both buttons share one state.
        addin.OnLiveToggle(C("BtnNmLive"), false);
        Assert.False(addin.GetLiveModePressed(C("BtnNmLiveHome")));
        Assert.Equal("0", SettingsStore.Get("livemode"));
        // Both live buttons are invalidated in this order, whichever one was clicked.
        Assert.Equal(new[] { "BtnNmLive", "BtnNmLiveHome" }, ribbon.Take());

        // Ctrl+\ is swallowed by the hook and toggles live mode back on through the worker; Drain
        // waits for that command.
        Assert.True(Key(Ctrl, Backslash));
        Drain();
        Assert.True(addin.GetLiveModePressed(C("BtnNmLive")));
        Assert.Equal("1", SettingsStore.Get("livemode"));
        Assert.Equal(new[] { "BtnNmLive", "BtnNmLiveHome" }, ribbon.Take());
    }

    [Fact]
    public void EnterRendersTheTypedLineWithLiveModeOnAndOnlyHintsWithItOff()
    {
        addin.OnLiveToggle(C("BtnNmLive"), false);
        // A new line is opened after "**bold**" and Markdown source is typed into it.
        CaretAfter("**bold**");
        s.PressKey("Enter");
        s.TypeText("## 小节 **粗**");
        // live off: the worker reads the line before the page gets the Enter, and hints once
        Assert.False(Key(Enter));
        Drain();
        s.PressKey("Enter");
        // The hint box is matched by its text "实时模式未开启"; the assertion message lists all boxes if
        // it is missing.
        Assert.True(Until(() => Boxes().Any(b => b.Contains("实时模式未开启"))), string.Join(";", Boxes()));
        // With live mode off, the source line is left as typed.
        Assert.NotEqual(-1, Line("## 小节 **粗**"));

        addin.OnLiveToggle(C("BtnNmLive"), true);
        s.TypeText("- [x] 完成");
        // Live mode is on now, so the page receives Enter before the worker looks, as OneNote does
        // when a render starts.
        EnterPageFirst();
        Assert.True(Until(() => Line("完成") >= 0));
        // After the task line renders to "完成", the caret sits on the line below it.
        Assert.Equal(Line("完成") + 1, s.CaretLine);
        // The earlier line typed with live mode off stays as source: only the line just typed is
        // rendered.
        Assert.Equal("## 小节 **粗**", s.PageLines()[Line("完成") - 1]);
        // Still one box in total: the hint from the live-off step, and nothing from the render.
        Assert.Single(Boxes());
    }

    // ---------------- render and source (jobs 4, 6) ----------------

    [Fact]
    public void CtrlEnterRendersTheCaretParagraphAndTheRibbonButtonTheSelection()
    {
        s.SetCaret(Line("- item"));
        Assert.True(Key(Ctrl, Enter));
        // The "- item" source line disappears once its rendered form replaces it.
        Assert.True(Until(() => Line("- item") == -1));
        // The heading at index 1 is unchanged, so Ctrl+Enter rendered only the paragraph holding
        // the caret.
        Assert.Equal("# 标题", s.PageLines()[1]);

        // The selection runs from the heading to the bold line; the ribbon button renders every
        // line in it.
        s.Select(Line("# 标题"), Line("**bold**"));
        addin.OnRibbonButton(C("BtnNmConvertBig"));
        Assert.True(Until(() => Line("标题") >= 0 && Line("bold") >= 0));
        Assert.Equal("h1", StyleOf("标题"));
        Assert.Empty(Boxes());
    }

    [Fact]
    public void CtrlCommaShowsTheSourceOfARenderedLine()
    {
        s.SetCaret(Line("# 标题"));
        // The heading is rendered first, so Ctrl+Comma has a rendered line to turn back into
        // source.
        addin.OnRibbonButton(C("BtnNmConvertHome"));
        Assert.True(Until(() => Line("标题") >= 0));
        Assert.True(Key(Ctrl, Comma));
        Assert.True(Until(() => Line("# 标题") >= 0));
        // StyleOf returns null for the restored source line, which no longer matches a named
        // QuickStyleDef.
        Assert.Null(StyleOf(s.PageLines()[Line("# 标题")]));
        // a plain text line has no source to show: nothing changes
        s.SetCaret(Line("在这里直接输入 Markdown，按回车即可渲染。"));
        var before = s.PageLines();
        addin.OnRibbonButton(C("BtnNmSourceBig"));
        Drain();
        Assert.Equal(before, s.PageLines());
        Assert.Empty(Boxes());
    }

    // ---------------- themes (jobs 9, 10, 5) ----------------

    [Fact]
    public void ThemeMenuMarksTheSelectedThemeAndPickingOrReloadingRestylesThePage()
    {
        // The theme file is written into the real themes folder; finally deletes it and clears the
        // theme cache so later tests do not list it.
        string css = Path.Combine(ThemeConfig.Load(null).ThemesDir, "测试主题.css");
        File.WriteAllText(css, "h1 { color: #123456; }");
        try
        {
            // Selecting the default theme first fixes which menu item carries the check mark.
            ThemeConfig.Load(null).SetSelected(ThemeConfig.DefaultThemeFile);
            // Only buttons whose id starts with MnuThemeItem are kept, which leaves out the menu's
            // other buttons.
            var items = XElement.Parse(addin.GetThemeMenuContent(C("MnuTheme"))).Elements(Ui + "button")
                .Where(b => ((string)b.Attribute("id")).StartsWith("MnuThemeItem")).ToList();
            // The menu lists the themes in ListThemes order and carries each file name in its tag.
            Assert.Equal(ThemeConfig.Load(null).ListThemes(), items.Select(b => (string)b.Attribute("tag")));
            // Only the selected theme's label begins with ✓, and the label has no file extension.
            Assert.Equal(new[] { "✓ 默认主题" }, items.Select(b => (string)b.Attribute("label")).Where(l => l.StartsWith("✓")));
            Assert.True(items.Count > 20);

            var mine = items.Single(b => (string)b.Attribute("tag") == "测试主题.css");
            // The click passes the item's own id and tag, as the host would for that menu button.
            addin.OnThemeMenuClick(C((string)mine.Attribute("id"), (string)mine.Attribute("tag")));
            // The theme menu is invalidated so the ribbon rebuilds it with the new check mark.
            Assert.Contains("MnuTheme", ribbon.Take());
            // The page's h1 def takes its color from the chosen CSS once the restyle lands.
            Assert.True(Until(() => H1Color() == "#123456"), H1Color());
            Drain();
            // After the restyle the heading still maps to the h1 style.
            Assert.Equal("h1", StyleOf("标题"));
            // The menu can also be built with a null control, and it now marks the test theme.
            Assert.Contains(XElement.Parse(addin.GetThemeMenuContent(null)).Elements(Ui + "button"), b => (string)b.Attribute("label") == "✓ 测试主题");

            // Reload has to read the file again: the h1 color follows the new contents without a
            // new pick from the menu.
            File.WriteAllText(css, "h1 { color: #654321; }");
            addin.OnRibbonButton(C("MnuThemeReload"));
            Assert.Contains("MnuTheme", ribbon.Take());
            Assert.True(Until(() => H1Color() == "#654321"), H1Color());
        }
        finally { File.Delete(css); ThemeConfig.InvalidateCache(); }
    }

    // ---------------- templates (jobs 11, 12) ----------------

    [Fact]
    public void RescannedTemplateIsListedAndInsertedAtTheCaretWithVariablesExpanded()
    {
        string file = Path.Combine(TemplateLibrary.TemplatesDir, "常用", "测试模板.md");
        // The template uses the title, date, weekday, time and cursor variables, so one insert
        // checks every expansion.
        File.WriteAllText(file, "## {{title}} 纪要\n\n{{date}} {{weekday}} {{time}}\n\n前{{cursor}}后\n");
        try
        {
            // The rescan picks up the new file, and the template menu is invalidated so the ribbon
            // rebuilds it.
            addin.OnRibbonButton(C("MnuTemplateReload"));
            Assert.Contains("MnuTemplate", ribbon.Take());
            // The menu nests one submenu per folder; buttons inside are labelled by file name
            // without .md.
            var cat = XElement.Parse(addin.GetTemplateMenuContent(C("MnuTemplate"))).Elements(Ui + "menu").Single(m => (string)m.Attribute("label") == "常用");
            var item = cat.Elements(Ui + "button").Single(b => (string)b.Attribute("label") == "测试模板");

            s.SetCaret(Line("- item"));
            // Taken before the click so the expanded date and weekday can be checked against it.
            var now = DateTime.Now;
            addin.OnTemplateMenuClick(C((string)item.Attribute("id"), (string)item.Attribute("tag")));
            // "前后" appears once the cursor marker is removed from "前{{cursor}}后"; the failure
            // message lists the page lines.
            Assert.True(Until(() => Line("前后") >= 0), string.Join(";", s.PageLines()));
            var lines = s.PageLines();
            // {{title}} expands to the page title, so "## {{title}} 纪要" becomes the line "欢迎使用
            // NoteMark 纪要".
            int at = lines.IndexOf("欢迎使用 NoteMark 纪要");
            // The template is inserted directly after the line that held the caret.
            Assert.Equal(lines.IndexOf("- item") + 1, at);
            Assert.Equal("h2", StyleOf("欢迎使用 NoteMark 纪要"));
            // The weekday character is chosen by DayOfWeek: Sunday is 0 and gives 日, Wednesday is
            // 3 and gives 三; the time is two-digit hours and minutes.
            Assert.Matches("^" + now.ToString("yyyy-MM-dd") + " 星期" + "日一二三四五六"[(int)now.DayOfWeek] + @" \d\d:\d\d$", lines[at + 1]);
            // The caret ends on the line where {{cursor}} was.
            Assert.True(Until(() => s.CaretLineText == "前后"), s.CaretLineText);

            // the file goes away after the menu was built: the click is ignored, no box, no change
            File.Delete(file);
            // The menu still holds the deleted file's tag, so this click refers to a file that no
            // longer exists.
            addin.OnTemplateMenuClick(C((string)item.Attribute("id"), (string)item.Attribute("tag")));
            Drain();
            // The extra pause gives any late insert time to show up before the page is compared.
            Thread.Sleep(200);
            Assert.Equal(lines, s.PageLines());
            Assert.Empty(Boxes());
        }
        finally { File.Delete(file); TemplateLibrary.Invalidate(); }
    }

    // ---------------- import / export (jobs 7, 8) ----------------

    [Fact]
    public void F4ImportsTheChosenFileAsANewPageAndOpensIt()
    {
        // A random six-character suffix gives each run its own folder under the test root.
        string dir = Path.Combine(TestEnv.Root, "import-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(dir);
        string md = Path.Combine(dir, "笔记.md");
        File.WriteAllText(md, "# 导入页\n\n## 小节\n\n正文 **粗**\n");
        string before = s.CurrentPage;
        // The dialog opens in the last import folder, so this fixes where it starts.
        SettingsStore.Set("last_import_dir", TestEnv.Root);   // where the dialog opens
        fileDialog = Accept(md);
        // F4 is swallowed and opens the file dialog, which Sweep hands to Accept to fill in.
        Assert.True(Key(F4));
        // Import creates a new page, opens it, and turns "# 导入页" into the title line.
        Assert.True(Until(() => s.CurrentPage != before && s.PageLines().FirstOrDefault() == "导入页"), string.Join(";", Boxes()));
        Assert.Equal("h2", StyleOf("小节"));
        // The page count includes the new page created by the import.
        Assert.Equal(4, s.ListPages().Count);
        // The last import folder becomes the folder of the file that was imported.
        Assert.Equal(dir, SettingsStore.Get("last_import_dir"));
    }

    [Fact]
    public void ExportButtonOffersThePageTitleAndWritesTheMarkdownFile()
    {
        string dir = Path.Combine(TestEnv.Root, "export-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(dir);
        string md = Path.Combine(dir, "导出.md"), offered = null;
        SettingsStore.Set("last_export_dir", TestEnv.Root);
        // The callback keeps the name the save dialog suggested, before Accept replaces it with
        // the target path.
        fileDialog = Accept(md, n => offered = n);
        addin.OnRibbonButton(C("BtnNmExport"));
        // Polls until the file exists and has content, since the write happens on another thread.
        Assert.True(Until(() => File.Exists(md) && new FileInfo(md).Length > 0));
        // The suggested name is the page title followed by .md.
        Assert.Equal("欢迎使用 NoteMark.md", offered);
        var lines = File.ReadAllLines(md).Select(l => l.TrimEnd()).ToList();
        // The page title is written as a level-1 heading on the file's first line.
        Assert.Equal("# 欢迎使用 NoteMark", lines[0]);
        Assert.Contains("- item", lines);
        Assert.Equal(dir, SettingsStore.Get("last_export_dir"));
    }

    [Fact]
    public void F8WithNoPageOpenDoesNothing()
    {
        // The third page is opened and then deleted, which leaves no page current.
        string only = s.ListPages()[2].Item2;
        s.OpenPage(only);
        s.DeleteHierarchy(only);
        Assert.Null(s.CurrentPage);
        // F8 is still swallowed even though there is nothing to act on.
        Assert.True(Key(F8));
        Drain();
        Thread.Sleep(300);
        Assert.Empty(Boxes());
        // seen is empty, so no form of any kind opened, not even a dialog.
        lock (seen) Assert.Empty(seen);
    }

    // ---------------- licence gate (job 23) ----------------

    [Fact]
    public void ExpiredTrialRefusesGatedJobsKeepsLiveModeAndFallsBackToTheDefaultTheme()
    {
        // The licence store sits in the same root folder as the theme settings.
        string store = Path.Combine(ThemeConfig.DefaultRootDir(), "license.dat");
        var themes = ThemeConfig.Load(null).ListThemes();
        // A non-default theme is selected so the later fallback to the default can be seen.
        Assert.True(ThemeConfig.Load(null).SetSelected(themes[1]));
        // The add-in is disconnected before the store is rewritten; the reconnect reads the new
        // store.
        Disconnect();
        // A first start 30 days ago, in round-trip "o" format with the invariant culture, puts the
        // trial past its end.
        File.WriteAllText(store, "first=" + DateTime.UtcNow.AddDays(-30).ToString("o", CultureInfo.InvariantCulture) + "\r\n");
        try
        {
            Connect();
            Assert.Equal(LicenseState.Expired, LicenseManager.Instance.State);
            // Once expired, the selected theme has fallen back to the default.
            Assert.Equal(ThemeConfig.DefaultThemeFile, ThemeConfig.Load(null).SelectedTheme);
            var before = s.PageLines();

            // F5 is swallowed, but it shows no box and leaves the page alone.
            Assert.True(Key(F5));             // refused silently
            s.SetCaret(Line("# 标题"));
            addin.OnRibbonButton(C("BtnNmConvertBig"));
            // The ribbon button is refused with a box containing "试用已到期".
            Assert.True(Until(() => Boxes().Any(b => b.Contains("试用已到期"))), string.Join(";", Boxes()));
            addin.OnThemeMenuClick(C("MnuThemeItem1", themes[1]));
            // Picking a theme from the menu is refused, so the selection stays on the default.
            Assert.Equal(ThemeConfig.DefaultThemeFile, ThemeConfig.Load(null).SelectedTheme);
            addin.OnTemplateMenuClick(C("MnuTemplateItem0", TemplateLibrary.List()[0].FilePath));
            Drain();
            // Neither the refused theme pick nor the refused template insert changed the page.
            Assert.Equal(before, s.PageLines());

            // Live mode keeps working while expired: the heading still renders on Enter.
            addin.OnLiveToggle(C("BtnNmLiveHome"), true);
            s.PressKey("End");
            EnterPageFirst();
            Assert.True(Until(() => Line("标题") >= 0));
        }
        finally { File.Delete(store); LicenseManager.Instance.Initialize(); }
    }

    [Fact]
    public void ProgressToastClosesWhenTheWorkEndsJustAsItAppears()
    {
        // The work ends at moments around the toast's delay, while its window is being made.
        for (int i = 0; i < 12; i++)
        {
            var toast = ProgressToast.Show("NoteMark 正在渲染整页…");
            var sw = Stopwatch.StartNew();
            // A busy loop gives sub-millisecond timing that Thread.Sleep cannot; over the 12
            // rounds the wait runs from 350.0 to 355.5 ms in 0.5 ms steps.
            while (sw.Elapsed.TotalMilliseconds < 350 + i * 0.5) { }
            sw.Restart();
            toast.Dispose();
            // Dispose must return within 2000 ms for every round, whatever stage the toast's
            // window had reached.
            Assert.True(sw.ElapsedMilliseconds < 2000, "toast left open at +" + i * 0.5 + " ms");
        }
    }
}
