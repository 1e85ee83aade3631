using System.Diagnostics;

namespace LanmeLio.Kit
{
    /// <summary>Milliseconds from a monotonic high-resolution clock, for stamping input events.</summary>
    internal static class Clock
    {
        private static readonly Stopwatch watch = Stopwatch.StartNew();

        public static double Now { get { return watch.ElapsedTicks * 1000.0 / Stopwatch.Frequency; } }
    }
}
