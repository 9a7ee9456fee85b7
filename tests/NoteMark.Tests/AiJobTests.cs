/*
 * Runs the add-in's AI features end to end against local HTTP services: an AiService process
 * shared by the whole class through IClassFixture, or a CannedSse listener that replays fixed
 * server-sent-event lines and records each request body. Each test opens the sample page store,
 * starts a CommandRouter whose worker thread performs the page edits, and saves an AiConfig
 * pointing at the service, so code that calls AiConfig.Load sees it. The tests cover completions
 * and streaming, prompt and result dialogs on their own threads, section organizing, the chat
 * agent with its approval gate and snapshots, stream parsing, history folding, confirmation levels
 * and chat store pruning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using NoteMark.Addin;
using NoteMark.Ai;
using NoteMark.Ai.Chat;
using NoteMark.Engine;
using OneNote.Interop;
using OneNoteStub;
using Xunit;

/// <summary>The AI service stand-in (AiService.exe beside the tests) on a free loopback port, for one test class.</summary>
public sealed class AiServiceProcess : IDisposable
{
    /// <summary>
    /// Passed to the service on its command line; requests must carry it, and another key yields
    /// the HTTP 401 error checked in the settings test.
    /// </summary>
    public const string Key = "sk-test";
    public readonly string BaseUrl;
    public readonly StringBuilder Output = new StringBuilder();
    readonly Process _p;

    /// <summary>
    /// Starts the service under mono with the port, the accepted model names and the key, then
    /// blocks until a stdout line contains "listening" or 20 seconds pass. On timeout the process
    /// is killed before throwing, because a fixture whose constructor throws is never disposed.
    /// </summary>
    public AiServiceProcess()
    {
        int port = FreePort();
        var up = new ManualResetEventSlim();
        _p = new Process { StartInfo = new ProcessStartInfo("mono", "AiService.exe " + port + " m-main,m-fast " + Key)
        { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true } };
        // The lock is needed because OutputDataReceived runs on another thread; the null Data that
        // marks the end of output is appended as an empty line.
        _p.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); if (e.Data != null && e.Data.Contains("listening")) up.Set(); };
        _p.Start();
        // Without BeginOutputReadLine after Start the handler never fires and the wait always
        // times out.
        _p.BeginOutputReadLine();
        if (!up.Wait(20000)) { Dispose(); throw new InvalidOperationException("AiService did not start"); }
        BaseUrl = "http://127.0.0.1:" + port + "/v1";
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port, which is read back and released so
    /// the service can bind it.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill can throw if the process exits between the HasExited check and the call, so errors
        // are swallowed and the Process is still disposed.
        try { if (!_p.HasExited) { _p.Kill(); _p.WaitForExit(5000); } } catch { }
        _p.Dispose();
    }
}

/// <summary>A loopback server that answers every request with fixed SSE text and keeps the request bodies.
/// With Cut it promises more bytes than it sends, so the read fails once the text is through.</summary>
sealed class CannedSse : IDisposable
{
    /// <summary>
    /// Port 0 again; BaseUrl reads the assigned port from the started listener.
    /// </summary>
    readonly TcpListener _l = new TcpListener(IPAddress.Loopback, 0);
    readonly string _reply;
    public readonly List<string> Bodies = new List<string>();
    public bool Cut;
    public string BaseUrl => "http://127.0.0.1:" + ((IPEndPoint)_l.LocalEndpoint).Port + "/v1";

    public CannedSse(params string[] lines)
    {
        // Lines are joined with newlines plus a trailing one, so an empty argument becomes the
        // blank line that ends an SSE event.
        _reply = string.Join("\n", lines) + "\n";
        _l.Start();
        // A single background thread serves one connection at a time; Stop makes AcceptTcpClient
        // throw, which ends the loop silently, and the using closes each connection after its one
        // reply.
        new Thread(() => { try { while (true) using (var c = _l.AcceptTcpClient()) Serve(c.GetStream()); } catch { } }) { IsBackground = true }.Start();
    }

    void Serve(NetworkStream s)
    {
        var head = new StringBuilder();
        // Reads byte by byte up to the blank line that ends the headers, taking each byte as a
        // char, which holds for ASCII headers; a closed connection returns without a reply or a
        // recorded body.
        while (!head.ToString().EndsWith("\r\n\r\n")) { int b = s.ReadByte(); if (b < 0) return; head.Append((char)b); }
        string h = head.ToString();
        // Answers an Expect: 100-continue header first so the client goes on to send the body.
        if (h.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0) Write(s, "HTTP/1.1 100 Continue\r\n\r\n");
        var m = Regex.Match(h, @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase);
        // Without Content-Length no body is read and an empty string is recorded.
        var body = new byte[m.Success ? int.Parse(m.Groups[1].Value) : 0];
        // Loops because Read may return fewer bytes than asked, and stops early if the peer
        // closes.
        for (int n = 0, r; n < body.Length; n += r) if ((r = s.Read(body, n, body.Length - n)) <= 0) break;
        lock (Bodies) Bodies.Add(Encoding.UTF8.GetString(body));
        // With Cut the header promises 100000 bytes, but only the reply is sent before the using
        // closes the socket, so the client gets every event and then fails reading the short body;
        // otherwise Connection: close lets the body end at close.
        Write(s, "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\n" + (Cut ? "Content-Length: 100000" : "Connection: close") + "\r\n\r\n" + _reply);
    }

    static void Write(Stream s, string t) { byte[] b = Encoding.UTF8.GetBytes(t); s.Write(b, 0, b.Length); }

    public void Dispose() { _l.Stop(); }
}

/// <summary>
/// Tests in this collection share the sample store, so they never run in parallel with each other.
/// </summary>
[Collection("OneNote store")]
public class AiJobTests : IClassFixture<AiServiceProcess>, IDisposable
{
    readonly AiServiceProcess svc;
    readonly PageStore s;
    readonly OneNoteApp app = new OneNoteApp();
    readonly CommandRouter router = new CommandRouter();
    readonly AiConfig cfg;

    /// <summary>
    /// Each test gets a freshly opened store and its own router; the saved config sets write
    /// confirmation and the service address, and cfg is reread after Save so it matches what other
    /// loaders get.
    /// </summary>
    public AiJobTests(AiServiceProcess svc)
    {
        TestEnv.Init();
        this.svc = svc;
        s = TestEnv.OpenSample();
        router.Start();
        var c = AiConfig.Load();
        c.BaseUrl = svc.BaseUrl; c.Model = "m-main"; c.ApiKey = AiServiceProcess.Key; c.ChatConfirm = "write";
        c.Save();
        cfg = AiConfig.Load();
    }

    /// <summary>
    /// Only the router and app belong to the test; the service process lives on as the class
    /// fixture.
    /// </summary>
    public void Dispose() { router.Stop(); app.Dispose(); }

    static readonly CancellationToken None = CancellationToken.None;
    static string Data(string json) => "data: " + json;
    /// <summary>
    /// ListPages gives tuples whose second item is the page id and whose third is the title;
    /// opening the page makes Select, PageLines and CurrentPage refer to it.
    /// </summary>
    string Open(int page) { string id = s.ListPages()[page].Item2; s.OpenPage(id); return id; }
    /// <summary>
    /// Skips the first line, the title, so Body compares content only.
    /// </summary>
    string Body() => string.Join("\n", s.PageLines().Skip(1));

    // ---- job 13: AI settings ----

    [Fact]
    public void SettingsTestConnectionAnswersOkOrTheServiceError()
    {
        // what 测试连接 runs: the dialog's fields in a new AiConfig, a non-streaming custom request
        var ui = new AiConfig { BaseUrl = svc.BaseUrl, Model = "m-main", ApiKey = AiServiceProcess.Key };
        // With no delta callback this is a non-streaming request; the service answers the
        // instruction with OK and reports one completion token.
        var p = new AiProvider();
        var ok = p.Complete(ui, AiActionInfo.Find("custom"), "连接测试", "只回复 OK", None);
        Assert.True(ok.Ok, ok.Error);
        Assert.Equal("OK", ok.Content);
        Assert.True(ok.PromptTokens > 0 && ok.CompletionTokens == 1);
        // A base URL that already ends in /chat/completions/ must still reach the endpoint, so
        // this 404 comes from the unknown model; the error joins the service message with the
        // status code.
        var bad = new AiConfig { BaseUrl = svc.BaseUrl + "/chat/completions/", Model = "nope", ApiKey = AiServiceProcess.Key };
        Assert.Equal("model 'nope' not found（HTTP 404）", p.Complete(bad, AiActionInfo.Find("custom"), "连接测试", "只回复 OK", None).Error);
        // A wrong key maps to a fixed local message followed by the service's own text after the
        // colon.
        bad = new AiConfig { BaseUrl = svc.BaseUrl, Model = "m-main", ApiKey = "sk-wrong" };
        Assert.Equal("API Key 无效或无权限（HTTP 401）：Incorrect API key provided", p.Complete(bad, AiActionInfo.Find("custom"), "连接测试", "只回复 OK", None).Error);
    }

    [Fact]
    public void NotConfiguredStopsBeforeAnyRequest()
    {
        // With no model IsConfigured is false even though URL and key are set, and Complete
        // returns its error without sending anything.
        var empty = new AiConfig { BaseUrl = svc.BaseUrl, ApiKey = AiServiceProcess.Key };
        Assert.False(empty.IsConfigured);
        Assert.Equal("尚未配置服务地址或模型", new AiProvider().Complete(empty, AiActionInfo.Find("polish"), "x", null, d => { }, None).Error);
        // A whitespace-only model counts as missing; the agent reads the saved config, so it ends
        // with an Error event and keeps no message in the session.
        var c = AiConfig.Load(); c.Model = " "; c.Save();
        var session = ChatSession.Create("m");
        var ev = RunAgent(session, "你好", null, "write");
        Assert.Equal(AiAgentEventKind.Error, ev.Last().Kind);
        Assert.Contains("尚未配置 AI 服务", ev.Last().Text);
        Assert.Equal(0, session.MessageCount);
    }

    // ---- job 14/15: AI actions ----

    [Fact]
    public void PolishStreamsAndInsertsAtCaretKeepingOriginal()
    {
        string id = Open(0);
        var before = s.PageLines();
        // Makes a selection so ExportSelectionMarkdown has non-blank content to send.
        s.Select(1, 2);
        string content = PageOps.ExportSelectionMarkdown(app, id);
        Assert.False(string.IsNullOrWhiteSpace(content));
        string ctx = AiContext.Compose(PageOps.GetPageTitle(app, id), null, null);
        var deltas = new List<string>();
        // Streams through the delta callback with a page-title context; the joined deltas must
        // equal the final content, and more than one delta shows the reply really came in pieces.
        var r = new AiProvider().Complete(cfg.ForQuickTask(), AiActionInfo.Find("polish"), content, null, d => deltas.Add(d), ctx, None);
        Assert.True(r.Ok, r.Error);
        Assert.True(deltas.Count > 1);
        Assert.Equal(r.Content, string.Concat(deltas));
        // Each non-blank source line, stripped of leading # and spaces, must appear somewhere in
        // the reply.
        foreach (string line in content.Split('\n').Where(l => l.Trim().Length > 0))
            Assert.Contains(line.Trim().TrimStart('#', ' '), r.Content);

        bool restored = false;
        // The edit runs on the router's worker with a 180 second limit; restored is set through
        // the out parameter captured by the lambda.
        int n = router.InvokeOnWorker(w => PageOps.InsertMarkdownAtCursor(w, id, r.Content, null, out restored), 180000);
        Assert.True(n > 0);
        var after = s.PageLines();
        // Insertion keeps every original line and only adds new ones.
        foreach (string line in before) Assert.Contains(line, after);
        Assert.True(after.Count > before.Count);
    }

    [Fact]
    public void InstructionActionsCarryTheInstruction()
    {
        var p = new AiProvider();
        var custom = p.Complete(cfg, AiActionInfo.Find("custom"), "第一行\n第二行", "只回复 完成", None);
        Assert.Equal("完成", custom.Content);
        // The write action ignores the selection text, so the reply echoes only the formatted
        // instruction.
        var write = p.Complete(cfg, AiActionInfo.Find("write"), "被忽略的选区", "介绍 Markdown 表格", d => { }, None);
        Assert.Equal("- 写作要求：介绍 Markdown 表格", write.Content);
        // an empty instruction still names a direction; the source alone is restated
        var tx = AiActionInfo.Find("translateex");
        // A whitespace-only instruction still yields a prompt that names automatic direction, and
        // the reply restates just the source.
        Assert.StartsWith("翻译要求：自动判断方向\n\n原文：\n", AiActions.UserPrompt(tx, "hello", " "));
        Assert.Equal("- hello", p.Complete(cfg, tx, "hello", " ", None).Content);
        Assert.True(tx.NeedsInstruction && AiActionInfo.Find("custom").NeedsInstruction && !AiActionInfo.Find("write").NeedsSelection);

        // translate-ex's dialog opens with its multi-line preset while the host's window loop runs
        // on another thread, as OneNote's does; a scroll without MonoXlib made it hang there
        var shown = new ManualResetEventSlim();
        bool done = false;
        System.Windows.Forms.Form host = null;
        // A host form pumps its message loop on its own thread, so each dialog is shown against a
        // window owned by a different thread.
        new Thread(() =>
        {
            host = new System.Windows.Forms.Form();
            host.Show();
            shown.Set();
            while (!done) System.Windows.Forms.Application.DoEvents();
            host.Close();
        }) { IsBackground = true }.Start();
        Assert.True(shown.Wait(10000));
        // Eight openings in a row, each on a fresh thread; every dialog closes itself through
        // BeginInvoke once Shown fires, so a hang shows as a failed 10 second wait labelled with
        // its index.
        for (int i = 0; i < 8; i++)
        {
            shown.Reset();
            new Thread(() =>
            {
                using var dlg = new AiPromptDialog("t", "h", "s", "hint", "目标语言：日语\r\n术语表：\r\nMarkdown = Markdown\r\n待办 = TODO\r\n双语对照：否", true);
                dlg.Shown += (a, e) => { shown.Set(); dlg.BeginInvoke(new Action(dlg.Close)); };
                NoteMark.Util.DialogKit.ShowWhenReady(dlg, host);
            }) { IsBackground = true }.Start();
            Assert.True(shown.Wait(10000), "open " + i);
        }
        // Lets the host thread leave its loop and close its form.
        done = true;
    }

    [Fact]
    public void ResultDialogRetryAsksTheLastFollowUpAgain()
    {
        using (var srv = new CannedSse(Data("{\"choices\":[{\"delta\":{\"content\":\"答\"}}]}"), Data("[DONE]")))
        {
            var c = new AiConfig { BaseUrl = srv.BaseUrl, Model = "m" };
            AiResultDialog dlg = null;
            var shown = new ManualResetEventSlim();
            // The dialog runs its own message loop on a separate thread; the test then changes
            // c.BaseUrl between presses to steer where the next request goes.
            var ui = new Thread(() => { dlg = new AiResultDialog(AiActionInfo.Find("polish"), c, "原文", null); dlg.Shown += (a, e) => shown.Set(); System.Windows.Forms.Application.Run(dlg); });
            ui.Start();
            Assert.True(shown.Wait(10000));
            System.Windows.Forms.Button Btn(string text) => dlg.Controls.OfType<System.Windows.Forms.Button>().First(b => b.Text == text);
            // Polls through Invoke until the named button is visible and enabled, meaning the
            // previous request has finished; fails after 10 seconds naming the button.
            void Wait(string text) => Assert.True(SpinWait.SpinUntil(() => (bool)dlg.Invoke((Func<bool>)(() => Btn(text).Visible && Btn(text).Enabled)), 10000), text);
            void Press(string text, string follow = null) => dlg.Invoke((Action)(() =>
            {
                // The follow-up box is the only single-line TextBox in the dialog.
                if (follow != null) dlg.Controls.OfType<System.Windows.Forms.TextBox>().First(t => !t.Multiline).Text = follow;
                Btn(text).PerformClick();
            }));
            // the follow-up fails (no service there), then retry twice: each asks the follow-up again
            Wait("发送");
            // Port 1 on loopback refuses the connection, so the follow-up fails without reaching
            // srv.
            c.BaseUrl = "http://127.0.0.1:1/v1";
            Press("发送", "再短些");
            Wait("重新生成");
            c.BaseUrl = srv.BaseUrl;
            Press("重新生成");
            Wait("重新生成");
            Press("重新生成");
            Wait("重新生成");
            dlg.Invoke((Action)dlg.Close);
            Assert.True(ui.Join(10000));
            // Three bodies reached srv: the first polish and the two retries, since the failed
            // follow-up never arrived.
            Assert.Equal(3, srv.Bodies.Count);
            foreach (string body in srv.Bodies.Skip(1))
            {
                var msgs = (object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body))["messages"];
                var last = (Dictionary<string, object>)msgs.Last();
                // Each retry sends four messages ending with the follow-up as the user message, so
                // the follow-up is asked again rather than appended a second time.
                Assert.Equal("4 user|再短些", msgs.Length + " " + last["role"] + "|" + last["content"]);
            }
        }
    }

    // ---- job 16: organize a section ----

    [Fact]
    public void OrganizeReadsSectionAndCreatesTitledPage()
    {
        Open(0);
        string section = s.CurrentSection;
        // The sample section holds two pages; their AI exports are joined with a --- separator
        // into one input.
        var pages = PageOps.ListSectionPages(app, section);
        Assert.Equal(2, pages.Count);
        string combined = string.Join("\n\n---\n\n", pages.Select(pg => PageOps.ExportPageForAi(app, pg.Id)));
        var action = AiActionInfo.ForOrganize(AiOrganizeMode.SuggestionsOnly);
        Assert.Equal("整理建议", action.Label);
        Assert.Contains("整理建议", AiActions.SystemPrompt(action, null));
        // Uses the long-text config variant, no instruction or context, and a delta callback that
        // ignores the text.
        var r = new AiProvider().Complete(cfg.ForLongText(), action, combined, null, d => { }, null, None);
        Assert.True(r.Ok, r.Error);
        Assert.Contains("---", r.Content);
        Assert.DoesNotContain("以下是当前分区", r.Content);

        // Local time to the minute; the same string is used for the page title and the tuple check
        // below.
        string title = "整理建议 · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        string newId = router.InvokeOnWorker(w => PageOps.CreatePageFromMarkdown(w, section, title, r.Content), 180000);
        Assert.Contains(Tuple.Create(section, newId, title), s.ListPages());
        s.OpenPage(newId);
        // The new page must carry the second page's title, showing the whole section was sent.
        Assert.Contains(pages[1].Title, string.Join("\n", s.PageLines()));
    }

    // ---- jobs 18-21: chat ----

    sealed class Gate : IAiToolGate
    {
        /// <summary>
        /// Returned for every approval request; it defaults to false, so a new gate refuses.
        /// </summary>
        public bool Answer;
        public readonly List<string> Asked = new List<string>();
        /// <summary>
        /// Records "name|preview|title" under a lock since the agent may call it from another
        /// thread; an empty preview shows up as two bars side by side.
        /// </summary>
        public bool Approve(AiToolSpec spec, string preview, string pageTitle, CancellationToken ct)
        {
            lock (Asked) Asked.Add(spec.Name + "|" + preview + "|" + pageTitle);
            return Answer;
        }
    }

    /// <summary>
    /// Builds an executor for the current page whose work is run on the router worker; the
    /// throwaway AiConfig matters only for its ChatConfirm level.
    /// </summary>
    AiToolExecutor Executor(Gate gate, string confirm)
    {
        var ctx = new AiToolContext { SectionId = s.CurrentSection, PageId = s.CurrentPage, PageTitle = PageOps.GetPageTitle(app, s.CurrentPage) };
        return new AiToolExecutor(work => router.InvokeOnWorker(work, 180000), gate, ctx, new AiConfig { ChatConfirm = confirm });
    }

    /// <summary>
    /// Sends one message and collects events until TurnDone, Error or Stopped, each waited for up
    /// to 30 seconds. agent is assigned before Send, so onEvent can call Cancel on it, and the
    /// final wait for IsBusy lets a later run on the same session start idle.
    /// </summary>
    List<AiAgentEvent> RunAgent(ChatSession session, string text, Gate gate, string confirm, Action<AiAgent, AiAgentEvent> onEvent = null, ChatStore store = null)
    {
        var events = new BlockingCollection<AiAgentEvent>();
        AiAgent agent = null;
        agent = new AiAgent(session, Executor(gate, confirm), store ?? new ChatStore(), e => { onEvent?.Invoke(agent, e); events.Add(e); });
        Assert.True(agent.Send(text));
        var list = new List<AiAgentEvent>();
        AiAgentEvent ev;
        do { Assert.True(events.TryTake(out ev, 30000), "agent timed out"); list.Add(ev); }
        while (ev.Kind != AiAgentEventKind.TurnDone && ev.Kind != AiAgentEventKind.Error && ev.Kind != AiAgentEventKind.Stopped);
        SpinWait.SpinUntil(() => !agent.IsBusy, 5000);
        return list;
    }

    [Fact]
    public void ChatAnswersByStreamingAndSavesTheSession()
    {
        Open(0);
        var store = new ChatStore();
        var session = ChatSession.Create(cfg.Model);
        var ev = RunAgent(session, "这一页讲了什么？", null, "write", null, store);
        // A turn opens with AssistantStart and closes with TurnDone carrying the full reply, equal
        // to the joined Delta texts.
        Assert.Equal(AiAgentEventKind.AssistantStart, ev[0].Kind);
        Assert.Equal(AiAgentEventKind.TurnDone, ev.Last().Kind);
        Assert.Equal("- 这一页讲了什么？", ev.Last().Text);
        Assert.Equal(ev.Last().Text, string.Concat(ev.Where(e => e.Kind == AiAgentEventKind.Delta).Select(e => e.Text)));
        // A fresh store reads back the saved index entry: two messages, titled with the user's
        // text.
        var loaded = new ChatStore();
        loaded.Load();
        Assert.Contains(loaded.Index, e => e.Id == session.Id && e.Count == 2 && e.Title == "这一页讲了什么？");
        Assert.Equal("- 这一页讲了什么？", loaded.LoadSession(session.Id).Messages[1].Content);
    }

    [Fact]
    public void ChatReadsThePageThroughAToolOnTheWorker()
    {
        string id = Open(0);
        var session = ChatSession.Create(cfg.Model);
        // Asking for read_page makes the service call that tool; the gate is given but a read
        // needs no approval under write.
        var ev = RunAgent(session, "请 read_page 看看", new Gate(), "write");
        var done = ev.Single(e => e.Kind == AiAgentEventKind.ToolDone);
        Assert.Equal("read_page", done.ToolName);
        Assert.True(done.ToolResult.Ok, done.Text);
        Assert.Contains("欢迎使用 NoteMark", done.ToolResult.DataJson);
        Assert.Equal(AiAgentEventKind.TurnDone, ev.Last().Kind);
        Assert.StartsWith("工具 read_page 返回：", ev.Last().Text);
        Assert.Contains("- pageTitle：\"欢迎使用 NoteMark\"", ev.Last().Text);
        var roles = session.SnapshotMessages().Select(m => m.Role).ToArray();
        // One tool round adds the assistant's call, the tool reply with its call id, and the final
        // assistant answer.
        Assert.Equal(new[] { "user", "assistant", "tool", "assistant" }, roles);
        Assert.Contains("read_page", session.Messages[1].ToolCallsJson);
        Assert.False(string.IsNullOrEmpty(session.Messages[2].ToolCallId));
    }

    [Fact]
    public void ChatWriteToolsPassTheGateAndUndoFromTheSnapshot()
    {
        string id = Open(0);
        string original = Body();
        // The gate refuses first, so the page must stay unchanged until the second run approves.
        var gate = new Gate { Answer = false };
        var session = ChatSession.Create(cfg.Model);
        string ask = "replace_page {\"markdown\":\"# 全新正文\\n\\n只有这一段\"}";

        var ev = RunAgent(session, ask, gate, "write");
        var done = ev.Single(e => e.Kind == AiAgentEventKind.ToolDone);
        Assert.False(done.ToolResult.Ok);
        Assert.Equal("用户放弃了该操作。", done.Text);
        // The gate receives the tool name, the Markdown as preview and the current page title.
        Assert.Equal(new[] { "replace_page|# 全新正文\n\n只有这一段|欢迎使用 NoteMark" }, gate.Asked);
        Assert.Equal(original, Body());

        gate.Answer = true;
        done = RunAgent(session, ask, gate, "write").Single(e => e.Kind == AiAgentEventKind.ToolDone);
        Assert.True(done.ToolResult.Ok, done.Text);
        // The heading and paragraph come back as plain lines after the title, which the replace
        // keeps.
        Assert.Equal("全新正文\n只有这一段", Body());
        Assert.Equal("欢迎使用 NoteMark", s.PageLines()[0]);
        var snap = done.ToolResult.Snapshot;
        // The snapshot from before the replace can restore both XML and Markdown; it is used for
        // the restore at the end.
        Assert.True(snap != null && snap.CanRestoreXml && snap.CanRestoreMarkdown);

        // Append level passes without asking under the default "write"
        done = RunAgent(session, "append_to_page {\"markdown\":\"追加的一行\"}", gate, "write").Single(e => e.Kind == AiAgentEventKind.ToolDone);
        Assert.True(done.ToolResult.Ok, done.Text);
        // Still two approvals, so the append never reached the gate.
        Assert.Equal(2, gate.Asked.Count);
        Assert.Equal("追加的一行", s.PageLines().Last());

        // Restoring the pre-replace snapshot also removes the later append, giving back the
        // original body.
        Assert.True(router.InvokeOnWorker(w => PageSnapshots.Restore(w, snap), 60000));
        Assert.Equal(original, Body());
    }

    [Fact]
    public void ChatStopKeepsThePartialText()
    {
        Open(0);
        var session = ChatSession.Create(cfg.Model);
        // Six long lines make the echoed reply stream in several deltas; cancelling on the first
        // delta stops it early.
        string longText = string.Join("\n", Enumerable.Range(1, 6).Select(i => "第 " + i + " 行内容比较长一些，用来分成多段流式输出"));
        var ev = RunAgent(session, longText, null, "write", (agent, e) => { if (e.Kind == AiAgentEventKind.Delta) agent.Cancel(); });
        Assert.Equal(AiAgentEventKind.Stopped, ev.Last().Kind);
        string got = string.Concat(ev.Where(e => e.Kind == AiAgentEventKind.Delta).Select(e => e.Text));
        // Fewer than 100 characters arrived, well short of the full echo.
        Assert.True(got.Length > 0 && got.Length < 100, got);
        var last = session.SnapshotMessages().Last();
        Assert.Equal("assistant", last.Role);
        // The partial reply is trimmed and kept as the last assistant message, both in the session
        // and in the saved store.
        Assert.Equal(got.Trim(), last.Content);
        var store = new ChatStore();
        store.Load();
        Assert.Equal(got.Trim(), store.LoadSession(session.Id).Messages.Last().Content);
    }

    // ---- rules ----

    [Fact]
    public void StreamSkipsCommentsAndKeepAlivesAndEndsAtDone()
    {
        // Comment lines, blank lines, event and id fields, a data field without a space and
        // invalid JSON are all covered; reasoning_content is collected apart from content, and
        // nothing after [DONE] is read.
        using (var srv = new CannedSse(": keep-alive", "", "event: message", "id: 1",
            Data("{\"choices\":[{\"delta\":{\"role\":\"assistant\",\"reasoning_content\":\"想\"}}]}"),
            Data("{\"choices\":[{\"delta\":{\"content\":\"甲\\n\"}}]}"), ":",
            "data:{\"choices\":[{\"delta\":{\"content\":\"乙\"}}]}", "data: not json",
            Data("[DONE]"), Data("{\"choices\":[{\"delta\":{\"content\":\"丙\"}}]}")))
        {
            var deltas = new List<string>();
            // A trailing slash on the base URL must still work.
            var r = new AiProvider().Chat(new AiConfig { BaseUrl = srv.BaseUrl + "/", Model = "m" },
                new List<AiMessage> { new AiMessage("user", "x") }, d => deltas.Add(d), None);
            Assert.True(r.Ok, r.Error);
            Assert.Equal("甲\n乙", r.Content);
            Assert.Equal(new[] { "甲\n", "乙" }, deltas);
            Assert.Equal("想", r.Reasoning);
            var body = srv.Bodies.Single();
            // Fields are written as model, messages, temperature 0.3, max_tokens 2048 and stream
            // true in that order; StartsWith allows more fields after them.
            Assert.StartsWith("{\"model\":\"m\",\"messages\":[{\"role\":\"user\",\"content\":\"x\"}],\"temperature\":0.3,\"max_tokens\":2048,\"stream\":true}", body);
        }
    }

    [Fact]
    public void ToolCallsAreAssembledFromFragmentsByIndex()
    {
        // Wraps one tool-call fragment in a chunk with no finish reason.
        string tc(string frag) => Data("{\"choices\":[{\"index\":0,\"delta\":{\"tool_calls\":[" + frag + "]},\"finish_reason\":null}]}");
        // Fragments arrive interleaved: index 1 first with its id and name, then index 0 with no
        // id; the argument pieces for each index are joined.
        using (var srv = new CannedSse(
            tc("{\"index\":1,\"id\":\"call_b\",\"type\":\"function\",\"function\":{\"name\":\"append_to_page\",\"arguments\":\"\"}}"),
            tc("{\"index\":0,\"function\":{\"name\":\"read_page\",\"arguments\":\"{\\\"pa\"}}"),
            tc("{\"index\":1,\"function\":{\"arguments\":\"{\\\"markdown\\\":\"}}"),
            tc("{\"index\":0,\"function\":{\"arguments\":\"geId\\\":\\\"p1\\\"}\"}}"),
            tc("{\"index\":1,\"function\":{\"arguments\":\"\\\"x\\\"}\"}}"),
            Data("{\"choices\":[{\"index\":0,\"delta\":{},\"finish_reason\":\"tool_calls\"}]}"),
            Data("{\"choices\":[],\"usage\":{\"prompt_tokens\":11,\"completion_tokens\":7}}")))
        {
            var r = new AiProvider().ChatWithTools(new AiConfig { BaseUrl = srv.BaseUrl, Model = "m" },
                new List<AiMessage> { new AiMessage("user", "x") }, AiToolRegistry.BuildToolsJson(), null, None);
            Assert.True(r.Ok, r.Error);
            // Calls are ordered by index, not by arrival; index 0 had no id and gets call_0, and
            // its pieces {"pa and geId":"p1"} join into {"pageId":"p1"}.
            Assert.Equal(new[] { "call_0|read_page|{\"pageId\":\"p1\"}", "call_b|append_to_page|{\"markdown\":\"x\"}" },
                r.ToolCalls.Select(c => c.Id + "|" + c.Name + "|" + c.Arguments));
            Assert.Equal("tool_calls", r.FinishReason);
            // Usage comes from the last chunk, whose choices are empty: 11 + 7 = 18.
            Assert.Equal(18, r.TotalTokens);
            // The tools array follows the messages with get_context first, then tool_choice auto.
            Assert.Contains(",\"tools\":[{\"type\":\"function\",\"function\":{\"name\":\"get_context\"", srv.Bodies[0]);
            Assert.Contains("],\"tool_choice\":\"auto\",\"temperature\":", srv.Bodies[0]);
        }
        // a read error while a call's arguments stream keeps the text and drops the cut-off call
        using (var srv = new CannedSse(Data("{\"choices\":[{\"delta\":{\"content\":\"删\"}}]}"),
            tc("{\"index\":0,\"id\":\"c\",\"function\":{\"name\":\"delete_page\",\"arguments\":\"{\\\"pageId\\\":\\\"p\"}}")) { Cut = true })
        {
            // Cut makes the read fail while delete_page's arguments are still open; the text is
            // kept, the result still counts as Ok, and the unfinished call is dropped.
            var r = new AiProvider().ChatWithTools(new AiConfig { BaseUrl = srv.BaseUrl, Model = "m" },
                new List<AiMessage> { new AiMessage("user", "x") }, AiToolRegistry.BuildToolsJson(), null, None);
            Assert.True(r.Ok, r.Error);
            Assert.Equal("删", r.Content);
            Assert.Empty(r.ToolCalls);
        }
    }

    [Fact]
    public void AgentFoldsOldTurnsAndRepairsToolHistory()
    {
        using (var srv = new CannedSse(Data("{\"choices\":[{\"delta\":{\"content\":\"好\"}}]}"), Data("[DONE]")))
        {
            var c = AiConfig.Load(); c.BaseUrl = srv.BaseUrl; c.Save();
            var session = ChatSession.Create("m");
            // The history has an orphan tool reply with no matching call, then nine question and
            // answer pairs, then an assistant tool call that never got a reply.
            session.AddMessage(new AiMessage("tool", "{\"orphan\":1}") { ToolCallId = "old" });
            for (int i = 0; i < 9; i++)
            {
                session.AddMessage(new AiMessage("user", "问题" + i));
                session.AddMessage(new AiMessage("assistant", "回答" + i));
            }
            session.AddMessage(new AiMessage("assistant", "") { ToolCallsJson = "[{\"id\":\"call_x\",\"type\":\"function\",\"function\":{\"name\":\"read_page\",\"arguments\":\"{}\"}}]" });
            Open(0);
            Assert.Equal(AiAgentEventKind.TurnDone, RunAgent(session, "最后一问", null, "write").Last().Kind);

            // The turn sends exactly one request, whose messages are inspected.
            var msgs = ((object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(srv.Bodies.Single()))["messages"])
                .Cast<Dictionary<string, object>>().ToList();
            string[] roles = msgs.Select(m => (string)m["role"]).ToArray();
            Assert.Equal("system", roles[0]);
            Assert.Equal("system", roles[1]);
            // A second system message folds the oldest turns, starting with pairs 0 and 1, while
            // pair 2 stays as ordinary messages.
            Assert.StartsWith("[早前对话已折叠]\n- 用户：问题0；回复：回答0\n- 用户：问题1；回复：回答1\n", (string)msgs[1]["content"]);
            Assert.DoesNotContain(msgs, m => (string)m["content"] == "问题1");
            Assert.Equal("问题2", msgs[2]["content"]);
            // The orphan reply is dropped and a single filler reply is added for the dangling
            // call_x.
            Assert.DoesNotContain(msgs, m => (string)m["role"] == "tool" && (string)m["tool_call_id"] == "old");
            var filler = msgs.Single(m => (string)m["role"] == "tool");
            Assert.Equal("call_x", filler["tool_call_id"]);
            Assert.Contains("该操作未执行（历史补齐）", (string)filler["content"]);
            // The call_x assistant message sits third from last, before its filler and the new
            // question, and is sent with null content.
            Assert.Null(msgs[msgs.Count - 3]["content"]);
            Assert.Equal("最后一问", msgs.Last()["content"]);
        }
    }

    [Fact]
    public void ConfirmThresholdsFollowChatConfirmAndDeleteAlwaysAsks()
    {
        Open(0);
        // Read, append and replace, in rising order of impact.
        var calls = new[] { "read_page|{}", "append_to_page|{\"markdown\":\"a\"}", "replace_page|{\"markdown\":\"b\"}" };
        foreach (var mode in new[] { "read", "append", "write", null })
        {
            var gate = new Gate();
            var ex = Executor(gate, mode);
            foreach (var c in calls)
                ex.Execute(new AiToolCall { Name = c.Split('|')[0], Arguments = c.Split('|')[1] }, None);
            // read asks for all three, append for the last two, and write or null only for
            // replace; e.g. append gives expect 2, skip 1, so append_to_page and replace_page.
            int expect = mode == "read" ? 3 : mode == "append" ? 2 : 1;
            Assert.Equal(calls.Skip(3 - expect).Select(c => c.Split('|')[0]), gate.Asked.Select(a => a.Split('|')[0]));
        }
        var pages = s.ListPages();
        var g = new Gate();
        var exe = Executor(g, "read");
        // The third page lies outside the current section, so deletion is refused before the gate
        // is asked.
        var other = exe.Execute(new AiToolCall { Name = "delete_page", Arguments = "{\"pageId\":\"" + pages[2].Item2 + "\"}" }, None);
        Assert.Equal("目标页面不在当前分区，拒绝删除。", other.Summary);
        Assert.Empty(g.Asked);
        // Deleting in the current section asks the gate with an empty preview and the page title;
        // the refusal leaves the page count unchanged.
        var same = exe.Execute(new AiToolCall { Name = "delete_page", Arguments = "{\"pageId\":\"" + pages[1].Item2 + "\"}" }, None);
        Assert.Equal("用户放弃了该操作。", same.Summary);
        Assert.Equal("delete_page||" + pages[1].Item3, g.Asked.Single());
        Assert.Equal(pages.Count, s.ListPages().Count);
        // Malformed arguments give an error summary asking for valid JSON.
        Assert.Equal("工具参数不是合法 JSON，请重新给出参数。", exe.Execute(new AiToolCall { Name = "read_page", Arguments = "{bad" }, None).Summary);
    }

    [Fact]
    public void ChatStoreListsDeletesAndPrunesOldestEmptyFirst()
    {
        // Starts from an empty chat directory so the index holds only the sessions made below.
        if (Directory.Exists(ChatStore.ChatDir)) Directory.Delete(ChatStore.ChatDir, true);
        var store = new ChatStore();
        store.Load();
        var ids = new List<string>();
        // Five sessions with 2, 0, 1, 0 and 1 messages; the short sleep keeps their creation order
        // distinct.
        foreach (int count in new[] { 2, 0, 1, 0, 1 })
        {
            var session = ChatSession.Create("m");
            for (int i = 0; i < count; i++) session.AddMessage(new AiMessage(i == 0 ? "user" : "assistant", "话题" + ids.Count));
            store.Save(session);
            ids.Add(session.Id);
            Thread.Sleep(20);
        }
        store.SetLast(ids[4]);
        // Each prune drops empty sessions oldest first (ids[1], then ids[3]), then the oldest
        // non-empty one (ids[0]), leaving ids[4] and ids[2], newest first.
        store.Prune(4);
        Assert.DoesNotContain(store.Index, e => e.Id == ids[1]);
        store.Prune(3);
        Assert.DoesNotContain(store.Index, e => e.Id == ids[3]);
        store.Prune(2);
        Assert.Equal(new[] { ids[4], ids[2] }, store.Index.Select(e => e.Id));
        store.Delete(ids[2]);
        // A session is stored as a file named by its id plus .json.
        Assert.False(File.Exists(Path.Combine(ChatStore.ChatDir, ids[2] + ".json")));

        var reread = new ChatStore();
        reread.Load();
        Assert.Equal(new[] { ids[4] }, reread.Index.Select(e => e.Id));
        // The title comes from the session's first message.
        Assert.Equal("话题4", reread.Index[0].Title);
        Assert.Equal(ids[4], reread.LastSessionId);
        // Pruned sessions are gone from disk as well, so loading one returns null.
        Assert.Null(reread.LoadSession(ids[0]));
    }
}
