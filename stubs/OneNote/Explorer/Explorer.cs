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
            string dir = args.Length > 0 ? string.Join(" ", args).Trim('"') : Environment.CurrentDirectory;
            Console.WriteLine("explorer: " + dir);
            if (!Directory.Exists(dir)) { Console.WriteLine("explorer: folder not found"); return 1; }
            foreach (string d in Directory.GetDirectories(dir)) Console.WriteLine("explorer:   " + Path.GetFileName(d) + "/");
            foreach (string f in Directory.GetFiles(dir)) Console.WriteLine("explorer:   " + Path.GetFileName(f));
            return 0;
        }
    }
}
