/*
 * Keeps a per-call QSO count from the logbook for the spot code. Set rebuilds the whole index and
 * Add raises one call's count; both build a fresh Index and swap it in under Gate. Readers such as
 * Count take the volatile _idx once without locking, so they see one complete snapshot. Count
 * tries the exact call, then the result of ScpDatabase.BaseCall, then the summed counts of slash
 * calls filed under that base; Contains and NotFoundText build on it.
 */
using System;
using System.Collections.Generic;
using DaldeLia.Core.Display;

namespace DaldeLia.Core.Spots;

/// <summary>Rufzeichen aus dem eigenen Logbuch, mit Anzahl der QSOs je Rufzeichen.</summary>
public static class LogbookCalls
{
    /// <summary>Den Index aus allen QSO-Rufzeichen neu aufbauen; kürzer als drei Zeichen zählt nicht.</summary>
    public static void Set(IEnumerable<string> qsoCalls)
    {
        var ex = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var raw in qsoCalls)
        {
            var c = (raw ?? "").Trim().ToUpperInvariant();
            if (c.Length < 3)
            {
                continue;
            }
            // Duplicates add up: " dl1ab", "DL1AB" and "DL1AB" give DL1AB = 3.
            ex[c] = ex.GetValueOrDefault(c) + 1;
        }
        lock (Gate)
        {
            _idx = FromExact(ex);
        }
    }

    /// <summary>Ein neues QSO: das Rufzeichen wandert sofort in den Index.</summary>
    public static void Add(string call)
    {
        var c = (call ?? "").Trim().ToUpperInvariant();
        if (c.Length < 3)
        {
            return;
        }
        lock (Gate)
        {
            // The current Exact map is copied rather than changed, because Count may be reading it
            // on another thread at the same moment.
            var ex = new Dictionary<string, int>(_idx.Exact, StringComparer.Ordinal);
            ex[c] = ex.GetValueOrDefault(c) + 1;
            _idx = FromExact(ex);
        }
    }

    public static int Size => _idx.Exact.Count;

    public static int Count(string call)
    {
        if (string.IsNullOrWhiteSpace(call))
        {
            return 0;
        }
        var c = call.Trim().ToUpperInvariant();
        // _idx is read once, so every lookup below uses the same snapshot even if Add swaps the
        // index meanwhile.
        var idx = _idx;
        if (idx.Exact.TryGetValue(c, out var n))
        {
            return n;
        }
        var b = ScpDatabase.BaseCall(c);
        if (b != c && idx.Exact.TryGetValue(b, out n))
        {
            return n;
        }
        // A call without / and without QSOs of its own still counts through its slash variants; a
        // call with / never falls back here.
        return idx.Exact.Count > 0 && !c.Contains('/') ? idx.PortableByBase.GetValueOrDefault(c) : 0;
    }

    public static bool Contains(string call) => Count(call) > 0;

    public static string NotFoundText(string call)
    {
        var n = Count(call);
        return n > 0
            ? $"QRZ/HamQTH does not know {call.Trim().ToUpperInvariant()} – {n} {(n == 1 ? "QSO" : "QSOs")} in the logbook"
            : null;
    }

    /// <summary>Index aufbauen; Rufzeichen mit / zählen zusätzlich unter ihrem Stammcall.</summary>
    private static Index FromExact(Dictionary<string, int> exact)
    {
        // Each call with / adds its count under its base: DL1AB/P with 2 and DL1AB/M with 1 give 3
        // if BaseCall maps both to the same base.
        var portable = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (c, n) in exact)
        {
            if (c.Contains('/'))
            {
                var b = ScpDatabase.BaseCall(c);
                portable[b] = portable.GetValueOrDefault(b) + n;
            }
        }
        return new Index(exact, portable);
    }

    private sealed class Index(Dictionary<string, int> exact, Dictionary<string, int> portable)
    {
        public readonly Dictionary<string, int> Exact = exact;
        public readonly Dictionary<string, int> PortableByBase = portable;
        public static readonly Index Empty = new(new Dictionary<string, int>(StringComparer.Ordinal), new Dictionary<string, int>(StringComparer.Ordinal));
    }

    private static volatile Index _idx = Index.Empty;
    private static readonly object Gate = new();
}
