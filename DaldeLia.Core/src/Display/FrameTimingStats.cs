/*
 * Keeps the most recent frame intervals in a fixed-size ring and derives the percentiles and the
 * maximum from them. Total and Missed count every interval ever added. Tick turns timestamps into
 * intervals, and Add accepts intervals directly.
 */
namespace DaldeLia.Core.Display;

public sealed class FrameTimingStats
{
    public double NominalMs { get; set; } = 1000.0 / 60.0;

    private readonly double[] _ring;
    private int _n, _pos;
    public long Total { get; private set; }
    public long Missed { get; private set; }
    private double _lastMs = double.NaN;

    public FrameTimingStats(int capacity = 1200) { _ring = new double[capacity]; }

    public void Tick(double nowMs)
    {
        if (!double.IsNaN(_lastMs)) Add(nowMs - _lastMs);
        _lastMs = nowMs;
    }

    public void Add(double ms)
    {
        _ring[_pos] = ms;
        _pos = (_pos + 1) % _ring.Length;
        if (_n < _ring.Length) _n++;
        Total++;
        // At the default 60 Hz nominal period of 16.67 ms, any interval above 25 ms counts as
        // missed.
        if (ms > 1.5 * NominalMs) Missed++;
    }

    public void Reset() { _n = 0; _pos = 0; _lastMs = double.NaN; Total = 0; Missed = 0; }

    public double Percentile(double p)
    {
        if (_n == 0) return double.NaN;
        var a = new double[_n];
        Array.Copy(_ring, a, _n);
        Array.Sort(a);
        // Nearest rank on a sorted copy: with 5 samples, p = 0.95 gives round(3.8) = 4, which is
        // the largest value.
        return a[Math.Clamp((int)Math.Round(p * (_n - 1)), 0, _n - 1)];
    }

    public double Max
    {
        get
        {
            double m = double.NaN;
            for (int i = 0; i < _n; i++) if (double.IsNaN(m) || _ring[i] > m) m = _ring[i];
            return m;
        }
    }
}
