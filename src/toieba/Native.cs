using System.Runtime.InteropServices;

namespace Toieba;

/// <summary>
/// Thin Win32 helpers: the hotkey, the window frame, the foreground and the
/// screen's DPI.
/// </summary>
internal static class Native
{
    internal const int WM_HOTKEY = 0x0312;

    /// <summary>A tool window — stays off the taskbar and the Alt-Tab list — with
    /// the drop shadow.</summary>
    internal const int WS_EX_TOOLWINDOW = 0x00000080;
    internal const int CS_DROPSHADOW = 0x00020000;

    // RegisterHotKey's modifier bits.
    internal const uint MOD_ALT = 0x0001;
    internal const uint MOD_CONTROL = 0x0002;
    internal const uint MOD_SHIFT = 0x0004;
    internal const uint MOD_WIN = 0x0008;
    internal const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    internal static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, nint processId);

    /// <summary>
    /// Round the launcher's corners. DWM does the clipping, and its edge is
    /// anti-aliased.
    /// </summary>
    internal static void RoundCorners(nint hwnd) =>
        DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE,
            new[] { DWMWCP_ROUND }, 4);

    /// <summary>The window frame's color, and whether its text is light.
    /// BGR ints — the odd part of this API.</summary>
    internal static void SetFrame(nint hwnd, Color border, bool dark)
    {
        // Red goes in the low byte, as a COLORREF expects. For example, RGB (255, 128, 0) packs to
        // 0x000080FF.
        var b = border.R | (border.G << 8) | (border.B << 16);
        DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, new[] { b }, 4);
        // The dark-mode attribute takes a 4-byte BOOL, so the flag is passed as 0 or 1 in an int.
        var d = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, new[] { d }, 4);
    }

    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_WINDOW_CORNER_PREFERENCE = 33,
        DWMWA_BORDER_COLOR = 34, DWMWCP_ROUND = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, int[] value, int size);

    /// <summary>Bring a window to the front, hard.</summary>
    /// <remarks>
    /// <see cref="Form.Activate"/> is not enough: Windows will only hand the
    /// foreground to a process that already owns it, so a background app is
    /// silently refused and the window flickers instead. AttachThreadInput to
    /// the current foreground thread is the standard way round — it makes the
    /// two threads share input state, under which Windows lets us take focus.
    /// </remarks>
    internal static void BringToFront(nint hwnd)
    {
        // The return value alone isn't relied on; the foreground is read back to confirm the
        // switch happened.
        if (SetForegroundWindow(hwnd) && GetForegroundWindow() == hwnd)
            return;                       // the easy case worked

        var me = GetCurrentThreadId();
        var fgThread = GetWindowThreadProcessId(GetForegroundWindow(), 0);
        // Zero means there is no foreground window to join. If the foreground is already this
        // thread, there is nothing to attach to.
        if (fgThread == 0 || fgThread == me)
            return;

        AttachThreadInput(me, fgThread, true);
        BringWindowToTop(hwnd);
        SetForegroundWindow(hwnd);
        // Every attach is paired with a detach. Leaving it attached would keep the two threads
        // sharing input state after the switch.
        AttachThreadInput(me, fgThread, false);
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);

    // -- DPI ---------------------------------------------------------------

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(System.Drawing.Point pt, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>The logical-to-physical scale of the screen, e.g. 1.5 at 150%.</summary>
    /// <remarks>
    /// Falls back to 1 where the monitor's DPI can't be read.
    /// </remarks>
    internal static float ScaleOf(Screen screen)
    {
        try
        {
            // The screen's centre picks its monitor unambiguously. For example, Left 1920 and
            // Width 2560 give x = 3200.
            var pt = new System.Drawing.Point(
                screen.Bounds.Left + screen.Bounds.Width / 2,
                screen.Bounds.Top + screen.Bounds.Height / 2);
            // Type 0 is the effective DPI. Only the X value is used, and a zero DPI is treated as
            // unreadable.
            if (GetDpiForMonitor(MonitorFromPoint(pt, 2 /*MONITOR_DEFAULTTONEAREST*/), 0, out var dx, out _) == 0
                && dx > 0)
                return dx / 96f;                  // 96 DPI is 100%
        }
        catch (Exception) { }                     // no shcore on this target
        return 1f;
    }
}
