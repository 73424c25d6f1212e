namespace DaldeLia.Core.Dsp;

/// <summary>
/// Non-CW narrow-signal detector over the kept bins of a CW core's FFT. It keeps
/// per-bin running averages of the excess over the CW floor and of how often each
/// bin is strongly on. Wide active runs with a flat-topped core (wide digital
/// signals) and clusters of three or more steady narrow peaks within 150 Hz are
/// marked and held for <see cref="HoldSec"/>, so a gap at the decision rate cannot
/// un-mark the middle of a signal. Everything is normalised per second, so
/// behaviour is independent of frame rate.
/// </summary>
public sealed class NonCwDetector
{
    private readonly int _bins;
    private readonly double _binHz, _firstHz;
    private readonly float[] _avg, _on;           // per-second running averages over kept bins
    private readonly double[] _holdUntil;
    private readonly float _aAvg;
    private readonly double _fps;
    private int _frame;
    private double _now;          // seconds
    private bool _init;

    /// <summary>Kept bins within this many Hz of 0 Hz are never counted — for
    /// wide-pass configurations with no open audio range. 0 disables.</summary>
    public double ExcludeAroundZeroHz { get; set; }
    /// <summary>Shortest active run (Hz) that counts as a wide non-CW signal.</summary>
    public double MinWidthHz { get; set; } = 60;
    /// <summary>Shortest flat-topped core (Hz) such a run must contain.</summary>
    public double MinFlatHz { get; set; } = 45;
    /// <summary>How long a mark is held after its last detection.</summary>
    public double HoldSec { get; set; } = 20;
    public double MinHz { get; set; } = double.NegativeInfinity;
    public double MaxHz { get; set; } = double.PositiveInfinity;
    /// <summary>Detection withheld for the first warmup seconds.</summary>
    public double WarmupSec { get; set; } = 4;

    public NonCwDetector(int bins, double binHz, double firstHz, double framesPerSecond)
    {
        _bins = bins; _binHz = binHz; _firstHz = firstHz; _fps = framesPerSecond;
        _avg = new float[bins]; _on = new float[bins]; _holdUntil = new double[bins];
        // Per-frame weight for an 8 s time constant: at 50 frames/s, 1 − e^(−1/400) ≈ 0.0025.
        _aAvg = (float)(1 - Math.Exp(-1.0 / (8 * framesPerSecond)));
    }

    /// <summary>
    /// Frequencies outside the kept range map to the edge bins.
    /// </summary>
    private int Bin(double hz) => Math.Clamp((int)Math.Round((hz - _firstHz) / _binHz), 0, _bins - 1);

    /// <summary>True when the bin containing hz currently holds a non-CW mark
    /// (still decaying within its hold window).</summary>
    public bool IsNonCw(double hz)
    {
        var k = Bin(hz);
        return _holdUntil[k] > _now;
    }

    /// <summary>Currently marked (and still-held) kept bins, as Hz intervals.</summary>
    public List<(double lo, double hi)> Regions()
    {
        var r = new List<(double, double)>();
        int runStart = -1;
        // k == _bins acts as a sentinel that closes a run reaching the last bin.
        for (int k = 0; k <= _bins; k++)
        {
            bool m = k < _bins && _holdUntil[k] > _now;
            if (m && runStart < 0) runStart = k;
            else if (!m && runStart >= 0)
            {
                // Region ends are bin centres, not bin edges.
                r.Add((_firstHz + runStart * _binHz, _firstHz + (k - 1) * _binHz));
                runStart = -1;
            }
        }
        return r;
    }

    /// <summary>Feed one frame, the linear excess of the kept bins over the CW floor.</summary>
    public void Process(float[] excessLin)
    {
        _now += 1.0 / _fps;

        float aAvg = _aAvg;
        // Excess starts at 1 (at the floor) and on-fraction at 0, so nothing reads active before
        // averaging.
        if (!_init) { for (int k = 0; k < _bins; k++) { _avg[k] = 1; _on[k] = 0; } _init = true; }
        for (int k = 0; k < _bins; k++)
        {
            float x = excessLin[k];
            _avg[k] += aAvg * (x - _avg[k]);
            // A bin counts as strongly on when its excess exceeds 4× the floor.
            _on[k] += aAvg * ((x > 4 ? 1f : 0f) - _on[k]);
        }

        // Classify on every 4th frame after warm-up; holds bridge the frames between decisions.
        if (++_frame % 4 != 0 || _now < WarmupSec) return;
        Classify();
    }

    private void Classify()
    {
        // 1. contiguous active runs of at least minWidthBins that read FLAT-TOPPED: a wide digital
        // signal is strong across its whole width, while a modulation ring keeps a strong core and
        // weak edges.
        int startK = Math.Max(1, (int)Math.Ceiling((MinHz - _firstHz) / _binHz));
        int endK = Math.Min(_bins - 2, (int)Math.Floor((MaxHz - _firstHz) / _binHz));
        // Infinite bounds are set explicitly: converting an infinite double to int is unspecified
        // in C#.
        if (double.IsInfinity(MinHz)) startK = 1;
        if (double.IsInfinity(MaxHz)) endK = _bins - 2;
        int minWidthBins = (int)Math.Ceiling(MinWidthHz / _binHz);
        int minFlatBins = (int)Math.Ceiling(MinFlatHz / _binHz);
        int pad = (int)Math.Ceiling(10 / _binHz);   // mark ~±10 Hz around each note
        double until = _now + HoldSec;
        int run = -1, gap = 0, last = -1;
        for (int k = startK; k <= endK + 1; k++)     // sentinel bin closes a trailing run
        {
            // Active means an average excess of at least 2× the floor, outside the DC exclusion.
            bool active = k <= endK && _avg[k] >= 2f && !NearDc(k);
            if (active) { if (run < 0) run = k; last = k; gap = 0; continue; }
            if (run < 0) continue;
            if (++gap <= 2 && k <= endK) continue;    // tolerate 2 weak gap bins
            // A run ends at its last active bin; trailing gap bins are not included.
            int end = last;
            if (end - run + 1 >= minWidthBins)
            {
                float peak = 0;
                for (int q = run; q <= end; q++) peak = Math.Max(peak, _avg[q]);
                int longest = 0, cur = 0, holes = 0;
                for (int q = run; q <= end; q++)
                {
                    bool strong = _avg[q] >= 0.25f * peak;
                    // A single weak bin inside the core is bridged and counted once the next
                    // strong bin arrives.
                    if (strong) { cur += 1 + holes; holes = 0; longest = Math.Max(longest, cur); }
                    else if (cur > 0 && ++holes <= 1) continue;   // one tiny hole in the flat core
                    else { cur = 0; holes = 0; }
                }
                // At 5 Hz bins: width 12, flat core 9, pad 2 bins.
                if (longest >= minFlatBins)           // a flat core somewhere
                    Mark(run - pad, end + pad, until);
            }
            run = -1; gap = 0;
        }

        // 2. steady narrow lines: local peaks that are on at least 70 % of the time.
        const double MinSep = 150;
        int minSepBins = (int)Math.Ceiling(MinSep / _binHz);
        var cand = new List<int>();
        // Both ±2 neighbours must stay inside the checked range.
        for (int k = startK + 2; k <= endK - 2; k++)
        {
            if (_on[k] < 0.7f || NearDc(k)) continue;
            // Ties pass, so every bin of a flat plateau can become a candidate and count toward
            // three.
            if (_avg[k] < _avg[k - 1] || _avg[k] < _avg[k + 1]
                || _avg[k] < _avg[k - 2] || _avg[k] < _avg[k + 2]) continue;
            cand.Add(k);
        }
        // mark every cluster of three or more such peaks spanning no more than minSepBins
        for (int i = 0; i + 2 < cand.Count; i++)
            if (cand[i + 2] - cand[i] <= minSepBins)
            {
                int hi = i + 2;
                while (hi + 1 < cand.Count && cand[hi + 1] - cand[i] <= minSepBins) hi++;
                Mark(cand[i] - pad, cand[hi] + pad, until);
            }
    }

    private bool NearDc(int k) => ExcludeAroundZeroHz > 0
        && Math.Abs(_firstHz + k * _binHz) < ExcludeAroundZeroHz;

    private void Mark(int lo, int hi, double until)
    {
        lo = Math.Max(0, lo); hi = Math.Min(_bins - 1, hi);
        for (int k = lo; k <= hi; k++)
            if (_holdUntil[k] < until) _holdUntil[k] = until;
    }
}
