using System;
using System.Collections.Generic;

namespace DaldeLia.Core.Display
{
    /// <summary>
    /// One S-meter auto-calibration run for a (device, band) pair: collects
    /// (dbfs, strength) readings, one per new sequence number, until
    /// TargetPoints arrive or MaxSec pass; the result counts as calibrated only
    /// with at least three points.
    /// </summary>
    public sealed class SMeterAutoCal
    {
        public const int TargetPoints = 8;
        public const double MaxSec = 30;
        public const string BusyText = "S-meter is being calibrated – please wait";

        public string Device { get; }
        public string Band { get; }
        public bool Done { get; private set; }
        public int NoSpectrum { get; private set; }   // readings that arrived without a spectrum value
        public List<double[]> Points { get; } = new List<double[]>();
        public string Key => SMeterCalibration.Key(Device, Band);
        public bool Ok => SMeterCalibration.IsCalibrated(Points);

        private readonly double _start;
        /// <summary>
        /// Last sequence number consumed; a reading still carrying the starting number is ignored.
        /// </summary>
        private int _seq;

        public SMeterAutoCal(string device, string band, double nowSec, int seq)
        {
            Device = device; Band = band; _start = nowSec; _seq = seq;
        }

        /// <summary>Register one reading; dbfs may be NaN (no spectrum yet — counted, not stored); returns true when the run is over.</summary>
        public bool Feed(double nowSec, double dbfs, double? strengthDb, int seq)
        {
            if (Done) return true;
            // Repeats of the same seq are skipped. A null strength neither counts nor advances
            // _seq.
            if (seq != _seq && strengthDb != null)
            {
                _seq = seq;
                // Add also silently drops a NaN strength, which then counts neither as a point nor
                // as NoSpectrum.
                if (double.IsFinite(dbfs)) SMeterCalibration.Add(Points, dbfs, strengthDb.Value);
                else NoSpectrum++;
            }
            // The timeout is checked on every call, including ignored readings, so polling alone
            // ends a stalled run.
            if (Points.Count >= TargetPoints || nowSec - _start >= MaxSec) Done = true;
            return Done;
        }

        /// <summary>Toggles twice per second while the run is under way.</summary>
        public bool BlinkOn(double nowSec) => (int)Math.Floor((nowSec - _start) * 2) % 2 == 0;
        /// <summary>
        /// Ok needs MinPoints (3), so a run that times out with fewer points reports failure.
        /// </summary>
        public string Result() => Ok ? $"S-meter {Band} ({Device}): done – calibrated ({Points.Count} points)"
            : $"S-meter {Band} ({Device}): done – too few readings ({Points.Count} of at least {SMeterCalibration.MinPoints}), previous calibration kept"
              + (NoSpectrum > 0 ? " – no spectrum in the RX channel (is the decoder running?)" : "");
    }
}
