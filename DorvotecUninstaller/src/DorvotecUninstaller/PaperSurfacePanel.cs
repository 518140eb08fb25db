using System.Windows.Forms;

namespace DorvotecUninstaller
{
    /// <summary>
    /// Panel whose background is the form's surface, so the title bar, header, progress and
    /// footer areas continue the form background behind their transparent children.
    /// </summary>
    internal sealed class PaperSurfacePanel : Panel
    {
        public PaperSurfacePanel()
        {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = PaperPalette.BgSecondary;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            UninstallForm.PaintParentSurface(this, e.Graphics);
        }
    }
}
