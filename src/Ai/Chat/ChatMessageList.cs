/*
 * Shows a chat as message bubbles on a single canvas panel, while this panel's native scrollbar
 * scrolls that canvas. Add and InvalidateLast measure only the last bubble, Relayout re-measures
 * from index 0 but only when canvas width or viewport height changed, and all of them end in
 * LayoutCore, which also syncs AutoScrollMinSize and the canvas bounds. The _inLayout and _pending
 * flags turn nested layout requests into at most one extra pass. Size changes are debounced
 * through a timer before Relayout runs. With no bubbles, the panel paints its own title, subtitle
 * and suggestion chips and handles their hover and click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    /// <summary>
    /// 消息列表：气泡放在一块画布上，画布高度 = 总内容高度，由本列表滚动。
    /// 新增消息只量新加的那一条；整体重排只在宽度或视口高度变化时进行。
    /// AI 流式生成时逐 token 走 InvalidateLast，只补量最后一条消息。
    /// 没有消息时手绘开场提示词。
    /// </summary>
    public sealed class ChatMessageList : Panel {
        readonly List<MessageBubble> _bubbles = new List<MessageBubble>();
        readonly WheelPanel _canvas = new WheelPanel();   // 画布：高度 = 总内容高度，由本列表滚动
        /// <summary>
        /// Debounce timer restarted on each client-size change; it fires only after 80 ms without
        /// another change.
        /// </summary>
        readonly Timer _resizeTimer = new Timer { Interval = 80 };

        bool _inLayout;      // 重入保护：只要在布局里就绝不再发起布局
        bool _pending;       // 布局过程中触发了变化 → 标记，布局收尾后最多再跑一轮（有界）
        int _lastCanvasW;    // 当前这版布局对应的画布宽度 → 没变就直接跳过
        int _lastViewH;      // 当前这版布局对应的视口高度

        public event Action<string> SuggestionClicked;   // 开场提示词被点 → 带壳把文字填进输入框

        public ChatMessageList() {
            // Double buffering with all painting done in WM_PAINT avoids flicker when the
            // hand-drawn empty state is invalidated on each hover change.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            // 打开原生滚动条，让系统自己限定 AutoScrollPosition 的合法范围，拖滚动条也能到头。
            AutoScroll = true;
            TabStop = false;
            _canvas.BackColor = Color.White;
            DialogKit.EnableDoubleBuffer(_canvas);
            Controls.Add(_canvas);
            // The tick stops the timer before relaying out, so a burst of resizes produces a
            // single Relayout.
            _resizeTimer.Tick += (a, b) => { _resizeTimer.Stop(); Relayout(); };
        }

        public int Count { get { return _bubbles.Count; } }

        /// <summary>
        /// These spacings are read through DialogKit.Px on every access rather than cached, so each
        /// layout uses the current result.
        /// </summary>
        int PadH { get { return DialogKit.Px(this, 10); } }
        int PadTop { get { return DialogKit.Px(this, 10); } }
        int PadBottom { get { return DialogKit.Px(this, 8); } }
        int Gap { get { return DialogKit.Px(this, 8); } }

        /// <summary>追加一条消息气泡，只量新加的这一条。</summary>
        public MessageBubble Add(BubbleRole role, string text) {
            MessageBubble b = new MessageBubble(role);
            // Null text becomes an empty string, so measuring never sees null.
            b.SetText(text ?? "");
            _canvas.Controls.Add(b);
            _bubbles.Add(b);
            if (_bubbles.Count == 1) { _chipRects.Clear(); _hotChip = -1; Cursor = Cursors.Default; Invalidate(); }   // 视图从空态切走 → 热区与手型一起清掉
            LayoutCore(_bubbles.Count - 1);    // 只有新加的这一条需要量；其余气泡位置不变
            return b;
        }

        /// <summary>切换会话时丢弃旧状态，避免旧会话的气泡与滚动位置残留到新会话。</summary>
        public void ClearMessages() {
            // The using declaration holds the lock to the end of the method, so control removal,
            // the scroll reset and the canvas resize all run under it.
            using var xlib = MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            // Layout is suspended while the bubbles are removed, so the canvas does not lay itself
            // out once per removed control.
            _canvas.SuspendLayout();
            try {
                foreach (MessageBubble b in _bubbles) {
                    _canvas.Controls.Remove(b);
                    // Bubbles are disposed as well as removed, because this list created them in
                    // Add and nothing else holds them.
                    b.Dispose();
                }
                _bubbles.Clear();
            } finally { _canvas.ResumeLayout(); }
            try { AutoScrollPosition = Point.Empty; } catch { }   // 滚动偏移清零，否则新会话会残留上一个会话被滚过去的位置
            AutoScrollMinSize = Size.Empty;
            // The canvas collapses to zero height at the current canvas width.
            _canvas.SetBounds(0, 0, CanvasWidth(), 0);
            _chipRects.Clear();
            _hotChip = -1;
            // CanvasWidth never returns 0, so these zeros cannot match a real size and a later
            // Relayout is never skipped as unchanged.
            _lastCanvasW = 0;
            _lastViewH = 0;
            Cursor = Cursors.Default;
            Invalidate();
        }

        /// <summary>外部触发整体重排。重入/无变化都会直接跳过，不会形成布局循环。</summary>
        public void Relayout() {
            if (_inLayout) { _pending = true; return; }   // 在布局里：记一笔，外层收尾会复算，绝不重入
            // With no client width there is nothing to measure against; OnHandleCreated and the
            // resize timer call Relayout again later.
            if (ClientSize.Width <= 0) return;
            // The check needs at least one bubble, so with an empty list the canvas is still
            // resized.
            if (_bubbles.Count > 0 && CanvasWidth() == _lastCanvasW && ClientSize.Height == _lastViewH) return;   // 无变化不做 SetBounds
            _inLayout = true;
            try {
                // At most two passes: if the first LayoutCore caused Relayout or InvalidateLast to
                // be called (setting _pending), one more full pass runs; a _pending raised during
                // the second pass is dropped.
                for (int pass = 0; pass < 2; pass++) {
                    _pending = false;
                    LayoutCore(0);
                    if (!_pending) break;
                }
            } finally { _inLayout = false; }
        }

        /// <summary>AI 流式生成时走这里（每个 token 一次）：只补量最后那一条消息，而不是整批重新量尺。</summary>
        public void InvalidateLast() {
            if (_bubbles.Count == 0) return;
            // Inside a running layout this only sets _pending, which Relayout's loop turns into a
            // second pass.
            if (_inLayout) { _pending = true; return; }
            _inLayout = true;
            try { LayoutCore(_bubbles.Count - 1); }
            finally { _inLayout = false; }
        }

        /// <summary>滚到底部；内容没超出视口或已经在底时不做任何事。</summary>
        public void ScrollToBottom() {
            if (_bubbles.Count == 0) return;
            // Example: 1200 px of content in a 500 px viewport gives max 700; AutoScrollPosition.Y
            // is negative when scrolled, so -Y == 700 means the view is already at the bottom.
            int max = Math.Max(0, AutoScrollMinSize.Height - ClientSize.Height);
            if (max <= 0) return;                          // 内容没超出视口
            if (-AutoScrollPosition.Y == max) return;      // 已经在底了：赋值本身也是一条消息
            using var xlib = MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            try { AutoScrollPosition = new Point(0, max); } catch { /* 句柄未就绪等瞬态 */ }
        }

        int CanvasWidth() {
            int w = ClientSize.Width;
            if (!VerticalScroll.Visible) w -= SystemInformation.VerticalScrollBarWidth;   // 滚动条未出现时预留其宽度，出现后内容不再被压窄
            // Never narrower than 160 logical pixels, so bubbles keep a usable width in a very
            // small panel.
            return Math.Max(DialogKit.Px(this, 160), w);
        }

        /// <summary>从 fromIndex 开始依次量高并摆放气泡，之前的气泡位置保持不变；用户气泡在内层宽度里右对齐。
        /// 最后同步滚动范围与画布大小。</summary>
        void LayoutCore(int fromIndex) {
            using var xlib = MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            int cw = CanvasWidth();
            // Bubble width limit: canvas width minus the horizontal padding on both sides, never
            // below 120 logical pixels.
            int innerW = Math.Max(DialogKit.Px(this, 120), cw - PadH * 2);

            int totalH = 0;
            if (_bubbles.Count > 0) {
                // Clamps fromIndex into range, so a start past the end still lays out the last
                // bubble and a negative start lays out everything.
                int i0 = Math.Max(0, Math.Min(fromIndex, _bubbles.Count - 1));
                // When starting mid-list, the first bubble goes just below the previous bubble's
                // current bottom plus the role-based gap, so earlier bubbles never move; this
                // keeps per-token updates cheap.
                int y = i0 == 0 ? PadTop : Math.Max(PadTop, _bubbles[i0 - 1].Bottom + GapBetween(i0 - 1, i0));
                for (int i = i0; i < _bubbles.Count; i++) {
                    if (i > i0) y += GapBetween(i - 1, i);
                    MessageBubble b = _bubbles[i];
                    int w;
                    // MeasureHeight returns the height for innerW and reports the bubble's own
                    // width through w.
                    int h = b.MeasureHeight(innerW, out w);
                    int x = b.Role == BubbleRole.User ? Math.Max(0, innerW - w) : 0;   // 右对齐在内层宽度里做
                    // Example: with innerW 400, a user bubble 250 wide gets x 150 and sits at PadH
                    // + 150, flush with the right padding; other roles start at PadH.
                    b.SetBounds(PadH + x, y, w, h);
                    y += h;
                }
                // totalH is the last bubble's bottom plus the bottom padding; with no bubbles it
                // stays 0.
                totalH = y + PadBottom;
            }

            // AutoScrollPosition.Y is zero or negative, so negating it gives the current scroll
            // offset.
            int oldScroll = Math.Max(0, -AutoScrollPosition.Y);
            int maxScroll = Math.Max(0, totalH - ClientSize.Height);   // 总高度刚变矮（清空/删除）时同步收回，不让滚动位置悬空
            if (oldScroll > maxScroll) oldScroll = maxScroll;
            // Assigning only on change avoids a scroll-range update for every streamed token when
            // the height is unchanged.
            if (AutoScrollMinSize.Height != totalH) AutoScrollMinSize = new Size(0, totalH);
            // Under AutoScroll, child positions are relative to the scrolled origin, so the canvas
            // top sits at minus the offset, keeping the current view in place while the size
            // changes.
            Rectangle cb = new Rectangle(0, -oldScroll, cw, totalH);
            if (_canvas.Bounds != cb) _canvas.SetBounds(cb.X, cb.Y, cb.Width, cb.Height);

            // Records the sizes this layout used, so Relayout can skip a later call with the same
            // sizes.
            _lastCanvasW = cw;
            _lastViewH = ClientSize.Height;
        }

        // ---------------- 空会话的开场提示词：手绘标题 / 说明 / 胶囊按钮，只在画布空着时出现 ----------------
        static readonly string[] Suggestions = { "整理这一页", "生成本页摘要", "润色选中内容" };

        /// <summary>画布上的滚轮消息交给 WheelRelay 转发。</summary>
        sealed class WheelPanel : Panel {
            /// <summary>
            /// WheelRelay gets the first chance at each message; if it reports the message handled,
            /// the canvas does not process it.
            /// </summary>
            protected override void WndProc(ref Message m) {
                if (WheelRelay.TryForward(this, ref m)) return;
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Chip hit rectangles in client coordinates, rebuilt on each empty-state paint, in the
        /// same order as Suggestions.
        /// </summary>
        readonly List<Rectangle> _chipRects = new List<Rectangle>();
        /// <summary>
        /// Index of the chip under the mouse, or -1 for none.
        /// </summary>
        int _hotChip = -1;

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // With no bubbles the canvas has zero height, so this drawing on the panel's own
            // surface is what shows.
            if (_bubbles.Count == 0) PaintEmptyState(e.Graphics);
        }

        /// <summary>对话框的空态：标题、说明和按内容定宽的胶囊提示词，悬停的胶囊高亮。</summary>
        void PaintEmptyState(Graphics g) {
            int w = ClientSize.Width, h = ClientSize.Height;
            if (w <= 0 || h <= 0) return;
            // The rectangles exist only after a paint, so hover and click can hit chips only once
            // the empty state has been drawn.
            _chipRects.Clear();
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Font titleF = DialogKit.FontSection, subF = DialogKit.FontBase, chipF = DialogKit.FontBase;
            int chipH = DialogKit.Px(this, 28), gap = DialogKit.Px(this, 8), pad = DialogKit.Px(this, 12);
            int innerW = Math.Max(DialogKit.Px(this, 80), w - pad * 2);

            // 先按文字量出每枚胶囊的宽，再自动折成多行，避免固定宽度在窄窗或高 DPI 下裁切中文按钮。
            int[] widths = new int[Suggestions.Length];
            for (int i = 0; i < Suggestions.Length; i++)
                widths[i] = TextRenderer.MeasureText(Suggestions[i], chipF).Width + DialogKit.Px(this, 26);
            List<List<int>> rows = new List<List<int>>();
            List<int> cur = new List<int>();
            int curW = 0;
            for (int i = 0; i < widths.Length; i++) {
                // Greedy wrap: a chip starts a new row when the gap plus its width would push the
                // row past innerW; the first chip of a row is always placed, even if it alone is
                // wider than innerW.
                if (cur.Count > 0 && curW + gap + widths[i] > innerW) { rows.Add(cur); cur = new List<int>(); curW = 0; }
                curW += (cur.Count > 0 ? gap : 0) + widths[i];
                cur.Add(i);
            }
            if (cur.Count > 0) rows.Add(cur);

            int titleH = TextRenderer.MeasureText("问点什么", titleF).Height;
            int subH = TextRenderer.MeasureText(g, "可以让 AI 整理当前页、回答问题，或改写选中的内容",
                subF, new Size(innerW, 2000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            // Height of the whole block: title, 6 px, subtitle, 16 px, then the chip rows with a
            // gap between rows; two rows, for example, add 2 * chipH + gap.
            int totalH = titleH + DialogKit.Px(this, 6) + subH + DialogKit.Px(this, 16)
                       + rows.Count * chipH + Math.Max(0, rows.Count - 1) * gap;
            // Centred vertically, but never starting above PadTop when the block is taller than
            // the view.
            int y = Math.Max(PadTop, (h - totalH) / 2);

            TextRenderer.DrawText(g, "问点什么", titleF, new Rectangle(0, y, w, titleH),
                DialogKit.TextDark, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            y += titleH + DialogKit.Px(this, 6);
            TextRenderer.DrawText(g, "可以让 AI 整理当前页、回答问题，或改写选中的内容", subF,
                new Rectangle(pad, y, innerW, subH), DialogKit.TextGray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            y += subH + DialogKit.Px(this, 16);

            for (int ri = 0; ri < rows.Count; ri++) {
                List<int> row = rows[ri];
                int rowW = (row.Count - 1) * gap;
                foreach (int i in row) rowW += widths[i];
                // Each row is centred within innerW; a row wider than innerW starts at the left
                // padding.
                int x = pad + Math.Max(0, (innerW - rowW) / 2);
                foreach (int i in row) {
                    Rectangle pill = new Rectangle(x, y, widths[i], chipH);
                    bool hot = (_hotChip == i);
                    using (GraphicsPath p = MessageBubble.RoundRect(pill, chipH / 2)) {
                        using (SolidBrush back = new SolidBrush(hot ? DialogKit.ChatHoverBack : Color.White))
                            g.FillPath(back, p);
                        using (Pen border = new Pen(hot ? DialogKit.Accent : DialogKit.ChatBubbleBorder))
                            g.DrawPath(border, p);   // 默认态用空心灰边而不是蓝边实体 → 像「示例」，不抢主输入框的视觉主次
                    }
                    TextRenderer.DrawText(g, Suggestions[i], chipF, pill,
                        hot ? DialogKit.Accent : DialogKit.TextDark,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    // Rows hold indices in ascending order, so rectangles are added in index order
                    // and _chipRects[i] matches Suggestions[i].
                    _chipRects.Add(pill);
                    x += widths[i] + gap;
                }
                y += chipH + gap;
            }
        }


        // 空态下的胶囊悬停与点击；有消息后不再处理。
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (_bubbles.Count > 0) return;
            int hit = -1;
            for (int i = 0; i < _chipRects.Count; i++)
                if (_chipRects[i].Contains(e.Location)) { hit = i; break; }
            if (hit == _hotChip) return;             // 热区没变就不重绘
            _hotChip = hit;
            Cursor = (hit >= 0) ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (_hotChip < 0) return;
            _hotChip = -1;
            Cursor = Cursors.Default;
            Invalidate();
        }
        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            if (_bubbles.Count > 0 || e.Button != MouseButtons.Left) return;
            for (int i = 0; i < _chipRects.Count && i < Suggestions.Length; i++) {
                if (_chipRects[i].Contains(e.Location)) {
                    if (SuggestionClicked != null) SuggestionClicked(Suggestions[i]);
                    return;
                }
            }
        }


        /// <summary>工具行与相邻条目之间收紧间距；用户消息之前稍微放宽以区分回合；其余保持 8px 基础节奏。</summary>
        int GapBetween(int prevIndex, int curIndex) {
            // Out-of-range indices fall back to the base gap.
            if (prevIndex < 0 || curIndex >= _bubbles.Count) return Gap;
            BubbleRole prev = _bubbles[prevIndex].Role, cur = _bubbles[curIndex].Role;
            // The tool rule is checked first, so a user message after a tool row gets 5 px, not
            // 14.
            if (prev == BubbleRole.Tool || cur == BubbleRole.Tool) return DialogKit.Px(this, 5);
            if (cur == BubbleRole.User) return DialogKit.Px(this, 14);   // 回合间留出一拍
            return Gap;
        }

        protected override void OnClientSizeChanged(EventArgs e) {
            base.OnClientSizeChanged(e);
            // Size changes caused by layout itself are ignored, so a layout cannot schedule
            // another one.
            if (_inLayout) return;
            _resizeTimer.Stop();
            _resizeTimer.Start();     // 拖动窗口过程中延后收口，避免逐像素重排
        }

        protected override void OnDpiChangedAfterParent(EventArgs e) {
            base.OnDpiChangedAfterParent(e);
            // -1 can never equal a real width or height, which forces Relayout past its no-change
            // check at the new scale.
            _lastCanvasW = -1; _lastViewH = -1;
            Relayout();
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Lays out again once the handle exists, covering any Relayout that returned early
            // because the width was still zero.
            Relayout();
        }

        protected override void Dispose(bool disposing) {
            // The timer is not in Controls, so it is stopped and disposed here explicitly.
            if (disposing) { _resizeTimer.Stop(); _resizeTimer.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
