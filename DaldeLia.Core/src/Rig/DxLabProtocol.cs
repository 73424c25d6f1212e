/*
 * Builds and parses the DX-Lab CAT command strings, in which each value is preceded by a tag that
 * carries its length. Command and Field wrap text in these length-prefixed tags, and SetFrequency
 * nests a kHz field from FormatKHz inside a CmdSetFreq command. TryReadField finds a named tag in
 * a received buffer and reports where reading can continue. TryParseKHz turns kHz text back into
 * Hz.
 */
using System.Globalization;

namespace DaldeLia.Core.Rig;

/// <summary>DX‑Lab CAT protocol: <c>&lt;command:N&gt;CmdName&lt;parameters:M&gt;value</c>.</summary>
public static class DxLabProtocol
{
    public const string GetFrequency = "<command:10>CmdGetFreq<parameters:0>";
    public const string GetMode = "<command:11>CmdSendMode<parameters:0>";

    /// <summary>
    /// The length is the value's character count, so Field("xcvrfreq", "14200.500") yields
    /// "&lt;xcvrfreq:9&gt;14200.500".
    /// </summary>
    private static string Field(string name, string value) => $"<{name}:{value.Length}>{value}";

    public static string Command(string cmd, string parameters) =>
        $"<command:{cmd.Length}>{cmd}<parameters:{parameters.Length}>{parameters}";

    /// <summary>Tuner frequency converted to the kHz unit CmdSetFreq expects (10 Hz resolution).</summary>
    public static string FormatKHz(long hz, CultureInfo culture)
    {
        // The culture's format is cloned so it can be changed. Grouping is removed so that
        // 14200500 Hz gives "14200.500" rather than "14,200.500". The decimal separator still
        // follows the culture.
        var f = (NumberFormatInfo)culture.NumberFormat.Clone();
        f.NumberGroupSeparator = "";
        return (hz / 1000.0).ToString("F3", f);
    }

    public static string SetFrequency(long hz, CultureInfo culture) => Command("CmdSetFreq", Field("xcvrfreq", FormatKHz(hz, culture)));

    /// <summary>
    /// Any mode other than CW and CWR throws.
    /// </summary>
    public static string SetMode(RigCwMode m) => Command("CmdSetMode", Field("1", m switch
    {
        RigCwMode.CW => "CW",
        RigCwMode.CWR => "CW-R",
        _ => throw new ArgumentException("no mode"),
    }));

    /// <summary>Finds a length‑prefixed field and reads the value. Returns the index *after* it in the buffer, 0 if incomplete, -1 if nothing here / corrupt.</summary>
    public static int TryReadField(string buffer, string name, out string value)
    {
        value = "";
        var tag = "<" + name + ":";
        var i = buffer.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return -1;
        var gt = buffer.IndexOf('>', i);
        // A missing '>' means the tag has not fully arrived yet, so 0 tells the caller to wait for
        // more data.
        if (gt < 0) return 0;
        // The text between ':' and '>' is the length. A value that is not a number, or is outside
        // 0 to 100, marks the buffer as corrupt.
        if (!int.TryParse(buffer.Substring(i + name.Length + 2, gt - i - name.Length - 2), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var len) || len is < 0 or > 100) return -1;
        if (buffer.Length < gt + 1 + len) return 0;
        value = buffer.Substring(gt + 1, len);
        return gt + 1 + len;
    }

    /// <summary>Parses <c>"14200.500"</c> (kHz) → 14200500 Hz.</summary>
    public static bool TryParseKHz(string s, out long hz)
    {
        hz = 0;
        var t = s.Trim();
        var digits = new System.Text.StringBuilder();
        for (var i = 0; i < t.Length; i++) if (char.IsDigit(t[i]) || t[i] is '.' or ',') digits.Append(t[i]);
        var d = digits.ToString();
        if (d.Length == 0) return false;
        // the last separator is the decimal point; the rest are thousands separators (e.g. "18.068,000")
        var sep = Math.Max(d.LastIndexOf('.'), d.LastIndexOf(','));
        // For "18.068,000", sep is 6, intPart is "18068" and frac is "000", giving 18068000 Hz.
        var intPart = (sep < 0 ? d : d[..sep]).Replace(".", "").Replace(",", "");
        var frac = sep < 0 ? "" : d[(sep + 1)..];
        if (intPart.Length == 0 || !long.TryParse(intPart, NumberStyles.None, CultureInfo.InvariantCulture, out var whole)) return false;
        double frac01 = 0;
        if (frac.Length > 0 && !double.TryParse("0." + frac, NumberStyles.Float, CultureInfo.InvariantCulture, out frac01)) return false;
        hz = (long)Math.Round((whole + frac01) * 1000);
        return true;
    }
}
