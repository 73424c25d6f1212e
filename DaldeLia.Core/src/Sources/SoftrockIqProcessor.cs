/*
 * Turns interleaved left/right capture samples into corrected I/Q pairs. Both entry points read
 * the current options once per block and compute the gain and phase coefficients. Each frame then
 * goes through One, which swaps channels if asked, removes DC with a running mean, feeds the
 * channel check and finally corrects Q. The DC estimates persist across calls, so blocks are
 * expected in stream order from a single caller.
 */
namespace DaldeLia.Core.Sources;

/// <summary>I/Q-Kompensation des SoftRock (reine Funktion, testbar): wahlweise IQ-Tausch und DC-Sperrfilter
/// (einpoliger Hochpass, ~2 Hz), danach Gain/Phase-Korrektur des Q-Zweigs: Q' = (Q/g − I·sin φ)/cos φ
/// (g = Amplitudenverhältnis aus GainDb, φ = Phasenfehler aus PhaseDeg). L/R→I/Q auf [-1,1] normiert.</summary>
public sealed class SoftrockIqProcessor
{
    /// <summary>
    /// Volatile so that Apply from another thread is seen by the next block. Replacing the whole
    /// options object means a block never mixes old and new settings.
    /// </summary>
    private volatile SoftrockIqOptions _o;
    /// <summary>
    /// Running DC estimates per channel; they are updated only while DcBlock is on and are kept
    /// across blocks.
    /// </summary>
    private double _dcI, _dcQ;
    private readonly double _dcAlpha; // 1 − exp(−2·pi·2 Hz/Rate) (einpoliger Hochpass, Grenzfrequenz fc=2 Hz)

    public SoftrockIqProcessor(SoftrockIqOptions o, int sampleRate)
    {
        _o = o;
        // At 48 kHz, alpha ≈ 2π·2/48000 ≈ 2.6e-4. Max(1, …) keeps a zero or negative rate from
        // dividing by zero.
        _dcAlpha = 1.0 - Math.Exp(-2 * Math.PI * 2.0 / Math.Max(1, sampleRate));
        Check = new IqChannelCheck(sampleRate);
    }

    public SoftrockIqOptions Options => _o;

    /// <summary>Kompensation live übernehmen (DSP-Thread liest je Block den Snapshot).</summary>
    public void Apply(SoftrockIqOptions o) => _o = o;

    /// <summary>Kanal-Check der I/Q-Eingänge (erhält jedes Paar nach Tausch und DC-Sperre).</summary>
    public IqChannelCheck Check { get; }

    /// <summary>S16LE-Stereo «LRLR…» (LEFT = I, RIGHT = Q) → normierte kompensierte IQ-Paare.
    /// <paramref name="clip"/>: Anteil der Abtastungen an der 16-Bit-Grenze (Übersteuerung des Empfängers).</summary>
    public int ProcessPcm16(Span<byte> pcm, float[] iq, out float peak, out float clip)
    {
        // The frame count is limited by both buffers: 4 bytes per stereo frame in, 2 floats out.
        // The method returns the number of floats written, 2n.
        int n = Math.Min(pcm.Length / 4, iq.Length / 2);
        int mx = 0, over = 0;
        var o = _o;
        Coeffs(o, out var invG, out var s, out var invC);
        for (int i = 0; i < n; i++)
        {
            short l = (short)(pcm[4 * i] | (pcm[4 * i + 1] << 8));
            short r = (short)(pcm[4 * i + 2] | (pcm[4 * i + 3] << 8));
            int al = Math.Abs((int)l), ar = Math.Abs((int)r);
            if (al > mx) mx = al;
            if (ar > mx) mx = ar;
            // Counted per sample, so clip is over/(2n). A value of −32768 gives a peak of 1.0.
            if (al >= 32700) over++;
            if (ar >= 32700) over++;
            One(l / 32768.0, r / 32768.0, o, invG, s, invC, iq, i);
        }
        peak = mx / 32768f;
        clip = n > 0 ? over / (2f * n) : 0f;
        return 2 * n;
    }

    /// <summary>Float-L/R im –1..+1-Bereich → IQ-Paare wie ProcessPcm16 (normiert, kompensiert), ohne
    /// Pegel- und Clip-Schätzung.</summary>
    public int ProcessFloat(Span<float> lr, float[] iq)
    {
        int n = Math.Min(lr.Length / 2, iq.Length / 2);
        var o = _o;
        Coeffs(o, out var invG, out var s, out var invC);
        for (int i = 0; i < n; i++)
            One(lr[2 * i], lr[2 * i + 1], o, invG, s, invC, iq, i);
        return 2 * n;
    }

    private static void Coeffs(SoftrockIqOptions o, out double invG, out double s, out double invC)
    {
        const double DEG = Math.PI / 180;
        // Clamping to ±20 dB and ±45° keeps cos φ at 0.707 or more, so invC stays finite. For
        // example, GainDb 1 gives g ≈ 1.122 and invG ≈ 0.891.
        double g = Math.Pow(10, Math.Clamp(o.GainDb, -20, 20) / 20);
        double d = Math.Clamp(o.PhaseDeg, -45, 45) * DEG;
        invG = 1 / g;
        s = Math.Sin(d);
        invC = 1 / Math.Cos(d);
    }

    private void One(double l, double r, SoftrockIqOptions o, double invG, double s, double invC, float[] iq, int k)
    {
        // Kanal-Zuordnung: «IQ tauschen» vertauscht links und rechts vor allen weiteren Schritten
        if (o.SwapIq) { (l, r) = (r, l); }
        if (o.DcBlock)
        {
            _dcI += _dcAlpha * (l - _dcI); l -= _dcI;
            _dcQ += _dcAlpha * (r - _dcQ); r -= _dcQ;
        }
        // The check sees I/Q after the swap and DC removal but before the gain/phase correction.
        Check.Add((float)l, (float)r);
        // Gain/Phase-Kompensation des Q-Zweigs → I+jQ
        double qc = (r * invG - l * s) * invC;
        iq[2 * k] = (float)l;
        iq[2 * k + 1] = (float)qc;
    }
}
