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

        // ---- for the host program and the UI Automation stand-in (current page, caret, typing) ----
        /// <summary>Raised (pageId) after a page was written by any call.</summary>
        public event Action<string> PageChanged;
        /// <summary>Every page of the notebook, in hierarchy order: (sectionId, pageId, title).</summary>
        public System.Collections.Generic.List<Tuple<string, string, string>> ListPages() => throw new NotImplementedException();
        /// <summary>Makes a page current (caret on its first body line).</summary>
        public void OpenPage(string pageId) => throw new NotImplementedException();
        /// <summary>Text lines of the current page as the host shows them (title first, then one line per OE / table cell line).</summary>
        public System.Collections.Generic.List<string> PageLines() => throw new NotImplementedException();
        /// <summary>Index into PageLines() of the caret line, -1 when none.</summary>
        public int CaretLine => throw new NotImplementedException();
        public void SetCaret(int line) => throw new NotImplementedException();
        /// <summary>Selects whole lines from..to (inclusive) of PageLines().</summary>
        public void Select(int from, int to) => throw new NotImplementedException();
        /// <summary>Text of the caret line (the focused paragraph).</summary>
        public string CaretLineText => throw new NotImplementedException();
        /// <summary>Selected text ("" for a collapsed caret), lines joined by "\r\n".</summary>
        public string SelectedText => throw new NotImplementedException();
        /// <summary>Inserts text at the caret (replacing a selection).</summary>
        public void TypeText(string text) => throw new NotImplementedException();
        /// <summary>A key that reached the page: "Enter" splits the caret line, "Home" / "End" move the caret; others are ignored. Returns false when ignored.</summary>
        public bool PressKey(string name) => throw new NotImplementedException();
    }
}
