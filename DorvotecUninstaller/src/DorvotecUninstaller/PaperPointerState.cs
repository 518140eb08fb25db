using System.Windows.Forms;

namespace DorvotecUninstaller
{
    /// <summary>
    /// Hover and pressed state of an owner-drawn button, kept from its mouse events; every change
    /// repaints the button. Disabling clears both.
    /// </summary>
    internal sealed class PaperPointerState
    {
        public bool Hover { get; private set; }
        public bool Pressed { get; private set; }

        public PaperPointerState(Control owner)
        {
            owner.MouseEnter += (s, e) => Set(owner, true, Pressed);
            owner.MouseLeave += (s, e) => Set(owner, false, false);
            owner.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Set(owner, Hover, true); };
            owner.MouseUp += (s, e) => Set(owner, Hover, false);
            owner.EnabledChanged += (s, e) => Set(owner, false, false);
        }

        private void Set(Control owner, bool hover, bool pressed)
        {
            Hover = hover;
            Pressed = pressed;
            owner.Invalidate();
        }
    }
}
