/*
 * Supplies a sunspot number (SSN). It prefers a cached value fetched less than 15 minutes ago;
 * otherwise it downloads the JSON series, takes the entry with the largest time and saves it to a
 * cache file in the options directory. If fetching or parsing fails with one of the expected
 * exceptions and the caller has not cancelled, it falls back to the stale cache or else to a
 * default of 50. Each result is tagged with its source and a note. The cache is read once per
 * call, before any request.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace DaldeLia.Prop;

/// <summary>
/// Sonnenfleckenzahl (SSN) — KC2G-API.
///
/// Antwort (24 h):
///   {"24h":[{"time":1775761860,"ssn":25, …}, …]}
/// Verwendet wird der Eintrag mit der jüngsten Zeit.
/// </summary>
public sealed class SsnProvider
{
    public const string Url            = "https://prop.kc2g.com/api/essn.json";
    /// <summary>
    /// Compared against FetchedUtc, the local time of the last fetch, not against the data's own
    /// timestamp.
    /// </summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Returned with source Default when neither a fetch nor the cache yields a value.
    /// </summary>
    public const double DefaultSsn     = 50d;

    /// <summary>
    /// Ein geteilter HttpClient.
    /// </summary>
    private static readonly HttpClient Shared = new HttpClient
        { Timeout = TimeSpan.FromSeconds(20) };

    private readonly PropOptions opt;
    private readonly HttpClient http;
    private readonly Action<string> log;

    /// <summary>
    /// A null log becomes a no-op, so later calls need no null check, and a null client becomes the
    /// shared instance with its 20-second timeout.
    /// </summary>
    public SsnProvider(PropOptions options, Action<string>? log = null, HttpClient? client = null)
    {
        this.opt  = options;
        this.http = client ?? Shared;
        this.log  = log ?? (_ => { });
    }

    public string CachePath => Path.Combine(opt.PropDir, "essn.json");

    /// <summary>Live-Wert holen; bei Fehlschlag Cache, notfalls Default.</summary>
    public async Task<SsnInfo> GetAsync(CancellationToken ct, bool forceRefresh = false)
    {
        // One read serves both the fresh-cache shortcut and the offline fallback below.
        CacheRec? cached = ReadCache();
        // Example: fetched 10 minutes ago, it is returned as Cache; at 20 minutes, or with
        // forceRefresh, a request is made.
        if (!forceRefresh && cached is not null
            && DateTime.UtcNow - cached.FetchedUtc < RefreshAfter)
        {
            return new SsnInfo(cached.Ssn, SsnSource.Cache, cached.DataTimeUtc, cached.FetchedUtc,
                "KC2G, cached (younger than 15 min)");
        }

        try
        {
            (double ssn, DateTime dataUtc) = await FetchAsync(ct).ConfigureAwait(opt.ContinueOnCapturedContext);
            var rec = new CacheRec { Ssn = ssn, DataTimeUtc = dataUtc, FetchedUtc = DateTime.UtcNow };
            // WriteCache logs and swallows write errors, so a failed write still returns the live
            // value.
            WriteCache(rec);
            return new SsnInfo(ssn, SsnSource.Live, dataUtc, rec.FetchedUtc, "KC2G live");
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException
               or JsonException or InvalidDataException or IOException)
        {
            // A cancelled caller token rethrows. A TaskCanceledException from the client timeout,
            // with the token not cancelled, takes the fallback instead.
            if (ct.IsCancellationRequested) throw;

            log("SSN: KC2G unreachable or reply invalid: " + ex.Message);
            if (cached is not null)
            {
                return new SsnInfo(cached.Ssn, SsnSource.Cache,
                    cached.DataTimeUtc, cached.FetchedUtc,
                    "KC2G offline – last value from "
                    + cached.DataTimeUtc.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + " UTC");
            }
            // Both times are null because no data was ever obtained.
            return new SsnInfo(DefaultSsn, SsnSource.Default, null, null,
                "KC2G never reached – default " + DefaultSsn.ToString(CultureInfo.InvariantCulture) + " (uncertain)");
        }
    }

    /// <summary>Letzten (aktuellsten) Eintrag aus der 24-h-Reihe ziehen.</summary>
    private async Task<(double ssn, DateTime dataUtc)> FetchAsync(CancellationToken ct)
    {
        // The request target comes from the options.
        using var rq = new HttpRequestMessage(HttpMethod.Get, opt.SsnUrl);
        rq.Headers.UserAgent.ParseAdd(opt.UserAgent);
        using var rs = await http.SendAsync(rq, ct).ConfigureAwait(opt.ContinueOnCapturedContext);
        // A non-success status throws HttpRequestException, which GetAsync turns into a fallback.
        rs.EnsureSuccessStatusCode();
        await using Stream st = await rs.Content.ReadAsStreamAsync(ct).ConfigureAwait(opt.ContinueOnCapturedContext);
        using JsonDocument doc = await JsonDocument.ParseAsync(st, cancellationToken: ct)
            .ConfigureAwait(opt.ContinueOnCapturedContext);

        return Parse(doc);
    }

    public static (double ssn, DateTime dataUtc) Parse(JsonDocument doc)
    {
        // The root must be an object with an array under "24h"; anything else throws
        // InvalidDataException.
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("24h", out JsonElement arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("essn.json: field \"24h\" missing");
        }

        // NaN marks that nothing has been found yet. bestTime starts at 0, so only entries with a
        // positive time count, and on equal times the first one wins.
        double ssn = double.NaN;
        double bestTime = 0;
        foreach (JsonElement e in arr.EnumerateArray())
        {
            // Entries without a numeric time and a numeric ssn are skipped.
            if (e.TryGetProperty("time", out JsonElement tEl) && tEl.ValueKind == JsonValueKind.Number
                && e.TryGetProperty("ssn", out JsonElement sEl) && sEl.ValueKind == JsonValueKind.Number)
            {
                double t = tEl.GetDouble();
                if (t > bestTime) { bestTime = t; ssn = sEl.GetDouble(); }
            }
        }
        // Example: [{time:100,ssn:30},{time:200,ssn:25}] gives 25 at time 200. An empty array, or
        // a latest ssn outside 0 to 400, throws.
        if (double.IsNaN(ssn) || ssn < 0 || ssn > 400)
            throw new InvalidDataException("essn.json: no valid SSN value");

        // time is taken as Unix seconds, and the cast drops any fraction.
        return (ssn, DateTimeOffset.FromUnixTimeSeconds((long)bestTime).UtcDateTime);
    }

    private CacheRec? ReadCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return null;
            CacheRec? r = JsonSerializer.Deserialize<CacheRec>(File.ReadAllText(CachePath));
            // A null record or one with Ssn outside 0 to 400 counts as no cache.
            return r is { Ssn: >= 0 and <= 400 } ? r : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            log("SSN: cache unreadable: " + ex.Message);
            return null;
        }
    }

    private void WriteCache(CacheRec r)
    {
        try
        {
            Directory.CreateDirectory(opt.PropDir);
            // Writing to a temporary file and then moving it over the target keeps readers from
            // seeing a half-written cache.
            string tmp = CachePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(r));
            File.Move(tmp, CachePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log("SSN: cache not written: " + ex.Message);
        }
    }

    /// <summary>
    /// The property names form the cache file format, so renaming them makes older files read back
    /// with default values.
    /// </summary>
    private sealed class CacheRec
    {
        public double Ssn { get; set; }
        public DateTime DataTimeUtc { get; set; }
        public DateTime FetchedUtc { get; set; }
    }
}
