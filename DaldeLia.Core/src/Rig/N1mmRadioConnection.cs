using System.IO;

namespace DaldeLia.Core.Rig;

/// <summary>
/// RadioInfo listener as an <see cref="IRigConnection"/>: state comes from the
/// datagram stream and frequency changes are refused, because there is nowhere to send
/// a command.
/// </summary>
public sealed class N1mmRadioConnection : IRigConnection
{
    public const string BackendName = "N1MM+";
    /// <summary>
    /// The listener is shared, not owned: Dispose here leaves it running.
    /// </summary>
    private readonly N1mmRadioListener _l;

    public N1mmRadioConnection(N1mmRadioListener l) => _l = l;

    public string Name => BackendName;
    /// <summary>
    /// Connection state follows packet freshness, so this turns false after 25 s of silence.
    /// </summary>
    public bool IsConnected => _l.Current is not null;

    public void Connect()
    {
        if (!_l.Bound) throw new IOException(_l.BindError ?? $"UDP {_l.Port} not bound");
        // Connect succeeds only once a fresh active-radio packet has arrived.
        if (_l.Current is null)
            throw new IOException(
                $"no RadioInfo on UDP {_l.Port} – in N1MM+ turn on Broadcast Data → Radio");
    }

    public long? GetFrequency() => _l.Current?.FreqHz;

    /// <summary>
    /// False tells callers the change was refused.
    /// </summary>
    public bool SetFrequency(long hz) => false;          // read-only by design

    /// <summary>
    /// Reports success so callers don't treat the read-only link as failing.
    /// </summary>
    public bool SetMode(RigCwMode mode) => true;         // no-op: read-only

    public string? GetModeName()
    {
        var r = _l.Current;
        // The mode is resolved with the receive frequency, so a generic phone mode picks a
        // sideband.
        return r is null ? null : N1mmModes.ForCat(r.Mode, r.FreqHz);
    }

    public bool? GetSplit() => _l.Current?.IsSplit;

    public long? GetSplitFrequency()
    {
        var r = _l.Current;
        // The transmit frequency is reported only while split, null otherwise.
        return r is { IsSplit: true } ? r.TxFreqHz : null;
    }

    public void Dispose() { /* the listener is owned elsewhere */ }
}
