using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Lookup;

/// <summary>
/// The LoTW activity list (ARRL): all callsigns that have recently uploaded LoTW logs.  Updated at most once a
/// day – <c>lotw-user-activity.csv</c> is <b>never</b> requested more frequently.  The HTTP message handler can be
/// supplied from outside; otherwise a default client is used.  As long as no list is loaded, the consumers treat
/// "not loaded" as "no tick".
///
/// Refresh per <b>conditional GET</b> (<c>If-None-Match</c>/<c>If-Modified-Since</c> from the last success): 304 →
/// just set the "checked at" flag, no new download.  The counter <see cref="Downloads"/> counts
/// <b>actual</b> new downloads (200).  Persisted: the list as gzipped text (<c>lotw-users.gz</c>), the metadata in
/// <c>lotw-users.json</c>; both are read when starting – the list is available offline on the next launch.
/// </summary>
public sealed class LotwService : IDisposable
{
    /// <summary>The official LoTW active-user CSV (<c>CALL,Last-Upload-Date</c>) –
    /// see, for example, the website <a href="https://lotw.arrl.org/lotw-user-activity/">LoTW Active Users</a>.</summary>
    public const string Url = "https://lotw.arrl.org/lotw-user-activity.csv";

    /// <summary>The list set – immutable, exchanged as a whole.</summary>
    private volatile LotwUserSet _set = LotwUserSet.Empty;

    /// <summary>Callsigns in the current set.</summary>
    public int Count => _set.Count;

    /// <summary>Count of actual downloads (200 replies parsed).</summary>
    public int Downloads { get; private set; }

    /// <summary>Count of all requests made.</summary>
    public int Requests { get; private set; }

    /// <summary>Raised after each refresh attempt (new list/304/error) – called from the background thread.</summary>
    public event Action? Changed;

    /// <summary>
    /// Minimum interval between two requests.  Default 24 hours.
    /// </summary>
    public TimeSpan MinInterval { get; set; } = TimeSpan.FromHours(24);

    /// <summary>After a failed request (network, invalid data) no further request until then – avoids that the app tries every few minutes again if ARRL is down.</summary>
    public TimeSpan RetryAfterError { get; set; } = TimeSpan.FromHours(6);

    /// <summary>Cycle of the background task – how often "is due?" is checked.</summary>
    public TimeSpan CheckEvery { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Plausibility: a list with fewer callsigns is treated as an error (empty reply → don't overwrite the old list).</summary>
    public int MinCount { get; set; } = 10_000;

    /// <summary>URL – settable.</summary>
    public string SourceUrl { get; set; } = Url;

    /// <summary>Time source for "is the refresh due?" – settable.</summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>Status text for display.</summary>
    public string Status { get; private set; } = "LoTW list not yet loaded";

    /// <summary>The persisted metadata of the last attempts.</summary>
    public StateFile State => _state;

    private readonly string? _dir;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lk = new();
    private Task? _loop;
    private StateFile _state = new();

    /// <param name="cacheDir">Directory for the list and its metadata (null → nothing is stored on disk).</param>
    /// <param name="handler">Optional HTTP message handler; null → standard client.</param>
    public LotwService(string? cacheDir, HttpMessageHandler? handler = null)
    {
        _dir = cacheDir;
        // With an external handler, disposeHandler: false leaves the handler to its owner. Dispose
        // releases only the client.
        _http = handler != null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
        // A timeout arrives as TaskCanceledException without ct being cancelled, so RefreshAsync
        // records it as an ordinary failed request.
        _http.Timeout = TimeSpan.FromSeconds(60);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DaldeLia");
    }

    /// <summary>Call to <b>LoTW</b>? Also checks the base callsign – false as long as the list is not loaded.</summary>
    public bool IsLotw(string? call)
    {
        // The volatile field is read once, so Count and both Contains calls see the same set even
        // if a refresh swaps it meanwhile.
        var s = _set;
        if (s.Count == 0 || string.IsNullOrWhiteSpace(call))
            return false;
        if (s.Contains(call))
            return true;
        var canon = ScpDatabase.BaseCall(call.Trim().ToUpperInvariant());
        // The second search runs only when BaseCall yields something other than the trimmed input.
        return canon.Length > 0 && !string.Equals(canon, call.Trim(), StringComparison.OrdinalIgnoreCase) && s.Contains(canon);
    }

    /// <summary>Loads the cached list and metadata (if available) – on the next start the list is usable without network. Throws nothing.</summary>
    public void LoadCache()
    {
        try
        {
            var sp = StatePath;
            // The state is read before the list so the status line can show its LastSuccessUtc.
            if (sp != null && File.Exists(sp))
                _state = JsonSerializer.Deserialize<StateFile>(File.ReadAllText(sp)) ?? new StateFile();
            var cp = CachePath;
            if (cp != null && File.Exists(cp))
            {
                using var fs = File.OpenRead(cp);
                _set = LotwUserSet.ReadGzip(fs);
                Status = $"LoTW list: {_set.Count:N0} callsigns (as of {_state.LastSuccessUtc:dd.MM.yyyy HH:mm} UTC, cache)";
                Raise();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        { ZbLog.Ignored("LoTW.Laden", e); Status = "LoTW cache not readable"; }
    }

    /// <summary>Is a refresh called for? Never requested (or system clock set back) → yes; otherwise after <see cref="MinInterval"/> (<see cref="RetryAfterError"/> after an error).</summary>
    public bool Due()
    {
        var now = UtcNow();
        // default means no attempt has been made yet. An attempt in the future means the clock was
        // set back; without this check the refresh would stall until the clock caught up.
        if (_state.LastAttemptUtc == default || _state.LastAttemptUtc > now)
            return true;
        // For example, a failed attempt at 08:00 UTC is due again at 14:00, while a successful one
        // is due at 08:00 the next day.
        var wait = _state.LastError == null ? MinInterval : RetryAfterError;
        return now - _state.LastAttemptUtc >= wait;
    }

    /// <summary>If due: one (conditional) download. Returns whether a request was made at all.</summary>
    public async Task<bool> RefreshIfDueAsync(CancellationToken ct = default)
    {
        if (!Due())
            return false;
        await RefreshAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// A request no matter what <see cref="Due"/> says.
    /// </summary>
    private async Task RefreshAsync(CancellationToken ct)
    {
        var now = UtcNow();
        // The timestamp is set before the request, so failures and 304 replies also start the wait
        // in Due.
        _state.LastAttemptUtc = now;
        Requests++;
        // Only cancellation of ct is rethrown. Timeouts and the listed HTTP, I/O and data errors
        // land in LastError, which makes Due wait RetryAfterError.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, SourceUrl);
            // Validators are sent only when a list is loaded. Otherwise a 304 would leave the
            // service holding the empty set.
            if (_set.Count > 0)
            {
                if (!string.IsNullOrEmpty(_state.ETag))
                    req.Headers.TryAddWithoutValidation("If-None-Match", _state.ETag);
                if (!string.IsNullOrEmpty(_state.LastModified))
                    req.Headers.TryAddWithoutValidation("If-Modified-Since", _state.LastModified);
            }
            // ResponseHeadersRead lets the CSV be parsed while it streams instead of buffering the
            // whole body.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.NotModified)
            {
                // unchanged at ARRL – the download is saved; "checked at" only
                _state.LastSuccessUtc = now;
                _state.LastError = null;
                Status = $"LoTW list unchanged: {_set.Count:N0} callsigns (checked {now:dd.MM.yyyy HH:mm} UTC)";
                SaveState();
                Raise();
                return;
            }
            // Any other non-success status throws HttpRequestException and takes the error path.
            resp.EnsureSuccessStatusCode();
            LotwUserSet set;
            using (var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var reader = new StreamReader(body, Encoding.ASCII))
                set = LotwUserSet.ParseCsv(reader);
            // This check runs before anything is replaced. A truncated or empty reply throws here,
            // and the old list and cache stay in place.
            if (set.Count < MinCount)
                throw new InvalidDataException($"only {set.Count} callsigns");
            Downloads++;
            _set = set;
            _state.LastSuccessUtc = now;
            _state.LastError = null;
            _state.Count = set.Count;
            // EntityTagHeaderValue.ToString keeps the quotes and any W/ prefix, which is the form
            // If-None-Match sends back.
            _state.ETag = resp.Headers.ETag?.ToString();
            // "R" produces the RFC 1123 date format that If-Modified-Since uses.
            _state.LastModified = resp.Content.Headers.LastModified?.ToString("R");
            if (_dir != null)
            {
                Directory.CreateDirectory(_dir);
                // Writing to a temporary file and then moving it means an interrupted write never
                // truncates lotw-users.gz.
                var tmp = CachePath + ".tmp";
                using (var fs = File.Create(tmp))
                    set.WriteGzip(fs);
                File.Move(tmp, CachePath!, overwrite: true);
            }
            Status = $"LoTW list loaded: {set.Count:N0} callsigns ({now:dd.MM.yyyy HH:mm} UTC)";
            SaveState();
            Raise();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { throw; }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
        {
            // error is saved (→ no retry every few minutes); the old list remains valid
            _state.LastError = e.Message;
            Status = _set.Count > 0 ? $"LoTW list not loaded ({e.Message}) – cache {_set.Count:N0} callsigns" : $"LoTW list not loaded ({e.Message})";
            SaveState();
            Raise();
        }
    }

    /// <summary>Path of the gzipped list (null without a cache directory).</summary>
    public string? CachePath => _dir == null ? null : Path.Combine(_dir, "lotw-users.gz");
    private string? StatePath => _dir == null ? null : Path.Combine(_dir, "lotw-users.json");

    private void SaveState()
    {
        var p = StatePath;
        if (p == null)
            return;
        // Failures are only logged; the state then lives only in memory until a later save
        // succeeds.
        try
        {
            Directory.CreateDirectory(_dir!);
            File.WriteAllText(p, JsonSerializer.Serialize(_state));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { ZbLog.Ignored("LoTW.Stand", e); }
    }

    private void Raise()
    {
        // A throwing subscriber must not abort a refresh or the background loop.
        try { Changed?.Invoke(); }
        catch (Exception e) { ZbLog.Ignored("LoTW.Changed", e); }
    }

    /// <summary>Start the background task (periodic check, refresh when due) – idempotent; <see cref="RefreshIfDueAsync"/> can also be called directly.</summary>
    public void Start()
    {
        // The lock ensures concurrent Start calls create at most one loop.
        lock (_lk)
        {
            if (_loop != null)
                return;
            var ct = _cts.Token;
            _loop = Task.Run(async () =>
            {
                // LoadCache runs on the pool thread, so Start never blocks on disk, and the cached
                // list is in place before the first Due check.
                LoadCache(); // start fast with the cache, sync below
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await RefreshIfDueAsync(ct).ConfigureAwait(false);
                        await Task.Delay(CheckEvery, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception e)
                    {
                        ZbLog.Ignored("LoTW.Takt", e);
                        // The same pause follows an unexpected error, so a persistent failure
                        // cannot spin the loop.
                        try { await Task.Delay(CheckEvery, ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) { break; }
                    }
                }
            });
        }
    }

    public void Dispose()
    {
        // Cancelling ends a pending delay or request, and the loop then exits through
        // OperationCanceledException.
        _cts.Cancel();
        // This waits at most 2 s. Wait wraps a faulted loop in an AggregateException.
        try { _loop?.Wait(2000); }
        catch (AggregateException e) { ZbLog.Ignored("Lotw.Catch1", e); }
        _http.Dispose();
        _cts.Dispose();
    }

    /// <summary>Metadata on disk (next to <c>lotw-users.gz</c>).</summary>
    public sealed class StateFile
    {
        /// <summary>
        /// default means never attempted, and Due relies on that.
        /// </summary>
        public DateTime LastAttemptUtc { get; set; }
        public DateTime LastSuccessUtc { get; set; }
        public string? ETag { get; set; }
        public string? LastModified { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// A non-null value means the last attempt failed, so Due uses RetryAfterError.
        /// </summary>
        public string? LastError { get; set; }
    }
}
