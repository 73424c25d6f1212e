using System.Globalization;

namespace DaldeLia.Core.Display;

/// <summary>Frequencies as shown to the user, in kHz with thousands separators: 100 Hz steps
/// (7,010.1), or 10 Hz (7,010.12) when <see cref="TenHz"/> or <c>tenHz</c> is set.</summary>
public static class FreqDisplay
{
    public static bool TenHz { get; set; }

    public static string KHz(double hz, bool tenHz = false)
        => (hz / 1000.0).ToString(TenHz || tenHz ? "#,0.00" : "#,0.0", CultureInfo.InvariantCulture);

    /// <summary>Full precision (1 Hz), for the log.</summary>
    public static string KHzFull(double hz) => (hz / 1000.0).ToString("#,0.000", CultureInfo.InvariantCulture);
}
