using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DraleDex;
using Xunit;

namespace Tests
{
    public class LauncherTests
    {
        // L1: the backend starts, writes its port, and the app window opens on it.
        [Fact]
        public void LocalStartOpensTheRunningBackendInAnAppWindow()
        {
            using (var demo = new Demo())
            {
                Assert.Equal(0, demo.Start("launcher").Wait());
                string port = File.ReadAllText(Path.Combine(demo.HostConfig, "dorvotec.port")).Trim();
                string log = demo.WaitForLog("chrome.log", "status");
                Assert.Contains("args: --app=http://localhost:" + port, log);
                Assert.Contains("status 200 http://localhost:" + port, log);
            }
        }

        // L2: without a venv the setup script goes to PowerShell; a missing script is an error.
        [Fact]
        public void FirstRunHandsTheSetupScriptToPowerShell()
        {
            using (var demo = new Demo())
            {
                Directory.Delete(Path.Combine(demo.App, ".venv"), true);
                Started missing = demo.Start("launcher");
                missing.PressOn("Dorvotec 실행 오류", "Return");
                Assert.Equal(1, missing.Wait());

                demo.Write("app/scripts/run_dorvotec.ps1", "# setup");
                Assert.Equal(0, demo.Start("launcher", "--no-browser").Wait());
                string log = demo.WaitForLog("powershell.log", "args");
                Assert.Contains("-File " + Path.Combine(demo.App, "scripts", "run_dorvotec.ps1") + " -NoBrowser -NonInteractive", log);
                Assert.Contains("cwd: " + demo.App, log);
            }
        }

        // L2: a changed requirements.txt makes the venv stale, so the setup runs again.
        [Fact]
        public void ChangedRequirementsRunTheSetupAgain()
        {
            using (var demo = new Demo())
            {
                demo.Write("app/requirements.txt", "flask\n");
                demo.Write("app/.venv/.requirements.sha256", "0000");
                demo.Write("app/scripts/run_dorvotec.ps1", "# setup");
                Assert.Equal(0, demo.Start("launcher").Wait());
                Assert.EndsWith("run_dorvotec.ps1 -NonInteractive\n", demo.WaitForLog("powershell.log", "args"));
            }
        }

        // L3: a backend that exits without a port ends in the error message and exit 1.
        [Fact]
        public void BackendThatNeverGetsReadyIsAStartFailure()
        {
            using (var demo = new Demo())
            {
                demo.Write("app/backend/tray_app.py",
                    "import os\nd = os.environ['DORVOTEC_HOST_CONFIG_DIR']\nopen(os.path.join(d, 'dorvotec_error.log'), 'w').write('port in use')\n");
                Started run = demo.Start("launcher");
                run.PressOn("Dorvotec 시작 오류", "Return");
                Assert.Equal(1, run.Wait());
                Assert.Equal("", demo.Log("chrome.log"));
            }
        }

        // L5: a local address gets http://; a public name without a scheme is refused.
        [Fact]
        public void RemoteArgumentOpensTheNormalizedUrlOrIsRefused()
        {
            using (var demo = new Demo())
            {
                Assert.Equal(0, demo.Start("launcher", "--remote", "localhost:9000/").Wait());
                Assert.Contains("args: --app=http://localhost:9000\n", demo.WaitForLog("chrome.log", "args"));
                Assert.False(File.Exists(Path.Combine(demo.HostConfig, "dorvotec.port")));

                Started refused = demo.Start("launcher", "--remote", "example.com");
                refused.PressOn("Dorvotec 원격 연결 오류", "Return");
                Assert.Equal(1, refused.Wait());
            }
        }

        // L6: a saved remote target is opened; --local skips it and starts the backend.
        [Fact]
        public void SavedRemoteTargetIsOpenedUnlessLocalIsAsked()
        {
            using (var demo = new Demo())
            {
                ClientTargetStore.Save(demo.HostConfig, new ClientTargetConfig { Mode = "remote", RemoteUrl = "http://localhost:9010", RemoteLabel = "lab" });
                Assert.Equal(0, demo.Start("launcher").Wait());
                Assert.Contains("args: --app=http://localhost:9010\n", demo.WaitForLog("chrome.log", "args"));

                Assert.Equal(0, demo.Start("launcher", "--local").Wait());
                string port = File.ReadAllText(Path.Combine(demo.HostConfig, "dorvotec.port")).Trim();
                Assert.Contains("status 200 http://localhost:" + port, demo.WaitForLog("chrome.log", "status 200"));
            }
        }

        [Fact]
        public void UnusableSavedRemoteFallsBackToLocal()
        {
            using (var demo = new Demo())
            {
                demo.Write("host_config/client_target.json", "{\"mode\":\"remote\",\"remote_url\":\"ftp://files.example\"}");
                Assert.Equal(0, demo.Start("launcher", "--no-browser").Wait());
                Assert.True(File.Exists(Path.Combine(demo.HostConfig, "dorvotec.port")));
                Assert.Equal("", demo.Log("chrome.log"));
            }
        }

        // L8: --window opens the recorded port, 8282 when none is recorded.
        [Fact]
        public void WindowOpensTheRecordedPort()
        {
            using (var demo = new Demo())
            {
                demo.Write("host_config/dorvotec.port", "9123:77\r\n");
                Assert.Equal(0, demo.Start("launcher", "--window").Wait());
                Assert.Contains("args: --app=http://localhost:9123\n", demo.WaitForLog("chrome.log", "args"));
                File.Delete(Path.Combine(demo.HostConfig, "dorvotec.port"));
                Assert.Equal(0, demo.Start("launcher", "--window").Wait());
                Assert.Contains("args: --app=http://localhost:8282\n", demo.WaitForLog("chrome.log", "8282"));
            }
        }

        // L9: open_in_app_window false sends the UI to the default browser, not an app window.
        [Fact]
        public void ServerConfigCanTurnTheAppWindowOff()
        {
            using (var demo = new Demo())
            {
                demo.Write("host_config/server_config.json", "{ \"open_in_app_window\" : false }");
                Assert.Equal(0, demo.Start("launcher", "--remote", "localhost:9000").Wait());
                Assert.Equal(0, demo.Start("launcher", "--app", "--remote", "localhost:9001").Wait());
                string log = demo.WaitForLog("chrome.log", "args");
                Assert.DoesNotContain("9000", log);
                Assert.Contains("--app=http://localhost:9001", log);
            }
        }

        // L7: --connect shows the dialog; OK on a remote server saves it first and stops the local tray.
        [Fact]
        public void ConnectDialogSavesTheRemoteTargetAndSignalsTheTray()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dorvotec-connect-" + Guid.NewGuid().ToString("N"));
            var seed = new ClientTargetConfig();
            seed.RecentRemotes.Add(new ClientRemoteEntry { Url = "http://LOCALHOST:9000", Label = "old" });
            seed.RecentRemotes.Add(new ClientRemoteEntry { Url = "https://b.example", Label = "b" });
            ClientTargetConfig result = null;
            string refused = null;
            Ui.Run(() =>
            {
                ConnectionTargetDialog dialog = null;
                Ui.Script(
                    () => (dialog = Application.OpenForms.OfType<ConnectionTargetDialog>().FirstOrDefault()) != null,
                    () =>
                    {
                        Assert.Equal("서버 연결 설정", dialog.Text);
                        Ui.Find<RadioButton>(dialog, "rbRemote").Checked = true;
                        Ui.Find<TextBox>(dialog, "txtUrl").Text = "example.com";
                        Ui.Click(dialog, (Button)dialog.AcceptButton);
                        return true;
                    },
                    () => (refused = Ui.CloseMessageBox()) != null,
                    () =>
                    {
                        Assert.True(dialog.Visible);
                        Ui.Find<TextBox>(dialog, "txtUrl").Text = " localhost:9000/ ";
                        Ui.Find<TextBox>(dialog, "txtLabel").Text = "home";
                        Ui.Click(dialog, (Button)dialog.AcceptButton);
                        return true;
                    });
                result = DraleDex.Program.ShowSingleConnectionTargetDialog(null, dir, seed);
            });
            Assert.Contains("http:// 또는 https://", refused);
            Assert.Equal("http://localhost:9000", result.RemoteUrl);
            ClientTargetConfig saved = ClientTargetStore.Load(dir);
            Assert.Equal("remote", saved.Mode);
            Assert.Equal(new[] { "http://localhost:9000|home", "https://b.example|b" },
                saved.RecentRemotes.Select(e => e.Url + "|" + e.Label));
            Assert.True(File.Exists(Path.Combine(dir, "stop_local_tray.signal")));
            Directory.Delete(dir, true);
        }

        // L7: choosing local keeps the remote details and clears the stop signal; Cancel changes nothing.
        [Fact]
        public void ConnectDialogLocalClearsTheSignalAndCancelChangesNothing()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dorvotec-connect-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "stop_local_tray.signal"), "remote");
            ClientTargetStore.Save(dir, new ClientTargetConfig { Mode = "remote", RemoteUrl = "http://nas:8282", RemoteLabel = "nas" });
            ClientTargetConfig cancelled = new ClientTargetConfig();
            Ui.Run(() =>
            {
                Func<string, Func<bool>> press = name => () =>
                {
                    var dialog = Application.OpenForms.OfType<ConnectionTargetDialog>().FirstOrDefault();
                    if (dialog == null) return false;
                    if (name == "cancel")
                    {
                        Ui.Click(dialog, (Button)dialog.CancelButton);
                        return true;
                    }
                    Ui.Find<RadioButton>(dialog, "rbLocal").Checked = true;
                    Ui.Click(dialog, (Button)dialog.AcceptButton);
                    return true;
                };
                Ui.Script(press("cancel"));
                cancelled = DraleDex.Program.ShowSingleConnectionTargetDialog(null, dir, null);
                Assert.True(File.Exists(Path.Combine(dir, "stop_local_tray.signal")));
                Ui.Script(press("local"));
                DraleDex.Program.ShowSingleConnectionTargetDialog(null, dir, null);
            });
            Assert.Null(cancelled);
            ClientTargetConfig saved = ClientTargetStore.Load(dir);
            Assert.Equal("local", saved.Mode);
            Assert.Equal("http://nas:8282", saved.RemoteUrl);
            Assert.False(File.Exists(Path.Combine(dir, "stop_local_tray.signal")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RemoteUrlRules()
        {
            string url, problem;
            bool confirm;
            Assert.True(ClientTargetStore.TryNormalizeRemoteUrl("192.168.0.10:8282/", out url, out confirm, out problem));
            Assert.Equal("http://192.168.0.10:8282", url);
            Assert.False(confirm);
            Assert.True(ClientTargetStore.TryNormalizeRemoteUrl("http://dorvotec.example.com", out url, out confirm, out problem));
            Assert.True(confirm);
            Assert.True(ClientTargetStore.TryNormalizeRemoteUrl("https://dorvotec.example.com/", out url, out confirm, out problem));
            Assert.False(confirm);
            Assert.False(ClientTargetStore.TryNormalizeRemoteUrl("ftp://10.0.0.1", out url, out confirm, out problem));
            Assert.Equal("http:// 또는 https:// 주소만 지원합니다.", problem);
            Assert.False(ClientTargetStore.TryNormalizeRemoteUrl("  ", out url, out confirm, out problem));
            Assert.Equal("원격 서버 주소를 입력해 주세요.", problem);
        }

        [Fact]
        public void SavedRecentListHoldsEightWithoutRepeats()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dorvotec-store-" + Guid.NewGuid().ToString("N"));
            var cfg = new ClientTargetConfig { Mode = "remote", RemoteUrl = "http://h5:1", RemoteLabel = " five " };
            for (int i = 0; i < 12; i++) cfg.RecentRemotes.Add(new ClientRemoteEntry { Url = "http://h" + i + ":1", Label = "" });
            ClientTargetStore.Save(dir, cfg);
            ClientTargetConfig loaded = ClientTargetStore.Load(dir);
            Assert.Equal(8, loaded.RecentRemotes.Count);
            Assert.Equal("http://h5:1", loaded.RecentRemotes[0].Url);
            Assert.Equal("five", loaded.RecentRemotes[0].Label);
            Assert.Single(loaded.RecentRemotes, e => e.Url == "http://h5:1");
            Directory.Delete(dir, true);
        }
    }
}
