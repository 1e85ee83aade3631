using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.InputTester
{
    /// <summary>What happened to one key.</summary>
    internal sealed class KeyStat
    {
        public int Presses { get; set; }
        /// <summary>Presses that came less than KeyboardState.ChatterMs after the one before.</summary>
        public int Chatter { get; set; }
        /// <summary>The shortest gap between two presses that counted as chatter.</summary>
        public double MinGapMs { get; set; }
        public double LastDown { get; set; }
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
            double gap = t - s.LastDown;
            if (s.Presses > 0 && gap < ChatterMs)
            {
                s.MinGapMs = s.Chatter == 0 ? gap : Math.Min(s.MinGapMs, gap);
                s.Chatter++;
            }
            s.Presses++;
            s.LastDown = t;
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
