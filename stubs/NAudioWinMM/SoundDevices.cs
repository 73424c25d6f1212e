// Stand-in for NAudio.WinMM's device list (WaveInterop, WaveInCapabilities, WaveOutCapabilities): the
// sound card's devices come from the environment instead of winmm.dll, the same list the native
// stand-in stubs/winmm/libwinmm_stub.c reads.
//   WINMM_STUB_IN         capture devices in device-number order, "name=file.wav;name2=file2.wav"; each plays
//                         its WAV file (mono audio, or stereo I/Q with left I and right Q) in a loop
//   WINMM_STUB_OUT        folder the output devices write to (no output device without it)
//   WINMM_STUB_OUT_NAMES  output device names, "name;name2" (default "Speakers"); each playback writes
//                         <folder>/<name>-<n>.wav, n the first number not yet taken
// Names as winmm gives them: at most 31 characters.
using System.Runtime.InteropServices;

namespace NAudio.Wave;

internal static class SoundDevices
{
    public static List<(string Name, string File)> Inputs =>
        Split(Environment.GetEnvironmentVariable("WINMM_STUB_IN"))
            .Select(d => d.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
            .Select(p => (Name(p[0]), p[1].Trim())).ToList();

    public static string? OutFolder => Environment.GetEnvironmentVariable("WINMM_STUB_OUT") is { Length: > 0 } f ? f : null;

    public static List<string> Outputs => OutFolder == null ? new()
        : (Environment.GetEnvironmentVariable("WINMM_STUB_OUT_NAMES") is { Length: > 0 } n ? Split(n) : new[] { "Speakers" })
            .Select(Name).ToList();

    private static string[] Split(string? s) => (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    private static string Name(string s) { s = s.Trim(); return s.Length > 31 ? s.Substring(0, 31) : s; }

    /// <summary>Device number as winmm takes it: −1 (WAVE_MAPPER) is the first device.</summary>
    public static int Index(int device, int count, string function)
    {
        int i = device == -1 ? 0 : device;
        if (i < 0 || i >= count) throw new MmException(MmResult.BadDeviceId, function);
        return i;
    }
}

public static class WaveInterop
{
    public static int waveOutGetNumDevs() => SoundDevices.Outputs.Count;
}

public struct WaveInCapabilities
{
    internal WaveInCapabilities(string name) => ProductName = name;
    public string ProductName { get; }
}

/// <summary>Laid out as winmm's WAVEOUTCAPS: callers fill it through waveOutGetDevCaps themselves.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
public struct WaveOutCapabilities
{
    private short manufacturerId, productId;
    private int driverVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    private string productName;
    private int supportedFormats;
    private short channels, reserved;
    private int support;
    public string ProductName => productName;
}
