using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Rig;

/// <summary>
/// Listens on the N1MM+ "Broadcast Data" UDP port for the <c>RadioInfo</c> XML the logger
/// emits and keeps the state of the operated radio. Read-only: nothing is ever sent back.
///
/// N1MM broadcasts each radio window's state separately (<c>RadioNr</c> tells windows apart;
/// <c>ActiveRadioNr</c> tells which one is operated). Our own datagrams are filtered out by
/// <see cref="N1mmOwnSenders"/>, by sender and by payload tag.
/// </summary>
public sealed class N1mmRadioListener : IDisposable
{
    public int Port { get; }
    /// <summary>How long the last active-radio packet stays current.</summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromSeconds(25);
    /// <summary>Why binding failed, if it did (port busy).</summary>
    public string? BindError { get; }
    /// <summary>
    /// Every datagram counts here. Ignored covers own and unparsable ones; RadioPackets counts
    /// parsed ones, active or not.
    /// </summary>
    public long Packets { get; private set; }
    public long RadioPackets { get; private set; }
    public long Ignored { get; private set; }
    public long OwnIgnored { get; private set; }

    private readonly Socket? _sock;
    private readonly Thread? _thread;
    private volatile bool _stop;
    private readonly object _lock = new();
    /// <summary>
    /// _active and _activeUtc are written together under _lock, so a reader never pairs a packet
    /// with another packet's timestamp.
    /// </summary>
    private N1mmRadioPacket? _active;
    private DateTime _activeUtc;

    /// <summary>Injectable clock so freshness can be tested without waiting.</summary>
    public Func<DateTime> Clock { get; init; } = () => DateTime.UtcNow;

    /// <param name="port">The port N1MM's Broadcast Data targets.</param>
    /// <param name="bind">
    /// Tests can pass false to exercise <see cref="Feed"/> with no socket on the box.
    /// </param>
    public N1mmRadioListener(int port, bool bind = true)
    {
        Port = port;
        // Without binding there is no socket and no thread; Bound stays false and only Feed
        // updates state.
        if (!bind) return;
        try
        {
            // Address reuse must be configured before Bind, so other programs on this machine can
            // listen on the same broadcast port.
            _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            { ExclusiveAddressUse = false };
            _sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _sock.Bind(new IPEndPoint(IPAddress.Any, port));
            // ReceiveFrom returns every 500 ms with a timeout, letting the loop re-check _stop.
            _sock.ReceiveTimeout = 500;                // so Dispose can stop the loop
            _thread = new Thread(Run) { IsBackground = true, Name = "N1MM+ RadioInfo" };
            _thread.Start();
            ZbLog.Info("N1MM+", $"RadioInfo: listening on UDP {port} (ReuseAddress)");
        }
        catch (SocketException ex)
        {
            BindError = $"UDP {port} not available: {ex.Message}";
            ZbLog.Info("N1MM+", "RadioInfo: " + BindError);
            try { _sock?.Dispose(); } catch (Exception dex) { ZbLog.Ignored("N1mmRadioListener.Bind", dex); }
            _sock = null;
        }
    }

    public bool Bound => _sock != null;

    private void Run()
    {
        // 65536 bytes holds any UDP datagram, so nothing is truncated.
        var buf = new byte[65536];             // RadioInfo is small, but don't assume
        while (!_stop)
        {
            try
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = _sock!.ReceiveFrom(buf, ref from);
                // Decode only the n bytes received; the rest of the buffer holds older data.
                Feed(Encoding.UTF8.GetString(buf, 0, n), from as IPEndPoint);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.WouldBlock ||
                                             ex.SocketErrorCode == SocketError.TimedOut) { }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
            {
                // Disposing the socket during shutdown throws here by design, so only unexpected
                // errors are logged.
                if (!_stop) ZbLog.Ignored("N1mmRadioListener.Run", ex);
                break;
            }
        }
    }

    /// <summary>Feed one datagram – extracted from the receive loop so it's unit-testable
    /// without a socket.</summary>
    public void Feed(string text, IPEndPoint? from = null)
    {
        Packets++;
        // Drop our own datagrams, by sender and by payload tag.
        if (N1mmOwnSenders.IsOwn(from) || N1mmOwnSenders.IsOwnXml(text))
        { OwnIgnored++; Ignored++; return; }
        var p = N1mmRadioPacket.TryParse(text);
        if (p is null) { Ignored++; return; }
        RadioPackets++;
        // Packets from windows that aren't operated are counted but never replace the stored
        // state.
        if (!p.IsActive) return;               // second window, not the operated one
        // Timestamped with Clock so Current can age the packet out.
        lock (_lock) { _active = p; _activeUtc = Clock(); }
    }

    /// <summary>The operated radio's state, or null when nothing arrived for
    /// <see cref="Fresh"/>.</summary>
    public N1mmRadioPacket? Current
    {
        get
        {
            // After Fresh (25 s) without an active packet this returns null, even though the last
            // packet is kept.
            lock (_lock)
                return _active is not null && Clock() - _activeUtc <= Fresh ? _active : null;
        }
    }

    public void Dispose()
    {
        // _stop is set before the socket is disposed, so the resulting exception in Run ends the
        // loop without logging.
        _stop = true;
        try { _sock?.Dispose(); } catch (Exception ex) { ZbLog.Ignored("N1mmRadioListener.Dispose", ex); }
        // Bounded wait; the 500 ms receive timeout normally lets the thread exit within it.
        _thread?.Join(1000);
    }
}
