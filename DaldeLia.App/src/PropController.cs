/*
 * Runs a propagation forecast for the home grid on a single worker thread and keeps the results
 * for display. Public methods called from any thread post work to that worker. Map runs and
 * 24-hour table runs are chained tasks: each new run first waits for the one it replaces, so runs
 * of one kind never overlap, and the table waits for any pending map run before each hour. Results
 * are kept in two places: the current map, which is volatile, and a lock-guarded SP/LP by hour
 * array, both read directly by the value queries. Per-hour results are saved to an on-disk cache
 * and reloaded when their header keys match.
 */
using System.IO;
using System.Threading;
using DaldeLia.Core.Spots;
using DaldeLia.Prop;

namespace DaldeLia.App;

/// <summary>Engine path + inputs for <see cref="PropController"/>.</summary>
public sealed class PropControllerConfig
{
    /// <summary>Root folder of the engine's tools and data.</summary>
    public string DataRoot { get; set; } = "";
    /// <summary>The operator's QTH grid.</summary>
    public string Locator { get; set; } = "";
    /// <summary>The operator's callsign.</summary>
    public string Call { get; set; } = "";
    /// <summary>The engine launcher command.</summary>
    public string EngineLauncher { get; set; } = "";
    /// <summary>Clock source; tests inject this.</summary>
    public Func<DateTime> UtcNow { get; set; } = static () => DateTime.UtcNow;
    /// <summary>Shared HTTP client for the SSN fetches.</summary>
    public HttpClient? SsnHttp { get; set; }
    /// <summary>Path of the geo configuration file.</summary>
    public string? GeoJsonPath { get; set; }
    /// <summary>A fixed QTH time; null = now.</summary>
    public PropTime? FixedTime { get; set; }
    /// <summary>
    /// Repeat is a plain setting with no logic attached to it.
    /// </summary>
    public bool Repeat { get; set; }
    /// <summary>
    /// When set, no map run is started; only the 24-hour table is computed, and Tick only
    /// re-renders.
    /// </summary>
    public bool HoursOnly { get; set; }
    /// <summary>
    /// When set, replaces the hour sweep engine in RunHoursAsync; it takes the hour's time, the LP
    /// flag and the token.
    /// </summary>
    public Func<PropTime, bool, CancellationToken, Task<PropResult>>? HourSweepOverride { get; set; }
    /// <summary>
    /// When set, Start also begins the 24-hour table right after the first map run is queued.
    /// </summary>
    public bool HoursAtStart { get; set; }
    /// <summary>
    /// When set, every forecaster engine run goes through EngineProcess.RunAsync with its fourth
    /// argument fixed to false.
    /// </summary>
    public bool Background { get; set; }
    /// <summary>
    /// When set, replaces the forecaster in RunMapAsync and receives the same Publish callback for
    /// partial results.
    /// </summary>
    public Func<PropTime, Action<PropResult>?, CancellationToken, Task<PropResult>>? MapRunOverride { get; set; }
    /// <summary>The publish tick — default 30 s.</summary>
    public TimeSpan Tick { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>Degrees per step — default 15.</summary>
    public int StepDeg { get; set; } = 15;
    /// <summary>Address of the SSN series (essn.json).</summary>
    public string SsnUrl { get; set; } = SsnProvider.Url;
}

/// <summary>The operator's hours segment status.</summary>
public sealed record PropHoursStatus(bool Wanted, bool Lp, int Done, bool Running, string? Error);
/// <summary>
/// Snapshot passed to StatusChanged: the home position, the SSN, map progress as Activity
/// ("done/jobs"), and counters of full runs and published jobs.
/// </summary>
public sealed record PropStatus(
    bool HasQth, string Qth, double Lat, double Lon, SsnInfo Ssn,
    PropTime? Time, int Published, bool Running, string Activity, string? Error,
    DateTime? ComputedUtc, bool FromCache, int Runs, int EngineJobs);

/// <summary>
/// Runs the propagation forecast for the home QTH on its own worker thread: SSN, the map of the current hour
/// (all bands SP and LP, current band first), the 24-hour table on request, the cache per hour, and the map image
/// for the current view. Events are raised on the worker thread.
/// </summary>
public sealed class PropController
{
    /// <summary>
    /// The fields below without locks or volatile are touched only on the worker thread.
    /// </summary>
    private readonly PropControllerConfig _cfg;
    private readonly PropOptions _opt;
    private readonly Action<string> _log;
    private PropLand? _land;
    private bool _landTried;
    private readonly SsnProvider _ssn;
    private readonly PropForecaster _fc;
    private readonly PropHourSweep _sweep;
    private PropWorker? _w;
    private CancellationTokenSource? _life, _mapCts, _hoursCts;
    private System.Threading.Timer? _timer;
    private volatile Task? _mapTask, _hoursTask;

    /// <summary>
    /// Volatile because ValueAt reads it from caller threads while the worker replaces it.
    /// </summary>
    private volatile PropResult? _map;
    /// <summary>
    /// Guarded by lock(_hours) because HoursValueAt reads it from caller threads; a finished map
    /// run fills both the SP and LP slots of its hour.
    /// </summary>
    private readonly PropResult?[,] _hours = new PropResult?[2, 24];   // [SP/LP, hour 0…23]
    private SsnInfo _ssnInfo = new(double.NaN, SsnSource.Default, null, null, "SSN not fetched yet");
    private PropTime? _time;
    /// <summary>
    /// _viewGen counts view requests; a render or queued request whose generation is no longer
    /// current is dropped.
    /// </summary>
    private int _band = 5, _vw, _vh, _viewGen;
    private bool _lpView, _azi, _grayline = true;
    private double _z = 1, _mx, _my;
    private bool _hoursOn, _hoursLp, _hoursRunning;
    private string? _hoursError, _error;
    private string _activity = "";
    private bool _running, _fromCache;
    private int _runs, _jobs, _computedHours, _cachedHourLoads;

    public double Lat { get; }
    public double Lon { get; }
    public int ComputedHours => Volatile.Read(ref _computedHours);
    public int CachedHourLoads => Volatile.Read(ref _cachedHourLoads);

    public event Action<PropHoursStatus>? HoursChanged;
    public event Action<PropStatus>? StatusChanged;
    public event Action<PropMapImage>? ImageReady;
    public event Action? ForecastChanged;

    /// <param name="land">Land shading for the map; null loads <see cref="PropControllerConfig.GeoJsonPath"/> (when it exists) with the first image.</param>
    public PropController(PropControllerConfig cfg, PropLand? land, Action<string>? log)
    {
        _cfg = cfg;
        _log = log ?? (_ => { });
        // A grid that fails to convert or is a placeholder leaves Lat/Lon as NaN, which makes
        // HasQth false and blocks every run.
        var ll = Cty.LocatorToLatLon(cfg.Locator);
        (Lat, Lon) = ll is (double la, double lo) && !PropPlaceholder.IsLocator(cfg.Locator) ? (la, lo) : (double.NaN, double.NaN);
        _opt = new PropOptions
        {
            DataRoot = cfg.DataRoot, Lat = Lat, Lon = Lon, Call = cfg.Call, StepDeg = cfg.StepDeg,
            EngineLauncher = string.IsNullOrWhiteSpace(cfg.EngineLauncher) ? null : cfg.EngineLauncher,
            SsnUrl = cfg.SsnUrl, ContinueOnCapturedContext = true,
        };
        _land = land;
        _ssn = new SsnProvider(_opt, _log, cfg.SsnHttp);
        _fc = new PropForecaster(_opt, _log);
        // Only the forecaster gets this override; the hour sweep keeps its default engine.
        if (cfg.Background)                                       // precomputation: every engine run at low priority
            _fc.EngineOverride = (exe, inP, outP, prio, ct) => EngineProcess.RunAsync(exe, inP, outP, false, _opt, _log, ct);
        _sweep = new PropHourSweep(_opt, _log);
    }

    private bool HasQth => !double.IsNaN(Lat) && !double.IsNaN(Lon);

    private PropLand? LoadLand(string? path)
    {
        // A missing file is not an error: the map renders without land shading.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        { _log("Propagation: no land file (" + path + "), map without land shading"); return null; }
        // Only the listed parse and IO failures are absorbed; other exceptions propagate to
        // Render.
        try { return PropLand.Load(path!); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
        { _log("Propagation: land file unreadable: " + ex.Message); return null; }
    }

    public void Start()
    {
        // Start runs once until Stop clears the worker.
        if (_w != null) return;
        _life = new CancellationTokenSource();
        _w = new PropWorker("Propagation", ex => _log("Propagation: " + ex));
        Post(() =>
        {
            // Without a valid grid, no run is started and the error is reported once through
            // StatusChanged.
            if (!HasQth) { _error = "no valid home grid"; Status(); return; }
            if (!_cfg.HoursOnly) StartMap(forceSsn: false, force: false);
            if (_cfg.HoursAtStart || _cfg.HoursOnly) { _hoursOn = true; StartHours(); }
        });
        // Every tick is posted to the worker, so Tick never runs alongside other worker actions.
        _timer = new System.Threading.Timer(_ => Post(Tick), null, _cfg.Tick, _cfg.Tick);
    }

    /// <summary>Cancels all runs and blocks until the worker is idle.</summary>
    public void Stop()
    {
        var w = _w;
        if (w == null) return;
        // The timer is disposed first so no new Tick is posted while shutting down.
        _timer?.Dispose(); _timer = null;
        // Cancelling the lifetime token also cancels the linked map and hours tokens.
        _life?.Cancel();
        var tasks = new[] { _mapTask, _hoursTask }.Where(t => t != null).Cast<Task>().ToArray();
        // The runs are waited on for at most 30 s, and their faults are ignored here before the
        // worker is completed.
        try { Task.WaitAll(tasks, TimeSpan.FromSeconds(30)); }
        catch (AggregateException) { }
        w.Complete(TimeSpan.FromSeconds(10));
        _w = null;
    }

    /// <summary>
    /// After Stop, posts are silently dropped.
    /// </summary>
    private void Post(Action a) { if (_w is { } w) w.Post(a); }

    public void RequestMap(int band, bool lp, bool azi, int w, int h, double z, double mx, double my)
    {
        // The generation is taken on the caller's thread, so of a burst of requests only the last
        // one renders.
        int gen = Interlocked.Increment(ref _viewGen);
        Post(() =>
        {
            if (gen != Volatile.Read(ref _viewGen)) return;         // a newer view follows
            // An out-of-range band keeps the previous band while the rest of the view still
            // updates.
            if (band is >= 0 and < PropBands.Count) _band = band;
            _lpView = lp; _azi = azi; _vw = w; _vh = h; _z = z; _mx = mx; _my = my;
            Render();
        });
    }

    public void RequestHours(bool on, bool lp)
    {
        Post(() =>
        {
            bool same = _hoursOn == on && _hoursLp == lp;
            _hoursOn = on; _hoursLp = lp;
            // Turning the table off cancels its run, but the computed hours stay in _hours.
            if (!on) { _hoursCts?.Cancel(); HoursStatus(); return; }
            // A repeated request for the same path is ignored only while a run is active;
            // otherwise the table restarts and fills any missing hours.
            if (same && _hoursRunning) return;
            StartHours();
        });
    }

    public void SetGrayline(bool on) => Post(() => { _grayline = on; Render(); });

    public void SetStation(double powerW, double gainDbi, ManMadeNoise noise)
    {
        Post(() =>
        {
            // Unchanged station settings cause no work.
            if (_opt.PowerW == powerW && _opt.AntennaGainDbi == gainDbi && _opt.Noise == noise) return;
            _opt.PowerW = powerW; _opt.AntennaGainDbi = gainDbi; _opt.Noise = noise;
            // Cached results were made for the old station, so the table is emptied before
            // anything is recomputed.
            Array.Clear(_hours, 0, _hours.Length);
            if (!HasQth) return;
            if (!_cfg.HoursOnly) StartMap(forceSsn: false, force: false);
            if (_hoursOn) StartHours();
        });
    }

    /// <summary>Fetches the SSN anew and recomputes the current hour.</summary>
    public void RefreshFromInternet() => Post(() => { if (HasQth) StartMap(forceSsn: true, force: true); });

    public double ValueAt(int band, bool lp, bool snr, double lat, double lon)
    {
        var r = _map;
        // Reads the volatile map once so the check and the lookup use the same result; a missing
        // result, band or grid yields NaN.
        if (r == null || band is < 0 or >= PropBands.Count) return double.NaN;
        var g = snr ? r.Snr[band, lp ? 1 : 0] : r.Rel[band, lp ? 1 : 0];
        return g == null ? double.NaN : PropMap.At(g, lat, lon);
    }

    public double HoursValueAt(int hour, int band, bool lp, double lat, double lon)
    {
        if (hour is < 0 or > 23 || band is < 0 or >= PropBands.Count) return double.NaN;
        PropResult? r;
        // Only the array slot is read under the lock; the grid lookup runs outside it.
        lock (_hours) r = _hours[lp ? 1 : 0, hour];
        var g = r?.Rel[band, lp ? 1 : 0];
        return g == null ? double.NaN : PropMap.At(g, lat, lon);
    }

    // ---- worker side ----

    private void Tick()
    {
        // With no grid, a fixed time or hours-only mode there is no hour switch to follow, so the
        // tick only re-renders.
        if (!HasQth || _cfg.FixedTime != null || _cfg.HoursOnly) { Render(); return; }
        // The SSN passed is NaN because only the hour and month are compared.
        var now = PropForecaster.TimeFor(_cfg.UtcNow(), double.NaN);
        // A change of hour or month starts a new map; before the first map run sets _time, the
        // tick just re-renders and reports status.
        if (_time is { } t && (t.Hour != now.Hour || t.Month != now.Month))
            StartMap(forceSsn: false, force: false);                 // hour switch
        else { Render(); Status(); }
    }

    private void StartMap(bool forceSsn, bool force)
    {
        // The old token is cancelled, but its task stays in _mapTask and the new run awaits it.
        _mapCts?.Cancel();
        _mapCts = CancellationTokenSource.CreateLinkedTokenSource(_life!.Token);
        var prev = _mapTask;
        _mapTask = RunMapAsync(prev, forceSsn, force, _mapCts.Token);
    }

    private void StartHours()
    {
        _hoursCts?.Cancel();
        _hoursCts = CancellationTokenSource.CreateLinkedTokenSource(_life!.Token);
        var prev = _hoursTask;
        _hoursTask = RunHoursAsync(prev, _hoursLp, _hoursCts.Token);
    }

    private async Task<PropTime> TimeAsync(bool forceSsn, CancellationToken ct)
    {
        // A fixed time that already carries an SSN skips the fetch entirely.
        if (_cfg.FixedTime is { } ft && !double.IsNaN(ft.Ssn)) return ft;
        _ssnInfo = await _ssn.GetAsync(ct, forceSsn);
        // A fixed time without an SSN takes the fetched value; otherwise the current UTC time is
        // turned into a time with that SSN.
        return _cfg.FixedTime is { } f ? f with { Ssn = _ssnInfo.Ssn } : PropForecaster.TimeFor(_cfg.UtcNow(), _ssnInfo.Ssn);
    }

    /// <summary>
    /// Hour 24 maps to folder "hour-00", the same slot index that h0 uses.
    /// </summary>
    private string HourDir(PropTime t) => Path.Combine(_opt.CacheDir, "hour-" + (t.Hour % 24).ToString("00"));

    /// <summary>The paths' grids of an hour from the cache; null when one is missing or made for other inputs.</summary>
    private PropResult? LoadCached(PropTime t, params bool[] paths)
    {
        // The station inputs go into the result so that HeaderKey rejects grids saved for another
        // position, step, power, gain or noise.
        var r = new PropResult
        {
            Time = t, Lat = _opt.Lat, Lon = _opt.Lon, StepDeg = _opt.EffectiveStep,
            PowerW = _opt.PowerW, AntennaGainDbi = _opt.AntennaGainDbi, Noise = _opt.Noise,
        };
        string dir = HourDir(t);
        try
        {
            foreach (bool lp in paths)
                for (int b = 0; b < PropBands.Count; b++)
                {
                    int mi = lp ? 1 : 0;
                    string f = Path.Combine(dir, PropCache.FileName(b, lp, false));
                    r.Rel[b, mi] = PropCache.Load(f, PropCache.HeaderKey(r, b, lp, false));
                    // A missing reliability grid for any band discards the whole hour, while a
                    // missing SNR grid is kept as null.
                    if (r.Rel[b, mi] == null) return null;
                    r.Snr[b, mi] = PropCache.Load(Path.Combine(dir, PropCache.FileName(b, lp, true)), PropCache.HeaderKey(r, b, lp, true));
                    r.Published++;
                    // Ends as the write time of the last reliability file read.
                    r.ComputedUtc = File.GetLastWriteTimeUtc(f);
                }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or FormatException)
        { _log("Propagation: cache unusable: " + ex.Message); return null; }
        return r;
    }

    private async Task RunMapAsync(Task? prev, bool forceSsn, bool force, CancellationToken ct)
    {
        // Waiting for the replaced run keeps two map runs from touching the shared fields at once;
        // its errors were already handled there.
        if (prev != null) try { await prev; } catch (Exception) { }   // the cancelled run ends first
        if (ct.IsCancellationRequested) return;
        _running = true; _error = null; _activity = "SSN"; _fromCache = false;
        Status();
        try
        {
            var t = await TimeAsync(forceSsn, ct);
            _time = t;
            // force skips the cache; both paths are loaded because the map shows SP and LP.
            var res = force ? null : LoadCached(t, false, true);
            if (res != null) { _fromCache = true; _map = res; }
            else
            {
                _map = null;
                // Telling the forecaster the viewed band and path lets it order that work first.
                _fc.CurrentBand = _band; _fc.CurrentLp = _lpView;
                int jobs = JobPlanner.Plan(_band, _lpView, _opt.EffectiveStep).Count, done = 0;
                _activity = "0/" + jobs;
                Status();
                void Publish(PropResult r)
                {
                    _map = r; _jobs++;
                    // done is capped at jobs so the progress never reads past 100 %.
                    _activity = Math.Min(++done, jobs) + "/" + jobs;
                    Render(); Status(); ForecastChanged?.Invoke();
                }
                // Publish runs for each partial result, so the map fills in while the run
                // continues.
                res = _cfg.MapRunOverride is { } ov ? await ov(t, Publish, ct) : await _fc.RunAsync(t, Publish, ct);
                _map = res; _runs++;
                PropCache.Save(res, HourDir(t));
            }
            // One map run yields both paths for its hour, so it fills both rows of the table.
            lock (_hours) { _hours[0, t.Hour % 24] = res; _hours[1, t.Hour % 24] = res; }
            HoursStatus();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _error = ex.Message;
            _log("Propagation: map run failed: " + ex.Message);
        }
        finally
        {
            // A run replaced by a newer one leaves _running and the activity for its successor, so
            // status does not flicker to idle; on shutdown it clears them.
            if (!ct.IsCancellationRequested || _life!.IsCancellationRequested)
            {
                _running = false; _activity = "";
                Render(); Status(); ForecastChanged?.Invoke();
            }
        }
    }

    private async Task RunHoursAsync(Task? prev, bool lp, CancellationToken ct)
    {
        if (prev != null) try { await prev; } catch (Exception) { }
        if (ct.IsCancellationRequested) return;
        int mi = lp ? 1 : 0;
        _hoursRunning = true; _hoursError = null;
        HoursStatus();
        try
        {
            var t0 = await TimeAsync(false, ct);
            for (int i = 0; i < 24; i++)
            {
                // Hours run 1…24, starting at t0's hour and wrapping: with t0.Hour 23, i = 1 gives
                // (22 + 1) % 24 + 1 = 24, stored at slot 0.
                var t = t0 with { Hour = (t0.Hour - 1 + i) % 24 + 1 };
                int h0 = t.Hour % 24;
                // Each hour waits for any map run in progress, including one started during the
                // sweep.
                while (_mapTask is { IsCompleted: false } m) try { await m; } catch (Exception) { }   // the map goes first
                ct.ThrowIfCancellationRequested();
                PropResult? have;
                lock (_hours) have = _hours[mi, h0];
                // An hour counts as present when its band 0 grid exists for this path; such hours
                // are never recomputed.
                if (have?.Rel[0, mi] != null) continue;
                var r = LoadCached(t, lp);
                if (r != null) Interlocked.Increment(ref _cachedHourLoads);
                else
                {
                    r = _cfg.HourSweepOverride is { } ov ? await ov(t, lp, ct) : await _sweep.RunAsync(t, lp, ct);
                    PropCache.Save(r, HourDir(t));
                    Interlocked.Increment(ref _computedHours);
                }
                lock (_hours) _hours[mi, h0] = r;
                HoursStatus();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _hoursError = ex.Message;
            _log("Propagation: 24-hour table failed: " + ex.Message);
        }
        finally
        {
            _hoursRunning = false;
            HoursStatus();
        }
    }

    private void HoursStatus()
    {
        int mi = _hoursLp ? 1 : 0, done = 0;
        // Counts only the hours whose band 0 grid is present for the currently selected path.
        lock (_hours) for (int h = 0; h < 24; h++) if (_hours[mi, h]?.Rel[0, mi] != null) done++;
        HoursChanged?.Invoke(new PropHoursStatus(_hoursOn, _hoursLp, done, _hoursRunning, _hoursError));
    }

    private void Status()
    {
        var m = _map;
        // The locator is shown trimmed and in upper case.
        StatusChanged?.Invoke(new PropStatus(HasQth, (_cfg.Locator ?? "").Trim().ToUpperInvariant(), Lat, Lon, _ssnInfo,
            _time, m?.Published ?? 0, _running, _activity, _error, m?.ComputedUtc, _fromCache, _runs, _jobs));
    }

    private void Render()
    {
        // Rendering is skipped for views under 20 pixels or when no one listens for images.
        if (_vw < 20 || _vh < 20 || ImageReady == null) return;
        // Loading the land file is tried once, at the first render that gets this far.
        if (_land == null && !_landTried) { _landTried = true; _land = LoadLand(_cfg.GeoJsonPath); }
        int gen = Volatile.Read(ref _viewGen);
        var m = _map;
        var rel = m?.Rel[_band, _lpView ? 1 : 0];
        // Without a grid the map centres on 0,0; the callback lets the renderer stop early once a
        // newer view is requested.
        var img = PropMap.Render(rel, _band, _lpView, _azi, _vw, _vh, HasQth ? Lat : 0, HasQth ? Lon : 0, _cfg.UtcNow(), _land!,
            () => gen != Volatile.Read(ref _viewGen), _z, _mx, _my, _grayline);
        // An image made for an outdated view is dropped instead of raised.
        if (gen == Volatile.Read(ref _viewGen)) ImageReady?.Invoke(img);
    }
}
