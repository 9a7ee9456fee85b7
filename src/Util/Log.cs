using System;
using System.IO;

namespace NoteMark.Util
{
    /// <summary>
    /// File-only diagnostics. The add-in can hide faults from the user; an append-only log shows
    /// where a silent failure actually happened. Best-effort only: a log write never throws.
    /// </summary>
    public static class Log
    {
        /// <summary>Rotate and trim old logs, then write a boot line. Returns false when the log cannot be written.</summary>
        public static bool Boot()
        {
            try
            {
                // The gate is held across rotation, cleanup and the boot line, so no Write can
                // interleave with them.
                lock (Gate)
                {
                    RotateIfNeeded();
                    CleanupArchives();
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [BOOT] assembly+class initialized\r\n");
                }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// One gate serializes writes and rotation within this process only.
        /// </summary>
        private static readonly object Gate = new object();

        // Log location: %LOCALAPPDATA%\NoteMark\notemark.log (created on demand).
        private static string Dir
        {
            get
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NoteMark");
                // A failed folder creation is swallowed here; the following append then throws and
                // is caught by its caller.
                try { if (!Directory.Exists(d)) Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
        private static string LogPath { get { return Path.Combine(Dir, "notemark.log"); } }

        /// <summary>Logging switch; on by default.</summary>
        public static bool Enabled = true;

        // Size check every RotateCheckInterval writes; past MaxLogBytes the log is moved to
        // notemark.old.log (replacing any older one), or truncated when the move fails.
        private static int _sinceRotateCheck;
        /// <summary>
        /// The size is checked only every 16 writes, so the log can run up to 15 lines past
        /// MaxLogBytes before it rotates.
        /// </summary>
        private const int RotateCheckInterval = 16;
        private const long MaxLogBytes = 1024L * 1024;
        private const int MaxArchives = 2;

        public static void Info(string fmt, params object[] args) { Write("INFO", fmt, args); }
        public static void Error(string fmt, params object[] args) { Write("ERRO", fmt, args); }
        /// <summary>Log an exception with its type, message and stack trace.</summary>
        public static void Error(Exception ex, string what)
        {
            Write("ERRO", what + ": " + ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace);
        }

        private static void Write(string level, string fmt, params object[] args)
        {
            if (!Enabled) return;
            try
            {
                // Without args the text is written verbatim, so braces in a plain message are
                // safe. A bad format string with args throws, and that line is dropped.
                var line = args == null || args.Length == 0 ? fmt : string.Format(fmt, args);
                lock (Gate)
                {
                    // The counter starts at 0, so the first Write in a process checks the size.
                    if (_sinceRotateCheck <= 0) { RotateIfNeeded(); _sinceRotateCheck = RotateCheckInterval; }
                    _sinceRotateCheck--;
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + line + "\r\n");
                }
            }
            catch { /* logging must never throw */ }
        }

        /// <summary>Over 1MB: move the log to notemark.old.log (replacing the previous one); if that fails, truncate it in place.</summary>
        private static void RotateIfNeeded()
        {
            try
            {
                var fi = new FileInfo(LogPath);
                if (!fi.Exists || fi.Length <= MaxLogBytes) return;
                var archived = Path.Combine(Dir, "notemark.old.log");
                // The old archive is deleted first because File.Move fails when the destination
                // exists.
                try { if (File.Exists(archived)) File.Delete(archived); File.Move(fi.FullName, archived); return; }
                catch { /* locked; fall back to truncating below */ }
                try
                {
                    // FileMode.Create empties the file, leaving only the truncation notice.
                    using (var fs = new System.IO.FileStream(LogPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                    using (var sw = new System.IO.StreamWriter(fs))
                        sw.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [INFO] 日志超过 " + (MaxLogBytes / 1024).ToString() + "KB，已截断\r\n");
                }
                catch { }
            }
            catch { }
        }

        /// <summary>Delete archived logs beyond the newest MaxArchives, by last write time.</summary>
        private static void CleanupArchives()
        {
            try
            {
                var dir = new DirectoryInfo(Dir);
                var archives = dir.GetFiles("notemark.*.log");
                if (archives.Length <= MaxArchives) return;
                // Newest first, so every index from MaxArchives onward is an older file to delete.
                Array.Sort(archives, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = MaxArchives; i < archives.Length; i++)
                    try { archives[i].Delete(); } catch { }
            }
            catch { }
        }
    }
}
