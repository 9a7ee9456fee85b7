/*
 * Helpers that read and edit OneNote 2013 page XML in the "one" namespace. They build elements and
 * CDATA text runs, read run text back with known HTML inline tags stripped, and store name/content
 * Meta pairs whose values may be Base64 or gzip encoded. They also manage To Do TagDef and Tag
 * elements and walk up to enclosing tables or outlines. The insertion helpers (SetMeta,
 * AddTodoTag, EnsureTodoTagDef) place each new child before particular kinds of sibling so
 * existing child order is kept. Nsm caches one namespace manager per document, and To Do lookups
 * resolve a Tag's index to a root-level TagDef whose symbol is "3".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace NoteMark.Engine
{
    /// <summary>
    /// OneNote ページXML（名前空間 2013）の操作ヘルパー
    /// </summary>
    public static class PageXml
    {
        public const string Ns = "http://schemas.microsoft.com/office/onenote/2013/onenote";
        public const string MetaName = "notemark:md";
        public const string MetaType = "notemark:type";
        public const string MetaLang = "notemark:lang";
        public const string MetaSrc = "notemark:src";
        public const string MetaLinenum = "notemark:linenum";
        public const string MetaCodeHash = "notemark:chash";
        public const string MetaMtheme = "notemark:mtheme";
        public const string MetaLsrc = "notemark:lsrc";
        public const string MetaCid = "notemark:cid";
        public const string MetaEsc = "notemark:esc";
        public const string MetaEscText = "notemark:esctext";
        /// <summary>
        /// Only values of at least this many UTF-8 bytes are tried with gzip; anything smaller is
        /// always plain Base64.
        /// </summary>
        private const int MetaCompressThreshold = 8192;
        /// <summary>
        /// The Base64 alphabet has no colon, so no plain encoding can start with this prefix, and
        /// DecodeMeta can tell the two forms apart.
        /// </summary>
        private const string MetaGzipPrefix = "gz:";
        public const string TodoTagName = "To Do";
        /// <summary>
        /// Two ideographic spaces (U+3000), which StripTodoPrefix removes from the start of a run.
        /// </summary>
        public const string TodoIndent = "\u3000\u3000";

        /// <summary>
        /// Collects host plus the following sibling OE elements that carry the same cid Meta value.
        /// Null gives an empty list, and a host without cid gives just itself. Example: siblings
        /// A(cid=x), B(cid=x), C(cid=y) started from A give [A, B].
        /// </summary>
        public static List<XmlElement> PlainCodeGroup(XmlElement host)
        {
            var list = new List<XmlElement>();
            if (host == null) return list;
            list.Add(host);
            string cid = GetMeta(host, MetaCid);
            if (string.IsNullOrEmpty(cid)) return list;
            for (var cur = NextOeSibling(host); cur != null; cur = NextOeSibling(cur))
            {
                // A sibling without a cid Meta yields null, which never equals the non-empty cid,
                // so it ends the group.
                if (GetMeta(cur, MetaCid) != cid) break;
                list.Add(cur);
            }
            return list;
        }

        // 同階の次のOE（非OE要素が先に来たら途切れる）
        private static XmlElement NextOeSibling(XmlElement e)
        {
            // Text, whitespace and CDATA nodes are skipped, and the first element sibling decides
            // the result.
            for (XmlNode s = e.NextSibling; s != null; s = s.NextSibling)
            {
                var el = s as XmlElement;
                if (el == null) continue;
                return el.LocalName == "OE" ? el : null;
            }
            return null;
        }

        public static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        // XPath用の名前空間管理。XmlNamespaceManager の生成・AddNamespace は毎回の新規割り当てを
        // 伴うため、XmlDocument 単位で ConditionalWeakTable にキャッシュして再利用する。
        // ※ 返す NamespaceManager は読み取り専用として共有する（呼出し側で変更しない）。
        //   ConditionalWeakTable なので文書が回収されればキャッシュも消える。
        private static readonly ConditionalWeakTable<XmlDocument, XmlNamespaceManager> NsmCache =
            new ConditionalWeakTable<XmlDocument, XmlNamespaceManager>();

        public static XmlNamespaceManager Nsm(XmlDocument doc)
        {
            if (doc == null) return null;
            XmlNamespaceManager nsm;
            if (NsmCache.TryGetValue(doc, out nsm)) return nsm;
            nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("one", Ns);
            // If another thread stored a manager for this document between the lookup and Add, Add
            // throws ArgumentException; the stored one is then returned so callers share a single
            // instance.
            try { NsmCache.Add(doc, nsm); }
            catch (ArgumentException) { if (NsmCache.TryGetValue(doc, out nsm)) return nsm; }
            return nsm;
        }

        /// <summary>
        /// Prefixes a local name for XPath queries that are evaluated with the manager from Nsm.
        /// </summary>
        public static string Q(string name) { return "one:" + name; }

        public static XmlElement El(XmlDocument doc, string localName)
        {
            return doc.CreateElement("one", localName, Ns);
        }

        /// <summary>
        /// attrs is read as name/value pairs: a null value skips that attribute, and a trailing
        /// unpaired name is ignored by the i + 1 bound.
        /// </summary>
        public static XmlElement El(XmlDocument doc, string localName, params string[] attrs)
        {
            var e = El(doc, localName);
            for (int i = 0; i + 1 < attrs.Length; i += 2)
            {
                if (attrs[i + 1] != null) e.SetAttribute(attrs[i], attrs[i + 1]);
            }
            return e;
        }

        public static XmlElement T(XmlDocument doc, string inlineMarkup)
        {
            var t = El(doc, "T");
            AppendCData(t, doc, inlineMarkup);
            return t;
        }

        // T 要素へ本文を CDATA として追加する。
        // ページXMLに載せられない C0 制御文字（改行・復帰・タブは除く）は事前に取り除く。
        private static void AppendCData(XmlElement t, XmlDocument doc, string text)
        {
            string safe = StripInvalidXmlChars(text ?? "");

            // CDataセクションは "]]>" を含められないため、"]]" の直後で分割して複数のセクションにする
            int start = 0;
            while (true)
            {
                int idx = safe.IndexOf("]]>", start, StringComparison.Ordinal);
                if (idx < 0) break;
                t.AppendChild(doc.CreateCDataSection(safe.Substring(start, idx + 2 - start)));
                start = idx + 2;
            }
            t.AppendChild(doc.CreateCDataSection(safe.Substring(start)));
        }

        // ページXMLに載せられない制御文字（C0のうちタブ・改行・復帰以外）を取り除く
        private static string StripInvalidXmlChars(string s)
        {
            // The first pass only looks for an offending character, so the common clean case
            // returns the same string without allocating.
            int bad = -1;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < 0x20 && c != '\t' && c != '\n' && c != '\r') { bad = i; break; }
            }
            if (bad < 0) return s;
            var sb = new StringBuilder(s.Length);
            // Everything before the first bad index is known clean and is copied in one call.
            sb.Append(s, 0, bad);
            for (int i = bad; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= 0x20 || c == '\t' || c == '\n' || c == '\r') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// GetElementsByTagName matches every descendant T in document order, so text in nested
        /// OEChildren is included. A single run skips the builder.
        /// </summary>
        public static string TextOf(XmlElement oe)
        {
            var runs = oe.GetElementsByTagName("T", Ns);
            if (runs.Count == 1) return TText(runs[0].InnerText);
            var sb = new System.Text.StringBuilder();
            foreach (XmlNode n in runs) sb.Append(TText(n.InnerText));
            return sb.ToString();
        }

        // InnerText はCDATA由来の生テキスト。既知のインラインタグを除去し、
        // 残った & がある時だけ HtmlDecode する
        internal static string TText(string raw)
        {
            string s = raw ?? "";
            // Without '<' or '&' there is nothing to strip or decode.
            if (s.IndexOf('<') < 0 && s.IndexOf('&') < 0) return s;
            s = StripInlineTags(s);
            if (s.IndexOf('&') < 0) return s;
            // Decoding runs after tag stripping, so an encoded "&lt;b&gt;" becomes the literal
            // "<b>" and is not removed.
            return System.Net.WebUtility.HtmlDecode(s);
        }

        /// <summary>
        /// Matched case-insensitively; tags not listed here, such as p or div, stay in the text
        /// as-is.
        /// </summary>
        private static readonly string[] InlineTagNames =
            { "span", "a", "br", "b", "strong", "i", "em", "u", "s", "strike", "font" };

        // 既知のインラインタグだけを消す。"<" を含まない値はそのまま返す
        private static string StripInlineTags(string s)
        {
            // sb is created only on the first match, and cleanFrom marks where unflushed literal
            // text starts. Example: "a<b>c</b>" gives "ac".
            StringBuilder sb = null;
            int i = 0, n = s.Length, cleanFrom = 0;
            while (i < n)
            {
                if (s[i] != '<') { i++; continue; }
                int tagEnd = MatchInlineTagEnd(s, i);
                // A '<' that does not start a known tag is kept as literal text, and scanning
                // moves one character on.
                if (tagEnd < 0) { i++; continue; }
                if (sb == null) sb = new StringBuilder(n);
                sb.Append(s, cleanFrom, i - cleanFrom);
                i = tagEnd; cleanFrom = i;
            }
            if (sb == null) return s;
            sb.Append(s, cleanFrom, n - cleanFrom);
            return sb.ToString();
        }

        // 開始タグ（大小無視）・終了タグ・自己閉じタグの
        // マッチ終端（一致しなければ -1）。属性値に '>' を含まない前提
        private static int MatchInlineTagEnd(string s, int start)
        {
            // Example: "</span>" at 0 skips the slash, reads "span" and returns 7; "<br/>" returns
            // 5; "<bold>" reads "bold", which is unknown, so -1; "<b" at the end of the string
            // gives -1.
            int i = start + 1;
            if (i < s.Length && s[i] == '/') i++;
            int nameStart = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-')) i++;
            int nameLen = i - nameStart;
            if (nameLen <= 0) return -1;
            string name = s.Substring(nameStart, nameLen);
            bool known = false;
            for (int k = 0; k < InlineTagNames.Length; k++)
            {
                if (string.Equals(InlineTagNames[k], name, StringComparison.OrdinalIgnoreCase)) { known = true; break; }
            }
            if (!known) return -1;
            if (i >= s.Length) return -1;
            char after = s[i];
            if (after == '/') return (i + 1 < s.Length && s[i + 1] == '>') ? i + 2 : -1;   // 自己閉じ
            if (after != '>' && !char.IsWhiteSpace(after)) return -1;   // <span foo などは本文
            // With attributes, the tag ends at the first '>' after the name.
            int gt = s.IndexOf('>', i);
            return gt < 0 ? -1 : gt + 1;
        }

        // ---- Meta ----
        public static bool HasMeta(XmlElement el, string name)
        {
            // XPath を使わず直属Meta走査で判定する
            return GetMeta(el, name) != null;
        }

        // el の直属 Meta のうち指定名のもの（無ければ null）
        private static XmlElement FindMeta(XmlElement el, string name)
        {
            // Only direct children in the "one" namespace are checked, using an ordinal name
            // match; if a name appears twice, the first match wins.
            if (el == null) return null;
            for (XmlNode c = el.FirstChild; c != null; c = c.NextSibling)
            {
                var m = c as XmlElement;
                if (m == null || m.LocalName != "Meta" || m.NamespaceURI != Ns) continue;
                if (string.Equals(m.GetAttribute("name"), name, StringComparison.Ordinal)) return m;
            }
            return null;
        }

        public static string GetMeta(XmlElement el, string name)
        {
            var m = FindMeta(el, name);
            // A Meta with no content attribute yields "" rather than null, so HasMeta still
            // reports it as present.
            return m == null ? null : m.GetAttribute("content");
        }

        /// <summary>
        /// An existing Meta keeps its position and only its content changes; a new one is placed by
        /// the rules below.
        /// </summary>
        public static void SetMeta(XmlElement el, string name, string content)
        {
            var doc = el.OwnerDocument;
            var meta = FindMeta(el, name);
            if (meta == null)
            {
                meta = El(doc, "Meta");
                meta.SetAttribute("name", name);
                // Meta は要素の冒頭に入れる
                // （Outline では Position/Size の後）
                if (el.LocalName == "Outline")
                {
                    XmlNode anchor = null;
                    foreach (XmlNode child in el.ChildNodes)
                    {
                        if (child.LocalName == "Position" || child.LocalName == "Size") continue;
                        anchor = child; break;
                    }
                    if (anchor != null) el.InsertBefore(meta, anchor);
                    else el.AppendChild(meta);
                }
                else if (el.LocalName == "OE")
                {
                    // OE では MediaIndex・Tag・OutlookTask の後、それ以外の最初の要素の前に置く
                    XmlNode anchor = null;
                    foreach (XmlNode child in el.ChildNodes)
                    {
                        var ce = child as XmlElement;
                        if (ce == null || ce.NamespaceURI != Ns) continue;
                        if (ce.LocalName == "MediaIndex" || ce.LocalName == "Tag"
                            || ce.LocalName == "OutlookTask") continue;
                        anchor = child; break;
                    }
                    if (anchor != null) el.InsertBefore(meta, anchor);
                    else el.AppendChild(meta);
                }
                else el.PrependChild(meta);
            }
            // Null content is stored as an empty string.
            meta.SetAttribute("content", content ?? "");
        }

        public static void RemoveMeta(XmlElement el, string name)
        {
            var meta = FindMeta(el, name);
            if (meta != null) el.RemoveChild(meta);
        }

        // Meta の content 用に Base64 化する。大きい値は gzip 圧縮の方が短ければ接頭辞付きで返す
        public static string EncodeMeta(string raw)
        {
            // Null becomes "". Example: a 100-byte value is returned as plain Base64; a
            // 10,000-byte value is gzipped and gets the prefix only if the result is shorter.
            raw = raw ?? "";
            var bytes = Encoding.UTF8.GetBytes(raw);
            string plain = Convert.ToBase64String(bytes);
            if (bytes.Length < MetaCompressThreshold) return plain;
            try
            {
                using (var ms = new MemoryStream(bytes.Length / 3 + 64))
                {
                    // leaveOpen keeps ms usable, and disposing gs at the end of this block writes
                    // the gzip trailer before ToArray reads the bytes.
                    using (var gs = new GZipStream(ms, CompressionMode.Compress, true))
                    {
                        gs.Write(bytes, 0, bytes.Length);
                    }
                    string packed = Convert.ToBase64String(ms.ToArray());
                    return packed.Length < plain.Length ? MetaGzipPrefix + packed : plain;
                }
            }
            catch { return plain; }
        }

        public static string DecodeMeta(string content)
        {
            // Null and empty both return "".
            if (string.IsNullOrEmpty(content)) return content ?? "";
            if (content.StartsWith(MetaGzipPrefix, StringComparison.Ordinal))
            {
                try
                {
                    var gz = Convert.FromBase64String(content.Substring(MetaGzipPrefix.Length));
                    using (var ms = new MemoryStream(gz))
                    using (var gs = new GZipStream(ms, CompressionMode.Decompress))
                    using (var outMs = new MemoryStream())
                    {
                        gs.CopyTo(outMs);
                        return Encoding.UTF8.GetString(outMs.ToArray());
                    }
                }
                catch { return ""; }
            }
            // Content that is not valid Base64 is returned unchanged, so values written without
            // EncodeMeta still read back as written.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(content)); }
            catch { return content; }
        }

        // symbol="3"（チェックボックス）の TagDef を To Do 定義とみなす
        public static bool IsTodoTagDef(XmlElement def)
        {
            return def != null && def.GetAttribute("symbol") == "3";
        }

        // 属性が無い・空なら既定値を返す
        private static string AttrOr(XmlElement el, string name, string fallback)
        {
            string v = el.GetAttribute(name);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        // index に対応する TagDef を直属走査で引く
        private static XmlElement TodoDefOf(XmlDocument doc, string index)
        {
            // Only root children are searched, and index is compared as an ordinal string, so "01"
            // does not match "1".
            if (doc == null || string.IsNullOrEmpty(index)) return null;
            var root = doc.DocumentElement;
            if (root == null) return null;
            for (XmlNode c = root.FirstChild; c != null; c = c.NextSibling)
            {
                var def = c as XmlElement;
                if (def == null || def.LocalName != "TagDef" || def.NamespaceURI != Ns) continue;
                if (string.Equals(def.GetAttribute("index"), index, StringComparison.Ordinal)) return def;
            }
            return null;
        }

        public static int EnsureTodoTagDef(XmlDocument doc)
        {
            var nsm = Nsm(doc);
            // 色なしの To Do 定義が既にあればその index を再利用する
            int maxIndex = -1;
            XmlElement canonical = null;
            // Scans TagDefs anywhere in the document. maxIndex covers only parseable indexes, and
            // the first symbol-3 definition whose colors are missing or default is reused.
            foreach (XmlElement def in doc.SelectNodes("//one:TagDef", nsm))
            {
                int idx;
                if (int.TryParse(def.GetAttribute("index"), out idx) && idx > maxIndex) maxIndex = idx;
                if (canonical == null && IsTodoTagDef(def)
                    && AttrOr(def, "fontColor", "automatic") == "automatic"
                    && AttrOr(def, "highlightColor", "none") == "none")
                    canonical = def;
            }
            if (canonical != null)
            {
                int ci;
                if (int.TryParse(canonical.GetAttribute("index"), out ci)) return ci;
            }
            // Example: indexes 0 and 2 with no reusable definition give 3; a page with no TagDefs
            // gives 0. A reusable definition whose index does not parse also leads here.
            int newIndex = maxIndex + 1;
            // 無ければ最大index＋1で新規作成する
            var tagDef = El(doc, "TagDef",
                "index", newIndex.ToString(), "type", "4",
                "symbol", "3",
                "fontColor", "automatic", "highlightColor", "none",
                "name", TodoTagName);
            // Requires a root element. The new TagDef goes before the root's first non-TagDef
            // element child.
            var parent = doc.DocumentElement;
            // TagDef 以外の最初の要素の前に挿入する
            XmlNode anchor = null;
            foreach (XmlNode c in parent.ChildNodes)
            {
                if (c.NodeType == XmlNodeType.Element && c.LocalName != "TagDef") { anchor = c; break; }
            }
            if (anchor != null) parent.InsertBefore(tagDef, anchor);
            else parent.AppendChild(tagDef);
            return newIndex;
        }

        // OE に To Do タグを追加する
        public static void AddTodoTag(XmlElement oe, int index, bool completed)
        {
            if (oe == null) return;
            var tag = El(oe.OwnerDocument, "Tag",
                "index", index.ToString(),
                "completed", completed ? "true" : "false");
            // Tag は Meta/List/T/Image/Table/InkDrawing/OEChildren/InsertedFile/MediaFile のうち
            // 最初に現れる要素の前へ置く
            XmlNode anchor = null;
            // The first child of any listed kind is the anchor, so the Tag lands after existing
            // Tag, MediaIndex or OutlookTask children; a Meta that SetMeta adds later therefore
            // lands after the Tag.
            foreach (XmlNode c in oe.ChildNodes)
            {
                if (c.NodeType != XmlNodeType.Element) continue;
                switch (c.LocalName)
                {
                    case "Meta": case "List": case "T": case "Image": case "Table":
                    case "InkDrawing": case "OEChildren": case "InsertedFile": case "MediaFile":
                        anchor = c;
                        break;
                }
                if (anchor != null) break;
            }
            if (anchor != null) oe.InsertBefore(tag, anchor);
            else oe.AppendChild(tag);
        }

        // OE に付いている最初の To Do タグの完了状態（無ければ null）
        public static bool? TodoStateOf(XmlElement oe)
        {
            // Only direct Tag children are checked, and tags whose TagDef is not symbol 3 are
            // skipped. "true" or "1" means completed, and any other value means not completed.
            if (oe == null) return null;
            var doc = oe.OwnerDocument;
            if (doc == null) return null;
            for (XmlNode c = oe.FirstChild; c != null; c = c.NextSibling)
            {
                var tag = c as XmlElement;
                if (tag == null || tag.LocalName != "Tag" || tag.NamespaceURI != Ns) continue;
                if (!IsTodoTagDef(TodoDefOf(doc, tag.GetAttribute("index")))) continue;
                var v = tag.GetAttribute("completed");
                return v == "true" || v == "1";
            }
            return null;
        }

        public static bool HasTodoTag(XmlElement oe)
        {
            return TodoStateOf(oe).HasValue;
        }

        // 行頭の全角空白2つを消す
        public static bool StripTodoPrefix(XmlElement oe)
        {
            if (oe == null) return false;
            var nsm = Nsm(oe.OwnerDocument);
            // Only the first direct T child is examined.
            var t = oe.SelectSingleNode("one:T", nsm) as XmlElement;
            if (t == null) return false;
            string inner = t.InnerText ?? "";
            if (!inner.StartsWith(TodoIndent, StringComparison.Ordinal)) return false;
            // OE/T の本文は CDATA。InnerText へ代入すると CDATA が失われるため、CDATA があればその値を直接削る
            var cdata = t.FirstChild as XmlCDataSection;
            // The first CDATA node is trimmed in place so the run keeps its CDATA form.
            if (cdata != null) cdata.Value = cdata.Value.Substring(TodoIndent.Length);
            else t.InnerText = inner.Substring(TodoIndent.Length);
            return true;
        }

        public static void RemoveTodoTags(XmlElement oe)
        {
            if (oe == null) return;
            var doc = oe.OwnerDocument;
            if (doc == null) return;
            var nsm = Nsm(doc);
            var remove = new List<XmlElement>();
            // Only direct Tag children whose definition is a To Do are removed. They are collected
            // first so removal does not alter the node list while it is being enumerated.
            foreach (XmlElement tag in oe.SelectNodes("one:Tag", nsm))
            {
                if (IsTodoTagDef(TodoDefOf(doc, tag.GetAttribute("index")))) remove.Add(tag);
            }
            foreach (var tag in remove) oe.RemoveChild(tag);
        }

        // 数値を小数1桁の文字列にする（カルチャ非依存）
        public static string Pt(double v)
        {
            // Example: 12.345 becomes "12.3" and 3 becomes "3.0"; the invariant culture keeps '.'
            // as the separator.
            return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---------- DOM チェック ----------
        public static bool IsInsideTable(XmlElement oe)
        {
            // Starts at the parent, so oe itself is not tested, and stops at the document node.
            // Names are matched without checking the namespace.
            for (var p = oe.ParentNode; p != null && p.NodeType == XmlNodeType.Element; p = p.ParentNode)
            {
                if (p.LocalName == "Cell" || p.LocalName == "Table" || p.LocalName == "Row") return true;
            }
            return false;
        }

        public static XmlElement OutlineOf(XmlNode node)
        {
            // Tests node itself first. A text or attribute node fails the element check at once,
            // so it returns null.
            for (var n = node; n != null && n.NodeType == XmlNodeType.Element; n = n.ParentNode)
            {
                if (n.LocalName == "Outline") return (XmlElement)n;
            }
            return null;
        }
    }
}
