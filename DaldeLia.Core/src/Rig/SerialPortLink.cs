/*
 * Carries raw bytes to and from the rig over a serial port fixed at 1200 baud, 8 data bits, no
 * parity, one stop bit and no handshake. Open must succeed before any other call, because every IO
 * path goes through Port, which throws IOException when no port is open. Write, Read and
 * DiscardInput rewrap the serial port's own failures as IOException, so callers catch one
 * exception type.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.Versioning;

namespace DaldeLia.Core.Rig;

/// <summary>IParagonLink over System.IO.Ports.SerialPort. Framing lives in
/// <see cref="ParagonProtocol"/>; this is only the IO port.</summary>
[SupportedOSPlatform("windows")]
public sealed class SerialPortLink : IParagonLink
{
    private readonly string _port;
    private readonly bool _dtr, _rts;
    private SerialPort? _sp;

    public SerialPortLink(string port, bool dtr, bool rts)
    {
        _port = port; _dtr = dtr; _rts = rts;
    }

    public bool IsOpen => _sp?.IsOpen == true;

    public void Open()
    {
        // Closing first lets Open be called again to reconnect. If sp.Open throws, _sp stays null
        // and IsOpen is false.
        Dispose();
        var sp = new SerialPort(_port, 1200, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            DtrEnable = _dtr,
            RtsEnable = _rts,
            ReadTimeout = 1000,
            WriteTimeout = 1000,
        };
        sp.Open();
        _sp = sp;
    }

    private SerialPort Port
    {
        get
        {
            // A local copy means the check and the return use the same instance.
            var sp = _sp;
            if (sp is null || !sp.IsOpen) throw new IOException(_port + " not open");
            return sp;
        }
    }

    // Sends one command byte per write.
    public void Write(byte b)
    {
        // A write timeout is rewrapped as IOException too, unlike in Read.
        try { Port.Write(new[] { b }, 0, 1); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or TimeoutException)
        { throw new IOException(ex.Message, ex); }
    }

    public int Read(byte[] buf, int offset, int count, int timeoutMs)
    {
        var sp = Port;
        try
        {
            // The timeout is set on every call and kept at 1 ms or more, so it never becomes -1,
            // the infinite wait.
            sp.ReadTimeout = Math.Max(1, timeoutMs);
            // This may return fewer than count bytes. A timeout returns 0, which callers should
            // read as no data.
            return sp.Read(buf, offset, count);
        }
        catch (TimeoutException) { return 0; }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        { throw new IOException(ex.Message, ex); }
    }

    public void DiscardInput()
    {
        try { Port.DiscardInBuffer(); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        { throw new IOException(ex.Message, ex); }
    }

    public void Dispose()
    {
        // Close can throw; Dispose still runs
        try { _sp?.Close(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("SerialPortLink.Dispose", ex); }
        try { _sp?.Dispose(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("SerialPortLink.Dispose", ex); }
        // With _sp null, IsOpen is false and Port throws until the next Open.
        _sp = null;
    }
}
