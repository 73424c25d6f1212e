/*
 * Spells integers as English words for speech and bundles spoken text pieces with pauses between
 * them. Cardinal splits a value into a thousands group and a remainder, each spelled by Below1000,
 * which uses Below100 and the two word tables; values above 999,999 fall back to digits. NumberDe
 * forwards to the English routines. SpeechUtterance keeps parts and pauses aligned, one pause per
 * gap, and renders them as joined text or as SSML with break elements.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DaldeLia.Core.Speech;

public static class NumberEn
{
    private static readonly string[] Small =
        ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
         "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"];
    private static readonly string[] Tens =
        ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

    /// <summary>
    /// Valid for 0 to 99: below 20 indexes Small directly, otherwise the tens word plus a
    /// hyphenated unit, e.g. 47 gives "forty-seven".
    /// </summary>
    private static string Below100(int n)
    {
        if (n < 20) return Small[n];
        var o = n % 10;
        var t = n / 10;
        return o == 0 ? Tens[t] : Tens[t] + "-" + Small[o];
    }

    /// <summary>
    /// Valid for 0 to 999 and returns an empty string for 0; e.g. 305 gives "three hundred five",
    /// with no "and".
    /// </summary>
    private static string Below1000(int n)
    {
        var h = n / 100;
        var r = n % 100;
        return (h == 0 ? "" : Small[h] + " hundred") + (r > 0 ? (h == 0 ? "" : " ") + Below100(r) : "");
    }

    public static string Cardinal(long n)
    {
        // Negatives are spelled as "minus" followed by the magnitude.
        if (n < 0) return "minus " + Cardinal(-n);
        if (n == 0) return "zero";
        if (n > 999_999) return n.ToString(CultureInfo.InvariantCulture);
        bool thousands = n >= 1000;
        long rest = n % 1000;
        // E.g. 1,000 gives "one thousand" with no remainder, and 21,005 gives "twenty-one thousand
        // five".
        return (thousands ? Below1000((int)(n / 1000)) == "one" ? "one thousand" : Below1000((int)(n / 1000)) + " thousand" : "")
               + (rest > 0 ? (thousands ? " " : "") + Below1000((int)rest) : "");
    }

    public static string Before(long n) => Cardinal(n);
}

public static class NumberDe
{
    public static string Cardinal(long n) => NumberEn.Cardinal(n);
    public static string Before(long n) => NumberEn.Before(n);
}

public sealed class SpeechUtterance
{
    public System.Collections.Generic.IReadOnlyList<string> Parts { get; }
    public System.Collections.Generic.IReadOnlyList<int> PausesMs { get; }

    public SpeechUtterance(System.Collections.Generic.IReadOnlyList<string> parts, System.Collections.Generic.IReadOnlyList<int> pausesMs)
    {
        if (parts.Count == 0) throw new ArgumentException("empty utterance");
        // Exactly one pause per gap between adjacent parts, so a single part takes an empty pause
        // list.
        if (pausesMs.Count != parts.Count - 1) throw new ArgumentException("pauses do not match the groups");
        Parts = parts;
        PausesMs = pausesMs;
    }

    public static SpeechUtterance One(string text) => new(new[] { text }, Array.Empty<int>());

    /// <summary>
    /// Every gap gets the same pause; an empty parts array yields no pauses and then fails the
    /// constructor's empty check.
    /// </summary>
    public static SpeechUtterance Of(int pauseMs, params string[] parts) =>
        new(parts, System.Linq.Enumerable.Repeat(pauseMs, Math.Max(0, parts.Length - 1)).ToArray());

    public string Text => string.Join(", ", Parts);
    public string Display => string.Join(" | ", Parts);
    public override string ToString() => Display;

    public string Ssml(string lang = "en-US")
    {
        var sb = new System.Text.StringBuilder();
        // Language and text are XML-escaped, and a blank language falls back to en-US; every part
        // except the last is followed by a break of its pause in milliseconds.
        sb.Append("<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"").Append(System.Security.SecurityElement.Escape(string.IsNullOrWhiteSpace(lang) ? "en-US" : lang)).Append("\">");
        for (int i = 0; i < Parts.Count; i++)
        {
            sb.Append(System.Security.SecurityElement.Escape(Parts[i]));
            if (i < PausesMs.Count) sb.Append("<break time=\"").Append(PausesMs[i].ToString(CultureInfo.InvariantCulture)).Append("ms\"/>");
        }
        return sb.Append("</speak>").ToString();
    }
}
