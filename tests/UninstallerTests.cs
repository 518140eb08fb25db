/*
 * Tests the uninstaller in two ways: end to end, through Demo, which lays out a per-user install
 * in a scratch folder and starts the launcher or uninstaller with the start script; and in
 * process, driving UninstallForm on an STA thread through Ui and calling UninstallEngine,
 * PaperPalette and SlimProgressBar directly. Each Demo is disposed by its using block, which
 * writes the stop signal and deletes the scratch folder. The registry and environment tests undo
 * their changes in finally blocks, and with test parallelization disabled these process-wide
 * changes never overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DorvotecUninstaller;
using Xunit;

namespace Tests
{
    public class UninstallerTests
    {
        // U1 and U7: the silent uninstall of the per-user install, then the cmd stand-in deletes the exe.
        [Fact]
        public void SilentUninstallRemovesTheInstallKeepsHostConfigAndDeletesItself()
        {
            using (var demo = new Demo())
            {
                // "/S" runs the uninstall without a dialog; exit code 0 must come first, before
                // any file checks mean anything.
                Assert.Equal(0, demo.Start("uninstaller", "/S").Wait());
                foreach (string gone in new[] { "app", "runtime", "pre_update_backups", "webview2_profile" })
                    Assert.False(Directory.Exists(Path.Combine(demo.Root, gone)), gone);
                Assert.False(File.Exists(Path.Combine(demo.Home, "Desktop", "Dorvotec.lnk")));
                Assert.False(Directory.Exists(Path.Combine(demo.Home, ".mono", "registry", "CurrentUser", "software",
                    "microsoft", "windows", "currentversion", "uninstall", "dorvotec")));
                // A plain uninstall keeps host_config; only /purge-config (next test) removes it.
                Assert.True(Directory.Exists(demo.HostConfig));
                string exe = Path.Combine(demo.Root, "DorvotecUninstaller.exe");
                // The executable disappears only after the uninstaller has exited, so this polls
                // for up to 80 × 100 ms = 8 s before asserting.
                for (int i = 0; i < 80 && File.Exists(exe); i++) Thread.Sleep(100);
                Assert.False(File.Exists(exe));
                // host_config is still there, so the install root stays.
                Assert.True(Directory.Exists(demo.Root));
            }
        }

        [Fact]
        public void SilentUninstallWithPurgeConfigRemovesTheEmptiedInstallRoot()
        {
            using (var demo = new Demo())
            {
                // The long form /silent with /purge-config must also exit 0 and remove
                // host_config.
                Assert.Equal(0, demo.Start("uninstaller", "/silent", "/purge-config").Wait());
                Assert.False(Directory.Exists(demo.HostConfig));
                // Once host_config is gone the root is empty, and it is removed after the process
                // exits, so poll up to 8 s again.
                for (int i = 0; i < 80 && Directory.Exists(demo.Root); i++) Thread.Sleep(100);
                Assert.False(Directory.Exists(demo.Root));
            }
        }

        // U1: the backend recorded in the pid file is stopped before its folder goes.
        [Fact]
        public void SilentUninstallStopsTheRunningBackend()
        {
            using (var demo = new Demo())
            {
                // The launcher starts the backend and writes its pid to host_config/dorvotec.pid,
                // which is read next.
                Assert.Equal(0, demo.Start("launcher", "--no-browser").Wait());
                int pid = int.Parse(File.ReadAllText(Path.Combine(demo.HostConfig, "dorvotec.pid")));
                Assert.Equal(0, demo.Start("uninstaller", "/S").Wait());
                // Killed: gone, or a zombie left to a parent that does not reap it.
                string stat = "/proc/" + pid + "/stat";
                // In /proc/<pid>/stat the state letter follows the closing parenthesis of the
                // command name; "Z" marks a zombie, which counts as stopped here.
                Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), "backend still running");
                Assert.False(File.Exists(Path.Combine(demo.HostConfig, "dorvotec.pid")));
                Assert.False(File.Exists(Path.Combine(demo.HostConfig, "dorvotec.port")));
            }
        }

        // U1: a stale pid file whose number now belongs to another program leaves that program running.
        [Fact]
        public void SilentUninstallLeavesAnotherProgramNamedByAStalePidFileRunning()
        {
            using (var demo = new Demo())
            using (Process other = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                // The pid file names a live sleep process the launcher never started; the
                // uninstall must drop the file but spare the process.
                demo.Write(Path.Combine("host_config", "dorvotec.pid"), other.Id.ToString());
                Assert.Equal(0, demo.Start("uninstaller", "/S").Wait());
                Assert.False(other.HasExited, "another program was killed");
                Assert.False(File.Exists(Path.Combine(demo.HostConfig, "dorvotec.pid")));
                // Ends the sleep so it does not outlive the test by up to 60 s.
                other.Kill();
            }
        }

        // U3 and U6: preview wins over /S, shows the dialog and deletes nothing; Escape closes it.
        [Fact]
        public void PreviewShowsTheDialogEvenWhenSilentAndDeletesNothing()
        {
            using (var demo = new Demo())
            {
                // Both /S and /preview are given; PressOn then blocks until a window with exactly
                // this title appears, which proves the dialog was shown.
                Started run = demo.Start("uninstaller", "/S", "/preview");
                run.PressOn("페이퍼다나 제거", "Escape");
                Assert.Equal(0, run.Wait());
                Assert.True(Directory.Exists(Path.Combine(demo.Root, "app")));
                // Waits so that any delayed self-deletion would already have happened before the
                // executable is checked.
                Thread.Sleep(2500);
                Assert.True(File.Exists(Path.Combine(demo.Root, "DorvotecUninstaller.exe")));
            }
        }

        // U2 and U6: the red button removes on a worker thread; closing is refused meanwhile.
        [Fact]
        public void UninstallButtonRemovesTheAppAndRefusesToCloseWhileRunning()
        {
            // A bare folder layout in a fresh temp folder; no Demo is needed because the form runs
            // in this process.
            string root = Path.Combine(Path.GetTempPath(), "dorvotec-form-" + Guid.NewGuid().ToString("N"));
            foreach (string d in new[] { "app/backend", "runtime", "host_config" })
                Directory.CreateDirectory(Path.Combine(root, d));
            // These are set on the UI thread and read only after Ui.Run has joined it.
            bool refusedClose = false;
            bool completed = false;
            string message = null;
            Ui.Run(() =>
            {
                PaperPalette.ApplyTheme("light");
                using (var form = new UninstallForm(root, false, Path.Combine(root, "self.exe"), true, "1.2.3", false))
                {
                    // The form's AcceptButton is the uninstall button that is clicked below.
                    var button = (Button)form.AcceptButton;
                    // Each timer tick advances one step: wait until the form is shown, click and
                    // try to close, then poll until a message box is open and close it.
                    Ui.Script(
                        () => form.Visible,
                        () =>
                        {
                            // PerformClick starts removal on a worker thread and returns, so the
                            // Close right after it lands while removal is still running.
                            button.PerformClick();
                            form.Close();
                            // A refused close leaves the form visible, with the button disabled
                            // and showing its busy text.
                            refusedClose = form.Visible && !button.Enabled && button.Text == "제거 중...";
                            return true;
                        },
                        () => (message = Ui.CloseMessageBox()) != null);
                    // Application.Run returns only when the form closes; if it never closed,
                    // Ui.Run would throw after 60 s.
                    Application.Run(form);
                    completed = form.CompletedSuccessfully;
                }
            });
            Assert.True(refusedClose);
            Assert.True(completed);
            Assert.Contains("제거가 완료되었습니다", message);
            // app and runtime are gone, while host_config survives as in the silent uninstall.
            Assert.False(Directory.Exists(Path.Combine(root, "app")));
            Assert.False(Directory.Exists(Path.Combine(root, "runtime")));
            Assert.True(Directory.Exists(Path.Combine(root, "host_config")));
            Directory.Delete(root, true);
        }

        // U4: only "dark" and "light" override; anything else follows the system (light here).
        [Fact]
        public void ThemeOverrideChoosesThePalette()
        {
            // The match ignores case: "DARK" selects the dark palette.
            PaperPalette.ApplyTheme("DARK");
            Assert.True(PaperPalette.IsDark);
            Assert.Equal(System.Drawing.Color.FromArgb(7, 54, 66), PaperPalette.BgSecondary);
            // An unknown value such as "sepia" falls back to the system theme, which is light on
            // the test machine.
            PaperPalette.ApplyTheme("sepia");
            Assert.False(PaperPalette.IsDark);
            Assert.Equal(System.Drawing.Color.FromArgb(238, 232, 213), PaperPalette.BgSecondary);
        }

        [Fact]
        public void VersionComesFromVersionPyThenTheRegistryThenTheExecutable()
        {
            string root = Path.Combine(Path.GetTempPath(), "dorvotec-ver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "app", "backend"));
            File.WriteAllText(Path.Combine(root, "app", "backend", "version.py"), "__version__ = '1.4.2'\n");
            // DisplayVersion is written with surrounding spaces so the check below proves they are
            // trimmed.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallEngine.UninstallRegKey))
                key.SetValue("DisplayVersion", " 2.0.1 ");
            try
            {
                Assert.Equal("1.4.2", UninstallEngine.ReadAppVersion(root, true));
                // An empty __version__ counts as missing, so the registry value "2.0.1" is used
                // instead.
                File.WriteAllText(Path.Combine(root, "app", "backend", "version.py"), "__version__ = ''\n");
                Assert.Equal("2.0.1", UninstallEngine.ReadAppVersion(root, true));
                // The registry belongs to the default install only.
                Assert.NotEqual("2.0.1", UninstallEngine.ReadAppVersion(root, false));
            }
            finally
            {
                // The false argument keeps the cleanup from throwing if the key is already gone.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallEngine.UninstallRegKey, false);
                Directory.Delete(root, true);
            }
            // The build stamps the version the dialog shows last, without a source revision.
            Assert.Equal("0.12.0", FileVersionInfo.GetVersionInfo(typeof(UninstallEngine).Assembly.Location).ProductVersion);
        }

        [Fact]
        public void HostConfigFollowsTheEnvironmentOnlyForTheDefaultInstall()
        {
            string saved = Environment.GetEnvironmentVariable("DORVOTEC_HOST_CONFIG_DIR");
            try
            {
                // The value is trimmed and used only when the second argument is true; otherwise
                // root/host_config is used.
                Environment.SetEnvironmentVariable("DORVOTEC_HOST_CONFIG_DIR", " /srv/cfg ");
                Assert.Equal("/srv/cfg", UninstallEngine.ResolveHostConfigDir("/opt/x", true));
                Assert.Equal(Path.Combine("/opt/x", "host_config"), UninstallEngine.ResolveHostConfigDir("/opt/x", false));
                Environment.SetEnvironmentVariable("DORVOTEC_HOST_CONFIG_DIR", null);
                // Without DORVOTEC_HOST_CONFIG_DIR, the folder holding DORVOTEC_SERVER_CONFIG_FILE
                // is used.
                Environment.SetEnvironmentVariable("DORVOTEC_SERVER_CONFIG_FILE", "/srv/other/server_config.json");
                Assert.Equal("/srv/other", UninstallEngine.ResolveHostConfigDir("/opt/x", true));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVOTEC_SERVER_CONFIG_FILE", null);
                // Restores the earlier value, or removes the variable if it had none.
                Environment.SetEnvironmentVariable("DORVOTEC_HOST_CONFIG_DIR", saved);
            }
        }

        [Fact]
        public void ProgressIsClampedToZeroToHundred()
        {
            // The Value setter clamps its input: 130 becomes 100 and −5 becomes 0.
            var bar = new SlimProgressBar { Value = 130 };
            Assert.Equal(100, bar.Value);
            bar.Value = -5;
            Assert.Equal(0, bar.Value);
        }
    }
}
