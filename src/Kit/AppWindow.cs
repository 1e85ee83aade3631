using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>The kit's main window: a header with the mark, title, subtitle and buttons, and a
    /// scrolling content area that lays the cards out in a 12-column grid.</summary>
    internal class AppWindow : Form
    {
        private readonly MarkStyle mark;
        private readonly Header header;
        private readonly Panel content;
        private readonly Label loading;
        private readonly ToolTip tips = new ToolTip();
        private readonly List<HeaderButton> headerButtons = new List<HeaderButton>();
        private CardBase[] cards = new CardBase[0];
        private string subtitle = "";
        private Size initialSize;
        private bool ready, closed;

        public AppWindow(MarkStyle mark)
        {
            this.mark = mark;
            T = new Theme(ScreenDpi());
            Text = AppInfo.Name;
            BackColor = Palette.Page;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(T.S(420), T.S(320));

            content = new CardArea { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Palette.Page };
            loading = new Label
            {
                Text = "Loading…", AutoSize = true, Font = T.Body, ForeColor = Palette.Muted,
                Location = new Point(T.S(24), T.S(24))
            };
            content.Controls.Add(loading);
            content.Resize += delegate { Relayout(); };
            header = new Header(this) { Dock = DockStyle.Top, Height = T.S(72) };
            // The fill control is added first, so the header docks above it.
            Controls.Add(content);
            Controls.Add(header);
        }

        public Theme T { get; private set; }

        /// <summary>Shown by the standard privacy button.</summary>
        public string PrivacyText { get; set; }

        /// <summary>The first client size, kept within the screen.</summary>
        public Size InitialSize
        {
            get { return initialSize; }
            set
            {
                initialSize = value;
                Rectangle screen = Screen.PrimaryScreen.WorkingArea;
                ClientSize = new Size(Math.Min(T.S(value.Width), screen.Width - T.S(40)),
                                      Math.Min(T.S(value.Height), screen.Height - T.S(60)));
            }
        }

        private static float ScreenDpi()
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX;
        }

        public void SetSubtitle(string text)
        {
            if (text == subtitle) return;
            subtitle = text;
            header.Invalidate();
        }

        public void AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action action)
        {
            HeaderButton b = new HeaderButton(T, text, glyph, kind, action);
            tips.SetToolTip(b, tooltip);
            headerButtons.Add(b);
            header.Controls.Add(b);
            header.PerformLayout();
        }

        /// <summary>The program's page on the site and the privacy note.</summary>
        public void AddStandardButtons(string sitePath)
        {
            AddHeaderButton("Website", Glyphs.Globe, ButtonKind.Link, "Open this app's page on " + SiteLinks.Host,
                () => Links.Open(this, SiteLinks.Site + sitePath));
            AddHeaderButton("Privacy", Glyphs.Shield, ButtonKind.Link, "What this app does with your data",
                () => MessageBox.Show(this, PrivacyText, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information));
        }

        public void ShowCards(params CardBase[] list)
        {
            content.SuspendLayout();
            foreach (CardBase old in cards.Except(list)) content.Controls.Remove(old);
            foreach (CardBase c in list.Except(cards))
            {
                c.Visible = ready;
                content.Controls.Add(c);
            }
            cards = list;
            content.ResumeLayout(false);
            Relayout();
        }

        /// <summary>Lays the cards out by their Span, each as tall as it measures; a card that does
        /// not fit in the row starts the next, and a narrow window gives every card the full width.</summary>
        public void Relayout()
        {
            if (content == null) return;
            int gap = T.S(16), margin = T.S(24);
            int width = Math.Max(T.S(200), content.ClientSize.Width - margin * 2);
            bool narrow = width < T.S(760);
            Point scroll = content.AutoScrollPosition;
            int y = margin, col = 0, rowH = 0;
            content.SuspendLayout();
            foreach (CardBase c in cards)
            {
                int span = narrow ? 12 : Math.Max(1, Math.Min(12, c.Span));
                if (col + span > 12)
                {
                    y += rowH + gap;
                    col = rowH = 0;
                }
                int left = margin + (int)Math.Round(col * (width + gap) / 12.0);
                int right = margin + (int)Math.Round((col + span) * (width + gap) / 12.0) - gap;
                int h = c.MeasureHeight(right - left);
                c.SetBounds(left + scroll.X, y + scroll.Y, right - left, h);
                c.Invalidate();
                rowH = Math.Max(rowH, h);
                col += span;
            }
            content.AutoScrollMinSize = new Size(0, y + rowH + margin);
            content.ResumeLayout();
        }

        /// <summary>Runs work on a background thread and the callback on the UI thread, none once
        /// the window is closed.</summary>
        public void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> failed)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                TResult result = default(TResult);
                Exception error = null;
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                Action back = delegate
                {
                    if (closed) return;
                    if (error != null) failed(error); else done(result);
                };
                try { if (!closed && IsHandleCreated) BeginInvoke(back); }
                catch (InvalidOperationException) { } // closed meanwhile
            });
        }

        /// <summary>Ends the loading state: the cards show.</summary>
        public void ContentReady()
        {
            if (ready) return;
            ready = true;
            loading.Visible = false;
            foreach (CardBase c in cards) c.Visible = true;
            Relayout();
        }

        /// <summary>Wheel messages go to the focused control and end up here, past the card area
        /// that leaves them alone: they scroll the cards by the same step wherever the focus is.</summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Point p = content.AutoScrollPosition;
            content.AutoScrollPosition = new Point(-p.X, -p.Y - e.Delta * T.S(40) / 120);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            closed = true;
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tips.Dispose();
            base.Dispose(disposing);
        }

        private sealed class CardArea : Panel
        {
            public CardArea() { DoubleBuffered = true; }

            // Passed on to the window, which scrolls.
            protected override void OnMouseWheel(MouseEventArgs e) { }
        }

        private sealed class Header : Panel
        {
            private readonly AppWindow w;

            public Header(AppWindow window)
            {
                w = window;
                DoubleBuffered = true;
                ResizeRedraw = true;
                BackColor = Palette.Card;
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                Theme t = w.T;
                int x = Width - t.S(24) - w.headerButtons.Sum(b => b.Width + t.S(8)) + t.S(8);
                foreach (HeaderButton b in w.headerButtons)
                {
                    b.Location = new Point(x, (Height - b.Height) / 2);
                    x += b.Width + t.S(8);
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Theme t = w.T;
                Ui.Smooth(g);
                int tile = t.S(36);
                w.mark.Draw(g, new RectangleF(t.S(24), (Height - tile) / 2, tile, tile));
                int x = t.S(24) + tile + t.S(14);
                int right = (w.headerButtons.Count > 0 ? w.headerButtons[0].Left : Width) - t.S(16);
                Size title = Ui.Measure(w.Text, t.CardTitle), sub = Ui.Measure("Ag", t.Small);
                int y = (Height - title.Height - sub.Height - t.S(2)) / 2;
                Ui.TextFit(g, w.Text, t.CardTitle, Palette.Text, x, y, right - x);
                Ui.TextFit(g, w.subtitle, t.Small, Palette.Muted, x, y + title.Height + t.S(2), right - x);
                using (Pen p = new Pen(Palette.Border)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            }
        }

        private sealed class HeaderButton : Control
        {
            private readonly Theme t;
            private readonly string glyph;
            private readonly ButtonKind kind;
            private readonly Action action;
            private bool hot;

            public HeaderButton(Theme theme, string text, string glyph, ButtonKind kind, Action action)
            {
                t = theme;
                this.glyph = glyph;
                this.kind = kind;
                this.action = action;
                Text = text;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Palette.Card;
                Cursor = Cursors.Hand;
                Size = Ui.ButtonSize(t, text, glyph);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(BackColor);
                Ui.Smooth(e.Graphics);
                Ui.Button(e.Graphics, t, Text, glyph, kind, new Rectangle(0, 0, Width - 1, Height - 1), hot);
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }

            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }

            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                action();
            }
        }
    }
}
