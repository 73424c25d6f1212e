namespace DaldeLia.Core.Dsp;

/// <summary>
/// Sliding power spectrum in dB and linear, with a Blackman-Harris window.
/// <para>Two input modes: real (audio, bins 0…Nyquist) and complex I/Q (bins −SR/2…+SR/2,
/// f=0 in the centre of the array).</para>
/// </summary>
public sealed class SpectrumAnalyzer
{
    public int FftSize { get; }
    public int Hop { get; set; }
    public double SampleRate { get; }
    public bool IsComplex { get; }
    /// <summary>
    /// At 12 kHz with 2048 points this is 5.859 Hz.
    /// </summary>
    public double BinHz => SampleRate / FftSize;

    public SpectrumAnalyzer(double sampleRate, int fftSize = 2048, int hop = 512, bool complex = false)
    {
        SampleRate = sampleRate;
        FftSize = fftSize;
        Hop = hop;
        IsComplex = complex;
        _fft = new Fft(fftSize);
        _window = WindowFunctions.BlackmanHarris(fftSize);
        _re = new double[fftSize];
        _im = new double[fftSize];
        _ringRe = new float[fftSize];
        // In real mode this array is never written, so one element is enough.
        _ringIm = new float[complex ? fftSize : 1];
        SpectrumDb = new float[BinCount];
        SpectrumLin = new float[BinCount];
        // normalization: coherent gain of the window, one-sided spectrum: ×2
        double cg = 0; foreach (double w in _window) cg += w;
        // The window sum is its coherent gain; real input doubles it because the negative half of
        // the spectrum is dropped.
        _norm = (complex ? 1.0 : 2.0) / cg;
    }

    /// <summary>
    /// Returns the largest power of two not above a fifth of the rate, at least 256; 12 kHz gives
    /// 2048.
    /// </summary>
    public static int SuggestFftSize(double sampleRate)
    {
        // Largest power of two from 256 up whose double stays within a fifth of the sample rate.
        int n = 256;
        while (n * 2 <= sampleRate / 5) n *= 2;
        return n;
    }

    /// <summary>Inserts one sample; computes an FFT when the hop is reached and the buffer is full.
    /// <see langword="true" /> when a new spectrum is available in SpectrumDb and SpectrumLin.</summary>
    public bool Push(float x) => Push(x, 0f);

    /// <summary>Complex sample. At real input mode (IsComplex == false) the im argument is ignored.</summary>
    public bool Push(float re, float im)
    {
        _ringRe[_write] = re;
        if (IsComplex) _ringIm[_write] = im;
        _write = (_write + 1) % FftSize;
        _total++;
        // No spectrum until FftSize samples have arrived; after that, one every Hop samples.
        if (++_sinceLast < Hop || _total < FftSize) return false;
        _sinceLast = 0;

        for (int k = 0; k < FftSize; k++)
        {
            // After the increment, _write points at the oldest sample.
            int idx = (_write + k) % FftSize;     // oldest sample first
            _re[k] = _ringRe[idx] * _window[k];
            _im[k] = IsComplex ? _ringIm[idx] * _window[k] : 0;
        }
        _fft.Transform(_re, _im);

        // normalized: full-scale sine → 0 dBFS
        double scale = _norm * _norm;         // power, not amplitude
        if (!IsComplex)
        {
            for (int k = 0; k < BinCount; k++)
            {
                // The 1e-20 floors the result at −200 dB so the logarithm stays finite.
                double p = (_re[k] * _re[k] + _im[k] * _im[k]) * scale + 1e-20;
                SpectrumLin[k] = (float)p;
                SpectrumDb[k] = (float)(10.0 * Math.Log10(p));
            }
        }
        else
        {
            // fftshift: negative frequencies first, then DC and positive — so f=0 is at the centre of the array
            int half = FftSize / 2;
            for (int k = 0; k < FftSize; k++)
            {
                // For N = 2048, output bin 0 reads FFT bin 1024 (−SR/2) and bin 1024 reads DC.
                int src = (k + half) % FftSize;
                double p = (_re[src] * _re[src] + _im[src] * _im[src]) * scale + 1e-20;
                SpectrumLin[k] = (float)p;
                SpectrumDb[k] = (float)(10.0 * Math.Log10(p));
            }
        }
        return true;
    }

    /// <summary>Bin count: real FftSize/2+1 (0…Nyquist), complex FftSize (−SR/2…+SR/2).</summary>
    public int BinCount => IsComplex ? FftSize : FftSize / 2 + 1;

    /// <summary>Frequency of the first bin: 0 real, −SR/2 complex.</summary>
    public double FirstBinHz => IsComplex ? -SampleRate / 2 : 0;

    /// <summary>
    /// Overwritten in place by each new spectrum; a caller keeping one must copy it.
    /// </summary>
    public float[] SpectrumDb { get; }
    public float[] SpectrumLin { get; }

    private readonly Fft _fft;
    private readonly double[] _window, _re, _im;
    private readonly float[] _ringRe, _ringIm;
    private int _write;
    private long _total;
    private int _sinceLast;
    private readonly double _norm;
}
