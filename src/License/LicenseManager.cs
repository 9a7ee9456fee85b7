/*
 * Decides whether the application runs as a trial, licensed or expired copy. It works from a small
 * key=value state file and an activation key that is checked offline against a built-in RSA public
 * key. Initialize, or the first property read through Current, loads the file into an immutable
 * Snapshot. State and StatusText derive their answer from that snapshot and the current UTC clock,
 * so a trial or key end takes effect without reloading. TryActivate runs Verify, which checks the
 * key's layout, signature, machine field and end date, then saves and publishes a new snapshot.
 * Writers serialize on _gate and replace the snapshot whole, while readers take no lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using NoteMark.Engine;
using NoteMark.Util;

namespace NoteMark.License
{
    public enum LicenseState { Trial, Licensed, Expired }

    public enum ActivateError { None, BadFormat, BadSignature, WrongMachine, Expired }

    /// <summary>
    /// 授权状态：首次启动起 14 天试用，之后到期；授权码（NMK- 开头）离线验签并绑定机器码。
    /// 状态文件：%LocalAppData%\NoteMark\license.dat（key=value，每行一项）。
    /// </summary>
    public sealed class LicenseManager
    {
        public const int TrialDays = 14;
        private const string KeyPrefix = "NMK-";
        private const string StoreFileName = "license.dat";

        // RSA-2048 public key (PKCS#1 v1.5, SHA-256). The private half is not kept anywhere.
        private const string PublicModulus =
            "rhH7WCSZf2TivwRclQ/HlcjIgGUW6J6GBB5SecrMIilOykMHOqe9kP6MDsnLmFu3oIfIefongTwgHOPEgWSzZjCzUVcm9Q2viACPub89cQ40eZuh" +
            "YET+mQ36QHbmK3RfgRmr+ayjMWick/YXLMHJiF5WyO5f4Z21Np8Luu/tfEZ4EgzyfDeXuS1XvI1A+ETzHlxoHSWTn+jrDUMmjShJzqL0pK8c1xd0" +
            "4yYVIX1+mqPAfbheJ9lbnsFjBOacsIJFkMRaN4/HvTC1SkULMEFUo2CUosvJXfW8L1T366BpnWiUvvvc4+9XtUBQvJQCQLWNRg2Zh0iudayhEtKq2269jw==";
        private const string PublicExponent = "AQAB";
        /// <summary>
        /// Byte length of a signature made with a 2048-bit key; Verify rejects any other length as
        /// BadFormat before the RSA check runs.
        /// </summary>
        private const int SignatureBytes = 256;

        private static readonly LicenseManager _instance = new LicenseManager();
        public static LicenseManager Instance { get { return _instance; } }

        private readonly object _gate = new object();
        /// <summary>
        /// Computed once on first use, thread-safely, and then shared by Verify and the MachineCode
        /// property.
        /// </summary>
        private readonly Lazy<string> _machineCode = new Lazy<string>(ComputeMachineCode, true);
        // Replaced as a whole, so readers on other threads always see a consistent snapshot.
        private volatile Snapshot _snap;

        private sealed class Snapshot
        {
            public bool StoreOk;             // false: store present but unreadable → 按到期处理
            /// <summary>
            /// Written back by Save in round-trip ("o") form and parsed as UTC on load; left at its
            /// default whenever StoreOk is false.
            /// </summary>
            public DateTime FirstStartUtc;
            public string Key;               // 已验证的授权码（无则 null）
            public DateTime? KeyExpiryUtc;   // null = 永久
        }

        private LicenseManager() { }

        /// <summary>
        /// Save creates this folder under ThemeConfig.DefaultRootDir when it is missing.
        /// </summary>
        private static string StorePath { get { return Path.Combine(ThemeConfig.DefaultRootDir(), StoreFileName); } }

        /// <summary>读取（或首次创建）状态文件。任何错误只记日志，不抛出。</summary>
        public void Initialize()
        {
            lock (_gate)
            {
                // The new snapshot is filled completely and published only at the end, so readers
                // never see a half-built one.
                var snap = new Snapshot();
                try
                {
                    string path = StorePath;
                    // A missing file starts the trial now and is saved at once, so later starts
                    // count from this moment.
                    if (!File.Exists(path))
                    {
                        snap.StoreOk = true;
                        snap.FirstStartUtc = DateTime.UtcNow;
                        Save(snap);
                        Log.Info("授权：首次启动，试用 {0} 天开始", TrialDays);
                    }
                    else
                    {
                        var map = ReadStore(path);
                        string first;
                        DateTime firstUtc;
                        // The timestamp must parse as UTC. Any other outcome leaves StoreOk false,
                        // so TrialDaysLeft returns 0, the state becomes Expired, and the stored
                        // key below is never tried.
                        if (map.TryGetValue("first", out first) &&
                            DateTime.TryParse(first, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out firstUtc))
                        {
                            snap.StoreOk = true;
                            snap.FirstStartUtc = firstUtc;
                        }
                        else Log.Error("授权：状态文件无法解析，按到期处理");

                        string key;
                        // A stored key counts only if it still verifies for this machine.
                        if (snap.StoreOk && map.TryGetValue("key", out key) && !string.IsNullOrEmpty(key))
                        {
                            DateTime? expiry;
                            // A stored key that has passed its end date fails here with Expired
                            // and is dropped, so after a restart StatusText shows the trial text
                            // instead of the renewal text.
                            if (Verify(key, out expiry) == ActivateError.None) { snap.Key = key; snap.KeyExpiryUtc = expiry; }
                            else Log.Error("授权：已保存的授权码无效，已忽略");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "授权：读取状态文件失败，按到期处理");
                    // Any exception discards what was read. An empty Snapshot has StoreOk false
                    // and no key, which gives Expired.
                    snap = new Snapshot();
                }
                _snap = snap;
            }
        }

        public LicenseState State
        {
            get
            {
                Snapshot s = Current();
                DateTime now = DateTime.UtcNow;
                // A key with no end date, or one whose end is still ahead, wins over the trial;
                // otherwise only the remaining trial days decide.
                if (s.Key != null && (s.KeyExpiryUtc == null || now < s.KeyExpiryUtc.Value)) return LicenseState.Licensed;
                return TrialDaysLeft(s, now) > 0 ? LicenseState.Trial : LicenseState.Expired;
            }
        }

        public string StatusText
        {
            get
            {
                Snapshot s = Current();
                DateTime now = DateTime.UtcNow;
                if (s.Key != null && (s.KeyExpiryUtc == null || now < s.KeyExpiryUtc.Value))
                    return s.KeyExpiryUtc == null ? "已激活（永久授权）"
                        : "已激活（有效期至 " + s.KeyExpiryUtc.Value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "）";
                // Reached only while the program keeps running past a key's end, because a reload
                // drops the expired key in Initialize.
                if (s.Key != null) return "授权已到期，请续费后重新激活";
                int left = TrialDaysLeft(s, now);
                return left > 0 ? "试用中（剩余 " + left + " 天）" : "试用已到期，请激活后继续使用";
            }
        }

        public string MachineCode { get { return _machineCode.Value; } }

        public bool TryActivate(string key, out ActivateError error)
        {
            DateTime? expiry;
            // Whitespace anywhere in the pasted key, such as line breaks, is removed first. This
            // cleaned form is what gets verified and stored.
            string clean = Clean(key);
            error = Verify(clean, out expiry);
            if (error != ActivateError.None)
            {
                Log.Info("授权：激活失败 ({0})", error);
                return false;
            }
            // Verification runs outside the lock; only the file write and the snapshot swap are
            // serialized.
            lock (_gate)
            {
                Snapshot cur = Current();
                // The first-start time is carried over, so activating never restarts or ends the
                // trial. The end date is not saved and is derived again from the key on each load.
                var snap = new Snapshot { StoreOk = cur.StoreOk, FirstStartUtc = cur.FirstStartUtc, Key = clean, KeyExpiryUtc = expiry };
                Save(snap);
                _snap = snap;
            }
            Log.Info("授权：激活成功");
            return true;
        }

        private Snapshot Current()
        {
            Snapshot s = _snap;
            if (s != null) return s;
            // Initialize always assigns _snap, so the read after it is not null.
            Initialize();
            return _snap;
        }

        /// <summary>
        /// Counts whole days, rounded up. With 0.5 days used, 13.5 are left and 14 is reported;
        /// with 13.2 used, 0.8 are left and 1 is reported; from 14 days on the result is 0.
        /// </summary>
        private static int TrialDaysLeft(Snapshot s, DateTime nowUtc)
        {
            if (!s.StoreOk) return 0;
            TimeSpan used = nowUtc - s.FirstStartUtc;
            // A first-start date in the future (edited file or clock turned back) does not extend the trial.
            if (used < TimeSpan.Zero) return 0;
            double left = TrialDays - used.TotalDays;
            return left > 0 ? (int)Math.Ceiling(left) : 0;
        }

        private static string Clean(string key)
        {
            if (key == null) return "";
            var sb = new StringBuilder(key.Length);
            foreach (char c in key) if (!char.IsWhiteSpace(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>NMK-{payload}.{signature}，两段均为 base64url；payload = "机器码|yyyyMMdd"（0 = 永久）。</summary>
        private ActivateError Verify(string key, out DateTime? expiryUtc)
        {
            expiryUtc = null;
            // The prefix is matched ignoring case. The rest must split on '.' into exactly two
            // base64url parts.
            if (!key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)) return ActivateError.BadFormat;
            string[] parts = key.Substring(KeyPrefix.Length).Split('.');
            if (parts.Length != 2) return ActivateError.BadFormat;
            byte[] payload = FromBase64Url(parts[0]);
            byte[] sig = FromBase64Url(parts[1]);
            if (payload == null || payload.Length == 0 || sig == null || sig.Length != SignatureBytes) return ActivateError.BadFormat;

            string text;
            // This decoder throws on invalid UTF-8 instead of substituting characters, so
            // malformed payload bytes give BadFormat.
            try { text = new UTF8Encoding(false, true).GetString(payload); }
            catch (DecoderFallbackException) { return ActivateError.BadFormat; }
            string[] fields = text.Split('|');
            // Exactly one '|' and a non-empty machine field are required.
            if (fields.Length != 2 || fields[0].Length == 0) return ActivateError.BadFormat;
            DateTime? expiry = null;
            if (fields[1] != "0")
            {
                DateTime d;
                // The date is read as local midnight. Adding a day moves the end to the following
                // local midnight, which is then converted to UTC for the comparison with UtcNow.
                if (!DateTime.TryParseExact(fields[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d))
                    return ActivateError.BadFormat;
                expiry = d.AddDays(1).ToUniversalTime();   // 到期日当天仍有效
            }

            // Checks run in this order: layout, signature, machine, end date. So a genuine key
            // issued for another computer reports WrongMachine, and a forged key reports
            // BadSignature whatever machine it names.
            if (!VerifySignature(payload, sig)) return ActivateError.BadSignature;
            // The machine code is uppercase hex, and this comparison ignores case.
            if (!string.Equals(fields[0], MachineCode, StringComparison.OrdinalIgnoreCase)) return ActivateError.WrongMachine;
            if (expiry != null && DateTime.UtcNow >= expiry.Value) return ActivateError.Expired;
            expiryUtc = expiry;
            return ActivateError.None;
        }

        private static bool VerifySignature(byte[] data, byte[] sig)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(PublicModulus),
                        Exponent = Convert.FromBase64String(PublicExponent)
                    });
                    // The signature covers the raw payload bytes, not the decoded text, so the
                    // payload must reach here unchanged.
                    return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException ex)
            {
                // A key or signature the RSA provider rejects by throwing is logged and counted as
                // a bad signature.
                Log.Error(ex, "授权：验签失败");
                return false;
            }
        }

        private static byte[] FromBase64Url(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Base64url uses '-' and '_' and drops the padding, which is restored from the length.
            // For example, a 6-character part gets "==" to reach 8. A remainder of 1 is never
            // valid base64 and gives null.
            string b = s.Replace('-', '+').Replace('_', '/');
            switch (b.Length % 4)
            {
                case 2: b += "=="; break;
                case 3: b += "="; break;
                case 1: return null;
            }
            try { return Convert.FromBase64String(b); }
            catch (FormatException) { return null; }
        }

        private static Dictionary<string, string> ReadStore(string path)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each line is split at its first '=', so values may contain '='. Keys ignore case,
            // lines without '=' or with nothing before it are skipped, and a repeated key keeps
            // its last value.
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                if (i > 0) map[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return map;
        }

        private static void Save(Snapshot s)
        {
            try
            {
                string path = StorePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var sb = new StringBuilder();
                // Only the first start and the key are written, as CRLF-separated lines in UTF-8
                // without a byte order mark.
                sb.Append("first=").Append(s.FirstStartUtc.ToString("o", CultureInfo.InvariantCulture)).Append("\r\n");
                if (s.Key != null) sb.Append("key=").Append(s.Key).Append("\r\n");
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { Log.Error(ex, "授权：保存状态文件失败"); }
        }

        /// <summary>本机机器码：MachineGuid（无则计算机名）的 SHA-256 前 10 字节，分 5 组。</summary>
        private static string ComputeMachineCode()
        {
            string seed = null;
            try
            {
                // The 64-bit registry view is opened explicitly so that a 32-bit process reads the
                // same MachineGuid as a 64-bit one. Any failure falls back to the computer name.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    seed = k?.GetValue("MachineGuid") as string;
            }
            catch { }
            if (string.IsNullOrEmpty(seed)) seed = Environment.MachineName;

            byte[] h;
            // The seed is upper-cased and prefixed before hashing, so the result does not depend
            // on the seed's case.
            using (SHA256 sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes("NoteMark|" + seed.ToUpperInvariant()));
            var sb = new StringBuilder();
            // Ten hash bytes give 20 uppercase hex digits, with a dash before bytes 2, 4, 6 and 8:
            // five groups of four, as in XXXX-XXXX-XXXX-XXXX-XXXX.
            for (int i = 0; i < 10; i++)
            {
                if (i > 0 && i % 2 == 0) sb.Append('-');
                sb.Append(h[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
