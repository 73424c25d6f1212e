using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Rig;

namespace DaldeLia.Core.Logbook;

/// <summary>
/// Digital QSL upload: LoTW via the TrustedQSL CLI, Club Log
/// realtime, eQSL.cc, QRZ.com, HamQTH. HttpClient is passed in; errors are
/// reported as text, the upload must never knock anything over.
/// </summary>
public sealed class QslUpload : IDisposable
{
    private readonly HttpClient _http;

    /// <summary>
    /// The service URLs – standard HTTPS POST, plain text reply.
    /// </summary>
    public string ClubLogUrl { get; set; } = "https://clublog.org/realtime.php";

    /// <summary>
    /// Club Log REST client, used when the access works with a token. The
    /// dispatch here only decides the path.
    /// </summary>
    public ClubLogRest ClubLogRest { get; }
    public string EqslUrl { get; set; } = "https://www.eqsl.cc/qslcard/ImportADIF.cfm";
    public string QrzUrl { get; set; } = "https://logbook.qrz.com/api";
    public string HamQthUrl { get; set; } = "https://www.hamqth.com/qso_realtime.php";
    public string HamQthLoginUrl { get; set; } = "https://www.hamqth.com/xml.php";

    /// <summary>
    /// TQSL data directory (%APPDATA%\TrustedQSL) – read-only: list the station location names (station_data).
    /// Null = determine automatically.
    /// </summary>
    public string? TqslDataDir { get; set; }

    /// <summary>
    /// How long a TQSL process may run before it is cut off. A certificate password prompt
    /// nobody can see would otherwise keep the attempt hanging without a clean error message.
    /// </summary>
    public TimeSpan TqslTimeout { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Program version for the ADIF file header (PROGRAMVERSION) – 2.0.3, all services see the correct number in the file.
    /// </summary>
    public string ProgramVersion { get; set; } = "";

    public QslUpload(HttpClient http)
    {
        // The REST client shares the same HttpClient. This class never disposes it, so the caller
        // owns it.
        _http = http;
        ClubLogRest = new ClubLogRest(http);
    }

    /// <summary>Holds nothing of its own: the HttpClient belongs to the caller.</summary>
    public void Dispose() { }

    /// <summary>
    /// User agent so the services know which program delivers.
    /// </summary>
    public static HttpClient NewHttp(string version)
    {
        // This 45-second limit is what surfaces as the "no reply (timeout)" result.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        // The user agent falls back to "DaldeLia/0" when the version is empty.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DaldeLia/" + (version.Length > 0 ? version : "0"));
        return http;
    }

    /// <summary>
    /// Locally clear readiness: switched off or credentials missing.
    /// Null = uploadable.
    /// </summary>
    public static string? NotReady(QslService s, QslAccess a, bool ignoreOn = false)
    {
        if (!ignoreOn && !a.On(s))
        {
            return QslNames.Name(s) + " is not turned on in Setup → QSL";
        }
        switch (s)
        {
            case QslService.Lotw:
                if (a.TqslPath.Length == 0 || !File.Exists(a.TqslPath))
                {
                    return "TQSL (tqsl.exe) not found – Setup → QSL";
                }
                if (a.LotwLocation.Trim().Length == 0)
                {
                    return "no TQSL station location entered – Setup → QSL";
                }
                return null;
            case QslService.ClubLog:
                if (a.ClubLogUsesToken)
                {
                    // REST path – the token is checked before an attempt.
                    if (!a.ClubLogToken.Trim().StartsWith("cl_", StringComparison.Ordinal))
                    {
                        return "Club Log token must start with “cl_” – Setup → QSL";
                    }
                    if (a.ClubLogLogCall.Length == 0)
                    {
                        return "Club Log: Callsign (log) or own callsign is missing – Setup → QSL"; // 2.1.9: hint at the right place
                    }
                    return null;
                }
                // Passwords are never trimmed, because surrounding spaces may be part of them.
                // User names, e-mails, calls and keys are trimmed, here and in the requests.
                if (a.ClubLogEmail.Trim().Length == 0 || a.ClubLogPassword.Length == 0 || a.ClubLogCall.Trim().Length == 0)
                {
                    return "Club Log: e-mail, password, and callsign are missing – Setup → QSL";
                }
                // Club Log only issues the API key to programs on request.
                if (a.ClubLogApiKey.Trim().Length == 0)
                {
                    return "Club Log: API key missing (Club Log issues it to programs on request) – Setup → QSL";
                }
                return null;
            case QslService.Eqsl:
                return a.EqslUser.Trim().Length == 0 || a.EqslPassword.Length == 0
                    ? "eQSL: user and password are missing – Setup → QSL"
                    : null;
            case QslService.Qrz:
                return a.QrzApiKey.Trim().Length == 0
                    ? "QRZ.com: logbook API key missing – Setup → QSL"
                    : null;
            default: // HamQth
                return a.HamQthUser.Trim().Length == 0 || a.HamQthPassword.Length == 0
                    ? "HamQTH: user and password are missing – Setup → QSL"
                    : null;
        }
    }

    /// <summary>
    /// Condense the service reply to one-liner text – HTML stripped, Setup
    /// secrets anonymized, length capped. 2.0.7.
    /// </summary>
    public static string Scrub(string? text, QslAccess a)
    {
        // Tags are stripped before entities are decoded. An encoded "&lt;b&gt;" therefore survives
        // as a literal "<b>" instead of being removed. Secrets are replaced after decoding, so an
        // entity-encoded secret is masked too.
        var t = Regex.Replace(text ?? "", "<[^>]+>", " ");
        t = WebUtility.HtmlDecode(t);
        foreach (var s in a.Secrets())
        {
            t = t.Replace(s, "***", StringComparison.Ordinal);
        }
        // Whitespace is collapsed last, so line breaks and the spaces left by removed tags become
        // single spaces.
        t = Regex.Replace(t, @"\s+", " ").Trim();
        // The result is at most 200 characters plus " …". A 250-character reply keeps its first
        // 200.
        return t.Length <= 200 ? t : t[..200] + " …";
    }

    /// <summary>
    /// ADIF file from a record, with PROGRAMVERSION in the header – so every service
    /// sees the program number in its log and can answer when one goes missing.
    /// 2.0.3.
    /// </summary>
    private static string AdifFile(string record, string version, string? extra = null) =>
        AdifLog.Header(DateTime.UtcNow, version) + extra + record;

    /// <summary>
    /// Upload a logbook entry – async, but never throws (only the result record).
    /// </summary>
    public async Task<QslResult> UploadAsync(QslService s, QslAccess a, LogQso q,
        CancellationToken ct = default)
    {
        var ready = NotReady(s, a);
        if (ready is not null)
        {
            return new QslResult(false, ready);
        }
        try
        {
            return s switch
            {
                QslService.Lotw => await LotwAsync(a, q, ct).ConfigureAwait(false),
                QslService.ClubLog =>
                    // With a token the REST API, one QSO per call;
                    // otherwise the realtime form path.
                    a.ClubLogUsesToken ? await ClubLogRestOneAsync(a, q, ct).ConfigureAwait(false)
                                       : await ClubLogAsync(a, q.ToAdif(), ct).ConfigureAwait(false),
                QslService.Eqsl => await EqslAsync(a, q, ct).ConfigureAwait(false),
                QslService.Qrz => await QrzAsync(a, q.ToAdif(), ct).ConfigureAwait(false),
                _ => await HamQthAsync(a, q.ToAdif(), ct).ConfigureAwait(false),
            };
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the HttpClient's own timeout fired. A cancellation by the caller's
            // token falls through to the general catch and is also returned as a result, not
            // thrown.
            return new QslResult(false, "no reply (timeout)");
        }
        catch (HttpRequestException httpEx)
        {
            return new QslResult(false, "Connection failed: " + Scrub(httpEx.Message, a));
        }
        catch (Exception ex) // never take down
        {
            ZbLog.Ignored("QslUpload." + s, ex);
            return new QslResult(false, Scrub(ex.Message, a));
        }
    }

    /// <summary>
    /// HTTP POST with key-value pairs in the body; returns status and reply text.
    /// </summary>
    private async Task<(HttpStatusCode Code, string Body)> PostAsync(string url,
        IEnumerable<KeyValuePair<string, string>> form, CancellationToken ct)
    {
        using var content = new FormUrlEncodedContent(form);
        // The body is read whatever the status, so error replies can be shown.
        using var resp = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
        return (resp.StatusCode, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    // ---- LoTW / TQSL -----------------------------------------------------------

    /// <summary>
    /// Command line for tqsl.exe: -d (no date dialog), -u (upload to LoTW),
    /// -a compliant (reject a bad ADIF record immediately instead of at
    /// LoTW), -x (exit quietly). Public so a unit test can enforce the flags.
    /// </summary>
    public static List<string> TqslArgs(string location, string adiPath) =>
        new() { "-d", "-u", "-a", "compliant", "-x", "-l", location, adiPath };

    /// <summary>
    /// Plain text for the TQSL exit / final status codes.
    /// </summary>
    public static string TqslStatusText(int code) => code switch
    {
        0 => "uploaded",
        1 => "canceled (user)",
        2 => "rejected by LoTW",
        3 => "unexpected reply from the LoTW server",
        4 => "TQSL error",
        5 => "TQSLlib error",
        6 => "ADIF file not readable",
        7 => "Output file not writable",
        8 => "no QSOs processed – already uploaded (duplicate) or outside the time range",
        9 => "partially processed – some QSOs were duplicates",
        10 => "Command line invalid",
        11 => "no connection to LoTW",
        _ => $"TQSL status {code}",
    };

    /// <summary>
    /// A single QSO via TQSL.
    /// </summary>
    private Task<QslResult> LotwAsync(QslAccess a, LogQso q, CancellationToken ct) =>
        LotwRunAsync(a, q.ToAdif(), $"zb-lotw-{q.Id}", ct);

    /// <summary>
    /// TQSL start, file handling, status evaluation and timeout kill – shared by the single QSO and
    /// the batch run. Exceptions (e.g. IOException while writing the file) go to the caller. 2.0.9.
    /// </summary>
    private async Task<QslResult> LotwRunAsync(QslAccess a, string records, string name, CancellationToken ct)
    {
        var dir = Path.Combine(Path.GetTempPath(), "DaldeLia-LoTW");
        Directory.CreateDirectory(dir);
        // The UTC timestamp to the second plus six hex characters of a GUID keep two runs in the
        // same second from sharing one file.
        var adi = Path.Combine(dir, $"{name}-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..6]}.adi");
        // With Encoding.ASCII, characters outside ASCII are written as '?'. The file is written
        // before the try, so a write failure throws to the caller and there is nothing to delete.
        await File.WriteAllTextAsync(adi, AdifFile(records, ProgramVersion), Encoding.ASCII, ct)
            .ConfigureAwait(false);
        try
        {
            var psi = new ProcessStartInfo(a.TqslPath)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            // Each item is quoted as a separate argument, so a station location
            // containing spaces reaches TQSL as one value.
            psi.Arguments = ProcessArgs.Join(TqslArgs(a.LotwLocation.Trim(), adi));
            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("TQSL does not start");
            // Both pipes are drained before waiting for exit, so TQSL cannot block on a full
            // output buffer while this method waits for it to finish.
            var errTask = proc.StandardError.ReadToEndAsync();
            var outTask = proc.StandardOutput.ReadToEndAsync();
            // Kill after the deadline instead of waiting indefinitely on the
            // password prompt. 2.0.9: hint at the password prompt instead of the bare cancellation.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token fires on the deadline or on the caller's token. Both land in the
            // catch below, so a caller cancellation also kills TQSL and reports the "not
            // responding" text.
            cts.CancelAfter(TqslTimeout);
            try
            {
                await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed. A kill that fails, for example because the
                // process has just exited, is only logged so the result can still be returned.
                try { proc.Kill(entireProcessTree: true); } catch (Exception killEx) { ZbLog.Ignored("Tqsl.Kill", killEx); }
                return new QslResult(false,
                    $"TQSL is not responding ({TqslTimeout.TotalSeconds:0} s) – is it waiting for a certificate password? Then open TQSL once yourself, or use a certificate without a password");
            }
            var stdErr = await errTask.ConfigureAwait(false);
            var stdOut = await outTask.ConfigureAwait(false);
            // Standard error comes first in the combined text. When both streams carry a Final
            // Status line, the one from standard output is the later match and decides.
            var text = stdErr + "\n" + stdOut;
            var code = proc.ExitCode;
            // The word "Accepted" also appears in the documentation hints of the output, so do not trust the
            // exit code but specifically the LAST message line “Final Status: …(n)”.
            var last = Regex.Matches(text, @"Final Status:\s*(?<d>[^()\r\n]*)\((?<c>\d+)\)").LastOrDefault();
            if (last is not null && int.TryParse(last.Groups["c"].Value, out var final))
            {
                code = final;
            }
            var status = TqslStatusText(code);
            // Statuses 8 and 9 count as success with the duplicate flag, so those QSOs are
            // recorded as uploaded. Every other status is a failure.
            return code switch
            {
                0 => new QslResult(true, "LoTW: " + status),
                8 => new QslResult(true, "LoTW: " + status, true), // already present
                9 => new QslResult(true, "LoTW: " + status, true),
                _ => new QslResult(false, "LoTW: " + status +
                    (code is 4 or 5 ? " – " + Scrub(LastLines(text, 2), a) : "")),
            };
        }
        finally
        {
            // This runs on every path, including timeout and kill, so no ADIF file is left in the
            // temp folder. A failed delete is logged and never replaces the upload result.
            try { File.Delete(adi); }
            catch (Exception deleteEx) { ZbLog.Ignored("Tqsl.TempDelete", deleteEx); }
        }
    }

    /// <summary>
    /// The last N non-empty lines – the interesting (last) messages, not the whole
    /// TQSL documentation.
    /// </summary>
    private static string LastLines(string t, int n) =>
        string.Join(" ", t.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).TakeLast(n));

    public static string? FindTqsl()
    {
        var folders = new List<string>();
        foreach (var env in new[] { "ProgramFiles(x86)", "ProgramFiles", "ProgramW6432", "LOCALAPPDATA" })
        {
            var root = Environment.GetEnvironmentVariable(env);
            if (!string.IsNullOrEmpty(root))
            {
                folders.Add(Path.Combine(root, "TrustedQSL"));
                folders.Add(Path.Combine(root, "Programs", "TrustedQSL"));
                folders.Add(Path.Combine(root, "ARRL", "TrustedQSL"));
            }
        }
        // Folders are de-duplicated because several variables can name the same root. The first
        // existing tqsl.exe wins, and null is returned when none exists.
        return folders.Distinct().Select(f => Path.Combine(f, "tqsl.exe")).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The station location names read-only from the TQSL data directory (
    /// <c>station_data</c> file), empty list if not readable. 2.0.1.
    /// </summary>
    public List<string> TqslLocations()
    {
        var dataDir = TqslDataDir
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TrustedQSL");
        var file = Path.Combine(dataDir, "station_data");
        if (!File.Exists(file))
        {
            return new List<string>();
        }
        try
        {
            // Only a name attribute right after StationData is read. Entities are decoded and
            // repeated names are removed. Any read error gives an empty list.
            var names = Regex.Matches(File.ReadAllText(file), @"<StationData\s+name=""(?<n>[^""]*)""", RegexOptions.IgnoreCase)
                .Select(m => WebUtility.HtmlDecode(m.Groups["n"].Value))
                .Distinct()
                .ToList();
            return names;
        }
        catch (Exception rdEx)
        {
            ZbLog.Ignored("TqslLocations", rdEx);
            return new List<string>();
        }
    }

    // ---- Club Log --------------------------------------------------------------

    /// <summary>
    /// Club Log via the REST API (token): one QSO, the item result mapped to a QslResult
    /// including the Club Log QSO id.
    /// </summary>
    private async Task<QslResult> ClubLogRestOneAsync(QslAccess a, LogQso q, CancellationToken ct)
    {
        var item = await ClubLogRest.UploadOneAsync(a.ClubLogToken, a.ClubLogLogCall, q, ct).ConfigureAwait(false);
        return new QslResult(item.Ok, Scrub(item.Message, a), item.Duplicate) { ClubLogQsoId = item.QsoId };
    }

    private async Task<QslResult> ClubLogAsync(QslAccess a, string record, CancellationToken ct)
    {
        var (code, text) = await PostAsync(ClubLogUrl, new Dictionary<string, string>
        {
            ["email"] = a.ClubLogEmail.Trim(),
            ["password"] = a.ClubLogPassword,
            ["callsign"] = a.ClubLogCall.Trim().ToUpperInvariant(),
            ["adif"] = record,
            ["api"] = a.ClubLogApiKey.Trim(),
        }, ct).ConfigureAwait(false);
        var status = code;
        var body = text;
        var reply = Scrub(body, a);
        // Any 200 reply is success. "dupe" anywhere in the raw body, in any case, marks a
        // duplicate.
        if (status == HttpStatusCode.OK)
        {
            // HTTP 200 counts as success; "dupe" in the body marks a duplicate.
            return Regex.IsMatch(body, "dupe", RegexOptions.IgnoreCase)
                ? new QslResult(true, "Club Log: already present (Dupe)", Duplicate: true)
                : new QslResult(true, "Club Log: " + (reply.Length > 0 ? reply : "OK"));
        }
        return status == HttpStatusCode.Forbidden
            ? new QslResult(false, "Club Log: access denied (e-mail/password/API key, HTTP 403) " + reply)
            : new QslResult(false, $"Club Log: rejected (HTTP {(int)status}) {reply}");
    }

    // ---- eQSL.cc ---------------------------------------------------------------

    private async Task<QslResult> EqslAsync(QslAccess a, LogQso q, CancellationToken ct)
    {
        // The QTH nickname field is added only when a non-blank nickname is set.
        var nick = a.EqslNickname.Trim().Length > 0 ? a.EqslNickname.Trim() : null;
        var (code, text) = await PostAsync(EqslUrl, new Dictionary<string, string>
        {
            ["EQSL_USER"] = a.EqslUser.Trim(),
            ["EQSL_PSWD"] = a.EqslPassword,
            ["ADIFData"] = AdifFile(q.ToAdif(nick is { } n ? new Dictionary<string, string> { ["APP_EQSL_QTH_NICKNAME"] = n } : null), ProgramVersion),
        }, ct).ConfigureAwait(false);
        var status = code;
        var body = text;
        var reply = Scrub(body, a);
        if (status != HttpStatusCode.OK)
        {
            return new QslResult(false, $"eQSL: HTTP {(int)status} {reply}");
        }
        // eQSL reply format: “Result: n out of m records ...” on success;
        // duplicate shows up as “Duplicate”; an error as “Error: ...”.
        if (Regex.IsMatch(reply, @"Result:\s*[1-9]\d*\s+out of", RegexOptions.IgnoreCase))
        {
            return new QslResult(true, "eQSL: " + Short(reply, "Result:"));
        }
        // The order matters: success is checked first, then duplicate, then error. A reply
        // mentioning both a positive result and a duplicate counts as success.
        if (Regex.IsMatch(reply, "duplicate", RegexOptions.IgnoreCase))
        {
            return new QslResult(true, "eQSL: already present (Duplicate)", Duplicate: true);
        }
        if (Regex.IsMatch(reply, @"Error:", RegexOptions.IgnoreCase))
        {
            return new QslResult(false, "eQSL: " + Short(reply, "Error:"));
        }
        return new QslResult(false, "eQSL: unclear reply – " + reply);
    }

    /// <summary>
    /// Cut the text off at the section word (e.g. “Result:” / “Error:”).
    /// </summary>
    private static string Short(string s, string key)
    {
        // If the key is absent, the whole text is kept. The cut is capped at 120 characters plus "
        // …".
        var i = s.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        var cut = i < 0 ? s : s[i..];
        return cut.Length <= 120 ? cut : cut[..120] + " …";
    }

    // ---- QRZ.com Logbook -------------------------------------------------------

    private async Task<QslResult> QrzAsync(QslAccess a, string record, CancellationToken ct)
    {
        var (code, text) = await PostAsync(QrzUrl, new Dictionary<string, string>
        {
            ["KEY"] = a.QrzApiKey.Trim(),
            ["ACTION"] = "INSERT",
            ["ADIF"] = record,
        }, ct).ConfigureAwait(false);
        var status = code;
        var body = text;
        // The reply is parsed before the status check, so a non-200 reply can still show its
        // REASON.
        var fields = ParseQrz(body);
        var result = fields.GetValueOrDefault("RESULT", "");
        var reason = Scrub(fields.GetValueOrDefault("REASON", ""), a);
        if (status != HttpStatusCode.OK)
        {
            return new QslResult(false, $"QRZ: HTTP {(int)status} {reason}");
        }
        // REPLACE, meaning an existing entry was overwritten, also counts as entered.
        if (result == "OK" || result == "REPLACE")
        {
            return new QslResult(true, "QRZ: entered" + (fields.TryGetValue("LOGID", out var id) ? " (LOGID " + id + ")" : ""));
        }
        // A duplicate is recognised only as FAIL with "duplicate" in the already scrubbed reason.
        if (result == "FAIL" && reason.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
        {
            return new QslResult(true, "QRZ: already present (duplicate)", Duplicate: true);
        }
        return result == "AUTH"
            ? new QslResult(false, "QRZ: API key invalid or without write permission " + reason)
            : new QslResult(false, ("QRZ: " + (result.Length > 0 ? result : "unklare Antwort") + " " + reason).Trim());
    }

    /// <summary>
    /// QRZ API replies as part=value pairs separated by “&amp;”, value
    /// URL-encoded (QRZ STATUS reply: LOGBOOK=...&amp;CALLSIGN=...&amp;COUNT=...&amp;DATE=...&amp;CONFIRMED=...&amp;OWNER=...).
    /// </summary>
    public static Dictionary<string, string> ParseQrz(string body)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in (body ?? "").Trim().Split('&'))
        {
            var i = pair.IndexOf('=');
            // A pair without '=', or with an empty key, is dropped. A repeated key keeps its last
            // value.
            if (i > 0)
            {
                // The body is split on '&' before decoding, so an encoded %26 stays inside its
                // value. UrlDecode also turns '+' into a space. For example, "RESULT=OK&LOGID=12"
                // gives RESULT→OK and LOGID→12.
                dict[pair[..i].Trim().ToUpperInvariant()] = WebUtility.UrlDecode(pair[(i + 1)..]).Trim();
            }
        }
        return dict;
    }

    // ---- HamQTH ----------------------------------------------------------------

    private async Task<QslResult> HamQthAsync(QslAccess a, string record, CancellationToken ct)
    {
        var (code, text) = await PostAsync(HamQthUrl, new Dictionary<string, string>
        {
            ["u"] = a.HamQthUser.Trim(),
            ["p"] = a.HamQthPassword,
            ["c"] = a.HamQthCall.Trim().ToUpperInvariant(),
            ["adif"] = record,
            ["prg"] = "DaldeLia",
            ["cmd"] = "insert",
        }, ct).ConfigureAwait(false);
        var status = code;
        var body = text;
        var reply = Scrub(body, a);
        if (status == HttpStatusCode.OK)
        {
            // Any 200 reply counts as entered, whatever its text.
            return new QslResult(true, "HamQTH: " + (reply.Length > 0 ? reply : "entered"));
        }
        if (status == HttpStatusCode.Forbidden)
        {
            return new QslResult(false, "HamQTH: user or password wrong (HTTP 403)");
        }
        // HamQTH duplicate reply: a 400 whose text speaks of a dup / already existing entry.
        return status == HttpStatusCode.BadRequest && Regex.IsMatch(reply, "dup|already|exist", RegexOptions.IgnoreCase)
            ? new QslResult(true, "HamQTH: already present – " + reply, Duplicate: true)
            : new QslResult(false, $"HamQTH: rejected (HTTP {(int)status}) {reply}");
    }

    // ---- Test calls (Setup) ----------------------------------------------------

    /// <summary>
    /// Test the credentials without entering a QSO – login/status calls or the TQSL check.
    /// </summary>
    public async Task<QslResult> TestAsync(QslService s, QslAccess a, CancellationToken ct = default)
    {
        // Setup can test credentials before the service is switched on.
        var ready = NotReady(s, a, ignoreOn: true);
        if (ready is not null)
        {
            return new QslResult(false, ready);
        }
        try
        {
            switch (s)
            {
                case QslService.Lotw:
                    // If the executable carries no product version, "?" is shown.
                    var v = FileVersionInfo.GetVersionInfo(a.TqslPath).ProductVersion ?? "?";
                    var locs = TqslLocations();
                    // A missing station location is reported only when TQSL's list could be read.
                    // An empty list passes with a hint instead.
                    return locs.Count > 0 && !locs.Contains(a.LotwLocation.Trim(), StringComparer.OrdinalIgnoreCase)
                        ? new QslResult(false, $"TQSL {v} found, but station location “{a.LotwLocation.Trim()}” is missing in TQSL (present: {string.Join(", ", locs)})")
                        : new QslResult(true, $"TQSL {v} found" + (locs.Count > 0 ? ", station location “" + a.LotwLocation.Trim() + "” present" : " (station locations not readable – TQSL checks them during upload)") + ". If the certificate is password-protected, TQSL itself will ask for it.");
                case QslService.ClubLog:
                    if (a.ClubLogUsesToken)
                    {
                        // Token test via the REST client (no QSO sent).
                        var tr = await ClubLogRest.TestAsync(a.ClubLogToken, ct).ConfigureAwait(false);
                        // Only the message is scrubbed. The other fields of the REST result are
                        // kept.
                        return tr with { Message = Scrub(tr.Message, a) };
                    }
                    else
                    {
                        // Post without a record – only HTTP 403 counts as rejected access.
                        var (code, text) = await PostAsync(ClubLogUrl, new Dictionary<string, string>
                        {
                            ["email"] = a.ClubLogEmail.Trim(),
                            ["password"] = a.ClubLogPassword,
                            ["callsign"] = a.ClubLogCall.Trim().ToUpperInvariant(),
                            ["api"] = a.ClubLogApiKey.Trim(),
                        }, ct).ConfigureAwait(false);
                        var status = code;
                        var body = text;
                        return status == HttpStatusCode.Forbidden
                            ? new QslResult(false, "Club Log: access rejected (HTTP 403) " + Scrub(body, a))
                            : new QslResult(true, $"Club Log reachable, access not denied (HTTP {(int)status} {Scrub(body, a)})");
                    }
                case QslService.Eqsl:
                    var (ec, etext) = await PostAsync(EqslUrl, new Dictionary<string, string>
                    {
                        ["EQSL_USER"] = a.EqslUser.Trim(),
                        ["EQSL_PSWD"] = a.EqslPassword,
                        ["ADIFData"] = AdifLog.Header(DateTime.UtcNow, ProgramVersion), // valid empty ADIF
                    }, ct).ConfigureAwait(false);
                    var estatus = ec;
                    var ebody = etext;
                    var ereply = Scrub(ebody, a);
                    if (estatus != HttpStatusCode.OK)
                    {
                        return new QslResult(false, $"eQSL: HTTP {(int)estatus} {ereply}");
                    }
                    // eQSL: unknown user/wrong password answer with short text (“No match on Username.” etc.).
                    return Regex.IsMatch(ereply, "(password|pswd|user).{0,40}(incorrect|invalid|no match|not found)|no match on", RegexOptions.IgnoreCase)
                        ? new QslResult(false, "eQSL: login rejected – " + Short(ereply, "Error:"))
                        : new QslResult(true, "eQSL reachable, login accepted – " + (ereply.Length > 80 ? ereply[..80] + " …" : ereply));
                case QslService.Qrz:
                    var (rc, rtext) = await PostAsync(QrzUrl, new Dictionary<string, string>
                    {
                        ["KEY"] = a.QrzApiKey.Trim(),
                        ["ACTION"] = "STATUS",
                    }, ct).ConfigureAwait(false);
                    var rstatus = rc;
                    var rfields = ParseQrz(rtext);
                    // RESULT must be exactly "OK", compared case-sensitively, and the HTTP status
                    // must be 200.
                    return rstatus == HttpStatusCode.OK && rfields.GetValueOrDefault("RESULT") == "OK"
                        ? new QslResult(true, "QRZ logbook: API key valid" +
                            (rfields.TryGetValue("CALLSIGN", out var c) ? " (" + c +
                             (rfields.TryGetValue("COUNT", out var cnt) ? ", " + cnt + " QSOs)" : ")") : ""))
                        : new QslResult(false, "QRZ logbook: " + Scrub(rfields.GetValueOrDefault("REASON", rfields.GetValueOrDefault("RESULT", $"HTTP {(int)rstatus}")), a));
                default: // HamQth
                    using (var resp = await _http.GetAsync(HamQthLoginUrl +
                        "?u=" + Uri.EscapeDataString(a.HamQthUser.Trim()) +
                        "&p=" + Uri.EscapeDataString(a.HamQthPassword), ct).ConfigureAwait(false))
                    {
                        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                        // Success is judged only by a session_id element in the body. The HTTP
                        // status is used only in the unclear-reply text.
                        if (body.Contains("<session_id>", StringComparison.OrdinalIgnoreCase))
                        {
                            return new QslResult(true, "HamQTH: login accepted");
                        }
                        var m = Regex.Match(body, "<error>(?<e>[^<]*)</error>", RegexOptions.IgnoreCase);
                        return new QslResult(false, "HamQTH: " + (m.Success
                            ? Scrub(m.Groups["e"].Value, a)
                            : $"unclear reply (HTTP {(int)resp.StatusCode})"));
                    }
            }
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new QslResult(false, "no reply (timeout)");
        }
        catch (HttpRequestException httpEx)
        {
            return new QslResult(false, "Connection failed: " + Scrub(httpEx.Message, a));
        }
        catch (Exception ex) // never take down
        {
            ZbLog.Ignored("QslUpload.Test." + s, ex);
            return new QslResult(false, Scrub(ex.Message, a));
        }
    }

    /// <summary>
    /// Batch run counting of a (possibly resumable) run – shared by the UI buttons and the batch runner.
    /// </summary>
    public sealed record BatchSummary(int Ok, int Skipped, int Failed, string Last, int Requests);

    /// <summary>
    /// Upload several QSOs – per service its own path: Club Log (token) via its REST batch upload
    /// (statuses per entry), TQSL bundled into ONE tqsl call (one verdict for all claimed
    /// entries), eQSL/QRZ/HamQTH/Club Log realtime one-by-one.
    /// Resumable: entries that cannot be claimed are skipped.
    /// </summary>
    public async Task<BatchSummary> RunBatchAsync(LogDb db, IReadOnlyList<long> ids, QslService s, QslAccess a,
        CancellationToken ct = default)
    {
        // Whole-batch precondition – without token/TQSL present, per-entry error lines would only obscure the summary.
        var gate = NotReady(s, a);
        // If the service is not ready, every id counts as failed, nothing is claimed or written,
        // and zero requests are reported.
        if (gate is not null)
        {
            return new BatchSummary(0, 0, ids.Count, gate, 0);
        }
        if (s == QslService.Lotw)
        {
            var batchClaimed = new List<LogQso>();
            var batchSkipped = 0;
            foreach (var id in ids)
            {
                var qso = db.Get(id);
                // An entry that has vanished, or whose claim fails, counts as skipped and is never
                // sent.
                if (qso is null || !db.TryClaimUpload(id, s, DateTime.UtcNow))
                {
                    batchSkipped++;
                    continue;
                }
                batchClaimed.Add(qso);
            }
            // When nothing was claimed, TQSL is not started and the run reports zero requests.
            if (batchClaimed.Count == 0)
            {
                return new BatchSummary(0, batchSkipped, 0, "", 0);
            }
            QslResult batch;
            try
            {
                batch = await LotwBatchAsync(a, batchClaimed, ct).ConfigureAwait(false);
            }
            catch (Exception ex) // e.g. IOException while writing the file – the verdict applies to all claimed QSOs
            {
                ZbLog.Ignored("QslUpload.LotwBatch", ex);
                batch = new QslResult(false, Scrub(ex.Message, a));
            }
            var blast = Scrub(batch.Message, a);
            foreach (var qso in batchClaimed)
            {
                // All claimed QSOs share one verdict and one message, because TQSL reports a
                // single status for the whole file.
                db.SetUpload(qso.Id, s, batch.Ok ? UploadState.Ok : UploadState.Error, blast, DateTime.UtcNow);
            }
            ZbLog.Info("QSL", $"LoTW batch {batchClaimed.Count} QSO: {(batch.Ok ? "ok" : "Error")} – {blast}");
            // The result is all-or-nothing: either every claimed QSO is ok or every one failed.
            // The single TQSL run counts as one request.
            return new BatchSummary(batch.Ok ? batchClaimed.Count : 0, batchSkipped,
                batch.Ok ? 0 : batchClaimed.Count, blast, 1);
        }
        if (s == QslService.ClubLog && a.ClubLogUsesToken)
        {
            var claimed = new List<LogQso>();
            var skipped = 0;
            foreach (var id in ids)
            {
                var qso = db.Get(id);
                // resumable – entries that cannot be claimed are not uploaded twice.
                if (qso is null || !db.TryClaimUpload(id, s, DateTime.UtcNow))
                {
                    skipped++;
                    continue;
                }
                claimed.Add(qso);
            }
            if (claimed.Count == 0)
            {
                return new BatchSummary(0, skipped, 0, "", 0);
            }
            ClubLogRest.BatchResult batch;
            try
            {
                batch = await ClubLogRest.UploadBatchAsync(a.ClubLogToken, a.ClubLogLogCall, claimed, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Connection failed – same verdict for the entire run, no entry counts as sent.
                batch = new ClubLogRest.BatchResult(new ClubLogRest.ItemResult[claimed.Count],
                    "Club Log: connection failed – " + Scrub(ex.Message, a), 1);
            }
            var ok = 0;
            var fail = 0;
            var last = "";
            for (var i = 0; i < claimed.Count; i++)
            {
                // Items must line up index for index with claimed. The connection-failure path
                // builds an all-null array of exactly claimed.Count.
                var item = batch.Items[i];
                // A null item means the entry was not processed. It gets the Stop text, or "not
                // sent" when there is none, and counts as failed.
                if (item is null) // the rest stayed open (Stop): later run to resume
                {
                    db.SetUpload(claimed[i].Id, s, UploadState.Error, Scrub(batch.Stop ?? "not sent", a), DateTime.UtcNow);
                    fail++;
                    continue;
                }
                if (item.QsoId is { } qid)
                {
                    // The Club Log QSO id is stored with invariant culture, so the digits have no
                    // group separators.
                    db.SetExtraField(claimed[i].Id, "APP_CLUBLOG_QSOID", qid.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                db.SetUpload(claimed[i].Id, s, item.Ok ? UploadState.Ok : UploadState.Error, Scrub(item.Message, a), DateTime.UtcNow);
                if (item.Ok) { ok++; }
                else { fail++; last = item.Message; }
            }
            // A Stop message replaces the last per-item error as the summary text.
            if (batch.Stop is not null)
            {
                last = batch.Stop;
            }
            // ANONYMITY: `last` carries Club Log responses (QSO numbers, status texts) that can include callsigns/QSO
            // data -> scrub it. Ok/Skipped/Requests are pure numbers – cannot contain a callsign, stay readable.
            ZbLog.Info("QSL", $"Club Log batch {claimed.Count} QSO in {batch.HttpRequests} request(s): {ok} ok, {fail} errors"
                + (last.Length > 0 ? " – " + Scrub(last, a) : ""));
            return new BatchSummary(ok, skipped, fail, Scrub(last, a), batch.HttpRequests);
        }
        // 2.1.0 R2: claim per ID in the upload thread – TryClaimUpload is atomic
        // (it reads the current DB state itself), so two processes cannot both
        // open the same entry.
        var ok2 = 0;
        var skip = 0;
        var fail2 = 0;
        var requests = 0;
        var lastErr = "";
        foreach (var qid in ids)
        {
            // A missing QSO returns a failure result here, not null. In this path it counts as
            // failed and as a request, while the LoTW and token branches count it as skipped.
            var r = await RunAsync(db, qid, s, a, ct).ConfigureAwait(false);
            if (r is null)
            {
                skip++;
            }
            else
            {
                // Requests count only entries that were actually attempted, not skipped ones.
                requests++;
                if (r.Ok)
                {
                    ok2++;
                }
                else
                {
                    fail2++;
                    lastErr = r.Message;
                }
            }
        }
        return new BatchSummary(ok2, skip, fail2, lastErr, requests);
    }

    /// <summary>
    /// One TQSL call for all QSOs – one ADIF file with ALL records, exit codes/status counts as for
    /// a single QSO; duplicate (8/9) counts as accepted.
    /// </summary>
    private Task<QslResult> LotwBatchAsync(QslAccess a, IReadOnlyList<LogQso> qsos, CancellationToken ct) =>
        LotwRunAsync(a, string.Concat(qsos.Select(q => q.ToAdif())), $"zb-lotw-stapel-{qsos.Count}", ct);

    /// <summary>
    /// Manual upload of a logbook entry. Null = skipped (entry could not be claimed).
    /// </summary>
    public async Task<QslResult?> RunAsync(LogDb db, long id, QslService s, QslAccess a,
        CancellationToken ct = default)
    {
        // A QSO deleted from the logbook is reported as a failure, not as skipped.
        var q = db.Get(id);
        if (q is null)
        {
            return new QslResult(false, "QSO no longer in the logbook");
        }
        var who = $"{q.Call} {q.StartUtc:yyyy-MM-dd HH:mm}";
        // Readiness is checked before the claim, so a service that is not set up never marks an
        // entry as claimed.
        var ready = NotReady(s, a);
        if (ready is not null)
        {
            ZbLog.Info("QSL", QslNames.Name(s) + " " + who + ": not set up");
            return new QslResult(false, ready);
        }
        // 2.1.0 R2: claim happens HERE (in the upload thread) – the
        // double-check in the service dialog is only UX.
        if (!db.TryClaimUpload(id, s, DateTime.UtcNow))
        {
            var st = db.GetUpload(id, s);
            ZbLog.Info("QSL", $"{QslNames.Name(s)} {who}: skipped ({QslNames.StateText(st.State)})");
            return null;
        }
        var r = await UploadAsync(s, a, q, ct).ConfigureAwait(false);
        var message = Scrub(r.Message, a);
        // The Club Log id is stored before the upload state is set. Only the REST path fills it.
        if (r.ClubLogQsoId is { } cid)
        {
            db.SetExtraField(id, "APP_CLUBLOG_QSOID", cid.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        db.SetUpload(id, s, r.Ok ? UploadState.Ok : UploadState.Error, message, DateTime.UtcNow);
        ZbLog.Info("QSL", $"{QslNames.Name(s)} {who}: {(r.Ok ? "ok" : "Error")} – {message}");
        // The returned result carries the scrubbed message, matching what was stored and logged.
        return r with { Message = message };
    }
}
