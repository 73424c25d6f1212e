/*
 * Drives SdrIqSource against a D2XX stub that is configured through process environment variables
 * and replays a synthetic I/Q recording as the antenna signal. Radio builds that recording and
 * points the stub at it and at a control log. Capture collects delivered samples and times them.
 * PeakHz locates the carrier in the captured spectrum. One test checks rate, tuning, identity and
 * the commands the device receives; the other runs the calibration path against a stub whose A/D
 * clock is off nominal.
 */
using System.Diagnostics;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Dsp;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Sources;
using Xunit;

namespace DaldeLia.Tests;

/// <summary>SdrIqSource over the D2XX stand-in (stubs/ftd2xx), which plays an I/Q recording as the radio's signal.</summary>
public class SdrIqTests
{
    /// <summary>
    /// The carrier sits 10 kHz above the recording centre, so tuning to 7.005 MHz should show it at
    /// +5 kHz.
    /// </summary>
    private const double RecCentre = 7_000_000, Carrier = 7_010_000;

    /// <summary>A 1 s I/Q recording centred on 7 MHz holding a carrier at 7.010 MHz, given to the stand-in as its
    /// antenna signal, with its control log; the radio's true A/D clock may be off nominal.</summary>
    private sealed class Radio : IDisposable
    {
        /// <summary>
        /// A fresh Guid per instance keeps each Radio's recording and log paths apart.
        /// </summary>
        public readonly string Wav = Path.Combine(Path.GetTempPath(), "sdriq-" + Guid.NewGuid().ToString("N") + ".wav");
        public readonly string Log = Path.Combine(Path.GetTempPath(), "sdriq-" + Guid.NewGuid().ToString("N") + ".log");

        /// <summary>
        /// A null trueAdcHz leaves the stub on its nominal clock.
        /// </summary>
        public Radio(uint? trueAdcHz = null)
        {
            const int rate = 48000;
            var iq = new float[2 * rate];
            for (int n = 0; n < rate; n++)
            {
                double ph = 2 * Math.PI * (Carrier - RecCentre) * n / rate;
                iq[2 * n] = (float)(0.3 * Math.Cos(ph)); iq[2 * n + 1] = (float)(0.3 * Math.Sin(ph));
            }
            using (var w = new IqWavWriter(Wav, rate, RecCentre)) w.Write(iq, iq.Length);
            // These variables are process-wide, so they stay set until Dispose clears them.
            Environment.SetEnvironmentVariable("SDRIQ_STUB_IQ", Wav);
            Environment.SetEnvironmentVariable("SDRIQ_STUB_LOG", Log);
            Environment.SetEnvironmentVariable("SDRIQ_STUB_SERIAL", "SQ4711");
            // A null value removes the variable rather than setting it empty.
            Environment.SetEnvironmentVariable("SDRIQ_STUB_ADC_HZ", trueAdcHz?.ToString());
        }

        /// <summary>
        /// Empty when the stub never created the log.
        /// </summary>
        public string[] Received => File.Exists(Log) ? File.ReadAllLines(Log) : Array.Empty<string>();

        public void Dispose()
        {
            // Clearing all four variables keeps one Radio's settings from reaching a later test.
            foreach (var v in new[] { "SDRIQ_STUB_IQ", "SDRIQ_STUB_LOG", "SDRIQ_STUB_SERIAL", "SDRIQ_STUB_ADC_HZ" })
                Environment.SetEnvironmentVariable(v, null);
            File.Delete(Wav); File.Delete(Log);
        }
    }

    /// <summary>The next <paramref name="pairs"/> I/Q pairs the running source delivers, and the rate they came at.</summary>
    private static (float[] Iq, double Rate) Capture(SdrIqSource src, int pairs)
    {
        var iq = new float[2 * pairs];
        int have = 0, first = 0;
        long t0 = 0, t1 = 0;
        var sw = Stopwatch.StartNew();
        var done = new ManualResetEventSlim();
        void On(float[] b, int n, float peak, float clip)
        {
            // The timer starts only on the first callback, so that block's pairs are recorded in
            // first and left out of the rate.
            if (have == 0) { t0 = sw.ElapsedTicks; first = n / 2; }
            // n counts floats, not pairs, and take is clipped so the last block never overruns the
            // buffer.
            int take = Math.Min(n, iq.Length - 2 * have);
            Array.Copy(b, 0, iq, 2 * have, take);
            have += take / 2;
            // The IsSet check keeps t1 at the moment the buffer first filled.
            if (have == pairs && !done.IsSet) { t1 = sw.ElapsedTicks; done.Set(); }
        }
        src.SamplesAvailable += On;
        try { Assert.True(done.Wait(10_000), $"only {have} of {pairs} pairs arrived"); }
        finally { src.SamplesAvailable -= On; }
        // Example: 65536 pairs with a first block of 4096 that span 1.106 s give about 55,550
        // pairs per second.
        return (iq, (pairs - first) / ((t1 - t0) / (double)Stopwatch.Frequency));
    }

    /// <summary>Offset of the strongest line from the centre in Hz (Hann window, FFT, parabolic peak).</summary>
    private static double PeakHz(float[] iq, double rate)
    {
        int n = iq.Length / 2;
        double[] re = new double[n], im = new double[n];
        for (int i = 0; i < n; i++)
        {
            // The Hann window lowers leakage, so the neighbouring bins follow the peak's shape.
            double w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n);
            re[i] = iq[2 * i] * w; im[i] = iq[2 * i + 1] * w;
        }
        new Fft(n).Transform(re, im);
        // Indices wrap modulo n, so best-1 at bin 0 reads the last bin. The 1e-20 keeps the log
        // finite on empty bins.
        double Mag(int k) => Math.Log(1e-20 + re[(k + n) % n] * re[(k + n) % n] + im[(k + n) % n] * im[(k + n) % n]);
        int best = 0;
        for (int k = 1; k < n; k++) if (Mag(k) > Mag(best)) best = k;
        double a = Mag(best - 1), b = Mag(best), c = Mag(best + 1);
        // Bins from n/2 upward are negative frequencies. The parabola through the log powers of
        // the three bins moves the peak by a fraction of a bin.
        double bin = (best >= n / 2 ? best - n : best) + 0.5 * (a - c) / (a - 2 * b + c);
        // Example: 65536 pairs at 55556 Hz give about 0.848 Hz per bin, so +5000 Hz lands near bin
        // 5898.
        return bin * rate / n;
    }

    [Fact]
    public void SdrIqSourceStreamsTheTunedSignalAtTheChosenRateAndItsSettingsReachTheDevice()
    {
        using var radio = new Radio();
        var src = new SdrIqSource(7_005_000, 55556, -10, 12, swapIq: false);
        try
        {
            src.Start();
            var (iq, rate) = Capture(src, 65536);
            Assert.InRange(rate, 55556 * 0.95, 55556 * 1.05);
            // The ±2 Hz window holds only because the stub runs on its nominal clock in this test.
            Assert.InRange(PeakHz(iq, src.SampleRate), 4998, 5002);   // 7.010 MHz seen from 7.005 MHz
            Assert.Equal("SQ4711", src.Serial);
            Assert.StartsWith("SDR-IQ", src.Name);
            src.Tune(7_006_000);
            Thread.Sleep(100);
        }
        finally { src.Stop(); }
        var got = radio.Received;
        foreach (var line in new[] { "set samplerate 55556", "set rfgain -10", "set ifgain 12", "set adcclock 66666667",
                                     "set frequency 7005000", "set state run", "set frequency 7006000" })
            Assert.True(got.Contains(line), line + " missing in: " + string.Join(" | ", got));
        // Stop must leave the device idle as its final command.
        Assert.Equal("set state idle", got.Last());
        Assert.False(got.Any(l => l.StartsWith("nak")), string.Join(" | ", got));
    }

    [Fact]
    public void CalibrationAgainstTheCarrierStoresTheClockThatPutsItOnItsFrequency()
    {
        // 66,680,000 Hz is about 200 ppm above the nominal 66,666,667 Hz.
        using var radio = new Radio(trueAdcHz: 66_680_000);   // +200 ppm
        var settings = new AppSettings();
        // As the main window builds the plan: the last device's clock, then the one stored for the serial it reports.
        var plan = new SdrIqClockPlan
        {
            InitialHz = settings.SdrIqInitialClock(string.IsNullOrEmpty(settings.SdrIqLastSerial) ? null : settings.SdrIqLastSerial),
            Resolve = serial => settings.SdrIqInitialClock(serial),
            OnSerial = serial => settings.SdrIqLastSerial = serial ?? "",
        };
        var src = new SdrIqSource(7_005_000, 55556, 0, 0, swapIq: false, plan);
        try
        {
            src.Start();
            double before = 7_005_000 + PeakHz(Capture(src, 65536).Iq, src.SampleRate);
            // The mistuned clock has to move the carrier by more than 1 kHz, or calibration would
            // have little to correct.
            Assert.True(Math.Abs(before - Carrier) > 1000, $"carrier read at {before:F1} Hz");
            Assert.Equal("SQ4711", settings.SdrIqLastSerial);

            // The calibration dialog's path: computed from the clock now in use, stored per device, applied live.
            uint told = settings.SdrIqInitialClock(settings.SdrIqLastSerial);
            // The clock is computed from the clock in use, the known carrier and the frequency at
            // which it was read.
            uint? clock = SdrIqCalibration.ClockFromReference(told, Carrier, Math.Round(before), false, out string msg);
            Assert.True(clock.HasValue, msg);
            settings.SdrIqStoreClock(settings.SdrIqLastSerial, clock!.Value);
            // The stored clock must come within ±40 Hz of the stub's true clock.
            Assert.InRange(settings.SdrIqCalFor("SQ4711")!.AdcClockHz, 66_680_000u - 40, 66_680_000u + 40);
            src.ApplyAdcClock(settings.SdrIqInitialClock(src.Serial ?? settings.SdrIqLastSerial));

            // This capture is thrown away so that samples produced at the old clock do not reach
            // the measurement.
            Capture(src, 8192);   // what was already under way at the old clock
            double after = 7_005_000 + PeakHz(Capture(src, 65536).Iq, src.SampleRate);
            Assert.InRange(after, Carrier - 3, Carrier + 3);
        }
        finally { src.Stop(); }
        // The calibrated clock must reach the device as a set adcclock command.
        Assert.True(radio.Received.Contains($"set adcclock {settings.SdrIqCalFor("SQ4711")!.AdcClockHz}"), string.Join(" | ", radio.Received));
    }
}
