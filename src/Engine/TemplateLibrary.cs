/*
 * Copies templates embedded as assembly resources into a user templates folder, then scans that
 * folder recursively, reads each Markdown file's front matter into a TemplateItem and returns a
 * sorted, capped list. List caches the scan under a lock, and its first call also runs
 * EnsureBuiltins; Invalidate or Reload drops the cache so the next List rescans disk. Category
 * comes from front matter, or else from the resource path when copying and from the parent folder
 * when loading. ExpandVariables works on its own: it fills date, time, weekday and title
 * placeholders in a body and leaves the cursor marker in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using NoteMark.Util;

namespace NoteMark.Engine
{
    /// <summary>
    /// 模板库：释放内置模板、解析模板元数据与正文、变量替换、磁盘扫描。
    /// </summary>
    public static class TemplateLibrary
    {
        /// <summary>
        /// Upper bound on the items Scan keeps after sorting; anything past this position in sort
        /// order is dropped.
        /// </summary>
        public const int MaxTemplates = 60;
        /// <summary>
        /// ExpandVariables matches this token but returns it unchanged, so it survives expansion.
        /// </summary>
        public const string CursorMarker = "{{cursor}}";

        /// <summary>
        /// A category's index in this array is its sort rank; CategoryRank gives any category not
        /// listed here rank 8, after all of these.
        /// </summary>
        private static readonly string[] CategoryOrder = { "常用", "互联网/研发", "产品/运营", "教育", "销售/商务", "人力资源", "项目管理", "内容创作" };

        private const string OtherCategory = "其他";
        private const string ResourcePrefix = "NoteMark.Templates.";

        /// <summary>
        /// Guards _cache: List reads and fills it under this lock, and Invalidate clears it under
        /// the same lock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null means not yet scanned or invalidated; the next List call rebuilds it.
        /// </summary>
        private static List<TemplateItem> _cache;

        /// <summary>用户模板目录：根目录下的 templates 子目录。</summary>
        public static string TemplatesDir
        {
            get { return Path.Combine(ThemeConfig.DefaultRootDir(), "templates"); }
        }

        /// <summary>分类显示顺序（其余排最后）。只读快照，需要排序可用 <see cref="CategoryRank"/>。</summary>
        public static string[] Categories
        {
            // Returns a copy so callers cannot reorder the private array that CategoryRank relies
            // on.
            get { return (string[])CategoryOrder.Clone(); }
        }

        /// <summary>把模板分组按照固定顺序排序（未知分类排最后）。</summary>
        public static int CategoryRank(string category)
        {
            // Null is looked up as an empty string, which is not in the array, so it ranks last
            // like any unknown name.
            int i = Array.IndexOf(CategoryOrder, category ?? "");
            return i >= 0 ? i : CategoryOrder.Length;
        }

        /// <summary>把内置 .md 全量释放到模板目录（磁盘有同名文件则跳过，绝不覆盖用户改动）。</summary>
        public static void EnsureBuiltins()
        {
            try
            {
                string dir = TemplatesDir;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // Only resources under the template prefix that end in .md are copied; all
                    // other embedded resources are ignored.
                    if (!res.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;
                    if (!res.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;

                    // {Category}.{FileBase}.md → Category / FileBase.md
                    string tail = res.Substring(ResourcePrefix.Length);
                    string[] segs = tail.Split('.');
                    // Example: tail A.B.md splits into A, B and md, giving category A and file
                    // B.md; A.B.C.md gives file B.C.md because the middle segments are rejoined. A
                    // tail with fewer than three segments has no category part and is skipped.
                    if (segs.Length < 3) continue;
                    string category = segs[0];
                    string fileName = string.Join(".", segs, 1, segs.Length - 2) + ".md";

                    string content;
                    using (Stream s = asm.GetManifestResourceStream(res))
                    using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                        content = sr.ReadToEnd();

                    // 分类优先取 front matter，缺省时用资源路径中的分类。
                    var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Only the metadata is needed here; the returned body is discarded and the
                    // full original content is written out.
                    ParseFrontMatter(content, meta);
                    string metaCategory;
                    if (!meta.TryGetValue("category", out metaCategory) || string.IsNullOrEmpty(metaCategory))
                        metaCategory = category;

                    // Characters invalid in file names become '-', and an empty result falls back
                    // to OtherCategory.
                    string safeCategory = SafeDirName(metaCategory);
                    string categoryDir = Path.Combine(dir, safeCategory);
                    if (!Directory.Exists(categoryDir)) Directory.CreateDirectory(categoryDir);

                    string target = Path.Combine(categoryDir, fileName);
                    // Writes UTF-8 without a BOM. An existing file is never overwritten, but a
                    // deleted one is written again on the next call.
                    if (!File.Exists(target)) File.WriteAllText(target, content, new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                // The try wraps the whole loop, so one failing resource stops the remaining
                // copies; the error is logged and not rethrown.
                Log.Error(ex, "释放内置模板失败");
            }
        }

        /// <summary>返回名单（按分类/名称排序，最多 <see cref="MaxTemplates"/> 条）。</summary>
        public static List<TemplateItem> List()
        {
            lock (_lock)
            {
                // Returns a new list each time, so callers can add, remove or sort without
                // touching the cache; the TemplateItem objects themselves are shared.
                if (_cache != null) return new List<TemplateItem>(_cache);
                // Built-ins are copied inside the lock before the first scan, so a fresh install
                // already has files to find.
                EnsureBuiltins();
                _cache = Scan();
                return new List<TemplateItem>(_cache);
            }
        }

        /// <summary>清空缓存（下次调用 <see cref="List"/> 重新扫描）。</summary>
        public static void Invalidate()
        {
            // Only clears the cache; nothing is read again until List is called.
            lock (_lock) { _cache = null; }
        }

        /// <summary>重新释放内置模板并清空缓存。</summary>
        public static void Reload()
        {
            // Built-ins are copied again before the cache is cleared; List still calls
            // EnsureBuiltins once more when it rebuilds.
            EnsureBuiltins();
            Invalidate();
        }

        /// <summary>解析单个 .md 文件（不缓存）；非法文件返回 null。</summary>
        public static TemplateItem LoadItem(string path)
        {
            try
            {
                // A null, empty or missing path returns null without logging; read or parse
                // exceptions are logged below and also give null.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                string raw = ReadTextSmart(path);
                var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string body = ParseFrontMatter(raw, meta);
                string fileBase = Path.GetFileNameWithoutExtension(path);

                // GetMeta treats empty values as absent, so an empty or missing name falls back to
                // the file name: notes/Weekly.md gives Weekly.
                var item = new TemplateItem
                {
                    FilePath = path,
                    Body = body,
                    Name = GetMeta(meta, "name") ?? fileBase,
                    Description = GetMeta(meta, "description") ?? "",
                    Title = GetMeta(meta, "title")
                };
                // Title defaults to Name, which is not null at this point.
                if (string.IsNullOrEmpty(item.Title)) item.Title = item.Name;

                // 分类优先取 front matter；缺省时按所在目录名推断（直接放在模板目录下者归「其他」）。
                string category = GetMeta(meta, "category");
                if (string.IsNullOrEmpty(category)) category = InferCategory(path);
                item.Category = category;

                int order;
                // A missing or non-integer order becomes int.MaxValue, so items with an explicit
                // order sort before unordered ones in the same category.
                item.Order = int.TryParse(GetMeta(meta, "order"), out order) ? order : int.MaxValue;
                return item;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "读取模板失败: " + path);
                return null;
            }
        }

        /// <summary>模板变量替换。<paramref name="title"/> 为空串或 null 时 {{title}} 替换为空串。</summary>
        public static string ExpandVariables(string text, string title)
        {
            // Null becomes an empty string; an empty string is returned as is.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Read once so every date and time token in one call uses the same instant.
            DateTime now = DateTime.Now;
            return RxVar.Replace(text, m =>
            {
                string token = m.Groups[1].Value;
                // Group 2 is the text after a colon: {{date:yyyy/MM/dd}} gives arg yyyy/MM/dd.
                // Without a colon arg stays null and the default format is used.
                string arg = m.Groups[2].Success ? m.Groups[2].Value : null;
                try
                {
                    switch (token)
                    {
                        // An empty argument, as in {{date:}}, also falls back to the default
                        // format.
                        case "date":    return now.ToString(string.IsNullOrEmpty(arg) ? "yyyy-MM-dd" : arg, System.Globalization.CultureInfo.CurrentCulture);
                        case "time":    return now.ToString(string.IsNullOrEmpty(arg) ? "HH:mm" : arg, System.Globalization.CultureInfo.CurrentCulture);
                        // Indexes the literal string by DayOfWeek, which runs from Sunday = 0 to
                        // Saturday = 6; the string has one character per day.
                        case "weekday": return "星期" + "日一二三四五六"[(int)now.DayOfWeek];
                        case "title":   return title ?? "";
                        default:        return m.Value; // {{cursor}} 原样保留
                    }
                }
                catch
                {
                    // Any exception, such as one raised by an invalid format argument, leaves that
                    // placeholder's text unchanged instead of failing the whole expansion.
                    return m.Value;
                }
            });
        }

        /// <summary>
        /// Matches only these five names, so other {{...}} text is never touched. The optional
        /// argument runs up to the first '}', so it cannot contain one.
        /// </summary>
        private static readonly Regex RxVar = new Regex(@"\{\{(date|time|weekday|title|cursor)(?::([^}]*))?\}\}", RegexOptions.Compiled);

        /// <summary>扫描模板目录（含子目录）；按「分类 → order → 名称」排序，最多 <see cref="MaxTemplates"/> 条。</summary>
        private static List<TemplateItem> Scan()
        {
            var list = new List<TemplateItem>();
            try
            {
                string dir = TemplatesDir;
                // A missing folder yields an empty list rather than an error.
                if (!Directory.Exists(dir)) return list;
                foreach (string file in Directory.GetFiles(dir, "*.md", SearchOption.AllDirectories))
                {
                    TemplateItem it = LoadItem(file);
                    // A file named just .md has an empty base name, so with no name key it is
                    // skipped; files that LoadItem fails to read come back as null and are skipped
                    // too.
                    if (it != null && !string.IsNullOrEmpty(it.Name)) list.Add(it);
                }
            }
            catch (Exception ex)
            {
                // GetFiles builds the whole array before the loop, so if listing fails no items
                // are collected; the empty list is still sorted and returned.
                Log.Error(ex, "扫描模板目录失败");
            }

            list.Sort(CompareItems);
            // Truncation happens after sorting, so the items kept are the first MaxTemplates in
            // category, order and name sequence.
            if (list.Count > MaxTemplates) list.RemoveRange(MaxTemplates, list.Count - MaxTemplates);
            return list;
        }

        private static int CompareItems(TemplateItem a, TemplateItem b)
        {
            // Known categories compare by their CategoryOrder position; all unknown ones share
            // rank 8 and are then told apart by name.
            int rank = CategoryRank(a.Category).CompareTo(CategoryRank(b.Category));
            if (rank != 0) return rank;
            // A culture-sensitive comparison of the category text, which only separates categories
            // of equal rank.
            int cat = string.Compare(a.Category ?? "", b.Category ?? "", StringComparison.CurrentCulture);
            if (cat != 0) return cat;
            int ord = a.Order.CompareTo(b.Order);
            if (ord != 0) return ord;
            return string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.CurrentCulture);
        }

        /// <summary>模板文件未在 front matter 写 category 时，按父目录名推断（直接放在模板目录下者归「其他」）。</summary>
        private static string InferCategory(string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) return OtherCategory;
                // Both paths are made absolute and have trailing separators trimmed, so a root
                // ending in a separator still compares equal.
                string root = Path.GetFullPath(TemplatesDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) return OtherCategory;
                // A file whose folder lies outside the templates root goes to OtherCategory.
                if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return OtherCategory;
                // Only the immediate parent folder's name is taken, so root/A/B/x.md gives B, not
                // A.
                return Path.GetFileName(dir);
            }
            catch
            {
                // Any path error, such as an invalid path, also falls back to OtherCategory.
                return OtherCategory;
            }
        }

        /// <summary>解析 front matter，填充 <paramref name="meta"/>；返回剥离后的正文。格式非法则按原文返回正文。</summary>
        private static string ParseFrontMatter(string raw, Dictionary<string, string> meta)
        {
            if (string.IsNullOrEmpty(raw)) return raw ?? "";
            // Line endings are unified to \n and a leading BOM is removed before splitting.
            string norm = raw.Replace("\r\n", "\n").Replace('\r', '\n');
            if (norm.Length > 0 && norm[0] == '\uFEFF') norm = norm.Substring(1);

            string[] lines = norm.Split('\n');
            // Without an opening --- line, the original raw text is returned with its own line
            // endings.
            if (lines.Length == 0 || lines[0].Trim() != "---") return raw;

            int closeIdx = -1;
            for (int i = 1; i < lines.Length && i <= 30; i++)
            {
                if (lines[i].Trim() == "---") { closeIdx = i; break; }
            }
            if (closeIdx < 0) return raw;

            for (int i = 1; i < closeIdx; i++)
            {
                string line = lines[i].Trim();
                // Blank lines and lines starting with # are skipped; a line with no colon, or one
                // that starts with a colon, has no key and is skipped too.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                string value = line.Substring(colon + 1).Trim();
                // One pair of matching outer quotes is removed: 'My note' and "My note" both
                // become My note. A lone quote character is kept.
                if (value.Length >= 2)
                {
                    if ((value[0] == '"' && value[value.Length - 1] == '"') ||
                        (value[0] == '\'' && value[value.Length - 1] == '\''))
                        value = value.Substring(1, value.Length - 2);
                }
                meta[key] = value;
            }
            // The body after the closing line is rejoined with \n, and its leading empty lines are
            // dropped.
            return string.Join("\n", lines, closeIdx + 1, lines.Length - (closeIdx + 1)).TrimStart('\n');
        }

        private static string GetMeta(Dictionary<string, string> meta, string key)
        {
            string v;
            // Missing keys and empty values both return null, so callers can use ?? for defaults.
            return meta.TryGetValue(key, out v) && !string.IsNullOrEmpty(v) ? v : null;
        }

        /// <summary>把分类名转成安全的文件夹名。</summary>
        private static string SafeDirName(string name)
        {
            if (string.IsNullOrEmpty(name)) return OtherCategory;
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '-' : c);
            }
            string safe = sb.ToString().Trim();
            // Trimming can leave nothing, for example when the name is only spaces, and that maps
            // to OtherCategory.
            return safe.Length == 0 ? OtherCategory : safe;
        }

        /// <summary>UTF-8 优先；非法字节序列按系统默认编码读取。</summary>
        private static string ReadTextSmart(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            try
            {
                // The second constructor argument makes decoding throw on invalid byte sequences,
                // which triggers the fallback below.
                string utf8 = new UTF8Encoding(false, true).GetString(bytes);
                // A BOM decodes to U+FEFF and is removed here.
                if (utf8.Length > 0 && utf8[0] == '\uFEFF') utf8 = utf8.Substring(1);
                return utf8;
            }
            catch (DecoderFallbackException)
            {
                // Bytes that are not valid UTF-8 are decoded with Encoding.Default instead.
                return Encoding.Default.GetString(bytes);
            }
        }
    }
}
