/*
 * Wraps the native RTL-SDR library for one stick, always device index 0, behind IRtlDevice. Open
 * finds, opens and configures the stick, then returns a display name and a gain description.
 * ReadAsync then blocks in the library's read loop and hands each filled buffer to the caller's
 * handler. Cancel makes that loop return, and Close releases the handle. The field _dev is the
 * only state these calls share, and nint.Zero means closed.
 */
using System.Runtime.InteropServices;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Sources;

/// <summary>
/// The official rtlsdr.dll called via P/Invoke; in 64-bit processes
/// the cdecl functions work without a complicated wrapper call. Bundled with the app
/// (only rtlsdr.dll itself is redistributed, not Zadig or the driver).
/// </summary>
public sealed class NativeRtlDevice : IRtlDevice
{
    /// <summary>
    /// The library is loaded on the first call, so a missing or wrong-bitness file only shows up
    /// inside the first try block of Open.
    /// </summary>
    private const string Dll = "rtlsdr.dll";

    private nint _dev;
    /// <summary>
    /// The field holds the callback for as long as the native loop may call it, and each ReadAsync
    /// replaces it.
    /// </summary>
    private ReadCb? _cb;                       // keep the delegate alive (GC!)
    private RtlDataHandler? _sink;

    /// <summary>
    /// The signature must match the library's callback exactly: buffer pointer, byte count and
    /// context pointer, with cdecl convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadCb(nint buf, uint len, nint ctx);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint rtlsdr_get_device_count();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint rtlsdr_get_device_name(uint index);      // const char*
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_open(out nint dev, uint index);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_close(nint dev);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_set_sample_rate(nint dev, uint rate);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_set_center_freq(nint dev, uint freq);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_set_freq_correction(nint dev, int ppm);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_get_tuner_gains(nint dev, [Out] int[]? gains);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_set_tuner_gain_mode(nint dev, int manual);   // 1 = manual
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_set_tuner_gain(nint dev, int gain);          // in tenths of a dB
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_set_agc_mode(nint dev, int on);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_reset_buffer(nint dev);
    // rtlsdr_read_async is blocking and only returns via rtlsdr_cancel_async
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_read_async(nint dev, ReadCb cb, nint ctx, uint bufNum, uint bufLen);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_cancel_async(nint dev);

    /// <summary>
    /// Library load failures are turned into IOException only for the first block. Once the handle
    /// exists, any failure in the second block closes it again and rethrows.
    /// </summary>
    public (string Name, string GainText) Open(
        uint inputRate, int ppmInteger, int gainTenthDb, uint hwFreqHz)
    {
        // This name is kept when the lookup throws or returns a null pointer.
        string name = "RTL-SDR";

        try
        {
            if (rtlsdr_get_device_count() == 0)
                throw new IOException(
                    "No RTL-SDR found. Is the stick plugged in and the WinUSB driver installed with Zadig (Bulk-In, Interface 0)?");
            try
            {
                nint p = rtlsdr_get_device_name(0);
                if (p != nint.Zero)
                    name = "RTL-SDR " + Marshal.PtrToStringAnsi(p);
            }
            catch (Exception ex)
            {
                ZbLog.Ignored("RtlSdrSource.Open", ex);  // purely cosmetic name lookup – failure is harmless
            }

            // The call writes the field directly, and on failure it is reset to zero so Close and
            // Cancel treat the device as closed.
            int r = rtlsdr_open(out _dev, 0);
            if (r < 0 || _dev == nint.Zero)
            {
                _dev = nint.Zero;
                throw new IOException(
                    $"RTL-SDR could not be opened (error {r}). Is it used by another program (SDR#, HDSDR …)? " +
                    "Otherwise replug the stick or check the WinUSB driver (Zadig).");
            }
        }
        catch (DllNotFoundException)
        {
            throw new IOException(
                "rtlsdr.dll not found or not loadable. It belongs beside DaldeLia.exe. " +
                "If the Visual C++ runtime (vcruntime140.dll) is missing, please install " +
                "“Microsoft Visual C++ Redistributable x64”.");
        }
        catch (BadImageFormatException)
        {
            throw new IOException("rtlsdr.dll has the wrong bit width (32 instead of 64 bit).");
        }
        catch (EntryPointNotFoundException)
        {
            throw new IOException("rtlsdr.dll is incomplete or outdated (function missing).");
        }

        try
        {
            // Only a rejected sample rate or center frequency aborts the open; the results of the
            // other setters are not checked.
            if (rtlsdr_set_sample_rate(_dev, inputRate) < 0)
                throw new IOException($"RTL-SDR: sample rate {inputRate} Hz rejected.");

            // A correction of 0 skips the call entirely.
            if (ppmInteger != 0)
                rtlsdr_set_freq_correction(_dev, ppmInteger);

            rtlsdr_set_agc_mode(_dev, 0);
            string gainText;
            // A negative request selects automatic tuner gain; otherwise the nearest supported
            // gain is set. For example, 200 gives 197, shown as "Gain 19.7 dB".
            if (gainTenthDb < 0)
            {
                rtlsdr_set_tuner_gain_mode(_dev, 0);
                gainText = "Gain automatic";
            }
            else
            {
                rtlsdr_set_tuner_gain_mode(_dev, 1);
                int gain = NearestGain(gainTenthDb);
                rtlsdr_set_tuner_gain(_dev, gain);
                gainText = $"Gain {gain / 10.0:0.0} dB";
            }

            if (rtlsdr_set_center_freq(_dev, hwFreqHz) < 0)
                throw new IOException($"RTL-SDR: frequency {hwFreqHz / 1e6:0.000} MHz rejected.");

            rtlsdr_reset_buffer(_dev);
            return (name, gainText);
        }
        catch
        {
            Close();
            throw;
        }
    }

    /// <summary>
    /// The tuner's own gain list is used only if the second query fills exactly the count the first
    /// reported; otherwise the bundled table is used. The strict comparison keeps the earlier entry
    /// on a tie, so 82 picks 77 over 87, and 20 picks 14 because 6 is less than 7.
    /// </summary>
    private int NearestGain(int want)
    {
        int[] table = RtlSdrSource.R820tGains;
        try
        {
            int n = rtlsdr_get_tuner_gains(_dev, null);
            if (n > 0)
            {
                var tmp = new int[n];
                if (rtlsdr_get_tuner_gains(_dev, tmp) == n)
                    table = tmp;
            }
        }
        catch (Exception ex)
        {
            ZbLog.Ignored("RtlSdrSource.NearestGain", ex);  // falls back to the bundled R820T table
        }
        // The table is never empty here, because the bundled table has entries and the tuner list
        // is used only when n > 0.
        int best = table[0];
        foreach (int g in table)
            if (Math.Abs(g - want) < Math.Abs(best - want))
                best = g;
        return best;
    }

    public void SetFrequency(uint hwFreqHz)
    {
        // When the device is closed, the call does nothing, and the library's result is not
        // checked.
        if (_dev != nint.Zero) rtlsdr_set_center_freq(_dev, hwFreqHz);
    }

    /// <summary>
    /// Blocks until Cancel or a device error, then returns the library's result code. The span
    /// wraps the library's buffer without copying and is valid only during the handler call. A
    /// buffer count of 0 leaves the count to the library, and each buffer is 128 KiB.
    /// </summary>
    public unsafe int ReadAsync(RtlDataHandler data)
    {
        _sink = data;
        _cb = (buf, len, ctx) =>
        {
            if (buf != nint.Zero)
                _sink?.Invoke(new Span<byte>((void*)buf, (int)len));
        };
        return rtlsdr_read_async(_dev, _cb, nint.Zero, 0, 128 * 1024);
    }

    /// <summary>
    /// Cancel is meant to be called from another thread to release a ReadAsync that is blocked;
    /// errors are only logged.
    /// </summary>
    public void Cancel()
    {
        if (_dev != nint.Zero)
        {
            try { rtlsdr_cancel_async(_dev); }
            catch (Exception ex) { ZbLog.Ignored("RtlSdrSource.Cancel", ex); }
        }
    }

    /// <summary>
    /// Close is a no-op when already closed, and the handle is cleared even if the native close
    /// throws.
    /// </summary>
    public void Close()
    {
        if (_dev == nint.Zero) return;
        try { rtlsdr_close(_dev); }
        catch (Exception ex) { ZbLog.Ignored("RtlSdrSource.Close", ex); }
        _dev = nint.Zero;
    }
}
