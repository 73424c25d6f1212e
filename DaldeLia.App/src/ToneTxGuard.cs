using DaldeLia.Core.Dsp;

namespace DaldeLia.App;

/// <summary>
/// Finds our own transmission in the monitor's input, so the tone monitor can mute it: the
/// impulse blanker's TX detector labels each I/Q pair (after its analysis delay); the guard keeps
/// the TX pair ranges and answers whether a block of pairs overlaps one.
/// </summary>
internal sealed class ToneTxGuard
{
    readonly double _rate;
    readonly bool _complex;
    ImpulseBlanker _det;
    long _fed;              // pairs fed
    long _base;             // pair index of the current detector's first output
    long _txFrom = -1;      // start of an open TX range
    readonly List<(long A, long B)> _txRanges = new();
    readonly float[] _hist; // the last Delay pairs (I, Q), to prime a fresh detector
    bool _relearn, _pendingSig;
    long _relBase, _forcedBase;

    public ToneTxGuard(double rate, bool complex)
    {
        _rate = rate; _complex = complex;
        _det = NewDetector();
        _hist = new float[Math.Max(1, _det.Delay) * 2];
    }

    ImpulseBlanker NewDetector() => new(_rate, _complex) { Enabled = false, TxDetection = true };

    public bool Enabled { get; set; } = true;
    /// <summary>Audio frequency of our own signal (kept for the diagnosis).</summary>
    public double TxHz { private get; set; } = double.NaN;
    /// <summary>Pairs whose TX state is known.</summary>
    public long Analyzed => Math.Max(0, _fed - _det.Delay);
    public long TxWindows { get; private set; }
    public long SigWindows { get; private set; }
    public long Releases => _relBase + _det.TxCalmReleases;
    public long ForcedReleases => _forcedBase + _det.TxMaxReleases;
    public long Relearns { get; private set; }

    /// <summary>The level reference is learnt anew (after a gain change) at the next block.</summary>
    public void RequestRelearn() => _relearn = true;

    /// <summary>Feeds <paramref name="count"/> floats (I/Q interleaved for complex input).</summary>
    public void Feed(float[] blk, int count)
    {
        if (_relearn) Relearn();
        int step = _complex ? 2 : 1;
        for (int i = 0; i + step - 1 < count; i += step)
        {
            float re = blk[i], im = _complex ? blk[i + 1] : 0f;
            int h = (int)(_fed % (_hist.Length / 2)) * 2;
            _hist[h] = re; _hist[h + 1] = im;
            _det.Process(ref re, ref im);
            _fed++;
            // The detector's output lags its input by Delay pairs; its first outputs are priming.
            long rel = _fed - _base - 1 - _det.Delay;
            if (rel >= 0) Label(_base + rel, _det.LastTx, _det.LastPending);
        }
        // Ranges older than a few seconds are no longer asked for.
        long keep = Analyzed - (long)(_rate * 5);
        _txRanges.RemoveAll(r => r.B < keep);
    }

    void Label(long p, bool tx, bool pending)
    {
        if (tx && _txFrom < 0) { _txFrom = p; TxWindows++; }
        else if (!tx && _txFrom >= 0) { _txRanges.Add((_txFrom, p - 1)); _txFrom = -1; }
        if (pending && !_pendingSig) SigWindows++;
        _pendingSig = pending;
    }

    void Relearn()
    {
        _relearn = false;
        Relearns++;
        _relBase += _det.TxCalmReleases;
        _forcedBase += _det.TxMaxReleases;
        _det = NewDetector();
        // The new detector is primed with the last Delay pairs, so its outputs continue where the
        // old one's stopped.
        int n = (int)Math.Min(_fed, _hist.Length / 2);
        _base = _fed - n;
        for (long k = _base; k < _fed; k++)
        {
            int h = (int)(k % (_hist.Length / 2)) * 2;
            float re = _hist[h], im = _hist[h + 1];
            _det.Process(ref re, ref im);
        }
    }

    /// <summary>Whether any pair in [p0, p1) was sent by us.</summary>
    public bool IsTx(long p0, long p1)
    {
        if (_txFrom >= 0 && p1 > _txFrom) return true;
        foreach (var (a, b) in _txRanges)
            if (a < p1 && b >= p0) return true;
        return false;
    }
}
