using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>A full-width banner in the tone's soft colour with a text and one action.</summary>
    internal sealed class NoticeCard : CardBase
    {
        private Tone tone = Tone.Info;
        private string text = "", actionText;
        private Action action;

        public NoticeCard(Theme t) : base(t) { }

        public override Color Surface { get { return Palette.Soft(tone); } }

        public void Set(Tone tone, string text, string actionText, Action action)
        {
            this.tone = tone;
            this.text = text;
            this.actionText = actionText;
            this.action = action;
            Invalidate();
        }

        private Rectangle Button(int width)
        {
            if (string.IsNullOrEmpty(actionText)) return Rectangle.Empty;
            Size s = Ui.ButtonSize(T, actionText, null);
            return new Rectangle(width - Pad - s.Width, Pad, s.Width, s.Height);
        }

        private int TextWidth(int width)
        {
            Rectangle b = Button(width);
            return (b.IsEmpty ? width - Pad : b.Left - T.S(16)) - (Pad + T.S(30));
        }

        public override int MeasureHeight(int width)
        {
            return Math.Max(Ui.WrappedHeight(text, T.Body, TextWidth(width)), Button(width).Height) + Pad * 2;
        }

        protected override void PaintContent(Graphics g)
        {
            Ui.StatusIcon(g, tone, new RectangleF(Pad, Pad + T.F(1), T.F(18), T.F(18)));
            int w = TextWidth(Width);
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(Pad + T.S(30), Pad, w, Ui.WrappedHeight(text, T.Body, w)));
            Rectangle b = Button(Width);
            if (b.IsEmpty) return;
            Ui.Button(g, T, actionText, null, ButtonKind.Secondary, b, false);
            AddHot(b, action);
        }
    }

    /// <summary>One figure: the title, a big value with an optional unit, a detail line, an
    /// optional progress bar and an optional chip.</summary>
    internal sealed class StatCard : CardBase
    {
        private string value = "—", unit, detail = "";
        private Tone tone;
        private double? fraction;
        private string chipText;

        public StatCard(Theme t, string title) : base(t)
        {
            Title = title;
            Text = title;
            Span = 3;
        }

        /// <summary>The progress bar, drawn once it has been set.</summary>
        public double Fraction
        {
            get { return fraction ?? 0; }
            set { fraction = value; Invalidate(); }
        }

        /// <summary>The chip at the top right; none when null.</summary>
        public string ChipText
        {
            get { return chipText; }
            set { chipText = value; Invalidate(); }
        }

        public void Set(string value, string unit, string detail, Tone tone)
        {
            this.value = value;
            this.unit = unit;
            this.detail = detail;
            this.tone = tone;
            Invalidate();
        }

        public override int MeasureHeight(int width)
        {
            // The bar's room is kept on every stat card, so the cards of one row line up.
            return Pad + TitleHeight + Ui.Measure("0", T.Big).Height + T.S(4) + Ui.Measure("Ag", T.Small).Height + T.S(20) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            int x = Pad, y = Pad + TitleHeight, w = Width - Pad * 2;
            if (!string.IsNullOrEmpty(chipText))
            {
                int cw = Ui.ChipWidth(T, chipText);
                Ui.Chip(g, T, chipText, tone, Width - Pad - cw, Pad);
            }
            Size big = Ui.Measure(value, T.Big);
            Ui.TextFit(g, value, T.Big, Palette.Text, x, y, w);
            if (!string.IsNullOrEmpty(unit))
            {
                Size u = Ui.Measure(unit, T.Body);
                Ui.TextAt(g, unit, T.Body, Palette.Muted, x + big.Width + T.S(4), y + big.Height - u.Height - T.S(4));
            }
            y += big.Height + T.S(4);
            Ui.TextFit(g, detail, T.Small, Palette.Ink(tone), x, y, w);
            y += Ui.Measure("Ag", T.Small).Height + T.S(12);
            if (fraction.HasValue)
            {
                Ui.Fill(g, Palette.Track, new RectangleF(x, y, w, T.F(6)), T.F(3));
                float f = (float)Math.Max(0, Math.Min(1, fraction.Value));
                if (f > 0) Ui.Fill(g, tone == Tone.Good ? Palette.Green : Palette.Indigo, new RectangleF(x, y, Math.Max(T.F(6), w * f), T.F(6)), T.F(3));
            }
        }
    }

    /// <summary>One row of an ItemsCard.</summary>
    internal sealed class Item
    {
        public Item(Tone tone, string title, string detail)
        {
            Tone = tone;
            Title = title;
            Detail = detail;
            Chips = new List<KeyValuePair<string, Tone>>();
        }

        public Tone Tone { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        /// <summary>Shown right-aligned on the title line.</summary>
        public string Value { get; set; }
        /// <summary>An icon-font glyph shown instead of the status mark where the font exists.</summary>
        public string Glyph { get; set; }
        public List<KeyValuePair<string, Tone>> Chips { get; private set; }
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action Action { get; private set; }

        public void Chip(string text, Tone tone) { Chips.Add(new KeyValuePair<string, Tone>(text, tone)); }

        public Item WithAction(string text, string glyph, Action action)
        {
            ActionText = text;
            ActionGlyph = glyph;
            Action = action;
            return this;
        }
    }

    /// <summary>A titled list: per item its status mark, title, value, detail, chips and action.</summary>
    internal class ItemsCard : CardBase
    {
        private List<Item> items = new List<Item>();

        public ItemsCard(Theme t, string title) : base(t)
        {
            Title = title;
            Text = title;
        }

        public void SetItems(List<Item> list)
        {
            items = list;
            Invalidate();
        }

        private sealed class Row
        {
            public Item Item;
            public int Top, TextRight;
            public Rectangle Button;
        }

        private int RowGap { get { return T.S(18); } }

        private int TextLeft { get { return Pad + T.S(30); } }

        // The rows' places for a width, and the height they take in all.
        private List<Row> Rows(int width, out int height)
        {
            List<Row> rows = new List<Row>();
            int y = Pad + TitleHeight, right = width - Pad;
            foreach (Item it in items)
            {
                Row r = new Row { Item = it, Top = y, TextRight = right };
                if (!string.IsNullOrEmpty(it.ActionText))
                {
                    Size b = Ui.ButtonSize(T, it.ActionText, it.ActionGlyph);
                    r.Button = new Rectangle(right - b.Width, y, b.Width, b.Height);
                    r.TextRight = r.Button.Left - T.S(16);
                }
                int h = Ui.Measure("Ag", T.BodyBold).Height;
                if (!string.IsNullOrEmpty(it.Detail)) h += T.S(4) + Ui.WrappedHeight(it.Detail, T.Small, r.TextRight - TextLeft);
                if (it.Chips.Count > 0) h += T.S(8) + Ui.ChipHeight(T);
                y += Math.Max(h, r.Button.Height) + RowGap;
                rows.Add(r);
            }
            height = (rows.Count > 0 ? y - RowGap : y) + Pad;
            return rows;
        }

        public override int MeasureHeight(int width)
        {
            int h;
            Rows(width, out h);
            return h;
        }

        protected override void PaintContent(Graphics g)
        {
            int height;
            List<Row> rows = Rows(Width, out height);
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                Item it = r.Item;
                int y = r.Top, tw = r.TextRight - TextLeft;
                if (T.Icons != null && !string.IsNullOrEmpty(it.Glyph))
                    Ui.TextAt(g, it.Glyph, T.Icons, Palette.Ink(it.Tone), Pad, y + T.S(2));
                else
                    Ui.StatusIcon(g, it.Tone, new RectangleF(Pad, y + T.F(2), T.F(18), T.F(18)));
                int vw = 0;
                if (!string.IsNullOrEmpty(it.Value))
                {
                    vw = Ui.Measure(it.Value, T.BodyBold).Width;
                    Ui.TextAt(g, it.Value, T.BodyBold, Palette.Text, r.TextRight - vw, y);
                    vw += T.S(12);
                }
                Ui.TextFit(g, it.Title, T.BodyBold, Palette.Text, TextLeft, y, tw - vw);
                y += Ui.Measure("Ag", T.BodyBold).Height;
                if (!string.IsNullOrEmpty(it.Detail))
                {
                    int dh = Ui.WrappedHeight(it.Detail, T.Small, tw);
                    Ui.Wrapped(g, it.Detail, T.Small, Palette.Muted, new Rectangle(TextLeft, y + T.S(4), tw, dh));
                    y += T.S(4) + dh;
                }
                int cx = TextLeft;
                foreach (KeyValuePair<string, Tone> c in it.Chips)
                {
                    if (cx + Ui.ChipWidth(T, c.Key) > r.TextRight) break;
                    cx += Ui.Chip(g, T, c.Key, c.Value, cx, y + T.S(8)) + T.S(6);
                }
                if (!r.Button.IsEmpty)
                {
                    Ui.Button(g, T, it.ActionText, it.ActionGlyph, ButtonKind.Secondary, r.Button, false);
                    if (it.Action != null) AddHot(r.Button, it.Action);
                }
                if (i + 1 < rows.Count)
                    using (Pen p = new Pen(Palette.Track))
                    {
                        int line = rows[i + 1].Top - RowGap / 2;
                        g.DrawLine(p, TextLeft, line, Width - Pad, line);
                    }
            }
        }
    }

    /// <summary>The last card: one line about the site's other free tools and a link to them.</summary>
    internal sealed class ToolsCard : ItemsCard
    {
        public ToolsCard(Theme t, IWin32Window window) : base(t, "More free tools")
        {
            SetItems(new List<Item>
            {
                new Item(Tone.Info, "Free checks for your battery, disk, display and more on " + SiteLinks.Host + ".", null) { Glyph = Glyphs.Star }
                    .WithAction("See all tools", Glyphs.Open, () => Links.Open(window, SiteLinks.Go("tools", null)))
            });
        }
    }
}
