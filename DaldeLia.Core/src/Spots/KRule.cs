#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaldeLia.Core.Decoding;

namespace DaldeLia.Core.Spots;

/// <summary>
/// K oder KN am Wortende: gehört es zum Rufzeichen oder ist es das Betriebszeichen dahinter?
/// Entschieden wird über die bekannten Listen, die Lesewiederholungen beider Formen und im
/// Zweifel über eine begrenzte Online-Abfrage bei QRZ/HamQTH.
/// </summary>
public static class KRule
{
    private static readonly string[] Tails = new[] { "KN", "K" };
    private static readonly object Gate = new();
    private static readonly Dictionary<string, bool?> _cache = new(StringComparer.Ordinal);
    private static readonly Queue<string> _order = new();
    private static readonly Queue<DateTime> _asked = new();
    private static bool _busy;

    public static bool Enabled { get; set; } = true;

    /// <summary>Kürzeres Call, wenn das Wort ein echtes Call mit K/KN am Rand ist – sonst null.</summary>
    public static string ShortOf(string w)
    {
        if (string.IsNullOrEmpty(w) || w.Contains('/'))
        {
            return null; // ein Call mit /: das K am Rand gehört zum Zusatz
        }

        foreach (var tail in Tails)
        {
            // The part left after removing the tail must be at least four characters long.
            if (w.Length - tail.Length < 4 || !w.EndsWith(tail, StringComparison.Ordinal))
            {
                continue; // "OH4W" ist ein echtes Call, nicht OH4+W
            }

            var s = w[..^tail.Length];
            if (!WordSegmenter.IsCall(s))
            {
                continue; // der Rest ist kein Call
            }
            return s;
        }

        return null;
    }

    /// <summary>
    /// Read statistics for one word seen with and without its K/KN tail.
    /// </summary>
    public sealed class Pair
    {
        public string Long = "";
        public string Short = "";
        public string Why = "";

        public int LongReads, ShortReads;
        public string LastForm;
        public int Run;                     // gleiche Form unmittelbar nacheinander
        public string Double;               // zweimal hintereinander gelesen: dort steht ein Call
        public string Decided;

        public Pair Clone() => (Pair)MemberwiseClone();

        /// <summary>einen Lesedurchgang dieser Form verbuchen – Wiederholung unmittelbar zählt voll</summary>
        public void Read(bool isLong)
        {
            var f = isLong ? Long : Short;
            if (isLong) LongReads++; else ShortReads++;
            // Run counts consecutive reads of the same form. Double keeps the last form read twice
            // in a row and is not cleared when the form changes. For example, Long, Long, Short
            // leaves Double = Long with Run = 1.
            Run = LastForm == f ? Run + 1 : 1;
            LastForm = f;
            if (Run >= 2) Double = f;
        }
    }

    /// <summary>Zwischen Lang- und Kurzform entscheiden; why nennt den Grund.</summary>
    public static string Decide(Pair p, out string why)
    {
        // Rule order: a form known to the lists alone wins. Two long reads override a list that
        // knows only the short form. If both are known, a doubled read decides. Only then is the
        // online lookup asked, and the fallback is the long form.
        var lng = KnownCalls.Source(p.Long);
        var sht = KnownCalls.Source(p.Short);
        if (lng != null && sht == null)
        {
            why = $"only {p.Long} known ({lng})";
            return p.Long;
        }
        if (lng == null && sht != null)
        {
            if (p.LongReads >= 2)
            {
                why = $"only {p.Short} known ({sht}), but {p.Long} read {p.LongReads}×";
                return p.Long;
            }
            why = $"only {p.Short} known ({sht})";
            return p.Short;
        }
        if (lng != null)
        {
            if (p.Double != null)
            {
                why = $"both known ({lng}/{sht}), {p.Double} twice in a row";
                return p.Double;
            }
            why = $"both known ({lng}/{sht}), no form twice in a row yet – long form";
            return p.Long;
        }
        // The first ask always returns null because the answer arrives later through the cache and
        // Corrected. Until then the long form is chosen.
        var o = Online(p.Long, p.Short);
        if (o != null)
        {
            why = o.Value
                ? $"no list knows {p.Long}/{p.Short}; QRZ/HamQTH knows {p.Long}"
                : $"no list knows {p.Long}/{p.Short}; QRZ/HamQTH knows only {p.Short}";
            return o.Value ? p.Long : p.Short;
        }
        why = $"no list knows {p.Long}/{p.Short} – when in doubt, long form";
        return p.Long;
    }

    /// <summary>Meldet eine Online-Entscheidung: Langform, Kurzform, gewählte Form.</summary>
    public static event Action<string, string, string> Corrected;
    public static int Queries { get; private set; }

    private static bool? Online(string lng, string sht)
    {
        lock (Gate)
        {
            // A cached null means neither form is known online. It returns null without asking
            // again.
            if (_cache.TryGetValue(lng, out var hit))
            {
                return hit;
            }

            // At most one lookup runs at a time. Without a Lookup delegate, nothing is asked.
            if (Lookup == null || _busy)
            {
                return null;
            }

            var now = DateTime.UtcNow;
            // This is a sliding one-hour window. The slot is taken before the query runs, so
            // failed queries count against MaxPerHour too.
            while (_asked.Count > 0 && (now - _asked.Peek()).TotalHours >= 1)
            {
                _asked.Dequeue();
            }

            if (_asked.Count >= MaxPerHour)
            {
                return null;
            }

            _asked.Enqueue(now);
            _busy = true;
        }

        // Fire and forget: AskAsync catches its own exceptions and always clears _busy.
        _ = AskAsync(lng, sht);
        return null;
    }

    private static async Task AskAsync(string lng, string sht)
    {
        bool? res = null;
        var ok = false;
        try
        {
            var l = Lookup;
            if (l != null)
            {
                Queries++;
                var isLong = await l(lng, CancellationToken.None).ConfigureAwait(false);
                // The short form is asked only when the long form is not confirmed. Each request
                // counts in Queries, so one decision can cost two.
                var isShort = isLong == true ? null : await Next(l, sht).ConfigureAwait(false);

                if (isLong == true)
                {
                    res = true; // Langform ist online
                    ok = true;
                }
                else if (isLong == false && isShort == true)
                {
                    res = false; // nur die Kurzform ist online
                    ok = true;
                }
                else if (isLong == false && isShort == false)
                {
                    res = null; // keine der beiden Formen ist online
                    ok = true;
                }
            }
        }
        catch (Exception ex) // QRZ/HamQTH-Ausfall ist kein Grund, den Dienst zu stoppen.
        {
            Diagnostics.ZbLog.Ignored("KRule.Lookup", ex);
        }

        lock (Gate)
        {
            // _busy is cleared even on failure. An incomplete answer (a null from the service) is
            // not cached, so it can be asked again later.
            _busy = false;
            if (!ok)
            {
                return;
            }

            // Eviction follows insertion order, not last use.
            if (_cache.Count >= CacheMax && _order.Count > 0)
            {
                _cache.Remove(_order.Dequeue());
            }

            _cache[lng] = res;
            _order.Enqueue(lng);
        }

        // The short form is reported only when res is false. True or null (neither known) report
        // the long form.
        var short1 = res == false ? sht : lng;
        Diagnostics.ZbLog.Info("K-Norm", $"{lng}/{sht}: QRZ/HamQTH → {short1}");
        try
        {
            // Handlers run on the lookup's continuation thread, not the caller's context. Their
            // exceptions are only logged.
            Corrected?.Invoke(lng, sht, short1);
        }
        catch (Exception ex)
        {
            Diagnostics.ZbLog.Ignored("KRule.Corrected", ex);
        }
    }

    private static async Task<bool?> Next(Func<string, CancellationToken, Task<bool?>> lk, string sht)
    {
        Queries++;
        return await lk(sht, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Hat die Online-Abfrage das Call bestätigt – direkt oder als Kurzform eines Calls mit K/KN?</summary>
    public static bool ConfirmedOnline(string call)
    {
        lock (Gate)
        {
            // A call counts as confirmed if it was found online itself, or if it is the short form
            // of call + K/KN and only that short form was known.
            if (_cache.TryGetValue(call, out var hit) && hit == true)
            {
                return true;
            }

            foreach (var tail in Tails)
            {
                if (_cache.TryGetValue(call + tail, out var s) && s == false)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Gemerkte Antworten, Stundenlimit und Abfragezähler zurücksetzen.</summary>
    public static void ResetCache()
    {
        lock (Gate)
        {
            _cache.Clear();
            _order.Clear();
            _asked.Clear();
            // Clearing _busy allows a new query even while one is still running.
            _busy = false;
            Queries = 0;
        }
    }

    public static void SetCached(string lng, bool? longForm)
    {
        lock (Gate)
        {
            if (_cache.Count >= CacheMax && _order.Count > 0)
            {
                _cache.Remove(_order.Dequeue());
            }

            // Null stands for "neither form known" and blocks further online asks for lng.
            _cache[lng] = longForm;
            _order.Enqueue(lng);
        }
    }

    /// <summary>höchstens so viele Antworten werden gemerkt; die älteste fällt zuerst heraus</summary>
    public const int CacheMax = 500;

    /// <summary>höchstens so viele Online-Abfragen pro Stunde</summary>
    public const int MaxPerHour = 60;

    public static int CacheCount { get { lock (Gate) return _cache.Count; } }
    public static bool Busy { get { lock (Gate) return _busy; } }

    /// <summary>Online-Abfrage: kennt QRZ/HamQTH das Call? null = keine Antwort.</summary>
    public static Func<string, CancellationToken, Task<bool?>> Lookup { get; set; }

    public const double NearHz = 2000;
}
