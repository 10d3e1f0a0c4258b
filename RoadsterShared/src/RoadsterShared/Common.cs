/*
 * Holds the paths, registry names and cleanup steps that the uninstaller uses. Uninstall runs the
 * whole removal. First StopRunning signals the app through a named event, waits for its
 * single-instance mutex to disappear, kills any leftover copies under Root and restores the
 * cursors. Then Uninstall clears the Run value, the shortcuts, the uninstall key, the settings and
 * logs, and the files listed in the manifest. Root must be set before any call, because almost
 * every path is built from it. When the running uninstaller sits under Root, its own exe, the
 * manifest and Root are left for a hidden cmd.exe started at the end.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace RoadsterShared {
    static class Common {
        public const string App = "RoadsterCursor";
        public const string Version = "1.1.2";
        public const string Publisher = "RoadsterCursor by Alex Example";
        public const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RoadsterCursor";
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ExitEvent = @"Local\RoadsterCursor_Exit";
        const string SingleMutex = @"Local\RoadsterCursor_Single";
        /// <summary>
        /// The manifest is a text file of relative paths kept inside Root; OurFiles reads it and
        /// Uninstall deletes it at the end.
        /// </summary>
        public const string Manifest = App + ".files";

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);
        [DllImport("kernel32.dll", EntryPoint = "SetDefaultDllDirectories")]
        static extern bool SetDefaultDllDirectories(uint flags);

        /// <summary>
        /// DoNotVerify returns the folder path even when the folder does not exist, so the path
        /// getters below do not come back empty for missing folders.
        /// </summary>
        static string Known(Environment.SpecialFolder f) {
            return Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify);
        }

        // ---------- paths ----------
        public static string DataDir { get { return Path.Combine(Known(Environment.SpecialFolder.LocalApplicationData), App); } }
        public static string DefaultRoot { get { return DataDir; } }
        /// <summary>
        /// Root defaults to DataDir, and every path getter below follows whatever Root is set to at
        /// the time of the call.
        /// </summary>
        public static string Root { get; set; } = DefaultRoot;
        public static string AppDir { get { return Path.Combine(Root, "app"); } }
        public static string AppExe { get { return Path.Combine(AppDir, App + ".exe"); } }
        public static string Icon { get { return Path.Combine(AppDir, "app.ico"); } }
        public static string UninstallExe { get { return Path.Combine(Root, "Uninstall.exe"); } }
        public static string StartLnk { get { return Path.Combine(Known(Environment.SpecialFolder.Programs), App + ".lnk"); } }
        public static string DesktopLnk { get { return Path.Combine(Known(Environment.SpecialFolder.DesktopDirectory), App + ".lnk"); } }
        /// <summary>
        /// Only RemoveLegacy uses this, to delete the older startup shortcut.
        /// </summary>
        static string LegacyStartupLnk { get { return Path.Combine(Known(Environment.SpecialFolder.Startup), App + ".lnk"); } }
        /// <summary>
        /// The first two entries are shortcut files and the third is a folder, so RemoveLegacy
        /// tries each one both as a file and as a directory.
        /// </summary>
        static string[] LegacyMenuItems {
            get {
                return new string[] { Path.Combine(Known(Environment.SpecialFolder.Programs), "Uninstall " + App + ".lnk"),
                                      Path.Combine(Known(Environment.SpecialFolder.Programs), App + " Uninstall.lnk"),
                                      Path.Combine(Known(Environment.SpecialFolder.Programs), App) };
            }
        }

        /// <summary>
        /// Returns null when the key is missing, when InstallLocation is not a string, or when
        /// reading the registry throws.
        /// </summary>
        public static string InstalledRoot() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstKey)) {
                    return k == null ? null : k.GetValue("InstallLocation") as string;
                }
            } catch { return null; }
        }

        /// Validate a user-chosen install folder. The app lives in a 'RoadsterCursor' subfolder
        /// inside it, so the real install location is <picked>\RoadsterCursor.
        /// Returns the error message, or null if the path is OK (root set).
        public static string Resolve(string picked, out string root) {
            root = null;
            try {
                if (string.IsNullOrWhiteSpace(picked)) return "Choose an install folder";
                // Surrounding blanks and quotes are stripped before variables expand, so a quoted
                // "%USERPROFILE%\Apps" becomes a plain full path.
                string p = Environment.ExpandEnvironmentVariables(picked.Trim().Trim('"'));
                // A leading backslash is rejected even though the path counts as rooted, which
                // excludes UNC paths and paths relative to the current drive.
                if (!Path.IsPathRooted(p) || p.StartsWith(@"\")) return "Use a full local path like C:\\Apps";
                p = Path.GetFullPath(p);
                // For example, C:\Apps becomes C:\Apps\RoadsterCursor, while
                // C:\Apps\RoadsterCursor\ is kept and only loses its trailing backslash.
                if (!string.Equals(Path.GetFileName(p.TrimEnd('\\')), App, StringComparison.OrdinalIgnoreCase)) p = Path.Combine(p, App);
                p = Path.GetFullPath(p).TrimEnd('\\');
                string[] banned = { Known(Environment.SpecialFolder.Windows), Known(Environment.SpecialFolder.System),
                                    Known(Environment.SpecialFolder.SystemX86) };
                // A backslash is appended to both sides before comparing, so C:\WindowsApps does
                // not match C:\Windows, but C:\Windows itself does.
                foreach (string b in banned) {
                    if (!string.IsNullOrEmpty(b) && (p + "\\").StartsWith(b.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                        return "Windows system folders cannot be used";
                }
                // An existing file with the target name would stop the folder from being created,
                // so the path is refused here.
                if (File.Exists(p)) return "A file with that name already exists there";
                root = p;
                return null;
            } catch (Exception e) { return "Invalid folder: " + e.Message; }
        }

        /// <summary>
        /// Creates root if it is missing, then writes and deletes a uniquely named probe file. Only
        /// access and IO errors give false; any other exception reaches the caller.
        /// </summary>
        public static bool Writable(string root) {
            try {
                Directory.CreateDirectory(root);
                string probe = Path.Combine(root, ".write_test_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            } catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }

        public static void InitSecurity() { try { SetDefaultDllDirectories(0x00000800); } catch { } }

        /// True when the install folder is the legacy default (%LOCALAPPDATA%\RoadsterCursor) and
        /// carries no manifest from a newer installer: that folder is then our own app dir and can be wiped.
        static bool IsLegacyDefault() {
            // Both sides are compared as full paths ignoring case, so different spellings of the
            // same folder still match.
            return string.Equals(Path.GetFullPath(Root), Path.GetFullPath(DefaultRoot), StringComparison.OrdinalIgnoreCase)
                && !File.Exists(Path.Combine(Root, Manifest));
        }

        /// Relative paths recorded by the installer. Empty when there is no manifest from
        /// a current install.
        public static string[] OurFiles() {
            string m = Path.Combine(Root, Manifest);
            // The trailing backslash keeps a sibling folder such as RoadsterCursorX from passing
            // the prefix test.
            string prefix = Path.GetFullPath(Root).TrimEnd('\\') + "\\";
            if (!File.Exists(m)) return new string[0];
            // Blank lines and absolute paths are dropped, and so are entries that resolve outside
            // Root; for example ..\x.dll fails the prefix check.
            return File.ReadAllLines(m).Select(l => l.Trim()).Where(l => l.Length > 0 && !Path.IsPathRooted(l))
                       .Where(l => Path.GetFullPath(Path.Combine(Root, l)).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// Remove the install's own files. With keepSelf the running uninstaller, the manifest
        /// and the install folder are left in place.
        public static void RemoveFiles(bool keepSelf) {
            string self = Process.GetCurrentProcess().MainModule.FileName;
            // With no manifest to list the files, the whole app folder of a legacy default install
            // is deleted at once.
            if (IsLegacyDefault()) { try { if (Directory.Exists(AppDir)) Directory.Delete(AppDir, true); } catch { } }
            foreach (string rel in OurFiles()) {
                string f = Path.Combine(Root, rel);
                // Both sides are compared as full paths, so the running exe is skipped even if the
                // manifest spells it with a different case.
                if (keepSelf && string.Equals(Path.GetFullPath(f), self, StringComparison.OrdinalIgnoreCase)) continue;
                TryDelete(f);
            }
            if (!keepSelf) TryDelete(Path.Combine(Root, Manifest));
            // AppDir is only removed when it is empty, so files not listed in the manifest stay on
            // disk.
            TryRemoveEmpty(AppDir);
            if (!keepSelf) TryRemoveEmpty(Root);
        }

        /// <summary>
        /// Missing, non-empty or locked directories are left in place, and every error is ignored.
        /// </summary>
        static void TryRemoveEmpty(string d) {
            try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
            catch { }
        }

        // ---------- running instance & cursors ----------
        public static void StopRunning() {
            // Setting the event asks a running app to exit. When no app is running the event does
            // not exist, the open throws, and the exception is ignored.
            try { using (EventWaitHandle ev = EventWaitHandle.OpenExisting(ExitEvent)) ev.Set(); }
            catch { }
            // OpenExisting throws once the mutex is gone, which ends the loop early. After 50
            // polls 100 ms apart, the code goes on to the kill step instead.
            for (int i = 0; i < 50; i++) { // up to ~5 s for the restore + exit
                try { using (Mutex.OpenExisting(SingleMutex)) { } Thread.Sleep(100); }
                catch { break; } // mutex gone: app has exited
            }
            foreach (Process p in Process.GetProcessesByName(App)) {
                try {
                    string path = p.MainModule?.FileName;
                    // Only processes whose exe lies under Root are killed, so a same-named program
                    // elsewhere is not touched. Reading MainModule can throw for processes this
                    // one cannot access, and that error is caught.
                    if (path != null && path.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(2000); }
                } catch { } finally { p.Dispose(); }
            }
            // Cursors are restored here even when the app was killed and could not restore them
            // itself.
            RestoreCursors();
        }
        public static void RestoreCursors() {
            try { SystemParametersInfo(0x0057, 0, IntPtr.Zero, 0); } catch { } // SPI_SETCURSORS: default cursors
        }

        /// <summary>
        /// The exe path is written in quotes so that paths with spaces start correctly. With false,
        /// DeleteValue does not throw when the value is already gone.
        /// </summary>
        public static void SetStartup(bool on) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                if (on) k.SetValue(App, "\"" + AppExe + "\"");
                else k.DeleteValue(App, false);
            }
        }

        public static void MakeLnk(string lnk) {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            // WScript.Shell is created and called by late binding through reflection; the finally
            // block releases the shell object even when a property call throws.
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            try {
                object sc = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                sc.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { AppExe });
                sc.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { AppDir });
                sc.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Icon + ",0" });
                sc.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Animated Roadster mouse cursor" });
                sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                Marshal.FinalReleaseComObject(sc);
            } finally { Marshal.FinalReleaseComObject(shell); }
        }

        /// Remove the legacy Startup shortcut, the old link inside the app folder and legacy
        /// Start menu items.
        public static void RemoveLegacy() {
            TryDelete(LegacyStartupLnk);
            TryDelete(Path.Combine(AppDir, App + ".lnk"));
            foreach (string m in LegacyMenuItems) { TryDelete(m); try { if (Directory.Exists(m)) Directory.Delete(m, true); } catch { } }
        }

        /// <summary>
        /// The steps run in this order so that the app is stopped and its cursors restored before
        /// its files and its registry entries are removed.
        /// </summary>
        public static void Uninstall() {
            StopRunning();
            try { SetStartup(false); } catch { }
            TryDelete(StartLnk);
            TryDelete(DesktopLnk);
            RemoveLegacy();
            // Passing false makes the delete a no-op when the key is absent.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey, false); } catch { }
            try { string extract = Path.Combine(Path.GetTempPath(), ".net", App); if (Directory.Exists(extract)) Directory.Delete(extract, true); } catch { }
            TryDelete(Path.Combine(DataDir, "settings.ini"));
            TryDelete(Path.Combine(DataDir, "settings.ini.tmp"));
            TryDelete(Path.Combine(DataDir, "log.txt"));
            TryDelete(Path.Combine(DataDir, "log.txt.old"));
            string self = Process.GetCurrentProcess().MainModule.FileName;
            // The uninstaller counts as inside Root only when its path starts with Root followed
            // by a backslash.
            bool inRoot = self.StartsWith(Path.GetFullPath(Root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            // When inRoot is true, RemoveFiles keeps this exe, the manifest and Root, because a
            // running exe cannot delete itself.
            RemoveFiles(inRoot); // own files; leaves the running uninstaller if it lives here
            TryRemoveEmpty(DataDir);
            if (inRoot) {
                string cmd = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string ping = Path.Combine(cmd, "PING.EXE");
                // The ping sends three echoes, which gives about two seconds for this process to
                // exit and release its exe. The command then deletes the exe and the manifest, and
                // rd removes Root only if it is empty. The outer quote pair is there because cmd
                // /c strips the first and last quote.
                string args = "/d /c \"\"" + ping + "\" -n 3 127.0.0.1 >nul & del /f /q \"" + self + "\" & del /f /q \"" + Path.Combine(Root, Manifest) + "\" & rd \"" + Root + "\"\"";
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(cmd, "cmd.exe"), args);
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WorkingDirectory = cmd; psi.WindowStyle = ProcessWindowStyle.Hidden;
                try { Process.Start(psi); } catch { }
            }
        }

        /// <summary>
        /// Every delete in this class goes through this helper, so a missing or locked file never
        /// stops the uninstall.
        /// </summary>
        public static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
    }
}
