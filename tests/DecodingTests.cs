using DaldeLia.Core.Audio;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Sources;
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
    private static float[] Cw(string text, double wpm, double toneHz, int rate) => Keyed(text, wpm, toneHz, rate, false);

    /// <summary>The same keying as a complex tone at a signed offset, interleaved I/Q.</summary>
    private static float[] Keyed(string text, double wpm, double toneHz, int rate, bool iq)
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
                double r = 0.02 * Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())), a = 2 * Math.PI * rnd.NextDouble();
                double ph = 2 * Math.PI * toneHz * (iq ? x.Count / 2 : x.Count) / rate;
                x.Add((float)(0.3 * env * (iq ? Math.Cos(ph) : Math.Sin(ph)) + r * Math.Cos(a)));
                if (iq) x.Add((float)(0.3 * env * Math.Sin(ph) + r * Math.Sin(a)));
            }
        }
        return x.ToArray();
    }

    [Fact]
    public void DecodesCwFromAWavFilePlayedThroughTheHost()
    {
        string path = Path.Combine(Path.GetTempPath(), "cw-" + Guid.NewGuid().ToString("N") + ".wav");
        WavFile.WriteMono(path, Cw("CQ K1ABC", 28, 700, 12000), 12000);
        var wav = WavFile.Read(path);
        File.Delete(path);

        using var host = new SkimmerHost(new AppSettings { RttyEnabled = false }, "test");
        try
        {
            // The host plays the file in real time, 50 ms blocks.
            host.StartAudioFile(wav, "cw.wav", Sensitivity.Medium, true, 0);
            var until = DateTime.UtcNow.AddSeconds(30);
            bool ended = false;
            while (!ended && DateTime.UtcNow < until)
            {
                while (host.TryGetEvent(out var e)) ended |= e.Text.StartsWith("File ended");
                Thread.Sleep(20);
            }
            Assert.True(ended);
            while ((host.Worker!.QueuedBlocks > 0 || host.Worker.BacklogSec > 0) && DateTime.UtcNow < until) Thread.Sleep(20);
            Thread.Sleep(300);

            var channels = host.CwPublished;
            var at700 = channels.Where(c => Math.Abs(c.FrequencyHz - 700) < 25).ToList();
            Assert.True(at700.Count == 1, string.Join(" | ", channels.Select(c => $"{c.FrequencyHz:F0} Hz: {c.Text}")));
            var ch = at700[0];
            // The load governor may fall back to Classic on a busy machine, so only the call is asked for.
            Assert.True((ch.Text + ch.Pending).Contains("K1ABC"), ch.Text + " / " + ch.Pending);
            Assert.True(ch.Wpm is > 24 and < 32, ch.Wpm.ToString());
        }
        finally { host.Stop(); }
    }

    [Fact]
    public void FskSignalLocksItsRegionWhileCwBesideItDecodes()
    {
        // CW at +1500 Hz and an FT8-like signal at −3000 Hz: 8 tones 6.25 Hz apart, one per 160 ms.
        int rate = 48000;
        var x = Keyed("CQ DE K1ABC K1ABC K", 25, 1500, rate, true);
        var rnd = new Random(9);
        double ph = 0; int tone = 0;
        for (int k = rate / 2; k < x.Length / 2; k++)
        {
            if (k % (int)(0.16 * rate) == 0) tone = rnd.Next(8);
            ph += 2 * Math.PI * (-3000 + 6.25 * tone) / rate;
            x[2 * k] += (float)(0.2 * Math.Cos(ph)); x[2 * k + 1] += (float)(0.2 * Math.Sin(ph));
        }
        var opt = new SkimmerOptions { PublishSnapshots = true, MaxChannelsIq = 400, CenterHz = 14_025_000 };
        opt.ApplySensitivity(Sensitivity.Medium);
        var eng = SkimmerEngine.CreateComplex(rate, opt);
        for (int i = 0; i < x.Length; i += 4096) eng.ProcessComplex(x.AsSpan(i, Math.Min(4096, x.Length - i)));

        Assert.True(eng.ActiveDigitalGroups.Any(g => Math.Abs(-3000 - g.OffsetHz) < g.WidthHz / 2));
        Assert.Equal("FT8", eng.DetectedDigitalGroups()[0].Call);
        var channels = eng.GetChannels(includeHidden: true);
        Assert.False(channels.Any(c => Math.Abs(c.FrequencyHz + 2975) < 60));
        Assert.True(channels.Any(c => Math.Abs(c.FrequencyHz - 1500) < 25 && c.Text.Contains("K1ABC")));
    }

    [Fact]
    public void RecordsIqThatPlaysBackWithItsCentreAndSamples()
    {
        // One second of a complex tone, recorded in source-sized blocks as float32.
        string dir = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, IqWavFile.MakeFileName(14_025_000, 48000, new DateTime(2026, 12, 1, 12, 0, 0)));
        var iq = Keyed("E", 25, 1500, 48000, true).Take(2 * 48000).ToArray();
        using (var rec = new AsyncIqRecorder(path, 48000, 14_025_000, float32: true))
            for (int i = 0; i < iq.Length; i += 4096) rec.Write(iq.AsSpan(i, Math.Min(4096, iq.Length - i)).ToArray(), Math.Min(4096, iq.Length - i));

        var info = IqWavFile.ReadInfo(path);
        Assert.True(info.LooksLikeIq);
        Assert.Equal(48000, info.SampleRate);
        Assert.Equal(48000, info.Frames);
        Assert.Equal(14_025_000, info.CenterHz);
        // Played back, the first block holds the recorded samples unchanged.
        using var src = new IqFileSource(path) { Speed = 100 };
        float[]? first = null;
        using var got = new ManualResetEventSlim();
        src.SamplesAvailable += (buf, n, peak, clip) => { if (first == null) { first = buf.AsSpan(0, n).ToArray(); got.Set(); } };
        src.Start();
        Assert.True(got.Wait(5000));
        src.Stop();
        Directory.Delete(dir, true);
        Assert.Equal(iq.Take(first!.Length).ToArray(), first);
    }

    /// <summary>A soft reading of a word: every element sure (|LLR| 5) except those listed with
    /// their own LLR (mark index → value; positive = dah).</summary>
    private static WordSoft Reading(string word, params (int El, float Llr)[] marks)
    {
        var w = new WordSoft { Word = word, Kind = CwDecoderKind.Viterbi, Valid = true, NChars = word.Length };
        foreach (var ch in word)
        {
            var p = WordSoft.PatternOf(ch)!;
            for (int i = 0; i < p.Length; i++, w.N++)
            {
                w.Mark[w.N] = p[i] == '-' ? 5 : -5;
                w.Gap[w.N] = i == p.Length - 1 ? 5 : -5;
            }
        }
        foreach (var (el, llr) in marks) w.Mark[el] = llr;
        for (int i = 0; i < word.Length; i++) w.CharQ[i] = 0.8f;
        return w;
    }

    [Fact]
    public void CallCombinerAmendsOnlyElementsTheReadingWasUnsureOf()
    {
        // K1ABC: the last mark (element 17) is the dit that turns C into Y when read as a dah.
        var comb = new CallCombiner();
        comb.Add(7025.0, 10, Reading("K1ABC"));
        comb.Add(7025.2, 20, Reading("K1ABC"));
        // An unsure dah there is outvoted by the two sure dits.
        Assert.Equal("K1ABC", comb.Add(7025.1, 30, Reading("K1ABY", (17, 0.5f))).Word);

        // Three unsure dits outweigh a dah the reading is sure of (|LLR| 3): the sum says C, but
        // the reading keeps its sure element and stays Y.
        comb = new CallCombiner();
        for (int i = 0; i < 3; i++) comb.Add(7025.0, 10 * i, Reading("K1ABC", (17, -2f)));
        Assert.Equal("K1ABY", comb.Add(7025.1, 40, Reading("K1ABY", (17, 3f), (0, 1f))).Word);
    }

    [Fact]
    public void SdrIqParserSplitsControlItemsNakAndDataBlocksAcrossReads()
    {
        var parser = new SdrIqStreamParser { SwapIq = true };
        var items = new List<SdrIqControlMessage>();
        var blocks = new List<float[]>();
        parser.Control += items.Add;
        parser.IqBlock += (iq, peak) => blocks.Add((float[])iq.Clone());
        // Response to a name request: length 10, type 0, item 0x0001, "SDR-IQ\0".
        var name = new byte[] { 0x0B, 0x00, 0x01, 0x00, (byte)'S', (byte)'D', (byte)'R', (byte)'-', (byte)'I', (byte)'Q', 0 };
        // A data block: header 0x8000 (type 4, length 0 = 8192 bytes), first pair I = 0x4000, Q = -0x4000.
        var data = new byte[2 + 8192];
        data[1] = 0x80;
        data[2] = 0x00; data[3] = 0x40; data[4] = 0x00; data[5] = 0xC0;
        var nak = new byte[] { 0x02, 0x00 };
        var stream = name.Concat(data).Concat(nak).ToArray();
        // Fed in uneven pieces, as USB reads arrive.
        for (int i = 0; i < stream.Length; i += 1000) parser.Push(stream.AsSpan(i, Math.Min(1000, stream.Length - i)));

        Assert.Equal(2, items.Count);
        Assert.Equal(1, items[0].Item);
        Assert.Equal("SDR-IQ", items[0].AsText());
        Assert.True(items[1].IsNak);
        Assert.Single(blocks);
        Assert.Equal(4096, blocks[0].Length);
        // Swapped: Q comes first.
        Assert.Equal(-0.5f, blocks[0][0]);
        Assert.Equal(0.5f, blocks[0][1]);
        // A host request carries its length and type in the header: request of item 0x0002, 4 bytes.
        Assert.Equal(new byte[] { 0x04, 0x20, 0x02, 0x00 }, SdrIqProtocol.RequestSerial());
    }

    /// <summary>An RTL-SDR stick as the source drives it: unsigned 8-bit I/Q at the rate it was
    /// opened with, carrying keyed CW at an RF frequency, until the source cancels.</summary>
    private sealed class FakeStick : IRtlDevice
    {
        private readonly float[] _env;      // keying envelope at 1 kHz (I of a 0 Hz tone)
        private readonly double _rfHz;
        private readonly ManualResetEventSlim _cancel = new();
        private uint _rate, _hw;
        public FakeStick(float[] env, double rfHz) { _env = env; _rfHz = rfHz; }
        public (string Name, string GainText) Open(uint inputRate, int ppm, int gain, uint hwFreqHz)
        { _rate = inputRate; _hw = hwFreqHz; _cancel.Reset(); return ("Test stick", "Gain automatic"); }
        public void SetFrequency(uint hwFreqHz) => _hw = hwFreqHz;
        public int ReadAsync(RtlDataHandler data)
        {
            var buf = new byte[32768];
            double w = 2 * Math.PI * (_rfHz - _hw) / _rate, c = 1, s = 0, rc = Math.Cos(w), rs = Math.Sin(w);
            long n = _env.Length * _rate / 1000, k = 0;
            var rnd = new Random(3);
            while (k < n && !_cancel.IsSet)
            {
                for (int i = 0; i < buf.Length; i += 2, k++)
                {
                    double a = k < n ? _env[k * 1000 / _rate] : 0;
                    buf[i] = (byte)(128 + 127 * a * c + rnd.NextDouble() - 0.5);
                    buf[i + 1] = (byte)(128 + 127 * a * s + rnd.NextDouble() - 0.5);
                    (c, s) = (c * rc - s * rs, s * rc + c * rs);
                }
                data(buf);
            }
            _cancel.Wait(30000);
            return 0;
        }
        public void Cancel() => _cancel.Set();
        public void Close() { }
    }

    [Fact]
    public void DecodesCwFromAnRtlStick()
    {
        var env = Keyed("K1ABC K1ABC", 25, 0, 1000, true).Where((v, i) => i % 2 == 0).ToArray();
        var stick = new FakeStick(env, 28_026_500);
        var opt = new SkimmerOptions { AdaptiveLoad = true, PublishSnapshots = true, DisplayThrottle = true, MaxChannelsIq = 400, CenterHz = 28_025_000 };
        opt.ApplySensitivity(Sensitivity.Medium);
        using var src = new RtlSdrSource(28_025_000, 48000, 0, false, 0, -1, stick);
        using var worker = new DecoderWorker(src.SampleRate, true, opt);
        long pairs = 0;
        src.SamplesAvailable += (buf, n, peak, clip) => { worker.Enqueue(buf, n, peak, clip); Interlocked.Add(ref pairs, n / 2); };
        src.Start();
        var until = DateTime.UtcNow.AddSeconds(60);
        // The last partial block of 2048 pairs stays in the source.
        while (Interlocked.Read(ref pairs) < env.Length * 48L - 4096 && DateTime.UtcNow < until) Thread.Sleep(20);
        src.Stop();
        while ((worker.QueuedBlocks > 0 || worker.BacklogSec > 0) && DateTime.UtcNow < until) Thread.Sleep(20);
        Thread.Sleep(200);

        Assert.Equal("Test stick", src.DeviceName);
        var channels = worker.Engine.GetChannels(includeHidden: true);
        var at = channels.Where(c => Math.Abs(c.FrequencyHz - 1500) < 25).ToList();
        Assert.True(at.Count == 1, string.Join(" | ", channels.Select(c => $"{c.FrequencyHz:F0} Hz: {c.Text}")));
        Assert.True((at[0].Text + at[0].Pending).Contains("K1ABC"), at[0].Text + " / " + at[0].Pending);
    }
}
