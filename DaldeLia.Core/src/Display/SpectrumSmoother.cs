using System.Numerics;

namespace DaldeLia.Core.Display;

/// <summary>
/// Time smoothing of the FFT bins for the spectrum and waterfall: an exponential average
/// and a peak hold that decays by a fixed dB step per update.
/// </summary>
public static class SpectrumSmoother
{
    /// <summary>
    /// Exponential average and decaying peak hold per bin, vectorised with
    /// <see cref="Vector{T}"/> and finished bin by bin. The first call copies the input.
    /// </summary>
    public static void Update(float[] x, float[] avg, float[] peak,
        int n, float alpha, float decayDb, bool first)
    {
        // The first call only copies n bins; alpha and decayDb are ignored.
        if (first)
        {
            Array.Copy(x, avg, n);
            Array.Copy(x, peak, n);
            return;
        }
        int width = Vector<float>.Count;
        int i = 0;
        var a = new Vector<float>(alpha);
        var d = new Vector<float>(decayDb);
        // Whole vectors are done first, and the loop below does the remaining bins with the same
        // formulas. All three arrays need at least n elements.
        for (; i + width <= n; i += width)
        {
            var xv = new Vector<float>(x, i);
            var av = new Vector<float>(avg, i);
            (av + (xv - av) * a).CopyTo(avg, i);
            Vector.Max(xv, new Vector<float>(peak, i) - d).CopyTo(peak, i);
        }
        for (; i < n; i++)
        {
            // Example: alpha 0.25, avg 10, x 20 gives 12.5. With decayDb 1, a peak of −50 and x
            // −60 give a peak of −51.
            avg[i] += alpha * (x[i] - avg[i]);
            peak[i] = Math.Max(x[i], peak[i] - decayDb);
        }
    }
}
