using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DaldeLia.Core.Spots;

/// <summary>
/// Callsign pattern list: one pattern per line; a leading + marks a common pattern,
/// a leading - an excluded entry, ; a comment. In a pattern @ stands for a letter and # for a digit.
/// </summary>
public sealed class Patt3Ch
{
    /// <summary>
    /// Twenty characters at 6 bits each fill the 120-bit key.
    /// </summary>
    private const int MaxLen = 20;

    /// <summary>the loaded list, or null</summary>
    public static Patt3Ch Current { get; set; }

    public enum Verdict { NoList, Common, Seen, Unknown, Excluded }

    // Keys packed into 2×64 bits, 6 bits per character.
    private readonly HashSet<(ulong, ulong)> _common = [];
    private readonly HashSet<(ulong, ulong)> _seen = [];
    private readonly List<string> _excluded = [];

    // /P /MM /AM /QRP /A /B /LH /R /J /T plus a one digit Suffix
    private static readonly string[] Suffixes = ["P", "M", "MM", "AM", "QRP", "A", "B", "LH", "R", "J", "T"];

    public int CommonCount => _common.Count;
    public int SeenCount => _seen.Count;
    public int ExcludedCount => _excluded.Count;

    /// <summary>Reads the pattern list from its text.</summary>
    /// <param name="text">the list file's content</param>
    /// <returns>the parsed list</returns>
    public static Patt3Ch Parse(string text)
    {
        var p = new Patt3Ch();
        // The split is on \n only. The trailing \r is trimmed, so CRLF files read the same.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r', ' ', '\t');
            if (line.Length == 0 || line[0] == ';')
            {
                continue;
            }

            if (line[0] == '-')
            {
                // Excluded entries stay as plain text of up to 20 characters and are not keyed.
                var e = line[1..].Trim().ToUpperInvariant();
                if (e.Length > 0 && e.Length <= MaxLen)
                {
                    p._excluded.Add(e);
                }
                continue;
            }

            var common = line[0] == '+';
            var hex = common ? line[1..] : line;
            var pat = hex.Trim().ToUpperInvariant();
            // Patterns containing an inner space are dropped.
            if (pat.Length == 0 || pat.Length > MaxLen || pat.IndexOf(' ') >= 0)
            {
                continue;
            }

            // The whole line is dropped if any character lies outside A-Z, 0-9, @, #, / or ?.
            if (!Key(pat, out var k))
            {
                continue;
            }

            if (common)
            {
                // + wins whatever the line order: a later + line removes the key from _seen, and a
                // plain line after it is ignored.
                p._common.Add(k);   // + wins if a row appears in both Parts
                p._seen.Remove(k);
            }
            else if (!p._common.Contains(k))
            {
                p._seen.Add(k);
            }
        }
        return p;
    }

    public static Patt3Ch Load(string path) => Parse(File.ReadAllText(path, Encoding.ASCII));

    /// <summary>
    /// Callsign pattern: the prefix stays as it is, then @ letter, # digit; suffixes dropped.
    /// </summary>
    public static string PatternText(string call)
    {
        var b = BaseOf(call.AsSpan().Trim());
        // The result is "" when no base is found or the base is longer than 20 characters.
        if (b.Length == 0 || b.Length > MaxLen)
        {
            return "";
        }
        // This fits because the base is at most MaxLen characters.
        Span<char> p = stackalloc char[MaxLen];
        var n = PatternOf(b.ToArray(), p);
        return new string(p[..n]);
    }

    /// <summary>Base of a (uppercase) call.</summary>
    private static ReadOnlySpan<char> BaseOf(ReadOnlySpan<char> call)
    {
        if (call.IndexOf('/') < 0)
        {
            return call;
        }
        // the longest segment with letters and digits that is not a suffix
        ReadOnlySpan<char> r = default;
        // Empty segments and suffixes are skipped. A segment needs both a digit and a letter, and
        // on equal length the first one stays. Example: "OH/DL1ABC/P" gives "DL1ABC".
        for (var rest = call; rest.Length > 0;)
        {
            var i = rest.IndexOf('/');
            var seg = i < 0 ? rest : rest[..i];
            rest = i < 0 ? [] : rest[(i + 1)..];
            if (seg.Length == 0 || IsSuffix(seg))
            {
                continue;
            }
            var hasD = false;
            var hasA = false;
            foreach (var ch in seg)
            {
                if (char.IsDigit(ch))
                {
                    hasD = true;
                }
                else if (char.IsLetter(ch))
                {
                    hasA = true;
                }
            }
            if (hasD && hasA && seg.Length > r.Length)
            {
                r = seg;
            }
        }
        return r;
    }

    private static bool IsSuffix(ReadOnlySpan<char> p)
    {
        // A lone digit is a suffix.
        if (p.Length == 1 && char.IsDigit(p.ToArray()[0]))
        {
            return true;               // /4, /1
        }
        foreach (var s in Suffixes)
        {
            if (p.Equals(s.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static int PatternOf(char[] c, Span<char> dst)
    {
        // the first two to four characters (the prefix) stay literal
        var fixDigits = 3;
        // The literal prefix depends on the opening shape: letter-digit-letter keeps 2 ("G4ABC" →
        // "G4@@@"), digit-letter-letter keeps 4 ("3DA0XY" → "3DA0@@"), and anything else keeps 3
        // ("DL1ABC" → "DL1@@@").
        if (c.Length >= 3 && char.IsLetter(c[0]) && char.IsDigit(c[1]) && char.IsLetter(c[2]))
        {
            fixDigits = 2;
        }
        else if (c.Length >= 3 && char.IsDigit(c[0]) && char.IsLetter(c[1]) && char.IsLetter(c[2]))
        {
            fixDigits = 4;
        }

        for (var i = 0; i < c.Length; i++)
        {
            var x = char.ToUpperInvariant(c[i]);
            dst[i] = i < fixDigits
                ? x
                : char.IsDigit(x)
                    ? '#'
                    : char.IsLetter(x)
                        ? '@'
                        : x == '/' ? '/' : x;
        }
        return c.Length;
    }

    private static bool PrefixMatch(string call, string prefix)
    {
        // A call shorter than the prefix never matches. @ matches any letter, # any digit, and
        // every other character must match exactly.
        if (call.Length < prefix.Length)
        {
            return false;
        }
        for (var i = 0; i < prefix.Length; i++)
        {
            var x = char.ToUpperInvariant(call[i]);
            var e = prefix[i];
            if (e == '@' ? !char.IsLetter(x) : e == '#' ? !char.IsDigit(x) : x != e)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>6 bits per character ( 0 = none, 1-26 A-Z, 27-36 0-9, 37 @, 38 #, 39 /, 40 ?), 20 characters = 120 bits.</summary>
    private static bool Key(string s, out (ulong, ulong) key)
    {
        key = default;
        if (s.Length == 0 || s.Length > MaxLen)
        {
            return false;
        }
        ulong lo = 0, hi = 0;
        for (var i = 0; i < s.Length; i++)
        {
            var x = s[i];
            // No valid character maps to 0, so the lengths stay distinct and "A" and "A@" give
            // different keys.
            ulong v = x switch
            {
                >= 'A' and <= 'Z' => (ulong)(x - 'A' + 1),
                >= '0' and <= '9' => (ulong)(x - '0' + 27),
                '@' => 37,
                '#' => 38,
                '/' => 39,
                '?' => 40,
                _ => 0,
            };
            if (v == 0)
            {
                return false;
            }
            // Characters 0–9 fill lo (highest shift 54) and characters 10–19 fill hi. Example:
            // "A1" gives lo = 1 | 28 << 6 = 1793.
            if (i < 10)
            {
                lo |= v << (6 * i);
            }
            else
            {
                hi |= v << (6 * (i - 10));
            }
        }
        key = (lo, hi);
        return true;
    }
}
