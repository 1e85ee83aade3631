/*
 * Draws the polling-rate card from two meters handed in through SetMeters: a PollMeter whose
 * results fill the stats column and bar chart, and a DragMeter that drives the pad prompt and the
 * DPI line. Mouse moves over the pad append timestamped points to a trail, Tick prunes them by
 * age, and painting fades each segment by that age. PadRect and StatsRect recompute the layout
 * from the width on every call, so MeasureHeight and PaintContent place things the same way. The
 * dotted pad background is cached in a bitmap that is rebuilt only when the pad size changes and
 * is disposed with the card.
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
    // Polling rate: a play pad that leaves a fading trail, the measured report
    // rate with its statistics, and a DPI drag check below.
    internal sealed class PollingCard : CardBase
    {
        public PollingCard(Theme t) : base(t)
        {
            Title = "Polling rate";
            Text = Title;
            Span = 6;
        }

        protected override void Dispose(bool disposing)
        {
            // padBg is created lazily by PaintPad, so it is still null if the card was never
            // painted.
            if (disposing && padBg != null) padBg.Dispose();
            base.Dispose(disposing);
        }

        // Demo mode: the trail is pre-plotted and live movement is ignored.
        public bool Demo { get; set; }

        /// <summary>
        /// Read only while the meter has no result; false replaces the progress hints with a
        /// message that the rate can't be measured.
        /// </summary>
        public bool RawAvailable { get; set; }

        /// <summary>
        /// Placeholder meters let painting work before SetMeters supplies the real ones; SetMeters
        /// replaces both references.
        /// </summary>
        PollMeter meter = new PollMeter();
        DragMeter drag = new DragMeter();

        // Recent pointer positions inside the pad, relative to the pad's corner,
        // faded out over 0.7 s.
        readonly List<KeyValuePair<PointF, double>> trail = new List<KeyValuePair<PointF, double>>();
        /// <summary>
        /// Clock.Now of the last pad-only repaint, used by OnMouseMove to throttle invalidation.
        /// </summary>
        double lastTrailPaint;

        public void SetMeters(PollMeter m, DragMeter d)
        {
            meter = m;
            drag = d;
            // Cleared so points gathered before the swap are not drawn alongside the new meters'
            // figures.
            trail.Clear();
            Invalidate();
        }

        /// <summary>
        /// Fills the trail with 40 points on an ellipse centred a little below the pad's middle,
        /// with radii of 30% of the pad width and 28% of its height. Every timestamp is 0 because
        /// PaintPad fades demo segments by index, not by time. It does not repaint by itself.
        /// </summary>
        public void DemoTrail()
        {
            trail.Clear();
            // Falls back to a scaled width of 640 when the card has no width yet, so the ellipse
            // still gets a size.
            Rectangle p = PadRect(Width > 0 ? Width : T.S(640));
            float cx = p.Width / 2f, cy = p.Height / 2f + T.F(8);
            float rx = p.Width * 0.30f, ry = p.Height * 0.28f;
            // Laid out so age grows from the first point to the last:
            for (int i = 0; i < 40; i++)
            {
                // At 0.16 rad per step, the 40 points span 39 × 0.16 = 6.24 rad, just short of a
                // full turn, so the two ends do not join.
                double a = i * 0.16;
                trail.Add(new KeyValuePair<PointF, double>(new PointF(cx + (float)(Math.Cos(a) * rx),
                                                                       cy + (float)(Math.Sin(a) * ry)), 0));
            }
        }

        // Stacked when the window is narrow; otherwise the play pad on the
        // left and a large live report rate on the right:
        bool Stacked(int width) { return width - Pad * 2 < T.S(540); }

        /// <summary>
        /// The pad sits below the title inside the padding and has a fixed scaled height of 282. It
        /// takes the whole inner width when stacked and half of it otherwise. With an inner width
        /// of 960, 960 ≥ 540, so the layout is not stacked and the pad is 480 wide. With an inner
        /// width of 500, the layout stacks and the pad takes all 500.
        /// </summary>
        Rectangle PadRect(int width)
        {
            int inner = width - Pad * 2;
            return new Rectangle(Pad, Pad + TitleHeight,
                                 Stacked(width) ? inner : (int)(inner * 0.50), T.S(282));
        }

        /// <summary>
        /// When stacked, the stats go 16 below the pad at full inner width and a fixed height of
        /// 250. Otherwise they fill the space from 22 right of the pad to the right padding,
        /// sharing the pad's top and height.
        /// </summary>
        Rectangle StatsRect(int width)
        {
            Rectangle pad = PadRect(width);
            if (Stacked(width))
                return new Rectangle(Pad, pad.Bottom + T.S(16), width - Pad * 2, T.S(250));
            int x = pad.Right + T.S(22);
            return new Rectangle(x, pad.Top, width - Pad - x, pad.Height);
        }

        // The DPI check (drag exactly 10 cm = 3.9 in); the estimate is rounded
        // to the nearest 50.
        string DpiText
        {
            get
            {
                // A running drag takes precedence, so the live message replaces the previous
                // result while a new drag is measured.
                if (drag.Measuring)
                    return "Measuring the drag… release the button after exactly 10 cm.";
                // For a Dpi of 1630: 1630 / 50 = 32.6, which rounds to 33 and is shown as 1,650.
                // Math.Round sends halves to even, so 1625 gives 32.5, then 32, shown as 1,600.
                if (drag.LastCounts > 0)
                    return "Last drag: " + Look.N(drag.LastCounts, "#,0") + " counts, about " + Look.N(Math.Round(drag.Dpi / 50.0) * 50.0, "#,0") + " DPI if you moved it exactly 10 cm (3.9 in).";
                return "DPI check: hold the left button in the pad and drag the mouse exactly 10 cm (3.9 in) along a ruler.";
            }
        }

        public override int MeasureHeight(int width)
        {
            Rectangle s = StatsRect(width);
            int text = Ui.WrappedHeight(DpiText, T.Small, width - Pad * 2);
            // Adds the stats bottom, the same 14 gap and wrapped DpiText width that PaintContent
            // uses, and the bottom padding, so the measured and painted text blocks line up.
            return s.Bottom + T.S(14) + text + Pad;
        }

        public bool PadContainsScreen(Point screen)
        {
            // Visibility, handle and the InputNative.IsUnder check come first, so PointToClient
            // only runs on a shown, created control.
            if (!Visible || !IsHandleCreated || !InputNative.IsUnder(this, screen)) return false;
            return PadRect(Width).Contains(PointToClient(screen));
        }

        // A left button-down + drag in the pad measures DPI.
        public bool Dragging { get { return drag.Measuring; } }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && !Demo && drag.Active && PadRect(Width).Contains(e.Location))
            {
                // No counting happens here; the card only marks the DragMeter as Confirmed for a
                // left press inside the pad while it is Active and not in demo mode, then
                // repaints.
                drag.Confirmed = true;
                Invalidate();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Demo) return;
            Rectangle p = PadRect(Width);
            if (!p.Contains(e.Location)) return;
            double now = Clock.Now;
            // Stored relative to the pad, so PaintPad adds the pad's current position back when
            // drawing.
            trail.Add(new KeyValuePair<PointF, double>(new PointF(e.X - p.X, e.Y - p.Y), now));
            // Capped at 64 points, dropping the oldest first, so fast movement can't grow the list
            // between Tick calls.
            if (trail.Count > 64) trail.RemoveAt(0);
            // The pad is repainted at most every 33 ms, and only the pad rather
            // than the whole card.
            if (now - lastTrailPaint > 33)
            {
                lastTrailPaint = now;
                Invalidate(p);
            }
        }

        // Drops trail points older than 0.7 s.
        public void Tick()
        {
            // Demo points carry timestamp 0 and would all be pruned at once, so demo trails are
            // left alone.
            if (Demo) return;
            double now = Clock.Now;
            bool had = trail.Count > 0;
            trail.RemoveAll(kv => now - kv.Value > 700);
            // Repaints whenever the trail had points before pruning, so the fade keeps animating
            // even when nothing was removed. An empty trail causes no repaint.
            if (had) Invalidate();
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle pad = PadRect(Width);
            PaintPad(g, pad);
            PaintStats(g, StatsRect(Width));

            // DPI check text below the stats:
            Rectangle s = StatsRect(Width);
            int w = Width - Pad * 2;
            string dpi = DpiText;
            // Uses the info colour while a drag runs or after one has finished, and the muted
            // colour before the first drag.
            Ui.Wrapped(g, dpi, T.Small, drag.LastCounts > 0 || drag.Measuring ? Palette.Ink(Tone.Info) : Palette.Muted,
                       new Rectangle(Pad, s.Bottom + T.S(14), w, Ui.WrappedHeight(dpi, T.Small, w)));
        }

        // The pad is a fixed grid-dot pattern on a light field; the faded trail
        // of recent pointer positions is drawn over it while moving.
        Bitmap padBg;
        void PaintPad(Graphics g, Rectangle p)
        {
            // Rebuilt only on a size change; the old bitmap is disposed first so its memory is
            // released.
            if (padBg == null || padBg.Size != p.Size)
            {
                if (padBg != null) padBg.Dispose();
                // Math.Max(1, …) keeps the Bitmap constructor from getting a zero size, which it
                // rejects.
                padBg = new Bitmap(Math.Max(1, p.Width), Math.Max(1, p.Height));
                using (Graphics b = Graphics.FromImage(padBg))
                {
                    Ui.Smooth(b);
                    b.Clear(Surface);
                    var rect = new RectangleF(0, 0, p.Width, p.Height);
                    Ui.Fill(b, Palette.IndigoSoft, rect, T.F(10));
                    Ui.Stroke(b, Palette.IndigoLine, 1, new RectangleF(0.5f, 0.5f, p.Width - 1, p.Height - 1), T.F(10));
                    // Dots every 22 scaled units start one step in and stop before the last half
                    // step, so none touch the border. For a pad 282 high at scale 1, the rows sit
                    // at 22, 44 … 264.
                    float step = T.F(22);
                    using (var dot = new SolidBrush(Palette.IndigoLine))
                        for (float y = step; y < p.Height - step / 2; y += step)
                            for (float x = step; x < p.Width - step / 2; x += step)
                                b.FillEllipse(dot, x - T.F(1.3), y - T.F(1.3), T.F(2.6), T.F(2.6));
                }
            }
            g.DrawImageUnscaled(padBg, p.X, p.Y);
            if (trail.Count > 1)
            {
                double now = Clock.Now;
                for (int i = 1; i < trail.Count; i++)
                {
                    // Live age is the milliseconds since each point was recorded. In demo mode the
                    // age is 12 per step counted back from the end, so with 40 points, i = 1 gets
                    // 468 and i = 39 gets 12.
                    double age = Demo ? (trail.Count - i) * 12 : now - trail[i].Value; // demo: fade along the path
                    // Alpha falls linearly from 255 at age 0 to 0 at 700 and is clamped to that
                    // range; an age of 350 gives 127. Fully transparent segments are skipped.
                    int alpha = (int)Math.Max(0, Math.Min(255, 255 * (1 - age / 700.0)));
                    if (alpha == 0) continue;
                    // Pen width tapers from 40% of 3 scaled units at the start of the list toward
                    // the full width at the end, so later segments are thicker.
                    using (var pen = new Pen(Color.FromArgb(alpha, Palette.Indigo), T.F(3) * (float)(0.4 + 0.6 * i / trail.Count)))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        g.DrawLine(pen, p.X + trail[i - 1].Key.X, p.Y + trail[i - 1].Key.Y,
                                   p.X + trail[i].Key.X, p.Y + trail[i].Key.Y);
                    }
                }
            }
            string promptLine = drag.Measuring ? "Dragging: keep the button down for 10 cm" : "Move the mouse in fast circles here";
            Ui.TextCentered(g, promptLine, T.BodyBold, Palette.Ink(Tone.Info),
                            p.X + T.S(8), p.Y + T.S(12), p.Width - T.S(16));
            // The mouse glyph shows only while the trail is empty and T.Icons is set, so it
            // disappears once movement is recorded.
            if (T.Icons != null && trail.Count == 0)
            {
                Size i = Ui.Measure(Glyphs.Mouse, T.IconsLarge);
                Ui.TextAt(g, Glyphs.Mouse, T.IconsLarge, Palette.Indigo,
                          p.X + (p.Width - i.Width) / 2, p.Y + (p.Height - i.Height) / 2 + T.S(8));
            }
        }

        void PaintStats(Graphics g, Rectangle r)
        {
            int x = r.X, y = r.Y, w = r.Width;
            Ui.TextFit(g, "REPORT RATE", T.Label, Palette.Muted, x, y, w);
            y += Ui.Measure("A", T.Label).Height + T.S(6);

            string primary;
            string chip = null;
            Tone chipTone = Tone.Neutral;
            if (meter.HasResult)
            {
                primary = Look.N(Math.Round(meter.Hz), "0") + " Hz";
                int cls = meter.ClassHz;
                // A class of 500 Hz or more gets the Good tone and anything lower gets Info; for
                // example, 1000 is Good and 250 is Info.
                chipTone = cls >= 500 ? Tone.Good : Tone.Info;
                chip = cls + " Hz class";
            }
            else primary = "—";

            // The chip sits beside the big number only when there is room:
            Size big = Ui.Measure(primary, T.Big);
            Ui.TextFit(g, primary, T.Big, Palette.Text, x, y, w);
            // The chip is drawn only if the number, a 12 gap and the chip all fit in the column
            // width; otherwise it is left out.
            if (chip != null && big.Width + T.S(12) + Ui.ChipWidth(T, chip) <= w)
                Ui.Chip(g, T, chip, chipTone, x + big.Width + T.S(12),
                        y + (big.Height - Ui.ChipHeight(T)) / 2 + T.S(2));
            y += big.Height + T.S(6);

            string line;
            if (!meter.HasResult)
            {
                // Hints are chosen in order: no raw input first, then an absolute-position pointer
                // with fewer than 20 samples, then progress once any report has arrived, and
                // otherwise the start instructions. Progress is capped at 99% so it never reads
                // 100 before a result exists.
                if (!RawAvailable) line = "Raw mouse input is not available in this session, so the rate can't be measured.";
                else if (meter.SawAbsolute && meter.Samples < 20)
                    line = "This pointer reports absolute positions (remote desktop, virtual machine or pen), so its polling rate can't be measured.";
                else if (meter.Reports > 0) line = "Keep going… " + Look.N(Math.Min(99, meter.Progress * 100), "0") + "% (keep the mouse moving fast)";
                else line = "Move the mouse quickly in circles over the pad for 2–3 seconds. Wireless mice: test close to the receiver.";
                int h = Ui.WrappedHeight(line, T.Small, w);
                Ui.Wrapped(g, line, T.Small, Palette.Muted, new Rectangle(x, y, w, h));
                y += h + T.S(10);
            }
            else
            {
                string[,] rows =
                {
                    { "Report interval", Look.N(meter.IntervalMs, "0.00") + " ms" },
                    { "Jitter", double.IsNaN(meter.JitterMs) ? "n/a (PC busy)" : "± " + Look.N(meter.JitterMs, "0.00") + " ms" },
                    { "Movement measured", Look.N(meter.MovingSeconds, "0.0") + " s" },
                    { "Reports counted", Look.N(meter.Samples, "#,0") },
                };
                // The label column is 140 scaled units but never more than half the width; the
                // value gets the rest.
                int label = Math.Min(T.S(140), w / 2);
                for (int row = 0; row < rows.GetLength(0); row++)
                {
                    Ui.TextFit(g, rows[row, 0], T.Small, Palette.Muted, x, y, label);
                    Ui.TextFit(g, rows[row, 1], T.SmallBold, Palette.Text, x + label, y, w - label);
                    y += Ui.Measure("Ag", T.Small).Height + T.S(5);
                }
                y += T.S(6);
            }

            // The chart is pinned 64 above the bottom of the stats area unless the text already
            // reaches past that point, and is at most 56 high. If less than 24 remains, it is
            // skipped.
            Rectangle spark = new Rectangle(x, Math.Max(y, r.Bottom - T.S(64)), w, Math.Min(T.S(56), r.Bottom - y));
            if (spark.Height >= T.S(24)) PaintSpark(g, spark);
        }

        void PaintSpark(Graphics g, Rectangle r)
        {
            IList<double> recent = meter.Recent;
            Ui.Fill(g, Palette.Page, r, T.F(6));
            int caption = Ui.Measure("A", T.Small).Height;
            Ui.TextAt(g, "last 4 s", T.Small, Palette.Faint, r.X + T.S(6), r.Y + T.S(3));
            List<double> valid = recent.Where(d => !double.IsNaN(d)).ToList();
            // NaN entries are gaps; with fewer than two real values, only the background and
            // caption are drawn.
            if (valid.Count < 2) return;
            // The 130 floor keeps low rates from filling the chart: a value of 125 stays below
            // full height, while a value of 1000 sets the top to 1000.
            double top = Math.Max(valid.Max(), 130.0), bottom = 0;
            float bar = (r.Width - T.F(12)) / 40f;
            RectangleF plot = new RectangleF(r.X + T.F(6), r.Y + caption + T.F(6), r.Width - T.F(12), r.Height - caption - T.F(10));
            for (int i = 0; i < recent.Count; i++)
            {
                if (double.IsNaN(recent[i])) continue;
                float h = (float)((recent[i] - bottom) / (top - bottom) * plot.Height);
                // There are 40 fixed slots, and the last value lands in the rightmost one. With 10
                // values, i = 0 goes to slot 30 and the left slots stay empty.
                float x = plot.X + bar * (40 - recent.Count + i);
                // Each bar uses the middle 70% of its slot and is at least 1.5 high, so a tiny
                // value stays visible.
                Ui.Fill(g, Palette.Indigo, new RectangleF(x + bar * 0.15f, plot.Bottom - Math.Max(1.5f, h), bar * 0.7f, Math.Max(1.5f, h)), T.F(1.5));
            }
            // peak label at the top right:
            string peak = "peak " + Look.N(meter.PeakHz, "0") + " Hz";
            Size s = Ui.Measure(peak, T.Small);
            Ui.TextAt(g, peak, T.Small, Palette.Faint, r.Right - s.Width - T.S(6), r.Y + T.S(3));
        }
    }
}
