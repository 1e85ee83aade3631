/*
 * Checks MouseState wheel and tilt counts with skip detection, PollMeter rate figures from report
 * times in milliseconds, and DragMeter counts over a measured drag.
 */
using System;
using System.Linq;
using Xunit;

namespace LanmeLio.InputTester.Tests
{
    public class MouseModelTests
    {
        [Fact]
        public void ANotchAgainstSteadyScrollingIsASkip()
        {
            MouseState m = new MouseState();
            // Deltas count in notches of 120, so -240 adds two: 5 down, 1 up, and the lone up
            // notch within steady down scrolling is the one skip.
            foreach (int d in new[] { -120, -120, 120, -120, -240 }) m.Wheel(d, 100);
            Assert.Equal(1, m.WheelSkips);
            Assert.Equal(1, m.WheelUp);
            Assert.Equal(5, m.WheelDown);

            // Turning round once, or too slowly, is no skip.
            MouseState slow = new MouseState();
            // The up at 100 is followed by another up, and the up at 500 lies between down notches
            // 251 ms apart, so neither counts.
            slow.Wheel(-120, 0); slow.Wheel(120, 100); slow.Wheel(120, 150);
            slow.Wheel(-120, 400); slow.Wheel(120, 500); slow.Wheel(-120, 651);
            Assert.Equal(0, slow.WheelSkips);

            // Positive tilt counts right, negative left.
            m.Tilt(120); m.Tilt(-120); m.Tilt(-120);
            Assert.Equal(1, m.TiltRight);
            Assert.Equal(2, m.TiltLeft);
        }

        [Fact]
        public void OnlyReportsInsideBurstsCountTowardTheRate()
        {
            PollMeter p = new PollMeter();
            double t = 0;
            for (int burst = 0; burst < 3; burst++)
            {
                // Each burst has a 500 ms pause then 1000 gaps of 1 ms; pause gaps are not
                // samples, so 3003 reports give 3000 samples over 3 s.
                for (int i = 0; i < 1001; i++) p.Add(t += i == 0 ? 500 : 1);  // a pause, then 1 s at 1000 Hz
                p.Update();
            }
            Assert.Equal(3003, p.Reports);
            Assert.Equal(3000, p.Samples);
            Assert.Equal(3.0, p.MovingSeconds, 3);
            Assert.Equal(1000, p.Hz, 3);
            Assert.Equal(1.0, p.IntervalMs, 3);
            Assert.Equal(0, p.JitterMs, 3);
            Assert.True(p.HasResult);
            // The last 4 s: the pause before the last burst stands still, then ten 100 ms slots.
            Assert.Equal(1000, p.Recent.Last(), 3);
            Assert.Contains(p.Recent, double.IsNaN);
            Assert.Equal(1000, p.PeakHz, 3);
        }

        [Fact]
        public void TheRateNeedsTwoSecondsOfMovement()
        {
            PollMeter p = new PollMeter();
            // 999 gaps of 1 ms make about 1 s, half of the 2 s needed.
            for (int i = 1; i <= 1000; i++) p.Add(i * 1.0);
            p.Update();
            Assert.False(p.HasResult);
            Assert.Equal(0.5, p.Progress, 2);
        }

        [Theory]
        [InlineData(749, 500)]
        [InlineData(751, 1000)]
        public void TheClassIsTheNearestStandardRate(double hz, int cls)
        {
            PollMeter p = new PollMeter();
            // 749 and 751 Hz lie either side of 750, halfway between the 500 and 1000 classes.
            for (int i = 1; i <= 2000; i++) p.Add(i * 1000 / hz);
            p.Update();
            Assert.Equal(cls, p.ClassHz);
        }

        [Fact]
        public void BatchedReportsHaveNoJitter()
        {
            PollMeter p = new PollMeter();
            // Four reports at once every 8 ms, as a busy PC hands them over.
            for (int i = 0; i < 2000; i++) p.Add((i / 4) * 8.0 + (i % 4) * 0.01);
            p.Update();
            Assert.True(double.IsNaN(p.JitterMs));
        }

        [Fact]
        public void ADragMeasuresCountsPer10Cm()
        {
            DragMeter d = new DragMeter();
            d.Start(false);
            d.Confirmed = true;
            Assert.False(d.Measuring);        // started outside the pad
            d.Start(true);
            d.Dx += 3000; d.Dy -= 4000;
            d.Stop();
            Assert.Equal(0, d.LastCounts);    // the pad never saw the button go down
            // Moves count only once Confirmed is set; sqrt(3779² + 5039²) ≈ 6298.6 gives 6299, and
            // 6299 counts over 10 cm (3.937 in) is about 1600 dpi.
            d.Start(true);
            d.Confirmed = true;
            d.Dx += 3779; d.Dy += 5039;
            d.Stop();
            Assert.Equal(6299, d.LastCounts);
            Assert.Equal(1600, Math.Round(d.Dpi / 50) * 50);
            Assert.False(d.Active);
        }
    }
}
