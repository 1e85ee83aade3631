using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.InputTester
{
    /// <summary>What happened to one mouse button.</summary>
    internal sealed class ButtonStat : PressStat
    {
        public bool Held { get; set; }
        /// <summary>Presses that came less than MouseState.DoubleMs after the one before.</summary>
        public int Doubles { get { return TooSoon; } set { TooSoon = value; } }
    }

    /// <summary>The mouse test: presses per button, wheel notches and skips, tilts and the
    /// polling meter.</summary>
    internal sealed class MouseState
    {
        /// <summary>No finger clicks twice within this many milliseconds.</summary>
        public const double DoubleMs = 80;
        /// <summary>A notch against the scrolling counts as a skip only within this time.</summary>
        public const double SkipWindowMs = 250;

        /// <summary>In MouseButton's order.</summary>
        public static readonly string[] Names = { "Left", "Right", "Middle", "Back", "Forward" };

        // The last two wheel notches: their direction and time.
        private readonly List<KeyValuePair<int, double>> notches = new List<KeyValuePair<int, double>>();

        public MouseState()
        {
            Buttons = Enumerable.Range(0, 5).Select(i => new ButtonStat()).ToArray();
            Poll = new PollMeter();
        }

        public ButtonStat[] Buttons { get; private set; }
        public int TotalPresses { get { return Buttons.Sum(b => b.Presses); } }
        public int WheelUp { get; set; }
        public int WheelDown { get; set; }
        public int WheelSkips { get; private set; }
        public int TiltLeft { get; private set; }
        public int TiltRight { get; private set; }
        public PollMeter Poll { get; private set; }

        /// <summary>Counts a press, and a double where the button's previous press was less than
        /// DoubleMs earlier.</summary>
        public void Down(MouseButton button, double t)
        {
            ButtonStat s = Buttons[(int)button];
            s.Press(t, DoubleMs);
            s.Held = true;
        }

        public void Up(MouseButton button) { Buttons[(int)button].Held = false; }

        /// <summary>One notch per 120 of delta, at least one; positive is up. A notch whose
        /// neighbours both go the other way within SkipWindowMs is a skip.</summary>
        public void Wheel(int delta, double t)
        {
            int sign = Math.Sign(delta);
            if (sign == 0) return;
            for (int n = Math.Max(1, Math.Abs(delta) / 120); n > 0; n--)
            {
                if (sign > 0) WheelUp++; else WheelDown++;
                if (notches.Count == 2 && notches[0].Key == sign && notches[1].Key == -sign && t - notches[0].Value <= SkipWindowMs)
                    WheelSkips++;
                notches.Add(new KeyValuePair<int, double>(sign, t));
                if (notches.Count > 2) notches.RemoveAt(0);
            }
        }

        /// <summary>WM_MOUSEHWHEEL: positive is right.</summary>
        public void Tilt(int delta)
        {
            if (delta > 0) TiltRight++;
            else if (delta < 0) TiltLeft++;
        }

        public void ReleaseAll()
        {
            foreach (ButtonStat b in Buttons) b.Held = false;
        }

        public void Clear()
        {
            Buttons = Enumerable.Range(0, 5).Select(i => new ButtonStat()).ToArray();
            notches.Clear();
            WheelUp = WheelDown = WheelSkips = TiltLeft = TiltRight = 0;
            Poll = new PollMeter();
        }
    }

    /// <summary>A drag over the pad for the DPI check, in raw mouse counts.</summary>
    internal sealed class DragMeter
    {
        public bool Active { get; private set; }
        /// <summary>Set once the pad saw the button go down.</summary>
        public bool Confirmed { get; set; }
        public bool Measuring { get { return Active && Confirmed; } }
        public long Dx { get; set; }
        public long Dy { get; set; }
        /// <summary>The distance of the last measured drag, in counts.</summary>
        public int LastCounts { get; set; }
        /// <summary>LastCounts per 10 cm, in counts per inch.</summary>
        public double Dpi { get { return LastCounts * 2.54 / 10.0; } }

        /// <summary>Begins a drag, only where it starts over the pad.</summary>
        public void Start(bool inPad)
        {
            Active = inPad;
            Confirmed = false;
            Dx = Dy = 0;
        }

        public void Stop()
        {
            if (Measuring) LastCounts = (int)Math.Round(Math.Sqrt((double)Dx * Dx + (double)Dy * Dy));
            Active = Confirmed = false;
        }
    }
}
