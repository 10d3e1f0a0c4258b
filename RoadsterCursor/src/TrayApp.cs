/*
 * Runs a tray app that decides, on a 100 ms timer and on every foreground-window change, whether
 * the overlay pointer is wanted, then drives CursorGuard and Overlay from DesktopState's answer.
 * Settings load at start and reload when the settings file's write time changes; menu actions
 * edit, save and re-sync them. Startup keeps a per-user Run registry value. On exit the timer and
 * hook stop before the cursor is restored, so no late poll can hide it again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RoadsterCursor;

// Tray app. Only decides WHEN the overlay is wanted; Overlay follows the cursor,
// CursorGuard hides the real cursor only while the overlay is shown.
internal sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly Overlay _overlay = new();
    private readonly DesktopState _desk = new();
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 100 };
    /// <summary>
    /// Held in a field so the garbage collector cannot reclaim the delegate while native code still
    /// calls it.
    /// </summary>
    private readonly Native.WinEventProc _onForeground; // hoisted: must outlive the hook
    private readonly IntPtr _hook;
    private readonly ToolStripMenuItem _on, _startup;
    private readonly ToolStripMenuItem[] _sizes = new ToolStripMenuItem[3];
    private Settings _settings;
    private DateTime _stamp;
    /// <summary>
    /// Foreground events also call Poll, so the counter can reach 20 in less than two seconds.
    /// </summary>
    private int _tick;
    /// <summary>
    /// The first Poll runs before _tray exists, so it logs the reason but leaves the tray text at
    /// its default.
    /// </summary>
    private string _lastReason = "?";

    public TrayApp()
    {
        _settings = Settings.Load();
        Log.On = _settings.Log;
        _stamp = Stamp();
        _overlay.SizeMul = (float)_settings.Size;
        _overlay.Start(); // worker thread owns every GDI draw
        // Runs before the menu and icon are built, which is why Poll and Sync check _tray and _on
        // for null.
        Poll();

        var menu = new ContextMenuStrip();
        _on = new ToolStripMenuItem("Enabled", null, (_, _) => Toggle());
        var size = new ToolStripMenuItem("Cursor size");
        var labels = new[] { "1x", "1.5x", "2x" };
        for (int i = 0; i < 3; i++)
        {
            // Copied per iteration because the lambda would otherwise capture the shared loop
            // variable and see 3, indexing past Settings.Sizes.
            int idx = i;
            _sizes[i] = new ToolStripMenuItem(labels[i], null, (_, _) => SetSize(Settings.Sizes[idx]));
            size.DropDownItems.Add(_sizes[i]);
        }
        _startup = new ToolStripMenuItem("Start with Windows", null, (_, _) => { Startup.Set(!Startup.IsOn()); Sync(); });
        menu.Items.Add(_on);
        menu.Items.Add(size);
        menu.Items.Add(_startup);
        menu.Items.Add(new ToolStripMenuItem("Exceptions", null, (_, _) => OpenSettings()));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => ExitThread()));

        using var ico = typeof(TrayApp).Assembly.GetManifestResourceStream("app.ico")!;
        _tray = new NotifyIcon
        {
            Icon = new Icon(ico, SystemInformation.SmallIconSize),
            Text = "RoadsterCursor",
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Toggle(); };
        Sync();

        // Foreground changes trigger an immediate poll; the 10 Hz timer is the backstop.
        _onForeground = (_, _, _, _, _, _, _) => { _overlay.RaiseNow = true; Poll(); };
        _hook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _onForeground, 0, 0, 0);

        _poll.Tick += (_, _) => Poll();
        _poll.Start();
    }

    private static DateTime Stamp()
    {
        try { return File.GetLastWriteTimeUtc(Settings.FilePath); } catch { return DateTime.MinValue; }
    }

    private void Poll()
    {
        try
        {
            if (++_tick % 20 == 0) // cheap mtime check ~2s instead of FileSystemWatcher's event races
            {
                var st = Stamp();
                // Reapplies everything the constructor applied from settings, not just the
                // reloaded object.
                if (st != _stamp) { _stamp = st; _settings = Settings.Load(); Log.On = _settings.Log; _overlay.SizeMul = (float)_settings.Size; Sync(); }
            }
            bool want = _desk.Evaluate(_settings);
            _overlay.ShellMode = _desk.ShellBand; // icon rows: ring only under the pointer
            // Only a change of state calls CursorGuard, so hide and restore are not repeated every
            // tick.
            if (want && !CursorGuard.Applied) CursorGuard.HideArrow();
            else if (!want && CursorGuard.Applied) CursorGuard.RestoreSystem();
            _overlay.WantCar = want;

            if (_desk.LastReason != _lastReason)
            {
                _lastReason = _desk.LastReason;
                Log.Write($"want={want} reason='{_lastReason}' shell={_desk.ShellBand}");
                // An empty reason shows the plain name; a reason "x" shows "RoadsterCursor (x)".
                if (_tray != null) _tray.Text = _lastReason == "" ? "RoadsterCursor" : $"RoadsterCursor ({_lastReason})";
            }
        }
        catch (Exception ex)
        {
            Log.Force("poll: " + ex);
            CursorGuard.RestoreSystem(); // never leave the user cursor-less by an unhandled poll crash
        }
    }

    /// <summary>
    /// Polls at once so the cursor changes without waiting for the timer.
    /// </summary>
    private void Toggle() { _settings.Enabled = !_settings.Enabled; SaveSettings(); Sync(); Poll(); }
    private void SetSize(double v) { _settings.Size = v; _overlay.SizeMul = (float)v; SaveSettings(); Sync(); }
    /// <summary>
    /// Without updating the stamp, the next mtime check would see this save and reload the file
    /// needlessly.
    /// </summary>
    private void SaveSettings() { _settings.Save(); _stamp = Stamp(); } // re-arm our own detector after a menu save

    private void Sync()
    {
        if (_on == null) return;
        _on.Checked = _settings.Enabled;
        // Compared with a tolerance because these are doubles; a size matching no entry leaves all
        // three unchecked.
        for (int i = 0; i < 3; i++) _sizes[i].Checked = Math.Abs(Settings.Sizes[i] - _settings.Size) < 0.01;
        _startup.Checked = Startup.IsOn();
    }

    private void OpenSettings()
    {
        // Writes the current settings first so the editor opens an existing file.
        if (!File.Exists(Settings.FilePath)) _settings.Save();
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe"))
            {
                // Launches notepad by full path without the shell; the quotes keep a path with
                // spaces one argument.
                UseShellExecute = false,
                Arguments = "\"" + Settings.FilePath + "\""
            });
        }
        catch (Exception e) { Log.Write("notepad: " + e.Message); }
    }

    protected override void ExitThreadCore()
    {
        _poll.Stop();
        // Timer and hook stop first, so no Poll can call HideArrow after RestoreSystem below.
        if (_hook != IntPtr.Zero) Native.UnhookWinEvent(_hook);
        _overlay.WantCar = false;
        _overlay.Stop();
        CursorGuard.RestoreSystem();
        _tray.Visible = false;
        _tray.Dispose();
        base.ExitThreadCore();
    }
}

internal static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "RoadsterCursor";

    public static bool IsOn()
    {
        // On is true only when the value exists as a string; a missing key or any error reads as
        // off.
        try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue(Name) is string; }
        catch { return false; }
    }

    public static void Set(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // Quoted so the Run entry still works when the path contains spaces.
            if (on) k.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue(Name, false);
        }
        catch (Exception e) { Log.Write("startup: " + e.Message); }
    }
}

/// <summary>
/// Values are numbered explicitly, so reordering members keeps their numbers.
/// </summary>
public enum CarMode
{
    Thr = 0,
    L = 1,
    R = 2,
    Brake = 3,
}
