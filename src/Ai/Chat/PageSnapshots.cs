/*
 * Saves a page before the AI changes it and puts it back later. Capture reads the page XML with
 * binary data, prunes old snapshots, then writes a .xml copy (if small enough) and a Markdown
 * export with an image folder, all under one shared name, and returns a PageSnapshot holding the
 * paths. Restore tries RestoreXml first, which empties the live page body and sends the saved XML
 * back. If that throws, or there is no XML, Restore rewrites the body from the Markdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using NoteMark.Engine;
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    /// <summary>
    /// AI 改页面前的快照：页面 XML（含图片数据）与 Markdown 导出各存一份文件。
    /// 恢复时优先用 XML 原样放回，失败或没有 XML 时用 Markdown 重写正文。两个方法都在命令线程上调用。
    /// </summary>
    internal static class PageSnapshots
    {
        // Pages whose XML (mostly Base64 image data) is larger than this keep only the Markdown.
        private const int MaxXmlChars = 8 * 1024 * 1024;
        private static readonly TimeSpan KeepFor = TimeSpan.FromDays(1);

        /// <summary>
        /// These attributes are stripped from every element before the saved XML is sent back, so
        /// selection state and authorship and time stamps from capture time are not replayed.
        /// </summary>
        private static readonly string[] VolatileAttrs =
        {
            "selected", "lastModifiedTime", "creationTime", "lastModifiedBy", "lastModifiedByInitials",
            "lastModifiedByResolutionID", "author", "authorInitials", "authorResolutionID"
        };

        private static string Dir
        {
            get { return Path.Combine(AiConfig.ConfigDir, "chat", "snapshots"); }
        }

        public static PageSnapshot Capture(OneNote.Interop.OneNoteApp app, string pageId)
        {
            string xml = app.GetPageContent(pageId, Microsoft.Office.Interop.OneNote.PageInfo.piBinaryData);
            XmlDocument doc = PageXml.Load(xml);
            string dir = Dir;
            Directory.CreateDirectory(dir);
            Prune(dir);
            // Local time to the second plus the first 8 hex digits of a new GUID, so two captures
            // in the same second still get distinct .xml, .md and _img names.
            string name = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var snap = new PageSnapshot
            {
                PageId = pageId,
                Title = MarkdownExporter.ExportTitle(doc) ?? "",
                TakenAt = DateTime.Now
            };

            // Larger XML is never written and XmlPath stays unset, so only the Markdown remains
            // for restore.
            if (xml.Length <= MaxXmlChars)
            {
                snap.XmlPath = Path.Combine(dir, name + ".xml");
                File.WriteAllText(snap.XmlPath, xml, new UTF8Encoding(false));
            }

            // Images go to a folder beside the .md, linked relative to the snapshot folder.
            string md = PageOps.ExportMarkdownFromDocument(doc, Path.Combine(dir, name + "_img"));
            // Drops the leading "# Title" line from the export, since the title is held in
            // snap.Title. For the title "Plan" and md "# Plan\nText", md becomes "Text". With no
            // newline at all, md becomes empty.
            string head = "# " + snap.Title;
            if (snap.Title.Length > 0 && md.StartsWith(head, StringComparison.Ordinal))
            {
                int nl = md.IndexOf('\n');
                md = nl < 0 ? "" : md.Substring(nl + 1);
            }
            snap.MarkdownPath = Path.Combine(dir, name + ".md");
            File.WriteAllText(snap.MarkdownPath, md, new UTF8Encoding(false));
            return snap;
        }

        /// <summary>把页面恢复到快照；没有可用快照时返回 false。</summary>
        public static bool Restore(OneNote.Interop.OneNoteApp app, PageSnapshot snap)
        {
            if (snap == null || string.IsNullOrEmpty(snap.PageId)) return false;
            // XML is tried first because it brings back the saved objects, including image data.
            // Any exception is logged and the Markdown copy is used instead.
            if (snap.CanRestoreXml)
            {
                try
                {
                    RestoreXml(app, snap);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "按 XML 快照恢复页面失败，改用 Markdown 恢复");
                }
            }
            if (!snap.CanRestoreMarkdown) return false;
            string md = File.ReadAllText(snap.MarkdownPath, Encoding.UTF8);
            // The Markdown's own folder is passed so that its relative _img links resolve.
            PageOps.ReplacePageBody(app, snap.PageId, md, Path.GetDirectoryName(snap.MarkdownPath));
            return true;
        }

        private static void RestoreXml(OneNote.Interop.OneNoteApp app, PageSnapshot snap)
        {
            XmlDocument saved = PageXml.Load(File.ReadAllText(snap.XmlPath, Encoding.UTF8));
            XmlElement root = saved.DocumentElement;
            // A file that parses but is not a Page element in the PageXml namespace is rejected,
            // and the throw sends Restore to the Markdown path.
            if (root == null || root.LocalName != "Page" || root.NamespaceURI != PageXml.Ns)
                throw new InvalidOperationException("快照文件不是页面 XML。");

            // Every body object on the page now is removed; the saved ones come back as new objects.
            XmlDocument cur = PageXml.Load(app.GetPageContent(snap.PageId, Microsoft.Office.Interop.OneNote.PageInfo.piBasic));
            var kept = new HashSet<string>(StringComparer.Ordinal);
            // Top-level children with an objectID are deleted from the live page, except Title.
            // Title and elements without an objectID stay, and every objectID inside them goes
            // into kept.
            foreach (XmlNode n in cur.DocumentElement.ChildNodes)
            {
                var e = n as XmlElement;
                if (e == null) continue;
                string id = e.GetAttribute("objectID");
                if (id.Length > 0 && e.LocalName != "Title") app.DeletePageContentWithRetry(snap.PageId, id, 3);
                else CollectIds(e, kept);
            }

            // OneNote refuses unknown or read-only page attributes and objectIDs it does not know.
            string pageId = root.GetAttribute("ID");
            // Attributes are collected into a list first because the attribute collection can't be
            // changed while it is being enumerated. ID and namespace declarations are kept.
            var attrs = new List<XmlAttribute>();
            foreach (XmlAttribute a in root.Attributes) if (a.Name != "ID" && a.Prefix != "xmlns" && a.Name != "xmlns") attrs.Add(a);
            foreach (XmlAttribute a in attrs) root.Attributes.Remove(a);
            if (pageId != snap.PageId) root.SetAttribute("ID", snap.PageId);
            foreach (XmlElement e in root.SelectNodes("//*"))
            {
                foreach (string a in VolatileAttrs) e.RemoveAttribute(a);
                string id = e.GetAttribute("objectID");
                if (id.Length > 0 && !kept.Contains(id)) e.RemoveAttribute("objectID");
            }
            // 3 is the retry count passed in. Any exception propagates to Restore, which falls
            // back to Markdown.
            app.UpdatePageContentWithRetry(root.OuterXml, 3);
        }

        private static void CollectIds(XmlElement e, HashSet<string> ids)
        {
            foreach (XmlElement x in e.SelectNodes("descendant-or-self::*"))
            {
                string id = x.GetAttribute("objectID");
                if (id.Length > 0) ids.Add(id);
            }
        }

        /// <summary>
        /// Runs before the new files are written, so they are never pruned in the same call. Old
        /// folders are deleted with their contents, and IO errors are only logged so a cleanup
        /// failure never blocks a capture.
        /// </summary>
        private static void Prune(string dir)
        {
            try
            {
                DateTime limit = DateTime.Now - KeepFor;
                foreach (string f in Directory.GetFiles(dir))
                    if (File.GetLastWriteTime(f) < limit) File.Delete(f);
                foreach (string d in Directory.GetDirectories(dir))
                    if (Directory.GetLastWriteTime(d) < limit) Directory.Delete(d, true);
            }
            catch (Exception ex) { Log.Error(ex, "清理页面快照失败"); }
        }
    }
}
