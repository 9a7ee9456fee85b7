/*
 * Shows a dialog that sends the source text and instruction to an AI provider on a background
 * thread, streams partial output into a read-only text box, and then lets the user insert, copy,
 * retry, compare paragraph by paragraph, or ask follow-up questions. The request starts only after
 * the form is shown. Worker-thread output reaches the UI only through BeginInvoke, and a
 * lock-guarded StringBuilder with an interlocked flag merges bursts of stream deltas into one
 * pending flush. After the first follow-up, the conversation history makes later requests go
 * through Chat instead of Complete. Sources over 6000 characters are processed in chunks, with one
 * extra merge call for actions that need a global view.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NoteMark.Util;

namespace NoteMark.Ai
{
    /// <summary>
    /// Modal dialog: the caller shows it, and reads ResultMarkdown only after it returns
    /// DialogResult.OK.
    /// </summary>
    public sealed class AiResultDialog : Form
    {
        private readonly TextBox _txtResult = new TextBox();
        private readonly Label _lblStatus = new Label();
        private Button _btnInsert;
        private Button _btnRetry;
        private Button _btnCopy;
        private Button _btnCancel;
        private Button _btnDiff;
        /// <summary>
        /// Paragraph diff between source and result. It is null until the diff view is entered,
        /// rebuilt every time the view is entered, and cleared by each new request and each
        /// successful completion.
        /// </summary>
        private System.Collections.Generic.List<DiffSegment> _segments;
        private bool _diffMode;
        private readonly CheckedListBox _lstDiff = new CheckedListBox();
        /// <summary>
        /// Conversation used for follow-ups. It stays empty until the first follow-up is sent, and
        /// while it is empty every request is a plain Complete call.
        /// </summary>
        private readonly System.Collections.Generic.List<AiMessage> _history = new System.Collections.Generic.List<AiMessage>();
        private readonly TextBox _txtFollow = new TextBox();
        private Button _btnSend;
        private Label _lblFollow;
        /// <summary>
        /// WinForms timer, so Tick runs on the UI thread every 500 ms and can touch controls
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Holds all text streamed for the current request. The worker thread appends and the UI
        /// thread reads or clears it, so every access locks on this object.
        /// </summary>
        private readonly StringBuilder _stream = new StringBuilder();
        private readonly AiActionInfo _action;
        private readonly AiConfig _cfg;
        private readonly string _source;
        private readonly string _instruction;
        private readonly string _confirmLabel;
        private readonly string _hintSuffix;
        private readonly string _extraContext;
        /// <summary>
        /// Token source of the request in flight, or null when none is running; OnTick also uses
        /// null to mean nothing to report.
        /// </summary>
        private CancellationTokenSource _cts;
        private DateTime _started;
        /// <summary>
        /// Content of the last successful response. It is null while a request runs or after a
        /// failure, and OnInsert may replace it with the diff composition.
        /// </summary>
        private string _result;
        /// <summary>
        /// Set to 1 while a FlushStream call is posted but has not yet run, and 0 otherwise.
        /// </summary>
        private int _pendingFlush;

        /// <summary>最终采用的 Markdown 片段（仅 DialogResult == OK 时有效）。</summary>
        public string ResultMarkdown => _result;

        /// <summary>
        /// Null confirmLabel and hintSuffix make BuildUi fall back to the default insert label and
        /// hint text.
        /// </summary>
        public AiResultDialog(AiActionInfo action, AiConfig cfg, string source, string instruction)
            : this(action, cfg, source, instruction, null, null) { }

        public AiResultDialog(AiActionInfo action, AiConfig cfg, string source, string instruction,
                              string confirmLabel, string hintSuffix)
            : this(action, cfg, source, instruction, confirmLabel, hintSuffix, null)
        {
        }

        /// <summary>extraContext：随请求一并传给模型的背景信息。</summary>
        public AiResultDialog(AiActionInfo action, AiConfig cfg, string source, string instruction,
                              string confirmLabel, string hintSuffix, string extraContext)
        {
            // A null action falls back to the polish action. Null strings become empty strings so
            // later Length checks cannot throw, while confirmLabel and hintSuffix stay null
            // because BuildUi picks their defaults with ??.
            _action = action ?? AiActionInfo.Find("polish");
            _cfg = cfg ?? new AiConfig();
            _source = source ?? "";
            _instruction = instruction ?? "";
            _confirmLabel = confirmLabel;
            _hintSuffix = hintSuffix;
            _extraContext = extraContext ?? "";

            Text = "NoteMark AI · " + _action.Label;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = DialogKit.FontBase;
            AutoScaleMode = AutoScaleMode.None;    // DPI 由 DialogKit 统一换算
            // If the embedded icon resource is missing, the stream is null and the default form
            // icon stays.
            using (Stream s = GetType().Assembly.GetManifestResourceStream("NoteMark.Resources.NoteMark.ico"))
                if (s != null) Icon = new Icon(s);
            TopMost = true;     // 先置顶显示，显示后再取消置顶并激活

            _timer.Interval = 500;
            _timer.Tick += OnTick;

            DialogKit.BuildBeforeShow(this, BuildUi);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The request starts only once the window exists and is visible, so the worker's
            // IsHandleCreated check passes and its BeginInvoke calls have a handle to post to.
            BeginInvoke(new Action(() =>
            {
                TopMost = false;
                Activate();
                StartRequest();
            }));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The handle value is read before the base handler runs, and that same value is handed
            // to ForgetDpi afterwards.
            IntPtr hwnd = Handle;
            base.OnFormClosed(e);
            DialogKit.ForgetDpi(hwnd);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Every close route, including the title-bar button and Esc through CancelButton,
            // cancels the running request so the worker stops streaming into a closing form.
            CancelRequest();
            base.OnFormClosing(e);
        }

        private void BuildUi()
        {
            SuspendLayout();
            // Width is 720 scaled pixels, capped at the working-area width minus 24. At scale 1 on
            // a 700-px working area this gives min(720, 676) = 676, and innerW = 676 − 48 = 628.
            int dlgWidth = Math.Min(DialogKit.Px(this, 720), DialogKit.WorkingArea(this).Width - DialogKit.Px(this, 24));
            int pad = DialogKit.Px(this, 24);
            int innerW = dlgWidth - pad * 2;
            Controls.Add(DialogKit.Header(this, dlgWidth, "AI · " + _action.Label));
            // Content starts 82 px down at scale 1 (64 + 18).
            int y = DialogKit.Px(this, 64) + DialogKit.Px(this, 18);

            // 状态行
            _lblStatus.AutoSize = false;
            _lblStatus.UseMnemonic = false;
            _lblStatus.Font = DialogKit.FontSection;
            _lblStatus.ForeColor = DialogKit.TextGray;
            // Height is measured from a sample of the finished status text, so the label is sized
            // for that text at innerW.
            _lblStatus.Size = new Size(innerW, DialogKit.TextHeight("已完成 · 用时 0.0 秒 · 0 字", DialogKit.FontSection, innerW));
            _lblStatus.Location = new Point(pad, y);
            Controls.Add(_lblStatus);
            y += _lblStatus.Height + DialogKit.Px(this, 4);

            // 说明（动作 + 端点）
            string host = HostOf(_cfg.BaseUrl);
            string hint = "服务 " + host + " · 模型 " + _cfg.Model + " · " +
                          (_hintSuffix ?? "确认后插入到光标位置，原内容保持不变");
            int hintH = DialogKit.TextHeight(hint, DialogKit.FontSmall, innerW);
            Label lblHint = DialogKit.WrappedLabel(hint, DialogKit.FontSmall, Color.FromArgb(138, 138, 138), innerW, hintH);
            lblHint.Location = new Point(pad, y);
            Controls.Add(lblHint);
            y += hintH + DialogKit.Px(this, 12);

            // 结果文本
            int txtH = DialogKit.Px(this, 300);
            _txtResult.Font = DialogKit.FontInput;
            _txtResult.Multiline = true;
            _txtResult.ReadOnly = true;
            _txtResult.ScrollBars = ScrollBars.Vertical;
            _txtResult.WordWrap = true;
            _txtResult.BackColor = Color.White;
            _txtResult.BorderStyle = BorderStyle.FixedSingle;
            _txtResult.Location = new Point(pad, y);
            _txtResult.Size = new Size(innerW, txtH);
            Controls.Add(_txtResult);
            // 逐段对比视图：未改动段落固定勾选，改动可勾选取消
            _lstDiff.Font = DialogKit.FontBase;
            _lstDiff.BorderStyle = BorderStyle.FixedSingle;
            _lstDiff.IntegralHeight = false;
            // With CheckOnClick a single click toggles a row; OnDiffItemCheck then vetoes changes
            // to unchanged rows.
            _lstDiff.CheckOnClick = true;
            _lstDiff.HorizontalScrollbar = true;
            _lstDiff.Location = new Point(pad, y);
            _lstDiff.Size = new Size(innerW, txtH);
            _lstDiff.Visible = false;
            _lstDiff.ItemCheck += OnDiffItemCheck;
            Controls.Add(_lstDiff);
            y += txtH + DialogKit.Px(this, 12);

            // 继续追问行
            int followH = DialogKit.Px(this, 34);
            // The follow-up row stays hidden and disabled until a request has finished.
            _btnSend = DialogKit.PrimaryButton("发送", new Size(DialogKit.Px(this, 76), followH));
            _btnSend.Enabled = false; _btnSend.Visible = false;
            _btnSend.Click += OnFollowUp;
            _txtFollow.Font = DialogKit.FontInput;
            _txtFollow.BorderStyle = BorderStyle.FixedSingle;
            _txtFollow.Location = new Point(pad, y);
            // The text box leaves room for the Send button plus an 8-px gap on the same row.
            _txtFollow.Size = new Size(innerW - _btnSend.Width - DialogKit.Px(this, 8), followH);
            _txtFollow.Visible = false;
            _txtFollow.KeyDown += OnFollowKeyDown;
            Controls.Add(_txtFollow);
            _btnSend.Location = new Point(dlgWidth - pad - _btnSend.Width, y);
            Controls.Add(_btnSend);
            // Placeholder text drawn as a label over the follow-up box, since the TextBox has no
            // hint text of its own.
            _lblFollow = new Label
            {
                Text = "继续追问，例如：第 3 段再精简一些、改成表格  （Enter 发送）",
                Font = DialogKit.FontInput,
                ForeColor = Color.FromArgb(154, 154, 154),
                BackColor = Color.White,
                AutoSize = false, UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(pad + DialogKit.Px(this, 6), y + DialogKit.Px(this, 1)),
                Size = new Size(_txtFollow.Width - DialogKit.Px(this, 10), followH - DialogKit.Px(this, 2)),
                Visible = false,
            };
            _lblFollow.Click += (a, b) => _txtFollow.Focus();
            // The placeholder shows only while the box is visible, empty and unfocused; gaining
            // focus hides it at once.
            _txtFollow.TextChanged += (a, b) => _lblFollow.Visible = _txtFollow.Visible && _txtFollow.TextLength == 0 && !_txtFollow.Focused;
            _txtFollow.GotFocus += (a, b) => _lblFollow.Visible = false;
            _txtFollow.LostFocus += (a, b) => _lblFollow.Visible = _txtFollow.Visible && _txtFollow.TextLength == 0;
            Controls.Add(_lblFollow);
            _lblFollow.BringToFront();   // 后建在 TextBox 之上
            y += followH + DialogKit.Px(this, 12);

            // 操作按钮行
            int btnH = DialogKit.Px(this, 36);
            int gap = DialogKit.Px(this, 8);
            string confirmText = _confirmLabel ?? "插入";
            // Unscaled width by label length: 1–2 characters give 104, 3–4 give 116, and longer
            // labels give 128. The default "插入" has 2 characters, so it gets 104.
            int confirmW = confirmText.Length <= 2 ? 104 : (confirmText.Length <= 4 ? 116 : 128);
            _btnInsert = DialogKit.PrimaryButton(confirmText, new Size(DialogKit.Px(this, confirmW), btnH));
            _btnInsert.Enabled = false;
            _btnInsert.Visible = false;
            _btnInsert.Click += OnInsert;
            _btnRetry = DialogKit.GhostButton("重新生成", new Size(DialogKit.Px(this, 104), btnH));
            _btnRetry.Enabled = false;
            _btnRetry.Visible = false;
            _btnRetry.Click += OnRetry;
            _btnCopy = DialogKit.GhostButton("复制", new Size(DialogKit.Px(this, 84), btnH));
            _btnCopy.Enabled = false;
            _btnCopy.Visible = false;
            _btnCopy.Click += OnCopy;
            _btnDiff = DialogKit.GhostButton("逐段对比", new Size(DialogKit.Px(this, 100), btnH));
            _btnDiff.Enabled = false;
            _btnDiff.Visible = false;
            _btnDiff.Click += OnToggleDiff;
            _btnCancel = DialogKit.GhostButton("取消", new Size(DialogKit.Px(this, 92), btnH));
            _btnCancel.Click += OnCancel;
            // Retry, Copy and Diff run left to right from the left padding, while Cancel is
            // right-aligned and Insert sits just left of it.
            _btnRetry.Location = new Point(pad, y);
            Controls.Add(_btnRetry);
            int x = pad + _btnRetry.Width + gap;
            _btnCopy.Location = new Point(x, y);
            Controls.Add(_btnCopy);
            x += _btnCopy.Width + gap;
            _btnDiff.Location = new Point(x, y);
            Controls.Add(_btnDiff);
            _btnCancel.Location = new Point(dlgWidth - pad - _btnCancel.Width, y);
            Controls.Add(_btnCancel);
            _btnInsert.Location = new Point(_btnCancel.Left - gap - _btnInsert.Width, y);
            Controls.Add(_btnInsert);
            y += btnH;

            AcceptButton = _btnInsert;
            CancelButton = _btnCancel;
            // The client height is the accumulated y plus the bottom padding, so every row above
            // fits.
            ClientSize = new Size(dlgWidth, y + pad);
            DialogKit.FitToScreen(this);
            ResumeLayout();
        }

        /// <summary>
        /// Returns the host, adding ":port" only for a non-default port. Null makes new Uri throw,
        /// which returns ""; an unparseable string is returned as given.
        /// </summary>
        private static string HostOf(string baseUrl)
        {
            try
            {
                Uri u = new Uri(baseUrl);
                return u.Host + (u.IsDefaultPort ? "" : ":" + u.Port);
            }
            catch
            {
                return baseUrl ?? "";
            }
        }

        /// <summary>
        /// Resets the UI to the running state and launches one request on a background thread. It
        /// is called on first show, on retry and on every follow-up.
        /// </summary>
        private void StartRequest()
        {
            // Cancels any previous token and stops the timer before the shared state is reset.
            CancelRequest();
            _result = null;
            lock (_stream) { _stream.Length = 0; }
            // Clearing the flag lets the first delta of this request post a fresh flush.
            Interlocked.Exchange(ref _pendingFlush, 0);
            using var xlib = Chat.MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            _txtResult.Text = "";
            _btnInsert.Enabled = false; _btnInsert.Visible = false;
            _btnRetry.Enabled = false; _btnRetry.Visible = false;
            _btnCopy.Enabled = false; _btnCopy.Visible = false; _btnCopy.Text = "复制";
            _btnDiff.Enabled = false; _btnDiff.Visible = false; _diffMode = false; _segments = null;
            _txtResult.Visible = true; _lstDiff.Visible = false; _btnCancel.Text = "取消";
            _btnSend.Enabled = false; _txtFollow.Visible = false; _btnSend.Visible = false; _lblFollow.Visible = false;
            _started = DateTime.UtcNow;
            SetStatus("正在生成…（0 秒）", DialogKit.TextGray);
            _timer.Start();

            CancellationTokenSource cts = new CancellationTokenSource();
            _cts = cts;
            // The worker gets its own copy, so UI-thread edits to _history during the run do not
            // change the list being sent.
            System.Collections.Generic.List<AiMessage> history = new System.Collections.Generic.List<AiMessage>(_history);
            bool followUp = history.Count > 0;
            // && binds tighter than ||, so longText is true for any source over 6000 characters
            // and for every Organize action. For example, a 500-character Organize request still
            // uses ForLongText.
            bool longText = _source != null && _source.Length > 6000 || _action.Action == AiAction.Organize;
            AiConfig runCfg = longText ? _cfg.ForLongText() : _cfg.ForQuickTask();

            Thread worker = new Thread(delegate ()
            {
                AiResult result;
                try
                {
                    AiProvider provider = new AiProvider();
                    // Order matters: a follow-up always uses Chat with history, even for a long
                    // source. Otherwise a source over 6000 characters is chunked, and anything
                    // shorter is a single streamed Complete.
                    if (followUp)
                        result = provider.Chat(runCfg, history, delegate (string delta) { OnStreamDelta(delta); }, cts.Token);
                    else if (_source != null && _source.Length > 6000)
                        result = CompleteChunked(provider, runCfg, cts.Token);
                    else
                        result = provider.Complete(runCfg, _action, _source, _instruction,
                            delegate (string delta) { OnStreamDelta(delta); }, _extraContext, cts.Token);
                }
                catch (Exception ex)
                {
                    // Exceptions become a failed result, so the UI always receives OnRequestDone
                    // and leaves the running state.
                    result = new AiResult { Ok = false, Error = "请求失败：" + ex.Message };
                }
                // If the form closed meanwhile, the result is dropped. BeginInvoke stays in a try
                // because the handle can still be destroyed between this check and the call.
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke(new Action(() => OnRequestDone(result))); } catch { }
            });
            // As a background thread, it does not keep the process alive if the app exits
            // mid-request.
            worker.IsBackground = true;
            worker.Name = "NoteMark.Ai";
            worker.Start();
        }

        /// <summary>
        /// Runs on the worker thread. It splits the source into chunks and sends them one at a time
        /// without a stream callback, appending each chunk's whole answer to the stream buffer as
        /// it arrives. A failing chunk returns its failure at once, and earlier parts are
        /// discarded. Mergeable actions return the joined parts; all other actions get one more
        /// Complete call over the parts.
        /// </summary>
        private AiResult CompleteChunked(AiProvider provider, AiConfig runCfg, CancellationToken ct)
        {
            // The same 6000-character threshold StartRequest uses to pick chunking.
            int limit = 6000;
            System.Collections.Generic.List<string> chunks = AiChunker.Split(_source, limit);
            // With zero or one chunk this is an ordinary streamed request.
            if (chunks.Count <= 1)
                return provider.Complete(runCfg, _action, _source, _instruction,
                    delegate (string delta) { OnStreamDelta(delta); }, _extraContext, ct);
            SetChunkStatus(0, chunks.Count);
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            long ms = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                // Cancellation is checked between chunks; a call already in progress relies on ct
                // itself.
                if (ct.IsCancellationRequested) break;
                // Shows chunk i + 1 of the total; for example, i = 1 of 3 reads "第 2 块".
                SetChunkStatus(i, chunks.Count);
                AiResult r = provider.Complete(runCfg, _action, chunks[i], _instruction, null, _extraContext, ct);
                if (!r.Ok) return r;
                ms += r.ElapsedMs;
                // With parts A and B, the stream receives "A" and then "\n\nB", so the streamed
                // text equals the joined result.
                string separator = parts.Count > 0 ? "\n\n" : "";
                parts.Add(r.Content);
                OnStreamDelta(separator + r.Content);
            }
            // Reached when cancellation stops the loop before any chunk succeeded.
            if (parts.Count == 0) return new AiResult { Ok = false, Error = "分块处理没有产生结果" };
            bool mergeable = _action.Action == AiAction.Polish
                          || _action.Action == AiAction.Translate
                          || _action.Action == AiAction.TranslateEx || _action.Action == AiAction.ToTodo
                          || _action.Action == AiAction.TodoTriage || _action.Action == AiAction.Custom;
            string combined = string.Join("\n\n", parts.ToArray());
            if (mergeable) return new AiResult { Ok = true, Content = combined, ElapsedMs = ms };
            // 整理大纲这类需要全局视角的操作：分块结果再"合并一次"
            SetChunkStatus(chunks.Count, chunks.Count);
            // The merge call has no stream callback, so after this clear the box stays empty until
            // OnRequestDone writes the merged answer.
            ResetStreamBuffer();
            // Parts are joined with "---" rules so the merge call can see where each chunk ended.
            string merged = string.Join("\n\n---\n\n", parts.ToArray());
            AiResult final = provider.Complete(runCfg, _action, merged, _instruction, null, _extraContext, ct);
            // Chunk time is added only on success; a failed merge reports its own time alone.
            if (final.Ok) final.ElapsedMs += ms;
            return final;
        }

        /// <summary>
        /// Called from the worker thread. It clears the buffer right away and posts the text-box
        /// clear to the UI thread.
        /// </summary>
        private void ResetStreamBuffer()
        {
            lock (_stream) { _stream.Length = 0; }
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => { using var xlib = Chat.MonoXlib.Hold(); if (!IsDisposed) _txtResult.Text = ""; })); } catch { }   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
        }

        /// <summary>
        /// Called from the worker thread, so the status update is marshalled. It does nothing once
        /// the form is gone.
        /// </summary>
        private void SetChunkStatus(int done, int total)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    SetStatus(done < total ? "内容较长，分 " + total + " 块处理中（第 " + (done + 1) + " 块）…" : "正在汇总 " + total + " 块结果…", DialogKit.TextGray);
                }));
            }
            catch { }
        }

        /// <summary>
        /// On the first follow-up, rebuilds the original exchange as messages: the system prompt,
        /// the original user prompt, and the earlier result if one exists. The new question is then
        /// appended, and StartRequest sees a non-empty history and switches to Chat.
        /// </summary>
        private void OnFollowUp(object sender, EventArgs e)
        {
            string text = (_txtFollow.Text ?? "").Trim();
            if (text.Length == 0) return;
            if (_history.Count == 0)
            {
                _history.Add(new AiMessage("system", AiActions.SystemPrompt(_action, _instruction)));
                _history.Add(new AiMessage("user", AiActions.UserPrompt(_action, _source, _instruction)));
                if (!string.IsNullOrEmpty(_result)) _history.Add(new AiMessage("assistant", _result));
            }
            // 上一轮追问失败时留下的问题由这次的问题替换，保证会话里不会出现连续两条 user
            else if (_history[_history.Count - 1].Role == "user") _history.RemoveAt(_history.Count - 1);
            _history.Add(new AiMessage("user", text));
            using var xlib = Chat.MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            _txtFollow.Clear();
            StartRequest();
        }

        private void OnFollowKeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends the question; SuppressKeyPress stops the key from going on to the text
            // box.
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            OnFollowUp(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on the worker thread. Exchange returns the previous flag value, so only the first
        /// delta since the last flush posts FlushStream. Later deltas just append and are picked up
        /// by that same flush; for example, three deltas before the UI runs cost one BeginInvoke.
        /// </summary>
        private void OnStreamDelta(string delta)
        {
            if (string.IsNullOrEmpty(delta)) return;
            if (IsDisposed || !IsHandleCreated) return;
            lock (_stream) { _stream.Append(delta); }
            if (Interlocked.Exchange(ref _pendingFlush, 1) == 1) return;
            try { BeginInvoke(new Action(FlushStream)); } catch { }
        }

        private void FlushStream()
        {
            // The flag is cleared before the buffer is read, so a delta arriving after the read
            // posts a new flush instead of being left unshown.
            Interlocked.Exchange(ref _pendingFlush, 0);
            if (IsDisposed) return;
            string partial;
            lock (_stream) { partial = _stream.ToString(); }
            if (partial.Length == 0) return;
            using var xlib = Chat.MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            // The whole accumulated text is rewritten on each flush. Both "\r\n" and a lone "\n"
            // become Environment.NewLine, and the caret is then moved to the end so the box
            // scrolls to the newest text.
            _txtResult.Text = partial.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            _txtResult.SelectionStart = _txtResult.TextLength;
            _txtResult.ScrollToCaret();
            int sec = (int)(DateTime.UtcNow - _started).TotalSeconds;
            SetStatus("正在生成… " + sec + " 秒 · 已 " + partial.Length + " 字", DialogKit.Accent);
            // While text streams, Cancel reads "停止"; clicking it still cancels and closes the
            // dialog through OnCancel.
            _btnCancel.Text = "停止";
        }

        /// <summary>
        /// The field is swapped to null before Cancel, so a second call finds nothing to cancel;
        /// any exception from Cancel or Stop is ignored.
        /// </summary>
        private void CancelRequest()
        {
            CancellationTokenSource cts = _cts;
            _cts = null;
            if (cts != null) { try { cts.Cancel(); } catch { } }
            try { _timer.Stop(); } catch { }
        }

        /// <summary>
        /// Updates the status only while a request is in flight and nothing has streamed yet. Once
        /// text arrives, FlushStream owns the status line.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            if (_cts == null) return;
            lock (_stream) { if (_stream.Length > 0) return; }   // 正在出字时由 FlushStream 刷新状态
            if (!string.IsNullOrEmpty(_result)) return;
            int sec = (int)(DateTime.UtcNow - _started).TotalSeconds;
            _lblStatus.Text = "正在连接…（" + sec + " 秒）";
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke from the worker. A failure shows the error and
        /// offers retry (and follow-up, if a conversation exists). A success shows the final text
        /// and enables every action.
        /// </summary>
        private void OnRequestDone(AiResult r)
        {
            if (IsDisposed) return;
            _cts = null;
            try { _timer.Stop(); } catch { }
            using var xlib = Chat.MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            if (r == null || !r.Ok)
            {
                // 失败的那轮追问留在会话里，重试时重新发送；再次追问时由 OnFollowUp 替换它
                SetStatus("失败：" + (r != null ? r.Error : "未知错误"), Color.Firebrick);
                _btnRetry.Enabled = true; _btnRetry.Visible = true;
                _btnCancel.Text = "关闭";
                if (_txtResult.TextLength == 0) _txtResult.Text = "";
                // 已有上下文时仍允许继续追问
                if (_history.Count > 0)
                {
                    _txtFollow.Visible = true; _btnSend.Visible = true; _btnSend.Enabled = true;
                    _lblFollow.Visible = _txtFollow.TextLength == 0;
                    _lblFollow.BringToFront();
                }
                return;
            }
            _result = r.Content;
            if (_history.Count > 0)
            {
                // The answer is added only when the last message is not already an assistant
                // reply. For example, [system, user, assistant, user] gets the new assistant
                // message appended.
                var hasAssistant = _history.Count > 0 && _history[_history.Count - 1].Role == "assistant";
                if (!hasAssistant) _history.Add(new AiMessage("assistant", r.Content));
            }
            // The final content replaces the streamed text; for a chunk merge, this is the first
            // time the merged answer appears.
            _txtResult.Text = r.Content.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            _txtResult.SelectionStart = 0; _txtResult.SelectionLength = 0;
            // ElapsedMs 2345 shows as "2.3" seconds; the character count is the content length.
            SetStatus("已完成 · 用时 " + (r.ElapsedMs / 1000.0).ToString("0.0") + " 秒 · " + r.Content.Length + " 字" + UsageSuffix(r), Color.FromArgb(46, 125, 50));
            _btnInsert.ForeColor = Color.White;
            _btnInsert.Visible = true;
            _btnInsert.Enabled = true;
            _btnRetry.Enabled = true; _btnRetry.Visible = true;
            _btnCopy.Enabled = true; _btnCopy.Visible = true;
            // Diffing needs a non-blank source to compare against.
            bool canDiff = !string.IsNullOrWhiteSpace(_source) && _source.Trim().Length > 0;
            _btnDiff.Visible = canDiff; _btnDiff.Enabled = canDiff; _btnDiff.Text = "逐段对比";
            _diffMode = false; _segments = null; _txtResult.Visible = true; _lstDiff.Visible = false;
            _btnCancel.Text = "关闭";
            _txtFollow.Visible = true; _btnSend.Visible = true; _btnSend.Enabled = true;
            _lblFollow.Visible = _txtFollow.TextLength == 0;
            _lblFollow.BringToFront();
        }

        private void SetStatus(string text, Color color)
        {
            _lblStatus.Text = text;
            _lblStatus.ForeColor = color;
        }

        /// <summary>
        /// A token count of zero or less adds nothing; 1500 adds " · 1500 tokens".
        /// </summary>
        private static string UsageSuffix(AiResult r)
        {
            int total = r.TotalTokens;
            if (total <= 0) return "";
            return " · " + total + " tokens";
        }

        /// <summary>
        /// Before any follow-up the history is empty, so retry reruns the original request. After a
        /// failed follow-up the last message is the user question, so the same question is sent
        /// again.
        /// </summary>
        private void OnRetry(object sender, EventArgs e)
        {
            // 追问模式下重新生成最后一问的回答：去掉旧回答，新回答在完成时补回会话
            if (_history.Count > 0 && _history[_history.Count - 1].Role == "assistant") _history.RemoveAt(_history.Count - 1);
            StartRequest();
        }

        /// <summary>
        /// In diff mode, the result becomes the composition of accepted segments, but an empty
        /// composition keeps the full result. Setting DialogResult closes the modal dialog, and the
        /// caller then reads ResultMarkdown.
        /// </summary>
        private void OnInsert(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_result)) return;
            if (_diffMode && _segments != null)
            {
                string composed = AiDiff.Compose(_segments);
                if (!string.IsNullOrEmpty(composed)) _result = composed;
            }
            CancelRequest();
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Always copies the full _result, even in diff mode. A busy clipboard throws, which is
        /// reported in the status line.
        /// </summary>
        private void OnCopy(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_result)) return;
            try
            {
                Clipboard.SetText(_result);
                _btnCopy.Text = "已复制";
            }
            catch
            {
                SetStatus("复制失败：剪贴板被占用，请稍后重试", Color.Firebrick);
            }
        }

        private void OnCancel(object sender, EventArgs e)
        {
            CancelRequest();
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Each entry into the diff view recomputes the segments, so unchecked choices from an
        /// earlier visit are not kept. When nothing changed, the dialog stays in the full view.
        /// </summary>
        private void OnToggleDiff(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_result)) return;
            using var xlib = Chat.MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            if (!_diffMode)
            {
                // 进入对比视图时按原文与结果重新分段
                _segments = AiDiff.Compute(_source, _result);
                if (AiDiff.ChangeCount(_segments) == 0)
                { SetStatus("与原内容完全一致，无需逐段确认", DialogKit.TextGray); return; }
                FillDiffList();
                _diffMode = true;
            }
            else _diffMode = false;
            ApplyDiffView();
        }

        /// <summary>
        /// Counts only changed segments. With five segments, two of them unchanged and one of the
        /// three changes unchecked, the status reads "2 / 3".
        /// </summary>
        private void ApplyDiffView()
        {
            _txtResult.Visible = !_diffMode;
            _lstDiff.Visible = _diffMode;
            _btnDiff.Text = _diffMode ? "看完整结果" : "逐段对比";
            if (_diffMode)
            {
                int accepted = 0, total = 0;
                foreach (DiffSegment s in _segments) if (s.Kind != DiffKind.Keep)
                { total++; if (s.Accepted) accepted++; }
                SetStatus("逐段确认：已采纳 " + accepted + " / " + total + " 处改动，可勾选取消", Color.FromArgb(46, 125, 50));
            }
        }

        /// <summary>
        /// Unchanged rows are always added checked, and changed rows follow their Accepted flag;
        /// BeginUpdate avoids a repaint for each item.
        /// </summary>
        private void FillDiffList()
        {
            _lstDiff.BeginUpdate();
            try
            {
                _lstDiff.Items.Clear();
                foreach (DiffSegment s in _segments)
                    _lstDiff.Items.Add(DescribeSegment(s), s.Kind == DiffKind.Keep || s.Accepted);
            }
            finally { _lstDiff.EndUpdate(); }
        }

        /// <summary>
        /// Uses the revised text when present, otherwise the original, flattened to one line. Text
        /// over 120 characters is cut to 117 plus "…". The prefixes are three spaces for unchanged,
        /// full-width + for added, full-width − for removed, and ± for any other kind.
        /// </summary>
        private static string DescribeSegment(DiffSegment seg)
        {
            string text = (seg.Revised ?? seg.Original ?? "").Replace("\r", "").Replace("\n", " ");
            if (text.Length > 120) text = text.Substring(0, 117) + "…";
            switch (seg.Kind)
            {
                case DiffKind.Keep: return "   " + text;
                case DiffKind.Added: return "＋ " + text;
                case DiffKind.Removed: return "－ " + text;
                default: return "± " + text;
            }
        }

        /// <summary>
        /// Ignores events when no segments exist or the index is out of range. The segment's
        /// Accepted flag is updated here, before the list commits the new check state.
        /// </summary>
        private void OnDiffItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (_segments == null || e.Index < 0 || e.Index >= _segments.Count) return;
            DiffSegment seg = _segments[e.Index];
            if (seg.Kind == DiffKind.Keep) { e.NewValue = CheckState.Checked; return; }   // 原文保留不可取消
            seg.Accepted = e.NewValue == CheckState.Checked;
            // ItemCheck 内不能直接改另一个控件的布局，延后到消息循环
            BeginInvoke(new Action(ApplyDiffView));
        }
    }
}
