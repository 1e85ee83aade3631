using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    internal static class Palette
    {
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color IndigoSoft = Color.FromArgb(238, 240, 255);
        public static readonly Color IndigoLine = Color.FromArgb(199, 204, 250);
        public static readonly Color Green = Color.FromArgb(22, 163, 74);
        public static readonly Color GreenSoft = Color.FromArgb(220, 247, 228);
        public static readonly Color GreenLine = Color.FromArgb(134, 222, 160);
        public static readonly Color GreenDark = Color.FromArgb(21, 115, 55);
        public static readonly Color Red = Color.FromArgb(220, 38, 38);
        public static readonly Color RedSoft = Color.FromArgb(254, 226, 226);
        public static readonly Color Amber = Color.FromArgb(217, 119, 6);
        public static readonly Color AmberSoft = Color.FromArgb(254, 243, 199);
        public static readonly Color GreySoft = Color.FromArgb(241, 243, 247);
        public static readonly Color Card = Color.White;
        public static readonly Color Page = Color.FromArgb(246, 247, 251);
        public static readonly Color Border = Color.FromArgb(226, 230, 238);
        public static readonly Color Track = Color.FromArgb(236, 239, 244);
        public static readonly Color Text = Color.FromArgb(17, 24, 39);
        public static readonly Color Muted = Color.FromArgb(100, 110, 128);
        public static readonly Color Faint = Color.FromArgb(152, 160, 176);

        /// <summary>Mixes a and b: t = 0 gives a, t = 1 gives b.</summary>
        public static Color Blend(Color a, Color b, double t)
        {
            return Color.FromArgb(Mix(a.A, b.A, t), Mix(a.R, b.R, t), Mix(a.G, b.G, t), Mix(a.B, b.B, t));
        }

        private static int Mix(int a, int b, double t) { return (int)Math.Round(a + (b - a) * t); }

        /// <summary>The text colour of a tone.</summary>
        public static Color Ink(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return GreenDark;
                case Tone.Warn: return Color.FromArgb(180, 83, 9);
                case Tone.Bad: return Red;
                case Tone.Info: return Indigo;
                default: return Muted;
            }
        }

        /// <summary>The background colour of a tone: chips and banners.</summary>
        public static Color Soft(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return GreenSoft;
                case Tone.Warn: return AmberSoft;
                case Tone.Bad: return RedSoft;
                case Tone.Info: return IndigoSoft;
                default: return GreySoft;
            }
        }
    }
}
