/*
 * Modal dialog for organising a section's pages. It lists the pages, all checked, and offers an
 * organise mode, a read depth and an output location. BuildUi is run through
 * DialogKit.BuildBeforeShow. It stacks the controls top to bottom on a running y offset, with
 * sizes scaled by DialogKit.Px. UpdateEstimate keeps the estimate label and the start button in
 * step with the checked count and the depth. OnStart maps the checked rows back to page ids and
 * fills Options before returning OK, so Options stays null on cancel.
 */
using NoteMark.Engine;
using NoteMark.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NoteMark.Ai
{
    /// <summary>AI 整理分区对话框：选页面范围、整理方式、读取深度、输出位置。</summary>
    public sealed class AiOrganizeDialog : Form
    {
        /// <summary>
        /// List rows are added in this list's order, so a checked index is also an index into this
        /// list.
        /// </summary>
        private readonly List<SectionPageInfo> _pages;
        private readonly string _sectionName;
        private readonly CheckedListBox _list = new CheckedListBox();
        private readonly RadioButton _rdoOverview = new RadioButton();
        private readonly RadioButton _rdoMerge = new RadioButton();
        private readonly RadioButton _rdoSuggest = new RadioButton();
        private readonly RadioButton _rdoCompact = new RadioButton();
        private readonly RadioButton _rdoStandard = new RadioButton();
        private readonly RadioButton _rdoDetailed = new RadioButton();
        private readonly RadioButton _rdoNewPage = new RadioButton();
        private readonly RadioButton _rdoInsert = new RadioButton();
        private readonly Label _lblEstimate = new Label();
        private Button _btnStart;

        /// <summary>确认后的选项（取消则为 null）。</summary>
        public AiOrganizeOptions Options { get; private set; }

        public AiOrganizeDialog(string sectionName, List<SectionPageInfo> pages)
        {
            // A null page list becomes empty; the dialog then shows zero pages and the start
            // button stays disabled.
            _pages = pages ?? new List<SectionPageInfo>();
            _sectionName = sectionName ?? "";
            Text = "NoteMark AI · 整理分区";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = DialogKit.FontBase;
            AutoScaleMode = AutoScaleMode.None;
            using (System.IO.Stream s = GetType().Assembly.GetManifestResourceStream("NoteMark.Resources.NoteMark.ico"))
            { if (s != null) { Icon = new Icon(s); } }
            // TopMost is set only until OnShown clears it, which brings the dialog to the front
            // without pinning it above other windows.
            TopMost = true;
            DialogKit.BuildBeforeShow(this, BuildUi);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The handle is read before the base call and then passed to DialogKit.ForgetDpi after
            // it.
            IntPtr h = Handle;
            base.OnFormClosed(e);
            DialogKit.ForgetDpi(h);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Posted with BeginInvoke so it runs after showing finishes: it drops TopMost,
            // activates the form and puts focus on the page list.
            BeginInvoke(new Action(() => { TopMost = false; Activate(); _list.Focus(); }));
        }

        private void BuildUi()
        {
            SuspendLayout();
            // Paired with EndUpdate at the end of BuildUi so the list is not redrawn while rows
            // are added.
            _list.BeginUpdate();
            // The width is 600 scaled pixels, reduced to the working-area width minus a 24-pixel
            // margin on small screens.
            int width = Math.Min(DialogKit.Px(this, 600), DialogKit.WorkingArea(this).Width - DialogKit.Px(this, 24));
            int pad = DialogKit.Px(this, 20);
            int content = width - pad * 2;

            // 标题条
            Controls.Add(DialogKit.Header(this, width, "AI · 整理分区"));
            int y = DialogKit.Px(this, 64) + DialogKit.Px(this, 8);

            string sub = "当前分区：" + (string.IsNullOrEmpty(_sectionName) ? "（未命名）" : _sectionName)
                + "（共 " + _pages.Count + " 页）";
            int subH = DialogKit.TextHeight(sub, DialogKit.FontBase, content);
            Label lblSub = DialogKit.WrappedLabel(sub, DialogKit.FontBase, DialogKit.TextGray, content, subH);
            lblSub.Location = new Point(pad, y);
            Controls.Add(lblSub);
            y += subH + DialogKit.Px(this, 6);

            // —— 页面范围 ——
            Controls.Add(DialogKit.Section(this, "页面范围", pad, y));
            int btnH = DialogKit.Px(this, 26);
            int smallW = DialogKit.Px(this, 68);
            int gap = DialogKit.Px(this, 6);
            Button btnNone = DialogKit.GhostButton("全不选", new Size(smallW, btnH));
            // The select-all and select-none buttons sit right-aligned on the section title row,
            // raised slightly so they line up with the title text.
            btnNone.Location = new Point(width - pad - smallW, y - DialogKit.Px(this, 3));
            btnNone.Click += (s, e) => SetAllChecked(false);
            Controls.Add(btnNone);
            Button btnAll = DialogKit.GhostButton("全选", new Size(smallW, btnH));
            btnAll.Location = new Point(btnNone.Left - gap - smallW, y - DialogKit.Px(this, 3));
            btnAll.Click += (s, e) => SetAllChecked(true);
            Controls.Add(btnAll);
            // Moves y past whichever is taller, the section title or the buttons.
            y += Math.Max(DialogKit.FontSection.Height, btnH) + DialogKit.Px(this, 4);

            _list.Font = DialogKit.FontBase;
            _list.CheckOnClick = true;
            _list.IntegralHeight = false;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.HorizontalScrollbar = true;
            _list.Location = new Point(pad, y);
            _list.Size = new Size(content, DialogKit.Px(this, 128));
            foreach (SectionPageInfo p in _pages)
            {
                string title = string.IsNullOrEmpty(p.Title) ? "（无标题页）" : p.Title;
                // Nesting is shown with ideographic spaces, one per level above 1; a level-3 page
                // gets two.
                string indent = p.PageLevel > 1 ? new string('\u3000', p.PageLevel - 1) : "";
                _list.Items.Add(indent + title);
            }
            // Rows are checked before the ItemCheck handler is attached, so these calls do not
            // post estimate updates.
            for (int i = 0; i < _list.Items.Count; i++) { _list.SetItemChecked(i, true); }
            // ItemCheck fires before the checked state changes, so UpdateEstimate is posted to run
            // afterwards and read the new count. The handle check avoids BeginInvoke before a
            // window handle exists.
            _list.ItemCheck += (s, e) =>
            {
                if (IsHandleCreated) { BeginInvoke(new Action(UpdateEstimate)); }
            };
            Controls.Add(_list);
            y += _list.Height + DialogKit.Px(this, 10);

            // —— 整理方式 ——
            Controls.Add(DialogKit.Section(this, "整理方式", pad, y));
            y += DialogKit.FontSection.Height + DialogKit.Px(this, 4);
            Panel panMode = new Panel
            {
                Location = new Point(pad, y),
                Size = new Size(content, DialogKit.Px(this, 76)),
                BackColor = Color.White
            };
            Controls.Add(panMode);
            int ry = 0;
            ry = AddRadio(panMode, _rdoOverview, "分区总览：目录、每页摘要、归类与整理建议（推荐）", 0, ry);
            ry = AddRadio(panMode, _rdoMerge, "合并成一篇笔记：按主题重组并去掉重复内容", 0, ry);
            ry = AddRadio(panMode, _rdoSuggest, "只生成整理建议：只给合并、拆分、重命名建议", 0, ry);
            _rdoOverview.Checked = true;
            // Shrinks the panel to the stacked height of its radios. Each panel is a separate
            // radio group, so the choices in one panel exclude only each other.
            panMode.Height = ry;
            y += panMode.Height + DialogKit.Px(this, 4);

            // —— 读取深度 ——
            Controls.Add(DialogKit.Section(this, "读取深度", pad, y));
            y += DialogKit.FontSection.Height + DialogKit.Px(this, 4);
            Panel panDepth = new Panel
            {
                Location = new Point(pad, y),
                Size = new Size(content, DialogKit.Px(this, 24)),
                BackColor = Color.White
            };
            Controls.Add(panDepth);
            // The three depth options sit in equal thirds of the content width.
            int colW = content / 3;
            _rdoCompact.Text = "精简（2000 字/页）";
            _rdoStandard.Text = "标准（4000 字/页）";
            _rdoDetailed.Text = "详细（8000 字/页）";
            AddRowRadio(panDepth, _rdoCompact, 0, 0);
            AddRowRadio(panDepth, _rdoStandard, colW, 0);
            AddRowRadio(panDepth, _rdoDetailed, colW * 2, 0);
            _rdoStandard.Checked = true;
            panDepth.Height = _rdoCompact.Height + DialogKit.Px(this, 2);
            // Only depth changes affect the estimate; the mode and output choices do not.
            _rdoCompact.CheckedChanged += (s, e) => UpdateEstimate();
            _rdoStandard.CheckedChanged += (s, e) => UpdateEstimate();
            _rdoDetailed.CheckedChanged += (s, e) => UpdateEstimate();
            y += panDepth.Height + DialogKit.Px(this, 2);
            string hint = "合计上限 4 万 / 8 万 / 12 万字；详细档更耗时，超出自动截断。";
            int hintH = DialogKit.TextHeight(hint, DialogKit.FontBase, content);
            Label lblHint = DialogKit.WrappedLabel(hint, DialogKit.FontBase, DialogKit.TextGray, content, hintH);
            lblHint.Location = new Point(pad, y);
            Controls.Add(lblHint);
            y += hintH + DialogKit.Px(this, 8);

            // —— 输出位置 ——
            Controls.Add(DialogKit.Section(this, "输出位置", pad, y));
            y += DialogKit.FontSection.Height + DialogKit.Px(this, 4);
            Panel panOut = new Panel
            {
                Location = new Point(pad, y),
                Size = new Size(content, DialogKit.Px(this, 24)),
                BackColor = Color.White
            };
            Controls.Add(panOut);
            _rdoNewPage.Text = "新建页面（分区末尾）";
            _rdoInsert.Text = "插入当前页光标处";
            AddRowRadio(panOut, _rdoNewPage, 0, 0);
            // The second output option starts at half the content width.
            AddRowRadio(panOut, _rdoInsert, content / 2, 0);
            _rdoNewPage.Checked = true;
            panOut.Height = _rdoNewPage.Height + DialogKit.Px(this, 2);
            y += panOut.Height + DialogKit.Px(this, 10);

            // —— 底部栏 ——
            int barH = DialogKit.Px(this, 34);
            int btnW = DialogKit.Px(this, 110);
            int cancelW = DialogKit.Px(this, 88);
            int bGap = DialogKit.Px(this, 8);
            _btnStart = DialogKit.PrimaryButton("开始整理", new Size(btnW, barH));
            _btnStart.Location = new Point(width - pad - btnW, y);
            _btnStart.Click += OnStart;
            Controls.Add(_btnStart);
            Button btnCancel = DialogKit.GhostButton("取消", new Size(cancelW, barH));
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(_btnStart.Left - bGap - cancelW, y);
            Controls.Add(btnCancel);
            _lblEstimate.AutoSize = false;
            _lblEstimate.UseMnemonic = false;
            _lblEstimate.Font = DialogKit.FontBase;
            _lblEstimate.ForeColor = DialogKit.TextGray;
            _lblEstimate.TextAlign = ContentAlignment.MiddleLeft;
            // The estimate label fills the bottom bar from the left padding up to the cancel
            // button.
            _lblEstimate.Size = new Size(btnCancel.Left - bGap - pad, barH);
            _lblEstimate.Location = new Point(pad, y);
            Controls.Add(_lblEstimate);
            // Enter starts and Esc cancels. The cancel button's DialogResult closes the form
            // without touching Options.
            AcceptButton = _btnStart;
            CancelButton = btnCancel;
            y += barH + pad;

            // The final y, which already includes the bottom padding, becomes the client height
            // before FitToScreen adjusts the form to the screen.
            ClientSize = new Size(width, y);
            DialogKit.FitToScreen(this);
            // The first estimate runs here, after the start button exists, so the button's enabled
            // state is correct from the start.
            UpdateEstimate();
            _list.EndUpdate();
            ResumeLayout();
        }

        private int AddRadio(Panel parent, RadioButton rdo, string text, int x, int y)
        {
            rdo.AutoSize = true;
            rdo.UseMnemonic = false;
            rdo.BackColor = Color.Transparent;
            rdo.Text = text;
            rdo.Location = new Point(x, y);
            parent.Controls.Add(rdo);
            // Returns the y for the next radio: this radio's auto-sized height plus a 4-pixel
            // scaled gap.
            return y + rdo.Height + DialogKit.Px(this, 4);
        }

        private void AddRowRadio(Panel parent, RadioButton rdo, int x, int y)
        {
            rdo.AutoSize = true;
            rdo.UseMnemonic = false;
            rdo.BackColor = Color.Transparent;
            rdo.Location = new Point(x, y);
            parent.Controls.Add(rdo);
        }

        private void SetAllChecked(bool value)
        {
            // SetItemChecked also posts deferred updates through ItemCheck. The direct call
            // refreshes the label at once, since the states are already set.
            for (int i = 0; i < _list.Items.Count; i++) { _list.SetItemChecked(i, value); }
            UpdateEstimate();
        }

        private void UpdateEstimate()
        {
            // Posted updates can arrive after the form is closed and disposed.
            if (IsDisposed) { return; }
            int count = _list.CheckedItems.Count;
            int perPage;
            int totalCap;
            AiOrganizeOptions.DepthLimits(CurrentDepth(), out perPage, out totalCap);
            // The product is computed as a long so it cannot overflow before the cap applies. With
            // 4000 per page and an 80000 cap, 30 pages give 120000, capped to 80000.
            long estimate = Math.Min(totalCap, (long)count * perPage);
            _lblEstimate.Text = count == 0
                ? "请至少选择一页。"
                : "已选 " + count + " / " + _pages.Count + " 页 · 预计最多 " + estimate.ToString("N0") + " 字";
            // The null check covers calls made before the bottom bar is built.
            if (_btnStart != null) { _btnStart.Enabled = count > 0; }
        }

        private AiOrganizeDepth CurrentDepth()
        {
            // Standard is returned whenever neither compact nor detailed is checked.
            if (_rdoCompact.Checked) { return AiOrganizeDepth.Compact; }
            if (_rdoDetailed.Checked) { return AiOrganizeDepth.Detailed; }
            return AiOrganizeDepth.Standard;
        }

        private void OnStart(object sender, EventArgs e)
        {
            List<string> ids = new List<string>();
            foreach (int idx in _list.CheckedIndices)
            {
                // Indices outside the page list are skipped.
                if (idx >= 0 && idx < _pages.Count) { ids.Add(_pages[idx].Id); }
            }
            // With nothing selected, the label is refreshed and the dialog stays open.
            if (ids.Count == 0) { UpdateEstimate(); return; }
            // Overview is the fallback when neither merge nor suggestions-only is checked.
            AiOrganizeMode mode = _rdoMerge.Checked ? AiOrganizeMode.Merge
                : _rdoSuggest.Checked ? AiOrganizeMode.SuggestionsOnly : AiOrganizeMode.Overview;
            AiOrganizeDepth depth = CurrentDepth();
            AiOrganizeOutput output = _rdoInsert.Checked ? AiOrganizeOutput.InsertAtCursor : AiOrganizeOutput.NewPage;
            int perPage;
            int totalCap;
            // The limits are worked out from the depth again and stored, so the caller gets the
            // caps together with the choices.
            AiOrganizeOptions.DepthLimits(depth, out perPage, out totalCap);
            Options = new AiOrganizeOptions
            {
                PageIds = ids,
                Mode = mode,
                Depth = depth,
                Output = output,
                MaxCharsPerPage = perPage,
                MaxTotalChars = totalCap
            };
            // Options is filled before this line, so a caller that sees OK can read it. Setting
            // DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
        }
    }
}
