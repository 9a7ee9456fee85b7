/*
 * Decides whether a gated action may run and, when it may not, offers the user the activation
 * dialog. EnsureAllowed only reads the license state. A refusal in interactive mode goes to
 * NotifyRefused, which shows a yes/no notice on a separate thread and opens ShowActivation on yes.
 * _noticeOpen is shared between callers and that thread so that only one notice is open at a time.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using NoteMark.Util;

namespace NoteMark.License
{
    /// <summary>
    /// 授权闸门：试用期内或已激活放行；到期拒绝。只读状态，无副作用（不计次）。
    /// </summary>
    public static class LicenseGate
    {
        /// <summary>
        /// 1 while a refusal notice is open, 0 otherwise; changed only through Interlocked.
        /// </summary>
        private static int _noticeOpen;

        public static bool EnsureAllowed(bool interactive = true)
        {
            // Every state other than Expired passes, and with interactive false a refusal is
            // silent.
            if (LicenseManager.Instance.State != LicenseState.Expired) return true;
            if (interactive) NotifyRefused();
            return false;
        }

        /// <summary>激活窗口（模态，热键暂停）。</summary>
        public static void ShowActivation()
        {
            try
            {
                using (ActivationDialog dlg = new ActivationDialog())
                {
                    // Hotkeys are suspended only while the modal dialog is up and are restored in
                    // finally even if it throws. Any failure, including creating the dialog, is
                    // logged instead of raised.
                    NoteMark.Addin.KeyboardHook.SuspendHotkeys = true;
                    try { ForegroundWindow.ShowDialog(dlg); }
                    finally { NoteMark.Addin.KeyboardHook.SuspendHotkeys = false; }
                }
            }
            catch (Exception ex) { Log.Error(ex, "显示激活窗口失败"); }
        }

        private static void NotifyRefused()
        {
            // One notice at a time: a single action may pass the gate twice, and the worker must not
            // wait on a modal box, so the notice runs on its own STA thread.
            if (Interlocked.CompareExchange(ref _noticeOpen, 1, 0) != 0) return;
            try
            {
                var t = new Thread(() =>
                {
                    try
                    {
                        string msg = LicenseManager.Instance.StatusText + "\n\n该功能需要激活后使用。是否现在打开「激活 / 授权」？";
                        if (ForegroundWindow.ShowBox(msg, "NoteMark", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            ShowActivation();
                    }
                    catch (Exception ex) { Log.Error(ex, "授权提示失败"); }
                    finally { Interlocked.Exchange(ref _noticeOpen, 0); }
                });
                // The message box and dialog run on this STA thread; as a background thread it
                // does not keep the process alive.
                t.SetApartmentState(ApartmentState.STA);
                t.IsBackground = true;
                t.Name = "NoteMark.LicenseNotice";
                t.Start();
            }
            catch (Exception ex)
            {
                // If the thread could not be created or started, its finally never runs, so the
                // flag is cleared here; otherwise no later notice would ever show.
                Interlocked.Exchange(ref _noticeOpen, 0);
                Log.Error(ex, "授权提示失败");
            }
        }
    }
}
