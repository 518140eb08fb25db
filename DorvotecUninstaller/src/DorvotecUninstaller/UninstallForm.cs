/*
 * Shows a borderless, themed confirmation window for removing the installed app, then runs the
 * removal on a worker thread while showing its progress. The constructor builds every control at
 * fixed 96-DPI coordinates and lets DPI auto-scaling enlarge them. After that, alignLayout
 * recomputes the centred and right-aligned positions whenever the form is shown or resized.
 * PaintSurfaceBackground draws one cover-scaled texture across the form, and child surfaces call
 * PaintParentSurface to draw the slice of it behind them, so the texture looks continuous.
 * OnUninstallClick sets _uninstalling, which blocks Escape, the close button and FormClosing until
 * UninstallEngine.PerformUninstall returns and its result is handed back to the UI thread.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DorvotecUninstaller
{
    sealed class UninstallForm : Form
    {
        /// <summary>
        /// Shown in the path label and its tooltip, and passed unchanged to the engine as the
        /// folder to remove.
        /// </summary>
        readonly string _installRoot;
        readonly bool _isDefaultInstall;
        readonly string _selfPath;
        /// <summary>
        /// When true, the uninstall button only shows an information box and the engine is never
        /// called.
        /// </summary>
        readonly bool _previewOnly;
        
        readonly CheckBox _chkPurgeConfig;
        readonly InfoTipIcon _purgeInfoIcon;
        readonly Panel _progressPanel;
        readonly SlimProgressBar _progressBar;
        readonly Label _statusLabel;
        readonly Label _percentLabel;
        readonly PaperButton _btnUninstall;
        readonly PaperIconButton _btnHomeLink;
        readonly PaperIconButton _btnGithubLink;
        readonly WindowCaptionButton _btnWinClose;
        readonly Image _wordmarkImage;
        readonly Image _githubIconImage;
        readonly Image _bgTextureImage;
        /// <summary>
        /// Set and cleared only on the UI thread, around the worker's run; while true, Escape, the
        /// close button and FormClosing all refuse to close the window.
        /// </summary>
        bool _uninstalling;
        /// <summary>
        /// True only when DWM accepted the rounded-corner request; OnPaint then skips its own
        /// 1-pixel border because DWM draws the border colour set in OnHandleCreated.
        /// </summary>
        bool _hasNativeWin11Border;



        /// <summary>
        /// Used in OnHandleCreated with the documented DWM attribute ids; the return value is an
        /// HRESULT, where 0 means success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// ReleaseCapture and SendMessage together let BeginWindowDrag hand a drag over to the
        /// system's window-move loop.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Set from the engine's result once the worker finishes; it stays false if the window is
        /// closed without uninstalling, and in preview mode.
        /// </summary>
        public bool CompletedSuccessfully { get; private set; }

        /// <summary>
        /// Returns false when there is no texture or a zero size, so callers fall back to a solid
        /// fill. Example: client 476x394 and an image of 1000x700 give scale max(0.476, 0.563) =
        /// 0.563 and a draw size of 563x394. Then dx = (476 - 563) / 2 = -43.5, minus the target's
        /// offset.
        /// </summary>
        internal bool PaintSurfaceBackground(Graphics g, Control target)
        {
            if (_bgTextureImage == null) return false;
            int w = this.ClientSize.Width;
            int h = this.ClientSize.Height;
            if (w <= 0 || h <= 0 || _bgTextureImage.Width <= 0 || _bgTextureImage.Height <= 0) return false;
            Point offset = Point.Empty;
            // Sums each ancestor's Left/Top to get the target's position in form client
            // coordinates; if the target is not yet parented to the form, the loop ends at a null
            // parent.
            for (Control c = target; c != null && c != this; c = c.Parent)
            {
                offset.Offset(c.Left, c.Top);
            }
            // Math.Max picks a "cover" scale: the image fills both dimensions, and the overflow on
            // one axis is cropped evenly on both sides.
            float scale = Math.Max((float)w / _bgTextureImage.Width, (float)h / _bgTextureImage.Height);
            float drawW = _bgTextureImage.Width * scale;
            float drawH = _bgTextureImage.Height * scale;
            // Subtracting the offset lets a child, which paints in its own coordinates, draw
            // exactly the part of the form-wide texture that lies behind it.
            float dx = (w - drawW) / 2.0f - offset.X;
            float dy = (h - drawH) / 2.0f - offset.Y;
            // The Graphics object belongs to the caller's paint event, so its interpolation mode
            // is restored after drawing.
            InterpolationMode oldMode = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(_bgTextureImage, new RectangleF(dx, dy, drawW, drawH));
            g.InterpolationMode = oldMode;
            return true;
        }

        /// <summary>
        /// Falls back to a BgSecondary fill when the control is not hosted on an UninstallForm or
        /// the form has no texture.
        /// </summary>
        internal static void PaintParentSurface(Control ctrl, Graphics g)
        {
            UninstallForm form = ctrl.FindForm() as UninstallForm;
            if (form != null && form.PaintSurfaceBackground(g, ctrl)) return;
            using (var b = new SolidBrush(PaperPalette.BgSecondary)) g.FillRectangle(b, ctrl.ClientRectangle);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!PaintSurfaceBackground(e.Graphics, this))
            {
                base.OnPaintBackground(e);
            }
        }

        /// <summary>
        /// Adds style bits on top of the defaults; the window remains borderless because
        /// FormBorderStyle.None is applied in the constructor.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // 0x00020000 is WS_MINIMIZEBOX in the window style, so the taskbar can minimize
                // this borderless window, and CS_DROPSHADOW in the class style.
                p.Style |= 0x00020000;
                p.ClassStyle |= 0x00020000;
                return p;
            }
        }

        /// <summary>
        /// Sends WM_NCLBUTTONDOWN with HTCAPTION (2) after releasing the capture, so Windows moves
        /// the window as if its native caption were dragged. It is attached to the title bar,
        /// header, wordmark and labels because the form has no native caption.
        /// </summary>
        void BeginWindowDrag(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Escape closes the window only while no uninstall is running; during one, the key passes
        /// on to normal handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && !_uninstalling)
            {
                this.Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Returns null on a missing resource or a decode failure, so callers must handle null.
        /// Image.FromStream needs its stream kept open for the image's lifetime, so the decoded
        /// image is copied into a bitmap of its own before the stream is disposed.
        /// </summary>
        static Image LoadEmbeddedImage(string resourceName)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(resourceName))
                {
                    if (s != null)
                        using (Image decoded = Image.FromStream(s)) return new Bitmap(decoded);
                }
            }
            catch { }
            return null;
        }



        /// <summary>
        /// The DWM attributes need a real window handle, so they are applied here rather than in
        /// the constructor; any failure falls back to a padded, self-drawn border.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try
            {
                int size = 4;
                int isDark = PaperPalette.IsDark ? 1 : 0;
                // Attribute 20 asks DWM to render the window frame in dark mode to match the
                // palette; its result is ignored.
                DwmSetWindowAttribute(this.Handle, 20, ref isDark, size);
                int corner = 2; // DWMWCP_ROUND on Windows 11
                // Attribute 33 is the corner preference; it succeeds (returns 0) only on systems
                // that support it, which also decides whether the native border is used.
                int res = DwmSetWindowAttribute(this.Handle, 33, ref corner, size);
                if (res == 0)
                {
                    // COLORREF packs the colour as 0x00BBGGRR, so for example R=0x12, G=0x34,
                    // B=0x56 becomes 0x563412.
                    int colorRef = PaperPalette.BorderSubtle.B << 16 | PaperPalette.BorderSubtle.G << 8 | PaperPalette.BorderSubtle.R;
                    DwmSetWindowAttribute(this.Handle, 34, ref colorRef, size);
                    _hasNativeWin11Border = true;
                }
                else
                {
                    // A 1-pixel padding keeps docked panels off the outer edge, leaving room for
                    // the border line that OnPaint draws.
                    this.Padding = new Padding(1);
                }
            }
            catch
            {
                this.Padding = new Padding(1);
            }
        }

        /// <summary>
        /// The rectangle uses Width-1 and Height-1 so the right and bottom edges fall inside the
        /// client area rather than just outside it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!_hasNativeWin11Border)
            {
                using (var pen = new Pen(PaperPalette.BorderSubtle, 1f))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, this.Width - 1, this.Height - 1);
                }
            }
        }

        /// <summary>
        /// hasHostConfig decides whether the purge checkbox row exists, and with it the form's
        /// height; version is shown as "v" plus the given text.
        /// </summary>
        public UninstallForm(string installRoot, bool isDefaultInstall, string selfPath, bool hasHostConfig, string version, bool previewOnly)
        {
            _installRoot = installRoot;
            _isDefaultInstall = isDefaultInstall;
            _selfPath = selfPath;
            _previewOnly = previewOnly;
            
            string wordmarkName = PaperPalette.IsDark ? "DorvotecWordmarkDark" : "DorvotecWordmark";
            // Falls back to the light wordmark if the themed one cannot be loaded; if both fail,
            // the field stays null and a text label takes its place.
            _wordmarkImage = LoadEmbeddedImage(wordmarkName) ?? LoadEmbeddedImage("DorvotecWordmark");
            _githubIconImage = LoadEmbeddedImage("DorvotecGithubIconPng");
            
            // Select setup background based on theme
            string bgName = PaperPalette.IsDark ? "DorvotecSetupBgDark" : "DorvotecSetupBgLight";
            _bgTextureImage = LoadEmbeddedImage(bgName);

            // UserPaint with AllPaintingInWmPaint routes background painting through
            // OnPaintBackground, so the texture is drawn; double buffering avoids flicker on
            // resize.
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            this.SuspendLayout();
            // All coordinates below are 96-DPI design values; AutoScaleMode.Dpi scales them once
            // layout resumes, and alignLayout corrects what depends on measured sizes.
            int formW = 476;
            int yCheckRow = 306;
            int yBtnRow = (hasHostConfig ? yCheckRow + 34 : yCheckRow) + 20; // 360 : 326
            int formH = yBtnRow + 44 + 24 + 48; // 428 : 394

            this.Text = "페이퍼다나 제거";
            this.ClientSize = new Size(formW, formH);
            // With no native frame, the custom title bar supplies dragging, minimize and close;
            // MinimizeBox works together with the minimize style bit in CreateParams.
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = PaperPalette.BgSecondary;
            this.Font = PaperTypography.Create(9.5f, FontStyle.Regular);

            try
            {
                // If the icon cannot be extracted, the form keeps its default icon.
                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            // The long AutoPopDelay leaves time to read the two-line purge explanation shown on
            // the info icon.
            ToolTip uiToolTips = new ToolTip { InitialDelay = 180, AutoPopDelay = 15000 };

            // --- Custom Title Bar ---
            var titleBar = new PaperSurfacePanel
            {
                Dock = DockStyle.Top,
                Height = 30
            };
            titleBar.MouseDown += BeginWindowDrag;

            var btnWinMin = new WindowCaptionButton(false)
            {
                Size = new Size(42, 30),
                Location = new Point(formW - 84, 0)
            };
            btnWinMin.Click += (s, ev) => this.WindowState = FormWindowState.Minimized;
            uiToolTips.SetToolTip(btnWinMin, "최소화");

            _btnWinClose = new WindowCaptionButton(true)
            {
                Size = new Size(42, 30),
                Location = new Point(formW - 42, 0)
            };
            // Ignores clicks during an uninstall, in addition to the button being disabled then.
            _btnWinClose.Click += (s, ev) => { if (!_uninstalling) this.Close(); };
            uiToolTips.SetToolTip(_btnWinClose, "닫기");

            titleBar.Controls.Add(btnWinMin);
            titleBar.Controls.Add(_btnWinClose);

            // --- Header Area ---
            var headerPanel = new PaperSurfacePanel
            {
                Dock = DockStyle.Top,
                Height = 108
            };
            headerPanel.MouseDown += BeginWindowDrag;
            headerPanel.Paint += (s, ev) =>
            {
                // Scales the 32-pixel side inset by the actual DPI so the divider lines up with
                // the scaled content margins; for example, at 144 DPI the inset is 48.
                int pad = (int)Math.Round(32 * (ev.Graphics.DpiX / 96f));
                using (var border = new Pen(PaperPalette.BorderSubtle, 1f))
                {
                    ev.Graphics.DrawLine(border, pad, headerPanel.Height - 1, headerPanel.Width - pad, headerPanel.Height - 1);
                }
            };

            WordmarkBox wmBox = null;
            int wmH = 42;
            int wmW = 226;
            if (_wordmarkImage != null)
            {
                // Derives the width from the image's aspect ratio at a 42-pixel height, with 140
                // as the minimum; for example, a 600x120 image gives 42 * 5 = 210.
                wmW = Math.Max(140, (int)Math.Ceiling((double)wmH * _wordmarkImage.Width / _wordmarkImage.Height));
                wmBox = new WordmarkBox(_wordmarkImage)
                {
                    Location = new Point((formW - wmW) / 2, 18),
                    Size = new Size(wmW, wmH)
                };
                wmBox.MouseDown += BeginWindowDrag;
            }

            // Either the wordmark box or the text fallback; alignLayout centres whichever one was
            // chosen, using its actual width.
            Control brandControl;
            if (wmBox != null)
            {
                brandControl = wmBox;
            }
            else
            {
                Label titleLbl = new Label
                {
                    Text = "Dorvotec",
                    Font = PaperTypography.Create(19f, FontStyle.Bold),
                    ForeColor = PaperPalette.AccentBlue,
                    BackColor = Color.Transparent,
                    AutoSize = true,
                    Location = new Point(150, 18)
                };
                titleLbl.MouseDown += BeginWindowDrag;
                brandControl = titleLbl;
            }

            Label verLbl = new Label
            {
                Text = "v" + version,
                Font = PaperTypography.Create(9.5f, FontStyle.Regular),
                ForeColor = PaperPalette.TextDim,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(200, 68)
            };
            verLbl.MouseDown += BeginWindowDrag;

            headerPanel.Controls.Add(brandControl);
            headerPanel.Controls.Add(verLbl);

            // --- Center Body ---
            var confirmMsg = new Label
            {
                Text = "이 컴퓨터에서 페이퍼다나를 제거하시겠습니까?",
                Font = PaperTypography.Create(10f, FontStyle.Bold),
                ForeColor = PaperPalette.TextBright,
                BackColor = Color.Transparent,
                Location = new Point(32, 160),
                Size = new Size(412, 22)
            };

            var bulletAppOnly = new Label
            {
                Text = "• 앱 본체, 실행 환경, 바로가기 등만 삭제됩니다.",
                Font = PaperTypography.Create(9.0f, FontStyle.Regular),
                ForeColor = PaperPalette.TextDim,
                BackColor = Color.Transparent,
                Location = new Point(44, 190),
                Size = new Size(400, 20)
            };

            var bulletLibrarySafe = new Label
            {
                Text = "• 서재 폴더의 PDF 파일이나 메모, DB 데이터 등은 삭제되지 않습니다.",
                Font = PaperTypography.Create(9.0f, FontStyle.Bold),
                ForeColor = PaperPalette.TextBright,
                BackColor = Color.Transparent,
                Location = new Point(44, 215),
                Size = new Size(400, 20)
            };

            var pathLabel = new Label
            {
                Text = "제거할 앱 위치",
                Font = PaperTypography.Create(10f, FontStyle.Bold),
                ForeColor = PaperPalette.TextBright,
                BackColor = Color.Transparent,
                Location = new Point(32, 249),
                Size = new Size(412, 22)
            };

            var pathValue = new Label
            {
                Text = _installRoot,
                Font = PaperTypography.Create(9.5f, FontStyle.Regular),
                ForeColor = PaperPalette.TextMain,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(32, 273),
                Size = new Size(412, 22)
            };
            uiToolTips.SetToolTip(pathValue, _installRoot);

            // Unchecked by default and shown only when host configuration exists; its value is
            // read once, when the uninstall starts.
            _chkPurgeConfig = new CheckBox
            {
                Text = "이 PC의 앱 설정과 색인 파일도 함께 삭제",
                Checked = false,
                Visible = hasHostConfig,
                AutoSize = true,
                Font = PaperTypography.Create(9.5f, FontStyle.Regular),
                ForeColor = PaperPalette.TextBright,
                BackColor = Color.Transparent,
                Location = new Point(32, yCheckRow)
            };

            _purgeInfoIcon = new InfoTipIcon
            {
                Size = new Size(18, 18),
                Location = new Point(292, yCheckRow),
                Visible = hasHostConfig
            };
            uiToolTips.SetToolTip(_purgeInfoIcon,
                "• 체크 해제(기본): 서재 목록·서버 설정·애드온·검색 색인이 남아 재설치 시 그대로 이어집니다.\n" +
                "• 체크 선택: 이 PC의 설정과 색인까지 모두 비웁니다. (서재 폴더의 PDF·메모·DB는 유지됩니다.)");

            // --- Progress Panel (shown in-place of checkbox row during active uninstall) ---
            _progressPanel = new PaperSurfacePanel
            {
                Location = new Point(32, yCheckRow - 4),
                Size = new Size(412, 44),
                Visible = false
            };

            // The progress panel sits 4 pixels above the checkbox row and starts hidden;
            // OnUninstallClick hides the checkbox and info icon and shows this panel in their
            // place.
            _statusLabel = new Label
            {
                Text = "제거 준비 중...",
                Font = PaperTypography.Create(9.5f, FontStyle.Regular),
                ForeColor = PaperPalette.TextBright,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                Location = new Point(0, 2),
                Size = new Size(356, 20)
            };

            _percentLabel = new Label
            {
                Text = "0%",
                Font = PaperTypography.Create(9.5f, FontStyle.Bold),
                ForeColor = PaperPalette.AccentBlue,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(358, 2),
                Size = new Size(54, 20)
            };

            _progressBar = new SlimProgressBar
            {
                Location = new Point(0, 28),
                Size = new Size(412, 8),
                Value = 0
            };

            _progressPanel.Controls.Add(_statusLabel);
            _progressPanel.Controls.Add(_percentLabel);
            _progressPanel.Controls.Add(_progressBar);

            // Shell-executes the URL so it opens in the default handler; any exception is
            // swallowed so a failed launch cannot end the dialog.
            Action<string> openUrlSafe = (url) =>
            {
                try
                {
                    var psi = new ProcessStartInfo(url) { UseShellExecute = true };
                    Process.Start(psi);
                }
                catch { }
            };

            _btnHomeLink = new PaperIconButton(LinkIconKind.Globe, null)
            {
                Size = new Size(44, 44),
                Location = new Point(32, yBtnRow)
            };
            _btnHomeLink.Click += (s, ev) => openUrlSafe("https://app-home.example");
            uiToolTips.SetToolTip(_btnHomeLink, "공식 웹페이지로");

            _btnGithubLink = new PaperIconButton(LinkIconKind.GitHub, _githubIconImage)
            {
                Size = new Size(44, 44),
                Location = new Point(84, yBtnRow)
            };
            _btnGithubLink.Click += (s, ev) => openUrlSafe("https://github.com/example-org/example-app");
            uiToolTips.SetToolTip(_btnGithubLink, "GitHub 저장소 페이지로");

            _btnUninstall = new PaperButton(true)
            {
                Text = "제거하기",
                Size = new Size(304, 44),
                Location = new Point(140, yBtnRow),
                Font = PaperTypography.Create(11.5f, FontStyle.Bold)
            };
            // All removal work starts from this handler; pressing Enter also reaches it through
            // AcceptButton.
            _btnUninstall.Click += OnUninstallClick;

            // --- Footer Area ---
            var footerPanel = new PaperSurfacePanel
            {
                Dock = DockStyle.Bottom,
                Height = 48
            };
            footerPanel.Paint += (s, ev) =>
            {
                int pad = (int)Math.Round(32 * (ev.Graphics.DpiX / 96f));
                using (var border = new Pen(PaperPalette.BorderSubtle, 1f))
                {
                    ev.Graphics.DrawLine(border, pad, 0, footerPanel.Width - pad, 0);
                }
            };
            var footerFont = PaperTypography.Create(8.75f, FontStyle.Regular);
            var footerTagline = new Label
            {
                Text = "페이퍼다나: 인문학 공부를 위한 논문 관리 앱",
                Font = footerFont,
                ForeColor = PaperPalette.TextDim,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(32, 15)
            };
            var footerNote = new Label
            {
                Text = "© 2026 샘플스튜디오",
                Font = footerFont,
                ForeColor = PaperPalette.TextDim,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(320, 15)
            };
            footerPanel.Controls.Add(footerTagline);
            footerPanel.Controls.Add(footerNote);

            // --- Assemble ---
            this.Controls.Add(headerPanel);
            // Added after headerPanel, so WinForms docks it first, and the title bar ends up above
            // the header at the very top.
            this.Controls.Add(titleBar);
            this.Controls.Add(confirmMsg);
            this.Controls.Add(bulletAppOnly);
            this.Controls.Add(bulletLibrarySafe);
            this.Controls.Add(pathLabel);
            this.Controls.Add(pathValue);
            this.Controls.Add(_chkPurgeConfig);
            this.Controls.Add(_purgeInfoIcon);
            this.Controls.Add(_progressPanel);
            this.Controls.Add(_btnHomeLink);
            this.Controls.Add(_btnGithubLink);
            this.Controls.Add(_btnUninstall);
            this.Controls.Add(footerPanel);
            // Enter triggers the uninstall button from anywhere on the form.
            this.AcceptButton = _btnUninstall;

            // Declaring 96-DPI design dimensions with Dpi scaling makes WinForms multiply every
            // hard-coded location and size by the system DPI ratio.
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ResumeLayout(false);
            this.PerformLayout();

            // Recomputes positions from the controls' actual scaled sizes; it reads the DPI from a
            // Graphics object so that its margins match the auto-scaled layout.
            Action alignLayout = () =>
            {
                float scale = 1f;
                using (Graphics g = this.CreateGraphics())
                {
                    scale = g.DpiX / 96f;
                }
                int pad = (int)Math.Round(32 * scale);

                // Title Bar Buttons
                _btnWinClose.Location = new Point(titleBar.ClientSize.Width - _btnWinClose.Width, 0);
                btnWinMin.Location = new Point(_btnWinClose.Left - btnWinMin.Width, 0);

                // Header layout alignment
                int hw = headerPanel.ClientSize.Width;
                if (wmBox != null)
                {
                    // A non-positive measurement leaves the width computed from the aspect ratio
                    // in place.
                    int renderedW = wmBox.MeasureRenderedWidth();
                    if (renderedW > 0)
                    {
                        wmBox.Width = renderedW;
                    }
                }
                int yTitleTop = (int)Math.Round(18 * scale);
                // Math.Max(0, ...) keeps a control that is wider than the header pinned at x=0
                // instead of sliding off to the left.
                brandControl.Location = new Point(Math.Max(0, (hw - brandControl.Width) / 2), yTitleTop);

                int yVer = brandControl.Bottom + (int)Math.Round(8 * scale);
                verLbl.Location = new Point(Math.Max(0, (hw - verLbl.Width) / 2), yVer);
                // Keeps the version label above the brand control in z-order in case the two
                // overlap.
                verLbl.BringToFront();

                int padIcon = (int)Math.Round(4 * scale);
                // The checkbox is AutoSize, so the icon follows its measured right edge and is
                // centred vertically on it.
                _purgeInfoIcon.Location = new Point(_chkPurgeConfig.Right + padIcon,
                    _chkPurgeConfig.Top + ((_chkPurgeConfig.Height - _purgeInfoIcon.Height) / 2));

                // Body & Footer layout alignment
                int fw = ClientSize.Width;
                int gIcon = (int)Math.Round(8 * scale);
                int gBtn = (int)Math.Round(12 * scale);
                int yBtn = _btnUninstall.Location.Y;
                _btnHomeLink.Location = new Point(pad, yBtn);
                _btnGithubLink.Location = new Point(_btnHomeLink.Right + gIcon, yBtn);
                int xBtn = _btnGithubLink.Right + gBtn;
                _btnUninstall.Location = new Point(xBtn, yBtn);
                // Stretches the uninstall button to the right margin, with 140 as the minimum
                // width. At 96 DPI: fw=476, home 32..76, GitHub 84..128, so xBtn=140 and the width
                // is 476-32-140 = 304, matching the initial size.
                _btnUninstall.Width = Math.Max(140, fw - pad - xBtn);

                int fsw = footerPanel.ClientSize.Width;
                int fsh = footerPanel.ClientSize.Height;
                int fyCenter = Math.Max(4, (fsh - footerTagline.Height) / 2);
                footerTagline.Location = new Point(pad, fyCenter);
                // The note is right-aligned, but never placed left of the left margin when the
                // footer is narrow.
                footerNote.Location = new Point(Math.Max(pad, fsw - pad - footerNote.Width), fyCenter);
            };

            // Runs once the form is shown and again on every resize of the form, header or footer,
            // because docking changes those panels' widths.
            this.Shown += (s, e) => alignLayout();
            this.Resize += (s, e) => alignLayout();
            headerPanel.Resize += (s, e) => alignLayout();
            footerPanel.Resize += (s, e) => alignLayout();

            // Blocks every close request, including those from the system, while the worker is
            // still removing files.
            this.FormClosing += (s, e) =>
            {
                if (_uninstalling)
                {
                    e.Cancel = true;
                }
            };
            // Disposes the images only after the window has closed, since the wordmark box, the
            // GitHub button and background painting keep using them until then.
            this.FormClosed += (s, e) =>
            {
                if (_wordmarkImage != null) _wordmarkImage.Dispose();
                if (_githubIconImage != null) _githubIconImage.Dispose();
                if (_bgTextureImage != null) _bgTextureImage.Dispose();
            };
        }

        /// <summary>
        /// The engine calls this from the worker thread; BeginInvoke re-posts the call to the UI
        /// thread without making the worker wait. Values are clamped, so 130 shows as 100% and -5
        /// as 0%.
        /// </summary>
        void UpdateProgressSafe(int pct, string msg)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<int, string>(UpdateProgressSafe), pct, msg);
                return;
            }
            int clamped = Math.Max(0, Math.Min(100, pct));
            _progressBar.Value = clamped;
            _percentLabel.Text = clamped + "%";
            _statusLabel.Text = msg;
        }

        /// <summary>
        /// In preview mode, only a message is shown. Otherwise it locks the UI, swaps the checkbox
        /// row for the progress panel and starts the engine on a worker thread.
        /// </summary>
        void OnUninstallClick(object sender, EventArgs e)
        {
            if (_previewOnly)
            {
                MessageBox.Show(this, "UI 미리보기 모드입니다. 실제 파일은 삭제되지 않습니다.", "페이퍼다나 제거 (미리보기)", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _uninstalling = true;
            _btnUninstall.Enabled = false;
            _btnWinClose.Enabled = false;
            _btnUninstall.Text = "제거 중...";
            _chkPurgeConfig.Visible = false;
            _purgeInfoIcon.Visible = false;
            _progressPanel.Visible = true;

            // The purge choice is read on the UI thread before the thread starts, so the worker
            // never touches the checkbox.
            bool purge = _chkPurgeConfig.Checked;
            var th = new Thread(() =>
            {
                bool ok = UninstallEngine.PerformUninstall(_installRoot, _isDefaultInstall, purge, UpdateProgressSafe);
                // Invoke runs the completion on the UI thread and blocks the worker until it
                // returns, including while the message box is open.
                this.Invoke(new Action(() =>
                {
                    _uninstalling = false;
                    CompletedSuccessfully = ok;
                    if (ok)
                    {
                        MessageBox.Show(this, "페이퍼다나 제거가 완료되었습니다.", "페이퍼다나 제거", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        this.Close();
                    }
                    else
                    {
                        _btnUninstall.Enabled = true;
                        _btnWinClose.Enabled = true;
                        // The checkbox and info icon stay hidden, so a retry reuses the purge
                        // choice made before the first attempt.
                        _btnUninstall.Text = "다시 시도";
                        _progressPanel.Visible = false;
                        MessageBox.Show(this, "일부 파일이 사용 중이어서 제거를 완료하지 못했습니다.\n열려 있는 브라우저나 폴더 창을 닫은 뒤 다시 시도해 주세요.", "페이퍼다나 제거", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }));
            });
            // A background thread does not keep the process alive, and the engine runs in a
            // single-threaded apartment.
            th.IsBackground = true;
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }
    }
}
