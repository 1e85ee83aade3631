/*
 * Draws an interactive keyboard test card: a size/form picker, a status line, the scaled key
 * layout coloured by each key's recorded state, a colour legend, a list of pressed keys that have
 * no place on the board, and a usage tip. Compute lays all of this out from the current width.
 * MeasureHeight, painting, click handling and hover tooltips each recompute it, so drawn positions
 * and hit tests always agree. SetLayout and SetState swap in new data and invalidate. A picker
 * click only raises LayoutPicked. The board changes only when the host calls SetLayout with a new
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.InputTester
{
    /// <summary>Drawn key cards. Held keys: indigo face + white text. Tested: soft green.
    /// Counts: amber for double presses. Idle: white card. The whole board keeps its real
    /// proportions however the layout is scaled to fit the card width.</summary>
    internal sealed class KeyboardCard : CardBase
    {
        /// <summary>
        /// LookOf picks exactly one look per key. Colors turns it into face, edge and text colours
        /// for both the keys and the legend swatches.
        /// </summary>
        private enum KeyLook
        {
            /// <summary>Everything not listed below: a white card with a thin grey edge.</summary>
            Idle,
            /// <summary>Held right now: indigo face, white text.</summary>
            Held,
            /// <summary>Pressed and released cleanly.</summary>
            Tested,
            /// <summary>Pressed at least twice in a row too fast: a switch double-input.</summary>
            Chatter,
            /// <summary>The Fn key itself: positioned for the illustration, never reported.</summary>
            Fn,
        }

        /// <summary>
        /// The index order must match BoardSize's integer values. PaintPicker compares
        /// (int)layout.Size to the index, and OnMouseClick casts the clicked index back to
        /// BoardSize.
        /// </summary>
        private static readonly string[] SizeNames = { "Full-size", "Tenkeyless", "Laptop" };
        /// <summary>
        /// Index 1 means ISO. PaintPicker highlights it when layout.Iso is set, and a click on it
        /// reports iso as true.
        /// </summary>
        private static readonly string[] FormNames = { "ANSI", "ISO" };
        /// <summary>
        /// Measured by Compute at the content width and drawn last, at the bottom of the card.
        /// </summary>
        private const string TipText =
            "Hold several keys at once to test rollover and ghosting. Windows keeps a few shortcuts " +
            "for itself (Win opens Start, Alt+Tab, Ctrl+Alt+Del; Alt+F4 closes the app): the key still " +
            "counts, just click back into this window. Fn never reaches Windows; if F1–F12 act as media " +
            "keys, they show up under \"Other keys\" (toggle Fn Lock, often Fn+Esc).";

        /// <summary>
        /// Edge colours fill the outer cap, which shows as a ring and a thicker bottom lip around
        /// the face colour.
        /// </summary>
        private static readonly Color HeldEdge = Color.FromArgb(67, 56, 202);
        private static readonly Color IdleEdge = Color.FromArgb(211, 217, 228);
        private static readonly Color TestedEdge = Palette.Blend(Palette.GreenLine, Palette.Green, 0.45);
        private static readonly Color ChatterEdge = Palette.Amber;

        /// <summary>
        /// With no layout, no keys are drawn and the board area is sized as 22.7 x 6.35 units. The
        /// picker highlights index (int)BoardSize.Full and ANSI, and picker clicks are ignored.
        /// </summary>
        private KeyLayout layout;
        /// <summary>
        /// Passed to KeyTable.NameOf for the last-key readout and the tooltips.
        /// </summary>
        private IDictionary<int, string> labels;
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Replaced as a whole by SetState. It starts empty, so every key looks idle until a state
        /// arrives.
        /// </summary>
        private KeyboardState state = new KeyboardState();
        private Font charFont, wordFont, badgeFont;
        /// <summary>
        /// The starting value of -1 and the null fonts make the first EnsureFonts call allocate
        /// them.
        /// </summary>
        private float fontUnit = -1f;
        /// <summary>
        /// The tooltip text last set, so SetToolTip runs only when the hovered key changes.
        /// </summary>
        private string tipText;

        public KeyboardCard(Theme t) : base(t)
        {
            Title = "Keyboard test";
            Text = Title;
            tip.InitialDelay = 250;
            tip.ReshowDelay = 100;
            Cursor = Cursors.Default;
        }

        /// <summary>Raised when a size or form is picked from the picker.</summary>
        public Action<BoardSize, bool> LayoutPicked { get; set; }
        /// <summary>
        /// Listening, Demo and DetectedText are read only by PaintStatus. Setting them does not
        /// repaint the card by itself.
        /// </summary>
        public bool Listening { get; set; }
        public bool Demo { get; set; }
        public string DetectedText { get; set; }
        public KeyLayout BoardLayout { get { return layout; } }

        public void SetLayout(KeyLayout l, IDictionary<int, string> legendLabels)
        {
            layout = l;
            labels = legendLabels;
            Invalidate();
        }

        public void SetState(KeyboardState s)
        {
            state = s;
            Invalidate();
        }

        /// <summary>Keys that were pressed but have no place on this board (media keys on a laptop
        /// whose Fn toggle is off, vendor keys, keypads), explained in the legend below.</summary>
        public List<int> Extras()
        {
            // Keys with at least one press that the layout does not contain, sorted by id so the
            // text does not reorder between paints. Compute and ExtrasText each call this again.
            if (layout == null) return new List<int>();
            return state.Keys.Where(kv => kv.Value.Presses > 0 && !layout.Contains(kv.Key))
                .Select(kv => kv.Key).OrderBy(i => i).ToList();
        }

        /// <summary>
        /// Picker segment track height. Each segment sits inset 2 scaled pixels inside its track.
        /// </summary>
        private int SegH { get { return T.S(30); } }

        /// <summary>Picker, the held/tested line, the board, then the colour legend beneath it.</summary>
        private sealed class Geo
        {
            /// <summary>
            /// These lists are in the same index order as SizeNames, FormNames and LegendLabels.
            /// </summary>
            public readonly List<Rectangle> SizeSegs = new List<Rectangle>();
            public readonly List<Rectangle> FormSegs = new List<Rectangle>();
            public readonly List<Rectangle> LegendCells = new List<Rectangle>();
            public Rectangle SegTrackA, SegTrackB;
            public int StatusTop;
            /// <summary>
            /// Unit is pixels per key unit. A key at (X, Y) is drawn at Ox + X*Unit, Oy + Y*Unit.
            /// </summary>
            public float Unit, Ox, Oy;
            /// <summary>
            /// ExtrasTop stays -1 when there are no extra keys, and PaintContent skips that block.
            /// </summary>
            public int BoardBottom, LegendTop, ExtrasTop = -1, TipTop, TipH;
            public int Height;
        }

        private Geo Compute(int width)
        {
            Geo g = new Geo();
            // Content width never drops below 120 scaled pixels, even on a very narrow card.
            int contentW = Math.Max(T.S(120), width - Pad * 2);
            int inner = T.S(12), gap = T.S(10);
            int[] szW = SizeNames.Select(s => Ui.Measure(s, T.SmallBold).Width + inner * 2).ToArray();
            int[] foW = FormNames.Select(s => Ui.Measure(s, T.SmallBold).Width + inner * 2).ToArray();
            // The picker row width is all segment widths, the gap between the two tracks, and 8
            // for the 4-pixel end padding of both tracks.
            int rowW = szW.Sum() + foW.Sum() + gap + T.S(8);
            int titleW = Ui.Measure(Title, T.CardTitle).Width;
            // The picker goes right-aligned beside the title when both fit with a 24-pixel gap.
            // Otherwise it moves to the left edge under the title.
            bool titleBeside = Pad + titleW + T.S(24) + rowW <= width - Pad;
            int top = titleBeside ? Pad - T.S(6) : Pad + TitleHeight - T.S(2);
            int sx = titleBeside ? width - Pad - rowW : Pad;
            if (!titleBeside && rowW > contentW) sx = Pad;
            int x = sx;
            foreach (int w in szW)
            {
                // Segments sit 2 pixels inside the track's top and left. That is why the track
                // width below adds 4 to cover padding on both ends.
                g.SizeSegs.Add(new Rectangle(x + T.S(2), top + T.S(2), w, SegH - T.S(4)));
                x += w;
            }
            g.SegTrackA = new Rectangle(sx, top, x - sx + T.S(4), SegH);
            // Steps past the first track's end padding and the gap, to start the ISO/ANSI track.
            x += T.S(4) + gap;
            int fx = x;
            foreach (int w in foW)
            {
                g.FormSegs.Add(new Rectangle(x + T.S(2), top + T.S(2), w, SegH - T.S(4)));
                x += w;
            }
            g.SegTrackB = new Rectangle(fx, top, x - fx + T.S(4), SegH);
            // The status line sits under the title when the picker is beside it, or under the
            // picker otherwise.
            int y = titleBeside ? Pad + TitleHeight : top + SegH + T.S(10);
            g.StatusTop = y;
            y += T.S(30) + T.S(8);
            float bw = layout == null ? 22.7f : layout.Width;
            float bh = layout == null ? 6.35f : layout.Height;
            // The board scales to fill the content width, capped at T.F(60) per unit. Example:
            // contentW 1000 with a 22.7-unit board gives 44.05 px per unit, and a 6.35-unit height
            // then takes ceil(279.7) = 280 px.
            float unit = Math.Min(contentW / bw, T.F(60));
            g.Unit = unit;
            // Centres the board horizontally, floored to a whole pixel so cap snapping starts from
            // an integer origin.
            g.Ox = (float)Math.Floor(Pad + (contentW - unit * bw) / 2f);
            g.Oy = y;
            y += (int)Math.Ceiling(unit * bh);
            g.BoardBottom = y;
            y += T.S(14);
            g.LegendTop = y;
            int lx = Pad;
            int rowY = y;
            int cellH = T.S(22);
            // Legend cells wrap like words. A cell moves to a new row when it would pass the right
            // edge, unless it is the first cell in its row, so an overlong cell is still placed.
            foreach (string label in LegendLabels())
            {
                // Cell width is an 18-pixel swatch, 7 of spacing, the text, and 18 trailing.
                int w = T.S(18) + T.S(7) + Ui.Measure(label, T.Small).Width + T.S(18);
                if (lx + w > Pad + contentW && lx > Pad) { lx = Pad; rowY += cellH; }
                g.LegendCells.Add(new Rectangle(lx, rowY, w, cellH));
                lx += w;
            }
            y = rowY + cellH + T.S(6);
            if (Extras().Count > 0)
            {
                g.ExtrasTop = y;
                y += Ui.WrappedHeight(ExtrasText(), T.Small, contentW) + T.S(6);
            }
            g.TipTop = y;
            g.TipH = Ui.WrappedHeight(TipText, T.Small, contentW);
            y += g.TipH;
            // The returned height includes the bottom padding, so MeasureHeight gives the full
            // card height.
            g.Height = y + Pad;
            return g;
        }

        private string ExtrasText()
        {
            List<int> extras = Extras();
            // Each id is named by KeyTable.ExtraName and joined with " · ".
            return "Other keys Windows saw: " + string.Join(" · ", extras.Select(id => KeyTable.ExtraName(id)).ToArray());
        }

        public override int MeasureHeight(int width)
        {
            // Runs the full layout, including text measuring and the extras scan, just to read the
            // height.
            return Compute(width).Height;
        }

        private void EnsureFonts(float unit)
        {
            // Legends track the unit size, so only a real change of scale reallocates them
            // instead of once per paint.
            if (Math.Abs(unit - fontUnit) < 0.25f && charFont != null) return;
            DisposeFonts();
            fontUnit = unit;
            // Font pixel sizes are fixed fractions of the unit with floors. For example, unit 44
            // gives 13.2 px characters, 9.9 px words and 8.36 px badges.
            charFont = new Font("Segoe UI", Math.Max(7f, unit * 0.30f), FontStyle.Regular, GraphicsUnit.Pixel);
            wordFont = new Font("Segoe UI", Math.Max(6.5f, unit * 0.225f), FontStyle.Regular, GraphicsUnit.Pixel);
            badgeFont = new Font("Segoe UI Semibold", Math.Max(6f, unit * 0.19f), FontStyle.Regular, GraphicsUnit.Pixel);
        }

        private void DisposeFonts()
        {
            if (charFont != null) charFont.Dispose();
            if (wordFont != null) wordFont.Dispose();
            if (badgeFont != null) badgeFont.Dispose();
            // Nulling the fields lets a later EnsureFonts rebuild them and makes a second dispose
            // harmless.
            charFont = wordFont = badgeFont = null;
        }

        private KeyLook LookOf(KeyDef k)
        {
            // Priority order: the Fn shape wins over any stats, and a held key beats its history.
            // A key with any chatter stays amber even after clean presses.
            if (k.Shape == KeyShape.Fn) return KeyLook.Fn;
            if (state.Held.Contains(k.Id)) return KeyLook.Held;
            KeyStat st = state.Stat(k.Id);
            if (st == null || st.Presses == 0) return KeyLook.Idle;
            return st.Chatter > 0 ? KeyLook.Chatter : KeyLook.Tested;
        }

        private static void Colors(KeyLook look, out Color face, out Color edge, out Color text)
        {
            switch (look)
            {
                case KeyLook.Held:
                    face = Palette.Indigo;
                    edge = HeldEdge;
                    text = Color.White;
                    break;
                case KeyLook.Tested:
                    face = Palette.GreenSoft;
                    edge = TestedEdge;
                    text = Palette.GreenDark;
                    break;
                case KeyLook.Chatter:
                    face = Palette.AmberSoft;
                    edge = ChatterEdge;
                    text = Palette.Ink(Tone.Warn);
                    break;
                case KeyLook.Fn:
                    face = Palette.GreySoft;
                    edge = Palette.Border;
                    text = Palette.Faint;
                    break;
                // Idle falls through to the default case.
                default:
                    face = Palette.Card;
                    edge = IdleEdge;
                    text = Palette.Text;
                    break;
            }
        }

        /// <summary>Snap the cap's left/top/right/bottom edges independently, so a 1.5u
        /// modifier and a 1.75u action key come out the exact same stroked width instead of
        /// the fractional ones picking different anti-alias patterns.</summary>
        private static RectangleF Snap(float x, float y, float w, float h)
        {
            // Each edge is rounded on its own. For example, x = 10.4 and w = 20.3 give left 10 and
            // right round(30.7) = 31, so the width is 21. Math.Round rounds halves to even by
            // default. Width and height never drop below 1 pixel.
            float l = (float)Math.Round(x);
            float t = (float)Math.Round(y);
            float r = (float)Math.Round(x + w);
            float b = (float)Math.Round(y + h);
            return new RectangleF(l, t, Math.Max(1f, r - l), Math.Max(1f, b - t));
        }

        protected override void PaintContent(Graphics g)
        {
            // Geometry is recomputed from the current Width on every paint, which matches what
            // MeasureHeight and the mouse handlers compute.
            Geo geo = Compute(Width);
            PaintPicker(g, geo);
            PaintStatus(g, geo);
            if (layout != null)
            {
                // Fonts must be ready before PaintKey, which measures and draws with them.
                EnsureFonts(geo.Unit);
                foreach (KeyDef k in layout.Keys) PaintKey(g, k, geo);
            }
            PaintLegend(g, geo);
            int w = Width - Pad * 2;
            // The extras text height is measured again here at Width - Pad*2, not the clamped
            // contentW that Compute used.
            if (geo.ExtrasTop >= 0)
                Ui.Wrapped(g, ExtrasText(), T.Small, Palette.Ink(Tone.Info),
                    new Rectangle(Pad, geo.ExtrasTop, w, Ui.WrappedHeight(ExtrasText(), T.Small, w)));
            Ui.Wrapped(g, TipText, T.Small, Palette.Muted, new Rectangle(Pad, geo.TipTop, w, geo.TipH));
        }

        private void PaintPicker(Graphics g, Geo geo)
        {
            Ui.Fill(g, Palette.Track, geo.SegTrackA, T.F(8));
            Ui.Fill(g, Palette.Track, geo.SegTrackB, T.F(8));
            // The BoardSize value is cast to an int and compared with the segment index.
            int activeSize = (int)(layout == null ? BoardSize.Full : layout.Size);
            int activeForm = layout != null && layout.Iso ? 1 : 0;
            for (int i = 0; i < geo.SizeSegs.Count; i++)
                PaintSeg(g, geo.SizeSegs[i], SizeNames[i], i == activeSize);
            for (int i = 0; i < geo.FormSegs.Count; i++)
                PaintSeg(g, geo.FormSegs[i], FormNames[i], i == activeForm);
        }

        private void PaintSeg(Graphics g, Rectangle r, string text, bool selected)
        {
            // Only the selected segment gets a raised card fill and border. Unselected ones show
            // the track behind muted text.
            if (selected)
            {
                Ui.Fill(g, Palette.Card, r, T.F(6));
                Ui.Stroke(g, Palette.Border, 1f, r, T.F(6));
            }
            Size s = Ui.Measure(text, T.SmallBold);
            Ui.TextAt(g, text, T.SmallBold,
                selected ? Palette.Ink(Tone.Info) : Palette.Muted,
                r.X + (r.Width - s.Width) / 2, r.Y + (r.Height - s.Height) / 2);
        }

        private void PaintStatus(Graphics g, Geo geo)
        {
            int y = geo.StatusTop;
            int x = Pad;
            string badge;
            Tone tone;
            // Demo takes precedence over Listening. When neither is set, the chip prompts the user
            // to click back into the window.
            if (Demo) { badge = "Demo data"; tone = Tone.Info; }
            else if (Listening) { badge = "●  Listening for keys"; tone = Tone.Good; }
            else { badge = "Click this window to keep testing"; tone = Tone.Warn; }
            // Ui.Chip's return value advances x, and the status line starts 14 pixels past it.
            x += Ui.Chip(g, T, badge, tone, x, y + T.S(2)) + T.S(14);
            // Only keys in the layout's Testable set count toward "Tested", against TestableCount.
            int tested = layout == null ? 0 : layout.Testable.Count(k => state.IsTested(k.Id));
            int total = layout == null ? 0 : layout.TestableCount;
            // A negative LastKey means nothing has been pressed yet.
            string last = state.LastKey < 0 ? "—" : KeyTable.NameOf(state.LastKey, labels);
            string line = "Tested " + tested + " of " + total +
                          "   ·   Held now " + state.Held.Count +
                          "   ·   Most at once " + state.MaxHeld +
                          "   ·   Last key " + last;
            // What the OS reported as the device, right-aligned so it reads as a footnote. Dim,
            // and gone rather than overlapping when the window is too narrow for both.
            int right = Width - Pad;
            string detected = DetectedText;
            int rw = string.IsNullOrEmpty(detected) ? 0 : Ui.Measure(detected, T.Small).Width;
            int lw = Ui.Measure(line, T.Body).Width;
            int lineY = y + T.S(4);
            if (rw > 0 && x + lw + T.S(20) + rw <= right)
                Ui.TextAt(g, detected, T.Small, Palette.Faint, right - rw, lineY + T.S(2));
            // The status line is clipped to the space between the chip and the right padding.
            Ui.TextFit(g, line, T.Body, Palette.Text, x, lineY, right - x);
        }

        private void PaintKey(Graphics g, KeyDef k, Geo geo)
        {
            float u = geo.Unit;
            // Spacing, corner radius and bevel scale with the unit but have pixel floors. For
            // example, u = 44 gives a 2.42 gap, a 5.28 radius and a 3-pixel bevel.
            float gap = Math.Max(1f, u * 0.055f);
            float rad = Math.Max(2f, u * 0.12f);
            float bevel = Math.Max(1f, (float)Math.Round(u * 0.075f));
            Color face, edge, text;
            KeyLook look = LookOf(k);
            Colors(look, out face, out edge, out text);
            float px = geo.Ox + k.X * u;
            float py = geo.Oy + k.Y * u;
            RectangleF cap;
            // ISO Enter is drawn as two overlapping rectangles. The upper one is 1.5u x 1u on the
            // top row. The lower one is shifted 0.25u right, starts halfway down that row, is
            // 1.25u wide, and reaches to about 2u below the key's top.
            if (k.Shape == KeyShape.IsoEnter)
            {
                // 1.25u wide x 2u tall wrapping a 1.5u x 1u home-row cap.
                RectangleF upper = Snap(px + gap, py + gap, 1.5f * u - gap * 2, u - gap * 2);
                RectangleF lower = Snap(px + 0.25f * u + gap, py + 0.5f * u, 1.25f * u - gap * 2, 1.5f * u - gap);
                Ui.Fill(g, edge, upper, rad);
                Ui.Fill(g, edge, lower, rad);
                // Both edges are filled before both faces, so the overlap shows no seam. The lower
                // face starts at lower.Y without the 1-pixel inset so it merges into the upper
                // face.
                Ui.Fill(g, face, new RectangleF(upper.X + 1f, upper.Y + 1f, upper.Width - 2, upper.Height - 2 - bevel), rad - 1f);
                Ui.Fill(g, face, new RectangleF(lower.X + 1f, lower.Y, lower.Width - 2, lower.Height - 1f - bevel), rad - 1f);
                // The legend and the badge are placed in the upper part only.
                cap = new RectangleF(upper.X + 1f, upper.Y + 1f, upper.Width - 2, upper.Height - 2 - bevel);
            }
            else
            {
                RectangleF outer = Snap(px + gap, py + gap, k.W * u - gap * 2, k.H * u - gap * 2);
                Ui.Fill(g, edge, outer, rad);
                // The face is inset 1 pixel and shortened by the bevel, so the edge colour forms a
                // thicker lip at the bottom.
                cap = new RectangleF(outer.X + 1f, outer.Y + 1f, outer.Width - 2, outer.Height - 2 - bevel);
                Ui.Fill(g, face, cap, rad - 1f);
                // The Fn key gets a dashed inner outline on top of its grey face.
                if (look == KeyLook.Fn)
                {
                    using (Pen p = new Pen(Palette.Faint, 1f) { DashStyle = DashStyle.Dash })
                    using (GraphicsPath gp = Ui.Rounded(new RectangleF(cap.X + 2, cap.Y + 2, cap.Width - 4, cap.Height - 4), rad - 2f))
                        g.DrawPath(p, gp);
                }
            }
            // Legend: glyph keys get the larger character font, words get a small truncating label.
            string label = k.Label;
            if (!string.IsNullOrEmpty(label))
            {
                Font f = IsGlyphLabel(label) ? charFont : wordFont;
                // The label must fit the cap width minus max(4, 0.05u).
                int maxW = (int)(cap.Width - Math.Max(4f, u * 0.05f));
                if (Ui.Measure(label, f).Width > maxW)
                {
                    // Fallbacks in order: the full Label, then Short, then the smaller badge font.
                    // EndEllipsis trims whatever still does not fit.
                    label = k.Short;
                    f = IsGlyphLabel(label) ? charFont : wordFont;
                }
                if (Ui.Measure(label, f).Width > maxW) f = badgeFont;
                Rectangle cellRect = Rectangle.Round(cap);
                Ui.Text(g, label, f, text, cellRect,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            // How many presses landed as a double input, badged in the corner. Held-with-chatter
            // keeps the amber cue so switch bounce stays visible while the key is still down.
            if (look == KeyLook.Chatter || (look == KeyLook.Held && state.Stat(k.Id) != null && state.Stat(k.Id).Chatter > 0))
            {
                string badge = state.Stat(k.Id).Chatter.ToString();
                Size bs = Ui.Measure(badge, badgeFont);
                // The badge diameter is at least the text height, or the text width plus 0.08u,
                // plus 2. It sits 1 pixel inside the cap's top-right corner and is made round by a
                // radius of d/2.
                float d = Math.Max(bs.Height, bs.Width + u * 0.08f) + 2f;
                float cx = cap.Right - d / 2f - 1f;
                float cyb = cap.Top + d / 2f + 1f;
                Ui.Fill(g, Palette.Amber, new RectangleF(cx - d / 2f, cyb - d / 2f, d, d), d / 2f);
                Ui.TextAt(g, badge, badgeFont, Color.White,
                    (int)Math.Round(cx - bs.Width / 2f), (int)Math.Round(cyb - bs.Height / 2f));
            }
        }

        /// <summary>Single characters and two-character symbols, but not F1–F9, count as glyphs.</summary>
        private static bool IsGlyphLabel(string label)
        {
            // Examples: "A" and "Fn" count as glyphs. "F1" does not, because of the digit. "F12"
            // and "Esc" do not, because they are longer than two characters.
            if (string.IsNullOrEmpty(label) || label.Length > 2) return false;
            return label.Length != 2 || label[0] != 'F' || !char.IsDigit(label[1]);
        }

        /// <summary>The colour legend: what each shade of cap means.</summary>
        private void PaintLegend(Graphics g, Geo geo)
        {
            // This order must match LegendLabels. The Fn entry is used only when that label is
            // yielded.
            KeyLook[] looks = { KeyLook.Held, KeyLook.Tested, KeyLook.Chatter, KeyLook.Idle, KeyLook.Fn };
            string[] labels = LegendLabels().ToArray();
            // Both bounds come from LegendLabels with the same layout, so they normally agree. The
            // check keeps a mismatch from indexing past either list.
            for (int i = 0; i < labels.Length && i < geo.LegendCells.Count; i++)
            {
                Rectangle c = geo.LegendCells[i];
                Color face, edge, text;
                Colors(looks[i], out face, out edge, out text);
                // An 18 x 15 miniature cap, drawn with the same edge, face and 1.5-pixel bevel
                // recipe as a real key.
                RectangleF cap = new RectangleF(c.X, c.Y + T.F(3), T.F(18), T.F(15));
                Ui.Fill(g, edge, cap, T.F(4));
                Ui.Fill(g, face, new RectangleF(cap.X + 1, cap.Y + 1, cap.Width - 2, cap.Height - 2 - T.F(1.5)), T.F(3));
                Ui.TextAt(g, labels[i], T.Small, Palette.Muted, c.X + T.S(25), c.Y + T.S(2));
            }
        }

        private IEnumerable<string> LegendLabels()
        {
            yield return "Held now";
            yield return "Tested";
            yield return "Chatter (double presses)";
            yield return "Not tested yet";
            // The Fn legend entry appears only when the layout has at least one Fn-shaped key.
            if (layout != null && layout.Keys.Any(k => k.Shape == KeyShape.Fn))
                yield return "Fn: handled inside the keyboard";
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Ignored without a subscriber or a layout, since the current size and form are needed
            // to build the request.
            if (e.Button != MouseButtons.Left || LayoutPicked == null || layout == null) return;
            Geo geo = Compute(Width);
            for (int i = 0; i < geo.SizeSegs.Count; i++)
                if (geo.SizeSegs[i].Contains(e.Location)) { LayoutPicked((BoardSize)i, layout.Iso); return; }
            for (int i = 0; i < geo.FormSegs.Count; i++)
                if (geo.FormSegs[i].Contains(e.Location)) { LayoutPicked(layout.Size, i == 1); return; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Geo geo = Compute(Width);
            bool overSeg = geo.SizeSegs.Concat(geo.FormSegs).Any(r => r.Contains(e.Location));
            Cursor = overSeg ? Cursors.Hand : Cursors.Default;
            string keyTip = null;
            if (layout != null && geo.Unit > 0f)
            {
                // Converts the pointer into key units, then takes the first key whose W x H
                // rectangle contains it.
                float kx = (e.X - geo.Ox) / geo.Unit, ky = (e.Y - geo.Oy) / geo.Unit;
                KeyDef hit = layout.Keys.FirstOrDefault(k => kx >= k.X && kx < k.X + k.W && ky >= k.Y && ky < k.Y + k.H);
                if (hit != null) keyTip = KeyTip(hit);
            }
            // SetToolTip runs only when the text changes. An empty string clears the tooltip when
            // the pointer leaves all keys.
            if (keyTip != tipText)
            {
                tipText = keyTip;
                tip.SetToolTip(this, keyTip ?? string.Empty);
            }
        }

        private string KeyTip(KeyDef k)
        {
            if (k.Shape == KeyShape.Fn) return "Fn is handled by the keyboard itself and never reaches Windows.";
            string name = KeyTable.NameOf(k.Id, labels);
            KeyStat st = state.Stat(k.Id);
            if (st == null || st.Presses == 0) return name + ": not pressed yet";
            // For example, 1 press reads "pressed 1 time", and 2 chatters add "2 double presses
            // (shortest N ms apart)", with MinGapMs rounded to whole milliseconds.
            string tip = name + ": pressed " + st.Presses + (st.Presses == 1 ? " time" : " times");
            if (st.Chatter > 0) tip += ", " + st.Chatter + " double press" + (st.Chatter == 1 ? "" : "es")
                + " (shortest " + Math.Round(st.MinGapMs) + " ms apart)";
            return tip;
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip and fonts are released only on an explicit dispose, before the base
            // control disposes.
            if (disposing)
            {
                tip.Dispose();
                DisposeFonts();
            }
            base.Dispose(disposing);
        }
    }
}
