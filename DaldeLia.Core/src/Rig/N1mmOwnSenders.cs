using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace DaldeLia.Core.Rig;

/// <summary>
/// Loop prevention for the N1MM+ link, so the listener never takes our own datagrams for
/// N1MM+'s. Two independent checks:
///
///  1. SENDER ADDRESS – our UDP sockets are registered at creation; a datagram from one of
///     those ports on this machine is ours.
///  2. PAYLOAD APP TAG – datagrams carrying <c>&lt;app&gt;DaldeLia&lt;/app&gt;</c> outside a
///     <c>RadioInfo</c> element are ours.
/// </summary>
public static class N1mmOwnSenders
{
    /// <summary>The <c>&lt;app&gt;</c> tag our outbound elements carry.</summary>
    public const string AppTag = "<app>DaldeLia</app>";

    /// <summary>
    /// Read from the listener thread while sockets register elsewhere, hence concurrent. Only the
    /// keys matter.
    /// </summary>
    private static readonly ConcurrentDictionary<int, byte> Ports = new();

    /// <summary>Register a socket's local port; returns it, or 0 when it has none. Disposed
    /// sockets simply leave a stale entry until <see cref="Unregister"/>.</summary>
    public static int Register(Socket? s)
    {
        try
        {
            // A socket not yet bound has no LocalEndPoint and yields 0.
            if (s?.LocalEndPoint is IPEndPoint ie && ie.Port > 0)
            {
                // Registering the same port twice is harmless.
                Ports.TryAdd(ie.Port, 0);
                return ie.Port;
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { }
        return 0;
    }

    public static void Unregister(int port)
    {
        // 0, the result of a failed Register, is ignored.
        if (port > 0) Ports.TryRemove(port, out _);
    }

    public static bool IsOwnPort(int port) => port > 0 && Ports.ContainsKey(port);

    /// <summary>Did a datagram come from one of our own registered sockets?
    /// Local sources only: a port number alone (a logger elsewhere on
    /// the network) is never enough to call the packet ours.</summary>
    public static bool IsOwn(IPEndPoint? from)
    {
        // Port first: the host-address lookup below runs only for datagrams from a registered
        // port.
        if (from is null || !IsOwnPort(from.Port)) return false;
        if (IPAddress.IsLoopback(from.Address)) return true;
        try
        {
            // Resolves this machine's addresses on every such call. A lookup failure means "not
            // ours", so the packet is kept.
            return Array.Exists(Dns.GetHostAddresses(Dns.GetHostName()), a => a.Equals(from.Address));
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Does the payload carry our own <c>&lt;app&gt;</c> tag outside a
    /// <c>RadioInfo</c> element?</summary>
    public static bool IsOwnXml(string? text) =>
        text is not null &&
        text.Contains(AppTag, StringComparison.OrdinalIgnoreCase) &&
        text.IndexOf("<RadioInfo", StringComparison.OrdinalIgnoreCase) < 0;
}
