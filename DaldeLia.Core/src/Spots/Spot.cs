using System.Globalization;

namespace DaldeLia.Core.Spots;

/// <summary>A decoded station heard by the receiver.</summary>
public sealed record Spot(
    string Call,
    double FrequencyKHz,
    double SnrDb,
    int Wpm,
    string Type, // "CQ" / "DE"
    DateTime Utc,
    string Mode = "CW" // "CW" or "RTTY"
);

/// <summary>
/// Format a spot as a packet "DX de" cluster spot line.
/// </summary>
public static class SpotFormatter
{
    public const int CallWidth = 15;

    public static string Format(Spot s, string spotter)
    {
        // Example: spotter "AB1C" gives "DX de AB1C:" with its call field padded to ten
        // characters.
        var de = "DX de " + (spotter + ":").PadRight(10);
        // Example: 14025 kHz formats as " 14025.0", a fixed width of eight characters.
        var freq = s.FrequencyKHz.ToString("F1", CultureInfo.InvariantCulture).PadLeft(8);
        // A call of 15 or more characters gets a single trailing space so that the comment does
        // not run into it.
        var call = s.Call.Length >= CallWidth ? s.Call + " " : s.Call.PadRight(CallWidth);
        var line = de + freq + "  " + call + Comment(s);
        // The time starts at column 70 unless the line is already longer, in which case it is
        // appended directly.
        return line.PadRight(70) + s.Utc.ToString("HHmm", CultureInfo.InvariantCulture) + "Z";
    }

    /// <summary>
    /// TrimEnd removes the trailing spaces left when Type is empty.
    /// </summary>
    public static string Comment(Spot s) =>
        s.Mode == "RTTY"
            ? $"RTTY {Math.Round(s.SnrDb),2:0} dB  45 BPS  {s.Type}".TrimEnd()
            : $"{Math.Round(s.SnrDb),2:0} dB  {s.Wpm,2} WPM  {s.Type}".TrimEnd();
}
