/*
 * Holds the UI's shared colors as mutable static fields and switches them between a light and a
 * dark set. ApplyTheme picks the mode from an override string or the Windows app theme setting,
 * records it in IsDark and overwrites every color field. ResolveSecondaryControlColors then reads
 * IsDark and the themed text colors to give button colors for each state. Until ApplyTheme runs,
 * the fields hold their light initial values and IsDark is false, so it should run before controls
 * read colors. CreateRoundedRect is a standalone path helper for rounded and pill shapes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Microsoft.Win32;

namespace DorvotecUninstaller
{
    internal static class PaperPalette
    {
        /// <summary>
        /// Set only by ApplyTheme; ResolveSecondaryControlColors branches on it.
        /// </summary>
        public static bool IsDark { get; private set; }

        /// <summary>
        /// Reads the per-user AppsUseLightTheme value, where 0 means dark and any other number
        /// means light. A missing key, a missing value or any exception (such as a non-numeric
        /// value in Convert.ToInt32) falls through to false, so light is the default.
        /// </summary>
        public static bool DetectSystemDarkTheme()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("AppsUseLightTheme");
                        if (v != null)
                            return Convert.ToInt32(v) == 0;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// "dark" or "light" in any letter case forces the mode; null or any other string, e.g.
        /// "auto", defers to DetectSystemDarkTheme.
        /// </summary>
        public static void ApplyTheme(string overrideMode = null)
        {
            bool dark;
            if (string.Equals(overrideMode, "dark", StringComparison.OrdinalIgnoreCase))
                dark = true;
            else if (string.Equals(overrideMode, "light", StringComparison.OrdinalIgnoreCase))
                dark = false;
            else
                dark = DetectSystemDarkTheme();

            IsDark = dark;
            // The dark branch returns early, so the light assignments below run only in light
            // mode. Both branches assign the same sixteen fields, so a switch in either direction
            // leaves no color from the previous theme behind.
            if (dark)
            {
                BgPrimary = Color.FromArgb(0, 43, 54);
                BgSecondary = Color.FromArgb(7, 54, 66);
                BgTrack = Color.FromArgb(0, 43, 54);
                BorderSubtle = Color.FromArgb(28, 78, 92);
                BorderBtn = Color.FromArgb(42, 98, 114);
                TextBright = Color.FromArgb(253, 246, 227);
                TextMain = Color.FromArgb(182, 198, 198);
                TextDim = Color.FromArgb(144, 166, 170);
                AccentBlue = Color.FromArgb(38, 139, 210);
                DangerRed = Color.FromArgb(214, 64, 61);
                DangerRedHover = Color.FromArgb(228, 79, 76);
                DangerRedDown = Color.FromArgb(186, 48, 45);
                DangerRedDisabled = Color.FromArgb(118, 62, 66);
                BtnSecBg = Color.FromArgb(12, 66, 80);
                BtnSecHover = Color.FromArgb(19, 80, 96);
                BtnSecDown = Color.FromArgb(4, 44, 54);
                return;
            }

            // These values equal the field initializers, so applying light mode after a dark
            // switch restores the start-up state exactly.
            BgPrimary = Color.FromArgb(253, 246, 227);
            BgSecondary = Color.FromArgb(238, 232, 213);
            BgTrack = Color.FromArgb(218, 210, 188);
            BorderSubtle = Color.FromArgb(210, 202, 180);
            BorderBtn = Color.FromArgb(192, 184, 162);
            TextBright = Color.FromArgb(7, 54, 66);
            TextMain = Color.FromArgb(68, 88, 95);
            TextDim = Color.FromArgb(88, 108, 116);
            AccentBlue = Color.FromArgb(38, 139, 210);
            DangerRed = Color.FromArgb(220, 50, 47);
            DangerRedHover = Color.FromArgb(201, 41, 38);
            DangerRedDown = Color.FromArgb(176, 33, 30);
            DangerRedDisabled = Color.FromArgb(214, 152, 150);
            BtnSecBg = Color.FromArgb(247, 242, 226);
            BtnSecHover = Color.FromArgb(253, 246, 227);
            BtnSecDown = Color.FromArgb(228, 220, 196);
        }

        /// <summary>
        /// Disabled overrides every other flag. When enabled, pressed wins over hover for the fill,
        /// while border alpha and content color only ask whether either flag is set. Fills and
        /// borders are fixed ARGB values with partial alpha rather than the BtnSec fields, so they
        /// blend over whatever is painted beneath. Content reuses TextDim, TextMain and TextBright,
        /// which must already be themed.
        /// </summary>
        public static void ResolveSecondaryControlColors(
            bool enabled,
            bool hover,
            bool pressed,
            out Color fillColor,
            out Color borderColor,
            out Color contentColor)
        {
            if (IsDark)
            {
                if (!enabled)
                {
                    fillColor = Color.FromArgb(65, 12, 66, 80);
                    borderColor = Color.FromArgb(90, 42, 98, 114);
                    contentColor = TextDim;
                    return;
                }
                fillColor = pressed
                    ? Color.FromArgb(165, 4, 44, 54)
                    : (hover
                        ? Color.FromArgb(155, 19, 80, 96)
                        : Color.FromArgb(105, 12, 66, 80));
                // Example: in dark mode, hover alone gives border alpha 175 and TextBright
                // content; neither flag gives alpha 125 and TextMain.
                borderColor = Color.FromArgb(hover || pressed ? 175 : 125, 88, 140, 155);
                contentColor = hover || pressed ? TextBright : TextMain;
                return;
            }

            if (!enabled)
            {
                fillColor = Color.FromArgb(75, 253, 246, 227);
                borderColor = Color.FromArgb(95, 160, 152, 134);
                contentColor = TextDim;
                return;
            }

            fillColor = pressed
                ? Color.FromArgb(145, 224, 214, 188)
                : (hover
                    ? Color.FromArgb(175, 255, 251, 240)
                    : Color.FromArgb(115, 253, 246, 227));
            borderColor = Color.FromArgb(hover || pressed ? 165 : 120, 147, 140, 122);
            contentColor = hover || pressed ? TextBright : TextMain;
        }

        /// <summary>
        /// Builds a closed path from four corner arcs, and the path joins consecutive arcs with
        /// straight edges. The corner diameter is twice the radius, at least 1, and capped by the
        /// width and height. For example, radius 3 on a 40x4 rectangle gives d 6, which is capped
        /// to 4, so both ends become full semicircles. The caller owns and must dispose the
        /// returned path.
        /// </summary>
        public static GraphicsPath CreateRoundedRect(RectangleF r, float radius)
        {
            var path = new GraphicsPath();
            float d = Math.Max(1f, radius * 2f);
            if (d > r.Width) d = r.Width;
            if (d > r.Height) d = r.Height;
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Initial values are the light set; ApplyTheme overwrites all of them.
        /// </summary>
        public static Color BgPrimary = Color.FromArgb(253, 246, 227);
        public static Color BgSecondary = Color.FromArgb(238, 232, 213);
        public static Color BgTrack = Color.FromArgb(218, 210, 188);
        public static Color BorderSubtle = Color.FromArgb(210, 202, 180);
        public static Color BorderBtn = Color.FromArgb(192, 184, 162);
        public static Color TextBright = Color.FromArgb(7, 54, 66);
        public static Color TextMain = Color.FromArgb(68, 88, 95);
        public static Color TextDim = Color.FromArgb(88, 108, 116);
        public static Color AccentBlue = Color.FromArgb(38, 139, 210);
        public static Color DangerRed = Color.FromArgb(220, 50, 47);
        public static Color DangerRedHover = Color.FromArgb(201, 41, 38);
        public static Color DangerRedDown = Color.FromArgb(176, 33, 30);
        public static Color DangerRedDisabled = Color.FromArgb(214, 152, 150);
        public static Color BtnSecBg = Color.FromArgb(247, 242, 226);
        public static Color BtnSecHover = Color.FromArgb(253, 246, 227);
        public static Color BtnSecDown = Color.FromArgb(228, 220, 196);
    }
}
