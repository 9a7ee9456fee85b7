/*
 * Runs the AI chat pane on its own STA thread with its own message loop, and lets other threads
 * show, hide, toggle or shut it down. Callers' requests go through the shared Gate lock. When the
 * pane has a window handle, the request is posted to the pane's thread with BeginInvoke; otherwise
 * a request to show starts the thread. The pane's visibility callback writes the real state back,
 * and Ribbon refreshes run on the thread pool. WheelRelay forwards mouse-wheel messages to an
 * outer scroll container, and MonoXlib holds Mono's X11 lock while code scrolls.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using NoteMark.Addin;
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    /// <summary>
    /// AI 对话面板的窗口线程宿主。分工：COM 工具区的线程适配和请求
    /// 生命周期留在 AiChatPane，线程/窗口句柄管理留在宿主，避免界面代码直接依赖 COM 外壳。
    /// </summary>
    public static class AiChatHost
    {
        /// <summary>
        /// Gate guards _pane, _thread and both flags. _visible only becomes true through the pane's
        /// own visibility callback, so Ribbon never reports a pane as open before it really is.
        /// </summary>
        private static readonly object Gate = new object();
        private static AiChatPane _pane;
        private static Thread _thread;
        // 并发请求各自捕获 _visible 的历史版本会导致 close 晚于 open 返回并吞掉后续打开。
        // 线程自身创建后才知道真实的 IsVisibleToUser，volatile 喂给 Ribbon 状态也避免了部分锁读。
        private static volatile bool _visible;
        /// <summary>
        /// Holds the most recently requested state, so a show request that arrives before the
        /// pane's handle exists is still applied once by the startup BeginInvoke.
        /// </summary>
        private static volatile bool _wantVisible;

        public static bool IsVisible { get { return _visible; } }

        /// <summary>
        /// With a ready pane the request is queued on the pane thread. With no ready pane, show
        /// starts a thread, which returns early if one is still alive and lets that thread pick up
        /// _wantVisible. Hide only clears state, so it never creates a window just to hide it.
        /// </summary>
        public static void SetVisible(CommandRouter router, Action onVisibilityChanged, bool show)
        {
            if (router == null) return;
            lock (Gate)
            {
                _wantVisible = show;
                AiChatPane pane = _pane;
                if (Ready(pane))
                {
                    Post(pane, () => Apply(pane, show));
                    return;
                }
                if (show)
                {
                    StartLocked(router, onVisibilityChanged);
                    return;
                }
                // 没有面板时不创建界面，只收口状态并同步无副作用的 Ribbon 状态。
                _visible = false;
                Notify(onVisibilityChanged);
            }
        }

        /// <summary>
        /// canShow is only asked when the result would be a show. With a ready pane, the decision
        /// uses IsVisibleToUser on the pane thread rather than a cached flag. For example, if
        /// _wantVisible is false, show becomes true, and canShow() returning true leads to
        /// SetVisible(show: true), which starts the thread.
        /// </summary>
        public static void Toggle(CommandRouter router, Action onVisibilityChanged, Func<bool> canShow)
        {
            if (router == null) return;
            AiChatPane ready = null;
            lock (Gate)
            {
                if (Ready(_pane)) ready = _pane;
            }
            if (ready != null)
            {
                Post(ready, () =>
                {
                    try
                    {
                        if (!ready.IsVisibleToUser && canShow != null && !canShow())
                        {
                            Notify(onVisibilityChanged);
                            return;
                        }
                        ready.TogglePane();
                    }
                    catch (Exception ex) { Log.Error(ex, "切换 AI 对话面板失败"); }
                });
                return;
            }
            bool show;
            lock (Gate) show = !_wantVisible;
            if (show && canShow != null && !canShow())
            {
                Notify(onVisibilityChanged);
                return;
            }
            SetVisible(router, onVisibilityChanged, show);
        }

        /// <summary>
        /// _wantVisible is cleared first, so a startup BeginInvoke that has not run yet will not
        /// show the pane. The join waits at least 500 ms: a timeoutMs of 200 still waits 500.
        /// Shared state is then reset whether or not the thread has ended.
        /// </summary>
        public static void Shutdown(int timeoutMs)
        {
            AiChatPane pane;
            Thread thread;
            lock (Gate)
            {
                _wantVisible = false;
                pane = _pane;
                thread = _thread;
            }
            if (pane != null && !pane.IsDisposed && pane.IsHandleCreated)
                Post(pane, () =>
                {
                    try { pane.CloseForShutdown(); }
                    catch (Exception ex) { Log.Error(ex, "关闭 AI 对话面板失败"); }
                });
            if (thread != null)
            {
                try { thread.Join(Math.Max(500, timeoutMs)); }
                catch { }
            }
            lock (Gate)
            {
                _pane = null;
                _thread = null;
                _visible = false;
                _wantVisible = false;
            }
        }

        /// <summary>
        /// BeginInvoke needs a live handle, so a pane that is created but has no handle yet counts
        /// as not ready.
        /// </summary>
        private static bool Ready(AiChatPane pane)
        {
            return pane != null && !pane.IsDisposed && pane.IsHandleCreated;
        }

        private static void Apply(AiChatPane pane, bool show)
        {
            try
            {
                if (show)
                    pane.ShowPane();
                else
                    pane.HidePane();
            }
            catch (Exception ex) { Log.Error(ex, "切换 AI 对话面板失败"); }
        }

        /// <summary>
        /// Must be called with Gate held.
        /// </summary>
        private static void StartLocked(CommandRouter router, Action onVisibilityChanged)
        {
            if (_thread != null)
            {
                try { if (_thread.IsAlive) return; } catch { }
            }
            var thread = new Thread(() =>
            {
                AiChatPane pane = null;
                try
                {
                    // PMv2 线程边界：必须在创建任意 Form 前调用；否则子线程会缓存错误 DPI，
                    // 后续布局看似成功但字体与控件边界整线程失真。
                    DialogKit.EnablePerMonitorDpi();
                    pane = new AiChatPane(router, () =>
                    {
                        // pane is still null if the constructor raises the callback, and then it
                        // reports false.
                        bool v = pane != null && !pane.IsDisposed && pane.IsVisibleToUser;
                        lock (Gate)
                        {
                            _visible = v;
                            _wantVisible = v;
                        }
                        Notify(onVisibilityChanged);
                    });
                    lock (Gate) _pane = pane;
                    // 先创建句柄，中途再请求显示时能按状态二次应用；跨线程请求串行入队。
                    pane.CreateControl();
                    if (pane.IsHandleCreated)
                        pane.BeginInvoke((Action)(() => { if (_wantVisible) Apply(pane, true); }));
                    else if (_wantVisible)
                        Apply(pane, true);
                    // Blocks until the pane closes. ApplicationContext ends the loop when its main
                    // form closes, and then the finally block runs.
                    Application.Run(new ApplicationContext(pane));
                }
                catch (Exception ex) { Log.Error(ex, "AI 对话面板线程异常退出"); }
                finally
                {
                    // The thread pool runs Notify after the pane is disposed, so Ribbon sees the
                    // cleared state.
                    lock (Gate)
                    {
                        // 只有当前实例仍然登记在宿主中时才清空共享状态。线程若由于初始化异常提前退出，或被
                        // 超时分支替换后迟到结束，不能把换代后的新面板/线程引用一并抹掉；否则 Ribbon 的
                        // AiChat.IsVisible 会长期读 false，而关闭入口因为 _pane 为空也无法恢复。
                        if (ReferenceEquals(_pane, pane)) _pane = null;
                        if (ReferenceEquals(_thread, Thread.CurrentThread)) { _thread = null; _visible = false; _wantVisible = false; }
                    }
                    try { if (pane != null) pane.Dispose(); }
                    catch { }
                    Notify(onVisibilityChanged);
                }
            });
            // 必须 STA：WinForms 窗体只能由单线程单元承载。
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive if Shutdown never joins it.
            thread.IsBackground = true;
            thread.Name = "NoteMark.AiChatUi";
            thread.Start();
            // 立即发布后台线程对象使 Shutdown/Join 在短初始化窗口内也能看见它；若初始化提前结束，
            // 线程 finally 会按引用条件清空，不会误清换代后的实例。
            _thread = thread;
        }

        private static void Post(AiChatPane pane, Action action)
        {
            // Actions for a pane without a handle are dropped, because there is no message loop to
            // run them.
            if (pane == null || pane.IsDisposed) return;
            try { if (pane.IsHandleCreated) pane.BeginInvoke(action); }
            catch (Exception ex) { Log.Error(ex, "投递 AI 对话面板操作失败"); }
        }

        private static void Notify(Action onVisibilityChanged)
        {
            if (onVisibilityChanged == null) return;
            // 绝不在 UI 线程发起 COM Ribbon Invalidate，也不让 Office 回调卡住 AI 界面。
            ThreadPool.QueueUserWorkItem(_ => { try { onVisibilityChanged(); } catch { } });
        }
    }

    /// <summary>把嵌套内容区上的滚轮消息交给最近的外层滚动容器。</summary>
    internal static class WheelRelay
    {
        private const int WM_MOUSEWHEEL = 0x020A;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Returns true only when the message was sent on, so the caller can skip its own handling.
        /// The first ancestor with AutoScroll wins. For example, a control inside Panel A
        /// (AutoScroll off) inside Panel B (AutoScroll on) sends the message to B. If neither had
        /// AutoScroll on, it would go to A.
        /// </summary>
        public static bool TryForward(Control self, ref Message m)
        {
            if (self == null || m.Msg != WM_MOUSEWHEEL) return false;
            IntPtr nearestScrollable = IntPtr.Zero;
            for (Control parent = self.Parent; parent != null; parent = parent.Parent)
            {
                var sc = parent as ScrollableControl;
                if (sc == null) continue;
                if (sc.AutoScroll)
                {
                    SendMessage(sc.Handle, m.Msg, m.WParam, m.LParam);
                    return true;
                }
                if (nearestScrollable == IntPtr.Zero) nearestScrollable = sc.Handle;
            }
            // 没有开启自动滚动的祖先时，交给最近的滚动容器处理。
            if (nearestScrollable != IntPtr.Zero)
            {
                SendMessage(nearestScrollable, m.Msg, m.WParam, m.LParam);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Mono's X11 driver scrolls a window (XplatUIX11.ScrollWindow) with XCopyArea and then waits in
    /// XIfEvent, outside its own XlibLock, for the copy's GraphicsExpose/NoExpose. Another thread's
    /// message loop (OneNote's) takes events under that lock and can take this one first; the pane
    /// thread then waits forever. Code that may scroll holds the lock meanwhile. No-op on Windows.
    /// </summary>
    internal static class MonoXlib
    {
        /// <summary>
        /// Stays null when not running on Mono, or when the X11 type or its field is not found, so
        /// Hold does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LockField = Type.GetType("Mono.Runtime") == null ? null
            : typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11")?.GetField("XlibLock",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        /// <summary>
        /// Returns null when there is no lock, and C# using(null) skips Dispose. Monitor.Exit must
        /// run on the thread that entered, so the same thread must dispose the result.
        /// </summary>
        public static IDisposable Hold()
        {
            object gate = LockField == null ? null : LockField.GetValue(null);
            if (gate == null) return null;
            Monitor.Enter(gate);
            return new Release(gate);
        }

        private sealed class Release : IDisposable
        {
            private object _gate;
            public Release(object gate) { _gate = gate; }
            /// <summary>
            /// Clearing _gate makes a second Dispose a no-op instead of a second Monitor.Exit.
            /// </summary>
            public void Dispose()
            {
                object gate = _gate;
                _gate = null;
                if (gate != null) Monitor.Exit(gate);
            }
        }
    }
}
