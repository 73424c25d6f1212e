namespace DaldeLia.Core.Lookup;

/// <summary>
/// The lookup engine's status/error tokens, recognised case-insensitively, together with
/// their legacy localized spellings. Only these exact tokens are recognised, so a real
/// service error string is never mistaken for a status.
/// </summary>
public static class LookupTokens
{
    /// <summary>
    /// These canonical strings are what results carry in Error. Matching compares whole strings
    /// ignoring case, so "Not found: XY1Z" is not the token and each service maps its own message
    /// first. CanonicalSrc turns null into "" and leaves other text unchanged.
    /// </summary>
    public const string NotFound   = "not found";
    public const string NoLocation = "no location";
    public const string Error      = "Error";

    /// <summary>True for the <c>not found</c> token / its legacy localized form (case-insensitive).</summary>
    public static bool IsNotFound(string? s) =>
        string.Equals(s, NotFound, StringComparison.OrdinalIgnoreCase)
        || string.Equals(s, "nicht gefunden", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for the <c>no location</c> token / its legacy localized form (case-insensitive).</summary>
    public static bool IsNoLocation(string? s) =>
        string.Equals(s, NoLocation, StringComparison.OrdinalIgnoreCase)
        || string.Equals(s, "ohne Standort", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for the <c>Error</c> token / its legacy localized form (case-insensitive).</summary>
    public static bool IsErrorSrc(string? s) =>
        string.Equals(s, Error, StringComparison.OrdinalIgnoreCase)
        || string.Equals(s, "Fehler", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The canonical (English) form of a status token, or the value itself if
    /// <paramref name="s"/> is not a status token (empty for <c>null</c>).
    /// </summary>
    public static string CanonicalSrc(string? s) =>
        IsNotFound(s) ? NotFound : IsNoLocation(s) ? NoLocation : IsErrorSrc(s) ? Error : s ?? "";
}
