using System.Text;

namespace DaldeLia.Core.Sdr;

/// <summary>
/// Host messages of the RFSPACE SDR-IQ control protocol. Every message starts with a 16-bit
/// little-endian header: bits 0–12 the total length in bytes (header included), bits 13–15 the
/// message type (0 = set control item, 1 = request control item). A control item follows as a
/// 16-bit little-endian code, then its parameters.
/// </summary>
public static class SdrIqProtocol
{
    public const int TypeSet = 0, TypeRequest = 1;
    public const ushort ItemTargetName = 0x0001, ItemSerial = 0x0002, ItemFirmware = 0x0004, ItemStatus = 0x0005,
        ItemReceiverState = 0x0018, ItemFrequency = 0x0020, ItemRfGain = 0x0038, ItemIfGain = 0x0040,
        ItemAdcClock = 0x00B0, ItemSampleRate = 0x00B8;

    /// <summary>Output rates the firmware (≥ 1.04) offers.</summary>
    public static readonly int[] SampleRates = { 8138, 16276, 37793, 55556, 111111, 158730, 196078 };
    /// <summary>RF attenuator steps in dB.</summary>
    public static readonly int[] RfGains = { 0, -10, -20, -30 };
    /// <summary>IF gain steps in dB.</summary>
    public static readonly int[] IfGains = { 0, 6, 12, 18, 24 };

    /// <summary>Header value: length in the low 13 bits, type in the top 3.</summary>
    public static ushort Header(int length, int type) => (ushort)((length & 0x1FFF) | (type << 13));

    private static byte[] Message(int type, ushort item, params byte[] parameters)
    {
        int len = 4 + parameters.Length;
        var m = new byte[len];
        ushort h = Header(len, type);
        m[0] = (byte)h; m[1] = (byte)(h >> 8);
        m[2] = (byte)item; m[3] = (byte)(item >> 8);
        Array.Copy(parameters, 0, m, 4, parameters.Length);
        return m;
    }

    /// <summary>Receiver state: complex I/Q data (0x81), run (2) or idle (1), contiguous capture.</summary>
    public static byte[] Start() => Message(TypeSet, ItemReceiverState, 0x81, 0x02, 0x00, 0x00);
    public static byte[] Stop() => Message(TypeSet, ItemReceiverState, 0x81, 0x01, 0x00, 0x00);
    public static byte[] RequestTargetName() => Message(TypeRequest, ItemTargetName);
    public static byte[] RequestSerial() => Message(TypeRequest, ItemSerial);
    /// <summary>Firmware version (parameter 1; 0 would ask for the boot code).</summary>
    public static byte[] RequestFirmware() => Message(TypeRequest, ItemFirmware, 0x01);

    public static byte[] SetSampleRate(int hz) => Message(TypeSet, ItemSampleRate, 0x00,
        (byte)hz, (byte)(hz >> 8), (byte)(hz >> 16), (byte)(hz >> 24));

    /// <summary>RF gain as a signed byte (0, −10, −20, −30 dB), channel 0.</summary>
    public static byte[] SetRfGain(int db) => Message(TypeSet, ItemRfGain, 0x00, unchecked((byte)(sbyte)db));

    public static byte[] SetIfGain(int db) => Message(TypeSet, ItemIfGain, 0x00, unchecked((byte)(sbyte)db));

    /// <summary>A/D input sample rate calibration: the true ADC clock (nominal 66 666 667 Hz).</summary>
    public static byte[] SetAdcClock(uint hz) => Message(TypeSet, ItemAdcClock, 0x00,
        (byte)hz, (byte)(hz >> 8), (byte)(hz >> 16), (byte)(hz >> 24));

    /// <summary>Receiver frequency: channel 0, 40-bit little-endian Hz.</summary>
    public static byte[] SetFrequency(long hz) => Message(TypeSet, ItemFrequency, 0x00,
        (byte)hz, (byte)(hz >> 8), (byte)(hz >> 16), (byte)(hz >> 24), (byte)(hz >> 32));
}

/// <summary>A control item the device sent: a response or an unsolicited report, or a NAK.</summary>
public sealed class SdrIqControlMessage
{
    public SdrIqControlMessage(int type, int item, byte[] parameters, bool isNak = false)
    {
        Type = type; Item = item; Parameters = parameters; IsNak = isNak;
    }

    public int Type { get; }
    public int Item { get; }
    /// <summary>The bytes after the item code.</summary>
    public byte[] Parameters { get; }
    /// <summary>The device refused the last message (a bare 2-byte header).</summary>
    public bool IsNak { get; }

    /// <summary>The parameters as a zero-terminated ASCII string (names, serial numbers).</summary>
    public string AsText()
    {
        int n = Array.IndexOf(Parameters, (byte)0);
        return Encoding.ASCII.GetString(Parameters, 0, n < 0 ? Parameters.Length : n).Trim();
    }
}

/// <summary>
/// Splits the device's byte stream into messages: control items go to <see cref="Control"/>,
/// data blocks (header 0x8000: type 4 with length 0, meaning 8192 data bytes) become
/// interleaved float I/Q (2048 pairs of 16-bit little-endian I then Q) on <see cref="IqBlock"/>.
/// </summary>
public sealed class SdrIqStreamParser
{
    private const int DataBytes = 8192;
    private readonly byte[] _buf = new byte[2 + DataBytes];
    private readonly float[] _iq = new float[DataBytes / 2];
    private int _have, _need;

    public bool SwapIq { get; set; }
    public event Action<float[], float>? IqBlock;
    public event Action<SdrIqControlMessage>? Control;

    public void Push(Span<byte> data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            _buf[_have++] = data[i];
            if (_have == 2)
            {
                int h = _buf[0] | _buf[1] << 8;
                int type = h >> 13, len = h & 0x1FFF;
                // Data items with length 0 carry a full 8192-byte block.
                if (len == 0 && type >= 4) len = 2 + DataBytes;
                if (len == 2) { _have = 0; Control?.Invoke(new SdrIqControlMessage(type, 0, Array.Empty<byte>(), isNak: true)); continue; }
                // A header shorter than itself cannot be right: drop a byte and resynchronise.
                if (len < 2) { _buf[0] = _buf[1]; _have = 1; continue; }
                _need = len;
            }
            if (_have >= 2 && _have == _need) { Message(); _have = 0; }
        }
    }

    private void Message()
    {
        int type = (_buf[0] | _buf[1] << 8) >> 13;
        if (type >= 4)
        {
            int n = (_need - 2) / 4;
            float peak = 0;
            for (int k = 0; k < n; k++)
            {
                int o = 2 + 4 * k;
                float a = (short)(_buf[o] | _buf[o + 1] << 8) / 32768f, b = (short)(_buf[o + 2] | _buf[o + 3] << 8) / 32768f;
                if (SwapIq) (a, b) = (b, a);
                _iq[2 * k] = a; _iq[2 * k + 1] = b;
                peak = Math.Max(peak, Math.Max(Math.Abs(a), Math.Abs(b)));
            }
            var block = n * 2 == _iq.Length ? _iq : _iq.AsSpan(0, 2 * n).ToArray();
            IqBlock?.Invoke(block, peak);
            return;
        }
        if (_need < 4) return;
        int item = _buf[2] | _buf[3] << 8;
        var p = new byte[_need - 4];
        Array.Copy(_buf, 4, p, 0, p.Length);
        Control?.Invoke(new SdrIqControlMessage(type, item, p));
    }
}

/// <summary>How the SDR-IQ source learns its ADC clock: an initial value, a per-serial lookup
/// once the serial number is known, and a report of that serial.</summary>
public sealed class SdrIqClockPlan
{
    public uint? InitialHz { get; init; }
    public Func<string?, uint?>? Resolve { get; init; }
    public Action<string?>? OnSerial { get; init; }
}
