using System.Runtime.CompilerServices;
using DaldeLia.Core.Dsp;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Speech;

namespace DaldeLia.App;

/// <summary>
/// Phasenkohärente Ton-DSP-Kette mit 25-ms-Umschalt-Crossfade.
/// </summary>
sealed class CwToneChain
{
    public const double FadeMs = 25.0;
    /// <summary>Schieberegler-Bereich in dB; MuteDb liegt unter dem Bereich.</summary>
    public const int MinVolumeDb = -40, MaxVolumeDb = 6, MuteDb = MinVolumeDb - 1;
    public const string MutedText = "Tone muted: TX detected";
    private const double HistorySec = 0.5;
    private readonly double _rate;
    private readonly bool _complex;
    private readonly int _step;                // Floats je Frame
    private CwToneDsp _cur, _old;
    private readonly int _fadeN;
    private int _fadeK;
    private readonly double _gainAlpha;        // Lautstärke-Glättung (~10 ms τ)
    private double _volDb;                     // Tonregler
    private double _duckDb;                    // Absenkung durch die Sprachausgabe
    private double _gainTarget = 1.0, _gain = 1.0;
    private double _lastHz = double.NaN;
    // TX-Guard vor dem Eingang
    private ToneTxGuard _guard;
    private readonly Queue<(float[] blk, int count, bool tx)> _hist = new();
    private readonly Stack<float[]> _histFree = new();   // wiederverwendbare Blockpuffer
    // zurückgehaltene Blöcke mit ihrem Pair-Bereich:
    private readonly Queue<(float[] blk, int count, long p0, long p1)> _pend = new();
    private short[] _acc = new short[8192];
    private long _fedPairs;
    private bool _guardOff;
    private long _histFloats;
    private long _txBlocksBefore, _relBefore, _forcedBefore, _relearnBefore;
    /// <summary>TX-Fenster des Guards, über Neustarts des Guards summiert.</summary>
    internal long TxBlocks => _guard.TxWindows + _txBlocksBefore;
    internal long SigWindows => _guard.SigWindows;
    public void GainChanged() => _guard.RequestRelearn();   // Guard lernt die Schwelle neu
    internal bool NoTxHold { get; set; }             // ohne TX-Rückhalt
    public bool MutedByTx { get; private set; }
    public long TxEpisodes { get; private set; }
    public long GuardReleases => _guard.Releases + _relBefore;
    public long GuardForcedReleases => _guard.ForcedReleases + _forcedBefore;
    public long GuardRelearns => _guard.Relearns + _relearnBefore;

    /// <param name="complex">I/Q-Eingang (2 Floats je Frame) statt reell.</param>
    public CwToneChain(double sampleRate, bool complex, int bwHz) : this(sampleRate, complex, bwHz, ToneMode.CW, 300, 2700) { }
    public CwToneChain(double sampleRate, bool complex, int bwHz, ToneMode mode,
                       int ssbLo, int ssbHi, int pitchHz = 600, string? agc = null)
    {
        _rate = sampleRate; _complex = complex; _step = complex ? 2 : 1;
        // 25 ms at 16 kHz = 400 output samples of crossfade.
        _fadeN = (int)Math.Round(FadeMs * 0.001 * 16000);   // Ausgangsrate 16 kHz
        // τ = 160 samples = 10 ms at 16 kHz. alpha = 1 - e^(-1/160) ≈ 0.00623 per sample.
        _gainAlpha = 1.0 - Math.Exp(-1.0 / 160);              // je Sample bei 16 kHz, τ 10 ms
        _cur = new(sampleRate, complex, bwHz, mode, ssbLo, ssbHi, pitchHz, agc);
        _guard = new(sampleRate, complex);
    }
    public int BandwidthHz => _cur.BandwidthHz;
    public bool Fading => _old != null;
    internal bool BypassAgc { get; set; }
    /// <summary>Konfigwechsel ohne Crossfade: die neue Kette greift sofort.</summary>
    internal bool HardSwitch { get; set; }

    /// <summary>Tonregler in dB.</summary>
    public double VolumeDb { set { _volDb = value; _gainTarget = Ducker.Gain(_volDb, _duckDb, MinVolumeDb, MaxVolumeDb, MuteDb); } }
    public double DuckDb { set { _duckDb = value; _gainTarget = Ducker.Gain(_volDb, _duckDb, MinVolumeDb, MaxVolumeDb, MuteDb); } }

    /// <summary>Sofortsetzen ohne Glättung (Tests).</summary>
    internal void SetGainNow(double db) { VolumeDb = db; _gain = _gainTarget; }

    public void SetBandwidth(int bwHz)
        => SetConfig(bwHz, _cur.Mode, _cur.SsbLowHz, _cur.SsbHighHz, (int)_cur.PitchHz, _cur.AgcProfile);
    public ToneMode Mode => _cur.Mode;
    public void SetConfig(int bwHz, ToneMode mode, int ssbLo, int ssbHi)
        => SetConfig(bwHz, mode, ssbLo, ssbHi, (int)_cur.PitchHz, _cur.AgcProfile);

    public void SetConfig(int bwHz, ToneMode mode, int ssbLo, int ssbHi, int pitchHz, string agc)
    {
        int nb = CwToneDsp.Snap(bwHz);
        (int lo, int hi) = CwToneDsp.SsbRange(ssbLo, ssbHi);
        int np = AppSettings.SnapPitch(pitchHz);
        string na = ToneAgc.Normalize(agc);
        CwToneDsp c = _cur;
        // The early return matters because the caller passes the settings with every block.
        // Without it every block would start a new crossfade.
        if (nb == c.BandwidthHz && mode == c.Mode && lo == c.SsbLowHz && hi == c.SsbHighHz && np == (int)c.PitchHz && na == c.AgcProfile) return;
        if (HardSwitch)    // ohne Crossfade: die neue Kette arbeitet ab sofort
        {
            _cur = new CwToneDsp(_rate, _complex, nb, mode, lo, hi, np, na) { BypassAgc = BypassAgc };
            _old = null;
            return;
        }
        // Vorlauf: die neue Kette verarbeitet die letzten 0,5 s Eingang und
        // wird dann auf die Phase der laufenden Kette ausgerichtet.
        CwToneDsp nw = new(_rate, _complex, nb, mode, lo, hi, np, na) { BypassAgc = BypassAgc };
        // The replay uses the last signal frequency and each block's stored TX flag, so the new
        // chain's filters and AGC are settled before it is heard.
        foreach (var (blk, bc, tx) in _hist) nw.Process(blk, bc, _lastHz, tx);
        nw.AlignPhaseTo(c);             // kein Phasensprung im Crossfade
        // If a fade is still running, its old chain is dropped. New-chain samples not yet sent out
        // become the old side of the next fade.
        _old = _cur;
        _cur = nw;
        _fadeK = 0;
        _qOld.Clear();
        while (_qNew.Count > 0) _qOld.Enqueue(_qNew.Dequeue());
    }

    public bool GuardActive { get; set; } = true;
    public double TxHz { get; set; } = double.NaN;
    private readonly Queue<short> _qOld = new(), _qNew = new();
    private short[] _out = new short[4096];

    /// <summary>
    /// Mit aktivem TX-Guard werden Blöcke zurückgehalten, bis der Guard ihren
    /// Pair-Bereich samt einem Fenster Rückschau analysiert hat; erst dann wird
    /// entschieden, ob sie stumm ausgegeben werden. Bei Guard aus wird der
    /// Rückstand sofort ungesperrt ausgegeben.
    /// </summary>
    public ReadOnlySpan<short> Process(float[] blk, int count, double signalHz)
    {
        // Without hold, blocks pass through at once and are never muted.
        if (NoTxHold || !_guard.Enabled)
            return ProcessOne(blk, count, signalHz, false);
        if (!GuardActive)    // Guard aus: Rückstand ungesperrt ausgeben
        {
            MutedByTx = false;
            // With no backlog, the block's output is returned directly without going through _acc.
            if (_pend.Count == 0)
            { _guardOff = true; return ProcessOne(blk, count, signalHz, false); }
            int nu = 0;
            // Held blocks are sent out in order, unmuted, before the current block.
            while (_pend.Count > 0)
            { var u = _pend.Dequeue(); Append(ProcessOne(u.blk, u.count, signalHz, false), ref nu); }
            Append(ProcessOne(blk, count, signalHz, false), ref nu);
            _guardOff = true;
            return new ReadOnlySpan<short>(_acc, 0, nu);
        }
        // Counters of the old guard are added to the running sums so the totals never go back.
        // Pair positions start again at zero for the new guard.
        if (_guardOff)       // Wiedereinstieg nach Aus: frischer Guard, Zähler werden übernommen
        {
            _guardOff = false;
            _txBlocksBefore += _guard.TxWindows;
            _relBefore += _guard.Releases;
            _forcedBefore += _guard.ForcedReleases;
            _relearnBefore += _guard.Relearns;
            _guard = new ToneTxGuard(_rate, _complex);
            _fedPairs = 0;
        }
        // Guard zuerst speisen, dann die freigegebenen Blöcke ausgeben
        _guard.TxHz = TxHz;
        _guard.Feed(blk, count);
        long p0 = _fedPairs;
        _fedPairs += count / 2;
        // The caller's array is stored, not copied. PendingBlocks tells the caller how many arrays
        // are still held.
        _pend.Enqueue((blk, count, p0, _fedPairs));
        int no = 0;
        // A block is released only when the guard has analysed 1024 pairs past its end. That
        // lookahead is the added delay.
        while (_pend.Count > 0 && _pend.Peek().p1 + 1024 <= _guard.Analyzed)
        {
            var it = _pend.Dequeue();
            float[] bk = it.blk;
            int ic = it.count;
            long q0 = it.p0, q1 = it.p1;
            bool tx = _guard.IsTx(q0, q1);
            // Counts changes from unmuted to muted, not muted blocks.
            if (tx && !MutedByTx) TxEpisodes++;
            MutedByTx = tx;
            // TX blocks still run through the chain, flagged, so DSP state, crossfade and history
            // stay continuous.
            Append(ProcessOne(bk, ic, signalHz, tx), ref no);
        }
        // Valid only until the next Process call, which overwrites _acc.
        return new ReadOnlySpan<short>(_acc, 0, no);
    }

    // hängt einen Ausgabeblock an den Sammelpuffer an
    private void Append(ReadOnlySpan<short> o, ref int no)
    {
        // Grows to twice the needed size, so repeated appends rarely reallocate.
        if (_acc.Length < no + o.Length) Array.Resize(ref _acc, (no + o.Length) * 2);
        o.CopyTo(_acc.AsSpan(no));
        no += o.Length;
    }

    private ReadOnlySpan<short> ProcessOne(float[] blk, int count, double signalHz, bool tx)
    {
        // Remembered for the replay in SetConfig.
        _lastHz = signalHz;
        var span = _cur.Process(blk, count, signalHz, tx);
        int n = 0;
        if (_old == null)
        {
            Ensure(_qNew.Count + span.Length);
            while (_qNew.Count > 0) _out[n++] = Gain(_qNew.Dequeue());   // Rest des letzten Crossfades
            foreach (short s in span) _out[n++] = Gain(s);
        }
        else
        {
            foreach (short s in span) _qNew.Enqueue(s);
            foreach (short s in _old.Process(blk, count, signalHz, tx)) _qOld.Enqueue(s);
            Ensure(_qNew.Count + 4);
            // Each faded sample needs a matching old sample. If the old chain has produced fewer,
            // new samples wait in _qNew.
            while (_qNew.Count > 0 && (_fadeK >= _fadeN || _qOld.Count > 0))
            {
                double neu = _qNew.Dequeue();
                if (_fadeK < _fadeN)
                {
                    // Sample-centred: with 400 steps, t runs from 0.00125 to 0.99875. At k=200, wn
                    // ≈ 0.498.
                    double t = (_fadeK + 0.5) / _fadeN;
                    // cos²/sin²-Überblendung: die Gewichte summieren sich zu 1
                    double w = Math.Cos(Math.PI / 2 * t), wn = w * w;
                    neu = wn * _qOld.Dequeue() + (1 - wn) * neu;
                    _fadeK++;
                }
                _out[n++] = Gain(neu);
            }
            // After 400 mixed samples the old chain is dropped.
            if (_fadeK >= _fadeN) { _old = null; _qOld.Clear(); }
        }
        // History is only kept when a crossfade replay can use it.
        if (!HardSwitch)
        {
            // ~0,5 s Eingang für den Vorlauf eines Konfigwechsels;
            // verworfene Blockpuffer werden wiederverwendet.
            float[]? bc = null;
            while (_histFree.Count > 0 && bc == null)
            { var p = _histFree.Pop(); if (p.Length >= count) bc = p; }
            bc ??= new float[count];
            Array.Copy(blk, bc, count);
            _hist.Enqueue((bc, count, tx));
            _histFloats += count;
            // Example: 48 kHz I/Q gives 0.5 × 48000 × 2 = 48000 floats.
            long cap = (long)(HistorySec * _rate * _step);
            // Drops the oldest block only while the rest still covers the cap. At least one block
            // always stays.
            while (_hist.Count > 1 && _histFloats - _hist.Peek().count >= cap)
            {
                var dropped = _hist.Dequeue();
                _histFloats -= dropped.count;
                // At most 16 spare buffers are kept.
                if (_histFree.Count < 16) _histFree.Push(dropped.blk);
            }
        }
        return new ReadOnlySpan<short>(_out, 0, n);
    }

    private void Ensure(int n) { if (_out.Length < n) _out = new short[n * 2]; }

    /// <summary>
    /// Zero when blocks are not held, so the caller can reuse each block at once.
    /// </summary>
    internal int PendingBlocks => !NoTxHold && _guard.Enabled ? _pend.Count : 0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)] private short Gain(double v)
    {
        // The gain moves one smoothing step per output sample.
        _gain += (_gainTarget - _gain) * _gainAlpha;
        // Clamped to ±32767, so the range is symmetric.
        return (short)Math.Clamp(Math.Round(v * _gain), short.MinValue + 1, short.MaxValue);
    }
}
