using System;

namespace DaldeLia.Core.Rig;

/// <summary>
/// Maps N1MM+'s <c>RadioInfo.Mode</c> vocabulary (USB/LSB/CW/CWR/FM/AM/RTTY/...) onto the
/// modes the skimmer classifies spots under. A generic phone mode is resolved to a
/// sideband from the frequency.
/// </summary>
public static class N1mmModes
{
    /// <returns>
    /// The mode to classify the spot under: the CW family becomes <c>CW</c>/<c>CWR</c>;
    /// <c>AM</c>/<c>FM</c>/<c>USB</c>/<c>LSB</c> stay as they are; a generic phone mode becomes
    /// <c>LSB</c> below 10 MHz and <c>USB</c> otherwise; the FSK/RTTY family becomes <c>RTTY</c>;
    /// soundcard-digital names become <c>USB</c>; anything else is returned unchanged.
    /// </returns>
    public static string ForCat(string? mode, long freqHz)
    {
        // Callers may pass any case or padding; all matching is on the trimmed upper-case token.
        var m = (mode ?? "").Trim().ToUpperInvariant();
        // An empty mode stays empty rather than being mapped.
        if (m.Length == 0) return "";
        switch (m)
        {
            case "CW" or "CWU" or "CW-U":
                return "CW";
            case "CWR" or "CWL" or "CW-R" or "CW-L":
                return "CWR";
            case "AM" or "FM" or "USB" or "LSB":
                return m;                              // exact enough as-is
            case "PH" or "SSB" or "PHONE":
                // 7 100 000 Hz gives LSB, 14 200 000 Hz gives USB. Exactly 10 MHz, 0 or a negative
                // frequency gives USB.
                return freqHz > 0 && freqHz < 10_000_000 ? "LSB" : "USB";
            case "FSK" or "RTTY" or "AFSK" or "RTTYR" or "FSK-R" or "RTTY-R":
                return "RTTY";
            // Prefix match, so "PSK31" and "FT8" both map to USB. List order doesn't matter
            // because every match gives USB.
            default:
                {
                    // Soundcard-digital modes ride a USB carrier.
                    foreach (var d in UsbDigital)
                        if (m.StartsWith(d, StringComparison.Ordinal))
                            return "USB";
                    // Unknown tokens pass through upper-cased, unchanged otherwise.
                    return m;
                }
        }
    }

    /// <summary>Name prefixes of soundcard-digital modes, which are reported as USB.</summary>
    private static readonly string[] UsbDigital =
    {
        "PSK", "QPSK", "OLIVIA", "MFSK", "MT63", "THOR", "THRB",
        "DOMINO", "HELL", "FMHELL", "FT8", "FT4", "JT65", "JT9", "JS8",
        "WSPR", "MSK144", "Q65", "FST4", "DIGI", "DATA", "PKT", "SSTV", "VARA", "GMSK",
    };

    /// <summary>
    /// Display string for the log: the raw token, with the resolved mode appended when it
    /// differs (e.g. "FT8 (USB)"). The RTTY and CW families show the raw token only.
    /// </summary>
    public static string Label(string? mode, long freqHz)
    {
        var raw = (mode ?? "").Trim().ToUpperInvariant();
        if (raw.Length == 0) return "";
        var concept = ForCat(raw, freqHz);
        // "PH" at 7 MHz gives "PH (LSB)", "FT8" gives "FT8 (USB)", "CWL" gives just "CWL".
        return concept == raw || concept == "RTTY" || concept == "CW" || concept == "CWR"
            ? raw
            : raw + " (" + concept + ")";
    }
}
