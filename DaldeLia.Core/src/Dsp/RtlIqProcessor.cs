using System.Numerics;

namespace DaldeLia.Core.Dsp;

/// <summary>
/// RTL-SDR raw 8-bit I/Q data → rotation by +fs/4 → FIR low-pass and decimation → output:
/// interleaved float I/Q pairs at the output rate.
/// </summary>
public sealed class RtlIqProcessor
{
    public const int PairsPerBlock = 2048;

    public int OutputRate { get; }
    public int Factor { get; }
    /// <summary>IQ rate of the device stream.</summary>
    public int InputRate => OutputRate * Factor;
    public double ShiftHz => InputRate / 4.0;
    public bool Invert { get; set; }

    /// <summary>Decimation factor such that the device rate lies between about 0.9 and 3.2 MS/s.</summary>
    public static int FactorFor(int outputRate)
    {
        if (outputRate <= 0) throw new ArgumentOutOfRangeException(nameof(outputRate));
        // Starts near 1 MS/s, then steps up past 900,001 and down under 3.2 MS/s: 48 kHz gives 21
        // (1.008 MS/s), 12 kHz gives 83 (996 kS/s). Never below 1.
        int f = (int)Math.Round(1_000_000.0 / outputRate);
        while (f * (long)outputRate < 900_001 * 1L) f++;
        while (f * (long)outputRate > 3_200_000 * 1L && f > 1) f--;
        return Math.Max(1, f);
    }

    public RtlIqProcessor(int outputRate, int factor = 0)
    {
        OutputRate = outputRate;
        Factor = factor > 0 ? factor : FactorFor(outputRate);
        _taps = Design(Factor);
        // After Compact fewer than taps samples remain, so at least 262144 slots are free per
        // channel.
        _bi = new float[_taps.Length + 262144]; _bq = new float[_bi.Length];
    }

    public int TapCount => _taps.Length;

    /// <summary>FIR low-pass for decimation: Kaiser-windowed (β=5.65) sinc with its cutoff at half
    /// the output rate, length from a 52 dB attenuation estimate, normalized to unity gain.</summary>
    public static float[] Design(int factor)
    {
        // Used only for the length n = ceil(52 / (2.285·ω)), made odd; factor 21 gives 761 taps,
        // factor 4 gives 145.
        double cutOmega = 2 * Math.PI * 0.1 / factor;   // rad per input sample
        int n = (int)Math.Ceiling(52.0 / (2.285 * cutOmega)) | 1;
        // Factor 1 needs no filtering, so a single unity tap is returned.
        if (factor == 1) return [1f];
        double sinc = 0.5 / factor;                      // cutoff as a fraction of the input rate
        double beta = 5.65;
        return WindowedSinc(n, sinc, beta);
    }

    /// <summary>The Kaiser-windowed sinc of <paramref name="n"/> taps with its cutoff
    /// <paramref name="sinc"/> as a fraction of the input rate; also the RTTY channel's design.</summary>
    internal static float[] WindowedSinc(int n, double sinc, double beta)
    {
        var taps = new double[n];
        double sum = 0;
        double mid = (n - 1) / 2.0;
        double i0b = I0(beta);
        for (int i = 0; i < n; i++)
        {
            double t = i - mid;
            double sv = t == 0 ? 2 * sinc : Math.Sin(2 * Math.PI * sinc * t) / (Math.PI * t);
            double r = t / mid;
            // This is the Kaiser window I0(β√(1−r²))/I0(β) with r from −1 to 1; Max(0, …) guards
            // against rounding just below zero.
            double w = I0(beta * Math.Sqrt(Math.Max(0, 1 - r * r))) / i0b;
            taps[i] = sv * w;
            sum += taps[i];
        }
        var f = new float[n];
        // Divided by the sum for unity gain at DC.
        for (int i = 0; i < n; i++) f[i] = (float)(taps[i] / sum);
        return f;
    }

    private static double I0(double x)
    {
        // Power series of I0, multiplying (x/2k)² onto each term; it stops after 50 terms or when
        // a term falls below 1e-12 of the sum.
        double sum = 1, term = 1;
        for (int k = 1; k < 50; k++)
        {
            term *= (x / (2 * k)) * (x / (2 * k));
            sum += term;
            if (term < 1e-12 * sum) break;
        }
        return sum;
    }

    /// <summary>Output block: interleaved I/Q floats and their count, peak amplitude (0..1) of the
    /// raw input since the last block, and the fraction of clipped raw samples.</summary>
    public event Action<float[], int, float, float>? Block;

    private readonly float[] _taps;
    private readonly float[] _out = new float[PairsPerBlock * 2];
    private float[] _bi, _bq;   // staging: I and Q after rotation
    private int _n, _phase;     // samples in staging, phase 0..3 for the +fs/4 rotation
    private int _skip;          // next starting position of the filter output (index)
    private int _outN;
    /// <summary>Peak amplitude since the last block and the clipping count.</summary>
    private float _peak;
    private int _clip, _cnt;

    public void Push(Span<byte> raw)       // interleaved unsigned 8-bit I/Q
    {
        int pairs = raw.Length / 2;
        for (int base_ = 0; base_ < pairs;)
        {
            int space = _bi.Length - _n;
            if (space <= 0) { Compact(); space = _bi.Length - _n; }
            int take = Math.Min(space, pairs - base_);
            for (int i = 0; i < take; i++)
            {
                int hi = raw[2 * (base_ + i)], lo = raw[2 * (base_ + i) + 1];
                // A pair counts as clipped when either byte is 0 or 255.
                if (hi is 0 or 255 || lo is 0 or 255) _clip++;
                // Bytes map to about ±1 around the midpoint 127.5.
                float x = (hi - 127.5f) * (1f / 127.5f), q = (lo - 127.5f) * (1f / 127.5f);
                float m = Math.Max(Math.Abs(x), Math.Abs(q));
                if (m > _peak) _peak = m;
                // +fs/4: z = (I + jQ)·j^phase
                float ri, rq;
                // Multiplying by j^phase advances 90° per sample, a shift of +fs/4; for phase 1,
                // (x + jq)·j = −q + jx.
                switch (_phase)
                {
                    case 0: ri = x; rq = q; break;
                    case 1: ri = -q; rq = x; break;
                    case 2: ri = -x; rq = -q; break;
                    default: ri = q; rq = -x; break;
                }
                // The phase is kept across Push calls so the rotation stays continuous between
                // buffers.
                _phase = (_phase + 1) & 3;
                _bi[_n + i] = ri; _bq[_n + i] = rq;
            }
            _cnt += take;
            _n += take; base_ += take;
            Filter();
        }
    }

    private void Filter()
    {
        int L = _taps.Length;
        // One output is made per Factor input samples once a full filter window is staged.
        while (_skip + L <= _n)
        {
            float ai = Dot(_bi, _skip);
            float aq = Dot(_bq, _skip);
            // Negating Q mirrors the spectrum.
            if (Invert) aq = -aq;
            _out[_outN++] = ai;
            _out[_outN++] = aq;
            _skip += Factor;
            if (_outN == _out.Length)
            {
                // Clipped pairs divided by all pairs seen since the last block.
                float clip = _cnt > 0 ? (float)_clip / _cnt : 0;
                // The same _out array is reused, so a handler that keeps the data must copy it
                // before returning.
                Block?.Invoke(_out, _outN, Math.Min(1f, _peak), clip);
                _outN = 0; _peak = 0; _clip = 0; _cnt = 0;
            }
        }
    }

    private float Dot(float[] x, int off)
    {
        float[] h = _taps;
        int L = h.Length;
        // Without hardware support (Mono) Vector<float> runs several times slower than a plain loop.
        if (!System.Numerics.Vector.IsHardwareAccelerated)
        {
            float p = 0;
            for (int j = 0; j < L; j++) p += x[off + j] * h[j];
            return p;
        }
        int k = 0, VW = System.Numerics.Vector<float>.Count;
        var sumv = System.Numerics.Vector<float>.Zero;
        var xs = x.AsSpan(off, L); var hs = h.AsSpan(0, L);
        // Works Vector<float>.Count lanes at a time, then a scalar tail; the summation order
        // differs slightly from a plain loop.
        for (; k <= L - VW; k += VW)
            sumv += new System.Numerics.Vector<float>(xs.Slice(k, VW)) * new System.Numerics.Vector<float>(hs.Slice(k, VW));
        float s = System.Numerics.Vector.Dot(sumv, System.Numerics.Vector<float>.One);
        for (; k < L; k++) s += xs[k] * hs[k];
        return s;
    }

    private void Compact()
    {
        int rest = _n - _skip;
        // Samples from _skip on are kept so the next filter window starts at index 0.
        Array.Copy(_bi, _skip, _bi, 0, rest);
        Array.Copy(_bq, _skip, _bq, 0, rest);
        _n = rest; _skip = 0;
    }

    /// <summary>Tuner frequency for an RF frequency behind a mixer: LO+RF, or LO−RF when
    /// loMinusRf; without a mixer (LO ≤ 0) the RF frequency itself.</summary>
    public static double TuningHz(double rfHz, double loHz, bool loMinusRf) =>
        loHz <= 0 ? rfHz : loMinusRf ? loHz - rfHz : loHz + rfHz;

    /// <summary>Integer part of a ppm correction.</summary>
    public static int PpmInteger(double ppm) => (int)Math.Truncate(ppm);

    /// <summary>Frequency to request so that the fractional part of the ppm correction is compensated.</summary>
    public static double RequestHz(double wantHz, double ppm)
    {
        double r = ppm - PpmInteger(ppm);
        // Example: 12.4 ppm leaves 0.4, so 100 MHz is requested as about 99,999,960 Hz.
        return wantHz / (1 + r * 1e-6);
    }

    // R820T tuner range (24 MHz ... 1.766 GHz).
    public const double R820tMinHz = 24e6, R820tMaxHz = 1.766e9;

    /// <summary>Checks the tuning limits; returns an error message or null.</summary>
    public static string? Validate(double rfHz, double loHz, bool loMinusRf)
    {
        if (loHz > 0)
        {
            if (rfHz < 100e3 || rfHz > 30e6)
                return $"With mixer offset, 0.1 … 30 MHz is possible (selected {rfHz / 1e6:0.000} MHz).";
            // LO 125 MHz and RF 7 MHz give 132 MHz, or 118 MHz when loMinusRf.
            double tuner = TuningHz(rfHz, loHz, loMinusRf);
            if (tuner < R820tMinHz || tuner > R820tMaxHz)
                return $"Tune frequency of the RTL-SDR {tuner / 1e6:0.000} MHz is outside 24 … 1766 MHz (R820T). Check the mixer offset.";
            return null;
        }
        if (rfHz < R820tMinHz || rfHz > R820tMaxHz)
            return $"Without a mixer (offset 0) the RTL-SDR (R820T) receives 24 … 1766 MHz (selected {rfHz / 1e6:0.000} MHz). For HF, enter a mixer/upconverter and its offset.";
        return null;
    }
}
