using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.InputTester
{
    /// <summary>The mouse's report rate, from the arrival times of its relative raw reports.</summary>
    internal sealed class PollMeter
    {
        /// <summary>A longer gap between two reports ends a burst of continuous movement.</summary>
        public const double PauseMs = 50;
        /// <summary>Seconds of movement before the rate counts as measured.</summary>
        public const double ResultSeconds = 2;
        private const double SlotMs = 100, HistoryMs = 4000;
        private const int MaxIntervals = 20000;
        private static readonly int[] Classes = { 125, 250, 500, 1000, 2000, 4000, 8000 };

        private readonly List<double> pending = new List<double>();
        // Report times of the last HistoryMs, and the latest intervals inside bursts.
        private readonly List<double> history = new List<double>();
        private readonly List<double> intervals = new List<double>();
        private double last = double.NaN, movingMs;

        public PollMeter()
        {
            Recent = new double[0];
        }

        public int Reports { get; private set; }
        /// <summary>Reports inside bursts: each has a report no more than PauseMs before it.</summary>
        public int Samples { get; private set; }
        public double MovingSeconds { get { return movingMs / 1000; } }
        public double Hz { get { return movingMs > 0 ? Samples * 1000 / movingMs : 0; } }
        public double IntervalMs { get { return Samples > 0 ? movingMs / Samples : 0; } }
        /// <summary>The spread of the intervals; NaN where the reports arrived batched.</summary>
        public double JitterMs { get; private set; }
        public bool HasResult { get { return MovingSeconds >= ResultSeconds; } }
        public double Progress { get { return Math.Min(1, MovingSeconds / ResultSeconds); } }
        /// <summary>The rate of each 100 ms slot of the last 4 s, oldest first; NaN where the mouse
        /// stood still.</summary>
        public IList<double> Recent { get; private set; }
        public double PeakHz { get; private set; }
        public bool SawAbsolute { get; set; }

        /// <summary>The nearest of the rates mice report at; the lower one on a tie.</summary>
        public int ClassHz
        {
            get
            {
                double hz = Hz;
                int best = Classes[0];
                foreach (int c in Classes)
                    if (Math.Abs(c - hz) < Math.Abs(best - hz)) best = c;
                return best;
            }
        }

        public void Add(double t) { pending.Add(t); }

        public void Update()
        {
            if (pending.Count == 0) return;
            foreach (double t in pending)
            {
                Reports++;
                double gap = t - last;
                if (gap <= PauseMs)
                {
                    Samples++;
                    movingMs += gap;
                    intervals.Add(gap);
                }
                last = t;
                history.Add(t);
            }
            pending.Clear();
            if (intervals.Count > MaxIntervals) intervals.RemoveRange(0, intervals.Count - MaxIntervals);
            history.RemoveAll(h => h <= last - HistoryMs);

            JitterMs = Jitter();
            // Slot 39 ends with the latest report; each slot covers (end - 100 ms, end].
            int first = 39 - (int)((last - history[0]) / SlotMs);
            double[] slots = new double[40 - first];
            foreach (double h in history)
                slots[39 - (int)((last - h) / SlotMs) - first] += 1000 / SlotMs;
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] == 0) slots[i] = double.NaN;
            Recent = slots;
            PeakHz = Math.Max(PeakHz, slots.Where(s => !double.IsNaN(s)).DefaultIfEmpty(0).Max());
        }

        // The standard deviation of the intervals. Reports that Windows hands over in batches
        // arrive nearly at once: where more than a quarter of the intervals are under a fifth of
        // the mean, their times say nothing about the mouse.
        private double Jitter()
        {
            if (intervals.Count < 2) return 0;
            double mean = intervals.Average();
            if (intervals.Count(i => i < mean / 5) * 4 > intervals.Count) return double.NaN;
            return Math.Sqrt(intervals.Sum(i => (i - mean) * (i - mean)) / intervals.Count);
        }

        /// <summary>A 1000 Hz result with a recent history, for the demo.</summary>
        public void FillDemo()
        {
            double t = 0;
            for (int i = 0; i < 3200; i++)
            {
                // A short pause leaves a gap in the history.
                t += i == 1800 ? 300 : 1 + 0.04 * Math.Sin(i * 0.7);
                Add(t);
            }
            Update();
        }
    }
}
