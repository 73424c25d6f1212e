/*
 * Builds spectral window coefficient arrays: each method allocates an n-sample array and fills it
 * with a cosine sum, one periodic and one symmetric.
 */
using System;

namespace DaldeLia.Core.Dsp
{
    /// <summary>Spectral window functions.</summary>
    public static class WindowFunctions
    {
        /// <summary>4-term Blackman-Harris (coefficients 0.35875, 0.48829, 0.14128, 0.01168), periodic.</summary>
        public static double[] BlackmanHarris(int n)
        {
            var w = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Dividing by n makes the window periodic; at i = 0 the sum gives 0.00006, and
                // there is no matching end sample at i = n.
                double x = 2 * Math.PI * i / n;
                w[i] = 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
            }
            return w;
        }

        /// <summary>Classic Blackman (0.42, 0.5, 0.08), symmetric.</summary>
        public static double[] Blackman(int n)
        {
            var w = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Dividing by n − 1 makes the window symmetric, so both ends reach 0.42 − 0.5 +
                // 0.08 = 0.
                double x = 2 * Math.PI * i / (n - 1);
                w[i] = 0.42 - 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2 * x);
            }
            return w;
        }
    }
}
