using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldeLia.Core.Host;

/// <summary>
/// N1MM+ scope spectrum format – UDP, XML. Pure:
/// Spectrum{Name, LowScopeFrequency, HighScopeFrequency, ScalingFactor, DataCount, SpectrumData}.
/// </summary>
public static class N1mmSpectrumFormat
{
    /// <summary>Value in SpectrumData = dB above the noise floor / ScalingFactor.</summary>
    public const double ScalingFactor = 0.05;
    /// <summary>Column count of a frame.</summary>
    public const int TargetBins = 2048;
    /// <summary>Maximum frame size in bytes.</summary>
    public const int MaxBytes = 8000;
    /// <summary>Noise floor ≈ this quantile of the resampled columns.</summary>
    public const double NoisePercentile = 0.3;
    /// <summary>Default value of the Name element.</summary>
    public const string DefaultName = "DaldeLia";

    /// <summary>Whole kHz scope range inside the band; null if too short / invalid.</summary>
    public static (int lo, int hi)? Span(double firstAbsHz, double binHz, int len)
    {
        // At least two bins and a positive bin width are needed to define a range.
        if (len < 2 || binHz <= 0 || double.IsNaN(firstAbsHz)) return null;
        // The epsilon keeps an edge exactly on a kHz mark from being lost to rounding. Example:
        // first 7000000 Hz, bin 10 Hz, len 20001 gives 7000..7200 kHz.
        var lo = (int)Math.Ceiling(firstAbsHz / 1000.0 - 1e-9);
        var hi = (int)Math.Floor((firstAbsHz + (len - 1) * binHz) / 1000.0 + 1e-9);
        // At least one whole kHz is needed, and a low edge above 0.
        return hi > lo && lo > 0 ? (lo, hi) : null;
    }

    /// <summary>Resample to N1MM columns: each column = strongest bin of its window (peak preserved).</summary>
    public static float[] ResampleDb(float[] db, int len, double firstAbsHz, double binHz, int loKHz, int hiKHz, int bins)
    {
        var o = new float[bins];
        // w is the column width in Hz. Example: 7000..7200 kHz over 2048 columns gives 97.65625
        // Hz.
        double start = loKHz * 1000.0, w = (hiKHz - loKHz) * 1000.0 / bins;
        for (int i = 0; i < bins; i++)
        {
            double a = start + i * w, b = a + w;
            // j0..j1 are the bin indices whose frequency lies in [a, b). They are clamped to
            // 0..len-1 below.
            int j0 = (int)Math.Ceiling((a - firstAbsHz) / binHz - 1e-9);
            int j1 = (int)Math.Ceiling((b - firstAbsHz) / binHz - 1e-9) - 1;   // half-open [a, b)
            float m = float.NegativeInfinity;
            for (int j = Math.Max(0, j0); j <= Math.Min(len - 1, j1); j++) if (db[j] > m) m = db[j];
            if (float.IsNegativeInfinity(m))   // window between two bins (narrow zoom):
            {                                  //   nearest bin to the window center
                // Clamp keeps the nearest bin inside the array at the band edges.
                int j = (int)Math.Round((a + w / 2 - firstAbsHz) / binHz);
                m = db[Math.Clamp(j, 0, len - 1)];
            }
            o[i] = float.IsNaN(m) ? 0 : m;     // NaN ⇒ 0
        }
        return o;
    }

    /// <summary>Resample and convert to values without noise floor (tests).</summary>
    public static int[] Resample(float[] db, int len, double firstAbsHz, double binHz, int loKHz, int hiKHz, int bins, double scaling = ScalingFactor)
        => ToValues(ResampleDb(db, len, firstAbsHz, binHz, loKHz, hiKHz, bins), 0, scaling);

    /// <summary>q quantile (0..1).</summary>
    public static float Quantile(float[] v, double q)
    {
        if (v.Length == 0) return 0;
        var s = (float[])v.Clone(); Array.Sort(s);
        // Lower index, no interpolation. Example: q 0.3 over 2048 values picks sorted index 614.
        return s[Math.Clamp((int)Math.Floor(q * (s.Length - 1)), 0, s.Length - 1)];
    }

    /// <summary>dB above floor / scaling → 0..65535 (rounded, clamped).</summary>
    public static int[] ToValues(float[] db, double floorDb, double scaling = ScalingFactor)
    {
        var o = new int[db.Length];                       // clamp as double, then cast to int
        for (int i = 0; i < db.Length; i++)
        {
            // Example: 12.34 dB above floor / 0.05 = 246.8 → 247.
            double raw = Math.Round(Math.Max(0.0, db[i] - floorDb) / scaling); // below floor → 0
            // The clamp is done in double, so a huge value cannot overflow the int cast.
            o[i] = (int)Math.Min(ushort.MaxValue, raw); // above range → 65535
        }
        return o;
    }

    /// <summary>Resample + floor + clamp → column array with 0.05 dB resolution.</summary>
    public static int[] Levels(float[] db, int len, double firstAbsHz, double binHz, int loKHz, int hiKHz, int bins = TargetBins)
    {
        var r = ResampleDb(db, len, firstAbsHz, binHz, loKHz, hiKHz, bins);
        // The floor comes from the resampled columns, so about 30 % of columns become 0.
        return ToValues(r, Quantile(r, NoisePercentile));
    }

    /// <summary>Full N1MM+ frame with 0.05 dB resolution: Xml + MaxBytes limit.</summary>
    public static byte[]? Build(string name, float[] db, int len, double firstAbsHz, double binHz)
    {
        var span = Span(firstAbsHz, binHz, len);
        if (span is null) return null;
        var (lo, hi) = span.Value;
        var data = Levels(db, len, firstAbsHz, binHz, lo, hi);
        var b = Encoding.UTF8.GetBytes(Xml(name, lo, hi, ScalingFactor, data));
        // The limit applies to the UTF-8 bytes, not to characters.
        if (b.Length <= MaxBytes) return b;

        // too large: set weaker columns to 0 step by step (column count stays)
        var srt = (int[])data.Clone(); Array.Sort(srt);
        // Thresholds come from the levels sorted before any zeroing. Each zero shortens the text
        // to one digit, while DataCount stays 2048.
        foreach (var q in new double[] { .5, .6, .7, .8, .9, .95, .98, .99 })
        {
            int keepThreshold = srt[(int)(q * (srt.Length - 1))];
            for (int i = 0; i < data.Length; i++) if (data[i] < keepThreshold) data[i] = 0;
            b = Encoding.UTF8.GetBytes(Xml(name, lo, hi, ScalingFactor, data));
            if (b.Length <= MaxBytes) return b;
        }
        // Last step: every value is capped at two digits. The data text is then at most 3·2048−1 =
        // 6143 characters.
        for (int i = 0; i < data.Length; i++) data[i] = Math.Min(data[i], 99);
        return Encoding.UTF8.GetBytes(Xml(name, lo, hi, ScalingFactor, data));
    }

    /// <summary>N1MM+ XML with invariant-culture values, no leading blanks, no comments. Name escaped.</summary>
    public static string Xml(string name, int loKHz, int hiKHz, double scaling, int[] data)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder(64 + data.Length * 4);
        // Exact layout: CRLF between elements and no indentation.
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Spectrum>\r\n");
        // Escapes &, <, > and quotes in the name so the XML stays well-formed.
        sb.Append("<Name>").Append(SecurityElement.Escape(name)).Append("</Name>\r\n");
        sb.Append("<LowScopeFrequency>").Append(loKHz.ToString(ci)).Append("</LowScopeFrequency>\r\n");
        sb.Append("<HighScopeFrequency>").Append(hiKHz.ToString(ci)).Append("</HighScopeFrequency>\r\n");
        // Invariant culture and "0.0###" write 0.05 as "0.05", never with a decimal comma.
        sb.Append("<ScalingFactor>").Append(scaling.ToString("0.0###", ci)).Append("</ScalingFactor>\r\n");
        sb.Append("<DataCount>").Append(data.Length.ToString(ci)).Append("</DataCount>\r\n");
        sb.Append("<SpectrumData>");
        for (int i = 0; i < data.Length; i++) { if (i > 0) sb.Append(','); sb.Append(data[i].ToString(ci)); }
        sb.Append("</SpectrumData>\r\n</Spectrum>");
        return sb.ToString();
    }

    // ---------------- Parser (round-trip test) ----------------
    public static bool TryParse(string xml, out string name, out int lo, out int hi, out double scaling, out int[] data)
    {
        name = ""; lo = hi = 0; scaling = 0; data = Array.Empty<int>();
        if (!xml.Contains("<Spectrum>", StringComparison.Ordinal)) return false;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // First match only. [^<]* matches escaped text but not nested elements.
        string? Tag(string t) { var m = Regex.Match(xml, $"<{t}>([^<]*)</{t}>"); return m.Success ? m.Groups[1].Value : null; }
        var n = Tag("Name");
        if (n is null || !int.TryParse(Tag("LowScopeFrequency"), System.Globalization.NumberStyles.Integer, ci, out lo)
                      || !int.TryParse(Tag("HighScopeFrequency"), System.Globalization.NumberStyles.Integer, ci, out hi)
                      || !double.TryParse(Tag("ScalingFactor"), System.Globalization.NumberStyles.Float, ci, out scaling)
                      || !int.TryParse(Tag("DataCount"), System.Globalization.NumberStyles.Integer, ci, out var cnt)) return false;
        var s = Tag("SpectrumData"); if (s is null) return false;
        name = n;
        var parts = s.Split(',');
        data = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, ci, out data[i])) return false;
        // The value count must equal DataCount.
        return data.Length == cnt;
    }
}
