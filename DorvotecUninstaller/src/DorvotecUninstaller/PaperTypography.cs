/*
 * Loads two gzip-compressed fonts embedded in the assembly into a private font collection once,
 * then hands out Font objects from its first family. It falls back to the Malgun Gothic system
 * face when loading failed or Initialize was never called. The unmanaged buffers holding the font
 * bytes are kept in a static list for the process lifetime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DorvotecUninstaller
{
    internal static class PaperTypography
    {
        private static PrivateFontCollection _pfc;
        private static FontFamily _uiFamily;
        private static bool _initialized;

        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(
            IntPtr pbFont, uint cbFont, IntPtr pdv, [In] ref uint pcFonts);

        public static void Initialize()
        {
            // The flag is set before loading, so a failed attempt is not retried on later calls.
            if (_initialized) return;
            _initialized = true;
            try
            {
                _pfc = new PrivateFontCollection();
                bool regOk = LoadGzipFontResource("DorvotecFontRegGz");
                LoadGzipFontResource("DorvotecFontBoldGz");
                // Only the regular font's result decides the family. A bold load that returns
                // false is ignored, but one that throws lands in the catch and clears the family.
                if (regOk && _pfc.Families != null && _pfc.Families.Length > 0)
                    _uiFamily = _pfc.Families[0];
            }
            catch
            {
                _uiFamily = null;
            }
        }

        /// <summary>
        /// Returns false when the resource is absent or decompresses to zero bytes; other failures
        /// throw to Initialize. The bytes are copied to unmanaged memory, registered with GDI and
        /// added to the collection.
        /// </summary>
        private static bool LoadGzipFontResource(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream gz = asm.GetManifestResourceStream(resourceName))
            {
                if (gz == null) return false;
                using (var decomp = new GZipStream(gz, CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    decomp.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    if (data.Length == 0) return false;
                    IntPtr buf = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, buf, data.Length);
                    _pinnedBuffers.Add(buf);
                    // pcFonts is passed by reference as the API signature requires; neither the
                    // count it returns nor the call's result is checked.
                    uint nFonts = 1;
                    AddFontMemResourceEx(buf, (uint)data.Length, IntPtr.Zero, ref nFonts);
                    _pfc.AddMemoryFont(buf, data.Length);
                    return true;
                }
            }
        }

        private static readonly List<IntPtr> _pinnedBuffers = new List<IntPtr>();

        /// <summary>
        /// Uses the embedded family when present, and a style it lacks (e.g. Bold when only the
        /// regular face loaded) degrades to Regular at the same size. With no family, or if
        /// construction throws, the system face is used with the requested style.
        /// </summary>
        public static Font Create(float sizePt, FontStyle style = FontStyle.Regular)
        {
            if (_uiFamily != null)
            {
                try
                {
                    if (_uiFamily.IsStyleAvailable(style))
                        return new Font(_uiFamily, sizePt, style, GraphicsUnit.Point);
                    return new Font(_uiFamily, sizePt, FontStyle.Regular, GraphicsUnit.Point);
                }
                catch
                {
                    // fall through to system font
                }
            }
            return new Font("Malgun Gothic", sizePt, style, GraphicsUnit.Point);
        }
    }
}
