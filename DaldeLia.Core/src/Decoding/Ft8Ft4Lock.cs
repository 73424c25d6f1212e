using DaldeLia.Core.Dsp;

namespace DaldeLia.Core.Decoding;

/// <summary>
/// Recognises FT8/FT4 signals in the keying history around a would-be CW channel and locks the
/// region of their group against new CW channels. An FSK line never stops: its summed level
/// stays up frame after frame while the strongest bin hops between tones (FT8: 8 tones at
/// 6.25 Hz, 50 Hz wide; FT4: 4 tones at 20.8 Hz, 83 Hz wide). A CW line keys on and off and
/// stays in one bin.
/// </summary>
public sealed class Ft8Ft4Lock
{
    /// <summary>A locked region: centre offset and width in Hz.</summary>
    public sealed record Group(double OffsetHz, double WidthHz)
    {
        public double LastSec { get; set; }
    }

    public static double HoldSec { get; set; } = 60;
    public static double GroupWidthHz { get; set; } = 400;
    public static double MinCorr { get; set; } = 0.6;

    private readonly List<Group> _groups = new();
    private readonly List<(double Hz, double Corr, string Call, double Sec)> _history = new();
    private float[] _buf = new float[4096];

    public IReadOnlyList<Group> Active => _groups;

    /// <summary>Detections so far (offset, score, mode name, signal time), oldest first.</summary>
    public (double Hz, double Corr, string Call, double Sec)[] History() => _history.ToArray();

    public bool IsLocked(double offsetHz, double tSec)
    {
        foreach (var g in _groups)
            if (tSec - g.LastSec <= HoldSec && Math.Abs(offsetHz - g.OffsetHz) <= g.WidthHz / 2) return true;
        return false;
    }

    public void Expire(double tSec) => _groups.RemoveAll(g => tSec - g.LastSec > HoldSec);

    public void Clear() => _groups.Clear();

    /// <summary>True when hz is locked or carries an FT8/FT4 signal, which then locks (or widens)
    /// its group region.</summary>
    public bool TryReject(PeakDetector peaks, double hz, double tSec)
    {
        if (IsLocked(hz, tSec)) return true;
        int need = (int)(peaks.KeyFrames * (2 * 50.0 / peaks.BinHz + 3));
        if (_buf.Length < need) _buf = new float[need];
        if (!peaks.CopyKeyNeighborhood(hz, 50, _buf, out int nb, out int nf, out _, out double binHz) || nb < 3)
            return false;
        var (corr, width) = Score(_buf, nb, nf, binHz, peaks.FramesPerSecond);
        if (corr < MinCorr) return false;
        string mode = width > 60 ? "FT4" : "FT8";
        if (_history.Count >= 200) _history.RemoveAt(0);
        _history.Add((hz, corr, mode, tSec));
        foreach (var g in _groups)
            if (Math.Abs(hz - g.OffsetHz) <= g.WidthHz)
            {
                // A new member widens the region to cover both; its centre moves to the middle.
                double lo = Math.Min(g.OffsetHz - g.WidthHz / 2, hz - GroupWidthHz / 2);
                double hi = Math.Max(g.OffsetHz + g.WidthHz / 2, hz + GroupWidthHz / 2);
                _groups[_groups.IndexOf(g)] = new Group((lo + hi) / 2, hi - lo) { LastSec = tSec };
                return true;
            }
        _groups.Add(new Group(hz, GroupWidthHz) { LastSec = tSec });
        return true;
    }

    /// <summary>Score 0…1 for an FSK line: the share of frames with the band's summed level
    /// up, times the share of those frames whose strongest bin moved by at least one tone
    /// step. Also returns the spread of the strongest bin in Hz.</summary>
    private static (double Corr, double Width) Score(float[] d, int nb, int nf, double binHz, double fps)
    {
        var sum = new double[nf];
        var arg = new int[nf];
        double max = 0;
        for (int f = 0; f < nf; f++)
        {
            double s = 0, best = -1;
            for (int b = 0; b < nb; b++)
            {
                double v = d[f * nb + b];
                s += v;
                if (v > best) { best = v; arg[f] = b; }
            }
            sum[f] = s;
            max = Math.Max(max, s);
        }
        if (max <= 0) return (0, 0);
        int up = 0, hops = 0, lo = nb, hi = -1;
        int step = Math.Max(1, (int)Math.Round(6.25 / binHz));
        for (int f = 0; f < nf; f++)
        {
            if (sum[f] < 0.25 * max) continue;
            up++;
            lo = Math.Min(lo, arg[f]); hi = Math.Max(hi, arg[f]);
            if (f > 0 && sum[f - 1] >= 0.25 * max && Math.Abs(arg[f] - arg[f - 1]) >= step) hops++;
        }
        double width = (hi - lo) * binHz;
        // A line that keys (CW) or never leaves its bin scores near zero. FT8 changes tone on 7 of
        // 8 symbols of 160 ms; half that hop rate already counts as full.
        if (up < nf * 0.9 || width < 2 * 6.25) return (0, width);
        double expect = 0.875 / Math.Max(1.0, 0.16 * fps);
        return ((double)up / nf * Math.Min(1.0, hops / (double)up / (0.5 * expect)), width);
    }
}
