using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>Lengths and fonts for one display DPI. Lengths are written for 96 DPI.</summary>
    internal sealed class Theme
    {
        private const string Face = "Segoe UI";
        private const string IconFace = "Segoe MDL2 Assets";

        private readonly float scale;

        public Theme(float dpi)
        {
            scale = dpi / 96f;
            Small = new Font(Face, 8.25f);
            SmallBold = new Font(Face, 8.25f, FontStyle.Bold);
            Body = new Font(Face, 9.75f);
            BodyBold = new Font(Face, 9.75f, FontStyle.Bold);
            Big = new Font(Face, 22f, FontStyle.Bold);
            Label = new Font(Face, 7.5f, FontStyle.Bold);
            CardTitle = new Font(Face, 11.25f, FontStyle.Bold);
            using (InstalledFontCollection fonts = new InstalledFontCollection())
            {
                // The icon font is null where it is not installed, so callers draw no glyphs.
                if (fonts.Families.Any(f => f.Name == IconFace))
                {
                    Icons = new Font(IconFace, 10f);
                    IconsLarge = new Font(IconFace, 30f);
                }
            }
        }

        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Big { get; private set; }
        public Font Label { get; private set; }
        public Font CardTitle { get; private set; }
        public Font Icons { get; private set; }
        public Font IconsLarge { get; private set; }

        /// <summary>A length at 96 DPI, scaled to this display and rounded to whole pixels.</summary>
        public int S(int v) { return (int)Math.Round(v * scale); }

        public float F(double v) { return (float)(v * scale); }
    }
}
