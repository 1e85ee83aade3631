using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.InputTester
{
    /// <summary>Presses of one key or button, and those that came too soon after the one before.</summary>
    internal abstract class PressStat
    {
        public int Presses { get; set; }
        /// <summary>The shortest gap between two presses that counted as too soon.</summary>
        public double MinGapMs { get; set; }
        public double LastDown { get; set; }
        protected int TooSoon { get; set; }

        /// <summary>Counts a press at t; one less than limitMs after the previous press is too soon.</summary>
        public void Press(double t, double limitMs)
        {
            double gap = t - LastDown;
            if (Presses > 0 && gap < limitMs)
            {
                MinGapMs = TooSoon == 0 ? gap : Math.Min(MinGapMs, gap);
                TooSoon++;
            }
            Presses++;
            LastDown = t;
        }
    }

    /// <summary>What happened to one key.</summary>
    internal sealed class KeyStat : PressStat
    {
        /// <summary>Presses that came less than KeyboardState.ChatterMs after the one before.</summary>
        public int Chatter { get { return TooSoon; } set { TooSoon = value; } }
    }

    /// <summary>The keyboard test: presses per key id, the keys held now and the rollover.</summary>
    internal sealed class KeyboardState
    {
        /// <summary>No finger presses one key twice within this many milliseconds.</summary>
        public const double ChatterMs = 30;

        public KeyboardState()
        {
            Keys = new Dictionary<int, KeyStat>();
            Held = new HashSet<int>();
            LastKey = -1;
        }

        public Dictionary<int, KeyStat> Keys { get; private set; }
        public HashSet<int> Held { get; private set; }
        public int MaxHeld { get; set; }
        public int TotalPresses { get; set; }
        public int LastKey { get; set; }

        public KeyStat Stat(int id)
        {
            KeyStat s;
            return Keys.TryGetValue(id, out s) ? s : null;
        }

        public bool IsTested(int id)
        {
            KeyStat s = Stat(id);
            return s != null && s.Presses > 0;
        }

        /// <summary>Counts a press; false for the auto-repeat of a key that is held.</summary>
        public bool Down(int id, double t)
        {
            if (!Held.Add(id)) return false;
            KeyStat s = Stat(id);
            if (s == null) Keys[id] = s = new KeyStat();
            s.Press(t, ChatterMs);
            TotalPresses++;
            LastKey = id;
            MaxHeld = Math.Max(MaxHeld, Held.Count);
            return true;
        }

        public void Up(int id) { Held.Remove(id); }

        /// <summary>The keys with chatter, worst first.</summary>
        public List<KeyValuePair<int, KeyStat>> Chattering
        {
            get
            {
                return Keys.Where(kv => kv.Value.Chatter > 0)
                    .OrderByDescending(kv => kv.Value.Chatter).ThenBy(kv => kv.Value.MinGapMs).ToList();
            }
        }

        public void ReleaseAll() { Held.Clear(); }

        public void Clear()
        {
            Keys.Clear();
            Held.Clear();
            MaxHeld = TotalPresses = 0;
            LastKey = -1;
        }
    }
}
