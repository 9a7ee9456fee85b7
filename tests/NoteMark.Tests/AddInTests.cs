/*
 * Connects the add-in once as a host would after startup, then checks the ribbon XML it serves and
 * the built-in theme and template files it writes, always disconnecting in the finally block. The
 * ribbon checks parse the GetCustomUI markup and match every on/get callback attribute against the
 * add-in's public instance methods by name, so a renamed handler fails here rather than when the
 * ribbon loads. The template and theme menus come from the dynamic menu content methods and are
 * queried in the same customUI namespace as the ribbon.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Extensibility;
using NoteMark;
using NoteMark.Engine;
using Xunit;

public class AddInTests
{
    /// <summary>
    /// The root of the ribbon must use this namespace, and the menu XML is queried with it too, so
    /// a mismatch makes the element lookups below find nothing.
    /// </summary>
    private const string Ns = "http://schemas.microsoft.com/office/2009/07/customui";

    [Fact]
    public void ConnectServesRibbonAndWritesBuiltinsThenDisconnects()
    {
        TestEnv.Init();
        var addin = new OneMarkAddIn();
        Array custom = new object[0];
        // The application argument is null and the add-in is passed as its own instance, so
        // connecting must succeed without a host object.
        addin.OnConnection(null, ext_ConnectMode.ext_cm_AfterStartup, addin, ref custom);
        try
        {
            XDocument ui = XDocument.Parse(addin.GetCustomUI("Microsoft.OneNote.Page"));
            Assert.Equal(Ns, ui.Root.Name.NamespaceName);
            Assert.Equal("OnRibbonLoad", (string)ui.Root.Attribute("onLoad"));

            // Only public instance method names are collected, so a handler that is static or
            // non-public still fails the Contains check.
            var methods = typeof(OneMarkAddIn).GetMethods(BindingFlags.Public | BindingFlags.Instance).Select(m => m.Name).ToList();
            // Any attribute whose local name starts with "on" or "get" counts as a callback, which
            // covers onLoad, onAction and getContent alike; values must match a method name
            // exactly.
            var callbacks = ui.Descendants().SelectMany(e => e.Attributes())
                .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).Select(a => a.Value).ToList();
            Assert.NotEmpty(callbacks);
            Assert.All(callbacks, c => Assert.Contains(c, methods));

            var ids = ui.Descendants().Select(e => (string)e.Attribute("id")).Where(i => i != null).ToList();
            // Duplicates are caught by comparing the count with the distinct count, e.g. 40 ids
            // with one repeated gives 40 against 39.
            Assert.Equal(ids.Count, ids.Distinct().Count());
            // Ids the add-in invalidates or switches on must exist in the ribbon.
            foreach (string id in new[] { "BtnNmLive", "BtnNmLiveHome", "BtnNmAiChat", "BtnNmAiChatHome", "MnuTheme", "MnuTemplate",
                                          "BtnNmConvertBig", "BtnNmConvertHome", "BtnNmSourceBig", "BtnNmSourceHome", "BtnNmImport", "BtnNmExport",
                                          "BtnNmAiWrite", "BtnNmAiWriteHome", "BtnNmAiOrganize", "BtnNmAiOrganizeHome", "BtnNmAiSettings",
                                          "BtnNmAiSettingsHome", "BtnNmLicense", "BtnNmWebsite", "BtnNmHelp", "BtnNmAbout" })
                Assert.Contains(id, ids);
            XNamespace ns = Ns;
            // The AI menu must also be reachable from the built-in Home tab, found by its idMso
            // and a dynamicMenu whose getContent is GetAiMenuContent.
            Assert.Contains(ui.Descendants(ns + "tab"), t => (string)t.Attribute("idMso") == "TabHome"
                && t.Descendants(ns + "dynamicMenu").Any(d => (string)d.Attribute("getContent") == "GetAiMenuContent"));

            // Built-in themes and templates are on disk and listed in their menus.
            string root = ThemeConfig.DefaultRootDir();
            Assert.True(File.Exists(Path.Combine(root, "themes", "默认主题.css")));
            Assert.True(File.Exists(Path.Combine(TemplateLibrary.TemplatesDir, "项目管理", "项目周报.md")));
            // The returned string is parsed as a menu whose child menus are the template
            // categories.
            XElement tpl = XElement.Parse(addin.GetTemplateMenuContent(null));
            var cats = tpl.Elements(ns + "menu").Select(m => (string)m.Attribute("label")).ToList();
            // Filtering to the two known categories before comparing checks their relative order
            // while allowing other categories around them.
            Assert.Equal(new[] { "常用", "项目管理" }, cats.Where(c => c == "常用" || c == "项目管理"));
            Assert.Contains(tpl.Descendants(ns + "button"), b => (string)b.Attribute("label") == "会议纪要");
            // Theme entries are direct button children of the menu, all routed to the one
            // OnThemeMenuClick handler.
            Assert.Contains(XElement.Parse(addin.GetThemeMenuContent(null)).Elements(ns + "button"), b => (string)b.Attribute("onAction") == "OnThemeMenuClick");
        }
        finally { addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom); }
    }
}
