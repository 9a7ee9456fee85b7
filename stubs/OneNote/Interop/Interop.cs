// Stand-in for the Office add-in interop types (Extensibility, Microsoft.Office.Core) and the
// OneNote interop types (Microsoft.Office.Interop.OneNote): only the members the
// add-in calls. Application is backed by the page store in PageStore.cs.
using System;
using System.Runtime.InteropServices;

namespace Extensibility
{
    public enum ext_ConnectMode { ext_cm_AfterStartup = 0, ext_cm_Startup = 1, ext_cm_External = 2, ext_cm_CommandLine = 3, ext_cm_Solution = 4, ext_cm_UISetup = 5 }
    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0, ext_dm_UserClosed = 1, ext_dm_UISetupComplete = 2, ext_dm_SolutionClosed = 3 }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }
    /// <summary>
    /// Office's IRibbonUI also has Invalidate, InvalidateControlMso and further members. Only
    /// InvalidateControl exists here.
    /// </summary>
    public interface IRibbonUI { void InvalidateControl(string ControlID); }
}

namespace Microsoft.Office.Interop.OneNote
{
    using OneNoteStub;

    public enum HierarchyScope { hsSelf = 0, hsChildren = 1, hsNotebooks = 2, hsSections = 3, hsPages = 4 }
    public enum PageInfo { piBasic = 0, piBinaryData = 1, piSelection = 2, piBinaryDataSelection = 3, piFileType = 4, piBinaryDataFileType = 5, piSelectionFileType = 6, piAll = 7 }
    public enum XMLSchema { xs2007 = 0, xs2010 = 1, xs2013 = 2, xsCurrent = 2 }
    public enum NewPageStyle { npsDefault = 0, npsBlankPageWithTitle = 1, npsBlankPageNoTitle = 2 }
    public enum SpecialLocation { slBackUpFolder = 0, slUnfiledNotesSection = 1, slDefaultNotebookFolder = 2 }

    public interface IApplication
    {
        void GetHierarchy(string startNodeId, HierarchyScope scope, out string xml, XMLSchema schema);
        void GetPageContent(string pageId, out string xml, PageInfo info, XMLSchema schema);
        void UpdatePageContent(string xml, DateTime expectedLastModified, XMLSchema schema, bool force);
        void CreateNewPage(string sectionId, out string pageId, NewPageStyle style);
        void DeleteHierarchy(string objectId, DateTime expectedLastModified, bool deletePermanently);
        void DeletePageContent(string pageId, string objectId, DateTime expectedLastModified, bool force);
        void NavigateTo(string hierarchyObjectId, string objectId, bool newWindow);
        void GetSpecialLocation(SpecialLocation loc, out string path);
        Windows Windows { get; }
    }

    public sealed class Windows
    {
        public int Count => PageStore.Instance.CurrentPage == null && PageStore.Instance.CurrentSection == null ? 0 : 1;
        public Window CurrentWindow => Count == 0 ? null : new Window();
    }

    public sealed class Window
    {
        public string CurrentPageId => PageStore.Instance.CurrentPage;
        public string CurrentSectionId => PageStore.Instance.CurrentSection;
    }

    /// <summary>OneNote.Application: every instance sees the one process-wide PageStore.</summary>
    [ComVisible(true)]
    [ProgId("OneNote.Application")]
    public class Application : IApplication
    {
        private static PageStore S => PageStore.Instance;
        public Windows Windows => new Windows();
        public void GetHierarchy(string startNodeId, HierarchyScope scope, out string xml, XMLSchema schema) => xml = S.GetHierarchy(startNodeId, scope);
        public void GetPageContent(string pageId, out string xml, PageInfo info, XMLSchema schema) => xml = S.GetPageContent(pageId, info);
        /// <summary>
        /// expectedLastModified is ignored. OneNote goes ahead with the update only when a non-zero
        /// value matches the page's actual last-modified time.
        /// </summary>
        public void UpdatePageContent(string xml, DateTime expectedLastModified, XMLSchema schema, bool force) => S.UpdatePageContent(xml);
        public void CreateNewPage(string sectionId, out string pageId, NewPageStyle style) => pageId = S.CreateNewPage(sectionId, style);
        public void DeleteHierarchy(string objectId, DateTime expectedLastModified, bool deletePermanently) => S.DeleteHierarchy(objectId);
        public void DeletePageContent(string pageId, string objectId, DateTime expectedLastModified, bool force) => S.DeletePageContent(pageId, objectId);
        public void NavigateTo(string hierarchyObjectId, string objectId, bool newWindow) => S.NavigateTo(hierarchyObjectId, objectId);
        /// <summary>
        /// Every location gives the notebook folder. OneNote gives separate paths for the backup
        /// folder, the unfiled notes section and the default notebook folder.
        /// </summary>
        public void GetSpecialLocation(SpecialLocation loc, out string path) => path = S.Folder;
    }
}
