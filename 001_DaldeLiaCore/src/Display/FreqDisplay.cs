using System.Globalization;

namespace DaldeLia.Core.Display;

/// <summary>Frequencies as shown to the user, in kHz: to 100 Hz, or to 10 Hz when
/// <see cref="TenHz"/> is set ("Show frequency to 10 Hz").</summary>
public static class FreqDisplay
{
    public static bool TenHz { get; set; }

    /// <summary>kHz to the display step; <paramref name="tenHz"/> forces 10 Hz.</summary>
    public static string KHz(double hz, bool tenHz = false) =>
        (Math.Round(hz / (tenHz || TenHz ? 10 : 100), MidpointRounding.AwayFromZero) / (tenHz || TenHz ? 100 : 10))
            .ToString(tenHz || TenHz ? "0.00" : "0.0", CultureInfo.InvariantCulture);

    /// <summary>kHz to the hertz, for logs.</summary>
    public static string KHzFull(double hz) => (hz / 1000).ToString("0.000", CultureInfo.InvariantCulture);
}
