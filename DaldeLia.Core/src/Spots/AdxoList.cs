using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace DaldeLia.Core.Spots;

/// <summary>One announced DX operation: call and UTC days (End inclusive).</summary>
public readonly record struct AdxoEntry(string Call, DateTime Start, DateTime End);

/// <summary>NG3K "Announced DX Operations" page: table rows &lt;tr class="adxoitem"&gt; with two
/// date cells ("2026 Jan01") and the call in a cell of class "call".</summary>
public static class AdxoList
{
    private static readonly Regex Row = new(@"<tr[^>]*class=""?adxoitem""?[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Date = new(@"<td[^>]*class=""?date""?[^>]*>\s*(?:<[^>]*>\s*)*(\d{4}\s+[A-Za-z]{3}\s*\d{1,2})", RegexOptions.IgnoreCase);
    private static readonly Regex Call = new(@"<(?:td|span)[^>]*class=""?call""?[^>]*>(.*?)</(?:td|span)>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Tag = new("<[^>]*>");

    public static List<AdxoEntry> Parse(string html)
    {
        var list = new List<AdxoEntry>();
        foreach (Match r in Row.Matches(html ?? ""))
        {
            var dates = Date.Matches(r.Groups[1].Value);
            var call = Call.Match(r.Groups[1].Value);
            if (dates.Count < 2 || !call.Success) continue;
            var c = WebUtility.HtmlDecode(Tag.Replace(call.Groups[1].Value, "")).Trim().ToUpperInvariant();
            if (c.Length == 0 || !Day(dates[0].Groups[1].Value, out var a) || !Day(dates[1].Groups[1].Value, out var e)) continue;
            list.Add(new AdxoEntry(c, a, e));
        }
        return list;
    }

    /// <summary>The entry of the call whose days include today (UTC), or null.</summary>
    public static AdxoEntry? ActiveOn(List<AdxoEntry> list, string call, DateTime now)
    {
        foreach (var e in list)
            if (string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase) && e.Start <= now.Date && now.Date <= e.End)
                return e;
        return null;
    }

    private static bool Day(string s, out DateTime d) =>
        DateTime.TryParseExact(Regex.Replace(s.Trim(), @"\s+", " ").Replace(" ", "-"), new[] { "yyyy-MMMd", "yyyy-MMMdd", "yyyy-MMM-d" },
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d);
}
