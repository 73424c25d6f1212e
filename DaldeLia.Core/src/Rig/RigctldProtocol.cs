using System.Globalization;
using System.Text.RegularExpressions;

namespace DaldeLia.Core.Rig;

/// <summary>
/// rigctld network protocol (short one-letter commands): set/get frequency,
/// get/set split, mode and signal strength. All pure text functions,
/// tested separately.
/// </summary>
public static class RigctldProtocol
{
    public const string GetFrequency = "f\n";
    public const string GetSplitFrequency = "i\n";
    /// <summary>Query mode/passband – reply: mode (e.g. CW, CWR) and Hz.</summary>
    public const string GetMode = "m\n";
    /// <summary>Split on/off and transmit VFO – reply: two lines (split + TX VFO).</summary>
    public const string GetSplitVfo = "s\n";
    /// <summary>Receive signal strength – integer dB value.</summary>
    public const string GetStrength = "l STRENGTH\n";

    /// <summary>
    /// Invariant culture keeps the number free of group separators.
    /// </summary>
    public static string SetFrequency(long hz) => "F " + hz.ToString(CultureInfo.InvariantCulture) + "\n";

    /// <summary>
    /// Sets CW or CW reverse –
    /// passband 0 = backend picks the radio's standard passband.
    /// </summary>
    public static string SetMode(RigCwMode m) => m switch
    {
        RigCwMode.CW => "M CW 0\n",
        RigCwMode.CWR => "M CWR 0\n",
        _ => throw new ArgumentException("no mode"),
    };

    /// <summary>
    /// Split on sends with VFO B. Split off goes back to VFO A.
    /// </summary>
    public static string SetSplit(bool on) => on ? "S 1 VFOB\n" : "S 0 VFOA\n";
    public static string SetSplitFrequency(long hz) => "I " + hz.ToString(CultureInfo.InvariantCulture) + "\n";

    /// <summary>
    /// Reads the receive signal strength reply: usually an integer dB value;
    /// a decimal value is rounded, an RPRT line is an error.
    /// </summary>
    public static bool TryParseStrength(string? line, out int db)
    {
        db = 0;
        if (line == null) return false;
        line = line.Trim();
        if (line.StartsWith("RPRT", StringComparison.Ordinal)) return false;
        // Integers are tried first. A decimal is rounded, e.g. "-54.6" gives -55. NaN and infinity
        // are rejected.
        if (int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out db)) return true;
        if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            && double.IsFinite(d))
        {
            db = (int)Math.Round(d);
            return true;
        }
        return false;
    }

    /// <summary>
    /// rigctld reply for <see cref="GetSplitVfo"/>: first line split on/off
    /// (0/1), second line transmit VFO (VFOA/VFOB/MEM/…; RPRT on
    /// unsupported split).
    /// </summary>
    public static bool TryParseSplit(string? reply, out bool on, out string txVfo)
    {
        on = false;
        txVfo = "";
        if (reply == null) return false;
        // CR is removed and blank lines dropped, so CRLF replies and trailing empty lines parse
        // the same.
        var lines = reply.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return false;
        string first = lines[0].Trim();
        if (first.StartsWith("RPRT", StringComparison.Ordinal)) return false;
        // A label before a colon is cut off, e.g. "Split: 1" gives "1".
        int colon = first.IndexOf(':');
        if (colon >= 0) first = first[(colon + 1)..].Trim();
        if (first != "0" && first != "1") return false;
        on = first == "1";
        // The TX VFO is optional. If it is missing or an RPRT line, txVfo stays "" and the result
        // is still true.
        if (lines.Length > 1)
        {
            string tx = lines[1].Trim();
            colon = tx.IndexOf(':');
            if (colon >= 0) tx = tx[(colon + 1)..].Trim();
            if (!tx.StartsWith("RPRT", StringComparison.Ordinal)) txVfo = tx;
        }
        return true;
    }

    /// <summary>Parses the plain reply of the f/i commands (frequency in Hz).</summary>
    public static bool TryParseFrequency(string? line, out long hz)
    {
        hz = 0;
        if (line == null) return false;
        line = line.Trim();
        if (line.StartsWith("RPRT", StringComparison.Ordinal)) return false;
        // Parsed as a double so replies like "14025000.000000" give 14025000. Values below 1 Hz or
        // above 1e11 Hz are rejected.
        if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
        if (v < 1 || v > 1e11) return false;
        hz = (long)Math.Round(v);
        return true;
    }

    /// <summary>
    /// Parses a reply RPRT x → error code (0 is a success report;
    /// negative numbers a rigctld error).
    /// </summary>
    public static bool TryParseReport(string line, out int code)
    {
        code = int.MinValue;
        // Only an exact "RPRT n" matches, e.g. "RPRT -11" gives -11. Without a match, code stays
        // int.MinValue. A number outside the int range makes int.Parse throw.
        var m = Regex.Match(line.Trim(), @"^RPRT\s+(-?\d+)$");
        if (!m.Success) return false;
        code = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        return true;
    }
}
