/*
 * Shows the current license status and this machine's code, takes a license key to activate
 * through LicenseManager, and opens a purchase page. The constructor sets window properties and
 * hands BuildUi to DialogKit.BuildBeforeShow, which lays out controls from top to bottom with a
 * running y coordinate scaled by DialogKit.Px. Copying the machine code tries the WinForms
 * clipboard first and falls back to raw Win32 calls. The copy and activate handlers share
 * _lblError for both success and error text. TopMost is set during construction and cleared once
 * the dialog has been shown.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NoteMark.Util;
using Clipboard = System.Windows.Forms.Clipboard;
namespace NoteMark.License
{
    /// <summary>
    /// 激活对话框：展示机器码（可复制）+ 输入授权码 + 激活 + 购买入口
    /// </summary>
    public sealed class ActivationDialog : Form
    {
        /// <summary>
        /// Win32 clipboard and global-memory entry points, used only by SetClipboardWin32.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll")] private static extern bool CloseClipboard();
        [DllImport("user32.dll")] private static extern bool EmptyClipboard();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);
        /// <summary>
        /// CF_UNICODETEXT is the standard format for UTF-16 text. SetClipboardData needs memory
        /// allocated with GMEM_MOVEABLE.
        /// </summary>
        private const uint CF_UNICODETEXT = 13;
        private const uint GMEM_MOVEABLE = 2;

        private const string BuyUrl = "https://store.example/notemark/buy";

        /// <summary>
        /// These are created with the form so that BuildUi and the event handlers work on the same
        /// instances.
        /// </summary>
        private readonly TextBox _txtMachine = new TextBox();
        private readonly TextBox _txtKey = new TextBox();
        private readonly Label _lblError = new Label();

        public ActivationDialog()
        {
            Text = "NoteMark 激活";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = DialogKit.FontBase;
            AutoScaleMode = AutoScaleMode.None;
            var icon = DialogKit.BrandIcon;  // 品牌图标
            // Builds a new Icon at the brand icon's own size, and keeps the default icon when none
            // is available.
            if (icon != null) { Icon = new Icon(icon, icon.Size); }
            // Raised so the dialog opens above other windows. OnShown lowers it again.
            TopMost = true;
            DialogKit.BuildBeforeShow(this, BuildUi);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The handle is read before the base call so that ForgetDpi gets the same handle the
            // form used while it was open.
            var handle = Handle;
            base.OnFormClosed(e);
            DialogKit.ForgetDpi(handle);
        }

        private void BuildUi()
        {
            SuspendLayout();
            // The width is 540 scaled px, capped to fit the working area with a 24 px margin. For
            // example, a 500 px working area at 100% gives min(540, 476) = 476.
            int dialogWidth = Math.Min(DialogKit.Px(this, 540), DialogKit.WorkingArea(this).Width - DialogKit.Px(this, 24));
            int pad = DialogKit.Px(this, 20);
            int innerWidth = dialogWidth - pad * 2;
            // This gap puts content one section-title line plus 8 px below each section heading.
            int secGap = DialogKit.FontSection.Height + DialogKit.Px(this, 8);  // 区块标题到内容的间距

            Controls.Add(DialogKit.Header(this, dialogWidth, "激活 / 授权"));

            // Content starts 80 scaled px from the top, below the header.
            int y = DialogKit.Px(this, 64) + DialogKit.Px(this, 16);

            // ---- 当前状态 ----
            Controls.Add(DialogKit.Section(this, "当前状态", pad, y));
            var lblStatus = DialogKit.Badge(this, LicenseManager.Instance.StatusText,
                DialogKit.FontBold, DialogKit.Accent, DialogKit.BadgeBack, innerWidth);
            lblStatus.Location = new Point(pad, y + secGap);
            Controls.Add(lblStatus);

            // ---- 本机机器码 ----
            y = lblStatus.Bottom + DialogKit.Px(this, 16);
            Controls.Add(DialogKit.Section(this, "本机机器码", pad, y));
            _txtMachine.Font = DialogKit.FontInput;
            _txtMachine.ReadOnly = true;
            _txtMachine.Text = LicenseManager.Instance.MachineCode;
            int btnCopyW = DialogKit.Px(this, 88), rowH = DialogKit.Px(this, 28), gap = DialogKit.Px(this, 8);
            int rowY = y + secGap;
            // 行内垂直居中：机器码框与按钮同高
            int rowHeight = Math.Max(_txtMachine.PreferredHeight, rowH);
            // The textbox leaves room for the gap and the copy button, which is right-aligned at
            // dialogWidth - pad - btnCopyW.
            _txtMachine.Size = new Size(innerWidth - btnCopyW - gap, _txtMachine.PreferredHeight);
            _txtMachine.Location = new Point(pad, rowY + (rowHeight - _txtMachine.PreferredHeight) / 2);
            var btnCopy = DialogKit.GhostButton("复制机器码", new Size(btnCopyW, rowH));
            btnCopy.Location = new Point(dialogWidth - pad - btnCopyW, rowY + (rowHeight - rowH) / 2);
            btnCopy.Click += OnCopyMachine;

            // ---- 授权码 ----
            y = rowY + rowHeight + DialogKit.Px(this, 14);
            Controls.Add(DialogKit.Section(this, "授权码", pad, y));
            _txtKey.Font = DialogKit.FontInput;
            // Multiline so a pasted key spanning several lines fits. Its Text, line breaks
            // included, goes unchanged to TryActivate.
            _txtKey.Multiline = true;
            _txtKey.ScrollBars = ScrollBars.Vertical;
            _txtKey.WordWrap = false;
            _txtKey.Size = new Size(innerWidth, DialogKit.Px(this, 72));
            _txtKey.Location = new Point(pad, y + secGap);

            // ---- 激活按钮 + 错误提示 ----
            y = _txtKey.Bottom + DialogKit.Px(this, 11);
            var btnActivate = DialogKit.PrimaryButton("激活", new Size(DialogKit.Px(this, 120), DialogKit.Px(this, 34)));
            btnActivate.Location = new Point(pad, y);
            btnActivate.Click += OnActivate;
            // Fixed size, two font lines high. UseMnemonic is off so '&' in messages shows
            // literally. The width is clamped to 0 if the dialog is too narrow.
            _lblError.AutoSize = false;
            _lblError.UseMnemonic = false;
            _lblError.Font = DialogKit.FontBase;
            int errX = pad + btnActivate.Width + DialogKit.Px(this, 12);
            int errW = dialogWidth - pad - errX;
            _lblError.Size = new Size(Math.Max(0, errW), DialogKit.FontBase.Height * 2);
            // Centred against the activate button. If the label is taller than the button, the
            // offset clamps to 0 and the tops align.
            _lblError.Location = new Point(errX, y + Math.Max(0, (btnActivate.Height - _lblError.Height) / 2));

            y += btnActivate.Height + DialogKit.Px(this, 10);
            const string hint = "激活遇到问题？把本机机器码发给作者即可重新发码";
            // The height is measured at innerWidth so that the wrapped hint is not clipped.
            int hintH = DialogKit.TextHeight(hint, DialogKit.FontBase, innerWidth);
            var lblHint = DialogKit.WrappedLabel(hint, DialogKit.FontBase, DialogKit.TextGray, innerWidth, hintH);
            lblHint.Location = new Point(pad, y);
            y += hintH + DialogKit.Px(this, 10);

            // ---- 页脚 ----
            int footerHeight = DialogKit.Px(this, 50), footerBtnW = DialogKit.Px(this, 88), footerBtnH = DialogKit.Px(this, 30), footerGap = DialogKit.Px(this, 8);
            // The footer sits at the final y. ClientSize adds footerHeight, so the footer ends
            // exactly at the bottom edge.
            var footer = new Panel
            {
                Location = new Point(0, y),
                Size = new Size(dialogWidth, footerHeight),
                BackColor = DialogKit.FooterBack
            };
            footer.Controls.Add(new Label
            {
                Text = "NoteMark v" + GetType().Assembly.GetName().Version,
                Font = DialogKit.FontBase, ForeColor = DialogKit.TextGray, AutoSize = true,
                Location = new Point(pad, (footerHeight - DialogKit.FontBase.Height) / 2)
            });
            var btnClose = DialogKit.GhostButton("关闭", new Size(footerBtnW, footerBtnH));
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Location = new Point(dialogWidth - pad - footerBtnW, (footerHeight - footerBtnH) / 2);
            footer.Controls.Add(btnClose);
            var lblBuy = new LinkLabel
            {
                Text = "购买授权（年付 / 买断）", Font = DialogKit.FontBase, AutoSize = true,
                LinkColor = DialogKit.Accent, ActiveLinkColor = DialogKit.Accent,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            // AutoSize width comes from PreferredSize, so the link sits left of the close button
            // with footerGap between them.
            lblBuy.Location = new Point(dialogWidth - pad - footerBtnW - footerGap - lblBuy.PreferredSize.Width,
                (footerHeight - DialogKit.FontBase.Height) / 2);   // 垂直中心对齐按钮
            lblBuy.LinkClicked += OnBuy;
            footer.Controls.Add(lblBuy);

            Controls.AddRange(new Control[] { _txtMachine, btnCopy, _txtKey, btnActivate, _lblError, lblHint, footer });
            // Enter runs activation. Esc, or the close button, whose DialogResult is Cancel,
            // closes the dialog.
            AcceptButton = btnActivate;
            CancelButton = btnClose;
            ClientSize = new Size(dialogWidth, y + footerHeight);
            DialogKit.FitToScreen(this);
            ResumeLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // BeginInvoke runs after Shown handling ends. Dropping TopMost keeps the dialog from
            // staying above other applications, and Activate still gives it focus.
            BeginInvoke(new Action(() =>
            {
                TopMost = false;
                Activate();
            }));
        }

        /// <summary>
        /// Success text goes in green into the same label used for errors. Any failure, including
        /// one from the Win32 path, tells the user to copy by hand.
        /// </summary>
        private void OnCopyMachine(object sender, EventArgs e)
        {
            try
            {
                SetClipboardTextRobust(_txtMachine.Text);
                _lblError.ForeColor = Color.Green;
                _lblError.Text = "机器码已复制";   // 成功走提示位
            }
            catch (Exception ex)
            {
                Log.Error(ex, "复制机器码失败");
                _lblError.ForeColor = Color.Firebrick;
                _lblError.Text = "复制失败，请手动选择机器码文本 Ctrl+C 复制";
            }
        }

        /// <summary>
        /// 复制文本到剪贴板，依次降级：
        /// 1) WinForms Clipboard.SetText（需要 STA 线程 + WinForms 消息泵）
        /// 2) Win32 原生 OpenClipboard / SetClipboardData（不依赖 COM 与消息泵）
        /// </summary>
        private static void SetClipboardTextRobust(string text)
        {
            // Clipboard.SetText throws ThreadStateException off an STA thread and
            // ExternalException when the clipboard cannot be opened. Only these two fall back to
            // Win32. Other exceptions, such as the ArgumentException for empty text, reach
            // OnCopyMachine's failure branch.
            try
            {
                Clipboard.SetText(text);
                return;
            }
            catch (System.Threading.ThreadStateException) { /* 非 STA：降级 Win32 直接路径 */ }
            catch (ExternalException) { /* OpenClipboard 失败：其他进程占用，降级 Win32 */ }
            SetClipboardWin32(text);
        }

        private static void SetClipboardWin32(string text)
        {
            // 1) 重试 OpenClipboard
            bool opened = false;
            // Makes up to 10 attempts and sleeps 100 ms after each failure, so it waits about 1 s
            // before giving up.
            for (int i = 0; i < 10 && !opened; i++)
            {
                opened = OpenClipboard(IntPtr.Zero);
                if (!opened) Thread.Sleep(100);
            }
            if (!opened)
                throw new ExternalException("剪贴板被其他程序占用，OpenClipboard 重试 10 次仍失败");

            IntPtr h = IntPtr.Zero;
            try
            {
                // Clears the previous clipboard contents, which also makes the open clipboard
                // ready to accept new data.
                EmptyClipboard();
                // 2) 分配可移动的 Unicode 文本块（含末尾 NUL）
                h = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)((ulong)(text.Length + 1) * 2));
                if (h == IntPtr.Zero)
                    throw new OutOfMemoryException("GlobalAlloc 失败");
                IntPtr p = GlobalLock(h);
                if (p == IntPtr.Zero)
                    throw new ExternalException("GlobalLock 失败");
                try
                {
                    // UTF-16 LE + 末尾 NUL（Unicode 剪贴板要求）
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(text);
                    Marshal.Copy(bytes, 0, p, bytes.Length);
                    // Writes the two-byte NUL into the final slot, right after the encoded text.
                    Marshal.WriteInt16(p, bytes.Length, 0);
                }
                finally
                {
                    // Unlocks in finally so the block is never left locked, even when copying
                    // throws.
                    GlobalUnlock(h);
                }
                if (SetClipboardData(CF_UNICODETEXT, h) == IntPtr.Zero)
                    throw new ExternalException("SetClipboardData 失败");
                // 3) SetClipboardData 成功后剪贴板管理 h 的生命周期，本地不再 free
                h = IntPtr.Zero;
            }
            finally
            {
                // Frees the block only if ownership never passed to the clipboard. The clipboard
                // is always closed here because it was opened successfully above.
                if (h != IntPtr.Zero) GlobalFree(h);
                CloseClipboard();
            }
        }

        /// <summary>
        /// TryActivate reports success as a bool and the reason for failure as an ActivateError.
        /// Success shows a message box and closes the dialog. Failure stays open with the mapped
        /// message, and exceptions are logged and shown as a generic line.
        /// </summary>
        private void OnActivate(object sender, EventArgs e)
        {
            try
            {
                if (LicenseManager.Instance.TryActivate(_txtKey.Text, out var err))
                {
                    MessageBox.Show(this, "激活成功，感谢支持！", "NoteMark", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
                else
                {
                    _lblError.ForeColor = Color.Firebrick;
                    _lblError.Text = ErrorText(err);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "激活操作失败");
                _lblError.ForeColor = Color.Firebrick;
                _lblError.Text = "激活失败，请重试";  // 界面短句：技术细节写日志，不展示给普通用户
            }
        }

        /// <summary>
        /// Each known ActivateError gets specific advice. Any other value falls back to the same
        /// generic retry text used for exceptions.
        /// </summary>
        private static string ErrorText(ActivateError err)
        {
            switch (err)
            {
                case ActivateError.BadFormat: return "授权码格式错误，请完整粘贴 NMK- 开头的授权码";
                case ActivateError.BadSignature: return "授权码无效，请核对是否复制完整";
                case ActivateError.WrongMachine: return "此授权码绑定其他机器，请用本机机器码重新获取";
                case ActivateError.Expired: return "此授权码已到期，请续费后重新激活";
                default: return "激活失败，请重试";
            }
        }

        /// <summary>
        /// UseShellExecute lets the shell open the URL in the default handler. A failure is only
        /// logged and gives the user no visible feedback.
        /// </summary>
        private void OnBuy(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(BuyUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "打开购买链接失败");
            }
        }
    }
}
