namespace DaldeLia.Core.Lookup;

/// <summary>A source of station data for a callsign (QRZ.com, HamQTH).</summary>
public interface ICallLookup : IDisposable
{
    /// <summary>Name of the source shown in the UI and in log lines.</summary>
    string Source { get; }

    /// <summary>Looks up one callsign. Never throws for "not found" – that is a normal <see cref="LookupResult"/>.</summary>
    /// <remarks>The token defaults to none, so callers may omit cancellation.</remarks>
    Task<LookupResult> LookupAsync(string call, CancellationToken ct = default);
}

/// <summary>Selection stored in settings and its factory.</summary>
public static class CallLookupFactory
{
    /// <summary>Service names as shown in the UI.</summary>
    public static readonly string[] Services = { "Off", "QRZ.com", "HamQTH", "QRZ.com, then HamQTH" };

    /// <summary>
    /// Build the configured service, or <c>null</c> = lookup off / no credentials in
    /// the user's own options.
    /// </summary>
    public static ICallLookup? Create(string service, string user, string password,
        HttpMessageHandler? handler = null) =>
        string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password)
            ? null
            : service switch
            {
                "QRZ.com" => new QrzLookup(user.Trim(), password, handler),
                "HamQTH"  => new HamQthLookup(user.Trim(), password, handler),
                _         => null,
            };
}
