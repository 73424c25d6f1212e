using System.Text;
using DaldeLia.Core.Decoding.Viterbi;
using DaldeLia.Core.Dsp;

namespace DaldeLia.Core.Decoding;

/// <summary>
/// One CW channel: mixes the input down to baseband at the channel frequency, decimates to a
/// tick rate of about 500 Hz, band-limits with a 4th-order Butterworth (±<see cref="FilterCutoffHz"/>),
/// takes the envelope, measures the noise in key-up pauses (<see cref="QuietNoiseFloor"/>) and
/// keys with hysteresis between noise and mark level. Marks, spaces, idle time and per-tick
/// levels drive the timing decoder (<see cref="MorseTiming"/> or <see cref="ViterbiTiming"/>),
/// whose words form the channel text.
/// </summary>
public sealed class ChannelDecoder : IChannelDecoder
{
    /// <summary>The decoder kind new channels get (the operator's choice).</summary>
    public static CwDecoderKind DecoderKind { get; set; } = CwDecoderKind.Viterbi;
    /// <summary>Notch out direct neighbours (within the engine's neighbour distance) before the
    /// channel filter.</summary>
    public static bool NeighbourCancel { get; set; } = true;

    public const double TickRateHz = 500;
    public const int BoxLen = 3;
    /// <summary>The noise floor sees a 50 ms average every 2nd tick (4 ms), so its pause samples
    /// are not all taken from the same noise peak.</summary>
    public const int NoiseBoxLen = 25, ObsTicks = 2;
    private const int WarmTicks = 40;
    private const double OnRatio = 2.2, OffRatio = 1.7, SquelchRatio = 2.0;
    private const int MaxText = 4000;

    private readonly double _fs;
    private readonly int _factor;
    private readonly double _tickMs;
    private readonly TriangleDecimator _dec;
    private readonly Biquad[] _lpRe, _lpIm;
    private double _oc = 1, _os, _rc = 1, _rs;
    private bool _blankTick;

    private readonly double[] _box = new double[BoxLen], _nbox = new double[NoiseBoxLen];
    private int _boxPos, _nboxPos;
    private double _boxSum, _nboxSum;
    private QuietNoiseFloor _nf;
    private double _sig;
    private bool _keyDown;
    private long _tick, _runTicks, _lastMarkEnd = -1, _liveTicks;
    private double _runLevel;
    private bool _anyMark, _obsKey;
    private int _jumps, _staleTicks;

    private double[] _nbHz = Array.Empty<double>();
    private double[] _nbRe = Array.Empty<double>(), _nbIm = Array.Empty<double>();
    private double[] _nbRotRe = Array.Empty<double>(), _nbRotIm = Array.Empty<double>();
    private const double NeighbourBandHz = 8;

    private IMorseTiming _t;
    private ViterbiTiming? _shadow;
    private bool _noShadow;

    private readonly object _textLock = new();
    private readonly StringBuilder _text = new();
    private string? _textCache;
    private long _total;
    /// <summary>Tick and total after each write, for a correction to find where its span began.</summary>
    private readonly Queue<(long Tick, long Total)> _writes = new();
    private long _writesFloor;
    private StringBuilder? _capture;
    private bool _suppress;
    private long _replayLeft;
    private long _lastCallTick = long.MinValue / 2;
    private IReadOnlyDictionary<string, double>? _callQ;
    private bool _needsReprime;

    /// <summary>A channel of the current <see cref="DecoderKind"/>.</summary>
    public ChannelDecoder(int id, double sampleRate, double frequencyHz, bool wideband)
        : this(id, sampleRate, frequencyHz, wideband, DecoderKind) { }

    /// <param name="frequencyHz">Audio frequency (real input) or signed offset from the I/Q centre
    /// (<paramref name="wideband"/>); both are mixed down the same way.</param>
    public ChannelDecoder(int id, double sampleRate, double frequencyHz, bool wideband, CwDecoderKind kind)
    {
        Id = id;
        _fs = sampleRate;
        _factor = Math.Max(1, (int)Math.Round(sampleRate / TickRateHz));
        _tickMs = 1000.0 * _factor / sampleRate;
        _dec = new TriangleDecimator(_factor);
        _lpRe = Biquad.ButterworthLowpass(4, FilterCutoffHz, sampleRate / _factor);
        _lpIm = Biquad.ButterworthLowpass(4, FilterCutoffHz, sampleRate / _factor);
        _nf = new QuietNoiseFloor(_tickMs * ObsTicks);
        SetFrequency(frequencyHz);
        _t = NewTiming(kind);
        if (kind == CwDecoderKind.Classic) _shadow = (ViterbiTiming)NewTiming(CwDecoderKind.Viterbi);
    }

    public int Id { get; }
    public string Mode => "CW";
    public double FrequencyHz { get; private set; }
    public double FilterCutoffHz => 50.0;
    public CwDecoderKind Kind => _t is ViterbiTiming ? CwDecoderKind.Viterbi : CwDecoderKind.Classic;
    public CallCombiner? Combiner { get; set; }
    public int NeighbourCount { get; private set; }
    /// <summary>A line within 250 Hz: the noise floor then rejects pause samples far above it.</summary>
    public bool NearCarrier { get => _nf.Robust; set => _nf.Robust = value; }
    public bool Visible { get; set; }
    public bool CarrierPresent { get; set; }
    public bool Corrected { get; private set; }

    /// <summary>Stops (and drops) the Viterbi decoder that runs beside a Classic one, so a switch
    /// back to Viterbi needs no new calibration.</summary>
    public bool NoViterbiShadow
    {
        get => _noShadow;
        set { _noShadow = value; if (value) _shadow = null; }
    }

    public event Action<string, double, bool>? WordEvaluated;

    private IMorseTiming NewTiming(CwDecoderKind kind)
    {
        IMorseTiming? t = null;
        // Only the current main decoder writes text and reports words; a shadow stays silent.
        Action<string> output = s => { if (ReferenceEquals(t, _t)) OnOutput(s); };
        t = kind == CwDecoderKind.Classic ? new MorseTiming(output) : new ViterbiTiming(output);
        t.WordEvaluated += (w, sc, ok) => { if (ReferenceEquals(t, _t)) WordEvaluated?.Invoke(w, sc, ok); };
        if (_t is not null) t.WordThreshold = _t.WordThreshold;
        return t;
    }

    public void SwitchKind(CwDecoderKind kind)
    {
        if (kind == Kind) return;
        if (kind == CwDecoderKind.Viterbi)
        {
            _t.Interrupt();
            // The shadow's open words repeat what Classic wrote; they are flushed while it is
            // still silent, its timing model stays.
            _shadow?.Interrupt();
            var v = _shadow ?? (ViterbiTiming)NewTiming(kind);
            v.WordThreshold = _t.WordThreshold;
            _shadow = null;
            _t = v;
        }
        else
        {
            var old = _t as ViterbiTiming;
            old?.Interrupt();
            _t = NewTiming(kind);
            _shadow = _noShadow ? null : old;
        }
    }

    public void SetFrequency(double hz)
    {
        FrequencyHz = hz;
        double w = 2 * Math.PI * hz / _fs;
        _rc = Math.Cos(w); _rs = Math.Sin(w);
    }

    public double Speed => _t is ViterbiTiming v && !double.IsNaN(v.DisplayWpm) ? v.DisplayWpm : _t.Wpm;
    public bool SpeedPlausible => _t.Calibrated && Speed is >= 8 and <= 60;
    public double SignalLevel => _sig;
    private double Noise => _nf.HasEstimate && _nf.Mean > 0 ? _nf.Mean : double.NaN;
    /// <summary>Mark power over noise power in the channel bandwidth: the noise envelope's mean is
    /// 1.2533 σ (Rayleigh, σ per component, noise power 2σ²) and a tone of envelope A has power
    /// A², so SNR = A² / 2σ².</summary>
    public double SnrDb => _sig > 0 && Noise > 0 ? 20 * Math.Log10(_sig * 1.2533 / Noise) - 3.01 : double.NaN;
    /// <summary>SNR referred to 500 Hz, as the spectrum and spots report it.</summary>
    public double DisplaySnrDb => SnrDb - 10 * Math.Log10(500 / (2.05 * FilterCutoffHz));
    public bool KeyDown => _keyDown;
    public long TicksSinceLastMark => _keyDown ? 0 : (long)((_tick - _lastMarkEnd) * _tickMs);
    public double Confidence => _t.Confidence;
    public int MarksSeen => _t.MarksSeen;
    public double WordConfidence => _t.WordConfidence;
    public double ValidCharFraction => _t.ValidCharFraction;
    public int AcceptedChars => _t.AcceptedChars;
    public double WordThreshold { get => _t.WordThreshold; set { _t.WordThreshold = value; if (_shadow != null) _shadow.WordThreshold = value; } }
    public string PendingWord => _t.PendingWord;
    public double[]? LastWordCharQ => _t.LastWordCharQ;
    public IReadOnlyDictionary<string, double>? CallQuality => _callQ;
    public bool NeedsReprime => _needsReprime;
    public bool InCallMode => (_tick - _lastCallTick) * _tickMs < 15000;
    public bool MeasureFresh => _liveTicks * _tickMs >= 1000;

    public (string Text, long Total) TextWithTotal
    {
        get { lock (_textLock) return (_textCache ??= _text.ToString(), _total); }
    }

    public long TextTotal { get { lock (_textLock) return _total; } }

    public void SetNeighbours(IReadOnlyList<double> offsetsHz)
    {
        NeighbourCount = offsetsHz.Count;
        if (!NeighbourCancel || offsetsHz.Count == 0) { _nbHz = Array.Empty<double>(); return; }
        bool same = offsetsHz.Count == _nbHz.Length;
        for (int i = 0; same && i < _nbHz.Length; i++) same = Math.Abs(offsetsHz[i] - _nbHz[i]) < 2;
        if (same) return;
        int n = offsetsHz.Count;
        var re = new double[n]; var im = new double[n];
        var rr = new double[n]; var ri = new double[n];
        double r = Math.Exp(-Math.PI * NeighbourBandHz * _tickMs / 1000);
        for (int i = 0; i < n; i++)
        {
            double w = 2 * Math.PI * offsetsHz[i] * _tickMs / 1000;
            rr[i] = r * Math.Cos(w); ri[i] = r * Math.Sin(w);
        }
        _nbHz = offsetsHz.ToArray(); _nbRe = re; _nbIm = im; _nbRotRe = rr; _nbRotIm = ri;
    }

    public void Prime(ReadOnlySpan<float> histRe, ReadOnlySpan<float> histIm) => Replay(histRe.ToArray(), histIm.ToArray());

    public void Reprime(ReadOnlySpan<float> histRe, ReadOnlySpan<float> histIm) => Reprime(histRe, histIm, false);

    /// <summary>Throws away the level and timing adaptation and replays the history.
    /// With <paramref name="correct"/> the span is re-decoded: the replay's text replaces what was
    /// written since the span began (the total grows by its length), and words still open at its
    /// end follow live. Otherwise the old decoder's open words are written out first, the replay only
    /// re-adapts, and what it leaves open is dropped so no word is written twice.</summary>
    public void Reprime(ReadOnlySpan<float> histRe, ReadOnlySpan<float> histIm, bool correct)
    {
        if (!correct) { _t.Interrupt(); _shadow?.Interrupt(); }
        var kind = Kind;
        _t = NewTiming(kind);
        _shadow = kind == CwDecoderKind.Classic && !_noShadow ? (ViterbiTiming)NewTiming(CwDecoderKind.Viterbi) : null;
        _nf = new QuietNoiseFloor(_tickMs * ObsTicks) { Robust = _nf.Robust };
        _sig = 0; _keyDown = false; _runTicks = 0; _anyMark = false; _jumps = 0;
        _needsReprime = false;
        long spanStart = _tick - histRe.Length / _factor;
        if (correct) _capture = new StringBuilder();
        else _suppress = true;
        try
        {
            Replay(histRe.ToArray(), histIm.ToArray());
            if (!correct) { _t.Interrupt(); _shadow?.Interrupt(); _keyDown = false; _anyMark = false; }
        }
        finally { _suppress = false; }
        if (_capture is { } cap)
        {
            _capture = null;
            Corrected = true;
            lock (_textLock)
            {
                // Text written before the span began stays: the last write at or before its start.
                long keep = _writesFloor;
                foreach (var (tick, total) in _writes) if (tick <= spanStart) keep = total;
                int from = (int)Math.Max(0, keep - (_total - _text.Length));
                _text.Remove(from, _text.Length - from).Append(cap);
                _total += cap.Length;
                _writes.Clear();
                _writesFloor = _total;
                _textCache = null;
            }
        }
    }

    private void Replay(float[] re, float[] im)
    {
        _replayLeft = re.Length;
        bool complex = im.Length == re.Length;
        for (int i = 0; i < re.Length; i++, _replayLeft--) Process(re[i], complex ? im[i] : 0f, false);
        _replayLeft = 0;
        _liveTicks = 0;
    }

    public void ScaleLevels(double factor)
    {
        if (!(factor > 0) || double.IsInfinity(factor)) return;
        _nf.Scale(factor);
        _sig *= factor;
        _boxSum *= factor; _nboxSum *= factor;
        for (int i = 0; i < _box.Length; i++) _box[i] *= factor;
        for (int i = 0; i < _nbox.Length; i++) _nbox[i] *= factor;
    }

    public void Interrupt()
    {
        _t.Interrupt();
        _shadow?.Interrupt();
        _keyDown = false;
        _runTicks = 0;
        _anyMark = false;
    }

    public void Process(float re, float im, bool blanked)
    {
        // z·e^(−jωt): the channel frequency moves to 0 Hz (real input leaves its image at −2f,
        // far outside the filter).
        double x = re * _oc + im * _os, y = im * _oc - re * _os;
        double oc = _oc * _rc - _os * _rs;
        _os = _os * _rc + _oc * _rs; _oc = oc;
        _blankTick |= blanked;
        if (!_dec.Push(ref x, ref y)) return;
        // Amplitude correction of the oscillator once per tick keeps the recursion on the unit circle.
        double g = 1.5 - 0.5 * (_oc * _oc + _os * _os);
        _oc *= g; _os *= g;
        if (_replayLeft == 0) _liveTicks++;
        Tick(x, y);
    }

    private void Tick(double x, double y)
    {
        bool blank = _blankTick;
        _blankTick = false;
        _tick++;
        bool nbKeyed = false;
        double noise = Noise;
        for (int k = 0; k < _nbHz.Length; k++)
        {
            // Complex one-pole resonator at the neighbour's offset; its output is taken away.
            double nr = _nbRotRe[k] * _nbRe[k] - _nbRotIm[k] * _nbIm[k], ni = _nbRotRe[k] * _nbIm[k] + _nbRotIm[k] * _nbRe[k];
            double a = 1 - Math.Sqrt(_nbRotRe[k] * _nbRotRe[k] + _nbRotIm[k] * _nbRotIm[k]);
            _nbRe[k] = nr + a * x; _nbIm[k] = ni + a * y;
            x -= _nbRe[k]; y -= _nbIm[k];
            if (noise > 0 && _nbRe[k] * _nbRe[k] + _nbIm[k] * _nbIm[k] > 4 * noise * noise) nbKeyed = true;
        }
        for (int s = 0; s < _lpRe.Length; s++) { x = _lpRe[s].Process(x); y = _lpIm[s].Process(y); }
        double e = Math.Sqrt(x * x + y * y);
        _boxSum += e - _box[_boxPos];
        _box[_boxPos] = e;
        _boxPos = (_boxPos + 1) % BoxLen;
        double env = Math.Max(0, _boxSum / BoxLen);
        _nboxSum += e - _nbox[_nboxPos];
        _nbox[_nboxPos] = e;
        _nboxPos = (_nboxPos + 1) % NoiseBoxLen;
        // The first ticks carry the filters' start-up, far below the true noise; they would pull
        // the floor's first estimate down.
        if (_tick <= WarmTicks) return;

        bool ready = noise > 0;
        if (ready && _sig < noise) _sig = noise;
        double off = ready ? Math.Max(OffRatio * noise, noise + 0.45 * (_sig - noise)) : 0;
        // Until the floor has an estimate every observation counts as "not a pause".
        _obsKey |= !ready || _keyDown || nbKeyed;
        if (_tick % ObsTicks == 0)
        {
            _nf.Observe(Math.Max(0, _nboxSum / NoiseBoxLen), _obsKey, nbKeyed, NoiseBoxLen / ObsTicks, _t.DitMs);
            _obsKey = false;
        }
        if (!ready) return;

        double on = Math.Max(OnRatio * noise, noise + 0.55 * (_sig - noise));
        bool key = _keyDown;
        // Blanked ticks keep the key as it was.
        if (!blank) key = _keyDown ? env >= off : env > on;
        if (key || env > on)
        {
            if (env > _sig) _sig += 0.3 * (env - _sig);
            else if (key) _sig += 0.005 * (env - _sig);
        }
        else if (env > OnRatio * noise && _sig > 2 * env)
        {
            // A signal clearly above the noise that no longer reaches the keying threshold: the
            // mark level is stale (the station got weaker or another one took over). It follows
            // down fast, and after a quarter second of it without a keyed mark the channel asks
            // for a reprime.
            _sig -= (_sig - env) * _tickMs / 200;
            if (++_staleTicks * _tickMs > 250) _needsReprime = true;
        }
        else _sig -= (_sig - noise) * _tickMs / 4000;
        if (key) _staleTicks = 0;

        // Until a mark level well above the noise is known, levels are scaled as if the tone sat
        // at 3× the noise, so noise peaks do not read as full marks.
        double span = Math.Max(_sig, 3 * noise) - noise;
        double lvl = Math.Clamp((env - noise) / span, -1, 3);
        double snr = SnrDb;
        _t.CurrentSnrDb = snr;
        if (_shadow != null) _shadow.CurrentSnrDb = snr;
        bool squelch = _sig < SquelchRatio * noise;
        Level(_t, lvl, squelch, blank, noise);
        if (_shadow != null) Level(_shadow, lvl, squelch, blank, noise);

        if (key != _keyDown)
        {
            double ms = _runTicks * _tickMs;
            double mean = _runTicks > 0 ? _runLevel / _runTicks : 0;
            if (key)
            {
                if (_anyMark) { _t.Space(ms, mean); _shadow?.Space(ms, mean); }
            }
            else
            {
                if (_t is ViterbiTiming v) v.MarkRefAmp = _sig / noise;
                if (_shadow != null) _shadow.MarkRefAmp = _sig / noise;
                _t.Mark(ms, mean);
                _shadow?.Mark(ms, mean);
                _anyMark = true;
                _lastMarkEnd = _tick;
                // Marks far below or above the tracked level three times running: another station
                // took over the frequency.
                _jumps = mean > 2 || mean < 0.4 ? _jumps + 1 : 0;
                if (_jumps >= 3) _needsReprime = true;
            }
            _keyDown = key;
            _runTicks = 0;
            _runLevel = 0;
        }
        _runTicks++;
        _runLevel += lvl;
        if (!_keyDown && _anyMark)
        {
            double offMs = _runTicks * _tickMs;
            _t.Idle(offMs);
            _shadow?.Idle(offMs);
        }
    }

    private void Level(IMorseTiming t, double lvl, bool squelch, bool hold, double noise)
    {
        if (t is ViterbiTiming v) { v.RefAmp = _sig / noise; v.Hold = hold; }
        t.Level(lvl, squelch, _tickMs);
    }

    private void OnOutput(string s)
    {
        if (_suppress) return;
        var sw = _t.Soft;
        if (sw is { Valid: true } && Combiner is { } comb)
        {
            double t = comb.NowSec - _replayLeft / _fs - sw.LagSec;
            var (w, q) = comb.Add(FrequencyHz, t, sw);
            if (w != sw.Word)
            {
                int at = s.IndexOf(sw.Word, StringComparison.Ordinal);
                if (at >= 0) s = s.Substring(0, at) + w + s.Substring(at + sw.Word.Length);
            }
            var map = new Dictionary<string, double>(StringComparer.Ordinal);
            if (_callQ is { Count: < 30 } old) foreach (var kv in old) map[kv.Key] = kv.Value;
            map[w] = q;
            _callQ = map;
        }
        foreach (var w in s.Split(' '))
            if (WordSoft.IsCallLike(w)) { _lastCallTick = _tick; break; }
        if (_capture != null) { _capture.Append(s); return; }
        lock (_textLock)
        {
            _text.Append(s);
            _total += s.Length;
            _writes.Enqueue((_tick, _total));
            if (_writes.Count > 400) _writesFloor = _writes.Dequeue().Total;
            if (_text.Length > MaxText) _text.Remove(0, _text.Length - MaxText / 2);
            _textCache = null;
        }
    }
}
