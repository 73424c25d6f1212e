/*
 * Runs RtlSdrSource on an RTL-SDR library that plays the I/Q WAV named in RTLSDR_STUB_IQ, or
 * reports no device when RTLSDR_STUB_NONE is set. The streaming test writes a keyed tone, runs the
 * source for about 1.6 s, then checks the delivery rate against wall time and finds the tone by
 * FFT. Both tests clear their variable in finally.
 */
using System.Diagnostics;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Dsp;
using DaldeLia.Core.Sources;
using Xunit;

namespace DaldeLia.Tests;

/// <summary>The RTL-SDR source on the librtlsdr stand-in (stubs/rtlsdr), fed an I/Q recording.</summary>
public class RtlSdrTests
{
    [Fact]
    public void StreamsARecordingAtTheTunedOffset()
    {
        // A recording centred on 28.050 MHz with a carrier keyed at 28.0515 MHz (60 ms on, 40 ms off).
        string dir = Path.Combine(Path.GetTempPath(), "rtl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, IqWavFile.MakeFileName(28_050_000, 48000, DateTime.Now));
        using (var w = new IqWavWriter(path, 48000, 28_050_000))
        {
            var iq = new float[2 * 48000 * 4];
            for (int i = 0; i < iq.Length / 2; i++)
            {
                // Position in each 4800-sample (100 ms) period gives ms from 0 to 100; the
                // envelope ramps over 5 ms at both ends of the 0–60 ms on-time, e.g. ms 2.5 gives
                // a 0.25, and past 60 ms the negative value clamps to 0.
                double ms = i % 4800 / 48.0, a = 0.5 * Math.Clamp(Math.Min(ms, 60 - ms) / 5, 0, 1);
                iq[2 * i] = (float)(a * Math.Cos(2 * Math.PI * 1500 * i / 48000));
                iq[2 * i + 1] = (float)(a * Math.Sin(2 * Math.PI * 1500 * i / 48000));
            }
            w.Write(iq, iq.Length);
        }

        Environment.SetEnvironmentVariable("RTLSDR_STUB_IQ", path);
        var got = new List<float>();
        var sw = new Stopwatch();
        double firstMs = -1, lastMs = 0;
        try
        {
            // Tuned 10 kHz below the recording's centre: the carrier shows at +11.5 kHz.
            using var src = new RtlSdrSource(28_040_000, 48000, 0, false, 0, -1);
            src.SamplesAvailable += (buf, n, peak, clip) =>
            {
                lock (got)
                {
                    // The first callback only marks the start time and its samples are dropped, so
                    // the rate counts what arrived between the first and last callback times.
                    if (firstMs < 0) firstMs = sw.Elapsed.TotalMilliseconds;
                    else for (int i = 0; i < n; i++) got.Add(buf[i]);
                    lastMs = sw.Elapsed.TotalMilliseconds;
                }
            };
            sw.Start();
            src.Start();
            Assert.Equal("RTL-SDR Generic RTL2832U OEM", src.DeviceName);
            while (sw.ElapsedMilliseconds < 1600) Thread.Sleep(20);
            src.Stop();
        }
        finally
        {
            Environment.SetEnvironmentVariable("RTLSDR_STUB_IQ", null);
            Directory.Delete(dir, true);
        }

        // Paced in real time at the processor's output rate.
        double rate = got.Count / 2 / ((lastMs - firstMs) / 1000);
        Assert.InRange(rate, 48000 * 0.8, 48000 * 1.2);

        const int N = 8192;
        var re = new double[N]; var im = new double[N];
        // Skips the first 4096 pairs, then takes 8192; one bin is 48000/8192, about 5.86 Hz, so
        // 11.5 kHz is near bin 1963 and ±12 Hz allows about two bins.
        for (int i = 0; i < N; i++) { re[i] = got[2 * (i + 4096)]; im[i] = got[2 * (i + 4096) + 1]; }
        new Fft(N).Transform(re, im);
        var mag = Enumerable.Range(0, N).Select(k => re[k] * re[k] + im[k] * im[k]).ToArray();
        int best = Array.IndexOf(mag, mag.Max());
        double hz = (best < N / 2 ? best : best - N) * 48000.0 / N;
        Assert.InRange(hz, 11_500 - 12, 11_500 + 12);
        // The peak must exceed the median bin by a factor of 10 000, i.e. 40 dB.
        Assert.True(mag[best] > 1e4 * mag.OrderBy(v => v).ElementAt(N / 2), "tone not above the noise");
    }

    [Fact]
    public void WithoutAStickStartFailsWithNotFound()
    {
        // With this set the library reports no device; Start must throw an IOException whose
        // message starts with the text below.
        Environment.SetEnvironmentVariable("RTLSDR_STUB_NONE", "1");
        try
        {
            using var src = new RtlSdrSource(28_040_000, 48000, 0, false, 0, -1);
            string? msg = null;
            try { src.Start(); }
            catch (IOException ex) { msg = ex.Message; }
            Assert.StartsWith("No RTL-SDR found", msg);
        }
        finally { Environment.SetEnvironmentVariable("RTLSDR_STUB_NONE", null); }
    }
}
