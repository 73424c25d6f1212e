using System;

namespace DaldeLia.Core.Display
{
    /// <summary>
    /// Mechanical-needle dynamics for the spectrum-display meters: an envelope
    /// (fast attack via AttackMs, decay via DecayMs) drives a second-order needle
    /// settling in SettleMs with damping ratio Damping, plus a peak-hold marker
    /// that stays up PeakHoldMs and then glides down the scale.
    /// </summary>
    public sealed class MeterBallistics
    {
        public double AttackMs { get; set; } = 10;
        public double DecayMs { get; set; } = 300;
        /// <summary>Damping ratio ζ: 0.7 = slightly underdamped (overshoots the mark by about 5 %).</summary>
        public double Damping { get; set; } = 0.7;
        /// <summary>Needle settling time of the second-order transient.</summary>
        public double SettleMs { get; set; } = 300;
        /// <summary>How long the peak marker stays put at its maximum.</summary>
        public double PeakHoldMs { get; set; } = 2000;
        /// <summary>Glide speed of the descending marker (fraction of the scale per second).</summary>
        public double PeakFallPerSec { get; set; } = 0.25;

        /// <summary>Envelope in the caller's units; NaN until the first sample.</summary>
        public double Envelope { get; private set; } = double.NaN;
        /// <summary>The needle's position (0…1 plus a small overshoot).</summary>
        public double Needle { get; private set; }
        /// <summary>The peak-hold marker's position (0…1.02); it drifts down after the hold period.</summary>
        public double Peak { get; private set; }

        /// <summary>
        /// _vel is the needle velocity in scale units per second; _peakAge counts seconds since
        /// Peak last rose.
        /// </summary>
        private double _vel, _peakAge;

        public void Reset()
        {
            // NaN makes the next Step restart the envelope from its floor.
            Envelope = double.NaN;
            Needle = 0;
            _vel = 0;
            Peak = 0;
            _peakAge = 0;
        }

        /// <param name="value">Input in the caller's units (units below the envelope decay at DecayMs); NaN reads as floor.</param>
        /// <param name="dtSec">Seconds since the last step (≤ 0 and > 0.25 are ignored / clamped).</param>
        /// <param name="frac">Maps an envelope value to a 0…1 scale position.</param>
        /// <param name="floor">Envelope value at position 0.</param>
        public void Step(double value, double dtSec, Func<double, double> frac, double floor)
        {
            // The negated test also drops a NaN dtSec; all state stays untouched.
            if (!(dtSec > 0)) return;
            // The cap bounds the substep loop below to 250 iterations after a stall.
            dtSec = Math.Min(dtSec, 0.25);
            double raw = double.IsNaN(value) ? floor : value;
            if (double.IsNaN(Envelope)) Envelope = floor;
            // exact one-pole step for any dt
            double tau = (raw > Envelope ? AttackMs : DecayMs) / 1000;
            // Example: dt 0.01 s with DecayMs 300 moves the envelope 1 - e^(-1/30) ≈ 3.3 % of the
            // way to raw. The 0.1 ms floor avoids dividing by zero.
            Envelope += (1 - Math.Exp(-dtSec / Math.Max(1e-4, tau))) * (raw - Envelope);

            double target = frac(Envelope);
            // second-order step toward it; settling time ≈ 4/(ζ·ωn)
            double omega = 4 / (Math.Max(0.1, Damping) * Math.Max(0.02, SettleMs / 1000));
            // Substeps of at most 1 ms keep the explicit integration stable; velocity is updated
            // before position.
            int steps = Math.Max(1, (int)Math.Ceiling(dtSec / 0.001));
            double h = dtSec / steps;
            for (int i = 0; i < steps; i++)
            {
                double acc = omega * omega * (target - Needle) - 2 * Damping * omega * _vel;
                _vel += acc * h;
                Needle += _vel * h;
            }
            double n = Math.Clamp(Needle, 0, 1.02);
            if (n >= Peak) { Peak = n; _peakAge = 0; }
            else
            {
                _peakAge += dtSec;
                // After the hold the marker falls, but never below the current needle.
                if (_peakAge * 1000 > PeakHoldMs) Peak = Math.Max(n, Peak - PeakFallPerSec * dtSec);
            }
        }
    }
}
