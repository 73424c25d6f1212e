using System.IO;
using DaldeLia.Core.Dsp;

namespace DaldeLia.Core.Sources;

/// <summary>
/// RTL2832U (+R820T/R828D tuner) via the official rtlsdr.dll.
///
/// Signal path for DC-free operation (the usual RTL flaw: large DC spike in the
/// center of the passband + I/Q imbalance → weak signals vanish in the spike):
/// - Injection-side LO OFFSET by lo: the RF is tuned away by lo and THEN mixed
///   digitally back by lo; the DC spike remains at a known offset lo inside the
///   visible band, away from the signals.
/// - The per-block processing is done by RtlIqProcessor.
/// </summary>
public sealed class RtlSdrSource : ISampleSource
{
    private readonly IRtlDevice _devApi;
    private Thread? _thread;
    private volatile bool _run;
    private volatile bool _open;

    // all integer/fs arithmetic and the per-block processing live in RtlIqProcessor
    private readonly RtlIqProcessor _proc;

    public const int MaxReopens = 1;   // one reconnect attempt per Start(); a second read-loop
                                       // death is then reported to the UI instead of retrying forever
    public int Reopens { get; private set; }

    public RtlSdrSource(double rfCenterHz, int rate, double loOffsetHz, bool loMinusRf,
                        double ppm, int gainTenthDb, IRtlDevice? device = null)
    {
        _rf = rfCenterHz;
        Rate = rate;
        // A negative offset is treated as 0, which turns the mixer offset off.
        _lo = Math.Max(0, loOffsetHz);
        _loMinusRf = loMinusRf;
        _ppm = ppm;
        _gainTenthDb = gainTenthDb;
        _devApi = device ?? new NativeRtlDevice();

        // Inversion applies only when an offset is active and loMinusRf is set.
        _proc = new RtlIqProcessor(rate, 0) { Invert = _lo > 0 & loMinusRf };
        _proc.Block += (d, n, peak, clip) => SamplesAvailable?.Invoke(d, n, peak, clip);
    }

    private readonly double _lo;          // mixer offset for DC-free zone (0 = off)
    private readonly bool _loMinusRf;
    private readonly double _ppm;
    private readonly int _gainTenthDb;    // negative = automatic gain
    private double _rf;                   // the center we tell the upper layers

    public static readonly int[] R820tGains =
        { 0, 9, 14, 27, 37, 77, 87, 125, 144, 157, 166, 197, 207, 229, 254, 280, 297,
          328, 338, 364, 372, 386, 402, 421, 434, 439, 445, 480, 496 };

    private string _devName = "RTL-SDR";
    private string _gainText = "";

    public string DeviceName => _devName;
    public string Name => _lo > 0 ? $"{_devName} (mixer {_lo / 1e6:0.######} MHz)" : _devName;
    public bool IsComplex => true;
    public int Rate { get; }
    public double SampleRate => Rate;
    public double CenterFrequencyHz => _rf;
    public bool CanTune => true;

    public event Action<float[], int, float, float>? SamplesAvailable;
    public event Action<string>? StatusChanged;
    public event Action<string>? Failed;

    /// <summary>
    /// What the hardware is asked for: display center shifted by the processor's offset
    /// plus the injection-side LO offset, ppm-scaled.
    /// </summary>
    public uint HwFreq(double rf) =>
        (uint)Math.Round(RtlIqProcessor.RequestHz(
            RtlIqProcessor.TuningHz(rf, _lo, _loMinusRf) + _proc.ShiftHz, _ppm));

    public void Start()
    {
        // A restart first releases the previous reader thread and device handle.
        Stop();

        // Checked before opening, so an invalid center never claims the stick.
        string? why = RtlIqProcessor.Validate(_rf, _lo, _loMinusRf);
        if (why != null) throw new IOException(why);

        OpenDevice();
        // The reconnect budget is reset only after a successful open, which gives each Start one
        // reopen.
        Reopens = 0;

        _run = true;
        _thread = new Thread(ReadLoop) { IsBackground = true, Name = "RTL-SDR", Priority = ThreadPriority.Highest };
        _thread.Start();

        StatusChanged?.Invoke(
            $"RTL-SDR started: {_rf / 1000.0:F1} kHz, {Rate} Hz (device {_proc.InputRate} Hz, tuned {HwFreq(_rf) / 1e6:0.000000} MHz), "
            + $"{_gainText}, {_ppm:0.##} ppm");
    }

    private void OpenDevice()
    {
        // _proc.InputRate is the stick's own rate:
        var (name, gain) = _devApi.Open((uint)_proc.InputRate, RtlIqProcessor.PpmInteger(_ppm), _gainTenthDb, HwFreq(_rf));
        _devName = name;
        _gainText = gain;
        _open = true;
    }

    private void ReadLoop()
    {
        while (true)
        {
            int r = _devApi.ReadAsync(OnData);
            // ReadAsync returns both after Stop's cancel and after a dropout; _run tells the two
            // cases apart.
            if (!_run) return;

            string why = $"RTL-SDR: data stream ended (error {r}) – stick disconnected?";
            try { _devApi.Close(); }
            catch (Exception ex) { Diagnostics.ZbLog.Ignored("RtlSdrSource.ReadLoop", ex); }
            _open = false;

            if (Reopens >= MaxReopens) { _run = false; Failed?.Invoke(why); return; }

            Reopens++;
            try
            {
                // A short pause before reopening the stick.
                Thread.Sleep(300);
                if (!_run) break;        // Stop() during the reopen backoff
                OpenDevice();
                if (!_run)               // ...or while the device handle was being acquired
                {
                    _devApi.Close();
                    _open = false;
                    break;
                }
                StatusChanged?.Invoke($"RTL-SDR: data stream had ended (error {r}) – stick reopened, continues.");
            }
            catch (Exception ex)
            {
                _run = false;
                Failed?.Invoke(why + "\nReopen failed: " + ex.Message);
                break;
            }
        }
    }

    private void OnData(Span<byte> data)
    {
        if (!_run) return;
        // Processing errors become status messages, so no exception escapes into the native read
        // callback.
        try { _proc.Push(data); }
        catch (Exception ex) { StatusChanged?.Invoke("RTL-SDR: " + ex.Message); }
    }

    public void Tune(double centerHz)
    {
        string? why = RtlIqProcessor.Validate(centerHz, _lo, _loMinusRf);
        // An invalid center keeps the previous tuning and is reported rather than thrown.
        if (why != null) { StatusChanged?.Invoke("RTL-SDR: " + why); return; }
        _rf = centerHz;
        // While the device is closed only _rf changes; the next OpenDevice tunes to it.
        if (_open) _devApi.SetFrequency(HwFreq(_rf));
    }

    public void Stop()
    {
        bool wasRun = _run;
        _run = false;
        if (wasRun && _open) _devApi.Cancel();   // cancel before Join, else Join times out
        // The wait is bounded, and the thread reference is dropped even if the thread has not
        // ended.
        _thread?.Join(2000);
        _thread = null;
        if (_open)
        {
            _devApi.Close();
            _open = false;
        }
    }

    public void Dispose() => Stop();
}
