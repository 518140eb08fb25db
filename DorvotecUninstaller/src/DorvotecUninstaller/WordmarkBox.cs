using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DorvotecUninstaller
{
    /// <summary>
    /// Draws the wordmark image at the full box height, keeping its aspect ratio, from the left
    /// edge over the parent surface.
    /// </summary>
    internal sealed class WordmarkBox : Control
    {
        private readonly Image _image;

        public WordmarkBox(Image image)
        {
            _image = image;
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            SetStyle(ControlStyles.Selectable, false);
        }

        /// <summary>
        /// Width in pixels of the image drawn at the box height; 0 when there is no usable image.
        /// </summary>
        public int MeasureRenderedWidth()
        {
            try
            {
                if (_image == null || _image.Width <= 0 || _image.Height <= 0 || Height <= 0) return 0;
                return (int)Math.Ceiling((double)Height * _image.Width / _image.Height);
            }
            catch
            {
                return 0;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UninstallForm.PaintParentSurface(this, g);
            int w = MeasureRenderedWidth();
            if (w <= 0) return;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(_image, new Rectangle(0, 0, w, Height));
        }
    }
}
