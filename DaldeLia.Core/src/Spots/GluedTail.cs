using DaldeLia.Core.Decoding;

namespace DaldeLia.Core.Spots;

/// <summary>
/// An end-of-turn word sent without a gap after the call ("DL1ABCKN" = DL1ABC + KN). The tail
/// may also belong to the call (DL1ABK), so <see cref="Classify"/> tells a certain strip from an
/// ambiguous one; a tail sent on its own after the word vouches that the word is whole.
/// </summary>
public static class GluedTail
{
    /// <summary>Longest first, so "KN" is taken before "K".</summary>
    private static readonly string[] Tails = { "<KN>", "KN", "BK", "K" };

    public static bool Rule { get; set; } = true;

    /// <summary>The word is a tail sent on its own.</summary>
    public static bool IsSeparateTail(string w) => Array.IndexOf(Tails, w) >= 0;

    /// <summary>The word without its glued tail, or null when it has none. At least four
    /// characters must stay ("OH4W" is a call, not OH4+W); with <paramref name="needCall"/> the
    /// rest must read as a call.</summary>
    public static string? Candidate(string w, bool needCall)
    {
        if (string.IsNullOrEmpty(w) || w.Contains('/')) return null;
        foreach (var t in Tails)
        {
            if (w.Length - t.Length < 4 || !w.EndsWith(t, StringComparison.Ordinal)) continue;
            var b = w[..^t.Length];
            if (!needCall || WordSegmenter.IsCall(b)) return b;
        }
        return null;
    }

    /// <summary>StripOnly when only the stripped form can be the call (the word is no call, or
    /// the list knows only the base); Both when either could be; None when there is no tail or
    /// the list knows only the whole word.</summary>
    public static (GlueKind, string) Classify(string w, ScpDatabase? scp)
    {
        var b = Candidate(w, true);
        if (b == null) return (GlueKind.None, w);
        if (scp != null)
        {
            bool kw = scp.Contains(w), kb = scp.Contains(b);
            if (kb && !kw) return (GlueKind.StripOnly, b);
            if (kw && !kb) return (GlueKind.None, w);
        }
        return WordSegmenter.IsCall(w) ? (GlueKind.Both, b) : (GlueKind.StripOnly, b);
    }
}
