/*
 * RbnParser turns one telnet "DX de" line into an RbnSpot. RbnStore keeps the newest spot per
 * skimmer and band and drops stale ones when a snapshot is taken. RbnClient runs one background
 * loop: it connects, sends the own call as login, splits the received text into lines, and raises
 * OwnSpot for spots of that call. Start launches the loop. Stop cancels it, closes the shared _tcp
 * socket to unblock a pending read, and waits up to 3 s.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Prop;

namespace DaldeLia.App;

/// <summary>Parses RBN telnet "DX de" lines into RbnSpots.</summary>
public static class RbnParser
{
    /// <summary>
    /// Pattern groups: skimmer call with any dash suffix dropped, frequency, spotted call, mode,
    /// signed SNR, speed with WPM or BPS unit, free type text taken lazily, and a four-digit time
    /// ending in Z.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Rx = new(
        @"^DX de (?<sk>[A-Z0-9/]+)(?:-[^:\s]*)?:\s+(?<f>\d+(?:\.\d+)?)\s+(?<dx>[A-Z0-9/]+)\s+(?<mode>[A-Z0-9]+)\s+(?<snr>-?\d+)\s*dB\s+(?<spd>\d+)\s*(?<unit>WPM|BPS)\s+(?<type>.*?)\s+(?<t>\d{4})Z",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static bool TryParse(string line, DateTime nowUtc, out RbnSpot s)
    {
        s = default;
        if (string.IsNullOrEmpty(line)) return false;
        var m = Rx.Match(line.Trim());
        if (!m.Success) return false;
        if (!double.TryParse(m.Groups["f"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) || f <= 0)
            return false;
        string t = m.Groups["t"].Value;
        int hh = int.Parse(t[..2], CultureInfo.InvariantCulture), mm = int.Parse(t[2..], CultureInfo.InvariantCulture);
        if (hh > 23 || mm > 59) return false;
        var utc = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, hh, mm, 0, DateTimeKind.Utc);
        if (utc > nowUtc.AddMinutes(10)) utc = utc.AddDays(-1);
        // The frequency is multiplied by 1000 before the band-plan lookup; the band index comes
        // from the plan entry's name.
        int band = PropBands.IndexOf(Core.Sdr.BandPlan.ForFrequency(f * 1000.0)?.Name);
        s = new RbnSpot(m.Groups["sk"].Value.ToUpperInvariant(), f, m.Groups["dx"].Value.ToUpperInvariant(),
            m.Groups["mode"].Value.ToUpperInvariant(), int.Parse(m.Groups["snr"].Value, CultureInfo.InvariantCulture),
            int.Parse(m.Groups["spd"].Value, CultureInfo.InvariantCulture), m.Groups["unit"].Value.ToUpperInvariant(),
            m.Groups["type"].Value.Trim(), utc, band);
        return true;
    }

    /// <summary>
    /// An empty ownCall never matches; the comparison trims and ignores case.
    /// </summary>
    public static bool IsOwn(in RbnSpot s, string ownCall)
        => ownCall.Length > 0 && string.Equals(s.Spotted, ownCall.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>Station list: Band × Skimmer, 30 min hold.</summary>
public sealed class RbnStore
{
    private readonly object _lk = new();
    /// <summary>
    /// Keyed by skimmer and band, so each skimmer holds at most one spot per band.
    /// </summary>
    private readonly Dictionary<(string, int), RbnSpot> _d = new();
    public double HoldMinutes { get; set; } = 30;
    public int Received { get; private set; }

    public void Add(in RbnSpot s)
    {
        lock (_lk)
        {
            // Counts every call, including spots that are discarded as older.
            Received++;
            var k = (s.Skimmer, s.Band);
            // An older spot never replaces a newer one; an equal timestamp replaces it.
            if (!_d.TryGetValue(k, out var old) || old.Utc <= s.Utc) _d[k] = s;
        }
    }

    public List<RbnSpot> Snapshot(int band, DateTime nowUtc)
    {
        var lim = nowUtc - TimeSpan.FromMinutes(HoldMinutes);
        lock (_lk)
        {
            // Pruning removes expired spots of all bands, not only the requested one. The result
            // is ordered by strongest SNR first.
            foreach (var k in _d.Where(kv => kv.Value.Utc < lim).Select(kv => kv.Key).ToList()) _d.Remove(k);
            return _d.Values.Where(x => x.Band == band).OrderByDescending(x => x.SnrDb).ToList();
        }
    }

    public void Clear() { lock (_lk) _d.Clear(); }
}

/// <summary>
/// Own client: RBN telnet, logs in with your own call sign and reports spots of it. One background task.
/// On failure: retry after RetrySec seconds. Without a login prompt the call is sent after LoginFallbackMs.
/// </summary>
public sealed class RbnClient : IDisposable
{
    public const string DefaultHost = "telnet.reversebeacon.net";
    public const int DefaultPort = 7000;

    private readonly string _call;
    private readonly string _host;
    private readonly int _port;
    private readonly object _lk = new();
    private CancellationTokenSource? _cts;
    private Task? _task;
    private TcpClient? _tcp;

    public int RetrySec { get; set; } = 30;
    public int LoginFallbackMs { get; set; } = 8000;

    public string Status { get; private set; } = "RBN: off";
    public bool Connected { get; private set; }
    public int Lines, Parsed, Own, Connects;
    public string Sent { get; private set; } = "";
    public Func<DateTime> UtcNow { get; set; } = static () => DateTime.UtcNow;  // test
    /// <summary>Every line incl. #, for the diagnosis window (control thread).</summary>
    public Action<string>? RawLine { get; set; }
    public event Action<RbnSpot>? OwnSpot;
    public event Action? StatusChanged;

    public RbnClient(string ownCall, string host = DefaultHost, int port = DefaultPort)
    { _call = (ownCall ?? "").Trim().ToUpperInvariant(); _host = host; _port = port; }

    public bool Running { get { lock (_lk) return _task is { IsCompleted: false }; } }

    public void Start()
    {
        lock (_lk)
        {
            // Start does nothing while a loop is still running. A call shorter than three
            // characters only sets the status.
            if (_task is { IsCompleted: false }) return;
            if (_call.Length < 3) { SetStatus("RBN: no own callsign (Setup → Station …)"); return; }
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _task = Task.Run(() => Loop(ct));
        }
    }

    public void Stop()
    {
        Task? t;
        CancellationTokenSource? cts;
        // The fields are taken out under the lock, so a second Stop sees a null source and returns
        // early.
        lock (_lk) { t = _task; cts = _cts; _task = null; _cts = null; }
        if (cts == null) return;
        cts.Cancel();
        // Closing the socket makes a pending read or connect fail, so the loop can end within the
        // 3 s wait.
        try { _tcp?.Close(); } catch (Exception ex) { ZbLog.Ignored("RBN.Stop", ex); }
        try { t?.Wait(3000); } catch (AggregateException ex) { ZbLog.Ignored("PropSources.Catch2", ex); }
        cts.Dispose();
        Connected = false;
        SetStatus("RBN: disconnected");
    }

    private void SetStatus(string s)
    {
        Status = s;
        try { StatusChanged?.Invoke(); } catch (Exception ex) { ZbLog.Ignored("RBN.State", ex); }
    }

    private async Task Loop(CancellationToken ct)
    {
        // Each pass is one connection. After it ends or fails, the loop waits RetrySec seconds;
        // cancellation during that wait ends the loop.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                SetStatus("RBN: connecting to " + _host + " …");
                using var tcp = new TcpClient { NoDelay = true };
                _tcp = tcp;
                // The connect attempt is limited to 10 s through a source linked to the loop's
                // token.
                using (var to = CancellationTokenSource.CreateLinkedTokenSource(ct)) { to.CancelAfter(10000); await tcp.ConnectAsync(_host, _port, to.Token).ConfigureAwait(false); }
                Connects++;
                using var st = tcp.GetStream();
                bool logged = false;
                var sb = new StringBuilder();
                var buf = new byte[8192];
                DateTime since = DateTime.UtcNow;
                Connected = true;
                SetStatus("RBN: connected (" + _host + "), waiting for login");
                // One read is kept pending across iterations, so polling for the login prompt
                // never starts a second read or loses data.
                var rt = st.ReadAsync(buf, 0, buf.Length, ct);
                while (!ct.IsCancellationRequested)
                {
                    // Before login the loop checks every 250 ms. If no prompt has arrived after
                    // LoginFallbackMs since connecting, the call is sent anyway.
                    if (!logged && await Task.WhenAny(rt, Task.Delay(250, ct)).ConfigureAwait(false) != rt)
                    {
                        if ((DateTime.UtcNow - since).TotalMilliseconds > LoginFallbackMs)
                        { await Login(st, ct).ConfigureAwait(false); logged = true; sb.Clear(); }
                        continue;
                    }
                    int n = await rt.ConfigureAwait(false);
                    // A zero-byte read means the server closed the connection.
                    if (n <= 0) break;
                    sb.Append(Encoding.ASCII.GetString(buf, 0, n));
                    // The accumulated text is searched because "call:" may be split across reads.
                    // The buffer is cleared after login, so the prompt text is never parsed as
                    // spot lines.
                    if (!logged && sb.ToString().Contains("call:", StringComparison.OrdinalIgnoreCase))
                    { await Login(st, ct).ConfigureAwait(false); logged = true; sb.Clear(); }
                    else Process(sb);
                    rt = st.ReadAsync(buf, 0, buf.Length, ct);
                }
                Connected = false;
                if (!ct.IsCancellationRequested) SetStatus($"RBN: connection ended – retry in {RetrySec} s");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException or InvalidOperationException)
            {
                Connected = false;
                if (ct.IsCancellationRequested) break;
                SetStatus($"RBN: no connection ({ex.Message}) – retry in {RetrySec} s");
            }
            finally { _tcp = null; }
            try { await Task.Delay(TimeSpan.FromSeconds(RetrySec), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        Connected = false;
    }

    private async Task Login(NetworkStream st, CancellationToken ct)
    {
        // The login is the bare call followed by CRLF; Sent keeps every login sent.
        var bytes = Encoding.ASCII.GetBytes(_call + "\r\n");
        await st.WriteAsync(bytes, ct).ConfigureAwait(false);
        Sent += _call + "\r\n";
        SetStatus("RBN: logged in as " + _call + ", waiting for spots from " + _call);
    }

    private void Process(StringBuilder sb)
    {
        // Only complete lines are handled; text after the last newline stays in sb for the next
        // read. Example: "A\r\nB" yields line "A" and leaves "B".
        string acc = sb.ToString();
        int start = 0, nl;
        while ((nl = acc.IndexOf('\n', start)) >= 0)
        {
            string line = acc[start..nl].TrimEnd('\r');
            start = nl + 1;
            // The counters are public fields, so they are incremented atomically.
            Interlocked.Increment(ref Lines);
            RawLine?.Invoke(line);
            if (RbnParser.TryParse(line, UtcNow(), out var s))
            {
                Interlocked.Increment(ref Parsed);
                if (RbnParser.IsOwn(s, _call))
                {
                    Interlocked.Increment(ref Own);
                    // A throwing OwnSpot handler is logged and cannot break the read loop.
                    try { OwnSpot?.Invoke(s); } catch (Exception ex) { ZbLog.Ignored("RBN.Spot", ex); }
                }
            }
        }
        sb.Remove(0, start);
        // A remainder longer than 65536 characters without a newline is discarded.
        if (sb.Length > 65536) sb.Clear();
    }

    public void Dispose() => Stop();
}
