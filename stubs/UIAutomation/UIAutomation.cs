// Stand-in for UI Automation (UIAutomationClient / UIAutomationTypes: System.Windows.Automation and
// System.Windows.Automation.Text): only the members the add-in calls. The focused element is the
// caret line of the OneNote stand-in's page store (OneNoteStub.PageStore) while the host window
// (class "Framework::CFrame" in the user32 stand-in) is the foreground window, or while no host
// window is registered at all; its parent is the page.
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation.Text;
using OneNoteStub;

namespace System.Windows.Automation.Text
{
    public enum TextUnit { Character = 0, Format = 1, Word = 2, Line = 3, Paragraph = 4, Page = 5, Document = 6 }
}

namespace System.Windows.Automation
{
    public sealed class AutomationPattern
    {
        internal AutomationPattern(string programmaticName) { ProgrammaticName = programmaticName; }
        public string ProgrammaticName { get; }
    }

    public struct AutomationElementInformation
    {
        internal AutomationElementInformation(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class AutomationElement
    {
        private const string HostClass = "Framework::CFrame";
        // The page element's label, which the add-in filters out as noise.
        private const string PageName = "OneNote 页";

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        private readonly string _name;

        private AutomationElement(bool isLine, string name) { IsLine = isLine; _name = name; }

        internal bool IsLine { get; }

        internal static AutomationElement PageElement() { return new AutomationElement(false, PageName); }

        /// <summary>The caret line of the current page, or null while another window is in front or no page is open.</summary>
        public static AutomationElement FocusedElement
        {
            get
            {
                if (!HostInFront()) return null;
                var store = PageStore.Instance;
                if (store.CurrentPage == null || store.CaretLine < 0) return null;
                return new AutomationElement(true, store.CaretLineText ?? "");
            }
        }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(_name); } }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = IsLine && pattern == TextPattern.Pattern ? new TextPattern() : null;
            return patternObject != null;
        }

        private static bool HostInFront()
        {
            if (FindWindow(HostClass, null) == IntPtr.Zero) return true;
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            var sb = new StringBuilder(256);
            GetClassName(fg, sb, sb.Capacity);
            return sb.ToString() == HostClass;
        }
    }

    public sealed class TextPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("TextPatternIdentifiers.Pattern");

        internal TextPattern() { }

        /// <summary>One range: the selected text ("" for a collapsed caret), on the caret line.</summary>
        public TextPatternRange[] GetSelection()
        {
            var store = PageStore.Instance;
            return new[] { new TextPatternRange(store.SelectedText ?? "", store.CaretLineText ?? "") };
        }
    }

    public sealed class TextPatternRange
    {
        private string _text;
        private readonly string _line;

        internal TextPatternRange(string text, string line) { _text = text; _line = line; }

        /// <summary>At most maxLength characters; -1 for all.</summary>
        public string GetText(int maxLength)
        {
            if (maxLength < -1) throw new ArgumentOutOfRangeException(nameof(maxLength));
            return maxLength == -1 || _text.Length <= maxLength ? _text : _text.Substring(0, maxLength);
        }

        /// <summary>Line and Paragraph widen the range to the whole caret line (a page line is one paragraph).</summary>
        public void ExpandToEnclosingUnit(TextUnit unit)
        {
            if (unit != TextUnit.Paragraph && unit != TextUnit.Line) throw new NotSupportedException("TextUnit." + unit);
            _text = _line;
        }
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();

        private TreeWalker() { }

        /// <summary>The page for a line; null above the page.</summary>
        public AutomationElement GetParent(AutomationElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            return element.IsLine ? AutomationElement.PageElement() : null;
        }
    }
}
