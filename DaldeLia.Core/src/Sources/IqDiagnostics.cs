using System.Globalization;

namespace DaldeLia.Core.Sources;

/// <summary>
/// Result of the I/Q sanity check on the line input. A Softrock input that carries the
/// same audio in both channels is no real I/Q — without a warning it decodes image signals.
/// </summary>
public readonly record struct IqCheckResult(
    IqVerdict Verdict,
    double Correlation,
    double PowerRatioDb,
    double LevelDbfs,
    double EstGainDb,
    double EstPhaseDeg,
    long Frames)
{
    /// <summary>Human-readable warning, or null.</summary>
    public string? Warning => Verdict switch
    {
        IqVerdict.SameSignal =>
            "Softrock: no real I/Q – left and right channels are almost the same (correlation " +
            Correlation.ToString("0.00", CultureInfo.GetCultureInfo("en-US")) +
            "). Probably a mono microphone input (Windows duplicates the channel). " +
            "Decoding would be wrong (image signals).",
        IqVerdict.OneChannelSilent =>
            $"Softrock: no real I/Q – one channel is almost mute ({PowerRatioDb:+0;−0} dB difference). " +
            "Check the mono input or the plug/cable.",
        IqVerdict.NoSignal =>
            $"Softrock: no signal at the input ({LevelDbfs:0} dBFS) – check the device, the Windows level, and the cable.",
        _ => null,
    };

    /// <summary>
    /// Gain/phase estimate plausible → usable as the <see cref="SoftrockIqOptions"/> default.
    /// Beyond the limits the value is most likely wrong.
    /// </summary>
    public bool EstimatePlausible =>
        Verdict == IqVerdict.Ok &&
        Math.Abs(EstGainDb) <= SoftrockIqOptions.GainLimitDb &&
        Math.Abs(EstPhaseDeg) <= SoftrockIqOptions.PhaseLimitDeg;
}

/// <summary>Correlation and level estimate of an I/Q stream over a window.</summary>
public sealed class IqChannelCheck
{
    /// <summary>
    /// Evaluate tests these thresholds in order: no signal, then one channel silent, then same
    /// signal.
    /// </summary>
    public const double SameCorrelation = 0.95;   // |r| above → same signal in both channels
    public const double SilentRatioDb = 30.0;     // power difference I/Q
    public const double NoSignalDbfs = -100.0;    // below → no signal
    public const int EstimateWindows = 4;         // windows for the gain/phase estimate

    private readonly int _window;
    private double _ii, _qq, _iq;
    private int _n;
    private long _frames;

    // Ring for gain/phase estimation over the last few windows (a single window is noisy).
    private readonly (double Ii, double Qq, double Iq)[] _hist = new (double, double, double)[EstimateWindows];
    private int _histN, _histW;

    /// <summary>Fires every time a window is complete.</summary>
    public event Action<IqCheckResult>? Completed;

    public IqChannelCheck(int windowFrames)
    {
        // Windows are at least 256 frames long.
        _window = Math.Max(256, windowFrames);
    }

    public void Add(float i, float q)
    {
        // Sums are accumulated in double, so long windows do not lose precision.
        _ii += (double)i * i;
        _qq += (double)q * q;
        _iq += (double)i * q;
        _frames++;

        if (++_n >= _window)
            Finish();
    }

    /// <summary>Gain/phase estimation and verdict from accumulated energies.</summary>
    public static IqCheckResult Evaluate(double ii, double qq, double iq, int n, long frames = 0L)
    {
        // Max(1, n) avoids a division by zero for an empty window.
        double pi = ii / Math.Max(1, n), pq = qq / Math.Max(1, n);
        // The doubling makes a full-scale sine (power 0.5) read 0 dBFS. For example, pi = pq = 0.5
        // gives 10·log10(1) = 0.
        double levelDbfs = 10.0 * Math.Log10(Math.Max(1e-30, (pi + pq) / 2.0) * 2.0);
        // A positive value means Q is stronger. For example, pq = 2·pi gives +3.01 dB. The 1e-30
        // floor keeps the log finite for a silent channel.
        double ratioDb = 10.0 * Math.Log10(Math.Max(1e-30, pq) / Math.Max(1e-30, pi));
        double denom = Math.Sqrt(Math.Max(1e-60, ii * qq));
        // Rounding can push r slightly outside ±1, which would make Asin return NaN.
        double r = Math.Clamp(iq / denom, -1.0, 1.0);

        IqVerdict verdict = levelDbfs < NoSignalDbfs ? IqVerdict.NoSignal
                    : Math.Abs(ratioDb) > SilentRatioDb ? IqVerdict.OneChannelSilent
                    : Math.Abs(r) > SameCorrelation ? IqVerdict.SameSignal : IqVerdict.Ok;

        // Orthogonal I/Q gives r = 0. For example, r = 0.1736 gives about 10°.
        double phaseDeg = Math.Asin(r) * 180.0 / Math.PI;
        return new IqCheckResult(verdict, r, ratioDb, levelDbfs, ratioDb, phaseDeg, frames);
    }

    private void Finish()
    {
        double ii = _ii, qq = _qq, iq = _iq;
        int n = _n;
        long frames = _frames;
        IqCheckResult single = Evaluate(ii, qq, iq, n, frames);

        // The ring holds the last EstimateWindows windows, and _histN stops growing at 4.
        _hist[_histW] = (ii, qq, iq);
        _histW = (_histW + 1) % EstimateWindows;
        if (_histN < EstimateWindows) _histN++;

        double si = 0, sq = 0, sx = 0;
        for (int i = 0; i < _histN; i++)
        {
            si += _hist[i].Ii;
            sq += _hist[i].Qq;
            sx += _hist[i].Iq;
        }
        // _n · _histN is valid because every window ends at exactly _window frames.
        IqCheckResult agg = Evaluate(si, sq, sx, _n * _histN); // frames=0: last window keeps the count
        var result = single with { EstGainDb = agg.EstGainDb, EstPhaseDeg = agg.EstPhaseDeg };

        // Only the window sums are reset. _frames keeps the running total.
        _ii = _qq = _iq = 0;
        _n = 0;
        // Last is updated before handlers run, so they see the same result.
        Last = result;
        Completed?.Invoke(result);
    }

    public IqCheckResult? Last { get; private set; }
}
