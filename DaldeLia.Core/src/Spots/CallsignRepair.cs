/*
 * For each unreadable character in a decoded call, finds the letters and digits whose Morse code
 * lies one element away, then tries every combination and keeps the best one that parses as a
 * call. Candidates builds the options from CodeOf and Valid. Fix finds the bad positions and walks
 * the combinations in candidate order, so that order decides the winner when the dictionary knows
 * no repair.
 */
using DaldeLia.Core.Decoding;

namespace DaldeLia.Core.Spots;

/// <summary>
/// Repairs a decoded callsign that carries one or two unreadable characters in a call that
/// is otherwise clean. Each such character is replaced by the characters whose Morse code
/// differs from its own by one element: added, removed or changed.
///
/// A repair is accepted only if it parses as a call; one the dictionary knows is preferred.
/// A call with more than two unreadable characters is not attempted.
/// </summary>
public static class CallsignRepair
{
    /// <summary>
    /// Maps a code back only to an uppercase letter or digit, so a candidate is never punctuation.
    /// </summary>
    private static readonly Dictionary<string, char> Valid = MorseTable.All
        .Where(kv => kv.Value.Length == 1 &&
                     (char.IsAsciiLetterUpper(kv.Value[0]) || char.IsAsciiDigit(kv.Value[0])))
        .ToDictionary(kv => kv.Key, kv => kv.Value[0]);

    // The Morse code for each callsign character
    private static readonly Dictionary<char, string> CodeOf = MorseTable.All
        .Where(kv => kv.Value.Length == 1)
        .GroupBy(kv => kv.Value[0])
        .ToDictionary(g => g.Key, g => g.First().Key);

    /// <summary>
    /// These are the characters a call may contain; anything else counts as unreadable.
    /// </summary>
    private static bool Ok(char c) => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '/';

    /// <summary>The characters whose Morse is this code with one element more, one less, or one changed.</summary>
    public static List<char> Candidates(char bad)
    {
        var res = new List<char>();
        if (!CodeOf.TryGetValue(bad, out var code)) return res;

        void Add(string c)
        {
            // Keeps only the first occurrence, so the list follows the order in which the edits
            // are tried below.
            if (Valid.TryGetValue(c, out var ch) && !res.Contains(ch)) res.Add(ch);
        }

        // A dropped element, then a dash received as a dot
        foreach (var extra in new[] { '-', '.' })
            for (int i = 0; i <= code.Length; i++) Add(code.Insert(i, extra.ToString()));
        for (int i = 0; i < code.Length; i++)
            if (code[i] == '.') Add(code.Substring(0, i) + "-" + code[(i + 1)..]);

        // An extra element, then a dot received as a dash
        for (int i = 0; i < code.Length; i++) Add(code.Remove(i, 1));
        for (int i = 0; i < code.Length; i++)
            if (code[i] == '-') Add(code.Substring(0, i) + "." + code[(i + 1)..]);
        return res;
    }

    /// <summary>
    /// The best repair of the call, or the call itself (never null) if none parses as a
    /// call. A repair the dictionary knows wins; otherwise the first repair that parses
    /// as a call is taken.
    /// </summary>
    public static string Fix(string w, Func<string, bool>? known = null)
    {
        // Calls outside 3 to 14 characters, and text holding an angle-bracketed prosign, are
        // returned unchanged.
        if (w.Length < 3 || w.Length > 14 || w.Contains('<')) return w;

        var bad = new List<int>();
        for (int i = 0; i < w.Length; i++) if (!Ok(w[i])) bad.Add(i);
        // At least two readable characters must remain, so a three-character call with two bad
        // ones is left alone.
        if (bad.Count == 0 || bad.Count > 2 || w.Length - bad.Count < 2) return w;

        string? fallback = null;
        // With one bad character, a single placeholder lets the inner loop run once; it is never
        // written, because the second slot is set only when two characters are bad.
        var secondOptions = bad.Count > 1 ? Candidates(w[bad[1]]) : [' '];
        foreach (var first in Candidates(w[bad[0]]))
            foreach (var second in secondOptions)
            {
                var chars = w.ToCharArray();
                chars[bad[0]] = first;
                if (bad.Count > 1) chars[bad[1]] = second;
                var test = new string(chars);
                if (!CallsignParser.IsCallsign(test)) continue;
                // A repair the dictionary knows returns at once; otherwise the first repair that
                // parses, in candidate order, is remembered.
                if (known?.Invoke(test) == true) return test;
                fallback ??= test;
            }

        return fallback ?? w;   // no known repair: the first that parses, else the call itself
    }
}
