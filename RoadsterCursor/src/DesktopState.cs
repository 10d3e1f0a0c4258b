/*
 * Reads the live desktop for one poll: the foreground window's program and class, whether the
 * input desktop is the user's own, whether the foreground window fills its monitor and whether
 * the cursor is clipped. Rules decides from those values; this class only gathers them and keeps
 * the answer's first reason as one short word for the tray text.
 */
using System.Text;

namespace RoadsterCursor;

internal sealed class DesktopState
{
    /// <summary>
    /// The desktop and taskbar windows fill or touch the monitor without being a fullscreen program.
    /// </summary>
    private static readonly string[] ShellClasses = { "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd" };

    public bool ShellBand { get; private set; }
    /// <summary>
    /// Empty while the car is wanted, else the first reason against it.
    /// </summary>
    public string LastReason { get; private set; } = "";

    public bool Evaluate(Settings s)
    {
        var fg = Native.GetForegroundWindow();
        var exe = ExePath(fg);
        var cls = ClassName(fg);
        bool desktopOk = InputDesktopOk(), full = Fullscreen(fg, cls), clipped = Clipped();
        bool exception = Rules.IsException(exe, s.Exceptions);
        ShellBand = Rules.IsShellBand(exe, cls);
        bool want = Rules.WantCar(s.Enabled, desktopOk, full, clipped, exception);
        LastReason = want ? "" : !s.Enabled ? "off" : !desktopOk ? "locked" : full ? "fullscreen" : clipped ? "clipped" : "exception";
        return want;
    }

    private static string? ExePath(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        // PROCESS_QUERY_LIMITED_INFORMATION, which also opens elevated processes
        var h = Native.OpenProcess(0x1000, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return Native.QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally { Native.CloseHandle(h); }
    }

    private static string? ClassName(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        var sb = new StringBuilder(256);
        return Native.GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// False when the input desktop can't be opened or isn't Default: the lock screen, UAC's
    /// secure desktop or Winlogon.
    /// </summary>
    private static bool InputDesktopOk()
    {
        // DESKTOP_READOBJECTS
        var d = Native.OpenInputDesktop(0, false, 0x1);
        if (d == IntPtr.Zero) return false;
        try
        {
            var sb = new StringBuilder(64);
            // UOI_NAME; the size is in bytes
            return Native.GetUserObjectInformation(d, 2, sb, sb.Capacity * 2, out _)
                && sb.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { Native.CloseDesktop(d); }
    }

    private static bool Fullscreen(IntPtr hwnd, string? cls)
    {
        if (hwnd == IntPtr.Zero || ShellClasses.Contains(cls)) return false;
        var mi = new Native.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Native.MONITORINFO>() };
        // 2 = MONITOR_DEFAULTTONEAREST
        if (!Native.GetWindowRect(hwnd, out var r) || !Native.GetMonitorInfo(Native.MonitorFromWindow(hwnd, 2), ref mi)) return false;
        var m = mi.rcMonitor;
        return r.L <= m.L && r.T <= m.T && r.R >= m.R && r.B >= m.B;
    }

    private static bool Clipped()
    {
        if (!Native.GetClipCursor(out var clip)) return false;
        // SM_XVIRTUALSCREEN, SM_YVIRTUALSCREEN, SM_CXVIRTUALSCREEN, SM_CYVIRTUALSCREEN
        int x = Native.GetSystemMetrics(76), y = Native.GetSystemMetrics(77);
        return Rules.IsClipped(clip, new Rect(x, y, x + Native.GetSystemMetrics(78), y + Native.GetSystemMetrics(79)));
    }
}
