/*
 * Checks the hotkey path without the add-in: a CommandRouter and a KeyboardHook are built
 * directly, and HostWindow is registered as OneNote's frame window, in front or behind. Press
 * sends key presses through StubDeliverKey and reports whether a hook swallowed them; Drain then
 * waits for any command the key posted. Dispose releases every suspend, stops the hook and the
 * router, and removes the window and sink.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using NoteMark.Addin;
using OneNoteStub;
using Xunit;

/// <summary>
/// Hotkeys: keys delivered through the user32 stand-in's low-level hook chain reach CommandRouter
/// through KeyboardHook. A worker round trip (InvokeOnWorker) after a key waits for the command
/// the key posted, if any.
/// </summary>
public class NativeTests : IDisposable
{
    private delegate void KeySink(int vk, int down);
    [DllImport("user32")] private static extern int StubRegisterWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string cls, int x, int y, int w, int h, int visible, int fg);
    [DllImport("user32")] private static extern int StubDeliverKey(int vk, int down);
    [DllImport("user32")] private static extern void StubSetKeySink(KeySink sink);

    private const int VkControl = 0xA2, VkReturn = 0x0D, VkF5 = 0x74, VkOem5 = 0xDC;
    /// <summary>
    /// A fixed handle value with no real window behind it; it only has to be the same in Host and
    /// in Dispose.
    /// </summary>
    private static readonly IntPtr HostWindow = (IntPtr)0x4E4D;
    private readonly PageStore _store = TestEnv.OpenSample();
    private readonly CommandRouter _router = new CommandRouter();
    private readonly KeyboardHook _hook;
    private KeySink _sink;

    public NativeTests()
    {
        _store.OpenPage(_store.ListPages()[0].Item2);
        // The router is started before the hook that posts to it.
        _router.Start();
        _hook = new KeyboardHook(_router);
        _hook.Start();
        // OneNote's frame is registered in front, so hotkeys apply unless a test moves it back.
        Host(true);
    }

    public void Dispose()
    {
        while (KeyboardHook.SuspendHotkeys) KeyboardHook.RemoveSuspend();
        _hook.Dispose();
        _router.Stop();
        StubSetKeySink(null);
        StubRegisterWindow(HostWindow, null, 0, 0, 0, 0, 0, 0);
    }

    private static void Host(bool foreground) { StubRegisterWindow(HostWindow, "Framework::CFrame", 0, 0, 800, 600, 1, foreground ? 1 : 0); }

    private static bool Press(int vk, bool ctrl = false)
    {
        if (ctrl) StubDeliverKey(VkControl, 1);
        bool swallowed = StubDeliverKey(vk, 1) != 0;
        StubDeliverKey(vk, 0);
        if (ctrl) StubDeliverKey(VkControl, 0);
        return swallowed;
    }

    private void Drain() { _router.InvokeOnWorker(w => 0, 10000); }

    [Fact]
    public void SuspendedHotkeysPassThroughUntilEverySuspendIsReleased()
    {
        bool before = CommandRouter.LiveEnabled;
        KeyboardHook.SuspendHotkeys = true;
        KeyboardHook.AddSuspend();
        // Setting the flag to false does not cancel the AddSuspend count, so the next key still
        // passes through.
        KeyboardHook.SuspendHotkeys = false;
        Assert.False(Press(VkOem5, ctrl: true));
        KeyboardHook.RemoveSuspend();
        KeyboardHook.RemoveSuspend();   // the count stays at zero
        // One add brings the count from zero to one; had the extra RemoveSuspend driven it to -1,
        // this add would give zero and the key would be swallowed.
        KeyboardHook.AddSuspend();
        Assert.False(Press(VkOem5, ctrl: true));
        Drain();
        // Live mode is unchanged, so Ctrl+\ never reached the router.
        Assert.Equal(before, CommandRouter.LiveEnabled);
    }

    [Fact]
    public void KeysPassThroughWhileAnotherWindowIsInFront()
    {
        bool before = CommandRouter.LiveEnabled;
        // With another window in front, the hook lets Ctrl+\ through without acting.
        Host(false);
        Assert.False(Press(VkOem5, ctrl: true));
        Drain();
        Assert.Equal(before, CommandRouter.LiveEnabled);
    }

    [Fact]
    public void F5RendersTheWholePage()
    {
        string changed = null;
        // The handler keeps the id of the last page the store reports as changed.
        _store.PageChanged += id => changed = id;
        Assert.True(Press(VkF5));
        Drain();
        Assert.Equal(_store.CurrentPage, changed);
        // After F5 the heading's source text is gone from the page.
        Assert.DoesNotContain("# 标题", _store.PageLines());
    }
}
