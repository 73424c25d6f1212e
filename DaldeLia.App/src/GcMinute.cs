using System;
using System.Diagnostics;
using System.Runtime;

namespace DaldeLia.App
{
    /// <summary>Samples the GC pause time counter. Take() returns the fraction of the time since the previous call spent in GC pauses.</summary>
    internal sealed class GcMinute
    {
        private double _t0;
        private double _p0 = -1;

        public double Take()
        {
            double pause = GC.GetTotalPauseDuration().TotalSeconds;
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            // The first call has no baseline and returns 0. A clock that did not advance also
            // gives 0. Example: 0.05 s paused over 10 s gives 0.005.
            double pct = _p0 < 0 || now <= _t0 ? 0 : (pause - _p0) / (now - _t0);
            _p0 = pause;
            _t0 = now;
            return pct;
        }
    }
}
