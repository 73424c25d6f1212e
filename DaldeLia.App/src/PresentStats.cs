using System.Globalization;
using System.Text;

namespace DaldeLia.App;

/// <summary>
/// Statistics of the waterfall presenter, taken by the diagnostics logger: present intervals
/// (late ones against the refresh period), underruns, breaks, column arrivals and the clock's
/// resyncs, rate and latency. Written by the presenter thread, taken by the UI thread.
/// </summary>
public sealed class PresentStats
{
    const int MaxStamps = 240;
    readonly object _lock = new();
    long _n, _late, _under, _breaks, _arrivals, _cols;
    double _sum, _max, _last = double.NaN;
    readonly List<double> _stamps = new(), _arr = new();

    public string Mode { get; set; } = "ui";
    public double RefreshMs { get; set; } = 1000.0 / 60;
    public int Resyncs { get; set; }
    public double Rate { get; set; }
    public double LatencyMs { get; set; }

    /// <summary>Columns arrived at <paramref name="ms"/>.</summary>
    public void AddArrival(double ms, int cols)
    {
        lock (_lock)
        {
            _arrivals++; _cols += cols;
            if (_arr.Count < MaxStamps) { _arr.Add(ms); _arr.Add(cols); }
        }
    }

    /// <summary>A gap (minimised): the next present starts a new interval.</summary>
    public void Break() { lock (_lock) { _breaks++; _last = double.NaN; } }

    public void AddUnderrun() { lock (_lock) _under++; }

    /// <summary>A frame was presented at <paramref name="ms"/>.</summary>
    public void AddPresent(double ms)
    {
        lock (_lock)
        {
            if (!double.IsNaN(_last))
            {
                double d = ms - _last;
                _n++; _sum += d;
                if (d > _max) _max = d;
                if (d > 1.5 * RefreshMs) _late++;
            }
            _last = ms;
            if (_stamps.Count < MaxStamps) _stamps.Add(ms);
        }
    }

    /// <summary>" pr_mode=… pr=n/avg/max pr_late=… pr_under=… pr_brk=… pr_arr=n/cols pr_rs=… pr_rate=… pr_lat=…", then reset.</summary>
    public string TakeFormatted()
    {
        lock (_lock)
        {
            string s = string.Format(CultureInfo.InvariantCulture,
                " pr_mode={0} pr={1}/{2:F1}/{3:F1} pr_late={4} pr_under={5} pr_brk={6} pr_arr={7}/{8} pr_rs={9} pr_rate={10:F1} pr_lat={11:F0} pr_ref={12:F2}",
                Mode, _n, _n > 0 ? _sum / _n : 0, _max, _late, _under, _breaks, _arrivals, _cols, Resyncs, Rate, LatencyMs, RefreshMs);
            _n = _late = _under = _breaks = _arrivals = _cols = 0;
            _sum = _max = 0;
            return s;
        }
    }

    /// <summary>The present times since the last take ("present ms…"), or null when none.</summary>
    public string? TakeStampsLine() => Take(_stamps, "present", 1);

    /// <summary>The arrivals since the last take ("arrivals ms:cols…"), or null when none.</summary>
    public string? TakeArrivalsLine() => Take(_arr, "arrivals", 2);

    string? Take(List<double> list, string name, int stride)
    {
        lock (_lock)
        {
            if (list.Count == 0) return null;
            var sb = new StringBuilder(name);
            for (int i = 0; i + stride - 1 < list.Count; i += stride)
            {
                sb.Append(' ').Append(list[i].ToString("F1", CultureInfo.InvariantCulture));
                if (stride == 2) sb.Append(':').Append(((int)list[i + 1]).ToString(CultureInfo.InvariantCulture));
            }
            list.Clear();
            return sb.ToString();
        }
    }
}
