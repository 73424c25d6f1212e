namespace DaldeLia.App;

/// <summary>
/// Fixed centre frequency and band for the RTL start.
/// </summary>
internal static class RtlStartValues
{
    /// <summary>
    /// In kHz: 144050 kHz is 144.05 MHz, inside the band below.
    /// </summary>
    public const double CenterKHz = 144050.0;
    public const string Band = "2 m";
}
