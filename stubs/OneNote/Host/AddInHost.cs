// Stand-in for OneNote's add-in loading and the Office ribbon: creates the add-in by its ProgID,
// calls the IDTExtensibility2 events, reads the ribbon XML it returns and calls its ribbon
// callbacks by name (late bound, as Office does). RibbonControl and RibbonUI stand in for
// Office's IRibbonControl and IRibbonUI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;

namespace OneNoteStub.Host
{
    /// <summary>What a ribbon callback receives: Office's IRibbonControl (Id, Tag).</summary>
    public sealed class RibbonControl
    {
        public RibbonControl(string id, string tag) { Id = id; Tag = tag; }
        public string Id { get; }
        public string Tag { get; }
    }

    /// <summary>A control of the ribbon XML or of a dynamic menu's content.</summary>
    internal sealed class RibbonItem
    {
        public string Id, Label, Kind, Tag, OnAction, GetPressed, GetContent;
        public bool Enabled = true, Pressed;
        public int Depth;
        public RibbonControl Control => new RibbonControl(Id, Tag);

        public static RibbonItem From(XElement e, int depth)
        {
            // Only the fixed enabled attribute is read here. Callbacks such as getEnabled,
            // getLabel and getVisible are never called, whereas Office calls them whenever it
            // needs those values.
            return new RibbonItem
            {
                Id = (string)e.Attribute("id"),
                Label = (string)e.Attribute("label") ?? "",
                Kind = e.Name.LocalName,
                Tag = (string)e.Attribute("tag"),
                OnAction = (string)e.Attribute("onAction"),
                GetPressed = (string)e.Attribute("getPressed"),
                GetContent = (string)e.Attribute("getContent"),
                Enabled = !string.Equals((string)e.Attribute("enabled"), "false", StringComparison.OrdinalIgnoreCase),
                Depth = depth,
            };
        }
    }

    internal sealed class RibbonUI : IRibbonUI
    {
        private readonly AddInHost _host;
        public RibbonUI(AddInHost host) { _host = host; }
        public void InvalidateControl(string ControlID) { _host.Invalidate(ControlID); }
    }

    internal sealed class AddInHost
    {
        public const string ProgId = "NoteMark.AddIn";
        public static readonly XNamespace CustomUI = "http://schemas.microsoft.com/office/2009/07/customui";
        private static readonly HashSet<string> Containers = new HashSet<string>
        { "customUI", "ribbon", "tabs", "tab", "group", "box", "buttonGroup", "separator", "menuSeparator", "contextualTabs", "tabSet" };

        private readonly Control _ui;
        private readonly object _lock = new object();
        private object _addin;
        private List<RibbonItem> _controls = new List<RibbonItem>();
        private readonly Dictionary<string, RibbonItem> _menuItems = new Dictionary<string, RibbonItem>();

        public AddInHost(Control ui) { _ui = ui; }

        /// <summary>On the UI thread: create the add-in by ProgID, connect it and load its ribbon.</summary>
        public void Load(string dir)
        {
            Assembly.LoadFrom(System.IO.Path.Combine(dir, "NoteMark.dll"));
            _addin = Microsoft.VisualBasic.Interaction.CreateObject(ProgId);
            Program.Out("add-in: " + ProgId + " created (" + _addin.GetType().FullName + ")");
            // The add-in object itself is passed below as AddInInst, whereas Office passes the
            // COMAddIn object that describes the add-in.
            Array custom = new object[0];
            ((IDTExtensibility2)_addin).OnConnection(new Microsoft.Office.Interop.OneNote.Application(), ext_ConnectMode.ext_cm_Startup, _addin, ref custom);
            Program.Out("add-in: OnConnection done");

            string xml = (_addin as IRibbonExtensibility)?.GetCustomUI("Microsoft.OneNote.Notebook");
            if (string.IsNullOrEmpty(xml)) Program.Out("ribbon: no custom UI");
            else
            {
                XElement root = XElement.Parse(xml);
                // A root with any other name or namespace is only logged, and its controls are
                // still read. Office does not load such ribbon XML.
                if (root.Name != CustomUI + "customUI") Program.Out("ribbon: unexpected root " + root.Name);
                lock (_lock)
                    _controls = root.Descendants().Where(e => e.Attribute("id") != null && !Containers.Contains(e.Name.LocalName))
                                    .Select(e => RibbonItem.From(e, 0)).ToList();
                Program.Out("ribbon: " + _controls.Count + " controls");
                string onLoad = (string)root.Attribute("onLoad");
                if (onLoad != null) Call(onLoad, new RibbonUI(this));
                foreach (RibbonItem c in _controls.Where(c => c.GetPressed != null)) c.Pressed = (bool)Call(c.GetPressed, c.Control);
            }
            ((IDTExtensibility2)_addin).OnStartupComplete(ref custom);
            Program.Out("add-in: OnStartupComplete done");
        }

        public void Shutdown()
        {
            if (_addin == null) return;
            Array custom = new object[0];
            try { ((IDTExtensibility2)_addin).OnBeginShutdown(ref custom); }
            catch (Exception ex) { Program.Out("add-in: OnBeginShutdown failed: " + Program.Describe(ex)); }
            try { ((IDTExtensibility2)_addin).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom); }
            catch (Exception ex) { Program.Out("add-in: OnDisconnection failed: " + Program.Describe(ex)); }
            Program.Out("add-in: disconnected");
            _addin = null;
        }

        private object Call(string method, params object[] args)
        {
            return _addin.GetType().InvokeMember(method, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, _addin, args);
        }

        /// <summary>IRibbonUI.InvalidateControl, from any thread: the control is re-read on the UI thread.</summary>
        public void Invalidate(string id)
        {
            RibbonItem c;
            lock (_lock) c = _controls.FirstOrDefault(x => x.Id == id);
            if (c == null) { Program.Out("ribbon: invalidate " + id + " (unknown control)"); return; }
            try
            {
                // Here getPressed or getContent runs again at once. Office calls a dynamic menu's
                // getContent when the menu is next opened, not at the moment it is invalidated.
                _ui.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (c.GetPressed != null)
                        {
                            c.Pressed = (bool)Call(c.GetPressed, c.Control);
                            Program.Out("ribbon: invalidate " + id + " pressed=" + c.Pressed);
                        }
                        else if (c.GetContent != null)
                            Program.Out("ribbon: invalidate " + id + " (" + ReadMenu(c).Count + " items)");
                        else Program.Out("ribbon: invalidate " + id);
                    }
                    catch (Exception ex) { Program.Out("ribbon: invalidate " + id + " failed: " + Program.Describe(ex)); }
                }));
            }
            catch (Exception ex) { Program.Out("ribbon: invalidate " + id + " failed: " + Program.Describe(ex)); }
        }

        // ---- commands (run on the UI thread) ----

        public string List()
        {
            var sb = new StringBuilder();
            lock (_lock)
                foreach (RibbonItem c in _controls)
                    sb.Append(c.Id).Append(" | ").Append(c.Label).Append(" | ").Append(c.Kind)
                      .Append(c.GetPressed != null ? " | pressed=" + c.Pressed : "").Append('\n');
            return sb.Append(_controls.Count).Append(" controls").ToString();
        }

        public string Click(string id)
        {
            RibbonItem c = Find(id);
            if (c == null) return "click " + id + ": no such control";
            if (c.OnAction == null) return "click " + id + ": " + c.Kind + " has no onAction" + (c.GetContent != null ? " (use menu)" : "");
            if (c.Kind == "toggleButton")
            {
                bool pressed = !c.Pressed;
                c.Pressed = pressed;
                Call(c.OnAction, c.Control, pressed);
                return "click " + id + ": " + c.OnAction + "(pressed=" + pressed + ") done";
            }
            Call(c.OnAction, c.Control);
            return "click " + id + ": " + c.OnAction + " done";
        }

        public string Menu(string id)
        {
            RibbonItem c = Find(id);
            if (c == null || c.GetContent == null) return "menu " + id + ": no such dynamic menu";
            var sb = new StringBuilder();
            List<RibbonItem> items = ReadMenu(c);
            foreach (RibbonItem i in items)
            {
                sb.Append(new string(' ', 2 * i.Depth + 2)).Append(i.Id).Append(" | ").Append(i.Label);
                if (i.Kind == "menu") sb.Append(" ▸");
                if (i.Tag != null) sb.Append(" | tag=").Append(i.Tag);
                if (!i.Enabled) sb.Append(" (disabled)");
                sb.Append('\n');
            }
            return sb.Append("menu ").Append(id).Append(": ").Append(items.Count).Append(" items").ToString();
        }

        public string Pick(string id)
        {
            RibbonItem i;
            lock (_lock) _menuItems.TryGetValue(id, out i);
            if (i == null) return "pick " + id + ": not in a listed menu";
            if (!i.Enabled) return "pick " + id + ": disabled";
            if (i.OnAction == null) return "pick " + id + ": no onAction";
            Call(i.OnAction, i.Control);
            return "pick " + id + ": " + i.OnAction + " done";
        }

        private RibbonItem Find(string id)
        {
            lock (_lock) return _controls.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>Calls getContent and parses the returned menu XML; its items become pickable.</summary>
        private List<RibbonItem> ReadMenu(RibbonItem c)
        {
            string xml = (string)Call(c.GetContent, c.Control);
            XElement menu = XElement.Parse(xml);
            var items = new List<RibbonItem>();
            Walk(menu, 0, items);
            lock (_lock) foreach (RibbonItem i in items) _menuItems[i.Id] = i;
            return items;
        }

        private static void Walk(XElement parent, int depth, List<RibbonItem> items)
        {
            foreach (XElement e in parent.Elements())
            {
                if (e.Name.LocalName == "menuSeparator" || e.Attribute("id") == null) continue;
                items.Add(RibbonItem.From(e, depth));
                if (e.Name.LocalName == "menu") Walk(e, depth + 1, items);
            }
        }
    }
}
