/*
 * Keeps the page's named quick-style definitions in step with the current theme. Resolve returns
 * the index of a style by name, creating and inserting a definition when none exists.
 * UpdateExistingDefs rewrites the body and heading definitions after a theme change. Both go
 * through Apply, which derives font, size, color and bold via HeadingStyle and writes only values
 * that differ. _style may be null; then headings fall back to built-in sizes and the body style is
 * left alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace NoteMark.Engine
{
    /// <summary>页面的 QuickStyleDef 列表：按名字取索引（缺则按主题新建），换主题时改写已有定义。</summary>
    public class StyleSet
    {
        private readonly XmlDocument _doc;
        private readonly TyporaStyle _style;
        // 标题默认字号（相对正文 px 的倍数，主题未写字号时用）
        private static readonly double[] HeadScale = { 2.0, 1.5, 1.25, 1.1, 1.0, 0.9 };
        /// <summary>
        /// Paragraph spacing returned by HeadingSpace, indexed by heading level minus one.
        /// </summary>
        private static readonly string[] HeadBefore = { "18.0", "14.0", "12.0", "10.0", "8.0", "8.0" };
        private static readonly string[] HeadAfter = { "8.0", "6.0", "6.0", "4.0", "4.0", "4.0" };

        public StyleSet(XmlDocument doc, TyporaStyle style)
        {
            _doc = doc;
            _style = style;
        }

        /// <summary>
        /// Only direct children of the root in the page namespace count, in document order; a
        /// missing document or root gives an empty list. The list is rebuilt on every call, so a
        /// definition added by Resolve is seen at once.
        /// </summary>
        private List<XmlElement> Defs()
        {
            var list = new List<XmlElement>();
            if (_doc == null || _doc.DocumentElement == null) return list;
            foreach (XmlNode n in _doc.DocumentElement.ChildNodes)
            {
                var e = n as XmlElement;
                if (e != null && e.LocalName == "QuickStyleDef" && e.NamespaceURI == PageXml.Ns) list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Returns the first definition whose name matches exactly, compared ordinally and so
        /// case-sensitively.
        /// </summary>
        private XmlElement Find(string name)
        {
            foreach (var d in Defs())
                if (string.Equals(d.GetAttribute("name"), name, StringComparison.Ordinal)) return d;
            return null;
        }

        /// <summary>
        /// Reuses an existing definition's index when it parses. Otherwise it allocates one above
        /// the largest parsable index: existing indexes 0, 1 and 4 give 5, and no definitions give
        /// 0.
        /// </summary>
        public int Resolve(string name)
        {
            var existing = Find(name);
            int idx;
            if (existing != null && int.TryParse(existing.GetAttribute("index"), NumberStyles.Integer, CultureInfo.InvariantCulture, out idx)) return idx;
            var defs = Defs();
            int max = -1;
            foreach (var d in defs)
                if (int.TryParse(d.GetAttribute("index"), NumberStyles.Integer, CultureInfo.InvariantCulture, out idx)) max = Math.Max(max, idx);
            int index = max + 1;
            var def = PageXml.El(_doc, "QuickStyleDef", "index", index.ToString(CultureInfo.InvariantCulture), "name", name);
            def.SetAttribute("fontColor", "automatic");
            def.SetAttribute("highlightColor", "automatic");
            // The body definition's font is the default before theme values are applied. When "p"
            // itself is being created no body font exists yet, so Calibri is used unless the theme
            // supplies one.
            def.SetAttribute("font", BodyFontOr("Calibri"));
            def.SetAttribute("fontSize", "11.0");
            Apply(def, name);
            // Spacing is set after Apply and is always zero here, since Apply never writes
            // spacing.
            def.SetAttribute("spaceBefore", "0.0");
            def.SetAttribute("spaceAfter", "0.0");
            // 紧跟在已有 QuickStyleDef 之后；没有时放在 TagDef 之后、其余元素之前
            var root = _doc.DocumentElement;
            if (defs.Count > 0) root.InsertAfter(def, defs[defs.Count - 1]);
            else
            {
                XmlNode anchor = null;
                foreach (XmlNode c in root.ChildNodes)
                    if (c.NodeType == XmlNodeType.Element && c.LocalName != "TagDef") { anchor = c; break; }
                if (anchor != null) root.InsertBefore(def, anchor); else root.AppendChild(def);
            }
            return index;
        }

        /// <summary>
        /// Static lookup of heading spacing: "h2" gives 14.0 before and 6.0 after. Names other than
        /// h1–h6 return false with both outputs null.
        /// </summary>
        public static bool HeadingSpace(string name, out string spaceBefore, out string spaceAfter)
        {
            spaceBefore = spaceAfter = null;
            int lv = HeadingLevel(name);
            if (lv < 1) return false;
            spaceBefore = HeadBefore[lv - 1];
            spaceAfter = HeadAfter[lv - 1];
            return true;
        }

        /// <summary>
        /// Counts only definitions that actually changed. Only "p" and h1–h6 are touched, and with
        /// no theme nothing changes.
        /// </summary>
        public int UpdateExistingDefs()
        {
            if (_style == null) return 0;
            int changed = 0;
            foreach (var d in Defs())
            {
                string name = d.GetAttribute("name");
                if (HeadingLevel(name) < 1 && name != "p") continue;
                if (Apply(d, name)) changed++;
            }
            return changed;
        }

        /// <summary>
        /// Each value falls back from the heading's own setting to the body's. For h2 with a body
        /// size of 18px and no heading size, the size is 18 × 1.5 = 27px before conversion to
        /// points; with no body size, 16px is assumed. bold stays null when the theme leaves it
        /// unset, and every output is null for non-headings or without a theme.
        /// </summary>
        public void HeadingStyle(string name, out string font, out string sizePt, out string color, out bool? bold)
        {
            font = sizePt = color = null; bold = null;
            int lv = HeadingLevel(name);
            if (lv < 1 || _style == null) return;
            int i = lv - 1;
            font = CssVal.FirstFont(_style.HeadFont[i] ?? _style.BaseFont);
            double basePx = _style.BasePx ?? 16.0;
            sizePt = CssVal.Pt(_style.HeadPx[i] ?? basePx * HeadScale[i]);
            color = CssVal.NormColor(_style.HeadColor[i] ?? _style.BaseColor);
            bold = _style.HeadBold[i];
        }

        public int BodyIndex()
        {
            var d = Find("p");
            int idx;
            // Gives -1 when there is no "p" definition or its index does not parse.
            return d != null && int.TryParse(d.GetAttribute("index"), NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) ? idx : -1;
        }

        public string StyleNameOf(int index)
        {
            // Compares the index attribute as text against the number's invariant form, returning
            // the first matching name or null.
            string key = index.ToString(CultureInfo.InvariantCulture);
            foreach (var d in Defs())
                if (d.GetAttribute("index") == key) return d.GetAttribute("name");
            return null;
        }

        // 把主题值写进一个定义；返回是否有改动
        private bool Apply(XmlElement def, string name)
        {
            string font, size, color; bool? bold;
            // With no theme the body style is left as it is and false is returned.
            if (name == "p")
            {
                if (_style == null) return false;
                font = CssVal.FirstFont(_style.BaseFont);
                size = _style.BasePx.HasValue ? CssVal.Pt(_style.BasePx.Value) : null;
                color = CssVal.NormColor(_style.BaseColor);
                bold = null;
            }
            else if (HeadingLevel(name) > 0)
            {
                HeadingStyle(name, out font, out size, out color, out bold);
                // Without a theme HeadingStyle leaves everything null, so the size is rebuilt from
                // 16px and the level's scale and bold is forced on; font and color stay null and
                // are not written.
                if (_style == null)
                {
                    size = CssVal.Pt(16.0 * HeadScale[HeadingLevel(name) - 1]);
                    bold = true;
                }
            }
            else return false;
            bool ch = false;
            ch |= Set(def, "fontColor", color);
            ch |= Set(def, "font", font);
            ch |= Set(def, "fontSize", size);
            // An explicit false removes the bold attribute. With no bold setting, a heading is
            // made bold only if it has no bold attribute yet, so an existing value is kept.
            if (bold.HasValue)
            {
                if (bold.Value) ch |= Set(def, "bold", "true");
                else if (def.HasAttribute("bold")) { def.RemoveAttribute("bold"); ch = true; }
            }
            else if (HeadingLevel(name) > 0 && !def.HasAttribute("bold")) ch |= Set(def, "bold", "true");
            return ch;
        }

        private static bool Set(XmlElement def, string attr, string value)
        {
            // Null or empty values are never written, so a missing theme value leaves the current
            // attribute in place; the return reports whether the attribute changed.
            if (string.IsNullOrEmpty(value) || def.GetAttribute(attr) == value) return false;
            def.SetAttribute(attr, value);
            return true;
        }

        private string BodyFontOr(string fallback)
        {
            var p = Find("p");
            string f = p != null ? p.GetAttribute("font") : null;
            return !string.IsNullOrEmpty(f) ? f : fallback;
        }

        private static int HeadingLevel(string name)
        {
            // Exactly a lowercase "h" plus one digit 1–6; "H1", "h7" or "h10" give 0.
            if (name == null || name.Length != 2 || name[0] != 'h' || name[1] < '1' || name[1] > '6') return 0;
            return name[1] - '0';
        }
    }
}
