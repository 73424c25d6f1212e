namespace DaldeLia.Core.Lookup;

/// <summary>Result of a lookup including the base-call fallback.</summary>
/// <param name="Call">The callsign originally requested.</param>
/// <param name="BaseCall">The base call used for display (equal to <paramref name="Call"/> unless a fallback was applied).</param>
/// <param name="Result">The lookup result.</param>
/// <param name="Substitute">True when the data comes from the base-call fallback.</param>
public sealed record LookupOutcome(string Call, string BaseCall, LookupResult Result, bool Substitute)
{
    /// <summary>Display text: the result, with a fallback note appended when applicable.</summary>
    public string Describe()
       => Substitute
          ? $"{Result.Describe()} – fallback match {BaseCall} for {Call}"
          : Result.Describe();
}

/// <summary>
/// For an unknown callsign with a slash modifier (<c>/MM</c>, <c>/P</c>, …), the lookup
/// retries with the base call. The rule only applies when the base call differs from
/// the callsign.
/// </summary>
public static class CallLookupFallback
{
    /// <summary>
    /// The base call of an uppercase callsign for display and cache purposes: slash
    /// modifier and suffix are removed.
    /// </summary>
    public static string BaseCallOf(string call)
    {
        // Null is treated as empty, and empty input skips the base-call step and returns "".
        string c = (call ?? "").Trim().ToUpperInvariant();
        return c.Length == 0 ? c : DaldeLia.Core.Spots.ScpDatabase.BaseCall(c);
    }

    public static async Task<LookupOutcome> LookupAsync(ICallLookup lookup, string call,
        CancellationToken ct = default)
    {
        // Normalised the same way as BaseCallOf, so the bc != full test is not affected by case or
        // spaces.
        string full = (call ?? "").Trim().ToUpperInvariant();
        string bc   = BaseCallOf(full);

        LookupResult r = await lookup.LookupAsync(full, ct).ConfigureAwait(false);

        // Not found, but the call carries a modifier: retry with the base call.
        // Other errors are left alone.
        if (!r.Found && bc.Length > 0 && bc != full && LookupTokens.IsNotFound(r.Error))
        {
            // This second request happens only on the exact not-found token; network or session
            // errors keep the original result.
            LookupResult b = await lookup.LookupAsync(bc, ct).ConfigureAwait(false);
            if (b.Found)
                return new LookupOutcome(full, bc, b, Substitute: true);
        }
        // If the base call also fails, the original result for the full call is returned.
        return new LookupOutcome(full, bc, r, Substitute: false);
    }
}
