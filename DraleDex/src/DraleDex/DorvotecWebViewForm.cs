using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DraleDex
{
    /// <summary>
    /// App window hosting the web UI in WebView2. Its title is what the single-instance window
    /// search matches; the system menu offers the connection settings.
    /// </summary>
    internal sealed class DorvotecWebViewForm : Form
    {
        private readonly string _url;
        private readonly string _hostConfigDir;
        private readonly string _userDataDir;
        private readonly Action _releaseMutex;
        private readonly WebView2 _webView;
        private IntPtr _bigIconHandle;
        private IntPtr _smallIconHandle;

        public DorvotecWebViewForm(string url, string hostConfigDir, string userDataDir, bool isMainWindow,
            bool isRemoteMode, string remoteLabel, Action releaseMutex, Icon icon)
        {
            _url = url;
            _hostConfigDir = hostConfigDir;
            _userDataDir = userDataDir;
            _releaseMutex = releaseMutex;

            // A labelled remote window shows "Dorvotec [label]", which IsMatchingDorvotecTitle
            // still accepts.
            Text = isRemoteMode && !string.IsNullOrWhiteSpace(remoteLabel)
                ? PaperBrand.Title + " [" + remoteLabel.Trim() + "]"
                : PaperBrand.Title;
            Icon = icon ?? NativeWin32.CreatePreferredAppIcon();
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 860);
            MinimumSize = new Size(720, 480);

            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);

            Load += OnLoadAsync;
            FormClosed += (s, e) =>
            {
                if (_releaseMutex != null) _releaseMutex();
                try
                {
                    if (_bigIconHandle != IntPtr.Zero) NativeWin32.DestroyIcon(_bigIconHandle);
                    if (_smallIconHandle != IntPtr.Zero) NativeWin32.DestroyIcon(_smallIconHandle);
                }
                catch { }
                _bigIconHandle = IntPtr.Zero;
                _smallIconHandle = IntPtr.Zero;
            };
        }

        private async void OnLoadAsync(object sender, EventArgs e)
        {
            try
            {
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, _userDataDir);
                await _webView.EnsureCoreWebView2Async(env);
                _webView.CoreWebView2.Navigate(_url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "앱 창을 열지 못했습니다:\n" + ex.Message, "Dorvotec 실행 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeWin32.ApplyHighResWindowIcons(Handle, ref _bigIconHandle, ref _smallIconHandle);
            try
            {
                IntPtr menu = NativeWin32.GetSystemMenu(Handle, false);
                if (menu != IntPtr.Zero)
                {
                    NativeWin32.AppendMenuW(menu, NativeWin32.MF_SEPARATOR, 0, null);
                    NativeWin32.AppendMenuW(menu, NativeWin32.MF_STRING, (nuint)NativeWin32.IDM_CONNECTION_SETTINGS, "서버 연결 설정...");
                }
            }
            catch { }
        }

        protected override void WndProc(ref Message m)
        {
            // The low four bits of a WM_SYSCOMMAND wParam are used by the system, so they are masked.
            if (m.Msg == NativeWin32.WM_SYSCOMMAND && (m.WParam.ToInt64() & 0xFFF0) == NativeWin32.IDM_CONNECTION_SETTINGS)
            {
                ClientTargetConfig changed = Program.ShowSingleConnectionTargetDialog(this, _hostConfigDir, null);
                if (changed != null)
                {
                    // The new launcher waits for this window's mutex, released when it closes.
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = Application.ExecutablePath,
                            Arguments = "--relaunch",
                            UseShellExecute = false
                        });
                    }
                    catch { }
                    Close();
                }
                return;
            }
            base.WndProc(ref m);
        }
    }
}
