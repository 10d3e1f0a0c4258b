/*
 * What every test class shares: a new scratch folder for each test, holding the data folder
 * (XDG_DATA_HOME, so Settings.Dir and Common.DataDir lie in it) and the folder of the stand-in for
 * Windows (WIN32_STAND_IN); the stand-in's desktop file and its log of this process.
 * The tests share the cursors, the registry and one desktop, so they run one at a time.
 */
using System.Diagnostics;
using RoadsterCursor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoadsterTests;

public abstract class Scratch
{
    // A space in the path, so quoting is tested wherever a path is handed on.
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "roadster tests " + Process.GetCurrentProcess().Id);
    private static int _count;
    /// <summary>
    /// This test's own folder, and in it the folder for the stand-in for Windows.
    /// </summary>
    protected readonly string Own, Stand;

    protected Scratch()
    {
        Own = Path.Combine(Root, (++_count).ToString());
        Stand = Path.Combine(Own, "win32");
        Directory.CreateDirectory(Stand);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Own, "data"));
        Environment.SetEnvironmentVariable("WIN32_STAND_IN", Stand);
        Log.On = false;
    }

    /// <summary>Written whole beside it and then moved over it, so the stand-in never reads it half written.</summary>
    protected void Desktop(params string[] lines)
    {
        var file = Path.Combine(Stand, "desktop");
        File.WriteAllLines(file + ".tmp", lines);
        if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
        else File.Move(file + ".tmp", file);
    }

    /// <summary>The details of the stand-in's log lines of the given process, this one by default.</summary>
    protected string[] Calls(int? pid = null)
    {
        var file = Path.Combine(Stand, "log");
        var prefix = (pid ?? Process.GetCurrentProcess().Id) + " ";
        return File.Exists(file)
            ? File.ReadAllLines(file).Where(l => l.StartsWith(prefix)).Select(l => l.Split(new[] { ' ' }, 2)[1]).ToArray()
            : new string[0];
    }

    protected void WaitFor(Func<bool> done, string what)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > 5000) Assert.Fail("timed out waiting for " + what + "; calls:\n" + string.Join("\n", Calls()));
            Thread.Sleep(20);
        }
    }

    /// <summary>Waits for a call logged after the first <paramref name="from"/> lines.</summary>
    protected void WaitForCall(string text, int from = 0) => WaitFor(() => Calls().Skip(from).Any(l => l.Contains(text)), text);
}
