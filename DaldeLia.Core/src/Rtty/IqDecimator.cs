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
        return Dsp.RtlIqProcessor.WindowedSinc(n, cutoffFrac, beta);
    }
}
