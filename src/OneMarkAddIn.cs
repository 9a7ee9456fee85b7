/*
 * Acts as the COM add-in object that OneNote loads. On connection it initializes licensing, themes
 * and templates, then creates a CommandRouter and a KeyboardHook bound to it; on disconnection it
 * tears these down in the opposite order and may end a dllhost surrogate process. Ribbon callbacks
 * named in the embedded Ribbon.xml, and in the dynamic theme, template and AI menu XML built here,
 * send clicks to the router, to folder and reload helpers, or to modal dialogs. The router and
 * ribbon fields are shared state that is null before OnConnection or OnRibbonLoad and after
 * OnDisconnection. The nested HelpForm and AboutForm lay out their rows top-down with a running y
 * coordinate in DialogKit.Px units.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using NoteMark.Addin;
using NoteMark.Ai;
using NoteMark.Ai.Chat;
using NoteMark.Engine;
using NoteMark.License;
using NoteMark.Util;

namespace NoteMark
{
    /// <summary>
    /// NoteMark COM 加载项入口：OneNote 实时渲染 Markdown（Ctrl+Enter / F5）。
    /// </summary>
    [ComVisible(true)]
    [Guid("B2C3D4E5-F6A7-8901-BCDE-F12345678901")]
    [ProgId("NoteMark.AddIn")]
    public class OneMarkAddIn : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Created in OnConnection and set back to null in OnDisconnection. Most callbacks check it
        /// for null before use. OnRibbonButton uses it directly, so a click while it is null ends
        /// in that method's catch and is logged.
        /// </summary>
        private CommandRouter router;
        /// <summary>
        /// Holds the hook that feeds keystrokes to router. It is disposed before the router is
        /// stopped.
        /// </summary>
        private KeyboardHook hook;
        /// <summary>
        /// Set by OnRibbonLoad. Every InvalidateControl call goes through ?., so before the ribbon
        /// loads, or after it is released, refresh requests do nothing.
        /// </summary>
        private IRibbonUI ribbon;
        /// <summary>
        /// Set in OnConnection and cleared once it has been unsubscribed, so a repeated
        /// OnDisconnection does not try to remove it twice.
        /// </summary>
        private Action liveModeHandler;   // 实时模式变更时刷新按钮状态（可精确解除订阅）

        // 官网链接。留空则跳过打开。
        private const string WebsiteUrl = "https://notemark-site.example/notemark/";

        /// <summary>
        /// The static initializer calls Log.Boot() once, during type initialization, before any
        /// instance member of this class runs.
        /// </summary>
        private static readonly bool bootLogged = Log.Boot();

        // ---------------- IDTExtensibility2 ----------------

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            // Logging is switched on first so that every later step, including failures caught
            // below, is recorded.
            Log.Enabled = true;
            Log.Info("NoteMark 加载 (mode={0}, ver={1})", connectMode, Assembly.GetExecutingAssembly().GetName().Version);
            try
            {
                // Licensing is initialized before any theme work, so an expired state can move the
                // selection back to the default theme before the first render.
                LicenseManager.Instance.Initialize();
                if (LicenseManager.Instance.State == LicenseState.Expired)
                    ResetThemeToDefault();    // 到期锁定：渲染自动回落默认主题

                // Built-in themes and templates are written before the router starts, so the first
                // render and the first menu open find them.
                ThemeConfig.EnsureDefaultThemes();
                TemplateLibrary.EnsureBuiltins();
                router = new CommandRouter();
                // 热键与 AI 标题栏按钮走同一切换逻辑（触发 Ribbon 按钮状态刷新）
                router.ToggleAiChat = ToggleAiChatFromHotkey;
                // 实时模式状态变更时刷新标题栏按钮
                liveModeHandler = InvalidateLiveButtons;
                // The subscription is made before the router starts and before the hook begins
                // forwarding keys, so a toggle from either path reaches InvalidateLiveButtons.
                CommandRouter.LiveModeToggled += liveModeHandler;
                router.Start();

                // The hook is given the router it forwards keys to, so it can only be built after
                // router exists and has been started.
                hook = new KeyboardHook(router);
                hook.Start();
                Log.Info("就绪：Enter 行渲染 / Ctrl+Enter 渲染选中 / F4 导入 / F5 全页 / F8 导出 / Ctrl+, 源码 / Ctrl+\\ 实时模式开关");
            }
            catch (Exception ex) { Log.Error(ex, "OnConnection 失败"); }
        }

        /// <summary>
        /// The whole teardown sits in one try, so an exception skips the remaining steps.
        /// ExitSurrogateHostSoon is still reached because it is called after the try.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            Log.Info("卸载 (mode={0})", removeMode);
            try
            {
                // A null handler means it was already removed by an earlier disconnect.
                if (liveModeHandler != null)
                {
                    CommandRouter.LiveModeToggled -= liveModeHandler;   // 解除静态事件订阅，避免引用泄漏与在失效 router 上回调
                    liveModeHandler = null;
                }

                // 先关闭聊天宿主，再释放 router 与 COM 对象。
                AiChatHost.Shutdown(2500);
                // The hook is disposed before the router is stopped, so no keystroke is forwarded
                // to a router that is shutting down.
                if (hook != null) { hook.Dispose(); hook = null; }
                if (router != null) { router.Stop(); router = null; }
                if (ribbon != null)
                {
                    // ReleaseComObject drops this object's reference to the ribbon wrapper. Any
                    // error is swallowed so the field is still cleared on the next line.
                    try { Marshal.ReleaseComObject(ribbon); } catch { }
                    ribbon = null;
                }
                Log.Info("卸载完成");
            }
            catch { }
            // Runs outside the try, so it is reached even when a teardown step throws.
            ExitSurrogateHostSoon();
        }

        /// <summary>
        /// Only acts when the add-in runs inside the dllhost COM surrogate. In any other host
        /// process it returns at once. Every failure here is swallowed.
        /// </summary>
        private static void ExitSurrogateHostSoon()
        {
            try
            {
                // The process name is compared case-insensitively against the surrogate's name.
                if (!Process.GetCurrentProcess().ProcessName.Equals("dllhost", StringComparison.OrdinalIgnoreCase))
                    return;

                // 非阻塞离场：不能 Sleep 在 COM 卸载路径上（会挂死 dllhost/卡住 OneNote 关闭），
                // 改为后台线程延迟 Environment.Exit。
                var exit = new Thread(() =>
                {
                    // The 300 ms delay gives OnDisconnection time to return to its COM caller
                    // before the process goes away.
                    try { Thread.Sleep(300); } catch { }
                    // Environment.Exit ends the whole surrogate process with code 0, not just this
                    // thread.
                    Environment.Exit(0);
                })
                {
                    // As a background thread it does not hold the process open if the process ends
                    // some other way first.
                    IsBackground = true,
                    Name = "NoteMark.ExitHost"
                };
                exit.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// No work is needed when the set of add-ins changes.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom) { }

        /// <summary>
        /// Both helpers only start threads and return at once, so OneNote's startup is not held up.
        /// </summary>
        public void OnStartupComplete(ref Array custom)
        {
            Log.Info("OnStartupComplete");
            WarmUpUiAsync();
            ShowOnboardingOnceAsync();
        }

        /// <summary>
        /// Waits 3.5 s on a background thread, then leaves it to
        /// OnboardingDialog.ShowOnceIfFirstRun to decide whether to show anything. Errors on that
        /// thread are swallowed without logging.
        /// </summary>
        private static void ShowOnboardingOnceAsync()
        {
            try
            {
                var t = new Thread(() =>
                {
                    try
                    {
                        // At 3500 ms this starts well after the 700 ms UI warm-up delay.
                        Thread.Sleep(3500);
                        OnboardingDialog.ShowOnceIfFirstRun();
                    }
                    catch { }
                });
                t.IsBackground = true;
                t.Name = "NoteMark.OnboardDelay";
                t.Start();
            }
            catch { }
        }

        // ---------------- UI 预热（首次点击菜单卡顿缓解） ----------------

        /// <summary>后台预热：加载托管 UI + JIT 常用 Form 方法，并预读配置。</summary>
        private static void WarmUpUiAsync()
        {
            try
            {
                // Each step on this thread runs in turn. The first exception stops the remaining
                // steps and is logged once by the catch below.
                var t = new Thread(() =>
                {
                    try
                    {
                        Thread.Sleep(700);   // 等 OneNote 启动完成
                        DialogKit.WarmUp();
                        AiConfig.Load();
                        WarmUpDialog(() => new AiSettingsDialog());
                        WarmUpDialog(() => new ActivationDialog());
                        Log.Info("UI 预热完成");
                    }
                    catch (Exception ex) { Log.Error(ex, "UI 预热失败"); }
                });
                // Windows Forms needs a single-threaded apartment to create window handles.
                // SetApartmentState must be called before Start, which is why it comes first.
                t.SetApartmentState(ApartmentState.STA);
                t.IsBackground = true;
                // Lowest priority keeps the warm-up from competing with OneNote for CPU time.
                t.Priority = ThreadPriority.Lowest;
                t.Name = "NoteMark.UiWarmUp";
                t.Start();
            }
            catch (Exception ex) { Log.Error(ex, "启动 UI 预热线程失败"); }
        }

        /// <summary>
        /// 预热一次对话框：JIT 构造 + 控件句柄创建 + 版式计算，
        /// 让真正打开时的 Handle 创建、Size 推导等单次开销提前发生。
        /// </summary>
        private static void WarmUpDialog(Func<Form> factory)
        {
            // Builds a throwaway form, forces its handle and layout, then disposes it. Exceptions
            // are logged here and never reach the warm-up thread.
            try
            {
                // The using block disposes the form, and with it the window handle, at the end of
                // the block.
                using (Form f = factory())
                {
                    f.CreateControl();     // 强制控件树与句柄
                    f.PerformLayout();     // 强制完整布局 pass
                    // 预热窗口即将销毁，丢弃其句柄对应的 DPI 记录
                    DialogKit.ForgetDpi(f.Handle);
                }
            }
            catch (Exception ex) { Log.Error(ex, "对话框预热失败"); }
        }

        /// <summary>
        /// Only logs; all cleanup happens in OnDisconnection.
        /// </summary>
        public void OnBeginShutdown(ref Array custom)
        {
            Log.Info("OnBeginShutdown");
        }

        // ---------------- IRibbonExtensibility ----------------

        public string GetCustomUI(string ribbonID)
        {
            try
            {
                // Takes the first manifest resource whose name ends with Ribbon.xml, ignoring
                // case, so the namespace prefix .NET puts on resource names does not matter.
                Assembly asm = Assembly.GetExecutingAssembly();
                string name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("Ribbon.xml", StringComparison.OrdinalIgnoreCase));
                // A missing resource returns an empty string, and so does any exception in the
                // catch below.
                if (name == null) { Log.Error("GetCustomUI 失败：未找到 Ribbon.xml 内嵌资源"); return string.Empty; }
                Log.Info("GetCustomUI 资源: {0} (ribbonID={1})", name, ribbonID ?? "null");
                // The stream and the reader are both disposed after the full text has been read.
                using (Stream s = asm.GetManifestResourceStream(name))
                using (StreamReader r = new StreamReader(s))
                    return r.ReadToEnd();
            }
            catch (Exception ex) { Log.Error(ex, "GetCustomUI 失败"); return string.Empty; }
        }

        /// <summary>Ribbon 按钮点击：参数可能是 IRibbonControl(Id) 或 COM IControl，统一取 Id。</summary>
        public void OnRibbonButton(object control)
        {
            try
            {
                // A string argument is taken as the id itself. Otherwise the Id property is read
                // through late-bound reflection, so one callback serves both kinds of control. A
                // null control gives an empty id, which matches no case.
                string id = control as string;
                if (id == null)
                    id = control == null ? "" : (string)control.GetType().InvokeMember("Id",
                        BindingFlags.GetProperty, null, control, null);
                Log.Info("Ribbon 点击: {0}", id);
                // Several actions have two ids, such as BtnNmConvertBig and BtnNmConvertHome, so
                // two placements of a button run the same action.
                switch (id)
                {
                    case "BtnNmConvertBig":
                    case "BtnNmConvertHome":
                        // Convert and show-source are queued through PostInteractive, while import
                        // and export call router methods directly.
                        router.PostInteractive(CommandRouter.CmdConvert); break;
                    case "BtnNmSourceHome":
                    case "BtnNmSourceBig":
                        router.PostInteractive(CommandRouter.CmdShowSource); break;
                    case "BtnNmImport":
                        router.ImportFromFile(); break;
                    case "BtnNmExport":
                        router.ExportToFile(); break;
                    case "MnuTemplateOpenFolder":
                        OpenTemplatesFolder(); break;
                    case "MnuTemplateReload":
                        ReloadTemplates(); break;
                    case "MnuThemeOpenFolder":
                        OpenThemesFolder(); break;
                    case "MnuThemeReload":
                        ReloadThemes(); break;
                    case "BtnNmAiWriteHome":
                    case "BtnNmAiWrite":
                        // These strings must match an AiActionInfo id, because RunAiAction looks
                        // them up with Find and logs anything it cannot find.
                        RunAiAction("write"); break;
                    case "BtnNmAiOrganize":
                    case "BtnNmAiOrganizeHome":
                        RunAiAction("organize"); break;
                    case "BtnNmAiSettings":
                    case "BtnNmAiSettingsHome":
                        ShowAiSettings(); break;
                    case "BtnNmLicense":
                        // Activation is opened without going through EnsureAllowed, so a locked
                        // state can still reach it.
                        License.LicenseGate.ShowActivation(); break;
                    case "BtnNmWebsite":
                        OpenWebsite(); break;
                    case "BtnNmHelp":
                        ShowHelp(); break;
                    case "BtnNmAbout":
                        ShowAbout(); break;   // 未知 Id 静默忽略
                }
            }
            catch (Exception ex) { Log.Error(ex, "OnRibbonButton 失败"); }
        }

        /// <summary>实时模式开关 getPressed：反映当前状态。</summary>
        public bool GetLiveModePressed(object control)
        {
            // If reading the static flag throws, the toggle is shown as pressed.
            try { return CommandRouter.LiveEnabled; }
            catch (Exception ex) { Log.Error(ex, "GetLiveModePressed 失败"); return true; }
        }

        /// <summary>实时模式开关 onAction(pressed)：设置并持久化，然后刷新按钮。</summary>
        public void OnLiveToggle(object control, bool pressed)
        {
            try
            {
                // The flag is set first, then saved, then the buttons are invalidated, so the next
                // getPressed call reads the new value.
                CommandRouter.LiveEnabled = pressed;
                CommandRouter.PersistLiveMode();         // 跨启动保持
                Log.Info("实时模式: {0}", pressed ? "开" : "关");
                InvalidateLiveButtons();
            }
            catch (Exception ex) { Log.Error(ex, "OnLiveToggle 失败"); }
        }

        /// <summary>
        /// Mirrors AiChatHost.IsVisible. If reading it throws, the toggle is shown as not pressed.
        /// </summary>
        public bool GetAiChatPressed(object control)
        {
            try
            {
                return AiChatHost.IsVisible;
            }
            catch (Exception ex) { Log.Error(ex, "GetAiChatPressed 失败"); return false; }
        }

        public void OnAiChatToggle(object control, bool pressed)
        {
            try
            {
                // When opening is refused by the license check, or the router is gone, the buttons
                // are still invalidated so the toggle's pressed look snaps back to the panel's
                // real state.
                if (pressed && !License.LicenseGate.EnsureAllowed(true)) { InvalidateAiChatButtons(); return; }
                if (router == null) { InvalidateAiChatButtons(); return; }
                // InvalidateAiChatButtons is passed as a callback, letting AiChatHost refresh both
                // toggles when the panel's visibility changes.
                AiChatHost.SetVisible(router, InvalidateAiChatButtons, pressed);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnAiChatToggle 失败");
                InvalidateAiChatButtons();
            }
        }

        /// <summary>
        /// The hotkey path passes the license check to AiChatHost as a delegate instead of calling
        /// it first. It then refreshes the buttons whatever the outcome.
        /// </summary>
        private void ToggleAiChatFromHotkey()
        {
            try
            {
                if (router == null) return;
                AiChatHost.Toggle(router, InvalidateAiChatButtons, () => License.LicenseGate.EnsureAllowed(true));
                InvalidateAiChatButtons();
            }
            catch (Exception ex) { Log.Error(ex, "AI 对话热键切换失败"); }
        }

        private void InvalidateAiChatButtons()
        {
            // Each id is refreshed in its own try, so a failure on one does not skip the other.
            try { ribbon?.InvalidateControl("BtnNmAiChat"); } catch { }
            try { ribbon?.InvalidateControl("BtnNmAiChatHome"); } catch { }
        }

        /// <summary>
        /// Receives the ribbon object when the ribbon loads. If the object is not an IRibbonUI,
        /// ribbon stays null, its actual type is logged, and every later invalidation does nothing.
        /// </summary>
        public void OnRibbonLoad(object ui)
        {
            // 用 as 转换，失败时记录实际类型。
            ribbon = ui as IRibbonUI;
            if (ribbon == null && ui != null) Log.Error("OnRibbonLoad 收到非 IRibbonUI: {0}", ui.GetType().FullName);
            Log.Info("Ribbon 加载 (ui={0})", ribbon != null);
        }

        /// <summary>动态菜单内容：扫描主题文件夹生成 menu XML（被扫到什么就是什么）。</summary>
        public string GetThemeMenuContent(object control)
        {
            try
            {
                ThemeConfig.EnsureDefaultThemes();   // 首次可写内置主题，之后仍按文件夹优先读取
                // The theme list and the current selection are both read from the same loaded
                // config, so the check mark matches the list being shown.
                ThemeConfig cfg = ThemeConfig.Load(null);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("<menu xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">");

                List<string> themes = cfg.ListThemes();
                // With no themes, one disabled placeholder is added. The loop then adds nothing,
                // and the folder and reload buttons are still appended below.
                if (themes.Count == 0)
                    sb.Append("<button id=\"MnuThemeNone\" label=\"（未找到主题 css）\" enabled=\"false\"/>");
                // Button ids use a running index, for example MnuThemeItem0 and MnuThemeItem1,
                // because ids must be unique and a file path cannot serve as one. The full path is
                // carried in tag instead.
                int idx = 0;
                foreach (string full in themes)
                {
                    // The selected theme is matched by full path, ignoring case, and its label
                    // gets a check-mark prefix.
                    bool sel = string.Equals(full, cfg.SelectedTheme, StringComparison.OrdinalIgnoreCase);
                    // Only the file name without extension is shown as the label. The full path
                    // goes into the screentip and the tag.
                    string name = Path.GetFileNameWithoutExtension(full);
                    sb.Append("<button id=\"MnuThemeItem").Append(idx++)
                      .Append("\" label=\"").Append(sel ? "✓ " : "").Append(EscapeXmlAttribute(name))
                      .Append("\" screentip=\"").Append(EscapeXmlAttribute(full))
                      .Append("\" onAction=\"OnThemeMenuClick\" tag=\"").Append(EscapeXmlAttribute(full))
                      .Append("\"/>");
                }

                // The two trailing buttons use OnRibbonButton, whose switch handles
                // MnuThemeOpenFolder and MnuThemeReload.
                sb.Append("<menuSeparator id=\"MnuThemeSep\"/>");
                sb.Append("<button id=\"MnuThemeOpenFolder\" label=\"打开主题文件夹…\" imageMso=\"FileOpen\" ")
                  .Append("screentip=\"打开主题 css 所在目录，可放入 Typora 主题\" onAction=\"OnRibbonButton\"/>");
                sb.Append("<button id=\"MnuThemeReload\" label=\"重新加载主题\" imageMso=\"Refresh\" ")
                  .Append("screentip=\"重新扫描主题文件夹，新增主题进入菜单并刷新当前页\" onAction=\"OnRibbonButton\"/>");
                sb.Append("</menu>");
                Log.Info("主题菜单内容: {0} 个主题", themes.Count);
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetThemeMenuContent 失败");
                // On failure a valid menu holding one disabled item is still returned, so the
                // dropdown opens with a hint to check the log instead of failing.
                return "<menu xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">"
                     + "<button id=\"MnuThemeErr\" label=\"（主题加载失败，详情见日志）\" "
                     + "screentip=\"日志位置：%LocalAppData%\\NoteMark\\notemark.log\" enabled=\"false\"/></menu>";
            }
        }

        public void OnThemeMenuClick(object control)
        {
            try
            {
                // When the license check fails, the selection is pushed back to the default theme
                // instead of applying the clicked one.
                if (!License.LicenseGate.EnsureAllowed(true)) { ResetThemeToDefault(); return; }
                // The tag holds the full theme path written by GetThemeMenuContent.
                string path = ReadComProp(control, "Tag");
                Log.Info("主题选择: {0}（立即应用到当前页）", path);
                // SetSelected's result decides whether the menu and the page are refreshed. A
                // false result is only logged.
                if (ThemeConfig.Load(null).SetSelected(path))
                {
                    InvalidateThemeMenu();                       // 菜单 ✓ 实时跟随应用的主题
                    if (router != null) router.Post(CommandRouter.CmdRender);   // 当前页立即按新主题整页重渲
                }
                else Log.Error("主题选择失败: {0}", path);
            }
            catch (Exception ex) { Log.Error(ex, "OnThemeMenuClick 失败"); }
        }

        /// <summary>读取 COM 控件属性（用于 Tag）：string 直接用；COM 用 InvokeMember。</summary>
        private static string ReadComProp(object control, string prop)
        {
            // A null control gives null, and a string is returned as it is. Otherwise the property
            // is read by late binding, and any failure there also gives null.
            if (control == null) return null;
            string s = control as string;
            if (s != null) return s;
            try { return (string)control.GetType().InvokeMember(prop, BindingFlags.GetProperty, null, control, null); }
            catch { return null; }
        }

        private void InvalidateThemeMenu()
        {
            // MnuTheme is the dynamic menu's id. Invalidating it makes the ribbon call
            // GetThemeMenuContent again the next time the menu opens.
            try { ribbon?.InvalidateControl("MnuTheme"); } catch (Exception ex) { Log.Error(ex, "刷新主题菜单失败"); }
        }

        /// <summary>模板下拉菜单（按类别分组，与主题菜单同一套动态菜单机制）。</summary>
        public string GetTemplateMenuContent(object control)
        {
            try
            {
                TemplateLibrary.EnsureBuiltins();
                List<TemplateItem> items = TemplateLibrary.List();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("<menu xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">");
                if (items.Count == 0)
                    sb.Append("<button id=\"MnuTemplateNone\" label=\"（未找到模板，请把 .md 放入模板文件夹）\" enabled=\"false\"/>");

                // Categories become submenus, and ids use running counters. For example,
                // categories A, A, B give MnuTemplateCat0 holding two items and MnuTemplateCat1
                // holding one. A category that comes back after a different one opens a new
                // submenu.
                int catIdx = 0, idx = 0;
                string curCategory = null;
                foreach (TemplateItem t in items)
                {
                    // Categories are compared ordinally, so a change in letter case also starts a
                    // new submenu.
                    if (!string.Equals(curCategory, t.Category, StringComparison.Ordinal))
                    {
                        // The open submenu is closed before the next one starts. Nothing is closed
                        // before the first one.
                        if (curCategory != null) sb.Append("</menu>");
                        curCategory = t.Category;
                        sb.Append("<menu id=\"MnuTemplateCat").Append(catIdx++).Append("\" label=\"")
                          .Append(EscapeXmlAttribute(curCategory)).Append("\">");
                    }
                    sb.Append("<button id=\"MnuTemplateItem").Append(idx++)
                      .Append("\" label=\"").Append(EscapeXmlAttribute(t.Name))
                      .Append("\" screentip=\"").Append(EscapeXmlAttribute(t.Description))
                      .Append("\" onAction=\"OnTemplateMenuClick\" tag=\"").Append(EscapeXmlAttribute(t.FilePath))
                      .Append("\"/>");
                }
                // Closes the last submenu. With no items curCategory is still null, so nothing is
                // appended here.
                if (curCategory != null) sb.Append("</menu>");

                sb.Append("<menuSeparator id=\"MnuTemplateSep\"/>");
                sb.Append("<button id=\"MnuTemplateOpenFolder\" label=\"打开模板文件夹…\" imageMso=\"FileOpen\" ")
                  .Append("screentip=\"打开模板目录，放入任意 .md 即可被识别\" onAction=\"OnRibbonButton\"/>");
                sb.Append("<button id=\"MnuTemplateReload\" label=\"重新扫描模板\" imageMso=\"Refresh\" ")
                  .Append("screentip=\"重新扫描模板目录并刷新菜单\" onAction=\"OnRibbonButton\"/>");
                sb.Append("</menu>");
                Log.Info("模板菜单内容: {0} 个模板", items.Count);
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetTemplateMenuContent 失败");
                return "<menu xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">"
                     + "<button id=\"MnuTemplateErr\" label=\"（模板加载失败，详情见日志）\" "
                     + "screentip=\"日志位置：%LocalAppData%\\NoteMark\\notemark.log\" enabled=\"false\"/></menu>";
            }
        }

        public void OnTemplateMenuClick(object control)
        {
            try
            {
                // Unlike a theme click, a failed license check here simply returns and changes
                // nothing.
                if (!License.LicenseGate.EnsureAllowed(true)) return;
                string path = ReadComProp(control, "Tag");
                // The tagged path is checked on disk at click time, since the menu XML can be
                // older than the folder's contents.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                { Log.Error("模板文件不存在: {0}", path); return; }
                Log.Info("模板选择: {0}", path);
                // The router is only asked to insert when it exists. The path passed is the full
                // file path from the tag.
                if (router != null) router.InsertTemplate(path);
            }
            catch (Exception ex) { Log.Error(ex, "OnTemplateMenuClick 失败"); }
        }

        // ---------------- AI 菜单（动态内容，与主题/模板同一机制） ----------------

        public string GetAiMenuContent(object control)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("<menu xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">");

                // Items without ShowInMenu are skipped. Each item's Id becomes both the button id
                // suffix and the tag that OnAiMenuClick reads back.
                foreach (AiActionInfo a in AiActionInfo.Items)
                {
                    if (!a.ShowInMenu) continue;
                    sb.Append("<button id=\"MnuAi").Append(a.Id).Append("\" label=\"")
                      .Append(EscapeXmlAttribute(a.Label)).Append("\" screentip=\"")
                      .Append(EscapeXmlAttribute(a.Screentip)).Append("\" onAction=\"OnAiMenuClick\" tag=\"")
                      .Append(a.Id).Append("\"/>");
                }
                sb.Append("</menu>");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetAiMenuContent 失败");
                return "<menu xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">"
                     + "<button id=\"MnuAiErr\" label=\"（AI 菜单加载失败，详情见日志）\" "
                     + "screentip=\"日志位置：%LocalAppData%\\NoteMark\\notemark.log\" enabled=\"false\"/></menu>";
            }
        }

        public void OnAiMenuClick(object control)
        {
            // The tag carries the action id written by GetAiMenuContent.
            try { RunAiAction(ReadComProp(control, "Tag")); }
            catch (Exception ex) { Log.Error(ex, "OnAiMenuClick 失败"); }
        }

        /// <summary>
        /// Shared by the ribbon buttons and the AI menu. It runs the license check, looks up the
        /// action by id, then hands it to the router with null as the second argument.
        /// </summary>
        private void RunAiAction(string id)
        {
            try
            {
                if (!License.LicenseGate.EnsureAllowed(true)) return;
                AiActionInfo info = AiActionInfo.Find(id);
                if (info == null) { Log.Error("未知 AI 动作: {0}", id); return; }
                Log.Info("AI 动作: {0}", info.Id);
                if (router != null) router.RunAi(info, null);
            }
            catch (Exception ex) { Log.Error(ex, "RunAiAction 失败"); }
        }

        private void ShowAiSettings()
        {
            try
            {
                // Hotkeys are suspended only while the modal dialog is open. The finally block
                // turns them back on even if showing the dialog throws.
                using (AiSettingsDialog dlg = new AiSettingsDialog())
                {
                    KeyboardHook.SuspendHotkeys = true;
                    try { ForegroundWindow.ShowDialog(dlg); }
                    finally { KeyboardHook.SuspendHotkeys = false; }
                }
            }
            catch (Exception ex) { Log.Error(ex, "显示 AI 设置失败"); }
        }

        private void OpenTemplatesFolder()
        {
            try
            {
                TemplateLibrary.EnsureBuiltins();
                // Built-in templates are written first, then Explorer is started with TemplatesDir
                // as its argument.
                System.Diagnostics.Process.Start("explorer.exe", TemplateLibrary.TemplatesDir);
            }
            catch (Exception ex) { Log.Error(ex, "打开模板文件夹失败"); }
        }

        private void ReloadTemplates()
        {
            try
            {
                // The folder is rescanned before the menu is invalidated, so the rebuilt menu
                // lists the fresh results.
                TemplateLibrary.Reload();
                try { ribbon?.InvalidateControl("MnuTemplate"); } catch { }   // Ribbon 下拉菜单按需重建
                Log.Info("模板已重载：目录已扫描、菜单已刷新");
            }
            catch (Exception ex) { Log.Error(ex, "重载模板失败"); }
        }

        /// <summary>到期锁定下把选中主题回落内置默认（避免自定义 css 在锁定态生效）。</summary>
        private void ResetThemeToDefault()
        {
            try
            {
                ThemeConfig cfg = ThemeConfig.Load(null);
                // When the default theme is already selected (ignoring case), nothing is written,
                // refreshed or logged.
                if (!string.Equals(cfg.SelectedTheme, "默认主题.css", StringComparison.OrdinalIgnoreCase))
                {
                    cfg.SetSelected("默认主题.css");
                    InvalidateThemeMenu();
                    Log.Info("到期锁定：主题已回落默认主题");
                }
            }
            catch (Exception ex) { Log.Error(ex, "锁定态主题回落默认失败"); }
        }

        /// <summary>刷新标题栏实时模式按钮的按下状态（外部切换时同步）。</summary>
        private void InvalidateLiveButtons()
        {
            // Each id is refreshed in its own try, so a failure on one does not skip the other.
            try { ribbon?.InvalidateControl("BtnNmLive"); } catch { }
            try { ribbon?.InvalidateControl("BtnNmLiveHome"); } catch { }
        }

        // ---------------- 官网 / 帮助 / 关于 ----------------

        private void OpenWebsite()
        {
            try
            {
                // A blank constant is logged and skipped instead of being passed to Process.Start.
                if (string.IsNullOrWhiteSpace(WebsiteUrl))
                {
                    Log.Info("官网地址未配置，跳过打开");
                    return;
                }
                // Process.Start with a URL lets the shell open it with the default handler.
                System.Diagnostics.Process.Start(WebsiteUrl);
            }
            catch (Exception ex) { Log.Error(ex, "打开官网失败"); }
        }

        private void ShowHelp()
        {
            // The dialog is disposed after ShowDialog returns. Any failure is logged, not thrown.
            try { using (HelpForm dlg = new HelpForm()) ForegroundWindow.ShowDialog(dlg); }
            catch (Exception ex) { Log.Error(ex, "显示帮助失败"); }
        }

        private void ShowAbout()
        {
            try { using (AboutForm dlg = new AboutForm()) ForegroundWindow.ShowDialog(dlg); }
            catch (Exception ex) { Log.Error(ex, "显示关于失败"); }
        }

        private void OpenThemesFolder()
        {
            try
            {
                // The themes folder sits under ThemeConfig's root directory and is created if it
                // is absent, so Explorer always has an existing folder to open.
                string dir = Path.Combine(ThemeConfig.DefaultRootDir(), "themes");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start("explorer.exe", dir);
            }
            catch (Exception ex) { Log.Error(ex, "打开主题文件夹失败"); }
        }

        /// <summary>重载主题：扫描主题文件夹 → 刷新菜单 → 应用当前选中主题重渲整页。</summary>
        private void ReloadThemes()
        {
            try
            {
                // The order matters: write built-in themes, drop cached theme data, refresh the
                // menu, then post a full render so the page picks up the rescanned themes.
                ThemeConfig.EnsureDefaultThemes();            // 首次可写内置主题，之后直接扫描
                ThemeConfig.InvalidateCache();                // 失效主题缓存
                InvalidateThemeMenu();                        // 动态菜单按需重建
                if (router != null) router.Post(CommandRouter.CmdRender);
                Log.Info("主题已重载：文件夹已扫描、菜单已刷新，整页重新转义");
            }
            catch (Exception ex) { Log.Error(ex, "重载主题失败"); }
        }

        /// <summary>XML 属性值转义。</summary>
        private static string EscapeXmlAttribute(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // "&" is replaced first so the entities added afterwards are not escaped again: "<"
            // becomes "&lt;", not "&amp;lt;". Apostrophes are left as is because every attribute
            // built in this file is double-quoted. Null and empty both give "".
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>帮助窗口。</summary>
        private sealed class HelpForm : Form
        {
            /// <summary>
            /// AutoScaleMode.None leaves all sizing to the DialogKit.Px values used in BuildUi
            /// instead of WinForms automatic scaling. BuildUi is handed to
            /// DialogKit.BuildBeforeShow instead of being called here.
            /// </summary>
            public HelpForm()
            {
                Text = "NoteMark 帮助";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Color.White;
                Font = DialogKit.FontBase; AutoScaleMode = AutoScaleMode.None;
                TopMost = true;   // 先置顶确保显示在前，显示后取消
                DialogKit.BuildBeforeShow(this, BuildUi);
            }

            /// <summary>
            /// Once the form is on screen, TopMost is dropped so it no longer stays above other
            /// windows, and Activate gives it focus.
            /// </summary>
            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                TopMost = false;
                Activate();
            }

            private void BuildUi()
            {
                SuspendLayout();
                // The width is 480 scaled pixels, or the working-area width minus 24 if that is
                // smaller. For example, if Px returns its input on a 400-px working area, the
                // width is 376.
                int width = Math.Min(DialogKit.Px(this, 480), DialogKit.WorkingArea(this).Width - DialogKit.Px(this, 24));
                int pad = DialogKit.Px(this, 20);
                // A section row takes the section font height plus 9 scaled pixels.
                int sectionH = DialogKit.FontSection.Height + DialogKit.Px(this, 9);

                Controls.Add(DialogKit.Header(this, width, "OneNote Markdown 实时渲染插件"));
                // Content starts below the header: 64 plus a 16-pixel gap.
                int y = DialogKit.Px(this, 64) + DialogKit.Px(this, 16);

                // AddKey and AddTip return the next free y, so rows stack in call order.
                // AddSection returns nothing, which is why y is moved by sectionH by hand.
                AddSection("快捷键", y, pad); y += sectionH;
                y = AddKey("Enter", "实时模式下渲染刚完成的段落", y, width, pad);
                y = AddKey("Ctrl+Enter", "渲染选中内容（无选中时渲染光标所在段落）", y, width, pad);
                y = AddKey("F4", "导入 Markdown 文件（新建页面）", y, width, pad);
                y = AddKey("F5", "整页重新渲染", y, width, pad);
                y = AddKey("F8", "导出当前页面为 Markdown 文件", y, width, pad);
                y = AddKey("Ctrl+,", "光标行源码 / 渲染结果切换", y, width, pad);
                y = AddKey("Ctrl+\\", "实时模式开关", y, width, pad);
                y = AddKey("Ctrl+Alt+A", "打开 / 隐藏 AI 对话面板", y, width, pad);
                y = AddKey("Ctrl+Shift+1~8", "按「AI 处理指令」菜单顺序执行第 N 个指令", y, width, pad);
                y += DialogKit.Px(this, 8);

                AddSection("AI", y, pad); y += sectionH;
                y = AddTip("开始 / NoteMark 选项卡 → AI 处理指令；首次使用先点旁边的「AI 配置」填写服务地址与模型。", y, width, pad);
                y = AddTip("「AI 帮写」按写作要求生成内容，无需选中文字；「整理分区」可先勾选页面、选择整理方式与读取深度。", y, width, pad);
                y = AddTip("结果先预览，确认后插入到光标位置，原内容保持不变。", y, width, pad);
                y = AddTip("兼容 OpenAI 接口，可接 DeepSeek、通义、Moonshot 或本地 Ollama。", y, width, pad);
                y += DialogKit.Px(this, 8);

                AddSection("主题", y, pad); y += sectionH;
                y = AddTip("NoteMark 选项卡 → 主题，选中主题后立即应用到当前页。", y, width, pad);
                y = AddTip("「重新加载主题」重新扫描主题文件夹，新增的自定义主题会进入菜单。", y, width, pad);
                y = AddTip("主题 css 兼容 Typora 主题，放入主题文件夹即可被识别。", y, width, pad);
                y += DialogKit.Px(this, 8);

                AddSection("模板", y, pad); y += sectionH;
                y = AddTip("NoteMark 选项卡 → 模板，按行业分类选择模板插入到光标位置。", y, width, pad);
                y = AddTip("变量：{{date}} {{time}} {{weekday}} {{title}} {{cursor}}，未知变量原样保留。", y, width, pad);
                y = AddTip("模板目录：%LocalAppData%\\NoteMark\\templates，放入 .md 后「重新扫描模板」。", y, width, pad);
                y += DialogKit.Px(this, 12);

                int footH = DialogKit.Px(this, 50);
                // The footer spans the full width directly below the last row, starting at the
                // current y.
                Panel foot = new Panel { Location = new Point(0, y), Size = new Size(width, footH), BackColor = DialogKit.FooterBack };
                foot.Controls.Add(new Label
                {
                    Text = "NoteMark v" + Assembly.GetExecutingAssembly().GetName().Version,
                    Font = DialogKit.FontBase, ForeColor = DialogKit.TextGray, AutoSize = true,
                    Location = new Point(pad, (footH - DialogKit.FontBase.Height) / 2)
                });
                Button close = DialogKit.GhostButton("关闭", new Size(DialogKit.Px(this, 88), DialogKit.Px(this, 30)));
                close.DialogResult = DialogResult.OK;
                // The close button is right-aligned with a pad margin, x = width − pad − button
                // width, and centered vertically in the footer.
                close.Location = new Point(width - pad - close.Width, (footH - close.Height) / 2);
                foot.Controls.Add(close);
                Controls.Add(foot);

                // The client height is exactly the content height plus the footer height, computed
                // before FitToScreen is applied.
                ClientSize = new Size(width, y + footH);
                DialogKit.FitToScreen(this);
                // Enter and Esc both go to the close button, which returns OK.
                AcceptButton = close;
                CancelButton = close;
                ResumeLayout();
            }

            private void AddSection(string text, int y, int pad)
            {
                Controls.Add(DialogKit.Section(this, text, pad, y));
            }

            /// <summary>
            /// Tips are indented 10 scaled pixels past pad, and their width leaves pad free on the
            /// right. The height is measured for the wrapped "· "-prefixed text, and the returned y
            /// adds a 3-pixel gap.
            /// </summary>
            private int AddTip(string text, int y, int width, int pad)
            {
                int x = pad + DialogKit.Px(this, 10);
                int w = width - pad - x;
                string t = "· " + text;
                int h = DialogKit.TextHeight(t, DialogKit.FontBase, w);
                Label lb = DialogKit.WrappedLabel(t, DialogKit.FontBase, DialogKit.TextGray, w, h);
                lb.Location = new Point(x, y);
                Controls.Add(lb);
                return y + h + DialogKit.Px(this, 3);
            }

            /// <summary>
            /// The row height is the larger of the badge's minimum height and the measured
            /// description height, and both parts are centered in it. For example, rowMinH 26 and
            /// descH 40 give rowH 40, so the badge top is y+7 and the text top is y.
            /// </summary>
            private int AddKey(string key, string desc, int y, int width, int pad)
            {
                int badgeW = DialogKit.Px(this, 106);
                int rowMinH = Math.Max(DialogKit.Px(this, 26), DialogKit.FontBold.Height + DialogKit.Px(this, 6));
                // Descriptions start 120 scaled pixels past pad, leaving room for the 106-pixel
                // badge plus a gap.
                int descX = pad + DialogKit.Px(this, 120);
                int descW = width - pad - descX;
                int descH = DialogKit.TextHeight(desc, DialogKit.FontBase, descW);
                int rowH = Math.Max(rowMinH, descH);

                // UseMnemonic is off, so an & in a key label is shown as a character and not taken
                // as an access-key marker.
                Label badge = new Label
                {
                    Text = key, AutoSize = false, Size = new Size(badgeW, rowMinH),
                    Location = new Point(pad, y + (rowH - rowMinH) / 2),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = DialogKit.BadgeBack, ForeColor = DialogKit.Accent,
                    Font = DialogKit.FontBold, UseMnemonic = false
                };
                Controls.Add(badge);
                Label d = DialogKit.WrappedLabel(desc, DialogKit.FontBase, DialogKit.TextDark, descW, descH);
                d.Location = new Point(descX, y + (rowH - descH) / 2);
                Controls.Add(d);
                return y + rowH + DialogKit.Px(this, 6);
            }
        }

        /// <summary>关于窗口。</summary>
        private sealed class AboutForm : Form
        {
            /// <summary>
            /// Same window setup as HelpForm. It is topmost until shown, and BuildUi is handed to
            /// DialogKit.BuildBeforeShow.
            /// </summary>
            public AboutForm()
            {
                Text = "关于 NoteMark";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Color.White;
                Font = DialogKit.FontBase; AutoScaleMode = AutoScaleMode.None;
                TopMost = true;   // 先置顶确保显示在前，显示后取消
                DialogKit.BuildBeforeShow(this, BuildUi);
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                TopMost = false;
                Activate();
            }

            private void BuildUi()
            {
                SuspendLayout();
                int width = Math.Min(DialogKit.Px(this, 480), DialogKit.WorkingArea(this).Width - DialogKit.Px(this, 24));
                int pad = DialogKit.Px(this, 20);
                int sectionH = DialogKit.FontSection.Height + DialogKit.Px(this, 9);

                Controls.Add(DialogKit.Header(this, width, "OneNote Markdown 实时渲染插件"));
                int y = DialogKit.Px(this, 64) + DialogKit.Px(this, 16);

                AddSection("版本", y, pad); y += sectionH;
                Label ver = new Label
                {
                    Text = "NoteMark v" + Assembly.GetExecutingAssembly().GetName().Version,
                    Location = new Point(pad, y), AutoSize = true,
                    Font = DialogKit.FontVersion, ForeColor = DialogKit.Accent
                };
                Controls.Add(ver);
                // The auto-sized version label's own Height moves y down, plus a 14-pixel gap.
                y += ver.Height + DialogKit.Px(this, 14);

                AddSection("功能", y, pad); y += sectionH;
                y = AddTip("实时渲染：Enter 渲染刚完成的段落，Ctrl+Enter 渲染选中内容，F5 整页刷新；Ctrl+\\ 切换实时模式，结果为普通 OneNote 内容", y, width, pad);
                y = AddTip("源码切换：Ctrl+, 在光标行 Markdown 源码与渲染结果间切换", y, width, pad);
                y = AddTip("语法与图表：代码语法高亮，LaTeX 公式（行内转 Unicode 符号，复杂公式转高清图），Mermaid / Flowchart / Sequence / Mindmap 图表", y, width, pad);
                y = AddTip("任务列表：任务行渲染为 OneNote 原生 To Do 标签，勾选状态随页面保存，导出还原为 - [x] / - [ ]", y, width, pad);
                y = AddTip("主题：兼容 Typora 主题 css，内置 23 套，菜单一键切换并立即生效", y, width, pad);
                y = AddTip("AI：Ctrl+Alt+A 对话面板直接读取与修改笔记；Ctrl+Shift+1~8 润色 / 翻译 / 总结 / 帮写 / 整理分区，结果先预览再插入；兼容任意 OpenAI 接口（含本地 Ollama）", y, width, pad);
                y = AddTip("模板：内置 43 套行业模板，支持 {{date}} / {{time}} / {{title}} / {{cursor}} 变量，可自定义", y, width, pad);
                y = AddTip("导入导出：F4 导入 .md 新建页面，F8 导出当前页面（图片自动归档到同名文件夹）", y, width, pad);
                y += DialogKit.Px(this, 12);

                int footH = DialogKit.Px(this, 88);
                int closeW = DialogKit.Px(this, 88), closeH = DialogKit.Px(this, 30), gap = DialogKit.Px(this, 8);
                string support = "激活遇到问题？NoteMark 选项卡 → 激活 / 授权";
                // The support text gets what is left after both paddings, the close button and the
                // gap. It is clamped at 0 so a very narrow dialog never yields a negative width.
                int textW = Math.Max(0, width - pad * 2 - closeW - gap);
                int supportH = DialogKit.TextHeight(support, DialogKit.FontBase, textW);
                // The footer is at least 50 scaled pixels high. It grows to the measured text
                // height plus 16 when the support text wraps onto more lines.
                int footRowH = Math.Max(DialogKit.Px(this, 50), supportH + DialogKit.Px(this, 16));
                Panel foot = new Panel { Location = new Point(0, y), Size = new Size(width, footRowH), BackColor = DialogKit.FooterBack };
                Label lblSupport = DialogKit.WrappedLabel(support, DialogKit.FontBase, DialogKit.TextGray, textW, supportH);
                // The support label is centered vertically in the footer row, like the close
                // button below it.
                lblSupport.Location = new Point(pad, (footRowH - supportH) / 2);
                foot.Controls.Add(lblSupport);
                Button close = DialogKit.GhostButton("关闭", new Size(closeW, closeH));
                close.DialogResult = DialogResult.OK;
                close.Location = new Point(width - pad - closeW, (footRowH - closeH) / 2);
                foot.Controls.Add(close);
                Controls.Add(foot);

                // The client height is the content height plus the footer row actually used.
                ClientSize = new Size(width, y + footRowH);
                DialogKit.FitToScreen(this);
                AcceptButton = close;
                CancelButton = close;
                ResumeLayout();
            }

            private void AddSection(string text, int y, int pad)
            {
                Controls.Add(DialogKit.Section(this, text, pad, y));
            }

            /// <summary>
            /// Uses the same layout rule as HelpForm.AddTip: a 10-pixel indent, a measured wrapped
            /// height, and a 3-pixel gap before the next row.
            /// </summary>
            private int AddTip(string text, int y, int width, int pad)
            {
                int x = pad + DialogKit.Px(this, 10);
                int w = width - pad - x;
                string t = "· " + text;
                int h = DialogKit.TextHeight(t, DialogKit.FontBase, w);
                Label lb = DialogKit.WrappedLabel(t, DialogKit.FontBase, DialogKit.TextGray, w, h);
                lb.Location = new Point(x, y);
                Controls.Add(lb);
                return y + h + DialogKit.Px(this, 3);
            }
        }
    }
}
