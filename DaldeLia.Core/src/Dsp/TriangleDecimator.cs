using System;

namespace DaldeLia.Core.Dsp
{
    /// <summary>
    /// Triangle (sinc²) decimation: two cascaded running sums and two combs at the
    /// decimation factor N. The FIR of a decimation step is the length-N discrete
    /// self-convolution of the rectangle, normalized 1/N² so a constant input keeps
    /// its amplitude.
    /// </summary>
    public sealed class TriangleDecimator
    {
        private readonly int _factor;
        private readonly double _scale;
        private double _s1r, _s1i, _s2r, _s2i;   // section accumulators
        private double _z1r, _z1i, _z2r, _z2i;   // combs
        private int _phase;
        private int _reb;

        /// <param name="factor">Integer decimation factor ≥ 1.</param>
        public TriangleDecimator(int factor)
        {
            if (factor < 1) throw new ArgumentOutOfRangeException(nameof(factor));
            _factor = factor;
            // Two sum/comb stages at factor N have a gain of N². Example: at factor 4 a constant
            // 1.0 reaches 16 before scaling and 1.0 after.
            _scale = 1.0 / ((double)factor * factor);
        }

        /// <summary>Feed one sample; returns true and overwrites (re, im) when an output sample is ready.</summary>
        public bool Push(ref double re, ref double im)
        {
            // Factor 1 passes every sample through unchanged and keeps no state.
            if (_factor == 1) return true;
            _s1r += re; _s1i += im;
            _s2r += _s1r; _s2i += _s1i;
            // Only every factor-th call yields output; the other calls return false and leave re
            // and im as given.
            if (++_phase < _factor) return false;
            _phase = 0;
            double r2 = _s2r - _z1r, i2 = _s2i - _z1i;
            _z1r = _s2r; _z1i = _s2i;
            re = (r2 - _z2r) * _scale; im = (i2 - _z2i) * _scale;
            _z2r = r2; _z2i = i2;
            // Rebasing leaves the output exactly the same, so the 64-output interval only bounds
            // how far the accumulators grow.
            if (++_reb == 64) { _reb = 0; RebaseAccumulators(); }
            return true;
        }

        /// <summary>
        /// Keeps the running-sum magnitudes small over a long run: moving
        /// factor·section into the second comb and zeroing the sections and the
        /// first comb leaves every later output unchanged.
        /// </summary>
        private void RebaseAccumulators()
        {
            _z2r -= _factor * _s1r; _z2i -= _factor * _s1i;
            _s1r = _s1i = _s2r = _s2i = _z1r = _z1i = 0.0;
        }
    }
}
