using System;
using System.Globalization;

namespace DaldeLia.Core.Display
{
    /// <summary>
    /// Scale math shared by the S meter and the SNR meter: the scales are
    /// sqrt(dB), which emphasises the weak end.
    /// </summary>
    public static class MeterScale
    {
        /// <summary>SNR (db500) scale: -10…60 dB, sqrt scale.</summary>
        public const double SnrMin = -10, SnrMax = 60;
        /// <summary>S meter scale: S0…S9+60 dB, sqrt scale.</summary>
        public const double SMin = -54, SMax = 60;

        /// <summary>sqrt scale position (0…1) of a dB value within [lo, hi].</summary>
        public static double Fraction(double v, double lo, double hi) => Math.Sqrt((Math.Clamp(v, lo, hi) - lo) / (hi - lo));
        /// <summary>Inverse of <see cref="Fraction"/>.</summary>
        public static double Value(double frac, double lo, double hi) => lo + Math.Clamp(frac, 0, 1) * Math.Clamp(frac, 0, 1) * (hi - lo);

        /// <summary>
        /// Example: 25 dB → sqrt(35/70) ≈ 0.71, so the lower half of the arc covers only -10…7.5
        /// dB.
        /// </summary>
        public static double SnrFraction(double db) => Fraction(db, SnrMin, SnrMax);
        public static double SFraction(double dbOverS9) => Fraction(dbOverS9, SMin, SMax);

        /// <summary>S/S9+ label: 6 dB per S unit below S9 (rounded to a whole S unit), beyond that "S9+NN".</summary>
        public static string SText(double dbOverS9)
        {
            if (dbOverS9 <= 0)
            {
                // Uses 6 dB per S unit, with midpoints rounded to even: -18 dB → S6, -21 dB → 5.5
                // → S6. Anything below -54 dB stays S0.
                int s = (int)Math.Round(9 + dbOverS9 / 6.0);
                return "S" + Math.Clamp(s, 0, 9).ToString(CultureInfo.InvariantCulture);
            }
            // 12.4 dB → "S9+12"; values up to 0.5 dB read "S9+0".
            return "S9+" + Math.Round(dbOverS9).ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
