using System;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace NoteMark.Util
{
    /// <summary>Non-activating progress toast for long blocking work that keeps the caller's UI thread
    /// busy. It runs on its own STA thread and only appears after a short delay.</summary>
    public sealed class ProgressToast : IDisposable
    {
        private const int ShowDelayMs = 350;               // short operations finish before the toast appears
        private Thread _thread;
        private ToastForm _form;
        private readonly string _text;
        private volatile bool _disposed;
        private readonly ManualResetEvent _closed = new ManualResetEvent(false);

        private ProgressToast(string text) { _text = text; }

        /// <summary>Start the toast on a background STA thread.</summary>
        public static ProgressToast Show(string text)
        {
            var t = new ProgressToast(text);
            try
            {
                // The toast needs its own thread and message loop because the caller's UI thread
                // is blocked; WinForms requires STA.
                var th = new Thread(t.Run);
                th.SetApartmentState(ApartmentState.STA);
                // A background thread cannot keep the process alive if the toast is never closed.
                th.IsBackground = true;
                th.Name = "NoteMark.Toast";
                t._thread = th;
                th.Start();
            }
            catch { /* thread start failed: the work still runs; the toast is decorative */ }
            return t;
        }

        private void Run()
        {
            try
            {
                Thread.Sleep(ShowDelayMs);
                // Disposing before the delay ends means no window is ever created.
                if (_disposed) return;
                using (var f = new ToastForm(_text))
                {
                    _form = f;
                    f.Show(); // no ShowDialog -> message-pump thread never blocks the caller
                    // A Dispose that came while the handle was being made posted no Close: stop here.
                    lock (_closed) if (_disposed) return;
                    // Run returns when the form closes, which ends this thread.
                    Application.Run(f);
                }
            }
            catch { /* UI failure must not surface: toast is decorative */ }
            finally { _closed.Set(); }
        }

        /// <summary>Close the toast once the work is done; waits at most 3 seconds for its thread to finish.</summary>
        public void Dispose()
        {
            lock (_closed) _disposed = true; // ordered with Run's check after the handle exists
            try
            {
                var f = _form;
                if (f != null && f.IsHandleCreated)
                    f.BeginInvoke((Action)(() =>
                    {
                        try { f.Close(); } catch { }
                    }));
                // The wait is capped at 3 s so a stuck toast thread cannot hang the caller.
                _closed.WaitOne(3000);
            }
            catch { }
        }

        private sealed class ToastForm : Form
        {
            public ToastForm(string text)
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterScreen;
                TopMost = true;
                BackColor = System.Drawing.Color.FromArgb(0x26, 0x26, 0x28);
                var lbl = new Label { Text = text, Font = DialogKit.FontBase, ForeColor = System.Drawing.Color.White, AutoSize = true, Location = new System.Drawing.Point(24, 14), UseMnemonic = false };
                Controls.Add(lbl);
                // The size adds a 24 px margin on each side and 14 px above and below, in unscaled
                // pixels that match the label's location.
                Size = new System.Drawing.Size(lbl.Width + 48, lbl.Height + 28);
                var p = new GraphicsPath(); var r = new System.Drawing.Rectangle(System.Drawing.Point.Empty, Size);
                // 16 px arcs give 8 px rounded corners; the Region clips the square corners away.
                p.AddArc(r.X, r.Y, 16, 16, 180, 90); p.AddArc(r.Right - 16, r.Y, 16, 16, 270, 90);
                p.AddArc(r.Right - 16, r.Bottom - 16, 16, 16, 0, 90); p.AddArc(r.X, r.Bottom - 16, 16, 16, 90, 90);
                p.CloseFigure(); Region = new System.Drawing.Region(p);
            }
            /// <summary>
            /// Together with WS_EX_NOACTIVATE, this keeps focus and keyboard input in the host
            /// window when the toast appears.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    // WS_EX_NOACTIVATE(0x08000000) | WS_EX_TOOLWINDOW(0x80):
                    // never steal the foreground from the host window.
                    cp.ExStyle |= 0x08000080;
                    return cp;
                }
            }
        }
    }
}
