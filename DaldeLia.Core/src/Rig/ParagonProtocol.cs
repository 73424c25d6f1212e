using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DaldeLia.Core.Rig;

/// <summary>
/// Key and status vocabulary of the Paragon radio link: frequency keys, mode keys, VFO swap
/// and split, CWID tag entry, and the byte filters that keep anything else off the wire.
/// </summary>
public static class ParagonProtocol
{
    public const int Model = 16009;
    public const byte Status = 0x5C;
    public const int BlockLength = 30;

    // Key codes:
    public const byte Enter = 0x40;              // @
    public const byte Shift = 0x58;              // X
    public const byte Set = 0x3B;                // ;
    public const byte Recall = 0x3A;             // :
    public const long ClearOffsetHz = 500;
    public const byte VfoSwap = 0x46;            // F: swaps the VFOs
    /// <summary>J: split toggle.</summary>
    public const byte SplitKey = 0x4A;
    /// <summary>Status text when VFO B's mode differs in split.</summary>
    public const string SplitModeMismatch = "Split: VFO B has a different mode";

    /// <summary>
    /// Tunable range in Hz, checked after rounding.
    /// </summary>
    public const long MinHz = 100_000;           // 0.1 MHz
    public const long MaxHz = 29_999_900;        // 29.9999 MHz

    // CWID tag entry:
    public const byte AuxTagBit = 0x01;          // bit 0 of status byte 9: a tag is armed
    /// <summary>
    /// Key sent for any tag character that has no key of its own.
    /// </summary>
    public const byte TagOtherCode = 0x47;       // 'G' escape: any other char
    public const byte TagStore = 0x5E;           // '^' stores the tag
    public const int TagMaxLen = 6;              // tags truncate to 6 chars
    public const int TagGapMs = 300;

    /// <summary>True for the bytes this link may send: status poll, '=' and 'W',
    /// digits, mode keys, VFO swap and split toggle. Refusing anything outside this set
    /// keeps probes silent.</summary>
    public static bool IsAllowed(byte b) =>
        b == Status
        || b is (byte)'=' or (byte)'W'           // poll verb frame + its answer wrapper
        || b >= (byte)'0' && b <= (byte)'9'
        || b is (byte)'P' or (byte)'N' or (byte)'O' or (byte)'M' or (byte)'L'   // CW/LSB/USB/AM/FM
        || b is (byte)'F' or (byte)'J';          // swap VFOs / split toggle

    /// <summary>Mask a status mode byte to its mode bits, dropping bit 0 and bit 7.</summary>
    public static byte ModeBits(byte b7) => (byte)(b7 & 0b0111_1110);

    /// <summary>Mode key for masked mode bits; null for bits without a key.</summary>
    public static byte? ModeKeyForBits(byte bits) => bits switch
    {
        2 => 0x50,      // CW
        4 => 0x4F,      // USB
        8 => 0x4E,      // LSB
        16 => 0x4D,     // AM
        32 => 0x4C,     // FM
        _ => null,
    };

    /// <summary>Name for masked mode bits; unknown values as "$" plus hex.</summary>
    public static string ModeBitsName(byte bits) => bits switch
    {
        2 => "CW",
        4 => "USB",
        8 => "LSB",
        16 => "AM",
        32 => "FM",
        64 => "RTTY",
        _ => "$" + bits.ToString("X2"),
    };

    /// <summary>Rounds to the nearest 100 Hz, halves away from zero.</summary>
    public static long Round100(long hz) =>
        (long)Math.Round(hz / 100d, MidpointRounding.AwayFromZero) * 100;

    /// <summary>
    /// Frequency keys: rounded to 100 Hz, the MHz digits (none below 1 MHz), "W", then four
    /// digits of 100 Hz steps within the MHz – 14 250 000 Hz → "14W2500". Null outside
    /// <see cref="MinHz"/>..<see cref="MaxHz"/>.
    /// </summary>
    public static byte[]? TuneKeys(long hz)
    {
        // Rounding happens before the range check: 29 999 949 is accepted as 29 999 900, while 29
        // 999 950 becomes 30 000 000 and is rejected.
        long r = Round100(hz);
        if (r < MinHz || r > MaxHz) return null;
        // rest counts 100 Hz steps within the MHz: 3 505 000 → mhz 3, rest 5050 → "3W5050".
        long mhz = r / 1_000_000, rest = (r / 100) % 10000;
        // Below 1 MHz no MHz digits are sent: 500 000 → "W5000". The pad keeps four digits, so 7
        // 000 000 → "7W0000".
        var text = (mhz > 0 ? mhz.ToString(CultureInfo.InvariantCulture) : "") + "W" + rest.ToString("0000", CultureInfo.InvariantCulture);
        return Encoding.ASCII.GetBytes(text);
    }

    /// <summary>
    /// <see cref="TuneKeys"/> followed by the <see cref="TagKeys"/> for <paramref name="call"/>
    /// when it yields a tag; null when the frequency is out of range.
    /// </summary>
    public static byte[]? SetKeys(long hz, string? call)
    {
        // An out-of-range frequency gives null even when the call would give a tag.
        if (TuneKeys(hz) is not { } head) return null;
        // No usable tag means tune keys only.
        if (TagKeys(call) is not { } tail) return head;
        var all = new List<byte>(head);
        all.AddRange(tail);
        return all.ToArray();
    }

    /// <summary>
    /// Same framing as TagKeys with no characters between set and store.
    /// </summary>
    public static byte[] ClearKeys() =>
        new byte[] { Shift, Set, TagStore, (byte)'=' };

    /// <summary>Key codes for the letters A..Z.</summary>
    public static readonly byte[] TagLetterCodes =
    {
        0x4C, 0x4D, 0x4E, 0x4F, 0x50, 0x51, 0x52, 0x53, 0x54, 0x55, 0x56,
        0x48, 0x49, 0x42, 0x3E, 0x43, 0x3F, 0x44, 0x3B, 0x45, 0x3C, 0x3A,
        0x46, 0x41, 0x4B, 0x4A,
    };

    /// <summary>
    /// RTTY and other modes have no key; callers get null and must not send anything.
    /// </summary>
    public static byte? ModeKey(RigOpMode m) => m switch
    {
        RigOpMode.CW => 0x50,      // P
        RigOpMode.LSB => 0x4E,     // N
        RigOpMode.USB => 0x4F,     // O
        RigOpMode.AM => 0x4D,      // M
        RigOpMode.FM => 0x4C,      // L
        _ => null,
    };

    /// <summary>Is a tag armed? Bit 0 of byte 9 of the status block.</summary>
    public static bool TagActive(byte[] raw) => raw.Length >= 10 && (raw[9] & AuxTagBit) != 0;

    /// <summary>CWID tag: letters and digits only, a compound call reduced to its base call,
    /// truncated to <see cref="TagMaxLen"/>; null when shorter than three.</summary>
    public static string? TagCall(string? call)
    {
        if (string.IsNullOrWhiteSpace(call)) return null;
        string s = call.Trim().ToUpperInvariant();
        // A compound call is reduced to its base call first. If no part has both a letter and a
        // digit, there is no tag.
        if (s.Contains('/'))
        {
            if (BaseCall(s) is not { } baseCall) return null;
            s = baseCall;
        }
        var sb = new StringBuilder();
        foreach (var c in s)
        {
            // Any other character rejects the whole call instead of being skipped, e.g. "DL-1ABC"
            // gives null.
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9') sb.Append(c);
            else return null;
            // Stops at six characters: "VK2ABCDE" gives "VK2ABC".
            if (sb.Length == TagMaxLen) break;
        }
        // Tags shorter than three characters, e.g. "K1", give null.
        return sb.Length < 3 ? null : sb.ToString();
    }

    /// <summary>The base call of a compound call. Parts without both a letter and a
    /// digit (/M, /QRP, /P) are dropped; the longest remaining part wins.</summary>
    public static string? BaseCall(string call)
    {
        string? best = null;
        // Empty parts are dropped and the rest trimmed. Only upper-case letters count, so callers
        // pass upper-cased text.
        foreach (var part in call.Split('/').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            bool hasLetter = false, hasDigit = false;
            foreach (var ch in part)
            {
                if (ch is >= 'A' and <= 'Z') hasLetter = true;
                else if (ch is >= '0' and <= '9') hasDigit = true;
            }
            // Strictly longer wins, so on a tie the earlier part stays: "DL/G4ABC/P" gives
            // "G4ABC".
            if (hasLetter && hasDigit && (best == null || part.Length > best.Length))
                best = part;
        }
        return best;
    }

    /// <summary>Key code of one tag character: '/' and digits pass through, upper-case
    /// letters map through <see cref="TagLetterCodes"/>, anything else is
    /// <see cref="TagOtherCode"/>.</summary>
    public static byte TagKey(char c) => c switch
    {
        '/' => (byte)'/',
        >= '0' and <= '9' => (byte)c,
        >= 'A' and <= 'Z' => TagLetterCodes[c - 'A'],
        _ => TagOtherCode,
    };

    public static byte[]? TagKeys(string? call)
    {
        if (TagCall(call) is not { } call6) return null;
        // Sequence: shift, set, one key per character, store, then '='. TagCall allows only A–Z
        // and 0–9, so the '/' and escape keys never appear here.
        var keys = new List<byte> { Shift, Set };
        foreach (var ch in call6) keys.Add(TagKey(ch));
        keys.Add(TagStore);
        keys.Add((byte)'=');
        return keys.ToArray();
    }

    /// <summary>
    /// Tag entry needs bytes outside IsAllowed, so tag key streams must be checked against this
    /// wider set.
    /// </summary>
    public static bool IsTagAllowed(byte b) => IsAllowed(b) || b is Recall or Enter or TagStore or
        Shift or Set or (byte)'/' or TagOtherCode || Array.IndexOf(TagLetterCodes, b) >= 0;

    /// <summary>Printable rendering of a key stream; non-printable bytes show as '.'.</summary>
    public static string Keys(ReadOnlySpan<byte> b)
    {
        var sb = new StringBuilder(b.Length);
        // Key codes outside printable ASCII show as '.' so logs stay one line of text.
        foreach (var k in b) sb.Append(k is >= 32 and < 127 ? (char)k : '.');
        return sb.ToString();
    }
}
