/*
 * Draws a mouse-test card: a dashed box with a mouse picture, and beside it (or below it, when
 * narrow) a table of per-button press counts, wheel counts and verdicts. The host pushes a
 * MouseState through SetState and wheel pulses through FlashWheel; each call repaints. WndProc
 * turns raw button messages inside the card into ButtonEvent callbacks, which are raised for
 * presses only inside the box but for every release. Layout is computed from the current width on
 * every call, so measuring, hit-testing and painting always agree.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.InputTester
{
    // Colours for one part of the mouse picture: held, double-clicked, tested or idle.
    internal static class Look
    {
        public static readonly Color HeldEdge = Color.FromArgb(67, 56, 202);
        public static readonly Color IdleEdge = Color.FromArgb(211, 217, 228);
        public static readonly Color TestedEdge = Palette.Blend(Palette.GreenLine, Palette.Green, 0.45);

        /// <summary>
        /// Checks run in priority order: a held button shows as held even if it has double clicks,
        /// and double clicks outrank plain presses.
        /// </summary>
        public static void Part(ButtonStat s, out Color face, out Color edge)
        {
            if (s.Held) { face = Palette.Indigo; edge = HeldEdge; }
            else if (s.Doubles > 0) { face = Palette.RedSoft; edge = Palette.Red; }
            else if (s.Presses > 0) { face = Palette.GreenSoft; edge = TestedEdge; }
            else { face = Palette.Card; edge = IdleEdge; }
        }

        public static string N(double v, string fmt) { return v.ToString(fmt, CultureInfo.InvariantCulture); }
    }

    internal sealed class MouseButtonsCard : CardBase
    {
        /// <summary>
        /// Called with the button and true for a press or false for a release.
        /// </summary>
        public Action<MouseButton, bool> ButtonEvent { get; set; }

        private MouseState state = new MouseState();
        private readonly Timer flash = new Timer();
        /// <summary>
        /// Deadline on the Clock.Now scale after which the wheel arrow is hidden.
        /// </summary>
        private double flashUntil;
        private int flashSign;

        public MouseButtonsCard(Theme t) : base(t)
        {
            Title = "Mouse buttons & wheel"; Text = Title;
            Span = 6;
            flash.Interval = 60;
            // Repaints every tick while the arrow shows; once the deadline passes it stops the
            // timer and clears the sign, so the next paint drops the arrow.
            flash.Tick += delegate
            {
                if (Clock.Now > flashUntil) { flash.Stop(); flashSign = 0; }
                Invalidate();
            };
        }

        public void SetState(MouseState s) { state = s; Invalidate(); }
        /// <summary>
        /// A new pulse replaces the direction and pushes the deadline 180 Clock units ahead, so
        /// steady scrolling keeps the arrow lit.
        /// </summary>
        public void FlashWheel(int sign) { flashSign = sign; flashUntil = Clock.Now + 180; flash.Start(); Invalidate(); }

        // Below about 520 px there is no room for the picture beside the list, so the picture
        // goes above and the list has the full width.
        private bool Stacked(int width) { return width - Pad * 2 < T.S(520); }
        private int ZoneH { get { return T.S(282); } }
        private int RowH { get { return T.S(31); } }

        private Rectangle Zone(int width)
        {
            int w = width - Pad * 2;
            // Side by side, the box gets 47% of the inner width: an inner width of 800 gives 376
            // px.
            return new Rectangle(Pad, Pad + TitleHeight, Stacked(width) ? w : (int)(w * 0.47), ZoneH);
        }

        private Rectangle Table(int width)
        {
            Rectangle zone = Zone(width);
            // Five button rows plus wheel up, wheel down and wheel skips make 8; the tilt row is
            // added only when a tilt was seen, matching the row PaintTable draws last.
            int rows = 8 + (state.TiltLeft + state.TiltRight > 0 ? 1 : 0);
            if (Stacked(width)) return new Rectangle(Pad, zone.Bottom + T.S(16), width - Pad * 2, rows * RowH);
            int left = zone.Right + T.S(22);
            // The table starts 22 px (scaled) right of the box and stretches to the right padding.
            return new Rectangle(left, zone.Top, width - Pad - left, rows * RowH);
        }

        public override int MeasureHeight(int width)
        {
            Rectangle zone = Zone(width), t = Table(width);
            // The taller of box and table sets the card height, so a table with a tilt row can
            // outgrow the box.
            return Math.Max(zone.Bottom, t.Bottom) + Pad;
        }

        public bool ZoneContainsScreen(Point screen)
        {
            // The && order matters: PointToClient only runs once a handle exists and the point
            // lies over this control.
            return Visible && IsHandleCreated && InputNative.IsUnder(this, screen) && Zone(Width).Contains(PointToClient(screen));
        }

        protected override void WndProc(ref Message m)
        {
            int msg = m.Msg;
            if ((msg >= 0x201 && msg <= 0x209) || (msg >= 0x20B && msg <= 0x20D))
            {
                long lp = m.LParam.ToInt64();
                // Low and high words are cast to short so coordinates left of or above the client
                // area stay negative; 0xFFFF becomes -1.
                Point pt = new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF));
                MouseButton b; bool down, up; int xb;
                switch (msg)
                {
                    case 0x201: case 0x203: b = MouseButton.Left; down = true; up = false; break;
                    case 0x202: b = MouseButton.Left; down = false; up = true; break;
                    case 0x204: case 0x206: b = MouseButton.Right; down = true; up = false; break;
                    case 0x205: b = MouseButton.Right; down = false; up = true; break;
                    case 0x207: case 0x209: b = MouseButton.Middle; down = true; up = false; break;
                    case 0x208: b = MouseButton.Middle; down = false; up = true; break;
                    default:
                        // The high word of WParam says which side button: 2 maps to Forward, any
                        // other value to Back.
                        xb = (int)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                        b = xb == 2 ? MouseButton.Forward : MouseButton.Back;
                        down = msg != 0x20C; up = !down;
                        // A release naming neither side button also reports Forward released, and
                        // the code below then reports Back released, so neither stays held.
                        if (up && xb != 1 && xb != 2 && ButtonEvent != null) ButtonEvent(MouseButton.Forward, false);
                        break;
                }
                // With the system setting that swaps left and right, the two are swapped back
                // here.
                if (SystemInformation.MouseButtonsSwapped && (b == MouseButton.Left || b == MouseButton.Right))
                    b = b == MouseButton.Left ? MouseButton.Right : MouseButton.Left;
                // Presses count only inside the box, but every release is passed on, so a press
                // that began inside and ended outside still ends.
                if (ButtonEvent != null && ((down && Zone(Width).Contains(pt)) || up)) ButtonEvent(b, down);
            }
            if (msg == 0x7B) return; // WM_CONTEXTMENU keeps right-click testable.
            base.WndProc(ref m);
        }

        private void PaintMouse(Graphics g, Rectangle z)
        {
            // Body height is the box height less 78 px, capped at 200, and width is 62% of it: h =
            // 200 gives w = 124.
            float h = Math.Min(z.Height - T.F(78), T.F(200)), w = h * 0.62f;
            float top = z.Y + T.F(40), left = z.X + z.Width / 2f + T.F(10); // right of centre, leaving room for the side-button labels
            RectangleF body = new RectangleF(left - w / 2, top, w, h);
            // The line between buttons and palm sits 42% of the way down the body.
            float split = top + h * 0.42f;
            Color face, edge;
            using (GraphicsPath shape = Ui.Rounded(body, w * 0.48f))
            {
                using (SolidBrush br = new SolidBrush(Palette.Card)) g.FillPath(br, shape);
                // Clipping to the rounded body lets the plain rectangles for left and right take
                // the body's curved top.
                GraphicsState gs = g.Save(); g.SetClip(shape);
                Look.Part(state.Buttons[0], out face, out edge);
                using (SolidBrush br = new SolidBrush(face)) g.FillRectangle(br, body.X, body.Y, w / 2, split - top);
                Look.Part(state.Buttons[1], out face, out edge);
                using (SolidBrush br = new SolidBrush(face)) g.FillRectangle(br, left, body.Y, w / 2, split - top);
                g.Restore(gs);
                using (Pen thin = new Pen(Look.IdleEdge, Math.Max(1, T.F(1.5)))) { g.DrawLine(thin, left, top, left, split); g.DrawLine(thin, body.X, split, body.Right, split); g.DrawPath(thin, shape); }
                foreach (int i in new[] {0, 1})
                {
                    ButtonStat s = state.Buttons[i]; if (!(s.Held || s.Doubles > 0 || s.Presses > 0)) continue;
                    Look.Part(s, out face, out edge);
                    // Each highlighted outline is clipped to its own half, so a pressed left
                    // button colours only the left part of the border.
                    GraphicsState gs2 = g.Save(); g.SetClip(new RectangleF(i == 0 ? body.X - 2 : left, body.Y - 2, w / 2 + 2, split - top + 2));
                    using (Pen hp = new Pen(edge, Math.Max(1, T.F(1.6)))) g.DrawPath(hp, shape);
                    g.Restore(gs2);
                }
            }

            {
                Look.Part(state.Buttons[2], out face, out edge);
                RectangleF wb = new RectangleF(left - w * 0.085f, top + h * 0.11f, w * 0.17f, h * 0.2f);
                Ui.Fill(g, edge, wb, wb.Width / 2);
                Ui.Fill(g, face, new RectangleF(wb.X + T.F(1.5f), wb.Y + T.F(1.5f), wb.Width - T.F(3), wb.Height - T.F(3)), wb.Width / 2);
                using (Pen grip = new Pen(state.Buttons[2].Held ? Color.White : Look.IdleEdge, Math.Max(1, T.F(1.2))))
                    for (int k = 1; k <= 3; k++) { float y = wb.Y + wb.Height * k / 4; g.DrawLine(grip, wb.X + wb.Width * 0.3f, y, wb.Right - wb.Width * 0.3f, y); }
                if (flashSign != 0)
                {
                    // A positive sign puts the arrow above the wheel pointing up; a negative one
                    // puts it below pointing down.
                    float ax = left, ay = flashSign > 0 ? wb.Y - T.F(9) : wb.Bottom + T.F(9), hh = T.F(6);
                    PointF[] head = flashSign > 0
                        ? new[] { new PointF(ax - hh, ay + hh * 0.5f), new PointF(ax + hh, ay + hh * 0.5f), new PointF(ax, ay - hh * 0.6f) }
                        : new[] { new PointF(ax - hh, ay - hh * 0.5f), new PointF(ax + hh, ay - hh * 0.5f), new PointF(ax, ay + hh * 0.6f) };
                    using (SolidBrush ab = new SolidBrush(Palette.Indigo)) g.FillPolygon(ab, head);
                }

                float jw = T.F(13), jh = h * 0.12f; string[] jl = { "Forward", "Back" };
                for (int k = 0; k < 2; k++)
                {
                    // The upper side button shows slot 4 (Forward), the lower one slot 3 (Back).
                    ButtonStat s = state.Buttons[k == 0 ? 4 : 3];
                    Look.Part(s, out face, out edge);
                    RectangleF jb = new RectangleF(body.X - jw * 0.55f, top + h * (0.47f + k * 0.155f), jw, jh);
                    Ui.Fill(g, edge, jb, T.F(4)); Ui.Fill(g, face, new RectangleF(jb.X + T.F(1.5f), jb.Y + T.F(1.5f), jb.Width - T.F(3), jb.Height - T.F(3)), T.F(3));
                    Size cl = Ui.Measure(jl[k], T.Small); int ax = (int)(jb.X - T.F(8) - cl.Width);
                    // Labels are clamped to the box's left edge plus 6 px so a narrow box never
                    // pushes them out.
                    Ui.TextAt(g, jl[k], T.Small, Palette.Muted, Math.Max(z.X + T.S(6), ax), (int)(jb.Y + (jb.Height - cl.Height) / 2));
                }
                Size bl = Ui.Measure("L", T.SmallBold);
                Ui.TextAt(g, "L", T.SmallBold, state.Buttons[0].Held ? Color.White : Palette.Faint, (int)(left - w * 0.27f - bl.Width / 2), (int)(top + h * 0.26f));
                Ui.TextAt(g, "R", T.SmallBold, state.Buttons[1].Held ? Color.White : Palette.Faint, (int)(left + w * 0.27f - bl.Width / 2), (int)(top + h * 0.26f));
            }
        }

        private void PaintTable(Graphics g, Rectangle t)
        {
            // The name column fits "Forward button" plus the icon, but never takes more than half
            // the table.
            int y = t.Y, x = t.X, nameW = Math.Min(T.S(22) + Ui.Measure("Forward button", T.Body).Width + T.S(8), t.Width / 2), valW = T.S(44);
            // The delegate captures y and moves it down one row per call, so rows appear in call
            // order.
            Action<string, string, string, Tone> row = delegate (string name, string value, string chip, Tone tone)
            {
                Ui.StatusIcon(g, tone, new RectangleF(x, y + T.F(6), T.F(14), T.F(14)));
                Ui.TextFit(g, name, T.Body, Palette.Text, x + T.S(22), y + T.S(4), nameW - T.S(22));
                Size vs = Ui.Measure(value, T.BodyBold); Ui.TextAt(g, value, T.BodyBold, Palette.Text, x + nameW + valW - vs.Width, y + T.S(4));
                if (!String.IsNullOrEmpty(chip))
                {
                    int cl = x + nameW + valW + T.S(12), wd = t.Right - cl;
                    // A chip too wide for the space left is drawn as plain text trimmed to that
                    // width.
                    if (Ui.ChipWidth(T, chip) <= wd) Ui.Chip(g, T, chip, tone, cl, y + T.S(3));
                    else Ui.TextFit(g, chip, T.Small, Palette.Ink(tone), cl, y + T.S(6), wd);
                }
                // The separator is drawn only when another row follows, so the last row has none.
                y += RowH; if (y < t.Bottom) using (Pen p = new Pen(Palette.Track, 1)) g.DrawLine(p, x + T.S(22), y - T.S(3), t.Right, y - T.S(3));
            };
            for (int i = 0; i < 5; i++)
            {
                ButtonStat s = state.Buttons[i]; string mark; Tone tone;
                // Double clicks win over plain presses: 3 presses with 1 double read "1 double
                // click" with a bad tone.
                if (s.Doubles > 0) { mark = s.Doubles + " double click" + (s.Doubles == 1 ? "" : "s"); tone = Tone.Bad; }
                else if (s.Presses > 0) { mark = "OK"; tone = Tone.Good; }
                else { mark = "Not pressed yet"; tone = Tone.Neutral; }
                row(MouseState.Names[i] + " button", s.Presses.ToString(), mark, tone);
            }
            row("Wheel up", state.WheelUp.ToString(), state.WheelUp > 0 ? "OK" : "Not scrolled yet", state.WheelUp > 0 ? Tone.Good : Tone.Idle);
            row("Wheel down", state.WheelDown.ToString(), state.WheelDown > 0 ? "OK" : "Not scrolled yet", state.WheelDown > 0 ? Tone.Good : Tone.Idle);
            bool wheeled = state.WheelUp + state.WheelDown > 0;
            // Skips use 3 or more for Bad and 1 to 2 for Warn. With no skips the chip is "None"
            // after any scrolling, and empty before it, so no chip is drawn.
            row("Wheel skips", state.WheelSkips.ToString(),
                state.WheelSkips > 0 ? "Jumps back while scrolling" : wheeled ? "None" : "",
                state.WheelSkips >= 3 ? Tone.Bad : state.WheelSkips > 0 ? Tone.Warn : wheeled ? Tone.Good : Tone.Idle);
            if (state.TiltLeft + state.TiltRight > 0) row("Tilt left / right", state.TiltLeft + " / " + state.TiltRight, "OK", Tone.Good);
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle z = Zone(Width);
            Ui.Fill(g, Palette.Page, z, T.F(10));
            using (Pen frame = new Pen(Palette.Border, Math.Max(1, T.F(1.2))))
            {
                frame.DashStyle = DashStyle.Dash;
                // The half-pixel inset keeps the dashed line crisp inside the filled box.
                using (GraphicsPath p = Ui.Rounded(new RectangleF(z.X + .5f, z.Y + .5f, z.Width - 1, z.Height - 1), T.F(10))) g.DrawPath(frame, p);
            }
            Ui.TextCentered(g, "Click, double-click and scroll in this box", T.Small, Palette.Muted, z.X + T.S(8), z.Y + T.S(10), z.Width - T.S(16));
            PaintMouse(g, z);
            // The mouse is painted before the table, and both use the same width-based layout as
            // MeasureHeight.
            PaintTable(g, Table(Width));
        }

        /// <summary>
        /// The flash timer is owned by the card and released with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) flash.Dispose(); base.Dispose(disposing); }
    }
}
