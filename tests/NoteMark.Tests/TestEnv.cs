using System;
using System.IO;
using OneNoteStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared test setup: a throw-away %LocalAppData% (XDG_DATA_HOME under Mono) and a fresh copy of the
/// sample notebook opened in the OneNote stand-in. Every test class calls Init() first.
/// </summary>
public static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "notemark-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public static readonly string RepoRoot = FindRepoRoot();
    private static readonly object Gate = new object();
    private static bool _done;

    public static void Init()
    {
        lock (Gate)
        {
            if (_done) return;
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
            _done = true;
        }
    }

    /// <summary>Opens a fresh copy of the sample notebook and returns the store.</summary>
    public static PageStore OpenSample()
    {
        Init();
        string dest = Path.Combine(Root, "notebook-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        CopyDir(Path.Combine(RepoRoot, "stubs", "OneNote", "Notebook"), dest);
        return PageStore.Open(dest);
    }

    public static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    private static string FindRepoRoot()
    {
        var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
        return d?.FullName;
    }
}
