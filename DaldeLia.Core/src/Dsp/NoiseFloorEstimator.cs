using System.Buffers;

namespace DaldeLia.Core.Dsp;

/// <summary>
/// Per-bin noise floor. Every <see cref="Stride"/> bins a low percentile
/// (<see cref="Percentile"/>) of the surrounding ±<see cref="Half"/> bins is
/// taken and divided by −ln 0.7, which maps that percentile of exponential
/// noise to its mean. The centre values are linearly interpolated across the
/// bins between them and exponentially smoothed over updates.
/// </summary>
public sealed class NoiseFloorEstimator
{
    private const double Percentile = 0.3;
    private const int Half = 64;          // window 2·Half+1 bins
    private const int Stride = 16;
    private const double Alpha = 0.1;     // per update, scaled by UpdateEvery/FrameScale
    private readonly int _bins, _lo;
    private readonly double[] _centerDb;
    private int _frame;
    private bool _init;
    private readonly float[] _tmp = new float[Half * 2 + 1]; // per-centre window copy to partition, reused per cadence

    public float[] NoiseDb { get; }
    public float[] InvNoiseLin { get; }
    public bool Initialized => _init;

    /// <summary>Every Nth update; the floor is slow and the per-centre
    /// window copy/partition is its biggest cost.</summary>
    public int UpdateEvery { get; set; } = 2;

    /// <summary>Output rate for smoothing when the caller applies Alpha at a
    /// different cadence than the PSD stream.</summary>
    public int FrameScale { get; set; } = 1;

    /// <summary>Use the insertion-sorted sliding window cache instead of a
    /// quickselect per centre.</summary>
    public static bool Sliding { get; set; } = true;

    // Insertion-sorted window cache: successive centres share most of their bins
    // (stride 16, window 129), so removing the values leaving and inserting the values
    // entering keeps the window sorted; a value that cannot be found falls back to a rebuild.
    private readonly float[] _win = new float[Half * 2 + 1 + Stride];

    private void Insert(float v, ref int n)
    {
        var p = BinarySearch(v, n);
        if (p < 0) p = ~p;
        if (p < n) Array.Copy(_win, p, _win, p + 1, n - p);
        _win[p] = v; n++;
    }
    private bool Remove(float v, ref int n)
    {
        int p = BinarySearch(v, n);
        if (p < 0) return false;
        if (p < n - 1) Array.Copy(_win, p + 1, _win, p, n - 1 - p);
        n--;
        return true;
    }
    private int BinarySearch(float v, int n)
    {
        // NaN is never found, so Remove fails and forces a rebuild.
        if (float.IsNaN(v)) return ~0;
        int lo = 0, hi = n - 1;
        while (lo <= hi) { int m = (lo + hi) >> 1; float x = _win[m]; if (x < v) lo = m + 1; else if (x > v) hi = m - 1; else return m; }
        return ~lo;
    }

    public NoiseFloorEstimator(int bins, bool skipLowBins)
    {
        _bins = bins; _lo = skipLowBins ? 3 : 0;
        NoiseDb = new float[bins]; InvNoiseLin = new float[bins];
        // One centre per Stride bins, rounded up: 1000 bins → 63.
        _centerDb = new double[(bins + Stride - 1) / Stride];
    }

    /// <summary>Estimate from linear magnitudes or powers (monotone: same selection).
    /// Returns true once the publishable line exists (after the first update step).</summary>
    public bool Update(float[] lin)
    {
        int upd = Math.Max(1, UpdateEvery);
        // The first call always runs; after that only every upd-th call.
        if (_init && ++_frame % upd != 0) return false;
        // Alpha converted to the update spacing. With upd 2 and FrameScale 1: 1 − 0.9² = 0.19, the
        // same decay as 0.1 per frame.
        double a = _init ? 1 - Math.Pow(1 - Alpha, (double)upd / Math.Max(1, FrameScale)) : 1;
        // Evaluate the percentile once per stride group, then linearly interpolate
        // the per-bin floor — 1/16th the percentile selects.
        int nc = 0;
        int winCount = 0;
        int winLo = 0, winHi = -1;   // previous window bounds, which the new hop clips against
        for (int s = 0; s < _bins; s += Stride)
        {
            // Windows are clipped to [_lo, bins−1], so edge centres use fewer bins.
            int lo = Math.Max(_lo, s - Half), hi = Math.Min(_bins - 1, s + Half);
            int cnt = 0;
            if (Sliding)
            {
                // remove the bins leaving the window, insert the bins entering — only when
                // the new window overlaps the cached one contiguously, else rebuild
                bool reuse = winHi >= winLo && lo >= winLo && lo <= winHi + 1 && hi >= winHi;
                if (reuse)
                {
                    // Remove needs the exact cached value; if it is not found, the inserts are
                    // skipped and the window is rebuilt.
                    for (int k = winLo; k < lo && reuse; k++) reuse = Remove(lin[k], ref winCount);
                    for (int k = winHi + 1; k <= hi && reuse; k++) Insert(lin[k], ref winCount);
                }
                if (!reuse)
                {
                    winCount = 0;
                    for (int k = lo; k <= hi; k++) _win[winCount++] = lin[k];
                    Array.Sort(_win, 0, winCount);
                }
                winLo = lo; winHi = hi; cnt = winCount;
                // Percentile index: 129 bins → element 38 of the sorted window.
                double bottom = cnt > 0 ? _win[(int)(Percentile * (cnt - 1))] : 1e-20;
                _centerDb[nc++] = 10 * Math.Log10(bottom / -Math.Log(1 - Percentile) + 1e-20);
            }
            else
            {
                // quickselect on a copy of the centred window
                for (int k = lo; k <= hi; k++) _tmp[cnt++] = lin[k];
                double bottom = cnt > 0 ? Select(_tmp, cnt, (int)(Percentile * (cnt - 1))) : 1e-20;
                _centerDb[nc++] = 10 * Math.Log10(bottom / -Math.Log(1 - Percentile) + 1e-20);
            }
        }
        for (int c = 0; c < nc; c++)
        {
            int start = c * Stride, stop = start + Stride;
            double a0 = _centerDb[c];
            // The last centre holds flat to the final bin.
            double a1 = c + 1 < nc ? _centerDb[c + 1] : a0;
            for (int k = start; k < Math.Min(stop, _bins); k++)
            {
                // linear interpolation between centres, then exponential smoothing
                double frac = (k - start) / (double)Stride;
                float target = (float)(a0 + (a1 - a0) * frac);
                float v = _init ? (float)(NoiseDb[k] + a * (target - NoiseDb[k])) : target;
                // InvNoiseLin is 10^(−v/10), kept in step with NoiseDb.
                NoiseDb[k] = v; InvNoiseLin[k] = MathF.Exp(-v * (float)(Math.Log(10) / 10));
            }
        }
        _init = true;
        return true;
    }

    /// <summary>Shift the floor by a measured drop (main's noise-step detector);
    /// scaling the inverse line by 10^(-Δ/10) keeps them consistent.</summary>
    public void Shift(double deltaDb)
    {
        float lin = (float)Math.Pow(10, -deltaDb / 10);
        for (int k = 0; k < _bins; k++) { NoiseDb[k] += (float)deltaDb; InvNoiseLin[k] *= lin; }
    }

    /// <summary>Hoare quickselect, N floats: average O(N), all memory reads —
    /// a full sort is O(N log N).</summary>
    private static float Select(float[] a, int n, int k)
    {
        int lo = 0, hi = n - 1;
        while (lo < hi)
        {
            float pivot = a[(lo + hi) >> 1];
            int i = lo, j = hi;
            while (true)
            {
                while (a[i] < pivot) i++;
                while (a[j] > pivot) j--;
                if (i <= j) { (a[i], a[j]) = (a[j], a[i]); i++; j--; }
                if (i > j) break;
            }
            // When k lies between j and i, it equals the pivot.
            if (k <= j) hi = j; else if (k >= i) lo = i; else return a[k];
        }
        return a[k];
    }
}
