/*
 * Picks one of four modes from the arguments: watchdog, one-shot cursor restore, signalling a
 * running instance to exit, or the normal tray run. The normal run holds a named mutex so only one
 * instance draws, restores the system cursor first, and hooks every exit path it can catch to
 * restore it again. It then starts a watchdog copy of itself that waits on this process ID and
 * runs TrayApp until it closes or the named exit event is set.
 */
using Microsoft.Win32;

namespace RoadsterCursor;

public static class Program
{
    /// <summary>
    /// The Local\ prefix scopes both names to the current session, so sessions of other users do
    /// not collide.
    /// </summary>
    public const string ExitEventName = @"Local\RoadsterCursor_Exit";
    public const string MutexName = @"Local\RoadsterCursor_Single";

    [STAThread]
    public static int Main(string[] args)
    {
        // The form StartWatchdog launches, with this process's ID as the second argument.
        if (args.Length == 2 && args[0] == "--watchdog")
            return Watchdog(args[1]);

        if (args.Length == 1 && args[0] == "--restore")
        {
            CursorGuard.RestoreSystem();
            return 0;
        }

        if (args.Length == 1 && args[0] == "--exit")
        {
            try
            {
                // OpenExisting throws when no instance is running; the catch makes --exit a quiet
                // no-op then.
                using var e = EventWaitHandle.OpenExisting(ExitEventName);
                e.Set();
            }
            catch { }
            return 0;
        }

        // Owned from creation and held until Main returns, because the using disposes it at the
        // end.
        using var mutex = new Mutex(true, MutexName, out var first);
        // As a second instance: say goodbye, never draw a cursor
        if (!first) return 0;

        // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2, what SetHighDpiMode(PerMonitorV2) sets on .NET 8
        Native.SetProcessDpiAwarenessContext(new IntPtr(-4));
        // Restore after a previous crash, before painting anything
        CursorGuard.RestoreSystem();
        CursorGuard.Init();
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        { CursorGuard.RestoreSystem(); Log.Force("crash: " + e.ExceptionObject); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => CursorGuard.RestoreSystem();
        Application.ThreadException += (_, e) =>
        { CursorGuard.RestoreSystem(); Log.Force("ui: " + e.Exception); };
        // Routes UI-thread exceptions to the ThreadException handler above instead of ending the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Logoff, restart or user switch can end us without UnhandledException
        SystemEvents.SessionEnding += (_, _) => CursorGuard.RestoreSystem();
        SystemEvents.SessionSwitch += (_, _) => CursorGuard.RestoreSystem();

        StartWatchdog();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Manual reset so the signal stays set once raised.
        using var exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ExitEventName);
        var ctx = new TrayApp();
        // A WinForms sync context posts the exit to our own UI thread.
        // ExitThread cannot safely run on the ThreadPool wait callback.
        var sync = new WindowsFormsSynchronizationContext();
        // Infinite timeout, and the callback runs only once.
        ThreadPool.RegisterWaitForSingleObject(exitEvent, (_, _) =>
            sync.Post(_ => ctx.ExitThread(), null), null, -1, true);
        try { Application.Run(ctx); }
        finally { CursorGuard.RestoreSystem(); }
        return 0;
    }

    // Separate process on purpose. If this process is killed hard, no in-process
    // code still runs, so only a peer can put the system cursor back. Fire and forget.
    private static void StartWatchdog()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath)
            {
                UseShellExecute = false, CreateNoWindow = true,
                Arguments = "--watchdog " + System.Diagnostics.Process.GetCurrentProcess().Id
            });
        }
        catch (Exception ex) { Log.Write("watchdog: " + ex.Message); }
    }

    private static int Watchdog(string pid)
    {
        try
        {
            // A non-numeric ID skips the wait; a process already gone makes GetProcessById throw,
            // and both cases fall through to the restore at once.
            if (int.TryParse(pid, out int id))
                using (var p = System.Diagnostics.Process.GetProcessById(id))
                    p.WaitForExit();
        }
        catch { }
        CursorGuard.RestoreSystem();
        return 0;
    }
}
