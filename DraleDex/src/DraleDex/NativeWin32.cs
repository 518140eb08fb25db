/*
 * Provides the native Windows calls and helpers for a borderless WinForms window: DWM caption and
 * corner styling, non-client area sizing, and window icons taken from a static favicon or from the
 * executable. It also stores the choice between a local runtime and a remote server in
 * client_target.json, and loads gzip-compressed embedded fonts for the UI. The NativeWin32 helpers
 * hold no state and catch their own exceptions, reporting failure through a return value or by
 * doing nothing. ResolveStaticIconPath supplies the file that both icon helpers try first.
 * ClientTargetStore.Load and Save read and write the same JSON keys, and TryNormalizeRemoteUrl
 * checks an address before it goes into that config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DraleDex
{
    // ---------------------------------------------------------------
    // Win32 P/Invoke declarations
    // ---------------------------------------------------------------
    internal static class NativeWin32
    {
        /// <summary>
        /// Flag values for the uFlags argument of AppendMenuW; MF_STRING is zero, so OR-ing it with
        /// another flag leaves that flag unchanged.
        /// </summary>
        public const uint MF_STRING    = 0x00000000;
        public const uint MF_SEPARATOR = 0x00000800;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int IDM_CONNECTION_SETTINGS = 0x1010;

        public const uint EM_SETCUEBANNER = 0x1501u;

        /// <summary>
        /// Passed as fuLoad by ApplyHighResWindowIcons so that LoadImageW treats the name argument
        /// as a file path rather than a resource identifier.
        /// </summary>
        public const uint LR_LOADFROMFILE = 0x0010u;

        [DllImport("user32.dll")]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        // --------------- window enumeration & activation ---------------
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLengthW(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextW(IntPtr hWnd,
            StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassNameW(IntPtr hWnd,
            StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        // --------------- borderless window drag -------------------------
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        // --------------- multi-monitor maximize work-area fix -----------

        [DllImport("user32.dll")]
        public static extern bool IsZoomed(IntPtr hWnd);

        /// <summary>
        /// Used by LauncherTypography to register each decompressed font buffer with GDI; pcFonts
        /// is passed by reference and is both input and output.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr AddFontMemResourceEx(
            IntPtr pbFont, uint cbFont, IntPtr pdv, [In] ref uint pcFonts);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        /// <summary>
        /// Applies the dark-mode flag, then the caption and text colours, to the window frame
        /// through DWM attributes. A zero handle or any exception leaves the frame unchanged
        /// without an error reaching the caller.
        /// </summary>
        public static void ApplyTitleBarTheme(IntPtr hwnd, bool isDark, Color captionColor, Color textColor)
        {
            if (hwnd == IntPtr.Zero) return;
            try
            {
                int v = isDark ? 1 : 0;
                // Attribute 20 is tried first, and attribute 19 is tried with the same value only
                // when that call returns a nonzero HRESULT.
                int dwmRes = DwmSetWindowAttribute(hwnd, 20, ref v, Marshal.SizeOf(typeof(int)));
                if (dwmRes != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref v, Marshal.SizeOf(typeof(int)));

                // Colours become COLORREF integers before they go to DWM; the results of the two
                // colour calls are ignored, so a system that rejects them keeps its default
                // caption colours.
                int colorCaption = ToColorRef(captionColor);
                int colorText = ToColorRef(textColor);
                DwmSetWindowAttribute(hwnd, 35, ref colorCaption, Marshal.SizeOf(typeof(int)));
                DwmSetWindowAttribute(hwnd, 36, ref colorText, Marshal.SizeOf(typeof(int)));
            }
            catch { }
        }

        /// <summary>FormBorderStyle.None에서도 Win11 DWM 라운드(33=2). 기존 AERO 테두리 속성(3/4/5)은 설정하지 않음.</summary>
        public static bool ApplyRoundedDialogFrame(IntPtr hwnd, Color borderColor)
        {
            // Returns true only when DWM accepts the rounding attribute; a zero handle, a rejected
            // call or an exception all return false.
            if (hwnd == IntPtr.Zero) return false;
            try
            {
                int wndRounded = 2; // DWMWCP_ROUND
                int r = DwmSetWindowAttribute(hwnd, 33, ref wndRounded, Marshal.SizeOf(typeof(int)));
                if (r == 0)
                {
                    // Passing Color.Empty skips the border colour call. When rounding succeeds,
                    // the method returns true whatever the border colour call returns.
                    if (borderColor != Color.Empty)
                    {
                        int bc = ToColorRef(borderColor);
                        DwmSetWindowAttribute(hwnd, 34, ref bc, Marshal.SizeOf(typeof(int)));
                    }
                    return true;
                }
            }
            catch { }
            return false;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        /// <summary>
        /// Packs the colour as 0x00BBGGRR and drops alpha; for example R=0x12, G=0x34, B=0x56 gives
        /// 0x563412.
        /// </summary>
        private static int ToColorRef(Color c)
        {
            return (c.B << 16) | (c.G << 8) | c.R;
        }

        /// <summary>
        /// cbSize must be set to the marshalled size of this struct before GetMonitorInfoW is
        /// called, as HandleBorderlessNcCalcSize does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFO
        {
            public int cbSize;          // required: sizeof(MONITORINFO)
            public RECT rcMonitor;      // full screen rect
            public RECT rcWork;         // excluding taskbar
            public int dwFlags;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFO lpmi);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Mirrors the native layout of three rectangles followed by a pointer;
        /// HandleBorderlessNcCalcSize changes only rgrc0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NCCALCSIZE_PARAMS
        {
            public RECT rgrc0;
            public RECT rgrc1;
            public RECT rgrc2;
            public IntPtr lppos;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left, top, right, bottom;
        }

        /// <summary>Borderless WinForms: WM_NCCALCSIZE gutter + maximized work rect. Returns true if the message was consumed.</summary>
        public static bool HandleBorderlessNcCalcSize(IntPtr hwnd, ref Message m)
        {
            // Acts only on message 0x0083 (the WM_NCCALCSIZE named in the summary) when wParam is
            // nonzero, so that the struct form of lParam is present. Returning false tells the
            // caller to let default processing run.
            if (m.Msg != 0x0083 || m.WParam == IntPtr.Zero || hwnd == IntPtr.Zero)
                return false;
            try
            {
                // The struct is copied out of lParam, edited as a managed copy and written back by
                // StructureToPtr further down. Edits made without that write-back would be lost.
                NCCALCSIZE_PARAMS p = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                if (IsZoomed(hwnd))
                {
                    IntPtr hMon = MonitorFromWindow(hwnd, 2);
                    MONITORINFO mi = new MONITORINFO();
                    mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                    if (hMon != IntPtr.Zero && GetMonitorInfoW(hMon, ref mi))
                    {
                        // A maximized borderless window gets the monitor work area as its client
                        // rectangle, so it covers the screen but not the taskbar region.
                        p.rgrc0 = mi.rcWork;
                        // When the work area equals the whole monitor, leave one pixel at the bottom.
                        if (mi.rcWork.left == mi.rcMonitor.left && mi.rcWork.top == mi.rcMonitor.top &&
                            mi.rcWork.right == mi.rcMonitor.right && mi.rcWork.bottom == mi.rcMonitor.bottom)
                        {
                            // On a 1920x1080 monitor whose work area covers the whole screen,
                            // bottom becomes 1079. Math.Max keeps at least 100 pixels of height
                            // when the rectangle is very short.
                            p.rgrc0.bottom = Math.Max(p.rgrc0.top + 100, p.rgrc0.bottom - 1);
                        }
                    }
                }
                else
                {
                    // When not maximized, the left, right and bottom edges are inset by the sizing
                    // frame plus the padded border, while the top stays at the window edge. For
                    // example, a frame of 4 and a padding of 4 give an 8-pixel inset on each of
                    // those three sides.
                    int pad = Math.Max(0, GetSystemMetrics(92)); // SM_CXPADDEDBORDER
                    int gl = Math.Max(0, GetSystemMetrics(32) + pad); // SM_CXSIZEFRAME
                    int gb = Math.Max(0, GetSystemMetrics(33) + pad); // SM_CYSIZEFRAME
                    p.rgrc0.left += gl;
                    p.rgrc0.right -= gl;
                    p.rgrc0.bottom -= gb;
                }
                Marshal.StructureToPtr(p, m.LParam, false);
                // A zero result with the edited rgrc0 makes that rectangle the client area. The
                // true return means the caller must not also run default handling for the message.
                m.Result = IntPtr.Zero;
                return true;
            }
            catch
            {
                // Any marshalling or native failure returns false, so the message falls back to
                // default non-client handling.
                return false;
            }
        }

        /// <summary>
        /// Called with null, this returns the executable's module handle; ApplyHighResWindowIcons
        /// uses it as hInst to load icons built into the exe.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandleW(string lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadImageW(IntPtr hInst, IntPtr lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

        /// <summary>
        /// Binds to the same LoadImageW export, but marshals the name as a string so that a file
        /// path can be passed along with LR_LOADFROMFILE.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadImageFromFileW(IntPtr hInst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

        /// <summary>
        /// Two overloads: one takes an IntPtr lParam, the other marshals a string lParam as
        /// Unicode.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, string lParam);

        // --------------- system menu ---------------
        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        /// <summary>
        /// nuint matches the pointer-sized UINT_PTR item identifier on both 32-bit and 64-bit
        /// processes.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool AppendMenuW(IntPtr hMenu, uint uFlags, nuint uIDNewItem, string lpNewItem);
        
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        // --------------- delegate ---------------
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);


        // --------------- 외부 파일 아이콘 (관례상 /static/favicon.ico) ---------------
        public static string ResolveStaticIconPath(string fileName)
        {
            // Looks first for static/<fileName> next to the executable, then in the app/static
            // folder of a runtime/bin layout. Returns null when neither file exists or when any
            // step throws.
            try
            {
                string exeDir = Path.GetDirectoryName(Application.ExecutablePath) ?? "";
                if (string.IsNullOrEmpty(exeDir)) return null;
                // 레거시: bin과 같은 폴더에 static/ 이 둔 배포
                string besideExe = Path.Combine(exeDir, "static", fileName);
                if (File.Exists(besideExe)) return besideExe;
                // dual-layer: .../runtime/bin → 두 단계 위의 app/static
                string trimmed = exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string runtimeDir = Path.GetDirectoryName(trimmed);
                // The second location is used only when the exe folder is literally named bin (any
                // case) and its parent is named runtime.
                if (!string.IsNullOrEmpty(runtimeDir) &&
                    string.Equals(Path.GetFileName(trimmed), "bin", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetFileName(runtimeDir), "runtime", StringComparison.OrdinalIgnoreCase))
                {
                    string runtimeParent = Path.GetDirectoryName(runtimeDir);
                    string wsRoot = !string.IsNullOrEmpty(runtimeParent) ? Path.GetDirectoryName(runtimeParent) : null;
                    if (!string.IsNullOrEmpty(wsRoot))
                    {
                        string appStatic = Path.Combine(wsRoot, "app", "static", fileName);
                        if (File.Exists(appStatic)) return appStatic;
                    }
                }
            }
            catch { }
            // Callers treat null as "no external file" and move on to their fallbacks.
            return null;
        }

        /// <summary>post-build favicon.ico(16·32·48 포함) → 실패 시 exe에 내장된 아이콘 순.</summary>
        public static Icon CreatePreferredAppIcon()
        {
            // Tries the resolved favicon file first, then the icon associated with the executable,
            // and returns null only if both attempts fail or throw.
            try
            {
                string fav = ResolveStaticIconPath("favicon.ico");
                if (!string.IsNullOrEmpty(fav))
                    return new Icon(fav);
            }
            catch { }
            try
            {
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Loads a 64-pixel large icon and a small icon for the window and sends both to it. The
        /// handles go back through the refs, so the caller holds them and is responsible for
        /// destroying them. A ref that is already nonzero is kept unless a favicon file was found,
        /// in which case both refs are overwritten by new loads.
        /// </summary>
        public static void ApplyHighResWindowIcons(IntPtr hwnd, ref IntPtr bigHandle, ref IntPtr smallHandle)
        {
            if (hwnd == IntPtr.Zero) return;
            try
            {
                // The small size comes from a system metric but is never less than 24 pixels, so
                // low metric values still give a sharper icon.
                int smallIconSize = Math.Max(24, GetSystemMetrics(49));

                string favPath = ResolveStaticIconPath("favicon.ico");
                IntPtr hMod = GetModuleHandleW(null);

                if (!string.IsNullOrEmpty(favPath))
                {
                    // Both sizes come from the same multi-size .ico file, so LoadImageW can choose
                    // the closest image for each size.
                    bigHandle = LoadImageFromFileW(IntPtr.Zero, favPath, 1u, 64, 64, LR_LOADFROMFILE);
                    smallHandle = LoadImageFromFileW(IntPtr.Zero, favPath, 1u, smallIconSize, smallIconSize, LR_LOADFROMFILE);
                }

                // If the file loads are missing or fail, each handle that is still zero falls back
                // to the icon resource with numeric id 32512 in the executable module.
                if (bigHandle == IntPtr.Zero && hMod != IntPtr.Zero)
                    bigHandle = LoadImageW(hMod, (IntPtr)32512, 1u, 64, 64, 0u);
                if (smallHandle == IntPtr.Zero && hMod != IntPtr.Zero)
                    smallHandle = LoadImageW(hMod, (IntPtr)32512, 1u, smallIconSize, smallIconSize, 0u);

                // Each handle that exists is sent with message 0x0080: wParam 1 carries the large
                // handle and wParam 0 the small one. A zero handle is never sent.
                if (bigHandle != IntPtr.Zero)
                    SendMessage(hwnd, 0x0080u, (IntPtr)1, bigHandle);
                if (smallHandle != IntPtr.Zero)
                    SendMessage(hwnd, 0x0080u, (IntPtr)0, smallHandle);
            }
            catch { }
        }
    }

    // ---------------------------------------------------------------
    // User-selectable client target (local bundled runtime vs remote Dorvotec server)
    // ---------------------------------------------------------------
    internal sealed class ClientRemoteEntry
    {
        /// <summary>
        /// One remembered remote server; Load adds an entry only when its trimmed Url is non-empty,
        /// while Label may be empty.
        /// </summary>
        public string Url;
        public string Label;
    }

    /// <summary>
    /// The defaults (local mode, empty strings, empty list) are what Load returns when the file is
    /// missing, unreadable or not a JSON object.
    /// </summary>
    internal sealed class ClientTargetConfig
    {
        public string Mode = "local"; // "local" | "remote"
        public string RemoteUrl = "";
        public string RemoteLabel = "";
        public List<ClientRemoteEntry> RecentRemotes = new List<ClientRemoteEntry>();
    }

    internal static class ClientTargetStore
    {
        /// <summary>
        /// Reads client_target.json from hostConfigDir into a fresh config. Unknown keys are
        /// ignored, and every exception is swallowed. If parsing fails partway, the fields already
        /// filled in are kept and the rest stay at their defaults.
        /// </summary>
        public static ClientTargetConfig Load(string hostConfigDir)
        {
            ClientTargetConfig cfg = new ClientTargetConfig();
            try
            {
                string path = Path.Combine(hostConfigDir, "client_target.json");
                if (!File.Exists(path)) return cfg;
                string json = File.ReadAllText(path, Encoding.UTF8);
                var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                // JavaScriptSerializer produces Dictionary<string, object> for JSON objects and
                // object[] for arrays; any other root type leaves the defaults in place.
                var dict = jss.DeserializeObject(json) as Dictionary<string, object>;
                if (dict == null) return cfg;
                object o;
                if (dict.TryGetValue("mode", out o))
                {
                    // Matching is case-insensitive after trimming; any value other than "remote",
                    // including null, leaves Mode as "local".
                    string m = Convert.ToString(o ?? "").Trim().ToLowerInvariant();
                    if (m == "remote") cfg.Mode = "remote";
                }
                if (dict.TryGetValue("remote_url", out o)) cfg.RemoteUrl = Convert.ToString(o ?? "").Trim();
                if (dict.TryGetValue("remote_label", out o)) cfg.RemoteLabel = Convert.ToString(o ?? "").Trim();
                if (dict.TryGetValue("recent_remotes", out o))
                {
                    // Rows that are not objects, or whose url is missing or blank, are skipped
                    // without affecting the other rows.
                    object[] arr = o as object[];
                    if (arr != null)
                    {
                        foreach (object it in arr)
                        {
                            var row = it as Dictionary<string, object>;
                            if (row == null) continue;
                            string u = row.TryGetValue("url", out var ou) ? Convert.ToString(ou ?? "").Trim() : "";
                            string lb = row.TryGetValue("label", out var ol) ? Convert.ToString(ol ?? "").Trim() : "";
                            if (!string.IsNullOrEmpty(u))
                                cfg.RecentRemotes.Add(new ClientRemoteEntry { Url = u, Label = lb });
                        }
                    }
                }
                // Remote mode with no URL is turned back into local, so callers never see remote
                // mode with an empty address.
                if (cfg.Mode == "remote" && string.IsNullOrEmpty(cfg.RemoteUrl))
                    cfg.Mode = "local";
            }
            catch { }
            return cfg;
        }

        /// <summary>
        /// Writes the config as JSON. Unlike Load, it does not catch exceptions, so
        /// directory-creation or file I/O failures reach the caller. A null config writes nothing.
        /// </summary>
        public static void Save(string hostConfigDir, ClientTargetConfig cfg)
        {
            if (cfg == null) return;
            Directory.CreateDirectory(hostConfigDir);
            string path = Path.Combine(hostConfigDir, "client_target.json");
            // In remote mode, the recent list is rebuilt with the current URL first, followed by
            // earlier entries that differ from it ignoring case, and capped at 8 entries. For
            // example, current B with recents [A, b, C] becomes [B, A, C]. This replaces
            // cfg.RecentRemotes on the caller's object as well.
            if (cfg.Mode == "remote" && !string.IsNullOrWhiteSpace(cfg.RemoteUrl))
            {
                var prepend = new List<ClientRemoteEntry>();
                prepend.Add(new ClientRemoteEntry { Url = cfg.RemoteUrl.Trim(), Label = (cfg.RemoteLabel ?? "").Trim() });
                foreach (ClientRemoteEntry e in cfg.RecentRemotes)
                {
                    if (e == null || string.IsNullOrWhiteSpace(e.Url)) continue;
                    if (string.Equals(e.Url.Trim(), cfg.RemoteUrl.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    prepend.Add(e);
                    if (prepend.Count >= 8) break;
                }
                cfg.RecentRemotes = prepend;
            }
            var recs = new List<Dictionary<string, object>>();
            foreach (ClientRemoteEntry r in cfg.RecentRemotes)
            {
                var row = new Dictionary<string, object>();
                row["url"] = r.Url;
                row["label"] = r.Label ?? "";
                recs.Add(row);
            }
            var root = new Dictionary<string, object>();
            // Any Mode other than "remote" is written as "local", so the file only ever holds
            // these two values.
            root["mode"] = (cfg.Mode == "remote") ? "remote" : "local";
            root["remote_url"] = (cfg.RemoteUrl ?? "").Trim();
            root["remote_label"] = (cfg.RemoteLabel ?? "").Trim();
            root["recent_remotes"] = recs;
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(root);
            // The JSON goes to a .tmp file first, so a failed write leaves the existing file
            // untouched. File.Move cannot overwrite, so the old file is deleted just before the
            // move.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json, Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Returns false if the string cannot be used. needsPlainHttpConfirm is true for public http:// URLs (caller should confirm).
        /// </summary>
        public static bool TryNormalizeRemoteUrl(
            string raw,
            out string normalized,
            out bool needsPlainHttpConfirm,
            out string errMsg)
        {
            normalized = "";
            needsPlainHttpConfirm = false;
            errMsg = "";
            string t = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(t))
            {
                errMsg = "원격 서버 주소를 입력해 주세요.";
                return false;
            }
            if (t.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                if (LooksLikeLocalOrIpHost(t))
                    t = "http://" + t;
                else
                {
                    errMsg = "http:// 또는 https:// 로 시작하는 전체 주소를 입력해 주세요.";
                    return false;
                }
            }
            Uri u;
            if (!Uri.TryCreate(t, UriKind.Absolute, out u))
            {
                errMsg = "올바른 URL 형식이 아닙니다.";
                return false;
            }
            if (!string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                errMsg = "http:// 또는 https:// 주소만 지원합니다.";
                return false;
            }
            string host = u.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                errMsg = "서버 호스트 이름을 확인할 수 없습니다.";
                return false;
            }
            // HTTPS never needs confirmation; plain HTTP needs it unless the host is a loopback,
            // private-range or local-style name.
            if (string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase) && !IsLocalOrPrivateNetworkHost(host))
                needsPlainHttpConfirm = true;

            normalized = u.AbsoluteUri.TrimEnd('/');
            return true;
        }

        /// <summary>
        /// Decides, before any parsing, whether scheme-less text may be treated as a local address.
        /// It looks at the part before the first slash, and then at the host before the first
        /// colon.
        /// </summary>
        private static bool LooksLikeLocalOrIpHost(string text)
        {
            string first = text.Split('/')[0];
            // A leading "[" accepts bracketed IPv6 forms such as "[::1]:8000", whose colons would
            // break the host split below.
            if (first.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)
                || first.StartsWith("[", StringComparison.Ordinal))
                return true;
            string h = first.Split(':')[0];
            if (IPAddress.TryParse(h, out _)) return true;
            // Single-label names such as "nas" or "nas:5000" count as local, as do names ending in
            // .local or .lan; "example.com" returns false.
            if (h.IndexOf('.') < 0) return true;
            if (h.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
            if (h.EndsWith(".lan", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Classifies a host without any DNS lookup. A dotted name that is not an IP literal, such
        /// as "example.com", returns false even if it resolves to a private address.
        /// </summary>
        private static bool IsLocalOrPrivateNetworkHost(string host)
        {
            string h = (host ?? "").Trim().Trim('[', ']').ToLowerInvariant();
            // Names without a dot (IPv6 literals aside), along with the .local and .lan suffixes,
            // are treated as private without any DNS lookup.
            if (h == "localhost" || h == "::1" || h.EndsWith(".local") || h.EndsWith(".lan") || (h.IndexOf('.') < 0 && h.IndexOf(':') < 0))
                return true;

            IPAddress ip;
            if (!IPAddress.TryParse(h, out ip))
                return false;
            if (IPAddress.IsLoopback(ip))
                return true;

            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                byte[] b = ip.GetAddressBytes();
                if (b[0] == 10 || b[0] == 127)
                    return true;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    return true;
                if (b[0] == 192 && b[1] == 168)
                    return true;
                if (b[0] == 169 && b[1] == 254)
                    return true;
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                    return true;
                return false;
            }

            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                // IPv6 link-local and site-local addresses count as private, as does any first
                // byte of 0xfc or 0xfd. For example, fd12:: gives 0xfd & 0xfe = 0xfc.
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal)
                    return true;
                byte[] b = ip.GetAddressBytes();
                return (b[0] & 0xfe) == 0xfc; // ULA fc00::/7
            }

            return false;
        }
    }

    // ---------------------------------------------------------------
    // 임베드 폰트 (gzip 리소스 -> PrivateFontCollection -> 폼 별 Create 팩토리)
    // ---------------------------------------------------------------
    internal static class LauncherTypography
    {
        /// <summary>
        /// Static state shared across the process; Initialize fills it once, and every call to
        /// Create reads it.
        /// </summary>
        private static PrivateFontCollection _pfc;
        private static FontFamily _uiFamily;
        private static bool _initialized;
        /// <summary>
        /// The unmanaged font buffers are kept referenced here because memory fonts added to a
        /// PrivateFontCollection need their data to stay valid while the fonts are in use.
        /// </summary>
        private static readonly List<IntPtr> _pinnedBuffers = new List<IntPtr>();

        public static void Initialize()
        {
            // The flag is set before loading starts, so a failed load is not retried and later
            // calls return at once.
            if (_initialized) return;
            _initialized = true;
            try
            {
                _pfc = new PrivateFontCollection();
                // The bold resource's result is ignored. The UI family is set only when the
                // regular resource loaded, and it is taken as the collection's first family.
                bool okReg = LoadGzipFontResource("DorvotecFontRegGz");
                LoadGzipFontResource("DorvotecFontBoldGz");
                if (okReg && _pfc.Families != null && _pfc.Families.Length > 0)
                    _uiFamily = _pfc.Families[0];
            }
            catch
            {
                _uiFamily = null;
            }
        }

        /// <summary>
        /// Returns false when the resource is missing or decompresses to zero bytes. Decompression
        /// or registration exceptions reach Initialize, which catches them.
        /// </summary>
        private static bool LoadGzipFontResource(string resourceName)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            using (Stream rs = asm.GetManifestResourceStream(resourceName))
            {
                if (rs == null) return false;
                using (var gz = new System.IO.Compression.GZipStream(rs, System.IO.Compression.CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    gz.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    if (data.Length == 0) return false;
                    // The bytes are copied into unmanaged memory because both AddFontMemResourceEx
                    // and AddMemoryFont take a pointer; the GDI registration result is not
                    // checked.
                    IntPtr pinned = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, pinned, data.Length);
                    _pinnedBuffers.Add(pinned);
                    uint nNumFonts = 1;
                    NativeWin32.AddFontMemResourceEx(pinned, (uint)data.Length, IntPtr.Zero, ref nNumFonts);
                    _pfc.AddMemoryFont(pinned, data.Length);
                    return true;
                }
            }
        }

        /// <summary>
        /// Calls Initialize itself, so it can be called first. If the embedded family lacks the
        /// requested style, it uses Regular at the same size. If there is no embedded family, or
        /// building the font throws, it falls back to a named system font.
        /// </summary>
        public static Font Create(float sizePt, FontStyle style)
        {
            Initialize();
            if (_uiFamily != null)
            {
                try
                {
                    if (_uiFamily.IsStyleAvailable(style))
                        return new Font(_uiFamily, sizePt, style, GraphicsUnit.Point);
                    return new Font(_uiFamily, sizePt, FontStyle.Regular, GraphicsUnit.Point);
                }
                catch { }
            }
            // This font is created by family name, with the requested style and size kept.
            return new Font("Malgun Gothic", sizePt, style, GraphicsUnit.Point);
        }
    }
}
