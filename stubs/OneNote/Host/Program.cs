// Stand-in for the OneNote program (OneNote.exe): opens a notebook folder in the page store, loads
// the add-in by its ProgID, drives its ribbon, shows the current page in one window and reads
// commands on standard input (see Commands.cs). Start it from its own folder:
//   cd <output folder> && xvfb-run -a mono OneNote.exe [notebook folder]
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace OneNoteStub.Host
{
    internal static class Program
    {
        internal static PageStore Store;
        internal static MainWindow Window;
        internal static AddInHost AddIn;
        private static readonly object OutLock = new object();
        private static TextWriter _out;

        [STAThread]
        private static int Main(string[] args)
        {
            _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(TextWriter.Synchronized(_out));
            string folder;
            try { folder = NotebookFolder(args.Length > 0 ? args[0] : null); }
            catch (Exception ex) { Out("error: " + ex.Message); return 1; }
            Out("notebook: " + folder);
            Store = PageStore.Open(folder);
            Store.PageChanged += id => { Window?.RefreshPage(); };

            Window = new MainWindow();
            Window.Shown += (s, e) => Window.BeginInvoke(new Action(Start));
            // Mono's own event loop can throw on this thread (its X11 driver races another UI
            // thread); OneNote stays up, so the error is written and the window pumps on.
            for (bool done = false; !done;)
            {
                try { Application.Run(Window); done = true; }
                catch (Exception ex) when (!Window.IsDisposed) { Out("error: event loop: " + Describe(ex).Replace('\n', ' ')); }
            }
            Environment.Exit(0);
            return 0;
        }

        /// <summary>Runs on the UI thread once the window is up: register it, load the add-in, read commands.</summary>
        private static void Start()
        {
            Native.Init(Window);
            Window.RefreshPage();
            AddIn = new AddInHost(Window);
            try { AddIn.Load(Path.GetDirectoryName(typeof(Program).Assembly.Location)); }
            catch (Exception ex) { Out("error: add-in not loaded: " + Describe(ex)); }
            var reader = new Thread(Commands.ReadLoop) { IsBackground = true, Name = "OneNote.Stdin" };
            reader.Start();
            Out("ready");
        }

        /// <summary>The folder to work on: the tracked sample (or none given) is copied to a fresh temp folder first.</summary>
        private static string NotebookFolder(string arg)
        {
            string sample = arg != null ? Path.GetFullPath(arg).TrimEnd('/', '\\') : FindSample();
            if (arg != null && !sample.Replace('\\', '/').EndsWith("/stubs/OneNote/Notebook", StringComparison.Ordinal))
            {
                if (!Directory.Exists(sample)) throw new DirectoryNotFoundException("notebook folder not found: " + arg);
                return sample;
            }
            if (sample == null || !Directory.Exists(sample)) throw new DirectoryNotFoundException("sample notebook stubs/OneNote/Notebook not found");
            string dest = Path.Combine(Path.GetTempPath(), "onenote-" + Guid.NewGuid().ToString("N").Substring(0, 8), "Notebook");
            CopyDir(sample, dest);
            return dest;
        }

        private static string FindSample()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "stubs", "OneNote", "Notebook");
                if (Directory.Exists(p)) return p;
            }
            return null;
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        internal static void Out(string line)
        {
            lock (OutLock) _out.WriteLine(line);
        }

        internal static string Describe(Exception ex)
        {
            while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            return ex.GetType().Name + ": " + ex.Message;
        }

        /// <summary>Quits like OneNote closing: the add-in is told first, then the process ends.</summary>
        internal static void Quit()
        {
            AddIn?.Shutdown();
            Out("bye");
            Environment.Exit(0);
        }
    }
}
