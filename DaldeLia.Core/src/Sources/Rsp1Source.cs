/*
 * Wraps an SDRplay RSP1-family receiver behind ISampleSource. Start takes the first listed device,
 * checks the API version against that model's minimum, and normalizes and applies the options. It
 * starts the consumer thread before the stream, so the ring has a reader from the first callback.
 * The API callback only writes into the shared ring, while Consume reads it, decimates it, tracks
 * peak and clipping, and raises the blocks.
 */
using System;

namespace DaldeLia.Core.Sources;

public interface ISampleSource : System.IDisposable
{
    string Name { get; }

    bool IsComplex { get; }

    double SampleRate { get; }

    double CenterFrequencyHz { get; }

    bool CanTune { get; }

    void Tune(double centerHz);

    event Action<float[], int, float, float> SamplesAvailable;

    event Action<string> StatusChanged;
    event Action<string> Failed;

    void Start();
    void Stop();
}

public interface IDiscontinuitySource
{
    event Action<string> Discontinuity;
}

public enum IqVerdict { Ok, SameSignal, OneChannelSilent, NoSignal }

public enum SdrPlayApiState { Installed, Missing, TooOld }

/// <summary>
/// SDRplay RSP1/RSP1A/RSP1B through the SDRplay API: the device streams 2 MS/s 16-bit I/Q into
/// an <see cref="IqRing"/> from the API's callback; a consumer thread decimates it with a
/// <see cref="Dsp.TriangleDecimator"/> to <see cref="Sdr.BandPlan.Rsp1SampleRateHz"/> (twice
/// that in wide mode) and hands out blocks of 2048 pairs. Gaps and API resets in the ring are
/// reported as <see cref="Discontinuity"/>.
/// </summary>
public sealed class Rsp1Source : ISampleSource, IDiscontinuitySource
{
    /// <summary>
    /// The decimation factor is this rate divided by SampleRate.
    /// </summary>
    private const double DeviceRate = 2e6;
    private const int BlockPairs = 2048;

    private readonly IRsp1Transport _api;
    private Rsp1Options _opt;
    private double _center;
    private IqRing? _ring;
    private Thread? _thread;
    /// <summary>
    /// Read by the consumer thread and cleared from Stop or the API's event callback, hence
    /// volatile.
    /// </summary>
    private volatile bool _run;
    /// <summary>
    /// True from _api.Open until Close; Apply and Tune touch the device only while it is set.
    /// </summary>
    private bool _open;

    public Rsp1Source(double centerHz, Rsp1Options options) : this(centerHz, options, new SdrPlayTransport()) { }

    internal Rsp1Source(double centerHz, Rsp1Options options, IRsp1Transport transport)
    {
        _center = centerHz;
        _opt = options;
        _api = transport;
        // Fixed at construction: a later Apply with a different Wide changes neither the rate nor
        // the decimation.
        SampleRate = options.Wide ? 2 * Sdr.BandPlan.Rsp1SampleRateHz : Sdr.BandPlan.Rsp1SampleRateHz;
    }

    public Rsp1Model Model { get; private set; }
    public string Serial { get; private set; } = "";
    public string Name => Serial.Length > 0 ? $"{Rsp1Models.Name(Model)} {Serial}" : Rsp1Models.Name(Model);
    public bool IsComplex => true;
    public double SampleRate { get; }
    public double CenterFrequencyHz => _center;
    public bool CanTune => true;
    public int RingAvailable => _ring?.Available ?? 0;
    public int RingCapacity => _ring?.Capacity ?? 0;
    public long DroppedBlocks => _ring?.DroppedBlocks ?? 0;

    public event Action<float[], int, float, float>? SamplesAvailable;
    public event Action<string>? StatusChanged;
    public event Action<string>? Failed;
    public event Action<string>? Discontinuity;

    public void Start()
    {
        // Ends any earlier session first, so calling Start twice does not leave a device open.
        Stop();
        _api.Open();
        // Set right after Open, so a throw below still reaches Close through Stop.
        _open = true;
        try
        {
            var devs = _api.Devices();
            if (devs.Count == 0) throw new IOException("No RSP1, RSP1A or RSP1B found.");
            var d = devs[0];
            int need = Rsp1Models.MinApi100(d.Model);
            if (_api.Version100 < need) throw new SdrPlayApiTooOldException(_api.Version100, need, Rsp1Models.Name(d.Model));
            Model = d.Model;
            Serial = d.Serial;
            _api.Select(d.Index);
            // Normalized against the now known model before Prepare. It is also stored, so Apply
            // compares against what the device actually got.
            _opt = _opt.Normalize(Model, _center);
            _api.Prepare(Model, _center, _opt);
            // Two seconds of device samples: the consumer may stall that long before blocks drop.
            _ring = new IqRing((int)DeviceRate * 2);
            // Set before the thread starts; otherwise Consume would see false and return at once.
            _run = true;
            _thread = new Thread(Consume) { IsBackground = true, Name = "RSP1", Priority = ThreadPriority.Highest };
            _thread.Start();
            _api.Start((xi, xq, reset) => _ring.Write(xi, xq, reset), OnEvent);
        }
        catch
        {
            Stop();
            throw;
        }
        if (!string.IsNullOrEmpty(_api.VersionWarning)) StatusChanged?.Invoke(_api.VersionWarning);
        StatusChanged?.Invoke($"{Name} started: {_center / 1000.0:F1} kHz, {SampleRate:F0} Hz, API {_api.Version}");
    }

    /// <summary>Live settings: gain and LNA, AGC, and on RSP1A/B notches and bias-T (only what changed).</summary>
    public void Apply(Rsp1Options o)
    {
        var old = _opt;
        // The model is only known after Start, so while closed the options are stored as given and
        // normalized by the next Start.
        if (_open) o = o.Normalize(Model, _center);
        _opt = o;
        if (!_open) return;
        // Only settings that differ from the previous options are sent to the device.
        if (o.GainReduction != old.GainReduction || o.LnaState != old.LnaState) _api.SetGain(o.GainReduction, o.LnaState);
        if (o.Agc != old.Agc || o.AgcSetPointDbfs != old.AgcSetPointDbfs) _api.SetAgc(o.Agc, o.AgcSetPointDbfs);
        if (Rsp1Models.HasNotchAndBiasT(Model) && (o.RfNotch != old.RfNotch || o.DabNotch != old.DabNotch || o.BiasT != old.BiasT))
            _api.SetRsp1aOptions(o.RfNotch, o.DabNotch, o.BiasT, o.RfNotch != old.RfNotch, o.DabNotch != old.DabNotch, o.BiasT != old.BiasT);
    }

    public void Tune(double centerHz)
    {
        // While closed the value is only stored, and the next Start prepares the device with it.
        _center = centerHz;
        if (_open) _api.SetFrequency(centerHz);
    }

    private void OnEvent(int id)
    {
        if (id == SdrPlayLayout.EventPowerOverload) StatusChanged?.Invoke($"{Name}: overload – raise the gain reduction.");
        else if (id is SdrPlayLayout.EventDeviceRemoved or SdrPlayLayout.EventDeviceFailure)
        {
            // Stops the consumer loop; the API stays open until Stop is called.
            _run = false;
            Failed?.Invoke(id == SdrPlayLayout.EventDeviceRemoved ? $"{Name} removed." : $"{Name}: device failure.");
        }
    }

    private void Consume()
    {
        var ring = _ring!;
        // A SampleRate of 250 kHz would give 8. Wide mode doubles the rate, so the factor is about
        // half.
        int factor = (int)Math.Round(DeviceRate / SampleRate);
        var dec = new Dsp.TriangleDecimator(factor);
        var ti = new short[8192];
        var tq = new short[8192];
        var outBuf = new float[2 * BlockPairs];
        int n = 0;
        float peak = 0;
        int clip = 0;
        while (_run)
        {
            int got = ring.Peek(ti.Length, out var xi, out var xq, out bool reset);
            if (got == 0) { Thread.Sleep(2); continue; }
            xi.CopyTo(ti);
            xq.CopyTo(tq);
            ring.Advance(got);
            // A reset discards the partly filled block and restarts the decimator before this
            // batch is processed.
            if (reset)
            {
                // Samples before the gap do not continue into those after it.
                dec = new Dsp.TriangleDecimator(factor);
                n = 0; peak = 0; clip = 0;
                Discontinuity?.Invoke($"{Name}: gap in the sample stream.");
            }
            for (int k = 0; k < got; k++)
            {
                double re = ti[k] / 32768.0, im = tq[k] / 32768.0;
                float m = Math.Max(Math.Abs((float)re), Math.Abs((float)im));
                if (m > peak) peak = m;
                // Counts device samples with either component at 0.999 of full scale, which is
                // about 32736 or more in magnitude.
                if (m >= 0.999f) clip++;
                // Push returns true when a decimated pair is ready, leaving it in re and im.
                if (!dec.Push(ref re, ref im)) continue;
                outBuf[2 * n] = (float)re; outBuf[2 * n + 1] = (float)im;
                if (++n < BlockPairs) continue;
                // The clip fraction divides by 2048 times factor. With a factor of 8 that is 16384
                // samples, so 164 clipped samples give about 1%.
                SamplesAvailable?.Invoke(outBuf, 2 * n, peak, (float)clip / (n * factor));
                // A fresh array is used per block, so a handler that keeps the previous one never
                // sees it overwritten.
                outBuf = new float[2 * BlockPairs];
                n = 0; peak = 0; clip = 0;
            }
        }
    }

    public void Stop()
    {
        _run = false;
        if (_open)
        {
            // StopStream and Release failures are only logged, so Close still runs.
            try { _api.StopStream(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("Rsp1Source.Stop", ex); }
            try { _api.Release(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("Rsp1Source.Release", ex); }
            _api.Close();
            _open = false;
        }
        // Waits at most one second; a thread still running after that is left to end on its own as
        // a background thread.
        _thread?.Join(1000);
        _thread = null;
    }

    public void Dispose() => Stop();
}
