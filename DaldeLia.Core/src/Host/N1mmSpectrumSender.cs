using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;

namespace DaldeLia.Core.Host;

/// <summary>
/// Sends the ZB waterfall spectrum to N1MM+ as UDP XML frames (<see cref="N1mmSpectrumFormat"/>).
/// Frames arriving between two sends are averaged; a background thread sends at a fixed interval.
/// </summary>
public sealed class N1mmSpectrumSender : IDisposable
{
    /// <summary>Name element – eg "DaldeLia"</summary>
    public string Name { get; init; } = N1mmSpectrumFormat.DefaultName;

    /// <summary>Log output (default: application log).</summary>
    public Action<string> Log { get; init; } = m => ZbLog.Info("N1MM+", m);

    /// <summary>Send hook (tests): if set, packets go here instead of the UDP socket.</summary>
    public Action<byte[]>? SendHook { get; init; }
    private readonly object _lock = new();
    private float[] _sum = Array.Empty<float>();      // column sum since last send
    private float[] _avg = Array.Empty<float>();
    /// <summary>
    /// _cnt == 0 means the cache is empty; the next Offer starts a new sum.
    /// </summary>
    private int _cnt, _len;                           // frames summed, length (0 = no frame)
    private double _first, _bin;                      // absolute frequency of bin 0, bin width
    private bool _owed;                               // tick found no data: send with the next frame
    private double _baseHz;                           // band center added to the relative bin frequencies
    /// <summary>
    /// Set from another thread than the frame path. CompareExchange with 0,0 serves as an atomic
    /// read of the double.
    /// </summary>
    public double BaseHz { get => Interlocked.CompareExchange(ref _baseHz, 0, 0); set => Interlocked.Exchange(ref _baseHz, value); }

    /// <summary>Sending interval (ms), clamped to MinIntervalMs..MaxIntervalMs.</summary>
    public int IntervalMs { get => _intervalMs; init => _intervalMs = value <= 0 ? DefaultIntervalMs : Math.Clamp(value, MinIntervalMs, MaxIntervalMs); }
    public const int DefaultIntervalMs = 100; public const int MinIntervalMs = 20; public const int MaxIntervalMs = 1000;
    /// <summary>One summary line per interval: packets, bytes, errors, columns.</summary>
    public static readonly TimeSpan StatsEvery = TimeSpan.FromMinutes(1);
    private readonly UdpClient? _udp;
    private readonly IPEndPoint? _to;
    private Thread? _thread;
    private readonly ManualResetEventSlim _stop = new(false);
    private readonly int _intervalMs = DefaultIntervalMs;
    private int _inTick;                                  // reentrancy guard
    private DateTime _statStart;
    private long _stPackets, _stBytes, _stErrors, _stColumns, _stLate;
    private int _stMaxBytes;

    public long Sent { get; private set; }
    public long Errors { get; private set; }
    public long Columns { get; private set; }           // Offer calls (received in total)
    public long Late { get; private set; }              // of which sent late because a tick found no data
    public long Repeats => 0L;
    public int LastColumns { get; private set; }        // frames averaged into the last package
    public int LastBytes { get; private set; }
    public int LastDataCount { get; private set; }
    public int LastLowKHz { get; private set; }
    public int LastHighKHz { get; private set; }
    /// <summary>Target endpoint, or "Check" without socket.</summary>
    public string Target => _to?.ToString() ?? "Check";
    public string? LastStatsLine { get; private set; }  // last once-per-minute line (log + popup)
    public bool Running => _thread is not null;

    public N1mmSpectrumSender(string host, int port, Func<DateTime>? clock = null, bool noSocket = false)
    {
        if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port), "Port 1–65535");
        // The clock drives only the once-per-minute statistics.
        _clock = clock ?? (() => DateTime.UtcNow);  // tests inject a virtual clock
        _statStart = _clock();
        if (noSocket) return;                       // tests: no socket
        host = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
        // An IPv4 address is preferred, else the first one. A host that does not resolve throws
        // from the constructor.
        var ip = IPAddress.TryParse(host, out var parsed)
            ? parsed
            : Array.Find(Dns.GetHostAddresses(host), x => x.AddressFamily == AddressFamily.InterNetwork) ?? Dns.GetHostAddresses(host)[0];
        _to = new IPEndPoint(ip, port);
        // The socket family must match the target address.
        _udp = new UdpClient(ip.AddressFamily);
    }

    public void Start()
    {
        // Only one send thread. After Dispose, Start does nothing.
        if (_thread is not null || Volatile.Read(ref _disposed) != 0) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "ZB-N1MM-spectrum" }; _thread.Start();
    }

    private void Run()
    {
        // Send on a fixed schedule (drift-free); the wait ends early when stopping.
        var sw = Stopwatch.StartNew();
        // The first send happens one interval after start.
        double next = _intervalMs;
        while (Volatile.Read(ref _disposed) == 0)
        {
            double rem = next - sw.Elapsed.TotalMilliseconds;
            // Wait returns true when Dispose sets _stop, which ends the thread without a last
            // tick.
            if (rem > 0 && _stop.Wait(TimeSpan.FromMilliseconds(rem))) return;
            if (Volatile.Read(ref _disposed) != 0) return;
            SafeTick();
            // The schedule advances from the plan, not from now, so tick time adds no drift. At
            // 100 ms, sends stay at 100, 200, 300 ms.
            next += _intervalMs;
            double now = sw.Elapsed.TotalMilliseconds;
            // After a stall of more than three intervals, restart from now instead of firing a
            // burst of catch-up ticks.
            if (now - next > 3 * _intervalMs) next = now + _intervalMs;     // do not catch up without bounds after stalls
        }
    }

    private void SafeTick()
    {
        // Tick can take longer than an interval, so an overlapping tick is dropped.
        if (Interlocked.Exchange(ref _inTick, 1) != 0) return;     // tick still busy — skip, do not stack
        try { Tick(); } catch (Exception e)
        {
            // Only the first tick exception is logged.
            if (!_tickErrLogged) { _tickErrLogged = true; ZbLog.Ignored("N1mmSpectrumSender.Tick", e); }
        }
        finally { Volatile.Write(ref _inTick, 0); }
    }
    private bool _tickErrLogged;
    /// <summary>Full frame: BaseHz + relative bin frequencies.</summary>
    public void OfferFrame(WaterfallFrame f) => Offer(f.Rel, f.Length, BaseHz + f.FirstBinHz, f.BinHz);

    /// <summary>Offer into the cache. rel: bin values at firstAbsHz + i·binHz.</summary>
    public void Offer(float[] rel, int len, double firstAbsHz, double binHz)
    {
        if (len < 2 || rel.Length < len) return;
        lock (_lock)
        {
            // Sums only add bin by bin for the same geometry. A new length, start (>0.5 Hz) or bin
            // width discards the old sum.
            if (_cnt == 0 || len != _len || Math.Abs(firstAbsHz - _first) > 0.5 || Math.Abs(binHz - _bin) > 1e-6)
            {
                // The buffer only grows, so steady operation does not allocate.
                if (_sum.Length < len) _sum = new float[len];
                Array.Copy(rel, _sum, len); _len = len; _first = firstAbsHz; _bin = binHz; _cnt = 1;
            }
            else
            {
                for (int i = 0; i < len; i++) _sum[i] += rel[i];
                _cnt++;
            }
            Columns++; _stColumns++;
            // The last tick had no data, so the frame is sent at once under the lock and counted
            // as late.
            if (_owed) { _owed = false; Late++; _stLate++; SendLocked(_clock()); }
        }
    }

    /// <summary>Periodically sends the average; without data the packet is sent with the next frame.</summary>
    public byte[]? Tick()
    {
        var now = _clock();
        lock (_lock)
        {
            // Mark the packet owed; the next Offer sends it.
            if (_cnt == 0) { _owed = true; Stats(now); return null; }
            _owed = false;
            return SendLocked(now);
        }
    }

    /// <summary>Averages the frames received since the last send, builds the frame and sends it.</summary>
    private byte[]? SendLocked(DateTime now)
    {
        if (_avg.Length < _len) _avg = new float[_len];
        // _cnt ≥ 1 here: Tick calls only when _cnt ≠ 0, and Offer only after counting a frame.
        float inv = 1f / _cnt;
        for (int i = 0; i < _len; i++) _avg[i] = _sum[i] * inv;
        // Resetting the count makes the next Offer start a new sum.
        int n = _cnt; _cnt = 0;
        var b = N1mmSpectrumFormat.Build(Name, _avg, _len, _first, _bin);
        // An invalid range still consumes the summed frames; no packet is sent.
        if (b is null) { Stats(now); return null; }
        // Build just returned a frame for the same arguments, so Span is not null.
        var (lo, hi) = N1mmSpectrumFormat.Span(_first, _bin, _len)!.Value;
        LastBytes = b.Length; LastDataCount = N1mmSpectrumFormat.TargetBins; LastLowKHz = lo; LastHighKHz = hi; LastColumns = n;
        try
        {
            // The hook replaces the socket completely.
            if (SendHook is not null) SendHook(b);
            else _udp?.Send(b, b.Length, _to);
            Sent++; _stPackets++; _stBytes += b.Length;
            if (b.Length > _stMaxBytes) _stMaxBytes = b.Length;
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            Errors++; _stErrors++;
            // Only the first send failure is logged; later ones only count.
            if (!_errLogged)
            {
                _errLogged = true;
                Log($"Spectrum to {_to}: send failed ({e.Message}) – further errors counted only");
            }
        }
        Stats(now);
        return b;
    }

    /// <summary>One log line per minute: packets, bytes, range, errors, columns.</summary>
    private void Stats(DateTime now)
    {
        if (now - _statStart < StatsEvery) return;
        // The minimum of 1 s avoids division by zero in the rate.
        double dt = Math.Max(1, (now - _statStart).TotalSeconds);
        var line = string.Format(CultureInfo.InvariantCulture,
            "Spectrum to N1MM+ ({0:0} s): interval {1} ms, packets {2} ({3:0.0}/s), bytes mean {4} max {5}, DataCount {6}, Low/High {7}/{8} kHz, errors {9}, columns {10}, backfilled {11}",
            dt, _intervalMs, _stPackets, _stPackets / dt,
            _stPackets > 0 ? _stBytes / _stPackets : 0, _stMaxBytes,
            LastDataCount, LastLowKHz, LastHighKHz, _stErrors, _stColumns, _stLate);
        LastStatsLine = line;                       // next popup update
        Log(line); _statStart = now; _stPackets = _stBytes = _stErrors = _stColumns = _stLate = 0; _stMaxBytes = 0;
    }

    private int _disposed;
    private bool _errLogged;
    private readonly Func<DateTime> _clock;

    public void Dispose()
    {
        // Dispose runs once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Set();
        var t = _thread;
        // The join is bounded by MaxIntervalMs, and no self-join happens when called from the send
        // thread.
        if (t is not null && t != Thread.CurrentThread) t.Join(MaxIntervalMs);
        _thread = null;
        // Under the lock, so no SendLocked is using the socket while it is disposed.
        lock (_lock) { try { _udp?.Dispose(); } catch (Exception e) { ZbLog.Ignored("N1mmSpectrumSender.Dispose", e); } }
    }
}
