namespace DaldeLia.Core.Spots;

/// <summary>
/// Keeps out first reads of calls whose path from the own locator cannot be open at that hour:
/// a long path on 160/80 m in full daylight (D-layer absorption), or on 12/10 m in full darkness
/// (no F2). "Full" means at both ends and the midpoint. Without a locator, a known entity or one
/// of these bands everything is allowed.
/// </summary>
public static class UnlikelyPath
{
    /// <summary>Paths shorter than this are never judged.</summary>
    public const double MinKm = 3000;
    private const double DayDeg = 10, NightDeg = -12;

    public static string? MyLocator { get; set; }

    /// <summary>The band the receiver is on ("80 m"), for reads without an RF frequency.</summary>
    public static string? BandName { get; set; }

    public static bool Allow(string call, DateTime utc) => Allow(call, utc, BandName);

    public static bool Allow(string call, DateTime utc, string? band)
    {
        bool low = band is "160 m" or "80 m", high = band is "12 m" or "10 m";
        if (!low && !high || MyLocator is null) return true;
        if (Cty.LocatorToLatLon(MyLocator) is not (double la1, double lo1) || Cty.Lookup(call) is not { } e) return true;
        if (Cty.DistanceKm(la1, lo1, e.Lat, e.Lon) < MinKm) return true;
        var (lam, lom) = Midpoint(la1, lo1, e.Lat, e.Lon);
        double a = SunDeg(la1, lo1, utc), b = SunDeg(e.Lat, e.Lon, utc), m = SunDeg(lam, lom, utc);
        return low ? !(a > DayDeg && b > DayDeg && m > DayDeg) : !(a < NightDeg && b < NightDeg && m < NightDeg);
    }

    /// <summary>Solar elevation in degrees (low-precision almanac, good to a fraction of a degree).</summary>
    internal static double SunDeg(double lat, double lon, DateTime utc)
    {
        const double D = Math.PI / 180;
        double n = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
        double g = (357.529 + 0.98560028 * n) * D, q = 280.459 + 0.98564736 * n;
        double l = (q + 1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g)) * D, eps = (23.439 - 0.00000036 * n) * D;
        double decl = Math.Asin(Math.Sin(eps) * Math.Sin(l));
        double ra = Math.Atan2(Math.Cos(eps) * Math.Sin(l), Math.Cos(l)) / D;
        double gmst = 280.46061837 + 360.98564736629 * n;
        double ha = (gmst + lon - ra) * D;
        return Math.Asin(Math.Sin(lat * D) * Math.Sin(decl) + Math.Cos(lat * D) * Math.Cos(decl) * Math.Cos(ha)) / D;
    }

    private static (double, double) Midpoint(double la1, double lo1, double la2, double lo2)
    {
        const double D = Math.PI / 180;
        double p1 = la1 * D, p2 = la2 * D, dl = (lo2 - lo1) * D;
        double bx = Math.Cos(p2) * Math.Cos(dl), by = Math.Cos(p2) * Math.Sin(dl);
        double lat = Math.Atan2(Math.Sin(p1) + Math.Sin(p2), Math.Sqrt((Math.Cos(p1) + bx) * (Math.Cos(p1) + bx) + by * by));
        return (lat / D, lo1 + Math.Atan2(by, Math.Cos(p1) + bx) / D);
    }
}
