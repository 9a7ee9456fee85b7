// Stand-in for OneNote's main window: the current page as text lines, the caret line marked.
using System;
using System.Drawing;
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
            _lines.BeginUpdate();
            _lines.Items.Clear();
            for (int i = 0; i < lines.Count; i++) _lines.Items.Add((i == caret ? "▶ " : "   ") + lines[i]);
            _lines.EndUpdate();
            if (caret >= 0 && caret < lines.Count) _lines.TopIndex = Math.Max(0, caret - 5);
            Text = lines.Count > 0 ? lines[0] + " - OneNote" : "OneNote";
        }
    }
}
