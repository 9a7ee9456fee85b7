/*
 * Loads and saves the AI connection and chat settings as a JSON file in the config directory. Load
 * reads the file into a dictionary, applies it over the defaults and snapshots every field as
 * JSON. Save rereads the file under a lock and overwrites only keys whose value differs from that
 * snapshot or are absent from the file, then writes a temporary file, swaps it in and takes a new
 * snapshot. ToMap and FromMap define the file shape, with named profiles nested as connection-only
 * maps, and the API key is encrypted only in the map built for the file. ForQuickTask and
 * ForLongText choose a named profile when that profile is configured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NoteMark.Util;

namespace NoteMark.Ai
{
    /// <summary>
    /// AI 服务配置：<c>%LOCALAPPDATA%\NoteMark\ai.json</c>。API Key 用当前用户 DPAPI 加密后以 Base64 保存。
    /// 保存时只写入本实例读入后改过（或自己设置）的字段，其余字段保留文件里的值。
    /// </summary>
    public sealed class AiConfig
    {
        private const string FileName = "ai.json";
        /// <summary>
        /// A static lock that serializes reading and rewriting the file among threads of this
        /// process.
        /// </summary>
        private static readonly object Gate = new object();

        public string BaseUrl = "";
        public string Model = "";
        public string ApiKey = "";
        public double Temperature = 0.3;
        public int MaxTokens = 2048;
        public int TimeoutSeconds = 60;

        public string ProfileName = "Default";
        public string FastProfile;
        public string DeepProfile;
        public List<string> Profiles = new List<string> { "Default" };
        /// <summary>
        /// Each value is a full AiConfig, but only its connection fields are written to and read
        /// from the file.
        /// </summary>
        public Dictionary<string, AiConfig> NamedProfiles = new Dictionary<string, AiConfig>();

        public int ChatMaxTokens = 4096;
        public int ChatMaxContext = 24000;
        public int ChatMaxToolRounds = 8;
        public string ChatConfirm = "write";
        public int ChatWidth = 360;
        public string ChatSide = "right";
        public bool ChatEnterSend = true;
        public int ChatKeepSessions = 20;

        // Field name -> JSON of the value this instance started from. A field whose value still
        // equals it is left as stored when saving. A new instance starts from the Chat* defaults
        // only, so the settings dialog's fresh instance never resets them.
        private Dictionary<string, string> _base;

        /// <summary>
        /// Only the Chat* defaults go into _base. Every other field has no entry, so Save writes it
        /// whatever it holds; for example, BaseUrl is always written.
        /// </summary>
        public AiConfig()
        {
            _base = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in ToMap(false))
                if (kv.Key.StartsWith("Chat", StringComparison.Ordinal)) _base[kv.Key] = AiJson.Serialize(kv.Value);
        }

        public static string ConfigDir
        {
            // Shares its root directory with the theme configuration.
            get { return NoteMark.Engine.ThemeConfig.DefaultRootDir(); }
        }

        private static string FilePath
        {
            get { return Path.Combine(ConfigDir, FileName); }
        }

        public bool IsConfigured
        {
            // Needs a non-blank BaseUrl and Model; the API key is not checked.
            get { return !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(Model); }
        }

        /// <summary>读取配置；文件不存在或损坏时返回默认值，从不返回 null。</summary>
        public static AiConfig Load()
        {
            Dictionary<string, object> map;
            lock (Gate) map = ReadFile();
            var c = new AiConfig();
            // Fields that are missing or of the wrong type in the file keep their defaults.
            if (map != null) c.FromMap(map);
            // Replaces the Chat-only baseline with a snapshot of every field, so any field a
            // caller later changes on a loaded instance gets written.
            c._base = c.Snapshot();
            return c;
        }

        public void Save()
        {
            lock (Gate)
            {
                // Starting from the file's current content keeps keys written by other instances
                // since this one loaded, as well as keys this class does not know.
                Dictionary<string, object> stored = ReadFile() ?? new Dictionary<string, object>(StringComparer.Ordinal);
                Dictionary<string, object> plain = ToMap(false);
                Dictionary<string, object> file = ToMap(true);
                // A field is skipped only when the baseline has it, the file has it and its
                // current JSON equals the baseline. If this instance loaded ChatWidth 360 and
                // another instance has since saved 400, an unchanged 360 here is skipped and 400
                // stays; setting 500 here writes 500.
                foreach (var kv in plain)
                {
                    string was;
                    if (_base != null && _base.TryGetValue(kv.Key, out was) && stored.ContainsKey(kv.Key)
                        && was == AiJson.Serialize(kv.Value)) continue;
                    // The written value comes from the file map, so ApiKey is stored encrypted,
                    // including inside each named profile.
                    stored[kv.Key] = file[kv.Key];
                }
                Directory.CreateDirectory(ConfigDir);
                string path = FilePath, tmp = path + ".tmp";
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, AiJson.Serialize(stored), new UTF8Encoding(false));
                // The existing file is replaced only after the new content has been fully written
                // to the temporary file.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                // The next Save then compares against what this instance has just written.
                _base = Snapshot();
            }
        }

        /// <summary>快捷任务用的配置：命名档位 FastProfile 可用时用它，否则用自己。</summary>
        public AiConfig ForQuickTask()
        {
            return Pick(FastProfile);
        }

        /// <summary>长文本用的配置：命名档位 DeepProfile 可用时用它，否则用自己。</summary>
        public AiConfig ForLongText()
        {
            return Pick(DeepProfile);
        }

        private AiConfig Pick(string name)
        {
            AiConfig p;
            // Falls back to this instance when the name is empty, no such profile exists, or the
            // profile lacks BaseUrl or Model.
            if (string.IsNullOrEmpty(name) || NamedProfiles == null || !NamedProfiles.TryGetValue(name, out p)) return this;
            return p != null && p.IsConfigured ? p : this;
        }

        private Dictionary<string, string> Snapshot()
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in ToMap(false)) d[kv.Key] = AiJson.Serialize(kv.Value);
            return d;
        }

        private Dictionary<string, object> ToMap(bool forFile)
        {
            var m = ConnectionMap(forFile);
            m["ProfileName"] = ProfileName;
            m["FastProfile"] = FastProfile;
            m["DeepProfile"] = DeepProfile;
            // The list is copied, so the map does not share the instance's list; a null list is
            // stored as null.
            m["Profiles"] = Profiles != null ? new List<string>(Profiles) : null;
            var named = new Dictionary<string, object>(StringComparer.Ordinal);
            if (NamedProfiles != null)
                foreach (var kv in NamedProfiles)
                    if (kv.Value != null) named[kv.Key] = kv.Value.ConnectionMap(forFile);
            m["NamedProfiles"] = named;
            m["ChatMaxTokens"] = ChatMaxTokens;
            m["ChatMaxContext"] = ChatMaxContext;
            m["ChatMaxToolRounds"] = ChatMaxToolRounds;
            m["ChatConfirm"] = ChatConfirm;
            m["ChatWidth"] = ChatWidth;
            m["ChatSide"] = ChatSide;
            m["ChatEnterSend"] = ChatEnterSend;
            m["ChatKeepSessions"] = ChatKeepSessions;
            return m;
        }

        private Dictionary<string, object> ConnectionMap(bool forFile)
        {
            var m = new Dictionary<string, object>(StringComparer.Ordinal);
            m["BaseUrl"] = BaseUrl;
            m["Model"] = Model;
            m["ApiKey"] = forFile ? Protect(ApiKey) : ApiKey;
            m["Temperature"] = Temperature;
            m["MaxTokens"] = MaxTokens;
            m["TimeoutSeconds"] = TimeoutSeconds;
            return m;
        }

        private void FromMap(Dictionary<string, object> m)
        {
            BaseUrl = AiJson.Str(m, "BaseUrl", BaseUrl);
            Model = AiJson.Str(m, "Model", Model);
            // The default here is empty, not the current key, so a file without ApiKey clears it.
            ApiKey = Unprotect(AiJson.Str(m, "ApiKey", ""));
            Temperature = Dbl(m, "Temperature", Temperature);
            MaxTokens = AiJson.Int(m, "MaxTokens", MaxTokens);
            TimeoutSeconds = AiJson.Int(m, "TimeoutSeconds", TimeoutSeconds);
            ProfileName = AiJson.Str(m, "ProfileName", ProfileName);
            FastProfile = AiJson.Str(m, "FastProfile", FastProfile);
            DeepProfile = AiJson.Str(m, "DeepProfile", DeepProfile);
            // Profiles is replaced only when the file has an array, and non-string items are
            // dropped.
            object[] names = AiJson.Arr(m, "Profiles");
            if (names != null)
            {
                Profiles = new List<string>();
                foreach (object n in names) if (n is string) Profiles.Add((string)n);
            }
            Dictionary<string, object> named = AiJson.Obj(m, "NamedProfiles");
            if (named != null)
            {
                // Entries are added to the existing dictionary, and non-object values are skipped.
                // Each nested map holds only connection keys, so the new profile's other fields
                // stay at their defaults, and its ProfileName is forced to the dictionary key.
                foreach (var kv in named)
                {
                    var pm = kv.Value as Dictionary<string, object>;
                    if (pm == null) continue;
                    var p = new AiConfig();
                    p.FromMap(pm);
                    p.ProfileName = kv.Key;
                    NamedProfiles[kv.Key] = p;
                }
            }
            ChatMaxTokens = AiJson.Int(m, "ChatMaxTokens", ChatMaxTokens);
            ChatMaxContext = AiJson.Int(m, "ChatMaxContext", ChatMaxContext);
            ChatMaxToolRounds = AiJson.Int(m, "ChatMaxToolRounds", ChatMaxToolRounds);
            ChatConfirm = AiJson.Str(m, "ChatConfirm", ChatConfirm);
            ChatWidth = AiJson.Int(m, "ChatWidth", ChatWidth);
            ChatSide = AiJson.Str(m, "ChatSide", ChatSide);
            object b;
            // Only a JSON boolean is accepted; a string such as "true" leaves the current value.
            if (m.TryGetValue("ChatEnterSend", out b) && b is bool) ChatEnterSend = (bool)b;
            ChatKeepSessions = AiJson.Int(m, "ChatKeepSessions", ChatKeepSessions);
        }

        private static double Dbl(Dictionary<string, object> m, string key, double def)
        {
            object v;
            if (!m.TryGetValue(key, out v) || v == null) return def;
            // Accepts integers, decimals and numeric strings; anything else returns the default.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        private static Dictionary<string, object> ReadFile()
        {
            string path = FilePath;
            if (!File.Exists(path)) return null;
            try
            {
                var m = AiJson.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                // A malformed file yields null, so Load uses defaults and Save starts from an
                // empty map, which replaces the file.
                if (m == null) Log.Error("AI 配置文件格式错误，已使用默认值: {0}", path);
                return m;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "读取 AI 配置失败");
                return null;
            }
        }

        private static string Protect(string key)
        {
            // An empty key is stored as an empty string rather than encrypted.
            if (string.IsNullOrEmpty(key)) return "";
            // The Windows data protection API with CurrentUser scope means only the same Windows
            // user can decrypt the value.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception ex)
            {
                // A key encrypted by another user or machine cannot be read; it must be entered again.
                Log.Error(ex, "API Key 解密失败");
                return "";
            }
        }
    }
}
