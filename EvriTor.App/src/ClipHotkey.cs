using System.Runtime.InteropServices;

namespace EvriTor.App;

/// <summary>
/// A system-wide hotkey on the main window, built in as Ctrl+Alt+C. WM_HOTKEY is seen through a
/// window subclass, and the handler gets the message's posted time (a 32-bit tick) so late
/// presses can be told apart. Dispose unregisters the keys and removes the subclass.
/// </summary>
internal sealed class ClipHotkey : IDisposable
{
    internal const uint Alt = 0x1, Control = 0x2, Shift = 0x4, Win = 0x8;
    private const uint NoRepeat = 0x4000;
    private const uint WmHotkey = 0x0312;
    private readonly IntPtr window;
    private readonly int id;
    private readonly Func<uint, Task<string>> pressed;
    // The delegate is kept in a field so the collector can't free it while Windows still calls it.
    private readonly SubclassProc proc;
    private readonly bool subclassed;

    public bool Registered { get; private set; }

    internal ClipHotkey(IntPtr window, Func<uint, Task<string>> pressed)
        : this(window, 1, Control | Alt, 'C', pressed) { }

    internal ClipHotkey(IntPtr window, int id, uint modifiers, uint key, Func<uint, Task<string>> pressed)
    {
        this.window = window;
        this.id = id;
        this.pressed = pressed;
        proc = OnMessage;
        subclassed = SetWindowSubclass(window, proc, (nuint)id, 0);
        Registered = subclassed && RegisterHotKey(window, id, modifiers | NoRepeat, key);
    }

    private IntPtr OnMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, nuint subclass, nuint data)
    {
        if (message != WmHotkey || wParam != id) return DefSubclassProc(hwnd, message, wParam, lParam);
        _ = pressed(unchecked((uint)GetMessageTime()));
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (Registered) UnregisterHotKey(window, id);
        Registered = false;
        if (subclassed) RemoveWindowSubclass(window, proc, (nuint)id);
    }

    private delegate IntPtr SubclassProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, nuint subclass, nuint data);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("user32.dll")] private static extern int GetMessageTime();
    [DllImport("comctl32.dll")] private static extern bool SetWindowSubclass(IntPtr window, SubclassProc proc, nuint id, nuint data);
    [DllImport("comctl32.dll")] private static extern bool RemoveWindowSubclass(IntPtr window, SubclassProc proc, nuint id);
    [DllImport("comctl32.dll")] private static extern IntPtr DefSubclassProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
}
