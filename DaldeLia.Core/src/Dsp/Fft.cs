/*
 * Computes a forward FFT in place. The constructor builds a bit-reversal table and the half-length
 * cosine and negative-sine twiddle tables once per size. Transform first reorders the input arrays
 * into bit-reversed order, then runs butterfly passes whose span doubles each time, from 2 up to
 * n.
 */
namespace DaldeLia.Core.Dsp;

/// <summary>In-place radix-2 complex FFT, forward (e^-j), unscaled; bin 0 = DC.</summary>
public sealed class Fft
{
    private readonly int _n;
    private readonly int[] _rev;
    private readonly double[] _cos, _sin;

    public Fft(int n)
    {
        // n & (n - 1) is zero only for powers of two: 8 & 7 = 0, but 12 & 11 = 8.
        if (n < 2 || (n & (n - 1)) != 0) throw new ArgumentException("FFT size must be a power of two", nameof(n));
        _n = n;
        _rev = new int[n];
        int bits = 0;
        while ((1 << bits) < n) bits++;
        for (int i = 0; i < n; i++)
        {
            int r = 0;
            // Mirrors the low bits of i: for n = 8, i = 1 (001) gives r = 4 (100).
            for (int b = 0; b < bits; b++) if ((i & (1 << b)) != 0) r |= 1 << (bits - 1 - b);
            _rev[i] = r;
        }
        _cos = new double[n / 2];
        _sin = new double[n / 2];
        for (int i = 0; i < n / 2; i++)
        {
            _cos[i] = Math.Cos(2 * Math.PI * i / n);
            _sin[i] = -Math.Sin(2 * Math.PI * i / n);
        }
    }

    public void Transform(double[] re, double[] im)
    {
        for (int i = 0; i < _n; i++)
        {
            int j = _rev[i];
            // Swapping only when j > i exchanges each pair once; a second swap would undo it.
            if (j > i)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (int len = 2; len <= _n; len <<= 1)
        {
            int half = len >> 1, step = _n / len;
            for (int s = 0; s < _n; s += len)
                for (int k = 0; k < half; k++)
                {
                    // For len = n, step is 1 and all n/2 twiddles are used; for len = 2, only
                    // index 0 (1 + 0j).
                    double wr = _cos[k * step], wi = _sin[k * step];
                    int a = s + k, b = a + half;
                    double tr = re[b] * wr - im[b] * wi;
                    double ti = re[b] * wi + im[b] * wr;
                    // re[b] is written before re[a] because both results need the old value of
                    // re[a].
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                }
        }
    }
}
