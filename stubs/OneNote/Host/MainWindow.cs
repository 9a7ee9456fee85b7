// Stand-in for OneNote's main window: the current page as text lines, the caret line marked.
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace OneNoteStub.Host
{
    internal sealed class MainWindow : Form
    {
        private readonly ListBox _lines = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };

        public MainWindow()
        {
            Text = "OneNote";
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(200, 100, 900, 640);
            Controls.Add(_lines);
            Move += (s, e) => Native.Register(this);
            Resize += (s, e) => Native.Register(this);
        }

        /// <summary>Shows the current page again; callable from any thread.</summary>
        public void RefreshPage()
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(RefreshPage)); } catch (InvalidOperationException) { } return; }
            var lines = Program.Store.PageLines();
            int caret = Program.Store.CaretLine;
            lock (XlibLock())
            {
                _lines.BeginUpdate();
                _lines.Items.Clear();
                for (int i = 0; i < lines.Count; i++) _lines.Items.Add((i == caret ? "▶ " : "   ") + lines[i]);
                _lines.EndUpdate();
                if (caret >= 0 && caret < lines.Count) _lines.TopIndex = Math.Max(0, caret - 5);
            }
            Text = lines.Count > 0 ? lines[0] + " - OneNote" : "OneNote";
        }

        /// <summary>
        /// Mono's X11 driver scrolls a window with XCopyArea and then waits for the copy's expose event
        /// outside its XlibLock; the add-in's pane thread runs a message loop of its own that takes
        /// events under that lock and can take this one first, and the scroll never returns. Holding
        /// the lock while the list changes keeps that loop out.
        /// </summary>
        private static object XlibLock()
        {
            FieldInfo fi = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11")?.GetField("XlibLock", BindingFlags.NonPublic | BindingFlags.Static);
            return fi?.GetValue(null) ?? NoLock;
        }

        private static readonly object NoLock = new object();
    }
}
