using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeLia.Core.Display
{
    /// <summary>
    /// Per-device S-meter calibration: (dBFS, trueStrength) reference points per
    /// band, looked up by "device|band" or by band alone. Fit: s = a + b·dbfs,
    /// slope clamped to [0.5, 1.5] when the points span at least 6 dB, 1 otherwise.
    /// </summary>
    public static class SMeterCalibration
    {
        /// <summary>Fewer points than this: not considered calibrated, the default scale is used.</summary>
        public const int MinPoints = 3;
        /// <summary>
        /// Add drops the oldest points first once this is exceeded.
        /// </summary>
        public const int MaxPoints = 60;

        public static void Add(List<double[]> pts, double dbfs, double strengthDb)
        {
            if (!double.IsFinite(dbfs) || !double.IsFinite(strengthDb)) return;
            // Stored rounded to 0.1 dB; duplicate readings are kept and weigh in the fit
            // repeatedly.
            pts.Add(new[] { Math.Round(dbfs, 1), Math.Round(strengthDb, 1) });
            while (pts.Count > MaxPoints) pts.RemoveAt(0);
        }

        /// <summary>
        /// Only arrays with at least two values count; a null list is never calibrated.
        /// </summary>
        public static bool IsCalibrated(List<double[]>? pts) => pts?.Count(p => p.Length >= 2) >= MinPoints;

        /// <summary>The fit itself: (s = offset + slope·dbfs) or null when fewer than three points.</summary>
        public static (double Offset, double Slope)? Fit(List<double[]>? pts)
        {
            if (!IsCalibrated(pts)) return null;
            var good = pts!.Where(x => x.Length >= 2).ToList();
            double mx = good.Average(x => x[0]), my = good.Average(x => x[1]);
            double sxx = good.Sum(x => (x[0] - mx) * (x[0] - mx));
            double sxy = good.Sum(x => (x[0] - mx) * (x[1] - my));
            double span = good.Max(x => x[0]) - good.Min(x => x[0]);
            // Example: (-80,-60), (-74,-54), (-68,-48) span 12 dB and give slope 1, offset 20.
            // Under 6 dB of span only the offset is fitted.
            double slope = span >= 6 && sxx > 0 ? Math.Clamp(sxy / sxx, 0.5, 1.5) : 1.0;
            return (my - slope * mx, slope);
        }

        /// <summary>Stable device key from the SDR source and device id; '|' in the id becomes '/' so it cannot clash with the band separator.</summary>
        public static string DeviceKey(string? source, string? id)
        {
            var s = string.IsNullOrWhiteSpace(source) ? "SDR" : source.Trim();
            // Example: ("rx", "a|b") → "rx a/b". A blank source becomes "SDR".
            var i = (id ?? "").Replace('|', '/').Trim();
            return i.Length == 0 ? s : $"{s} {i}";
        }
        /// <summary>Combined device/band key ("device|band").</summary>
        public static string Key(string device, string band) => device + "|" + band;

        /// <summary>Points for a band: the device's own first, then the band-only entry.</summary>
        public static List<double[]>? Lookup(IReadOnlyDictionary<string, List<double[]>>? cal, string device, string band)
        {
            if (cal == null) return null;
            // A device entry wins even with too few points to fit; the band-only entry is then not
            // consulted.
            return cal.TryGetValue(Key(device, band), out var p) ? p : (cal.TryGetValue(band, out var q) ? q : null);
        }

        /// <summary>Calibrated strength of a reading; null when the band is uncalibrated (caller falls back to the default scale).</summary>
        public static double? Map(List<double[]>? pts, double dbfs)
        {
            var f = Fit(pts);
            return f == null ? null : f.Value.Offset + f.Value.Slope * dbfs;
        }
    }
}
