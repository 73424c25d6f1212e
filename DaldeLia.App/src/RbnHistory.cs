using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Prop;

namespace DaldeLia.App;

/// <summary>
/// RBN HTTP history: GET https://www.reversebeacon.net/spots.php with h=ID and cdx=CALL.
/// JSON: "spots":{key:[skimmer,freq,call,snr,wpm,?,age_s,?,mode],…}; on error "error" and possibly a new ID in "ver_h".
/// </summary>
public static class RbnHistory
{
    public static string Url { get; set; } = "https://www.reversebeacon.net/spots.php";
    public const double Minutes = 15;
    public const int MaxRows = 100;
    public const string StartToken = "55b805";

    /// <summary>
    /// The current ID, shared by all calls and replaced when a reply supplies ver_h.
    /// </summary>
    private static string _h = StartToken;
    public static string Token => _h;

    // Test hook: returns the body for a URL (treated as HTTP 200). Prod null → HttpClient below.
    public static Func<string, CancellationToken, Task<string>>? Fetcher { get; set; }
    // Test hook: like Fetcher, plus the HTTP status code. Prod null → HttpClient below.
    public static Func<string, CancellationToken, Task<(int Code, string Body)>>? HttpFetcher { get; set; }

    // One shared HttpClient; timeout of Minutes seconds.
    private static readonly HttpClient Http = MakeClient();

    public static void TestSetToken(string h) => _h = h;   // internal/test only

    private static async Task<(int Code, string Body)> Get(string url, CancellationToken ct)
    {
        if (HttpFetcher is { } hf) return await hf(url, ct).ConfigureAwait(false);
        if (Fetcher is { } f) return (200, await f(url, ct).ConfigureAwait(false));
        using var r = await Http.GetAsync(url, ct).ConfigureAwait(false);
        int code = (int)r.StatusCode;
        string body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (code, body);
    }

    private static string? _loggedError;   // One log line per distinct error, not one per poll.

    private static void LogError(string call, string err)
    {
        // A repeated identical error is logged once; a success resets this at FetchAsync.
        if (_loggedError == err) return;
        _loggedError = err;
        ZbLog.Info("RBN-Run", "Lookup " + call + " failed: " + err);
    }

    private static HttpClient MakeClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(Minutes) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("RENRERA-Skimmer");
        return c;
    }

    /// <summary>
    /// Example: call "X" and ID "ab" give ...?h=ab&amp;cdx=X&amp;s=0&amp;r=100.
    /// </summary>
    public static string BuildUrl(string call, string h)
        => $"{Url}?h={Uri.EscapeDataString(h)}&cdx={Uri.EscapeDataString(call)}&s=0&r={MaxRows}";

    /// <summary>The reports of the last minutes for call. One HTTP attempt, on ID change once retried with the new ID.
    /// Returns an empty list on error; the second tuple element the error text — for the txt diagnosis.</summary>
    public static async Task<(List<RbnSpot> Spots, string? Error)> FetchAsync(string call, double minutes, CancellationToken ct)
    {
        string c = (call ?? "").Trim().ToUpperInvariant();
        // Under 3 characters, no request is made.
        if (c.Length < 3) return (new List<RbnSpot>(), "no callsign");
        var (l, why) = await FetchCore(c, minutes, ct).ConfigureAwait(false);
        if (why != null) LogError(c, why); else _loggedError = null;
        return (l, why);
    }

    // GET; if the reply carries a new ID, redo it with that ID (once).
    private static async Task<(List<RbnSpot> Spots, string? Error)> FetchCore(string c, double minutes, CancellationToken ct)
    {
        // Caller cancellation propagates. The listed failures become an empty list plus the
        // message.
        try
        {
            // There are at most two requests, and the second only follows an ID change.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var (code, body) = await Get(BuildUrl(c, _h), ct).ConfigureAwait(false);
                List<RbnSpot> list;
                string? newH, err;
                try { list = Parse(body, c, minutes, DateTime.UtcNow, out newH, out err); }
                catch (JsonException) { return (new List<RbnSpot>(), code is >= 200 and < 300 ? "unknown reply" : $"HTTP {code}"); }
                if (list != null) return (list, null);                 // Reply — an empty list is valid (no reports).
                if (newH is { } h && h != _h && attempt == 0)          // ID problem: take the new ID and retry once.
                {
                    ZbLog.Info("RBN-Run", "ID changed " + _h + " → " + h);
                    _h = h;
                    continue;
                }
                // The error text from the body takes precedence over the status code.
                return (new List<RbnSpot>(), err ?? (code is >= 200 and < 300 ? "unknown reply" : $"HTTP {code}"));
            }
            return (new List<RbnSpot>(), "unknown reply");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return (new List<RbnSpot>(), "Timeout"); }                     // HttpClient.Timeout.
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidOperationException)
        { return (new List<RbnSpot>(), ex.Message); }
    }

    /// <summary>Parser, separate so the test can run with a saved JSON body. null on return: request was rejected (new verH → retry with it).</summary>
    public static List<RbnSpot> Parse(string json, string call, double minutes, DateTime nowUtc, out string? verH, out string? error)
    {
        verH = null; error = null;
        using var jd = JsonDocument.Parse(json);
        var root = jd.RootElement;
        if (root.ValueKind != JsonValueKind.Object) { error = "unknown reply"; return null!; }
        if (root.TryGetProperty("error", out var errEl))
        {
            if (root.TryGetProperty("ver_h", out var vh) && vh.ValueKind == JsonValueKind.String) verH = vh.GetString();
            error = "RBN website reports an error " + errEl.ToString();
            return null!;
        }
        var outList = new List<RbnSpot>();
        // A reply without a "spots" object is a valid empty result, not an error.
        if (!root.TryGetProperty("spots", out var spots) || spots.ValueKind != JsonValueKind.Object) return outList;
        // One row per skimmer and band; the newest report wins.
        var best = new Dictionary<(string, int), RbnSpot>();
        foreach (var prop in spots.EnumerateObject())
        {
            var v = prop.Value;
            // Age sits at index 6, so shorter arrays are skipped.
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() < 7) continue;
            string sk = Str(v[0]).ToUpperInvariant();
            int cut = sk.IndexOf('-'); if (cut > 0) sk = sk[..cut];                      // Keep the call sign only, drop the suffixes.
            if (!double.TryParse(Str(v[1]), NumberStyles.Float, CultureInfo.InvariantCulture, out var fkHz) || fkHz <= 0)
                continue;
            string spotted = Str(v[2]).ToUpperInvariant();
            if (!string.Equals(spotted, call, StringComparison.OrdinalIgnoreCase)) continue;   // Only our call sign.
            int snr = Int(v[3]);
            int speed = Int(v[4]);
            int age = Int(v[6]);
            // Age is in seconds. With minutes = 15, ages 0..900 are kept.
            if (age < 0 || age > minutes * 60.0) continue;
            int at = v.GetArrayLength() > 8 ? Int(v[8]) : 0;     // Mode flag; 1 = CW.
            // Example: age 120 gives nowUtc minus 2 minutes.
            var utc = nowUtc.AddSeconds(-age);
            int band = PropBands.IndexOf(Core.Sdr.BandPlan.ForFrequency(fkHz * 1000.0)?.Name);
            // Mode and unit are filled only for flag 1; the free-text type is always empty.
            var rs = new RbnSpot(sk, fkHz, spotted, at == 1 ? "CW" : "", snr, speed, at == 1 ? "WPM" : "", "", utc, band);
            var k = (sk, band);
            // Strict comparison: on equal times the first entry seen is kept.
            if (!best.TryGetValue(k, out var old) || old.Utc < rs.Utc) best[k] = rs;
        }
        outList.AddRange(best.Values.OrderByDescending(x => x.Utc));
        return outList;
    }

    /// <summary>Cumulate: one row per skimmer and band (newest wins),
    /// anything older than minutes falls off.</summary>
    public static List<RbnSpot> Merge(IEnumerable<RbnSpot> old, IEnumerable<RbnSpot> fresh, DateTime nowUtc, double minutes)
    {
        // A report exactly at the limit is kept.
        var lim = nowUtc.AddMinutes(-minutes);
        var map = new Dictionary<(string, int), RbnSpot>();
        foreach (var s in old.Concat(fresh))
        {
            if (s.Utc < lim) continue;
            // The skimmer is upper-cased for the key so case variants collapse into one row.
            var k = (s.Skimmer.ToUpperInvariant(), s.Band);
            // Old entries come first, so on equal times the old row survives.
            if (!map.TryGetValue(k, out var cur) || cur.Utc < s.Utc) map[k] = s;
        }
        return map.Values.OrderByDescending(x => x.Utc).ToList();
    }

    private static string Str(JsonElement e) => e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : e.ToString();

    /// <summary>
    /// A non-integer falls back to parsing the text, then to 0. Example: "12" gives 12, while 12.5
    /// and "x" give 0.
    /// </summary>
    private static int Int(JsonElement e)
        => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i) ? i
         : int.TryParse(Str(e), NumberStyles.Integer, CultureInfo.InvariantCulture, out var j) ? j : 0;
}
