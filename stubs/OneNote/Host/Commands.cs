// Stand-in for a person at OneNote: commands read on standard input, one per line, each answered
// with a short result line. Page lines are numbered from 0 (the title), pages from 1.
//   ribbon | click ID | menu ID | pick ID              the add-in's ribbon
//   type TEXT | key NAME | caret N | select N-M        the page (key: Enter, F5, Ctrl+Enter, Ctrl+Shift+1 …)
//   page | pages | open N                              show / switch pages
//   forms | fill NAME TEXT | press NAME | close        answer dialogs (the front-most form)
//   quit
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace OneNoteStub.Host
{
    internal static class Commands
    {
        public static void ReadLoop()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                int sp = line.IndexOf(' ');
                string cmd = sp < 0 ? line : line.Substring(0, sp);
                string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                if (cmd == "quit") break;
                try { Run(cmd, arg); }
                catch (Exception ex) { Program.Out(cmd + ": error: " + Program.Describe(ex)); }
            }
            QuitFromReader();
        }

        private static void Run(string cmd, string arg)
        {
            PageStore store = Program.Store;
            AddInHost addin = Program.AddIn;
            switch (cmd)
            {
                case "ribbon": OnUi(cmd, addin.List); break;
                case "click": OnUi(cmd + " " + arg, () => addin.Click(arg)); break;
                case "menu": OnUi(cmd + " " + arg, () => addin.Menu(arg)); break;
                case "pick": OnUi(cmd + " " + arg, () => addin.Pick(arg)); break;
                case "type":
                    store.TypeText(arg);
                    Program.Window.RefreshPage();
                    Program.Out("type: line " + store.CaretLine + ": " + store.CaretLineText);
                    break;
                case "key":
                    bool swallowed = Native.Press(arg);
                    Program.Out("key " + arg + ": " + (swallowed ? "swallowed by a hook" : "passed"));
                    break;
                case "caret":
                    store.SetCaret(int.Parse(arg));
                    Program.Window.RefreshPage();
                    Program.Out("caret: line " + store.CaretLine + ": " + store.CaretLineText);
                    break;
                case "select":
                    string[] r = arg.Split('-');
                    store.Select(int.Parse(r[0]), int.Parse(r[r.Length - 1]));
                    Program.Window.RefreshPage();
                    Program.Out("select: " + store.SelectedText.Replace("\r\n", " ⏎ "));
                    break;
                case "page":
                    var lines = store.PageLines();
                    int caret = store.CaretLine;
                    for (int i = 0; i < lines.Count; i++) Program.Out(string.Format("{0,3}{1}{2}", i, i == caret ? " ▶ " : "   ", lines[i]));
                    Program.Out("page: " + lines.Count + " lines, caret " + caret);
                    break;
                case "pages":
                    var pages = store.ListPages();
                    for (int i = 0; i < pages.Count; i++)
                        Program.Out(string.Format("{0,3}{1}{2}", i + 1, pages[i].Item2 == store.CurrentPage ? " * " : "   ", pages[i].Item3));
                    Program.Out("pages: " + pages.Count);
                    break;
                case "open":
                    var all = store.ListPages();
                    int n = int.Parse(arg);
                    if (n < 1 || n > all.Count) { Program.Out("open: no page " + n); break; }
                    store.OpenPage(all[n - 1].Item2);
                    Program.Window.RefreshPage();
                    Program.Out("open: " + all[n - 1].Item3);
                    break;
                case "forms": Program.Out(Dialogs.List()); break;
                case "fill":
                    int sp = arg.IndexOf(' ');
                    Program.Out(Dialogs.Fill(sp < 0 ? arg : arg.Substring(0, sp), sp < 0 ? "" : arg.Substring(sp + 1)));
                    break;
                case "press": Program.Out(Dialogs.Press(arg)); break;
                case "close": Program.Out(Dialogs.Close()); break;
                default: Program.Out(cmd + ": unknown command"); break;
            }
        }

        /// <summary>
        /// Runs a ribbon callback on the UI thread. The reader waits until it returns, but not past a
        /// dialog it opens: then the result is printed when the callback returns.
        /// </summary>
        private static void OnUi(string label, Func<string> f)
        {
            Program.Out(Dialogs.OnThread(Program.Window, label, () =>
            {
                try { return f(); }
                catch (Exception ex) { return label + ": error: " + Program.Describe(ex); }
            }, 60000, label + ": running"));
        }

        private static void QuitFromReader()
        {
            try { Program.Window.BeginInvoke(new Action(Program.Quit)); }
            catch (Exception) { Environment.Exit(0); }
            // If the UI thread never gets to it, the process still ends.
            Thread.Sleep(15000);
            Program.Out("quit: UI thread did not respond");
            Environment.Exit(1);
        }
    }
}
