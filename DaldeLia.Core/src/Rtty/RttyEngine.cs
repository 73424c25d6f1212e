using System.Diagnostics;
using DaldeLia.Core.Dsp;

namespace DaldeLia.Core.Rtty;

/// <summary>Snapshot of one live tone for the UI.</summary>
public sealed record RttyChannelSnapshot(int Id, double FrequencyHz, double SnrDb,
    string Text, double GoodRatio, bool Inverted);

/// <summary>Where one tone's text is drawn.</summary>
public sealed record RttyTextPlacement(int Id, double FrequencyHz, double DisplayHz, double SnrDb,
    string Text, float Y, float Top, bool Inverted);

/// <summary>
/// The thing that finds RTTY. A raw-IQ ring buffer, an FFT for tone search,
/// any number of per-tone channels, and a call tracker per channel.
/// </summary>
public sealed class RttyEngine
{
    private const int RingLen = 65536;   // raw IQ, 11 s at 6 kHz
    private readonly float[] _re, _im;
    private readonly int _maxTaps;       // samples mirrored past the ring's end

    public double SampleRate { get; }
    public RttyOptions Options { get; }

    private long _written;
    public long Samples => _written;
    public double TimeSec => _written / SampleRate;
    public int ChannelCount => _channels.Count;
    public long ChannelsCreated { get; private set; }
    public long ChannelsDropped { get; private set; }

    // ----- spectrum tone search -----
    private readonly int _nfft, _hop;
    private readonly Fft _fft;
    private readonly double[] _win, _fr, _fi, _avg, _frameRe, _frameIm;
    private int _frameFill;
    private readonly double _binHz;
    private double _alpha;          // power-average constant for _avg
    private int _frames;
    private double _nextSearch;

    private readonly bool[] _allowed;   // per spectrum bin, CenterHz-aware

    private readonly Stopwatch _cpu = new();
    public RttyCallTrackerSet Calls { get; }   // all channels, the spot dedup
    public double CpuSec => _cpu.Elapsed.TotalSeconds;

    private readonly List<RttyChannel> _channels = new();
    /// <summary>Recently dropped tone frequencies that must not be recreated at once
    /// or every dead call becomes a fresh finding on the next search pass.</summary>
    private readonly List<(double Hz, double Until)> _cool = new();
    private int _nextId = 1;
    private readonly List<RttyChar> _tmp = new();
    private readonly List<RttyCallEvent> _events = new();
    private double _noiseBin = double.NaN;

    public RttyEngine(double sampleRate, RttyOptions? options = null)
    {
        SampleRate = sampleRate;
        Options = options ?? new RttyOptions();
        _maxTaps = 2048;

        _re = new float[RingLen + _maxTaps]; _im = new float[RingLen + _maxTaps];

        // FFT size: the largest power of two from 256 up with twice it still
        // within sampleRate / 12.
        int n = 256;
        while (n * 2 <= sampleRate / 12.0) n *= 2;
        // At 48 kHz, 4096 would exceed 4000, so n = 2048 with 23.4 Hz bins. At 6 kHz n stays 256,
        // again with 23.4 Hz bins.
        _nfft = n; _hop = n / 2; _fft = new Fft(n);
        _win = new double[n];
        for (int i = 0; i < n; i++) _win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n);
        _fr = new double[n]; _fi = new double[n]; _avg = new double[n];
        _frameRe = new double[n]; _frameIm = new double[n];
        _binHz = sampleRate / n;
        // This is the hop length in seconds, which gives about a one second time constant. At 48
        // kHz with a hop of 1024 it is 0.021, or about 47 frames of 21 ms.
        _alpha = Math.Min(1.0, _hop / (sampleRate * 1.0));
        _allowed = new bool[n]; Calls = new RttyCallTrackerSet(this);
        UpdateAllowed();
    }

    public double BinHz => _binHz;

    /// <summary>Whether the tone at offHz from centre sits on a locked frequency.
    /// Locking what we can already see being locked is not something we do; it
    /// would also hide our own lock and decode it. Tries the shared lock first and
    /// falls back to the host.</summary>
    private bool LockedOff(double offHz)
    {
        double c = Options.CenterHz;
        if (!double.IsFinite(c) || c <= 0) return false;
        double f = c + offHz;
        if (Sdr.DigitalModeLock.Contains(f)) return true;
        return Options.ExtraLock?.Invoke(f) ?? false;
    }

    /// <summary>
    /// _allowed is rebuilt only here. Call this again after CenterHz, CwRegion, UsableFraction or
    /// the lock set changes.
    /// </summary>
    public void UpdateAllowed()
    {
        double c = Options.CenterHz;
        double lim = Options.UsableFraction * SampleRate;
        for (int i = 0; i < _nfft; i++)
        {
            double off = (i - _nfft / 2) * _binHz;
            // Bins beyond UsableFraction of the sample rate, less a 200 Hz guard, are excluded. At
            // 48 kHz and 0.4 that leaves ±18,800 Hz.
            bool ok = Math.Abs(off) <= lim - 200.0;
            if (ok && double.IsFinite(c) && c > 0)
            {
                int cwr = Options.CwRegion;
                if (cwr >= 1 && cwr <= 3)
                    ok = !Sdr.BandPlan.IsInCwSegment(c + off, Options.CwRegion) || (c + off) > 30e6;
            }
            if (ok && double.IsFinite(c) && c > 0 && Sdr.DigitalModeLock.Contains(c + off)) ok = false;
            _allowed[i] = ok;
        }
    }

    public void Process(ReadOnlySpan<float> iq)
    {
        _cpu.Start();
        try
        {
            int n = iq.Length / 2;
            var iqs = System.Runtime.InteropServices.MemoryMarshal.CreateSpan(ref System.Runtime.InteropServices.MemoryMarshal.GetReference(iq), iq.Length);
            int done = 0;
            while (done < n)
            {
                int blk = Math.Min(n - done, 8192);
                for (int i = 0; i < blk; i++)
                {
                    float cr = iqs[2 * (done + i)], ci = iqs[2 * (done + i) + 1];
                    int slot = (int)(_written % RingLen);
                    _re[slot] = cr; _im[slot] = ci;
                    // The first _maxTaps slots are copied again past the ring's end, so a read of
                    // up to _maxTaps samples starting anywhere in the ring never has to wrap.
                    if (slot < _maxTaps) { _re[slot + RingLen] = cr; _im[slot + RingLen] = ci; }
                    _written++;

                    _frameRe[_frameFill] = cr; _frameIm[_frameFill] = ci;
                    if (++_frameFill == _nfft) Frame();
                }
                done += blk;
                long blockEnd = _written - 1;
                foreach (var ch in _channels)
                {
                    ch.Run(_re, _im, RingLen, blockEnd, SampleRate);   // once per channel, not per char
                    _tmp.Clear();
                    if (ch.Drain(_tmp) > 0) Calls.Feed(ch, _tmp);
                }
                if (TimeSec >= _nextSearch)
                {
                    _nextSearch = TimeSec + 0.5;
                    Search();
                }
            }
        }
        finally { _cpu.Stop(); }
    }

    private void Frame()
    {
        for (int i = 0; i < _nfft; i++) { _fr[i] = _frameRe[i] * _win[i]; _fi[i] = _frameIm[i] * _win[i]; }
        _fft.Transform(_fr, _fi);
        // The first eight frames take a plain running mean (weights 1, 1/2 … 1/8), so the zero
        // start does not hold the average down. After that the fixed constant applies.
        double a = _frames < 8 ? 1.0 / (_frames + 1) : _alpha;
        int half = _nfft / 2;
        for (int k = 0; k < _nfft; k++)
        {
            // The FFT leaves 0 Hz in bin 0 and negative offsets in the upper half. Rotating by
            // half puts offset (k - n/2) * BinHz at index k, the mapping that Hz() and
            // UpdateAllowed use.
            int kk = (k + half) % _nfft;          // report in frequency order, 0 at centre
            double p = _fr[kk] * _fr[kk] + _fi[kk] * _fi[kk];
            _avg[k] += a * (p - _avg[k]);
        }
        _frames++;
        // Frames overlap by half. The last n - hop samples move to the front, and the next frame
        // completes after hop new ones.
        Array.Copy(_frameRe, _hop, _frameRe, 0, _nfft - _hop);
        Array.Copy(_frameIm, _hop, _frameIm, 0, _nfft - _hop);
        _frameFill = _nfft - _hop;
    }

    private double Hz(double k) => (k - _nfft / 2) * _binHz;

    /// <summary>Where tones are. Every 500 ms.</summary>
    private void Search()
    {
        if (_frames < 6) return;
        double now = TimeSec;
        _cool.RemoveAll(c => c.Until < now);

        // Local noise: step a window of about 3 kHz across the allowed bins taking
        // the median, so narrow carriers do not pull the reference up.
        int win = Math.Max(64, (int)(3000 / _binHz));
        var localNoise = new double[_nfft];
        var buf = new List<double>(win);
        for (int c = 0; c < _nfft; c += win)
        {
            buf.Clear();
            for (int k = c; k < Math.Min(_nfft, c + win); k++) if (_allowed[k]) buf.Add(_avg[k]);
            double m = buf.Count >= 16 ? Median(buf) : double.NaN;
            for (int k = c; k < Math.Min(_nfft, c + win); k++) localNoise[k] = m;
        }

        // Whole-band reference over all allowed bins.
        var noise = new List<double>();
        for (int i = 0; i < _nfft; i++) if (_allowed[i]) noise.Add(_avg[i]);
        // This return, like the one for too few frames, also skips the drop pass, so channels stay
        // as they are until a search completes.
        if (noise.Count < 16) return;
        _noiseBin = Median(noise);

        for (int i = 0; i < _nfft; i++)
        {
            // !(x > 0) also catches the NaN from windows with under 16 allowed bins.
            if (!(localNoise[i] > 0)) localNoise[i] = _noiseBin;
            // No local floor may exceed four times the whole-band one.
            localNoise[i] = Math.Min(localNoise[i], 4 * _noiseBin);
        }
        double th = Math.Pow(10, Options.DetectDb / 10);

        // Peaks: a bin must clear its own noise by the configured margin and
        // dominate two neighbours either side.
        var peaks = new List<(int Bin, double Hz, double P)>();
        for (int i = 2; i < _nfft - 2; i++)
        {
            if (!_allowed[i]) continue;
            double p = _avg[i];
            if (p < th * localNoise[i]) continue;
            if (p < _avg[i - 1] || p < _avg[i + 1] || p < _avg[i - 2] || p < _avg[i + 2]) continue;
            // Parabolic on log power for the frequency between bins.
            double l1 = Math.Log(_avg[i - 1] + 1e-30), l2 = Math.Log(p + 1e-30), l3 = Math.Log(_avg[i + 1] + 1e-30);
            double den = l1 - 2 * l2 + l3;
            double d = den < 0 ? 0.5 * (l1 - l3) / den : 0;
            peaks.Add((i, Hz(i + Math.Clamp(d, -0.5, 0.5)), p));
        }

        // Pairs: 170 Hz apart and not one simply stronger than the other by 10 dB.
        var pairs = new List<(double Mid, double Snr)>();
        for (int a = 0; a < peaks.Count; a++)
            for (int b = a + 1; b < peaks.Count; b++)
            {
                double sep = peaks[b].Hz - peaks[a].Hz;
                // Peaks were added in rising bin order, so once one is more than 185 Hz away,
                // every later one is too.
                if (sep > 185) break;
                if (Math.Abs(sep - 170) > 15) continue;
                double ratio = peaks[a].P / peaks[b].P;
                if (ratio > 10 || ratio < 0.1) continue;
                int mid = (peaks[a].Bin + peaks[b].Bin) / 2;
                // The midpoint bin must sit at least 3 dB below the weaker tone, which rejects one
                // wide signal spanning both.
                if (_avg[mid] > 0.5 * Math.Min(peaks[a].P, peaks[b].P)) continue;  // must be a dip between them
                double ln = localNoise[mid];
                // SNR of the pair against the local floor at the midpoint, taken over 500 Hz.
                double snr = 10 * Math.Log10((peaks[a].P + peaks[b].P) * 1.5 / (ln * 500 / _binHz));
                pairs.Add((0.5 * (peaks[a].Hz + peaks[b].Hz), snr));
            }

        // The strongest pairs go first, so they claim followed channels and the MaxChannels slots
        // before weaker ones.
        foreach (var (mid, snr) in pairs.OrderByDescending(f => f.Snr))
        {
            // Follow: an existing channel this close is still there.
            var ch = _channels.FirstOrDefault(c => Math.Abs(c.FrequencyHz - mid) <= 40);
            if (ch != null) { ch.LastSeenSec = now; ch.SnrDb = snr; ch.Nudge(mid - ch.NominalHz); continue; }

            // Fresh: not near anything, not in cooldown, and there is room.
            if (_channels.Any(c => Math.Abs(c.FrequencyHz - mid) < 120)) continue;
            if (_cool.Any(c => Math.Abs(c.Hz - mid) < 60)) continue;
            if (_channels.Count >= Options.MaxChannels) continue;
            if (LockedOff(mid)) continue;

            var nch = new RttyChannel(_nextId++, SampleRate, mid, now) { SnrDb = snr };
            nch.Begin(_written);
            _channels.Add(nch); ChannelsCreated++;
            Calls.Open(nch);
        }

        // Drop: the first 12 s are grace. After that a channel goes when it framed
        // too few characters early on, has not been seen or decoded for 20 s, has
        // a poor good-character ratio with nothing good for 15 s, or sits on a
        // locked frequency.
        for (int i = _channels.Count - 1; i >= 0; i--)
        {
            var c = _channels[i];
            bool grace = now - c.CreatedSec < 12;
            // Because this is timed from creation only, the test applies just 12 to 14 s after
            // creation, about four 500 ms passes.
            bool dead = !grace && c.CharsOk < 6 && now - c.CreatedSec < 14;
            bool silent = now - c.LastSeenSec > 20 && now - c.LastGoodSec > 20;
            bool lost = !grace && c.GoodRatio < 0.35 && now - c.LastGoodSec > 15;
            // Re-checked here because the host can lock a mode while the channel
            // is under it.
            bool occupied = LockedOff(c.FrequencyHz);
            // Silent and occupied channels get no cooldown and may be created again on the next
            // search.
            if (dead || silent || lost || occupied)
            {
                _channels.RemoveAt(i); ChannelsDropped++;
                Calls.Close(c);
                // Dead or lost tones cool down for 30 s so the next search does
                // not recreate them at once.
                if (dead || lost)
                    _cool.Add((c.FrequencyHz, now + 30));
            }
        }
    }

    private static double Median(List<double> v)
    {
        // This sorts the caller's list in place and takes the upper middle for even counts.
        // Callers ensure at least 16 entries.
        v.Sort(); return v[v.Count / 2];
    }

    /// <summary>Current tones, for drawing. Cheap enough to call each render.</summary>
    public IReadOnlyList<RttyChannelSnapshot> Snapshot() => _channels
        .Select(c => new RttyChannelSnapshot(c.Id, c.FrequencyHz, c.SnrDb, Calls.TextOf(c.Id),
                                             c.GoodRatio, c.Inverted)).ToList();

    public int DrainEvents(List<RttyCallEvent> into)
    {
        int n = _events.Count;
        into.AddRange(_events); _events.Clear();
        return n;
    }

    internal void Emit(RttyCallEvent e)
    {
        _events.Add(e);
        if (_events.Count > 2000) _events.RemoveRange(0, 1000);
    }

    /// <summary>Bundle side: this station is already heard, do not spot it again.</summary>
    public void Forget(string call) => Calls.Forget(call);
}
