/*
 * Drives an SDR-IQ receiver through the FTDI D2XX library. Start opens the device by description,
 * tunes USB settings, halts and purges it, starts a reader thread and then sends the configuration
 * commands. The reader thread pushes raw bytes into SdrIqStreamParser. The parser raises IQ
 * blocks, forwarded through SamplesAvailable, and control replies, which OnControl uses to record
 * name, serial, firmware and status. Every command write goes through _writeLock, which Stop also
 * takes while closing the handle. Each ADC clock command is followed by a center-frequency
 * command.
 */
using System.IO;
using System.Runtime.InteropServices;
using DaldeLia.Core.Sdr;

namespace DaldeLia.Core.Sources;

/// <summary>
/// SDR-IQ (RFSPACE) via ftd2xx.dll P/Invoke.
/// Native functions used: FT_OpenEx, FT_Read, FT_Write, FT_Close,
/// FT_SetTimeouts, FT_Purge, FT_SetLatencyTimer, FT_SetUSBParameters.
/// </summary>
public sealed class SdrIqSource : ISampleSource
{
    /// <summary>
    /// Every D2XX call returns a status code, and only 0 means success. The two purge flags are
    /// OR-ed together to clear both directions.
    /// </summary>
    private const uint FT_OK = 0;
    private const uint FT_OPEN_BY_DESCRIPTION = 2;
    private const uint FT_PURGE_RX = 1;
    private const uint FT_PURGE_TX = 2;

    [DllImport("ftd2xx.dll")]
    private static extern uint FT_OpenEx([MarshalAs(UnmanagedType.LPStr)] string arg, uint flags, out nint handle);
    [DllImport("ftd2xx.dll")]
    private static extern uint FT_Close(nint h);
    [DllImport("ftd2xx.dll")]
    private static extern uint FT_Read(nint h, byte[] buf, uint toRead, out uint read);
    [DllImport("ftd2xx.dll")]
    private static extern uint FT_Write(nint h, byte[] buf, uint toWrite, out uint written);
    [DllImport("ftd2xx.dll")]
    private static extern uint FT_SetTimeouts(nint h, uint readMs, uint writeMs);
    [DllImport("ftd2xx.dll")]
    private static extern uint FT_Purge(nint h, uint mask);
    [DllImport("ftd2xx.dll")]
    private static extern uint FT_GetQueueStatus(nint h, out uint rxBytes);
    [DllImport("ftd2xx.dll")]
    private static extern uint FT_SetLatencyTimer(nint h, byte ms);
    [DllImport("ftd2xx.dll")]
    private static extern uint FT_SetUSBParameters(nint h, uint inSize, uint outSize);

    /// <summary>
    /// The handle is nint.Zero when closed, and Write, Tune and ApplyAdcClock skip device access in
    /// that case.
    /// </summary>
    private nint _h;
    private Thread? _thread;
    private volatile bool _run;
    private double _center;
    private string? _targetName;
    private string? _firmware;
    private string? _serial;
    /// <summary>
    /// The clock plan is optional and supplies an initial clock, a notification when the serial
    /// arrives and a lookup of a serial-specific clock.
    /// </summary>
    private readonly SdrIqClockPlan? _clock;
    /// <summary>
    /// This holds the last ADC clock chosen; it is reported by AppliedAdcClockHz and compared
    /// against late clock values.
    /// </summary>
    private uint _appliedClock;

    public int Rate { get; }
    public int RfGainDb { get; }
    public int IfGainDb { get; }

    private readonly SdrIqStreamParser _parser = new();
    /// <summary>
    /// The same array is passed with every block, so subscribers must use it before the next block
    /// overwrites it.
    /// </summary>
    private float[] _out = new float[4096];

    public SdrIqSource(double centerHz, int sampleRate, int rfGainDb, int ifGainDb, bool swapIq, SdrIqClockPlan? clock = null)
    {
        _center = centerHz;
        Rate = sampleRate;
        RfGainDb = rfGainDb;
        IfGainDb = ifGainDb;
        _clock = clock;
        _parser.SwapIq = swapIq;
        _parser.IqBlock += (iq, peak) =>
        {
            Array.Copy(iq, _out, iq.Length);
            // The fourth argument is 1/2048 when the block peak reaches 0.999, and 0 otherwise.
            SamplesAvailable?.Invoke(_out, iq.Length, peak, peak >= 0.999f ? 1f / 2048 : 0f);
        };
        _parser.Control += OnControl;
    }

    /// <summary>
    /// Until the device answers the name request, the name stays "SDR-IQ".
    /// </summary>
    public string Name => _targetName != null
        ? _targetName + (_firmware != null ? " (FW " + _firmware + ")" : "") : "SDR-IQ";
    public bool IsComplex => true;
    public double SampleRate => Rate;
    public double CenterFrequencyHz => _center;
    public bool CanTune => true;

    public event Action<float[], int, float, float>? SamplesAvailable;
    public event Action<string>? StatusChanged;
    public event Action<string>? Failed;

    public void Start()
    {
        // Calling Stop first means a repeated Start releases the previous handle and reader
        // thread.
        Stop();
        try
        {
            uint st = FT_OpenEx("SDR-IQ", FT_OPEN_BY_DESCRIPTION, out _h);
            if (st != FT_OK || _h == nint.Zero)
                throw new IOException($"SDR-IQ not found (FTDI state {st}). Is the device connected and not in use by SpectraVue/CuteSDR?");
        }
        catch (DllNotFoundException)
        {
            throw new IOException("ftd2xx.dll not found. Please install the FTDI D2XX driver (CDM) – the 64-bit ftd2xx.dll belongs in C:\\Windows\\System32.");
        }
        catch (BadImageFormatException)
        {
            throw new IOException("ftd2xx.dll has the wrong bitness (32 instead of 64 bit). Please install the current FTDI CDM driver.");
        }
        catch (EntryPointNotFoundException)
        {
            throw new IOException("ftd2xx.dll is incomplete or outdated (function missing). Please reinstall the FTDI CDM driver.");
        }

        FT_SetUSBParameters(_h, 64 * 1024, 4096);  // inbound 64 KB, outbound small
        FT_SetLatencyTimer(_h, 4);                 // minimal latency
        // A 300 ms read timeout lets FT_Read return periodically, so the reader thread notices
        // when _run has been cleared.
        FT_SetTimeouts(_h, 300, 300);

        // Any running stream is halted and given 100 ms to stop before the purge drops leftover
        // bytes in both directions.
        Write(SdrIqProtocol.Stop());               // harmless, in case it was running idle
        Thread.Sleep(100);
        FT_Purge(_h, FT_PURGE_RX | FT_PURGE_TX);

        // The reader thread starts before the requests below, so their replies are parsed as they
        // arrive.
        _run = true;
        _thread = new Thread(ReadLoop) { IsBackground = true, Name = "SDR-IQ", Priority = ThreadPriority.Highest };
        _thread.Start();

        Write(SdrIqProtocol.RequestTargetName());
        Write(SdrIqProtocol.RequestFirmware());
        Write(SdrIqProtocol.RequestSerial());
        Write(SdrIqProtocol.SetSampleRate(Rate));
        Write(SdrIqProtocol.SetRfGain(RfGainDb));
        Write(SdrIqProtocol.SetIfGain(IfGainDb));
        // ADC clock: the clock plan's initial value if present and plausible,
        // otherwise the nominal oscillator frequency; the clock is sent before
        // the center-frequency command.
        _appliedClock = _clock?.InitialHz ?? 66666667u;
        // An implausible plan value falls back to the nominal clock.
        if (!SdrIqCalibration.IsPlausible(_appliedClock)) _appliedClock = 66666667u;
        Write(SdrIqProtocol.SetAdcClock(_appliedClock));
        Write(SdrIqProtocol.SetFrequency((long)Math.Round(_center)));
        Thread.Sleep(150);
        Write(SdrIqProtocol.Start());

        StatusChanged?.Invoke($"SDR-IQ started: {_center / 1000.0:F1} kHz, {Rate} Hz, RF {RfGainDb} dB, IF {IfGainDb} dB, ADC clock {_appliedClock} Hz");
    }

    /// <summary>
    /// Applies a validated ADC clock to a running chain;
    /// the configured center frequency is sent afterwards (clock before
    /// center frequency).
    /// </summary>
    public void ApplyAdcClock(uint hz)
    {
        // An implausible value throws before any state changes. When the device is closed, the
        // value is only stored, and the next Start recomputes it from the plan.
        if (!SdrIqCalibration.IsPlausible(hz))
            throw new ArgumentOutOfRangeException(nameof(hz));
        _appliedClock = hz;
        if (_h == nint.Zero) return;
        Write(SdrIqProtocol.SetAdcClock(hz));
        Write(SdrIqProtocol.SetFrequency((long)Math.Round(_center)));
    }

    public string? Serial => _serial;
    public uint AppliedAdcClockHz => _appliedClock;

    public void Tune(double centerHz)
    {
        // For example, a request for 40,000,000 Hz becomes 33,333,333 Hz, and a negative value
        // becomes 0.
        _center = Math.Clamp(centerHz, 0.0, 33_333_333.0);
        if (_h != nint.Zero) Write(SdrIqProtocol.SetFrequency((long)Math.Round(_center)));
    }

    /// <summary>
    /// This runs on the reader thread inside the parser's Push, so status events fire there and its
    /// writes share the lock with other threads.
    /// </summary>
    private void OnControl(SdrIqControlMessage m)
    {
        if (m.IsNak)
        {
            StatusChanged?.Invoke("SDR-IQ: command rejected (NAK) – firmware < 1.04? Then the sample rate may stay at 196078 Hz.");
            return;
        }
        switch (m.Item)
        {
            case 1:   // target name
                _targetName = m.AsText();
                break;
            case 2:   // serial number
                _serial = m.AsText();
                _clock?.OnSerial?.Invoke(_serial);
                // A serial-specific clock replaces the current one only if it differs and is
                // plausible. It is then sent followed by the frequency, as in Start.
                uint? late = _clock?.Resolve?.Invoke(_serial);
                if (late is { } a && a != _appliedClock && SdrIqCalibration.IsPlausible(a))
                {
                    _appliedClock = a;
                    Write(SdrIqProtocol.SetAdcClock(a));
                    Write(SdrIqProtocol.SetFrequency((long)Math.Round(_center)));
                    StatusChanged?.Invoke($"SDR-IQ: ADC clock {a} Hz for {_serial}.");
                }
                break;
            case 4:   // firmware version
                // The version needs two bytes after the first parameter; shorter replies are
                // ignored. For example, 0x69, 0x00 gives 105, shown as "1.05".
                if (m.Parameters.Length < 3) break;
                // firmware 1.04 = 104 (little-endian), displayed 1.04
                int ver = m.Parameters[1] | (m.Parameters[2] << 8);
                _firmware = $"{ver / 100}.{ver % 100:00}";
                if (ver < 104)
                    StatusChanged?.Invoke($"SDR-IQ firmware {_firmware}: firmware ≥ 1.04 is required for sample-rate selection.");
                break;
            case 5:   // status
                // Only a first status byte of 0x20 produces the overload message.
                if (m.Parameters.Length >= 1 && m.Parameters[0] == 0x20)
                    StatusChanged?.Invoke("SDR-IQ: A/D converter overload! Raise RF attenuation.");
                break;
        }
    }

    /// <summary>
    /// The lock keeps writes from the caller and the reader thread from interleaving, and stops any
    /// write from using a handle that Stop has closed. The write result is not checked.
    /// </summary>
    private void Write(byte[] msg)
    {
        lock (_writeLock)
        {
            if (_h == nint.Zero) return;
            FT_Write(_h, msg, (uint)msg.Length, out _);
        }
    }

    /// <summary>
    /// A read with 0 bytes, such as a timeout, simply loops. Failed reads are retried after 50 ms,
    /// and the error counter resets on any success. The sixth consecutive failure ends the loop and
    /// raises Failed.
    /// </summary>
    private void ReadLoop()
    {
        var buf = new byte[16384];
        int errors = 0;
        while (_run)
        {
            uint st = FT_Read(_h, buf, (uint)buf.Length, out uint bytes);
            if (st != FT_OK)
            {
                if (++errors > 5)
                {
                    _run = false;
                    Failed?.Invoke($"SDR-IQ: read error (FTDI state {st}) – device disconnected?");
                    return;
                }
                Thread.Sleep(50);
                continue;
            }
            errors = 0;
            if (bytes > 0)
                _parser.Push(buf.AsSpan(0, (int)bytes));
        }
    }

    private readonly object _writeLock = new();

    /// <summary>
    /// Stop does nothing if the device was never opened. It sends the stop command, clears _run and
    /// waits up to 1 s for the reader thread, then closes the handle under the write lock.
    /// </summary>
    public void Stop()
    {
        if (_h == nint.Zero) return;
        try { Write(SdrIqProtocol.Stop()); }
        catch (Exception ex) { Diagnostics.ZbLog.Ignored("SdrIqSource.Stop", ex); }     // best-effort on shutdown
        _run = false;
        _thread?.Join(1000);
        _thread = null;

        lock (_writeLock)
        {
            FT_Close(_h);
            _h = nint.Zero;
        }
    }

    public void Dispose() => Stop();
}
