using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// An example per-user install in a scratch folder, laid out and started by the README's
    /// start script (stubs/start.sh) as a user starts the programs.
    /// </summary>
    internal sealed class Demo : IDisposable
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(Demo).Assembly.Location), "..", "..", "..", ".."));

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dorvotec-test-" + Guid.NewGuid().ToString("N"));
        public string Home { get { return Path.Combine(Dir, "home"); } }
        public string Root { get { return Path.Combine(Dir, "data", "Dorvotec"); } }
        public string HostConfig { get { return Path.Combine(Root, "host_config"); } }
        public string App { get { return Path.Combine(Root, "app"); } }

        public Demo()
        {
            Assert0(Start("layout").Wait());
        }

        private static void Assert0(int code)
        {
            if (code != 0) throw new InvalidOperationException("layout failed: " + code);
        }

        public Started Start(string program, params string[] args)
        {
            var psi = new ProcessStartInfo("bash")
            {
                Arguments = string.Join(" ", new[] { Path.Combine(Repo, "stubs", "start.sh"), program }
                    .Concat(args).Select(a => "\"" + a + "\"")),
                UseShellExecute = false
            };
            psi.EnvironmentVariables["DORVOTEC_DEMO_DIR"] = Dir;
            return new Started(Process.Start(psi));
        }

        public string Log(string name)
        {
            string path = Path.Combine(Home, name);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>Waits until the stand-in's log holds the text; the stand-ins run after the launcher exits.</summary>
        public string WaitForLog(string name, string text)
        {
            for (int i = 0; i < 100 && !Log(name).Contains(text); i++) Thread.Sleep(100);
            return Log(name);
        }

        public void Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void Dispose()
        {
            // The backend stand-in exits when the stop signal appears.
            try
            {
                Directory.CreateDirectory(HostConfig);
                File.WriteAllText(Path.Combine(HostConfig, "stop_local_tray.signal"), "remote");
                Thread.Sleep(500);
                Directory.Delete(Dir, true);
            }
            catch { }
        }
    }

    internal sealed class Started
    {
        private readonly Process _process;

        public Started(Process process)
        {
            _process = process;
        }

        public int Wait()
        {
            if (!_process.WaitForExit(60000))
            {
                _process.Kill();
                throw new TimeoutException("the program did not exit");
            }
            return _process.ExitCode;
        }

        public bool HasExited { get { return _process.HasExited; } }

        /// <summary>Waits for a window with this exact title and sends it a key (closing a message box).</summary>
        public void PressOn(string title, string key)
        {
            // xdotool's name search does not match Korean titles, so each window's name is compared.
            const string script = "for i in $(seq 100); do for w in $(xdotool search --onlyvisible --name .); do "
                + "if [ \"$(xdotool getwindowname $w)\" = \"$1\" ]; then sleep 0.3; xdotool key --window $w $2; exit 0; fi; "
                + "done; sleep 0.3; done; exit 1";
            var psi = new ProcessStartInfo("bash", "-c '" + script + "' press \"" + title + "\" " + key) { UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("no window titled " + title);
            }
        }
    }

    /// <summary>Runs WinForms code in this process on its own STA thread.</summary>
    internal static class Ui
    {
        public static void Run(Action body)
        {
            Exception error = null;
            var t = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            if (!t.Join(60000)) throw new TimeoutException("the UI thread did not finish");
            if (error != null) throw new InvalidOperationException("the UI thread failed", error);
        }

        /// <summary>
        /// Every 150 ms runs the current step until it returns true, then moves to the next one.
        /// Steps that open a modal box post their click, so the timer keeps ticking.
        /// </summary>
        public static void Script(params Func<bool>[] steps)
        {
            int i = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                if (i < steps.Length && steps[i]()) i++;
                if (i >= steps.Length) timer.Stop();
            };
            timer.Start();
        }

        /// <summary>Closes an open message box and returns its text, or null when none is open.</summary>
        public static string CloseMessageBox()
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            if (box == null) return null;
            // Mono's message box paints its text itself and keeps it in a private field.
            var field = box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            string text = box.Text + "\n" + (field != null ? field.GetValue(box) as string : "");
            box.Close();
            return text;
        }

        public static void Click(Control owner, Button button)
        {
            owner.BeginInvoke((Action)button.PerformClick);
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }
    }
}
