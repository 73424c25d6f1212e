/*
 * Captures 16-bit stereo from a sound card and delivers corrected complex samples around a fixed
 * LO. Each NAudio buffer goes through Feed into the shared SoftrockIqProcessor, and the result is
 * raised through SamplesAvailable together with peak and clip level. A one-second timer compares
 * the time of the last buffer with StallMs. Capture errors and stalls both end in Fail, which
 * raises Failed at most once per Start. Channel-check results from the processor reach OnCheck,
 * which forwards every result and reports only verdict changes as status text. Static helpers list
 * devices, probe sample rates through waveInOpen and turn MME error codes into messages.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using NAudio;
using NAudio.Wave;
using DaldeLia.Core.Sdr;

namespace DaldeLia.Core.Sources;

/// <summary>SoftRock-Quelle (Direktumsetzer) an einer Stereo-Soundkarte: I-Ausgang → LINKS, Q-Ausgang → RECHTS.
/// Spektrum um die feste LO-Frequenz, nicht abstimmbar, kein DDC.</summary>
public sealed class SoftrockSource : ISampleSource, IDisposable
{
    /// <summary>
    /// StallMs is how long capture may deliver nothing before the source reports a failure.
    /// </summary>
    public const int DefaultRate = 48000, StallMs = 3000;
    public const double DefaultLoKHz = 7024.0;

    private readonly int _device;
    private readonly SoftrockIqProcessor _proc;
    private WaveInEvent? _waveIn;
    private Timer? _watch;
    /// <summary>
    /// Clock time in ms of the last buffer. The capture callback writes it and the timer thread
    /// reads it, hence Volatile.
    /// </summary>
    private long _lastDataMs;
    private volatile bool _running;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked so that Failed fires at most once per Start.
    /// </summary>
    private int _failed;
    /// <summary>
    /// Last verdict reported through StatusChanged; null until the first check result after Start.
    /// </summary>
    private IqVerdict? _shown;
    /// <summary>
    /// Reused output buffer. 9600 floats hold 4800 frames, enough for a 50 ms buffer at 48 or 96
    /// kHz; larger buffers make it grow. Handlers get the same array every time, so its contents
    /// change with the next Feed.
    /// </summary>
    private float[] _buf = new float[9600];
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public SoftrockSource(int deviceIndex, string deviceName, double loHz, int sampleRate, SoftrockIqOptions options)
    {
        _device = deviceIndex;
        DeviceName = deviceName;
        CenterFrequencyHz = loHz;
        Rate = sampleRate;
        _proc = new SoftrockIqProcessor(options, sampleRate); // inkl. Kanal-Check (sampleRate)
        // Subscribed once here, so check results reach OnCheck for every later Start as well.
        _proc.Check.Completed += OnCheck;
    }

    public string DeviceName { get; }
    public int Rate { get; }
    public string Name => "Softrock (" + DeviceName + ")";
    public bool IsComplex => true;
    public double SampleRate => Rate;
    public double CenterFrequencyHz { get; }
    public bool CanTune => false;
    public void Tune(double centerHz) { }

    public event Action<float[], int, float, float>? SamplesAvailable;
    public event Action<string>? StatusChanged;
    public event Action<string>? Failed;

    /// <summary>Kompensations-Optionen; Apply übernimmt neue Werte live in den Prozessor.</summary>
    public SoftrockIqOptions Options => _proc.Options;
    public void Apply(SoftrockIqOptions o) => _proc.Apply(o);

    /// <summary>Letztes Ergebnis des Kanal-Checks; IqCheck meldet jedes neue Ergebnis.</summary>
    public IqCheckResult? LastCheck => _proc.Check.Last;
    public event Action<IqCheckResult>? IqCheck;

    internal SoftrockIqProcessor Processor => _proc;

    public void Start()
    {
        // Stop first releases any previous recording and timer, so Start can be called again.
        Stop();
        Interlocked.Exchange(ref _failed, 0);
        _shown = null;
        if (_device < 0)
            throw new InvalidOperationException("Softrock: capture device “" + DeviceName + "” not found (removed?).");
        var w = new WaveInEvent
        {
            DeviceNumber = _device,
            WaveFormat = new WaveFormat(Rate, 16, 2), // immer Stereo (links I, rechts Q)
            BufferMilliseconds = 50,
            NumberOfBuffers = 4,
        };
        w.DataAvailable += (_, e) => Feed(e.Buffer, e.BytesRecorded);
        // _running is only set after a successful start, so a stop reported while the device is
        // opening does not become a failure.
        w.RecordingStopped += (_, e) =>
        {
            if (e.Exception != null && _running) { Fail("Softrock: capture canceled – " + Explain(e.Exception)); }
        };
        try { w.StartRecording(); }
        catch (Exception ex)
        {
            try { w.Dispose(); }
            catch (Exception e2) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("SoftrockSource.Start", e2); }
            throw new InvalidOperationException("Softrock: “" + DeviceName + "” cannot be opened – " + Explain(ex), ex);
        }
        _waveIn = w;
        _running = true;
        // Setting the timestamp to now gives the stall check a full StallMs before the first
        // buffer must arrive.
        Volatile.Write(ref _lastDataMs, _clock.ElapsedMilliseconds);
        // First fires after one second, then every second, on a thread-pool thread.
        _watch = new Timer(_ => CheckStall(_clock.ElapsedMilliseconds), null, 1000, 1000);
        StatusChanged?.Invoke($"{Name}: LO {CenterFrequencyHz / 1000:0.0} kHz, {Rate} Hz, stereo 16 bit (left I, right Q{(Options.SwapIq ? ", getauscht" : "")})");
    }

    internal void Feed(byte[] pcm, int bytes)
    {
        Volatile.Write(ref _lastDataMs, _clock.ElapsedMilliseconds);
        // Four bytes per stereo frame; a trailing partial frame is dropped.
        int n = bytes / 4;
        if (_buf.Length < 2 * n) { _buf = new float[2 * n]; }
        int len = _proc.ProcessPcm16(pcm.AsSpan(0, n * 4), _buf, out var peak, out var clip);
        if (len > 0) { SamplesAvailable?.Invoke(_buf, len, peak, clip); }
    }

    /// <summary>Recording hat seit <see cref="StallMs"/> ms keine Daten geliefert (Belegung/Abziehen → einmalig Failed). Testbar
    /// ohne Hardware (nowMs nach Feed/TestSetRunning setzen).</summary>
    internal bool CheckStall(long nowMs)
    {
        if (!_running) { return false; }
        // Example: last data at 10,000 ms and now at 12,999 gives 2,999 < 3,000, so no failure; at
        // 13,000 it fails. The method returns true on every stalled tick, even after Fail has
        // already suppressed the event.
        if (nowMs - Volatile.Read(ref _lastDataMs) < StallMs) { return false; }
        Fail($"Softrock: no data from “{DeviceName}” for {StallMs / 1000} s – device removed or in use by another program?");
        return true;
    }

    internal void TestSetRunning(bool on, long lastDataMs)
    {
        _running = on;
        Volatile.Write(ref _lastDataMs, lastDataMs);
    }

    private void Fail(string msg)
    {
        if (Interlocked.Exchange(ref _failed, 1) != 0) { return; } // nur EINMAL (Feed ∥ RecordingStopped ∥ Stall)
        Failed?.Invoke(msg);
    }

    private void OnCheck(IqCheckResult r)
    {
        IqCheck?.Invoke(r);
        if (_shown == r.Verdict) { return; } // jede Urteilsänderung genau einmal melden, keine Spamschleife

        // The first verdict is reported only if it carries a warning. A later change back to a
        // good verdict reports the correlation, formatted with the invariant culture.
        bool first = _shown == null;
        _shown = r.Verdict;
        if (r.Warning != null) { StatusChanged?.Invoke(r.Warning); return; }
        if (!first) { StatusChanged?.Invoke("Softrock: I/Q in Order (Correlation " + r.Correlation.ToString("0.00", CultureInfo.InvariantCulture) + ")."); }
    }

    /// <summary>Benutzerfreundlicher Fehlertext für typische MME-Fehler (<see cref="MmException"/>); übrige Ausnahmen
    /// liefern ihre Meldung unverändert.</summary>
    public static string Explain(Exception ex)
        => ex is MmException mx ? ExplainCode((int)mx.Result, mx.Message) : ex.Message;

    /// <summary>
    /// Unlisted codes return the fallback, which Explain fills with the exception message.
    /// </summary>
    public static string ExplainCode(int code, string fallback) => code switch
    {
        2 => "Device not present (removed?)",
        4 => "Device in use (another program is using it, possibly in exclusive mode)",
        6 => "no driver for the device",
        7 => "not enough memory",
        32 => "the device cannot use this format (2 channels, 16 bit, selected sample rate)",
        _ => fallback,
    };

    public void Stop()
    {
        // Cleared before StopRecording, so the RecordingStopped event raised by stopping does not
        // call Fail.
        _running = false;
        _watch?.Dispose();
        _watch = null;
        var w = _waveIn;
        _waveIn = null;
        if (w == null) { return; }
        // Errors from stopping or disposing are logged and dropped, so Stop can run from Start and
        // from Dispose without throwing.
        try { w.StopRecording(); }
        catch (Exception e) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("SoftrockSource.Stop", e); }
        try { w.Dispose(); }
        catch (Exception e) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("SoftrockSource.Dispose", e); }
    }

    public void Dispose() => Stop();

    /// <summary>Capture-Geräte (Index, Name) – Delegat an die SoundcardSource.</summary>
    public static List<(int Index, string Name)> GetDevices() => SoundcardSource.GetDevices();

    /// <summary>Abtastraten-Kandidaten; <see cref="DefaultRate"/> gilt immer, die übrigen prüft SupportedRates.</summary>
    public static readonly int[] CandidateRates = { DefaultRate, 96000, 192000 };

    public static List<int> SupportedRates(int device, Func<int, int, bool>? query = null)
    {
        // The default rate is always listed first and is never queried. The query can be replaced,
        // for example to test without hardware.
        var rs = new List<int> { DefaultRate };
        query ??= QueryFormat;
        foreach (int r in CandidateRates)
        {
            if (r == DefaultRate) { continue; }
            bool ok;
            // A negative device index adds no further rates. An exception from the query counts as
            // unsupported.
            try { ok = device >= 0 && query(device, r); }
            catch (Exception e) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("SoftrockSource.SupportedRates", e); ok = false; }
            if (ok) { rs.Add(r); }
        }
        return rs;
    }

    private const int WAVE_FORMAT_QUERY = 1, WAVE_FORMAT_PCM = 1;

    /// <summary>waveInOpen mit WAVE_FORMAT_QUERY: prüft das Stereo-16-Bit-Format am Capture-Gerät, ohne es zu öffnen;
    /// false = Gerät unterstützt die Rate nicht (ohne winmm wirft der Aufruf, SupportedRates fängt das).</summary>
    private static bool QueryFormat(int device, int rate)
    {
        var f = new WaveFormatEx { wFormatTag = WAVE_FORMAT_PCM, nChannels = 2, nSamplesPerSec = rate,
            wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = rate * 4 };
        // waveInOpen returns 0 on success. With the query flag and no handle it only checks the
        // format.
        return waveInOpen(IntPtr.Zero, (IntPtr)device, ref f, IntPtr.Zero, IntPtr.Zero, WAVE_FORMAT_QUERY) == 0;
    }

    /// <summary>
    /// Field order and 2-byte packing give the 18-byte WAVEFORMATEX layout. cbSize stays 0 for
    /// plain PCM.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    {
        public short wFormatTag, nChannels; public int nSamplesPerSec, nAvgBytesPerSec;
        public short nBlockAlign, wBitsPerSample, cbSize;
    }
    [DllImport("winmm.dll")]
    private static extern int waveInOpen(IntPtr phwi, IntPtr uDeviceID, ref WaveFormatEx pwfx, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);
}
