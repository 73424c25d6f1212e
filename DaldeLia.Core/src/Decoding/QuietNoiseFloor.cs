/*
 * Tracks a noise floor for one envelope stream that is fed one sample per tick through Observe.
 * Samples taken in settled key-up gaps go into a ring, and the median of that ring times 1.064
 * becomes Mean. Until 16 such samples exist, Mean instead comes from the 20th percentile times
 * 1.65 of a decimated history of all non-neighbor samples, recomputed on key-down ticks. Scale
 * rescales the stored samples together with Mean, so both paths stay on one scale.
 */
namespace DaldeLia.Core.Decoding;

/// <summary>
/// Noise-floor estimate for one channel envelope: the median of samples taken in key-up pauses,
/// with a 20th-percentile fallback over all samples until enough pauses have been seen.
/// </summary>
internal sealed class QuietNoiseFloor
{
    /// <summary>
    /// Total time that robust-mode rejections may run before a high sample is admitted anyway; at a
    /// 5 ms tick that is 400 rejects.
    /// </summary>
    public const double RobustEscapeMs = 2000;

    private readonly double _tickMs;
    private readonly double[] _ring;
    private readonly double[] _sort;
    private readonly double[] _all = new double[200];
    private readonly double[] _pct = new double[200];
    private int _count;
    private int _write;
    private int _offTicks;
    private int _allCount;
    private int _allWrite;
    private int _allSkip;
    private int _allNew;
    private int _robustRejects;

    public QuietNoiseFloor(double tickMs, int window = 120)
    {
        // A non-positive tick becomes 1 ms, so the millisecond products in Observe never stay zero
        // or go negative.
        _tickMs = tickMs > 0 ? tickMs : 1;
        _ring = new double[window];
        _sort = new double[window];
    }

    internal long AllRecomputes { get; private set; }
    public double Mean { get; private set; }
    public bool Robust { get; set; }
    /// <summary>
    /// Static, so it switches the fallback recompute rule for every instance at once.
    /// </summary>
    public static bool TriggerEvery25 { get; set; } = true;

    private bool HasPause => _count >= 16;
    public bool HasEstimate => HasPause || _allCount >= 40;

    private void NoteAll(double env)
    {
        // Keeps one sample in five, so the 200-entry history spans 1000 ticks.
        if (++_allSkip < 5) return;
        _allSkip = 0;
        _all[_allWrite] = env;
        _allWrite = (_allWrite + 1) % _all.Length;
        if (_allCount < _all.Length) _allCount++;
        _allNew++;
    }

    public void Scale(double factor)
    {
        // This also rejects NaN, since !(NaN > 0) is true.
        if (!(factor > 0) || double.IsInfinity(factor)) return;
        Mean *= factor;
        for (int i = 0; i < _count; i++) _ring[i] *= factor;
        for (int i = 0; i < _allCount; i++) _all[i] *= factor;
    }

    internal static double Percentile(double[] src, int n, double p, double[] tmp)
    {
        // The quantile index is truncated; for example, n=50 and p=0.2 give k=9.
        int k = Math.Clamp((int)(p * (n - 1)), 0, n - 1);
        // Selection reorders its input, so it works on tmp and leaves src in ring order.
        Array.Copy(src, tmp, n);
        return Select(tmp.AsSpan(0, n), k);
    }

    /// <summary>
    /// Quickselect returns the k-th smallest value (0-based) and leaves the span partly reordered.
    /// </summary>
    internal static double Select(Span<double> a, int k)
    {
        int lo = 0;
        int hi = a.Length - 1;
        while (hi > lo)
        {
            int mid = lo + ((hi - lo) >> 1);
            // Median-of-three orders a[lo] <= a[mid] <= a[hi], so the pivot is never outside the
            // range's values and the inner scans stop inside bounds.
            if (a[mid] < a[lo]) (a[mid], a[lo]) = (a[lo], a[mid]);
            if (a[hi] < a[lo]) (a[hi], a[lo]) = (a[lo], a[hi]);
            if (a[hi] < a[mid]) (a[hi], a[mid]) = (a[mid], a[hi]);
            double pivot = a[mid];
            int i = lo, j = hi;
            while (i <= j)
            {
                while (a[i] < pivot) i++;
                while (pivot < a[j]) j--;
                if (i <= j)
                {
                    (a[i], a[j]) = (a[j], a[i]);
                    i++;
                    j--;
                }
            }
            // Narrows to the side holding k; if k lies strictly between j and i, it already sits
            // in its final place.
            if (k <= j) hi = j;
            else if (k >= i) lo = i;
            else return a[k];
        }
        return a[k];
    }

    public void Observe(double env, bool keyDown, bool neighbor, int boxLen, double ditMs)
    {
        if (!neighbor && env >= 0) NoteAll(env);
        if (neighbor || keyDown || env < 0)
        {
            _offTicks = 0;
            // The all-samples path runs only until 16 pause samples exist; after that, only pause
            // samples move Mean.
            if (!HasPause && _allCount >= 40)
            {
                if (TriggerEvery25 ? _allNew >= 25 && _allCount >= 50 : _allCount % 25 == 0)
                {
                    Mean = Percentile(_all, _allCount, 0.2, _pct) * 1.65;
                    AllRecomputes++;
                    _allNew = 0;
                }
            }
            return;
        }

        _offTicks++;
        // For example, tickMs 5 and boxLen 4 require 120 ms, so the 24th consecutive key-up tick
        // is the first one that can be kept.
        double settleMs = 100 + Math.Max(0, boxLen) * _tickMs;
        if (_offTicks * _tickMs < settleMs) return;
        // Anything above six times the current estimate is treated as signal, not noise.
        if (HasEstimate && env > 6 * Mean) return;
        if (Robust && HasPause && env > 3 * Mean)
        {
            _robustRejects++;
            // The counter is reset only when a sample is accepted, so a genuine rise in the floor
            // gets in once the accumulated rejects reach RobustEscapeMs.
            if (_robustRejects * _tickMs < RobustEscapeMs) return;
        }
        _robustRejects = 0;

        _ring[_write] = env;
        _write = (_write + 1) % _ring.Length;
        if (_count < _ring.Length) _count++;
        Array.Copy(_ring, _sort, _count);
        Array.Sort(_sort, 0, _count);
        // For an even count this takes the upper middle value; the 1e-12 floor keeps Mean
        // positive, so the 6x and 3x gates never collapse to zero.
        double median = _sort[_count / 2];
        Mean = Math.Max(median * 1.064, 1e-12);
    }
}
