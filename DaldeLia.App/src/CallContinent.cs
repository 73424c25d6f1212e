/*
 * Maps a callsign to a two-letter continent code. Cty.Lookup supplies the entity, and its own
 * continent field is used whenever it is non-empty. Only an empty field falls back to From's
 * coarse latitude/longitude guess.
 */
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>Kontinent eines Rufzeichens aus der Länderliste, ersatzweise aus den Koordinaten.</summary>
static class CallContinent
{
    public static string? Of(string call)
    {
        if (string.IsNullOrWhiteSpace(call)) return null;
        var entity = Cty.Lookup(call);
        if (entity is null) return null;
        return entity.Cont.Length > 0 ? entity.Cont : From(entity.Lat, entity.Lon);
    }

    /// <summary>Grobe Kontinent-Zuordnung nach Breite/Länge.</summary>
    internal static string From(double lat, double lon)
    {
        if (lat >= 5 && lon >= -170 && lon <= -50) return "NA";
        if (lat < 5 && lat >= -60 && lon >= -95 && lon <= -30) return "SA";
        if (lat >= 35 && lon >= -25 && lon <= 42) return "EU";
        if (lat < 35 && lat >= -37 && lon >= -20 && lon <= 55) return "AF";
        // The order of the tests matters. For example, lat 20, lon -160 already matched NA above,
        // even though lon ≤ -130 would put it here.
        if (lon >= 110 || lon <= -130) return "OC";
        if (lon >= 40) return "AS";
        return lat >= 35 ? "EU" : "AS";
    }
}
