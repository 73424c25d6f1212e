namespace DaldeLia.Core.Dsp;

/// <summary>
/// Wideband broadband-impulse blanker: keeps a delayed copy of the stream and,
/// when an analysis block is hugely above the noise floor in a majority of its
/// bins (a click/ESD spike — no station transmits 200–3 000 Hz wide-sense
/// continuously), silences the copy around it and ramps the signal through so
/// the spike leaves no FFT/IIR ringing. Continuous tones are never a majority
/// of bins, so CW/digital is untouched. Cheap enough to sit before the per-VFO
/// cores.
/// </summary>
public sealed class ImpulseBlanker
{
    private readonly int _n, _hop, _guard, _ramp;
    private readonly int _mask;                       // capacity-1, capacity power of two
    private readonly Fft _fft;
    private readonly double[] _win;
    private readonly double[] _re, _im, _tmp;
    private readonly float[] _ringRe, _ringIm;
    private readonly double[] _avg;
    private readonly int[] _bins;
    private readonly bool _complex;                   // I/Q input: broadband bins on both sides of DC
    private readonly double _fs;
    private long _t;
    private int _sinceHop, _frames, _transientRun;
    private float _hopPeak;
    private bool _txState;
    private long _txFrom;
    private long _candLastHot;
    private long _hotSamples;
    private readonly Queue<(long a, long b)> _blank = new();
    private readonly Queue<(long a, long b)> _tx = new();
    private double _gain = 1;
    private double _refMedDb = double.NaN;
    private long _txQuietSince = -1, _txCalmSince = -1;
    private long _candFrom = -1, _runFrom = -1;
    private long _txCoolUntil = -1;
    private long _txEndAt = -1;
    private long _pendFrom = -1;
    private readonly Queue<(long a, long b)> _pendQ = new();
    private readonly Queue<(long a, long b)> _hangQ = new();
    private double _txMinMedDb = double.NaN;
    private double _txMinPrevDb = double.NaN;
    private long _txMinFrom;

    public const double TxJumpDbDefault = 20;
    public const double TxFullScaleDefault = 0.89;
    public const double BroadbandLowHz = 200;
    public const double QrnProofMs = 150;

    /// <summary>Samples between input and output of <see cref="Process(ref float, ref float)"/>.</summary>
    public int Delay { get; }

    /// <summary>Level rise over the noise reference (dB) for a bin to count as hot.</summary>
    public double RiseDb { get; set; } = 8;

    /// <summary>Fraction of measured bins that must be hot at once for a transient.</summary>
    public double BinFraction { get; set; } = 0.6;

    /// <summary>Whether detected impulses are blanked.</summary>
    public bool Enabled { get; set; } = true;

    // ---- TX detector (opt-in) ----
    // Over-power (the hop peak at full scale) OR a wide-band rise of the spectral median
    // over the learned idle level marks our own transmission.
    public bool TxDetection { get; set; }

    /// <summary>Input hop peak at or above which we are certainly transmitting.</summary>
    public double TxFullScale { get; set; } = TxFullScaleDefault;

    /// <summary>Rise of the wide-band spectral median over the learned idle level (dB) that means TX.</summary>
    public double TxJumpDb { get; set; } = TxJumpDbDefault;

    /// <summary>Median within 8 dB of the idle reference for this long ends a TX.</summary>
    public double TxReleaseMs { get; set; } = 300;

    /// <summary>Median at or below the TX threshold for this long also ends a TX.</summary>
    public double TxCalmMs { get; set; } = 2000;

    /// <summary>Continuous TX older than this is released and the reference relearned.</summary>
    public double TxMaxMs { get; set; } = 20000;

    /// <summary>After a TxMaxMs release, candidates are only blanked for this long.</summary>
    public double TxCooldownMs { get; set; } = 5000;

    /// <summary>Hang interval flagged after each TX end (QSK rules only).</summary>
    public double TxHangMs { get; set; } = 120;

    /// <summary>Within this long after a TX ends, the lower TxRearmJumpDb arms a new TX at once.</summary>
    public double TxRearmMs { get; set; } = 3000;

    public double TxRearmJumpDb { get; set; } = 12;

    /// <summary>Hot time a candidate needs before it becomes a TX; NaN uses QrnConfirmMs.</summary>
    public double TxConfirmMs { get; set; } = double.NaN;

    /// <summary>Shortest hot run that counts toward confirmation.</summary>
    public double TxMinRunMs { get; set; } = 20;

    /// <summary>Longest quiet gap between hot windows that still keeps one candidate.</summary>
    public double TxCandidateGapMs { get; set; } = 300;

    /// <summary>Re-arm, pending mute, hang flag and kept reference after a TxMaxMs release.</summary>
    public static bool QskRules { get; set; } = true;

    public static double QrnConfirmMs { get; set; } = 0;

    private double ConfirmMs => !double.IsNaN(TxConfirmMs) ? TxConfirmMs : QrnConfirmMs;

    public long TxCalmReleases { get; private set; }
    public long TxMaxReleases { get; private set; }
    public long TxPendingWindows { get; private set; }
    public long TxMaxKeptRef { get; private set; }
    public long TxRejected { get; private set; }
    public long BlankedFrames { get; private set; }
    public long TxEvents { get; private set; }

    // How the last output sample was classified, for diagnostics.
    public bool LastHang { get; private set; }
    public bool LastBlanked { get; private set; }
    public bool LastTx { get; private set; }
    public bool LastPending { get; private set; }
    public bool TxActive => _txState;

    public ImpulseBlanker(double sampleRate, bool complex = false, double loHz = 200, double hiHz = 3000)
    {
        _fs = sampleRate;
        _complex = complex;
        // Window length is the largest power of two (at least 64) not above 12 ms. At 48 kHz:
        // 64→128→256→512 (1024 > 576), so _n = 512, hop 256, guard 96, ramp 48.
        _n = 64;
        while (_n * 2 <= sampleRate * 0.012) _n *= 2;
        _hop = _n / 2;
        _guard = Math.Max(4, _n * 3 / 16);
        _ramp = Math.Max(4, _n * 3 / 32);
        // Delay exceeds n + guard + ramp, so an interval found at analysis still lies ahead of the
        // output. At 48 kHz: 512 + 96 + 48 + 128 = 784 samples.
        Delay = _n + _guard + _ramp + _n / 4;
        int capacity = 1;
        while (capacity < 4 * _n + Delay) capacity *= 2;
        _mask = capacity - 1;
        _fft = new Fft(_n);
        _win = WindowFunctions.BlackmanHarris(_n);
        _re = new double[_n];
        _im = new double[_n];
        _tmp = new double[_n];
        _ringRe = new float[capacity];
        // For real input the imaginary ring is never indexed, so one element suffices.
        _ringIm = new float[complex ? capacity : 1];
        _avg = new double[_n];
        double binHz = sampleRate / _n;
        var bins = new List<int>();
        if (!complex)
        {
            // Real input: DC and Nyquist are excluded. At 48 kHz, n = 512: binHz 93.75, bins
            // 2..32.
            int lo = Math.Max(1, (int)Math.Round(loHz / binHz));
            int hi = Math.Min(_n / 2 - 1, (int)Math.Round(hiHz / binHz));
            for (int k = lo; k <= hi; k++) bins.Add(k);
        }
        else
        {
            bins.AddRange(BroadbandBins(_n, sampleRate));
        }
        _bins = bins.ToArray();
    }

    /// <summary>FFT bins of an n-point complex transform between BroadbandLowHz and 0.45·fs on either side of DC.</summary>
    public static int[] BroadbandBins(int n, double sampleRate)
    {
        double binHz = sampleRate / n;
        var bins = new List<int>();
        for (int k = 0; k < n; k++)
        {
            // Bins in the upper half hold negative frequencies.
            double hz = (k < n / 2 ? k : k - n) * binHz;
            // Skips the DC bin and everything above 0.45·fs on either side.
            if (Math.Abs(hz) >= Math.Max(binHz, BroadbandLowHz) && Math.Abs(hz) <= 0.45 * sampleRate)
                bins.Add(k);
        }
        return bins.ToArray();
    }

    public float Process(float x) { float y = 0; Process(ref x, ref y); return x; }

    public void Process(ref float re, ref float im)
    {
        _ringRe[_t & _mask] = re;
        if (_complex) _ringIm[_t & _mask] = im;
        // Largest |sample| since the last analysis; Analyze resets it and uses it for the
        // full-scale TX test.
        float peak = Math.Max(Math.Abs(re), _complex ? Math.Abs(im) : 0f);
        if (peak > _hopPeak) _hopPeak = peak;
        _t++;
        // First analysis waits for a full window, then runs every hop (50 % overlap).
        if (++_sinceHop >= _hop && _t >= _n)
        {
            _sinceHop = 0;
            Analyze();
        }

        // Output lags the newest input by Delay; the first Delay outputs are zeros.
        long outT = _t - 1 - Delay;
        if (outT < 0)
        {
            re = 0; im = 0;
            LastTx = false;
            LastBlanked = false;
            return;
        }
        while (_blank.Count > 0 && _blank.Peek().b < outT) _blank.Dequeue();
        while (_tx.Count > 0 && _tx.Peek().b < outT) _tx.Dequeue();
        while (_pendQ.Count > 0 && _pendQ.Peek().b < outT) _pendQ.Dequeue();
        while (_hangQ.Count > 0 && _hangQ.Peek().b < outT) _hangQ.Dequeue();

        // An open pending interval (_pendFrom set, no end yet) mutes until it is closed into
        // _pendQ.
        bool pending = (_pendFrom >= 0 && outT + _ramp >= _pendFrom)
                       || (_pendQ.Count > 0 && _pendQ.Peek().a <= outT + _ramp);
        // Mute is tested _ramp samples ahead. With step 2/_ramp the gain decays by about e^-2
        // before the interval starts; the guard widens the silence.
        bool mute = (Enabled && _blank.Count > 0 && _blank.Peek().a <= outT + _ramp) || pending;
        // TX only labels samples here; it never mutes. While transmitting, Analyze returns before
        // queuing blanks.
        bool tx = (_tx.Count > 0 && _tx.Peek().a <= outT) || (_txState && outT >= _txFrom);
        LastTx = tx;
        LastPending = pending && !tx;
        LastHang = !tx && _hangQ.Count > 0 && _hangQ.Peek().a <= outT;
        // Also counts the recovery ramp after a mute as blanked.
        LastBlanked = mute || _gain < 0.99;
        _gain += ((mute ? 0 : 1) - _gain) / _ramp * 2;
        _gain = Math.Clamp(_gain, 0, 1);
        re = (float)(_ringRe[outT & _mask] * _gain);
        im = _complex ? (float)(_ringIm[outT & _mask] * _gain) : 0f;
    }

    private void EndTx()
    {
        _txState = false;
        long hang = QskRules ? (long)(TxHangMs / 1000 * _fs) : 0;
        // The TX interval ends guard samples past the last analysed sample.
        _tx.Enqueue((_txFrom, _t - 1 + _guard));
        if (hang > 0) _hangQ.Enqueue((_t + _guard, _t - 1 + _guard + hang));
        _txEndAt = _t;
        _txQuietSince = -1;
        _txCalmSince = -1;
        // Capping _frames re-runs warm-up: no hot counting until 8 frames, fast averaging,
        // _refMedDb reseeded. The median jump test stays off until 20 frames.
        _frames = Math.Min(_frames, 4);
    }

    private void Analyze()
    {
        long start = _t - _n;
        for (int i = 0; i < _n; i++)
        {
            _re[i] = _ringRe[(start + i) & _mask] * _win[i];
            _im[i] = _complex ? _ringIm[(start + i) & _mask] * _win[i] : 0;
        }
        _fft.Transform(_re, _im);
        _frames++;
        float peak = _hopPeak;
        _hopPeak = 0;
        int hot = 0, nb = _bins.Length;
        double rise = Math.Pow(10, RiseDb / 10);
        for (int j = 0; j < nb; j++)
        {
            int k = _bins[j];
            // 1e-20 keeps log10 finite on digital silence.
            double p = _re[k] * _re[k] + _im[k] * _im[k] + 1e-20;
            _tmp[j] = p;
            if (_frames > 8 && p > _avg[k] * rise) hot++;
        }

        // Turning detection off mid-TX closes the TX and any open pending mute, so neither stays
        // open forever.
        if (!TxDetection && _txState) EndTx();
        if (!TxDetection && _pendFrom >= 0)
        {
            _pendQ.Enqueue((_pendFrom, _t - 1 + _guard));
            _pendFrom = -1;
            _candFrom = -1;
            _runFrom = -1;
            _hotSamples = 0;
        }

        if (TxDetection)
        {
            // Sorting reorders _tmp, so the averaging below recomputes powers from _re/_im.
            Array.Sort(_tmp, 0, nb);
            // Median over the measured bins: a few tones cannot move it, a wide-band rise does.
            double medDb = 10 * Math.Log10(_tmp[nb / 2]);
            bool fullScale = peak >= TxFullScale;
            if (!_txState)
            {
                // _txEndAt = -1 disables re-arm.
                bool rearm = QskRules && _txEndAt >= 0 && _t - _txEndAt <= TxRearmMs / 1000 * _fs;
                bool jump = !double.IsNaN(_refMedDb) && _frames > 20
                            && medDb > _refMedDb + (rearm ? Math.Min(TxJumpDb, TxRearmJumpDb) : TxJumpDb);
                bool cand = fullScale || jump;
                bool startTx = false;
                // During cooldown, candidates are blanked but never start a TX, and their frames
                // skip reference and average updates.
                if (_txCoolUntil >= 0 && _t < _txCoolUntil)
                {
                    if (cand)
                    {
                        BlankedFrames++;
                        _blank.Enqueue((start - _guard, _t - 1 + _guard));
                        return;
                    }
                }
                else if (ConfirmMs <= 0 || rearm)
                {
                    startTx = cand;
                }
                else
                {
                    long gap = (long)(TxCandidateGapMs / 1000 * _fs);
                    long minRun = (long)(TxMinRunMs / 1000 * _fs);
                    long confirm = (long)(ConfirmMs / 1000 * _fs);
                    // A candidate quiet for longer than gap is rejected; its pending mute closes
                    // guard samples after its last hot analysis.
                    if (_candFrom >= 0 && !cand && _t - _candLastHot > gap)
                    {
                        if (_pendFrom >= 0)
                        {
                            _pendQ.Enqueue((_pendFrom, _candLastHot + _guard));
                            _pendFrom = -1;
                        }
                        _candFrom = -1;
                        _runFrom = -1;
                        _hotSamples = 0;
                        TxRejected++;
                    }
                    if (cand)
                    {
                        if (_candFrom < 0) { _candFrom = start; _hotSamples = 0; }
                        // The current hop counts as hot, so the run starts one hop back.
                        if (_runFrom < 0) _runFrom = _t - _hop;
                        _candLastHot = _t;
                        long run = _t - _runFrom;
                        // Start on one run reaching confirm, or a run of at least minRun plus
                        // earlier kept runs totalling confirm. At 48 kHz with 100 ms: confirm
                        // 4800, minRun 960.
                        startTx = run >= confirm || (run >= minRun && _hotSamples + run >= confirm);
                        if (QskRules && _pendFrom < 0 && (run >= minRun || _hotSamples > 0))
                        {
                            // Mute from the candidate start while confirmation is still undecided.
                            _pendFrom = _candFrom - _guard;
                            TxPendingWindows++;
                        }
                    }
                    else if (_runFrom >= 0)
                    {
                        long run = _candLastHot - _runFrom;
                        // Runs shorter than minRun add nothing to the total.
                        if (run >= minRun) _hotSamples += run;
                        _runFrom = -1;
                    }
                }

                if (startTx)
                {
                    if (_pendFrom >= 0)
                    {
                        _pendQ.Enqueue((_pendFrom, _t - 1 + _guard));
                        _pendFrom = -1;
                    }
                    _txState = true;
                    TxEvents++;
                    _txMinMedDb = double.NaN;
                    _txMinPrevDb = double.NaN;
                    _txMinFrom = _t;
                    // TX is backdated to the candidate start, but never more than ConfirmMs before
                    // this window, then by guard.
                    _txFrom = (_candFrom >= 0
                        ? Math.Max(_candFrom, start - (long)(ConfirmMs / 1000 * _fs))
                        : start) - _guard;
                    _txQuietSince = -1;
                    _txCalmSince = -1;
                    _candFrom = -1;
                    _runFrom = -1;
                    _hotSamples = 0;
                }
                else
                {
                    if (cand)
                    {
                        BlankedFrames++;
                        _blank.Enqueue((start - _guard, _t - 1 + _guard));
                        // Returning skips the reference and noise-average updates, so a candidate
                        // cannot raise them.
                        return;
                    }
                    // Reference follows the median directly for the first 20 frames, then by 1 %
                    // per analysis.
                    _refMedDb = double.IsNaN(_refMedDb) || _frames < 20
                        ? medDb
                        : _refMedDb + 0.01 * (medDb - _refMedDb);
                }
            }
            else
            {
                bool noRef = double.IsNaN(_refMedDb);
                // per-second minimum of the median while transmitting
                if (_t - _txMinFrom >= _fs)
                {
                    _txMinPrevDb = _txMinMedDb;
                    _txMinMedDb = double.NaN;
                    _txMinFrom = _t;
                }
                if (!fullScale && (double.IsNaN(_txMinMedDb) || medDb < _txMinMedDb))
                    _txMinMedDb = medDb;

                // With no reference, every non-full-scale frame counts as quiet and calm.
                if (!fullScale && (noRef || medDb < _refMedDb + 8))
                {
                    if (_txQuietSince < 0) _txQuietSince = _t;
                }
                else _txQuietSince = -1;

                if (!fullScale && (noRef || medDb <= _refMedDb + TxJumpDb))
                {
                    if (_txCalmSince < 0) _txCalmSince = _t;
                }
                else _txCalmSince = -1;

                bool quiet = _txQuietSince >= 0 && _t - _txQuietSince >= TxReleaseMs / 1000 * _fs;
                bool calm = _txCalmSince >= 0 && _t - _txCalmSince >= TxCalmMs / 1000 * _fs;
                if (quiet || calm)
                {
                    // Only releases through the calm rule alone are counted here.
                    if (!quiet) TxCalmReleases++;
                    EndTx();
                    return;
                }

                // Duration is measured from _txFrom + _guard, which is the first sample of the
                // triggering window.
                if (TxMaxMs > 0 && _t - (_txFrom + _guard) >= TxMaxMs / 1000 * _fs)
                {
                    TxMaxReleases++;
                    EndTx();
                    // Larger of the last two per-second minima, so one deep dip does not set the
                    // reference.
                    double keptDb = double.IsNaN(_txMinPrevDb) ? _txMinMedDb
                        : double.IsNaN(_txMinMedDb) ? _txMinPrevDb
                        : Math.Max(_txMinPrevDb, _txMinMedDb);
                    if (QskRules && !double.IsNaN(keptDb))
                    {
                        _refMedDb = keptDb;
                        TxMaxKeptRef++;
                        // No re-arm after a maximum-length release.
                        _txEndAt = -1;
                    }
                    else
                    {
                        _refMedDb = double.NaN;
                        _frames = 0;
                    }
                    // Cooldown starts on both branches.
                    _txCoolUntil = _t + (long)(TxCooldownMs / 1000 * _fs);
                }
                // While transmitting, impulse detection and noise averaging are skipped.
                return;
            }
        }

        // With 31 measured bins and 0.6, 19 must be hot.
        bool transient = _frames > 8 && hot >= BinFraction * nb;
        if (transient) _transientRun++; else _transientRun = 0;
        bool sustained = _transientRun > 10;             // a long run is a level change, not a click
        if (transient && !sustained)
        {
            BlankedFrames++;
            _blank.Enqueue((start - _guard, _t - 1 + _guard));
        }
        // Fast tracking during warm-up and level changes; frozen during a click so the spike stays
        // out of the floor; slow otherwise.
        double alpha = _frames <= 8 ? 0.5 : sustained ? 0.5 : transient ? 0 : 0.03;
        foreach (int k in _bins)
        {
            double p = _re[k] * _re[k] + _im[k] * _im[k] + 1e-20;
            // The first frame seeds the averages directly.
            _avg[k] = _frames == 1 ? p : _avg[k] + alpha * (p - _avg[k]);
        }
    }
}
