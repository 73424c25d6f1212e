using DaldeLia.Core.Audio;
using DaldeLia.Core.Decoding;
using Xunit;

namespace DaldeLia.Tests;

public class DecodingTests
{
    private static readonly Dictionary<char, string> Code = new()
    {
        ['A'] = ".-", ['B'] = "-...", ['C'] = "-.-.", ['D'] = "-..", ['E'] = ".", ['K'] = "-.-", ['Q'] = "--.-",
        ['1'] = ".----",
    };

    /// <summary>Keyed tone of the text at wpm (PARIS timing, 5 ms raised-cosine edges) with a
    /// little seeded noise, between 1 s pauses.</summary>
    private static float[] Cw(string text, double wpm, double toneHz, int rate)
    {
        double dit = 1.2 / wpm;
        var keys = new List<(bool On, double Sec)> { (false, 1.0) };
        foreach (var word in text.Split(' '))
        {
            foreach (var ch in word)
            {
                foreach (var el in Code[ch]) { keys.Add((true, el == '.' ? dit : 3 * dit)); keys.Add((false, dit)); }
                keys[^1] = (false, 3 * dit);
            }
            keys[^1] = (false, 7 * dit);
        }
        keys.Add((false, 1.5));
        var rnd = new Random(7);
        var x = new List<float>();
        double ramp = 0.005 * rate;
        foreach (var (on, sec) in keys)
        {
            int n = (int)(sec * rate);
            for (int i = 0; i < n; i++)
            {
                double env = !on ? 0 : Math.Min(1, Math.Min(i / ramp, (n - i) / ramp));
                env = on ? 0.5 - 0.5 * Math.Cos(Math.PI * env) : 0;
                double noise = 0.02 * Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
                x.Add((float)(0.3 * env * Math.Sin(2 * Math.PI * toneHz * x.Count / rate) + noise));
            }
        }
        return x.ToArray();
    }

    [Fact]
    public void DecodesCwFromAWavFileThroughTheWorker()
    {
        string path = Path.Combine(Path.GetTempPath(), "cw-" + Guid.NewGuid().ToString("N") + ".wav");
        WavFile.WriteMono(path, Cw("CQ CQ DE K1ABC K1ABC K", 25, 700, 12000), 12000);
        var wav = WavFile.Read(path);
        File.Delete(path);

        // The options the host builds for an audio file.
        var opt = new SkimmerOptions { AdaptiveLoad = true, PublishSnapshots = true, DisplayThrottle = true, MaxChannelsIq = 400 };
        opt.ApplySensitivity(Sensitivity.Medium);
        using var worker = new DecoderWorker(wav.SampleRate, false, opt);
        for (int i = 0; i < wav.Mono.Length; i += wav.SampleRate / 20)
            worker.Enqueue(wav.Mono.AsSpan(i, Math.Min(wav.SampleRate / 20, wav.Mono.Length - i)).ToArray());
        var until = DateTime.UtcNow.AddSeconds(30);
        while ((worker.QueuedBlocks > 0 || worker.BacklogSec > 0) && DateTime.UtcNow < until) Thread.Sleep(20);
        Thread.Sleep(200);

        var channels = worker.Engine.GetChannels(includeHidden: true);
        var at700 = channels.Where(c => Math.Abs(c.FrequencyHz - 700) < 25).ToList();
        Assert.True(at700.Count == 1, string.Join(" | ", channels.Select(c => $"{c.FrequencyHz:F0} Hz: {c.Text}")));
        var ch = at700[0];
        Assert.True(ch.Text.StartsWith("CQ CQ DE") && (ch.Text + ch.Pending).Contains("K1ABC"), ch.Text + " / " + ch.Pending);
        Assert.True(ch.Wpm is > 20 and < 30, ch.Wpm.ToString());
    }
}
