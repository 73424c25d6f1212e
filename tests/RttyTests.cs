/*
 * Builds an FSK RTTY signal as complex baseband and checks that RttyEngine finds one channel near
 * its centre, decodes the text and reports the call as a confirmed CQ.
 */
using DaldeLia.Core.Rtty;
using Xunit;

namespace DaldeLia.Tests;

public class RttyTests
{
    // 45.45 Bd FSK, 170 Hz shift, mark above space, as complex baseband at 12 kHz.
    internal static float[] Fsk(string text, double rate, double centerHz, int seed)
    {
        // A character's index in these strings is its 5-bit code, one string for letters and one
        // for figures.
        const string ltrs = "\0E\nA SIU\rDRJNFCKTZLWHYPQOBG\0MXV\0", figs = "\03\n- \a87\r$4',!:(5\")2#6019?&\0./;\0";
        var bits = new List<int>();
        // One character: a start bit 0, five data bits least significant first, two stop bits 1.
        void Char(int code) { bits.Add(0); for (int b = 0; b < 5; b++) bits.Add((code >> b) & 1); bits.Add(1); bits.Add(1); }
        // 30 idle mark bits lead in before code 31 starts in the letters table.
        for (int i = 0; i < 30; i++) bits.Add(1);
        Char(31);
        bool inFigs = false;
        foreach (char c in text)
        {
            bool fig = char.IsDigit(c);
            // Spaces do not switch tables; any other change between digit and non-digit emits code
            // 27 before digits or 31 before letters.
            if (c != ' ' && fig != inFigs) { Char(fig ? 27 : 31); inFigs = fig; }
            Char((fig ? figs : ltrs).IndexOf(c));
        }
        for (int i = 0; i < 30; i++) bits.Add(1);
        // spb is samples per bit, 12000/45.45 ≈ 264.03; mark sits 85 Hz above centre and space 85
        // Hz below, and the phase accumulates across bits so it never jumps.
        double spb = rate / 45.45, ph = 0;
        int n = (int)(bits.Count * spb);
        var iq = new float[2 * n];
        var rnd = new Random(seed);
        for (int i = 0; i < n; i++)
        {
            double f = centerHz + (bits[(int)(i / spb)] == 1 ? 85 : -85);
            ph += 2 * Math.PI * f / rate;
            iq[2 * i] = (float)(0.3 * Math.Cos(ph) + 0.01 * (rnd.NextDouble() - 0.5));
            iq[2 * i + 1] = (float)(0.3 * Math.Sin(ph) + 0.01 * (rnd.NextDouble() - 0.5));
        }
        return iq;
    }

    [Fact]
    public void EngineFindsAToneDecodesItsTextAndConfirmsTheCall()
    {
        const double rate = 12000;
        var eng = new RttyEngine(rate);
        string msg = string.Concat(Enumerable.Repeat("RYRY CQ CQ DE DL1ABC DL1ABC K ", 4));
        var iq = Fsk(msg, rate, 1500, 1);
        // Fed in blocks of 4096 floats, 2048 I/Q pairs, the last one shorter.
        for (int i = 0; i < iq.Length; i += 4096) eng.Process(new ReadOnlySpan<float>(iq, i, Math.Min(4096, iq.Length - i)));
        var snaps = eng.Snapshot();
        Assert.True(snaps.Count == 1, $"{snaps.Count} channels");
        var ch = snaps[0];
        Assert.InRange(ch.FrequencyHz, 1470, 1530);
        Assert.True(ch.Text.Contains("CQ DE DL1ABC DL1ABC K"), ch.Text);
        var events = new List<RttyCallEvent>();
        eng.DrainEvents(events);
        Assert.True(events.Any(e => e.Call == "DL1ABC" && e.Confirmed && e.Cq), string.Join(" ", events.Select(e => e.Call)));
    }
}
