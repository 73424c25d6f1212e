using System.Globalization;
using System.Text.RegularExpressions;

namespace DaldeLia.Core.Logbook;

/// <summary>
/// LoTW confirmations back: at most once per UTC day a query <c>qso_query=1&amp;qso_qsl=yes&amp;qso_qsldetail=yes</c>
/// (web login: user + <b>password</b>) is sent to LoTW → the received QSO records are matched against the logbook
/// and the confirmation stamp is set (call + QSO date/time ±30 min + band + mode class, a QSO is confirmed at most once).
/// <c>qso_qslsince</c> is stored (<c>lotw_qslsince</c>), and <c>lotw_abruf_tag</c> the processed day.
///
/// The pure core (<see cref="Parse"/>, <see cref="Assign"/>, day-check, URL) works without a server;
/// <see cref="FetchAsync"/> reads the report over the injected <see cref="HttpClient"/>.
/// </summary>
public sealed class LotwDownload : IDisposable
{
    /// <summary>Window for confirmation matching: ±30 min on QSO begin.</summary>
    public static readonly TimeSpan Match = TimeSpan.FromMinutes(30);

    public const string MetaSince = "lotw_qslsince";
    public const string MetaDay = "lotw_abruf_tag";
    public const string MetaLast = "lotw_abruf_ergebnis";

    public string Url { get; set; } = "https://lotw.arrl.org/lotwuser/lotwreport.adi";
    private readonly HttpClient _http;
    public int Requests { get; private set; }

    public LotwDownload(HttpClient http) => _http = http;

    private readonly CancellationTokenSource _stop = new();

    /// <summary>Cancels a running <see cref="RunAsync"/> (program exit).</summary>
    public void CancelPending() => _stop.Cancel();

    public void Dispose() => _stop.Dispose();

    public sealed record Fetch(bool Ok, string Message, List<Dictionary<string, string>> Records, string? LastQsl);

    public sealed record Outcome(bool Ok, string Message, int Received, int NewConfirmed, int NewCountries, int Unmatched);

    /// <summary>Prerequisite check: LoTW user and password (web login). <c>null</c> = OK.</summary>
    public static string? NotReady(QslAccess a)
        => a.LotwUser.Trim().Length == 0 || a.LotwPassword.Length == 0
            ? "LoTW fetch: LoTW user and password (web login lotw.arrl.org) are missing – Setup → QSL"
            : null;

    /// <summary>"At most once a day": <c>lotw_abruf_tag</c> ≠ UTC date of <paramref name="nowUtc"/>.</summary>
    public static bool Due(LogDb db, DateTime nowUtc)
        => db.Meta(MetaDay) != nowUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The query URL. The password stays in the URL (the server query needs it); error texts are passed
    /// through <see cref="QslUpload.Scrub"/>. <c>qso_qslsince</c> limits the reply to newer confirmations.
    /// </summary>
    public string BuildUrl(QslAccess a, string? since)
    {
        // The user is trimmed but the password is sent as entered, matching NotReady.
        List<string> p = ["login=" + Uri.EscapeDataString(a.LotwUser.Trim()),
                          "password=" + Uri.EscapeDataString(a.LotwPassword),
                          "qso_query=1", "qso_qsl=yes", "qso_qsldetail=yes"];
        // A blank mark omits the parameter, so the reply holds all confirmations.
        if (!string.IsNullOrWhiteSpace(since))
            p.Add("qso_qslsince=" + Uri.EscapeDataString(since.Trim()));
        return Url + "?" + string.Join("&", p);
    }

    public async Task<Fetch> FetchAsync(QslAccess a, string? since, CancellationToken ct = default)
    {
        string? blocked = NotReady(a);
        if (blocked != null)
            return new Fetch(false, blocked, [], null);
        string body;
        try
        {
            // Counts attempts, including ones that fail or time out.
            Requests++;
            using var resp = await _http.GetAsync(BuildUrl(a, since), ct).ConfigureAwait(false);
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new Fetch(false, $"LoTW fetch: HTTP {(int)resp.StatusCode}", [], null);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new Fetch(false, "LoTW fetch: no reply (timeout)", [], null);
        }
        catch (HttpRequestException e)
        {
            return new Fetch(false, "LoTW fetch: no connection – " + QslUpload.Scrub(e.Message, a), [], null);
        }
        return Parse(body, a);
    }

    /// <summary>
    /// LoTW reply → QSO records or error message. Anything without <c>&lt;eoh&gt;</c> is an error
    /// (e.g. an HTML page for a wrong login). <c>&lt;APP_LoTW_LASTQSL:n&gt;</c> is the high-water mark for the
    /// next <c>qso_qslsince</c>.
    /// </summary>
    public static Fetch Parse(string body, QslAccess a)
    {
        if (body.IndexOf("<eoh>", StringComparison.OrdinalIgnoreCase) < 0)
        {
            string clean = QslUpload.Scrub(body, a);
            // The check runs on the raw body but returns fixed text, so no part of the reply is
            // echoed for a login failure.
            if (Regex.IsMatch(body, "password|incorrect|login", RegexOptions.IgnoreCase))
                return new Fetch(false, "LoTW fetch: login denied (check LoTW user/password)", [], null);
            // Long replies are cut to 80 characters: a 200-character page shows its first 80 plus
            // " …".
            return new Fetch(false, "LoTW fetch: unexpected reply – " + (clean.Length > 80 ? clean[..80] + " …" : clean), [], null);
        }
        var last = Regex.Match(body, @"<APP_LoTW_LASTQSL:\d+>([^<\r\n]+)", RegexOptions.IgnoreCase);
        // Entries without CALL carry no usable contact and are dropped.
        var recs = AdifReader.Parse(body).Where(r => r.ContainsKey("CALL")).ToList();
        return new Fetch(true, $"{recs.Count} confirmations read", recs, last.Success ? last.Groups[1].Value.Trim() : null);
    }

    public static string Text(int neu, int newCountries)
        => neu == 0 ? "LoTW: no new confirmations"
                    : $"LoTW: {neu} {(neu == 1 ? "new confirmation" : "new confirmations")}, of them {newCountries} {(newCountries == 1 ? "new country" : "new countries")}";

    private static string Norm(string? s) => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Confirmation records → (local QSO id, received record) pairs. <b>Only</b> QSL_RCVD Y/V with call,
    /// time (within ±30 min), band and mode class equal; a local QSO gets at most one confirmation (the closest
    /// in time wins). No match → unmatched.
    /// </summary>
    public static List<(long QsoId, IReadOnlyDictionary<string, string> LotwRecord)> Assign(
        IReadOnlyList<LogQso> qsos, IEnumerable<Dictionary<string, string>> records, out int unmatched)
    {
        unmatched = 0;
        // QSOs without a start time cannot be time-matched and are left out; calls are grouped
        // case-insensitively so "dl1abc" finds "DL1ABC".
        var byCall = qsos.Where(q => q.StartUtc.HasValue)
            .GroupBy(q => q.Call, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<long>();
        var pairs = new List<(long, IReadOnlyDictionary<string, string>)>();
        foreach (var rec in records)
        {
            string rcvd = Norm(rec.GetValueOrDefault("QSL_RCVD"));
            // Records not marked Y or V are skipped without counting as unmatched.
            if (rcvd is not ("Y" or "V"))
                continue;
            var r = LogQso.FromFields(rec);
            // A record without a usable time, or whose call is not in the log, counts as
            // unmatched.
            if (r.StartUtc is not DateTime t || !byCall.TryGetValue(r.Call, out var list))
            {
                unmatched++;
                continue;
            }
            var cls = LogStats.ClassOf(r.Mode);
            // Records are handled in the order received, so a QSO taken by an earlier record is no
            // longer offered to later ones even if they are closer in time. Example: QSO at 12:00
            // and a record at 12:20 is 20 min apart and matches; a record at 12:31 is 31 min apart
            // and does not.
            var q = list.Where(q => !used.Contains(q.Id) && q.Band == r.Band && LogStats.ClassOf(q.Mode) == cls
                                    && Math.Abs((q.StartUtc!.Value - t).TotalMinutes) <= Match.TotalMinutes)
                .OrderBy(q => Math.Abs((q.StartUtc!.Value - t).TotalMinutes)).FirstOrDefault();
            if (q == null)
            {
                unmatched++;
                continue;
            }
            used.Add(q.Id);
            pairs.Add((q.Id, rec));
        }
        return pairs;
    }

    /// <summary>
    /// One full download: fetches → matches → sets confirmation stamp. <b>At most once a day</b>: the day is
    /// recorded even if there were no new confirmations.
    /// </summary>
    public async Task<Outcome> RunAsync(LogDb db, QslAccess a, DateTime nowUtc, CancellationToken ct = default)
    {
        string? since = db.Meta(MetaSince);
        using var run = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        var fetch = await FetchAsync(a, since, run.Token).ConfigureAwait(false);
        // The day is stored before the result is checked, so a failed fetch also uses up today's
        // attempt and Due stays false until the next UTC date.
        db.SetMetaValue(MetaDay, nowUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (!fetch.Ok)
        {
            db.SetMetaValue(MetaLast, fetch.Message);
            Diagnostics.ZbLog.Info("LoTW", fetch.Message);
            return new Outcome(false, fetch.Message, 0, 0, 0, 0);
        }
        var qsos = db.Query();
        // New countries are the confirmed DXCC entities after applying minus those confirmed
        // before.
        var before = LogStats.ConfirmedDxcc(qsos);
        var pairs = Assign(qsos, fetch.Records, out int unmatched);
        int neu = db.ApplyLotwConfirmations(pairs, nowUtc);
        int countries = LogStats.ConfirmedDxcc(db.Query()).Count(d => !before.Contains(d));
        // Shorter or missing marks keep the stored value, so the next query repeats from the
        // previous mark instead of from the start.
        if (fetch.LastQsl is { Length: >= 10 } last)
            db.SetMetaValue(MetaSince, last); // LoTW's high-water mark → next query only sees newer entries
        string text = Text(neu, countries);
        if (unmatched > 0)
            text += $" ({unmatched} without a matching QSO in the logbook)";
        db.SetMetaValue(MetaLast, text + " at " + nowUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC");
        Diagnostics.ZbLog.Info("LoTW", text);
        return new Outcome(true, text, fetch.Records.Count, neu, countries, unmatched);
    }
}
