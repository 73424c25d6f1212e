using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DaldeLia.Core.Spots;

/// <summary>
/// Telnet cluster server: DX spots go out in DX cluster/DXSpider-like form to every
/// connected logger (DXKeeper, N1MM+, …). Logins react like a DXC: callsign,
/// optional password, then "DX de …" lines plus "SKIMMER/…" remote commands (which only
/// logged-in clients may send).
/// </summary>
public sealed class TelnetSpotServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<Client> _clients = new();
    private readonly List<Spot> _history = new();
    private Thread? _accept;
    private volatile bool _run;
    private long _rejected;

    public long Rejected => Interlocked.Read(ref _rejected);

    /// <summary>Maximum number of clients connected at the same time.</summary>
    public int MaxClients { get; set; } = 20;

    /// <summary>
    /// Decides whether a connection's remote address counts as the local host.
    /// A connection coming in over a non-loopback address is treated as the network
    /// no matter how the socket is bound.
    /// </summary>
    internal System.Func<System.Net.IPAddress, bool> IsLocalAddress { get; set; }
        = System.Net.IPAddress.IsLoopback;

    /// <summary>A client that has not logged in after this long is disconnected.</summary>
    public TimeSpan LoginTimeout { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan SendTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public int MaxQueuedLines { get; set; } = 50_000;

    /// <summary>Node name shown in the login greeting.</summary>
    public string Banner { get; set; } = "DaldeLia";

    /// <summary>The skimming operator (their station's skimming settings).</summary>
    public string OperatorName { get; set; } = "";

    /// <summary>The station's own call.</summary>
    public string OperatorCall { get; set; } = "";

    /// <summary>Take location and grid from the station's skimming settings.</summary>
    public string Qth { get; set; } = "";

    public string Grid { get; set; } = "";

    private string _password = "";

    /// <summary>
    /// The login password; the assigned value is passed through SecretText.Unprotect.
    /// An empty password means no password is asked for.
    /// </summary>
    public string Password { get => _password; set => _password = DaldeLia.Core.Lookup.SecretText.Unprotect(value); }

    /// <summary>Remote commands over TCP. Default: on.</summary>
    public bool AllowSkimmerCommands { get; set; } = true;

    /// <summary>In addition, a callsign of its own may be named; empty: anyone.</summary>
    public string CommandUser { get; set; } = "";

    /// <summary>Supplies the answer to SKIMMER/SETT.</summary>
    public Func<string>? SettProvider { get; set; }
    /// <summary>
    /// These events and CommandLogged are raised on the reading thread of the client that sent the
    /// command.
    /// </summary>
    public event Action<bool>? StartStopRequested;
    public event Action<double>? QsyRequested;
    public event Action<double>? LoFreqRequested;
    public event Action<int>? AudioIfRequested;
    public event Action<string, double, string>? StatusReceived;

    /// <summary>Every received command line (call, line) – for logging and diagnostics.</summary>
    public event Action<string, string>? CommandLogged;

    public bool CqOnly { get; set; }

    public int Port { get; }
    public long SpotsSent => Interlocked.Read(ref _spotsSent);
    public int ClientCount { get { lock (_clients) return _clients.Count; } }

    /// <summary>UTC clock (only overridable for tests).</summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    private long _spotsSent;

    public TelnetSpotServer(int port, bool localhostOnly, string spotter)
    {
        Port = port;
        Spotter = spotter;
        _listener = new TcpListener(localhostOnly ? IPAddress.Loopback : IPAddress.Any, port);
    }

    /// <summary>
    /// Once started, this reports the port actually bound, e.g. when 0 was passed.
    /// </summary>
    public int BoundPort => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _run = true;
        _accept = new Thread(AcceptLoop) { IsBackground = true, Name = "Telnet-Spots" };
        _accept.Start();
    }

    private void AcceptLoop()
    {
        while (_run)
        {
            TcpClient tcp;
            try { tcp = _listener.AcceptTcpClient(); }
            catch (Exception ex)
            {
                if (!_run) break;
                Diagnostics.ZbLog.Error("Telnet.Accept", ex);
                Thread.Sleep(100); continue;
            }
            try
            {
                tcp.NoDelay = true;
                tcp.SendTimeout = (int)SendTimeout.TotalMilliseconds;
                var c = new Client
                {
                    Tcp = tcp,
                    Stream = tcp.GetStream(),
                    Local = tcp.Client.RemoteEndPoint is IPEndPoint re && IsLocalAddress(re.Address)
                };
                bool full;
                lock (_clients)
                {
                    // A MaxClients of zero or less still admits one client.
                    full = _clients.Count >= Math.Max(1, MaxClients);
                    if (!full) _clients.Add(c);
                }
                if (full)
                {
                    Interlocked.Increment(ref _rejected);
                    Diagnostics.ZbLog.Info("Telnet", $"Connection rejected (crest {MaxClients} reached): {tcp.Client.RemoteEndPoint}");
                    try
                    {
                        byte[] msg = Encoding.ASCII.GetBytes("Sorry, too many connections. Try again later.\r\n");
                        c.Stream.Write(msg, 0, msg.Length);
                    }
                    catch (Exception ex) { Diagnostics.ZbLog.Ignored("Telnet.Reject", ex); }
                    tcp.Close();
                    continue;
                }
                // The client is already in the list, but Broadcast skips it until LoggedIn is set.
                new Thread(() => WriterLoop(c)) { IsBackground = true, Name = "Telnet-Senden" }.Start();
                new Thread(() => ClientLoop(c)) { IsBackground = true, Name = "Telnet-Client" }.Start();
            }
            catch (Exception ex)
            {
                Diagnostics.ZbLog.Error("Telnet.Accept", ex);
                try { tcp.Close(); } catch (Exception ex2) { Diagnostics.ZbLog.Ignored("Telnet.Accept.Close", ex2); }
            }
        }
    }

    /// <summary>
    /// Own sender thread per client: Send() only enqueues, so a client that does not
    /// read blocks only this thread. A blocked
    /// Write can only be aborted by closing the stream; Drop does exactly that.
    /// </summary>
    private void WriterLoop(Client c)
    {
        try
        {
            while (true)
            {
                byte[] buf;
                lock (c.Outbox)
                {
                    // Waking every second re-checks Closing and Dead even if a pulse is missed.
                    // Closing still lets queued lines drain; Dead returns at once and the finally
                    // still drops the client.
                    while (c.Outbox.Count == 0 && !c.Closing && !c.Dead)
                        Monitor.Wait(c.Outbox, 1000);
                    if (c.Dead) return;
                    if (c.Outbox.Count == 0) { if (c.Closing) break; continue; }
                    buf = c.Outbox.Dequeue();
                }
                // Writes outside the Outbox lock, so Send never waits on a slow socket. This Write
                // blocks for at most SendTimeout; a timeout or a closed socket throws and ends in
                // Drop.
                c.Stream.Write(buf, 0, buf.Length);
            }
        }
        catch (Exception ex) { Diagnostics.ZbLog.Ignored("Telnet.Senden", ex); }
        finally { Drop(c); }
    }

    public string Prompt(string call)
        => call + " de SKIMMER " + UtcNow().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "Z DaldeLia >";

    /// <summary>
    /// Login text of a DX cluster: a welcome line followed by lines on the node,
    /// the operator, the location and the grid.
    /// </summary>
    public string Greeting()
    {
        var sb = new StringBuilder();
        sb.Append("Welcome to the DaldeLia Telnet cluster port!\r\n");
        string call = OperatorCall.Trim();
        string who = string.IsNullOrWhiteSpace(OperatorName) ? call : OperatorName.Trim();
        // Blanks become hyphens: "DaldeLia Node" gives "DaldeLia-Node". A blank banner falls
        // back to the default.
        string node = string.Join("-", Banner.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (node.Length == 0) node = "DaldeLia";
        sb.Append("Skimmer server ").Append(node)
          .Append(" is operated by ").Append(who).Append(", ").Append(call).Append("\r\n");
        sb.Append("in ").Append(Qth.Trim()).Append(" (").Append(Grid.Trim()).Append(")\r\n");
        return sb.ToString();
    }

    private void ClientLoop(Client c)
    {
        bool awaitingPassword = false;
        Iac iac = Iac.None;
        // The deadline starts at connect and also covers the password step.
        var deadline = DateTime.UtcNow + LoginTimeout;
        try
        {
            // No newline, so the callsign is typed on the same line as the question.
            Send(c, Greeting() + "Please enter your callsign: ", newline: false);
            var line = new StringBuilder();
            var buf = new byte[512];
            bool lastWasCr = false;
            while (_run && !c.Dead)
            {
                // login timeout: a client that never logs in would otherwise hold a slot
                if (!c.LoggedIn && DateTime.UtcNow > deadline)
                { Send(c, "Login timeout."); Close(c); return; }
                // The half-second Poll lets the loop re-check _run, Dead and the deadline. A
                // closed peer makes Poll return true and Read return 0, which ends the loop.
                if (!c.Tcp.Client.Poll(500_000, SelectMode.SelectRead))
                {
                    // timeout: no data yet — login re-checked then; closed stream: Poll returns true
                    if (!c.LoggedIn && DateTime.UtcNow > deadline)
                    { Send(c, "Login timeout."); Close(c); return; }
                    continue;
                }
                int n = c.Stream.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                for (int i = 0; i < n; i++)
                {
                    byte b = buf[i];
                    // telnet option negotiation (RFC 854) must not end up in the line
                    switch (iac)
                    {
                        case Iac.Cmd:
                            // After IAC, WILL/WONT/DO/DONT (251–254) skip one option byte, and SB
                            // (250) skips everything up to IAC SE (255 240). Any other command
                            // byte is dropped with the IAC.
                            iac = b is >= 251 and <= 254 ? Iac.Opt       // WILL/WONT/DO/DONT + option
                                : b == 250 ? Iac.Sub
                                : Iac.None;
                            continue;                                     // IAC IAC = literal 0xFF, not printable
                        case Iac.Opt:  iac = Iac.None; continue;
                        case Iac.Sub:  if (b == 255) iac = Iac.SubIac; continue;
                        case Iac.SubIac: iac = b == 240 ? Iac.None : Iac.Sub; continue;
                    }
                    if (b == 255) { iac = Iac.Cmd; continue; }           // IAC
                    if (b == 8 || b == 127) { if (line.Length > 0) line.Length--; continue; }
                    // A lone LF or a lone CR also ends a line; a NUL after CR falls through as a
                    // non-printable byte.
                    if (b == '\n' && lastWasCr) { lastWasCr = false; continue; } // CR LF counts as one line
                    lastWasCr = b == '\r';
                    if (b == '\r' || b == '\n')
                    {
                        string s = line.ToString().Trim();
                        line.Clear();
                        if (c.Call == null)
                        {
                            // callsigns from clients are uppercased and character-stripped:
                            // otherwise lower case and unicode mix-ups
                            // would be an accepted callsign.
                            var call = CleanCall(s);
                            // An empty line gets no reply, but a non-empty entry that cleans to
                            // nothing (e.g. "äöü") is asked for again.
                            if (call.Length == 0) { if (s.Length > 0) Send(c, "Please enter your callsign: ", false); continue; }
                            c.Call = call;
                            // Without a password the client logs in directly and PasswordOk stays
                            // false, so from the network it cannot run SKIMMER commands.
                            if (Password.Length > 0) { awaitingPassword = true; Send(c, "Please enter your password: ", false); }
                            else Login(c);
                        }
                        else if (awaitingPassword)
                        {
                            // An empty line does not count as a wrong password.
                            if (s.Length == 0) continue;
                            // Only one attempt is allowed per connection; a mismatch disconnects.
                            if (!PasswordMatches(s))
                            {
                                Diagnostics.ZbLog.Info("Telnet", $"wrong password from {c.Call} ({c.Tcp.Client.RemoteEndPoint})");
                                Send(c, "Login failed: wrong password.");
                                Close(c); return;
                            }
                            awaitingPassword = false;
                            c.PasswordOk = true;
                            Login(c);
                        }
                        else
                        {
                            if (s.Length == 0) { Send(c, Prompt(c.Call), false); continue; }
                            if (!Execute(c, s)) { Close(c); return; }
                        }
                    }
                    else if (b >= 32 && b < 127 && line.Length < 128) line.Append((char)b);
                }
            }
        }
        catch (Exception ex) { Diagnostics.ZbLog.Ignored("Telnet.Client", ex); }
        Close(c);
    }

    /// <summary>
    /// Essence of an entered callsign: only letters, digits and # - /,
    /// uppercase, only the part before a space, at most 15 characters.
    /// </summary>
    internal static string CleanCall(string s)
    {
        var sb = new StringBuilder();
        // Example: " dl1abc/p xyz" gives "DL1ABC/P". Letters that have no A–Z form are dropped,
        // and the length check after each append caps the result at 15 characters.
        string head = s.Trim().Split(' ')[0].ToUpperInvariant();
        foreach (char ch in head)
        {
            if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch is '#' or '-' or '/')
                sb.Append(ch);
            if (sb.Length == 15) break;
        }
        return sb.ToString();
    }

    private bool PasswordMatches(string s)
    {
        byte[] a = Encoding.UTF8.GetBytes(s);
        byte[] b = Encoding.UTF8.GetBytes(Password);
        // Returns false for different lengths; for equal lengths the time does not depend on where
        // the bytes differ.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);
    }

    private void Login(Client c)
    {
        c.LoggedIn = true;
        Send(c, "");                 // plus CRLF from the Send → empty line after the welcome
        Send(c, Prompt(c.Call));
    }

    /// <summary>false = then disconnect.</summary>
    private bool Execute(Client c, string line)
    {
        // Raised for every line, before permission is checked, so refused SKIMMER commands are
        // logged too.
        CommandLogged?.Invoke(c.Call, line);
        string[]args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = args[0].ToUpperInvariant();
        if (cmd is "BYE" or "QUIT" or "B" or "Q") { Send(c, "CU AGN!"); return false; }
        if (cmd is "SH/DX" or "SHOW/DX" or "SH/D" or "SHOW/D")
            foreach (var l in ShowDx()) Send(c, l);
        else if (cmd.StartsWith("SKIMMER/", StringComparison.Ordinal) && SkimmerAllowed(c))
        {
            // Strips "SKIMMER/"; for "skimmer/qsy 14025,5" the verb is "QSY" and the argument
            // "14025,5". Only the verb is uppercased.
            string verb = cmd[8..];
            string arg = args.Length > 1 ? args[1] : "";
            switch (verb)
            {
                case "START": StartStopRequested?.Invoke(true); break;
                case "STOP": StartStopRequested?.Invoke(false); break;
                // A value that fails to parse or is not positive matches no case and is ignored
                // without a reply.
                case "QSY" when TryNum(arg, out double khz) && khz > 0: QsyRequested?.Invoke(khz); break;
                case "LO_FREQ" when TryNum(arg, out double lo) && lo > 0: LoFreqRequested?.Invoke(lo); break;
                // Rounds half to even, so 1500.6 gives 1501 and 1500.5 gives 1500. There is no
                // range check here.
                case "AUDIOIF" when TryNum(arg, out double a): AudioIfRequested?.Invoke((int)Math.Round(a)); break;
                // STATUS takes call, IF in Hz and an optional third field. The fourth-argument
                // case must stay first so that three-field lines still match it.
                case "STATUS" when args.Length >= 4 && TryNum(args[2], out double ifHz):
                    StatusReceived?.Invoke(args[1].ToUpperInvariant(), ifHz, args[3].ToUpperInvariant()); break;
                case "STATUS" when args.Length == 3 && TryNum(args[2], out double ifHzOnly):
                    StatusReceived?.Invoke(args[1].ToUpperInvariant(), ifHzOnly, ""); break;
                // Without a provider the reply is "SETT: vlNormal".
                case "SETT": Send(c, "SETT: " + (SettProvider?.Invoke() ?? "vlNormal")); break;
                    // unknown SKIMMER commands are ignored
            }
        }
        // A prompt follows every command, including unknown or refused ones.
        Send(c, Prompt(c.Call));
        return true;
    }

    /// <summary>
    /// A SKIMMER command is accepted only when enabled, from the allowed caller if one
    /// is set, and only from the local host or from a client that logged in with a password.
    /// </summary>
    private bool SkimmerAllowed(Client c)
    {
        if (!AllowSkimmerCommands) return false;
        if (!string.IsNullOrWhiteSpace(CommandUser)
            && !string.Equals(CommandUser.Trim(), c.Call, StringComparison.OrdinalIgnoreCase))
            return false;
        // Parsed as Local || (PasswordOk && Password.Length > 0), so a network client that logged
        // in while a password was set loses command rights once the password is cleared.
        if (c.Local || c.PasswordOk && Password.Length > 0) return true;
        Diagnostics.ZbLog.Info("Telnet", $"SKIMMER command from {c.Call} ({c.Tcp.Client.RemoteEndPoint}) rejected: from the network only with a password");
        return false;
    }

    private static bool TryNum(string s, out double v)
        => double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out v);

    // ---------- sh/dx replay ----------

    public List<string> ShowDx()
    {
        List<Spot> latest;
        lock (_history)
        {
            // History is in arrival order, so g.Last() is the newest spot for each call. Grouping
            // is case-sensitive and the output is sorted by ordinal comparison of the call.
            latest = _history.GroupBy(x => x.Call).Select(g => g.Last())
                             .OrderBy(x => x.Call, StringComparer.Ordinal).ToList();
        }
        var inv = CultureInfo.InvariantCulture;
        return latest.Select(x =>
        {
            string com = SpotFormatter.Comment(x);
            // The frequency is right-aligned in 8 characters with one decimal and the call is
            // left-aligned in 12. An empty comment leaves no trailing blanks.
            return $"{x.FrequencyKHz.ToString("F1", inv),8} {x.Call,-12} {x.Utc.ToString("dd-MMM-yyyy", inv)} {x.Utc.ToString("HHmm", inv)}Z {com}".TrimEnd();
        }).ToList();
    }

    // ---------- Outbound ----------

    private void Send(Client c, string text, bool newline = true)
    {
        // queue full = client does not read = disconnect (caller gets a message).
        // Drop runs outside the Outbox lock because it also takes the client list lock.
        var buf = Encoding.ASCII.GetBytes(newline ? text + "\r\n" : text);
        bool overflow = false;
        lock (c.Outbox)
        {
            // Text sent after Close or Drop is silently discarded.
            if (c.Dead || c.Closing) return;
            // The limit counts queued Send calls, not bytes; a multi-line greeting is one entry.
            if (c.Outbox.Count >= MaxQueuedLines) { overflow = true; }
            else { c.Outbox.Enqueue(buf); Monitor.Pulse(c.Outbox); }
        }
        if (overflow)
        {
            Diagnostics.ZbLog.Info("Telnet", (c.Call ?? "?") + " disconnected: not reading (queue full)");
            Drop(c);
        }
    }

    private static void Close(Client c)
    {
        // Closing stops new output but lets the writer flush what is queued (e.g. "CU AGN!" or
        // "Login failed") before it drops the connection.
        lock (c.Outbox) { c.Closing = true; Monitor.PulseAll(c.Outbox); }
    }

    private void Drop(Client c)
    {
        // Dead discards the queue, and closing the TcpClient aborts a Write that is blocked. Drop
        // can run more than once (writer finally, overflow, Dispose), so each step tolerates
        // repeats.
        lock (c.Outbox) { c.Dead = true; c.Outbox.Clear(); Monitor.PulseAll(c.Outbox); }
        lock (_clients) _clients.Remove(c);
        try { c.Tcp.Close(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("Telnet.Drop", ex); }
    }

    /// <summary>Sends a line to all logged-in clients.</summary>
    private void Broadcast(string line)
    {
        List<Client> snapshot;
        // Iterates over a copy because Send can Drop a client, which removes it from _clients; the
        // list lock is also not held while queuing.
        lock (_clients) snapshot = new List<Client>(_clients);
        foreach (var c in snapshot)
        {
            // anyone who is still logging in gets no messages yet
            if (!c.LoggedIn) continue;
            // Send() raises the disconnect itself when the queue is full
            Send(c, line);
        }
    }

    public void Publish(Spot s)
    {
        if (CallFilter.IsBlocked(s.Call)) return;
        lock (_history)
        {
            _history.Add(s);
            // Past 2000 entries the oldest 500 are removed, so history shrinks to 1501 and stays
            // bounded.
            if (_history.Count > 2000) _history.RemoveRange(0, 500);
        }
        // CqOnly filters only the broadcast; SH/DX still replays non-CQ spots.
        if (CqOnly && s.Type != "CQ") return;
        Broadcast(SpotFormatter.Format(s, Spotter));
        // Counts broadcast spots even when no client is connected.
        Interlocked.Increment(ref _spotsSent);
    }

    /// <summary>"To ALL" notice when clicking on a spot (DX cluster convention).</summary>
    public void AnnounceClick(string call, double khz)
    {
        if (CallFilter.IsBlocked(call)) return;
        // With remote commands off, click notices are not broadcast either.
        if (!AllowSkimmerCommands) return;
        Broadcast($"To ALL de SKIMMER <{UtcNow().ToString("HHmm", CultureInfo.InvariantCulture)}Z> : Clicked on \"{call}\" at {khz.ToString("F1", CultureInfo.InvariantCulture)}");
    }

    public void Dispose()
    {
        // _run is cleared before Stop so the failing Accept leaves the loop instead of being
        // logged as an error.
        _run = false;
        try { _listener.Stop(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("Telnet.Dispose", ex); }
        List<Client> all;
        lock (_clients) all = new List<Client>(_clients);
        foreach (var c in all) Drop(c);
        // Waits at most half a second; client threads are background threads and are not joined.
        _accept?.Join(500);
    }

    public string Spotter { get; set; }

    private enum Iac : byte { None, Cmd, Opt, Sub, SubIac }

    private sealed class Client
    {
        public required TcpClient Tcp;
        public required NetworkStream Stream;
        public string? Call;
        public volatile bool LoggedIn;
        public bool Local;
        public bool PasswordOk;
        public bool Closing, Dead;
        public readonly Queue<byte[]> Outbox = new();
    }
}

/// <summary>
/// UDP spot sender: one XML document per spot, one datagram per spot.
/// Loggers (DXKeeper, N1MM+) create a spot from it for their panorama.
/// </summary>
public sealed class UdpSpotSender : IDisposable
{
    private readonly UdpClient _udp;
    private readonly IPEndPoint _to;

    public string Spotter { get; }
    public string StationName { get; init; } = "DaldeLia";
    public long Sent { get; private set; }
    public long Errors { get; private set; }
    public string Target => _to.ToString();

    /// <summary>target: IPv4 address (e.g. 192.168.1.255 for broadcast).</summary>
    public UdpSpotSender(string host, int port, string spotter)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port), "Port 1–65535");
        host = (host ?? "").Trim();
        // An empty host sends to the local machine.
        if (host.Length == 0) host = "127.0.0.1";
        // A literal address is used as given; otherwise DNS is asked and an IPv4 address is
        // preferred, and a failed lookup throws from the constructor.
        IPAddress ip = IPAddress.TryParse(host, out var a)
            ? a
            : Dns.GetHostAddresses(host).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)
              ?? Dns.GetHostAddresses(host)[0];
        _to = new IPEndPoint(ip, port);
        // AddressFamily of the UdpClient follows the target: an IPv4 socket cannot send to IPv6.
        _udp = new UdpClient(ip.AddressFamily);
        // Broadcast is switched on only for IPv4 targets whose last byte is 255.
        if (ip.AddressFamily == AddressFamily.InterNetwork && ip.GetAddressBytes()[3] == 255)   // x.x.x.255
            _udp.EnableBroadcast = true;
        Spotter = spotter;
    }

    /// <summary>
    /// Escape returns null for null input, which becomes an empty element.
    /// </summary>
    private static string X(string s) => System.Security.SecurityElement.Escape(s) ?? "";

    /// <summary>XML document for one spot.</summary>
    public static string Xml(Spot s, string spotter, string station)
    {
        var sb = new StringBuilder(400);
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<spot>\r\n");
        sb.Append("\t<app>DaldeLia</app>\r\n");
        sb.Append("\t<StationName>").Append(X(station)).Append("</StationName>\r\n");
        sb.Append("\t<dxcall>").Append(X(s.Call)).Append("</dxcall>\r\n");
        sb.Append("\t<frequency>").Append(s.FrequencyKHz.ToString("F1", CultureInfo.InvariantCulture)).Append("</frequency>\r\n");
        sb.Append("\t<spottercall>").Append(X(spotter)).Append("</spottercall>\r\n");
        sb.Append("\t<timestamp>").Append(s.Utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append("</timestamp>\r\n");
        sb.Append("\t<action>add</action>\r\n");
        sb.Append("\t<mode>").Append(X(s.Mode)).Append("</mode>\r\n");
        sb.Append("\t<comment>").Append(X(SpotFormatter.Comment(s))).Append("</comment>\r\n");
        sb.Append("\t<status></status>\r\n\t<statuslist></statuslist>\r\n");
        sb.Append("</spot>");
        return sb.ToString();
    }

    public void Publish(Spot s)
    {
        try
        {
            // UTF-8, matching the encoding declared in the XML header.
            byte[] dgram = Encoding.UTF8.GetBytes(Xml(s, Spotter, StationName));
            _udp.Send(dgram, dgram.Length, _to);
            // Registered once after the first successful send, when the socket has its local port.
            if (_ownPort == 0) _ownPort = Rig.N1mmOwnSenders.Register(_udp.Client);
            Sent++;
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or ObjectDisposedException or InvalidOperationException)
        {
            Errors++;
            // Only the first failure is logged; later ones only raise Errors.
            if (!_errorLogged) { _errorLogged = true; Diagnostics.ZbLog.Info("UDP", $"UDP spots to {_to}: send failed ({ex.Message}) – further errors counted only"); }
        }
    }

    private bool _errorLogged; private int _ownPort;

    public void Dispose()
    {
        Rig.N1mmOwnSenders.Unregister(_ownPort);
        try { _udp.Dispose(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("UdpSpotSender.Dispose", ex); }
    }
}
