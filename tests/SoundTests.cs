/*
 * Runs SoundcardSource and CwMonitor on a sound layer steered by environment variables:
 * WINMM_STUB_IN maps device names to WAV files to capture from, and WINMM_STUB_OUT names a
 * directory for output WAV files. Each test instance gets its own temp directory; Dispose clears
 * the variables and deletes it. The capture test compares the delivered samples with the file and
 * their rate with wall time; the monitor test feeds a keyed 700 Hz tone at real-time pace and
 * checks the output's keying and pitch.
 */
using System.Diagnostics;
using DaldeLia.App;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Sources;
using Xunit;

namespace DaldeLia.Tests;

/// <summary>The sound-card source and the CW monitor on the sound-card stand-in (stubs/NAudioWinMM, stubs/winmm):
/// capture devices play WAV files named in WINMM_STUB_IN, output devices write WAV files into WINMM_STUB_OUT.</summary>
public class SoundTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sound-" + Guid.NewGuid().ToString("N"));

    public SoundTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        foreach (var v in new[] { "WINMM_STUB_IN", "WINMM_STUB_OUT", "WINMM_STUB_OUT_NAMES" }) Environment.SetEnvironmentVariable(v, null);
        Directory.Delete(_dir, true);
    }

    /// <summary>A 700 Hz tone keyed on and off in turns of <paramref name="onSec"/> / <paramref name="offSec"/>.</summary>
    private static float[] Keyed(int rate, double totalSec, double onSec, double offSec)
    {
        var x = new float[(int)(totalSec * rate)];
        for (int n = 0; n < x.Length; n++)
            x[n] = (double)n / rate % (onSec + offSec) < onSec ? (float)(0.3 * Math.Sin(2 * Math.PI * 700 * n / rate)) : 0f;
        return x;
    }

    [Fact]
    public void SoundcardSourceReceivesTheDevicesRecordingInRealTime()
    {
        string wav = Path.Combine(_dir, "rx.wav");
        WavFile.WriteMono(wav, Keyed(SoundcardSource.Rate, 3, 0.06, 0.02), SoundcardSource.Rate);
        // Entries are name=file pairs separated by semicolons; only Line In, the second device, is
        // opened below.
        Environment.SetEnvironmentVariable("WINMM_STUB_IN", "Microphone=" + Path.Combine(_dir, "none.wav") + ";Line In=" + wav);
        var devices = SoundcardSource.GetDevices();
        Assert.Equal(new[] { "Microphone", "Line In" }, devices.Select(d => d.Name));

        using var src = new SoundcardSource(devices[1].Index, devices[1].Name, ChannelSelect.Left);
        var got = new List<float>();
        var sw = Stopwatch.StartNew();
        long t0 = 0, t1 = 0; int first = 0;
        using var done = new ManualResetEventSlim();
        string? status = null;
        src.StatusChanged += s => status = s;
        src.SamplesAvailable += (b, n, peak, clip) =>
        {
            lock (got)
            {
                // The first callback's count and time are the base, so the rate covers only
                // samples after it until one second's worth has arrived.
                if (got.Count == 0) { t0 = sw.ElapsedTicks; first = n; }
                got.AddRange(b.Take(n));
                if (got.Count >= SoundcardSource.Rate && !done.IsSet) { t1 = sw.ElapsedTicks; done.Set(); }
            }
        };
        src.Start();
        Assert.True(done.Wait(5000), $"{got.Count} samples");
        src.Stop();

        Assert.Equal("Line In: 48000 Hz, Stereo", status);
        double rate = (got.Count - first) / ((t1 - t0) / (double)Stopwatch.Frequency);
        Assert.InRange(rate, 0.95 * SoundcardSource.Rate, 1.05 * SoundcardSource.Rate);
        var file = WavFile.Read(wav).Mono;
        // The delivered samples must equal the file's start exactly and in order, so none are
        // dropped or reordered.
        Assert.Equal(file.Take(got.Count), got);
    }

    [Fact]
    public void CwMonitorWritesTheSignalAsAToneAtThePitchKeyedLikeIt()
    {
        // A block is 2400 samples, 50 ms.
        const int rate = 48000, block = rate / 20;
        Environment.SetEnvironmentVariable("WINMM_STUB_OUT", _dir);
        var input = Keyed(rate, 2, 0.8, 0.8);   // on 0.8 s, off 0.8 s, on 0.4 s
        using (var mon = new CwMonitor { FrequencyHz = 700, PitchHz = 600, Mode = ToneMode.CW, BandwidthHz = 500 })
        {
            mon.Start(rate, false);
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < input.Length; i += block)
            {
                while (sw.ElapsedMilliseconds < i * 1000L / rate) Thread.Sleep(2);
                mon.Tap(input.Skip(i).Take(block).ToArray(), block);
            }
            // The pause gives the output time to finish the tail before Stop.
            Thread.Sleep(400);
            mon.Stop();
        }

        var files = Directory.GetFiles(_dir, "*.wav");
        Assert.Equal(new[] { Path.Combine(_dir, "Speakers-1.wav") }, files);
        var tone = WavFile.Read(files[0]);
        Assert.Equal(16000, tone.SampleRate);
        var x = tone.Mono;
        float max = x.Max(v => Math.Abs(v));
        Assert.True(max > 0.05, $"peak {max}");
        // The first sample above 30% of the peak marks where the output tone begins, so the
        // windows below count from there, not from the input's start.
        int onset = Array.FindIndex(x, v => Math.Abs(v) > 0.3 * max);
        int sr = tone.SampleRate;
        double Rms(double from, double to)
        {
            var s = x.Skip(onset + (int)(from * sr)).Take((int)((to - from) * sr)).ToArray();
            return Math.Sqrt(s.Sum(v => (double)v * v) / s.Length);
        }
        // 0.2–0.6 s lies in the first 0.8 s on-time and 1.0–1.4 s in the off-time; the off RMS
        // must be below a tenth of the on RMS.
        Assert.True(Rms(1.0, 1.4) < 0.1 * Rms(0.2, 0.6), $"on {Rms(0.2, 0.6)}, off {Rms(1.0, 1.4)}");

        // The strongest line of the keyed part is the pitch, not the signal's own 700 Hz.
        var on = x.Skip(onset + sr / 5).Take(sr * 2 / 5).ToArray();
        // Power of a single-bin DFT at hz; the scan below tries 400 to 1000 Hz in 5 Hz steps, 121
        // values.
        double Power(double hz)
        {
            double re = 0, im = 0;
            for (int n = 0; n < on.Length; n++) { re += on[n] * Math.Cos(2 * Math.PI * hz * n / sr); im += on[n] * Math.Sin(2 * Math.PI * hz * n / sr); }
            return re * re + im * im;
        }
        double peakHz = Enumerable.Range(0, 121).Select(k => 400 + 5.0 * k).OrderByDescending(Power).First();
        Assert.InRange(peakHz, 590, 610);
    }
}
