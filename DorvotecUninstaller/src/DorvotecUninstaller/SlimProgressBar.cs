/*
 * Custom-drawn progress bar that shows a 0–100 value as a pill-shaped track with a rounded accent
 * fill. Setting Value clamps it and repaints. OnPaint draws the parent surface, then the track,
 * then the fill clipped to the track. It reads PaperPalette colors at paint time, except
 * BackColor, which is read once at construction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorvotecUninstaller
{
    internal sealed class SlimProgressBar : Control
    {
        private int _value;

        public int Value
        {
            get { return _value; }
            set
            {
                // Clamps to 0–100, so 150 becomes 100 and -5 becomes 0; a repaint happens only
                // when the clamped value changes.
                int v = Math.Max(0, Math.Min(100, value));
                if (_value != v)
                {
                    _value = v;
                    Invalidate();
                }
            }
        }

        public SlimProgressBar()
        {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = PaperPalette.BgSecondary;
        }

        /// <summary>
        /// Left empty because OnPaint covers the whole surface itself, so no separate background
        /// erase runs before it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            UninstallForm.PaintParentSurface(this, g);

            RectangleF track = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            // Half the inner height, so the track ends are full semicircles.
            float radius = (Height - 1f) / 2f;
            using (var trackPath = PaperPalette.CreateRoundedRect(track, radius))
            using (var trackBrush = new SolidBrush(PaperPalette.BgTrack))
            {
                g.FillPath(trackBrush, trackPath);
                if (_value > 0)
                {
                    // The fill is never narrower than the bar's height, so its rounded ends keep
                    // their full shape. For example, width 200, height 6 and value 2 give 4, which
                    // is raised to 6. Clipping to the track path keeps the fill inside the track's
                    // curve.
                    float fillW = Math.Max(Height, Width * _value / 100f);
                    if (fillW > Width) fillW = Width;
                    var fillRect = new RectangleF(0.5f, 0.5f, fillW - 1f, Height - 1f);
                    g.SetClip(trackPath);
                    using (var fillPath = PaperPalette.CreateRoundedRect(fillRect, radius))
                    using (var fillBrush = new SolidBrush(PaperPalette.AccentBlue))
                        g.FillPath(fillBrush, fillPath);
                    g.ResetClip();
                }
            }
        }
    }
}
