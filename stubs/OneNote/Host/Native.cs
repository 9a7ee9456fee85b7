// Stand-in for the part of Windows that sits between OneNote and the keyboard: the host's window
// is registered with the user32 stand-in (stubs/win32) as OneNote's main window, keys go through
// its low-level hook chain, and keys no hook swallowed come back here and reach the page.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OneNoteStub.Host
{
    internal static class Native
    {
        public const string MainWindowClass = "Framework::CFrame";
        private const int VkShift = 0xA0, VkControl = 0xA2, VkMenu = 0xA4;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void KeySink(int vk, int down);

        [DllImport("user32", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StubRegisterWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string className, int x, int y, int w, int h, int visible, int foreground);
        [DllImport("user32", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StubDeliverKey(int vk, int down);
        [DllImport("user32", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StubSetKeySink(KeySink sink);

        private static readonly KeySink Sink = OnKey;   // kept alive for the native side
        private static readonly object Lock = new object();
        private static bool _ctrl, _alt, _shift, _available, _registered;

        /// <summary>On the UI thread at start: register the window and take the keys no hook swallowed.</summary>
        public static void Init(Form window)
        {
            try { StubSetKeySink(Sink); _available = true; }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                _available = false;
                Program.Out("win32: stand-in not available (" + ex.GetType().Name + "), keys go straight to the page");
            }
            Register(window);
            if (_available) Program.Out("win32: main window registered (" + MainWindowClass + ")");
        }

        public static void Register(Form window)
        {
            if (!_available || !window.IsHandleCreated) return;
            var b = window.Bounds;
            StubRegisterWindow(window.Handle, MainWindowClass, b.X, b.Y, b.Width, b.Height, window.Visible ? 1 : 0, 1);
        }

        /// <summary>`key NAME`: modifiers down, key down and up, modifiers up. Returns whether the key was swallowed.</summary>
        public static bool Press(string spec)
        {
            string[] parts = spec.Split('+');
            var mods = new List<int>();
            for (int i = 0; i < parts.Length - 1; i++) mods.Add(ModifierVk(parts[i]));
            int vk = KeyVk(parts[parts.Length - 1]);
            foreach (int m in mods) Deliver(m, true);
            bool swallowed = Deliver(vk, true);
            Deliver(vk, false);
            for (int i = mods.Count - 1; i >= 0; i--) Deliver(mods[i], false);
            return swallowed;
        }

        private static bool Deliver(int vk, bool down)
        {
            if (_available) return StubDeliverKey(vk, down ? 1 : 0) != 0;
            OnKey(vk, down ? 1 : 0);
            return false;
        }

        /// <summary>A key that no hook swallowed (typed, or injected by keybd_event): it reaches the page.</summary>
        private static void OnKey(int vk, int down)
        {
            string name;
            lock (Lock)
            {
                switch (vk)
                {
                    case 0x10: case 0xA0: case 0xA1: _shift = down != 0; return;
                    case 0x11: case 0xA2: case 0xA3: _ctrl = down != 0; return;
                    case 0x12: case 0xA4: case 0xA5: _alt = down != 0; return;
                }
                if (down == 0) return;
                name = (_ctrl ? "Ctrl+" : "") + (_alt ? "Alt+" : "") + (_shift ? "Shift+" : "") + KeyName(vk);
            }
            try
            {
                bool used = Program.Store.PressKey(name);
                Program.Out("page: key " + name + (used ? "" : " (ignored)"));
            }
            catch (Exception ex) { Program.Out("page: key " + name + " failed: " + Program.Describe(ex)); }
            Program.Window?.RefreshPage();
        }

        private static int ModifierVk(string name)
        {
            switch (name.Trim().ToLowerInvariant())
            {
                case "ctrl": case "control": return VkControl;
                case "alt": return VkMenu;
                case "shift": return VkShift;
            }
            throw new ArgumentException("unknown modifier " + name);
        }

        private static int KeyVk(string name)
        {
            name = name.Trim();
            if (name.Length == 1 && char.IsDigit(name[0])) return name[0];
            if (name.Length == 1 && char.IsLetter(name[0])) return char.ToUpperInvariant(name[0]);
            Keys k;
            if (Enum.TryParse(name, true, out k) && (k & Keys.Modifiers) == 0) return (int)k;
            throw new ArgumentException("unknown key " + name);
        }

        private static string KeyName(int vk)
        {
            if (vk == 0x0D) return "Enter";
            if (vk >= '0' && vk <= '9' || vk >= 'A' && vk <= 'Z') return ((char)vk).ToString();
            return ((Keys)vk).ToString();
        }
    }
}
