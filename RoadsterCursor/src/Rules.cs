/*
 * Holds the pure predicates that decide whether the car may appear at all and whether a given
 * cursor shape still allows it, plus how program names are normalized for comparison. All inputs
 * are plain values, so each case can be checked without a live desktop.
 */
using System.Collections.Generic;
using System.Linq;

namespace RoadsterCursor;

// The decisions at the risky boundaries.
public struct Rect
{
    public int L, T, R, B;
    public Rect(int l, int t, int r, int b) { L = l; T = t; R = r; B = b; }
    public int W => R - L;
    public int H => B - T;
}

/// <summary>
/// The decisions that can make the overlay dangerous when implemented carelessly,
/// kept pure and free of live Windows calls.
/// </summary>
public static class Rules
{
    // Exe names, not window classes. One name possibly belonging to several classes.
    private static readonly string[] ShellBandExes = { "startmenuexperiencehost", "searchhost", "searchapp", "searchui", "shellexperiencehost", "textinputhost", "lockapp" };
    /// <summary>
    /// Matched exactly and case-sensitively by Contains, unlike the exe names, which go through
    /// Norm.
    /// </summary>
    private static readonly string[] ShellBandClasses = { "XamlExplorerHostIslandWindow", "MultitaskingViewFrame", "TaskSwitcherWnd", "ForegroundStaging", "Windows.UI.Core.CoreWindow" };

    /// <summary>
    /// DrawCar allows a foreign cursor shape for under this many milliseconds: at 149 the car
    /// draws, at 150 it hides.
    /// </summary>
    public const int OtherCursorGraceMs = 150;

    /// <param name="otherMs">
    /// How long the current cursor has shown a shape that is neither the arrow
    /// nor one that keeps the car.
    /// </param>
    public static bool DrawCar(bool wantCar, bool cursorShowing, bool isArrow, bool keepsCar = false, long otherMs = long.MaxValue)
        => wantCar && cursorShowing && (isArrow || keepsCar || otherMs < OtherCursorGraceMs);

    /// <summary>
    /// The exe match comes first, so C:\Windows\SearchHost.exe normalizes to searchhost and is true
    /// whatever the class.
    /// </summary>
    public static bool IsShellBand(string? exe, string? cls)
    {
        if (!string.IsNullOrEmpty(exe) &&
            ShellBandExes.Contains(Norm(exe)))
            return true;
        if (string.IsNullOrEmpty(cls) ||
            !ShellBandClasses.Contains(cls))
            return false;
        // Chromium tooltips are CoreWindow too. Only Explorer's Start/search
        // process is treated as this taskbar band.
        return cls != "Windows.UI.Core.CoreWindow" ||
            (exe != null && Norm(exe) == "explorer");
    }

    /// <summary>
    /// The cursor counts as clipped if any clip edge lies inside the virtual screen: with a virtual
    /// screen from -1920 to 1920, a clip starting at 0 is clipped.
    /// </summary>
    public static bool IsClipped(Rect clip, Rect virtualScreen)
        => clip.L > virtualScreen.L || clip.T > virtualScreen.T
        || clip.R < virtualScreen.R || clip.B < virtualScreen.B;

    public static bool IsException(string? exe, IEnumerable<string>? list)
    {
        // A blank name or a null list never matches.
        if (string.IsNullOrWhiteSpace(exe) || list == null) return false;
        var n = Norm(exe!);
        // Each entry is normalized on every call, so the list may hold full paths, quotes or mixed
        // case.
        return list.Any(e => Norm(e) == n);
    }

    public static string Norm(string exe)
    {
        // A quoted "C:/Apps/Foo.EXE" becomes C:\Apps\Foo.EXE, then Foo.EXE, then foo; a null
        // argument becomes an empty string.
        var s = (exe ?? "").Trim().Trim('"').Replace('/', '\\');
        var i = s.LastIndexOf('\\');
        if (i >= 0) s = s[(i + 1)..];
        s = s.ToLowerInvariant();
        // Checked after lower-casing, so .EXE and .exe are both cut off.
        if (s.EndsWith(".exe")) s = s[..^4];
        return s;
    }

    // No car in fullscreen, on a foreign input desktop, while the cursor is clipped
    // or while an excepted program is in front.
    public static bool WantCar(bool enabled, bool inputDesktopOk, bool fullscreen,
                               bool clipped, bool exception)
        => enabled && inputDesktopOk && !fullscreen && !clipped && !exception;

}
