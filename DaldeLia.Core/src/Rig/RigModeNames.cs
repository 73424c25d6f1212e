/*
 * Normalizes CAT mode names into RigOpMode by trimming and upper-casing before matching, so " cw-r
 * " becomes CWR.
 */
namespace DaldeLia.Core.Rig;

public static class RigModeNames
{
    /// <summary>Maps CAT mode names to the operating modes.</summary>
    public static RigOpMode Parse(string? s)
    {
        // Null, empty or whitespace input yields Unknown.
        if (string.IsNullOrWhiteSpace(s)) return RigOpMode.Unknown;
        s = s.Trim().ToUpperInvariant();
        // Any name not listed becomes Data, except replies starting with RPRT, which yield
        // Unknown; for example, PKTRTTY gives Data.
        return s switch
        {
            "CW" or "CW-U" or "CWU" => RigOpMode.CW,
            "CW-R" or "CW-L" or "CWR" or "CWL" => RigOpMode.CWR,
            "USB" => RigOpMode.USB,
            "LSB" => RigOpMode.LSB,
            "AM" or "SAM" or "AMS" => RigOpMode.AM,
            "FM" or "WFM" or "FMN" => RigOpMode.FM,
            "RTTY" or "FSK" or "RTTYR" or "FSK-R" => RigOpMode.RTTY,
            // Data/packet mode names: the sideband determines the mode
            "PKT-U" or "USB-D" or "PKTUSB" or "DATA-U" => RigOpMode.USB,
            "PKT-L" or "LSB-D" or "DATA-L" or "PKTLSB" => RigOpMode.LSB,
            "PKTFM" or "DATA-FM" => RigOpMode.FM,
            _ => s.StartsWith("RPRT", StringComparison.Ordinal) ? RigOpMode.Unknown : RigOpMode.Data,
        };
    }
}
