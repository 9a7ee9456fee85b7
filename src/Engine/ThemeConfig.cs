/*
 * Loads, caches and manages CSS themes for rendering. Under the root directory, config.txt names
 * the selected theme and holds extra key=value overrides, and the themes folder holds __global.css
 * plus one file per theme. Load reads config.txt, merges the :root custom properties of the global
 * file and then the theme into Vars, resolves feature switches (overrides beat the global file,
 * which beats the theme), and parses both files' CSS into Style. The style getters then check Vars
 * first, Style next and a caller fallback last. LoadDefault shares one cached instance until
 * SetSelected or InvalidateCache clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace NoteMark.Engine
{
    /// <summary>
    /// 主题配置：内核固定，主题为可替换的 CSS 文件。
    ///
    /// 目录结构（位于 %LocalAppData%\NoteMark）：
    ///   NoteMark\
    ///     ├─ themes\
    ///     │   ├─ __global.css          全局样式变量（所有主题共享，可编辑）
    ///     │   ├─ 默认主题.css          默认主题（首次生成，可自行修改/整个目录替换）
    ///     │   ├─ GitHub.css / GitHub Dark.css / Newsprint.css / Night.css / ...  内置设计模板（首次生成）
    ///     │   ├─ 暗色主题.css          旧版自动生成的暗色主题（升级时自动删除）
    ///     │   ├─ 护眼绿.css            旧版自动生成的护眼主题（升级时自动删除）
    ///     │   └─ 你的主题.css          自行添加即可被识别，最多 <see cref="MaxThemes"/> 个
    ///     └─ config.txt                当前选中的主题 + 兼容旧配置的覆盖项
    ///
    /// 生效优先级：
    ///   样式变量：具体主题（选中的 xxx.css 中的 :root 变量）> 全局配置（__global.css）
    ///   功能开关：兼容旧 config.txt > 全局配置（__global.css）> 具体主题
    /// </summary>
    public sealed class ThemeConfig
    {
        // ================== 解析出的主题模型（无状态、纯函数的部分）==================

        public const string GlobalThemeFile = "__global.css";
        /// <summary>
        /// ListThemes puts this name first, and EnsureDefaultThemes selects it when config.txt
        /// names no existing theme. Its content is one of the DefaultThemeFiles entries, so
        /// generating the defaults creates it unless a file of that name already exists.
        /// </summary>
        public const string DefaultThemeFile = "默认主题.css";
        /// <summary>
        /// Upper bound on the length of the ListThemes result. SetSelected accepts only names that
        /// ListThemes returns, so a theme sorted past this position, counting the default in first
        /// place, cannot be selected through SetSelected.
        /// </summary>
        public const int MaxThemes = 30;
        // 是否在代码行上添加行号
        public bool CodeLineNumbers = false;
        // 代码块是否带表格边框；false（缺省）= 无边框
        public bool CodeBorder = false;
        // 分隔线字符数
        public const int HrChars = 90;
        // 不在构造时扫描 themes 目录；ListThemes/LoadVarsFrom 自带存在性判断
        private readonly string _rootDir;
        /// <summary>
        /// Process-wide instance handed out by LoadDefault. It is volatile so a thread that reads
        /// it outside the lock sees a reference fully published by the thread that loaded it. Null
        /// means the next LoadDefault reloads everything from disk.
        /// </summary>
        private static volatile ThemeConfig _cached;
        /// <summary>
        /// Guards the check-load-assign sequence in LoadDefault and the reset in InvalidateCache,
        /// so two threads that miss the cache at the same moment perform only one Load.
        /// </summary>
        private static readonly object _cacheLock = new object();
        // 缓存签名：装载时的 Fingerprint()
        public string LoadedFingerprint;
        /// <summary>
        /// TyporaStyle：从合并后的主题 CSS（__global.css + 选中主题）解析出的样式描述对象；
        /// 解析失败时为 TyporaStyle.Empty()。
        /// </summary>
        public TyporaStyle Style;
        // 条块 / 段落 / 列表项间距（pt）
        public const string BlockSpacePt = "6.0";
        /// <summary>
        /// The spacings are kept as invariant-format strings with one decimal rather than as
        /// numbers, the same "0.0" text shape that LineSpacingPtFor returns.
        /// </summary>
        public const string ParagraphSpacePt = "6.0";
        public const string ListItemSpacePt = "4.0";
        // 主题文件读取上限（超出部分截断）
        private const int MaxThemeFileBytes = 2097152;

        /// <summary>
        /// Horizontal rule colour. An explicit --hr-color, normalised by CssVal.NormColor, wins;
        /// otherwise a fixed grey is chosen by IsDarkTheme. Every shipped theme sets --hr-color and
        /// the shipped __global.css does not, so the grey only applies to user themes without the
        /// variable.
        /// </summary>
        public string HrColor()
        {
            // 优先主题显式 --hr-color；否则按基底色推断暗/亮
            string v = CssVal.NormColor(GetVar("--hr-color", null));
            // When NormColor yields null or empty, for example because the variable is missing,
            // the method falls through to the brightness test instead of returning that value.
            if (!string.IsNullOrEmpty(v)) return v;
            // 亮基底主题
            if (!this.IsDarkTheme()) return "#9E9E9E";
            // ========== 暗基底（深色主题） ==========
            return "#606060";
        }

        // body 基底色亮度判定：正文色足够亮即视为暗色主题
        private bool IsDarkTheme()
        {
            // With no parsed Style or no base colour, the theme counts as light, so HrColor then
            // uses the lighter of its two greys.
            string baseColor = Style != null ? Style.BaseColor : null;
            if (string.IsNullOrEmpty(baseColor)) return false;
            // Only a six-digit hex colour is understood. The pattern is not anchored, so it takes
            // the first '#' followed by six hex digits anywhere in the string. Shorthand such as
            // #FFF, or rgb() notation, fails the match and makes the method return false.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(baseColor, "#([0-9a-fA-F]{6})");
            if (!m.Success) return false;
            // The six digits are parsed as one 24-bit number; the shifts and masks below split it
            // into red, green and blue bytes of 0 to 255.
            int v = System.Convert.ToInt32(m.Groups[1].Value, 16);
            int r = (v >> 16) & 0xFF, g = (v >> 8) & 0xFF, b = v & 0xFF;
            // Weighted brightness 0.299R + 0.587G + 0.114B in integer thousandths, truncated; over
            // 160 means light text, hence a dark page. Example #C5C8C6: 197*299 + 200*587 +
            // 198*114 = 198875, divided by 1000 gives 198, which is over 160, so the theme is
            // dark. Example #232B34: 10465 + 25241 + 5928 = 41634, divided by 1000 gives 41, so
            // the theme is light.
            return ((r * 299 + g * 587 + b * 114) / 1000) > 160;
        }

        // 默认构造：使用默认根目录
        public ThemeConfig() : this(null) { }
        /// <summary>
        /// Feature switch that defaults to true. ApplyVars may change it from
        /// --enable-latex-to-image in the merged and global :root blocks, and finally from the
        /// latex-to-image line of config.txt. Fingerprint includes it, so toggling it changes the
        /// signature.
        /// </summary>
        public bool LatexToImage = true;
        /// <summary>
        /// Bare file name inside ThemesDir, taken from the theme= line of config.txt or from
        /// SetSelected. Empty means no theme file is merged, ThemeCss returns an empty string, and
        /// Fingerprint stamps only config.txt and __global.css.
        /// </summary>
        public string SelectedTheme = "";
        /// <summary>
        /// Merged custom properties from :root blocks, global file first and selected theme second,
        /// so a theme value replaces a global one with the same name. Keys compare
        /// case-insensitively, so GetVar("--Code-Bg") finds --code-bg.
        /// </summary>
        public readonly Dictionary<string, string> Vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every config.txt key other than theme, with its trimmed value, so Save can write it back
        /// unchanged. ApplyVars reads latex-to-image, code-line-numbers, code-border and
        /// render-code-style from here. The dictionary ignores key case.
        /// </summary>
        private readonly Dictionary<string, string> _overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // ---------------- 实例（与目录绑定）----------------

        public ThemeConfig(string rootDir)
        {
            // A null or empty argument falls back to DefaultRootDir. The constructor touches no
            // files; existence checks and directory creation happen later, inside the methods that
            // read or write.
            _rootDir = string.IsNullOrEmpty(rootDir) ? DefaultRootDir() : rootDir;
        }

        /// <summary>
        /// Read-only: an instance stays bound to one root for its whole life, and every derived
        /// path below is built from it.
        /// </summary>
        public string RootDir
        {
            get { return _rootDir; }
        }

        public string ThemesDir
        {
            // Recomputed on each access rather than stored, so ThemesDir, ConfigPath and every
            // theme file path always agree with RootDir.
            get { return System.IO.Path.Combine(_rootDir, "themes"); }
        }

        private string ConfigPath
        {
            // config.txt sits directly in the root, beside the themes folder rather than inside
            // it. That is why Save only needs to create the root directory.
            get { return System.IO.Path.Combine(_rootDir, "config.txt"); }
        }

        public static string DefaultRootDir()
        {
            // Per-user local application data folder plus a NoteMark subfolder. Nothing here
            // creates it; Save creates the root, and EnsureDefaultThemes creates the themes folder
            // (and with it any missing parents).
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NoteMark");
        }

        /// <summary>
        /// Returns the shared instance for the default root. With double-checked locking, it is
        /// loaded at most once per cache lifetime, however many threads ask at the same moment.
        /// </summary>
        public static ThemeConfig LoadDefault()
        {
            // 缓存命中时直接返回，不持有锁；
            // 未命中时加锁并再次检查后装载，防止多线程重复装载。
            ThemeConfig c = _cached;
            // Fast path without the lock. The volatile field is read once into a local, so the
            // null test and the returned value are the same reference even if another thread
            // invalidates in between.
            if (c != null) return c;
            lock (_cacheLock)
            {
                // Second check inside the lock: a thread that waited while another thread loaded
                // finds the field already set and skips its own Load. Load(null) resolves to
                // DefaultRootDir.
                if (_cached == null) _cached = Load(null);
                return _cached;
            }
        }

        /// <summary>供 UI 在用户改主题确认后调用，使下次转换看到新样式而不需重启</summary>
        public static void InvalidateCache()
        {
            // Only clears the shared reference. Instances already handed out keep their old Vars,
            // Style and switches, and the next LoadDefault builds a new one from disk. SetSelected
            // calls this after saving config.txt.
            lock (_cacheLock) _cached = null;
        }

        /// <summary>
        /// 样式签名：影响渲染的所有输入（选中主题名 + config.txt + __global.css + 选中主题文件
        /// 的 mtime/size + 功能开关 + 常用 --var）串联后计算 FNV-1a 64 位哈希，输出 16 位十六进制串。
        /// </summary>
        public string Fingerprint()
        {
            StringBuilder sb = new StringBuilder(256);
            // The null-coalesce keeps the signature computable when a caller has assigned null to
            // the public SelectedTheme field. Null and an empty name then hash the same.
            sb.Append(SelectedTheme ?? "").Append('\u0001');
            // config.txt is stamped, so editing an override line or the theme line changes the
            // signature even though its values are not otherwise hashed here.
            AppendFileStamp(sb, ConfigPath);
            AppendFileStamp(sb, System.IO.Path.Combine(ThemesDir, GlobalThemeFile));
            // With no selected theme, only config.txt and __global.css are stamped, so the built
            // string has one part fewer than when a theme is chosen.
            if (!string.IsNullOrEmpty(SelectedTheme))
                AppendFileStamp(sb, System.IO.Path.Combine(ThemesDir, SelectedTheme));
            // 把常用选项也写进签名（即使选中主题文件不动，改开关也要失效）
            sb.Append('\u0001').Append(LatexToImage ? '1' : '0').Append(CodeLineNumbers ? '1' : '0').Append(CodeBorder ? '1' : '0');
            // 显式列出影响渲染的 --var，取值变化时签名随之改变
            foreach (string k in new string[]{
                "--code-bg","--code-fg","--code-font","--code-size","--code-linenum","--mermaid-theme",
                "--quote-bg","--quote-fg","--tbl-head-bg","--tbl-head-fg","--write-max-width","--line-height"
                , "--src-bg","--src-fg" })
                sb.Append('\u0001').Append(GetVar(k, ""));
            // FNV-1a over 64 bits: start from the offset basis; for each character, XOR it into
            // the hash, then multiply by the FNV prime, relying on ulong multiplication keeping
            // the low 64 bits. Characters are UTF-16 code units, so a Chinese theme name
            // contributes one 16-bit value per character rather than UTF-8 bytes.
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < sb.Length; i++) { h ^= sb[i]; h *= 1099511628211UL; }
            // Exactly 16 lowercase hex digits, zero-padded; a hash of 0xAB, for example, would
            // print as 00000000000000ab.
            return h.ToString("x16");
        }

        // 文件 (存在？长度 + LastWriteTimeUtc) 加入签名；不存在用 "-" 保证 add/rm 时签名也变
        private static void AppendFileStamp(StringBuilder sb, string path)
        {
            // Errors such as an invalid character in a path append '?' instead of propagating, so
            // a bad theme name in config.txt cannot make Fingerprint throw.
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(path);
                sb.Append('\u0001');
                // A missing file writes '-', so creating or deleting the file changes the
                // signature even though there is no timestamp to record.
                if (!fi.Exists) { sb.Append('-'); return; }
                // Last-write ticks in UTC, a colon, then the byte length. File content is never
                // read, so the signature depends only on these two numbers for each file.
                sb.Append(fi.LastWriteTimeUtc.Ticks).Append(':').Append(fi.Length);
            }
            catch { sb.Append('\u0001').Append('?'); }
        }

        // ================== 解析 ==================

        public static ThemeConfig Load(string rootDir)
        {
            // Builds a fresh, uncached instance for the given root (null means DefaultRootDir).
            // LoadDefault wraps this call with the shared cache.
            ThemeConfig c = new ThemeConfig(rootDir);
            // config.txt must be read first: it sets SelectedTheme, which decides the theme file
            // to merge, and fills the overrides that ApplyVars consults last.
            c.ReadConfigFile();
            // 全局变量：先并入 Vars（被选中主题覆盖），再单独保留一份供功能开关以全局文件为准
            string globalCssPath = System.IO.Path.Combine(c.ThemesDir, GlobalThemeFile);
            // Parsed into its own dictionary as well as merged into Vars, so that ApplyVars can
            // re-apply the global switches after the theme's. A missing or unreadable global file
            // yields an empty dictionary.
            Dictionary<string, string> globalVars = ParseVars(ReadFileSafe(globalCssPath));
            // Global properties enter Vars before the theme's, so a theme definition of the same
            // name replaces them.
            c.LoadVarsFrom(globalCssPath);
            string sel = c.SelectedTheme;
            // The theme is merged only if its file exists. A stale name in config.txt leaves Vars
            // with global values only, while SelectedTheme keeps the name and Fingerprint stamps
            // the file as missing.
            if (!string.IsNullOrEmpty(sel) && System.IO.File.Exists(System.IO.Path.Combine(c.ThemesDir, sel)))
                c.LoadVarsFrom(System.IO.Path.Combine(c.ThemesDir, sel));
            // Switches are resolved only after both merges, because ApplyVars needs the final Vars
            // and the separate global copy.
            c.ApplyVars(globalVars);
            // Style is built from the raw text of both files, independently of Vars. The colour
            // getters later combine the two sources.
            c.ParseStyle();
            // Computed last so it reflects the switches and Vars just resolved. Calling
            // Fingerprint again on this instance returns the same value until a stamped file, a
            // switch or a listed variable changes.
            c.LoadedFingerprint = c.Fingerprint();
            return c;
        }

        /// <summary>
        /// Fills Style from the combined CSS of both files. The field is always assigned: either a
        /// resolved style or TyporaStyle.Empty().
        /// </summary>
        private void ParseStyle()
        {
            try
            {
                // Global CSS comes first and the theme second, joined by a newline so the last
                // rule of one file cannot run into the first selector of the next. Both files are
                // read again from disk here rather than reused from the variable pass.
                string css = GlobalCss() + "\n" + ThemeCss();
                // Any exception from CssSheet.Parse or TyporaStyle.Resolve is caught and leaves
                // Style as TyporaStyle.Empty() rather than null.
                Style = TyporaStyle.Resolve(CssSheet.Parse(css));
            }
            catch { Style = TyporaStyle.Empty(); }
        }

        // ================== 主题生成 / 管理 ==================

        /// <summary>
        /// 生成配置目录与默认样式模板：删除旧版残留主题，补齐缺失的 <see cref="DefaultThemeFiles"/>（已存在的文件不覆盖），
        /// 当前未选中有效主题时切换到默认主题。
        /// </summary>
        public static void EnsureDefaultThemes()
        {
            // All failures are logged and swallowed, so startup continues even when the folder
            // cannot be written. Files already deleted or written before the failure stay as they
            // are.
            try
            {
                // Works on a fresh instance for the default root rather than the cached one. It
                // reads config.txt first so that SetSelected, which saves, rewrites the existing
                // override lines instead of dropping them.
                ThemeConfig c = new ThemeConfig(null);
                c.ReadConfigFile();
                string themesDir = c.ThemesDir;
                // CreateDirectory also creates any missing parents, so this builds the root folder
                // and the themes folder together on first run.
                if (!Directory.Exists(themesDir)) Directory.CreateDirectory(themesDir);

                // 清理旧版本残留文件（删除已有文件）
                foreach (string old in RemovedThemeFiles)
                {
                    string oldPath = Path.Combine(themesDir, old);
                    // Old files are deleted before the defaults are written. If one of them was
                    // the selected theme, the check further down finds it missing and switches to
                    // the default theme.
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                }

                // 生成缺失的默认模板（含全局配置 __global.css）；已有文件保留用户修改
                foreach (KeyValuePair<string, string> entry in DefaultThemeFiles)
                {
                    // Keys are bare file names. __global.css is one of the entries, so the global
                    // file is created the same way as the themes.
                    string dest = Path.Combine(themesDir, entry.Key);
                    // Only absent files are written, so user edits to a shipped theme or to
                    // __global.css survive every call, and a deleted shipped file reappears on the
                    // next one.
                    if (!File.Exists(dest))
                        File.WriteAllText(dest, entry.Value, Encoding.UTF8);
                }

                // Falls back when config.txt has no theme line, an empty one, or names a file that
                // is gone, for example one just removed by the cleanup above.
                if (string.IsNullOrEmpty(c.SelectedTheme) || !File.Exists(Path.Combine(themesDir, c.SelectedTheme)))
                {
                    // ListThemes always lists the default name once the folder exists, so this
                    // passes validation, writes config.txt and clears the shared cache.
                    c.SetSelected(DefaultThemeFile);
                }
            }
            catch (Exception ex)
            {
                NoteMark.Util.Log.Error(ex, "生成默认主题失败");
            }
        }

        // 列出主题文件（不含 __global.css），默认主题置顶，最多 MaxThemes 个
        public List<string> ListThemes()
        {
            // A missing folder or an enumeration error returns whatever was collected so far:
            // empty in both cases, since results are added only after sorting.
            List<string> result = new List<string>();
            try
            {
                DirectoryInfo di = new DirectoryInfo(ThemesDir);
                if (!di.Exists) return result;
                List<string> names = new List<string>();
                // Only bare names are kept, not paths, matching how SelectedTheme stores a theme.
                foreach (FileInfo fi in di.GetFiles("*.css"))
                {
                    // __global.css is excluded regardless of letter case, so it can never be
                    // offered or accepted as a theme.
                    if (!string.Equals(fi.Name, GlobalThemeFile, StringComparison.OrdinalIgnoreCase))
                        names.Add(fi.Name);
                }
                // Sorted by the current culture, so the relative order of the Chinese-named
                // built-ins and the Latin-named ones depends on the user's locale settings.
                names.Sort((a, b) => string.Compare(a, b, StringComparison.CurrentCulture));
                // Remove and then Insert moves the default to the top. Insert runs whether or not
                // the default file exists, so the default name always comes first whenever the
                // folder exists. List.Remove matches by ordinal, case-sensitive equality.
                names.Remove(DefaultThemeFile);
                names.Insert(0, DefaultThemeFile);
                foreach (string n in names)
                {
                    result.Add(n);
                    // Stops once MaxThemes names are collected: with 40 css files, for example,
                    // the result holds the default plus the first 29 others in sort order.
                    if (result.Count >= MaxThemes) break;
                }
            }
            catch { }
            return result;
        }

        // 选中主题并写回 config.txt；主题不在列表中时返回 false
        public bool SetSelected(string themeFile)
        {
            // Null or empty names are rejected before any file access, and nothing is saved.
            if (string.IsNullOrEmpty(themeFile)) return false;
            bool found = false;
            foreach (string t in ListThemes())
            {
                // Matching ignores letter case, but SelectedTheme stores themeFile exactly as the
                // caller wrote it, so config.txt may record a different case from the name on
                // disk.
                if (string.Equals(t, themeFile, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
            }
            if (!found) return false;
            SelectedTheme = themeFile;
            // Save swallows write errors, so a true result means the name was accepted, not that
            // config.txt was written.
            Save();
            // Only the shared cache is cleared. This instance keeps the Vars, Style and switches
            // of the theme that was loaded before, until a new Load.
            InvalidateCache();
            return true;
        }

        public string GlobalCss()
        {
            // Raw text of __global.css, or an empty string when the file is missing, empty or
            // unreadable. Nothing is cached: each call reads the disk.
            return ReadFileSafe(Path.Combine(ThemesDir, GlobalThemeFile));
        }

        public string ThemeCss()
        {
            // No selected theme yields an empty string, so ParseStyle then parses the global CSS
            // followed by a lone newline.
            if (string.IsNullOrEmpty(SelectedTheme)) return "";
            return ReadFileSafe(Path.Combine(ThemesDir, SelectedTheme));
        }

        /// <summary>
        /// Looks only in the merged Vars. config.txt overrides never feed this lookup; they affect
        /// only the feature switches.
        /// </summary>
        public string GetVar(string name, string fallback)
        {
            string v;
            // The fallback, which may be null, is returned only when the name is absent. A name
            // present with a blank value returns the empty string instead.
            if (!Vars.TryGetValue(name, out v)) return fallback;
            return v;
        }

        // ================== 样式取值 ==================

        // 行高倍数：主题未给出或无效时取 1.3
        public double LineMultOrDefault
        {
            // A null LineMult, zero, a negative value and NaN all give 1.3; the test !(m > 0) is
            // also true for NaN. Any positive value, such as 1.65, is returned as is.
            get
            {
                double? m = null;
                if (Style != null) m = Style.LineMult;
                if (!m.HasValue || !(m.Value > 0)) return 1.3;
                return m.Value;
            }
        }

        /// <summary>
        /// A non-positive size is treated as 12pt. The product is rounded to one decimal and
        /// formatted with the invariant culture, so the decimal mark is always a dot. Example: 12pt
        /// with a multiplier of 1.65 gives "19.8"; 0pt with no style gives 12 × 1.3 = "15.6".
        /// </summary>
        public string LineSpacingPtFor(double fontSizePt)
        {
            if (fontSizePt <= 0) fontSizePt = 12;
            return Math.Round(fontSizePt * LineMultOrDefault, 1).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }

        // 颜色取值优先级：--var > 主题 CSS 规则 > fallback
        private string OrStyleColor(string varName, string cssValue, string fallback)
        {
            // Each candidate passes through CssVal.NormColor and the first non-empty result wins:
            // the --var from Vars, then the colour Style extracted from the CSS rules, then the
            // normalised fallback.
            string v = CssVal.NormColor(GetVar(varName, null));
            if (!string.IsNullOrEmpty(v)) return v;
            v = CssVal.NormColor(cssValue);
            if (!string.IsNullOrEmpty(v)) return v;
            string fb = CssVal.NormColor(fallback);
            if (!string.IsNullOrEmpty(fb)) return fb;
            // If even the fallback does not normalise, it is returned untouched, so a null
            // fallback yields null and an unrecognised fallback comes back exactly as passed.
            return fallback;
        }

        public string CodeBg(string fallback)
        {
            // None of the shipped theme files define --code-bg in :root, so for them the result
            // comes from Style.CodeBg or the caller's fallback, unless a user adds the variable.
            return OrStyleColor("--code-bg", Style != null ? Style.CodeBg : null, fallback);
        }

        public string CodeFg(string fallback)
        {
            // Same precedence for the code text colour: --code-fg, then Style.CodeFg, then the
            // fallback.
            return OrStyleColor("--code-fg", Style != null ? Style.CodeFg : null, fallback);
        }

        public string CodeFont(string fallback)
        {
            // The font comes from Style only; no variable is looked up here. An empty or missing
            // value returns the fallback before CssVal.SafeFont is called, and SafeFont also
            // receives the fallback for its own use.
            string font = Style != null ? Style.CodeFont : null;
            if (string.IsNullOrEmpty(font)) return fallback;
            return CssVal.SafeFont(font, fallback);
        }

        public string CodeSizePt(string fallback)
        {
            double? px = null;
            if (Style != null) px = Style.CodePx;
            // No pixel size from Style returns the caller's fallback string unchanged. Otherwise
            // CssVal.Pt converts the pixel value to a point string.
            if (!px.HasValue) return fallback;
            return CssVal.Pt(px.Value);
        }

        public string QuoteBg(string fallback)
        {
            // Blockquote colours use the same three-step precedence as the code colours, with
            // --quote-bg and --quote-fg checked first.
            return OrStyleColor("--quote-bg", Style != null ? Style.QuoteBg : null, fallback);
        }

        public string QuoteFg(string fallback)
        {
            return OrStyleColor("--quote-fg", Style != null ? Style.QuoteFg : null, fallback);
        }

        public string TableHeaderBg(string fallback)
        {
            // Table header colours read the variables named --table-header-bg and
            // --table-header-fg, the names listed in the shipped __global.css comment, ahead of
            // Style.TableHeadBg and Style.TableHeadFg.
            return OrStyleColor("--table-header-bg", Style != null ? Style.TableHeadBg : null, fallback);
        }

        public string TableHeaderFg(string fallback)
        {
            return OrStyleColor("--table-header-fg", Style != null ? Style.TableHeadFg : null, fallback);
        }

        // 表格宽度（pt）：#write max-width 换算为 pt，减去 --block-width-margin，最小 200pt
        public double TableWidthPt(double fallback)
        {
            // Starts from the caller's fallback. When Style has a WriteMaxPx, that replaces it,
            // converted at 0.75pt per CSS pixel and rounded to one decimal.
            double w = fallback;
            if (Style != null && Style.WriteMaxPx.HasValue)
                w = Math.Round(Style.WriteMaxPx.Value * 0.75, 1);
            // The margin is subtracted from whichever width was chosen, the fallback included.
            // Example: WriteMaxPx 820 gives 615.0pt; a margin that PxRaw reads as 40 subtracts
            // 30.0, leaving 585.0.
            double? margin = CssVal.PxRaw(GetVar("--block-width-margin", null));
            if (margin.HasValue)
                w -= Math.Round(margin.Value * 0.75, 1);
            // Widths under 200pt are raised to 200. Example: 720px (540pt) minus a 600px margin
            // (450pt) leaves 90, so 200 is returned.
            if (w < 200) return 200;
            return w;
        }

        // ================== config.txt ==================

        public void Save()
        {
            // Rewrites config.txt as a whole: the theme= line first, then one line per override in
            // dictionary order. Any error, including a failed directory creation, is swallowed.
            try
            {
                // Only the root directory is needed here; config.txt does not live in the themes
                // folder.
                if (!Directory.Exists(_rootDir)) Directory.CreateDirectory(_rootDir);
                List<string> lines = new List<string>();
                lines.Add("theme=" + SelectedTheme);
                foreach (KeyValuePair<string, string> kv in _overrides)
                    lines.Add(kv.Key + "=" + kv.Value);
                // The file is replaced completely, so anything not held in SelectedTheme or
                // _overrides, such as comment lines or lines without '=', is gone after the next
                // Save.
                File.WriteAllLines(ConfigPath, lines.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// A missing file leaves the defaults in place. A read error is swallowed before any line
        /// is applied, since ReadAllLines reads the whole file up front.
        /// </summary>
        private void ReadConfigFile()
        {
            try
            {
                string path = ConfigPath;
                if (!File.Exists(path)) return;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // A key needs at least one character before '='. No '=' (IndexOf returns -1)
                    // or a leading '=' (0) skips the line, so "note" and "=x" are both ignored.
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    // Only the first '=' splits the line, so "a=b=c" stores key "a" with value
                    // "b=c". Both sides are trimmed, and an empty value is kept as an empty
                    // string.
                    string val = line.Substring(eq + 1).Trim();
                    // "theme" is compared ordinally and case-sensitively, so a "Theme=" line goes
                    // into the overrides instead. For repeated keys, the last line wins.
                    if (key == "theme") SelectedTheme = val;
                    else _overrides[key] = val;
                }
            }
            catch { }
        }

        // ================== CSS 变量 ==================

        private void LoadVarsFrom(string path)
        {
            // Each parsed variable overwrites any entry of the same name in Vars. That overwrite
            // is what lets a later call, the theme's, take precedence over an earlier one, the
            // global file's.
            foreach (KeyValuePair<string, string> kv in ParseVars(ReadFileSafe(path)))
                Vars[kv.Key] = kv.Value;
        }

        // 提取所有 :root { --name: value; } 中的变量
        private static Dictionary<string, string> ParseVars(string css)
        {
            // The result ignores key case. Null or empty CSS returns an empty dictionary without
            // running the regular expressions.
            Dictionary<string, string> vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(css)) return vars;
            // Singleline lets '.' cross newlines, and the lazy match ends each block at its first
            // '}'. Every :root block in the text is scanned, and a later block overwrites names
            // from an earlier one.
            foreach (Match root in Regex.Matches(css, ":root\\s*\\{(.*?)\\}", RegexOptions.Singleline))
            {
                foreach (Match m in Regex.Matches(root.Groups[1].Value, "(--[A-Za-z0-9_-]+)\\s*:\\s*([^;}]+)"))
                    vars[m.Groups[1].Value.Trim()] = m.Groups[2].Value.Trim();
            }
            return vars;
        }

        // 功能开关：合并变量 → 全局文件 → config.txt 覆盖项，后者优先
        private void ApplyVars(Dictionary<string, string> globalVars)
        {
            // Three layers are applied in rising priority, each overwriting only the switches it
            // actually sets: merged Vars (where the theme beats global), then the global file
            // alone, then config.txt overrides. Re-applying the global values second is what makes
            // __global.css beat the theme for switches, the reverse of the order used for style
            // variables.
            ApplyBoolVar(Vars, "--enable-latex-to-image", v => LatexToImage = v);
            // Singular and plural spellings are both accepted. When one layer holds both, the
            // plural, applied second, decides.
            ApplyBoolVar(Vars, "--enable-code-line-number", v => CodeLineNumbers = v);
            ApplyBoolVar(Vars, "--enable-code-line-numbers", v => CodeLineNumbers = v);
            ApplyCodeBorderVar(Vars);

            // The global layer is applied again on its own: a switch set in __global.css overrides
            // the theme's value, while a switch absent from the global file keeps whatever the
            // theme set.
            ApplyBoolVar(globalVars, "--enable-latex-to-image", v => LatexToImage = v);
            ApplyBoolVar(globalVars, "--enable-code-line-number", v => CodeLineNumbers = v);
            ApplyBoolVar(globalVars, "--enable-code-line-numbers", v => CodeLineNumbers = v);
            ApplyCodeBorderVar(globalVars);

            string s;
            // Overrides use the two-argument ParseBool with the current value as fallback, so an
            // unrecognised word such as "maybe" keeps the result from the CSS layers.
            if (_overrides.TryGetValue("latex-to-image", out s)) LatexToImage = ParseBool(s, LatexToImage);
            if (_overrides.TryGetValue("code-line-numbers", out s)) CodeLineNumbers = ParseBool(s, CodeLineNumbers);
            // An explicit code-border override ends the method, so render-code-style in config.txt
            // is read only when code-border is absent. An unparsable code-border still returns
            // early, keeping the value from the CSS layers.
            if (_overrides.TryGetValue("code-border", out s))
            {
                CodeBorder = ParseBool(s, CodeBorder);
                return;
            }
            // Every value except plain, paragraph or none means a bordered table.
            // "render-code-style=table", and even an empty "render-code-style=", sets CodeBorder
            // to true.
            if (_overrides.TryGetValue("render-code-style", out s)) CodeBorder = NormalizeCodeStyle(s) == "table";
        }

        /// <summary>
        /// Within one layer, the first readable source wins: --enable-code-border, then
        /// --code-border, then --render-code-style. An unparsable boolean falls through to the next
        /// name instead of stopping.
        /// </summary>
        private void ApplyCodeBorderVar(Dictionary<string, string> vars)
        {
            string s;
            if (vars.TryGetValue("--enable-code-border", out s))
            {
                bool? b = ParseBool(s);
                // Example: "--enable-code-border: maybe" parses to null, so the code goes on to
                // check --code-border, and then --render-code-style.
                if (b.HasValue) { CodeBorder = b.Value; return; }
            }
            if (vars.TryGetValue("--code-border", out s))
            {
                bool? b = ParseBool(s);
                if (b.HasValue) { CodeBorder = b.Value; return; }
            }
            if (vars.TryGetValue("--render-code-style", out s))
                CodeBorder = NormalizeCodeStyle(s) == "table";
        }

        // plain / paragraph / none → "plain"；其余一律 "table"
        private static string NormalizeCodeStyle(string v)
        {
            // Null becomes empty. Whitespace, then surrounding quote characters, then whitespace
            // again are stripped, so ' "none" ' compares as none. Trim removes every leading and
            // trailing single or double quote, not just one pair.
            string s = (v ?? "").Trim().Trim('"', '\'').Trim();
            if (s.Equals("plain", StringComparison.OrdinalIgnoreCase)
                || s.Equals("paragraph", StringComparison.OrdinalIgnoreCase)
                || s.Equals("none", StringComparison.OrdinalIgnoreCase))
                return "plain";
            // Anything else, including the empty string and unknown words, counts as table.
            return "table";
        }

        /// <summary>
        /// The setter runs only for a present name with a recognised boolean, so an absent or
        /// unparsable entry leaves the field as the previous layer set it.
        /// </summary>
        private static void ApplyBoolVar(Dictionary<string, string> vars, string name, Action<bool> set)
        {
            string s;
            if (!vars.TryGetValue(name, out s)) return;
            bool? b = ParseBool(s);
            if (b.HasValue) set(b.Value);
        }

        /// <summary>
        /// Three-state parse: true, false, or null for null, empty or unknown text. Input is
        /// trimmed and lower-cased invariantly, so " ON " gives true and "False" gives false, while
        /// "enabled" or "2" give null.
        /// </summary>
        private static bool? ParseBool(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            switch (v.Trim().ToLowerInvariant())
            {
                case "true":
                case "on":
                case "yes":
                case "1":
                    return true;
                case "no":
                case "off":
                case "false":
                case "0":
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Overload used for config.txt overrides: a null result from the three-state parse becomes
        /// the caller's fallback, usually the switch's current value.
        /// </summary>
        private static bool ParseBool(string v, bool fallback)
        {
            bool? b = ParseBool(v);
            return b.HasValue ? b.Value : fallback;
        }

        // 读文件，失败返回空串；超过 MaxThemeFileBytes 时只读前 MaxThemeFileBytes 字节
        private static string ReadFileSafe(string path)
        {
            // Any failure, such as denied access or invalid path characters, returns an empty
            // string, as do a missing file and a zero-length one. Callers therefore treat "" as no
            // CSS.
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists || fi.Length <= 0) return "";
                // Files up to MaxThemeFileBytes (2 MiB) are read whole by ReadAllText, which
                // honours a byte-order mark and otherwise decodes as UTF-8.
                if (fi.Length <= MaxThemeFileBytes) return File.ReadAllText(path);
                // For larger files, only the first 2,097,152 bytes are read into this buffer; the
                // rest of the file is ignored.
                byte[] buf = new byte[MaxThemeFileBytes];
                int total = 0;
                using (FileStream fs = File.OpenRead(path))
                {
                    // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                    // until the buffer is full or Read returns 0 at end of file. total counts the
                    // bytes actually read.
                    while (total < buf.Length)
                    {
                        int n = fs.Read(buf, total, buf.Length - total);
                        if (n <= 0) break;
                        total += n;
                    }
                }
                // Only this truncated path decodes explicitly with Encoding.UTF8.GetString, which
                // turns a leading byte-order mark into the character U+FEFF rather than skipping
                // it.
                return Encoding.UTF8.GetString(buf, 0, total);
            }
            catch { return ""; }
        }

        /// <summary>旧版自动生成的主题文件，已被内置模板替代</summary>
        public static readonly string[] RemovedThemeFiles = { "暗色主题.css", "护眼绿.css" };

        // ================== 默认样式模板定义 ==================
        /// <summary>默认主题模板内容（随程序发布，只读定义）</summary>
        public static readonly Dictionary<string, string> DefaultThemeFiles = new Dictionary<string, string>
        {
            { "__global.css",
                "/* NoteMark 全局配置（样式变量优先级低于具体主题；功能开关以本文件为准）\r\n" +
                "   可选样式变量（按需添加到 :root，主题未定义时生效）：\r\n" +
                "   --code-bg --code-fg --code-font --code-kw --code-str --code-com --code-num\r\n" +
                "   --quote-bg --quote-fg --table-header-bg --hr-color --block-width-margin\r\n" +
                "   变量含义见「主题定制指南」。 */\r\n" +
                ":root {\r\n" +
                "  --enable-latex-to-image: true;    /* LaTeX 公式渲染为图片 */\r\n" +
                "  --enable-code-line-number: false; /* 代码区行号前缀 */\r\n" +
                "  --enable-code-border: false;      /* 代码块是否带网格线；无边框时整块底纹通栏、与引用块同宽 */\r\n" +
                "  --mermaid-theme: default;         /* mermaid/图表配色：default / dark / neutral / forest */\r\n" +
                "}" },
            { "默认主题.css",
                "/* NoteMark 默认主题（亮色 · 藏青商务）\r\n" +
                "   藏青标题层次 + 石板灰正文，代码高亮取 GitHub Light 风格。 */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --hr-color: #C3CFDA;\r\n" +
                "  --src-bg: #F4F7FA;\r\n" +
                "  --src-fg: #5A6B7C;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #232B34;\r\n" +
                "  line-height: 1.65;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 820px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #16324A; }\r\n" +
                "h2 { font-size: 1.5em; color: #23527C; }\r\n" +
                "h3 { font-size: 1.25em; color: #416E9C; }\r\n" +
                "h4 { font-size: 1.1em; color: #62778D; }\r\n" +
                "h5 { font-size: 1.05em; color: #64748B; }\r\n" +
                "h6 { font-size: 1em; color: #6B7A8C; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #C3CFDA;\r\n" +
                "  background: #EEF3F8;\r\n" +
                "  color: #4C5D6E;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.85em;\r\n" +
                "  background: #F4F7FA;\r\n" +
                "  color: #26313D;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #E6EDF5; color: #16324A; }\r\n" +
                "\r\n" +
                "/* 代码高亮（GitHub Light 风格） */\r\n" +
                ".hljs { color: #26313D; background: #F4F7FA; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #6E7781; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #CF222E; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #0A3069; }\r\n" +
                ".hljs-number, .hljs-literal { color: #0550AE; }" },
            { "GitHub.css",
                "/* GitHub 亮色（Primer Light 正版配色）\r\n" +
                "   兼容 Typora 主题 css：body/h1-h6/blockquote/.md-fences/th 等规则会被解析，\r\n" +
                "   代码高亮可从 highlight.js 样式复制 .hljs-* 规则粘贴到本文件末尾。 */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --hr-color: #D0D7DE;\r\n" +
                "  --src-bg: #F6F8FA;\r\n" +
                "  --src-fg: #59636E;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #1F2328;\r\n" +
                "  line-height: 1.6;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 860px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { color: #1F2328; font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; }\r\n" +
                "h2 { font-size: 1.5em; }\r\n" +
                "h3 { font-size: 1.25em; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #D0D7DE;\r\n" +
                "  background: #F6F8FA;\r\n" +
                "  color: #59636E;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #F6F8FA;\r\n" +
                "  color: #1F2328;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #EFF2F5; color: #1F2328; }\r\n" +
                "\r\n" +
                "/* 代码高亮（highlight.js github 风格，可整段复制替换） */\r\n" +
                ".hljs { color: #1F2328; background: #F6F8FA; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #6E7781; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #CF222E; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #0A3069; }\r\n" +
                ".hljs-number, .hljs-literal { color: #0550AE; }" },
            { "GitHub Dark.css",
                "/* GitHub Dark（Primer Dark 正版配色，暗色）\r\n" +
                "   代码高亮可从 highlight.js 暗色样式复制替换末尾的 .hljs-* 规则。 */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #3D444D;\r\n" +
                "  --src-bg: #161B22;\r\n" +
                "  --src-fg: #9198A1;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #E6EDF3;\r\n" +
                "  line-height: 1.6;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 860px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { color: #F0F6FC; font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; }\r\n" +
                "h2 { font-size: 1.5em; }\r\n" +
                "h3 { font-size: 1.25em; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #3D444D;\r\n" +
                "  background: #1C232B;\r\n" +
                "  color: #9198A1;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #161B22;\r\n" +
                "  color: #E6EDF3;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #21262D; color: #E6EDF3; }\r\n" +
                "\r\n" +
                "/* 代码高亮（highlight.js github-dark 风格） */\r\n" +
                ".hljs { color: #E6EDF3; background: #161B22; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #8B949E; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #FF7B72; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #A5D6FF; }\r\n" +
                ".hljs-number, .hljs-literal { color: #79C0FF; }" },
            { "Newsprint.css",
                "/* Newsprint（报纸风：衬线字体、米色纸面，仿 Typora 经典主题） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --hr-color: #B5AFA0;\r\n" +
                "  --mermaid-theme: neutral;\r\n" +
                "  --src-bg: #F3F2EE;\r\n" +
                "  --src-fg: #575347;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: Georgia, \"Microsoft YaHei\", serif;\r\n" +
                "  color: #1C1C1C;\r\n" +
                "  line-height: 1.75;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 720px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { color: #111111; font-weight: bold; }\r\n" +
                "h1 { font-size: 1.9em; }\r\n" +
                "h2 { font-size: 1.4em; }\r\n" +
                "h3 { font-size: 1.2em; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #CFCBC1;\r\n" +
                "  background: #ECEAE2;\r\n" +
                "  color: #57534A;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, monospace;\r\n" +
                "  font-size: 0.85em;\r\n" +
                "  background: #E9E7DF;\r\n" +
                "  color: #1C1C1C;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #DFDCD1; color: #111111; }\r\n" +
                "\r\n" +
                "/* 代码高亮（github 旧版风格，偏纸面） */\r\n" +
                ".hljs { color: #1C1C1C; background: #E9E7DF; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #998999; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #A71D5D; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #183691; }\r\n" +
                ".hljs-number, .hljs-literal { color: #0086B3; }" },
            { "Night.css",
                "/* Night（暗色，仿 Typora 经典主题，Tomorrow Night 正版配色） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #4A5057;\r\n" +
                "  --src-bg: #1D1F21;\r\n" +
                "  --src-fg: #C5C8C6;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #C5C8C6;\r\n" +
                "  line-height: 1.65;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 820px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #81A2BE; }\r\n" +
                "h2 { font-size: 1.5em; color: #B294BB; }\r\n" +
                "h3 { font-size: 1.25em; color: #8ABEB7; }\r\n" +
                "h4 { font-size: 1.1em; color: #C5C8C6; }\r\n" +
                "h5 { font-size: 1.05em; color: #B4B7B4; }\r\n" +
                "h6 { font-size: 1em; color: #969896; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #4B5158;\r\n" +
                "  background: #282A2E;\r\n" +
                "  color: #B4B7B4;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #1D1F21;\r\n" +
                "  color: #C5C8C6;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #2D3033; color: #E8EBE9; }\r\n" +
                "\r\n" +
                "/* 代码高亮（Tomorrow Night） */\r\n" +
                ".hljs { color: #C5C8C6; background: #1D1F21; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #969896; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag { color: #B294BB; }\r\n" +
                ".hljs-string, .hljs-regexp { color: #B5BD68; }\r\n" +
                ".hljs-number, .hljs-literal { color: #DE935F; }" },
            { "Vue.css",
                "/* Vue（Vue 官方文档风格：石板墨正文 + 翡翠绿点缀） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --hr-color: #C5D6CD;\r\n" +
                "  --src-bg: #FAFAFA;\r\n" +
                "  --src-fg: #7F8C8D;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #2C3E50;\r\n" +
                "  line-height: 1.7;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 800px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 1.9em; color: #24384A; }\r\n" +
                "h2 { font-size: 1.4em; color: #2C7A5B; }\r\n" +
                "h3 { font-size: 1.2em; color: #3D5A4F; }\r\n" +
                "h4 { font-size: 1.1em; color: #5C6F7E; }\r\n" +
                "h5 { font-size: 1.05em; color: #5C6F7E; }\r\n" +
                "h6 { font-size: 1em; color: #6E7F8C; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #42B983;\r\n" +
                "  background: #EFF6F2;\r\n" +
                "  color: #526B61;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #F6F9F8;\r\n" +
                "  color: #2F3E4D;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #E2EFE8; color: #256B4F; }\r\n" +
                "\r\n" +
                "/* 代码高亮（One Light 风格） */\r\n" +
                ".hljs { color: #2F3E4D; background: #F6F9F8; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #A0A1A7; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag { color: #A626A4; }\r\n" +
                ".hljs-string, .hljs-regexp { color: #50A14F; }\r\n" +
                ".hljs-number, .hljs-literal { color: #986801; }" },
            { "Dracula.css",
                "/* Dracula（正版配色：粉/紫/青/绿标题层次，代码区还原编辑器底色） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #565A6E;\r\n" +
                "  --src-bg: #282A36;\r\n" +
                "  --src-fg: #BFBFBF;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #F8F8F2;\r\n" +
                "  line-height: 1.65;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 820px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #FF79C6; }\r\n" +
                "h2 { font-size: 1.5em; color: #BD93F9; }\r\n" +
                "h3 { font-size: 1.25em; color: #8BE9FD; }\r\n" +
                "h4 { font-size: 1.1em; color: #50FA7B; }\r\n" +
                "h5 { font-size: 1.05em; color: #FFB86C; }\r\n" +
                "h6 { font-size: 1em; color: #F8F8F2; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #6272A4;\r\n" +
                "  background: #343746;\r\n" +
                "  color: #E6E6E3;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #282A36;\r\n" +
                "  color: #F8F8F2;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #343746; color: #F8F8F2; }\r\n" +
                "\r\n" +
                "/* 代码高亮（Dracula） */\r\n" +
                ".hljs { color: #F8F8F2; background: #282A36; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #6272A4; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #FF79C6; }\r\n" +
                ".hljs-string, .hljs-regexp { color: #F1FA8C; }\r\n" +
                ".hljs-number, .hljs-literal { color: #BD93F9; }" },
            { "One Dark.css",
                "/* One Dark（Atom 经典暗色，蓝/紫/青/绿标题层次） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #3E4451;\r\n" +
                "  --src-bg: #282C34;\r\n" +
                "  --src-fg: #7F848E;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #ABB2BF;\r\n" +
                "  line-height: 1.65;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 820px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #61AFEF; }\r\n" +
                "h2 { font-size: 1.5em; color: #C678DD; }\r\n" +
                "h3 { font-size: 1.25em; color: #56B6C2; }\r\n" +
                "h4 { font-size: 1.1em; color: #98C379; }\r\n" +
                "h5 { font-size: 1.05em; color: #E5C07B; }\r\n" +
                "h6 { font-size: 1em; color: #ABB2BF; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #4B5263;\r\n" +
                "  background: #2C313A;\r\n" +
                "  color: #A6B2C2;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #282C34;\r\n" +
                "  color: #ABB2BF;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #2C313A; color: #D7DAE0; }\r\n" +
                "\r\n" +
                "/* 代码高亮（One Dark） */\r\n" +
                ".hljs { color: #ABB2BF; background: #282C34; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #5C6370; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #C678DD; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #98C379; }\r\n" +
                ".hljs-number, .hljs-literal { color: #D19A66; }" },
            { "Nord.css",
                "/* Nord（北欧冷调暗色，蓝灰低饱和，正版 Nord 色板） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #4C566A;\r\n" +
                "  --src-bg: #2E3440;\r\n" +
                "  --src-fg: #7B88A1;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #D8DEE9;\r\n" +
                "  line-height: 1.65;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 820px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #88C0D0; }\r\n" +
                "h2 { font-size: 1.5em; color: #81A1C1; }\r\n" +
                "h3 { font-size: 1.25em; color: #8FBCBB; }\r\n" +
                "h4 { font-size: 1.1em; color: #D8DEE9; }\r\n" +
                "h5 { font-size: 1.05em; color: #D8DEE9; }\r\n" +
                "h6 { font-size: 1em; color: #D8DEE9; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #4C566A;\r\n" +
                "  background: #3B4252;\r\n" +
                "  color: #D8DEE9;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #2E3440;\r\n" +
                "  color: #D8DEE9;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #3B4252; color: #ECEFF4; }\r\n" +
                "\r\n" +
                "/* 代码高亮（Nord） */\r\n" +
                ".hljs { color: #D8DEE9; background: #2E3440; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #616E88; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #81A1C1; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #A3BE8C; }\r\n" +
                ".hljs-number, .hljs-literal { color: #B48EAD; }" },
            { "Catppuccin Mocha.css",
                "/* Catppuccin Mocha（柔和粉彩暗色，低对比护眼，正版色板） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #585B70;\r\n" +
                "  --src-bg: #1E1E2E;\r\n" +
                "  --src-fg: #7F849C;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #CDD6F4;\r\n" +
                "  line-height: 1.65;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 820px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #F5C2E7; }\r\n" +
                "h2 { font-size: 1.5em; color: #CBA6F7; }\r\n" +
                "h3 { font-size: 1.25em; color: #89B4FA; }\r\n" +
                "h4 { font-size: 1.1em; color: #94E2D5; }\r\n" +
                "h5 { font-size: 1.05em; color: #CDD6F4; }\r\n" +
                "h6 { font-size: 1em; color: #A6ADC8; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #585B70;\r\n" +
                "  background: #313244;\r\n" +
                "  color: #BAC2DE;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #1E1E2E;\r\n" +
                "  color: #CDD6F4;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #313244; color: #CDD6F4; }\r\n" +
                "\r\n" +
                "/* 代码高亮（Catppuccin Mocha） */\r\n" +
                ".hljs { color: #CDD6F4; background: #1E1E2E; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #6C7086; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #CBA6F7; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #A6E3A1; }\r\n" +
                ".hljs-number, .hljs-literal { color: #FAB387; }" },
            { "Tokyo Night.css",
                "/* Tokyo Night（深夜蓝紫霓虹，适合夜间写作，正版色板） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #3B4261;\r\n" +
                "  --src-bg: #1A1B26;\r\n" +
                "  --src-fg: #565F89;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #C0CAF5;\r\n" +
                "  line-height: 1.65;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 820px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #7AA2F7; }\r\n" +
                "h2 { font-size: 1.5em; color: #BB9AF7; }\r\n" +
                "h3 { font-size: 1.25em; color: #7DCFFF; }\r\n" +
                "h4 { font-size: 1.1em; color: #E0AF68; }\r\n" +
                "h5 { font-size: 1.05em; color: #C0CAF5; }\r\n" +
                "h6 { font-size: 1em; color: #A9B1D6; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #3B4261;\r\n" +
                "  background: #292E42;\r\n" +
                "  color: #A9B1D6;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #1A1B26;\r\n" +
                "  color: #C0CAF5;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #292E42; color: #C0CAF5; }\r\n" +
                "\r\n" +
                "/* 代码高亮（Tokyo Night） */\r\n" +
                ".hljs { color: #C0CAF5; background: #1A1B26; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #565F89; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #BB9AF7; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #9ECE6A; }\r\n" +
                ".hljs-number, .hljs-literal { color: #FF9E64; }" },
            { "Solarized Light.css",
                "/* Solarized Light（暖米色纸面，黄/橙/蓝标题层次） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --hr-color: #93A1A1;\r\n" +
                "  --src-bg: #FDF6E3;\r\n" +
                "  --src-fg: #93A1A1;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #657B83;\r\n" +
                "  line-height: 1.7;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 800px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #B58900; }\r\n" +
                "h2 { font-size: 1.5em; color: #CB4B16; }\r\n" +
                "h3 { font-size: 1.25em; color: #268BD2; }\r\n" +
                "h4 { font-size: 1.1em; color: #2AA198; }\r\n" +
                "h5 { font-size: 1.05em; color: #657B83; }\r\n" +
                "h6 { font-size: 1em; color: #93A1A1; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #B3B8AC;\r\n" +
                "  background: #EEE8D5;\r\n" +
                "  color: #586E75;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #EEE8D5;\r\n" +
                "  color: #586E75;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #EEE8D5; color: #073642; }\r\n" +
                "\r\n" +
                "/* 代码高亮（Solarized Light） */\r\n" +
                ".hljs { color: #586E75; background: #EEE8D5; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #93A1A1; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #859900; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #2AA198; }\r\n" +
                ".hljs-number, .hljs-literal { color: #D33682; }" },
            { "Solarized Dark.css",
                "/* Solarized Dark（Solarized 暗色版，低对比护眼，正版色板） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #16505E;\r\n" +
                "  --src-bg: #002B36;\r\n" +
                "  --src-fg: #586E75;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #839496;\r\n" +
                "  line-height: 1.7;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 800px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #268BD2; }\r\n" +
                "h2 { font-size: 1.5em; color: #2AA198; }\r\n" +
                "h3 { font-size: 1.25em; color: #B58900; }\r\n" +
                "h4 { font-size: 1.1em; color: #CB4B16; }\r\n" +
                "h5 { font-size: 1.05em; color: #93A1A1; }\r\n" +
                "h6 { font-size: 1em; color: #657B83; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #586E75;\r\n" +
                "  background: #073642;\r\n" +
                "  color: #93A1A1;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #002B36;\r\n" +
                "  color: #93A1A1;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #073642; color: #93A1A1; }\r\n" +
                "\r\n" +
                "/* 代码高亮（Solarized Dark） */\r\n" +
                ".hljs { color: #93A1A1; background: #002B36; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #586E75; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #859900; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #2AA198; }\r\n" +
                ".hljs-number, .hljs-literal { color: #D33682; }" },
            { "Notion.css",
                "/* Notion（极简灰白，克制的中性色排版） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --hr-color: #E3E2DE;\r\n" +
                "  --src-bg: #F7F6F3;\r\n" +
                "  --src-fg: #787774;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #37352F;\r\n" +
                "  line-height: 1.65;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 800px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4 { color: #37352F; font-weight: bold; }\r\n" +
                "h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #37352F; }\r\n" +
                "h2 { font-size: 1.5em; color: #37352F; }\r\n" +
                "h3 { font-size: 1.25em; color: #37352F; }\r\n" +
                "h4 { font-size: 1.1em; color: #37352F; }\r\n" +
                "h5 { font-size: 1.05em; color: #5F5E59; }\r\n" +
                "h6 { font-size: 1em; color: #787774; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 3px solid #DFDED9;\r\n" +
                "  background: #F7F6F3;\r\n" +
                "  color: #6B6A64;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.88em;\r\n" +
                "  background: #F7F6F3;\r\n" +
                "  color: #37352F;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #F1F0EC; color: #37352F; }\r\n" +
                "\r\n" +
                "/* 代码高亮（Notion 配色） */\r\n" +
                ".hljs { color: #37352F; background: #F7F6F3; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #9B9A97; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #6940A5; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #0B6E99; }\r\n" +
                ".hljs-number, .hljs-literal { color: #B76B01; }" },
            { "Gruvbox Light.css",
                "/* Gruvbox Light（复古奶油底，红/橙/青/蓝四色标题层次） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --hr-color: #BDAE93;\r\n" +
                "  --src-bg: #FBF1C7;\r\n" +
                "  --src-fg: #7C6F64;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #3C3836;\r\n" +
                "  line-height: 1.7;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 800px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #9D0006; }\r\n" +
                "h2 { font-size: 1.5em; color: #AF3A03; }\r\n" +
                "h3 { font-size: 1.25em; color: #427B58; }\r\n" +
                "h4 { font-size: 1.1em; color: #076678; }\r\n" +
                "h5 { font-size: 1.05em; color: #3C3836; }\r\n" +
                "h6 { font-size: 1em; color: #665C54; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #D5C4A1;\r\n" +
                "  background: #EBDBB2;\r\n" +
                "  color: #665C54;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.88em;\r\n" +
                "  background: #F2E5BC;\r\n" +
                "  color: #3C3836;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #EBDBB2; color: #3C3836; }\r\n" +
                "\r\n" +
                "/* 代码高亮（Gruvbox Light） */\r\n" +
                ".hljs { color: #3C3836; background: #F2E5BC; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #928374; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #9D0006; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #79740E; }\r\n" +
                ".hljs-number, .hljs-literal { color: #8F3F71; }" },
            { "樱花.css",
                "/* 樱花（柔和粉调：玫红标题层次 + 樱贝色底纹，适合随笔、日记与手帐） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --hr-color: #E8C8D2;\r\n" +
                "  --src-bg: #FFF7FA;\r\n" +
                "  --src-fg: #B08A98;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #453A3E;\r\n" +
                "  line-height: 1.7;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 760px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 1.9em; color: #9C2F58; }\r\n" +
                "h2 { font-size: 1.45em; color: #B04A70; }\r\n" +
                "h3 { font-size: 1.2em; color: #C4718F; }\r\n" +
                "h4 { font-size: 1.1em; color: #8D5A6B; }\r\n" +
                "h5 { font-size: 1.05em; color: #453A3E; }\r\n" +
                "h6 { font-size: 1em; color: #9A828B; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #F3C6D5;\r\n" +
                "  background: #FAEFF3;\r\n" +
                "  color: #7D5E68;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.88em;\r\n" +
                "  background: #FAF3F5;\r\n" +
                "  color: #453A3E;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #F7E6EC; color: #9C2F58; }\r\n" +
                "\r\n" +
                "/* 代码高亮（樱花配色） */\r\n" +
                ".hljs { color: #453A3E; background: #FAF3F5; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #B7A1A8; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #B02A5C; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #5E7E64; }\r\n" +
                ".hljs-number, .hljs-literal { color: #C26E4E; }" },
            { "水墨.css",
                "/* 水墨（楷体衬线 + 朱砂点缀，中文排版质感） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: neutral;\r\n" +
                "  --hr-color: #B9B3A6;\r\n" +
                "  --src-bg: #FAF8F3;\r\n" +
                "  --src-fg: #6B665C;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"KaiTi\", \"楷体\", Georgia, serif;\r\n" +
                "  color: #2B2B2B;\r\n" +
                "  line-height: 1.8;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 720px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-family: \"KaiTi\", \"楷体\", Georgia, serif; font-weight: bold; }\r\n" +
                "h1 { font-size: 1.9em; color: #8C1C13; }\r\n" +
                "h2 { font-size: 1.45em; color: #1F1F1F; }\r\n" +
                "h3 { font-size: 1.2em; color: #3D3B37; }\r\n" +
                "h4 { font-size: 1.1em; color: #55524B; }\r\n" +
                "h5 { font-size: 1.05em; color: #55524B; }\r\n" +
                "h6 { font-size: 1em; color: #6B665C; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #C8C2B6;\r\n" +
                "  background: #F2F0EA;\r\n" +
                "  color: #56534B;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.85em;\r\n" +
                "  background: #F1EFE8;\r\n" +
                "  color: #2B2B2B;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #E7E3D9; color: #7A1A10; }\r\n" +
                "\r\n" +
                "/* 代码高亮（水墨配色） */\r\n" +
                ".hljs { color: #2B2B2B; background: #F1EFE8; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #9A968C; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #9E3529; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #4E7B76; }\r\n" +
                ".hljs-number, .hljs-literal { color: #8A6E4B; }" },
            { "青瓷.css",
                "/* 青瓷（青灰瓷釉质感，清雅克制的浅色主题） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: forest;\r\n" +
                "  --hr-color: #C3D7CB;\r\n" +
                "  --src-bg: #F4F8F6;\r\n" +
                "  --src-fg: #7E948C;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #2F4038;\r\n" +
                "  line-height: 1.72;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 780px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 1.9em; color: #1E6B58; }\r\n" +
                "h2 { font-size: 1.45em; color: #2E8068; }\r\n" +
                "h3 { font-size: 1.2em; color: #4E987F; }\r\n" +
                "h4 { font-size: 1.1em; color: #356455; }\r\n" +
                "h5 { font-size: 1.05em; color: #2F4038; }\r\n" +
                "h6 { font-size: 1em; color: #6E837B; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #BFD8CE;\r\n" +
                "  background: #E8F2EB;\r\n" +
                "  color: #4C6259;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.88em;\r\n" +
                "  background: #F0F6F1;\r\n" +
                "  color: #2F4038;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #E1EEE6; color: #1E6B58; }\r\n" +
                "\r\n" +
                "/* 代码高亮（青瓷配色） */\r\n" +
                ".hljs { color: #2F4038; background: #F0F6F1; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #9AAFA7; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #1E6B58; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #6E8B3A; }\r\n" +
                ".hljs-number, .hljs-literal { color: #A86E3F; }" },
            { "丹枫.css",
                "/* 丹枫（秋日暖调：枫红标题层次 + 稻穗米纸面） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --hr-color: #DDC7B0;\r\n" +
                "  --src-bg: #FDF6EF;\r\n" +
                "  --src-fg: #A68C79;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #3A2F28;\r\n" +
                "  line-height: 1.72;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 780px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 1.9em; color: #A03A20; }\r\n" +
                "h2 { font-size: 1.45em; color: #BC5427; }\r\n" +
                "h3 { font-size: 1.2em; color: #A5691E; }\r\n" +
                "h4 { font-size: 1.1em; color: #7E5A3E; }\r\n" +
                "h5 { font-size: 1.05em; color: #3A2F28; }\r\n" +
                "h6 { font-size: 1em; color: #8A7364; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #E7C9B4;\r\n" +
                "  background: #F8EDE1;\r\n" +
                "  color: #7A5C48;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.88em;\r\n" +
                "  background: #FBF2E7;\r\n" +
                "  color: #3A2F28;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #F5E5D2; color: #A03A20; }\r\n" +
                "\r\n" +
                "/* 代码高亮（丹枫配色） */\r\n" +
                ".hljs { color: #3A2F28; background: #FBF2E7; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #B39C8F; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #A03A20; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #6E7A3A; }\r\n" +
                ".hljs-number, .hljs-literal { color: #9C6644; }" },
            { "夜泊.css",
                "/* 夜泊（深墨蓝夜色 + 暖金标题，适合夜间沉浸写作） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #38475A;\r\n" +
                "  --src-bg: #121821;\r\n" +
                "  --src-fg: #61718A;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #C5CDDC;\r\n" +
                "  line-height: 1.7;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 800px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #E2B76C; }\r\n" +
                "h2 { font-size: 1.5em; color: #A7BCD8; }\r\n" +
                "h3 { font-size: 1.25em; color: #82A6CB; }\r\n" +
                "h4 { font-size: 1.1em; color: #C8A96E; }\r\n" +
                "h5 { font-size: 1.05em; color: #C5CDDC; }\r\n" +
                "h6 { font-size: 1em; color: #8A99B0; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #38475A;\r\n" +
                "  background: #1C2430;\r\n" +
                "  color: #B8C2D2;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #141B25;\r\n" +
                "  color: #C5CDDC;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #1C2430; color: #E2B76C; }\r\n" +
                "\r\n" +
                "/* 代码高亮（夜泊配色） */\r\n" +
                ".hljs { color: #C5CDDC; background: #141B25; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #5D6B7C; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #E2B76C; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #A3BE8C; }\r\n" +
                ".hljs-number, .hljs-literal { color: #D2906C; }" },
            { "勃艮第.css",
                "/* 勃艮第（酒红丝绒质感：勃艮第红标题层次 + 奶油纸面，衬线排版） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: neutral;\r\n" +
                "  --hr-color: #DBC4C8;\r\n" +
                "  --src-bg: #FBF6F5;\r\n" +
                "  --src-fg: #8C7B7F;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: Georgia, \"Microsoft YaHei\", serif;\r\n" +
                "  color: #332A2C;\r\n" +
                "  line-height: 1.75;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 760px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 1.9em; color: #5E1C2E; }\r\n" +
                "h2 { font-size: 1.45em; color: #7E2A3E; }\r\n" +
                "h3 { font-size: 1.2em; color: #9C5568; }\r\n" +
                "h4 { font-size: 1.1em; color: #6E5A5E; }\r\n" +
                "h5 { font-size: 1.05em; color: #4A3F42; }\r\n" +
                "h6 { font-size: 1em; color: #8C7B7F; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #D8B7BD;\r\n" +
                "  background: #F7EEEF;\r\n" +
                "  color: #7A5A62;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.88em;\r\n" +
                "  background: #F8F1F1;\r\n" +
                "  color: #332A2C;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #F2E2E4; color: #5E1C2E; }\r\n" +
                "\r\n" +
                "/* 代码高亮（勃艮第配色） */\r\n" +
                ".hljs { color: #332A2C; background: #F8F1F1; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #A89699; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #8E2A44; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #4E6E58; }\r\n" +
                ".hljs-number, .hljs-literal { color: #A66E3E; }" },
            { "琥珀.css",
                "/* 琥珀（暗夜暖调：琥珀金标题层次 + 烟褐底纹，适合长时间阅读） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #4A4238;\r\n" +
                "  --src-bg: #1F1B16;\r\n" +
                "  --src-fg: #9C8F7C;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #D9CFC0;\r\n" +
                "  line-height: 1.68;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 800px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #E6B05E; }\r\n" +
                "h2 { font-size: 1.5em; color: #C89058; }\r\n" +
                "h3 { font-size: 1.25em; color: #B98A5E; }\r\n" +
                "h4 { font-size: 1.1em; color: #A89880; }\r\n" +
                "h5 { font-size: 1.05em; color: #D9CFC0; }\r\n" +
                "h6 { font-size: 1em; color: #9C8F7C; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #5A5044;\r\n" +
                "  background: #2A2620;\r\n" +
                "  color: #C4B8A6;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #1F1B16;\r\n" +
                "  color: #D9CFC0;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #2A2620; color: #E6B05E; }\r\n" +
                "\r\n" +
                "/* 代码高亮（琥珀配色） */\r\n" +
                ".hljs { color: #D9CFC0; background: #1F1B16; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #8A7E6C; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #E6B05E; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #A8B86C; }\r\n" +
                ".hljs-number, .hljs-literal { color: #D89A6E; }" },
            { "翡翠.css",
                "/* 翡翠（墨绿底 + 翡翠绿标题层次，沉稳内敛的暗色主题） */\r\n" +
                "\r\n" +
                ":root {\r\n" +
                "  --enable-code-line-number: false;\r\n" +
                "  --mermaid-theme: dark;\r\n" +
                "  --hr-color: #2E4438;\r\n" +
                "  --src-bg: #15211B;\r\n" +
                "  --src-fg: #8FA69B;\r\n" +
                "}\r\n" +
                "\r\n" +
                "html { font-size: 16px; }\r\n" +
                "\r\n" +
                "body {\r\n" +
                "  font-family: \"Microsoft YaHei\", \"Segoe UI\", sans-serif;\r\n" +
                "  color: #C9D8CE;\r\n" +
                "  line-height: 1.68;\r\n" +
                "}\r\n" +
                "\r\n" +
                "#write { max-width: 800px; }\r\n" +
                "\r\n" +
                "h1, h2, h3, h4, h5, h6 { font-weight: bold; }\r\n" +
                "h1 { font-size: 2em; color: #58BB8A; }\r\n" +
                "h2 { font-size: 1.5em; color: #48A87C; }\r\n" +
                "h3 { font-size: 1.25em; color: #93C7AC; }\r\n" +
                "h4 { font-size: 1.1em; color: #D5E3DB; }\r\n" +
                "h5 { font-size: 1.05em; color: #C9D8CE; }\r\n" +
                "h6 { font-size: 1em; color: #8FA69B; }\r\n" +
                "\r\n" +
                "blockquote {\r\n" +
                "  border-left: 4px solid #3A5C4C;\r\n" +
                "  background: #1D2A24;\r\n" +
                "  color: #A8BCB0;\r\n" +
                "}\r\n" +
                "\r\n" +
                ".md-fences {\r\n" +
                "  font-family: Consolas, \"Courier New\", monospace;\r\n" +
                "  font-size: 0.9em;\r\n" +
                "  background: #15211B;\r\n" +
                "  color: #C9D8CE;\r\n" +
                "}\r\n" +
                "\r\n" +
                "table th { background: #1D2A24; color: #58BB8A; }\r\n" +
                "\r\n" +
                "/* 代码高亮（翡翠配色） */\r\n" +
                ".hljs { color: #C9D8CE; background: #15211B; }\r\n" +
                ".hljs-comment, .hljs-quote { color: #6E8B7E; }\r\n" +
                ".hljs-keyword, .hljs-selector-tag, .hljs-doctag { color: #58BB8A; }\r\n" +
                ".hljs-string, .hljs-regexp, .hljs-addition { color: #A8C97F; }\r\n" +
                ".hljs-number, .hljs-literal { color: #D9B36C; }" },
        };
    }
}
