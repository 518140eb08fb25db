/*
 * Launches the app from the command line: it parses switches, finds a host config directory, and
 * then takes one of several paths. Those paths are: show the connection dialog, open a window on a
 * given URL, open a remote server URL, or start a local Python tray backend and wait for it to
 * publish a port. The launcher and the backend share state through files in the host config
 * directory: a port file, an error log, a stop signal file and server_config.json. Named mutexes
 * guard the connection dialog and the main WebView window, and existing windows are found by
 * enumerating visible top-level windows by title and class. Opening a URL tries an embedded
 * WebView2 window first, then a Chromium browser in app mode, then the shell's default handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace DraleDex
{
    /// <summary>
    /// Apart from constants, the only static state is _activeConnectDialog; everything else passes
    /// through parameters or through files in the host config directory.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Window message posted by CloseExistingAppWindows; it asks each window to close as if the
        /// user had closed it, and it does not block the caller.
        /// </summary>
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// File names are lower case because IsSupportedChromiumExe lower-cases the candidate
        /// before comparing. The array order is also the order in which FindWindowsChromiumBrowser
        /// searches the App Paths registry keys.
        /// </summary>
        private static readonly string[] ChromiumExeNames = new[]
        {
            "msedge.exe",
            "chrome.exe",
            "brave.exe",
            "whale.exe",
            "vivaldi.exe"
        };

        // Keep a handle to the active connection dialog so we can bring it to
        // front if the user clicks the taskbar/Start entry while the dialog is
        // still open (e.g. they moved the dialog and then minimized it).
        private static ConnectionTargetDialog _activeConnectDialog;

        /// <summary>
        /// Tries the newer context-based DPI call first and uses the legacy system-wide call only
        /// if that fails or throws, for example when the entry point is missing on older Windows.
        /// Main calls this before any form exists.
        /// </summary>
        private static void EnableHighDpi()
        {
            try
            {
                // Returns on success so that only one of the two DPI calls takes effect.
                if (NativeWin32.SetProcessDpiAwarenessContext(new IntPtr(-4))) return;
            }
            catch { }
            try
            {
                NativeWin32.SetProcessDPIAware();
            }
            catch { }
        }

        /// <summary>
        /// Precedence is: DORVOTEC_HOST_CONFIG_DIR, then the folder holding
        /// DORVOTEC_SERVER_CONFIG_FILE, then two checkout layouts, then the per-user LocalAppData
        /// folder. Example: for appDir C:\ws\app, where C:\ws\dev and C:\ws\.git exist, the result
        /// is C:\ws\dev\runtime\host_config.
        /// </summary>
        private static string ResolveHostConfigDir(string appDir)
        {
            string fromEnv = Environment.GetEnvironmentVariable("DORVOTEC_HOST_CONFIG_DIR");
            if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv.Trim();

            string serverCfg = Environment.GetEnvironmentVariable("DORVOTEC_SERVER_CONFIG_FILE");
            if (!string.IsNullOrWhiteSpace(serverCfg))
            {
                // The port file, log and server_config.json are then read next to the file named
                // by the variable.
                return Path.GetDirectoryName(serverCfg.Trim());
            }

            // Trailing separators are trimmed so that GetFileName returns the last folder name
            // instead of an empty string.
            string normalized = appDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(normalized);
            // Checkout layout: the exe runs from <root>\app and the root also holds dev and .git.
            if (!string.IsNullOrEmpty(parent) &&
                string.Equals(Path.GetFileName(normalized), "app", StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(Path.Combine(parent, "dev")) &&
                Directory.Exists(Path.Combine(parent, ".git")))
            {
                return Path.Combine(parent, "dev", "runtime", "host_config");
            }

            // Runtime layout: <ws>\<x>\runtime\bin with .git in <ws>. Example:
            // C:\ws\dev\runtime\bin gives runtime C:\ws\dev\runtime, grandparent C:\ws, and the
            // result C:\ws\dev\runtime\host_config, the same folder as the app layout above.
            string runtimeDir = parent;
            if (!string.IsNullOrEmpty(runtimeDir) &&
                string.Equals(Path.GetFileName(normalized), "bin", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFileName(runtimeDir), "runtime", StringComparison.OrdinalIgnoreCase))
            {
                string runtimeParent = Path.GetDirectoryName(runtimeDir);
                string wsRoot = !string.IsNullOrEmpty(runtimeParent) ? Path.GetDirectoryName(runtimeParent) : null;
                if (!string.IsNullOrEmpty(wsRoot) && Directory.Exists(Path.Combine(wsRoot, ".git")))
                {
                    return Path.Combine(runtimeDir, "host_config");
                }
            }

            // Fallback for installed builds: %LOCALAPPDATA%\Dorvotec\host_config.
            string userConfigRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Reached when no variable is set and neither checkout layout matches, as in an
            // installed copy.
            return Path.Combine(userConfigRoot, "Dorvotec", "host_config");
        }

        /// <summary>
        /// Returns &lt;ws&gt; only when exeDir is &lt;ws&gt;\&lt;x&gt;\runtime\bin and &lt;ws&gt;
        /// contains both .git and app\backend; in every other case it returns null, including on
        /// exceptions. Main uses a non-null result to run the backend from &lt;ws&gt;\app instead
        /// of the exe folder.
        /// </summary>
        private static string ResolveDevWorkspaceRoot(string exeDir)
        {
            try
            {
                string trimmed = (exeDir ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string runtimeDir = Path.GetDirectoryName(trimmed);
                if (!string.IsNullOrEmpty(runtimeDir) && string.Equals(Path.GetFileName(trimmed), "bin", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileName(runtimeDir), "runtime", StringComparison.OrdinalIgnoreCase))
                {
                    string runtimeParent = Path.GetDirectoryName(runtimeDir);
                    string wsRoot = !string.IsNullOrEmpty(runtimeParent) ? Path.GetDirectoryName(runtimeParent) : null;
                    if (!string.IsNullOrEmpty(wsRoot)
                        && Directory.Exists(Path.Combine(wsRoot, ".git"))
                        && Directory.Exists(Path.Combine(wsRoot, "app", "backend")))
                    {
                        return wsRoot;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Puts the WebView2 profile beside host_config so both share one runtime folder. Example:
        /// host config ...\Local\Dorvotec\host_config gives ...\Local\Dorvotec\webview2_profile.
        /// The final LocalAppData fallback is reached only when hostConfigDir has no parent
        /// directory.
        /// </summary>
        private static string ResolveWebView2UserDataDir(string appDir, string hostConfigDir)
        {
            string normalized = appDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(normalized);
            if (!string.IsNullOrEmpty(parent) &&
                string.Equals(Path.GetFileName(normalized), "bin", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFileName(parent), "runtime", StringComparison.OrdinalIgnoreCase))
            {
                // An exe in runtime\bin keeps its profile in runtime\webview2_profile, whatever
                // the host config directory is.
                return Path.Combine(parent, "webview2_profile");
            }

            string runtimeFromHostCfg = Path.GetDirectoryName(hostConfigDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (!string.IsNullOrEmpty(runtimeFromHostCfg))
            {
                return Path.Combine(runtimeFromHostCfg, "webview2_profile");
            }

            string userConfigRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(userConfigRoot, "Dorvotec", "webview2_profile");
        }

        /// <summary>
        /// Reads the first token before any newline or colon and accepts it only within 1..65535;
        /// otherwise it returns fallbackPort. Examples: "51234\r\n" gives 51234, "51234:abc" gives
        /// 51234, and "70000" or "abc" gives the fallback.
        /// </summary>
        private static int ReadPortFile(string portFile, int fallbackPort)
        {
            try
            {
                if (File.Exists(portFile))
                {
                    string raw = File.ReadAllText(portFile, Encoding.UTF8).Trim();
                    // An empty or whitespace-only file gives an empty array, so [0] throws. The
                    // catch below then returns the fallback.
                    string portToken = raw.Split(new[] { '\r', '\n', ':' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    int parsed;
                    if (int.TryParse(portToken, out parsed) && parsed >= 1 && parsed <= 65535)
                    {
                        return parsed;
                    }
                }
            }
            catch { }
            return fallbackPort;
        }

        /// <summary>
        /// Probes IPv4 loopback with a 350 ms limit. A timeout returns false without EndConnect,
        /// and a refused connection makes EndConnect throw, which also returns false. Disposing the
        /// client closes the socket in both cases.
        /// </summary>
        private static bool IsPortListening(int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect("127.0.0.1", port, null, null);
                    bool connected = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(350));
                    if (!connected) return false;
                    c.EndConnect(ar);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the SHA-256 digest of the file as upper-case hex, 64 characters. Main compares
        /// it with the marker ignoring case, so the marker's letter case doesn't matter.
        /// </summary>
        private static string ComputeSha256Hex(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Shell execution hands the URL to whatever handler Windows has registered for it.
        /// Failures are swallowed, so the user may see nothing open and get no message.
        /// </summary>
        private static void OpenBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// WinForms windows match the exact brand title or a "Dorvotec [" / "페이퍼다나 [" prefix.
        /// Chromium app windows must match the brand title exactly.
        /// </summary>
        private static bool IsMatchingDorvotecTitle(string title, string cls)
        {
            // Only window class prefixes for WinForms and Chromium top-level windows can match;
            // any other class returns false. Example: "Dorvotec [remote]" matches in a WinForms
            // window but not in a Chromium window.
            if (cls.StartsWith("WindowsForms10.", StringComparison.Ordinal))
            {
                return string.Equals(title, PaperBrand.Title, StringComparison.Ordinal) ||
                       string.Equals(title, PaperBrand.TitleKo, StringComparison.Ordinal) ||
                       title.StartsWith("Dorvotec [", StringComparison.Ordinal) ||
                       title.StartsWith("페이퍼다나 [", StringComparison.Ordinal);
            }
            // For Chromium windows only the two exact brand titles count, so a browser tab whose
            // title merely starts with the brand is left alone.
            if (cls.StartsWith("Chrome_WidgetWin_", StringComparison.Ordinal))
            {
                return string.Equals(title, PaperBrand.Title, StringComparison.Ordinal) ||
                       string.Equals(title, PaperBrand.TitleKo, StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Collects every visible top-level window whose title and class pass
        /// IsMatchingDorvotecTitle, in the order EnumWindows reports them. If enumeration throws,
        /// it returns the windows found so far.
        /// </summary>
        private static System.Collections.Generic.List<IntPtr> FindExistingAppWindows()
        {
            System.Collections.Generic.List<IntPtr> found = new System.Collections.Generic.List<IntPtr>();
            try
            {
                // The delegate is kept in a local variable so it stays reachable during the
                // synchronous EnumWindows call. Returning true continues the enumeration.
                NativeWin32.EnumWindowsProc cb = delegate (IntPtr hWnd, IntPtr lParam)
                {
                    if (!NativeWin32.IsWindowVisible(hWnd)) return true;
                    int len = NativeWin32.GetWindowTextLengthW(hWnd);
                    // Untitled windows and titles over 128 characters are skipped before the class
                    // is read, since no accepted title is that long.
                    if (len <= 0 || len > 128) return true;
                    StringBuilder sb = new StringBuilder(len + 1);
                    NativeWin32.GetWindowTextW(hWnd, sb, sb.Capacity);
                    string title = sb.ToString().Trim();
                    StringBuilder clsBuf = new StringBuilder(128);
                    NativeWin32.GetClassNameW(hWnd, clsBuf, clsBuf.Capacity);
                    string cls = clsBuf.ToString();
                    if (IsMatchingDorvotecTitle(title, cls)) found.Add(hWnd);
                    return true;
                };
                NativeWin32.EnumWindows(cb, IntPtr.Zero);
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Brings the first matched window forward: ShowWindow runs only when the window is
        /// minimized, then the foreground is requested. It returns true whenever a window was
        /// found, even if Windows refuses the foreground change, because the result of
        /// SetForegroundWindow is ignored.
        /// </summary>
        private static bool FocusExistingAppWindow()
        {
            try
            {
                var wins = FindExistingAppWindows();
                if (wins.Count == 0) return false;
                IntPtr hWnd = wins[0];
                if (NativeWin32.IsIconic(hWnd)) NativeWin32.ShowWindow(hWnd, 9);
                NativeWin32.AllowSetForegroundWindow(-1);
                NativeWin32.SetForegroundWindow(hWnd);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts a close request to every matched window, then polls up to 15 times at 40 ms (about
        /// 600 ms) until none is visible. It returns after that even if some window stays open.
        /// Main calls it after the connection dialog changes the target.
        /// </summary>
        public static void CloseExistingAppWindows()
        {
            try
            {
                var wins = FindExistingAppWindows();
                if (wins.Count == 0) return;
                foreach (IntPtr hWnd in wins)
                {
                    try { NativeWin32.PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); } catch { }
                }
                // This short wait gives closing windows time to release the WebView mutex before
                // the relaunch tries to take it.
                for (int i = 0; i < 15; i++)
                {
                    bool anyVisible = false;
                    foreach (IntPtr hWnd in wins)
                    {
                        if (NativeWin32.IsWindowVisible(hWnd)) { anyVisible = true; break; }
                    }
                    if (!anyVisible) break;
                    Thread.Sleep(40);
                }
            }
            catch { }
        }

        /// <summary>
        /// The file's presence is the signal. The directory is created first so the write also
        /// works before the host config folder exists. Any failure is silently ignored.
        /// </summary>
        public static void SignalStopLocalTray(string hostConfigDir)
        {
            try
            {
                Directory.CreateDirectory(hostConfigDir);
                File.WriteAllText(Path.Combine(hostConfigDir, "stop_local_tray.signal"), "remote", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Called when local mode is saved and on every normal local start, so a signal left over
        /// from an earlier remote choice is removed.
        /// </summary>
        public static void ClearStopLocalTraySignal(string hostConfigDir)
        {
            try
            {
                string sigFile = Path.Combine(hostConfigDir, "stop_local_tray.signal");
                if (File.Exists(sigFile)) File.Delete(sigFile);
            }
            catch { }
        }

        // Read open_in_app_window from server_config.json without pulling in a full JSON parser.
        private static bool ReadOpenInAppWindowSetting(string hostConfigDir)
        {
            // Defaults to true when the file is missing, unreadable, or has no matching key. Only
            // an unquoted true or false matches, so "open_in_app_window": "false" (quoted) still
            // yields true. The first match anywhere in the file wins, even inside a nested object.
            try
            {
                string cfgFile = Path.Combine(hostConfigDir, "server_config.json");
                if (!File.Exists(cfgFile)) return true;
                string raw = File.ReadAllText(cfgFile, Encoding.UTF8);
                Match m = Regex.Match(raw, @"""open_in_app_window""\s*:\s*(true|false)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    return string.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Gets the program path from a shell open command. Examples: "\"C:\P F\x.exe\" -a %1"
        /// gives C:\P F\x.exe, "C:\Tools\b.exe -x" gives C:\Tools\b.exe, and "foo bar" gives foo.
        /// An empty pair of quotes falls through to the .exe search.
        /// </summary>
        private static string ExtractExePath(string rawCommand)
        {
            if (string.IsNullOrWhiteSpace(rawCommand)) return string.Empty;
            string cmd = rawCommand.Trim();
            if (cmd.StartsWith("\"", StringComparison.Ordinal))
            {
                int endQuote = cmd.IndexOf('"', 1);
                if (endQuote > 1) return cmd.Substring(1, endQuote - 1).Trim();
            }
            int exeMarker = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeMarker > 0) return cmd.Substring(0, exeMarker + 4).Trim();
            return cmd.Split(' ')[0].Trim();
        }

        /// <summary>
        /// The file must exist and its name must equal one of ChromiumExeNames ignoring case; its
        /// folder is not checked.
        /// </summary>
        private static bool IsSupportedChromiumExe(string exePath)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return false;
            string fileName = Path.GetFileName(exePath).ToLowerInvariant();
            foreach (string exe in ChromiumExeNames)
            {
                if (fileName == exe) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the per-user http UserChoice ProgId, then the default value of
        /// HKCR\&lt;ProgId&gt;\shell\open\command. It returns an empty string if any key or value
        /// is missing, the path does not exist, or an exception occurs.
        /// </summary>
        private static string FindDefaultBrowserExe()
        {
            try
            {
                string progId = null;
                const string userChoiceKey = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
                using (RegistryKey userChoice = Registry.CurrentUser.OpenSubKey(userChoiceKey))
                {
                    if (userChoice != null) progId = userChoice.GetValue("ProgId") as string;
                }
                if (string.IsNullOrWhiteSpace(progId)) return string.Empty;

                string openCommandKey = progId.Trim() + @"\shell\open\command";
                using (RegistryKey cmdKey = Registry.ClassesRoot.OpenSubKey(openCommandKey))
                {
                    if (cmdKey != null)
                    {
                        string exePath = ExtractExePath(cmdKey.GetValue("") as string);
                        if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath)) return exePath;
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Three tiers, each tried only if the one before finds nothing: the default browser when
        /// it is a supported Chromium executable, then App Paths for each name (current user before
        /// local machine), then fixed install paths.
        /// </summary>
        private static string FindWindowsChromiumBrowser()
        {
            string preferred = FindDefaultBrowserExe();
            if (IsSupportedChromiumExe(preferred)) return preferred;

            foreach (string exe in ChromiumExeNames)
            {
                RegistryKey[] roots = new[] { Registry.CurrentUser, Registry.LocalMachine };
                foreach (RegistryKey root in roots)
                {
                    try
                    {
                        using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
                        {
                            if (k != null)
                            {
                                // App Paths values may be quoted, so the quotes are trimmed before
                                // File.Exists. A missing value becomes an empty string, which does
                                // not exist as a file.
                                string p = (k.GetValue("") as string ?? string.Empty).Trim().Trim('"');
                                if (File.Exists(p)) return p;
                            }
                        }
                    }
                    catch { }
                }
            }

            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // All five browsers are tried under the x86 Program Files folder, then under Program
            // Files, then under per-user LocalAppData. Empty folder paths are skipped.
            string[] bases = new[] { programFilesX86, programFiles, localAppData };
            string[] relativePaths = new[]
            {
                @"Microsoft\Edge\Application\msedge.exe",
                @"Google\Chrome\Application\chrome.exe",
                @"BraveSoftware\Brave-Browser\Application\brave.exe",
                @"Naver\Naver Whale\Application\whale.exe",
                @"Vivaldi\Application\vivaldi.exe"
            };

            foreach (string b in bases)
            {
                if (string.IsNullOrEmpty(b)) continue;
                foreach (string rp in relativePaths)
                {
                    string candidate = Path.Combine(b, rp);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Needs both WebView2Loader.dll beside the exe and a non-empty installed runtime version.
        /// Any exception, such as a missing runtime, yields false, and callers then fall back to a
        /// browser.
        /// </summary>
        private static bool IsWebView2Available(string appDir)
        {
            try
            {
                string loaderPath = Path.Combine(appDir, "WebView2Loader.dll");
                if (!File.Exists(loaderPath)) return false;
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                return !string.IsNullOrEmpty(version);
            }
            catch { return false; }
        }

        /// <summary>
        /// Main windows focus an existing window unless bypassFocusCheck is set, then take the
        /// window mutex. Secondary windows skip both steps. Application.Run blocks until the form
        /// closes. releaseMutex is passed to the form so it can release the guard early, and the
        /// finally block releases it again; winMutex is nulled so a second release does nothing.
        /// </summary>
        private static void RunWebViewWindow(string url, string appDir, string hostConfigDir, bool isMainWindow, bool isRemoteMode, string remoteLabel, bool bypassFocusCheck)
        {
            if (isMainWindow && !bypassFocusCheck && FocusExistingAppWindow()) return;

            // Process-global single-instance guard for the main WebView window.
            bool createdNew = false;
            Mutex winMutex = null;
            Action releaseMutex = () =>
            {
                if (winMutex != null)
                {
                    try { winMutex.Dispose(); } catch { }
                    winMutex = null;
                }
            };

            try
            {
                if (isMainWindow)
                {
                    // After CloseExistingAppWindows() signals WM_CLOSE, the old form still
                    // holds the mutex while closing. Poll briefly until released.
                    for (int i = 0; i < 15; i++)
                    {
                        // With initiallyOwned false the mutex is not acquired: the open handle
                        // keeps the named object alive, and createdNew says whether this process
                        // made it. Only relaunches retry, up to 15 times at 50 ms; a normal start
                        // stops after the first attempt.
                        winMutex = new Mutex(false, @"Local\Dorvotec_WebViewWindow_Mutex", out createdNew);
                        if (createdNew || !bypassFocusCheck) break;
                        try { winMutex.Dispose(); } catch { }
                        winMutex = null;
                        Thread.Sleep(50);
                    }
                    // If another window still holds the name after the retries, it is brought
                    // forward and no new window opens.
                    if (!createdNew)
                    {
                        FocusExistingAppWindow();
                        return;
                    }
                }

                // The profile folder is resolved only after the mutex check, so a refused start
                // never touches it.
                string userDataDir = ResolveWebView2UserDataDir(appDir, hostConfigDir);
                Application.Run(new DorvotecWebViewForm(url, hostConfigDir, userDataDir, isMainWindow, isRemoteMode, remoteLabel, releaseMutex, null));
            }
            finally
            {
                releaseMutex();
            }
        }

        /// <summary>
        /// forceApp wins over forceBrowser; with neither set, server_config.json decides. Example:
        /// forceBrowser true and forceApp false gives useApp false, so the URL goes straight to
        /// OpenBrowser. In app mode it tries WebView2, then Chromium with --app=url, and falls back
        /// to the default handler if both fail.
        /// </summary>
        private static void OpenDorvotec(string url, string appDir, string hostConfigDir,
            bool forceApp, bool forceBrowser, bool isRemoteMode, string remoteLabel, bool bypassFocusCheck)
        {
            bool useApp = forceApp || (!forceBrowser && ReadOpenInAppWindowSetting(hostConfigDir));
            if (useApp)
            {
                // Checked here as well as in RunWebViewWindow because the Chromium path below has
                // no check of its own.
                if (!bypassFocusCheck && FocusExistingAppWindow()) return;
                if (IsWebView2Available(appDir))
                {
                    RunWebViewWindow(url, appDir, hostConfigDir, true, isRemoteMode, remoteLabel, bypassFocusCheck);
                    return;
                }
                string chromium = FindWindowsChromiumBrowser();
                if (!string.IsNullOrEmpty(chromium))
                {
                    try
                    {
                        // Chromium is started directly rather than through the shell so the --app
                        // argument reaches it. If the start throws, the default browser is used
                        // instead.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = chromium,
                            Arguments = "--app=" + url,
                            UseShellExecute = false
                        });
                        return;
                    }
                    catch { }
                }
            }
            OpenBrowser(url);
        }

        /// <summary>
        /// Returns true if a connection dialog was brought forward. The in-process reference is
        /// tried first; otherwise it enumerates windows for the first visible WinForms window with
        /// one of the two exact dialog titles.
        /// </summary>
        private static bool FocusExistingConnectDialogWindow()
        {
            try
            {
                // Prefer the in-process reference: Form.Handle is the real HWND
                // even while the dialog is off-screen after a Minimize() call.
                if (_activeConnectDialog != null && !_activeConnectDialog.IsDisposed)
                {
                    NativeWin32.AllowSetForegroundWindow(-1);
                    NativeWin32.SetForegroundWindow(_activeConnectDialog.Handle);
                    _activeConnectDialog.Activate();
                    return true;
                }

                // Fallback: title enumeration, for a dialog owned by another
                // Dorvotec process.
                IntPtr found = IntPtr.Zero;
                NativeWin32.EnumWindows(delegate (IntPtr hWnd, IntPtr lParam)
                {
                    if (!NativeWin32.IsWindowVisible(hWnd)) return true;
                    int len = NativeWin32.GetWindowTextLengthW(hWnd);
                    // 64 characters is enough for both dialog titles, so longer titles are skipped
                    // without reading them.
                    if (len <= 0 || len > 64) return true;
                    StringBuilder sb = new StringBuilder(len + 1);
                    NativeWin32.GetWindowTextW(hWnd, sb, sb.Capacity);
                    string title = sb.ToString().Trim();
                    if (!string.Equals(title, "서버 연결 설정", StringComparison.Ordinal) &&
                        !string.Equals(title, "Dorvotec 서버 연결 설정", StringComparison.Ordinal))
                        return true;
                    StringBuilder clsBuf = new StringBuilder(128);
                    NativeWin32.GetClassNameW(hWnd, clsBuf, clsBuf.Capacity);
                    string cls = clsBuf.ToString();
                    if (!cls.StartsWith("WindowsForms10.", StringComparison.Ordinal)) return true;
                    found = hWnd;
                    // Returning false stops EnumWindows at the first match.
                    return false;
                }, IntPtr.Zero);
                if (found == IntPtr.Zero) return false;
                NativeWin32.AllowSetForegroundWindow(-1);
                NativeWin32.SetForegroundWindow(found);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the saved config, or null when the user cancels or another dialog is already
        /// open (that dialog is focused instead). The static field guards re-entry within this
        /// process, and the named mutex guards across processes. A null seed loads the stored
        /// config. On OK the result is saved and the stop signal is set or cleared to match its
        /// mode.
        /// </summary>
        public static ClientTargetConfig ShowSingleConnectionTargetDialog(IWin32Window owner, string hostConfigDir, ClientTargetConfig seed)
        {
            if (_activeConnectDialog != null && !_activeConnectDialog.IsDisposed)
            {
                FocusExistingConnectDialogWindow();
                return null;
            }
            bool createdNew = false;
            Mutex singleMutex = null;
            try
            {
                // initiallyOwned is false; the handle kept open until finally is what makes a
                // second process see createdNew as false.
                singleMutex = new Mutex(false, @"Local\Dorvotec_ConnectDialog_Mutex", out createdNew);
                if (!createdNew)
                {
                    FocusExistingConnectDialogWindow();
                    return null;
                }

                ClientTargetConfig current = seed ?? ClientTargetStore.Load(hostConfigDir);
                using (var dialog = new ConnectionTargetDialog(hostConfigDir, current))
                {
                    dialog.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                    // Set before ShowDialog so a call made while the modal loop runs sees the open
                    // dialog and focuses it.
                    _activeConnectDialog = dialog;
                    DialogResult dr = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
                    if (dr != DialogResult.OK || dialog.ResultConfig == null) return null;

                    ClientTargetStore.Save(hostConfigDir, dialog.ResultConfig);
                    // Any mode other than "remote", compared ignoring case, clears the signal.
                    if (string.Equals(dialog.ResultConfig.Mode, "remote", StringComparison.OrdinalIgnoreCase))
                    {
                        SignalStopLocalTray(hostConfigDir);
                    }
                    else
                    {
                        ClearStopLocalTraySignal(hostConfigDir);
                    }
                    return dialog.ResultConfig;
                }
            }
            finally
            {
                _activeConnectDialog = null;
                // Always release the single-instance mutex held by this method,
                // regardless of whether the dialog result was Cancel/OK or exception.
                if (singleMutex != null)
                {
                    try { singleMutex.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns 0 on success or a normal exit and 1 after showing an error. The paths are
        /// checked in this order: --connect, --window, --remote, saved remote target, local
        /// backend. Each of the middle three returns without reaching the local path.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            EnableHighDpi();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool noBrowser = false;
            bool forceApp = false;
            bool forceBrowser = false;
            bool isWindowMode = false;
            bool forceConnectDialog = false;
            bool forceLocalMode = false;   // --local: bypass saved remote URL and run embedded local server
            bool isRelaunchMode = false;
            string windowUrl = "";
            string remoteTargetArg = "";

            // Unknown arguments are ignored. --remote and --window take the next argument only if
            // it doesn't start with "--". Example: "--window --app" leaves windowUrl empty, and
            // --app is still parsed on the next pass. If a switch repeats, the last value wins.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.Equals(arg, "--no-browser", StringComparison.OrdinalIgnoreCase)) noBrowser = true;
                else if (string.Equals(arg, "--app", StringComparison.OrdinalIgnoreCase)) forceApp = true;
                else if (string.Equals(arg, "--browser", StringComparison.OrdinalIgnoreCase)) forceBrowser = true;
                else if (string.Equals(arg, "--local", StringComparison.OrdinalIgnoreCase)) forceLocalMode = true;
                else if (string.Equals(arg, "--connect", StringComparison.OrdinalIgnoreCase)) forceConnectDialog = true;
                else if (string.Equals(arg, "--relaunch", StringComparison.OrdinalIgnoreCase)) isRelaunchMode = true;
                else if (string.Equals(arg, "--remote", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) remoteTargetArg = args[++i];
                }
                else if (string.Equals(arg, "--window", StringComparison.OrdinalIgnoreCase))
                {
                    isWindowMode = true;
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) windowUrl = args[++i];
                }
            }

            // BaseDirectory ends with a separator; it is trimmed so the resolvers see the exe
            // folder's own name.
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string hostCfgDir = ResolveHostConfigDir(appDir);

            // A failure here is ignored; later reads and writes in this folder have their own
            // catches or fallbacks.
            try { Directory.CreateDirectory(hostCfgDir); } catch { }

            string portFilePath = Path.Combine(hostCfgDir, "dorvotec.port");
            string logFilePath = Path.Combine(hostCfgDir, "dorvotec_error.log");

            // A cancelled dialog ends the process with 0. A change closes the old windows and
            // switches to relaunch mode, so later steps skip focusing the closing window and retry
            // the window mutex.
            if (forceConnectDialog)
            {
                var changed = ShowSingleConnectionTargetDialog(null, hostCfgDir, null);
                if (changed == null) return 0;
                CloseExistingAppWindows();
                isRelaunchMode = true;
            }

            // --window mode: show WebView2 window against an existing endpoint and exit.
            if (isWindowMode)
            {
                // Without an explicit URL the window targets localhost on the published port, or
                // on 8282 when the port file is missing or invalid.
                int currentWindowPort = ReadPortFile(portFilePath, 8282);
                string url = !string.IsNullOrWhiteSpace(windowUrl)
                    ? windowUrl
                    : ("http://localhost:" + currentWindowPort);
                bool remoteMode = false;
                if (Uri.TryCreate(url, UriKind.Absolute, out var parsedRemoteUri))
                {
                    remoteMode = !parsedRemoteUri.IsLoopback;
                }
                // A URL with '#' targets a specific view and opens as a secondary window beside
                // any main window. With no URL, or a URL without '#', the window is treated as a
                // main window and takes the mutex.
                bool isMainWindow = string.IsNullOrWhiteSpace(windowUrl) || !windowUrl.Contains("#");
                if (IsWebView2Available(appDir))
                {
                    RunWebViewWindow(url, appDir, hostCfgDir, isMainWindow, remoteMode, "", isRelaunchMode);
                }
                else
                {
                    // forceApp is true, so without WebView2 this opens Chromium in app mode or
                    // falls back to the default browser.
                    OpenDorvotec(url, appDir, hostCfgDir, true, false, remoteMode, "", isRelaunchMode);
                }
                return 0;
            }

            // Remote shortcut path: --remote URL skips the tray and opens the PC server directly.
            if (!string.IsNullOrWhiteSpace(remoteTargetArg))
            {
                string normalized;
                bool isRemote;
                string problem;
                // The --remote URL is opened but not saved. An invalid URL shows the problem text
                // and exits with 1.
                if (!ClientTargetStore.TryNormalizeRemoteUrl(remoteTargetArg, out normalized, out isRemote, out problem))
                {
                    MessageBox.Show(problem, "Dorvotec 원격 연결 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                if (!noBrowser) OpenDorvotec(normalized, appDir, hostCfgDir, forceApp, forceBrowser, true, "", isRelaunchMode);
                return 0;
            }

            // --local: skip the saved remote URL and fall through to the embedded
            // local server path.
            ClientTargetConfig saved = ClientTargetStore.Load(hostCfgDir);
            string normUrl;
            bool remFlag;
            string probMsg;
            // A saved remote target opens only if its URL normalizes. An invalid saved URL falls
            // through silently to the local startup below, as --local does.
            if (!forceLocalMode
                && string.Equals(saved.Mode, "remote", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(saved.RemoteUrl)
                && ClientTargetStore.TryNormalizeRemoteUrl(saved.RemoteUrl, out normUrl, out remFlag, out probMsg))
            {
                if (!noBrowser) OpenDorvotec(normUrl, appDir, hostCfgDir, forceApp, forceBrowser, true, saved.RemoteLabel, isRelaunchMode);
                return 0;
            }

            // Normal local startup path. Ensure remote stop-signal doesn't leak.
            ClearStopLocalTraySignal(hostCfgDir);

            bool createdNew = false;
            try
            {
                // The handle is disposed right away, so this only detects whether another process
                // already has the name open. In that case the existing instance's port is opened.
                // If creating the mutex throws, startup continues as a new instance.
                Mutex tempMutex = new Mutex(false, @"Local\Dorvotec_SingleInstance_Mutex", out createdNew);
                try
                {
                    if (!createdNew)
                    {
                        int existingPort = ReadPortFile(portFilePath, 8282);
                        if (!noBrowser) OpenDorvotec("http://localhost:" + existingPort, appDir, hostCfgDir, forceApp, forceBrowser, false, "", isRelaunchMode);
                        return 0;
                    }
                }
                finally
                {
                    // Always release this throwaway single-instance mutex.
                    tempMutex.Dispose();
                }
            }
            catch { }

            // Root = workspace (.git + app). If running via runtime/bin, use app/ as Root.
            string devRoot = ResolveDevWorkspaceRoot(appDir);
            // Example: with devRoot C:\ws the backend runs from C:\ws\app; otherwise it runs from
            // the exe folder.
            string appRoot = !string.IsNullOrEmpty(devRoot) ? Path.Combine(devRoot, "app") : appDir;
            // A virtual environment at the workspace root is preferred; otherwise one under
            // appRoot is used.
            string venvPyRoot = !string.IsNullOrEmpty(devRoot) && File.Exists(Path.Combine(devRoot, ".venv", "Scripts", "python.exe"))
                ? devRoot
                : appRoot;

            string pythonExe = Path.Combine(venvPyRoot, ".venv", "Scripts", "python.exe");
            string trayPy = Path.Combine(appRoot, "backend", "tray_app.py");
            string reqFile = Path.Combine(appRoot, "requirements.txt");
            string reqMarker = Path.Combine(venvPyRoot, ".venv", ".requirements.sha256");

            // venvExists means ready to run: python and tray_app.py both exist and the
            // requirements.txt hash equals the marker. A missing marker reads as "" and forces
            // setup. If requirements.txt is absent the hash check is skipped.
            bool venvExists = File.Exists(pythonExe) && File.Exists(trayPy);
            if (venvExists && File.Exists(reqFile))
            {
                try
                {
                    string currentHash = ComputeSha256Hex(reqFile);
                    string savedHash = File.Exists(reqMarker) ? File.ReadAllText(reqMarker, Encoding.UTF8).Trim() : "";
                    if (!string.Equals(currentHash, savedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        venvExists = false;
                    }
                }
                catch { venvExists = false; }
            }

            // Setup path: the PowerShell script is started hidden and the launcher exits with 0 at
            // once, without waiting for it. --no-browser is passed through as -NoBrowser.
            if (!venvExists)
            {
                string runScript = Path.Combine(appRoot, "scripts", "run_dorvotec.ps1");
                if (!File.Exists(runScript))
                {
                    MessageBox.Show("Dorvotec 실행 파일을 찾을 수 없습니다:\n" + runScript, "Dorvotec 실행 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                string psArgs = noBrowser ? " -NoBrowser -NonInteractive" : " -NonInteractive";
                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + runScript + "\"" + psArgs,
                    WorkingDirectory = appRoot,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return 0;
            }

            // Old port and log files are deleted first, so the wait loop only accepts a port file
            // from this run and an error message shows only this run's log.
            try { if (File.Exists(portFilePath)) File.Delete(portFilePath); } catch { }
            try { if (File.Exists(logFilePath)) File.Delete(logFilePath); } catch { }

            Process trayProcess;
            try
            {
                trayProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = "\"" + trayPy + "\"",
                    WorkingDirectory = appRoot,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Dorvotec를 시작하지 못했습니다:\n" + ex.Message, "Dorvotec 실행 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            // Waits up to 40 rounds of 350 ms (14 s). Each round rereads the port, keeping the
            // previous value as the fallback, and stops early if the tray process has exited.
            int detectedPort = 8282;
            bool ready = false;
            for (int attempt = 0; attempt < 40; attempt++)
            {
                Thread.Sleep(350);
                detectedPort = ReadPortFile(portFilePath, detectedPort);
                // File.Exists is required because ReadPortFile returns the 8282 fallback when
                // there is no file; without it, any other listener on 8282 would count as ready.
                if (File.Exists(portFilePath) && IsPortListening(detectedPort))
                {
                    ready = true;
                    break;
                }
                // Process.Start can return null, so the process is only checked when it exists.
                if (trayProcess != null && trayProcess.HasExited) break;
            }

            // On failure the backend's error log, if any, is appended to the message below a blank
            // line.
            if (!ready)
            {
                string reason = "";
                try { if (File.Exists(logFilePath)) reason = "\n\n" + File.ReadAllText(logFilePath, Encoding.UTF8).Trim(); } catch { }
                MessageBox.Show("Dorvotec가 응답하지 않아 시작하지 못했습니다." + reason, "Dorvotec 시작 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            // The local backend is always loopback, so remote mode is false.
            if (!noBrowser) OpenDorvotec("http://localhost:" + detectedPort, appDir, hostCfgDir, forceApp, forceBrowser, false, "", isRelaunchMode);
            return 0;
        }
    }
}
