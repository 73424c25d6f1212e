/*
 * Drives Rsp1Source through an SDRplay API library steered by environment variables:
 * SDRPLAY_STUB_IQ names an I/Q WAV the device plays, SDRPLAY_STUB_LOG receives one line per API
 * call, and SDRPLAY_API_LIB sets the library path the probe tries. The first test streams a tone
 * and checks its frequency and the logged gain calls; the second points at a missing library. The
 * variables are process-wide, so each test clears them in finally.
 */
using DaldeLia.Core.Audio;
using DaldeLia.Core.Dsp;
using DaldeLia.Core.Sources;
using Xunit;

namespace DaldeLia.Tests;

/// <summary>Rsp1Source over the SDRplay API stand-in (stubs/sdrplay), whose RSP1 plays an I/Q recording as its signal.</summary>
public class Rsp1Tests
{
    [Fact]
    public void Rsp1SourceDeliversTheTunedSignalAt100kHzAndAGainChangeReachesTheDevice()
    {
        string wav = Path.Combine(Path.GetTempPath(), "rsp1-" + Guid.NewGuid().ToString("N") + ".wav");
        string log = Path.ChangeExtension(wav, ".log");
        const int rate = 48000;
        var iq = new float[2 * rate];
        for (int n = 0; n < rate; n++)   // a carrier at 7.010 MHz in a recording centred on 7 MHz
        {
            double ph = 2 * Math.PI * 10_000 * n / rate;
            iq[2 * n] = (float)(0.3 * Math.Cos(ph)); iq[2 * n + 1] = (float)(0.3 * Math.Sin(ph));
        }
        using (var w = new IqWavWriter(wav, rate, 7_000_000)) w.Write(iq, iq.Length);
        Environment.SetEnvironmentVariable("SDRPLAY_STUB_IQ", wav);
        Environment.SetEnvironmentVariable("SDRPLAY_STUB_LOG", log);
        // The tuning 7 005 000 and gain reduction 40 reappear in the logged init line.
        var src = new Rsp1Source(7_005_000, new Rsp1Options { GainReduction = 40 });
        try
        {
            Assert.Equal(SdrPlayApiState.Installed, SdrPlayAssistant.Probe());
            src.Start();
            Assert.Equal(Rsp1Model.Rsp1, src.Model);
            const int pairs = 32768;
            var got = new float[2 * pairs];
            int have = 0;
            var done = new ManualResetEventSlim();
            src.SamplesAvailable += (b, n, peak, clip) =>
            {
                // Clamping stops the copy at the buffer end when a callback brings more than is
                // still needed; have counts I/Q pairs, so n floats add n/2.
                int take = Math.Min(n, got.Length - 2 * have);
                Array.Copy(b, 0, got, 2 * have, take);
                have += take / 2;
                if (have == pairs) done.Set();
            };
            Assert.True(done.Wait(10_000), $"only {have} of {pairs} pairs arrived");
            Assert.Equal(100_000, src.SampleRate);
            // The strongest FFT bin at the 100 kHz output rate: 7.010 MHz seen from 7.005 MHz is +5 kHz.
            double[] re = new double[pairs], im = new double[pairs];
            for (int i = 0; i < pairs; i++) { re[i] = got[2 * i]; im[i] = got[2 * i + 1]; }
            new Fft(pairs).Transform(re, im);
            int best = 0;
            for (int k = 1; k < pairs; k++) if (re[k] * re[k] + im[k] * im[k] > re[best] * re[best] + im[best] * im[best]) best = k;
            // Bins in the upper half are negative frequencies and shift down by pairs; one bin is
            // 100000/32768, about 3.05 Hz, so +5 kHz lands near bin 1638.
            Assert.InRange((best >= pairs / 2 ? best - pairs : best) * src.SampleRate / pairs, 4995, 5005);
            // This change while running must reach the device as the update line of the log.
            src.Apply(new Rsp1Options { GainReduction = 30 });
        }
        finally
        {
            src.Stop();
            Environment.SetEnvironmentVariable("SDRPLAY_STUB_IQ", null);
            Environment.SetEnvironmentVariable("SDRPLAY_STUB_LOG", null);
            File.Delete(wav);
        }
        // The log is read only after Stop, so the uninit line is already written.
        var lines = File.ReadAllLines(log);
        File.Delete(log);
        Assert.Equal(new[] { "init rf 7005000 gr 40 lna 0 agc 0 -30 fs 2000000", "update gr 30 lna 0", "uninit" }, lines);
    }

    [Fact]
    public void WithoutTheApiLibraryTheAssistantSaysMissingAndTheSourceDoesNotStart()
    {
        // The path points into a directory that does not exist, so no library can load from it.
        Environment.SetEnvironmentVariable("SDRPLAY_API_LIB", Path.Combine(Path.GetTempPath(), "no-such-dir", "libsdrplay_api.so"));
        try
        {
            Assert.Equal(SdrPlayApiState.Missing, SdrPlayAssistant.Probe());
            using var src = new Rsp1Source(7_005_000, new Rsp1Options());
            Exception? ex = null;
            // If Start returns normally ex stays null and IsType fails, so Start must throw
            // exactly SdrPlayApiMissingException.
            try { src.Start(); } catch (Exception e) { ex = e; }
            Assert.IsType<SdrPlayApiMissingException>(ex);
        }
        finally { Environment.SetEnvironmentVariable("SDRPLAY_API_LIB", null); }
    }
}
