using System;
using System.Collections.Generic;
using DaldeLia.Core.Display;

namespace DaldeLia.Core.Spots;

/// <summary>
/// Dieselben Listen, die der Skimmer selbst zum Filtern benutzt – nicht noch einmal zusammengebaut.
/// </summary>
public static class KnownCalls
{
    public const string LabelLog = "Logbook";
    public const string LabelLotw = "LoTW";

    private static ScpDatabase _variantDb;

    /// <summary>die LoTW-Liste der App liegt NUR in der App – hinein verdrahtet</summary>
    public static Func<string, bool> Lotw { get; set; } = null;

    /// <summary>Wer das Rufzeichen schon kennt, in Verdrahtungsreihenfolge; sonst null = fremd.</summary>
    public static string Source(string call)
    {
        if (string.IsNullOrWhiteSpace(call))
        {
            return null;
        }

        var c = call.Trim().ToUpperInvariant();
        // Lists are checked in a fixed order: the ScpDatabase source, then the logbook, then LoTW.
        // The first hit's label is returned.
        var cty = ScpDatabase.SureSource(c, ScpDatabase.Current);
        if (cty != null)
        {
            return cty;
        }
        if (LogbookCalls.Contains(c))
        {
            return LabelLog;
        }

        try
        {
            // Lotw is optional. A null delegate or a thrown exception makes the call unknown here,
            // and the exception is only logged.
            if (Lotw?.Invoke(c) == true)
            {
                return LabelLotw;
            }
        }
        catch (Exception ex)
        {
            Diagnostics.ZbLog.Ignored("KnownCalls.Lotw", ex);
        }
        return null;
    }

    public static bool Known(string call) => Source(call) != null;

    /// <summary>Gehört das DXCC-Gebiet des Rufzeichens zu den 100 meistgesuchten?</summary>
    public static bool Rare(string call)
    {
        var d = Cty.Dxcc(call);
        return d != null && MostWanted100.Contains(d.Value.Item1);
    }

    /// <summary>Ein Rufzeichen der Masterliste, das sich nur um ein Zeichen unterscheidet (ersetzt, überzählig oder fehlend) – sonst null.</summary>
    public static string MasterVariant(string call)
    {
        var db = ScpDatabase.Current;
        if (db == null || string.IsNullOrWhiteSpace(call))
        {
            return null;
        }
        var c = call.Trim().ToUpperInvariant();
        // No variant is searched for slash calls, calls under four characters, or calls already in
        // the master list.
        if (c.Contains('/') || c.Length < 4 || db.InMaster(c))
        {
            return null;
        }
        lock (_variant)
        {
            // eine andere Datenbank = ein anderer Bestand – die gemerkten Antworten gelten nicht mehr
            if (!ReferenceEquals(db, _variantDb))
            {
                // Cached answers belong to one database instance, so a replaced Current empties
                // the cache.
                _variant.Clear();
                _variantDb = db;
            }
            if (_variant.TryGetValue(c, out var cached))
            {
                return cached;
            }
        }

        // Search order: at each position, first substitution and then deletion; insertions come
        // only if nothing was found. The first hit in alphabet order wins.
        string have = null;
        var cs = new System.Text.StringBuilder(c.Length + 1);
        const string alpha = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        // A substitution costs up to 35 master lookups per position. An insertion costs 36 per
        // gap, and there are Length + 1 gaps.
        for (var i = 0; i < c.Length && have == null; i++)
        {
            foreach (var a in alpha)
            {
                if (a == c[i])
                {
                    continue;
                }
                cs.Clear().Append(c, 0, i).Append(a).Append(c, i + 1, c.Length - i - 1);
                if (db.InMaster(cs.ToString()))
                {
                    have = cs.ToString();
                    break;
                }
            }
            if (have != null)
            {
                break;
            }
            // ein überzähliges Zeichen weg lassen – „MA5TERB“ ist kein Call mehr, sondern Call + Zusatz
            cs.Clear().Append(c, 0, i).Append(c, i + 1, c.Length - i - 1);
            // A deletion must still leave at least four characters, the same minimum as the input.
            if (cs.Length >= 4 && db.InMaster(cs.ToString()))
            {
                have = cs.ToString();
            }
        }
        // und ein fehlendes Zeichen einsetzen – „MA5TR“ wird zu „MA5TER“
        for (var i = 0; i <= c.Length && have == null; i++)
        {
            foreach (var a in alpha)
            {
                cs.Clear().Append(c, 0, i).Append(a).Append(c, i, c.Length - i);
                if (db.InMaster(cs.ToString()))
                {
                    have = cs.ToString();
                    break;
                }
            }
        }
        lock (_variant)
        {
            // The cache is emptied entirely at 2000 entries. Null results are stored too, so a
            // miss is not searched again.
            if (_variant.Count >= 2000)
            {
                _variant.Clear();
            }
            _variant[c] = have;
        }
        return have;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. Unknown calls always need two reads. Known calls need them
    /// only if they are rare and neither marked in CallList nor in the logbook.
    /// </summary>
    public static bool NeedsTwoReads(string call) =>
        !Known(call)
        || Rare(call) && !CallList.IsMarked(call) && !LogbookCalls.Contains(call);

    private static readonly Dictionary<string, string> _variant = new(StringComparer.Ordinal);

    /// <summary>Kennzahlen der 100 meistgesuchten DXCC-Gebiete.</summary>
    public static readonly HashSet<int> MostWanted100 = new HashSet<int>
    {
    344, 123, 138, 217, 131, 199, 506, 17, 505, 174, 280, 253, 153, 384, 240,
    16, 133, 276, 512, 204, 111, 235, 20, 171, 161, 182, 124, 10, 201, 177,
    37, 273, 297, 180, 309, 270, 303, 195, 41, 247, 238, 99, 33, 43, 197, 24,
    51, 118, 490, 507, 515, 36, 513, 274, 232, 489, 105, 147, 4, 187, 492, 246,
    252, 241, 125, 11, 509, 142, 295, 172, 436, 205, 382, 61, 35, 521, 117,
    191, 211, 107, 466, 53, 306, 3, 428, 510, 508, 9, 152, 31, 38, 160, 414,
    460, 185, 173, 163, 458, 34, 169,
    };
}
