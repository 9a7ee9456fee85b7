// Stand-in for OneNote's notebook store: one notebook per process, read from a folder of page XML
// files (OneNote 2013 schema) and written back after every change.
//
// Notebook folder layout:
//   notebook.xml          <one:Notebook name="…" ID="…"/> (optional; else the folder name and an ID derived from it)
//   <N name>/             one folder per section, in ordinal order of the folder names; the section is
//                         called by the folder name without a leading "N " order number, its ID is derived
//                         from the folder name
//     001.xml, 002.xml …  one page per file, in ordinal order of the file names: the one:Page element as
//                         GetPageContent(piBinaryData) returns it (images with one:Data, no selected marks)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Office.Interop.OneNote;

namespace OneNoteStub
{
    public sealed class PageStore
    {
        private const string Ns = "http://schemas.microsoft.com/office/onenote/2013/onenote";
        private const int HrMalformedXml = unchecked((int)0x80042001);
        private const int HrObjectMissing = unchecked((int)0x80042014);
        private static readonly object Gate = new object();
        private static PageStore _instance;

        private sealed class Section { public string Id, Name, Dir; public readonly List<Page> Pages = new List<Page>(); }
        private sealed class Page { public string Id, File; public Section Section; public XmlDocument Doc; }

        private readonly List<Section> _sections = new List<Section>();
        private string _folder, _nbId, _nbName;
        private Page _current;
        private Section _currentSection;
        private string _caretId;
        private int _caretOffset;
        private readonly List<string> _selection = new List<string>();

        private static readonly string[] IdElements = { "Outline", "OE", "Table", "Row", "Cell", "Image", "InkDrawing", "InsertedFile", "MediaFile", "FutureObject" };
        private const string Common = "objectID author authorInitials authorResolutionID lastModifiedBy lastModifiedByInitials lastModifiedByResolutionID creationTime lastModifiedTime selected lang";
        private static readonly Dictionary<string, HashSet<string>> Allowed = new Dictionary<string, string>
        {
            { "Page", "ID name dateTime lastModifiedTime pageLevel isCurrentlyViewed isCollapsed isInRecycleBin isUnread stationeryName selected lang" },
            { "TagDef", "index type symbol fontColor highlightColor name alias" },
            { "QuickStyleDef", "index name fontColor highlightColor font fontSize bold italic underline strikethrough superscript subscript spaceBefore spaceAfter" },
            { "Meta", "name content" },
            { "PageSettings", "RTL color" },
            { "PageSize", "" }, { "Automatic", "" }, { "Orientation", "landscape" }, { "Dimensions", "width height" },
            { "Margins", "top bottom left right" }, { "RuleLines", "visible" }, { "Horizontal", "color spacing" }, { "Vertical", "color offset" },
            { "Title", "style quickStyleIndex selected lang" },
            { "Outline", Common },
            { "Position", "x y z" }, { "Size", "width height isSetByUser" },
            { "Indents", "" }, { "Indent", "level indent" },
            { "OEChildren", "selected" },
            { "OE", Common + " alignment quickStyleIndex style spaceBefore spaceAfter spaceBetween" },
            { "T", "style selected lang" },
            { "Tag", "index completed disabled creationDate completionDate" },
            { "List", "" }, { "Bullet", "bullet fontColor fontSize font" },
            { "Number", "numberSequence numberFormat fontColor fontSize font bold italic underline language restartNumberingAt text" },
            { "Table", Common + " bordersVisible hasHeaderRow" },
            { "Columns", "" }, { "Column", "index width isLocked" },
            { "Row", Common }, { "Cell", Common + " shadingColor" },
            { "Image", Common + " format alt isPrintOut isBackground" },
            { "Data", "" }, { "CallbackID", "callbackID" },
            { "InsertedFile", Common + " pathCache pathSource preferredName" },
        }.ToDictionary(kv => kv.Key, kv => new HashSet<string>(kv.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
        private static readonly HashSet<string> CommonSet = new HashSet<string>(Common.Split(' '));

        public static PageStore Instance
        {
            get
            {
                lock (Gate)
                {
                    if (_instance == null)
                    {
                        string f = Environment.GetEnvironmentVariable("ONENOTE_STUB_NOTEBOOK");
                        if (string.IsNullOrEmpty(f)) throw new InvalidOperationException("未打开笔记本：请先调用 PageStore.Open 或设置环境变量 ONENOTE_STUB_NOTEBOOK。");
                        _instance = Load(f);
                    }
                    return _instance;
                }
            }
        }

        public static PageStore Open(string folder)
        {
            lock (Gate) { return _instance = Load(folder); }
        }

        private static PageStore Load(string folder)
        {
            var s = new PageStore { _folder = Path.GetFullPath(folder) };
            if (!Directory.Exists(s._folder)) throw new DirectoryNotFoundException("笔记本文件夹不存在: " + s._folder);
            string nb = Path.Combine(s._folder, "notebook.xml");
            if (File.Exists(nb))
            {
                var d = new XmlDocument();
                d.Load(nb);
                s._nbName = d.DocumentElement.GetAttribute("name");
                s._nbId = d.DocumentElement.GetAttribute("ID");
            }
            if (string.IsNullOrEmpty(s._nbName)) s._nbName = Path.GetFileName(s._folder);
            if (string.IsNullOrEmpty(s._nbId)) s._nbId = HashId("notebook:" + s._nbName);
            foreach (string dir in Directory.GetDirectories(s._folder).OrderBy(x => x, StringComparer.Ordinal))
            {
                string dn = Path.GetFileName(dir);
                int sp = dn.IndexOf(' ');
                var sec = new Section { Dir = dir, Id = HashId("section:" + dn), Name = sp > 0 && dn.Substring(0, sp).All(char.IsDigit) ? dn.Substring(sp + 1) : dn };
                foreach (string file in Directory.GetFiles(dir, "*.xml").OrderBy(x => x, StringComparer.Ordinal))
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    var root = doc.DocumentElement;
                    if (root.LocalName != "Page" || root.NamespaceURI != Ns) continue;
                    var p = new Page { File = file, Section = sec, Doc = doc };
                    bool dirty = StripSelected(root);
                    if (root.GetAttribute("ID").Length == 0) { root.SetAttribute("ID", NewId()); dirty = true; }
                    dirty |= AssignIds(root);
                    p.Id = root.GetAttribute("ID");
                    if (dirty) Save(p);
                    sec.Pages.Add(p);
                }
                s._sections.Add(sec);
            }
            s._currentSection = s._sections.FirstOrDefault();
            s._current = s._currentSection?.Pages.FirstOrDefault();
            s.CaretToTop();
            return s;
        }

        public string Folder { get { lock (Gate) return _folder; } }
        public string CurrentPage { get { lock (Gate) return _current?.Id; } }
        public string CurrentSection { get { lock (Gate) return _currentSection?.Id; } }

        /// <summary>
        /// Only one notebook with plain sections exists here, with no section groups or recycle
        /// bin, both of which OneNote's hierarchy XML can hold.
        /// </summary>
        public string GetHierarchy(string startNodeId, HierarchyScope scope)
        {
            lock (Gate)
            {
                var doc = new XmlDocument();
                int start;
                Section sec = null;
                Page page = null;
                if (string.IsNullOrEmpty(startNodeId)) start = 0;
                else if (startNodeId == _nbId) start = 1;
                else if ((sec = _sections.FirstOrDefault(x => x.Id == startNodeId)) != null) start = 2;
                else if ((page = FindPage(startNodeId)) != null) start = 3;
                else throw Missing(startNodeId);
                int max = scope == HierarchyScope.hsSelf ? start : scope == HierarchyScope.hsChildren ? start + 1
                    : scope == HierarchyScope.hsNotebooks ? 1 : scope == HierarchyScope.hsSections ? 2 : 3;
                XmlElement root;
                if (start == 0)
                {
                    root = El(doc, "Notebooks");
                    if (max >= 1) root.AppendChild(NotebookEl(doc, max));
                }
                else if (start == 1) root = NotebookEl(doc, max);
                else if (start == 2) root = SectionEl(doc, sec, max);
                else root = PageEl(doc, page);
                doc.AppendChild(root);
                return Serialize(doc);
            }
        }

        private XmlElement NotebookEl(XmlDocument doc, int max)
        {
            var e = El(doc, "Notebook");
            e.SetAttribute("name", _nbName);
            e.SetAttribute("nickname", _nbName);
            e.SetAttribute("ID", _nbId);
            e.SetAttribute("path", _folder);
            e.SetAttribute("isCurrentlyViewed", "true");
            if (max >= 2) foreach (var s in _sections) e.AppendChild(SectionEl(doc, s, max));
            return e;
        }

        private XmlElement SectionEl(XmlDocument doc, Section s, int max)
        {
            var e = El(doc, "Section");
            e.SetAttribute("name", s.Name);
            e.SetAttribute("ID", s.Id);
            e.SetAttribute("path", s.Dir);
            string last = s.Pages.Select(p => p.Doc.DocumentElement.GetAttribute("lastModifiedTime")).OrderBy(t => t, StringComparer.Ordinal).LastOrDefault();
            if (last != null) e.SetAttribute("lastModifiedTime", last);
            if (s == _currentSection) e.SetAttribute("isCurrentlyViewed", "true");
            if (max >= 3) foreach (var p in s.Pages) e.AppendChild(PageEl(doc, p));
            return e;
        }

        private XmlElement PageEl(XmlDocument doc, Page p)
        {
            var r = p.Doc.DocumentElement;
            var e = El(doc, "Page");
            e.SetAttribute("ID", p.Id);
            e.SetAttribute("name", r.GetAttribute("name"));
            e.SetAttribute("dateTime", r.GetAttribute("dateTime"));
            e.SetAttribute("lastModifiedTime", r.GetAttribute("lastModifiedTime"));
            e.SetAttribute("pageLevel", r.HasAttribute("pageLevel") ? r.GetAttribute("pageLevel") : "1");
            if (p == _current) e.SetAttribute("isCurrentlyViewed", "true");
            return e;
        }

        public string GetPageContent(string pageId, PageInfo info)
        {
            lock (Gate)
            {
                var p = FindPage(pageId) ?? throw Missing(pageId);
                var doc = (XmlDocument)p.Doc.CloneNode(true);
                // Without the binary-data bit, image data is simply removed. OneNote instead
                // leaves a one:CallbackID in each image, which GetBinaryPageContent can read.
                if (((int)info & 1) == 0)
                    foreach (var d in Desc(doc.DocumentElement, "Data").Where(d => ((XmlElement)d.ParentNode).LocalName == "Image").ToList())
                        d.ParentNode.RemoveChild(d);
                if (p == _current)
                {
                    doc.DocumentElement.SetAttribute("isCurrentlyViewed", "true");
                    if (((int)info & 2) != 0) MarkSelection(doc);
                }
                return Serialize(doc);
            }
        }

        // OneNote's piSelection marks the whole path of a selection: whole selected lines get selected="all"
        // on the OE and its T runs, a collapsed caret selected="partial" on its OE and "all" on the T holding it;
        // each element above, up to the Outline or Title, gets "all" when every line in it is selected, else "partial".
        private void MarkSelection(XmlDocument doc)
        {
            var lines = Lines(doc);
            bool range = _selection.Count > 0;
            var marked = lines.Where(l => range ? _selection.Contains(l.GetAttribute("objectID")) : l.GetAttribute("objectID") == _caretId).ToList();
            foreach (var oe in marked)
            {
                if (range) foreach (var t in Ts(oe)) t.SetAttribute("selected", "all");
                else CaretT(Ts(oe), _caretOffset, out int _)?.SetAttribute("selected", "all");
                for (var a = oe; a != null; a = a.ParentNode as XmlElement)
                {
                    a.SetAttribute("selected", range && lines.Where(l => l == a || IsAncestor(a, l)).All(marked.Contains) ? "all" : "partial");
                    if (a.LocalName == "Outline" || a.LocalName == "Title") break;
                }
            }
        }

        public void UpdatePageContent(string xml)
        {
            var up = new XmlDocument();
            try { up.LoadXml(xml); }
            catch (XmlException ex) { throw new COMException("页面 XML 格式错误: " + ex.Message, HrMalformedXml); }
            var root = up.DocumentElement;
            if (root.LocalName != "Page" || root.NamespaceURI != Ns) throw new COMException("根元素必须是 one:Page", HrMalformedXml);
            CheckAttributes(root);
            Page changed;
            lock (Gate)
            {
                var p = FindPage(root.GetAttribute("ID")) ?? throw Missing(root.GetAttribute("ID"));
                int caret = p == _current ? CaretIndex() : -1;
                var proot = p.Doc.DocumentElement;
                var old = (XmlElement)proot.CloneNode(true);
                string now = Stamp(proot.GetAttribute("lastModifiedTime"));
                foreach (var c in root.ChildNodes.OfType<XmlElement>().ToList())
                {
                    var imp = (XmlElement)p.Doc.ImportNode(c, true);
                    StripSelected(imp);
                    string name = c.LocalName;
                    if (name == "QuickStyleDef" || name == "TagDef")
                        ReplaceOrAdd(proot, imp, e => e.LocalName == name && e.GetAttribute("index") == imp.GetAttribute("index"));
                    else if (name == "Meta")
                        ReplaceOrAdd(proot, imp, e => e.LocalName == name && e.GetAttribute("name") == imp.GetAttribute("name"));
                    else if (name == "PageSettings" || name == "Title" || name == "XPSFile" || name == "MediaPlaylist" || name == "MeetingInfo")
                        ReplaceOrAdd(proot, imp, e => e.LocalName == name);
                    else
                    {
                        string oid = imp.GetAttribute("objectID");
                        XmlElement target = null;
                        if (oid.Length > 0)
                        {
                            target = proot.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("objectID") == oid);
                            if (target == null) throw Missing(oid);
                        }
                        RestoreImageData(imp, target, old);
                        if (target != null) proot.ReplaceChild(imp, target); else proot.AppendChild(imp);
                        if (name == "Outline") imp.SetAttribute("lastModifiedTime", now);
                    }
                }
                SortRoot(proot);
                AssignIds(proot);
                Commit(p, now, caret);
                changed = p;
            }
            Changed(changed);
        }

        private static void CheckAttributes(XmlElement root)
        {
            foreach (var e in new[] { root }.Concat(root.SelectNodes("descendant::*").OfType<XmlElement>()))
            {
                if (e.NamespaceURI != Ns) throw new COMException("不支持的元素: " + e.Name, HrMalformedXml);
                var ok = Allowed.TryGetValue(e.LocalName, out var set) ? set : CommonSet;
                foreach (XmlAttribute a in e.Attributes)
                {
                    if (a.Prefix == "xmlns" || a.Name == "xmlns") continue;
                    if (!ok.Contains(a.Name)) throw new COMException("元素 one:" + e.LocalName + " 不支持属性 " + a.Name, HrMalformedXml);
                }
            }
        }

        private static void ReplaceOrAdd(XmlElement root, XmlElement imp, Func<XmlElement, bool> match)
        {
            var old = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(match);
            if (old != null) root.ReplaceChild(imp, old); else root.AppendChild(imp);
        }

        // An image sent back without one:Data keeps the stored data: same objectID, else the image at the
        // same position (and of the same format) in the replaced object.
        private static void RestoreImageData(XmlElement imp, XmlElement target, XmlElement oldRoot)
        {
            var imgs = Desc(imp, "Image").ToList();
            if (imp.LocalName == "Image") imgs.Insert(0, imp);
            var olds = target == null ? Desc(oldRoot, "Image").ToList() : Desc(target, "Image").ToList();
            if (target != null && target.LocalName == "Image") olds.Insert(0, target);
            for (int i = 0; i < imgs.Count; i++)
            {
                var img = imgs[i];
                if (Child(img, "Data") != null || Child(img, "CallbackID") != null) continue;
                string oid = img.GetAttribute("objectID");
                var src = oid.Length > 0 ? Desc(oldRoot, "Image").FirstOrDefault(o => o.GetAttribute("objectID") == oid) : null;
                if (src == null && i < olds.Count && olds[i].GetAttribute("format") == img.GetAttribute("format")) src = olds[i];
                var data = src == null ? null : Child(src, "Data");
                if (data == null) throw new COMException("one:Image 缺少 one:Data", HrMalformedXml);
                var copy = img.OwnerDocument.ImportNode(data, true);
                var after = Child(img, "Size") ?? Child(img, "Position");
                if (after != null) img.InsertAfter(copy, after); else img.PrependChild(copy);
            }
        }

        private static readonly string[] RootOrder = { "TagDef", "QuickStyleDef", "XPSFile", "Meta", "MediaPlaylist", "MeetingInfo", "PageSettings", "Title" };

        private static void SortRoot(XmlElement root)
        {
            var kids = root.ChildNodes.OfType<XmlElement>().ToList();
            var sorted = kids.Select((e, i) => new { e, i, r = Array.IndexOf(RootOrder, e.LocalName) }).OrderBy(x => x.r < 0 ? RootOrder.Length : x.r).ThenBy(x => x.i).Select(x => x.e).ToList();
            foreach (var e in kids) root.RemoveChild(e);
            foreach (var e in sorted) root.AppendChild(e);
        }

        public string CreateNewPage(string sectionId, NewPageStyle style)
        {
            Page p;
            lock (Gate)
            {
                var sec = _sections.FirstOrDefault(s => s.Id == sectionId) ?? throw Missing(sectionId);
                var doc = new XmlDocument();
                string now = Stamp(null);
                var root = El(doc, "Page");
                doc.AppendChild(root);
                root.SetAttribute("ID", NewId());
                root.SetAttribute("name", "");
                root.SetAttribute("dateTime", now);
                root.SetAttribute("lastModifiedTime", now);
                root.SetAttribute("pageLevel", "1");
                root.SetAttribute("lang", "zh-CN");
                root.AppendChild(StyleDef(doc, "0", "PageTitle", "20.0"));
                root.AppendChild(StyleDef(doc, "1", "p", "11.0"));
                var ps = (XmlElement)root.AppendChild(El(doc, "PageSettings"));
                ps.SetAttribute("RTL", "false");
                ps.SetAttribute("color", "automatic");
                ps.AppendChild(El(doc, "PageSize")).AppendChild(El(doc, "Automatic"));
                ((XmlElement)ps.AppendChild(El(doc, "RuleLines"))).SetAttribute("visible", "false");
                if (style != NewPageStyle.npsBlankPageNoTitle)
                {
                    var title = (XmlElement)root.AppendChild(El(doc, "Title"));
                    title.SetAttribute("lang", "zh-CN");
                    var oe = NewOe(doc, now);
                    oe.SetAttribute("quickStyleIndex", "0");
                    title.AppendChild(oe).AppendChild(NewT(doc, ""));
                }
                int n = sec.Pages.Select(x => int.TryParse(Path.GetFileNameWithoutExtension(x.File), out int k) ? k : 0).DefaultIfEmpty(0).Max() + 1;
                p = new Page { Id = root.GetAttribute("ID"), Section = sec, Doc = doc, File = Path.Combine(sec.Dir, n.ToString("000") + ".xml") };
                sec.Pages.Add(p);
                Save(p);
            }
            PageChanged?.Invoke(p.Id);
            return p.Id;
        }

        private static XmlElement StyleDef(XmlDocument doc, string index, string name, string size)
        {
            var e = El(doc, "QuickStyleDef");
            e.SetAttribute("index", index);
            e.SetAttribute("name", name);
            e.SetAttribute("fontColor", "automatic");
            e.SetAttribute("highlightColor", "automatic");
            e.SetAttribute("font", "Microsoft YaHei");
            e.SetAttribute("fontSize", size);
            e.SetAttribute("spaceBefore", "0.0");
            e.SetAttribute("spaceAfter", "0.0");
            return e;
        }

        public void DeleteHierarchy(string objectId)
        {
            lock (Gate)
            {
                // Only pages can be deleted here: a section or notebook ID counts as missing. The
                // page file is removed at once, whatever deletePermanently says. OneNote also
                // deletes sections, and without deletePermanently it moves the object to its
                // recycle bin.
                var p = FindPage(objectId) ?? throw Missing(objectId);
                p.Section.Pages.Remove(p);
                File.Delete(p.File);
                if (_current == p)
                {
                    _current = p.Section.Pages.FirstOrDefault();
                    CaretToTop();
                }
            }
            PageChanged?.Invoke(objectId);
        }

        public void DeletePageContent(string pageId, string objectId)
        {
            Page p;
            lock (Gate)
            {
                p = FindPage(pageId) ?? throw Missing(pageId);
                var e = FindObj(p.Doc, objectId) ?? throw Missing(objectId);
                int caret = p == _current ? CaretIndex() : -1;
                var parent = (XmlElement)e.ParentNode;
                string now = Stamp(p.Doc.DocumentElement.GetAttribute("lastModifiedTime"));
                Touch(parent, now);
                parent.RemoveChild(e);
                if (parent.LocalName == "OEChildren" && Child(parent, "OE") == null && parent.ParentNode is XmlElement o && o.LocalName == "Outline")
                    o.ParentNode.RemoveChild(o);
                Commit(p, now, caret);
            }
            Changed(p);
        }

        public void NavigateTo(string pageId, string objectId)
        {
            lock (Gate)
            {
                var p = FindPage(pageId);
                if (p == null)
                {
                    // A notebook ID is reported as missing here, though OneNote's NavigateTo also
                    // accepts notebooks.
                    var sec = _sections.FirstOrDefault(s => s.Id == pageId) ?? throw Missing(pageId);
                    _currentSection = sec;
                    _current = sec.Pages.FirstOrDefault();
                    CaretToTop();
                    return;
                }
                XmlElement line = null;
                if (!string.IsNullOrEmpty(objectId))
                {
                    var e = FindObj(p.Doc, objectId) ?? throw Missing(objectId);
                    var lines = Lines(p.Doc);
                    line = lines.FirstOrDefault(l => l == e || IsAncestor(e, l));
                    for (var a = e; line == null && a != null; a = a.ParentNode as XmlElement)
                        if (lines.Contains(a)) line = a;
                }
                _current = p;
                _currentSection = p.Section;
                if (line == null) CaretToTop();
                else { _selection.Clear(); _caretId = line.GetAttribute("objectID"); _caretOffset = 0; }
            }
        }

        // ---- for the host program and the UI Automation stand-in (current page, caret, typing) ----
        /// <summary>Raised (pageId) after a page was written by any call.</summary>
        public event Action<string> PageChanged;

        /// <summary>Every page of the notebook, in hierarchy order: (sectionId, pageId, title).</summary>
        public List<Tuple<string, string, string>> ListPages()
        {
            lock (Gate)
                return _sections.SelectMany(s => s.Pages.Select(p => Tuple.Create(s.Id, p.Id, p.Doc.DocumentElement.GetAttribute("name")))).ToList();
        }

        /// <summary>Makes a page current (caret on its first body line).</summary>
        public void OpenPage(string pageId) => NavigateTo(pageId, "");

        /// <summary>Text lines of the current page as the host shows them (title first, then one line per OE / table cell line).</summary>
        public List<string> PageLines()
        {
            lock (Gate) return _current == null ? new List<string>() : Lines(_current.Doc).Select(LineText).ToList();
        }

        /// <summary>Index into PageLines() of the caret line, -1 when none.</summary>
        public int CaretLine { get { lock (Gate) return CaretIndex(); } }

        public void SetCaret(int line)
        {
            lock (Gate)
            {
                var oe = LineAt(line);
                _selection.Clear();
                _caretId = oe.GetAttribute("objectID");
                _caretOffset = LineText(oe).Length;
            }
        }

        /// <summary>Selects whole lines from..to (inclusive) of PageLines().</summary>
        public void Select(int from, int to)
        {
            lock (Gate)
            {
                if (to < from) { int t = from; from = to; to = t; }
                LineAt(from);
                var last = LineAt(to);
                var lines = Lines(_current.Doc);
                _selection.Clear();
                for (int i = from; i <= to; i++) _selection.Add(lines[i].GetAttribute("objectID"));
                _caretId = last.GetAttribute("objectID");
                _caretOffset = LineText(last).Length;
            }
        }

        /// <summary>Text of the caret line (the focused paragraph).</summary>
        public string CaretLineText
        {
            get { lock (Gate) { var c = CaretEl(); return c == null ? "" : LineText(c); } }
        }

        /// <summary>Selected text ("" for a collapsed caret), lines joined by "\r\n".</summary>
        public string SelectedText
        {
            get
            {
                lock (Gate)
                    return _current == null ? "" : string.Join("\r\n", Lines(_current.Doc).Where(l => _selection.Contains(l.GetAttribute("objectID"))).Select(LineText));
            }
        }

        /// <summary>Inserts text at the caret (replacing a selection).</summary>
        public void TypeText(string text)
        {
            Page p;
            lock (Gate)
            {
                p = _current;
                var oe = CaretEl();
                if (oe == null || text.Length == 0 && _selection.Count == 0) return;
                int caret = CaretIndex();
                var doc = p.Doc;
                if (_selection.Count > 0)
                {
                    var sel = Lines(doc).Where(l => _selection.Contains(l.GetAttribute("objectID"))).ToList();
                    oe = sel[0];
                    foreach (var t in Ts(oe).Skip(1)) oe.RemoveChild(t);
                    if (Ts(oe).Count > 0) SetRaw(Ts(oe)[0], "");
                    foreach (var x in sel.Skip(1).Where(x => !IsAncestor(x, oe) && x.ParentNode.LocalName == "OEChildren")) x.ParentNode?.RemoveChild(x);
                    _selection.Clear();
                    _caretId = oe.GetAttribute("objectID");
                    _caretOffset = 0;
                }
                var ts = Ts(oe);
                if (ts.Count == 0) ts.Add(InsertT(oe));
                var tt = CaretT(ts, _caretOffset, out int local);
                string raw = tt.InnerText;
                SetRaw(tt, raw.Insert(RawIndex(raw, local), text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")));
                _caretOffset += text.Length;
                string now = Stamp(doc.DocumentElement.GetAttribute("lastModifiedTime"));
                Touch(oe, now);
                Commit(p, now, caret);
            }
            Changed(p);
        }

        /// <summary>A key that reached the page: "Enter" splits the caret line, "Home" / "End" move the caret; others are ignored. Returns false when ignored.</summary>
        public bool PressKey(string name)
        {
            Page p;
            lock (Gate)
            {
                var oe = CaretEl();
                if (name == "Home" || name == "End")
                {
                    _selection.Clear();
                    if (oe != null) _caretOffset = name == "Home" ? 0 : LineText(oe).Length;
                    return true;
                }
                if (name != "Enter") return false;
                if (oe == null) return true;
                p = _current;
                var doc = p.Doc;
                int caret = CaretIndex();
                string now = Stamp(doc.DocumentElement.GetAttribute("lastModifiedTime"));
                _selection.Clear();
                if (IsTitle(oe))
                {
                    // Enter in the title goes to the first body line (a new outline on an empty page).
                    var body = Lines(doc).FirstOrDefault(l => !IsTitle(l));
                    if (body != null)
                    {
                        _caretId = body.GetAttribute("objectID");
                        _caretOffset = 0;
                        return true;
                    }
                    var outline = El(doc, "Outline");
                    body = NewOe(doc, now);
                    body.AppendChild(NewT(doc, ""));
                    doc.DocumentElement.AppendChild(outline).AppendChild(El(doc, "OEChildren")).AppendChild(body);
                    outline.SetAttribute("objectID", NewId());
                    outline.SetAttribute("lastModifiedTime", now);
                    _caretId = body.GetAttribute("objectID");
                    _caretOffset = 0;
                    Commit(p, now, caret);
                }
                else
                {
                    var noe = NewOe(doc, now);
                    foreach (XmlAttribute a in oe.Attributes)
                        if (!CommonSet.Contains(a.Name)) noe.SetAttribute(a.Name, a.Value);
                    var list = Child(oe, "List");
                    var tag = Child(oe, "Tag");
                    if (tag != null) ((XmlElement)noe.AppendChild(tag.CloneNode(true))).SetAttribute("completed", "false");
                    if (list != null) noe.AppendChild(list.CloneNode(true));
                    var ts = Ts(oe);
                    if (ts.Count == 0) noe.AppendChild(NewT(doc, ""));
                    else
                    {
                        var tt = CaretT(ts, _caretOffset, out int local);
                        string raw = tt.InnerText;
                        SplitRaw(raw, RawIndex(raw, local), out string left, out string right);
                        SetRaw(tt, left);
                        var nt = (XmlElement)tt.CloneNode(false);
                        SetRaw(nt, right);
                        noe.AppendChild(nt);
                        foreach (var t in ts.Skip(ts.IndexOf(tt) + 1)) noe.AppendChild(t);
                    }
                    var kids = Child(oe, "OEChildren");
                    if (kids != null) noe.AppendChild(kids);
                    oe.ParentNode.InsertAfter(noe, oe);
                    Touch(oe, now);
                    _caretId = noe.GetAttribute("objectID");
                    _caretOffset = 0;
                    Commit(p, now, caret);
                }
            }
            Changed(p);
            return true;
        }

        // ---- helpers (callers hold Gate) ----

        private Page FindPage(string id) => string.IsNullOrEmpty(id) ? null : _sections.SelectMany(s => s.Pages).FirstOrDefault(p => p.Id == id);

        private static XmlElement FindObj(XmlDocument doc, string id) =>
            string.IsNullOrEmpty(id) ? null : doc.DocumentElement.SelectNodes("descendant::*[@objectID]").OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("objectID") == id);

        // The caret lines of a page: the title OE, then every OE of the outlines in document order
        // (nested OEChildren and table cells included), except OEs that only hold a table.
        private static List<XmlElement> Lines(XmlDocument doc) =>
            doc.DocumentElement.GetElementsByTagName("OE", Ns).OfType<XmlElement>()
                .Where(oe => Child(oe, "T") != null || Child(oe, "Table") == null).ToList();

        private static string LineText(XmlElement oe) => string.Concat(Ts(oe).Select(t => Plain(t.InnerText)));

        private static List<XmlElement> Ts(XmlElement oe) => oe.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "T" && e.NamespaceURI == Ns).ToList();

        private static XmlElement Child(XmlElement e, string name) => e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == name && c.NamespaceURI == Ns);

        private static IEnumerable<XmlElement> Desc(XmlElement e, string name) => e.GetElementsByTagName(name, Ns).OfType<XmlElement>();

        private static bool IsAncestor(XmlElement a, XmlElement e)
        {
            for (var x = e.ParentNode; x != null; x = x.ParentNode) if (x == a) return true;
            return false;
        }

        private static bool IsTitle(XmlElement oe) => oe.ParentNode is XmlElement t && t.LocalName == "Title";

        private XmlElement CaretEl() => _current == null || _caretId == null ? null : Lines(_current.Doc).FirstOrDefault(l => l.GetAttribute("objectID") == _caretId);

        private int CaretIndex() => _current == null || _caretId == null ? -1 : Lines(_current.Doc).FindIndex(l => l.GetAttribute("objectID") == _caretId);

        private XmlElement LineAt(int line)
        {
            var lines = _current == null ? new List<XmlElement>() : Lines(_current.Doc);
            if (line < 0 || line >= lines.Count) throw new ArgumentOutOfRangeException(nameof(line), "没有第 " + line + " 行");
            return lines[line];
        }

        private void CaretToTop()
        {
            _selection.Clear();
            _caretOffset = 0;
            var lines = _current == null ? new List<XmlElement>() : Lines(_current.Doc);
            _caretId = (lines.FirstOrDefault(l => !IsTitle(l)) ?? lines.FirstOrDefault())?.GetAttribute("objectID");
        }

        // Stamps, names and saves a changed page; keeps the caret on its line when that line went away.
        private void Commit(Page p, string now, int caretBefore)
        {
            var root = p.Doc.DocumentElement;
            root.SetAttribute("lastModifiedTime", now);
            var title = Child(root, "Title");
            root.SetAttribute("name", title == null ? "" : string.Concat(Desc(title, "OE").Select(LineText)));
            Save(p);
            if (p != _current) return;
            var lines = Lines(p.Doc);
            var ids = new HashSet<string>(lines.Select(l => l.GetAttribute("objectID")));
            _selection.RemoveAll(s => !ids.Contains(s));
            var c = CaretEl();
            if (c == null && lines.Count > 0)
            {
                c = lines[Math.Max(0, Math.Min(caretBefore, lines.Count - 1))];
                _caretId = c.GetAttribute("objectID");
                _caretOffset = 0;
            }
            if (c != null) _caretOffset = Math.Min(_caretOffset, LineText(c).Length);
        }

        // Stamps an edited element's OE and its outline.
        private static void Touch(XmlElement e, string now)
        {
            for (var a = e; a != null; a = a.ParentNode as XmlElement)
            {
                if (a.LocalName == "OE" && a == e) a.SetAttribute("lastModifiedTime", now);
                if (a.LocalName == "Outline") { a.SetAttribute("lastModifiedTime", now); return; }
            }
        }

        private void Changed(Page p)
        {
            Console.WriteLine("[OneNote] 页面已更新: " + p.Doc.DocumentElement.GetAttribute("name"));
            PageChanged?.Invoke(p.Id);
        }

        private static void Save(Page p)
        {
            var ws = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var w = XmlWriter.Create(p.File, ws)) p.Doc.Save(w);
        }

        private static string Serialize(XmlDocument doc)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\"?>\r\n");
            var ws = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
            using (var w = XmlWriter.Create(sb, ws)) doc.DocumentElement.WriteTo(w);
            return sb.ToString();
        }

        private static bool StripSelected(XmlElement root)
        {
            var marked = new[] { root }.Concat(root.SelectNodes("descendant::*[@selected]").OfType<XmlElement>()).Where(e => e.HasAttribute("selected")).ToList();
            foreach (var e in marked) e.RemoveAttribute("selected");
            return marked.Count > 0;
        }

        // Gives every object without an objectID (or with one already used on the page) a new one.
        private static bool AssignIds(XmlElement root)
        {
            bool changed = false;
            var used = new HashSet<string>();
            foreach (var e in root.SelectNodes("descendant::*").OfType<XmlElement>())
            {
                if (e.NamespaceURI != Ns || Array.IndexOf(IdElements, e.LocalName) < 0) continue;
                string id = e.GetAttribute("objectID");
                if (id.Length == 0 || used.Contains(id))
                {
                    id = NewId();
                    e.SetAttribute("objectID", id);
                    changed = true;
                }
                used.Add(id);
            }
            return changed;
        }

        private static string NewId() => "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}{1}{B0}";

        private static string HashId(string key)
        {
            using (var md5 = MD5.Create())
                return "{" + new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key))).ToString().ToUpperInvariant() + "}{1}{B0}";
        }

        // lastModifiedTime for a write: now, but always later than the previous value.
        private static string Stamp(string prev)
        {
            var now = DateTime.UtcNow;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));   // compared as written, to the millisecond
            if (DateTime.TryParse(prev, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime p) && now <= p)
                now = p.AddMilliseconds(1);
            return now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static COMException Missing(string id) => new COMException("对象不存在: " + id, HrObjectMissing);

        private static XmlElement El(XmlDocument doc, string name) => doc.CreateElement("one", name, Ns);

        private static XmlElement NewOe(XmlDocument doc, string now)
        {
            var oe = El(doc, "OE");
            oe.SetAttribute("objectID", NewId());
            oe.SetAttribute("creationTime", now);
            oe.SetAttribute("lastModifiedTime", now);
            return oe;
        }

        private static XmlElement NewT(XmlDocument doc, string raw)
        {
            var t = El(doc, "T");
            t.AppendChild(doc.CreateCDataSection(raw));
            return t;
        }

        // A T for an OE that has none, placed after Tag / OutlookTask / MediaIndex / Meta / List.
        private static XmlElement InsertT(XmlElement oe)
        {
            var t = NewT(oe.OwnerDocument, "");
            var before = oe.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => Array.IndexOf(new[] { "Tag", "OutlookTask", "MediaIndex", "Meta", "List" }, c.LocalName) < 0);
            return (XmlElement)(before != null ? oe.InsertBefore(t, before) : oe.AppendChild(t));
        }

        private static void SetRaw(XmlElement t, string raw)
        {
            t.RemoveAll();
            t.AppendChild(t.OwnerDocument.CreateCDataSection(raw));
        }

        // The T run holding a caret offset (at a run boundary the later run), and the offset inside it.
        private static XmlElement CaretT(List<XmlElement> ts, int offset, out int local)
        {
            local = 0;
            int cum = 0;
            for (int i = 0; i < ts.Count; i++)
            {
                int len = Plain(ts[i].InnerText).Length;
                if (offset < cum + len || i == ts.Count - 1) { local = Math.Max(0, Math.Min(offset - cum, len)); return ts[i]; }
                cum += len;
            }
            return null;
        }

        // Plain text of a T's CDATA inline HTML: tags dropped, character references decoded.
        private static string Plain(string raw)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < raw.Length; i++) i = Step(raw, i, sb);
            return sb.ToString();
        }

        // Reads one plain character, tag or reference at i into sb; returns the index of its last raw char.
        private static int Step(string raw, int i, StringBuilder sb)
        {
            if (raw[i] == '<')
            {
                int j = raw.IndexOf('>', i);
                if (j > 0) return j;
            }
            else if (raw[i] == '&')
            {
                int j = raw.IndexOf(';', i);
                if (j > i + 1 && j - i <= 10)
                {
                    string r = raw.Substring(i, j - i + 1), d = WebUtility.HtmlDecode(r);
                    if (d != r) { sb.Append(d); return j; }
                }
            }
            sb.Append(raw[i]);
            return i;
        }

        // Raw index of a plain-text offset (before any tag that follows it).
        private static int RawIndex(string raw, int offset)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                if (sb.Length >= offset) return i;
                i = Step(raw, i, sb);
            }
            return raw.Length;
        }

        // Splits inline HTML at a raw index, closing the tags open there and reopening them in the rest.
        private static void SplitRaw(string raw, int at, out string left, out string right)
        {
            var open = new List<string>();
            for (int i = 0; i < at; i++)
            {
                if (raw[i] != '<') continue;
                int j = raw.IndexOf('>', i);
                if (j < 0 || j >= at) break;
                string tag = raw.Substring(i, j - i + 1);
                if (tag.StartsWith("</")) { if (open.Count > 0) open.RemoveAt(open.Count - 1); }
                else if (!tag.EndsWith("/>") && !TagName(tag).Equals("br", StringComparison.OrdinalIgnoreCase)) open.Add(tag);
                i = j;
            }
            left = raw.Substring(0, at) + string.Concat(Enumerable.Reverse(open).Select(t => "</" + TagName(t) + ">"));
            right = string.Concat(open) + raw.Substring(at);
        }

        private static string TagName(string tag)
        {
            int e = 1;
            while (e < tag.Length && tag[e] != ' ' && tag[e] != '>' && tag[e] != '/') e++;
            return tag.Substring(1, e - 1);
        }
    }
}
