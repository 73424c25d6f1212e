namespace DaldeLia.Core.Lookup;

/// <summary>
/// Lookup as a single user service: the selected look-up services are asked in a
/// row (QRZ.com first, then HamQTH). The first service that can show data for the
/// callsign wins. Services failing at the network level are noted and do not block
/// the next service. The chain is a regular <see cref="ICallLookup"/>, so the
/// caller gets back the source name of the found data.
/// </summary>
public sealed class LookupChain : ICallLookup
{
    /// <summary>User-visible name of the chain.</summary>
    public const string ServiceName = "QRZ.com, then HamQTH";

    private readonly List<ICallLookup> _services;

    /// <summary>The services of the chain in query order (QRZ.com, then HamQTH).</summary>
    public IReadOnlyList<ICallLookup> Services => _services;

    /// <inheritdoc/>
    public string Source => string.Join(", then ", _services.Select(s => s.Source));

    /// <param name="services">The services in query order.</param>
    public LookupChain(IEnumerable<ICallLookup> services)
    {
        // Null services are dropped so the loops and Dispose need no checks. With an empty list,
        // Source is "" and FindAsync reports "no service".
        _services = services.Where(s => s != null).ToList();
    }

    /// <summary>
    /// Builds the user service from the configured credentials: QRZ.com first,
    /// then HamQTH — but only when credentials are present (no credentials means
    /// no service, same as the factory).
    /// </summary>
    public static LookupChain? Create(string qrzUser, string qrzPassword, string hamUser, string hamPassword,
        HttpMessageHandler? qrzHandler = null, HttpMessageHandler? hamHandler = null)
    {
        // The order is fixed with QRZ.com first; if neither service has credentials the result is
        // null.
        var list = new List<ICallLookup>();
        var q = CallLookupFactory.Create("QRZ.com", qrzUser, qrzPassword, qrzHandler);
        if (q != null) list.Add(q);
        var h = CallLookupFactory.Create("HamQTH", hamUser, hamPassword, hamHandler);
        if (h != null) list.Add(h);
        return list.Count > 0 ? new LookupChain(list) : null;
    }

    /// <summary>
    /// Result of <see cref="FindAsync"/>: the outcome plus one note per service that found
    /// nothing ("service: error"). <c>NetFailed</c> lists the services that failed at the
    /// network level.
    /// </summary>
    public sealed record ChainOutcome(LookupOutcome Outcome, IReadOnlyList<string> Notes)
    {
        public IReadOnlyList<string> NetFailed { get; init; } = Array.Empty<string>();
        /// <summary>
        /// True only when nothing was found and at least one service failed at the network level.
        /// </summary>
        public bool AnyNetError => !Outcome.Result.Found && NetFailed.Count > 0;
    }

    /// <summary>Queries the services in order, with the base-call fallback and a note per failed service.</summary>
    public async Task<ChainOutcome> FindAsync(string call, CancellationToken ct = default)
    {
        var notes = new List<string>();
        var net = new List<string>();
        LookupOutcome? last = null;
        foreach (var svc in _services)
        {
            // Each service runs its own base-call fallback, so a base-call match at QRZ.com wins
            // before HamQTH is asked for the full call.
            var o = await CallLookupFallback.LookupAsync(svc, call, ct);
            // The notes hold only the services asked before the winner.
            if (o.Result.Found) return new(o, notes);
            notes.Add(svc.Source + ": " + o.Result.Error);
            if (o.Result.NetError) net.Add(svc.Source);
            last = o;
        }
        var call2 = (call ?? "").Trim().ToUpperInvariant();
        var fail = new LookupResult(call2, Source, null, null, null, null,
            notes.Count > 0 ? string.Join("; ", notes) : "no service") { NetError = net.Count > 0 && net.Count == _services.Count };
        // BaseCall comes from the last service's outcome, or the normalised call when there are no
        // services.
        return new(new(call2, last?.BaseCall ?? call2, fail, false), notes) { NetFailed = net };
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Every service is asked; when none can show data, the messages are joined
    /// with <c>;</c> (each prefixed with the service name), unless a service reported
    /// <c>not found</c>, in which case that token is returned.
    /// </remarks>
    public async Task<LookupResult> LookupAsync(string call, CancellationToken ct = default)
    {
        var errs = new List<string>();
        bool notFound = false;
        foreach (var svc in _services)
        {
            // No base-call fallback is used here, unlike FindAsync.
            var r = await svc.LookupAsync(call, ct);
            if (r.Found) return r;
            // Not-found from any service overrides the other errors, e.g. a QRZ.com network error
            // plus HamQTH not-found gives "not found".
            notFound |= LookupTokens.IsNotFound(r.Error);
            errs.Add(svc.Source + ": " + r.Error);
        }
        return new LookupResult((call ?? "").Trim().ToUpperInvariant(), Source,
            null, null, null, null,
            notFound ? LookupTokens.NotFound : string.Join("; ", errs));
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // The chain owns its services and disposes every one of them.
        foreach (var svc in _services) svc.Dispose();
    }
}
