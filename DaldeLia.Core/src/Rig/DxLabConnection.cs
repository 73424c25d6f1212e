using System.Net.Sockets;

namespace DaldeLia.Core.Rig;

/// <summary>
/// DXLab Commander connection via TCP (Default 127.0.0.1:52002) — VFO A only, without Split;
/// TCP session shared with <see cref="RigctldConnection"/> via <see cref="TcpRigConnection"/>.
/// </summary>
public sealed class DxLabConnection : TcpRigConnection, IRigConnection
{
    /// <summary>
    /// Culture used to format the frequency sent in SetFrequency; defaults to the current culture.
    /// </summary>
    private readonly System.Globalization.CultureInfo _culture;

    public DxLabConnection(string host = "127.0.0.1", int port = 52002,
        System.Globalization.CultureInfo? culture = null) : base(host, port)
        => _culture = culture ?? System.Globalization.CultureInfo.CurrentCulture;

    public override string Name => "DXLab Commander";

    /// <summary>Read the VFO A frequency.</summary>
    public override long? GetFrequency()
    {
        // The number in each tag is the length of the value that follows: "CmdGetFreq" has 10
        // characters, and there are no parameters.
        Send("<command:10>CmdGetFreq<parameters:0>");
        // Reading stops once a CmdFreq field with a non-empty value can be read. The value is in
        // kHz and is converted to Hz.
        var reply = Receive(s => DxLabProtocol.TryReadField(s, "CmdFreq", out _) > 0, 1);
        return reply != null && DxLabProtocol.TryReadField(reply, "CmdFreq", out var khz) > 0
               && DxLabProtocol.TryParseKHz(khz, out var hz) ? hz : null;
    }

    /// <summary>Set the frequency (fire and forget — no reply is read).</summary>
    public override bool SetFrequency(long hz)
    {
        Send(DxLabProtocol.SetFrequency(hz, _culture));
        // Always true, because no confirmation is read.
        return true;
    }

    /// <summary>Mode of the Rig (e.g. "USB", "CW", "FT8").</summary>
    public string? GetModeName()
    {
        Send("<command:11>CmdSendMode<parameters:0>");
        var reply = Receive(s => DxLabProtocol.TryReadField(s, "CmdMode", out _) > 0, 1);
        return reply != null && DxLabProtocol.TryReadField(reply, "CmdMode", out var mode) > 0
            ? mode.Trim() : null;
    }

    /// <summary>Set the CW mode (fire and forget); <see cref="RigCwMode.Unchanged"/> leaves the mode as is.</summary>
    public override bool SetMode(RigCwMode mode)
    {
        // Always true, because the mode change is not confirmed.
        if (mode != RigCwMode.Unchanged) Send(DxLabProtocol.SetMode(mode));
        return true;
    }
}
