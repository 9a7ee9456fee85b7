/*
 * Keeps the chat pane glued to the outside of the OneNote main window. Follow, called from the
 * pane's timer, gets the host rectangle and state from HostRect, then Target turns that into the
 * pane rectangle. Target reuses a cached result while the host rectangle, logical width and side
 * are unchanged. DPI is not part of that cache key, so callers clear the cache with
 * InvalidateBounds.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NoteMark.Util;

namespace NoteMark.Ai.Chat
{
    /// <summary>窗格跟随宿主窗口的结果。</summary>
    internal enum PaneDockState
    {
        Ok,
        /// <summary>找不到 OneNote 主窗口，或它不可见。</summary>
        HostUnavailable,
        /// <summary>宿主最小化：窗格保持原位。</summary>
        HostMinimized
    }

    /// <summary>
    /// 找到 OneNote 主窗口（类名 Framework::CFrame），把对话窗格贴着宿主窗口外边放在左侧或右侧，
    /// 与宿主同高、宽度按 DPI 缩放；外侧放不下时压回屏幕工作区内。窗格计时器每 250 ms 调用一次。
    /// </summary>
    internal static class PaneDock
    {
        private const string HostClass = "Framework::CFrame";
        /// <summary>
        /// Logical width used when the configured width, once scaled, is non-positive or wider than
        /// the work area.
        /// </summary>
        internal const int FallbackWidth = 360;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        // 上次计算的结果：宿主矩形、宽度与停靠侧不变时直接复用；DPI 变化或拖动结束后由 InvalidateBounds 作废
        private static Rectangle _cacheHost;
        private static int _cacheWidth;
        private static string _cacheSide;
        private static Rectangle _cacheTarget;

        /// <summary>
        /// Matches on class name only, with no title, so the first top-level window of that class
        /// is used.
        /// </summary>
        public static IntPtr FindOneNoteWindow() { return FindWindow(HostClass, null); }

        public static bool IsHostAvailable()
        {
            IntPtr h = FindOneNoteWindow();
            return h != IntPtr.Zero && IsWindowVisible(h);
        }

        /// <summary>以宿主窗口句柄作为 Show 的 owner；句柄为空时返回 null（无 owner）。</summary>
        public static IWin32Window OwnerFor(IntPtr hwnd)
        {
            return hwnd == IntPtr.Zero ? null : new HandleWindow(hwnd);
        }

        /// <summary>
        /// Rectangle.Empty is the "no cache" marker that Target checks first.
        /// </summary>
        public static void InvalidateBounds() { _cacheTarget = Rectangle.Empty; }

        /// <summary>把窗格移到目标位置（与当前位置不同时）。</summary>
        public static PaneDockState Follow(Form pane, int widthLogical, string side)
        {
            Rectangle host;
            PaneDockState state = HostRect(out host);
            if (state != PaneDockState.Ok) return state;
            Rectangle target = Target(pane, host, widthLogical, side);
            // Bounds is assigned only on change, so repeated timer ticks don't move or repaint a
            // pane that is already in place.
            if (pane.Bounds != target) pane.Bounds = target;
            return PaneDockState.Ok;
        }

        /// <summary>窗格应处的位置；没有可用宿主时为 Rectangle.Empty。</summary>
        public static Rectangle ComputeBounds(Form pane, int widthLogical, string side)
        {
            Rectangle host;
            if (HostRect(out host) != PaneDockState.Ok) return Rectangle.Empty;
            return Target(pane, host, widthLogical, side);
        }

        private static PaneDockState HostRect(out Rectangle host)
        {
            host = Rectangle.Empty;
            IntPtr h = FindOneNoteWindow();
            // Visibility is checked before minimized, so a hidden window reports HostUnavailable
            // even when it is iconic. host stays Empty on any non-Ok result.
            if (h == IntPtr.Zero || !IsWindowVisible(h)) return PaneDockState.HostUnavailable;
            if (IsIconic(h)) return PaneDockState.HostMinimized;
            RECT r;
            if (!GetWindowRect(h, out r)) return PaneDockState.HostUnavailable;
            host = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            return PaneDockState.Ok;
        }

        private static Rectangle Target(Form pane, Rectangle host, int widthLogical, string side)
        {
            if (!_cacheTarget.IsEmpty && host == _cacheHost && widthLogical == _cacheWidth && side == _cacheSide)
                return _cacheTarget;
            // The work area of the monitor holding most of the host both limits the width and
            // bounds x.
            Rectangle wa = Screen.FromRectangle(host).WorkingArea;
            // Same width rule as the pane's fallback placement: 360 logical px when the configured
            // width is non-positive or wider than the work area.
            int w = DialogKit.Px(pane, widthLogical);
            if (w <= 0 || w > wa.Width) w = Math.Max(1, Math.Min(wa.Width, DialogKit.Px(pane, FallbackWidth)));
            // Any side other than "left" (in any case) places the pane on the right.
            bool left = string.Equals(side, "left", StringComparison.OrdinalIgnoreCase);
            int x = left ? host.Left - w : host.Right;
            // 宿主最大化或贴着屏幕边时外侧放不下：压回工作区内，盖住宿主边缘
            if (x < wa.Left) x = wa.Left;
            // For example, with a work area of 0–1920, a maximized host, side right and w 360: x
            // starts at 1920, and 1920+360 exceeds 1920, so x becomes 1560 and the pane overlaps
            // the host's right edge.
            if (x + w > wa.Right) x = wa.Right - w;
            _cacheHost = host;
            _cacheWidth = widthLogical;
            _cacheSide = side;
            // Top and height always copy the host; only x and width are computed.
            _cacheTarget = new Rectangle(x, host.Top, w, host.Height);
            return _cacheTarget;
        }

        /// <summary>
        /// Wraps a raw window handle as an IWin32Window so it can serve as the owner in Show.
        /// </summary>
        private sealed class HandleWindow : IWin32Window
        {
            public IntPtr Handle { get; }
            public HandleWindow(IntPtr handle) { Handle = handle; }
        }
    }
}
