namespace DaldeLia.Core.Sdr;

/// <summary>Fixed FT8/FT4 segments: each dial frequency plus its 3 kHz USB passband. Nothing is
/// decoded there (RF coordinates, Hz).</summary>
public static class DigitalModeLock
{
    const double WidthHz = 3_000;

    static readonly double[] DialHz =
    {
        // FT8
        1_840_000, 3_573_000, 5_357_000, 7_074_000, 10_136_000, 14_074_000, 18_100_000,
        21_074_000, 24_915_000, 28_074_000, 50_313_000, 144_174_000,
        // FT4
        3_575_000, 7_047_500, 10_140_000, 14_080_000, 18_104_000, 21_140_000, 24_919_000,
        28_180_000, 50_318_000, 144_170_000,
    };

    public static bool Contains(double rfHz)
    {
        foreach (var d in DialHz)
            if (rfHz >= d && rfHz <= d + WidthHz) return true;
        return false;
    }
}
