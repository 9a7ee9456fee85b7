// Stand-in for OneNote's notebook store: one notebook per process, read from a folder of page XML
// files (OneNote 2013 schema) and written back after every change.
using System;
using OneNote.Interop;
using Microsoft.Office.Interop.OneNote;

namespace OneNoteStub
{
    public sealed class PageStore
    {
        public static PageStore Instance => throw new NotImplementedException();
        public static PageStore Open(string folder) => throw new NotImplementedException();
        public string Folder => throw new NotImplementedException();
        public string CurrentPage => throw new NotImplementedException();
        public string CurrentSection => throw new NotImplementedException();
        public string GetHierarchy(string startNodeId, HierarchyScope scope) => throw new NotImplementedException();
        public string GetPageContent(string pageId, PageInfo info) => throw new NotImplementedException();
        public void UpdatePageContent(string xml) => throw new NotImplementedException();
        public string CreateNewPage(string sectionId, NewPageStyle style) => throw new NotImplementedException();
        public void DeleteHierarchy(string objectId) => throw new NotImplementedException();
        public void DeletePageContent(string pageId, string objectId) => throw new NotImplementedException();
        public void NavigateTo(string pageId, string objectId) => throw new NotImplementedException();
    }
}
