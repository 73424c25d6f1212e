namespace DaldeLia.Core.Dsp;

/// <summary>
/// Peak detection over one dB spectrum: running noise floor, peak hold, local maximum in a
/// neighbourhood above it, parabolic interpolation of the peak location, simple shadow
/// suppression. Threshold roughly 8–12 dB.
/// </summary>
public sealed class PeakDetector
{
    public double MinHz { get; set; } = 200;
    public double MaxHz { get; set; } = 3000;
    public double ThresholdDb { get; set; } = 12.0;
    private const double Percentile = 0.3;
    /// <summary>dB per frame by which the peak-hold display decays.</summary>
    public double PeakHoldDecayDb { get; set; } = 0.3;
    public int LocalMaxBins { get; set; } = 6;     // skirt steps are not peaks
    /// <summary>Persistent peaks are only searched where the long-term smoothed excess
    /// is at least this high.</summary>
    public double PersistThresholdDb { get; set; } = 6;
    /// <summary>
    /// A candidate is dropped when an already kept peak lies closer than ShadowHz and is more than
    /// ShadowDb stronger; at the defaults that means within 90 Hz and over 10 dB.
    /// </summary>
    public double ShadowHz { get; set; } = 90;
    public double ShadowDb { get; set; } = 10;

    /// <summary>Peaks closer than this to 0 Hz are ignored.</summary>
    public double ExcludeAroundZeroHz { get; set; }

    public double FramesPerSecond => _fps;

    private readonly double _binHz, _firstHz, _fps;
    private readonly int _bins;
    private readonly float[] _peakHold;
    private readonly float[] _noiseDb;
    private readonly NoiseFloorEstimator _noise;

    public PeakDetector(double binHz, int binCount, double firstBinHz = 0,
                        double framesPerSecond = 23.4)
    {
        _binHz = binHz;
        _bins = binCount;
        _firstHz = firstBinHz;
        _fps = framesPerSecond;
        _peakHold = new float[binCount];
        _noise = new NoiseFloorEstimator(binCount, firstBinHz == 0);
        _noiseDb = _noise.NoiseDb;
        _ex = new float[binCount];
        _exLong = new float[binCount];
        _exShort = new float[binCount];
        _onFrac = new float[binCount];
        // The per-frame smoothing coefficient is a = 1 − exp(−1/(τ·fps)); at τ = 2.5 s and 23.4
        // fps that is about 0.017.
        _aLong = 1 - Math.Exp(-1.0 / (2.5 * framesPerSecond));
        _aShort = 1 - Math.Exp(-1.0 / (0.7 * framesPerSecond));
        _aOn = 1 - Math.Exp(-1.0 / (3.0 * framesPerSecond));
        // The window is at least 8 frames; at 23.4 fps the 2 s window is 47 frames.
        _keyLen = Math.Max(8, (int)Math.Round(KeyWindowSec * framesPerSecond));
        // Holds one row of binCount values per frame, used as a ring indexed by _keyPos.
        _keyRing = new float[_keyLen * binCount];
        _keyTmp = new float[_keyLen];
    }

    /// <summary>Linear excess over the adaptive noise floor of the last frame.</summary>
    private readonly float[] _ex;
    public float[] ExcessLin => _ex;

    /// <summary>
    /// Smoothed excess in two time constants: about 2.5 s (long) and about 0.7 s (short).
    /// </summary>
    private double _aLong, _aShort;
    private readonly float[] _exLong, _exShort;
    private bool _init;

    /// <summary>Key-down fraction per bin, smoothed over about 3 s.</summary>
    private readonly float[] _onFrac;
    private double _aOn;

    /// <summary>Seconds of excess history kept for the keying analysis.</summary>
    public const double KeyWindowSec = 2.0;
    private readonly int _keyLen;
    private readonly float[] _keyRing;
    private readonly float[] _keyTmp;
    private int _keyPos, _keyFill;

    /// <summary>Forget the keying history.</summary>
    public void ResetKeying() { _keyFill = 0; _keyPos = 0; }

    /// <summary>
    /// Keying depth in dB at a frequency: 90th against 20th percentile of the excess history.
    /// </summary>
    public double KeyingDepthDbAt(double hz) => KeyingDepthDbAt(hz, out _);

    /// <summary>
    /// Keying depth in dB and the troughs' level (dB) in one go; the larger depth of the
    /// whole history and of its recent half is returned.
    /// </summary>
    public double KeyingDepthDbAt(double hz, out double lowDb)
    {
        lowDb = double.NaN;
        int min = _keyLen / 2;
        // At least half the window must be filled; until then both depth and trough are NaN.
        if (_keyFill < min) return double.NaN;
        // Clamped to 1…bins−2 so the neighbours k−1 and k+1 read in Depth exist.
        int k = Math.Clamp((int)Math.Round((hz - _firstHz) / _binHz), 1, _bins - 2);
        double full = Depth(k, _keyFill, out double tr);
        lowDb = 10 * Math.Log10(tr + 1e-6);
        // With exactly half filled, the recent half is the whole history, so it is not computed
        // twice.
        if (_keyFill <= min) return full;
        double recent = Depth(k, min, out _);
        return Math.Max(full, recent);
    }

    /// <summary>Depth and the troughs' level over the last n frames at a bin.</summary>
    private double Depth(int k, int n, out double lo)
    {
        for (int i = 0; i < n; i++)
        {
            // _keyPos is the next write slot, so i = 0 is the newest frame; adding _keyLen keeps
            // the operand non-negative because i < n ≤ _keyLen.
            int p = ((_keyPos - 1 - i + _keyLen) % _keyLen) * _bins + k;
            // Takes the max over three adjacent bins, so a tone between bins or drifting by one
            // bin still counts.
            _keyTmp[i] = Math.Max(_keyRing[p], Math.Max(_keyRing[p - 1], _keyRing[p + 1]));
        }
        Array.Sort(_keyTmp, 0, n);
        // For n = 47 the indices are 0.9·46 → 41 and 0.2·46 → 9 in the sorted copy.
        float hi = _keyTmp[(int)(0.90 * (n - 1))];
        float trough = _keyTmp[(int)(0.20 * (n - 1))];
        lo = trough;
        // The 1e-6 offset keeps the logarithm finite when the troughs are zero.
        return 10 * Math.Log10((hi + 1e-6) / (trough + 1e-6));
    }

    /// <summary>Highest excess in dB over the last frames at a frequency.</summary>
    public double RecentMaxDbAt(double hz, int frames)
    {
        int n = Math.Min(frames, _keyFill);
        if (n <= 0) return double.NaN;
        int k = Math.Clamp((int)Math.Round((hz - _firstHz) / _binHz), 1, _bins - 2);
        // Because m starts at 0, an all-zero history reports −60 dB.
        float m = 0;
        for (int i = 0; i < n; i++)
        {
            int p = ((_keyPos - 1 - i + _keyLen) % _keyLen) * _bins + k;
            m = Math.Max(m, Math.Max(_keyRing[p], Math.Max(_keyRing[p - 1], _keyRing[p + 1])));
        }
        return 10 * Math.Log10(m + 1e-6);
    }

    /// <summary>Length of the keying history in frames, and how many of them are filled.</summary>
    public int KeyFrames => _keyLen;
    public int KeyFill => _keyFill;

    /// <summary>
    /// The last n frames of excess at a frequency in dB, oldest first. Reads from the same
    /// history as KeyingDepthDbAt.
    /// </summary>
    public int TraceDbAt(double hz, float[] dst, int n)
    {
        n = Math.Min(Math.Min(n, _keyFill), dst.Length);
        int k = Math.Clamp((int)Math.Round((hz - _firstHz) / _binHz), 1, _bins - 2);
        for (int i = 0; i < n; i++)
        {
            // i = 0 is the frame n steps back, so dst ends with the newest frame.
            int p = ((_keyPos - n + i + 2 * _keyLen) % _keyLen) * _bins + k;
            dst[i] = 10f * MathF.Log10(Math.Max(_keyRing[p], Math.Max(_keyRing[p - 1], _keyRing[p + 1])) + 1e-6f);
        }
        return n;
    }

    /// <summary>
    /// Uses floor and an upper clamp of bins−2 so callers can read k+1.
    /// </summary>
    private int Bin(double hz) => Math.Clamp((int)Math.Floor((hz - _firstHz) / _binHz), 0, _bins - 2);

    /// <summary>Short excess in dB at a frequency, the larger of the two neighbouring bins.</summary>
    public double ShortExcessDbAt(double hz)
    {
        int k = Bin(hz);
        return 10 * Math.Log10(Math.Max(_exShort[k], _exShort[k + 1]) + 1e-6);
    }

    /// <summary>Long excess in dB at a frequency, the larger of the two neighbouring bins.</summary>
    public double LongExcessDbAt(double hz)
    {
        int k = Bin(hz);
        return 10 * Math.Log10(Math.Max(_exLong[k], _exLong[k + 1]) + 1e-6);
    }

    /// <summary>Key-down fraction (0…1) at a frequency — for spot lifetime.</summary>
    public double OnFractionAt(double hz)
    {
        int k = Bin(hz);
        return Math.Max(_onFrac[k], _onFrac[k + 1]);
    }

    /// <summary>
    /// Peaks that stand out persistently in the long-term smoothed excess, with the same
    /// local-maximum, zero-exclusion and shadow rules as Process.
    /// </summary>
    public List<SpectralPeak> PersistentPeaks()
    {
        // The limits 2 and bins−3 keep k−1 and k+1 inside the arrays.
        int lo = Math.Max(2, (int)((MinHz - _firstHz) / _binHz));
        int hi = Math.Min(_bins - 3, (int)((MaxHz - _firstHz) / _binHz));
        double thrLin = Math.Pow(10, PersistThresholdDb / 10);
        var cand = new List<SpectralPeak>();
        for (int k = lo; k <= hi; k++)
        {
            float v = _exLong[k];
            // The comparison is linear: 6 dB is about 3.98.
            if (v < thrLin) continue;
            bool isMax = true;
            for (int l = Math.Max(0, k - LocalMaxBins); l <= Math.Min(_bins - 1, k + LocalMaxBins) && isMax; l++)
                if (l != k && (l < k ? _exLong[l] >= v : _exLong[l] > v)) isMax = false;
            if (!isMax) continue;

            // Interpolation runs on log10 of the excess; v is above the threshold, so only the
            // neighbours need the 1e-6 offset.
            double lm1 = Math.Log10(_exLong[k - 1] + 1e-6), l0 = Math.Log10(v), lp1 = Math.Log10(_exLong[k + 1] + 1e-6);
            double den = lm1 - 2 * l0 + lp1;
            // This is the parabola's vertex offset, clamped to ±0.5 bin and 0 when the points are
            // collinear; values 0, 1, 0.5 give den = −1.5 and d ≈ +0.17, towards the higher
            // neighbour.
            double d = Math.Abs(den) > 1e-9 ? Math.Clamp(0.5 * (lm1 - lp1) / den, -0.5, 0.5) : 0;
            double frac = _firstHz + (k + d) * _binHz;
            if (ExcludeAroundZeroHz > 0 && Math.Abs(frac) < ExcludeAroundZeroHz) continue;

            cand.Add(new SpectralPeak(frac,
                LevelDb: _noiseDb[k] + 10 * Math.Log10(v),
                SnrDb: 10 * Math.Log10(v)));
        }
        // Sorting strongest first means only kept peaks can shadow a candidate; a shadowed one
        // shadows nothing.
        cand.Sort((a, b) => b.LevelDb.CompareTo(a.LevelDb));
        var kept = new List<SpectralPeak>();
        foreach (var c in cand)
        {
            bool shadow = false;
            foreach (var k in kept)
                if (Math.Abs(k.FrequencyHz - c.FrequencyHz) < ShadowHz && k.LevelDb - c.LevelDb > ShadowDb) { shadow = true; break; }
            if (!shadow) kept.Add(c);
        }
        return kept;
    }

    /// <summary>Noise floor estimate in dB for each bin (for a noise plot).</summary>
    public IReadOnlyList<float> NoiseDb => _noiseDb;

    /// <summary>Bin width in Hz.</summary>
    public double BinHz => _binHz;

    /// <summary>Period of the noise floor estimation: a new noise frame every N spectra.</summary>
    public int NoiseUpdateEvery { get => _noise.UpdateEvery; set => _noise.UpdateEvery = value; }

    /// <summary>First bin center in Hz (0 real, −SR/2 complex/IQ).</summary>
    public double FirstBinHz => _firstHz;
    public int BinCount => _bins;

    /// <summary>Peak-hold spectrum in dB, decaying by PeakHoldDecayDb per frame.</summary>
    public IReadOnlyList<float> PeakHoldDb => _peakHold;

    /// <summary>Noise floor in dB at a given frequency (bin nearest).</summary>
    public double NoiseAt(double hz)
    {
        int k = (int)Math.Round((hz - _firstHz) / _binHz);
        k = Math.Clamp(k, 0, _bins - 1);
        return _noiseDb[k];
    }

    /// <summary>Last raw SNR at a frequency relative to the noise floor (dB).</summary>
    public double RawSnrAt(double hz)
    {
        // Returns −100 before the first Process call.
        if (_lastSpec is null) return -100;
        int k = Math.Clamp((int)Math.Round((hz - _firstHz) / _binHz), 1, _bins - 2);
        double snr = -100;
        for (int i = k - 1; i <= k + 1; i++)
            snr = Math.Max(snr, _lastSpec[i] - _noiseDb[i]);
        return snr;
    }

    /// <summary>Peak-hold value in dB at a given frequency.</summary>
    public double PeakHoldAt(double hz)
    {
        int k = (int)Math.Round((hz - _firstHz) / _binHz);
        k = Math.Clamp(k, 0, _bins - 1);
        return _peakHold[k];
    }

    /// <summary>Correct all levels by an RX/TX delta (dB).</summary>
    public void Shift(double deltaDb)
    {
        // Only the peak hold and noise floor move; the excess averages and keying history stay as
        // they are.
        for (int k = 0; k < _bins; k++) _peakHold[k] += (float)deltaDb;
        _noise.Shift(deltaDb);
    }

    public List<SpectralPeak> Process(float[] specDb, float[]? specLin = null)
    {
        // A linear spectrum of the right length is used as given; otherwise it is derived from dB
        // in a buffer allocated once. 0.23025851 is ln(10)/10, so exp(dB·0.2303) = 10^(dB/10).
        float[] lin = specLin != null && specLin.Length == _bins ? specLin : (_linBuf ??= new float[_bins]);
        if (specLin == null || specLin.Length != _bins)
            for (int k = 0; k < _bins; k++) lin[k] = MathF.Exp(specDb[k] * 0.23025851f);
        // The floor is updated first, so the inverse floor read below reflects this call's Update.
        _noise.Update(lin);
        // Only the reference is kept; RawSnrAt reads whatever the caller's array holds at that
        // time.
        _lastSpec = specDb;

        // Whitening: each bin divided by its own noise floor.
        float[] inv = _noise.InvNoiseLin;
        double aL = _aLong, aS = _aShort, aO = _aOn;
        float a1 = (float)aL, as_ = (float)aS, ao = (float)aO;
        for (int k = 0; k < _bins; k++)
        {
            float e = lin[k] * inv[k];
            _ex[k] = e;
            // On the first frame both averages start at 1 (0 dB excess) and take one step towards
            // e.
            if (!_init) { _exLong[k] = _exShort[k] = 1f; }   // first frame: start from unity excess
            _exLong[k] += a1 * (e - _exLong[k]);
            _exShort[k] += as_ * (e - _exShort[k]);
            // A bin counts as keyed down when its excess is above 4, about 6 dB.
            _onFrac[k] += ao * ((e > 4f ? 1f : 0f) - _onFrac[k]);
        }
        // Store this frame's excess in the keying history.
        Array.Copy(_ex, 0, _keyRing, _keyPos * _bins, _bins);
        _keyPos = (_keyPos + 1) % _keyLen;
        if (_keyFill < _keyLen) _keyFill++;

        // Peak hold: rise instantly, fall linearly.
        for (int k = 0; k < _bins; k++)
            _peakHold[k] = _init ? Math.Max(specDb[k], _peakHold[k] - (float)PeakHoldDecayDb) : specDb[k];
        // Set only after both loops so each sees the first frame as uninitialised.
        _init = true;

        int lo = Math.Max(2, (int)((MinHz - _firstHz) / _binHz));
        int hi = Math.Min(_bins - 3, (int)((MaxHz - _firstHz) / _binHz));
        var cand = new List<SpectralPeak>();
        for (int k = lo; k <= hi; k++)
        {
            var peakLvl = _peakHold[k];
            // Measured on the peak hold, so a peak stays detectable while its hold decays.
            double snr = peakLvl - _noiseDb[k];
            if (snr < ThresholdDb) continue;

            // Local maximum in the neighbourhood (against the noise skirts of other stations).
            bool isMax = true;
            for (int l = Math.Max(0, k - LocalMaxBins); l <= Math.Min(_bins - 1, k + LocalMaxBins) && isMax; l++)
                if (l != k && (l < k ? _peakHold[l] >= peakLvl : _peakHold[l] > peakLvl)) isMax = false;
            if (!isMax) continue;

            // Parabolic interpolation on the dB peak-hold values.
            double l1 = _peakHold[k - 1], l2 = peakLvl, l3 = _peakHold[k + 1];
            double den = l1 - 2 * l2 + l3;
            double d = Math.Abs(den) > 1e-9 ? Math.Clamp(0.5 * (l1 - l3) / den, -0.5, 0.5) : 0;
            // Example: bin 100 with d = 0.25, 5.859 Hz bins and first bin 0 gives 587.4 Hz.
            double frac = _firstHz + (k + d) * _binHz;
            if (ExcludeAroundZeroHz > 0 && Math.Abs(frac) < ExcludeAroundZeroHz) continue;

            cand.Add(new SpectralPeak(
                FrequencyHz: frac,
                LevelDb: peakLvl,
                SnrDb: snr));
        }

        // Sort by level, remove weaker ones in the neighbourhood.
        cand.Sort((a, b) => b.LevelDb.CompareTo(a.LevelDb));
        var kept = new List<SpectralPeak>();
        foreach (var c in cand)
        {
            bool shadow = false;
            foreach (var k in kept)
                if (Math.Abs(k.FrequencyHz - c.FrequencyHz) < ShadowHz &&
                    k.LevelDb - c.LevelDb > ShadowDb) { shadow = true; break; }
            if (!shadow) kept.Add(c);
        }
        return kept;
    }
    /// <summary>dB spectrum of the last Process call.</summary>
    private float[]? _lastSpec;
    private float[]? _linBuf;

    /// <summary>
    /// Copies the keying history around a frequency into dst, oldest frame first, one row of
    /// nBins per frame.
    /// </summary>
    public bool CopyKeyNeighborhood(double hz, double radiusHz, float[] dst,
        out int nBins, out int nFrames, out double bin0Hz, out double binHz)
    {
        // All outputs are set before any early false return.
        nBins = 0; nFrames = 0; bin0Hz = 0; binHz = _binHz;
        // At least 8 frames of history are required.
        if (dst is null || _keyFill < 8 || radiusHz <= 0) return false;
        int k = Math.Clamp((int)Math.Round((hz - _firstHz) / _binHz), 1, _bins - 2);
        // Uses at least one bin on each side; 20 Hz at 5.859 Hz bins gives r = 4 and 9 bins.
        int r = Math.Max(1, (int)Math.Ceiling(radiusHz / _binHz));
        // Near the ends of the spectrum the range is cut, so nBins can be less than 2r+1.
        int k0 = Math.Max(1, k - r), k1 = Math.Min(_bins - 2, k + r);
        nBins = k1 - k0 + 1; nFrames = _keyFill;
        // dst is laid out as nFrames rows of nBins each.
        if (dst.Length < nBins * nFrames) return false;
        bin0Hz = _firstHz + k0 * _binHz;
        for (int i = 0; i < nFrames; i++)
        {
            // Since nFrames ≤ _keyLen, the operand stays non-negative; i = 0 is the oldest frame.
            int p = (_keyPos - nFrames + i + _keyLen) % _keyLen;
            Array.Copy(_keyRing, p * _bins + k0, dst, i * nBins, nBins);
        }
        return true;
    }
}
