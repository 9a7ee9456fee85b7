// Stand-in for a person answering dialogs: lists the open forms (of every thread) with their
// controls and open pop-up menus with their items, fills text boxes and presses buttons on the
// front-most form (or an item of an open menu), each on its own thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace OneNoteStub.Host
{
    internal static class Dialogs
    {
        /// <summary>Visible forms other than the main window, oldest first.</summary>
        public static HashSet<Form> Visible()
        {
            return new HashSet<Form>(All().Where(f => f != Program.Window && f.Visible && !f.IsDisposed));
        }

        private static List<Form> All()
        {
            for (int i = 0; ; i++)
            {
                try { return Application.OpenForms.Cast<Form>().ToList(); }
                catch (InvalidOperationException) when (i < 5) { Thread.Sleep(10); }
            }
        }

        /// <summary>The form a person would answer: the newest modal one, else the newest other one.</summary>
        private static Form Front()
        {
            var forms = All().Where(f => f != Program.Window && f.Visible && !f.IsDisposed).ToList();
            return forms.LastOrDefault(f => f.Modal) ?? forms.LastOrDefault();
        }

        public static string Title(Form f) => f.Text + " (" + f.GetType().Name + ")";

        public static string List()
        {
            var sb = new StringBuilder();
            var forms = All().Where(f => f.Visible && !f.IsDisposed).ToList();
            Form front = Front();
            foreach (Form f in forms)
            {
                sb.Append(f == front ? "* " : "  ").Append(Title(f)).Append(f == Program.Window ? " [main window]" : "").Append('\n');
                if (f == Program.Window) continue;
                sb.Append(OnThread(f, "forms", () =>
                {
                    var lines = new StringBuilder();
                    string msg = PrivateText(f);
                    if (msg != null) lines.Append("    text: ").Append(msg.Replace("\n", " ⏎ ")).Append('\n');
                    int n = 0;
                    foreach (Control c in Walk(f))
                    {
                        n++;
                        if (string.IsNullOrEmpty(c.Name) && string.IsNullOrEmpty(c.Text) && !IsInput(c)) continue;
                        lines.Append("    #").Append(n).Append(' ').Append(c.GetType().Name);
                        if (!string.IsNullOrEmpty(c.Name)) lines.Append(" name=").Append(c.Name);
                        lines.Append(" text=\"").Append((c.Text ?? "").Replace("\r", "").Replace("\n", " ⏎ ")).Append('"');
                        if (c is CheckBox cb) lines.Append(cb.Checked ? " [x]" : " [ ]");
                        if (c is RadioButton rb) lines.Append(rb.Checked ? " (•)" : " ( )");
                        if (c is ComboBox cmb) lines.Append(" items=[").Append(string.Join(" | ", cmb.Items.Cast<object>().Select(cmb.GetItemText))).Append(']');
                        if (!c.Enabled) lines.Append(" (disabled)");
                        lines.Append('\n');
                    }
                    return lines.ToString();
                }));
            }
            foreach (ToolStripDropDown menu in OpenMenus())
            {
                sb.Append("  menu (").Append(menu.GetType().Name).Append(")\n");
                sb.Append(OnThread(menu, "menu", () =>
                {
                    var lines = new StringBuilder();
                    foreach (ToolStripItem item in menu.Items)
                        if (!(item is ToolStripSeparator))
                            lines.Append("    ").Append(item.GetType().Name).Append(" text=\"").Append(item.Text).Append('"')
                                .Append(item.Enabled ? "" : " (disabled)").Append('\n');
                    return lines.ToString();
                }));
            }
            return sb.Append("forms: ").Append(forms.Count).ToString();
        }

        /// <summary>Sets the text of a control found by name or by its #number in `forms`; a drop-down list picks the item with that text (or the first containing it).</summary>
        public static string Fill(string name, string text)
        {
            Form f = Front();
            if (f == null) return "fill: no dialog open";
            return OnThread(f, "fill " + name, () =>
            {
                Control c = FindControl(f, name, false);
                if (c == null) return "fill " + name + ": no such control on " + Title(f);
                if (c is ComboBox cmb && cmb.DropDownStyle == ComboBoxStyle.DropDownList)
                {
                    var items = cmb.Items.Cast<object>().Select(cmb.GetItemText).ToList();
                    int i = items.IndexOf(text);
                    if (i < 0) i = items.FindIndex(t => t.Contains(text));
                    if (i < 0) return "fill " + name + ": no item \"" + text + "\"";
                    cmb.SelectedIndex = i;
                    return "fill " + name + ": picked \"" + cmb.Text + "\"";
                }
                c.Text = text;
                return "fill " + name + ": \"" + c.Text + "\"";
            });
        }

        /// <summary>Clicks an item of an open menu, or a button (or toggles a check box) found by name, text or #number.</summary>
        public static string Press(string name)
        {
            foreach (ToolStripDropDown menu in OpenMenus())
            {
                ToolStripItem item = menu.Items.Cast<ToolStripItem>().FirstOrDefault(i => !(i is ToolStripSeparator) && (i.Text ?? "").Replace("&", "").Trim() == name);
                if (item == null) continue;
                return OnThread(menu, "press " + name, () =>
                {
                    menu.Close();
                    item.PerformClick();
                    return "press " + name + ": clicked menu item";
                });
            }
            Form f = Front();
            if (f == null) return "press: no dialog open";
            string title = Title(f);
            return OnThread(f, "press " + name, () =>
            {
                Control c = FindControl(f, name, true);
                if (c == null) return "press " + name + ": no such button on " + title;
                if (c is CheckBox cb) { cb.Checked = !cb.Checked; return "press " + name + ": " + (cb.Checked ? "checked" : "unchecked"); }
                if (c is RadioButton || c is Button) c.Focus();   // as a click does: a text box gives up Mono's one caret while the dialog still stands
                if (c is RadioButton rb) rb.PerformClick();
                else if (c is Button b) b.PerformClick();
                else return "press " + name + ": " + c.GetType().Name + " is not a button";
                return "press " + name + ": clicked on " + title;
            });
        }

        /// <summary>Closes the front-most form as Cancel.</summary>
        public static string Close()
        {
            Form f = Front();
            if (f == null) return "close: no dialog open";
            string title = Title(f);
            return OnThread(f, "close", () => { f.DialogResult = DialogResult.Cancel; f.Close(); return "close: " + title; });
        }

        private static Control FindControl(Form f, string name, bool button)
        {
            var all = Walk(f).ToList();
            int n;
            if (name.StartsWith("#", StringComparison.Ordinal) && int.TryParse(name.Substring(1), out n) && n >= 1 && n <= all.Count)
                return all[n - 1];
            return all.FirstOrDefault(c => c.Name == name)
                ?? (button ? all.FirstOrDefault(c => c is ButtonBase && (c.Text ?? "").Replace("&", "").Trim() == name) : null);
        }

        private static IEnumerable<Control> Walk(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in Walk(c)) yield return d;
            }
        }

        private static bool IsInput(Control c) => c is TextBoxBase || c is ComboBox || c is ButtonBase || c is ListBox;

        /// <summary>Text a form draws itself (Mono's message box keeps it in a private field).</summary>
        private static string PrivateText(Form f)
        {
            FieldInfo fi = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return fi?.GetValue(f) as string;
        }

        /// <summary>Pop-up menus (context menus) now open, on any thread; Mono keeps every tool strip in a private list.</summary>
        private static List<ToolStripDropDown> OpenMenus()
        {
            var menus = new List<ToolStripDropDown>();
            FieldInfo fi = typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static);
            var all = fi?.GetValue(null) as List<WeakReference>;
            if (all == null) return menus;
            WeakReference[] refs;
            lock (all) refs = all.ToArray();
            foreach (WeakReference r in refs)
                if (r.Target is ToolStripDropDown d && !d.IsDisposed && d.Visible) menus.Add(d);
            return menus;
        }

        /// <summary>
        /// Runs f on the control's own UI thread (dialogs live on the add-in's threads). When f opens a
        /// modal dialog on that thread, or has not returned within patience ms (then the answer is
        /// stillRunning), the reader goes on and f's result is printed when it returns.
        /// </summary>
        internal static string OnThread(Control c, string label, Func<string> f, int patience = 10000,
                                        string stillRunning = "error: the dialog's thread did not respond")
        {
            if (!c.InvokeRequired) return f();
            HashSet<Form> before = Visible();
            var gate = new object();
            bool late = false;
            string result = null;
            var done = new ManualResetEvent(false);
            c.BeginInvoke(new Action(() =>
            {
                string r;
                try { r = f(); }
                catch (Exception ex) { r = "error: " + Program.Describe(ex); }
                lock (gate)
                {
                    result = r;
                    if (late) Program.Out(r);
                }
                done.Set();
            }));
            for (int waited = 0; !done.WaitOne(50); waited += 50)
            {
                Form opened = Visible().FirstOrDefault(x => !before.Contains(x));
                if (opened == null && waited < patience) continue;
                lock (gate)
                {
                    if (result != null) break;
                    late = true;
                }
                return opened != null ? label + ": running (dialog open: " + Title(opened) + ")" : stillRunning;
            }
            return result;
        }
    }
}
