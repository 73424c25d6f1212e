namespace DaldeLia.Core.Lookup;

/// <summary>
/// State/province line for US and Canadian stations: DXCC 291 is USA, 110 Hawaii,
/// 6 Alaska, 1 Canada. A <see cref="LookupResult.State"/> outside the US/Canada
/// is dropped.
/// </summary>
public static class LookupRegion
{
    /// <summary>
    /// A DXCC number decides on its own; country names are checked only when the number is null, so
    /// "USA" in the name with number 1 is not US.
    /// </summary>
    public static bool IsUs(LookupResult r) =>
        r.DxccNumber is 291 or 110 or 6 ||
        (r.DxccNumber is null && (Has(r.Country, "United States") || Has(r.Country, "USA")
            || Has(r.DxccName, "United States") || Has(r.Country, "Alaska") || Has(r.Country, "Hawaii")));

    public static bool IsCanada(LookupResult r) =>
        r.DxccNumber is 1 || (r.DxccNumber is null
            && (Has(r.Country, "Canada") || Has(r.DxccName, "Canada")));

    private static bool Has(string? s, string w) =>
        s != null && s.Contains(w, StringComparison.OrdinalIgnoreCase);

    /// <summary>The "State" / "Province" popup line.</summary>
    public static string? Line(LookupResult? r)
    {
        // A missing or blank state gives no line. If both tests could match, the US check runs
        // first.
        if (r == null || !r.Found || string.IsNullOrWhiteSpace(r.State)) return null;
        string st = r.State.Trim();
        return IsUs(r) ? $"State: {st} ({r.Source})"
             : IsCanada(r) ? $"Province: {st} ({r.Source})" : null;
    }
}
