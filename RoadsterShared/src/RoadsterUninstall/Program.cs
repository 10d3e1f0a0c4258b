/*
 * Entry point of the uninstaller. Unless a quiet switch is given it asks for confirmation, then
 * points Common.Root at its own folder, runs the full uninstall and reports success.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using RoadsterShared;

namespace RoadsterUninstall {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            Common.InitSecurity();
            Application.EnableVisualStyles();
            // /quiet and --quiet match in any case, but /S matches only in upper case.
            bool quiet = args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase) || a.Equals("--quiet", StringComparison.OrdinalIgnoreCase) || a.Equals("/S", StringComparison.Ordinal));
            // Declining the prompt exits with code 1 and nothing is removed.
            if (!quiet) { if (MessageBox.Show("Remove RoadsterCursor from this PC?", "RoadsterCursor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1; }
            // Root is set to this exe's folder before Uninstall, since every path Uninstall
            // touches is built from it.
            Common.Root = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            Common.Uninstall();
            if (!quiet) MessageBox.Show("RoadsterCursor was removed and the normal cursor is back", "RoadsterCursor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
    }
}
