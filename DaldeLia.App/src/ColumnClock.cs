namespace DaldeLia.App;

/// <summary>
/// Maps waterfall columns to the source time they belong to and plays them back at the source's
/// own pace: the shown position is the (fractional) column whose time is "now" minus the transport
/// delay, so the waterfall scrolls smoothly between column arrivals.
/// </summary>
internal sealed class ColumnClock
{
    const int Cap = 4096;
    /// <summary>Arrival jitter this much behind the earliest arrivals is absorbed.</summary>
    const double BufferSec = 0.08;
    /// <summary>A jump of the transport delay larger than this restarts the clock.</summary>
    const double ResyncSec = 0.5;

    readonly long[] _idx = new long[Cap];
    readonly double[] _t = new double[Cap];
    int _n, _head;
    double _offset = double.NaN;

    /// <summary>The newest column index, −1 before any column.</summary>
    public long Newest { get; private set; } = -1;
    /// <summary>The source time shown (NaN before the first arrival).</summary>
    public double TimeSec { get; private set; } = double.NaN;
    public int Resyncs { get; private set; }
    /// <summary>Columns per source second.</summary>
    public double Rate { get; private set; }
    public double LatencySec { get; private set; }

    public void Reset()
    {
        _n = _head = 0;
        Newest = -1;
        _offset = TimeSec = double.NaN;
        Rate = LatencySec = 0;
    }

    public void AddColumn(long idx, double tSec)
    {
        if (_n > 0)
        {
            double last = _t[(_head - 1 + Cap) % Cap];
            if (tSec < last) tSec = last;   // source time never runs backwards
        }
        _idx[_head] = idx; _t[_head] = tSec;
        _head = (_head + 1) % Cap;
        if (_n < Cap) _n++;
        Newest = idx;
        int o = Oldest;
        if (_t[(_head - 1 + Cap) % Cap] > _t[o]) Rate = (idx - _idx[o]) / (_t[(_head - 1 + Cap) % Cap] - _t[o]);
    }

    int Oldest => (_head - _n + Cap) % Cap;

    /// <summary>A frame of source time <paramref name="frameT"/> arrived at wall time <paramref name="now"/>.</summary>
    public void OnArrival(double frameT, double now)
    {
        double off = now - frameT;
        if (double.IsNaN(_offset) || Math.Abs(off - _offset) > ResyncSec)
        {
            if (!double.IsNaN(_offset)) Resyncs++;
            _offset = off;
        }
        else if (off < _offset) _offset = off;          // an earlier arrival: less delay than thought
        else _offset += (off - _offset) * 0.002;        // creeps up when all arrivals come later
    }

    public void Advance(double now)
    {
        if (double.IsNaN(_offset)) return;
        TimeSec = now - _offset - BufferSec;
        LatencySec = _offset + BufferSec;
    }

    /// <summary>The column to show for <see cref="TimeSec"/>; <paramref name="underrun"/> when it is past the newest column.</summary>
    public double Position(ref bool underrun)
    {
        if (_n == 0 || double.IsNaN(TimeSec)) { underrun = true; return Newest; }
        int newest = (_head - 1 + Cap) % Cap, oldest = Oldest;
        if (TimeSec >= _t[newest]) { underrun |= TimeSec > _t[newest] + (Rate > 0 ? 1 / Rate : 0); return _idx[newest]; }
        if (TimeSec <= _t[oldest]) return _idx[oldest];
        // Binary search over the ring, in order from oldest (0) to newest (_n − 1).
        int lo = 0, hi = _n - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (_t[(oldest + mid) % Cap] <= TimeSec) lo = mid; else hi = mid;
        }
        int a = (oldest + lo) % Cap, b = (oldest + hi) % Cap;
        double span = _t[b] - _t[a];
        double frac = span > 0 ? (TimeSec - _t[a]) / span : 0;
        return _idx[a] + frac * (_idx[b] - _idx[a]);
    }
}
