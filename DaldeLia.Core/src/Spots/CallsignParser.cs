using System.Text;
using System.Text.RegularExpressions;

namespace DaldeLia.Core.Spots;

/// <summary>Recognise a genuine amateur callsign in a decoded word.</summary>
public static class CallsignParser
{
    // Optional prefix, base call with its digit group, optional suffix (/P, /5...).
    static readonly Regex Call = new(
        @"^(?:(?<pre>[A-Z0-9]{1,4})/)?(?<base>(?:[A-Z][0-9]?|[0-9][A-Z]|[A-Z]{2})[A-Z]?(?<dig>[0-9]{1,4})[A-Z]{1,4})(?:/(?<post>P|M|MM|AM|QRP|[0-9]|[A-Z0-9]{1,4}))?$",
        RegexOptions.Compiled);
    // Prefix shape: one or two letters, letter+digit or digit+one or two letters, then a digit.
    static readonly Regex Pre =
        new(@"^(?:[A-Z]{1,2}|[A-Z][0-9]|[0-9][A-Z]{1,2})[0-9]", RegexOptions.Compiled);

    // Exchange and QSO words that can look callsign-shaped are never calls.
    static readonly HashSet<string> NotCalls = new(StringComparer.Ordinal)
    {
        "TU5NN", "5NN", "599", "73", "QRZ", "TEST",
    };

    // A manually entered special identifier: may end in up to eight letters.
    static readonly Regex Special = new(
        @"^(?:(?<pre>[A-Z0-9]{1,4})/)?(?<base>(?:[A-Z][0-9]?|[0-9][A-Z]|[A-Z]{2})[A-Z]?[0-9]{1,4}[A-Z]{1,8})(?:/(?<post>P|M|MM|AM|QRP|[0-9]|[A-Z0-9]{1,4}))?$",
        RegexOptions.Compiled);
    /// <summary>
    /// Global switch that affects IsCallsign and IsLooseOnly for all callers.
    /// </summary>
    public static bool StrictPrefix { get; set; } = true;

    public static bool IsLooseOnly(string w)
    {
        if (!StrictPrefix || w.Length < 3 || w.Length > 14) return false;
        var m = Call.Match(w);
        // True for words rejected only by StrictPrefix. For example, "ABC1D" fits Call, but its
        // base has no prefix shape that Pre accepts.
        return m.Success && !Pre.IsMatch(m.Groups["base"].Value);
    }
    // Calls with three or more digits are accepted only with a valid ITU prefix.
    static bool LongDigitsOk(string b, string dig)
    {
        if (!ItuPrefix.IsValid(b)) return false;
        // Digit groups starting with [1-5][1-9]9 are rejected.
        if (dig.Length >= 3 && dig[0] is >= '1' and <= '5' &&
            dig[1] is >= '1' and <= '9' && dig[2] == '9')
            return false;
        return true;
    }

    public static bool HasLongDigits(string w)
    {
        var m = Call.Match(w);
        return m.Success && m.Groups["dig"].Value.Length >= 3;
    }

    public static bool IsAutomaticCandidate(string w) =>
        IsCallsign(w) || IsListedSpecial(w);

    /// A special call of 6 to 18 characters counts only when it is on the
    /// watch list or in the loaded databases and is a valid manual callsign.
    public static bool IsListedSpecial(string w)
    {
        // Special calls may run to 18 characters, beyond the 14 allowed by IsCallsign.
        if (w.Length < 6 || w.Length > 18) return false;
        return (MarkedCalls.Contains(w) || ScpDatabase.Current?.Contains(w) == true) &&
               IsManualCallsign(w);
    }

    /// Manual entry (Ctrl+Enter): also accepts unusual special
    /// callsigns as long as they clearly contain digits.
    public static bool IsManualCallsign(string w)
    {
        if (IsCallsign(w)) return true;
        if (w.Length is < 3 or > 18 || NotCalls.Contains(w)) return false;
        var m = Special.Match(w);
        return m.Success &&
               Pre.IsMatch(m.Groups["base"].Value) &&
               ItuPrefix.IsValid(m.Groups["base"].Value);
    }

    /// Uppercase, keep only alphanumeric characters and slash (CW/RTTY
    /// words and callbook calls for manual entry).
    public static string CleanManual(string input)
    {
        var sb = new StringBuilder();
        foreach (var c in (input ?? "").ToUpperInvariant())
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '/')
                sb.Append(c);
        // Slashes at the ends are trimmed, so "dl1abc/" becomes "DL1ABC".
        return sb.ToString().Trim('/');
    }

    public static bool IsCallsign(string w)
    {
        // NotCalls matches only the whole word; a report inside a longer word is not caught here.
        if (w.Length < 3 || w.Length > 14 || NotCalls.Contains(w)) return false;
        var m = Call.Match(w);
        if (!m.Success) return false;
        var b = m.Groups["base"].Value;
        // With StrictPrefix the base call must start with a valid prefix shape.
        if (StrictPrefix && !Pre.IsMatch(b)) return false;
        // A digit group of three or more needs ItuPrefix.IsValid and must pass the digit pattern
        // check.
        if (m.Groups["dig"].Value.Length >= 3 && !LongDigitsOk(b, m.Groups["dig"].Value))
            return false;
        // One or two letters followed by 5NN is a report, not a call.
        return !Regex.IsMatch(b, @"^[A-Z]{1,2}5NN$");
    }
}
