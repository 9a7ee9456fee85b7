/*
 * Routes add-in commands to one long-lived STA worker thread through a blocking queue, and holds
 * the handlers those commands run. Other threads either post a numbered command and return at
 * once, or pass a delegate to InvokeOnWorker and block on an event until the worker fills in its
 * result or error. Start must have run before anything in the queue is consumed. For Enter-driven
 * line rendering the worker merges bursts of Enter presses into one render, then replays any other
 * commands it pulled off the queue while merging. Import, template and AI features do their page
 * writes through InvokeOnWorker, while export reads the page on its own thread. After a render or
 * insert, the caret is moved with synthesized Home or End presses, chosen by reading the selection
 * through UI Automation.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Forms;
using NoteMark.Engine;
using NoteMark.Ai;
using NoteMark.License;
using NoteMark.Util;
using OneNote.Interop;

namespace NoteMark.Addin
{
    /// <summary>
    /// 把所有 OneNote 操作分发到一个长期存活的 STA 工作线程。
    /// OneNote COM 要求从创建它的线程调用——绝不能让键盘钩子回调线程直连 COM。
    /// 这是稳定性的核心：COM 访问被串行化，出错不会传染到系统消息线程。
    /// </summary>
    public sealed class CommandRouter
    {
        /// <summary>
        /// Single FIFO shared by all producers and the one consumer in Run. It holds two kinds of
        /// entries: numbered commands (Work is null) and delegate requests from InvokeOnWorker
        /// (Work and Done set).
        /// </summary>
        private readonly BlockingCollection<QueuedCommand> _queue =
            new BlockingCollection<QueuedCommand>(new ConcurrentQueue<QueuedCommand>());
        private Thread _worker;
        /// <summary>
        /// Set by Stop and checked by Run before each item, so items still queued after Stop are
        /// dropped rather than run.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Recorded by Run on the worker itself, so InvokeOnWorker can tell when it is already on
        /// the worker and must not queue work it would then wait on.
        /// </summary>
        private int _workerThreadId;

        // 命令编号
        internal const int CmdEnter = 1;
        internal const int CmdRender = 3;
        internal const int CmdExport = 4;
        internal const int CmdShowSource = 5;
        internal const int CmdConvert = 6;
        internal const int CmdToggleLive = 7;
        internal const int CmdImport = 8;
        internal const int CmdToggleAiChat = 9;
        internal const int CmdEnterHint = 10;
        /// <summary>
        /// Commands 20 through 27 form eight AI slots. Each maps by offset to the visible menu AI
        /// actions, so slot 20 is the first visible action and 27 the eighth.
        /// </summary>
        internal const int CmdAi1 = 20;
        private const int CmdAi8 = 27;

        // Enter 防抖 / 批处理：连续回车合并成一次渲染（缓解 Enter 突发导致的 OneNote 残留行）
        private int _renderQueued;
        /// <summary>
        /// Upper bound on the extra wait for follow-up Enters. It only applies when the previous
        /// Enter finished less than 250 ms earlier.
        /// </summary>
        private const int EnterBatchWindowMs = 45;
        /// <summary>
        /// TickCount taken when the last Enter render finished. Only differences are used, so the
        /// value wrapping around still gives correct elapsed times.
        /// </summary>
        private int _lastEnterTick;

        // 合成 Home / End 按键及释放 Ctrl 所需的 Win32 常量
        private const byte VK_HOME = 0x24;
        private const byte VK_END = 0x23;
        private const byte VK_LCONTROL = 0xA2;
        private const byte VK_RCONTROL = 0xA3;
        /// <summary>
        /// Flag for keybd_event that sends a key release instead of a press. Every synthesized
        /// press here is followed by its release.
        /// </summary>
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const uint MAPVK_VK_TO_VSC = 0;
        /// <summary>
        /// Each synthesized key goes out as a press and release pair, with the scan code taken from
        /// MapVirtualKey.
        /// </summary>
        [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] private static extern uint MapVirtualKey(uint uCode, uint uMapType);

        // 实时模式开关（线程安全公开），Ctrl+\ 切换；持久化到设置项
        public static volatile bool LiveEnabled = ReadLiveEnabled();

        // 实时模式开关变化（切换 / 启动恢复）时触发，供状态栏指示灯刷新
        public static event Action LiveModeToggled;
        /// <summary>
        /// Any stored value other than "0" turns live mode on, and so does a missing value (default
        /// "1") or a read that throws. Live mode therefore starts enabled unless it was turned off
        /// explicitly.
        /// </summary>
        private static bool ReadLiveEnabled()
        {
            try { return SettingsStore.Get("livemode", "1") != "0"; }
            catch { return true; }
        }
        /// <summary>
        /// Persistence errors are swallowed, so the toggle still takes effect for this session even
        /// if the setting cannot be saved.
        /// </summary>
        private static void RememberLiveEnabled()
        {
            try { SettingsStore.Set("livemode", LiveEnabled ? "1" : "0"); }
            catch { }
        }

        /// <summary>实时模式开关被外部触发（如状态栏按钮）时调用，持久化默认值。</summary>
        public static void PersistLiveMode() { RememberLiveEnabled(); }

        /// <summary>AI 对话面板热键（Ctrl+Alt+A）触发的切换动作，由加载项注入。</summary>
        public Action ToggleAiChat;
        /// <summary>
        /// Both flags go from 0 to 1 through Interlocked.CompareExchange and are never reset, so
        /// each message shows at most once per router instance.
        /// </summary>
        private int _enterErrorShown;
        private int _liveHintShown;

        /// <summary>
        /// The worker must be STA because it owns the OneNote COM calls. IsBackground keeps it from
        /// holding the process open at exit.
        /// </summary>
        public void Start()
        {
            _worker = new Thread(Run);
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.IsBackground = true;
            _worker.Name = "NoteMark.Cmd";
            _worker.Start();
        }

        /// <summary>
        /// CompleteAdding ends the consuming loop once the queue is empty, and _stop makes Run
        /// return before the next item. The join waits at most 800 ms, and any exception during
        /// shutdown is ignored.
        /// </summary>
        public void Stop()
        {
            try
            {
                _stop = true;
                _queue.CompleteAdding();
                if (_worker != null && _worker.IsAlive) _worker.Join(800);
            }
            catch { }
        }

        /// <summary>由各线程调用：投递一条命令到 COM 线程。</summary>
        public void Post(int cmd) { Post(cmd, false); }

        /// <summary>用户主动操作（菜单 / 工具栏）：受试用额度限制。</summary>
        public void PostInteractive(int cmd) { Post(cmd, true); }

        /// <summary>
        /// Non-interactive render requests (F5 from the hook) are coalesced through the
        /// _renderQueued flag. Interactive ones are always queued and only raise the flag, so a
        /// menu render is never dropped.
        /// </summary>
        private void Post(int cmd, bool interactive)
        {
            if (cmd == CmdRender)
            {
                // 渲染命令合并：F5 疯狂连按时只保留一个排队中的渲染任务。
                if (!interactive && Interlocked.CompareExchange(ref _renderQueued, 1, 0) != 0)
                {
                    Log.Info("F5: 已有渲染在排队/执行，合并本次触发");
                    return;
                }
                if (interactive) Interlocked.Exchange(ref _renderQueued, 1);
            }
            // TryAdd throws once CompleteAdding has been called. The catch then clears the render
            // flag this call set, so a later render is not wrongly seen as already queued.
            try { _queue.TryAdd(new QueuedCommand { Cmd = cmd, Interactive = interactive }); }
            catch { if (cmd == CmdRender) Interlocked.Exchange(ref _renderQueued, 0); }
        }

        /// <summary>
        /// Blocks on the queue until Stop completes adding. Delegate requests go to RunWork, which
        /// reports errors to the waiting caller. Command errors are only logged, so one failing
        /// command never ends the loop.
        /// </summary>
        private void Run()
        {
            _workerThreadId = Thread.CurrentThread.ManagedThreadId;
            foreach (var req in _queue.GetConsumingEnumerable())
            {
                if (_stop) return;   // 停止后不再处理队列里剩余的命令
                if (req.Work != null)
                {
                    RunWork(req);       // 来自后台线程的同步 COM 工作
                }
                else
                {
                    try { Execute(req); }
                    catch (Exception ex) { Log.Error(ex, "命令执行失败 cmd=" + req.Cmd); }
                }
            }
        }

        /// <summary>
        /// Runs one InvokeOnWorker request with a fresh OneNoteApp that is disposed right after.
        /// The result or exception is stored on the request before Done is set in finally, so the
        /// waiting thread always wakes, on success or failure, and then reads Result or Error.
        /// </summary>
        private static void RunWork(QueuedCommand req)
        {
            try
            {
                using (var wapp = new OneNoteApp())
                    req.Result = req.Work(wapp);
            }
            catch (Exception ex)
            {
                req.Error = ex;
                Log.Error(ex, "AI 工具执行失败");
            }
            finally
            {
                try { req.Done.Set(); } catch { }
            }
        }

        /// <summary>
        /// 在 COM 工作线程上执行一个函数并等待结果。供其他线程使用，
        /// 把对 OneNote 的访问继续串行化到创建 COM 的 STA 线程。工作线程自身直接执行。
        /// </summary>
        public T InvokeOnWorker<T>(Func<OneNoteApp, T> work, int timeoutMs = 120000)
        {
            // A null delegate yields default(T) without touching the queue.
            if (work == null) return default(T);
            // When already on the worker, the work runs inline. Queuing it would deadlock, since
            // the worker would wait on an item only it can process.
            if (Thread.CurrentThread.ManagedThreadId == _workerThreadId)
            {
                using (var wapp = new OneNoteApp()) return work(wapp);
            }
            // The typed delegate is wrapped as Func<OneNoteApp, object>, so value-type results are
            // boxed. Done starts unsignaled and RunWork sets it.
            var req = new QueuedCommand { Work = wapp => work(wapp), Done = new ManualResetEventSlim(false) };
            try { _queue.TryAdd(req); }
            catch (Exception ex) { Log.Error(ex, "AI 工具投递失败（队列已关闭）"); return default(T); }
            // On timeout the request stays in the queue and may still run later, but this caller
            // has already returned default(T) and never sees its result.
            if (!req.Done.Wait(timeoutMs)) { Log.Error("AI 工具执行超时（{0} ms）", timeoutMs); return default(T); }
            // The worker's exception is rethrown on the calling thread, wrapped in
            // InvalidOperationException with the original as inner exception and its message kept.
            if (req.Error != null) throw new InvalidOperationException(req.Error.Message, req.Error);
            // A null or mismatched result becomes default(T). For example, a null Result for
            // InvokeOnWorker<int> gives 0.
            return req.Result is T t ? t : default(T);
        }

        /// <summary>
        /// Dispatches one numbered command on the worker. Every command except the live-mode ones
        /// passes the license gate first, with the Interactive flag from Post deciding how the gate
        /// treats it.
        /// </summary>
        private void Execute(QueuedCommand req)
        {
            // 实时模式命令（Enter 防抖渲染、实时开关、Enter 提示）不经过授权闸门。
            if (!IsLiveModeCommand(req.Cmd) && !LicenseGate.EnsureAllowed(req.Interactive))
            {
                Log.Info("命令被授权闸门拦截 cmd={0}", req.Cmd);
                return;
            }

            switch (req.Cmd)
            {
                case CmdEnter:
                    DebouncedEnter();
                    break;
                case CmdRender:
                    // The render flag is cleared in finally, so a render that throws still lets
                    // the next F5 be queued.
                    try { RenderPage(); } finally { Interlocked.Exchange(ref _renderQueued, 0); }
                    break;
                case CmdExport:
                    ExportToFile();
                    break;
                case CmdShowSource:
                    ShowSourceMode();
                    break;
                case CmdConvert:
                    ConvertCurrentParagraph();
                    break;
                case CmdToggleLive:
                    ToggleLiveMode();
                    break;
                case CmdEnterHint:
                    ShowLiveHintOnce();
                    break;
                case CmdToggleAiChat:
                    ToggleAiChatFromHotkey();
                    break;
                case CmdImport:
                    ImportFromFile();
                    break;
                default:
                    // Unknown numbers outside the AI range are ignored. Inside it, the visible
                    // list is rebuilt each time, so for example command 22 runs the third action
                    // with ShowInMenu set, or nothing if fewer than three are visible.
                    if (req.Cmd >= CmdAi1 && req.Cmd <= CmdAi8)
                    {
                        int idx = req.Cmd - CmdAi1;
                        var vis = MenuAiActions();
                        if (idx < vis.Count) RunAiById(vis[idx].Id);
                    }
                    break;
            }
        }

        /// <summary>菜单里可见的 AI 动作。</summary>
        private static List<AiActionInfo> MenuAiActions()
        {
            var list = new List<AiActionInfo>();
            foreach (var a in AiActionInfo.Items) if (a.ShowInMenu) list.Add(a);
            return list;
        }

        /// <summary>
        /// These three commands fire on ordinary typing (Enter) or hotkeys and skip the license
        /// gate in Execute.
        /// </summary>
        private static bool IsLiveModeCommand(int cmd)
        {
            return cmd == CmdEnter || cmd == CmdToggleLive || cmd == CmdEnterHint;
        }

        /// <summary>Ctrl+\ ： 切换实时渲染模式。</summary>
        private void ToggleLiveMode()
        {
            // The flip, persistence and event run in order on the worker thread. Subscribers are
            // therefore called from the worker thread, not a UI thread.
            LiveEnabled = !LiveEnabled;
            RememberLiveEnabled();
            Log.Info("实时模式(Ctrl+\\): {0}", LiveEnabled ? "开" : "关");
            // The handler is copied to a local before the null check, so a subscriber removed on
            // another thread between the check and the call cannot cause a null call.
            var h = LiveModeToggled;
            if (h != null) h();
        }

        /// <summary>Ctrl+Alt+A：切换 OneNote 文档中的 AI 对话面板。</summary>
        private void ToggleAiChatFromHotkey()
        {
            // The injected action is read once into a local, and its exceptions are logged so the
            // worker keeps running.
            var toggle = ToggleAiChat;
            if (toggle == null) return;
            try { toggle(); }
            catch (Exception ex) { Log.Error(ex, "AI 对话热键切换失败"); }
        }

        /// <summary>队列里是否还有待处理命令（双 Enter 时放弃渲染、把控制权还给 OneNote）。</summary>
        private bool HasPendingCommands()
        {
            // Any exception reading Count is treated as no pending work, so rendering goes on
            // instead of aborting.
            try { return _queue.Count > 0; } catch { return false; }
        }

        /// <summary>
        /// Enter 防抖 / 批处理：连续回车合并成一次渲染，渲染在 COM 线程执行；
        /// 期间取出的其他命令在渲染后依次补执行。
        /// </summary>
        private void DebouncedEnter()
        {
            // 1) 把队列里已排队的连续 Enter 全部吸收，只渲染一次（缓解"突发回车"残留 bug）
            var deferred = new List<QueuedCommand>();
            // The Enter that triggered this call has already been taken by Run. DrainEnters only
            // takes what is already queued. For example, with three Enters queued in a burst, this
            // takes the other two and extra is 2.
            int extra = DrainEnters(deferred);

            // 2) 快速连按时等一个很短的合并窗口（用户连敲 Enter 时后续会立刻排队进来）
            if (extra == 0 && Environment.TickCount - _lastEnterTick < 250)
            {
                // If no extra Enter was waiting but the previous one finished under 250 ms ago,
                // the user is likely typing fast. The code then waits up to 45 ms for more Enters.
                int deadline = Environment.TickCount + EnterBatchWindowMs;
                // Stops at 8 extra Enters, at the deadline, or at the first 10 ms poll that finds
                // nothing. The subtraction form of the deadline check stays correct across
                // TickCount wrap-around.
                while (extra < 8 && Environment.TickCount - deadline < 0)
                {
                    QueuedCommand next;
                    if (!_queue.TryTake(out next, 10)) break;
                    if (next.Cmd == CmdEnter) extra++;
                    else deferred.Add(next);
                }
            }

            try
            {
                // One render covers the current line plus the extraLines merged Enters.
                RenderCurrentLineSafe(extra);
            }
            finally
            {
                // The tick is recorded and the deferred commands are replayed in finally. Commands
                // taken out of the queue during batching therefore still run in their original
                // order even if rendering throws.
                _lastEnterTick = Environment.TickCount;
                foreach (var d in deferred)
                {
                    // Deferred entries are replayed the same way Run handles them. Execute applies
                    // the license gate again, and RunWork signals any waiting InvokeOnWorker
                    // caller.
                    try { if (d.Work != null) RunWork(d); else Execute(d); }
                    catch (Exception ex) { Log.Error(ex, "命令执行失败 cmd=" + d.Cmd); }
                }
            }
        }

        /// <summary>
        /// Takes queued items without waiting, counting Enters up to 8 and setting every other item
        /// aside in deferred, in order, for the caller to run later. It stops at 8 Enters even if
        /// more remain queued.
        /// </summary>
        private int DrainEnters(List<QueuedCommand> deferred)
        {
            int extra = 0;
            while (extra < 8)
            {
                QueuedCommand q;
                if (!_queue.TryTake(out q)) break;
                if (q.Cmd == CmdEnter) extra++;
                else deferred.Add(q);
            }
            return extra;
        }

        /// <summary>
        /// 渲染当前焦点行（Enter 后，在 COM 线程上执行）；失败时写日志并提示一次。
        /// </summary>
        private void RenderCurrentLineSafe(int extraLines)
        {
            try
            {
                using (var wapp = new OneNoteApp())
                {
                    // No active page means nothing to render, and the Enter is ignored silently.
                    var pageId = wapp.CurrentPageId();
                    if (string.IsNullOrEmpty(pageId)) return;

                    bool caretRestored;
                    // GetFocusedText and HasPendingCommands are passed as callbacks, so PageOps
                    // can read the focused line through UI Automation and check for newer queued
                    // commands during rendering.
                    int n = PageOps.RenderCurrentLine(wapp, pageId,
                        GetFocusedText, 1, extraLines, out caretRestored,
                        HasPendingCommands);
                    // The caret fix-up runs only when something was rendered and PageOps reports
                    // the caret as restored.
                    if (n > 0)
                    {
                        if (caretRestored) CollapsePlaceholderSelection();
                        Log.Info("Enter 行渲染: {0} 处 (extra={1})", n, extraLines);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Enter 行渲染失败");
                // 静默失败会让写作者误以为实时渲染处于开启状态；详情仍写日志，这里给一次轻量提示
                ShowEnterErrorOnce(ex);
            }
        }

        private void ShowEnterErrorOnce(Exception ex)
        {
            // Once per router instance. Later failures are only logged.
            if (Interlocked.CompareExchange(ref _enterErrorShown, 1, 0) != 0) return; // 每会话 1 次
            string msg = OneNoteApp.DescribeError(ex);
            // The message box runs on its own short-lived STA thread, so the COM worker returns at
            // once instead of waiting for the user to close the dialog.
            var t = new Thread(() => { try { ForegroundWindow.ShowBox("Enter 渲染失败：" + msg + "\n\n可以先按 F5 渲染整页，详情见日志 %LocalAppData%\\NoteMark\\notemark.log。\n（本会话内不再重复提示）", "NoteMark", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { } });
            t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start();
        }

        /// <summary>实时模式关闭但当前行像 Markdown 时，只提示一次"按 F5 或开启实时模式"。</summary>
        private void ShowLiveHintOnce()
        {
            // The hint applies only while live mode is off. The once-only flag is checked after
            // this, so it is not spent while live mode is on.
            if (LiveEnabled) return;
            if (Interlocked.CompareExchange(ref _liveHintShown, 1, 0) != 0) return; // 每会话 1 次
            try
            {
                // The flag is set before the text check. If the first checked line does not look
                // like Markdown, the hint is used up anyway and will not appear later this
                // session.
                if (!LooksLikeMarkdown(GetFocusedText())) return;
                var t = new Thread(() => { try { ForegroundWindow.ShowBox("这段内容像是 Markdown，但实时模式未开启，所以按 Enter 没有自动渲染。\n\n按 Ctrl+\\ 开启实时模式，写完段落按 Enter 即可自动渲染；也可以按 F5 渲染整页。", "NoteMark", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { } });
                t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start();
            }
            catch { }
        }

        private static bool LooksLikeMarkdown(string text)
        {
            // Null or empty text never counts as Markdown.
            if (string.IsNullOrEmpty(text)) return false;
            // Fence, strikethrough or highlight markers anywhere in the text count at once.
            if (text.Contains("```") || text.Contains("~~") || text.Contains("==")) return true;
            // Each line is checked after leading spaces are removed. For example, "   - item"
            // becomes "- item" and matches the list prefix.
            foreach (var line in text.Split('\n'))
            {
                string s = line.TrimStart();
                if (s.StartsWith("#") || s.StartsWith("- [ ]") || s.StartsWith("- [x]") || s.StartsWith("> ") || s.StartsWith("- ") || s.StartsWith("* ")) return true;
            }
            // Bold, link and display-math markers are checked last, over the whole text.
            return text.Contains("**") || text.Contains("](") || text.Contains("$$");
        }

        /// <summary>F5：渲染整个当前页面。</summary>
        private void RenderPage()
        {
            var sw = Stopwatch.StartNew();
            // The progress toast is disposed when the using block ends, including the early return
            // when there is no page and the error path.
            using (ProgressToast.Show("NoteMark 正在渲染整页…"))
            {
                try
                {
                    using (var wapp = new OneNoteApp())
                    {
                        var pageId = wapp.CurrentPageId();
                        if (string.IsNullOrEmpty(pageId)) { Log.Info("F5: 当前无活动页面"); return; }
                        bool caretRestored;
                        // force is true here, so the whole page is re-rendered, unlike the Enter
                        // path, which handles only the current line.
                        int n = PageOps.RenderPending(wapp, pageId, /*force*/ true, out caretRestored);
                        if (n > 0)
                        {
                            if (caretRestored) CollapsePlaceholderSelection();
                            Log.Info("F5 渲染: {0} 处，用时 {1} ms", n, sw.ElapsedMilliseconds);
                        }
                        else
                        {
                            Log.Info("F5: 无待渲染内容，用时 {0} ms", sw.ElapsedMilliseconds);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, string.Format("F5 渲染失败，用时 {0} ms", sw.ElapsedMilliseconds));
                    try { ForegroundWindow.ShowBox("渲染失败：" + OneNoteApp.DescribeError(ex), "NoteMark 渲染", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                }
            }
        }

        /// <summary>当前页面导出为 Markdown 文件（图片另存到同名目录）。</summary>
        public void ExportToFile()
        {
            // The gate is checked on the calling thread before any thread is started, so a refused
            // request opens no dialog.
            if (!LicenseGate.EnsureAllowed(true)) return;
            // Export runs on its own STA thread, which the WinForms save dialog needs, with its
            // own OneNoteApp. The worker queue is not blocked while the dialog is open.
            var t = new Thread(() =>
            {
                try
                {
                    using (var wapp = new OneNoteApp())
                    {
                        var pageId = wapp.CurrentPageId();
                        if (string.IsNullOrEmpty(pageId)) return;

                        // 默认文件名 = 笔记标题
                        string defName = "OneNote导出";
                        try
                        {
                            // Only the page title is read here for the default file name. Any
                            // failure keeps the fixed fallback name.
                            var xdoc = PageXml.Load(wapp.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
                            defName = MarkdownExporter.ExportTitle(xdoc) ?? defName;
                        }
                        catch { }
                        // Characters invalid in file names are replaced before the name is shown
                        // in the dialog.
                        defName = CleanFileName(defName);

                        using (var sfd = new SaveFileDialog())
                        {
                            sfd.Filter = "Markdown (*.md)|*.md|全部文件 (*.*)|*.*";
                            sfd.FileName = defName + ".md";
                            // 上次导出的文件夹
                            string lastDir = SettingsStore.Get("last_export_dir", null);
                            // The remembered folder is used only if it still exists. Otherwise the
                            // dialog picks its own start folder.
                            if (!string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir)) sfd.InitialDirectory = lastDir;
                            if (ForegroundWindow.ShowDialog(sfd) != DialogResult.OK) return;
                            string path = sfd.FileName;
                            try { SettingsStore.Set("last_export_dir", Path.GetDirectoryName(path)); } catch { }
                            // Images go to a sibling folder named after the chosen file. For
                            // example, D:\notes\a.md gives D:\notes\a_图片.
                            string assetDir = Path.Combine(Path.GetDirectoryName(path) ?? ".",
                                Path.GetFileNameWithoutExtension(path) + "_图片");
                            string md;
                            using (ProgressToast.Show("NoteMark 正在导出…"))
                            { md = PageOps.ExportMarkdown(wapp, pageId, assetDir); File.WriteAllText(path, md); }
                            Log.Info("导出到 {0}，图片目录 {1}", path, assetDir);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "导出文件失败");
                    ShowNote(ex is InvalidOperationException ? ex.Message : "导出失败：" + OneNoteApp.DescribeError(ex), "NoteMark 导出");
                }
            })
            { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>渲染当前选中内容 / 焦点段落。</summary>
        public void ConvertCurrentParagraph()
        {
            // Runs directly on the calling thread: on the worker when reached through Execute, or
            // on any thread when called as a public method.
            if (!LicenseGate.EnsureAllowed(true)) return;
            try
            {
                using (var wapp = new OneNoteApp())
                {
                    var pageId = wapp.CurrentPageId();
                    if (string.IsNullOrEmpty(pageId)) return;
                    string focused = GetFocusedText();
                    bool placeholder;
                    // RenderSelection reports through placeholder whether the caret needs to be
                    // moved to the end of the line afterwards.
                    int n = PageOps.RenderSelection(wapp, pageId, focused, out placeholder);
                    // Called only when PageOps reports a placeholder. It then polls the selection
                    // and presses End.
                    if (placeholder) CollapseLineSelectionToEnd();
                    Log.Info("渲染选中内容: {0} 处 (focus=\"{1}\")", n, focused);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "渲染选中内容失败");
                ShowNote(ex is InvalidOperationException ? ex.Message : "渲染失败：" + OneNoteApp.DescribeError(ex), "NoteMark 渲染");
            }
        }

        /// <summary>从 Markdown 文件导入为新页面，完成后打开该页面。</summary>
        public void ImportFromFile()
        {
            if (!LicenseGate.EnsureAllowed(true)) return;
            // The open dialog needs an STA thread. The actual import is passed to the worker
            // through InvokeOnWorker.
            var t = new Thread(() =>
            {
                try
                {
                    using (var ofd = new OpenFileDialog())
                    {
                        ofd.Title = "导入 Markdown";
                        ofd.Filter = "Markdown (*.md)|*.md|全部文件 (*.*)|*.*";
                        // 上次导入的文件夹
                        string lastDir = SettingsStore.Get("last_import_dir", null);
                        if (!string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir)) ofd.InitialDirectory = lastDir;
                        if (ForegroundWindow.ShowDialog(ofd) != DialogResult.OK) return;
                        string path = ofd.FileName;
                        try { SettingsStore.Set("last_import_dir", Path.GetDirectoryName(path)); } catch { }
                        string newPageId = null;
                        int blocks;
                        using (ProgressToast.Show("NoteMark 正在导入并渲染…"))
                            blocks = InvokeOnWorker<int>(w => PageOps.ImportMarkdown(w, path, out newPageId), 180000);
                        Log.Info("导入 Markdown: {0} 块 -> {1} ({2})", blocks, newPageId ?? "未新建页面", path);
                        // Navigation happens only when a page was created. A navigation failure is
                        // logged, and the import still counts as done.
                        if (!string.IsNullOrEmpty(newPageId))
                        {
                            try { InvokeOnWorker<object>(w => { w.NavigateTo(newPageId, "", false); return null; }, 30000); }
                            catch (Exception nex) { Log.Error(nex, "导入后打开新页面失败"); }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "导入 Markdown 失败");
                    ShowNote(ex is InvalidOperationException ? ex.Message : "导入失败：" + ex.Message, "NoteMark 导入");
                }
            })
            { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        // ---------------- AI（内置，无需外部程序） ----------------

        /// <summary>AI 动作 id 的命令入口：从 id 解析动作，未配置则引导配置。</summary>
        private void RunAiById(string id)
        {
            // An unknown id does nothing. A found action runs with no preset instruction, so
            // actions that need one will ask for it.
            var act = AiActionInfo.Find(id);
            if (act != null) RunAi(act, null);
        }

        /// <summary>
        /// 执行内置 AI 动作：读取选中内容（整理分区时读取所选页面）→ 若需要则收集指令
        /// → 调用模型 → 在独立窗口预览 → 用户确认后写回（插入当前光标 / 新建页面），原内容保持不变。
        /// </summary>
        public void RunAi(AiActionInfo action, string instruction)
        {
            // A null action returns before the license gate is checked.
            if (action == null) return;
            if (!LicenseGate.EnsureAllowed()) return;
            // The whole AI flow runs on one named STA thread: settings check, content reading,
            // dialogs, the model call inside AiResultDialog, and the write-back.
            var t = new Thread(() =>
            {
                try
                {
                    var cfg = AiConfig.Load();
                    // If AI is not configured, the settings dialog opens once and the
                    // configuration is reloaded. The action continues only if the user completed
                    // it.
                    if (!cfg.IsConfigured)
                    {
                        ShowAiMessage("尚未配置 AI 服务，请先填写服务地址与模型。");
                        // SuspendHotkeys is raised around every modal dialog in this flow and
                        // always cleared in finally, even if the dialog throws.
                        KeyboardHook.SuspendHotkeys = true;
                        try { ShowAiSettings(); } finally { KeyboardHook.SuspendHotkeys = false; }
                        cfg = AiConfig.Load();
                        if (!cfg.IsConfigured) return;
                    }

                    using (var wapp = new OneNoteApp())
                    {
                        string pageId = null, sectionId = null, content;
                        AiOrganizeOptions orgOpts = null;
                        int orgCount = 0, orgTruncated = 0;

                        if (action.Action == AiAction.Organize)
                        {
                            // 整理分区：弹出页面选择器，支持多选
                            sectionId = wapp.CurrentSectionId();
                            if (string.IsNullOrEmpty(sectionId)) { ShowAiMessage("当前没有打开的分区，无法整理。"); return; }
                            // Organize reads every chosen page of the current section, not the
                            // selection. An empty section stops here before the picker opens.
                            var pages = PageOps.ListSectionPages(wapp, sectionId);
                            if (pages.Count == 0) { ShowAiMessage("当前分区没有可整理的页面。"); return; }

                            using (var dlg = new Ai.AiOrganizeDialog(PageOps.GetSectionName(wapp, sectionId), pages))
                            {
                                KeyboardHook.SuspendHotkeys = true;
                                try { if (ForegroundWindow.ShowDialog(dlg) != System.Windows.Forms.DialogResult.OK) return; orgOpts = dlg.Options; }
                                finally { KeyboardHook.SuspendHotkeys = false; }
                            }
                            if (orgOpts == null || orgOpts.PageIds.Count == 0) return;

                            orgCount = orgOpts.PageIds.Count;
                            if (orgOpts.Output == AiOrganizeOutput.InsertAtCursor)
                            {
                                pageId = wapp.CurrentPageId();
                                if (string.IsNullOrEmpty(pageId)) { ShowAiMessage("当前没有打开的页面，无法插入整理结果。"); return; }
                            }

                            var combined = new StringBuilder();
                            using (ProgressToast.Show("NoteMark 正在读取分区页面（共 " + orgCount + " 页）…"))
                            {
                                foreach (var pid in orgOpts.PageIds)
                                {
                                    // Pages after the total limit is reached are skipped. Pages
                                    // that fail to read or are blank are skipped without counting
                                    // as truncated.
                                    if (combined.Length >= orgOpts.MaxTotalChars) break; // 总体上限
                                    string pageText;
                                    try { pageText = PageOps.ExportPageForAi(wapp, pid); }
                                    catch (Exception pex) { Log.Error(pex, "读取分区页面失败: " + pid); continue; }
                                    if (string.IsNullOrWhiteSpace(pageText)) continue;
                                    // Each page is first cut to the per-page limit, then to what
                                    // is left of the total. For example, with 1000 per page and
                                    // 1500 total, pages of 1200 and 900 chars become 1000 and 500,
                                    // so orgTruncated is 2.
                                    if (pageText.Length > orgOpts.MaxCharsPerPage) { pageText = pageText.Substring(0, orgOpts.MaxCharsPerPage); orgTruncated++; }
                                    int remain = orgOpts.MaxTotalChars - combined.Length;
                                    if (pageText.Length > remain) { pageText = pageText.Substring(0, remain); orgTruncated++; }
                                    // Pages are joined with a Markdown horizontal rule so the
                                    // model can tell them apart.
                                    if (combined.Length > 0) combined.Append("\n\n---\n\n");
                                    combined.Append(pageText);
                                }
                            }
                            content = combined.ToString();
                            if (string.IsNullOrWhiteSpace(content)) { ShowAiMessage("所选页面没有可读取的文字内容。"); return; }

                            // The action is swapped for the organize variant of the chosen mode,
                            // so later dialogs and labels use that variant.
                            action = AiActionInfo.ForOrganize(orgOpts.Mode);
                            Log.Info("整理分区：已选 {0} 页，方式 {1}，读取 {2} 字（截断 {3} 页）", orgCount, orgOpts.Mode, content.Length, orgTruncated);
                        }
                        else
                        {
                            pageId = wapp.CurrentPageId();
                            if (string.IsNullOrEmpty(pageId)) { ShowAiMessage("当前没有打开的页面。"); return; }

                            if (action.NeedsSelection)
                            {
                                content = PageOps.ExportSelectionMarkdown(wapp, pageId);
                                if (string.IsNullOrWhiteSpace(content))
                                { ShowAiMessage("请先在页面中选中要处理的内容，再点击 AI 动作。"); return; }
                                // Above 6000 characters the user must confirm. Any answer other
                                // than Yes cancels before the model is called.
                                if (content.Length > 6000 && ForegroundWindow.ShowBox("选中内容约 " + content.Length + " 字，超过建议长度 " + 6000 + " 字，可能产生较高费用并更容易超时。是否继续？", "NoteMark AI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                            }
                            else content = "";
                        }

                        // The instruction dialog opens only when the action needs one and none was
                        // passed in. Write and TranslateEx get their own titles, hints and, for
                        // translation, a prefilled sample.
                        if (action.NeedsInstruction && string.IsNullOrWhiteSpace(instruction))
                        {
                            using (var dlg = action.Action == AiAction.Write
                                ? new AiPromptDialog("NoteMark AI · AI 帮写", "AI · 帮写", "写作要求",
                                    "例如：写一篇介绍 Markdown 语法的笔记，面向新手，包含常用语法与示例。输出按 Markdown 解析。")
                                : action.Action == AiAction.TranslateEx
                                    ? new AiPromptDialog("NoteMark AI · 翻译", "AI · 翻译", "翻译要求",
                                        "第一行写目标语言；术语表每行一条「原文 = 译名」，留空则按通用译法；需要中英对照时在目标语言后加「（双语对照）」。",
                                        "目标语言：日语\r\n术语表：\r\nMarkdown = Markdown\r\n待办 = TODO\r\n双语对照：否",
                                        true)
                                    : new AiPromptDialog())
                            {
                                KeyboardHook.SuspendHotkeys = true;
                                try { if (ForegroundWindow.ShowDialog(dlg) != System.Windows.Forms.DialogResult.OK) return; instruction = dlg.Instruction; }
                                finally { KeyboardHook.SuspendHotkeys = false; }
                            }
                            if (string.IsNullOrWhiteSpace(instruction))
                            { ShowAiMessage(action.Action == AiAction.Write ? "请输入写作要求。" : "请输入处理要求。"); return; }
                        }

                        string docContext = null;
                        // Context is the page title, except for Write. It stays null when there is
                        // no page, as with organize output to a new page, or when composing it
                        // fails.
                        if (action.Action != AiAction.Write && !string.IsNullOrEmpty(pageId))
                        {
                            try
                            {
                                docContext = AiContext.Compose(PageOps.GetPageTitle(wapp, pageId), null, null);
                            }
                            catch (Exception cex) { Log.Error(cex, "构建 AI 上下文失败"); }
                        }

                        string confirmLabel = null, confirmHint = null;
                        // For organize, the confirm button text and hint depend on the chosen
                        // output. Other actions pass null and keep the dialog's defaults.
                        if (action.Action == AiAction.Organize && orgOpts != null)
                        {
                            if (orgOpts.Output == AiOrganizeOutput.NewPage) { confirmLabel = orgOpts.Mode == AiOrganizeMode.Overview ? "新建总览页" : "新建页面"; confirmHint = "确认后在当前分区新建页面，原页面保持不变"; }
                            else { confirmLabel = "插入"; confirmHint = "确认后插入到光标位置，原内容保持不变"; }
                        }

                        using (var dlg = new AiResultDialog(action, cfg, content, instruction, confirmLabel, confirmHint, docContext))
                        {
                            KeyboardHook.SuspendHotkeys = true;
                            DialogResult dr;
                            try { dr = ForegroundWindow.ShowDialog(dlg); }
                            finally { KeyboardHook.SuspendHotkeys = false; }
                            // Nothing is written when the user cancels or the result is empty, so
                            // the original page is left untouched.
                            if (dr != DialogResult.OK || string.IsNullOrEmpty(dlg.ResultMarkdown)) return;

                            // 整理分区 + 新建页面：标题 = 动作名 + 时间
                            if (action.Action == AiAction.Organize && orgOpts != null && orgOpts.Output == AiOrganizeOutput.NewPage)
                            {
                                string baseTitle = orgOpts.Mode == AiOrganizeMode.Merge ? "分区合并"
                                                 : orgOpts.Mode == AiOrganizeMode.Suggestions ? "整理建议"
                                                 : "分区总览";
                                string title = baseTitle + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                                // The new page is created on the worker. Navigation then uses this
                                // thread's OneNoteApp, and a navigation failure is logged without
                                // undoing the page.
                                string newId = InvokeOnWorker(w => PageOps.CreatePageFromMarkdown(w, sectionId, title, dlg.ResultMarkdown), 180000);
                                try { wapp.NavigateTo(newId, "", false); } catch (Exception nex) { Log.Error(nex, "打开整理结果页面失败"); }
                                Log.Info("AI「{0}」新建页面: {1}", action.Label, newId);
                            }
                            else
                            {
                                bool caretRestored = false;
                                // The insert runs on the worker. caretRestored is written there
                                // and read here only after InvokeOnWorker has returned.
                                int inserted = InvokeOnWorker(w => PageOps.InsertMarkdownAtCursor(w, pageId, dlg.ResultMarkdown, null, out caretRestored), 180000);
                                if (caretRestored) CollapsePlaceholderSelection();
                                Log.Info("AI「{0}」插入: {1} 块", action.Label, inserted);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "AI 处理失败");
                    ShowAiMessage("AI 处理失败：" + ex.Message);
                }
            })
            { IsBackground = true, Name = "NoteMark.Ai" };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>弹出 AI 设置对话框（NoteMark 自带，无需外部程序）。</summary>
        private static void ShowAiSettings()
        {
            // The dialog is modal and its result is not checked. The caller reloads AiConfig to
            // see whether it was completed.
            using (var dlg = new AiSettingsDialog())
                ForegroundWindow.ShowDialog(dlg);
        }

        /// <summary>AI 提示/错误。</summary>
        private static void ShowAiMessage(string msg)
        {
            try { ForegroundWindow.ShowBox(msg, "NoteMark AI", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { Log.Error(ex, "显示 AI 提示失败"); }
        }

        /// <summary>导入 / 导出 / 渲染等操作的警告提示。</summary>
        private static void ShowNote(string msg, string title)
        {
            try { ForegroundWindow.ShowBox(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch (Exception ex) { Log.Error(ex, "显示导入导出提示失败"); }
        }

        /// <summary>把模板（展开变量后）插入当前页面光标处。</summary>
        public void InsertTemplate(string templatePath)
        {
            if (!LicenseGate.EnsureAllowed(true)) return;
            var t = new Thread(() =>
            {
                try
                {
                    // A missing or unreadable template raises InvalidOperationException, and its
                    // message is shown to the user as is.
                    var item = TemplateLibrary.LoadItem(templatePath);
                    if (item == null) throw new InvalidOperationException("模板文件不存在或无法读取：\n" + templatePath);
                    string pageId, title;
                    // Page id and title are read on this thread, and the OneNoteApp is released
                    // before the insert.
                    using (var wapp = new OneNoteApp())
                    {
                        pageId = wapp.CurrentPageId();
                        if (string.IsNullOrEmpty(pageId)) throw new InvalidOperationException("当前没有打开的页面。");
                        title = PageOps.GetPageTitle(wapp, pageId);
                    }
                    // Variables in the template body are expanded using the current page title.
                    string md = TemplateLibrary.ExpandVariables(item.Body, title);
                    bool caretRestored = false;
                    int inserted;
                    using (ProgressToast.Show("NoteMark 正在插入模板…"))
                        inserted = InvokeOnWorker<int>(w => PageOps.InsertMarkdownAtCursor(w, pageId, md, Path.GetDirectoryName(templatePath), out caretRestored), 180000);
                    if (caretRestored) CollapsePlaceholderSelection();
                    Log.Info("插入模板「{0}」: {1} 块", item.Name, inserted);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "插入模板失败: " + templatePath);
                    ShowTemplateError(ex);
                }
            })
            { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        private static void ShowTemplateError(Exception ex)
        {
            // InvalidOperationException messages are shown as is, and other errors go through
            // OneNoteApp.DescribeError. Failure to show the box is ignored.
            try { ForegroundWindow.ShowBox(ex is InvalidOperationException ? ex.Message : "模板操作失败：" + OneNoteApp.DescribeError(ex), "NoteMark 模板", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch { }
        }

        /// <summary>
        /// 把当前行切换为 Markdown 源码显示；需要时把光标折叠到行末。
        /// </summary>
        private void ShowSourceMode()
        {
            try
            {
                using (var wapp = new OneNoteApp())
                {
                    var pageId = wapp.CurrentPageId();
                    if (string.IsNullOrEmpty(pageId)) return;
                    string focused = GetFocusedText();
                    // ShowSource returns whether the caret was left on a placeholder that needs
                    // the End fix-up.
                    bool placeholder = PageOps.ShowSource(wapp, pageId, focused);
                    if (placeholder) CollapseLineSelectionToEnd();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "切换单行源码失败");
                ShowNote(ex is InvalidOperationException ? ex.Message : "切换源码失败：" + ex.Message, "NoteMark 源码");
            }
        }

        /// <summary>
        /// 轮询选区：一旦读到非空选区文本就按 End 把光标折叠到行末；
        /// 只读到空选区时在轮询结束后再按一次 End。
        /// </summary>
        private static void CollapseLineSelectionToEnd()
        {
            // Polls up to five times, 20 ms apart. The first non-empty selection presses End and
            // returns. If the selection was readable but always empty, End is pressed once after
            // the loop. If it was never readable, no key is sent.
            bool observed = false;
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(20);
                var sel = ReadSelectionText();
                if (sel != null)
                {
                    observed = true;
                    if (sel.Length > 0) { PressEndSafely(); return; }
                }
            }
            if (observed) PressEndSafely();
        }

        /// <summary>按 End 前等待 Ctrl 释放，仍按着时补发 Ctrl 抬起，避免组合成 Ctrl+End。</summary>
        private static void PressEndSafely()
        {
            // Waits up to 20 × 15 ms = 300 ms for the user to let go of Ctrl.
            for (int i = 0; i < 20 && IsCtrlDown(); i++) Thread.Sleep(15);
            // If Ctrl is still held, releases for both Ctrl keys are sent so the End press is not
            // read as Ctrl+End.
            if (IsCtrlDown())
            {
                keybd_event(VK_LCONTROL, (byte)MapVirtualKey(VK_LCONTROL, MAPVK_VK_TO_VSC), KEYEVENTF_KEYUP, UIntPtr.Zero);
                keybd_event(VK_RCONTROL, (byte)MapVirtualKey(VK_RCONTROL, MAPVK_VK_TO_VSC), KEYEVENTF_KEYUP, UIntPtr.Zero);
            }
            PressEnd();
        }
        /// <summary>
        /// The high bit 0x8000 means the key is down right now.
        /// </summary>
        private static bool IsCtrlDown() => (GetAsyncKeyState(VK_LCONTROL) & 0x8000) != 0 || (GetAsyncKeyState(VK_RCONTROL) & 0x8000) != 0;

        // ---------------- 工具 ----------------

        /// <summary>读取当前焦点文本：优先扩展为"整段"，退化用 Name。只读。</summary>
        private static string GetFocusedText()
        {
            try
            {
                // A missing focused element gives null, and callers treat null as no focused text.
                var fe = AutomationElement.FocusedElement;
                if (fe == null) return null;
                try
                {
                    object pat;
                    if (fe.TryGetCurrentPattern(TextPattern.Pattern, out pat))
                    {
                        var sel = ((TextPattern)pat).GetSelection();
                        if (sel != null && sel.Length > 0)
                        {
                            var r = sel[0];
                            // A selection whose first 8 chars are blank, such as a collapsed
                            // caret, is expanded to the enclosing paragraph before reading.
                            if (string.IsNullOrEmpty(r.GetText(8).Trim())) r.ExpandToEnclosingUnit(TextUnit.Paragraph);
                            // Reads at most 500 characters. Whitespace-only text falls through to
                            // the Name fallback.
                            var txt = r.GetText(500);
                            if (!string.IsNullOrWhiteSpace(txt)) return CleanFocus(txt);
                        }
                    }
                }
                catch { }
                // 退化：直接读元素 Name；若 Name 为空再向上一层
                var name = fe.Current.Name;
                // An empty Name falls back to the parent in the control view, one level only.
                if (string.IsNullOrEmpty(name))
                {
                    var p = TreeWalker.ControlViewWalker.GetParent(fe);
                    if (p != null) name = p.Current.Name;
                }
                return CleanFocus(name);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "UIA 焦点读取失败");
                return null;
            }
        }

        /// <summary>
        /// 渲染后若光标留在只含空白的占位行上，用 Home 键修正光标位置。
        /// 通过 UI Automation 读取当前选区决定是否需要按键。
        /// </summary>
        private static void CollapsePlaceholderSelection()
        {
            // At most 12 rounds and at most two Home presses. Unreadable selections wait 25 ms and
            // retry, and a selection with visible text ends the loop with no key sent.
            for (int pressed = 0, round = 0; round < 12 && pressed < 2; round++)
            {
                var sel = ReadSelectionText();
                if (sel == null) { Thread.Sleep(25); continue; }
                if (sel.Trim().Length > 0) { return; }          // 选区带内容，无需修正
                // An empty selection after a Home press means the fix-up worked. Before any press,
                // the code waits 40 ms, rereads once, and presses Home only if the selection has
                // by then turned out to be whitespace only.
                if (sel.Length == 0) { if (pressed > 0) return;       // 已按过一次后选区为空：不再按
                    Thread.Sleep(40); var lazy = ReadSelectionText(); if (lazy != null && lazy.Length > 0 && lazy.Trim().Length == 0) PressHome(); return; }
                // A whitespace-only selection means the caret sits on a placeholder. Home is
                // pressed, and the loop rereads after 30 ms.
                PressHome(); pressed++; Thread.Sleep(30); // 选区只含空白：按一次 Home
            }
        }

        /// <summary>取当前焦点元素的选区文本；UIA 读不到返回 null，读到则原样返回（可能为空串）。只读。</summary>
        private static string ReadSelectionText()
        {
            // Null means UIA could not supply a selection. An empty string means a readable empty
            // selection. Callers depend on telling these two apart.
            try
            {
                var fe = AutomationElement.FocusedElement;
                if (fe == null) return null;
                object pat;
                if (!fe.TryGetCurrentPattern(TextPattern.Pattern, out pat)) return null;
                var sel = ((TextPattern)pat).GetSelection();
                if (sel == null || sel.Length == 0) return null;
                // Only the first 16 characters of the first range are read. That is enough to tell
                // empty, whitespace-only and content apart.
                return sel[0].GetText(16) ?? "";
            }
            catch { return null; }
        }
        /// <summary>
        /// Sends a full press-and-release of Home with its scan code. Errors are ignored, so a
        /// failed press leaves the caret where it is.
        /// </summary>
        private static void PressHome()
        {
            try
            {
                var scan = (byte)MapVirtualKey(VK_HOME, MAPVK_VK_TO_VSC);
                keybd_event(VK_HOME, scan, 0, UIntPtr.Zero);
                keybd_event(VK_HOME, scan, KEYEVENTF_KEYUP, UIntPtr.Zero);
            }
            catch { }
        }

        // End 键模拟：把光标移到当前行末。
        private static void PressEnd()
        {
            try
            {
                var scan = (byte)MapVirtualKey(VK_END, MAPVK_VK_TO_VSC);
                keybd_event(VK_END, scan, 0, UIntPtr.Zero);
                keybd_event(VK_END, scan, KEYEVENTF_KEYUP, UIntPtr.Zero);
            }
            catch { }
        }

        /// <summary>清理焦点文本：换行改空格，过滤掉 UIA 报出的元数据噪声。</summary>
        private static string CleanFocus(string s)
        {
            // Line breaks become spaces, so multi-line text is compared as one line. Empty text
            // after trimming becomes null.
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (s.Length == 0) return null;
            // Text that RxJunkFocus matches is treated as no focus at all, not as content.
            if (RxJunkFocus.IsMatch(s)) return null;  // 元数据噪声
            return s;
        }

        /// <summary>
        /// Matches text that starts with 第, digits and 个, optionally separated by whitespace, or
        /// text that is exactly "OneNote 页" or "单元格".
        /// </summary>
        private static readonly Regex RxJunkFocus = new Regex("^第\\s*\\d+\\s*个|^(OneNote 页|单元格)$");

        /// <summary>
        /// Null or empty names become "导出". Otherwise each invalid file-name character is replaced
        /// with '_' and the result is trimmed. For example, "a/b:c" becomes "a_b_c".
        /// </summary>
        private static string CleanFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "导出";
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// Queue entry. Result and Error are written on the worker before Done is set, and read by
        /// the waiting thread only after Done is signaled.
        /// </summary>
        private sealed class QueuedCommand
        {
            public int Cmd;
            public bool Interactive;
            public Func<OneNoteApp, object> Work;
            public ManualResetEventSlim Done;
            public object Result;
            public Exception Error;
        }
    }
}
