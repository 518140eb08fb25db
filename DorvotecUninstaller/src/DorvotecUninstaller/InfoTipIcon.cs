using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DorvotecUninstaller
{
    /// <summary>
    /// Small round "i" mark; the form attaches the tooltip that explains the option beside it.
    /// </summary>
    internal sealed class InfoTipIcon : Control
    {
        public InfoTipIcon()
        {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            SetStyle(ControlStyles.Selectable, false);
            Size = new Size(18, 18);
            Cursor = Cursors.Help;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UninstallForm.PaintParentSurface(this, g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float d = System.Math.Min(Width, Height) - 2f;
            float x = (Width - d) / 2f;
            float y = (Height - d) / 2f;
            float cx = Width / 2f;
            using (var pen = new Pen(PaperPalette.TextDim, 1.2f))
            using (var brush = new SolidBrush(PaperPalette.TextDim))
            {
                g.DrawEllipse(pen, x, y, d, d);
                g.FillEllipse(brush, cx - 1.2f, y + d * 0.22f, 2.4f, 2.4f);
                g.DrawLine(pen, cx, y + d * 0.42f, cx, y + d * 0.76f);
            }
        }
    }
}
