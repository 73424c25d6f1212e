/*
 * Tests for SkimmerHost and AppSettings. They run whole decoding paths: an I/Q WAV file or a
 * simulated SDR goes into the host, and spots come out over telnet and through the host's spot
 * queue, or a recording comes out. KeyedIq builds Morse I/Q samples, ReadUntil reads from a telnet
 * socket, and FakeStick feeds paced 8-bit samples through IRtlDevice. Each host test starts telnet
 * before Start so that it is logged in when the first spot is sent. The tests stop the host and
 * restore shared static state in finally blocks.
 */
using System.Net.Sockets;
using System.Text;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Spots;
using Xunit;

namespace DaldeLia.Tests;

[Collection("MainForm")]  // shares the settings folder (AppSettings.DirOverride) with the window tests
public class HostTests
{
    [Fact]
    public void SettingsKeepTheirStoredWordsAndAFirstStartGetsTheFactoryLayout()
    {
        // DirOverride is static and points every later Load and Save at a fresh temporary folder,
        // so it is reset in finally.
        AppSettings.DirOverride = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            var s = AppSettings.Load();
            s.Palette = "Classic"; s.SpanKHz = 7.5;
            s.SaveNow();
            var text = File.ReadAllText(AppSettings.FilePath);
            // The file holds the word "Klassisch" for the palette, while Load gives back
            // "Classic", so stored words and in-memory values are translated both ways.
            Assert.True(text.Contains("Klassisch"), text);
            var t = AppSettings.Load();
            Assert.Equal("Classic", t.Palette);
            Assert.Equal(7.5, t.SpanKHz);
            Assert.True(StoredUi.IsClassic(t.Palette));
            // One 1920x1080 screen whose working area is 1032 high, at 96 DPI, gives no stored
            // frames to fall back on, so a factory layout is expected.
            var screens = new[] { new ScreenInfo(new GeoRect(0, 0, 1920, 1080), new GeoRect(0, 0, 1920, 1032), true) };
            var how = ScreenLayouts.Select(t, screens, 96);
            Assert.True(how.StartsWith("Factory 1920"), how);
            // The call list is 511 wide at the left edge, and the main window starts right after
            // it at x 511. Both are as tall as the working area.
            Assert.Equal(new[] { 0, 0, 511, 1032, 0 }, t.CallListFrame);
            Assert.Equal(new[] { 511, 0, 842, 1032, 0 }, t.WindowFrame);
        }
        finally { AppSettings.DirOverride = null; }
    }

    /// <summary>
    /// Morse patterns for only the characters used in the sent texts; any other character would
    /// throw KeyNotFoundException in KeyedIq.
    /// </summary>
    static readonly Dictionary<char, string> Code = new()
    {
        ['A'] = ".-", ['B'] = "-...", ['C'] = "-.-.", ['D'] = "-..", ['E'] = ".", ['K'] = "-.-", ['Q'] = "--.-", ['1'] = ".----",
    };

    // Keyed complex tone at a signed offset (PARIS timing, soft edges, a little seeded noise).
    static float[] KeyedIq(string text, double wpm, double offHz, int rate)
    {
        // The PARIS dit length is 1.2 / WPM seconds. At 25 WPM that is 0.048 s, or 2304 samples at
        // 48000 per second.
        double dit = 1.2 / wpm;
        // One second of silence comes before the first element, and two seconds come after the
        // last (the Add after the loop).
        var keys = new List<(bool On, double Sec)> { (false, 1.0) };
        foreach (var word in text.Split(' '))
        {
            foreach (var ch in word)
            {
                foreach (var el in Code[ch]) { keys.Add((true, el == '.' ? dit : 3 * dit)); keys.Add((false, dit)); }
                // The gap after a character's last element replaces the element gap and becomes
                // three dits. After a word's last character, the gap becomes seven dits.
                keys[keys.Count - 1] = (false, 3 * dit);
            }
            keys[keys.Count - 1] = (false, 7 * dit);
        }
        keys.Add((false, 2.0));
        var rnd = new Random(3);
        var x = new List<float>();
        // The edges rise and fall over 5 ms, which is 240 samples at 48000 per second. A raised
        // cosine over that span avoids key clicks.
        double ramp = 0.005 * rate;
        long k = 0;
        foreach (var (on, sec) in keys)
        {
            int n = (int)(sec * rate);
            for (int i = 0; i < n; i++, k++)
            {
                // Within each key-down span, the envelope rises over the first ramp samples and
                // falls over the last ramp samples. It is 1 in between and 0 while the key is up.
                double env = on ? 0.5 - 0.5 * Math.Cos(Math.PI * Math.Min(1, Math.Min(i / ramp, (n - i) / ramp))) : 0;
                // k counts samples over the whole signal, so the tone's phase stays continuous
                // across elements. r and a form Box-Muller Gaussian noise, and the seed is fixed,
                // so every run gives the same samples.
                double ph = 2 * Math.PI * offHz * k / rate, r = 0.02 * Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())), a = 2 * Math.PI * rnd.NextDouble();
                x.Add((float)(0.3 * env * Math.Cos(ph) + r * Math.Cos(a)));
                x.Add((float)(0.3 * env * Math.Sin(ph) + r * Math.Sin(a)));
            }
        }
        return x.ToArray();
    }

    /// <summary>
    /// Reads ASCII until the marker appears, the read times out (IOException after ReceiveTimeout)
    /// or the peer closes. It returns whatever was read, so a failing assert shows the text that
    /// did arrive.
    /// </summary>
    static string ReadUntil(NetworkStream s, string marker)
    {
        var sb = new StringBuilder();
        var buf = new byte[1024];
        while (!sb.ToString().Contains(marker))
        {
            int n;
            try { n = s.Read(buf, 0, buf.Length); } catch (IOException) { break; }
            if (n <= 0) break;
            sb.Append(Encoding.ASCII.GetString(buf, 0, n));
        }
        return sb.ToString();
    }

    [Fact]
    public void AnIqRecordingThroughTheHostGivesATelnetSpotOfTheListedCall()
    {
        string path = Path.Combine(Path.GetTempPath(), "host-iq-" + Guid.NewGuid().ToString("N") + ".wav");
        using (var w = new IqWavWriter(path, 48000, 14_025_000))
        {
            var iq = KeyedIq("CQ CQ DE K1ABC K1ABC K", 25, 1500, 48000);
            w.Write(iq, iq.Length);
        }
        var oldScp = ScpDatabase.Current;
        // ScpDatabase.Current is static and holds only the sent call here, which makes that call a
        // known call. The earlier database is put back in finally.
        ScpDatabase.Current = ScpDatabase.FromCalls(new[] { "K1ABC" });
        // TelnetPort 0 lets the system choose a free port, which is read back from
        // Telnet.BoundPort.
        var settings = new AppSettings { OwnCall = "DL0TST", TelnetEnabled = true, TelnetPort = 0, TelnetLocalOnly = true, RttyEnabled = false };
        using var host = new SkimmerHost(settings, "test");
        try
        {
            // StartTelnet returns null on success, so a non-null result would be an error text.
            Assert.Null(host.StartTelnet());
            using var tcp = new TcpClient("127.0.0.1", host.Telnet!.BoundPort) { ReceiveTimeout = 30000 };
            var s = tcp.GetStream();
            ReadUntil(s, "callsign: ");
            var login = Encoding.ASCII.GetBytes("k1tst\r\n");
            s.Write(login, 0, login.Length);
            // The login was sent in lower case, and the server greets with it in upper case.
            ReadUntil(s, "K1TST de SKIMMER");

            host.Start(new IqFileSource(path) { Speed = 4 }, Sensitivity.Medium, false, false, 0);
            var text = ReadUntil(s, "K1ABC");
            // The centre is 14025 kHz and the tone is at +1500 Hz, so the spot is expected at
            // 14026.5 kHz.
            Assert.True(text.Contains("DX de DL0TST-#:  14026.5  K1ABC"), text);
            // The spot thread hands the spot to telnet first, then to the UI queue.
            Spot? spot = null;
            // The loop polls up to 100 times with 20 ms waits, which gives the spot about two
            // seconds to reach the UI queue after telnet has sent it.
            for (int i = 0; i < 100 && spot == null; i++) { if (host.TryGetSpot(out var sp)) spot = sp; else Thread.Sleep(20); }
            Assert.True(spot?.Call == "K1ABC", "no spot in the UI queue");
        }
        finally
        {
            host.Stop();
            ScpDatabase.Current = oldScp;
            File.Delete(path);
        }
    }
    [Fact]
    public void RttyThroughTheHostGivesATelnetRttySpotOfTheConfirmedCall()
    {
        string path = Path.Combine(Path.GetTempPath(), "host-rtty-" + Guid.NewGuid().ToString("N") + ".wav");
        using (var w = new IqWavWriter(path, 48000, 14_085_000))
        {
            // The text is sent three times in a row, which gives the decoder several chances to
            // confirm the call. The tone sits 1500 Hz above the centre.
            var iq = RttyTests.Fsk(string.Concat(Enumerable.Repeat("RYRY CQ CQ DE DL1ABC DL1ABC K ", 3)), 48000, 1500, 2);
            w.Write(iq, iq.Length);
        }
        var settings = new AppSettings { OwnCall = "DL0TST", TelnetEnabled = true, TelnetPort = 0, TelnetLocalOnly = true, RttyEnabled = true };
        using var host = new SkimmerHost(settings, "test");
        try
        {
            Assert.Null(host.StartTelnet());
            using var tcp = new TcpClient("127.0.0.1", host.Telnet!.BoundPort) { ReceiveTimeout = 30000 };
            var s = tcp.GetStream();
            ReadUntil(s, "callsign: ");
            var login = Encoding.ASCII.GetBytes("k1tst\r\n");
            s.Write(login, 0, login.Length);
            ReadUntil(s, "K1TST de SKIMMER");

            host.Start(new IqFileSource(path) { Speed = 4 }, Sensitivity.Medium, false, false, 0);
            var text = ReadUntil(s, "DL1ABC");
            // Only the line with the call is checked, so lines sent earlier on the connection do
            // not matter.
            var line = text.Split('\n').FirstOrDefault(l => l.Contains("DL1ABC")) ?? text;
            // The centre is 14085 kHz plus 1500 Hz, which is 14086.5 kHz. Only the leading "1408"
            // is checked, so the test does not depend on the exact reported RTTY frequency.
            Assert.True(line.Contains("DX de DL0TST-#:  1408") && line.Contains("RTTY") && line.Contains("CQ"), line);
        }
        finally
        {
            host.Stop();
            File.Delete(path);
        }
    }
    // A stick that streams unsigned 8-bit I/Q (a tone on noise) at its rate until cancelled.
    sealed class FakeStick : IRtlDevice
    {
        uint _rate;
        volatile bool _stop;
        /// <summary>
        /// Keeps the requested rate for pacing and clears _stop, so the device can be opened again
        /// after a Cancel.
        /// </summary>
        public (string Name, string GainText) Open(uint inputRate, int ppmInteger, int gainTenthDb, uint hwFreqHz)
        { _rate = inputRate; _stop = false; return ("Test stick", "auto gain"); }
        public void SetFrequency(uint hwFreqHz) { }
        public int ReadAsync(RtlDataHandler data)
        {
            // 16384 bytes hold 8192 pairs: a whole number of periods of a tone at rate/64.
            var buf = new byte[16384];
            for (int i = 0; i < buf.Length; i += 2)
            {
                // The phase steps by 2π/64 per pair, so the tone is at rate/64, which is 750 Hz at
                // 48000 per second. The 8192 pairs hold exactly 128 periods, so repeating the
                // buffer keeps the phase continuous.
                double ph = 2 * Math.PI * (i / 2) / 64.0;
                // The samples are unsigned with a midpoint of 127.5, and the swing of ±40 keeps
                // them well inside 0 to 255.
                buf[i] = (byte)(127.5 + 40 * Math.Cos(ph));
                buf[i + 1] = (byte)(127.5 + 40 * Math.Sin(ph));
            }
            long k = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!_stop)
            {
                data(buf);
                k += buf.Length / 2;
                // The loop sleeps until real time catches up with the pairs delivered so far. Each
                // buffer is 8192 pairs, about 171 ms at 48000 per second, so data never arrives
                // faster than real time.
                int wait = (int)(k * 1000 / _rate - sw.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
            return 0;
        }
        public void Cancel() => _stop = true;
        public void Close() => _stop = true;
    }

    [Fact]
    public void IqRecordingOfAnSdrWritesAnIqWavWithItsCentre()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N"));
        var settings = new AppSettings { RecordFolder = dir, RttyEnabled = false };
        using var host = new SkimmerHost(settings, "test");
        try
        {
            host.Start(new RtlSdrSource(144_050_000, 48000, 0, false, 0, -1, new FakeStick()), Sensitivity.Medium, false, false, 0);
            string path = host.StartRecording();
            Thread.Sleep(1500);
            host.StopRecording();
            HostEvent? stopped = null;
            while (host.TryGetEvent(out var e)) if (e.Kind == HostEventKind.RecordingStopped) stopped = e;
            Assert.True(stopped != null, "no RecordingStopped event");
            // The WAV header is expected to carry the SDR's centre and rate, which were passed to
            // RtlSdrSource above.
            var info = IqWavFile.ReadInfo(path);
            Assert.True(info.LooksLikeIq, info.Comment);
            Assert.Equal(48000, info.SampleRate);
            Assert.Equal(144_050_000, info.CenterHz);
            // As much as the machine processed in 1.5 s, never more than real time.
            Assert.InRange(info.Frames, 1, 2 * 48000);
        }
        finally
        {
            host.Stop();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
