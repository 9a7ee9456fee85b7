/*
 * Hosts an AI chat window that docks beside the host window, keeps chat sessions in a ChatStore,
 * and streams an AiAgent's replies into a ChatMessageList. A 250 ms timer keeps the pane aligned
 * through PaneDock while the user wants it shown, and pauses while modal dialogs are open or the
 * user drags an edge. Sending reads the chosen context through the command router's worker on a
 * thread-pool thread, then starts a fresh AiAgent on the UI thread. Agent events are marshalled
 * back to the UI thread, and text deltas are batched by a 100 ms timer. As the tool gate, Approve
 * blocks the calling worker until a modal confirmation closes, the token is cancelled or five
 * minutes pass. A write result that carries a page snapshot enables a one-step undo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OneNote.Interop;
using NoteMark.Engine;
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    /// <summary>
    /// AI 对话任务窗格：顶部常驻会话管理、中部消息列表、输入区上下文选择。
    /// </summary>
    public sealed class AiChatPane : Form, IAiToolGate
    {
        /// <summary>
        /// Upper bound Approve waits for an answer; once it passes, the open dialog is closed and
        /// the call returns false unless the user had already approved.
        /// </summary>
        private static readonly TimeSpan ApprovalTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Every call into the note application goes through this router's worker (context capture,
        /// tool work, undo); when it is null those paths return an empty context or a failure
        /// instead of throwing.
        /// </summary>
        private readonly NoteMark.Addin.CommandRouter _router;
        /// <summary>
        /// Invoked after show and hide transitions through NotifyVisibility, so an outside toggle
        /// can follow the pane's state.
        /// </summary>
        private readonly Action _onVisibilityChanged;
        /// <summary>
        /// Loaded once in the constructor; holds the session index, the last-session id and the
        /// saved sessions.
        /// </summary>
        private readonly ChatStore _store = new ChatStore();
        /// <summary>
        /// Kept parallel to the combo items: combo index i maps to _sessionIds[i], so
        /// RefreshSessions clears and fills both together.
        /// </summary>
        private readonly List<string> _sessionIds = new List<string>();  // 下拉项 → 会话 ID
        /// <summary>
        /// Reloaded from disk at many points (show, send, settings, session load) instead of being
        /// cached, so edits made in the settings dialog take effect on the next action.
        /// </summary>
        private AiConfig _cfg = new AiConfig();

        /// <summary>
        /// The session shown and saved; replaced on switch, new or delete. StartAgent compares it
        /// by reference to drop a turn whose session was left during context capture.
        /// </summary>
        private ChatSession _session;
        /// <summary>
        /// The agent of the latest turn; kept after the turn ends so Stop, session switch, delete
        /// and close can cancel it.
        /// </summary>
        private AiAgent _agent;
        private AiToolContext _toolCtx;
        /// <summary>
        /// Page snapshot from the latest tool result that carried one; undo restores it and clears
        /// it on success. Reset when a turn starts, so undo covers only the current turn's writes.
        /// </summary>
        private PageSnapshot _lastSnapshot;
        /// <summary>
        /// Created lazily on the first Delta and set to null at each AssistantStart, so text after
        /// a tool call goes into a new bubble.
        /// </summary>
        private MessageBubble _currentBubble;   // 当前流式中的助手气泡
        /// <summary>
        /// Set by ToolStart and cleared by ToolDone, which writes the result mark into this bubble.
        /// </summary>
        private MessageBubble _currentTool;     // 当前正在跑的工具提示

        // 顶部常驻控件
        private readonly ComboBox _cmbSessions = new ComboBox();
        private readonly Button _btnNew = new Button();
        private readonly Button _btnMore = new Button();
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();
        private readonly ToolTip _tip = new ToolTip();

        // 中部消息列表
        private readonly ChatMessageList _list = new ChatMessageList();

        // 状态条：文字 + 停止按钮
        private readonly Label _lblStatus = new Label();
        private readonly Button _btnStop = new Button();

        // 输入区
        private readonly Panel _inputSep = new Panel();
        private readonly Panel _inputPanel = new Panel();
        private readonly Label _lblScope = new Label();
        private readonly RadioButton _radPage = new RadioButton();
        private readonly RadioButton _radSelection = new RadioButton();
        private readonly RadioButton _radSection = new RadioButton();
        private readonly Label _lblHint = new Label();
        private readonly TextBox _txtInput = new TextBox();
        private readonly Button _btnSend = new Button();

        /// <summary>
        /// Drives OnDockTick; started by ShowPane, OnLoad, OnResizeEnd and EndModal, and stopped on
        /// hide, resize start, modal open and shutdown.
        /// </summary>
        private readonly System.Windows.Forms.Timer _dockTimer = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// One-shot batching of streamed text: the first Delta starts it and each tick stops it and
        /// flushes, so a burst of tokens is redrawn about every 100 ms at most.
        /// </summary>
        private readonly System.Windows.Forms.Timer _flushTimer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Streamed text not yet drawn; FlushPending empties it even when there is no bubble to
        /// receive it.
        /// </summary>
        private readonly StringBuilder _pending = new StringBuilder();
        /// <summary>
        /// Starts at -1, so the first text change before any layout never matches and forces a
        /// Reflow.
        /// </summary>
        private int _inputH = -1;              // 输入框总高，输入变化时避免重复 Reflow

        /// <summary>
        /// The user's intent, distinct from Visible: OnDockTick shows the pane again when this is
        /// true but the window is hidden, and clears it when the host disappears.
        /// </summary>
        private bool _userWantsVisible;
        /// <summary>
        /// Keeps the pane to at most one KeyboardHook suspend, taken on activation and given back
        /// by ReleaseHotkeySuspend.
        /// </summary>
        private bool _hotkeysSuspended;
        /// <summary>
        /// Set while RefreshSessions rebuilds the combo, so setting SelectedIndex in code does not
        /// run OnSessionChanged, which would save and reload a session.
        /// </summary>
        private bool _suppressSessionChange;
        /// <summary>
        /// Captured on MouseDown, before the click checks the radio; by the time Click fires, the
        /// radio is already checked.
        /// </summary>
        private bool _scopeWasChecked;         // 单选再点自身取消
        private bool _showStop;                // 状态条当前是否显示「停止」按钮（变化时才重排）
        /// <summary>
        /// True from SendCurrent until the turn ends or StartAgent bails. It blocks new sends and
        /// new sessions and makes UpdateStatus leave the status text alone.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set only by CloseForShutdown; it lets OnFormClosing close for real and stops StartAgent
        /// and EndModal from restarting work.
        /// </summary>
        private bool _shuttingDown;
        /// <summary>
        /// Token count from the last TurnDone, shown in the status tooltip; reset to 0 when a turn
        /// starts or a session loads.
        /// </summary>
        private int _lastTokens;
        private int _modalDepth;               // 模态窗层数：>0 时暂停对话窗格跟随，避免 Z 序打架
        /// <summary>
        /// Last client size and DPI that were laid out; OnResize skips Reflow when all three are
        /// unchanged.
        /// </summary>
        private int _lastLayoutW;              // OnResize 去抖
        private int _lastLayoutH;
        private int _lastLayoutDpi;
        private bool _resizing;                // 拖宽度期间暂停跟随、松手一次定型
        private bool _reflowing;               // Reflow 里修正宽度时防 Resize 递归

        private MessageBubble _undoBubble;     // 带「撤销」按钮的气泡（最近一次成功写操作）
        /// <summary>
        /// Blocks a second restore while one is in flight; set on the UI thread and cleared by the
        /// restore thread's UI callback.
        /// </summary>
        private volatile bool _undoRunning;
        private volatile ConfirmForm _openConfirm;   // 当前写操作确认框（宿主线程赋值；工作线程读取以便跨线程关闭）
        /// <summary>
        /// Reset to false at the start of each Approve call.
        /// </summary>
        private volatile bool _abortConfirm;         // 工作线程发起中断：已建的确认框尽快关掉，尚未建的不再弹出

        /// <summary>
        /// Showing the pane does not take focus by itself; ShowPane calls Activate explicitly when
        /// it wants focus.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        /// <summary>
        /// Restores the session and config before the controls are built, so BuildUi and OnLoad can
        /// size and fill from them. The timers are wired here but start only once the pane is
        /// loaded or shown.
        /// </summary>
        public AiChatPane(NoteMark.Addin.CommandRouter router, Action onVisibilityChanged)
        {
            _router = router;
            _onVisibilityChanged = onVisibilityChanged;
            _store.Load();
            _cfg = AiConfig.Load();
            _session = RestoreLastSession();

            Text = "NoteMark AI 对话";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            Font = DialogKit.FontBase;
            KeyPreview = true;
            // The icon comes from an embedded resource; when the resource is missing, the default
            // form icon stays.
            using (System.IO.Stream ico = GetType().Assembly.GetManifestResourceStream("NoteMark.Resources.NoteMark.ico"))
            {
                if (ico != null) Icon = new Icon(ico);
            }

            DialogKit.BuildBeforeShow(this, BuildUi);

            _flushTimer.Tick += OnFlushTick;
            _dockTimer.Tick += OnDockTick;
        }

        /// <summary>
        /// Reflects the intent flag, which ShowPane sets before the window is actually shown and
        /// which HidePane and host loss clear.
        /// </summary>
        public bool IsVisibleToUser { get { return _userWantsVisible; } }

        /// <summary>
        /// Config is reloaded first so width and side changes apply, and a pane that is already
        /// visible is only activated. If the host window is missing, the pane stays hidden and the
        /// intent flag is cleared, though the dock timer still starts. Exceptions are logged, not
        /// thrown.
        /// </summary>
        public void ShowPane()
        {
            try
            {
                _cfg = AiConfig.Load();
                if (Visible) { Activate(); return; }
                _userWantsVisible = true;
                if (!IsHandleCreated) CreateControl();   // 句柄先于显示建好，让 dpiHint 在首屏前生效
                bool aligned = AlignToHost();
                if (!aligned && PaneDock.IsHostAvailable())
                {
                    // At most three retries 60 ms apart, blocking the UI thread for about 180 ms
                    // at most, and only while a host exists but alignment has not yet succeeded.
                    for (int i = 0; i < 3 && !aligned; i++)
                    {
                        Thread.Sleep(60);
                        aligned = AlignToHost();
                    }
                }
                if (!PaneDock.IsHostAvailable())
                {
                    _userWantsVisible = false;
                    _dockTimer.Start();
                    NotifyVisibility();
                    return;
                }
                // When alignment still fails with a host present, the pane is placed as a strip at
                // the edge of the work area.
                if (!aligned) PlaceFallback();
                // owner=宿主窗口：先 owner 再 Show/AlignToHost
                Show(PaneDock.OwnerFor(PaneDock.FindOneNoteWindow()));
                // Aligned again now that the window is shown with its owner.
                AlignToHost();
                Activate();
                // 键盘焦点放到输入框（插入符在那里）；异步执行，
                // 留出宿主完成自身显示/激活的时间
                BeginInvoke(new Action(delegate
                {
                    try { _txtInput.Focus(); } catch { }
                }));
                // Following restarts only after the pane is shown; HidePane and modals stop it
                // again.
                _dockTimer.Start();
                NotifyVisibility();
            }
            catch (Exception ex)
            {
                NoteMark.Util.Log.Error(ex, "显示 AI 对话面板失败");
            }
        }

        /// <summary>
        /// 贴着宿主窗口外边对齐窗格。
        /// </summary>
        private bool AlignToHost()
        {
            // Bounds are invalidated first so Follow recomputes them from the host's current
            // position; only PaneDockState.Ok counts as success.
            PaneDock.InvalidateBounds();
            return PaneDock.Follow(this, _cfg.ChatWidth, _cfg.ChatSide) == PaneDockState.Ok;
        }

        /// <summary>
        /// 定位拿不到可靠窗口时的兜底：放在主屏工作区左/右侧。
        /// </summary>
        private void PlaceFallback()
        {
            // Example: on a 1920 px work area starting at 0, a 400 px pane on the right gets x =
            // 1920 - 400 = 1520. A width that is not positive or is wider than the work area is
            // replaced by FallbackWidth, clamped between 1 and the work-area width. Any side other
            // than "left" (case-insensitive) puts the pane on the right.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int w = DialogKit.Px(this, _cfg.ChatWidth);
            if (w <= 0 || w > wa.Width) w = Math.Max(1, Math.Min(wa.Width, DialogKit.Px(this, PaneDock.FallbackWidth)));
            bool left = string.Equals(_cfg.ChatSide, "left", StringComparison.OrdinalIgnoreCase);
            Bounds = new Rectangle(left ? wa.Left : wa.Right - w, wa.Top, w, wa.Height);
        }

        /// <summary>
        /// The intent flag is cleared and following stopped before Hide, so OnDockTick cannot show
        /// the pane again in between.
        /// </summary>
        public void HidePane()
        {
            _userWantsVisible = false;
            _dockTimer.Stop();
            // 先把面板真的藏起来。落盘可能慢，不能让 IO 卡住隐藏；同时加 try 防止 Hide 失败后
            // 跳过 NotifyVisibility，避免外部按钮状态与面板真实状态失同步。
            try { Hide(); }
            catch (Exception ex) { NoteMark.Util.Log.Error(ex, "隐藏对话面板窗口失败"); }
            ReleaseHotkeySuspend();
            try { FlushPending(); } catch (Exception ex) { NoteMark.Util.Log.Error(ex, "刷新待发送内容失败"); }
            try { SaveCurrentSession(); } catch (Exception ex) { NoteMark.Util.Log.Error(ex, "保存对话会话失败"); }
            NotifyVisibility();
        }

        /// <summary>
        /// Decides by the actual Visible state, not the intent flag.
        /// </summary>
        public void TogglePane()
        {
            if (Visible) HidePane(); else ShowPane();
        }

        /// <summary>模态窗口（设置对话框 / 写操作确认）打开期间置位，窗格跟随暂停。</summary>
        private void BeginModal() { _modalDepth++; _dockTimer.Stop(); }
        /// <summary>
        /// The count never goes below zero. Following restarts only at depth zero, and only if the
        /// pane is visible, not being resized and not shutting down; in those cases OnResizeEnd or
        /// ShowPane restart it instead.
        /// </summary>
        private void EndModal()
        {
            if (_modalDepth > 0) _modalDepth--;
            if (_modalDepth > 0) return;
            if (_shuttingDown || _resizing || !Visible) return;
            _dockTimer.Start();
        }

        /// <summary>
        /// Safe to call repeatedly: RemoveSuspend runs only while this pane holds a suspend, and
        /// errors from it are ignored.
        /// </summary>
        private void ReleaseHotkeySuspend()
        {
            if (!_hotkeysSuspended) return;
            _hotkeysSuspended = false;
            try { NoteMark.Addin.KeyboardHook.RemoveSuspend(); } catch { }
        }

        /// <summary>宿主窗口消失等场景：放掉快捷键挂起、取消流式生成并落盘。</summary>
        public void CloseForShutdown()
        {
            // _shuttingDown is set first so the Close at the end gets past OnFormClosing instead
            // of being turned into a hide; any exception is swallowed so shutdown goes on.
            try
            {
                _shuttingDown = true;
                _userWantsVisible = false;
                _dockTimer.Stop();
                _flushTimer.Stop();
                ReleaseHotkeySuspend();
                if (_agent != null) _agent.Cancel();
                SaveCurrentSession();
                Close();
            }
            catch { }
        }

        /// <summary>
        /// Exceptions from the callback are logged, so a failing listener cannot break show or
        /// hide.
        /// </summary>
        private void NotifyVisibility()
        {
            try { if (_onVisibilityChanged != null) _onVisibilityChanged(); }
            catch (Exception ex) { NoteMark.Util.Log.Error(ex, "通知面板可见性失败"); }
        }

        // ------------------------------------------------------------------
        // UI（纯程序化，中文界面）
        // ------------------------------------------------------------------
        private void BuildUi()
        {
            // Layout is suspended while controls are added and styled, and resumed in finally even
            // if building throws.
            SuspendLayout();
            try
            {
                // The host's DPI is set as a hint before any Px call, so every measurement below
                // is scaled like the host window.
                IntPtr host = PaneDock.FindOneNoteWindow();
                if (host != IntPtr.Zero)
                {
                    int hostDpi = DialogKit.DpiOfWindow(host);
                    if (hostDpi > 0) DialogKit.SetDpiHint(this, hostDpi);
                }
                // 布局度量必须走 DialogKit.Px() 按宿主 DPI 缩放
                int pad = DialogKit.Px(this, 8);
                int rowH = DialogKit.Px(this, 24);

                // ---------- 顶部常驻行：会话下拉 + ＋ + ⋯ ----------
                _cmbSessions.DropDownStyle = ComboBoxStyle.DropDownList;
                _cmbSessions.Font = DialogKit.FontInput;
                _cmbSessions.ForeColor = DialogKit.TextDark;
                _cmbSessions.FlatStyle = FlatStyle.Standard;
                _cmbSessions.SelectedIndexChanged += OnSessionChanged;
                _tip.SetToolTip(_cmbSessions, "切换历史对话");
                Controls.Add(_cmbSessions);

                // Each icon button falls back to the given text when its glyph is unavailable. New
                // goes through NewSession, which does nothing while a turn is running.
                StyleIconButton(_btnNew, "\uE710", "＋", "新建对话");
                _btnNew.Click += delegate { NewSession(); };
                StyleIconButton(_btnMore, "\uE712", "⋯", "更多");
                // The menu opens just below the button's bottom-left corner.
                _btnMore.Click += delegate { _menu.Show(_btnMore, new Point(0, _btnMore.Height)); };

                _menu.ShowImageMargin = false;
                _menu.Font = DialogKit.FontBase;
                ToolStripMenuItem miSettings = new ToolStripMenuItem("设置…");
                miSettings.Click += delegate
                {
                    ShowAiSettings();
                    // 设置可能已改动：重新读取配置并刷新状态/提示
                    _cfg = AiConfig.Load();
                    UpdateHintText();
                    UpdateStatus(0);
                };
                ToolStripMenuItem miDelete = new ToolStripMenuItem("删除当前对话");
                miDelete.Click += delegate { DeleteCurrentSession(); };
                _menu.Items.Add(miSettings);
                _menu.Items.Add(new ToolStripSeparator());
                _menu.Items.Add(miDelete);

                // ---------- 中部消息列表 ----------
                Controls.Add(_list);
                _list.SuggestionClicked += delegate(string text)
                {
                    // 把建议文本填进输入框并聚焦（不改上下文开关）
                    _txtInput.Text = text;
                    _txtInput.SelectionStart = _txtInput.TextLength;
                    _txtInput.SelectionLength = 0;
                    _txtInput.Focus();
                };

                _lblStatus.AutoSize = false;
                _lblStatus.Font = DialogKit.FontBase;
                _lblStatus.ForeColor = DialogKit.TextGray;
                _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
                // Status text contains model names; with mnemonics off, an ampersand in a name is
                // shown as a character instead of an underline.
                _lblStatus.UseMnemonic = false;
                Controls.Add(_lblStatus);

                _btnStop.Text = "停止";
                _btnStop.Font = DialogKit.FontBase;
                _btnStop.FlatStyle = FlatStyle.Flat;
                _btnStop.FlatAppearance.BorderColor = Color.FromArgb(221, 221, 224);
                _btnStop.Enabled = false;
                _btnStop.Visible = false;   // 平时隐藏（没东西可停），忙碌时显现
                // Stop only asks the agent to cancel; the busy state is cleared when a Stopped,
                // Error or TurnDone event is handled.
                _btnStop.Click += delegate { if (_agent != null) _agent.Cancel(); };
                Controls.Add(_btnStop);

                _inputSep.BackColor = Color.FromArgb(226, 226, 232);
                Controls.Add(_inputSep);
                _inputPanel.BackColor = DialogKit.ChatInputBack;
                Controls.Add(_inputPanel);

                _lblScope.Text = "上下文";
                _lblScope.Font = DialogKit.FontBase;
                _lblScope.ForeColor = DialogKit.TextGray;
                _lblScope.AutoSize = true;
                _lblScope.TextAlign = ContentAlignment.MiddleLeft;
                _inputPanel.Controls.Add(_lblScope);
                // The three scope radios share one group inside _inputPanel. Because a checked
                // radio can be clicked off, none may be checked, and then a turn is sent with no
                // scope at all.
                StyleScopeRadio(_radSelection, "选中内容", "额外附上当前选中的这一段");
                StyleScopeRadio(_radPage, "仅当前页", "只带当前页面，不额外附选区或分区目录");
                StyleScopeRadio(_radSection, "整个分区", "额外附上这个分区的页面清单（标题）");
                // Page scope is the default each time the UI is built.
                _radPage.Checked = true;

                // No scrollbars: the box grows instead, between two and six estimated lines,
                // through InputPanelHeight.
                _txtInput.Multiline = true;
                _txtInput.ScrollBars = ScrollBars.None;
                _txtInput.BorderStyle = BorderStyle.FixedSingle;
                _txtInput.BackColor = Color.White;
                _txtInput.Font = DialogKit.FontInput;
                _txtInput.KeyDown += OnInputKeyDown;
                _txtInput.TextChanged += OnInputTextChanged;
                _inputPanel.Controls.Add(_txtInput);

                _lblHint.Font = DialogKit.FontBase;
                _lblHint.ForeColor = Color.FromArgb(154, 154, 162);
                _lblHint.AutoSize = false;
                _lblHint.UseMnemonic = false;           // 「Enter」里的 E 不能被当助记符
                _lblHint.TextAlign = ContentAlignment.MiddleLeft;
                _inputPanel.Controls.Add(_lblHint);

                _btnSend.Text = "发送";
                _btnSend.Font = DialogKit.FontSection;
                _btnSend.FlatStyle = FlatStyle.Flat;
                _btnSend.BackColor = DialogKit.Accent;
                _btnSend.ForeColor = Color.White;
                _btnSend.FlatAppearance.BorderSize = 0;
                _btnSend.FlatAppearance.MouseOverBackColor = Color.FromArgb(94, 19, 136);
                _btnSend.FlatAppearance.MouseDownBackColor = Color.FromArgb(75, 15, 109);
                _btnSend.Click += delegate { SendCurrent(); };
                _inputPanel.Controls.Add(_btnSend);

                // 初始尺寸直接取宿主跟随目标，避免先显示再改尺寸时窜位
                Rectangle initBounds = PaneDock.ComputeBounds(this, _cfg.ChatWidth, _cfg.ChatSide);
                // When ComputeBounds returns an empty rectangle, the configured width and a 640 px
                // height are used.
                if (!initBounds.IsEmpty)
                    Size = new Size(initBounds.Width, initBounds.Height);
                else
                    Size = new Size(DialogKit.Px(this, _cfg.ChatWidth), DialogKit.Px(this, 640));
                // rowH (24 px scaled) is the top-row button height; every later Reflow call passes
                // the same Px(this, 24).
                Reflow(rowH);
            }
            finally { ResumeLayout(); }
        }

        // 顶部按钮：优先图标字形，不可用时退回文字符号
        private void StyleIconButton(Button btn, string icon, string fallback, string tip)
        {
            // TabStop is off so tabbing skips these icon buttons; the button is also added to the
            // form and given its tooltip here.
            btn.Text = DialogKit.Glyph(icon, fallback);
            btn.Font = DialogKit.IconFont ?? DialogKit.FontBase;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = DialogKit.ChatHoverBack;
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(224, 224, 232);
            btn.BackColor = Color.White;
            btn.ForeColor = DialogKit.TextDark;
            btn.Cursor = Cursors.Hand;
            btn.TabStop = false;
            Controls.Add(btn);
            _tip.SetToolTip(btn, tip);
        }

        /// <summary>
        /// Must match OnInputKeyDown: ChatEnterSend makes plain Enter the send key; otherwise
        /// Ctrl+Enter sends.
        /// </summary>
        private void UpdateHintText()
        {
            _lblHint.Text = _cfg.ChatEnterSend
                ? "Enter 发送 · Shift+Enter 换行"
                : "Ctrl+Enter 发送 · Enter 换行";
        }

        /// <summary>
        /// Each radio joins _inputPanel and toggles off on a second click through the MouseDown and
        /// OnScopeClick pair.
        /// </summary>
        private void StyleScopeRadio(RadioButton rb, string text, string tip)
        {
            rb.Text = text;
            rb.Font = DialogKit.FontBase;
            rb.AutoSize = true;
            rb.BackColor = DialogKit.ChatInputBack;
            rb.ForeColor = DialogKit.TextDark;
            rb.Cursor = Cursors.Hand;
            // 按下前记住选中状态，点击已选中的单选时取消选择
            rb.MouseDown += delegate { _scopeWasChecked = rb.Checked; };
            rb.Click += OnScopeClick;
            _inputPanel.Controls.Add(rb);
            _tip.SetToolTip(rb, tip);
        }

        /// <summary>
        /// 按客户区重算全部控件。
        /// 输入区行数与宽度耦合：每次输入变化都可能让它变高，故随时重算。
        /// </summary>
        private void Reflow(int btnH)
        {
            // Setting Size below raises OnResize, which calls Reflow again; the _reflowing guard
            // stops that nested call so only the outer pass lays out.
            if (_reflowing) return;
            _reflowing = true;
            try
            {
                int workW = Width, workH = Height;
                if (!_resizing && workW > 0 && workH > 0)
                {
                    // Width is restored only when it is below 80% of the configured width and no
                    // user drag is under way. Example at 96 DPI with ChatWidth 400: minW is 400,
                    // so a width of 310 (under 320) snaps back to 400 while 330 is kept.
                    int minW = DialogKit.Px(this, _cfg.ChatWidth);
                    // 明显偏窄时才强制恢复配置宽度
                    if (minW > 0 && workW < minW * 4 / 5)
                    {
                        try { Size = new Size(minW, workH); } catch { }
                    }
                }
                ReflowCore(btnH);
            }
            finally { _reflowing = false; }
        }

        /// <summary>
        /// Lays out in a fixed order. The top row goes right to left: More, then New, then the
        /// combo filling what is left. The bottom goes upward from the content-sized input panel.
        /// The message list takes the space between the top row and the status bar, with a 120 px
        /// floor.
        /// </summary>
        private void ReflowCore(int btnH)
        {
            using var xlib = MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            int pad = DialogKit.Px(this, 10);
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // 顶部行
            int topRowY = btnH + pad;
            int statusH = DialogKit.Px(this, 22);
            // Stored so OnInputTextChanged can compare heights and skip a Reflow when the input
            // height has not changed.
            int inputH = InputPanelHeight(w);
            _inputH = inputH;
            int menuW = DialogKit.Px(this, 26);
            int iconGap = DialogKit.Px(this, 2);
            int rightX = w - pad;
            _btnMore.SetBounds(rightX - menuW, pad / 2, menuW, btnH);
            rightX -= menuW + iconGap;
            _btnNew.SetBounds(rightX - menuW, pad / 2, menuW, btnH);
            rightX -= menuW + iconGap;
            // Example at 96 DPI with client width 400: More sits at x 364 and New at 336, leaving
            // rightX at 334, so the combo gets 334 - 2 - 10 = 322 px; it never gets less than 80.
            _cmbSessions.SetBounds(pad, pad / 2, Math.Max(DialogKit.Px(this, 80), rightX - iconGap - pad), btnH);

            int msgTop = topRowY + pad / 2;

            // 输入区：分隔线 + 上下文行 + 输入框 + 提示行（整个输入面板高度随内容自适应）
            int inputPanelTop = h - inputH;

            // 状态条横跨消息区底缘，坐在输入面板上缘之上
            int statusY = inputPanelTop - statusH;
            // The list's top is just below the top row and its bottom is the status bar's top.
            int msgH = Math.Max(DialogKit.Px(this, 120), statusY - msgTop);
            _list.SetBounds(0, msgTop, w, msgH);
            _list.Relayout();
            int stopW = DialogKit.Px(this, 52);
            int stopH = statusH - DialogKit.Px(this, 2);
            int stopY = statusY + DialogKit.Px(this, 1);
            // While Stop is shown, the status label shrinks by the button width plus a gap;
            // SetBusy reflows whenever this changes.
            int stopGap = _showStop ? stopW + DialogKit.Px(this, 6) : 0;
            _btnStop.SetBounds(w - pad - stopW, stopY, stopW, stopH);
            _lblStatus.SetBounds(pad, statusY, Math.Max(DialogKit.Px(this, 60), w - pad * 2 - stopGap), statusH);
            _inputSep.SetBounds(0, inputPanelTop - 1, w, 1);
            _inputPanel.SetBounds(0, inputPanelTop, w, inputH);

            int scopeRowH = DialogKit.Px(this, 22);
            int rowPad = DialogKit.Px(this, 8);
            // ScopeRows uses the same spacings as this layout, so the wrap decision matches where
            // the radios are actually placed.
            int scopeRows = ScopeRows(w);
            int lblW = _lblScope.PreferredSize.Width;
            int rgap = DialogKit.Px(this, 4);
            int radGap = DialogKit.Px(this, 8);                 // 「上下文」与首个单选之间的间距
            int radSel = _radSelection.PreferredSize.Width;
            int radPage = _radPage.PreferredSize.Width;
            int radSec = _radSection.PreferredSize.Width;
            _lblScope.SetBounds(pad, rowPad + DialogKit.Px(this, 2), lblW, scopeRowH);
            int rx = pad + lblW + radGap;
            _radSelection.SetBounds(rx, rowPad, radSel, scopeRowH);
            rx += radSel + rgap;
            _radPage.SetBounds(rx, rowPad, radPage, scopeRowH);
            rx += radPage + rgap;
            // 「整个分区」放不下时才折到第二行
            if (scopeRows == 1)
                _radSection.SetBounds(rx, rowPad, radSec, scopeRowH);
            else
                _radSection.SetBounds(pad + DialogKit.Px(this, 2), rowPad + scopeRowH, radSec, scopeRowH);

            // The text row starts below one or two scope rows; on two rows, the section radio has
            // wrapped to the left edge of the second row.
            int row2Y = rowPad + scopeRows * scopeRowH + DialogKit.Px(this, 6);
            int sendBtnW = DialogKit.Px(this, 62);
            int sendBtnH = DialogKit.Px(this, 32);
            int btnGap = DialogKit.Px(this, 8);
            int hintH = DialogKit.Px(this, 20);
            // The text box takes whatever height the panel has left after the scope rows and the
            // hint line, with a 44 px floor.
            int taH = Math.Max(DialogKit.Px(this, 44), inputH - row2Y - hintH - DialogKit.Px(this, 6));
            int taW = Math.Max(DialogKit.Px(this, 120), w - pad * 2 - sendBtnW - btnGap);
            _txtInput.SetBounds(pad, row2Y, taW, taH);
            // The Send button's bottom edge lines up with the text box's bottom edge.
            _btnSend.SetBounds(w - pad - sendBtnW, row2Y + taH - sendBtnH, sendBtnW, sendBtnH);
            _lblHint.SetBounds(pad, row2Y + taH + DialogKit.Px(this, 1), taW, hintH);
        }

        /// <summary>
        /// 上下文单选排成一行还是两行。
        /// </summary>
        private int ScopeRows(int w)
        {
            // Sums both side pads, the label, the fixed gaps and the three radios' preferred
            // widths; a total equal to the width still fits on one row.
            int oneRowW = DialogKit.Px(this, 10) * 2
                + _lblScope.PreferredSize.Width + DialogKit.Px(this, 8)
                + _radSelection.PreferredSize.Width + DialogKit.Px(this, 4)
                + _radPage.PreferredSize.Width + DialogKit.Px(this, 4)
                + _radSection.PreferredSize.Width;
            return oneRowW <= w ? 1 : 2;
        }

        /// <summary>
        /// 输入面板总高 = 上下文行 + 输入框 + 提示行 + 上下 padding。
        /// </summary>
        private int InputPanelHeight(int w)
        {
            // Example at 96 DPI with one scope row and empty input: 8 + 22 + 6 + 44 + 20 + 10 =
            // 110 px. The 8 and the 6 match rowPad and the gap above the text box in ReflowCore.
            int pad = DialogKit.Px(this, 8);
            int scopeRowH = DialogKit.Px(this, 22);
            int hintH = DialogKit.Px(this, 20);
            // 按当前可用宽度和输入框文本量估算行数
            int est = EstimateInputLines(w);
            // Each estimated line counts as 22 px, so six lines give a 132 px text box.
            int lineH = DialogKit.Px(this, 22);
            int taH = Math.Max(DialogKit.Px(this, 44), est * lineH);
            return pad + ScopeRows(w) * scopeRowH + DialogKit.Px(this, 6) + taH + hintH + DialogKit.Px(this, 10);
        }

        /// <summary>
        /// Returns 2 to 6. The width uses the same formula as taW in ReflowCore (10 px pads, 62 px
        /// Send, 8 px gap), with 7 px per column. Characters below U+2E80 take one column and later
        /// ones take two, and a newline starts a fresh line. Example at width 400: taW is 310,
        /// giving 44 columns; 50 two-column characters wrap after 22 and after 44, so 3 lines.
        /// </summary>
        private int EstimateInputLines(int w)
        {
            string t = _txtInput.Text ?? "";
            // Empty input still reserves two lines so the box does not collapse.
            if (t.Length == 0) return 2;
            int pad = DialogKit.Px(this, 10);
            int taW = Math.Max(DialogKit.Px(this, 120), w - pad * 2 - DialogKit.Px(this, 62) - DialogKit.Px(this, 8));
            // Narrow widths still count at least 8 columns per line.
            int charsPerLine = Math.Max(8, taW / Math.Max(1, DialogKit.Px(this, 7)));
            int lines = 1, col = 0;
            foreach (char c in t)
            {
                if (c == '\n') { lines++; col = 0; continue; }
                col += c < 0x2E80 ? 1 : 2;
                if (col >= charsPerLine) { lines++; col = 0; }
            }
            return Math.Max(2, Math.Min(6, lines));
        }

        private void OnInputTextChanged(object sender, EventArgs e)
        {
            // Before the handle exists there is no layout to adjust.
            if (!IsHandleCreated) return;
            // Skips the relayout while the text still fits the current height, so typing within a
            // line costs no Reflow; errors from Reflow are ignored.
            if (_inputH == InputPanelHeight(ClientSize.Width)) return;
            try { Reflow(DialogKit.Px(this, 24)); } catch { }
        }

        /// <summary>
        /// 客户区尺寸或 DPI 真变化时才重排。
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimised, maximised and zero-size states are ignored, so those transitions never
            // shrink the layout.
            if (!IsHandleCreated || WindowState != FormWindowState.Normal) return;
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            int dpi = DialogKit.Dpi(this);
            if (ClientSize.Width == _lastLayoutW && ClientSize.Height == _lastLayoutH && dpi == _lastLayoutDpi)
                return;
            _lastLayoutW = ClientSize.Width;
            _lastLayoutH = ClientSize.Height;
            _lastLayoutDpi = dpi;
            NoteMark.Util.Log.Info("对话面板布局: {0}x{1} dpi={2}", ClientSize.Width, ClientSize.Height, dpi);
            Reflow(DialogKit.Px(this, 24));
        }

        /// <summary>
        /// DPI 变化：按宿主窗口重设 dpiHint、丢弃缓存的 DPI 并重排。
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // The message is processed normally first; only WM_DPICHANGED adds work below.
            base.WndProc(ref m);
            if (m.Msg != 0x02E0) return;   // WM_DPICHANGED (Mono's Windows Forms has no OnDpiChanged)
            // The host's DPI becomes the hint when it can be read; otherwise the hint is cleared.
            // The cached DPI for this handle and the dock bounds are then dropped, so Px and
            // Follow recompute.
            int hostDpi = DialogKit.DpiOfWindow(PaneDock.FindOneNoteWindow());
            if (hostDpi > 0) DialogKit.SetDpiHint(this, hostDpi);
            else DialogKit.ClearDpiHint(this);
            DialogKit.ForgetDpi(Handle);
            PaneDock.InvalidateBounds();
            try { Reflow(DialogKit.Px(this, 24)); } catch { }
        }

        protected override void OnResizeBegin(EventArgs e)
        {
            // Following stops during a drag so the dock timer does not pull the window back while
            // the user resizes it.
            base.OnResizeBegin(e);
            _resizing = true;
            _dockTimer.Stop();
        }
        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            try
            {
                // The new width is saved in 96-DPI units with a floor of 320. Example: 600 px at
                // 144 DPI saves 400, and 240 px at 96 DPI saves 320.
                _cfg.ChatWidth = Math.Max(320, (int)Math.Round(Width * 96.0 / DialogKit.Dpi(this)));
                _cfg.Save();
            }
            catch (Exception ex) { NoteMark.Util.Log.Error(ex, "保存对话面板宽度失败"); }
            // Cleared after the save so Reflow resumes its width checks; bounds are invalidated so
            // following picks up the new width.
            _resizing = false;
            PaneDock.InvalidateBounds();
            _dockTimer.Start();
        }

        protected override void OnLoad(EventArgs e)
        {
            // Fills the session combo and replays the session's messages before the first show,
            // then aligns the pane and starts following.
            base.OnLoad(e);
            RefreshSessions();
            LoadSessionIntoUi();
            AlignToHost();
            _dockTimer.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The cue banner and hint are set once the edit control exists.
            DialogKit.SetCueBanner(_txtInput, "问我任何关于这一页的事");
            UpdateHintText();
            // When the window's real DPI differs from the DPI used to build it, the hint is
            // updated, the configured width is applied again at the new scale, and the layout is
            // redone.
            int dpi = DialogKit.DpiOfWindow(Handle);
            if (dpi > 0 && dpi != DialogKit.Dpi(this))
            {
                DialogKit.SetDpiHint(this, dpi);
                int w = DialogKit.Px(this, _cfg.ChatWidth);
                if (w > 0) ClientSize = new Size(w, ClientSize.Height);
                Reflow(DialogKit.Px(this, 24));
            }
            AlignToHost();
            _txtInput.Focus();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // The flag keeps repeated activations from stacking suspends; OnDeactivate, HidePane,
            // host loss and shutdown give the suspend back.
            if (!_hotkeysSuspended)
            {
                _hotkeysSuspended = true;
                NoteMark.Addin.KeyboardHook.AddSuspend();
            }
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            ReleaseHotkeySuspend();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the pane. During shutdown, or for any other close reason,
            // the agent is cancelled and the session saved before the form closes.
            if (e.CloseReason == CloseReason.UserClosing && !_shuttingDown)
            {
                e.Cancel = true;
                HidePane();
                return;
            }
            try
            {
                if (_agent != null) _agent.Cancel();
                SaveCurrentSession();
            }
            catch { }
            base.OnFormClosing(e);
        }

        private void OnDockTick(object sender, EventArgs e)
        {
            if (_modalDepth > 0) return;   // 模态窗口打开时暂停跟随，避免 Z 序打架
            try
            {
                // Only HostUnavailable hides the pane; other states that are not Ok leave it where
                // it is.
                if (PaneDock.Follow(this, _cfg.ChatWidth, _cfg.ChatSide) == PaneDockState.HostUnavailable)
                {
                    // 宿主窗口不可用：隐藏面板并同步可见状态
                    if (Visible) Hide();
                    // The intent and the hotkey suspend are given up once, so NotifyVisibility
                    // fires on the transition and not on every tick.
                    if (_userWantsVisible)
                    {
                        _userWantsVisible = false;
                        ReleaseHotkeySuspend();
                        NotifyVisibility();
                    }
                }
                else if (!Visible && _userWantsVisible)
                {
                    // 宿主恢复可用而面板未显示：补上显示并对齐
                    Show(PaneDock.OwnerFor(PaneDock.FindOneNoteWindow()));
                    AlignToHost();
                }
            }
            catch (Exception ex)
            {
                NoteMark.Util.Log.Error(ex, "对话面板跟随失败");
            }
        }

        // ------------------------------------------------------------------
        // 会话管理
        // ------------------------------------------------------------------
        private ChatSession RestoreLastSession()
        {
            // Tries the last-used id, then the first index entry; a session that fails to load
            // falls through to the next option.
            try
            {
                string last = _store.LastSessionId;
                if (!string.IsNullOrEmpty(last))
                {
                    ChatSession s = _store.LoadSession(last);
                    if (s != null) return s;
                }
                if (_store.Index.Count > 0)
                {
                    ChatSession s = _store.LoadSession(_store.Index[0].Id);
                    if (s != null) return s;
                }
            }
            catch (Exception ex) { NoteMark.Util.Log.Error(ex, "恢复上次对话失败"); }
            // 首次运行或读盘失败：至少有一个空会话兜底
            return ChatSession.Create(_cfg.Model);
        }

        private void RefreshSessions()
        {
            _suppressSessionChange = true;
            try
            {
                _cmbSessions.Items.Clear();
                _sessionIds.Clear();
                foreach (ChatIndexEntry e in _store.Index)
                {
                    _sessionIds.Add(e.Id);
                    // Each item reads month-day hour:minute, two spaces, then the title.
                    _cmbSessions.Items.Add(e.Updated.ToString("MM-dd HH:mm") + "  " + e.Title);
                }
                int idx = _sessionIds.IndexOf(_session.Id);
                if (idx < 0)
                {
                    // 当前会话还没落盘（新建的空会话）：临时展示在最前
                    _sessionIds.Insert(0, _session.Id);
                    _cmbSessions.Items.Insert(0, _session.Updated.ToString("MM-dd HH:mm") + "  "
                        + (string.IsNullOrEmpty(_session.Title) ? "新对话" : _session.Title));
                    idx = 0;
                }
                _cmbSessions.SelectedIndex = idx;
            }
            catch (Exception ex) { NoteMark.Util.Log.Error(ex, "刷新会话列表失败"); }
            finally { _suppressSessionChange = false; }
        }

        private void LoadSessionIntoUi()
        {
            // The old undo bubble goes away with the cleared list, so only the reference is
            // dropped here.
            _undoBubble = null;
            _list.ClearMessages();
            // Only user messages and non-blank assistant messages are replayed; messages with
            // other roles are not shown.
            foreach (AiMessage m in _session.SnapshotMessages())
            {
                if (string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))
                    _list.Add(BubbleRole.User, StripLegacyUserContext(m.Content));
                else if (string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(m.Content))
                    _list.Add(BubbleRole.Assistant, m.Content);
            }
            _list.ScrollToBottom();
            _cfg = AiConfig.Load();   // 会话可能用的是另一个模型，上下文预算要重新取
            _lastTokens = 0;
            UpdateStatus(0);
        }

        // 旧版本把上下文包装写进了用户消息体里；恢复历史会话时剥掉，
        // 只显示【用户消息】之后的原文。不带这些包装的消息原样返回。
        private static string StripLegacyUserContext(string content)
        {
            // Example: "【用户消息】\nhello" is shown as "hello". Content that has a context marker but
            // no user-message marker is returned whole.
            if (string.IsNullOrEmpty(content)) return "";
            bool hasMarker = content.StartsWith("【用户消息】", StringComparison.Ordinal)
                || content.IndexOf("【本次默认操作的页面】", StringComparison.Ordinal) >= 0
                || content.IndexOf("【本次默认操作的分区】", StringComparison.Ordinal) >= 0
                || content.IndexOf("【用户引用的选中内容】", StringComparison.Ordinal) >= 0;
            if (!hasMarker) return content;
            int pos = content.IndexOf("【用户消息】", StringComparison.Ordinal);
            if (pos < 0) return content;
            return content.Substring(pos + "【用户消息】".Length).TrimStart('\r', '\n');
        }

        private void OnSessionChanged(object sender, EventArgs e)
        {
            // Selection changes made in code by RefreshSessions are ignored here.
            if (_suppressSessionChange) return;
            int idx = _cmbSessions.SelectedIndex;
            if (idx < 0 || idx >= _sessionIds.Count) return;
            // A running turn is cancelled and the current session saved before the chosen one is
            // loaded; if the chosen session fails to load, the current one stays.
            if (_busy && _agent != null) _agent.Cancel();
            SaveCurrentSession();
            ChatSession s = _store.LoadSession(_sessionIds[idx]);
            if (s == null) return;
            _session = s;
            _store.SetLast(s.Id);
            LoadSessionIntoUi();
        }

        private void NewSession()
        {
            // Ignored while a turn runs. The new empty session is saved and the store pruned at
            // once, so RefreshSessions finds it in the index.
            if (_busy) return;
            SaveCurrentSession();
            _session = ChatSession.Create(_cfg.Model);
            _store.Save(_session);
            _store.Prune(_cfg.ChatKeepSessions);
            _store.SetLast(_session.Id);
            RefreshSessions();
            LoadSessionIntoUi();
            _txtInput.Focus();
        }

        private void DeleteCurrentSession()
        {
            if (_session == null) return;
            string title = string.IsNullOrEmpty(_session.Title) ? "新对话" : _session.Title;
            int msgCount = _session != null ? _session.MessageCount : 0;
            DialogResult r = NoteMark.Util.ForegroundWindow.ShowBox(
                "删除对话「" + title + "」？\n\n"
                + (msgCount > 0 ? "这条对话有 " + msgCount.ToString() + " 条消息，" : "这条对话还没有消息，")
                + "删除后无法恢复；其他对话不受影响。",
                "NoteMark AI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;

            // 删除前先放下正在跑的生成；否则 Delete 瞬间 Save 会把刚要删的对话又写回磁盘
            if (_busy && _agent != null) _agent.Cancel();
            // Buffered stream text and the bubble references are dropped and the busy state
            // cleared, so the successor session starts clean.
            _flushTimer.Stop();
            _pending.Length = 0;
            _currentBubble = null;
            _currentTool = null;
            SetBusy(false);

            string deadId = _session.Id;
            int before = _store.Index.Count;
            _store.Delete(deadId);
            // One delete should shrink the index by one; any larger drop is logged.
            int removed = before - _store.Index.Count;
            if(removed>1){ NoteMark.Util.Log.Error("删除会话 "+deadId+" 时索引一次减少了 "+removed.ToString()+" 条"); }
            // The last-session pointer is cleared only when it named the deleted session; it is
            // set to the successor right after.
            if (string.Equals(_store.LastSessionId, deadId, StringComparison.OrdinalIgnoreCase))
                _store.SetLast("");

            // 优先接管一个有消息的旧会话，否则用空会话或新建一条顶上去
            _session = PickNextSession(deadId);
            _store.SetLast(_session.Id);
            RefreshSessions();
            LoadSessionIntoUi();
            _txtInput.Focus();
        }

        /// <summary>
        /// Index order decides. The first other session that loads and has messages wins; otherwise
        /// the first empty one that loads; otherwise a new session. Candidates are loaded from the
        /// store one by one until one qualifies.
        /// </summary>
        private ChatSession PickNextSession(string deadId)
        {
            ChatSession fallback = null;
            foreach (ChatIndexEntry e in _store.Index)
            {
                if (string.Equals(e.Id, deadId, StringComparison.OrdinalIgnoreCase)) continue;
                ChatSession s = _store.LoadSession(e.Id);
                if (s == null) continue;
                if (s.Messages != null && s.Messages.Count > 0) return s;
                if (fallback == null) fallback = s;
            }
            // 没有任何带消息的会话：至少把最近的一条空会话顶上来
            if (fallback != null) return fallback;
            // 索引里连空会话也没有：新建一条
            return ChatSession.Create(_cfg.Model);
        }

        private void SaveCurrentSession()
        {
            // Saves, prunes to ChatKeepSessions and records this session as last. Errors are
            // logged and never thrown, which the hide, close and shutdown paths depend on.
            try
            {
                if (_session == null) return;
                _store.Save(_session);
                _store.Prune(_cfg.ChatKeepSessions);
                _store.SetLast(_session.Id);
            }
            catch (Exception ex) { NoteMark.Util.Log.Error(ex, "保存当前对话失败"); }
        }

        // ------------------------------------------------------------------
        // 输入与发送
        // ------------------------------------------------------------------
        private void OnScopeClick(object sender, EventArgs e)
        {
            // If the radio was already checked before the press, the click unchecks it; the flag
            // is reset after every click so it never carries over to the next one.
            RadioButton rb = sender as RadioButton;
            if (rb == null) return;
            if (_scopeWasChecked) rb.Checked = false;
            _scopeWasChecked = false;   // a keyboard selection clicks without a MouseDown
        }

        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            // Other keys fall through to normal text editing.
            if (e.KeyCode != Keys.Enter) return;
            bool enterSend = _cfg.ChatEnterSend;
            // In Enter-send mode, plain Enter sends and any Shift or Ctrl combination is left to
            // the text box; otherwise only Ctrl+Enter sends. SuppressKeyPress keeps the sending
            // Enter from inserting a newline.
            bool trigger = (enterSend && !e.Shift && !e.Control) || (!enterSend && e.Control);
            if (trigger)
            {
                e.SuppressKeyPress = true;
                SendCurrent();
            }
        }

        private void SendCurrent()
        {
            // Refused while busy or when only whitespace was typed; the text is trimmed before
            // sending.
            if (_busy) return;
            string text = (_txtInput.Text ?? "").Trim();
            if (text.Length == 0) return;
            _cfg = AiConfig.Load();
            // When nothing is configured, the settings dialog opens once; if the setup is still
            // unconfigured afterwards, the send is dropped without touching the busy state.
            if (!_cfg.IsConfigured)
            {
                ShowAiSettings();
                _cfg = AiConfig.Load();
                if (!_cfg.IsConfigured) return;
            }
            UpdateStatus(0);
            _lblStatus.Text = "正在读取页面上下文…";

            // Radio states are read here on the UI thread because the capture runs on a pool
            // thread that must not touch controls.
            bool withSelection = _radSelection.Checked;
            bool withSection = _radSection.Checked;
            bool pageScope = _radPage.Checked;
            ChatSession session = _session;          // 绑定本轮所属会话，切走后不再启动
            // Busy is set before the capture so a second Enter is ignored; the full SetBusy(true),
            // with the Stop button, comes only in StartAgent.
            _busy = true;
            _btnSend.Enabled = false;
            // 读取选区/分区会走 COM 工作线程；放在线程池里做，别把 UI 线程堵在等待上
            ThreadPool.QueueUserWorkItem(delegate
            {
                ChatContextSnapshot ctx = CaptureContext(withSelection, withSection);
                try
                {
                    // The agent is started back on the UI thread through BeginInvoke.
                    BeginInvoke(new Action(delegate { StartAgent(session, text, ctx, pageScope, withSection); }));
                }
                catch (Exception ex) { NoteMark.Util.Log.Error(ex, "启动对话失败"); }
            });
        }

        private void StartAgent(ChatSession session, string text, ChatContextSnapshot ctx, bool pageScope, bool sectionScope)
        {
            // Runs on the UI thread. A turn whose session was switched away during capture is
            // dropped and the busy state released.
            if (IsDisposed || _shuttingDown) return;
            if (_session == null || session != _session)
            {
                SetBusy(false);
                return;
            }
            ctx = ctx ?? new ChatContextSnapshot();
            // The no-page notice appears only in page scope, and the empty-section notice only
            // when section scope was chosen.
            if (!ctx.HasPage && pageScope)
                _list.Add(BubbleRole.Tool, "当前没有打开的页面，AI 只能讨论、无法读写笔记。");
            else if (sectionScope && !ctx.HasSectionPages)
                _list.Add(BubbleRole.Tool, "当前分区没有读到页面，本轮按单页理解。");
            session.Context = ctx;
            _list.Add(BubbleRole.User, text);
            _list.ScrollToBottom();
            // The input is cleared only if it still holds the sent text, so anything typed during
            // the capture is kept.
            if (string.Equals((_txtInput.Text ?? "").Trim(), text, StringComparison.Ordinal))
                _txtInput.Clear();
            // The snapshot and the undo button are reset so undo covers only this turn's writes.
            _lastSnapshot = null;
            ClearUndoAction();
            _lastTokens = 0;

            _toolCtx = new AiToolContext
            {
                NotebookId = ctx.NotebookId, SectionId = ctx.SectionId, SectionName = ctx.SectionName,
                PageId = ctx.PageId, PageTitle = ctx.PageTitle
            };
            // A new executor and agent are built for each turn, with this pane as the approval
            // gate and Work as the route to the worker.
            AiToolExecutor executor = new AiToolExecutor(Work, this, _toolCtx, _cfg);
            _agent = new AiAgent(session, executor, _store, OnAgentEvent);
            SetBusy(true);
            // When Send returns false, the agent refused the message: the busy state is undone and
            // an error bubble is shown.
            if (!_agent.Send(text))
            {
                SetBusy(false);
                _list.Add(BubbleRole.Error, "上一条消息还在处理中，请稍候。");
            }
        }

        /// <summary>
        /// 把一段操作排进已有 OneNote 工作线程并等结果。
        /// </summary>
        private AiToolResult Work(Func<OneNoteApp, AiToolResult> work)
        {
            // Runs the work on the router's worker with a 180 s wait; without a router, a failure
            // result is returned instead.
            if (_router == null) return AiToolResult.Fail("命令路由未就绪。");
            return _router.InvokeOnWorker(work, 180000);
        }

        /// <summary>发送时抓一次页面上下文（不做任何改写）。</summary>
        private ChatContextSnapshot CaptureContext(bool withSelection, bool withSection)
        {
            try
            {
                // Never returns null: a missing router, a null worker result or any exception
                // yields an empty snapshot. The worker call waits up to 60 s.
                if (_router == null) return new ChatContextSnapshot();
                ChatContextSnapshot snap = _router.InvokeOnWorker(delegate (OneNoteApp app)
                {
                    ChatContextSnapshot s = new ChatContextSnapshot();
                    // Null ids become empty strings so the Length checks below work.
                    s.PageId = app.CurrentPageId() ?? "";
                    s.SectionId = app.CurrentSectionId() ?? "";
                    s.SectionName = PageOps.GetSectionName(app, s.SectionId);
                    if (s.PageId.Length > 0)
                    {
                        s.PageTitle = PageOps.GetPageTitle(app, s.PageId);
                        // The selection is exported only when a page is open and selection scope
                        // is on; section pages are listed only with section scope and a known
                        // section id.
                        if (withSelection)
                            s.SelectionMarkdown = PageOps.ExportSelectionMarkdown(app, s.PageId) ?? "";
                    }
                    if (withSection && s.SectionId.Length > 0)
                    {
                        List<SectionPageInfo> pages = PageOps.ListSectionPages(app, s.SectionId);
                        if (pages != null)
                            foreach (SectionPageInfo p in pages) s.SectionPages.Add(new SectionPageRef { Id = p.Id, Title = p.Title });
                    }
                    return s;
                }, 60000);
                if (snap == null) return new ChatContextSnapshot();
                return snap;
            }
            catch (Exception ex)
            {
                NoteMark.Util.Log.Error(ex, "抓取对话上下文失败");
                return new ChatContextSnapshot();
            }
        }

        private void OnAgentEvent(AiAgentEvent e)
        {
            // May run on any thread; off the UI thread the event is queued with BeginInvoke, so
            // events are handled in the order they were posted.
            if (IsDisposed || e == null) return;
            try
            {
                if (InvokeRequired) BeginInvoke(new Action(delegate { HandleAgentEvent(e); }));
                else HandleAgentEvent(e);
            }
            catch (Exception ex) { NoteMark.Util.Log.Error(ex, "处理对话事件失败"); }
        }

        private void HandleAgentEvent(AiAgentEvent e)
        {
            // Every case runs on the UI thread.
            switch (e.Kind)
            {
                case AiAgentEventKind.AssistantStart:
                    // Any buffered text belongs to the previous bubble, so it is flushed before
                    // that bubble reference is dropped.
                    FlushPending();
                    _currentTool = null;
                    // 延迟到第一个 Delta 才建气泡，避免首个 token 迟迟不来时留下空白气泡
                    _currentBubble = null;
                    break;
                case AiAgentEventKind.Delta:
                    // The first Delta of an assistant message creates an empty bubble that later
                    // flushes fill.
                    if (_currentBubble == null) _currentBubble = _list.Add(BubbleRole.Assistant, "");
                    _pending.Append(e.Text ?? "");
                    // Started only if idle, and OnFlushTick stops it, so text shows within about
                    // 100 ms of the first queued delta.
                    if (!_flushTimer.Enabled) _flushTimer.Start();
                    break;
                case AiAgentEventKind.ToolStart:
                    // Flushing first puts text that arrived before the tool call into its bubble,
                    // ahead of the tool notice.
                    FlushPending();
                    _currentTool = _list.Add(BubbleRole.Tool, "· 正在执行 " + (e.ToolName ?? "工具") + "…");
                    _list.ScrollToBottom();
                    break;
                case AiAgentEventKind.ToolDone:
                    FlushPending();
                    if (_currentTool != null)
                    {
                        // A missing result counts as success; only a result whose Ok is false gets
                        // the cross.
                        bool ok = e.ToolResult == null || e.ToolResult.Ok;
                        _currentTool.SetText((ok ? "✓ " : "✕ ") + e.Text);
                        // A result with a snapshot moves the undo action to this tool bubble.
                        if (e.ToolResult != null && e.ToolResult.Snapshot != null)
                        {
                            _lastSnapshot = e.ToolResult.Snapshot;
                            AttachUndo(_currentTool);
                        }
                        _list.InvalidateLast();
                    }
                    _currentTool = null;
                    _list.ScrollToBottom();
                    break;
                case AiAgentEventKind.TurnDone:
                    FlushPending();
                    // When nothing was streamed, the turn's final text is added whole so the reply
                    // is not lost.
                    if (_currentBubble == null && !string.IsNullOrWhiteSpace(e.Text))
                        _list.Add(BubbleRole.Assistant, e.Text);
                    FinishStreamingBubble();
                    SetBusy(false);
                    _lastTokens = e.TotalTokens;
                    UpdateStatus(_lastTokens);
                    // Saved, and the combo rebuilt from the saved index, so the session list
                    // reflects the finished turn.
                    SaveCurrentSession();
                    RefreshSessions();
                    _list.ScrollToBottom();
                    _txtInput.Focus();
                    break;
                case AiAgentEventKind.Stopped:
                    // Stopped keeps what was streamed, finalises it, adds a notice and saves; like
                    // Error, it does not rebuild the combo.
                    FlushPending();
                    FinishStreamingBubble();
                    _list.Add(BubbleRole.Tool, e.Text ?? "已停止。");
                    SetBusy(false);
                    SaveCurrentSession();
                    _list.ScrollToBottom();
                    break;
                case AiAgentEventKind.Error:
                    FlushPending();
                    FinishStreamingBubble();
                    _list.Add(BubbleRole.Error, e.Text ?? "对话失败。");
                    SetBusy(false);
                    SaveCurrentSession();
                    _list.ScrollToBottom();
                    break;
            }
        }

        // 流式刷屏节流：累积一小段再重排，避免令牌级闪动
        private void OnFlushTick(object sender, EventArgs e)
        {
            // One-shot: the timer is stopped before flushing so the next Delta can start it again.
            _flushTimer.Stop();
            FlushPending();
        }

        private void FlushPending()
        {
            // Buffered text is cleared even when no bubble exists, so it is dropped instead of
            // leaking into a later bubble.
            if (_pending.Length == 0) return;
            string add = _pending.ToString();
            _pending.Length = 0;
            if (_currentBubble == null) return;
            // 增量追加：末气泡只重排文本
            _currentBubble.AppendText(add);
            _list.InvalidateLast();
            _list.ScrollToBottom();
        }

        /// <summary>流式生成完毕：用最终缓冲区定稿并重算一次。</summary>
        private void FinishStreamingBubble()
        {
            // Setting the text to its own content redraws the completed bubble once in full;
            // missing or empty bubbles are skipped.
            MessageBubble b = _currentBubble;
            if (b == null || string.IsNullOrEmpty(b.Content)) return;
            b.SetText(b.Content);
            _list.InvalidateLast();
        }

        private void SetBusy(bool busy)
        {
            // The single place that shows or hides Stop and switches the look of Send.
            _busy = busy;
            // 忙碌时禁用发送，并淡化按钮示意
            _btnSend.Enabled = !busy;
            _btnSend.BackColor = busy ? Color.FromArgb(217, 198, 232) : DialogKit.Accent;
            _btnSend.ForeColor = busy ? Color.FromArgb(122, 106, 134) : Color.White;
            // A Reflow follows only when Stop's visibility actually changed and a handle exists.
            bool stopChanged = (_showStop != busy);
            _showStop = busy;
            _btnStop.Visible = busy;
            _btnStop.Enabled = busy;
            // While busy, the status shows the generating message with the model; once idle, the
            // context-usage line returns.
            if (busy) _lblStatus.Text = "正在生成…（" + _cfg.Model + "）";
            else UpdateStatus(_lastTokens);
            // 显隐「停止」会推动状态条布局：全量 Reflow
            if (stopChanged && IsHandleCreated)
                try { Reflow(DialogKit.Px(this, 24)); } catch { }
        }

        private void AttachUndo(MessageBubble bubble)
        {
            // Only one bubble carries Undo at a time: the previous one loses it before this one
            // gains it.
            if (bubble == null || _lastSnapshot == null) return;
            ClearUndoAction();
            _undoBubble = bubble;
            // The action calls OnUndoClick, which reads _lastSnapshot at click time.
            try { bubble.SetAction("撤销", delegate { OnUndoClick(null, EventArgs.Empty); }); }
            catch { }
        }

        private void ClearUndoAction()
        {
            // The field is cleared before the old bubble's action is removed; failures while
            // removing it are ignored.
            MessageBubble old = _undoBubble;
            _undoBubble = null;
            if (old == null) return;
            try { old.SetAction(null, null); }
            catch { }
        }

        private void UpdateStatus(int tokens)
        {
            // While busy, the generating message stays in the status bar untouched.
            if (_busy) return;
            string model = string.IsNullOrEmpty(_cfg.Model) ? "未配置模型" : _cfg.Model;
            // 状态条的上下文数字：占用百分比
            int budget = Math.Max(2000, _cfg.ChatMaxContext);
            int used = ContextChars();
            int pct = (int)Math.Round(used * 100.0 / budget);
            if (pct < 0) pct = 0;
            _lblStatus.Text = pct >= 100
                ? model + " · 上下文已满"
                : model + " · 上下文 " + pct.ToString() + "%";
            _tip.SetToolTip(_lblStatus, "当前对话占用 " + used.ToString() + " / " + budget.ToString() + " 字符"
                + (tokens > 0 ? "\n上一轮接口用量 " + tokens.ToString() + " tokens" : "")
                + "\n超出预算时从最早的一轮开始丢弃。");
        }

        // 当前会话的上下文字符数，读取失败按 0 计
        private int ContextChars()
        {
            // A null session or a failing count reads as 0.
            try { return _session == null ? 0 : _session.TotalChars(); }
            catch { return 0; }
        }

        private void OnUndoClick(object sender, EventArgs e)
        {
            // The snapshot is read once, so a later turn resetting the field does not change which
            // page this restore targets.
            PageSnapshot snap = _lastSnapshot;
            if (snap == null || _router == null) return;
            // Clicks are ignored while a restore runs, and nothing happens until the user
            // confirms.
            if (_undoRunning) return;
            DialogResult r = NoteMark.Util.ForegroundWindow.ShowBox(
                "把这一个页面恢复到 AI 修改之前？\n\n只影响页面「" + snap.Title + "」，OneNote 原生撤销栈不受影响。"
                + "\n如果页面里含较大图片，可能只能恢复文字。",
                "NoteMark AI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
            // Marked as running before the thread starts. A dedicated background thread waits up
            // to 60 s for the worker so the UI thread stays free, then posts the result back with
            // BeginInvoke.
            _undoRunning = true;
            // 在后台线程等待工作线程完成恢复，不阻塞 UI 线程
            Thread thr = new Thread(delegate ()
            {
                bool ok = false;
                string err = null;
                try { ok = _router.InvokeOnWorker(delegate (OneNoteApp app) { return PageSnapshots.Restore(app, snap); }, 60000); }
                catch (Exception ex) { err = ex.Message; NoteMark.Util.Log.Error(ex, "撤销页面改动失败"); }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        _undoRunning = false;
                        // On success the snapshot and the Undo button are dropped; on failure both
                        // stay so the user can try again.
                        if (ok) { _lastSnapshot = null; ClearUndoAction(); }
                        _list.Add(ok ? BubbleRole.Assistant : BubbleRole.Error,
                            ok ? "已撤销对该页面的修改。" : (err != null ? "撤销失败：" + err : "撤销失败：快照不可用或页面已被删除。"));
                        _list.ScrollToBottom();
                    }));
                }
                catch (Exception ex) { _undoRunning = false; NoteMark.Util.Log.Error(ex, "撤销结果回 UI 失败"); }
            });
            thr.IsBackground = true;
            thr.Start();
        }

        // ------------------------------------------------------------------
        // 写操作确认（阻塞工作线程，5 分钟兜底）
        // ------------------------------------------------------------------
        public bool Approve(AiToolSpec spec, string preview, string pageTitle, CancellationToken ct)
        {
            // Called on a worker thread, which it blocks; without a usable window it declines at
            // once.
            if (IsDisposed || !IsHandleCreated) return false;
            bool ok = false;
            // Reset for each call, so an abort from an earlier confirmation cannot cancel this
            // one.
            _abortConfirm = false;
            ManualResetEventSlim done = new ManualResetEventSlim(false);
            try
            {
                // The dialog is built and shown on the UI thread; the worker only waits on done,
                // which the finally sets whatever happens there.
                BeginInvoke(new Action(delegate
                {
                    try
                    {
                        if (_abortConfirm) return;   // 工作线程已超时：尚未建的确认框不再弹出
                        // The dialog holds its own suspend: the pane releases its one when the
                        // dialog deactivates it. The matching RemoveSuspend in finally releases
                        // only this one.
                        NoteMark.Addin.KeyboardHook.AddSuspend();
                        BeginModal();   // 模态确认框打开期间暂停窗格跟随，避免 Z 序打架
                        try
                        {
                            using (ConfirmForm f = new ConfirmForm(spec, preview, pageTitle))
                            {
                                // Published so the waiting thread can close the dialog; cleared in
                                // the outer finally.
                                _openConfirm = f;
                                if (_abortConfirm) return;   // 刚建完就被中断：返回取消
                                // Only an OK result sets ok; closing the dialog from the abort
                                // path ends ShowDialog with Cancel and leaves ok false.
                                ok = (f.ShowDialog(this) == DialogResult.OK);
                            }
                        }
                        finally
                        {
                            EndModal();
                            NoteMark.Addin.KeyboardHook.RemoveSuspend();
                        }
                    }
                    catch (Exception ex) { NoteMark.Util.Log.Error(ex, "显示写操作确认失败"); }
                    finally
                    {
                        _openConfirm = null;
                        done.Set();
                    }
                }));
            }
            catch (Exception ex) { NoteMark.Util.Log.Error(ex, "请求写操作确认失败"); return false; }
            // The deadline is based on Environment.TickCount; comparing by subtraction stays
            // correct when the 32-bit counter wraps.
            int deadline = Environment.TickCount + (int)ApprovalTimeout.TotalMilliseconds;
            // Polls every 50 ms for the answer, cancellation of ct, or the five-minute deadline.
            while (!done.Wait(50))
            {
                if (ct.IsCancellationRequested || Environment.TickCount - deadline >= 0)
                {
                    _abortConfirm = true;   // 确认框若已弹出，发关闭让用户立即看到已取消
                    ConfirmForm dlgRef = _openConfirm;
                    if (dlgRef != null)
                    {
                        try
                        {
                            BeginInvoke(new Action(delegate
                            {
                                try { dlgRef.Close(); } catch { }
                            }));
                        }
                        catch { }
                    }
                    // After asking the dialog to close, waits up to 400 ms; ok is returned as it
                    // stands, false unless the user had already approved.
                    done.Wait(400);   // 给 UI 一小段机会关窗并返回
                    break;
                }
            }
            return ok;
        }

        private void ShowAiSettings()
        {
            // Same modal handling as Approve: the dialog holds its own hotkey suspend and
            // following is paused, and both are undone in finally.
            using (AiSettingsDialog dlg = new AiSettingsDialog())
            {
                NoteMark.Addin.KeyboardHook.AddSuspend();   // 窗格失活会放掉自己的挂起，对话框另持一份
                BeginModal();   // 模态对话框打开期间暂停窗格跟随
                try
                {
                    NoteMark.Util.ForegroundWindow.ShowDialog(dlg);
                }
                finally
                {
                    EndModal();
                    NoteMark.Addin.KeyboardHook.RemoveSuspend();
                }
            }
        }

        // ------------------------------------------------------------------
        // 写操作确认框（模态）
        // ------------------------------------------------------------------
        private sealed class ConfirmForm : Form
        {
            /// <summary>
            /// Dangerous cases are deleting a page, or replace_page or replace_selection with no
            /// preview, which empty the page body or delete the selection. Each case gets its own
            /// title, warning text and OK label.
            /// </summary>
            public ConfirmForm(AiToolSpec spec, string preview, string pageTitle)
            {
                bool deletePage = spec != null && string.Equals(spec.Name, "delete_page", StringComparison.OrdinalIgnoreCase);
                bool nullReplace = spec != null && !deletePage && string.Equals(spec.Name, "replace_page", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty(preview);
                bool nullReplaceSel = spec != null && !deletePage && string.Equals(spec.Name, "replace_selection", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty(preview);
                bool dangerous = deletePage || nullReplace || nullReplaceSel;
                Text = deletePage ? "确认删除页面" : (nullReplace ? "确认清空页面正文" : (nullReplaceSel ? "确认删除选中内容" : "确认修改笔记"));
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Color.White;
                Font = DialogKit.FontBase;
                AutoScaleMode = AutoScaleMode.None;

                int pad = DialogKit.Px(this, 16);
                int w = DialogKit.Px(this, 460);
                Label lblTitle = new Label
                {
                    Text = deletePage ? "AI 要删除这个页面"
                        : (nullReplace ? "AI 要清空这个页面的正文" : (nullReplaceSel ? "AI 要删除你选中的内容" : "AI 要执行：" + (spec != null ? spec.Name : "写操作"))),
                    Font = DialogKit.FontSection,
                    ForeColor = DialogKit.TextDark,
                    AutoSize = false,
                    Location = new Point(pad, pad),
                    Size = new Size(w - pad * 2, DialogKit.Px(this, 22)),
                    UseMnemonic = false
                };
                Controls.Add(lblTitle);
                Label lblPage = new Label
                {
                    Text = "目标页面：" + (string.IsNullOrEmpty(pageTitle) ? "(当前页)" : pageTitle),
                    Font = DialogKit.FontSmall,
                    ForeColor = DialogKit.TextGray,
                    AutoSize = false,
                    Location = new Point(pad, pad + DialogKit.Px(this, 24)),
                    Size = new Size(w - pad * 2, DialogKit.Px(this, 18)),
                    UseMnemonic = false
                };
                Controls.Add(lblPage);
                TextBox txt = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    WordWrap = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = DialogKit.FontInput,
                    BackColor = Color.FromArgb(247, 247, 249),
                    Text = !string.IsNullOrEmpty(preview) ? preview
                        : (deletePage ? "页面会被移入 OneNote 回收站，之后可从回收站还原。"
                           : (nullReplace ? "页面正文会被清空（只保留标题）。\n\n如果只是想删掉其中一段，请放弃并让 AI 改用「替换选中内容」。"
                              : (nullReplaceSel ? "选中的内容会被删除。" : "(该操作没有正文预览)"))),
                    Location = new Point(pad, pad + DialogKit.Px(this, 48)),
                    Size = new Size(w - pad * 2, DialogKit.Px(this, 180))
                };
                Controls.Add(txt);

                int btnY = txt.Bottom + DialogKit.Px(this, 14);
                // OK sits left of Cancel: x = w - pad - 2 × 88 - 8, in scaled pixels.
                Button btnOk = new Button
                {
                    Text = deletePage ? "删除" : (dangerous ? "继续执行" : "应用"),
                    Size = new Size(DialogKit.Px(this, 88), DialogKit.Px(this, 30)),
                    Location = new Point(w - pad - DialogKit.Px(this, 88) * 2 - DialogKit.Px(this, 8), btnY),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = DialogKit.Accent,
                    ForeColor = Color.White,
                    Font = DialogKit.FontBase
                };
                btnOk.FlatAppearance.BorderColor = DialogKit.Accent;
                btnOk.DialogResult = DialogResult.OK;
                Controls.Add(btnOk);
                Button btnCancel = new Button
                {
                    Text = "放弃",
                    Size = new Size(DialogKit.Px(this, 88), DialogKit.Px(this, 30)),
                    Location = new Point(w - pad - DialogKit.Px(this, 88), btnY),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = DialogKit.Accent,
                    Font = DialogKit.FontBase
                };
                btnCancel.FlatAppearance.BorderColor = DialogKit.Accent;
                btnCancel.DialogResult = DialogResult.Cancel;
                Controls.Add(btnCancel);

                // The height ends one 30 px button height plus pad below the button row.
                ClientSize = new Size(w, btnY + DialogKit.Px(this, 30) + pad);
                // Cancel is both AcceptButton and CancelButton, so Enter and Esc both decline;
                // only clicking OK approves.
                AcceptButton = btnCancel;
                CancelButton = btnCancel;
            }
        }
    }
}
