/*
 * Wraps a OneNote desktop Application COM object, created once in the constructor, and exposes its
 * operations. These cover reading the hierarchy and pages, writing, creating and deleting pages
 * and page objects, navigating, and finding the page or section shown in the current window. Every
 * XML call asks for the 2013 schema. Writes and deletes can go through retry wrappers that back
 * off on a fixed set of transient COM error codes and let any other failure through. DescribeError
 * turns two of those codes into messages for the user, and Dispose releases the COM reference.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.OneNote;

namespace OneNote.Interop {
    /// <summary>OneNote COM 封装。方法名与 OneNote Object Model 一一对应，便于维护。</summary>
    public sealed class OneNoteApp : IDisposable {
        /// <summary>
        /// The single COM reference behind every call; it is set only in the constructor and
        /// released by Dispose.
        /// </summary>
        private readonly Microsoft.Office.Interop.OneNote.IApplication _app;

        public OneNoteApp() {
            object o;
            // Activation fails when the ProgID is not registered on this machine.
            try { o = Microsoft.VisualBasic.Interaction.CreateObject("OneNote.Application"); }
            catch (Exception ex) { throw new InvalidOperationException("未找到 OneNote.Application ProgID，请确认已安装桌面版 OneNote。", ex); }
            _app = (Microsoft.Office.Interop.OneNote.IApplication)o;
        }

        public void Dispose() {
            try { if (_app != null && Marshal.IsComObject(_app)) Marshal.ReleaseComObject(_app); } catch { }
        }

        /// <summary>根据起点查层级；startNodeId 为空则从根开始（Notebooks）。</summary>
        public string GetHierarchy(string startNodeId, HierarchyScope scope) {
            // A null start node is sent as an empty string, which the summary describes as
            // starting from the notebook root.
            _app.GetHierarchy(startNodeId ?? "", scope, out string xml, XMLSchema.xs2013);
            return xml;
        }

        public string GetPageContent(string pageId, PageInfo info) {
            _app.GetPageContent(pageId, out string xml, info, XMLSchema.xs2013);
            return xml;
        }

        public void UpdatePageContent(string xml) {
            // DateTime.MinValue is passed as the expected last-modified date instead of a real
            // page timestamp.
            _app.UpdatePageContent(xml, DateTime.MinValue, XMLSchema.xs2013, true);
        }

        public string CreateNewPage(string sectionId) {
            _app.CreateNewPage(sectionId, out string pageId, NewPageStyle.npsBlankPageWithTitle);
            return pageId;
        }

        public void DeleteHierarchy(string objectId, bool permanent) {
            _app.DeleteHierarchy(objectId, DateTime.MinValue, permanent);
        }

        /// <summary>当前活动窗口所显示页面的 ID；没有则 null。</summary>
        public string CurrentPageId() {
            var wins = _app.Windows;
            try {
                // Returning inside the try still runs both finally blocks, so the Windows
                // collection and the current window are released on every path, including the
                // early null return.
                if (wins == null || wins.Count == 0) return null;
                var cur = wins.CurrentWindow;
                try { return cur == null ? null : cur.CurrentPageId; }
                finally { if (cur != null && Marshal.IsComObject(cur)) Marshal.ReleaseComObject(cur); }
            } finally { if (wins != null && Marshal.IsComObject(wins)) Marshal.ReleaseComObject(wins); }
        }

        /// <summary>当前活动窗口所显示分区的 ID；没有则 null。</summary>
        public string CurrentSectionId() {
            var wins = _app.Windows;
            try {
                if (wins == null || wins.Count == 0) return null;
                var cur = wins.CurrentWindow;
                try { return cur == null ? null : cur.CurrentSectionId; }
                finally { if (cur != null && Marshal.IsComObject(cur)) Marshal.ReleaseComObject(cur); }
            } finally { if (wins != null && Marshal.IsComObject(wins)) Marshal.ReleaseComObject(wins); }
        }

        public string GetSpecialLocation(SpecialLocation loc) {
            _app.GetSpecialLocation(loc, out string path);
            return path;
        }

        public void NavigateTo(string pageId, string objectId, bool newWindow) {
            _app.NavigateTo(pageId, objectId, newWindow);
        }

        /// <summary>删除页面内的某个对象（按对象 objectID 寻址）。</summary>
        public void DeletePageContent(string pageId, string objectId) {
            _app.DeletePageContent(pageId, objectId, DateTime.MinValue, true);
        }

        private static bool IsTransientWriteConflict(COMException ex) {
            // The two bare numbers are the same codes DescribeError describes as sync or edit in
            // progress; any other COM error counts as non-transient and is not retried.
            int code = ex.ErrorCode;
            return code == unchecked((int)0x80010001)   // RPC_E_CALL_REJECTED
                || code == unchecked((int)0x8001010A)   // RPC_E_SERVERCALL_RETRYLATER
                || code == -2147213264
                || code == -2147213276;
        }

        /// <summary>带重试的删除：OneNote 偶尔会瞬时拒绝 DeletePageContent。</summary>
        public void DeletePageContentWithRetry(string pageId, string objectId, int attempts) {
            // The loop ends only by success or an escaping exception: with attempts = 3, failures
            // at i = 0 and 1 are retried, and a third failure fails the filter (2 < 2) and
            // propagates. With attempts of 1 or less, the first failure propagates.
            for (int i = 0; ; i++) {
                try { DeletePageContent(pageId, objectId); return; }
                catch (COMException ex) when (IsTransientWriteConflict(ex) && i < attempts - 1) {
                    NoteMark.Util.Log.Error("DeletePageContent 第 {0} 次失败（瞬态拒绝，将重试）: {1}", i + 1, ex.Message);
                    // Backoff grows linearly: 200 ms, then 400 ms, then 600 ms.
                    System.Threading.Thread.Sleep(200 * (i + 1));
                }
            }
        }

        /// <summary>带重试的写入：OneNote 偶尔会瞬时拒绝 UpdatePageContent，重试通常就好了。</summary>
        public void UpdatePageContentWithRetry(string xml, int attempts) {
            for (int i = 0; ; i++) {
                try { UpdatePageContent(xml); return; }
                catch (COMException ex) when (IsTransientWriteConflict(ex) && i < attempts - 1) {
                    NoteMark.Util.Log.Error("UpdatePageContent 第 {0} 次失败（OneNote 正忙/写冲突，将重试）: {1}", i + 1, ex.Message);
                    // Same loop as the delete retry, with a longer step: 250 ms, then 500 ms, and
                    // so on.
                    System.Threading.Thread.Sleep(250 * (i + 1));
                }
            }
        }

        /// <summary>把 OneNote COM 异常转成用户能看懂的话。</summary>
        public static string DescribeError(Exception ex) {
            var ce = ex as COMException;
            // Non-COM exceptions keep their own message, and COM codes without a mapping fall back
            // to the COM message.
            if (ce == null) return ex.Message;
            switch (ce.ErrorCode) {
                case -2147213276:
                    return "笔记本正在合并或同步，暂时无法写入。请稍后重试。";
                case -2147213264:
                    return "页面正被 OneNote 编辑或同步中，暂时拒绝写入。请等几秒再试；若 OneNote 正在同步，等同步完成后重试。";
                default:
                    return ce.Message;
            }
        }
    }
}
