/*
 * Installs a system-wide low-level keyboard hook on a dedicated background thread and turns
 * certain key combinations into command numbers posted to a CommandRouter. Start creates the
 * thread, which records its id, installs the hook, signals _ready and then pumps GetMessage so the
 * callbacks can run; Start waits on that signal and throws if no hook handle came back. HookProc
 * reads the virtual-key code of each key-down, and OnKeyDown matches it against live modifier
 * state. A match is posted only when no suspension is counted and the foreground window has the
 * host class. Dispose posts WM_QUIT to the hook thread, which ends the loop and unhooks, and a
 * static counter shared by all instances and threads lets dialogs pause recognition.
 */
#nullable disable
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NoteMark.Util;

namespace NoteMark.Addin
{
    /// <summary>
    /// 全局低级键盘钩子（WH_KEYBOARD_LL），运行在自带消息循环的独立线程上。
    /// 加载项在 dllhost 进程外运行，无法挂 OneNote 线程钩子，只能用低级钩子。
    /// 仅当 OneNote 主窗口在前台且热键未挂起时识别热键；回调只投递命令，绝不直连 COM。
    /// </summary>
    public sealed class KeyboardHook : IDisposable
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const uint WM_QUIT = 0x0012;
        private const int VK_RETURN = 0x0D;
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;
        private const int VK_F4 = 0x73;
        private const int VK_F5 = 0x74;
        private const int VK_F8 = 0x77;
        private const int VK_OEM_COMMA = 0xBC;
        private const int VK_OEM_5 = 0xDC;     // \ |
        /// <summary>
        /// The foreground window's class name must equal this exactly, compared ordinally and
        /// case-sensitively, for any hotkey to fire.
        /// </summary>
        private const string HostClass = "Framework::CFrame";

        /// <summary>
        /// GetMessage fills this buffer. Sequential layout keeps the field order the native call
        /// expects, and the loop never reads the contents.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public UIntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX;
            public int ptY;
            public uint lPrivate;
        }

        /// <summary>
        /// Native code calls this for every keyboard event. A negative nCode means the event must
        /// be passed on without processing.
        /// </summary>
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Returns a positive value for a message, 0 for WM_QUIT and -1 on error.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool PostThreadMessage(uint idThread, uint msg, UIntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        /// <summary>
        /// The high bit of the result is set while the key is down at the moment of the call.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        // 挂起计数：SuspendHotkeys = true / AddSuspend 加一，= false / RemoveSuspend 减一（不低于 0）
        private static int _suspendCount;

        /// <summary>
        /// Receives command numbers. Post is called on the hook thread.
        /// </summary>
        private readonly CommandRouter _router;
        // The delegate handed to native code lives as long as this object.
        private readonly LowLevelKeyboardProc _proc;
        /// <summary>
        /// Set by the hook thread once the install attempt has finished, whether it worked or not.
        /// Start and Dispose both wait on it, so they read _hook and _threadId only after those
        /// have been written.
        /// </summary>
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);
        private Thread _thread;
        /// <summary>
        /// Target of PostThreadMessage in Dispose. It stays 0 until Run has started.
        /// </summary>
        private uint _threadId;
        private IntPtr _hook;
        /// <summary>
        /// Written by Dispose on the caller's thread and read by HookProc on the hook thread, hence
        /// volatile.
        /// </summary>
        private volatile bool _disposed;

        public KeyboardHook(CommandRouter router)
        {
            _router = router;
            // This one delegate instance is what Run passes to SetWindowsHookEx. Passing a fresh
            // conversion of HookProc there would leave native code as its only holder.
            _proc = HookProc;
        }

        /// <summary>模态对话框打开期间置位，输入的按键不被钩子截获。可跨线程、可重叠使用。</summary>
        public static bool SuspendHotkeys
        {
            // Any positive count means suspended. The setter adds or removes one rather than
            // assigning, so setting true twice and false once still leaves hotkeys suspended.
            get { return Volatile.Read(ref _suspendCount) > 0; }
            set { if (value) AddSuspend(); else RemoveSuspend(); }
        }

        public static void AddSuspend() { Interlocked.Increment(ref _suspendCount); }

        /// <summary>
        /// The compare-exchange loop decrements only while the count is above zero, and retries if
        /// another thread changed the count between the read and the exchange. An extra removal at
        /// 0 leaves 0 rather than -1, so the next AddSuspend suspends at once.
        /// </summary>
        public static void RemoveSuspend()
        {
            int cur;
            do
            {
                cur = Volatile.Read(ref _suspendCount);
                if (cur <= 0) return;
            }
            while (Interlocked.CompareExchange(ref _suspendCount, cur - 1, cur) != cur);
        }

        /// <summary>启动钩子线程并等待钩子装好；装不上时抛出。</summary>
        public void Start()
        {
            // A second call on a running instance returns without starting another thread.
            if (_thread != null) return;
            _thread = new Thread(Run);
            // A background thread does not keep the process alive if Dispose never runs.
            _thread.IsBackground = true;
            _thread.Name = "NoteMark.KeyboardHook";
            _thread.Start();
            // The wait is bounded. A zero hook afterwards, whether from a timeout or a failed
            // install, makes Start throw.
            _ready.Wait(5000);
            if (_hook == IntPtr.Zero) throw new InvalidOperationException("键盘钩子安装失败");
        }

        public void Dispose()
        {
            // Set first so HookProc stops acting on keys before the thread has ended.
            _disposed = true;
            var t = _thread;
            if (t == null) return;
            _thread = null;
            try
            {
                // Waiting on _ready guarantees _threadId has been written, or the install has
                // failed, before the quit message is addressed.
                _ready.Wait(5000);
                // WM_QUIT makes GetMessage return 0. That ends the loop in Run, whose finally
                // block removes the hook.
                if (_threadId != 0) PostThreadMessage(_threadId, WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
                t.Join(1000);
            }
            catch (Exception ex) { Log.Error(ex, "键盘钩子卸载失败"); }
        }

        private void Run()
        {
            try
            {
                // The id is recorded before the hook is installed, so it is valid as soon as
                // _ready is set.
                _threadId = GetCurrentThreadId();
                // Passing 0 as the thread id makes the hook cover every thread on the desktop. The
                // module handle is that of the process executable.
                _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
            }
            catch (Exception ex) { Log.Error(ex, "键盘钩子安装失败"); }
            finally { _ready.Set(); }
            // Without a hook the thread ends here, and Start throws.
            if (_hook == IntPtr.Zero) return;
            try
            {
                // Low-level hook callbacks run on this thread while it waits in GetMessage.
                MSG msg;
                // The loop body is empty because no window here needs dispatching. The loop stops
                // on WM_QUIT (0) or on an error (-1).
                while (GetMessage(out msg, IntPtr.Zero, 0, 0) > 0) { }
            }
            catch (Exception ex) { Log.Error(ex, "键盘钩子消息循环失败"); }
            finally
            {
                // Unhooked on the thread that installed the hook, however the loop ended.
                try { UnhookWindowsHookEx(_hook); } catch { }
                _hook = IntPtr.Zero;
            }
        }

        private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Negative codes, and every event after Dispose, go straight to the next hook.
            if (nCode >= 0 && !_disposed)
            {
                // wParam carries the message id. Going through ToInt64 works for both pointer
                // sizes.
                int msg = (int)wParam.ToInt64();
                // Only key-down messages are examined; key-ups always pass on. WM_SYSKEYDOWN
                // covers keys pressed while Alt is held.
                if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN)
                {
                    try
                    {
                        // vkCode is the first field of KBDLLHOOKSTRUCT.
                        if (OnKeyDown(Marshal.ReadInt32(lParam))) return (IntPtr)1;
                    }
                    catch (Exception ex) { Log.Error(ex, "键盘钩子处理失败"); }
                }
            }
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        /// <summary>按下一个键：是热键则投递命令；返回 true 表示吞掉（不交给 OneNote）。</summary>
        private bool OnKeyDown(int vk)
        {
            // Modifiers are read live rather than from the hook data. For Ctrl+Shift+3, ctrl and
            // shift are true and alt is false.
            bool ctrl = IsDown(VK_CONTROL), shift = IsDown(VK_SHIFT), alt = IsDown(VK_MENU);
            bool plain = !ctrl && !shift && !alt;
            bool ctrlOnly = ctrl && !shift && !alt;
            int cmd = 0;
            bool swallow = true;
            // Plain Enter posts one of two commands, chosen by LiveEnabled, and is never
            // swallowed.
            if (vk == VK_RETURN && plain)
            {
                // Enter 照常交给 OneNote（渲染的是光标上一行）
                cmd = CommandRouter.LiveEnabled ? CommandRouter.CmdEnter : CommandRouter.CmdEnterHint;
                swallow = false;
            }
            else if (vk == VK_RETURN && ctrlOnly) cmd = CommandRouter.CmdConvert;
            else if (vk == VK_F4 && plain) cmd = CommandRouter.CmdImport;
            else if (vk == VK_F5 && plain) cmd = CommandRouter.CmdRender;
            else if (vk == VK_F8 && plain) cmd = CommandRouter.CmdExport;
            else if (vk == VK_OEM_COMMA && ctrlOnly) cmd = CommandRouter.CmdShowSource;
            else if (vk == VK_OEM_5 && ctrlOnly) cmd = CommandRouter.CmdToggleLive;
            else if (vk == 'A' && ctrl && alt && !shift) cmd = CommandRouter.CmdToggleAiChat;
            else if (vk >= '1' && vk <= '8' && ctrl && shift && !alt) cmd = CommandRouter.CmdAi1 + (vk - '1');
            // A command value of 0 means no combination matched, and the key passes through.
            if (cmd == 0) return false;
            // Checked only after a match, so ordinary typing never looks up the foreground window.
            // When hotkeys are suspended or the host is not in front, nothing is posted and the
            // key passes through.
            if (SuspendHotkeys || !HostInFront()) return false;
            _router.Post(cmd);
            // Every matched hotkey except plain Enter is swallowed.
            return swallow;
        }

        private static bool IsDown(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        /// <summary>前台窗口是否为 OneNote 主窗口。</summary>
        private static bool HostInFront()
        {
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            // The 64-character buffer fits HostClass; a longer class name is cut short and cannot
            // equal it.
            var sb = new StringBuilder(64);
            // GetClassName returns 0 on failure, which counts as not in front.
            return GetClassName(fg, sb, sb.Capacity) > 0 && sb.ToString() == HostClass;
        }
    }
}
