namespace DaldeLia.Core.Dsp;

/// <summary>
/// Resampler from any input rate to a fixed output rate of 12 kHz.
/// <para>Windowed sinc (Blackman) low-pass; the output is interpolated linearly between two
/// FIR outputs.</para>
/// </summary>
public sealed class Resampler
{
    public const int OutputRate = 12000;

    private readonly int _inRate;
    private readonly double _step;
    private readonly double[] _taps;
    private readonly float[] _ring;
    private readonly int _mask;
    private long _count;
    private double _pos;
    private readonly bool _bypass;

    public Resampler(int inputRate)
    {
        if (inputRate < 4000) throw new ArgumentOutOfRangeException(nameof(inputRate));
        _inRate = inputRate;
        // At 12 kHz input, samples are copied without any filtering.
        _bypass = inputRate == OutputRate;       // already at the output rate
        _step = (double)inputRate / OutputRate;
        // The cutoff is 4500 Hz, or 0.42 of the input rate when that is lower; 8 kHz input gives
        // 3360 Hz.
        double cutoff = Math.Min(OutputRate / 2 - 1500.0, inputRate * 0.42);
        // At 48 kHz input, 128 becomes 129 taps; at 44.1 kHz, 118 becomes 119; never fewer than
        // 33.
        int taps = (int)Math.Ceiling(inputRate / (double)OutputRate * 32) | 1; // 32 zero crossings, odd
        taps = Math.Max(taps, 33);
        _taps = new double[taps];
        double[] win = WindowFunctions.Blackman(taps);
        double sum = 0;
        int m = taps / 2;
        for (int i = 0; i < taps; i++)
        {
            double x = i - m;
            double sinc = x == 0 ? 2 * cutoff / inputRate
                                 : Math.Sin(Math.PI * 2 * cutoff / inputRate * x) / (Math.PI * x);
            _taps[i] = sinc * win[i];
            sum += _taps[i];
        }
        for (int i = 0; i < taps; i++) _taps[i] /= sum;   // unity gain at DC
        // A power-of-two ring lets indices wrap with & _mask; 129 taps give 256.
        int ring = 1; while (ring < taps + 4) ring <<= 1;
        _ring = new float[ring];
        _mask = ring - 1;
    }

    public int InputRate => _inRate;

    /// <summary>Push input samples, yield output samples at 12 kHz.</summary>
    public void Process(ReadOnlySpan<float> input, List<float> output)
    {
        if (_bypass)
        {
            foreach (float f in input) output.Add(f);
            return;
        }
        foreach (float f in input)
        {
            _ring[_count & _mask] = f;
            long c = _count++;
            // c is the index of the sample just stored; an output is made only once sample
            // floor(pos)+1 has arrived. _step is input samples per output, 4.0 at 48 kHz.
            while (_pos + 1.0 <= c)   // need samples up to pos+1
            {
                long i = (long)Math.Floor(_pos);
                double frac = _pos - i;
                // linear interpolation between the FIR outputs at i and i+1
                double acc = FirAt(i);
                if (frac > 1e-9) acc = acc * (1 - frac) + FirAt(i + 1) * frac;
                output.Add((float)acc);
                _pos += _step;
            }
        }
    }

    /// <summary>
    /// This is a causal sum over past samples; with symmetric taps the output lags by taps/2 input
    /// samples.
    /// </summary>
    private double FirAt(long index)
    {
        double acc = 0;
        for (int k = 0; k < _taps.Length; k++)
        {
            long idx = index - k;
            // Before enough samples have arrived the missing history is skipped, giving a start-up
            // transient.
            if (idx < 0) break;
            acc += _taps[k] * _ring[idx & _mask];
        }
        return acc;
    }
}
