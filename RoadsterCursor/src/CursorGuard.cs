/*
 * Swaps the system cursors. HideArrow sets the arrow and the shapes that keep the car to a blank
 * cursor while the overlay draws; ShowCar sets the arrow to the car frame itself in the shell
 * band; RestoreSystem reloads the user's cursors. One lock orders the calls of the UI and overlay
 * threads, and RestoreSystem is safe from any thread at any time, even before Init.
 */
namespace RoadsterCursor;

internal static class CursorGuard
{
    // OCR_ and IDC_ share these numbers: normal arrow, hand, app-starting.
    private const int Arrow = 32512, Hand = 32649, AppStarting = 32650;
    /// <summary>
    /// The arrow first: ShowCar replaces only that one, the others stay blank.
    /// </summary>
    private static readonly int[] Blanked = { Arrow, Hand, AppStarting };
    private static readonly object Gate = new();
    private static IntPtr _hand, _appStarting, _blank;

    public static IntPtr ArrowHandle { get; private set; }
    /// <summary>
    /// Written under the lock, read without it by the overlay thread.
    /// </summary>
    public static volatile bool Applied, CarApplied;

    public static void Init()
    {
        ArrowHandle = Native.LoadCursor(IntPtr.Zero, new IntPtr(Arrow));
        _hand = Native.LoadCursor(IntPtr.Zero, new IntPtr(Hand));
        _appStarting = Native.LoadCursor(IntPtr.Zero, new IntPtr(AppStarting));
        // A 32 px cursor whose AND mask keeps the screen and whose XOR mask changes nothing.
        var and = new byte[128];
        for (int i = 0; i < and.Length; i++) and[i] = 0xFF;
        _blank = Native.CreateCursor(IntPtr.Zero, 0, 0, 32, 32, and, new byte[128]);
    }

    public static bool IsArrow(IntPtr h) => h != IntPtr.Zero && h == ArrowHandle;
    public static bool KeepsCar(IntPtr h) => h != IntPtr.Zero && (h == _hand || h == _appStarting);

    public static void HideArrow()
    {
        lock (Gate)
        {
            // SetSystemCursor takes over and destroys the handle it gets, so each shape gets a copy.
            foreach (var id in Blanked) Native.SetSystemCursor(Native.CopyIcon(_blank), (uint)id);
            Applied = true; CarApplied = false;
        }
    }

    /// <summary>
    /// bits is a win x win premultiplied 32-bit top-down image; the hot spot is its centre, where
    /// the pointer is. Does nothing once RestoreSystem has run, so a late frame cannot bring the car back.
    /// </summary>
    public static void ShowCar(IntPtr bits, int win)
    {
        lock (Gate)
        {
            if (!Applied) return;
            var ii = new Native.ICONINFO
            {
                xHotspot = win / 2, yHotspot = win / 2,
                hbmMask = Native.CreateBitmap(win, win, 1, 1, IntPtr.Zero),
                hbmColor = Native.CreateBitmap(win, win, 1, 32, bits)
            };
            var car = Native.CreateIconIndirect(ref ii);
            Native.DeleteObject(ii.hbmMask);
            Native.DeleteObject(ii.hbmColor);
            if (car != IntPtr.Zero && Native.SetSystemCursor(car, Arrow)) CarApplied = true;
        }
    }

    public static void RestoreSystem()
    {
        lock (Gate)
        {
            Native.SystemParametersInfo(Native.SPI_SETCURSORS, 0, IntPtr.Zero, 0);
            Applied = false; CarApplied = false;
        }
    }
}
