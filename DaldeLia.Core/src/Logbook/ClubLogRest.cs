/*
 * Wraps a Club Log REST API behind bearer-token calls: single and chunked QSO uploads, a token
 * check, and download of the OQRS user list. Each call builds its request through Req, counts it
 * in Requests, and on a non-OK status turns status, body and Retry-After into a message with
 * ErrorText. Successful upload replies pass through ParseItem, which turns each entry into an
 * ItemResult. The OQRS list is parsed into a case-insensitive call set, saved as a gzip text file,
 * and reread by LoadOqrs, with OqrsDue deciding when to fetch it again.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Logbook;

/// <summary>
/// Club-Log-REST-API: QSO-Upload einzeln (<c>POST /qso</c>) oder im Batch
/// (<c>POST /qso/batch</c>, bis zu 100 je Anfrage), Token-Prüfung und
/// OQRS-Nutzerliste, jeweils mit Bearer-Token. Das Token reicht der Aufrufer
/// herein; es geht nur in den Authorization-Kopf der Anfrage.
/// </summary>
public sealed class ClubLogRest
{
    /// <summary>Höchstzahl QSOs je Batch-Anfrage (API-Regel).</summary>
    public const int BatchMax = 100;

    /// <summary>
    /// Supplied by the caller and never disposed here, so the caller owns its lifetime.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>Dateiname der zwischengespeicherten OQRS-Liste.</summary>
    public const string UsersFile = "clublog-oqrs.txt.gz";

    /// <summary>Zahl der bisher gesendeten HTTP-Anfragen.</summary>
    public int Requests { get; private set; }

    /// <summary>
    /// Settable so the endpoint can be redirected; a trailing slash is tolerated because Req strips
    /// it.
    /// </summary>
    public string BaseUrl { get; set; } = "https://clublog.org/api/v1";

    public ClubLogRest(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Every path passed in starts with "/", so trimming trailing slashes from BaseUrl keeps the
    /// joined URL free of a double slash. The token is trimmed because stray whitespace would
    /// corrupt the Authorization header. A body is attached only when json is given, which keeps
    /// the GET calls body-less.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod m, string path, string token,
        string? json = null)
    {
        var req = new HttpRequestMessage(m, BaseUrl.TrimEnd('/') + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
            token.Trim());
        if (json is not null)
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>Lesbarer Fehlertext zu einer Nicht-Erfolgs-Antwort, ergänzt um
    /// die Meldung des Servers (sofern vorhanden).</summary>
    public static string ErrorText(HttpStatusCode code, string body,
        string? retryAfter = null)
    {
        // Stays empty when the body is valid JSON without a usable message, so only the status
        // text is returned.
        string detail = "";
        try
        {
            // An empty or non-JSON body throws JsonException here, which the catch turns into a
            // truncated raw excerpt (empty body gives an empty detail).
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A nested error.message is preferred; a top-level message is used only when the
            // nested form is absent.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.Object
                && err.TryGetProperty("message", out var em)
                && em.ValueKind == JsonValueKind.String)
                detail = em.GetString() ?? "";
            else if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String)
                detail = m.GetString() ?? "";
        }
        catch (JsonException)
        {
            // Caps raw non-JSON bodies, such as HTML error pages, at 120 characters.
            detail = body.Length > 120 ? body.Substring(0, 120) : body;
        }
        int c = (int)code;
        // The >= 500 arm comes first, so every server error gets the do-not-retry text whatever
        // its exact code. Example: 429, retryAfter "30", body {"error":{"message":"x"}} gives
        // "…limit reached (HTTP 429) – only in 30 s again: x".
        string text = c switch
        {
            >= 500 => $"Club Log: server error (HTTP {c}) – do not retry immediately, the QSO may already have arrived",
            401 => "Club Log token invalid, revoked, or missing (HTTP 401) – please enter a valid token in Setup → QSL",
            403 => "Club Log: access denied (HTTP 403) – does the callsign belong to this Club Log account?",
            404 => "Club Log: not found (HTTP 404)",
            409 => "Club Log: already processed (HTTP 409)",
            422 => "Club Log: rejected (HTTP 422)",
            429 => "Club Log: daily or per-minute limit reached (HTTP 429)"
                   + (retryAfter is not null ? " – only in " + retryAfter + " s again" : ""),
            _ => $"Club Log: HTTP {c}"
        };
        return detail.Length > 0 ? text + ": " + detail : text;
    }

    /// <summary><c>POST /qso/batch</c> – bis zu 100 QSOs je Anfrage:
    /// <c>{"qsos":[{"call":…,"adif":…}, …]}</c>; je Eintrag das Ergebnis
    /// in derselben Reihenfolge.</summary>
    public async Task<BatchResult> UploadBatchAsync(string token,
        string ownCall, IReadOnlyList<LogQso> qsos,
        CancellationToken ct = default)
    {
        // Indexed like the input list; slots stay null for QSOs whose chunk was never sent or
        // whose result never came back.
        var res = new ItemResult[qsos.Count];
        int reqs = 0;
        // Chunks of BatchMax: 250 QSOs give requests at offsets 0, 100 and 200, the last holding
        // 50.
        for (int first = 0; first < qsos.Count; first += BatchMax)
        {
            var part = qsos.Skip(first).Take(BatchMax).ToList();
            var body = "{\"qsos\":[" + string.Join(",",
                part.Select(q => Body(ownCall, q))) + "]}";
            using var req = Req(HttpMethod.Post, "/qso/batch", token, body);
            Requests++;
            reqs++;
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            string text = await resp.Content.ReadAsStringAsync(ct)
                                            .ConfigureAwait(false);
            // Only 200 counts as batch success. On failure, earlier chunks keep their results and
            // the error text goes in Stop.
            if (resp.StatusCode != HttpStatusCode.OK)
                return new BatchResult(res, ErrorText(resp.StatusCode, text,
                                                      RetryAfter(resp)), reqs);
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (!doc.RootElement.TryGetProperty("results", out var arr)
                    || arr.ValueKind != JsonValueKind.Array)
                    return new BatchResult(res,
                        "Club Log: reply without “results”", reqs);
                // Results are placed by their "index" field relative to the chunk. A missing or
                // out-of-range index falls back to the entry's position in the reply array.
                int fallback = 0;       // falls "index" fehlt/aus dem Ruder läuft
                foreach (var e in arr.EnumerateArray())
                {
                    int idx = e.TryGetProperty("index", out var ix)
                        && ix.ValueKind == JsonValueKind.Number
                        && ix.TryGetInt32(out int i) && i >= 0 && i < part.Count
                        ? i : fallback;
                    // The fallback can pass the chunk size when the reply has surplus entries;
                    // such entries are skipped instead of landing in the next chunk's slots.
                    if (idx < part.Count) res[first + idx] = ParseItem(e);
                    fallback++;
                }
            }
            catch (JsonException)
            {
                // A parse failure stops the batch after this chunk, and its slots stay null.
                return new BatchResult(res, "Club Log: unreadable reply", reqs);
            }
        }
        return new BatchResult(res, null, reqs);
    }

    /// <summary>Einzelne QSO (<c>POST /qso</c>); gibt den Ausgang je QSO zurück.</summary>
    public async Task<ItemResult> UploadOneAsync(string token, string ownCall,
        LogQso q, CancellationToken ct = default)
    {
        // Same body shape as one batch entry, posted on its own.
        using var req = Req(HttpMethod.Post, "/qso", token, Body(ownCall, q));
        Requests++;
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Unlike the batch call, 201 Created is also accepted here.
        if (resp.StatusCode is HttpStatusCode.OK or HttpStatusCode.Created)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                return ParseItem(doc.RootElement);
            }
            catch (JsonException)
            {
                // Status "" marks a reply that arrived but could not be read, which callers can
                // tell apart from the "http" status below.
                return new ItemResult(false, false, "", null,
                                      "Club Log: unreadable reply");
            }
        }
        // Every status besides 200 and 201 ends up here with status "http" and the ErrorText
        // message.
        return new ItemResult(false, false, "http", null,
            ErrorText(resp.StatusCode, text, RetryAfter(resp)));
    }

    /// <summary>Ausgang einer einzelnen QSO-Anmeldung.</summary>
    public sealed record ItemResult(
        bool Ok,                // REST hat die QSO endgültig entgegengenommen
        bool Duplicate,         // „schon bekannt”
        string Status,          // created/duplicate/updated/rejected, "http" oder ""
        long? QsoId,
        string Message);

    /// <summary>Ergebnis einer Batch-Anmeldung – je QSO (<b>selber</b> Index)
    /// ein Ergebnis oder <see langword="null"/>, wenn dafür keines kam.</summary>
    public sealed record BatchResult(
        IReadOnlyList<ItemResult?> Items,
        string? Stop,           // Fehlertext des Abbruchs / null = alle gegeben
        int HttpRequests);

    /// <summary>
    /// Fields with the wrong JSON type are read as empty, null or false, so a malformed entry
    /// yields a not-Ok result instead of throwing.
    /// </summary>
    private static ItemResult ParseItem(JsonElement e)
    {
        string status = (e.TryGetProperty("status", out var st)
            && st.ValueKind == JsonValueKind.String ? st.GetString() : "") ?? "";
        long? id = e.TryGetProperty("qsoid", out var qi)
            && qi.ValueKind == JsonValueKind.Number
            && qi.TryGetInt64(out long v) ? v : null;
        string message = e.TryGetProperty("message", out var m)
            && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
        string warning = e.TryGetProperty("warning", out var w)
            && w.ValueKind == JsonValueKind.String ? w.GetString() ?? "" : "";
        bool testMode = e.TryGetProperty("test_mode", out var tm)
            && tm.ValueKind == JsonValueKind.True;
        // Status is compared in lower case but kept in that form in the record, so callers see
        // "created" even for "Created".
        string st2 = status.ToLowerInvariant();
        // Any message containing "dropped" overrides an accepting status and forces Ok to false.
        bool dropped = message.Contains("dropped", StringComparison.OrdinalIgnoreCase);
        // Test-mode replies are never Ok, because nothing was stored.
        bool ok = (st2 is "created" or "duplicate" or "updated")
            && !dropped && !testMode;
        // The testMode conditional binds the whole "entered" text, so the qsoid suffix appears
        // only outside test mode. Example: created, qsoid 42 gives "Club Log: entered (qsoid 42)".
        string human = st2 switch
        {
            "created" => testMode ? "Club Log: test token – checked, nothing saved"
                                  : "Club Log: entered"
                + (id is null ? "" : $" (qsoid {id})"),
            "duplicate" => "Club Log: already present (duplicate)",
            "updated" => "Club Log: updated",
            "rejected" => "Club Log: rejected",
            _ => $"Club Log: unclear reply “{status}“"
        };
        if (dropped) { ok = false; human = "Club Log: discarded"; }
        // The server message is appended for every status except created, whose text already
        // carries the qsoid.
        if (message.Length > 0 && st2 != "created")
            human += " – " + message;
        if (warning.Length > 0) human += " (note: " + warning + ")";
        // Duplicate is set only for the status "duplicate", alongside Ok.
        return new ItemResult(ok, st2 == "duplicate", st2, id, human);
    }

    /// <summary>Antwortkopf <c>Retry-After</c> – bei 429 wie viele Sekunden
    /// warten.</summary>
    private static string? RetryAfter(HttpResponseMessage r)
        => r.Headers.RetryAfter?.Delta is { } d ? ((int)d.TotalSeconds).ToString()
           : r.Headers.TryGetValues("Retry-After", out var v) ? v.FirstOrDefault()
           : null;


    /// <summary>
    /// The own call is trimmed and upper-cased. The dictionary serializer escapes quotes and
    /// control characters in the ADIF text.
    /// </summary>
    private static string Body(string ownCall, LogQso q) =>
        JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["call"] = ownCall.Trim().ToUpperInvariant(),
            ["adif"] = q.ToAdif()
        });

    // ---- Info: /me/usage (Link-Prüfung) ------------------------------------

    /// <summary>
    /// Prüft das Token über /me/usage; nennt, falls vorhanden, die
    /// QSO-Uploads je Tag.
    /// </summary>
    public async Task<QslResult> TestAsync(string token,
                                           CancellationToken ct = default)
    {
        // days=1 limits the usage report to one day.
        using var req = Req(HttpMethod.Get, "/me/usage?days=1", token);
        Requests++;
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A non-OK status means the token check failed, and the message from ErrorText explains
        // why.
        if (resp.StatusCode != HttpStatusCode.OK)
            return new QslResult(false,
                ErrorText(resp.StatusCode, body, RetryAfter(resp)));
        string uses = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Any numeric property whose name contains qso_uploads_per_day is used; if several
            // match, the last one wins. The number is printed as its raw JSON text.
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Name.Contains("qso_uploads_per_day", StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == JsonValueKind.Number)
                    uses = $", {p.Value} QSO-Uploads/Tag";
        }
        catch (JsonException ex)
        {
            // An unreadable usage body still counts as a valid token, because the 200 status
            // already proved that.
            ZbLog.Ignored("ClubLogRest.Catch1", ex);
        }
        return new QslResult(true, "Club Log: token valid (REST API)" + uses);
    }

    // ---- REST: OQRS-Nutzerliste (GET /reference/clublog-users) ------------

    /// <summary>Höchstalter der zwischengespeicherten OQRS-Nutzerliste.</summary>
    public static readonly TimeSpan UsersMaxAge = TimeSpan.FromDays(7);

    /// <summary>Lädt die OQRS-Nutzerliste (mit Token), liest sie – auch als
    /// ZIP – und speichert sie unter <paramref name="cachePath"/>.</summary>
    public async Task<(bool Ok, string Message,
                       HashSet<string>? Set)> RefreshOqrsAsync(
        string token, string cachePath,
        CancellationToken ct = default)
    {
        using var req = Req(HttpMethod.Get, "/reference/clublog-users", token);
        Requests++;
        // Only the headers are awaited here. The body is then copied into an expandable
        // MemoryStream so its first bytes can be checked with GetBuffer and the stream rewound for
        // parsing.
        using var resp = await _http.SendAsync(req,
            HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (resp.StatusCode != HttpStatusCode.OK)
            return (false, ErrorText(resp.StatusCode,
                await resp.Content.ReadAsStringAsync(ct)
                          .ConfigureAwait(false), RetryAfter(resp)),
                null);
        using var ms = new MemoryStream();
        await resp.Content.CopyToAsync(ms, ct).ConfigureAwait(false);
        ms.Position = 0;
        HashSet<string> set;
        try
        {
            // The leading "PK" bytes tell a ZIP archive from plain JSON.
            bool zip = ms.Length > 4 && ms.GetBuffer()[0] == 0x50
                       && ms.GetBuffer()[1] == 0x4B;      // "PK" – ZIP
            if (zip)
            {
                // leaveOpen keeps ms usable after the archive is disposed, although nothing reads
                // it afterwards.
                using var za = new System.IO.Compression.ZipArchive(ms,
                    System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);
                // A .json entry is preferred; otherwise the first entry is used whatever its name.
                var entry = za.Entries.FirstOrDefault(e => e.Name.EndsWith("." +
                    "json", StringComparison.OrdinalIgnoreCase)) ?? za.Entries.FirstOrDefault();
                if (entry is null) return (false, "Club Log: user list empty", null);
                using var es = entry.Open();
                set = ParseOqrs(es);
            }
            else set = ParseOqrs(ms);
        }
        catch (Exception ex) when (ex is JsonException
            or InvalidDataException)
        {
            ZbLog.Ignored("ClubLog.Oqrs", ex);
            return (false, "Club Log: user list not readable (" +
                ex.GetType().Name + ")", null);
        }
        // The cache is written only after a successful parse, so a failed download leaves the
        // previous file in place. An IO error while saving propagates.
        SaveOqrs(cachePath, set);
        return (true, $"Club Log: OQRS list loaded ({set.Count} callsigns with OQRS)",
                set);
    }

    /// <summary>Liest aus der Nutzerliste (JSON-Array oder Objekte je Call,
    /// beliebig verschachtelt) die Calls mit gesetztem OQRS-Flag (ein Call
    /// kann mehrere Flags haben – irgendeins reicht).</summary>
    public static HashSet<string> ParseOqrs(Stream json)
    {
        // Case-insensitive, so calls differing only in case are one entry.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var doc = JsonDocument.Parse(json,
            new JsonDocumentOptions { AllowTrailingCommas = true });
        // Walk adds to set through the closure, so no value needs returning.
        Walk(doc.RootElement, null);
        return set;

        // In an object, a call or callsign field names the call; failing that, the property name
        // it sits under is used. Once a flagged call is added, its children are not searched
        // further. Example: {"DL1ABC":{"oqrs":"Y"}} yields DL1ABC, while array elements get no key
        // and need their own call field.
        void Walk(JsonElement e, string? key)
        {
            if (e.ValueKind == JsonValueKind.Object)
            {
                string? call = CallOf(e) ?? key;
                if (call is not null && OqrsFlag(e))
                    set.Add(call.Trim().ToUpperInvariant());
                else foreach (var p in e.EnumerateObject())
                    if (p.Value.ValueKind is JsonValueKind.Object
                        or JsonValueKind.Array)
                        Walk(p.Value, p.Name);
            }
            else if (e.ValueKind == JsonValueKind.Array)
                foreach (var c in e.EnumerateArray()) Walk(c, null);
        }
    }

    /// <summary>
    /// Checks direct properties only: any name containing "oqrs" counts when its value is truthy,
    /// or when it is an object whose "enabled" field is truthy.
    /// </summary>
    internal static bool OqrsFlag(JsonElement o)
    {
        foreach (var p in o.EnumerateObject())
        {
            if (p.Name.Contains("oqrs", StringComparison.OrdinalIgnoreCase)
                && Truthy(p.Value)) return true;
            if (p.Value.ValueKind == JsonValueKind.Object
                && p.Name.Contains("oqrs", StringComparison.OrdinalIgnoreCase)
                && p.Value.TryGetProperty("enabled", out var en)
                && Truthy(en)) return true;
        }
        return false;
    }

    /// <summary>
    /// Numbers count only when they fit an Int32 and are non-zero, so 0.5 is false. Strings count
    /// only for Y, YES, 1 or TRUE, ignoring case and surrounding whitespace.
    /// </summary>
    internal static bool Truthy(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.Number => v.TryGetInt32(out int i) && i != 0,
        JsonValueKind.String => (v.GetString() ?? "").Trim().ToUpperInvariant()
            is "Y" or "YES" or "1" or "TRUE",
        _ => false
    };

    /// <summary>
    /// call takes precedence over callsign, and a non-string value in either field is ignored.
    /// </summary>
    internal static string? CallOf(JsonElement o)
        => o.TryGetProperty("call", out var c)
           && c.ValueKind == JsonValueKind.String ? c.GetString()
         : o.TryGetProperty("callsign", out var d)
           && d.ValueKind == JsonValueKind.String ? d.GetString() : null;

    /// <summary>OQRS-Liste als gepackte Textdatei (UTF-8, ein Call je
    /// Zeile) – atomar.</summary>
    public static void SaveOqrs(string path, HashSet<string> set)
    {
        // Creates the target folder when the path has one; a bare file name goes to the working
        // directory.
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The list is written to a temporary file first, so readers never see a half-written
        // cache.
        string tmp = path + ".tmp";
        // The nested usings dispose writer, gzip and file before the move, which flushes the
        // compressed trailer; moving earlier would leave a truncated archive.
        using (var fs = File.Create(tmp))
        using (var gz = new System.IO.Compression.GZipStream(fs,
                   System.IO.Compression.CompressionLevel.Optimal))
        using (var w = new StreamWriter(gz, new UTF8Encoding(false)))
            foreach (string c in set.OrderBy(x => x, StringComparer.Ordinal))
                w.WriteLine(c);
        // Overwrites any existing cache in one rename.
        File.Move(tmp, path, true);
    }

    /// <summary>OQRS-Liste laden; <see langword="null"/> wenn es sie nicht gibt
    /// oder sie nicht lesbar ist.</summary>
    public static HashSet<string>? LoadOqrs(string path)
    {
        // A missing file is null, the same as an unreadable one, so callers need only one null
        // check.
        if (!File.Exists(path)) return null;
        try
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var fs = File.OpenRead(path);
            using var gz = new System.IO.Compression.GZipStream(fs,
                System.IO.Compression.CompressionMode.Decompress);
            using var r = new StreamReader(gz);
            string? l;
            // Lines are trimmed and blank lines are skipped. The reader uses its UTF-8 default,
            // which matches the BOM-less file SaveOqrs writes.
            while ((l = r.ReadLine()) is not null)
                if (l.Trim().Length > 0) set.Add(l.Trim());
            return set;
        }
        catch (Exception ex)
        {
            ZbLog.Ignored("ClubLog.LoadOqrs", ex);
            return null;
        }
    }

    /// <summary>Ist die OQRS-Nutzerliste fällig (nie geladen oder älter als
    /// <see cref="UsersMaxAge"/>)?</summary>
    public static bool OqrsDue(string path, DateTime nowUtc)
        => !File.Exists(path)
           || nowUtc - File.GetLastWriteTimeUtc(path) > UsersMaxAge;
}
