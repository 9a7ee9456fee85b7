using System;
using System.Drawing;
using System.Windows.Forms;

namespace NoteMark.Util
{
    /// <summary>
    /// Shared WinForms styling: fixed Microsoft YaHei UI fonts and a brand-purple palette, plus
    /// DPI helpers and builders for headers, labels and buttons used by the add-in's dialogs.
    /// </summary>
    internal static class DialogKit
    {
        /// <summary>
        /// ChatBubbleUser repeats this colour as a separate literal, so changing Accent does not
        /// recolour the user chat bubble.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(0x77, 0x19, 0xAA);
        public static readonly Color AccentText = Color.FromArgb(0xE9, 0xD6, 0xF5);   // soft lavender on headers
        public static readonly Color BadgeBack = Color.FromArgb(0xF4, 0xEA, 0xF9);    // badge fill
        public static readonly Color FooterBack = Color.FromArgb(0xF7, 0xF6, 0xF8);
        public static readonly Color TextDark = Color.FromArgb(0x33, 0x33, 0x33);
        public static readonly Color TextGray = Color.FromArgb(0x76, 0x76, 0x76);

        /// <summary>
        /// These fonts are static and shared by every dialog and by the toast, so callers must
        /// never dispose them.
        /// </summary>
        public static readonly Font FontBase = new Font("Microsoft YaHei UI", 9f);
        public static readonly Font FontInput = new Font("Microsoft YaHei UI", 10.5f);
        public static readonly Font FontSmall = new Font("Microsoft YaHei UI", 8.25f);
        public static readonly Font FontBold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        public static readonly Font FontSection = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
        public static readonly Font FontTitle = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
        public static readonly Font FontVersion = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
        public static readonly Font FontChat = new Font("Microsoft YaHei UI", 10.5f);

        public static readonly Color ChatBubbleUser = Color.FromArgb(0x77, 0x19, 0xAA);                    // user turn fill
        public static readonly Color ChatBubbleBorder = Color.FromArgb(0xE1, 0xE1, 0xE8);                   // neutral assistant border
        public static readonly Color ChatNotice = Color.FromArgb(0x8A, 0x8A, 0x93);                          // muted lead text
        public static readonly Color ChatInputBack = Color.FromArgb(0xF6, 0xF6, 0xF9);                     // input card fill
        public static readonly Color ChatHoverBack = Color.FromArgb(0xEF, 0xEF, 0xF3);                     // hover fill

        /// <summary>
        /// Win32 edit-control message that sets a text box's grey placeholder text.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>Segoe MDL2 Assets when installed, else null so callers fall back to plain text.</summary>
        private static readonly object _probeGate = new object();
        private static Font _iconFont;
        /// <summary>
        /// The probed flag is set before the attempt, so a failed probe is never retried and null
        /// stays the answer for the life of the process.
        /// </summary>
        private static bool _iconProbed;

        public static Font IconFont
        {
            get
            {
                // The unlocked read skips the lock once probing is done; the second check inside
                // the lock stops two threads from both creating the font.
                if (!_iconProbed)
                {
                    lock (_probeGate)
                    {
                        // GDI+ quietly substitutes another family when the name is not installed,
                        // so the created font's Name is compared to spot that case and the
                        // substitute is disposed.
                        if (!_iconProbed) { _iconProbed = true; try { var f = new Font("Segoe MDL2 Assets", 9.5f); if (string.Equals(f.Name, "Segoe MDL2 Assets", StringComparison.OrdinalIgnoreCase)) _iconFont = f; else f.Dispose(); } catch { } }
                    }
                }
                return _iconFont;
            }
        }

        /// <summary>Embedded brand icon, loaded once from the manifest resource.</summary>
        private static Icon _brandIcon;
        private static bool _brandProbed;

        public static Icon BrandIcon
        {
            get
            {
                if (!_brandProbed)
                {
                    lock (_probeGate)
                    {
                        // A missing resource gives a null stream, and BrandIcon then stays null
                        // for good because the probed flag is already set.
                        if (!_brandProbed) { _brandProbed = true; try { using (var stream = typeof(DialogKit).Assembly.GetManifestResourceStream("NoteMark.Resources.NoteMark.ico")) { if (stream != null) _brandIcon = new Icon(stream); } } catch { } }
                    }
                }
                return _brandIcon;
            }
        }

        /// <summary>Pre-measure the shared fonts and decode the icons so the first dialog paints without the cold GDI cost.</summary>
        public static void WarmUp()
        {
            try
            {
                Font[] fonts = { FontBase, FontInput, FontSmall, FontBold, FontSection, FontTitle, FontVersion };
                using (var bmp = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(bmp))
                {
                    foreach (var f in fonts)
                    {
                        if (f == null) continue;
                        // Measuring through both TextRenderer (GDI) and Graphics (GDI+) primes
                        // each path's handling of the font.
                        TextRenderer.MeasureText("预热", f, new Size(240, 48));
                        g.MeasureString("预热", f);
                    }
                }
                var icon = IconFont;
                if (icon != null) TextRenderer.MeasureText("\uE74D", icon, new Size(48, 32));
                var brand = BrandIcon;
                // ToBitmap forces a frame decode; the bitmap itself is thrown away at once.
                if (brand != null) using (var warm = brand.ToBitmap()) { /* decode the icon frames ahead of the first dialog */ }
            }
            catch { /* warmup is best-effort */ }
        }

        /// <summary>Convert logical (96 dpi) units to device pixels for the owner's DPI.</summary>
        public static int Px(Control owner, int logical) { return (int)Math.Round(logical * Dpi(owner) / 96.0); }

        /// <summary>Set a text box's grey placeholder text; needs a created handle.</summary>
        public static void SetCueBanner(TextBox box, string text)
        {
            // The cue message goes to the native edit control, so calls made before the handle
            // exists do nothing; call from HandleCreated or later.
            if (box == null || !box.IsHandleCreated) return;
            // A wParam of 1 keeps the cue visible while the box has focus.
            try { SendMessage(box.Handle, EM_SETCUEBANNER, new IntPtr(1), text ?? ""); } catch { }
        }

        /// <summary>The icon glyph when the icon font is available, else the fallback text.</summary>
        public static string Glyph(string icon, string fallback)
        {
            // The choice follows the one-time probe, so a host without the icon font always gets
            // the fallback text.
            return IconFont != null ? icon : fallback;
        }

        /// <summary>Per-window DPI cache: an entry is trusted for DpiCacheMs, and its last value is the
        /// fallback when the DPI query fails.</summary>
        private sealed class DpiEntry { public int Dpi; public DateTime At; }
        /// <summary>
        /// Keyed by raw window handle. Windows can reuse a destroyed handle, so without ForgetDpi a
        /// new window could read a stale entry, and after a failed query could use it indefinitely.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<IntPtr, DpiEntry> DpiCache =
            new System.Collections.Generic.Dictionary<IntPtr, DpiEntry>();

        /// <summary>Drop a window's cached DPI (e.g. when its handle is destroyed).</summary>
        public static void ForgetDpi(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            lock (DpiCache) { DpiCache.Remove(handle); }
        }

        /// <summary>
        /// Repeated Px calls within one layout pass hit the cache, while a move to another monitor
        /// is picked up within a quarter second.
        /// </summary>
        private const int DpiCacheMs = 250;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);
        private static readonly IntPtr DpiAwarenessPerMonitorV2 = new IntPtr(-4);   // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        /// <summary>Mark the current thread per-monitor-v2 DPI aware; ignored on hosts without the API.</summary>
        public static void EnablePerMonitorDpi() { try { SetThreadDpiAwarenessContext(DpiAwarenessPerMonitorV2); } catch (EntryPointNotFoundException) { } catch { /* pre-1607 host */ } }

        /// <summary>Explicit DPI per control (or its top-level control), taking precedence over the
        /// window query. Callers clear it when the control goes away.</summary>
        private static readonly System.Collections.Generic.Dictionary<Control, int> DpiHint =
            new System.Collections.Generic.Dictionary<Control, int>();

        /// <summary>
        /// Non-positive values are ignored, so a hint is removed only through ClearDpiHint. The
        /// dictionary keeps each hinted control referenced until it is cleared.
        /// </summary>
        public static void SetDpiHint(Control owner, int dpi)
        {
            if (owner == null || dpi <= 0) return;
            lock (DpiHint) { DpiHint[owner] = dpi; }
        }

        public static void ClearDpiHint(Control owner) { if (owner == null) return; lock (DpiHint) { DpiHint.Remove(owner); } }

        /// <summary>Query a window's DPI (GetDpiForWindow). Returns 0 on hosts without the API or on an invalid handle.</summary>
        public static int DpiOfWindow(IntPtr hwnd) { if (hwnd == IntPtr.Zero) return 0; try { return (int)GetDpiForWindow(hwnd); } catch (EntryPointNotFoundException) { return 0; } catch { return 0; } }

        /// <summary>
        /// Resolution order: hint on the control, hint on its top-level control, a cache entry
        /// younger than DpiCacheMs, a fresh GetDpiForWindow, the last cached value, DeviceDpi, and
        /// finally 96.
        /// </summary>
        public static int Dpi(Control owner)
        {
            Control c;
            if (owner != null)
            {
                lock (DpiHint)
                {
                    int hint; if (DpiHint.TryGetValue(owner, out hint) && hint > 0) return hint;
                    // A hint on the top-level control also applies to its children.
                    var top = owner.TopLevelControl; if (top != null && DpiHint.TryGetValue(top, out var ctxHint) && ctxHint > 0) return ctxHint;
                }
            }
            // DPI is read from the top-level window; a control not yet parented uses its own
            // handle.
            c = owner == null ? null : (owner.TopLevelControl ?? owner);
            if (c != null && c.IsHandleCreated)
            {
                // The cache lock covers only the read and the write, never the native call.
                var hwnd = c.Handle; DpiEntry e; lock (DpiCache) DpiCache.TryGetValue(hwnd, out e);
                // For example, an entry written 100 ms ago is returned as is; at 300 ms the window
                // is queried again.
                if (e != null && (DateTime.UtcNow - e.At).TotalMilliseconds < DpiCacheMs) return e.Dpi;
                // A result of 0 means the query failed; it is not cached, so an earlier entry, if
                // any, is used as the fallback.
                try { var d = GetDpiForWindow(hwnd); if (d > 0) { lock (DpiCache) DpiCache[hwnd] = new DpiEntry { Dpi = (int)d, At = DateTime.UtcNow }; return (int)d; } }
                catch (EntryPointNotFoundException) { /* pre-1607 host: fall through */ }
                catch { /* fall through */ }
                if (e != null) return e.Dpi;
            }
            // Reached with no owner, no handle yet, or a failed query with nothing cached. At 96,
            // Px returns the logical value unchanged.
            var dev = 0; try { if (c != null) dev = DeviceDpiOf(c); } catch (MissingMemberException) { /* Mono's Windows Forms has no DeviceDpi */ }
            return dev > 0 ? dev : 96;
        }

        private static int DeviceDpiOf(Control c) { return c.DeviceDpi; }

        /// <summary>Wrapped text height for a width, never below the font's line height.</summary>
        public static int TextHeight(string text, Font font, int widthPx)
        {
            // With no usable width nothing can wrap, so one line height is returned. The font must
            // be non-null on every path.
            if (widthPx <= 0) return font.Height;
            // NoPadding drops TextRenderer's side padding, so the full width is available for
            // text.
            var flags = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            // An unbounded height lets the text take as many lines as it needs; only the width
            // constrains it.
            var sz = TextRenderer.MeasureText(text, font, new Size(widthPx, int.MaxValue), flags);
            return Math.Max(sz.Height, font.Height);
        }

        public static Label WrappedLabel(string text, Font font, Color color, int widthPx, int heightPx)
        {
            // UseMnemonic false shows '&' literally instead of turning the next character into an
            // access key.
            return new Label { Text = text, AutoSize = false, Size = new Size(widthPx, heightPx), Font = font, ForeColor = color, UseMnemonic = false };
        }

        public static Label Badge(Control owner, string text, Font font, Color fore, Color back, int maxWidthPx)
        {
            // At 120 dpi, padH is round(12.5) = 12, because Math.Round rounds halves to even; padV
            // is round(6.25) = 6.
            int padH = Px(owner, 10), padV = Px(owner, 5);
            var l = new Label { Text = text, AutoSize = true, Padding = new Padding(padH, padV, padH, padV), BackColor = back, ForeColor = fore, Font = font, UseMnemonic = false };
            // The unconstrained preferred size is the single-line width, padding included.
            Size pref = l.GetPreferredSize(Size.Empty);
            int w = Math.Min(pref.Width, maxWidthPx);
            Size sized = l.GetPreferredSize(new Size(w, 0));   // height for the clamped width, so long text grows downwards
            // AutoSize is switched off so later layout keeps the clamped width instead of growing
            // back to one line.
            l.AutoSize = false; l.Size = new Size(w, sized.Height);
            return l;
        }

        /// <summary>Purple brand header with the product name and a subtitle.</summary>
        public static Panel Header(Control owner, int widthPx, string subtitle)
        {
            // At 144 dpi the header is 96 px tall, with the title at y = 12 and the subtitle at y
            // = 60.
            int h = Px(owner, 64), left = Px(owner, 20);
            return new Panel
            {
                Location = new Point(0, 0), Size = new Size(widthPx, h), BackColor = Accent,
                Controls =
                {
                    FixedLabel("NoteMark", FontTitle, Color.White, new Point(left, Px(owner, 8))),
                    FixedLabel(subtitle, FontBase, AccentText, new Point(left + Px(owner, 2), Px(owner, 40)))
                }
            };
        }

        private static Label FixedLabel(string text, Font font, Color color, Point location)
        {
            var l = new Label { Text = text, Font = font, ForeColor = color, AutoSize = false, UseMnemonic = false, Location = location };
            Size pref = l.GetPreferredSize(Size.Empty);
            l.Size = new Size(pref.Width + 2, pref.Height + 1);
            return l;
        }

        public static Label Section(Control owner, string text, int x, int y)
        {
            // x and y are placed as given, unscaled, so callers convert them with Px first.
            return new Label { Text = text, Location = new Point(x, y), AutoSize = true, Font = FontSection, ForeColor = TextDark };
        }

        public static Button GhostButton(string text, Size size)
        {
            return new Button
            {
                Text = text, Size = size, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Accent,
                Cursor = Cursors.Hand, Font = FontBase,
                FlatAppearance = { BorderColor = Accent, MouseOverBackColor = BadgeBack }
            };
        }

        public static Button PrimaryButton(string text, Size size)
        {
            return new Button
            {
                Text = text, Size = size, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
                Cursor = Cursors.Hand, Font = FontSection,
                FlatAppearance = { BorderColor = Accent, MouseOverBackColor = Color.FromArgb(0x8A, 0x2E, 0xBD) }
            };
        }

        /// <summary>Working area of the screen hosting the form's owner, or the form itself when it has none.</summary>
        public static Rectangle WorkingArea(Form form)
        {
            // Reading Handle creates the window handle if it does not exist yet.
            return Screen.FromHandle(form.Owner != null ? form.Owner.Handle : form.Handle).WorkingArea;
        }

        /// <summary>Shrink an over-tall fixed-layout form to the screen working area (less a 24px margin) and turn on AutoScroll so the bottom buttons stay reachable.</summary>
        public static void FitToScreen(Form form)
        {
            var area = WorkingArea(form);
            // For example, a 1040 px working area at 144 dpi allows a client height of 1040 − 36 =
            // 1004.
            int maxClientH = area.Height - Px(form, 24);
            // The second check stops a tiny working area from producing a zero or negative client
            // height.
            if (form.ClientSize.Height > maxClientH && maxClientH > 0)
            {
                // The width grows by a scrollbar width, so the scrollbar that AutoScroll adds does
                // not cover content or force horizontal scrolling.
                form.ClientSize = new Size(form.ClientSize.Width + SystemInformation.VerticalScrollBarWidth, maxClientH);
                form.AutoScroll = true;
            }
        }

        /// <summary>Turn on double buffering on the form itself.</summary>
        public static void EnableDoubleBuffer(Form form)
        {
            if (form == null) return;
            // DoubleBuffered is protected, so it can only be set from outside through reflection;
            // a failed lookup leaves painting unchanged.
            try { typeof(Form).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(form, true, null); }
            catch { /* best-effort */ }
        }

        /// <summary>Turn on double buffering on a single control.</summary>
        public static void EnableDoubleBuffer(Control control)
        {
            if (control == null) return;
            try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(control, true, null); }
            catch { /* fallback repaint remains */ }
        }

        /// <summary>Double-buffer the form and run the build action once, with layout suspended, when its handle is created.</summary>
        public static void BuildBeforeShow(Form form, Action build)
        {
            if (form == null || build == null) return;
            EnableDoubleBuffer(form);
            // HandleCreated fires again whenever the handle is recreated; this flag stops the
            // build from adding its controls a second time.
            bool built = false;
            form.HandleCreated += (s, e) =>
            {
                if (built) return; built = true;
                // With layout suspended, the many adds and resizes are laid out once, at
                // ResumeLayout.
                form.SuspendLayout();
                try { build(); } finally { form.ResumeLayout(); }
            };
        }

        /// <summary>ShowDialog centred on the owner, kept transparent until the first frame is fully painted so no half-drawn window shows.</summary>
        public static DialogResult ShowWhenReady(Form form, IWin32Window owner)
        {
            if (form == null) throw new ArgumentNullException(nameof(form));
            // The window is shown at zero opacity and stays invisible until the Shown handler
            // runs.
            form.Opacity = 0;
            form.StartPosition = FormStartPosition.CenterParent;
            // Creating the handle here fires HandleCreated, so any BuildBeforeShow action runs
            // before layout and before the window is shown.
            form.CreateControl();
            form.PerformLayout();
            EventHandler onShown = null;
            onShown = (s, e) =>
            {
                // The handler removes itself so it runs only on the first Shown.
                form.Shown -= onShown;
                // DoEvents drains pending paint and layout messages before the first visible
                // frame; it also processes any other queued input at this point.
                Application.DoEvents();
                form.Refresh();
                // Opacity is restored only after Refresh has painted the whole form.
                form.Opacity = 1;
                form.Invalidate(true);
                form.Update();
            };
            form.Shown += onShown;
            // The finally resets Opacity if ShowDialog ends before Shown, so a reused form is not
            // left invisible.
            try { return owner != null ? form.ShowDialog(owner) : form.ShowDialog(); }
            finally { form.Opacity = 1; }
        }
    }

    /// <summary>
    /// Uses the current foreground window as the owner of message boxes and dialogs, so they open
    /// in front of the host application; without a foreground window they are shown unowned.
    /// </summary>
    public static class ForegroundWindow
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>The foreground window as an IWin32Window, or null when there is none.</summary>
        public static IWin32Window Owner()
        {
            // Read fresh on each call; the foreground window can belong to any process, not only
            // the host.
            var h = GetForegroundWindow();
            // The wrapper holds only the handle, not the window's lifetime, so the window may
            // close before the box is shown.
            return h == IntPtr.Zero ? null : new HandleWindow(h);
        }

        /// <summary>MessageBox owned by the foreground window.</summary>
        public static DialogResult ShowBox(string text, string caption,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            var o = Owner();
            return o == null
                ? MessageBox.Show(text, caption, buttons, icon)
                : MessageBox.Show(o, text, caption, buttons, icon);
        }

        /// <summary>Modal form owned by the foreground window.</summary>
        public static DialogResult ShowDialog(Form dialog)
        {
            return DialogKit.ShowWhenReady(dialog, Owner());
        }

        /// <summary>File dialog owned by the foreground window.</summary>
        public static DialogResult ShowDialog(FileDialog dialog)
        {
            var o = Owner();
            return o == null ? dialog.ShowDialog() : dialog.ShowDialog(o);
        }

        /// <summary>
        /// Minimal IWin32Window, so a raw handle can serve as an owner for MessageBox and
        /// ShowDialog.
        /// </summary>
        private sealed class HandleWindow : IWin32Window
        {
            public IntPtr Handle { get; }
            public HandleWindow(IntPtr handle) { Handle = handle; }
        }
    }
}
