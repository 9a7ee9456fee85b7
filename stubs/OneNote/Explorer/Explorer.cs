// Stand-in for Windows Explorer: `explorer.exe <folder>` prints the folder it was asked to open
// and lists its files (the add-in's "open folder" menu items start it).
using System;
using System.IO;

namespace ExplorerStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            string dir = args.Length > 0 ? string.Join(" ", args).Trim('"') : Environment.CurrentDirectory;
            Console.WriteLine("explorer: " + dir);
            if (!Directory.Exists(dir)) { Console.WriteLine("explorer: folder not found"); return 1; }
            string[] dirs = Directory.GetDirectories(dir), files = Directory.GetFiles(dir);
            Array.Sort(dirs, StringComparer.Ordinal);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string d in dirs) Console.WriteLine("explorer:   " + Path.GetFileName(d) + "/");
            foreach (string f in files) Console.WriteLine("explorer:   " + Path.GetFileName(f));
            return 0;
        }
    }
}
