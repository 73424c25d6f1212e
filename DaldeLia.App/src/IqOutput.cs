using System.Runtime.InteropServices;
using NAudio.Wave;

namespace DaldeLia.App;

/// <summary>
/// Plays the SDR's I/Q stream on an output device (e.g. a virtual audio cable) as 96 kHz stereo,
/// 24 bit, left = I and right = Q, so another program gets the same live signal. The input is
/// brought to 96 kHz by averaging over each output period and linear interpolation.
/// </summary>
internal sealed class IqOutput : IDisposable
{
    public const int OutRate = 96000;
    readonly object _lock = new();
    WaveOutEvent? _out;
    BufferedWaveProvider? _buf;
    double _step, _pos;       // input pairs per output sample; position of the next output sample
    double _accI, _accQ; int _accN;
    float _lastI, _lastQ;
    byte[] _bytes = new byte[6 * 4096];

    public bool Running { get; private set; }
    /// <summary>The rate and device the output was started with (the caller's key).</summary>
    public string Key { get; private set; } = "";
    public string FormatText => "96 kHz stereo, 24 bit (L = I, R = Q)";

    /// <summary>Names of the output devices, in device-number order (empty where none can be listed).</summary>
    public static string[] DeviceNames()
    {
        try
        {
            var l = new List<string>();
            int n = WaveInterop.waveOutGetNumDevs();
            for (int i = 0; i < n; i++)
                l.Add(waveOutGetDevCaps((IntPtr)i, out var caps, Marshal.SizeOf<WaveOutCapabilities>()) == 0 ? caps.ProductName : "");
            return l.ToArray();
        }
        catch (Exception) { return Array.Empty<string>(); }   // no winmm (not Windows)
    }

    /// <summary>The device number of <paramref name="name"/>, −1 when it is empty or not found.</summary>
    public static int DeviceIndex(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return -1;
        return Array.FindIndex(DeviceNames(), n => string.Equals(n, name!.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    [DllImport("winmm.dll", CharSet = CharSet.Auto)]
    static extern int waveOutGetDevCaps(IntPtr deviceId, out WaveOutCapabilities caps, int size);

    public void Start(double inRate, int device, string key)
    {
        Stop();
        var fmt = new WaveFormat(OutRate, 24, 2);
        var buf = new BufferedWaveProvider(fmt) { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true };
        var wo = new WaveOutEvent { DeviceNumber = device, DesiredLatency = 150 };
        wo.Init(buf);
        lock (_lock)
        {
            _buf = buf; _out = wo;
            _step = inRate / OutRate; _pos = 0;
            _accI = _accQ = 0; _accN = 0;
            Key = key; Running = true;
        }
        wo.Play();
    }

    public void Stop()
    {
        WaveOutEvent? wo;
        lock (_lock) { wo = _out; _out = null; _buf = null; Running = false; Key = ""; }
        if (wo == null) return;
        try { wo.Stop(); } catch (Exception) { }
        wo.Dispose();
    }

    /// <summary>A block of interleaved I/Q floats from the source.</summary>
    public void Tap(float[] data, int count)
    {
        lock (_lock)
        {
            if (!Running || _buf == null) return;
            int n = 0;
            for (int i = 0; i + 1 < count; i += 2)
            {
                float iv = data[i], qv = data[i + 1];
                _accI += iv; _accQ += qv; _accN++;
                // One input pair spans [k, k+1): emit every output sample that falls into it.
                while (_pos < 1)
                {
                    double oi = _step > 1 ? _accI / _accN : _lastI + (iv - _lastI) * _pos;
                    double oq = _step > 1 ? _accQ / _accN : _lastQ + (qv - _lastQ) * _pos;
                    if (n + 6 > _bytes.Length) Array.Resize(ref _bytes, _bytes.Length * 2);
                    Put24(oi, n); Put24(oq, n + 3); n += 6;
                    _pos += _step;
                    _accI = _accQ = 0; _accN = 0;
                }
                _pos -= 1;
                _lastI = iv; _lastQ = qv;
            }
            if (n > 0) _buf.AddSamples(_bytes, 0, n);
        }
    }

    void Put24(double v, int at)
    {
        int s = (int)Math.Round(Math.Clamp(v, -1.0, 1.0) * 8388607);
        _bytes[at] = (byte)s; _bytes[at + 1] = (byte)(s >> 8); _bytes[at + 2] = (byte)(s >> 16);
    }

    public void Dispose() => Stop();
}
