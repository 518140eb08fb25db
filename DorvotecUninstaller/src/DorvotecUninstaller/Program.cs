/*
 * Parses command-line switches, settles which folder to uninstall and whether it is the per-user
 * location, then either uninstalls with no window or shows the uninstall dialog. DPI awareness is
 * set first, before any window exists. Silent mode runs UninstallEngine.PerformUninstall directly
 * and exits with 1 on failure. The dialog path sets up theme and fonts before UninstallForm runs.
 * In both paths the executable's self-deletion is scheduled only after a successful uninstall
 * outside preview.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DorvotecUninstaller {
    internal static class Program {
        /// <summary>Per-Monitor V2 DPI awareness.</summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        private static void EnableHighDpi() {
            try {
                // Returns early on success; if the call fails or the entry point is absent on
                // older Windows, the catch falls through to the system-wide fallback below.
                if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return;
            } catch {
            }
            try {
                SetProcessDPIAware();
            } catch {
            }
        }

        [STAThread]
        static int Main(string[] args) {
            EnableHighDpi();
            bool silent = false;
            bool purgeConfig = false;
            bool preview = false;
            string dirOverride = null;
            string themeOverride = null;

            // Matching is case-insensitive, unknown arguments are ignored, and a repeated /dir= or
            // /theme= overwrites the earlier value.
            foreach (var arg in args) {
                if (string.Equals(arg, "/silent", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "/S", StringComparison.OrdinalIgnoreCase)) {
                    silent = true;
                }
                else if (string.Equals(arg, "/purge-config", StringComparison.OrdinalIgnoreCase)) {
                    purgeConfig = true;
                }
                else if (string.Equals(arg, "/preview", StringComparison.OrdinalIgnoreCase)) {
                    preview = true;
                }
                else if (arg.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)) {
                    // Surrounding quotes are stripped, so /dir="C:\X" yields C:\X.
                    dirOverride = arg.Substring("/dir=".Length).Trim('"');
                }
                else if (arg.StartsWith("/theme=", StringComparison.OrdinalIgnoreCase)) {
                    themeOverride = arg.Substring("/theme=".Length).Trim('"');
                }
            }

            string selfExe = Application.ExecutablePath;
            string selfName = Path.GetFileName(selfExe);
            // A file name containing "-preview" turns on preview even without the switch.
            if (selfName.IndexOf("-preview", StringComparison.OrdinalIgnoreCase) >= 0) {
                preview = true;
            }
            string localAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dorvotec");

            string baseDir = !string.IsNullOrEmpty(dirOverride)
                ? Path.GetFullPath(dirOverride)
                : preview
                    ? localAppData
                    : Path.GetDirectoryName(selfExe);
            // Trailing separators are trimmed so that "...\Dorvotec\" and "...\Dorvotec" compare
            // equal; the match is case-insensitive like Windows paths.
            string trimmedBaseDir = baseDir.TrimEnd(Path.DirectorySeparatorChar);

            // Preview without /dir= always makes this true, since baseDir is then localAppData
            // itself.
            bool isPerUserInstall = string.Equals(
                trimmedBaseDir,
                localAppData.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);

            string hostConfigDir = UninstallEngine.ResolveHostConfigDir(baseDir, isPerUserInstall);

            // Preview ignores /silent and shows the dialog instead, so the silent uninstall never
            // runs in preview.
            if (silent && !preview) {
                bool ok = UninstallEngine.PerformUninstall(
                    baseDir, isPerUserInstall, purgeConfig,
                    (pct, msg) => { /* silent: no progress dialog */ });
                if (!ok) return 1;
                UninstallEngine.ScheduleSelfDeletion(selfExe, baseDir);
                return 0;
            }

            // These calls must come before any form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            PaperPalette.ApplyTheme(themeOverride);
            PaperTypography.Initialize();

            string appVersion = UninstallEngine.ReadAppVersion(baseDir, isPerUserInstall);

            // Preview reports host config as present whatever is on disk.
            bool hasHostConfig = preview
                || Directory.Exists(hostConfigDir);

            using (var dlg = new UninstallForm(
                baseDir, isPerUserInstall, selfExe, hasHostConfig, appVersion, preview)) {
                Application.Run(dlg);
                // A cancelled or failed dialog still exits with 0, just without scheduling
                // self-deletion.
                if (dlg.CompletedSuccessfully && !preview) {
                    UninstallEngine.ScheduleSelfDeletion(selfExe, baseDir);
                    return 0;
                }
            }
            return 0;
        }
    }
}
