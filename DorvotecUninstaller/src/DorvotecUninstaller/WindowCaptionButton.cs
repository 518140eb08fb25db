using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DorvotecUninstaller
{
    /// <summary>
    /// Minimize or close button of the borderless title bar. The glyph is drawn by hand; close
    /// turns red on hover, and a disabled button dims its glyph.
    /// </summary>
    internal sealed class WindowCaptionButton : Control
    {
        private readonly bool _isClose;
        private readonly PaperPointerState _pointer;

        public WindowCaptionButton(bool isClose)
        {
            _isClose = isClose;
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            SetStyle(ControlStyles.Selectable, false);
            _pointer = new PaperPointerState(this);
            Size = new Size(42, 30);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UninstallForm.PaintParentSurface(this, g);

            Color glyph = PaperPalette.TextMain;
            if (!Enabled)
            {
                glyph = Color.FromArgb(110, PaperPalette.TextDim);
            }
            else if (_pointer.Hover || _pointer.Pressed)
            {
                Color fill;
                if (_isClose)
                {
                    fill = _pointer.Pressed ? PaperPalette.DangerRedDown : PaperPalette.DangerRed;
                    glyph = Color.White;
                }
                else
                {
                    Color border;
                    PaperPalette.ResolveSecondaryControlColors(true, _pointer.Hover, _pointer.Pressed, out fill, out border, out glyph);
                }
                using (var b = new SolidBrush(fill)) g.FillRectangle(b, ClientRectangle);
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = Width / 2f;
            float cy = Height / 2f;
            using (var pen = new Pen(glyph, 1.2f))
            {
                if (_isClose)
                {
                    g.DrawLine(pen, cx - 5f, cy - 5f, cx + 5f, cy + 5f);
                    g.DrawLine(pen, cx - 5f, cy + 5f, cx + 5f, cy - 5f);
                }
                else
                {
                    g.DrawLine(pen, cx - 5f, cy, cx + 5f, cy);
                }
            }
        }
    }
}
