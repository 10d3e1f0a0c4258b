/*
 * Runs one dedicated thread that creates a click-through, topmost layered popup and then loops: it
 * reads the pointer position and shape, steps the car model, draws a rotated sprite frame into a
 * DIB and pushes it with UpdateLayeredWindow, centred on the pointer. Other threads steer the loop
 * only through the public volatile fields: WantCar and CursorGuard.Applied gate all drawing,
 * ShellMode sends the image to CursorGuard.ShowCar instead of the window, RaiseNow forces a
 * topmost re-assert, and SizeMul scales the sprite. Every GDI object and the window are created
 * and freed on that thread. A fault in the loop restores the system cursor before anything is
 * freed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RoadsterCursor;

/// <summary>
/// Click-through layered window that draws the car on its own thread.
/// Render path: premultiplied ARGB bitmap, UpdateLayeredWindow.
/// </summary>
internal sealed class Overlay : IDisposable
{
    /// <summary>
    /// Created in Start and joined in Stop; null until Start runs, which Stop tolerates.
    /// </summary>
    private Thread? _thread;
    /// <summary>
    /// Checked once per loop pass, so after Stop clears it the loop ends within one sleep (at most
    /// 40 ms), well inside Stop's one-second join.
    /// </summary>
    private volatile bool _run;

    /// <summary>
    /// Logical size before DPI scale and SizeMul; at scale 1.5 and SizeMul 2 the sprite becomes 168
    /// px.
    /// </summary>
    public const int BaseLogicalPx = 56;

    /// <summary>
    /// Volatile so that writes from other threads reach the loop without locks.
    /// </summary>
    public volatile bool WantCar;
    public volatile bool ShellMode;
    public volatile bool RaiseNow;
    public volatile float SizeMul = 1f;

    /// <summary>
    /// Held in a field so the delegate stays reachable while the native window class points at it;
    /// a collected delegate would fault on the next window message.
    /// </summary>
    private Native.WndProc? _proc;
    /// <summary>
    /// _bits is the DIB's pixel memory: _canvas draws into it, UpdateLayeredWindow reads it through
    /// _memDc, and ShowCar receives it directly.
    /// </summary>
    private IntPtr _hwnd, _screenDc, _memDc, _dib, _oldBmp, _bits;
    private Bitmap? _canvas;
    private Graphics? _g;
    /// <summary>
    /// Side length of the square window and DIB, always the frame size plus 4.
    /// </summary>
    private int _win;
    private const int SwapIntervalMs = 40;
    /// <summary>
    /// One pre-scaled sheet per CarMode, indexed by (int)mode; each holds 8 columns by 4 rows of
    /// px-square frames, 32 in all.
    /// </summary>
    private readonly Bitmap?[] _scaled = new Bitmap?[4];
    private int _scaledPx;
    /// <summary>
    /// Both start at values no real frame has, so the first Render always draws.
    /// </summary>
    private int _lastFrame = -1, _lastRes = int.MinValue;

    // Whether the overlay window is on screen.
    private bool _visible, _timer;
    /// <summary>
    /// Entry i builds the resource name for _scaled[i], and Render picks _scaled[(int)mode], so
    /// this order must match the CarMode values.
    /// </summary>
    private static readonly string[] Names = ["thr", "L", "R", "brake"];
    private readonly CarLogic _car = new();
    private CarMode _lastMode;

    public void Start()
    {
        _run = true;
        // As a background thread it does not keep the process alive once the UI thread ends.
        _thread = new Thread(Loop) { IsBackground = true, Name = "RoadsterOverlay", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void Stop()
    {
        _run = false;
        // Exceptions from Join are swallowed so Stop and Dispose never throw.
        try { _thread?.Join(1000); } catch { }
    }

    public void Dispose() => Stop();

    private void Loop()
    {
        try
        {
            CreateWindow();
            Run();
        }
        catch (Exception ex)
        {
            // A dying overlay must leave the system free again, not hide the pointer forever
            Log.Force("overlay: " + ex);
            CursorGuard.RestoreSystem();
        }
        finally
        {
            // Runs on every exit path, so each timeBeginPeriod gets its matching timeEndPeriod.
            Timer(false);
            Free();
        }
    }

    private void CreateWindow()
    {
        // Only default processing; WS_EX_TRANSPARENT lets mouse input pass through to the windows
        // below.
        _proc = (h, m, w, l) => Native.DefWindowProc(h, m, w, l);
        var wc = new Native.WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<Native.WNDCLASSEX>(),
            lpfnWndProc = _proc,
            hInstance = Native.GetModuleHandle(IntPtr.Zero),
            lpszClassName = "RoadsterCursorOverlay"
        };
        Native.RegisterClassEx(ref wc);

        // Created at 1x1 at the origin; UpdateLayeredWindow later sets the real size and position
        // on every push.
        _hwnd = Native.CreateWindowEx(
            Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW |
            Native.WS_EX_NOACTIVATE | Native.WS_EX_TOPMOST,
            "RoadsterCursorOverlay", "RoadsterCursor",
            Native.WS_POPUP, 0, 0, 1, 1, IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
        if (_hwnd == IntPtr.Zero)
            throw new Exception("CreateWindowEx failed " + Marshal.GetLastWin32Error());

        // Kept for the window's lifetime and released in Free with ReleaseDC, since it came from
        // GetDC.
        _screenDc = Native.GetDC(IntPtr.Zero);
        _memDc = Native.CreateCompatibleDC(_screenDc);
    }

    private void EnsureCanvas(int framePx)
    {
        // A 56 px frame gives a 60 px window, and the sprite is drawn at its centre.
        var win = framePx + 4;                          // +2px safety per side
        // Rebuilt only when the size changes; otherwise the same DIB and Graphics are reused.
        if (win == _win && _canvas != null) return;
        _g?.Dispose();
        _canvas?.Dispose();
        // The old DIB must be deselected from _memDc first, because GDI does not delete an object
        // still selected into a DC.
        if (_dib != IntPtr.Zero)
        {
            Native.SelectObject(_memDc, _oldBmp);
            Native.DeleteObject(_dib);
        }
        // The negative height makes the rows top-down with a stride of win*4, the layout the
        // wrapping Bitmap below expects.
        var bi = new Native.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            biWidth = win, biHeight = -win, biPlanes = 1, biBitCount = 32
        };
        _dib = Native.CreateDIBSection(_screenDc, ref bi, 0, out _bits, IntPtr.Zero, 0);
        if (_dib == IntPtr.Zero || _bits == IntPtr.Zero)
            throw new Exception("CreateDIBSection failed " + Marshal.GetLastWin32Error());
        _oldBmp = Native.SelectObject(_memDc, _dib);
        // Bitmap wrapping the DIB bits, so drawing writes straight into them
        _canvas = new Bitmap(win, win, win * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, _bits);
        _g = Graphics.FromImage(_canvas);
        _g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        _g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        _g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        _g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        // Resetting _lastFrame forces the next Render to draw into the new, empty canvas.
        _win = win; _lastFrame = -1;
    }

    private void EnsureScaled(int px)
    {
        if (px == _scaledPx) return;
        // The source sheet size comes from CarLogic for this px and picks which embedded PNG set
        // is loaded.
        var sheet = CarLogic.SheetFor(px);
        var asm = typeof(Overlay).Assembly;
        for (int i = 0; i < 4; i++)
        {
            // The sheet size is baked into the file name
            var name = $"car_{Names[i]}@{sheet}x.png";
            using var s = asm.GetManifestResourceStream(name)
                          ?? throw new Exception("missing resource " + name);
            using var src = new Bitmap(s);
            _scaled[i]?.Dispose();
            // Scaled once here so Render only copies px-square cells; for px 56 each sheet is 448
            // by 224.
            var big = new Bitmap(px * 8, px * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var gg = Graphics.FromImage(big))
            {
                gg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gg.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gg.DrawImage(src, new Rectangle(0, 0, px * 8, px * 4));
            }
            _scaled[i] = big;
        }
        // New sheets invalidate the cached frame, so the next Render redraws.
        _scaledPx = px; _lastFrame = -1;
    }

    /// <summary>Draws the car into the canvas. False if nothing changed.</summary>
    private bool Render(int frame, CarMode mode, double resDeg, int px)
    {
        // Residual angle in quarter degrees, e.g. 12.37 becomes 49; smaller changes than that
        // cause no redraw.
        var res = (int)Math.Round(resDeg * 4);
        if (frame == _lastFrame && mode == _lastMode && res == _lastRes) return false;
        _lastFrame = frame; _lastMode = mode; _lastRes = res;

        // SourceCopy makes Clear write fully transparent zeros; SourceOver then blends the sprite
        // over them.
        _g!.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        _g.Clear(Color.Transparent);
        _g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

        var st = _g.Save();
        // The canvas is rotated about its centre, and the cell is drawn centred on that origin.
        _g.TranslateTransform(_win / 2f, _win / 2f);
        _g.RotateTransform((float)resDeg);
        // The source cell comes from the frame index: frame 13 is column 5, row 1, so x = 5*px and
        // y = px.
        _g.DrawImage(_scaled[(int)mode]!,
            new Rectangle(-px / 2, -px / 2, px, px),
            new Rectangle((frame % 8) * px, (frame / 8) * px, px, px),
            GraphicsUnit.Pixel);
        _g.Restore(st);

        // Both flushes finish all pending drawing in the DIB before UpdateLayeredWindow or ShowCar
        // reads _bits.
        _g.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);
        Native.GdiFlush();
        return true;
    }

    private void Timer(bool on)
    {
        if (on == _timer) return;
        // A 1 ms system timer resolution lets Sleep(3) return close to 3 ms instead of rounding up
        // to the default tick.
        if (on) Native.timeBeginPeriod(1); else Native.timeEndPeriod(1);
        _timer = on;
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        double lastTime = 0;
        // lastShowCar is the time of the last ShowCar call; -1000 lets the first call pass the 40
        // ms gate.
        long lastZ = 0, lastShowCar = -1000;
        long lastMove = 0;                              // any movement wakes us early
        Native.CURSORINFO ci = default;
        // X set to int.MinValue makes the first real position count as a move, so the scale gets
        // read.
        Native.POINT lastPt = new() { X = int.MinValue };
        double scale = 1;
        bool frameStale = false;
        // -1 means no foreign cursor shape is pending; otherwise it holds the time the shape first
        // appeared.
        long otherSince = -1;

        while (_run)
        {
            // Inbox first. A settings change or end-of-program must not wait on a frame.
            while (Native.PeekMessage(out var msg, IntPtr.Zero, 0, 0, Native.PM_REMOVE))
            {
                Native.TranslateMessage(ref msg);
                Native.DispatchMessage(ref msg);
            }

            // Timer exactly while visible. Hold otherwise.
            if (!WantCar || !CursorGuard.Applied)
            {
                // The window leaves the screen before the thread sleeps, and the timer resolution
                // goes back to normal.
                Hide(); Timer(false);
                Thread.Sleep(SwapIntervalMs);
                lastTime = clock.Elapsed.TotalSeconds;  // no integration while sleeping
                continue;
            }
            Timer(true);

            // Short sleeps while the mouse moved within the last second,
            // longer ones once it has been idle.
            long tMs = clock.ElapsedMilliseconds;
            // After 2 s without movement each pass sleeps 15 ms; within a second of a move it
            // sleeps 3 ms.
            Thread.Sleep(tMs - lastMove > 1000 ? 15 : 3);

            var t = clock.Elapsed.TotalSeconds;
            // dt covers sleep and work, so the car model moves in real time whatever the sleep
            // length.
            var dt = t - lastTime; lastTime = t;

            // ONE call gives shape+position atomically. No GetCursorInfo+GetCursorPos
            // pair that could describe two different shapes.
            ci.cbSize = Marshal.SizeOf<Native.CURSORINFO>();
            if (!Native.GetCursorInfo(ref ci))
            {
                // Secure desktop / lock / UAC. No cursor at all.
                if (!Native.GetCursorPos(out ci.pt)) { Hide(); Thread.Sleep(20); continue; }
                // The fallback position comes with the arrow handle, so IsArrow passes and the car
                // keeps drawing.
                ci.flags = Native.CURSOR_SHOWING;       // assume showing
                ci.hCursor = CursorGuard.ArrowHandle;
            }

            var moved = ci.pt.X != lastPt.X || ci.pt.Y != lastPt.Y;
            if (moved)
            {
                // DPI is read only on movement, since the pointer can only reach another monitor
                // by moving.
                scale = Native.DpiScaleAt(ci.pt);
                lastPt = ci.pt;
                lastMove = tMs;
            }

            _car.Step(ci.pt.X, ci.pt.Y, dt, scale);

            // The arrow and shapes that keep the car draw at once, any other
            // shape only within the grace period.
            var isArrow = CursorGuard.IsArrow(ci.hCursor);
            var keeps = CursorGuard.KeepsCar(ci.hCursor);
            // An I-beam appearing at 1000 ms sets otherSince to 1000; at 1100 otherMs is 100 and
            // the car stays, at 1160 it is 160 and the car hides.
            if (isArrow || keeps) otherSince = -1;
            else if (otherSince < 0) otherSince = tMs;
            // While the overlay is hidden otherMs is long.MaxValue, so a foreign shape can keep
            // the car visible but never bring it back.
            var otherMs = otherSince < 0 || !_visible ? long.MaxValue : tMs - otherSince;

            // wantCar is passed as true because the WantCar gate above has already passed.
            if (!Rules.DrawCar(true, (ci.flags & Native.CURSOR_SHOWING) != 0, isArrow, keeps, otherMs))
            { Hide(); continue; }

            // The sprite never drops below 16 px; scale 1.25 with SizeMul 1 gives 70.
            var px = Math.Max(16, (int)Math.Round(BaseLogicalPx * scale * SizeMul));
            EnsureScaled(px);
            EnsureCanvas(px);
            CarLogic.FrameFor(_car.Heading, out int frame, out double resDeg);

            // Shell mode shows the car as the system cursor instead of the overlay.
            if (ShellMode)
            {
                Hide();
                // Rendered without residual rotation, so only the frame index shows the heading; a
                // car cursor that is not applied also marks the frame stale.
                if (Render(frame, _car.Mode, 0, px) || !CursorGuard.CarApplied)
                { frameStale = true; lastMove = tMs; }
                // The car cursor is replaced at most once every 40 ms, however often the frame
                // changes.
                if (frameStale && tMs - lastShowCar >= SwapIntervalMs)
                { CursorGuard.ShowCar(_bits, _win); lastShowCar = tMs; frameStale = false; }
                continue;
            }
            // Coming from shell mode the car cursor is taken out again and the frame redrawn.
            if (CursorGuard.CarApplied)
            {
                CursorGuard.HideArrow();
                // Forces a redraw, because the canvas still holds the unrotated shell-mode frame.
                _lastFrame = -1;
            }
            var changed = Render(frame, _car.Mode, resDeg, px);
            if (changed) lastMove = tMs;
            // UpdateLayeredWindow both moves and repaints, so it is skipped when the pointer is
            // still, the frame is unchanged and the window is already showing.
            if (moved || changed || !_visible)
            {
                // The pointer position is the window centre, where the sprite is drawn.
                var dst = new Native.POINT { X = ci.pt.X - _win / 2, Y = ci.pt.Y - _win / 2 };
                var size = new Native.SIZE { cx = _win, cy = _win };
                var src = new Native.POINT();
                // Constant alpha 255 with AC_SRC_ALPHA means only the DIB's per-pixel
                // premultiplied alpha shapes the car.
                var blend = new Native.BLENDFUNCTION { Op = Native.AC_SRC_OVER, Flags = 0, Alpha = 255, Format = Native.AC_SRC_ALPHA };
                Native.UpdateLayeredWindow(_hwnd, _screenDc, ref dst, ref size, _memDc, ref src, 0, ref blend, Native.ULW_ALPHA);
            }
            // Topmost is re-asserted at most every 500 ms. It otherwise competes
            // with the programs themselves.
            if (!_visible || RaiseNow || tMs - lastZ > 500)
            {
                if (!_visible)
                {
                    // Shown separately, not with SWP_SHOWWINDOW in the Z-order call.
                    Native.ShowWindow(_hwnd, Native.SW_SHOWNOACTIVATE);
                }
                // NOMOVE and NOSIZE keep the position and size that UpdateLayeredWindow set; only
                // the Z-order changes.
                Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOSENDCHANGING);
                // RaiseNow is cleared only after the raise has been done.
                _visible = true; RaiseNow = false;
                lastZ = tMs;
            }
        }
    }

    private void Hide()
    {
        if (!_visible) return;
        // Hides without touching Z-order, size or position; the next show re-asserts topmost
        // anyway.
        Native.SetWindowPos(_hwnd, IntPtr.Zero, 0, 0, 0, 0,
            Native.SWP_HIDEWINDOW | Native.SWP_NOMOVE | Native.SWP_NOSIZE |
            Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_NOSENDCHANGING);
        _visible = false;
    }

    private void Free()
    {
        try
        {
            _g?.Dispose();
            _canvas?.Dispose();
            foreach (var b in _scaled) b?.Dispose();
        }
        catch { }
        // The DIB is deselected before deletion, and each DC is freed the way it was obtained:
        // DeleteDC for the created one, ReleaseDC for GetDC.
        if (_dib != IntPtr.Zero) { Native.SelectObject(_memDc, _oldBmp); Native.DeleteObject(_dib); }
        if (_memDc != IntPtr.Zero) Native.DeleteDC(_memDc);
        if (_screenDc != IntPtr.Zero) Native.ReleaseDC(IntPtr.Zero, _screenDc);
        // Destroyed on the thread that created it, as Win32 requires for DestroyWindow.
        if (_hwnd != IntPtr.Zero) Native.DestroyWindow(_hwnd);
    }
}
