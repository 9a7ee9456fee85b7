/*
 * Keeps string preferences in an in-memory map that mirrors a text file. Get and Set load the file
 * on first use under one lock, and every Set rewrites the whole file from the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NoteMark.Util
{
    /// <summary>UI preferences: kept in the local user profile and never synchronized.
    /// Flat key=value, one line per key -> <c>%LOCALAPPDATA%\NoteMark\ui.txt</c>.</summary>
    public static class SettingsStore
    {
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NoteMark");
        private static readonly string FilePath = Path.Combine(Dir, "ui.txt");
        private static readonly object Gate = new object();
        private static Dictionary<string, string> _map;
        private static bool _loaded;

        public static string Get(string key, string def = null)
        {
            if (string.IsNullOrEmpty(key)) return def;
            lock (Gate)
            {
                EnsureLoaded();
                string v;
                return _map.TryGetValue(key, out v) ? v : def;
            }
        }

        /// <summary>Set and persist immediately; an empty value removes the key. Write failures are
        /// logged and ignored, since preferences are non-critical.</summary>
        public static void Set(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (Gate)
            {
                EnsureLoaded();
                // A null or empty value removes the key, so Get then returns the caller's default.
                if (string.IsNullOrEmpty(value)) _map.Remove(key); else _map[key] = value;
                try
                {
                    if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                    var sb = new StringBuilder();
                    // Line breaks are stripped from values so each entry stays on a single line
                    // for EnsureLoaded's line-by-line reader.
                    foreach (var kv in _map) sb.Append(kv.Key).Append('=').Append(kv.Value.Replace("\r", "").Replace("\n", "")).Append("\r\n");
                    File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
                }
                catch (Exception ex) { Log.Error(ex, "保存界面偏好失败"); }
            }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before reading, so a failed read is logged once and not retried, and
            // the map keeps any lines read before the failure.
            _loaded = true;
            _map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var i = line.IndexOf('=');
                    // Lines are split at the first '=', so "a=b=c" gives key "a" and value "b=c".
                    // Lines with no '=' or an empty key are skipped, and a later duplicate key
                    // overwrites an earlier one.
                    if (i > 0) _map[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            catch (Exception ex) { Log.Error(ex, "读取界面偏好失败"); }
        }
    }
}
