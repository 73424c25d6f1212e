using System.Xml;
using System.Xml.Linq;

namespace DaldeLia.Core.Lookup;

public sealed class LookupException : Exception
{
    public LookupException(string m) : base(m) { }
}

/// <summary>
/// Base for XML web callbook APIs (HamQTH, QRZ, FCC ULS): login (session
/// key) + parameterized queries + normalized result + session renewal.
/// Concurrency-safe: one call at a time, with a session-key refresh on error.
/// </summary>
public abstract class XmlCallLookup : ICallLookup, IDisposable
{
    protected readonly HttpClient Http;
    private readonly bool _ownsHttp;
    protected string? SessionKey;

    public abstract string Source { get; }
    /// <summary>Performs the login (returns the session key or throws LookupException).</summary>
    protected abstract Task<string> Login(CancellationToken ct);
    /// <summary>Performs the query; a null result = session invalid, re-login requested.</summary>
    protected abstract Task<LookupResult?> Query(string key, string call, CancellationToken ct);

    /// <summary>Number of logins (for tests / diagnostics).</summary>
    public int Logins { get; private set; }
    /// <summary>Number of real queries.</summary>
    public int Queries { get; private set; }

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, (DateTime at, LookupResult res)> _cache
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Cache retention (spec: 1 h local callsign database).</summary>
    public TimeSpan CacheTime { get; set; } = TimeSpan.FromHours(1);
    /// <summary>Clock (for tests).</summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    protected XmlCallLookup(HttpMessageHandler? handler)
    {
        // A caller-supplied handler is not disposed with this client, so it stays the caller's to
        // release.
        Http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _ownsHttp = true;
        // When this timeout elapses, HttpClient throws OperationCanceledException without the
        // caller's token being cancelled, which LookupAsync reports as a timeout.
        Http.Timeout = TimeSpan.FromSeconds(10);
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("DaldeLia");
    }

    // ---- XML helpers (prefix-agnostic) ----

    protected static string? El(XElement? root, string name) =>
        root?.Descendants().FirstOrDefault(e =>
            String.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value?.Trim()
        is { Length: > 0 } v ? v : null;

    /// <summary>First element with the given local name.</summary>
    protected static XElement? Node(XDocument d, string name) =>
        d.Descendants().FirstOrDefault(e =>
            string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A non-success status throws HttpRequestException with StatusCode set, and a malformed body
    /// throws XmlException; LookupAsync maps both.
    /// </summary>
    protected async Task<XDocument> GetXml(string url, CancellationToken ct)
    {
        using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return XDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    // ---- public API ----

    public async Task<LookupResult> LookupAsync(string call, CancellationToken ct = default)
    {
        // Upper-casing gives one cache key per callsign regardless of input casing.
        call = (call ?? "").Trim().ToUpperInvariant();
        // Empty input returns before taking the gate, without login, query or caching.
        if (call.Length == 0)
            return new LookupResult(call, Source, Error: "no callsign");

        // Serializes all access to SessionKey, the cache dictionary and the counters, none of
        // which are synchronized otherwise.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cache.TryGetValue(call, out var hit) && UtcNow() - hit.at < CacheTime)
                return hit.res;

            LookupResult? res = null;
            // At most two queries per call: one with the current key, and one after a fresh login
            // if the first returned null.
            for (int attempt = 0; attempt < 2 && res is null; attempt++)
            {
                if (SessionKey is null) { Logins++; SessionKey = await Login(ct).ConfigureAwait(false); }
                Queries++;
                res = await Query(SessionKey, call, ct).ConfigureAwait(false);
                if (res is null) SessionKey = null;  // session invalid → renew and once more
            }
            if (res is null)
                return new LookupResult(call, Source, Error: "Session invalid");
            // Only results reaching this point are cached; exceptions skip it, so failures are
            // retried on the next call.
            _cache[call] = (UtcNow(), res);
            // Pruning removes only expired entries, so the count can stay above 500 while all
            // entries are fresh.
            if (_cache.Count > 500)  // keep memory usage under control
            {
                var now = UtcNow();
                foreach (var k in _cache.Where(kv => now - kv.Value.at >= CacheTime)
                                        .Select(kv => kv.Key).ToList())
                    _cache.Remove(k);
            }
            return res;
        }
        catch (LookupException ex)
        {
            // Forces a fresh login on the next call.
            SessionKey = null;
            return new LookupResult(call, Source, Error: ex.Message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // shared HttpClient timeout → per-call timeout, distinct from "not found"
            return new LookupResult(call, Source, Error: "no reply (timeout)") { NetError = true };
        }
        catch (HttpRequestException ex)
        {
            // A null StatusCode means no HTTP response arrived at all, such as a DNS failure or a
            // refused connection.
            return new LookupResult(call, Source, Error: $"no connection ({ex.Message})")
            { NetError = ex.StatusCode is null };  // network layer vs HTTP error
        }
        catch (XmlException)
        {
            return new LookupResult(call, Source, Error: "unexpected reply");
        }
        finally { _gate.Release(); }
    }

    /// <summary>Logs in without a query (e.g. at program start).</summary>
    public async Task EnsureSessionAsync(CancellationToken ct = default)
    {
        // Unlike LookupAsync, login failures propagate to the caller here.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (SessionKey is null) { Logins++; SessionKey = await Login(ct).ConfigureAwait(false); }
        }
        catch { SessionKey = null; throw; }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        if (_ownsHttp) Http.Dispose();
        _gate.Dispose();
    }
}
