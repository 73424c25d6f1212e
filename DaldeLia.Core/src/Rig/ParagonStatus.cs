using System;
using System.Globalization;

namespace DaldeLia.Core.Rig;

/// <summary>VFO frequency + mode decoded from the Paragon's 30-byte status block:
/// bytes 0..6 are 7 decimal digits of frequency in 10 Hz units;
/// byte 7 the mode (1 TUNE · 2 CW · 4 USB · 8 LSB · 16 AM · 32 FM · 64 RTTY);
/// byte 8 the filter (128 6k · 64 2.4k · 32 1.8k · 16 0.5k · 8 0.25k); byte 9 bit 3 =
/// VFO A, bit 2 = VFO B, bit 1 = SPLIT.</summary>
public sealed record ParagonStatus(
    long FrequencyHz, RigOpMode Mode, string ModeName, int FilterHz, char Vfo, bool Split,
    byte[] Raw)
{
    public static ParagonStatus? Parse(byte[] b)
    {
        // Any other length, such as a partial read, yields null rather than a misaligned decode.
        if (b.Length != 30) return null;
        long f = 0;
        for (int i = 0; i < 7; i++)
        {
            if (b[i] > 9) return null; // one stray byte must not invent a frequency
            // Digits 1,4,0,2,5,3,2 give 1402532, and ×10 gives 14,025,320 Hz.
            f = f * 10 + b[i];
        }
        f *= 10;                       // 10 Hz units → 1 Hz
        byte mode = b[7], filt = b[8], flags = b[9];
        // If several mode bits are set, the first in this order wins. No known bit gives an empty
        // name, which Describe shows as "?".
        var (m, name) = (mode & 0x02) != 0 ? (RigOpMode.CW, "CW")
            : (mode & 0x04) != 0 ? (RigOpMode.USB, "USB")
            : (mode & 0x08) != 0 ? (RigOpMode.LSB, "LSB")
            : (mode & 0x10) != 0 ? (RigOpMode.AM, "AM")
            : (mode & 0x20) != 0 ? (RigOpMode.FM, "FM")
            : (mode & 0x40) != 0 ? (RigOpMode.RTTY, "RTTY")
            : (mode & 0x01) != 0 ? (RigOpMode.Unknown, "TUNE")
            : (RigOpMode.Unknown, "");
        // The widest set filter bit wins. No bit gives 0.
        int filterHz = (filt & 0x80) != 0 ? 6000 : (filt & 0x40) != 0 ? 2400
            : (filt & 0x20) != 0 ? 1800 : (filt & 0x10) != 0 ? 500
            : (filt & 0x08) != 0 ? 250 : 0;
        // A is tested before B, so both set reads as 'A'.
        char vfo = (flags & 0x08) != 0 ? 'A' : (flags & 0x04) != 0 ? 'B' : '?';
        // Raw is a copy, so reuse of the caller's buffer cannot change it.
        return new ParagonStatus(f, m, name, filterHz, vfo, (flags & 0x02) != 0, b.ToArray());
    }

    /// <summary>True when the Paragon's TAG annunciator is lit in the raw status block.</summary>
    public bool TagActive => ParagonProtocol.TagActive(Raw);

    public string Describe() =>
        string.Format(CultureInfo.InvariantCulture, "{0:0.00} kHz, {1}, Filter {2} Hz, VFO {3}{4}",
            FrequencyHz / 1000.0, ModeName.Length > 0 ? ModeName : "?", FilterHz, Vfo,
            Split ? ", Split" : "");
}
