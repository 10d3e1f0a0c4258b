/*
 * The uninstaller and the calls Common offers the installer. Mono leaves the Programs, Startup and
 * Windows folders empty, so those paths fall in the current folder: these tests run from an empty
 * one.
 */
using System.Diagnostics;
using Microsoft.Win32;
using RoadsterShared;
using Xunit;

namespace RoadsterTests;

/// <summary>
/// Each test gets an empty working folder inside its scratch folder.
/// </summary>
public class UninstallTests : Scratch
{
    private readonly string _cwd;

    public UninstallTests()
    {
        _cwd = Path.Combine(Own, "cwd");
        Directory.CreateDirectory(_cwd);
        // One test sets Root to the scratch folder, so each test resets it to the default.
        Common.Root = Common.DefaultRoot;
    }

    private static object? RunValue()
    {
        // RunValue returns null when either the key or the value is missing.
        using var k = Registry.CurrentUser.OpenSubKey(Common.RunKey);
        return k?.GetValue(Common.App);
    }

    [Fact]
    public void QuietUninstallRemovesTheAppsTracesAndRestoresTheCursors()
    {
        // The test plants every trace first: data files, a shortcut and a folder in the working
        // folder, the run value and the uninstall key.
        Directory.CreateDirectory(Common.DataDir);
        foreach (var f in new[] { "settings.ini", "log.txt", "log.txt.old" }) File.WriteAllText(Path.Combine(Common.DataDir, f), "");
        File.WriteAllText(Path.Combine(_cwd, Common.App + ".lnk"), "");
        Directory.CreateDirectory(Path.Combine(_cwd, Common.App));
        Common.SetStartup(true);
        using (var k = Registry.CurrentUser.CreateSubKey(Common.UninstKey)) k.SetValue("InstallLocation", Own);

        using var p = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(Common).Assembly.Location}\" /quiet")
            { UseShellExecute = false, WorkingDirectory = _cwd })!;
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("SystemParametersInfo cursors restored", Calls(p.Id));
        Assert.False(Directory.Exists(Common.DataDir));
        // An empty working folder shows that both the shortcut and the app folder went.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_cwd));
        Assert.Null(RunValue());
        Assert.Null(Common.InstalledRoot());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OnlyALegacyInstallWithoutManifestLosesItsWholeAppFolder(bool manifest)
    {
        Directory.CreateDirectory(Common.AppDir);
        File.WriteAllText(Common.AppExe, "");
        // With a manifest the exe survives and without one it is removed. The manifest itself is
        // deleted either way.
        if (manifest) File.WriteAllText(Path.Combine(Common.Root, Common.Manifest), "");
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = _cwd;
        try { Common.Uninstall(); }
        finally { Environment.CurrentDirectory = cwd; }
        Assert.Equal(manifest, File.Exists(Common.AppExe));
        Assert.False(File.Exists(Path.Combine(Common.Root, Common.Manifest)));
    }

    [Theory]
    [InlineData("  ", "Choose an install folder")]
    [InlineData("Apps", @"Use a full local path like C:\Apps")]
    public void ResolveRefusesWhatIsNoFullPath(string picked, string error)
    {
        // A blank pick and a relative one each give their message and leave root null.
        Assert.Equal(error, Common.Resolve(picked, out var root));
        Assert.Null(root);
    }

    [Fact]
    public void ResolvePutsTheAppInItsOwnFolderThatWritableProbes()
    {
        Environment.SetEnvironmentVariable("ROADSTER_PICK", Own);
        // The quotes and spaces are trimmed, the variable is expanded and the app folder is
        // appended. Resolving the result again gives it unchanged, with no second append.
        Assert.Null(Common.Resolve(" \"%ROADSTER_PICK%\" ", out var root));
        Assert.Equal(Path.Combine(Own, Common.App), root);
        Assert.Null(Common.Resolve(root, out var again));
        Assert.Equal(root, again);
        Assert.True(Common.Writable(root));
        // Writable leaves nothing behind in the folder it probes.
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));

        Directory.Delete(root);
        // A file standing where the app folder goes is refused, and nothing is writable beneath
        // it.
        File.WriteAllText(root, "");
        Assert.Equal("A file with that name already exists there", Common.Resolve(Own, out _));
        Assert.False(Common.Writable(Path.Combine(root, "sub")));
    }

    [Fact]
    public void StartupValueAndInstallLocationLiveInTheUsersRegistry()
    {
        Common.Root = Own;
        Common.SetStartup(true);
        // The run value is the exe path in quotes, so a path with spaces stays whole.
        Assert.Equal("\"" + Common.AppExe + "\"", RunValue());
        Common.SetStartup(false);
        Assert.Null(RunValue());

        // With false, a missing key does not throw. The key is removed again at the end, since the
        // registry is shared.
        Registry.CurrentUser.DeleteSubKeyTree(Common.UninstKey, false);
        Assert.Null(Common.InstalledRoot());
        using (var k = Registry.CurrentUser.CreateSubKey(Common.UninstKey)) k.SetValue("InstallLocation", Own);
        Assert.Equal(Own, Common.InstalledRoot());
        Registry.CurrentUser.DeleteSubKeyTree(Common.UninstKey, false);
    }
}
