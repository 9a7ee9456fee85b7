/*
 * Shows a one-time welcome dialog that lists the hotkeys and ribbon tips. ShowOnceIfFirstRun
 * checks a persisted flag and an in-process flag, writes the persisted flag, and then shows the
 * dialog modally on a new STA thread while hotkeys are suspended. The constructor sets the window
 * style and hands BuildUi to DialogKit to lay out the controls before the dialog is shown. BuildUi
 * stacks rows from the top using a running y offset, which each Add helper advances and returns,
 * and sizes the client area to the final y plus the footer.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using NoteMark.Util;

namespace NoteMark.Addin
{
    /// <summary>首次运行的欢迎 / 快速上手窗口（只显示一次）。</summary>
    internal sealed class OnboardingDialog : Form
    {
        /// <summary>
        /// A settings value of "1" under this key marks the dialog as already shown in any earlier
        /// session.
        /// </summary>
        private const string FlagKey = "onboarded";
        /// <summary>
        /// In-process guard, flipped from 0 to 1 once by compare-exchange.
        /// </summary>
        private static int _started;

        /// <summary>未显示过时在独立 STA 线程弹出欢迎窗口，并记下标记。</summary>
        public static void ShowOnceIfFirstRun()
        {
            if (SettingsStore.Get(FlagKey) == "1") return;
            // Only the first caller in this process continues, even when two calls race before the
            // persisted flag is written.
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
            // The flag is saved before showing, so a crash while the dialog is open does not bring it back.
            SettingsStore.Set(FlagKey, "1");
            var t = new Thread(() =>
            {
                try
                {
                    using (OnboardingDialog dlg = new OnboardingDialog())
                    {
                        // Paired with the reset in finally, so the suspension count is restored
                        // even if ShowDialog throws.
                        KeyboardHook.SuspendHotkeys = true;
                        try { ForegroundWindow.ShowDialog(dlg); }
                        finally { KeyboardHook.SuspendHotkeys = false; }
                    }
                }
                catch (Exception ex) { Log.Error(ex, "显示欢迎窗口失败"); }
            });
            // WinForms dialogs need a single-threaded apartment thread.
            t.SetApartmentState(ApartmentState.STA);
            // A background thread means an open dialog does not keep the process alive.
            t.IsBackground = true;
            t.Name = "NoteMark.Onboarding";
            t.Start();
        }

        private OnboardingDialog()
        {
            Text = "欢迎使用 NoteMark";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            // Automatic scaling is off because every size is scaled by hand through DialogKit.Px.
            Font = DialogKit.FontBase; AutoScaleMode = AutoScaleMode.None;
            TopMost = true;   // 先置顶确保显示在前，显示后取消
            DialogKit.BuildBeforeShow(this, BuildUi);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Once the dialog is visible it stops being topmost, so it does not stay above other
            // windows, and Activate gives it focus.
            TopMost = false;
            Activate();
        }

        private void BuildUi()
        {
            SuspendLayout();
            // The width is 480 scaled pixels but no more than the working area minus 24 scaled
            // pixels. With a 400-pixel working area at 100% scale, the width is 376.
            int width = Math.Min(DialogKit.Px(this, 480), DialogKit.WorkingArea(this).Width - DialogKit.Px(this, 24));
            int pad = DialogKit.Px(this, 20);
            // AddSection does not advance y; callers add this height, which is the section font
            // height plus a 9-pixel gap.
            int sectionH = DialogKit.FontSection.Height + DialogKit.Px(this, 9);

            Controls.Add(DialogKit.Header(this, width, "欢迎使用 —— 在 OneNote 里直接写 Markdown"));
            // The first row starts 64 + 16 scaled pixels from the top.
            int y = DialogKit.Px(this, 64) + DialogKit.Px(this, 16);

            AddSection("快速上手", y, pad); y += sectionH;
            y = AddKey("Ctrl+\\", "开启实时模式，之后写完段落按 Enter 即自动渲染", y, width, pad);
            y = AddKey("Ctrl+Enter", "渲染选中内容（无选中时渲染光标所在段落）", y, width, pad);
            y = AddKey("F5", "整页重新渲染", y, width, pad);
            y = AddKey("Ctrl+,", "光标行源码 / 渲染结果切换", y, width, pad);
            y = AddKey("F4 / F8", "导入 Markdown 文件 / 导出当前页面", y, width, pad);
            y = AddKey("Ctrl+Alt+A", "打开 / 隐藏 AI 对话面板", y, width, pad);
            y += DialogKit.Px(this, 8);

            AddSection("NoteMark 选项卡", y, pad); y += sectionH;
            y = AddTip("「主题」切换渲染主题，「模板」按分类插入常用模板。", y, width, pad);
            y = AddTip("「AI 处理指令」处理选中内容；首次使用先点「AI 配置」填写服务地址与模型。", y, width, pad);
            y = AddTip("试用期结束后，在「激活 / 授权」中用本机机器码获取并输入授权码。", y, width, pad);
            y += DialogKit.Px(this, 12);

            int footH = DialogKit.Px(this, 50);
            // The footer starts at the final y and spans the full width.
            Panel foot = new Panel { Location = new Point(0, y), Size = new Size(width, footH), BackColor = DialogKit.FooterBack };
            foot.Controls.Add(new Label
            {
                Text = "随时可在 NoteMark 选项卡 → 帮助 查看全部说明",
                Font = DialogKit.FontBase, ForeColor = DialogKit.TextGray, AutoSize = true,
                Location = new Point(pad, (footH - DialogKit.FontBase.Height) / 2)
            });
            Button ok = DialogKit.PrimaryButton("开始使用", new Size(DialogKit.Px(this, 100), DialogKit.Px(this, 30)));
            ok.DialogResult = DialogResult.OK;
            // Right-aligned inside the padding and centred vertically: (50 - 30) / 2 = 10 at 100%
            // scale.
            ok.Location = new Point(width - pad - ok.Width, (footH - ok.Height) / 2);
            foot.Controls.Add(ok);
            Controls.Add(foot);

            // The client height equals the content height plus the footer, so the footer sits
            // flush at the bottom.
            ClientSize = new Size(width, y + footH);
            DialogKit.FitToScreen(this);
            AcceptButton = ok;
            // Enter and Esc both close the dialog through the same OK button.
            CancelButton = ok;
            ResumeLayout();
        }

        private void AddSection(string text, int y, int pad)
        {
            Controls.Add(DialogKit.Section(this, text, pad, y));
        }

        private int AddTip(string text, int y, int width, int pad)
        {
            // Tips are indented 10 scaled pixels beyond the padding and wrap at the right padding.
            // The label height is measured first so the next row starts below the wrapped text.
            int x = pad + DialogKit.Px(this, 10);
            int w = width - pad - x;
            string t = "· " + text;
            int h = DialogKit.TextHeight(t, DialogKit.FontBase, w);
            Label lb = DialogKit.WrappedLabel(t, DialogKit.FontBase, DialogKit.TextGray, w, h);
            lb.Location = new Point(x, y);
            Controls.Add(lb);
            return y + h + DialogKit.Px(this, 3);
        }

        private int AddKey(string key, string desc, int y, int width, int pad)
        {
            int badgeW = DialogKit.Px(this, 106);
            // A row is at least 26 scaled pixels tall, or the bold font height plus 6 if that is
            // larger.
            int rowMinH = Math.Max(DialogKit.Px(this, 26), DialogKit.FontBold.Height + DialogKit.Px(this, 6));
            int descX = pad + DialogKit.Px(this, 120);
            int descW = width - pad - descX;
            int descH = DialogKit.TextHeight(desc, DialogKit.FontBase, descW);
            // The badge and the description are each centred in the taller of the two. If the
            // description wraps to 40 pixels and rowMinH is 26, the badge sits 7 pixels down.
            int rowH = Math.Max(rowMinH, descH);

            Controls.Add(new Label
            {
                Text = key, AutoSize = false, Size = new Size(badgeW, rowMinH),
                Location = new Point(pad, y + (rowH - rowMinH) / 2),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = DialogKit.BadgeBack, ForeColor = DialogKit.Accent,
                Font = DialogKit.FontBold, UseMnemonic = false
            });
            Label d = DialogKit.WrappedLabel(desc, DialogKit.FontBase, DialogKit.TextDark, descW, descH);
            d.Location = new Point(descX, y + (rowH - descH) / 2);
            Controls.Add(d);
            // Returns the next y with a 6-pixel gap below the row.
            return y + rowH + DialogKit.Px(this, 6);
        }
    }
}
