/*
 * Judges whether a fresh decode should replace an earlier one, and whether two calls could be the
 * same station heard through Morse errors. Retracts and Rank work on whole calls and use the
 * parser and the SCP database to rank them. IsMorseVariant and IsFragmentOf first reduce both
 * calls to their longest slash part. They then split each call with Parts into letter prefix,
 * digits and suffix, and turn characters into dot-dash strings through Codes and Elements. Sub is
 * the shared scorer: received elements may drop out or weaken from dash to dit, but never appear
 * from nowhere.
 */
using System.Text.RegularExpressions;
using DaldeLia.Core.Decoding;

namespace DaldeLia.Core.Spots;

/// <summary>
/// Decides whether a newly decoded call corrects an earlier sighting, and compares
/// callsigns by their Morse elements to tell a degraded or cut-off decode from a
/// different station.
/// </summary>
public static class CallCorrection
{
    /// <summary>
    /// Reverses MorseTable.All so that each single-character text maps to its code; when several
    /// codes decode to the same character, the first one listed wins.
    /// </summary>
    private static readonly Dictionary<char, string> Codes = MorseTable.All
        .Where(kv => kv.Value.Length == 1)
        .GroupBy(kv => kv.Value[0])
        .ToDictionary(g => g.Key, g => g.First().Key);

    /// <summary>The Morse error sign.</summary>
    public static bool IsErrorSign(string w) => w is "<HH>" or "HH";

    /// <summary>
    /// Whether a newly decoded call retracts the previous sighting of a spot.
    /// An error sign always retracts; without <paramref name="pauseSure"/> nothing else
    /// does. With it, a longer re-decode that starts with the previous call, or a call
    /// one edit away, retracts when it ranks higher.
    /// </summary>
    public static bool Retracts(string prev, string next, bool pauseSure = true)
    {
        if (prev.Length == 0 || IsErrorSign(prev)) return false;   // nothing to retract
        if (IsErrorSign(next)) return true;                        // definite garble chose "HH"

        if (!pauseSure) return false;
        // Identical text is not a correction, and a retraction must land on something that parses
        // as a call.
        if (prev == next || !CallsignParser.IsCallsign(next)) return false;
        // "CQ" and the like are not corrections, and a bare two-letter word (OK, de, QP) is
        // not a callsign a noise burst could have become.
        if (!CallsignParser.IsCallsign(prev) &&
            (!prev.Any(char.IsDigit) || !prev.Any(char.IsLetter))) return false;
        // A shorter decode never retracts, so a truncated repeat cannot erase a longer call.
        if (next.Length < prev.Length) return false;
        // This branch returns either way, so an extension is judged only by rank and never by edit
        // distance: if DL1A and DL1AB both parse and neither is in the database, they rank 1 and
        // 2, and the longer one retracts.
        if (next.Length > prev.Length && next.StartsWith(prev, StringComparison.Ordinal) &&
            prev.Length >= 2)
            return Rank(next) > Rank(prev);                        // overwrite: a longer re-decode of the same start

        // A single dropped, added or changed character retracts only when the new call
        // ranks higher than the old one.
        if (Math.Min(prev.Length, next.Length) >= 4 && Levenshtein1(prev, next) &&
            Rank(next) > Rank(prev)) return true;

        return false;
    }

    /// <summary>
    /// How much a call is worth.
    /// 3: the call is in the SCP database.
    /// 2: a callsign with at least two characters after its last digit.
    /// 1: a callsign with a shorter suffix, or without a digit.
    /// 0: not a callsign.
    /// </summary>
    public static int Rank(string w)
    {
        // Database membership is checked before parsing, so a database hit returns 3 without the
        // parser being consulted.
        if (Display.CallList.ScpFull(w, ScpDatabase.Current)) return 3;
        if (!CallsignParser.IsCallsign(w)) return 0;
        var call = ScpDatabase.BaseCall(w);
        int digit = call.LastIndexOfAny("0123456789".ToCharArray());
        // Letters are counted after the last digit: for a base call DL1AB the digit is at index 2
        // and 5 - 2 - 1 = 2, giving rank 2, while DL1A has only 1 letter and ranks 1.
        if (digit < 0 || call.Length - digit - 1 < 2) return 1;

        return 2;
    }

    /// <summary>
    /// Concatenates the codes with no separator, so character boundaries are lost and the suffix is
    /// compared as one element string; characters without a code are skipped silently.
    /// </summary>
    internal static string Elements(string call)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in call) if (Codes.TryGetValue(ch, out var e)) sb.Append(e);
        return sb.ToString();
    }

    /// <summary>
    /// Whether one of two received callsigns could be a Morse-degraded decode of the
    /// other: the same letter prefix, digits of the same count that each lost at most
    /// two elements, and a suffix whose elements fit into the other's.
    /// </summary>
    public static bool IsMorseVariant(string a, string b)
    {
        if (a == b) return false;
        // Derived is one-way, because one side must fit into the other, so both directions are
        // tried on the longest slash parts.
        return Derived(BaseCall(a), BaseCall(b)) || Derived(BaseCall(b), BaseCall(a));
    }

    /// <summary>
    /// Whether the received text <paramref name="w"/> could be a truncation of the
    /// callsign <paramref name="c"/>: an exact prefix of it, or the same letter prefix
    /// and digits followed by a shorter suffix whose Morse elements all fit into the
    /// expected suffix.
    /// </summary>
    public static bool IsFragmentOf(string w, string c)
    {
        w = BaseCall(w);
        c = BaseCall(c);
        // A fragment must be strictly shorter and at least three characters long, so an empty or
        // two-letter scrap never matches.
        if (w.Length >= c.Length || w.Length < 3) return false;
        // exact prefix: the defining property of a truncation, decided on the characters
        // themselves and therefore indifferent to how they are encoded
        if (c.StartsWith(w, StringComparison.Ordinal)) return true;

        // otherwise prefix and digits must match exactly, and the heard suffix must be a
        // shorter one whose elements all appear, in order, in the expected suffix
        var m = Parts.Match(w);
        var e = Parts.Match(c);
        // A call with no letters before its first digit, such as 3DA0X (prefix empty, digits 3,
        // suffix DA0X), is never matched past the exact-prefix test.
        if (!m.Success || !e.Success || m.Groups[1].Value.Length == 0) return false;
        if (m.Groups[1].Value != e.Groups[1].Value || m.Groups[2].Value != e.Groups[2].Value)
            return false;

        var heard = m.Groups[3].Value;
        var expected = e.Groups[3].Value;
        if (heard.Length == 0 || heard.Length >= expected.Length) return false;
        // Sub's cost can never exceed t's length, so passing t.Length as the bound means the only
        // test is that every heard element fits, in order.
        var g = Elements(heard);
        var t = Elements(expected);
        return Sub(g, t, t.Length);   // every received element is an expected one
    }

    /// <summary>
    /// Tests whether g could be a degraded reading of t. Letter prefixes must be equal and
    /// nonempty, and digit groups equally long. Each differing digit must be within two lost or
    /// weakened elements of the expected digit, and g's suffix elements must fit into t's.
    /// </summary>
    private static bool Derived(string g, string t)
    {
        var gm = Parts.Match(g);
        var tm = Parts.Match(t);
        if (!gm.Success || !tm.Success || g == t) return false;
        if (gm.Groups[1].Value != tm.Groups[1].Value || gm.Groups[1].Value.Length == 0)
            return false;
        var sg = gm.Groups[2].Value;
        var st = tm.Groups[2].Value;
        if (sg.Length != st.Length) return false;
        for (int i = 0; i < sg.Length; i++)
            if (sg[i] != st[i] && !Sub(Elements(sg[i].ToString()), Elements(st[i].ToString()), 2))
                return false;
        var eg = Elements(gm.Groups[3].Value);
        var et = Elements(tm.Groups[3].Value);
        if (eg.Length == 0 || et.Length == 0) return false;
        // Sub's cost equals t's length minus the exactly matched elements, so this bound demands
        // at least max(2, ceil(len/4)) exact matches: 8 expected elements need 2, 12 need 3, and a
        // one-element suffix always fails.
        return Sub(eg, et, et.Length - Math.Max(2, (int)Math.Ceiling(0.25 * et.Length)));
    }

    /// <summary>
    /// Element-string distance in which a lost element costs 1 and a dit received
    /// for a dash costs 1; an element that is not expected is never allowed.
    /// </summary>
    private static bool Sub(string g, string t, int maxLoss)
    {
        // Each received element consumes one expected element, so a longer received string can
        // never fit.
        if (g.Length > t.Length) return false;
        var dp = new int[g.Length + 1, t.Length + 1];
        for (int i = 1; i <= g.Length; i++) dp[i, 0] = 1000;   // extra elements: stop
        // dp[i,j] is the cheapest way to account for the first i received elements using the first
        // j expected ones; skipping an expected element costs one, and received elements left with
        // nothing expected are barred by the 1000.
        for (int j = 1; j <= t.Length; j++) dp[0, j] = j;
        for (int i = 1; i <= g.Length; i++)
            for (int j = 1; j <= t.Length; j++)
            {
                int d = dp[i, j - 1] + 1;
                if (g[i - 1] == t[j - 1]) d = Math.Min(d, dp[i - 1, j - 1]);
                else if (g[i - 1] == '.' && t[j - 1] == '-') d = Math.Min(d, dp[i - 1, j - 1] + 1);
                dp[i, j] = d;
            }
        return dp[g.Length, t.Length] <= maxLoss;
    }

    /// <summary>
    /// Takes the longest slash-separated part, the first one on a tie: DL/G4ABC/P gives G4ABC.
    /// </summary>
    private static string BaseCall(string c) =>
        c.Split('/').OrderByDescending(p => p.Length).First();

    /// <summary>
    /// Full edit distance with unit cost for insertion, deletion and substitution.
    /// </summary>
    private static int Lev(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// Edit distance exactly 1, in a single pass.
    /// </summary>
    private static bool Levenshtein1(string a, string b)
    {
        if (Math.Abs(a.Length - b.Length) > 1 || a == b) return false;
        int i = 0, j = 0, edits = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j]) { i++; j++; continue; }
            if (++edits > 1) return false;
            // With only one edit allowed, skipping one character of the longer string at the first
            // mismatch is enough: ABC against ABXC skips X, then matches C, for one edit.
            if (a.Length > b.Length) i++;
            else if (b.Length > a.Length) j++;
            else { i++; j++; }                 // substitution
        }
        // Characters left over at either end count as edits, so DL1A against DL1AB ends with one
        // trailing edit.
        edits += (a.Length - i) + (b.Length - j);
        return edits == 1;
    }

    /// <summary>
    /// Splits a base call into a letter prefix, a greedy digit run and a tail that may hold more
    /// digits: DL1AB gives DL, 1, AB.
    /// </summary>
    private static readonly Regex Parts = new(@"^([A-Z]*)([0-9]+)([A-Z0-9]*)$", RegexOptions.Compiled);
}
