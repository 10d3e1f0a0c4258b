/*
 * What the tray app does, through TrayApp and Program as Main joins them, on the stand-in's
 * desktop: the pointer at 300,200 over an arrow, so a 56 px car shows in a 60 px window at 270,170.
 * Every TrayApp lives on one UI thread, as in the program: Mono's WinForms posts to the thread
 * that made the first control.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using RoadsterCursor;
using Xunit;

namespace RoadsterTests;

/// <summary>
/// The constructor sets the pointer at 300,200, and every test runs its TrayApp on the one shared
/// UI thread.
/// </summary>
public class TrayTests : Scratch
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// The queue is static so that every test's work reaches the same UI thread.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = new();

    static TrayTests()
    {
        // This loop runs for the life of the process and drains the queue in order. As a
        // background thread it does not keep the test run alive, and STA suits WinForms.
        var ui = new Thread(() => { foreach (var work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    /// <summary>
    /// An exception in the work is caught and handed to the task. Otherwise it would end the UI
    /// loop and hang every later test.
    /// </summary>
    private static Task OnUi(Action work)
    {
        var done = new TaskCompletionSource<bool>();
        UiWork.Add(() =>
        {
            try { work(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }

    /// <summary>
    /// Each test starts from this single desktop line, with no shape, foreground or clip.
    /// </summary>
    public TrayTests() => Desktop("cursor=300,200");

    /// <summary>
    /// This reads the private _tray field by reflection, and it throws if that field is renamed.
    /// </summary>
    private static NotifyIcon Tray(TrayApp app) => (NotifyIcon)typeof(TrayApp).GetField("_tray", Private)!.GetValue(app);

    /// <summary>One pass of the 100 ms timer, which only ticks inside a message loop.</summary>
    private static void Poll(TrayApp app) => typeof(TrayApp).GetMethod("Poll", Private)!.Invoke(app, null);

    /// <summary>
    /// The path is walked one menu level per text. Single throws if a level holds no item, or more
    /// than one, with that text.
    /// </summary>
    private static ToolStripMenuItem Menu(TrayApp app, params string[] path)
    {
        ToolStripItemCollection items = Tray(app).ContextMenuStrip.Items;
        ToolStripMenuItem? item = null;
        foreach (var text in path)
        {
            item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
            items = item.DropDownItems;
        }
        return item!;
    }

    /// <summary>Starts the tray app as Program.Main does, after CursorGuard.Init.</summary>
    private static TrayApp Start()
    {
        // Init comes before the constructor, in the same order Main uses.
        CursorGuard.Init();
        return new TrayApp();
    }

    /// <summary>
    /// The test thread blocks until the work ends on the UI thread. ExitThread in finally tears the
    /// app down even when an assertion fails, before the next test starts.
    /// </summary>
    private static void With(Action<TrayApp> test) => OnUi(() =>
    {
        var app = Start();
        try { test(app); }
        finally { app.ExitThread(); }
    }).GetAwaiter().GetResult();

    [Fact]
    public async Task MainRunsOneTrayInstanceUntilTheExitEvent()
    {
        int rc = -1;
        var run = OnUi(() => rc = Program.Main(new string[0]));
        WaitForCall("hook set");
        // The first call of the run is a restore, made before the hook is set.
        Assert.Equal("SystemParametersInfo cursors restored", Calls()[0]);

        var before = Calls().Length;
        // A second Main returns 0 at once, leaves the first running and restores nothing.
        Assert.Equal(0, Program.Main(new string[0]));
        Assert.False(run.IsCompleted);
        Assert.DoesNotContain(Calls().Skip(before), l => l.Contains("restored"));

        // --exit returns 0, and the first Main must then end within 5 s with 0, having removed the
        // hook and restored the cursors last.
        Assert.Equal(0, Program.Main(new[] { "--exit" }));
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
        Assert.Equal(0, rc);
        Assert.Contains(Calls().Skip(before), l => l.Contains("hook removed"));
        Assert.Equal("SystemParametersInfo cursors restored", Calls().Last());
    }

    [Fact]
    public void OverlayDrawsTheCarOnThePointerWhileTheArrowIsBlanked()
    {
        With(app =>
        {
            // The 56 px car with 2 px each side makes 60, and centred on 300,200 that places it at
            // 270,170.
            WaitForCall("layered window shown at 270,170 size 60x60");
            Assert.Contains(Calls(), l => l.Contains("system cursor 32512 blanked"));
            Assert.True(CursorGuard.Applied);
            // The centre pixel of the frame is the thr sheet's colour, BGRA.
            var bmp = File.ReadAllBytes(Path.Combine(Stand, "overlay.bmp"));
            // After the 54 byte header, pixel 30,30 of a 60 px wide 32-bit image sits at 54 + (30
            // × 60 + 30) × 4 = 7374.
            Assert.Equal(new byte[] { 60, 170, 40, 255 }, bmp.Skip(54 + (30 * 60 + 30) * 4).Take(4).ToArray());

            // The mark makes each wait see only calls made after the change. An ibeam hides the
            // overlay and a hand brings it back.
            var mark = Calls().Length;
            Desktop("cursor=300,200", "shape=ibeam");
            WaitForCall("layered window hidden", mark);
            mark = Calls().Length;
            Desktop("cursor=300,200", "shape=hand");
            WaitForCall("layered window shown", mark);
        });
    }

    [Fact]
    public void InTheShellBandTheCarBecomesTheSystemCursor()
    {
        With(app =>
        {
            WaitForCall("layered window shown");
            var mark = Calls().Length;
            Desktop("cursor=300,200", @"foreground=C:\Windows\SystemApps\StartMenuExperienceHost.exe");
            // Poll is called directly because the timer only ticks inside a message loop, which
            // With does not run.
            Poll(app);
            // The car becomes the arrow cursor at 60x60 with its hot spot at the centre, and the
            // overlay is hidden.
            WaitForCall("system cursor 32512 set to the car 60x60, hot spot 30,30", mark);
            Assert.Contains(Calls().Skip(mark), l => l.Contains("layered window hidden"));
            Assert.True(File.Exists(Path.Combine(Stand, "cursor.bmp")));
        });
    }

    [Fact]
    public void EnabledMenuTogglesSavesAndAppliesAtOnce()
    {
        With(app =>
        {
            Assert.True(CursorGuard.Applied);
            // The click turns the guard off before it returns, and saves and restores at the same
            // time.
            Menu(app, "Enabled").PerformClick();
            Assert.False(CursorGuard.Applied);
            Assert.False(Menu(app, "Enabled").Checked);
            Assert.Equal("RoadsterCursor (off)", Tray(app).Text);
            Assert.False(Settings.Load().Enabled);
            Assert.Contains("SystemParametersInfo cursors restored", Calls());
        });
    }

    [Fact]
    public void SizeMenuSavesAndRescalesTheCar()
    {
        With(app =>
        {
            // This waits for the first 1x window before changing the size.
            WaitForCall("size 60x60");
            Menu(app, "Cursor size", "2x").PerformClick();
            Assert.Equal(2.0, Settings.Load().Size);
            Assert.True(Menu(app, "Cursor size", "2x").Checked);
            Assert.False(Menu(app, "Cursor size", "1x").Checked);
            // 56 px at 2x is 112, with 2 px to spare on each side.
            Desktop("cursor=301,200");
            // Moving the pointer 1 px brings a redraw at the new size: 112 + 2 + 2 = 116.
            WaitForCall("size 116x116");
        });
    }

    [Fact]
    public void StartWithWindowsMenuAddsAndRemovesTheRunValue()
    {
        With(app =>
        {
            var item = Menu(app, "Start with Windows");
            // The registry is shared, so the check is relative to its prior state, and two clicks
            // return it there.
            var was = Startup.IsOn();
            item.PerformClick();
            Assert.Equal(!was, Startup.IsOn());
            Assert.Equal(!was, item.Checked);
            item.PerformClick();
            Assert.Equal(was, Startup.IsOn());
            Assert.Equal(was, item.Checked);
        });
    }

    [Fact]
    public void ExceptionsMenuWritesTheFileAndOpensItInNotepad()
    {
        // A notepad.exe ahead of the stand-in on PATH, which writes down its arguments one a line.
        var bin = Path.Combine(Root, "bin");
        Directory.CreateDirectory(bin);
        var notepad = Path.Combine(bin, "notepad.exe");
        // The script writes each of its arguments on its own line to notepad.exe.args beside
        // itself.
        File.WriteAllText(notepad, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
        Process.Start("chmod", $"+x \"{notepad}\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // ':' is the PATH separator here, and the old PATH is put back in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            With(app =>
            {
                // The settings file is deleted first to show that the menu writes it before
                // opening it.
                File.Delete(Settings.FilePath);
                Menu(app, "Exceptions").PerformClick();
                Assert.True(File.Exists(Settings.FilePath));
                WaitFor(() => File.Exists(notepad + ".args"), "notepad");
                // Root holds a space, so a single line equal to the path proves it arrived as one
                // argument.
                WaitFor(() => File.ReadAllText(notepad + ".args") == Settings.FilePath + "\n", "the path as one argument");
            });
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public Task ExitStopsTheHookAndOverlayThenRestores() => OnUi(() =>
    {
        var app = Start();
        WaitForCall("layered window shown");
        var mark = Calls().Length;
        app.ExitThread();
        var calls = Calls().Skip(mark).ToList();
        // "hook removed" must come at index 0 or later and no later than the restore. A missing
        // line gives -1 and fails the range.
        Assert.InRange(calls.FindIndex(l => l.Contains("hook removed")), 0, calls.FindIndex(l => l.Contains("cursors restored")));
        Assert.Contains(calls, l => l.Contains("layered window hidden"));
        Assert.False(CursorGuard.Applied);
        Assert.False(Tray(app).Visible);
    });

    [Fact]
    public void SettingsAreWrittenWhenMissingAndReloadedWhenTheFileChanges()
    {
        With(app =>
        {
            Assert.Contains("enabled=1", File.ReadAllText(Settings.FilePath));
            File.WriteAllText(Settings.FilePath, "enabled=0\n");
            // The write time moves 5 s ahead so it differs from the time of the file the app wrote
            // itself.
            File.SetLastWriteTimeUtc(Settings.FilePath, DateTime.UtcNow.AddSeconds(5));
            for (int i = 0; i < 20; i++) Poll(app);
            Assert.Equal("RoadsterCursor (off)", Tray(app).Text);
            Assert.False(CursorGuard.Applied);
        });
    }

    [Fact]
    public void LogSettingWritesLogTxtBesideTheSettings()
    {
        Directory.CreateDirectory(Settings.Dir);
        File.WriteAllText(Settings.FilePath, "log=1\n");
        // With log=1, starting logs the first decision, where an empty reason means the car is
        // wanted.
        With(app => Assert.Contains("want=True reason=''", File.ReadAllText(Path.Combine(Settings.Dir, "log.txt"))));
    }

    [Fact]
    public void RestoreArgumentRestoresTheCursorsAndExits()
    {
        // --restore returns 0 after exactly one call.
        Assert.Equal(0, Program.Main(new[] { "--restore" }));
        Assert.Equal(new[] { "SystemParametersInfo cursors restored" }, Calls());
    }

    [Fact]
    public void WatchdogRestoresOnceItsProcessHasEnded()
    {
        // "true" exits at once, so --watchdog finds its process gone and restores once.
        using var gone = Process.Start("true")!;
        gone.WaitForExit();
        Assert.Equal(0, Program.Main(new[] { "--watchdog", gone.Id.ToString() }));
        Assert.Equal("SystemParametersInfo cursors restored", Calls().Single());
    }
}
