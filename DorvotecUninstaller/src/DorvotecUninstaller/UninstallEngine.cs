/*
 * Removes an installed copy of the app. It reads the installed version, resolves the host
 * configuration folder, stops the app's processes and deletes its folders with retries. It then
 * removes shortcuts and the per-user uninstall registry entry, and leaves deletion of the running
 * executable to a delayed cmd.exe. PerformUninstall drives the sequence and reports progress
 * through a callback. isDefaultInstall switches between per-user locations (environment variables,
 * LocalApplicationData, the registry) and paths under the install root. Nearly every step swallows
 * its own exceptions, so failures surface only through the boolean results of folder deletion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DorvotecUninstaller
{
    internal static class UninstallEngine
    {
        public const string UninstallRegKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dorvotec";

        public static string ReadAppVersion(string installRoot, bool isDefaultInstall)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(installRoot))
                {
                    string versionPy = Path.Combine(installRoot, "app", "backend", "version.py");
                    if (File.Exists(versionPy))
                    {
                        string text = File.ReadAllText(versionPy, Encoding.UTF8);
                        // Accepts either quote style and any spaces around the equals sign, so
                        // __version__ = '1.3.0' captures 1.3.0.
                        Match m = Regex.Match(text, "__version__\\s*=\\s*[\"']([^\"']+)[\"']");
                        if (m.Success && !string.IsNullOrWhiteSpace(m.Groups[1].Value))
                            return m.Groups[1].Value.Trim();
                    }
                }
            }
            catch { }

            if (isDefaultInstall)
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallRegKey))
                    {
                        if (key != null)
                        {
                            string v = Convert.ToString(key.GetValue("DisplayVersion") ?? "").Trim();
                            if (!string.IsNullOrEmpty(v)) return v;
                        }
                    }
                }
                catch { }
            }

            string fallback = "0.12.0";
            try
            {
                var fvi = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
                if (!string.IsNullOrWhiteSpace(fvi.ProductVersion))
                {
                    string execVersion = fvi.ProductVersion.Trim();
                    string[] parts = execVersion.Split('.');
                    if (parts.Length == 4 && parts[3] == "0")
                        execVersion = parts[0] + "." + parts[1] + "." + parts[2];
                    fallback = execVersion;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Default installs use an explicit directory variable first, then the folder of a
        /// configured settings file, then a folder under LocalApplicationData. Other installs
        /// always use host_config inside the install root.
        /// </summary>
        public static string ResolveHostConfigDir(string installRoot, bool isDefaultInstall)
        {
            if (isDefaultInstall)
            {
                string env = Environment.GetEnvironmentVariable("DORVOTEC_HOST_CONFIG_DIR");
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
                string settingsEnv = Environment.GetEnvironmentVariable("DORVOTEC_SERVER_CONFIG_FILE");
                if (!string.IsNullOrWhiteSpace(settingsEnv))
                    return Path.GetDirectoryName(settingsEnv.Trim());
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "Dorvotec", "host_config");
            }
            return Path.Combine(installRoot, "host_config");
        }

        /// <summary>
        /// Stops the app in two passes. For default installs it first targets the process named in
        /// the pid file. It then targets any python, pythonw or app-named process whose executable
        /// path or command line lies under the install root, skipping this uninstaller itself.
        /// </summary>
        public static void StopRunningProcesses(string installRoot, bool isDefaultInstall)
        {
            string hostConfig = ResolveHostConfigDir(installRoot, isDefaultInstall);
            string pidPath = Path.Combine(hostConfig, "dorvotec.pid");

            if (isDefaultInstall)
            {
                try
                {
                    if (File.Exists(pidPath))
                    {
                        string raw = File.ReadAllText(pidPath, Encoding.UTF8).Trim();
                        int pid;
                        // The pid file may hold "pid:suffix"; only the part before the first colon
                        // is parsed, and zero or negative values are ignored. A stale file's number
                        // may belong to another program by now, so only a process with one of the
                        // app's names (as in the search below) is killed.
                        if (int.TryParse(raw.Split(':')[0], out pid) && pid > 0)
                        {
                            try
                            {
                                Process p = Process.GetProcessById(pid);
                                if (p.ProcessName.StartsWith("python", StringComparison.OrdinalIgnoreCase)
                                    || p.ProcessName.Equals("Dorvotec", StringComparison.OrdinalIgnoreCase))
                                    p.Kill();
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            try
            {
                // Matching is case-insensitive by lowering both sides; the root always ends in one
                // separator, so a sibling folder whose name merely begins with it does not match.
                string root = installRoot.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant() + Path.DirectorySeparatorChar;
                // WMI filters only by image name; the path test below decides which of those
                // processes belong to this install.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process WHERE Name='python.exe' OR Name='pythonw.exe' OR Name='Dorvotec.exe'"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string exe = Convert.ToString(mo["ExecutablePath"] ?? "").ToLowerInvariant();
                        string cmd = Convert.ToString(mo["CommandLine"] ?? "").ToLowerInvariant();
                        if ((exe.Length > 0 && exe.StartsWith(root)) ||
                            (cmd.Length > 0 && cmd.Contains(root)))
                        {
                            int pid = Convert.ToInt32(mo["ProcessId"]);
                            if (pid != Process.GetCurrentProcess().Id)
                            {
                                try { Process.GetProcessById(pid).Kill(); } catch { }
                            }
                        }
                    }
                }
            }
            catch { }

            // Gives killed processes time to exit and release their files before PerformUninstall
            // starts deleting folders.
            System.Threading.Thread.Sleep(600);

            // Only default installs clear the pid and port files here; for other installs
            // host_config is left untouched by this method.
            if (isDefaultInstall)
            {
                try
                {
                    if (File.Exists(pidPath)) File.Delete(pidPath);
                }
                catch { }
                string portPath = Path.Combine(hostConfig, "dorvotec.port");
                try { if (File.Exists(portPath)) File.Delete(portPath); } catch { }
            }
        }

        /// <summary>
        /// Returns true when the folder is gone or never existed. Each of up to five attempts first
        /// resets every file's attributes to Normal, because Directory.Delete fails on read-only
        /// files, then deletes recursively. A failed attempt waits 450 ms before retrying, so a
        /// locked folder costs about 2.25 s before the final existence check decides the result.
        /// </summary>
        public static bool DeleteDirectoryRobust(string dirPath)
        {
            if (!Directory.Exists(dirPath)) return true;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    foreach (string f in Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                    }
                    Directory.Delete(dirPath, true);
                    return true;
                }
                catch
                {
                    System.Threading.Thread.Sleep(450);
                }
            }
            return !Directory.Exists(dirPath);
        }

        private static void DeleteShortcutIfPresent(string lnkPath)
        {
            try { if (File.Exists(lnkPath)) File.Delete(lnkPath); } catch { }
        }

        /// <summary>
        /// Processes are stopped before any deletion so that open files do not block it. Only the
        /// app and runtime folders decide success; the backups, webview2_profile and config folders
        /// are deleted on a best-effort basis. onProgress must be non-null and is called
        /// synchronously with 12, 38 and 68, then 82 when purging, 92 for a successful default
        /// install, and 100 only on success.
        /// </summary>
        public static bool PerformUninstall(
            string installRoot,
            bool isDefaultInstall,
            bool purgeConfig,
            Action<int, string> onProgress)
        {
            string hostConfig = ResolveHostConfigDir(installRoot, isDefaultInstall);
            onProgress(12, "실행 중인 페이퍼다나 종료 중...");
            StopRunningProcesses(installRoot, isDefaultInstall);

            onProgress(38, "프로그램 파일 삭제 중...");
            bool appOk = DeleteDirectoryRobust(Path.Combine(installRoot, "app"));

            onProgress(68, "실행 환경 정리 중...");
            bool runtimeOk = DeleteDirectoryRobust(Path.Combine(installRoot, "runtime"));
            DeleteDirectoryRobust(Path.Combine(installRoot, "pre_update_backups"));

            if (isDefaultInstall)
            {
                string userProfile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dorvotec", "webview2_profile");
                DeleteDirectoryRobust(userProfile);
            }

            // The host config folder, which also holds the pid and port files, is deleted only
            // when purgeConfig is set.
            if (purgeConfig)
            {
                onProgress(82, "설정 및 검색 색인 파일 삭제 중...");
                DeleteDirectoryRobust(hostConfig);
            }

            bool success = appOk && runtimeOk;
            // Shortcuts and the registry entry are removed only after full success, so a partial
            // failure leaves the app registered for another uninstall attempt. DeleteSubKeyTree
            // with false does not throw when the key is already gone.
            if (isDefaultInstall && success)
            {
                onProgress(92, "바로가기 및 앱 등록 정리 중...");
                DeleteShortcutIfPresent(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "Dorvotec.lnk"));
                DeleteShortcutIfPresent(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    "Dorvotec.lnk"));
                DeleteShortcutIfPresent(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    "Dorvotec.lnk"));
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallRegKey, false); }
                catch { }
            }

            if (success) onProgress(100, "제거가 완료되었습니다.");
            return success;
        }

        /// <summary>
        /// A running executable cannot delete itself, so a hidden cmd.exe first waits (three pings,
        /// about two seconds) and then force-deletes selfPath. It then removes the install root
        /// only if it is empty, since rmdir is run without /s. Starting in the temp folder keeps
        /// the shell from holding the install root as its current directory. Both paths are quoted
        /// for spaces, and a failure to start is ignored.
        /// </summary>
        public static void ScheduleSelfDeletion(string selfPath, string installRoot)
        {
            try
            {
                string cmd = string.Format(
                    "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{0}\" 2>nul & rmdir \"{1}\" 2>nul",
                    selfPath,
                    installRoot.TrimEnd(Path.DirectorySeparatorChar));
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = cmd,
                    WorkingDirectory = Path.GetTempPath(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                Process.Start(psi);
            }
            catch { }
        }
    }
}
