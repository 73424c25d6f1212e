namespace DaldeLia.Core.Dsp;

/// <summary>
/// Input AGC: a peak estimate derived from the mean power (fast fade during
/// a short warmup, ~3 s fade after) drives the gain toward
/// <see cref="TargetDb"/>. The target gain is recomputed only while warming
/// up or when the output level leaves a hysteresis window around the target;
/// the gain then slews toward it. Setting <see cref="Frozen"/> stops adapting.
/// </summary>
public sealed class InputAgc
{
    private const double TargetDb = -12, WindowLowDb = 10, WindowHighDb = 16;  // dBFS target band

    /// <summary>Gain limits in dB.</summary>
    public const double MaxGainDb = 12, MinGainDb = -60;
    private readonly double _decay, _decayFast, _ramp;
    private readonly int _warmup;
    private double _gainDb;              // current gain in dB
    private double _gainTargetDb;

    /// <summary>When set, gain stops adapting.</summary>
    public bool Frozen { get; set; }

    private double _peak = -1, _pow = -1, _gainLin = 1;
    private readonly double _powAlpha;
    private long _n;

    /// <summary>Current gain in dB for diag reporting.</summary>
    public double GainDb => _gainDb;

    public InputAgc(double sampleRate)
    {
        _decay = Math.Exp(-1.0 / (3.0 * sampleRate));        // ~3 s slow peak fade
        _decayFast = Math.Exp(-1.0 / (0.05 * sampleRate));   // ~50 ms initial catch-up
        _warmup = (int)(0.3 * sampleRate);
        _ramp = 1.0 / (0.05 * sampleRate);                   // slew gain, not power
        _powAlpha = 1.0 / (0.1 * sampleRate);                // ~100 ms mean-power tau
    }

    /// <summary>Adapt and apply gain (optionally frozen).</summary>
    public float Process(float x) { float y = 0; Process(ref x, ref y); return x; }

    public void Process(ref float re, ref float im)
    {
        if (!Frozen)
        {
            // Near-silent samples before the first signal return unscaled and do not advance _n,
            // so warm-up starts at the first signal.
            double m2 = (double)re * re + (double)im * im;
            // Initialise mean power on the first signal, not sample one
            if (_pow < 0) { if (m2 < 1e-12) return; _pow = m2; }
            else _pow += _powAlpha * (m2 - _pow);
            // Peak estimate from the mean power: sqrt(2·E[I²+Q²])
            double inst = Math.Sqrt(2.0 * _pow);
            if (_peak < 0) _peak = inst;
            bool warming = _n++ < _warmup;                      // fast fade while warming up
            _peak = Math.Max(inst, _peak * (warming ? _decayFast : _decay));
            if (_peak < 1e-7) _peak = 1e-7;                     // ~-140 dBFS
            // re-evaluate every 64 samples
            if ((_n & 63) == 0)
            {
                double peakDb = 20.0 * Math.Log10(_peak);
                // Output peak level (dBFS) that the current target gain would give.
                double wantGain = peakDb + _gainTargetDb;
                // After warm-up, retarget only if the output peak falls below −22 or rises above
                // +4 dBFS.
                if (warming || wantGain < TargetDb - WindowLowDb
                            || wantGain > TargetDb + WindowHighDb)
                    _gainTargetDb = Math.Clamp(TargetDb - peakDb, MinGainDb, MaxGainDb);
            }
            if (_gainDb != _gainTargetDb)
            {
                // First-order slew with time constant 0.05·fs/20 samples: 120 samples (2.5 ms) at
                // 48 kHz.
                double step = (_gainTargetDb - _gainDb) * _ramp * 20;
                // Snap within 0.01 dB so Math.Pow stops running once the target is reached.
                _gainDb = Math.Abs(_gainTargetDb - _gainDb) < 0.01 ? _gainTargetDb
                    : _gainDb + step;
                _gainLin = Math.Pow(10, _gainDb / 20);
            }
        }
        re = (float)(re * _gainLin);
        im = (float)(im * _gainLin);
    }
}
