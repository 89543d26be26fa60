using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SolvaTro.Core
{
    /// <summary>
    /// Transfer speed over a sliding window of recent samples, so a short stall or burst does not
    /// swing the shown speed.
    /// </summary>
    public sealed class SpeedMeter
    {
        /// <summary>Samples older than this are dropped from the window.</summary>
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Queue<KeyValuePair<TimeSpan, long>> _samples = new Queue<KeyValuePair<TimeSpan, long>>();

        /// <summary>Record the running total of bytes done; returns bytes per second over the window.</summary>
        public double Sample(long done)
        {
            var now = _clock.Elapsed;
            _samples.Enqueue(new KeyValuePair<TimeSpan, long>(now, done));
            // The oldest sample inside the window is the reference point; one older sample is kept
            // so the window is never shorter than it needs to be.
            while (_samples.Count > 2 && now - _samples.Peek().Key > Window) _samples.Dequeue();
            var first = _samples.Peek();
            double seconds = (now - first.Key).TotalSeconds;
            if (seconds <= 0.05) return 0d;
            return Math.Max(0d, (done - first.Value) / seconds);
        }

        /// <summary>Time left for the remaining bytes at the given speed; null when there is no speed.</summary>
        public static TimeSpan? Eta(long remaining, double bytesPerSecond)
        {
            if (bytesPerSecond < 1d) return null;
            if (remaining <= 0) return TimeSpan.Zero;
            return TimeSpan.FromSeconds(remaining / bytesPerSecond);
        }
    }
}
