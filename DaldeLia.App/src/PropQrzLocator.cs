using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

// Resolve a propagation mark's station to a position through a callbook
// lookup: lat/lon straight off the record when it has them, the Maidenhead
// centre of its grid when it doesn't, and the local cty table when the
// callbook gives no position.
//
// One worker, one gap: queued calls are looked up one at a time, GapMs
// apart. Prioritize skips the queue for a call asked for directly.
//
// Found rows persist for 30 days; no-location rows and not-found rows
// persist 3 days. Errors are memory-only and retry after ErrorRetry.
public sealed class PropQrzLocator : IDisposable
{
    readonly Func<string, CancellationToken, Task<LookupResult>> _lookup;
    readonly object _lk = new();
    readonly Dictionary<string, Entry> _mem = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _queue and _queued always change together under _lk, so a call sits in the queue at most
    /// once. _inflight covers calls from both the worker and Prioritize, so neither asks twice.
    /// </summary>
    readonly LinkedList<string> _queue = new();
    readonly HashSet<string> _queued = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _inflight = new(StringComparer.OrdinalIgnoreCase);
    readonly object _saveLk = new();
    readonly SemaphoreSlim _signal = new(0);
    readonly CancellationTokenSource _cts = new();
    readonly string? _path;
    int _net;
    Task? _worker;
    bool _dirty;

    public TimeSpan FoundTtl { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan NoneTtl { get; set; } = TimeSpan.FromDays(3);
    public TimeSpan ErrorRetry { get; set; } = TimeSpan.FromMinutes(10);
    // Minimum time between two queued lookups.
    public int GapMs { get; set; } = 1000;

    // A test seam - the freshness tests step time without waiting it.
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    // A net query finished for the given call.
    public event Action<string>? Located;

    /// <summary>
    /// Counts every lookup started, including ones that fail or are cancelled.
    /// </summary>
    public int NetQueries => Volatile.Read(ref _net);
    public string? LastError { get; private set; }

    public bool Enabled => _lookup != null;

    public PropQrzLocator(Func<string, CancellationToken, Task<LookupResult>> lookup, string cachePath)
    {
        _lookup = lookup;
        _path = cachePath;
        Load();
    }

    /// <summary>
    /// Null becomes "", which Get and Prioritize reject. Example: " dl1abc " gives "DL1ABC".
    /// </summary>
    public static string Key(string call) => (call ?? "").Trim().ToUpperInvariant();

    // Found => a position. None => nothing known. Pending when the worker
    // simply hasn't got to it yet. A fresh row without a position, or no
    // lookup available at all, falls through to the local cty table.
    public PropLocState Get(string call, out double lat, out double lon)
        => Get(call, out lat, out lon, out _);

    public PropLocState Get(string call, out double lat, out double lon, out string src)
    {
        lat = lon = double.NaN;
        src = "";
        var k = Key(call);
        if (k.Length == 0) return PropLocState.None;
        lock (_lk)
        {
            // A stale row falls through and is queued again. It stays in _mem until a save prunes
            // it.
            if (_mem.TryGetValue(k, out var e) && Fresh(e))
            {
                if (!e.Temp && e.Lat is double la && e.Lon is double lo && !PropPlaceholder.IsPoint(la, lo))
                {
                    lat = la;
                    lon = lo;
                    src = e.Src;
                    return PropLocState.Found;
                }
                // no position from the callbook (gridless row, or an
                // error) - use cty if it has one
                if (TryCty(k, out lat, out lon))
                {
                    src = CtySrc;
                    return PropLocState.Found;
                }
                return PropLocState.None;
            }
            // LastError holds the lookup's own error text. Once the lookup reports QrzNotSetUp, no
            // more calls are queued and the cty table answers alone.
            if (_lookup == null || LastError == QrzNotSetUp)
            {
                if (TryCty(k, out lat, out lon))
                {
                    src = CtySrc;
                    return PropLocState.Found;
                }
                return PropLocState.None;
            }
            // One Release per call added keeps the semaphore count at least the queue length.
            if (_queued.Add(k))
            {
                _queue.AddLast(k);
                _signal.Release();
            }
        }
        EnsureWorker();
        return PropLocState.Pending;
    }

    // The local cty lookup: a row at 0/0 or on the placeholder point is
    // not a location.
    public static bool TryCty(string call, out double lat, out double lon)
    {
        lat = lon = double.NaN;
        var e = Cty.Lookup(call);
        if (e == null || (e.Lat == 0 && e.Lon == 0) || PropPlaceholder.IsPoint(e.Lat, e.Lon)) return false;
        lat = e.Lat;
        lon = e.Lon;
        return true;
    }

    // Query now, off the queue - duplicates are harmless; a call already
    // being looked up isn't asked twice.
    public void Prioritize(string call)
    {
        var k = Key(call);
        if (k.Length == 0 || _lookup == null || _cts.IsCancellationRequested) return;
        lock (_lk)
        {
            // A deliberate ask refreshes an error row; a fresh answer stays.
            if (_mem.TryGetValue(k, out var m) && Fresh(m) && !m.Temp) return;
            // Dropping the error row lets the fresh answer replace it.
            if (_mem.TryGetValue(k, out var d) && d.Temp) _mem.Remove(k);
            // The semaphore keeps the Release for this call, so the worker later wakes to an empty
            // queue and skips the turn.
            if (_queued.Remove(k)) _queue.Remove(k);
            if (!_inflight.Add(k)) return;
        }
        // Runs outside the worker, so it does not wait for GapMs.
        _ = Task.Run(() => QueryOne(k, _cts.Token));
    }

    bool Fresh(Entry e)
    {
        var age = UtcNow() - e.Utc;
        // Lat decides the TTL. With the defaults, a found row goes stale after 30 days, a
        // no-location or not-found row after 3 days, and an error row after 10 minutes.
        return e.Temp ? age < ErrorRetry : age < (e.Lat != null ? FoundTtl : NoneTtl);
    }

    void EnsureWorker()
    {
        lock (_lk)
        {
            // At most one worker, and none is started after Dispose.
            if (_worker != null || _cts.IsCancellationRequested) return;
            _worker = Task.Run(() => Work(_cts.Token));
        }
    }

    async Task Work(CancellationToken ct)
    {
        var last = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            string? k;
            lock (_lk)
            {
                k = _queue.First?.Value;
                if (k != null)
                {
                    _queue.RemoveFirst();
                    _queued.Remove(k);
                    // Prioritize already took this call, so it is dropped here.
                    if (!_inflight.Add(k)) k = null;
                }
            }
            if (k == null) continue;
            // The wall clock paces the gap, not UtcNow. The gap runs from the start of the
            // previous lookup. Example: GapMs 1000 and a start 400 ms ago gives a 600 ms wait.
            var wait = GapMs - (int)(DateTime.UtcNow - last).TotalMilliseconds;
            // Releases the claim so a later Prioritize can still query the call.
            if (wait > 0) try { await Task.Delay(wait, ct).ConfigureAwait(false); } catch (OperationCanceledException) { lock (_lk) _inflight.Remove(k); break; }
            last = DateTime.UtcNow;
            await QueryOne(k, ct).ConfigureAwait(false);
        }
    }

    async Task QueryOne(string k, CancellationToken ct)
    {
        Entry e;
        try
        {
            Interlocked.Increment(ref _net);
            var r = await _lookup(k, ct).ConfigureAwait(false);
            e = FromResult(r, UtcNow());
            if (e.Temp) LastError = r.Error;
        }
        catch (OperationCanceledException) { lock (_lk) _inflight.Remove(k); return; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException)
        {
            e = new Entry { Utc = UtcNow(), Temp = true, Src = "Error" };
            LastError = ex.Message;
        }
        lock (_lk)
        {
            _mem[k] = e;
            _inflight.Remove(k);
            // Error rows never mark the cache dirty, so they never trigger a write.
            if (!e.Temp) _dirty = true;
        }
        // Lock order is _saveLk then _lk. Save must not be called while holding _lk.
        if (!e.Temp) Save();
        // Runs on the worker or a pool thread. A throwing handler is logged so the worker keeps
        // going.
        try { Located?.Invoke(k); } catch (Exception ex) { ZbLog.Ignored("Propagation.QRZ.Located", ex); }
    }

    static Entry FromResult(LookupResult r, DateTime now)
    {
        // the callbook errors don't say "we've never heard of it" - a short
        // retry, not a cached answer
        if (!r.Found)
            return LookupTokens.IsNotFound(r.Error)
                ? new Entry { Utc = now, Src = "not found" }
                : new Entry { Utc = now, Temp = true, Src = "Error" };
        if (PlaceFrom(r) is (var la, var lo, var how))
            return new Entry { Lat = la, Lon = lo, Utc = now, Src = how };
        return new Entry { Utc = now,
            Src = PropPlaceholder.IsLocator(r.Grid) || (r.Lat is double x1 && r.Lon is double y1 && PropPlaceholder.IsPoint(x1, y1)) ? "JJ00XA" : "no location" };
    }

    // A callbook record's place for a mark: the station's own lat/lon, else
    // the Maidenhead centre of its grid. The placeholder locator and the
    // placeholder point carry no position either way; absent or zero
    // coordinates don't hide a valid grid.
    public static (double lat, double lon, string src)? PlaceFrom(LookupResult? r)
    {
        if (r is not { Found: true }) return null;
        // A placeholder grid voids the whole record, even when it carries lat/lon.
        if (PropPlaceholder.IsLocator(r.Grid)) return null;
        // 0/0 counts as absent. A record at 0/0 with a valid grid takes the grid centre.
        if (r.Lat is double qlat && r.Lon is double qlon && (qlat != 0 || qlon != 0)
            && !PropPlaceholder.IsPoint(qlat, qlon)) return (qlat, qlon, "lat/lon");
        var ll = Cty.LocatorToLatLon(r.Grid);
        return ll is (double la, double lo) && !PropPlaceholder.IsPoint(la, lo) ? (la, lo, "grid") : null;
    }

    // Where the cached answer came from; null when nothing is cached.
    public string? SourceOf(string call) { lock (_lk) return _mem.TryGetValue(Key(call), out var e) ? e.Src : null; }

    // The lookup isn't configured at all.
    public const string QrzNotSetUp = "QRZ.com is not set up";

    // Source tag of a position taken from the local cty table.
    public const string CtySrc = "cty";

    // --------------------------------------------------------------- file

    void Load()
    {
        if (_path == null || !File.Exists(_path)) return;
        try
        {
            var d = JsonSerializer.Deserialize<Dictionary<string, FileEntry>>(File.ReadAllText(_path));
            if (d == null) return;
            lock (_lk)
                foreach (var (c, e) in d)
                    _mem[Key(c)] = new Entry { Lat = e.Lat, Lon = e.Lon, Utc = DateTime.SpecifyKind(e.Utc, DateTimeKind.Utc), Src = LookupTokens.CanonicalSrc(e.Src) };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { ZbLog.Ignored("Propagation.QRZ.Load", ex); }
    }

    // One Save at a time: stale rows are pruned and the rest written to a
    // tmp file that replaces the cache in one move.
    void Save()
    {
        var path = _path;
        if (path == null) return;
        lock (_saveLk)
            SaveLocked(path);
    }

    void SaveLocked(string _path)
    {
        Dictionary<string, FileEntry> d;
        lock (_lk)
        {
            // The flag is cleared before writing, so a failed write is not retried until another
            // row is cached.
            if (!_dirty) return;
            _dirty = false;
            // rows outlived by their TTL drop out of memory, unless a
            // lookup for them is still running
            foreach (var k in _mem.Where(kv => !Fresh(kv.Value) && !_inflight.Contains(kv.Key)).Select(kv => kv.Key).ToList())
                _mem.Remove(k);
            // Error rows stay memory-only.
            d = _mem.Where(kv => !kv.Value.Temp)
                .ToDictionary(kv => kv.Key, kv => new FileEntry { Lat = kv.Value.Lat, Lon = kv.Value.Lon, Utc = kv.Value.Utc, Src = kv.Value.Src });
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to the tmp file first means an interrupted save leaves the old cache whole.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(d));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ZbLog.Ignored("Propagation.QRZ.Save", ex); }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Only the worker is awaited. Running Prioritize queries just see the cancelled token.
        try { _worker?.Wait(2000); } catch (AggregateException ex) { ZbLog.Ignored("PropSources.Catch1", ex); }
        _cts.Dispose();
    }

    sealed class Entry { public bool Temp; public double? Lat { get; set; } public double? Lon { get; set; } public DateTime Utc { get; set; } public string Src { get; set; } = ""; }
    sealed class FileEntry { public double? Lat { get; set; } public double? Lon { get; set; } public DateTime Utc { get; set; } public string Src { get; set; } = ""; }
}
