/*
 * A fixed table of ten bands: Names and MHz are parallel arrays indexed 0 to 9, and Count must
 * equal their length.
 */
namespace DaldeLia.Prop;

using System;

/// <summary>Zehn KW-Bänder mit Rechenfrequenz in MHz.</summary>
public static class PropBands
{
    public static readonly string[] Names = { "160", "80", "60", "40", "30", "20", "17", "15", "12", "10" };
    public static readonly double[] MHz = { 1.84, 3.55, 5.355, 7.03, 10.12, 14.05, 18.08, 21.05, 24.90, 28.05 };
    public const int Count = 10;

    /// <summary>0…9 aus Bandbezeichnung; sonst −1.</summary>
    public static int IndexOf(string? zbBandName)
    {
        if (string.IsNullOrWhiteSpace(zbBandName)) return -1;
        string k = zbBandName.Trim();
        // One trailing m is removed after trimming, so "40m" gives 3 and " 20 M " gives 5; unknown
        // names give -1.
        if (k.EndsWith("m", StringComparison.OrdinalIgnoreCase)) k = k[..^1].TrimEnd();
        return Array.IndexOf(Names, k);
    }
}
