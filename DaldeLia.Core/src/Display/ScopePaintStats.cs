using System.Globalization;

namespace DaldeLia.Core.Display;

/// <summary>
/// Scope-paint cost instrumentation: how many paints, how long the paint pass took, and how
/// many frames arrived per wakeup (step). Cheap (a few counters under a lock), surfaced as
/// `sc=n/avgMs/maxMs` — answers "is the CPU going into painting the scope, and how densely
/// are frames arriving".
/// </summary>
public sealed class ScopePaintStats
{
    private readonly object _lock = new();
    private long _n;
    private long _s0, _s1, _s2;     // wakeups with 0 / 1 / 2+ frames
    /// <summary>
    /// _max resets on each Take, so it holds the worst paint per interval.
    /// </summary>
    private double _sum, _max;

    /// <summary>One paint pass and how long it took.</summary>
    public void AddPaint(double ms) { lock (_lock) { _n++; _sum += ms; if (ms > _max) _max = ms; } }
    /// <summary>Frames processed in one wakeup (0 = timer-only repaint).</summary>
    public void AddStep(long step) { lock (_lock) { if (step <= 0) _s0++; else if (step == 1) _s1++; else _s2++; } }

    /// <summary>
    /// Reads and resets under one lock, so each paint and step lands in exactly one interval.
    /// </summary>
    public (long N, double Avg, double Max, long S0, long S1, long S2) Take()
    {
        lock (_lock)
        {
            // The average is 0 for an interval with no paints.
            var r = (_n, _n > 0 ? _sum / _n : 0, _max, _s0, _s1, _s2);
            _n = _s0 = _s1 = _s2 = 0; _sum = _max = 0;
            return r;
        }
    }

    /// <summary>Probe-line fragment: " sc=100/1.20/4.8".</summary>
    public string TakeFormatted(string key)
    {
        // This form drops the step counts, but Take still resets them.
        var (n, avg, max, _, _, _) = Take();
        return string.Format(CultureInfo.InvariantCulture, " {0}={1}/{2:F2}/{3:F1}", key, n, avg, max);
    }

    /// <summary>DIAG-line fragment: " sc=100/1.20/4.8 sc_st=n/n/n".</summary>
    public string TakeFormatted()
    {
        var (n, avg, max, s0, s1, s2) = Take();
        return string.Format(CultureInfo.InvariantCulture, " sc={0}/{1:F2}/{2:F1} sc_st={3}/{4}/{5}", n, avg, max, s0, s1, s2);
    }
}
