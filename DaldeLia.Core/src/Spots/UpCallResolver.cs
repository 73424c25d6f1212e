/*
 * Decides whether a callsign that UpCallFix flags as a candidate should be replaced by its base
 * call, consulting in order a cached decision, the NG3K announced DX operations list, a recent DX
 * cluster spot near the given frequency, and a QRZ lookup. Lists and lookups are refreshed by work
 * started through Run, while Resolve only reads whatever snapshot is already loaded, so early
 * calls can return null until a load completes unless Synchronous runs the work inline. Shared
 * state is guarded by _lk, and each accepted correction is stored in _done and reported once per
 * pair through the log and the Corrected event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Lookup;

namespace DaldeLia.Core.Spots;

public sealed class UpCallResolver
{
    private readonly object _lk = new();

    /// <summary>
    /// Parsed ADXO list, the time it was loaded, the last attempt time used to space out retries,
    /// and an in-flight flag.
    /// </summary>
    private List<AdxoEntry>? _adxo;
    private DateTime _adxoAt = DateTime.MinValue;
    private DateTime _adxoTry = DateTime.MinValue;
    private bool _adxoBusy;
    private readonly string? _adxoCache;

    private List<ClusterSpot> _cluster = new();
    private DateTime _clusterAt = DateTime.MinValue;
    private DateTime _clusterTry = DateTime.MinValue;
    private bool _clusterBusy;

    /// <summary>
    /// Per-call QRZ outcome: whether the base call was found when the full call was not, the reason
    /// text, and when the entry expires.
    /// </summary>
    private readonly Dictionary<string, (bool found, string reason, DateTime until)> _qrz = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Calls with a QRZ query in flight, so concurrent Resolve calls start at most one per call.
    /// </summary>
    private readonly HashSet<string> _qrzBusy = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Corrections kept until expiry; _logged holds from&gt;to pairs already reported so that
    /// repeats stay silent.
    /// </summary>
    private readonly Dictionary<string, (string corrected, DateTime until)> _done = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _logged = new(StringComparer.OrdinalIgnoreCase);

    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    public Func<CancellationToken, Task<string>> FetchAdxo { get; set; } = ct => Http.GetStringAsync("https://www.ng3k.com/Misc/adxo.html", ct);
    public Func<CancellationToken, Task<string>> FetchCluster { get; set; } = ct => Http.GetStringAsync("https://www.hamqth.com/dxc_csv.php?limit=200", ct);
    public Func<string, CancellationToken, Task<LookupResult>>? Qrz { get; set; }

    /// <summary>
    /// When true, Run completes the work on the calling thread, so Resolve can see freshly loaded
    /// data within the same call.
    /// </summary>
    public bool Synchronous { get; set; }

    public event Action<string, string, string>? Corrected;

    public int AdxoLoads { get; private set; }
    public int ClusterLoads { get; private set; }
    public int QrzQueries { get; private set; }

    private static readonly HttpClient Http = MakeClient();

    public UpCallResolver(string? adxoCachePath) => _adxoCache = adxoCachePath;

    private static HttpClient MakeClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("DaldeLia/0.9.6");
        return c;
    }

    public string? Resolve(string call, double rfHz)
    {
        // Non-candidates return null at once; b receives the base call that a correction would
        // use.
        if (!UpCallFix.IsCandidate(call, out string b)) return null;

        DateTime now = UtcNow();

        lock (_lk)
            if (_done.TryGetValue(call, out var d) && now < d.until) return d.corrected;

        // Starts a refresh if one is due, then reads the current reference; in asynchronous mode
        // this can still be the previous list or null.
        EnsureAdxo(now);
        List<AdxoEntry>? adxo;
        lock (_lk) adxo = _adxo;
        if (adxo != null)
        {
            AdxoEntry? hit = AdxoList.ActiveOn(adxo, b, now);
            if (hit != null)
                return Decide(call, b, $"NG3K ADXO {hit.Value.Start:yyyy-MM-dd}…{hit.Value.End:yyyy-MM-dd}", now, now.AddHours(6));
        }

        // The cluster check needs a positive frequency that is not NaN; otherwise it is skipped.
        if (!double.IsNaN(rfHz) && rfHz > 0)
        {
            EnsureCluster(now);
            List<ClusterSpot> cl;
            lock (_lk) cl = _cluster;
            ClusterSpot? hit = ClusterFeed.Find(cl, b, rfHz, now);
            if (hit != null)
                return Decide(call, b, $"DX-Cluster {hit.Value.Spotter} {hit.Value.KHz.ToString("0.0", CultureInfo.InvariantCulture)} kHz {hit.Value.Utc:HHmm}z", now, now.AddMinutes(15));
        }

        bool cached;
        (bool found, string reason, DateTime until) qrz;
        lock (_lk)
            cached = _qrz.TryGetValue(call, out qrz) && now < qrz.until;
        // A cached negative QRZ result returns null without starting a new query.
        if (cached)
            return qrz.found ? Decide(call, b, qrz.reason, now, qrz.until) : null;

        // The cache is read again after starting the query, which finds a fresh result only when
        // Synchronous ran the lookup inline.
        StartQrz(call, b, now);
        lock (_lk)
            cached = _qrz.TryGetValue(call, out qrz) && now < qrz.until;
        return cached && qrz.found ? Decide(call, b, qrz.reason, now, qrz.until) : null;
    }

    private string? Decide(string from, string to, string why, DateTime now, DateTime until)
    {
        lock (_lk)
        {
            _done[from] = (to, until);
            // Only the first sighting of a from>to pair is logged and raised; exceptions from
            // handlers are logged as ignored and do not prevent the return.
            if (!_logged.Add(from + ">" + to)) return to;
        }
        ZbLog.Info("UP correction", $"{from} → {to} ({why})");
        try { Corrected?.Invoke(from, to, why); } catch (Exception ex) { ZbLog.Ignored("UpCallFix.Catch1", ex); }
        return to;
    }

    private void Run(Func<Task> work)
    {
        if (Synchronous)
        {
            try { work().GetAwaiter().GetResult(); } catch (Exception ex) { ZbLog.Ignored("UpCallFix.Catch2", ex); }
            return;
        }
        // Exceptions from the work are caught and logged in both modes; the asynchronous task is
        // not awaited.
        _ = Task.Run(async () => { try { await work().ConfigureAwait(false); } catch (Exception ex) { ZbLog.Ignored("UpCallFix.Catch3", ex); } });
    }

    private void EnsureAdxo(DateTime now)
    {
        lock (_lk)
        {
            // A list loaded on the current UTC day is kept; otherwise a load in flight or an
            // attempt within the last hour blocks another one.
            if (_adxo != null && _adxoAt.Date == now.Date) return;
            if (_adxoBusy || now - _adxoTry < TimeSpan.FromHours(1)) return;
            _adxoBusy = true;
            _adxoTry = now;
        }
        Run(async () =>
        {
            try
            {
                // A cache file written today is used only when nothing is loaded yet; if it parses
                // empty, the code falls through to the network.
                if (_adxoCache != null && File.Exists(_adxoCache) && File.GetLastWriteTimeUtc(_adxoCache).Date == now.Date && _adxo == null)
                {
                    var parsed = AdxoList.Parse(await File.ReadAllTextAsync(_adxoCache).ConfigureAwait(false));
                    if (parsed.Count > 0) { lock (_lk) { _adxo = parsed; _adxoAt = now; } return; }
                }
                string html;
                try { html = await FetchAdxo(CancellationToken.None).ConfigureAwait(false); AdxoLoads++; }
                catch (Exception e)
                {
                    ZbLog.Info("UP correction", "NG3K-ADXO not loaded (" + e.Message + ")");
                    // On fetch failure, a cache file of any age is used only if nothing is loaded;
                    // _adxoAt is left unchanged, so another load is attempted once the hour has
                    // passed.
                    if (_adxo == null && _adxoCache != null && File.Exists(_adxoCache))
                    {
                        var parsed = AdxoList.Parse(await File.ReadAllTextAsync(_adxoCache).ConfigureAwait(false));
                        lock (_lk) _adxo = parsed;
                    }
                    return;
                }
                var list = AdxoList.Parse(html);
                // An empty parse keeps the previous list and writes no cache file.
                if (list.Count == 0) { ZbLog.Info("UP correction", "NG3K-ADXO: no entries readable"); return; }
                lock (_lk) { _adxo = list; _adxoAt = now; }
                if (_adxoCache != null)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_adxoCache)!);
                        await File.WriteAllTextAsync(_adxoCache, html).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
                ZbLog.Info("UP correction", $"NG3K-ADXO loaded: {list.Count} entries");
            }
            finally { lock (_lk) _adxoBusy = false; }
        });
    }

    private void EnsureCluster(DateTime now)
    {
        lock (_lk)
        {
            // After a success, the feed is refreshed at most every 60 seconds, and retries after a
            // failure are spaced 60 seconds apart as well.
            if (now - _clusterAt < TimeSpan.FromSeconds(60)) return;
            if (_clusterBusy || now - _clusterTry < TimeSpan.FromSeconds(60)) return;
            _clusterBusy = true;
            _clusterTry = now;
        }
        Run(async () =>
        {
            try
            {
                string csv = await FetchCluster(CancellationToken.None).ConfigureAwait(false);
                ClusterLoads++;
                var list = ClusterFeed.Parse(csv);
                lock (_lk) { _cluster = list; _clusterAt = now; }
            }
            catch (Exception e)
            {
                ZbLog.Info("UP correction", "DX cluster (HamQTH) not loaded (" + e.Message + ")");
            }
            finally { lock (_lk) _clusterBusy = false; }
        });
    }

    private void StartQrz(string call, string b, DateTime now)
    {
        var q = Qrz;
        if (q == null) return;
        lock (_lk)
            if (!_qrzBusy.Add(call)) return;

        Run(async () =>
        {
            try
            {
                LookupResult o = await q(call, CancellationToken.None).ConfigureAwait(false);
                QrzQueries++;
                // Only a definite not-found for the full call leads on to checking the base call;
                // a found call is cached as no correction for 24 hours, and other errors for 10
                // minutes.
                if (!(!o.Found && LookupTokens.IsNotFound(o.Error)))
                {
                    lock (_lk) _qrz[call] = (false, "", now + (o.Found ? TimeSpan.FromHours(24) : TimeSpan.FromMinutes(10)));
                    return;
                }
                LookupResult c = await q(b, CancellationToken.None).ConfigureAwait(false);
                QrzQueries++;
                // Positive when the base call exists; a definite not-found for the base is cached
                // for 24 hours, and other failures for 10 minutes.
                lock (_lk)
                    _qrz[call] = c.Found
                        ? (true, $"QRZ.com: {call} unknown, {b} present", now + TimeSpan.FromHours(24))
                        : (false, "", now + (LookupTokens.IsNotFound(c.Error) ? TimeSpan.FromHours(24) : TimeSpan.FromMinutes(10)));
            }
            finally { lock (_lk) _qrzBusy.Remove(call); }
        });
    }
}
