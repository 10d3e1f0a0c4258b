/*
 * The rules the tray app rests on: Rules' decisions, DesktopState's reading of the desktop, Settings'
 * lenient parsing and whole saves, the log's size cap and the car model's frames and modes.
 */
using RoadsterCursor;
using Xunit;

namespace RoadsterTests;

public class RulesTests : Scratch
{
    [Theory]
    [InlineData("", "", "")]
    [InlineData("enabled=0", "", "off")]
    [InlineData("", "desktop=Winlogon", "locked")]
    [InlineData("", @"foreground=C:\Games\game.exe|window=0,0,1920,1080", "fullscreen")]
    [InlineData("", @"foreground=C:\Windows\explorer.exe|class=Progman|window=0,0,1920,1080", "")]
    [InlineData("", "clip=0,0,800,600", "clipped")]
    [InlineData("[exceptions]\n\"C:/Apps/Photoshop.EXE\"", @"foreground=D:\Adobe\photoshop.exe", "exception")]
    public void DesktopStateWantsTheCarUnlessAReasonSaysNo(string settings, string desktop, string reason)
    {
        // Splitting an empty string yields one empty line, so the first rows still write a desktop
        // file.
        Desktop(desktop.Split('|'));
        var state = new DesktopState();
        // The bool from Evaluate must agree with the reason, so no reason can be set while the car
        // is still wanted.
        Assert.Equal(reason == "", state.Evaluate(Settings.Parse(settings)));
        Assert.Equal(reason, state.LastReason);
    }

    [Fact]
    public void AForeignShapeKeepsTheCarOnlyForItsGracePeriod()
    {
        // With the first four arguments the same, a count of 149 still keeps the car and 150 does
        // not, so the grace ends at 150.
        Assert.True(Rules.DrawCar(true, true, false, false, 149));
        Assert.False(Rules.DrawCar(true, true, false, false, 150));
        // With keepsCar set, no count is needed for the car to stay.
        Assert.True(Rules.DrawCar(true, true, false, keepsCar: true));
        // The three-argument form with the second flag false and the third true draws no car.
        Assert.False(Rules.DrawCar(true, false, true));
    }

    [Fact]
    public void ShellBandIsStartAndSearchButNoOtherCoreWindow()
    {
        // The search host counts by its process path whatever its class, while the CoreWindow
        // class counts for explorer but not for another program.
        Assert.True(Rules.IsShellBand(@"C:\Windows\SearchHost.exe", "Chrome_WidgetWin_1"));
        Assert.True(Rules.IsShellBand(@"C:\Windows\explorer.exe", "Windows.UI.Core.CoreWindow"));
        Assert.False(Rules.IsShellBand(@"C:\Chrome\chrome.exe", "Windows.UI.Core.CoreWindow"));
        // With no process path the XAML host class alone decides, and it must match case exactly.
        Assert.True(Rules.IsShellBand(null, "XamlExplorerHostIslandWindow"));
        Assert.False(Rules.IsShellBand(null, "xamlexplorerhostislandwindow"));
    }

    [Fact]
    public void AClipCountsWhenAnyEdgeLiesInsideTheVirtualScreen()
    {
        // Here the virtual screen starts at x = -1920. A clip equal to the screen is no clip, and
        // one with different edges is.
        var screen = new Rect(-1920, 0, 1920, 1080);
        Assert.False(Rules.IsClipped(screen, screen));
        Assert.True(Rules.IsClipped(new Rect(0, 0, 1920, 1080), screen));
    }

    [Fact]
    public void BlankProgramsOrNoListAreNeverExceptions()
    {
        // A blank program is no exception even against a blank entry, and a null list matches
        // nothing.
        Assert.False(Rules.IsException(" ", new[] { " " }));
        Assert.False(Rules.IsException("game.exe", null));
    }

    [Fact]
    public void ParseSkipsWhatItCannotUse()
    {
        // "enabled=yes" ends with Enabled false, though empty settings want the car. "size=1,5"
        // reads as 1.5, and "log=TRUE" stays on despite the padded key and the '#' line. Among the
        // exceptions the repeated a.exe is kept once, A.exe stays as a separate name and the name
        // holding a NUL is dropped. Lines under [other] change nothing.
        var s = Settings.Parse(string.Join("\r\n",
            "enabled=yes", "size=1,5", "log=TRUE", "log" + new string(' ', 300) + "=0", "# log=0",
            "[exceptions]", "a.exe", "a.exe", "A.exe", "bad\0name.exe",
            "[other]", "size=1=2", "b.exe"));
        Assert.False(s.Enabled);
        Assert.Equal(1.5, s.Size);
        Assert.True(s.Log);
        Assert.Equal(new[] { "a.exe", "A.exe" }, s.Exceptions);
    }

    [Fact]
    public void SnapPicksTheNearestSizeAndTheSmallerOnATie()
    {
        // 1.7 goes to 1.5, 1.25 lies halfway between 1.0 and 1.5 and takes the smaller, and NaN
        // falls back to 1.0.
        Assert.Equal(1.5, Settings.Snap(1.7));
        Assert.Equal(1.0, Settings.Snap(1.25));
        Assert.Equal(1.0, Settings.Snap(double.NaN));
    }

    [Fact]
    public void SaveWritesItAllAndAnOversizedFileIsLeftAlone()
    {
        // The second save must replace the first whole, so loading gives back both exceptions and
        // every field.
        var s = new Settings { Enabled = false, Size = 2, Log = true, Exceptions = { "game.exe" } };
        s.Save();
        s.Exceptions.Add("tool.exe");
        s.Save();
        Assert.Equal(s.Serialize(), Settings.Load().Serialize());
        // A file that can't be read for a moment, as while an editor saves it, keeps its contents.
        using (new FileStream(Settings.FilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.True(Settings.Load().Enabled);
        // The load that met the locked file returned defaults (Enabled true) yet left the saved
        // text as it was.
        Assert.Equal(s.Serialize(), File.ReadAllText(Settings.FilePath));

        // MaxFileBytes * 4 + 1 ASCII characters exceed the limit, so Load gives defaults and
        // leaves the file byte for byte.
        var huge = new string('#', Settings.MaxFileBytes * 4 + 1);
        File.WriteAllText(Settings.FilePath, huge);
        Assert.True(Settings.Load().Enabled);
        Assert.Equal(huge, File.ReadAllText(Settings.FilePath));
    }

    [Fact]
    public void LogWritesOnlyWhenOnAndMovesAFullFileAside()
    {
        var file = Path.Combine(Settings.Dir, "log.txt");
        // Log.On is false from Scratch, so Write creates no file, while Force writes anyway.
        Log.Write("quiet");
        Assert.False(File.Exists(file));
        Log.Force("crash");
        // Padding by 300 KiB makes the next Write move the whole file to log.txt.old and start
        // log.txt afresh with only its own line.
        File.AppendAllText(file, new string('x', 300 * 1024));
        Log.On = true;
        Log.Write("loud");
        Assert.Contains("crash", File.ReadAllText(file + ".old"));
        Assert.EndsWith(" loud" + Environment.NewLine, File.ReadAllText(file));
        Assert.DoesNotContain("quiet", File.ReadAllText(file + ".old"));
    }

    /// <summary>
    /// 32 frames give 11.25 degrees each. 35.75 is 3 × 11.25 + 2, giving frame 3 with rest 2. 355
    /// lies 5 short of 360 and wraps to frame 0 with rest -5. -90 is 270 = 24 × 11.25, giving frame
    /// 24 with rest 0.
    /// </summary>
    [Theory]
    [InlineData(35.75, 3, 2)]
    [InlineData(355, 0, -5)]
    [InlineData(-90, 24, 0)]
    public void FrameForPicksTheNearestOf32Frames(double heading, int frame, double rest)
    {
        CarLogic.FrameFor(heading, out var f, out var r);
        Assert.Equal(frame, f);
        Assert.Equal(rest, r, 6);
    }

    [Fact]
    public void SheetForTakesThe2xSheetAbove64Px()
    {
        // Up to 64 px sheet 1 is used, and from 65 px sheet 2.
        Assert.Equal(1, CarLogic.SheetFor(64));
        Assert.Equal(2, CarLogic.SheetFor(65));
    }

    [Fact]
    public void TheCarTurnsTowardItsTravelAndBrakesWhenThePointerStops()
    {
        // The first step only places the car. Five steps of 10 px right leave it turning (R) with
        // a heading strictly between 0 and 90, and 60 more settle it at exactly 90 under throttle.
        var car = new CarLogic();
        int x = 100, y = 100;
        car.Step(x, y, 0.01, 1);
        for (int i = 0; i < 5; i++) car.Step(x += 10, y, 0.01, 1);
        Assert.Equal(CarMode.R, car.Mode);
        Assert.InRange(car.Heading, 1, 89);
        for (int i = 0; i < 60; i++) car.Step(x += 10, y, 0.01, 1);
        Assert.Equal(CarMode.Thr, car.Mode);
        Assert.Equal(90, car.Heading, 6);

        // A 500 px jump with 0 as the third argument leaves the mode at Thr.
        car.Step(x + 500, y, 0, 1);
        Assert.Equal(CarMode.Thr, car.Mode);
        // Five steps at the same point switch it to Brake.
        for (int i = 0; i < 5; i++) car.Step(x, y, 0.01, 1);
        Assert.Equal(CarMode.Brake, car.Mode);
        // Moving up, with y falling, from a heading of 90 turns the car the other way, to L.
        for (int i = 0; i < 10; i++) car.Step(x, y -= 20, 0.01, 1);
        Assert.Equal(CarMode.L, car.Mode);
    }
}
