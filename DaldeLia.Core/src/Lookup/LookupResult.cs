namespace DaldeLia.Core.Lookup;

/// <summary>
/// Normalized result of a callsign lookup — the common denominator of FCC
/// ULS, HamQTH, and QRZ: name, QTH, country (plus extras when available).
/// Error != null means nothing usable was found (reason in Error).
/// </summary>
public sealed record LookupResult(
    string Call, string Source,
    string? Name = null, string? Qth = null, string? Country = null, string? Grid = null,
    string? Error = null)
{
    /// <summary>
    /// Found is true exactly when Error is null; NetError only refines a failed result.
    /// </summary>
    public bool Found => Error is null;
    /// <summary>True for network problems (no reply / timeout / offline),
    /// distinct from "callsign unknown".</summary>
    public bool NetError { get; init; }
    public string? FirstName { get; init; }
    public string? FullName { get; init; }
    public string? City { get; init; }
    public string? State { get; init; }
    public int? DxccNumber { get; init; }
    public string? DxccName { get; init; }
    public double? Lat { get; init; }
    public double? Lon { get; init; }
    public string? QslManager { get; init; }   // manager / "E" = eQSL name
    public string? LotwQsl { get; init; }       // "Y" when LoTW can be used
    public string? EqslQsl { get; init; }
    public string? MailQsl { get; init; }
    /// <summary>HamQTH: CQ zone (for zone-change detection).</summary>
    public int? CqZone { get; init; }
    /// <summary>HamQTH: DARC DOK.</summary>
    public string? Dok { get; init; }

    /// <summary>
    /// Compact QSL info for the tooltip.
    /// E.g. "QSL via &lt;manager&gt; · LoTW" or "eQSL · Post" (empty if no info).
    /// </summary>
    public string? QslInfoText() => QslInfoText(QslManager, LotwQsl, EqslQsl, MailQsl);

    public static string? QslInfoText(string? mgr, string? lotw, string? eqsl, string? mqsl)
    {
        // Trimmed and case-insensitive, so "y", " Yes " and "1" count as yes; null, empty or any
        // other value counts as no.
        static bool Yes(string? v) =>
            (v ?? "").Trim().ToUpperInvariant() is "1" or "Y" or "YES";

        var parts = new List<string>();
        var m = (mgr ?? "").Trim();
        // Strips a leading "via " so the text never reads "QSL via via …".
        if (m.StartsWith("via ", StringComparison.OrdinalIgnoreCase)) m = m[4..].Trim();
        // A 50-character manager keeps its first 40 characters plus " …".
        if (m.Length > 40) m = m[..40] + " …";
        if (m.Length > 0) parts.Add("QSL via " + m);
        if (Yes(lotw)) parts.Add("LoTW");
        if (Yes(eqsl)) parts.Add("eQSL");
        if (Yes(mqsl)) parts.Add("Post");
        // Returns an empty string, not null, when no part applies.
        return string.Join(" · ", parts);
    }

    /// <summary>One-line human-readable summary (for logging).</summary>
    public string Describe()
    {
        // Known callsign, just no database data (typical logbook-only call):
        // short unified text — consistent with the Lookup tab.
        if (LookupTokens.IsNotFound(Error))
        {
            // Applies only to "not found" (a rejected login keeps its own error); when NotFoundText
            // returns null the generic error line below is used.
            var nf = DaldeLia.Core.Spots.LogbookCalls.NotFoundText(Call);
            if (nf is not null) return nf;
        }
        if (Error is not null) return $"{Call}: {Error} ({Source})";
        var parts = new[] { Name, Qth, Country, Grid }
            .Where(s => !String.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim());
        // With only name and country set this gives "CALL: name, country (Source)"; with none set
        // it gives "no data".
        return $"{Call}: {(String.Join(", ", parts) is var j && j.Length > 0 ? j : "no data")} ({Source})";
    }
}
