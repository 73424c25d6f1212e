using System.Globalization;

namespace DaldeLia.Core.Spots;

/// <summary>One DXCC/WAE entity of cty.dat, with a prefix's own zone/place overrides applied.
/// Lat is north-positive, Lon east-positive (cty.dat writes west-positive).</summary>
public sealed record CtyEntity(string Name, int CqZone, int ItuZone, string Cont, double Lat, double Lon, double Tz, string Prefix);

/// <summary>
/// Country file: callsign → entity from cty.dat (longest prefix, "=CALL" exact calls), the DXCC
/// numbers from cty.csv beside it. The program's copy (folder cty next to it) is read until
/// <see cref="DownloadDir"/> names a folder holding a cty.dat.
/// </summary>
public static class Cty
{
    private sealed class Table
    {
        public readonly Dictionary<string, CtyEntity> Prefixes = new(StringComparer.Ordinal);
        public readonly Dictionary<string, CtyEntity> Calls = new(StringComparer.Ordinal);
        public readonly Dictionary<string, int> DxccOfPrefix = new(StringComparer.Ordinal);
        public readonly SortedDictionary<int, string> Names = new();
        public int MaxLen;
    }

    private static readonly object Lock = new();
    private static Table? _table;

    /// <summary>Folder of a downloaded cty.dat (used once it holds one); null for the program's copy.</summary>
    public static string? DownloadDir { get; set; }

    /// <summary>Reads the file again at the next lookup.</summary>
    public static void Reload() { lock (Lock) _table = null; }

    public static CtyEntity? Lookup(string call)
    {
        var t = Get();
        var c = (call ?? "").Trim().ToUpperInvariant();
        if (c.Length == 0) return null;
        if (t.Calls.TryGetValue(c, out var exact)) return exact;
        var p = PrefixPart(c);
        if (t.Calls.TryGetValue(p, out exact)) return exact;
        for (int n = Math.Min(p.Length, t.MaxLen); n > 0; n--)
            if (t.Prefixes.TryGetValue(p[..n], out var e)) return e;
        return null;
    }

    /// <summary>DXCC number and entity name; null when the call or its number is unknown.</summary>
    public static (int Number, string Name)? Dxcc(string call)
    {
        var e = Lookup(call);
        if (e == null || !Get().DxccOfPrefix.TryGetValue(e.Prefix, out var n)) return null;
        return (n, e.Name);
    }

    public static string? DxccName(int number) => Get().Names.TryGetValue(number, out var n) ? n : null;

    /// <summary>All entities with a DXCC number, by number.</summary>
    public static IReadOnlyList<(int Number, string Name)> DxccEntities() =>
        Get().Names.Select(kv => (kv.Key, kv.Value)).ToList();

    public static int? CqZone(string call) => Lookup(call)?.CqZone;

    /// <summary>Centre of a Maidenhead square (4, 6 or 8 characters); null when it is none.</summary>
    public static (double Lat, double Lon)? LocatorToLatLon(string loc)
    {
        var s = (loc ?? "").Trim().ToUpperInvariant();
        if (s.Length is not (4 or 6 or 8)) return null;
        if (s[0] is < 'A' or > 'R' || s[1] is < 'A' or > 'R' || !char.IsDigit(s[2]) || !char.IsDigit(s[3])) return null;
        double lon = (s[0] - 'A') * 20 + (s[2] - '0') * 2 - 180, lat = (s[1] - 'A') * 10 + (s[3] - '0') - 90;
        double w = 2, h = 1;
        if (s.Length >= 6)
        {
            if (s[4] is < 'A' or > 'X' || s[5] is < 'A' or > 'X') return null;
            w /= 24; h /= 24;
            lon += (s[4] - 'A') * w; lat += (s[5] - 'A') * h;
        }
        if (s.Length == 8)
        {
            if (!char.IsDigit(s[6]) || !char.IsDigit(s[7])) return null;
            w /= 10; h /= 10;
            lon += (s[6] - '0') * w; lat += (s[7] - '0') * h;
        }
        return (lat + h / 2, lon + w / 2);
    }

    /// <summary>Great-circle distance in km.</summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        const double R = 6371.0, D = Math.PI / 180;
        double dLat = (lat2 - lat1) * D, dLon = (lon2 - lon1) * D;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * D) * Math.Cos(lat2 * D) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * R * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>Distance from a locator to the call's entity; null when either is unknown.</summary>
    public static double? DistanceKm(string locator, string call)
    {
        if (LocatorToLatLon(locator) is not (double la, double lo) || Lookup(call) is not { } e) return null;
        return DistanceKm(la, lo, e.Lat, e.Lon);
    }

    private static readonly string[] Suffixes = { "P", "M", "MM", "AM", "QRP", "A", "B", "LH", "J" };

    /// <summary>The part of a call that names its entity: "DL/K1ABC" → "DL", "K1ABC/VP9" → "VP9",
    /// "K1ABC/P" → "K1ABC".</summary>
    private static string PrefixPart(string c)
    {
        if (c.IndexOf('/') < 0) return c;
        var parts = c.Split('/').Where(p => p.Length > 0 && !Suffixes.Contains(p) && !(p.Length == 1 && char.IsDigit(p[0]))).ToList();
        if (parts.Count == 0) return c.Replace("/", "");
        if (parts.Count == 1) return parts[0];
        // The shorter part is the prefix; equal lengths take the first.
        return parts[1].Length < parts[0].Length ? parts[1] : parts[0];
    }

    private static Table Get()
    {
        var t = _table;
        if (t != null) return t;
        lock (Lock) return _table ??= Load();
    }

    private static Table Load()
    {
        var dir = DownloadDir != null && File.Exists(Path.Combine(DownloadDir, "cty.dat"))
            ? DownloadDir : Path.Combine(AppContext.BaseDirectory, "cty");
        var t = new Table();
        try
        {
            var csv = Path.Combine(dir, "cty.csv");
            if (File.Exists(csv))
                foreach (var line in File.ReadLines(csv))
                {
                    var f = line.Split(',');
                    if (f.Length > 2 && int.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                        t.DxccOfPrefix[f[0].TrimStart('*')] = n;
                }
            var dat = Path.Combine(dir, "cty.dat");
            if (File.Exists(dat)) Parse(File.ReadAllText(dat), t);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diagnostics.ZbLog.Ignored("Cty.Load", ex); }
        return t;
    }

    /// <summary>cty.dat: a header "Name: CQ: ITU: Cont: Lat: Lon: TZ: Prefix:" then prefixes,
    /// comma-separated up to ';'. A prefix may carry (cq) [itu] &lt;lat/lon&gt; {cont} ~tz~;
    /// "=CALL" is an exact call.</summary>
    private static void Parse(string text, Table t)
    {
        int pos = 0;
        while (pos < text.Length)
        {
            var h = new string[8];
            int i = 0;
            for (; i < 8; i++)
            {
                int colon = text.IndexOf(':', pos);
                if (colon < 0) return;
                h[i] = text[pos..colon].Trim();
                pos = colon + 1;
            }
            int semi = text.IndexOf(';', pos);
            if (semi < 0) return;
            var body = text[pos..semi];
            pos = semi + 1;
            var ci = CultureInfo.InvariantCulture;
            if (!int.TryParse(h[1], NumberStyles.Integer, ci, out var cq) || !int.TryParse(h[2], NumberStyles.Integer, ci, out var itu)
                || !double.TryParse(h[4], NumberStyles.Float, ci, out var lat) || !double.TryParse(h[5], NumberStyles.Float, ci, out var lonW)
                || !double.TryParse(h[6], NumberStyles.Float, ci, out var tz)) continue;
            var e = new CtyEntity(h[0], cq, itu, h[3], lat, -lonW, tz, h[7].TrimStart('*'));
            if (t.DxccOfPrefix.TryGetValue(e.Prefix, out var num) && !h[7].StartsWith("*")) t.Names[num] = e.Name;
            foreach (var raw in body.Split(','))
            {
                var p = raw.Trim();
                if (p.Length == 0) continue;
                var (key, ent) = Override(p, e);
                if (key.StartsWith("=")) t.Calls[key[1..]] = ent;
                else { t.Prefixes[key] = ent; t.MaxLen = Math.Max(t.MaxLen, key.Length); }
            }
        }
    }

    private static (string Key, CtyEntity Entity) Override(string p, CtyEntity e)
    {
        int cut = p.IndexOfAny(new[] { '(', '[', '<', '{', '~' });
        if (cut < 0) return (p, e);
        var key = p[..cut];
        var ci = CultureInfo.InvariantCulture;
        string? Between(char a, char b)
        {
            int s = p.IndexOf(a, cut), f = s < 0 ? -1 : p.IndexOf(b, s + 1);
            return f < 0 ? null : p[(s + 1)..f];
        }
        if (Between('(', ')') is { } cq && int.TryParse(cq, NumberStyles.Integer, ci, out var cqz)) e = e with { CqZone = cqz };
        if (Between('[', ']') is { } itu && int.TryParse(itu, NumberStyles.Integer, ci, out var ituz)) e = e with { ItuZone = ituz };
        if (Between('<', '>') is { } ll && ll.Split('/') is [var la, var lo]
            && double.TryParse(la, NumberStyles.Float, ci, out var lat) && double.TryParse(lo, NumberStyles.Float, ci, out var lonW))
            e = e with { Lat = lat, Lon = -lonW };
        if (Between('{', '}') is { } cont) e = e with { Cont = cont };
        if (Between('~', '~') is { } tzs && double.TryParse(tzs, NumberStyles.Float, ci, out var tz)) e = e with { Tz = tz };
        return (key, e);
    }
}
