using System.Globalization;

namespace DaldeLia.Core.Spots;

/// <summary>One DX-cluster spot: DX call, spotter, kHz, UTC time.</summary>
public readonly record struct ClusterSpot(string Call, string Spotter, double KHz, DateTime Utc);

/// <summary>HamQTH's cluster mirror (dxc_csv.php): one spot per line,
/// "spotter^kHz^call^comment^HHmm yyyy-MM-dd^…".</summary>
public static class ClusterFeed
{
    /// <summary>A spot counts this close to the received frequency…</summary>
    public const double MaxOffsetKHz = 3;
    /// <summary>…and this recent.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);

    public static List<ClusterSpot> Parse(string csv)
    {
        var list = new List<ClusterSpot>();
        foreach (var line in (csv ?? "").Split('\n'))
        {
            var f = line.Trim().Split('^');
            if (f.Length < 5 || f[2].Trim().Length == 0) continue;
            if (!double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var khz)) continue;
            if (!DateTime.TryParseExact(f[4].Trim(), "HHmm yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)) continue;
            list.Add(new ClusterSpot(f[2].Trim().ToUpperInvariant(), f[0].Trim(), khz, utc));
        }
        return list;
    }

    /// <summary>The newest spot of the call near <paramref name="rfHz"/> within <see cref="MaxAge"/>, or null.</summary>
    public static ClusterSpot? Find(List<ClusterSpot> list, string call, double rfHz, DateTime now)
    {
        ClusterSpot? best = null;
        foreach (var s in list)
            if (string.Equals(s.Call, call, StringComparison.OrdinalIgnoreCase) && Math.Abs(s.KHz * 1000 - rfHz) <= MaxOffsetKHz * 1000
                && now - s.Utc <= MaxAge && s.Utc <= now.AddMinutes(5) && (best == null || s.Utc > best.Value.Utc))
                best = s;
        return best;
    }
}
