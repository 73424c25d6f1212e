namespace DaldeLia.Core.Dsp;

/// <summary>
/// One second-order IIR section (direct form II transposed); Butterworth low-pass cascades are
/// built from these.
/// </summary>
public sealed class Biquad
{
    private readonly double _b0, _b1, _b2, _a1, _a2;
    private double _z1, _z2;

    private Biquad(double b0, double b1, double b2, double a1, double a2)
    {
        _b0 = b0; _b1 = b1; _b2 = b2; _a1 = a1; _a2 = a2;
    }

    /// <summary>Magnitude response of an order-n Butterworth low-pass at an offset from its
    /// centre: 1/√(1+(f/fc)^(2n)). 50 Hz off a 50 Hz, 4th-order filter gives about 0.71.</summary>
    public static double ButterworthGain(double offsetHz, double cutoffHz, int order)
        => 1.0 / Math.Sqrt(1.0 + Math.Pow(Math.Abs(offsetHz) / cutoffHz, 2 * order));

    /// <summary>Sections of an even-order Butterworth low-pass (bilinear transform with a
    /// pre-warped cutoff); each section has unity gain at DC.</summary>
    public static Biquad[] ButterworthLowpass(int order, double cutoffHz, double sampleRate)
    {
        var s = new Biquad[order / 2];
        double k = Math.Tan(Math.PI * cutoffHz / sampleRate);
        for (int i = 0; i < s.Length; i++)
        {
            // Pole pair i of the analogue prototype: q = 1 / (2 sin((2i+1)π / 2n)).
            double q = 1.0 / (2.0 * Math.Sin((2 * i + 1) * Math.PI / (2 * order)));
            double norm = 1.0 / (1.0 + k / q + k * k);
            double b0 = k * k * norm;
            s[i] = new Biquad(b0, 2 * b0, b0, 2 * (k * k - 1) * norm, (1 - k / q + k * k) * norm);
        }
        return s;
    }

    public double Process(double x)
    {
        double y = _b0 * x + _z1;
        _z1 = _b1 * x - _a1 * y + _z2;
        _z2 = _b2 * x - _a2 * y;
        return y;
    }

    public void Reset() => _z1 = _z2 = 0;
}
