/*
 * The car model the overlay draws: a car that drives after the pointer. Its velocity comes from
 * the pointer's movement in logical pixels, smoothed over a few reports; while it moves, the
 * heading turns toward the direction of travel at a bounded rate. FrameFor maps a heading to one
 * of the 32 sprite frames and the rotation left over; SheetFor picks the sprite sheet scale.
 */
namespace RoadsterCursor;

internal sealed class CarLogic
{
    private const int Frames = 32;
    private const double FrameDeg = 360.0 / Frames;
    /// <summary>
    /// Each sheet cell is this many pixels per sheet scale.
    /// </summary>
    private const int CellPx = 64;
    private const double TurnDegPerSec = 540;
    /// <summary>
    /// Logical pixels per second below which the car counts as standing.
    /// </summary>
    private const double MinSpeed = 40;
    /// <summary>
    /// Seconds: the fast average follows the pointer, the slow one remembers the recent speed, so
    /// fast well below slow means slowing down.
    /// </summary>
    private const double FastTau = 0.05, SlowTau = 0.3;
    private double _x, _y, _vx, _vy, _slow;
    private bool _placed;

    /// <summary>
    /// Degrees in [0, 360): 0 faces up, 90 right.
    /// </summary>
    public double Heading { get; private set; }
    public CarMode Mode { get; private set; } = CarMode.Thr;

    public void Step(int x, int y, double dt, double scale)
    {
        if (dt <= 0) return;
        // The first position only places the car; there is no movement to measure yet.
        if (!_placed) { _x = x; _y = y; _placed = true; return; }
        double fast = 1 - Math.Exp(-dt / FastTau), slow = 1 - Math.Exp(-dt / SlowTau);
        _vx += ((x - _x) / scale / dt - _vx) * fast;
        _vy += ((y - _y) / scale / dt - _vy) * fast;
        _x = x; _y = y;
        var speed = Math.Sqrt(_vx * _vx + _vy * _vy);
        _slow += (speed - _slow) * slow;
        var mode = _slow > MinSpeed && speed < _slow * 0.7 ? CarMode.Brake : CarMode.Thr;
        if (speed > MinSpeed)
        {
            // Screen y grows downward, so up is -y; diff is the shorter way round, in [-180, 180).
            var target = Math.Atan2(_vx, -_vy) * 180 / Math.PI;
            var diff = (target - Heading + 540) % 360 - 180;
            var max = TurnDegPerSec * dt;
            Heading = (Heading + Math.Max(-max, Math.Min(max, diff)) + 360) % 360;
            if (Math.Abs(diff) > 1) mode = diff > 0 ? CarMode.R : CarMode.L;
        }
        Mode = mode;
    }

    /// <summary>
    /// The nearest of the 32 frames, 11.25 degrees apart, and the rest of the heading within half
    /// a step, for the overlay to rotate by.
    /// </summary>
    public static void FrameFor(double heading, out int frame, out double resDeg)
    {
        var h = (heading % 360 + 360) % 360;
        var nearest = (int)Math.Round(h / FrameDeg);
        resDeg = h - nearest * FrameDeg;
        frame = nearest % Frames;
    }

    /// <summary>
    /// 1 while a 64 px cell still covers px, else the 2x sheet.
    /// </summary>
    public static int SheetFor(int px) => px <= CellPx ? 1 : 2;
}
