using System;

namespace DaldeLia.Core.Display
{
    /// <summary>
    /// SNR metering: peak bin in a ±HalfWidthHz window, referenced to a 500 Hz
    /// noise bandwidth plus a bias correction.
    /// </summary>
    public static class MeterSignal
    {
        public const double HalfWidthHz = 100;          // -100..+100 Hz
        public const double RefBandwidthHz = 500;       // reference noise bandwidth
        /// <summary>Equivalent noise bandwidth of the analysis window in bins.</summary>
        public const double EnbwBins = 2;
        /// <summary>
        /// BiasDb starts at this value. Being static, a change applies to every reading.
        /// </summary>
        public const double MeasuredBiasDb = 0.6;

        public static double BiasDb { get; set; } = MeasuredBiasDb;   // added to every SNR reading

        /// <summary>SNR colour-zone bounds (dB).</summary>
        public const double GreenLo = 8, GreenHi = 20;

        /// <summary>Peak bin inside ±halfWidthHz of hz and its height; -1 when the window misses the spectrum.</summary>
        public static int PeakBin(float[] rel, int len, double firstBinHz, double binHz, double hz,
                                  double halfWidthHz, out float peak)
        {
            peak = float.NaN;
            // The negated test also rejects a NaN bin width.
            if (!(binHz > 0)) return -1;
            if (len <= 0 || double.IsNaN(hz)) return -1;
            // Only bins whose centre lies inside the window count. Example: hz 700, first bin 0
            // Hz, 5.86 Hz bins → bins 103…136.
            int i0 = (int)Math.Ceiling((hz - halfWidthHz - firstBinHz) / binHz);
            int i1 = (int)Math.Floor((hz + halfWidthHz - firstBinHz) / binHz);
            // A window wholly off the spectrum leaves i0 > i1; the loop is skipped and -1 is
            // returned with peak NaN.
            i0 = Math.Max(0, i0); i1 = Math.Min(len - 1, i1);
            int peakIdx = -1;
            for (int i = i0; i <= i1; i++) if (peakIdx < 0 || rel[i] > peak) { peak = rel[i]; peakIdx = i; }
            return peakIdx;
        }

        /// <summary>SNR (dB/500 Hz) from the relative peak height: scaled by the ratio of 500 Hz to a two-bin noise bandwidth, plus BiasDb.</summary>
        public static double Snr500(double relPeakDb, double binHz) =>
            relPeakDb - 10 * Math.Log10(RefBandwidthHz / (2 * binHz)) + BiasDb;
    }
}
