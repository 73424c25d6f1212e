using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Lookup;

/// <summary>
/// Gruene Markierung: Rufzeichen werden einzeln ueber die XML-Schnittstelle (QRZ.com oder
/// HamQTH) geprueft, Treffer und Fehlanzeigen merkt sich ein Cache auf der Platte.
///
/// Ohne QRZ-XML-Abonnement gibt es KEINE automatischen Lookups.
/// Genau EINE Anfrage zur gleichen Zeit und ein Abstand nach dem Ende der vorigen.
/// </summary>
public sealed class QrzConfirmService : IDisposable
{
    public enum Mode
    {
        /// <summary>Kein Zugang konfiguriert - es passiert nichts.</summary>
        Off,
        /// <summary>Zugang wird gerade geprueft (eine einzige Anfrage).</summary>
        Checking,
        /// <summary>Benutzer ist kein Abonnent: KEINE automatischen Lookups.</summary>
        NoSubscription,
        /// <summary>Markierung aktiv.</summary>
        Active,
        /// <summary>Abgebrochen (Anmeldung oder Anfrage fehlgeschlagen).</summary>
        Stopped,
    }

    private readonly XmlCallLookup? _qrz;
    private readonly string? _path;
    private readonly bool   _needSub;   // gruenes QRZ verlangt das Abonnement - HamQTH nicht
    private readonly string _name;     // Name im Status, nur fuer die Anzeige
    private readonly object _lk = new();
    // Eigene Sperre fuer den Dateizugriff (Temp-Datei + Move).
    private readonly object _saveLk = new();

    // call (gross) -> confirmed, letzter Zeitpunkt
    private readonly Dictionary<string, (bool Match, DateTime Utc)> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _queue = new();
    private readonly HashSet<string> _queued = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private Task? _worker;
    private bool _dirty;
    private int _net;
    /// <summary>Gerade laeuft eine Anfrage (nicht die Wartepause).</summary>
    private volatile bool _busy;
    private int _saveCount;

    /// <summary>Status oder Markierung geaendert (aus Arbeitsthreads heraus).</summary>
    public event Action? Changed;
    /// <summary>Name des Dienstes: "QRZ.com" oder "HamQTH".</summary>
    public string Database { get; }
    /// <summary>Gruenes QRZ braucht das Abonnement; die HamQTH-Pruefung nicht.</summary>
    public bool IsQrz => _needSub;

    public Mode State { get; private set; }
    /// <summary>Fuer die Anzeige - EIN Text fuer Dialog, Log-Ausgabe und Tabelle.</summary>
    public string Status { get; private set; }
    /// <summary>Lookup-Anfragen an den Dienst, seit das Programm laeuft.</summary>
    public int NetRequests => Volatile.Read(ref _net);
    /// <summary>Anmeldungen am Dienst.</summary>
    public int Logins => _qrz?.Logins ?? 0;
    /// <summary>Test- und Lastgrenzen; Tests koennen den Abstand verkleinern und die Uhr ersetzen.</summary>
    public int GapMs { get; set; } = 1000;
    public int MaxQueue { get; set; } = 300;
    public int MaxCache { get; set; } = 5000;
    public TimeSpan FoundTtl { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan NotFoundTtl { get; set; } = TimeSpan.FromDays(3);
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    /// <summary>Zeitpunkte der ersten 200 Anfragen.</summary>
    public List<DateTime> RequestTimes { get; } = new();
    /// <summary>Wird das Rufzeichen noch gebraucht? Sonst entfaellt die Anfrage.</summary>
    public Func<string, bool>? StillWanted { get; set; }
    /// <summary>Ergebnis aus einer anderen Quelle; ist es bekannt, entfaellt die Anfrage.</summary>
    public Func<string, bool?>? KnownElsewhere { get; set; }
    private readonly Stopwatch _clock = Stopwatch.StartNew();   // monoton, fuer den Mindestabstand
    /// <summary>
    /// Starts far in the past so the first Gap call never waits. Halving leaves room to subtract it
    /// from the elapsed time without overflowing.
    /// </summary>
    private long _lastEndMs = long.MinValue / 2;

    private QrzConfirmService(XmlCallLookup lookup, string? cachePath, string db)
    {
        _qrz = lookup; _path = cachePath; Database = db;
        _needSub = db == "QRZ.com"; _name = _needSub ? "QRZ green" : "HamQTH check";
        State  = lookup is null ? Mode.Off : Mode.Checking;
        Status = lookup is null ? _name + " off (no " + db + " access)"
            : _needSub ? "QRZ green: checking XML subscription …"
            :            "HamQTH check: signing in …";
        // Loaded in the constructor so IsConfirmed answers from disk before any request.
        Load();
    }

    public QrzConfirmService(QrzLookup qrz, string cachePath) : this(qrz, cachePath, "QRZ.com") { }

    /// <summary>Gleiche Markierung ueber HamQTH; kein Abonnement noetig.</summary>
    public static QrzConfirmService ForHamQth(HamQthLookup hamqth, string cachePath)
        => new(hamqth, cachePath, "HamQTH");

    public static string Key(string? call) => (call ?? "").Trim().ToUpperInvariant();

    /// <summary>Ist das Rufzeichen laut Cache gruen markiert? (Sofort-Test fuer die Zeilen.)</summary>
    public bool IsConfirmed(string? call)
    {
        var k = Key(call);
        // An expired confirmation counts as not confirmed.
        lock (_lk) return _cache.TryGetValue(k, out var e) && e.Match && Fresh(e);
    }

    public int ConfirmedCount
    { get { lock (_lk) return _cache.Count(kv => kv.Value.Match); } }
    public int QueueLength { get { lock (_lk) return _queue.Count; } }

    private bool Fresh((bool Match, DateTime Utc) e)
        => UtcNow() - e.Utc < (e.Match ? FoundTtl : NotFoundTtl);

    /// <summary>Neues Rufzeichen in die Warteschlange legen (nichts tun, wenn bekannt/aus/voll).</summary>
    public void Request(string? call)
    {
        var k = Key(call);
        // Keys shorter than 3 characters are never looked up.
        if (k.Length < 3 || _qrz is null) return;
        lock (_lk)
        {
            // Requests made during Checking stay queued until the login result is known.
            if (State is not Mode.Active && State is not Mode.Checking) return;
            if (_cache.TryGetValue(k, out var e) && Fresh(e)) return;
            if (_queued.Contains(k) || _queue.Count >= MaxQueue) return;
            _queued.Add(k); _queue.AddLast(k);
            // One release per queued key. The worker still tolerates extra signals, since it skips
            // a missing head.
            _signal.Release();
            // A single worker, started on the first request and created under _lk, keeps requests
            // strictly one at a time.
            if (_worker is null)
                _worker = Task.Run(() => Work(_cts.Token));
        }
    }

    private void Set(Mode m, string status)
    {
        // The queue is emptied in every state that ends lookups. Waiting keys would never be
        // served there.
        lock (_lk) { State = m; Status = status; if (m is Mode.NoSubscription or Mode.Off or Mode.Stopped) { _queue.Clear(); _queued.Clear(); } }
        Raise();
    }

    /// <summary>Aus Arbeitsthreads heraus; Fehler der Empfaenger werden nur protokolliert.</summary>
    private void Raise()
    {
        try { Changed?.Invoke(); } catch (Exception ex) { ZbLog.Ignored("QrzConfirm.Changed", ex); }
    }

    /// <summary>Wartet, bis seit dem Ende der vorigen Anfrage GapMs vergangen sind.</summary>
    private async Task Gap(CancellationToken ct)
    {
        long waited;
        // The condition is checked again after each delay, so a gap shortened or lengthened
        // meanwhile is honoured. Example: GapMs 1000 and the last request ended 400 ms ago, so it
        // waits 601 ms.
        while ((waited = GapMs - (_clock.ElapsedMilliseconds - _lastEndMs)) > 0)
            await Task.Delay((int)Math.Min(waited + 1, int.MaxValue), ct).ConfigureAwait(false);
    }

    private void Mark()
    {
        Interlocked.Increment(ref _net);
        // The list is capped at 200 entries and locked on itself, apart from _lk.
        lock (RequestTimes) { if (RequestTimes.Count < 200) RequestTimes.Add(DateTime.UtcNow); }
    }

    /// <summary>
    /// The gap is measured from the end of a request, so a slow reply does not shorten the pause
    /// before the next one.
    /// </summary>
    private void Done() => _lastEndMs = _clock.ElapsedMilliseconds;

    private async Task Work(CancellationToken ct)
    {
        try
        {
            // The login also counts as a network request. Done() in finally makes the first lookup
            // wait GapMs after it.
            if (State == Mode.Checking)
            {
                Mark();
                try
                {
                    await _qrz!.EnsureSessionAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    Set(Mode.Stopped, _name + " stopped: login failed (" + Clean(ex) + ")");
                    return;
                }
                finally { Done(); }
                if (_needSub && !QrzLookup.IsSubscriber((_qrz as QrzLookup)?.SubExp))
                {
                    Set(Mode.NoSubscription, "QRZ green off: no QRZ.com XML subscription – no automatic lookup");
                    return;
                }
                Set(Mode.Active, _needSub ? "QRZ green active (XML subscription)" : "HamQTH check active");
            }

            while (!ct.IsCancellationRequested)
            {
                await _signal.WaitAsync(ct).ConfigureAwait(false);
                string? k;
                lock (_lk)
                {
                    // Stops at the next signal once the state has left Active, for example after
                    // Set cleared the queue.
                    if (State != Mode.Active) return;
                    k = _queue.First?.Value; if (k != null) { _queue.RemoveFirst(); _queued.Remove(k); }
                }
                if (k is null) continue;
                try
                {
                    _busy = true;   // Anfrage selbst, NICHT die Wartepause
                    await One(k, ct).ConfigureAwait(false);
                }
                finally { _busy = false; }
                // One has just set Stopped, so no further request is sent.
                if (State != Mode.Active) break;   // der Zugang hat gerade versagt
            }
        }
        catch (OperationCanceledException ex) { ZbLog.Ignored("QrzConfirm.Catch1", ex); }
        finally { Save(); }
    }

    /// <summary>EINE Anfrage fuer ein Rufzeichen; das Ergebnis geht in den Cache.</summary>
    private async Task One(string k, CancellationToken ct)
    {
        // Another path may have stored a fresh result after the key was queued.
        lock (_lk) if (_cache.TryGetValue(k, out var e) && Fresh(e)) return;   // inzwischen schon bekannt
        if (StillWanted is not null && !StillWanted(k)) return;                // nicht mehr gebraucht
        var local = KnownElsewhere?.Invoke(k);
        // Answers from another source are cached without a gap, a request or a count in
        // NetRequests.
        if (local == true) { Store(k, true); return; }     // bekannt spart die Datenanfrage
        if (local == false) { Store(k, false); return; }
        // Gap comes before Mark, so RequestTimes holds the times the requests were actually sent.
        await Gap(ct).ConfigureAwait(false);
        Mark();
        LookupResult res;
        try { res = await _qrz!.LookupAsync(k, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Set(Mode.Stopped, $"{_name} stopped: {k} – {Clean(ex)}");
            return;
        }
        finally { Done(); }
        // Only found and not-found are cached, the latter with the shorter NotFoundTtl. Any other
        // error stops the service instead of caching a false "no".
        if (res.Found) Store(k, true);                       // gefunden → gruenes Rufzeichen
        else if (LookupTokens.IsNotFound(res.Error))         // nicht vorhanden - neutral
            Store(k, false);
        else Set(Mode.Stopped, $"{_name} stopped: {k} – {CleanText(res.Error)}");
    }

    /// <summary>Ergebnis merken; bei zu vielen Eintraegen fallen die aeltesten heraus.</summary>
    private void Store(string k, bool ok)
    {
        lock (_lk)
        {
            _cache[k] = (ok, UtcNow());
            _dirty = true;
            // The oldest entries by timestamp are dropped. Example: MaxCache 5000 and 5001
            // entries, so one entry is removed.
            if (_cache.Count > MaxCache)
                foreach (var old in _cache.OrderBy(kv => kv.Value.Utc).Take(_cache.Count - MaxCache).Select(kv => kv.Key).ToList())
                    _cache.Remove(old);
        }
        // Only a confirmation can turn a row green. Not-found results raise no event.
        if (ok) Raise();
        _saveCount++;
        // Changes between these saves reach the disk when the worker ends or on Dispose.
        if (_saveCount % 20 == 0) Save();   // jede 20. Aenderung auf die Platte
    }

    /// <summary>Passwoerter und Schluessel aus Fehlertexten entfernen.</summary>
    static readonly Regex Secret = new(@"(password|passwd|pass|p|s|key)=[^&\s)]*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>Query-Strings (mit Sitzungsschluessel) aus Fehlertexten entfernen.</summary>
    static readonly Regex Query = new(@"\?[^\s)]*", RegexOptions.Compiled);
    static string Clean(Exception ex)
    {
        // For HttpRequestException the inner message is used when present.
        Exception? inner = ex is HttpRequestException h ? h.InnerException : null;
        return CleanText(inner?.Message ?? ex.Message);
    }
    /// <summary>
    /// Query strings are removed first, then every key=value keeps its name but loses its value. A
    /// null text becomes "Error".
    /// </summary>
    internal static string CleanText(string t) => Secret.Replace(Query.Replace(t ?? "Error", ""), "$1=…").Trim();

    // ---- Cache auf der Platte ----

    private void Load()
    {
        if (_path is null || !File.Exists(_path)) return;
        try
        {
            foreach (var line in File.ReadLines(_path, Encoding.ASCII))
            {
                var f = line.Split('\t');
                // Line format: call TAB 0/1 TAB Unix seconds. Other lines are skipped.
                if (f.Length != 3 || !long.TryParse(f[2], out var s)) continue;
                var e = (f[1] == "1",
                         DateTime.SpecifyKind(new DateTime(1970, 1, 1).AddSeconds(s), DateTimeKind.Utc));
                // Expired entries are not loaded, so the next save drops them from the file.
                if (Fresh(e)) _cache[Key(f[0])] = e;      // abgelaufene fallen heraus
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ZbLog.Ignored("QrzConfirm.Laden", ex); }
    }

    public void Save()
    {
        var path = _path;
        if (path is null) return;
        string text;
        // Cache einfrieren - der Dateizugriff gehoert AUSSERHALB von _lk.
        lock (_lk)
        {
            if (!_dirty) return;
            _dirty = false;
            var sb = new StringBuilder();
            foreach (var (call, e) in _cache)
                if (Fresh(e))
                    sb.Append(call).Append('\t').Append(e.Match ? '1' : '0').Append('\t')
                      .Append((long)(e.Utc - new DateTime(1970, 1, 1)).TotalSeconds).Append('\n');
            text = sb.ToString();
        }
        // The snapshot is taken under _lk and the file is written outside it, so lookups are not
        // held up by disk access. The old file is replaced only by a fully written temp file.
        lock (_saveLk)   // HIER gehoert der Dateizugriff hin, NICHT unter _lk
        {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);   // Ordner kann fehlen
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text, Encoding.ASCII);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ZbLog.Ignored("QrzConfirm.Speichern", ex); }
        }
    }

    /// <summary>Wartet, bis nichts mehr ansteht (oder der Dienst aus ist); false nach Ablauf von max.</summary>
    public async Task<bool> WaitIdleAsync(TimeSpan max)
    {
        var until = DateTime.UtcNow + max;
        while (DateTime.UtcNow < until)
        {
            if (State is Mode.Off or Mode.NoSubscription or Mode.Stopped) return true;
            // Checked again after 30 ms, because between dequeue and _busy = true the queue is
            // empty while a request is still pending.
            if (State == Mode.Active && QueueLength == 0 && !_busy)
            {
                await Task.Delay(30).ConfigureAwait(false);
                if (QueueLength == 0 && !_busy) return true;
            }
            await Task.Delay(20).ConfigureAwait(false);
        }
        return false;
    }

    public void Dispose()
    {
        // Cancel first so the worker leaves Gap or WaitAsync. Save and dispose _qrz only after
        // waiting up to 2 s.
        _cts.Cancel();
        try { _worker?.Wait(2000); }
        catch (AggregateException ex) { ZbLog.Ignored("QrzConfirm.Catch2", ex); }
        Save();
        _qrz?.Dispose();
        _cts.Dispose();
    }
}
