using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanmeLio.Kit
{
    /// <summary>A program's mark and its colour, drawn as a rounded tile in the window header.</summary>
    internal sealed class MarkStyle
    {
        public static readonly MarkStyle Input = new MarkStyle(MarkGlyph.Keys, Palette.Indigo);

        public readonly MarkGlyph Glyph;
        public readonly Color Colour;

        private MarkStyle(MarkGlyph glyph, Color colour)
        {
            Glyph = glyph;
            Colour = colour;
        }

        /// <summary>The tile with the mark in white.</summary>
        public void Draw(Graphics g, RectangleF r)
        {
            Ui.Fill(g, Colour, r, r.Width * 0.25f);
            float u = r.Width / 16f;
            if (Glyph != MarkGlyph.Keys) return;
            // A keyboard: an outline, two rows of keys and a space bar.
            using (Pen p = new Pen(Color.White, u * 1.1f))
            using (GraphicsPath body = Ui.Rounded(new RectangleF(r.X + 3 * u, r.Y + 4.5f * u, 10 * u, 7 * u), u))
                g.DrawPath(p, body);
            using (SolidBrush b = new SolidBrush(Color.White))
            {
                for (int row = 0; row < 2; row++)
                    for (int k = 0; k < 4; k++)
                        g.FillRectangle(b, r.X + (4.6f + k * 1.9f) * u, r.Y + (6f + row * 1.7f) * u, 1.1f * u, 1.1f * u);
                g.FillRectangle(b, r.X + 6 * u, r.Y + 9.5f * u, 4 * u, 0.9f * u);
            }
        }
    }
}
