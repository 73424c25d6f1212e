namespace DaldeLia.Core.Rtty;

/// <summary>FIR design for the decimation stages of an RTTY channel.</summary>
public static class IqDecimator
{
    /// <summary>Kaiser-windowed sinc low-pass. <paramref name="cutoffFrac"/> is the -6 dB point and
    /// <paramref name="transitionFrac"/> the full transition width, both as fractions of the input
    /// rate; length and β follow Kaiser's estimates for <paramref name="attenDb"/> stop-band
    /// attenuation. Odd length, normalized to unity gain at DC.</summary>
    public static float[] Kaiser(double cutoffFrac, double transitionFrac, double attenDb)
    {
        double dw = 2 * Math.PI * Math.Max(transitionFrac, 1e-4);
        int n = Math.Max(3, (int)Math.Ceiling((attenDb - 8) / (2.285 * dw)) + 1) | 1;
        double beta = attenDb > 50 ? 0.1102 * (attenDb - 8.7)
            : attenDb >= 21 ? 0.5842 * Math.Pow(attenDb - 21, 0.4) + 0.07886 * (attenDb - 21) : 0;
        var taps = new double[n];
        double sum = 0, mid = (n - 1) / 2.0, i0b = I0(beta);
        for (int i = 0; i < n; i++)
        {
            double t = i - mid, r = t / mid;
            double sv = t == 0 ? 2 * cutoffFrac : Math.Sin(2 * Math.PI * cutoffFrac * t) / (Math.PI * t);
            taps[i] = sv * I0(beta * Math.Sqrt(Math.Max(0, 1 - r * r))) / i0b;
            sum += taps[i];
        }
        var f = new float[n];
        for (int i = 0; i < n; i++) f[i] = (float)(taps[i] / sum);
        return f;
    }

    static double I0(double x)
    {
        double sum = 1, term = 1;
        for (int k = 1; k < 50; k++)
        {
            term *= (x / (2 * k)) * (x / (2 * k));
            sum += term;
            if (term < 1e-12 * sum) break;
        }
        return sum;
    }
}
