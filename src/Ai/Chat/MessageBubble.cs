/*
 * Shows one chat message as a self-painted card that wraps a read-only RichTextBox, with colours,
 * padding and fonts chosen by BubbleRole. Text arrives in one of two ways. SetText stores the
 * whole text and marks it dirty. AppendText writes each streamed delta straight into the box in
 * plain body style. The owner calls MeasureHeight with the chat width. That call picks the bubble
 * width, runs RenderMarkdown again when the text is dirty or the usable width has changed, and
 * returns the height; a resize then lets SyncRtb place the text box, copy label and action button.
 * Widths, line height, content height, copy-button size and derived fonts are cached in fields and
 * cleared by the calls that make them stale.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    /// <summary>
    /// 消息气泡 —— 对话的显示单元。文本由内嵌的只读 RichTextBox 按 Markdown 子集排版
    /// （粗体/斜体、删除线、反引号代码、链接、标题、列表、引用、表格、分隔线、代码块），
    /// 气泡卡片（圆角底与边框）画在 OnPaint 里。用户/助手气泡带复制按钮；
    /// 工具气泡为白底、无圆角卡片。
    /// </summary>
    public sealed class MessageBubble : Panel
    {
        private readonly BubbleRole _role;
        private readonly Color _bubbleBack;
        /// <summary>
        /// Full source text. The copy label copies this string, not the rendered box text, so
        /// Markdown markers and link targets are kept.
        /// </summary>
        private string _text = "";
        /// <summary>
        /// True until RenderMarkdown has laid out the current _text. It starts true, so the first
        /// MeasureHeight always renders.
        /// </summary>
        private bool _dirty = true;

        private readonly WheelForwardBox _rtb = new WheelForwardBox();
        private readonly Label _btnCopy = new Label();
        private readonly Button _btnAction = new Button();

        private readonly bool _hasCopy;

        // 复制按钮的文本与反馈文本。
        private const string CopyText = "复制";
        private const string CopiedText = "已复制";
        private const string CopyFailText = "复制失败";
        private const int CopyButtonW = 48;
        private const int CopyButtonH = 16;
        /// <summary>
        /// Restarted on every copy attempt. Its Tick restores the label, so feedback stays for 1.6
        /// seconds after the last click.
        /// </summary>
        private readonly Timer _copyTimer = new Timer { Interval = 1600 };
        /// <summary>
        /// Fonts made by Styled and HeadingFont, keyed by string. They belong to this bubble and
        /// are released in Dispose.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Font> _fontCache
            = new System.Collections.Generic.Dictionary<string, Font>();
        /// <summary>
        /// Copy-button size cache. It is valid only while _copySizeValid is set and the DPI key
        /// matches; OnDpiChangedAfterParent clears the flag.
        /// </summary>
        private Size _copySize;
        private int _copySizeDpi;
        private bool _copySizeValid;
        private string _actionText;
        private Action _action;
        /// <summary>
        /// True only when SetAction received both non-empty text and a handler. It gates the
        /// button's visibility, its placement and the width that ActionWidth takes from the text
        /// box.
        /// </summary>
        private bool _actionOn;
        /// <summary>
        /// Usable text width used by the last RenderMarkdown. MeasureHeight renders again when the
        /// new width differs, and SetText sets this to zero to force that.
        /// </summary>
        private int _lastWidth;
        /// <summary>
        /// Height of the laid-out content inside the text box. MeasureRtb sets it after each full
        /// render and after each streamed append.
        /// </summary>
        private int _contentHeight;
        private int _lineHeight;           // 首次探针得到的行高
        private bool _streaming;           // 流式期间气泡宽度取上限，不按内容测宽
        private string _widthText;         // 内容宽度缓存对应的文本
        private int _widthValue;           // _widthText 的测量结果
        private Font _codeFont;

        public MessageBubble(BubbleRole role)
        {
            _role = role;
            _bubbleBack = BackColorFor(role);
            // Owner-drawn, double-buffered painting. ResizeRedraw repaints the whole card on every
            // resize so the rounded corners follow the new size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Font = FontBase;
            TabStop = false;

            // —— 文本区：只读 RichTextBox，底色与气泡一致，不显示边框与滚动条。
            _rtb.ReadOnly = true;
            _rtb.BorderStyle = BorderStyle.None;   // 边框由 OnPaint 自绘圆角卡片
            _rtb.ScrollBars = RichTextBoxScrollBars.None;
            _rtb.WordWrap = true;
            _rtb.DetectUrls = false;
            _rtb.TabStop = false;
            _rtb.ShortcutsEnabled = false;
            _rtb.BackColor = _bubbleBack;
            _rtb.ForeColor = TextColor;
            _rtb.Font = FontBase;
            // The text box covers most of the bubble, so hover must be caught on the box as well
            // as on the panel.
            _rtb.MouseEnter += delegate { ShowCopy(); };
            _rtb.MouseLeave += delegate { HideCopyIfOutside(); };
            Controls.Add(_rtb);

            // —— 复制按钮：仅用户消息与助手回复；点击即复制完整源文本，
            // 成功/失败在按钮处短暂显示后复原。
            _hasCopy = role == BubbleRole.User || role == BubbleRole.Assistant;
            // Only user and assistant bubbles get the copy label. For the other roles, CopyBarH is
            // zero and ShowCopy returns at once.
            if (_hasCopy)
            {
                _btnCopy.Text = CopyText;
                _btnCopy.Font = DialogKit.FontSmall;
                _btnCopy.BackColor = _bubbleBack;
                _btnCopy.ForeColor = CopyForeColor;
                _btnCopy.TextAlign = ContentAlignment.MiddleCenter;
                _btnCopy.AutoSize = false;
                _btnCopy.Cursor = Cursors.Hand;
                _btnCopy.TabStop = false;
                _btnCopy.Visible = false;
                _btnCopy.Click += delegate { CopySource(); };
                _btnCopy.MouseLeave += delegate { HideCopyIfOutside(); };
                // The timer stops itself on the first Tick, so each copy gives exactly one reset
                // of text and colour.
                _copyTimer.Tick += delegate { _copyTimer.Stop(); _btnCopy.Text = CopyText; _btnCopy.ForeColor = CopyForeColor; };
                Controls.Add(_btnCopy);
            }

            // 回复级操作按钮（如「撤销」）
            _btnAction.Font = DialogKit.FontSmall;
            _btnAction.FlatStyle = FlatStyle.Flat;
            _btnAction.FlatAppearance.BorderSize = 0;
            _btnAction.BackColor = Color.White;
            _btnAction.FlatAppearance.MouseOverBackColor = DialogKit.ChatHoverBack;
            _btnAction.FlatAppearance.MouseDownBackColor = Color.FromArgb(236, 224, 246);
            _btnAction.ForeColor = DialogKit.Accent;
            _btnAction.Cursor = Cursors.Hand;
            _btnAction.TabStop = false;
            _btnAction.Visible = false;
            // A click does nothing while no handler is set. SetAction also hides the button in
            // that case.
            _btnAction.Click += delegate { if (_action != null) _action(); };
            Controls.Add(_btnAction);

            MouseEnter += delegate { ShowCopy(); };
            MouseLeave += delegate { HideCopyIfOutside(); };
        }

        private Color CopyForeColor
        {
            // The user bubble has a coloured background, so its copy label uses its own light
            // colour; every other role uses the shared grey text colour.
            get { return _role == BubbleRole.User
                ? Color.FromArgb(233, 214, 245) : DialogKit.TextGray; }
        }

        private void ShowCopy()
        {
            // Returns when the label is already shown, so repeated enter events do not set Visible
            // again.
            if (!_hasCopy || _btnCopy.Visible) return;
            _btnCopy.Visible = true;
        }

        // 指针离开文本区或气泡时，仅当确已移出气泡才隐藏复制按钮。
        private void HideCopyIfOutside()
        {
            if (!_hasCopy || !_btnCopy.Visible) return;
            // MouseLeave also fires when the pointer moves from the panel onto a child such as the
            // text box or the copy label. The real cursor position therefore decides whether to
            // hide.
            if (ClientRectangle.Contains(PointToClient(Cursor.Position))) return;   // 仍在气泡内（移上按钮等）
            _btnCopy.Visible = false;
        }

        public void SetAction(string text, Action onClick)
        {
            // Null or empty text, or a null handler, hides the button. SyncRtb runs at once so the
            // text box gains or loses ActionWidth. The next MeasureHeight then sees a different
            // usable width and renders again.
            _actionText = text;
            _action = onClick;
            _actionOn = !string.IsNullOrEmpty(text) && onClick != null;
            _btnAction.Text = _actionOn ? text : "";
            _btnAction.Visible = _actionOn;
            SyncRtb();
            Invalidate();
        }

        public BubbleRole Role { get { return _role; } }
        /// <summary>当前气泡显示的源文本。</summary>
        public string Content { get { return _text; } }

        // 内边距按工具/文本类型分档。
        private int PadH { get { return DialogKit.Px(this, _role == BubbleRole.Tool ? 10 : 12); } }
        private int PadV { get { return DialogKit.Px(this, _role == BubbleRole.Tool ? 3 : 8); } }

        private int CopyBarH
        {
            get
            {
                if (!_hasCopy) return 0;
                // The bar is the button height plus a scaled 4-pixel gap under the text. Bubbles
                // without a copy label reserve nothing.
                return CopyButtonSize().Height + DialogKit.Px(this, 4);
            }
        }

        // 复制按钮尺寸按最长的反馈文本测量；仅在 DPI 变化时重算。
        private Size CopyButtonSize()
        {
            // Px(this, 96) is used only as a key that changes when the scaling changes.
            int dpi = DialogKit.Px(this, 96);
            if (_copySizeValid && _copySizeDpi == dpi) return _copySize;
            int textWidth = TextRenderer.MeasureText(CopyFailText, _btnCopy.Font).Width;
            // Width is at least a scaled 48, and at least the feedback text plus a scaled 24.
            // Height is at least a scaled 16, and at least the font height plus a scaled 4.
            int w = Math.Max(DialogKit.Px(this, CopyButtonW), textWidth + DialogKit.Px(this, 24));
            int h = Math.Max(DialogKit.Px(this, CopyButtonH), _btnCopy.Font.Height + DialogKit.Px(this, 4));
            _copySize = new Size(w, h);
            _copySizeDpi = dpi;
            _copySizeValid = true;
            return _copySize;
        }

        private Font FontBase
        {
            get { return _role == BubbleRole.Tool
                ? DialogKit.FontBase          // 工具气泡
                : DialogKit.FontChat; }       // 用户/助手/错误气泡
        }
        private Color TextColor { get { return ForeColorFor(_role); } }
        // 代码块底 / 行内代码底 / 表格表头底：用户气泡用深紫，其余用中性浅灰。
        private Color CodeBack
        {
            get { return _role == BubbleRole.User
                ? Color.FromArgb(92, 20, 132)
                : Color.FromArgb(232, 232, 238); }
        }
        private Color InlineCodeBack
        {
            get { return _role == BubbleRole.User
                ? Color.FromArgb(92, 20, 132)
                : Color.FromArgb(228, 228, 234); }
        }
        private Color TableHeadBack
        {
            get { return _role == BubbleRole.User
                ? Color.FromArgb(92, 20, 132)
                : Color.FromArgb(236, 236, 241); }
        }
        private Color LinkColor
        {
            get { return _role == BubbleRole.User
                ? Color.FromArgb(240, 226, 248)   // 用户气泡：浅色链接
                : Color.FromArgb(26, 108, 200); }  // 其他气泡：蓝色链接
        }
        private Color DividerColor
        {
            get { return _role == BubbleRole.User
                ? Color.FromArgb(216, 190, 235) : Color.FromArgb(200, 200, 206); }
        }

        /// <summary>非流式写入完整文本（会话恢复、流结束后的最终排版）。</summary>
        public void SetText(string text)
        {
            _text = text ?? "";
            _dirty = true;
            _streaming = false;
            _lastWidth = 0;
            _widthValue = 0;
        }

        /// <summary>
        /// 流式追加：增量以正文样式直接附加到文本区末尾，不做 Markdown 重排；
        /// 最终排版在流结束后由 SetText 触发。
        /// </summary>
        public void AppendText(string delta)
        {
            // An empty delta returns before anything changes, so it does not switch the bubble
            // into streaming mode.
            if (string.IsNullOrEmpty(delta)) return;
            using var xlib = MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            _streaming = true;
            _text += delta;
            // Clears the cached content width. While streaming, BubbleWidth uses the cap and does
            // not read this cache.
            _widthValue = 0;
            EnsureHandle();
            // The insertion point moves to the end and takes body font, text colour and bubble
            // background. Without this, the delta would inherit the style left by the previous
            // run, such as a code background.
            _rtb.SelectionStart = _rtb.TextLength;
            _rtb.SelectionLength = 0;
            _rtb.SelectionFont = FontBase;
            _rtb.SelectionColor = TextColor;
            _rtb.SelectionBackColor = _bubbleBack;
            _rtb.AppendText(delta);
            // Marking the text clean stops MeasureHeight from redoing the streamed text as
            // Markdown. It renders again only if the usable width changes; the final layout comes
            // from SetText.
            _dirty = false;
            // Content height is measured again after every delta so the owner can grow the bubble
            // as text arrives.
            _contentHeight = MeasureRtb();
        }

        // 操作按钮占用的宽度（文本区右侧让出）
        private int ActionWidth
        {
            // The action width is the label measured inside a scaled 240×60 box, plus a scaled 10,
            // and never less than a scaled 40. It is zero when no action is set.
            get
            {
                if (!_actionOn || string.IsNullOrEmpty(_actionText)) return 0;
                int textWidth = TextRenderer.MeasureText(_actionText, _btnAction.Font,
                    new Size(DialogKit.Px(this, 240), DialogKit.Px(this, 60))).Width + DialogKit.Px(this, 10);
                return Math.Max(DialogKit.Px(this, 40), textWidth);
            }
        }

        /// <summary>
        /// 按聊天区总宽计算气泡宽度与高度；文本区宽度变化或内容变更时重新排版。
        /// </summary>
        public int MeasureHeight(int totalWidth, out int bubbleWidth)
        {
            // Example, assuming Px leaves values unchanged: a user bubble 300 wide with no action
            // gives a usable width of 300 − 2×12 = 276. The usable width never drops below 40.
            bubbleWidth = BubbleWidth(totalWidth);
            int usableWidth = Math.Max(40, bubbleWidth - PadH * 2 - ActionWidth);
            // Renders only on new text or a changed width, so repeated layout passes at the same
            // width do not rebuild the rich text.
            if (_dirty || usableWidth != _lastWidth)
                RenderMarkdown(usableWidth);
            // The one-line body is the minimum height for a bubble with a single line. It uses the
            // probed line height once one exists, and the font height before that.
            int body = PadV * 2 + CopyBarH + (_lineHeight > 0 ? _lineHeight : FontBase.Height);
            return Math.Max(_contentHeight + PadV * 2 + CopyBarH,
                Math.Max(DialogKit.Px(this, 26), body));
        }

        private void CopySource()
        {
            string text = _text ?? "";
            // Empty text returns silently, so the label shows no success or failure feedback.
            if (text.Length == 0) return;
            try
            {
                // The second argument asks the clipboard to keep the data after the application
                // exits.
                Clipboard.SetDataObject(text, true);
                _btnCopy.Text = CopiedText;
                _btnCopy.ForeColor = _role == BubbleRole.User
                    ? Color.FromArgb(214, 243, 215) : Color.FromArgb(46, 125, 50);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "复制对话内容到剪贴板失败");
                _btnCopy.Text = CopyFailText;
                _btnCopy.ForeColor = Color.FromArgb(176, 42, 42);
            }
            // Stop and then Start restarts the interval, so a second click resets the 1.6-second
            // feedback period.
            _copyTimer.Stop();
            _copyTimer.Start();
        }

        // 气泡宽度：工具气泡占满；错误气泡与流式中的气泡取 92% 上限；
        // 其余按内容宽度收窄，但不超过上限、不窄于复制按钮所需宽度。
        private int BubbleWidth(int totalWidth)
        {
            // The available width never falls below a scaled 160, even when the chat area is
            // narrower.
            int max = Math.Max(DialogKit.Px(this, 160), totalWidth);
            if (_role == BubbleRole.Tool) return max;
            int cap = (int)(max * 0.92);
            // Wide enough for the copy label plus padding on both sides, but never wider than the
            // available width.
            int copyFloor = _hasCopy ? Math.Min(max, CopyButtonSize().Width + PadH * 2) : 0;
            if (_role == BubbleRole.Error) return Math.Max(cap, copyFloor);
            if (_streaming) return Math.Max(cap, copyFloor);
            // Example, with Px unchanged: totalWidth 500 gives max 500 and cap 460. A content
            // width of 300 returns 300. The full-width value for a table returns 460. A tiny
            // content width returns copyFloor.
            return Math.Max(Math.Min(cap, MeasureContentWidth()), copyFloor);
        }

        // 按最宽的一行估算内容宽度（结果按文本缓存）；含分隔线、表格、代码块时直接取满宽。
        private int MeasureContentWidth()
        {
            // Empty text gets a fixed scaled width of 96, and nothing is cached.
            string raw = _text ?? "";
            if (raw.Length == 0) return DialogKit.Px(this, 96);
            // The cache hits only for the very same string instance with a positive value.
            // Appending creates a new string, and SetText and AppendText also zero _widthValue.
            if (ReferenceEquals(_widthText, raw) && _widthValue > 0) return _widthValue;
            _widthText = raw;
            int widest = 0;
            // Line endings are normalised so that CRLF text splits into the same lines as LF text.
            string[] lines = raw.Replace("\r\n", "\n").Split('\n');
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            foreach (string line in lines)
            {
                if (line.Length == 0) continue;
                string t = line.TrimStart();
                // Any trimmed line starting with a divider, pipe or fence prefix makes the whole
                // bubble take the cap. This includes lines that only begin with three asterisks.
                if (t.StartsWith("---", StringComparison.Ordinal)
                 || t.StartsWith("***", StringComparison.Ordinal)
                 || t.StartsWith("|", StringComparison.Ordinal)
                 || t.StartsWith("```", StringComparison.Ordinal))
                {
                    // int.MaxValue / 4 is a very large value. BubbleWidth's Math.Min always
                    // replaces it with the cap.
                    _widthValue = int.MaxValue / 4; return _widthValue;
                }
                // The stripped text only decides whether a line has visible text. The width itself
                // comes from MeasureLine on the untrimmed line.
                string stripped = StripForMeasure(t);
                if (stripped.Length == 0) continue;
                int w = MeasureLine(line, flags);
                if (w > widest) widest = w;
            }
            // Example, with Px unchanged: a widest line of 200 gives 200 + 2×12 + 8 = 232. If no
            // line gets a positive width, a scaled 96 is used.
            _widthValue = widest <= 0
                ? DialogKit.Px(this, 96)
                : widest + PadH * 2 + DialogKit.Px(this, 8);
            return _widthValue;
        }

        /// <summary>去掉行首块标记与行内标记，得到可见文本；没有可见文本的行不参与测宽。</summary>
        private static string StripForMeasure(string line)
        {
            // Example: "## - item" loses "## " here and "- " on the next line, which leaves
            // "item". An ordered prefix like "12. " is removed the same way.
            string s = (line ?? "").TrimStart('#', '>', ' ').TrimStart();
            if (s.Length > 1 && (s[0] == '-' || s[0] == '*' || s[0] == '+') && s[1] == ' ') s = s.Substring(2);
            int i = 0;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            if (i > 0 && i + 1 < s.Length && s[i] == '.' && s[i + 1] == ' ') s = s.Substring(i + 2);
            var sb = new System.Text.StringBuilder();
            // Joining the runs' text drops the inline markers and link targets, so "[a](b)" counts
            // only as "a".
            foreach (Run r in ParseInline(s)) sb.Append(r.Text);
            return sb.ToString().Trim();
        }

        // 按 AppendLine 的排版测一行：标题字体、引用与列表的缩进和前缀、粗体/斜体与行内代码的字体。
        private int MeasureLine(string line, TextFormatFlags flags)
        {
            // Mirrors the branch order of AppendLine so the width estimate matches what is
            // rendered. A heading needs one to six '#' characters followed by a space.
            string t = line.TrimStart(), bullet = null, body;
            Font font = FontBase;
            int indent = 0, depth, level = 0;
            while (level < t.Length && t[level] == '#') level++;
            if (level > 0 && level <= 6 && level < t.Length && t[level] == ' ')
            { font = HeadingFont(level); body = t.Substring(level).Trim(); }
            else if (t.StartsWith("> ", StringComparison.Ordinal))
            { indent = DialogKit.Px(this, 8); bullet = "│ "; body = t.Substring(2); }
            else if (TryList(line, out bullet, out body, out depth))
                indent = DialogKit.Px(this, 10) + depth * DialogKit.Px(this, 12);
            else body = line;
            Size box = new Size(DialogKit.Px(this, 4000), DialogKit.Px(this, 400));
            // The bullet or quote bar is measured in the line's font and added after the indent.
            int w = indent + (bullet == null ? 0 : TextRenderer.MeasureText(bullet, font, box, flags).Width);
            foreach (Run r in ParseInline(body))
            {
                FontStyle style = (r.Bold ? FontStyle.Bold : FontStyle.Regular) | (r.Italic ? FontStyle.Italic : FontStyle.Regular);
                // Code runs are measured with one space on each side, as AppendInline renders
                // them, and in the code font.
                w += TextRenderer.MeasureText(r.Code ? " " + r.Text + " " : r.Text, r.Code ? CodeFont : Styled(font, style), box, flags).Width;
            }
            return w;
        }

        /// <summary>
        /// Selection, formatting and position calls run against the native control, so its handle
        /// is created first. Any exception from this is swallowed.
        /// </summary>
        private void EnsureHandle() { try { if (!_rtb.IsHandleCreated) _rtb.CreateControl(); } catch { } }

        // —— Markdown 排版：标题 # / 列表 - * + 1. / 任务框 [ ] [x] / 引用 > / 分隔线 --- /
        // 代码块 ``` / 表格 / 行内 ** __ * _ ` ~~ [文本](地址)
        private void RenderMarkdown(int textWidth)
        {
            // The width and clean flag are recorded first, so a failure while rendering does not
            // cause MeasureHeight to retry at the same width.
            _lastWidth = textWidth;
            _dirty = false;
            EnsureHandle();
            _rtb.SuspendLayout();
            try
            {
                _rtb.Clear();
                // The box width is set before any text goes in, so word wrap and the positions
                // MeasureRtb reads match the bubble.
                _rtb.Width = Math.Max(40, textWidth);
                // The probe writes into the cleared box and clears it again afterwards. It must
                // therefore run before any content is appended, and it runs once per bubble.
                if (_lineHeight <= 0) _lineHeight = ProbeLineHeight();
                // Example: "a\r\nb\n\n" becomes "a\nb", which is two lines. Trailing newlines add
                // no empty paragraphs at the bottom.
                string[] lines = (_text ?? "").Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                bool inCode = false;
                var code = new System.Collections.Generic.List<string>();
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i] ?? "";
                    string t = line.TrimStart();
                    // Fence lines are never shown, nor is any language tag after the backticks.
                    // The first fence starts collecting lines; the next one flushes them as a
                    // block.
                    if (t.StartsWith("```", StringComparison.Ordinal))
                    {
                        if (inCode)
                        {
                            AppendCode(code);
                            code.Clear();
                            inCode = false;
                        }
                        else
                        {
                            inCode = true;
                        }
                    }
                    else if (inCode)
                    {
                        code.Add(line);
                    }
                    else if (IsTableRow(t) && i + 1 < lines.Length && IsTableSeparator(lines[i + 1]))
                    {
                        // A table starts only at a pipe line that has a separator row below it.
                        // AppendTable returns the last index it used, and the loop's i++ continues
                        // after the table.
                        i = AppendTable(lines, i);
                    }
                    else
                    {
                        AppendLine(line);
                    }
                }
                // An unclosed fence still shows its collected lines as code at the end. An
                // unclosed fence with nothing after it adds nothing.
                if (inCode && code.Count > 0) AppendCode(code);
                // Puts the caret back at the start so the box shows its first line.
                _rtb.SelectionStart = 0;
                _rtb.SelectionLength = 0;
            }
            finally
            {
                _rtb.ResumeLayout();
            }
            // The content height is taken after ResumeLayout, so it reflects the finished layout.
            _contentHeight = MeasureRtb();
        }

        private void AppendLine(string line)
        {
            string t = line.TrimStart();

            if (t.Length == 0)
            {
                // A blank or whitespace-only line becomes an empty paragraph in body font, which
                // keeps the author's paragraph gaps.
                Append("\n", FontBase, TextColor, null, 0);
                return;
            }
            // Only these exact three-character forms, after leading whitespace, become a divider.
            // A longer run such as "-----" falls through and ends as a plain paragraph.
            if (t == "---" || t == "***" || t == "___")
            {
                Append("──────────────\n", DialogKit.FontSmall, DividerColor, null, 0);
                return;
            }
            string bullet, body;
            int depth;
            if (t[0] == '#')
            {
                int level = 0;
                while (level < t.Length && t[level] == '#') level++;
                // "#tag" with no space, or seven or more '#' characters, fails this test and falls
                // through to the later checks.
                if (level <= 6 && level < t.Length && t[level] == ' ')
                {
                    AppendInline(t.Substring(level).Trim(), HeadingFont(level), TextColor, 0, null);
                    Append("\n", FontBase, TextColor, null, 0);
                    return;
                }
            }
            if (t.StartsWith("> ", StringComparison.Ordinal))
            {
                int indent = DialogKit.Px(this, 8);
                // Only "> " with a space counts as a quote. The bar prefix and the quoted text
                // share one grey colour and a scaled indent of 8.
                AppendInline(t.Substring(2), FontBase, Color.FromArgb(107, 107, 114), indent, "│ ");
                // The closing newline carries the same indent, so the whole paragraph stays
                // indented.
                Append("\n", FontBase, TextColor, null, indent);
                return;
            }
            if (TryList(line, out bullet, out body, out depth))
            {
                // Each depth level adds a scaled 12 to a base of 10. Depth 1 indents by Px(10) +
                // Px(12).
                int indent = DialogKit.Px(this, 10) + depth * DialogKit.Px(this, 12);
                AppendInline(body, FontBase, TextColor, indent, bullet);
                Append("\n", FontBase, TextColor, null, indent);
                return;
            }
            if (t.StartsWith("|", StringComparison.Ordinal) && t.EndsWith("|", StringComparison.Ordinal))
            {
                // A pipe line that did not start a table, because no separator follows it, is
                // printed as written in the code font.
                Append(t + "\n", CodeFont, TextColor, null, 0);
                return;
            }
            // The untrimmed line is passed on, so leading spaces in a plain paragraph stay
            // visible.
            AppendInline(line, FontBase, TextColor, 0, null);
            Append("\n", FontBase, TextColor, null, 0);
        }

        private static bool TryList(string line, out string bullet, out string body, out int depth)
        {
            bullet = null; body = null; depth = 0;
            if (string.IsNullOrEmpty(line)) return false;
            string l = line.TrimStart();
            // Depth is the leading whitespace length divided by 2, capped at 2. Each whitespace
            // character counts as one. Example: "    - x" has 4 leading characters, so depth 2 and
            // bullet "▪ ".
            depth = Math.Min(2, (line.Length - l.Length) / 2);
            if (l.Length < 2) return false;
            char c = l[0];
            if ((c == '-' || c == '*' || c == '+') && l[1] == ' ')
            {
                bullet = depth == 0 ? "• " : depth == 1 ? "◦ " : "▪ "; body = l.Substring(2);
                // Task box example: "- [x] done" gives "☑ " and the body "done". Any other
                // character between the brackets gives "☐ ".
                if (body.Length >= 4 && body[0] == '[' && body[2] == ']' && body[3] == ' ')
                {
                    char mark = body[1];
                    bullet = (mark == 'x' || mark == 'X') ? "☑ " : "☐ ";
                    body = body.Substring(4);
                }
                return true;
            }
            int i = 0;
            while (i < l.Length && char.IsDigit(l[i])) i++;
            // Example: "12. step" gives the bullet "12. " and the body "step". "12.step" has no
            // space after the dot and is not a list item.
            if (i > 0 && i + 1 < l.Length && l[i] == '.' && l[i + 1] == ' ')
            {
                bullet = l.Substring(0, i + 1) + " "; body = l.Substring(i + 2); return true;
            }
            return false;
        }

        /// <summary>
        /// Any trimmed line that starts with a pipe and has at least two characters counts as a
        /// row. It does not need a closing pipe.
        /// </summary>
        private static bool IsTableRow(string t) { return t.Length > 1 && t[0] == '|'; }

        /// <summary>GFM 表格分隔行判定：每格由 - 组成，两端可带 :。</summary>
        private static bool IsTableSeparator(string line)
        {
            // Example: "| :--- | ---: |" drops the outer pipes, splits into ":---" and "---:", and
            // both pass. An empty cell, or any character other than a dash between the colons,
            // rejects the line.
            string t = (line ?? "").Trim();
            if (t.Length == 0) return false;
            if (t[0] == '|') t = t.Substring(1);
            if (t.Length > 0 && t[t.Length - 1] == '|') t = t.Substring(0, t.Length - 1);
            foreach (string c in t.Split('|'))
            {
                string s = c.Trim();
                if (s.Length == 0) return false;
                // a and b mark the dash run between optional colons. A lone ":" gives b < a and is
                // rejected.
                int a = s[0] == ':' ? 1 : 0, b = s[s.Length - 1] == ':' ? s.Length - 2 : s.Length - 1;
                if (b < a) return false;
                for (int i = a; i <= b; i++) if (s[i] != '-') return false;
            }
            return true;
        }

        private static string[] SplitCells(string line)
        {
            // Only the outer pipes are removed, so "| a | b |" splits into " a " and " b ". Cells
            // keep their spaces until StripMarkers trims them.
            string t = line.Trim();
            if (t.Length > 0 && t[0] == '|') t = t.Substring(1);
            if (t.Length > 0 && t[t.Length - 1] == '|') t = t.Substring(0, t.Length - 1);
            return t.Split('|');
        }

        /// <summary>去掉单元格中的 ** __ ~~ ` 标记。</summary>
        private static string StripMarkers(string s)
        {
            // Single * or _ markers and link syntax stay in the cell, which is shown as plain
            // text.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("**", "").Replace("__", "").Replace("~~", "").Replace("`", "").Trim();
        }

        // 表格：按各列最宽单元格设置制表位，表头加粗并带浅底；返回表格最后一行的下标。
        private int AppendTable(string[] lines, int start)
        {
            var rows = new System.Collections.Generic.List<string[]>();
            int end = start;
            // Takes every following line that starts with a pipe. Separator lines anywhere in that
            // run are skipped rather than shown.
            while (end < lines.Length && IsTableRow((lines[end] ?? "").TrimStart()))
            {
                if (!IsTableSeparator(lines[end])) rows.Add(SplitCells(lines[end]));
                end++;
            }
            // Returning end − 1 tells RenderMarkdown that every scanned line was used, even when
            // nothing was drawn.
            if (rows.Count == 0) return end - 1;
            int cols = 0;
            foreach (string[] r in rows) if (r.Length > cols) cols = r.Length;
            if (cols == 0) return end - 1;

            Font bodyFont = FontBase;
            Font headFont = Styled(FontBase, FontStyle.Bold);
            int gap = DialogKit.Px(this, 16);
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            int[] widths = new int[cols];
            foreach (string[] r in rows)
            {
                for (int c = 0; c < cols; c++)
                {
                    string cell = StripMarkers(c < r.Length ? r[c] : "");
                    if (cell.Length == 0) continue;
                    // Each column's width is its widest cell in the body font. Empty cells do not
                    // count.
                    int w = TextRenderer.MeasureText(cell, bodyFont, new Size(10000, 1000), flags).Width;
                    if (w > widths[c]) widths[c] = w;
                }
            }
            // Tab stops add up across columns. With widths 50 and 80 and a gap of 16, the stops
            // are 66 and 162.
            int[] tabs = new int[cols];
            int x = 0;
            for (int c = 0; c < cols; c++)
            {
                x += widths[c] + gap;
                tabs[c] = x;
            }
            Color headBack = TableHeadBack;
            for (int r = 0; r < rows.Count; r++)
            {
                var sb = new System.Text.StringBuilder();
                for (int c = 0; c < cols; c++)
                {
                    sb.Append(StripMarkers(c < rows[r].Length ? rows[r][c] : ""));
                    // Cells are joined with tabs, with none after the last cell. Short rows are
                    // padded with empty cells so columns stay aligned.
                    if (c < cols - 1) sb.Append('\t');
                }
                // The first kept row is treated as the header: it is bold and drawn on
                // TableHeadBack. Later rows use body style on the bubble background.
                AppendTableRow(sb.ToString(), r == 0 ? headFont : bodyFont, tabs, TextColor,
                    r == 0 ? (Color?)headBack : null);
            }
            // An empty paragraph after the table separates it from the next block.
            Append("\n", bodyFont, TextColor, null, 0);
            return end - 1;
        }

        private void AppendTableRow(string text, Font font, int[] tabStops, Color color, Color? back)
        {
            EnsureHandle();
            _rtb.SelectionStart = _rtb.TextLength;
            _rtb.SelectionLength = 0;
            _rtb.SelectionFont = font;
            _rtb.SelectionColor = color;
            _rtb.SelectionBackColor = back.HasValue ? back.Value : _bubbleBack;
            _rtb.SelectionIndent = 0;
            // Tab stops apply to the paragraph being appended. Any exception from setting them is
            // swallowed, and the row is still appended.
            try { _rtb.SelectionTabs = tabStops ?? new int[0]; } catch { }
            _rtb.AppendText(text + "\n");
        }

        private void AppendCode(System.Collections.Generic.List<string> lines)
        {
            Font font = CodeFont;
            Color back = CodeBack;
            // Each code line is its own paragraph, indented by a scaled 6 on CodeBack. No inline
            // parsing happens, so Markdown markers inside code stay literal.
            foreach (string line in lines)
                Append(line + "\n", font, TextColor, back, DialogKit.Px(this, 6));
            // An empty body-font paragraph closes the block so the next text does not sit on the
            // code background.
            Append("\n", FontBase, TextColor, null, 0);
        }

        private void AppendInline(string text, Font font, Color color, int indent, string prefix)
        {
            // The prefix, such as a bullet or quote bar, is written in the line's font, colour and
            // indent, and is never parsed as Markdown.
            if (!string.IsNullOrEmpty(prefix))
                Append(prefix, font, color, null, indent);
            foreach (Run r in ParseInline(text ?? ""))
            {
                FontStyle style = FontStyle.Regular;
                if (r.Bold) style |= FontStyle.Bold;
                if (r.Italic) style |= FontStyle.Italic;
                if (r.Link) style |= FontStyle.Underline;
                if (r.Strike) style |= FontStyle.Strikeout;
                // Code runs always use the code font, whatever the line's font, so a code span
                // inside a heading is not enlarged.
                Font f = r.Code ? CodeFont : Styled(font, style);
                Color c = r.Link ? LinkColor : color;
                // One space on each side widens the inline code background past the glyphs.
                string s = r.Code ? " " + r.Text + " " : r.Text;
                Append(s, f, c, r.Code ? (Color?)InlineCodeBack : null, indent);
            }
        }

        private void Append(string text, Font font, Color color, Color? back, int indent)
        {
            // Empty text is skipped, so the single empty run ParseInline returns for an empty line
            // adds nothing.
            if (string.IsNullOrEmpty(text)) return;
            // Each append moves the insertion point to the end and sets font, colour, background
            // and indent before writing. The new text carries exactly these attributes. A null
            // back means the bubble colour, so plain runs blend into the card.
            _rtb.SelectionStart = _rtb.TextLength;
            _rtb.SelectionLength = 0;
            _rtb.SelectionFont = font;
            _rtb.SelectionColor = color;
            _rtb.SelectionBackColor = back.HasValue ? back.Value : _bubbleBack;
            _rtb.SelectionIndent = indent;
            _rtb.AppendText(text);
        }

        // 带样式字体按 名称|字号|样式 缓存。
        private Font Styled(Font baseFont, FontStyle style)
        {
            // Regular style returns the base font itself, and nothing is cached for it.
            if (style == FontStyle.Regular) return baseFont;
            // The key combines name, size and style number, so one bubble builds each styled
            // variant only once.
            string key = baseFont.Name + "|" + baseFont.Size.ToString() + "|" + ((int)style).ToString();
            Font f;
            if (!_fontCache.TryGetValue(key, out f))
            {
                // If creating the styled font fails, the base font is cached in its place, so the
                // failure is not retried.
                try { f = new Font(baseFont, style); }
                catch { f = baseFont; }
                _fontCache[key] = f;
            }
            return f;
        }

        private Font HeadingFont(int level)
        {
            // Levels 1, 2 and 3 add 3.5, 2.5 and 1.5 points; levels 4 to 6 add 0.75. All are bold.
            // The key depends only on the level, because FontBase is fixed by the role.
            float extra = level <= 1 ? 3.5f : level == 2 ? 2.5f : level == 3 ? 1.5f : 0.75f;
            string key = "h" + level.ToString();
            Font f;
            if (!_fontCache.TryGetValue(key, out f))
            {
                try { f = new Font(FontBase.FontFamily, FontBase.Size + extra, FontStyle.Bold); }
                catch { f = DialogKit.FontBold; }
                _fontCache[key] = f;
            }
            return f;
        }

        private Font CodeFont
        {
            get
            {
                if (_codeFont == null)
                {
                    // The code font is created on first use. If that fails, the bubble's body font
                    // is used.
                    try { _codeFont = new Font("Consolas", 9.5f); }
                    catch { _codeFont = FontBase; }
                }
                return _codeFont;
            }
        }

        // 行内解析：`代码`、[文本](地址)、**粗体**/__粗体__、*斜体*/_斜体_、~~删除线~~、&字符引用;
        private static System.Collections.Generic.List<Run> ParseInline(string s)
        {
            // ParseInline scans left to right and tries each marker at the current character in
            // turn. A marker with no valid closing partner stays as literal text. Example: "a
            // **b** [c](u)" gives plain "a ", bold "b", plain " " and link "c". Run text is never
            // parsed again, so markers do not nest.
            var runs = new System.Collections.Generic.List<Run>();
            var buf = new System.Text.StringBuilder();
            // Plain characters collect in buf and are emitted as one unstyled run just before each
            // styled run and at the end.
            Action flush = delegate
            {
                if (buf.Length == 0) return;
                runs.Add(new Run { Text = buf.ToString() });
                buf.Length = 0;
            };
            int i = 0;
            while (i < s.Length)
            {
                char ch = s[i];
                if (ch == '`')
                {
                    int close = s.IndexOf('`', i + 1);
                    // The code span must have content: "``" stays literal because close must be
                    // beyond i + 1.
                    if (close > i + 1)
                    {
                        flush();
                        runs.Add(new Run { Text = s.Substring(i + 1, close - i - 1), Code = true });
                        i = close + 1;
                        continue;
                    }
                }
                if (ch == '[')
                {
                    int rb = s.IndexOf(']', i + 1);
                    // A link needs a non-empty label and "(" right after "]". Only the label
                    // becomes the run; the target in the parentheses is dropped.
                    if (rb > i + 1 && rb + 1 < s.Length && s[rb + 1] == '(')
                    {
                        int rp = s.IndexOf(')', rb + 2);
                        if (rp > rb + 2)
                        {
                            flush();
                            runs.Add(new Run { Text = s.Substring(i + 1, rb - i - 1), Link = true });
                            i = rp + 1;
                            continue;
                        }
                    }
                }
                if (ch == '*' || ch == '_')
                {
                    string dbl = ch == '*' ? "**" : "__";
                    // A double marker is tried first. If it has no closing pair, the single-marker
                    // search below runs from the same position.
                    if (i + 1 < s.Length && s[i + 1] == ch)
                    {
                        int close = s.IndexOf(dbl, i + 2, StringComparison.Ordinal);
                        if (close > i + 2)
                        {
                            flush();
                            runs.Add(new Run { Text = s.Substring(i + 2, close - i - 2), Bold = true });
                            i = close + 2;
                            continue;
                        }
                    }
                    int single = s.IndexOf(ch, i + 1);
                    // If the next occurrence of the same character comes right after it, there is
                    // no italic. The marker is then appended literally and the scan moves on.
                    if (single > i + 1)
                    {
                        flush();
                        runs.Add(new Run { Text = s.Substring(i + 1, single - i - 1), Italic = true });
                        i = single + 1;
                        continue;
                    }
                }
                if (ch == '~' && i + 1 < s.Length && s[i + 1] == '~')
                {
                    int close = s.IndexOf("~~", i + 2, StringComparison.Ordinal);
                    if (close > i + 2)
                    {
                        flush();
                        runs.Add(new Run { Text = s.Substring(i + 2, close - i - 2), Strike = true });
                        i = close + 2;
                        continue;
                    }
                }
                if (ch == '&')
                {
                    int semi = s.IndexOf(';', i + 1);
                    // An entity is tried only when ';' is within 10 characters. If DecodeCharRef
                    // returns null, '&' is kept as a plain character.
                    if (semi > i && semi - i <= 10)
                    {
                        string decoded = NoteMark.Engine.InlineParser.DecodeCharRef(s.Substring(i + 1, semi - i - 1));
                        if (decoded != null)
                        {
                            buf.Append(decoded);
                            i = semi + 1;
                            continue;
                        }
                    }
                }
                buf.Append(ch);
                i++;
            }
            flush();
            // An empty input still returns one empty run, so callers always receive a list with at
            // least one item.
            if (runs.Count == 0) runs.Add(new Run { Text = "" });
            return runs;
        }

        // 用两行探针文本测出文本区的实际行高。
        private int ProbeLineHeight()
        {
            EnsureHandle();
            // The probe writes two lines and takes the Y position of the second line's first
            // character as the line height.
            int height = 0;
            try
            {
                _rtb.SelectionStart = 0;
                _rtb.SelectionLength = 0;
                _rtb.SelectionFont = FontBase;
                _rtb.SelectionColor = TextColor;
                _rtb.SelectionBackColor = _bubbleBack;
                _rtb.AppendText("A\nA");
                _rtb.SelectionStart = 0;
                _rtb.SelectionLength = 0;
                int second = _rtb.GetFirstCharIndexFromLine(1);
                if (second > 0) height = _rtb.GetPositionFromCharIndex(second).Y;
            }
            catch { }
            finally
            {
                // The box is cleared in every case, so the probe text never stays in the bubble.
                try { _rtb.Clear(); } catch { }
            }
            // If the probe fails or finds no height, the font height is used.
            return height <= 0 ? FontBase.Height : height;
        }

        // 文本区内容高度：最后一个字符的位置加一行行高。
        private int MeasureRtb()
        {
            // An empty box reports one line's height, using the probed value when there is one.
            if (_rtb.TextLength == 0)
                return _lineHeight <= 0 ? FontBase.Height : _lineHeight;
            EnsureHandle();
            // The caller's selection is saved and restored in the finally block, so measuring does
            // not move the insertion point used by AppendText.
            int selStart = _rtb.SelectionStart;
            int selLength = _rtb.SelectionLength;
            int height;
            try
            {
                _rtb.SelectionStart = 0;
                _rtb.SelectionLength = 0;
                int last = _rtb.TextLength - 1;
                // The height is the last character's top plus one line. The line height is the gap
                // between the last line and the one before it.
                int lastY = _rtb.GetPositionFromCharIndex(last).Y;
                int lastLine = Math.Max(0, _rtb.GetLineFromCharIndex(last));
                int lineH = 0;
                if (lastLine > 0)
                {
                    int prev = _rtb.GetFirstCharIndexFromLine(lastLine - 1);
                    if (prev >= 0) lineH = lastY - _rtb.GetPositionFromCharIndex(prev).Y;
                }
                // The probed height is the minimum line height, which covers single-line text
                // where no gap can be measured.
                if (lineH < _lineHeight) lineH = _lineHeight;
                // A scaled 2 pixels is added below the last line.
                height = lastY + lineH + DialogKit.Px(this, 2);
            }
            catch
            {
                // If a position call throws, the height is estimated as line height × paragraph
                // count, with at least one line.
                height = (_lineHeight > 0 ? _lineHeight : FontBase.Height) * Math.Max(1, _rtb.Lines.Length);
            }
            finally
            {
                try
                {
                    _rtb.SelectionStart = Math.Min(selStart, _rtb.TextLength);
                    _rtb.SelectionLength = Math.Min(selLength, _rtb.TextLength - _rtb.SelectionStart);
                }
                catch { }
            }
            // The result is never less than one line.
            return Math.Max(_lineHeight > 0 ? _lineHeight : FontBase.Height, height);
        }

        // 按气泡尺寸摆放文本区、复制按钮（右下）与操作按钮（右上）。
        private void SyncRtb()
        {
            int actionWidth = ActionWidth;
            // The text box is inset by the padding, leaves ActionWidth free on the right, and is
            // never narrower than 40.
            int w = Math.Max(40, Width - PadH * 2 - actionWidth);
            // The copy bar is taken from the height so the copy label sits below the text and not
            // over it.
            int h = Math.Max(FontBase.Height, Height - PadV * 2 - CopyBarH);
            Rectangle bounds = new Rectangle(PadH, PadV, w, h);
            // SetBounds is called only when the rectangle changes, which avoids extra layout in
            // the text box.
            if (_rtb.Bounds != bounds)
                _rtb.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            if (_hasCopy)
            {
                Size size = CopyButtonSize();
                // The copy label sits at the bottom right, held inside the padding even when the
                // bubble is very small.
                int x = Math.Max(PadH, Width - PadH - size.Width);
                int y = Math.Max(PadV, Height - PadV - size.Height);
                _btnCopy.SetBounds(x, y, size.Width, size.Height);
            }
            if (_actionOn && actionWidth > 0)
            {
                int actionHeight = Math.Max(DialogKit.Px(this, 16), FontBase.Height + DialogKit.Px(this, 2));
                // The action button sits at the top right, in the space taken from the text box,
                // one scaled pixel above the top padding.
                _btnAction.SetBounds(Width - PadH - actionWidth, PadV - DialogKit.Px(this, 1), actionWidth, actionHeight);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Children are placed again on every resize, which also happens after MeasureHeight's
            // result is applied.
            SyncRtb();
        }

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            // Clears the copy-size cache so CopyButtonSize measures again at the new DPI before
            // SyncRtb uses it.
            _copySizeValid = false;
            SyncRtb();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Tool bubbles are a plain white rectangle with no rounded card or border.
            if (_role == BubbleRole.Tool)
            {
                using (var brush = new SolidBrush(Color.White))
                    g.FillRectangle(brush, ClientRectangle);
                return;
            }
            // The rectangle is one pixel smaller than the client area so the border pen stays
            // inside the control. The corner radius is a scaled 10 for user bubbles and a scaled 8
            // for the rest.
            using (GraphicsPath path = RoundRect(new Rectangle(0, 0, Width - 1, Height - 1),
                DialogKit.Px(this, _role == BubbleRole.User ? 10 : 8)))
            {
                using (var brush = new SolidBrush(_bubbleBack))
                    g.FillPath(brush, path);
                // User bubbles are filled only. Assistant and error bubbles also get a border in
                // their role colour.
                if (_role != BubbleRole.User)
                {
                    using (var pen = new Pen(BorderColorFor(_role)))
                        g.DrawPath(pen, path);
                }
            }
        }

        internal static GraphicsPath RoundRect(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            int d = radius * 2;
            // With a zero or negative radius, or a rectangle no larger than the corner diameter, a
            // plain rectangle is returned.
            if (d <= 0 || rect.Width <= d || rect.Height <= d)
            {
                path.AddRectangle(rect);
                return path;
            }
            // Four quarter arcs go clockwise from the top-left corner; CloseFigure joins them with
            // straight edges.
            path.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
            path.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
            path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
            path.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        private static Color BackColorFor(BubbleRole role)
        {
            // Roles other than User, Tool and Error, such as Assistant, fall to the default white.
            switch (role)
            {
                case BubbleRole.User: return DialogKit.ChatBubbleUser;
                case BubbleRole.Tool: return Color.White;
                case BubbleRole.Error: return Color.FromArgb(253, 236, 236);
                default: return Color.White;
            }
        }

        private static Color BorderColorFor(BubbleRole role)
        {
            // Error bubbles get their own border colour; every other role uses the shared chat
            // border.
            return role == BubbleRole.Error ? Color.FromArgb(240, 201, 201) : DialogKit.ChatBubbleBorder;
        }

        private static Color ForeColorFor(BubbleRole role)
        {
            // Text colour per role. Assistant and any role not listed get the shared dark text
            // colour.
            if (role == BubbleRole.User) return Color.White;
            if (role == BubbleRole.Error) return Color.FromArgb(176, 42, 42);
            if (role == BubbleRole.Tool) return DialogKit.ChatNotice;
            return DialogKit.TextDark;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Fonts in the cache may be the shared DialogKit fonts stored as fallbacks. Those
                // are skipped so other controls can keep using them.
                foreach (Font f in _fontCache.Values)
                {
                    if (f != null && !ReferenceEquals(f, DialogKit.FontBase) && !ReferenceEquals(f, DialogKit.FontBold))
                    {
                        try { f.Dispose(); } catch { }
                    }
                }
                _fontCache.Clear();
                // The code font is released unless it is the shared base font.
                if (_codeFont != null && !ReferenceEquals(_codeFont, DialogKit.FontBase))
                {
                    try { _codeFont.Dispose(); } catch { }
                }
                _codeFont = null;
                try
                {
                    _copyTimer.Stop();
                    _copyTimer.Dispose();
                }
                catch { }
            }
            base.Dispose(disposing);
        }

        private sealed class Run
        {
            /// <summary>
            /// ParseInline sets at most one flag on each run. Plain runs have none.
            /// </summary>
            public string Text;
            public bool Bold;
            public bool Italic;
            public bool Code;
            public bool Link;
            public bool Strike;
        }

        // 文本区把滚轮消息转给外层聊天区滚动。
        private sealed class WheelForwardBox : RichTextBox
        {
            protected override void WndProc(ref Message m)
            {
                // If WheelRelay.TryForward reports that it handled the message, the box's own
                // handling is skipped.
                if (WheelRelay.TryForward(this, ref m)) return;
                base.WndProc(ref m);
            }
        }
    }
}
