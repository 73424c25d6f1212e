using System.Numerics;
using System.Runtime.InteropServices;
using DaldeLia.Core.Rtty.Ita2;
using DaldeLia.Core.Sources;


namespace DaldeLia.Core.Rtty;

public readonly record struct RttyChar(char C, bool Ok, float Quality, double TimeSec);

/// <summary>One RTTY transmission: mark and space tones 170 Hz apart and a 45.45-baud asynchronous stream.</summary>
public sealed class RttyChannel
{
    public const double Baud = 45.45, ShiftHz = 170;

    public int Id { get; }
    public double NominalHz { get; }
    // How far the tones sit from this channel's own centre, re-measured as the signal comes through.
    public double FineHz { get; private set; }
    public double FrequencyHz => NominalHz + FineHz;
    /// <summary>Time the channel was created, in seconds.</summary>
    public double CreatedSec { get; }
    public double LastSeenSec { get; set; }

    public int CharsOk { get; private set; }
    public int CharsBad { get; private set; }
    public double GoodRatio => _uart[_pol].Good;          // confidence on the active stream
    public bool Inverted => _pol == 1;
    public double SnrDb { get; set; } = double.NaN;
    public double LastGoodSec { get; private set; } = double.NegativeInfinity;

    // ---------- stage 1: low-pass mixed down to the channel centre ----------
    readonly int _d1;
    readonly float[] _h1r, _h1i;          // mix-down filter x e^{-iw n}
    readonly double _w1;
    double _rotR = 1, _rotI;
    readonly double _stepR, _stepI;
    int _renorm;
    long _next;

    // ---------- stage 2: narrow window, resample on the symbol clock ----------
    readonly int _d2;
    readonly float[] _h2;
    readonly float[] _s2r, _s2i;          // double-buffered history
    int _s2p, _s2phase;
    readonly double _fs2;
    readonly int _lw;
    readonly double _lb;
    double _phM, _phS;
    readonly float[] _mr, _mi, _sr, _si;
    int _mp;
    double _sumMr, _sumMi, _sumSr, _sumSi;
    int _resum;

    double _sig = 1e-12, _noise = 1e-12;  // levels of the stronger and the weaker tone

    readonly Uart[] _uart;                // one decision per bit window, for each decoder
    long _n2;
    int _pol;                             // which polarity drives the text

    readonly List<RttyChar> _out = new();

    public int Taps1 => _h1r.Length;
    public int Decim1 => _d1;
    public double DemodRate => _fs2;

    public RttyChannel(int id, double inputRate, double nominalHz, double nowSec)
    {
        Id = id; NominalHz = nominalHz; CreatedSec = nowSec; LastSeenSec = nowSec;

        // A Kaiser low-pass around the channel, decimated to about 8 kHz.  The taps are mixed
        // down once here (h[n] * e^{-iwn} is the same for every output); the remaining rotation
        // per output sample is applied in Run.
        _d1 = Math.Max(1, (int)Math.Round(inputRate / 8000));
        _w1 = 2 * Math.PI * nominalHz / inputRate;
        {
            var hp = IqDecimator.Kaiser(0.5 * (inputRate / _d1) / inputRate, (inputRate / _d1 - 800) / inputRate, 70);
            int L = hp.Length;
            _h1r = new float[L]; _h1i = new float[L];
            for (int k = 0; k < L; k++)
            {
                // Tap k holds h[k]·e^{+iwk} and is stored reversed, so the oldest input sample
                // meets tap 0 in Dot4. The leftover factor e^{-iwn} is the rotation in Run.
                _h1r[L - 1 - k] = (float)(hp[k] * Math.Cos(_w1 * k));
                _h1i[L - 1 - k] = (float)(hp[k] * Math.Sin(_w1 * k));
            }
            // Outputs are _d1 input samples apart, so the rotation advances by e^{-iw·_d1} per
            // output.
            _stepR = Math.Cos(-_w1 * _d1); _stepI = Math.Sin(-_w1 * _d1);
        }

        _d2 = 4;
        // For example 48000 / 6 / 4 = 2000 Hz.
        _fs2 = inputRate / _d1 / _d2;                 // about 2 kHz
        // Samples per bit, about 2000 / 45.45 ≈ 44. _lw rounds it (minimum 4) and is the length of
        // the one-bit tone window.
        _lb = _fs2 / Baud;
        _lw = Math.Max(4, (int)Math.Round(_lb));
        _h2 = IqDecimator.Kaiser(0.5 * _fs2 / (inputRate / _d1), (_fs2 - 500) / (inputRate / _d1), 70);
        // Twice the filter length, so the window starting at _s2p never wraps.
        _s2r = new float[_h2.Length * 2]; _s2i = new float[_h2.Length * 2];
        _mr = new float[_lw]; _mi = new float[_lw]; _sr = new float[_lw]; _si = new float[_lw];
        _uart = [new(_lb, _lw), new(_lb, _lw)];
    }

    /// <summary>Nudge the tone pair toward measured values (smoothed, clamped).</summary>
    public void Nudge(double fineHz) =>
        FineHz = Math.Clamp(FineHz + 0.3 * (fineHz - FineHz), -60, 60);

    internal void Begin(long firstIndex)
    {
        // Rounds up to a multiple of _d1, so outputs fall on one grid whatever firstIndex is, for
        // example 7 → 12 for _d1 = 6.
        _next = (firstIndex + _d1 - 1) / _d1 * _d1;
        _rotR = 1; _rotI = 0;
    }

    /// <param name="rateIn">Input sample rate, for the timestamps.</param>
    internal void Run(float[] re, float[] im, int ringLen, long lastIndex, double rateIn)
    {
        int L = _h1r.Length;
        var fr = _h1r.AsSpan(); var fi = _h1i.AsSpan();
        while (_next <= lastIndex)
        {
            // Outputs whose filter window would start before sample 0 are skipped.
            if (_next - L + 1 < 0) { _next += _d1; continue; }

            int off = (int)((_next - L + 1) % ringLen);                 // chunk never wraps
            Dot4(fr, fi, new Span<float>(re, off, L), new Span<float>(im, off, L), out float accR, out float accI);
            double mr = accR * _rotR - accI * _rotI, mi = accR * _rotI + accI * _rotR;
            // the incremental rotation drifts in amplitude, so it is renormalised now and then
            double nr = _rotR * _stepR - _rotI * _stepI; _rotI = _rotR * _stepI + _rotI * _stepR; _rotR = nr;
            // Renormalises every 512 outputs.
            if (++_renorm == 512) { _renorm = 0; double m = 1 / Math.Sqrt(_rotR * _rotR + _rotI * _rotI); _rotR *= m; _rotI *= m; }

            Stage2((float)mr, (float)mi, _next / rateIn);
            _next += _d1;
        }
    }

    /// <summary>Moves the characters decoded since the last call into <paramref name="into"/>.</summary>
    public int Drain(List<RttyChar> into)
    {
        int n = _out.Count;
        into.AddRange(_out);
        _out.Clear();
        return n;
    }

    // Complex dot product of the taps with a stretch of the input, vectorised where the hardware allows.
    static void Dot4(Span<float> hr, Span<float> hi, Span<float> xr, Span<float> xi, out float yr, out float yi)
    {
        int L = hr.Length;
        int i = 0;
        float yrv = 0, yiv = 0, yi1 = 0, yi2 = 0;
        // The vector path needs at least two full vectors. Cast drops the partial tail, and the
        // scalar loop finishes it from i.
        if (Vector.IsHardwareAccelerated && L >= Vector<float>.Count * 2)
        {
            var hrv = MemoryMarshal.Cast<float, Vector<float>>(hr);
            var hiv = MemoryMarshal.Cast<float, Vector<float>>(hi);
            var xrv = MemoryMarshal.Cast<float, Vector<float>>(xr);
            var xiv = MemoryMarshal.Cast<float, Vector<float>>(xi);
            var ar = Vector<float>.Zero; var ai1 = Vector<float>.Zero; var ai2 = Vector<float>.Zero; var ai3 = Vector<float>.Zero;
            for (int j = 0; j < hrv.Length; j++)
            { ar += hrv[j] * xrv[j]; ai1 += hiv[j] * xiv[j]; ai2 += hrv[j] * xiv[j]; ai3 += hiv[j] * xrv[j]; }
            yrv = Vector.Sum(ar); yiv = Vector.Sum(ai1); yi1 = Vector.Sum(ai2); yi2 = Vector.Sum(ai3);
            i = hrv.Length * Vector<float>.Count;
        }
        for (; i < L; i++)
        { yrv += hr[i] * xr[i]; yiv += hi[i] * xi[i]; yi1 += hr[i] * xi[i]; yi2 += hi[i] * xr[i]; }
        // (hr + i·hi)(xr + i·xi) has real part hr·xr − hi·xi and imaginary part hr·xi + hi·xr.
        yr = yrv - yiv; yi = yi1 + yi2;
    }

    // ---------- stage 2 ----------
    void Stage2(float re, float im, double tSec)
    {
        int n2 = _h2.Length;
        // Each sample is written at p and p + n2, so n2 contiguous samples always follow _s2p.
        _s2r[_s2p] = re; _s2i[_s2p] = im; _s2r[_s2p + n2] = re; _s2i[_s2p + n2] = im;  // double-buffer
        _s2p = (_s2p + 1) % n2;
        // The filter runs only on every _d2-th sample, which decimates by 4.
        if (++_s2phase < _d2) return;  _s2phase = 0;

        float zr = 0, zi = 0;
        // After the advance, _s2p … _s2p + n2 − 1 runs from the oldest sample to the newest.
        for (int i = 0; i < n2; i++) { zr += _h2[i] * _s2r[_s2p + i]; zi += _h2[i] * _s2i[_s2p + i]; }

        // Discriminator: compare the two tones directly.
        Demod(zr, zi, tSec);
    }

    // Tones relative to the channel's own centre; the LO phases rotate to hold them.
    void Demod(float zr, float zi, double tSec)
    {
        // Per-sample phase steps in radians for tones at ±85 Hz plus FineHz, for example
        // 2π·85/2000 ≈ 0.267 at 2 kHz.
        double markHz = 2 * Math.PI * (+ShiftHz / 2 + FineHz) / _fs2, spaceHz = 2 * Math.PI * (-ShiftHz / 2 + FineHz) / _fs2;
        _phM -= markHz; _phS -= spaceHz;
        // One wrap is enough while each step stays below π.
        if (_phM > Math.PI) _phM -= 2 * Math.PI; else if (_phM < -Math.PI) _phM += 2 * Math.PI;
        if (_phS > Math.PI) _phS -= 2 * Math.PI; else if (_phS < -Math.PI) _phS += 2 * Math.PI;
        double cm = Math.Cos(_phM), sm = Math.Sin(_phM), cs = Math.Cos(_phS), ss = Math.Sin(_phS);
        float vMr = (float)(zr * cm - zi * sm), vMi = (float)(zr * sm + zi * cm);
        float vSr = (float)(zr * cs - zi * ss), vSi = (float)(zr * ss + zi * cs);

        // Running sums of each tone, mixed to zero, over the last _lw samples (one bit). Their
        // magnitudes are the tone levels.
        _sumMr += vMr - _mr[_mp]; _sumMi += vMi - _mi[_mp];
        _sumSr += vSr - _sr[_mp]; _sumSi += vSi - _si[_mp];
        _mr[_mp] = vMr; _mi[_mp] = vMi; _sr[_mp] = vSr; _si[_mp] = vSi;
        _mp = (_mp + 1) % _lw;
        // Every 4096 samples the sums are rebuilt from the buffers to drop accumulated rounding
        // error.
        if (++_resum == 4096)
        {
            _resum = 0; _sumMr = _sumMi = _sumSr = _sumSi = 0;
            for (int i = 0; i < _lw; i++) { _sumMr += _mr[i]; _sumMi += _mi[i]; _sumSr += _sr[i]; _sumSi += _si[i]; }
        }

        double mag = Math.Sqrt(_sumMr * _sumMr + _sumMi * _sumMi);
        double spc = Math.Sqrt(_sumSr * _sumSr + _sumSi * _sumSi);
        // The channel is open only while the stronger tone stands well above the weaker one.
        double sum = mag + spc;
        double a = 1.0 / (1.0 * _fs2), b = 1.0 / (0.3 * _fs2);     // noise follows over 1 s, signal over 0.3 s

        _noise += a * (Math.Min(mag, spc) - _noise);
        _sig += b * (Math.Max(mag, spc) - _sig);
        // Open when the stronger tone's level is more than twice the weaker's.
        bool open = _sig > 2 * _noise;

        // x runs from +1 (pure mark) to −1 (pure space), and is 0 when both sums are zero.
        float x = sum > 0 ? (float)((mag - spc) / sum) : 0;
        long n = _n2++;

        // Decode both polarities; the text follows whichever one frames characters better.
        for (int p = 0; p < 2; p++)
            if (_uart[p].Step(n, p == 0 ? x : -x, open, out int code, out bool ok, out float q))
            {
                var ch = _uart[p].Baudot.Decode(code);
                // Moving average with weight 0.1 per framed character, starting at 0.5.
                _uart[p].Good += 0.1 * ((ok ? 1.0 : 0.0) - _uart[p].Good);
                if (p == _pol)
                {
                    if (ok) { CharsOk++; LastGoodSec = tSec; }
                    else CharsBad++;
                    if (!ok) _out.Add(new RttyChar('\u0001', false, q, tSec));
                    else if (ch != '\0') _out.Add(new RttyChar(ch, true, q, tSec));
                }
            }

        // adopt whichever polarity decodes more, with hysteresis
        int other = 1 - _pol;
        // The switch needs 8 characters on the other decoder and a lead of 0.3. The bad marker
        // makes the tracker end the current word unclean.
        if (_uart[other].Count >= 8 && _uart[other].Good > _uart[_pol].Good + 0.3)
        { _pol = other; _out.Add(new RttyChar('\u0001', false, 0, tSec)); }
    }

    // ---------- asynchronous RTTY framing: start bit + 5 data + stop ----------
    sealed class Uart
    {
        readonly double _lb;
        readonly int _lw;
        /// <summary>
        /// 512 samples cover one 7-bit character (about 308 samples at 44 per bit) with room to
        /// spare.
        /// </summary>
        const int Hist = 512;
        readonly float[] _d = new float[Hist];
        long _n = -1;
        int _state, _bit;
        double _t0;
        int _code;
        float _q;
        public readonly Decoder Baudot = new();
        public double Good = 0.5;
        public int Count;
        public Uart(double lb, int lw) { _lb = lb; _lw = lw; }
        float D(long i) => _d[(int)(i % Hist)];

        // _scan never moves below the history the ring buffer still holds.  The start of a
        // character is found by scanning for the mark-to-space edge of its start bit.
        long _scan;

        public bool Step(long n, float d, bool open, out int code, out bool ok, out float q)
        {
            code = 0; ok = false; q = 0;
            _n = n; _d[(int)(n % Hist)] = d;
            // A closed squelch abandons any character in progress and restarts scanning at the
            // next sample.
            if (!open) { _state = 0; _scan = n + 1; return false; }
            // Keeps the scan 8 samples inside the history.
            if (_scan < n - Hist + 8) _scan = n - Hist + 8;

            long a;
            float v;
            double conf;
            while (true)
            {
                if (_state == 0)
                {
                    // start bit: find the mark-to-space edge, interpolate it for the bit clock
                    bool found = false;
                    while (_scan <= n)
                    {
                        if (_scan >= 1 && D(_scan - 1) >= 0 && D(_scan) < 0)
                        {
                            // Linear interpolation of the crossing, for example 0.3 followed by
                            // −0.1 gives frac 0.75.
                            double frac = D(_scan - 1) / (D(_scan - 1) - D(_scan));
                            // Half a bit (using the rounded _lw) after the edge.
                            _t0 = _scan - 1 + frac + _lw / 2.0;     // centre of start bit
                            _bit = -1; _code = 0; _q = 1; _state = 1; _scan++;
                            found = true; break;
                        }
                        _scan++;
                    }
                    if (!found) return false;
                }

                // Bit −1 is the start bit, 0–4 are data and 5 is the stop bit, spaced _lb apart.
                double center = _t0 + (_bit + 1) * _lb;
                if (n < Math.Ceiling(center)) return false;
                a = (long)Math.Floor(center); double fr = center - a;
                // Interpolates between neighbours, and falls back to D(n) when the next sample has
                // not arrived.
                v = a + 1 <= n ? (float)(D(a) * (1 - fr) + D(a + 1) * fr) : D(n);
                conf = Math.Abs(v);

                if (_bit == -1)
                {   // start bit must be a confident space, else this isn't a character
                    // A weak start bit drops the attempt, and scanning resumes past the edge that
                    // was found.
                    if (v > -0.15f) _state = 0;
                    else { _q = (float)Math.Min(_q, conf); _bit = 0; }
                    continue;
                }
                if (_bit >= 5) break;
                // Data bits arrive least significant first, with mark meaning 1.
                if (v > 0) _code |= (1 << _bit);
                _q = (float)Math.Min(_q, conf);
                _bit++; continue;
            }

            ok = v > 0.15f;   // stop bit: a confident mark
            _q = (float)Math.Min(_q, conf);

            code = _code; q = _q; Count++;
            // The next edge search never starts before the stop-bit sample.
            _state = 0; _scan = Math.Max(_scan, a);
            return true;
        }
    }
}
