namespace DaldeLia.Core.Host;

/// <summary>Switch logic (N1MM+ button vs. own network settings) + N1MM+ COM notes — pure, unit-testable.</summary>
public static class N1mmMode
{
    /// <summary>Status text for the TRX while N1MM+ has the COM port.</summary>
    public const string TrxText = "TRX: free for N1MM+ (COM port closed)";

    /// <summary>N1MM+ mode on: note own Telnet/UDP settings and force them active.
    /// Returns which of the two settings changed.</summary>
    public static (bool telnetChanged, bool udpChanged) Enter(AppSettings s)
    {
        // Repeated Enter must not overwrite the saved values with the forced true.
        if (s.N1mmMode) return (false, false);
        s.N1mmPrevUdp = s.UdpSpotsEnabled;
        s.N1mmPrevTelnet = s.TelnetEnabled;
        // The flags report only outputs that were off and are now being switched on.
        var tc = !s.TelnetEnabled;
        var uc = !s.UdpSpotsEnabled;
        s.TelnetEnabled = true;
        s.UdpSpotsEnabled = true;
        s.N1mmMode = true;
        return (tc, uc);
    }

    /// <summary>N1MM+ mode off: restore own settings.</summary>
    public static (bool telnetChanged, bool udpChanged) Leave(AppSettings s)
    {
        if (!s.N1mmMode) return (false, false);
        // With no saved value, the current setting is kept.
        var t = s.N1mmPrevTelnet ?? s.TelnetEnabled;
        var u = s.N1mmPrevUdp ?? s.UdpSpotsEnabled;
        var tc = t != s.TelnetEnabled;
        var uc = u != s.UdpSpotsEnabled;
        s.TelnetEnabled = t;
        s.UdpSpotsEnabled = u;
        // Saved values are cleared so the next Enter records fresh ones.
        s.N1mmPrevTelnet = s.N1mmPrevUdp = null;
        s.N1mmMode = false;
        return (tc, uc);
    }

    /// <summary>N1MM+ mode on: force “Only calls w/ date&amp;ZID (no FST freq)”, note own setting.</summary>
    public static bool EnterOnlyCalls(AppSettings s, bool onlyCallsNow)
    {
        // ??= keeps the first saved value across repeated calls. The result is always true,
        // meaning "only calls" is forced on.
        s.N1mmPrevOnlyCalls ??= onlyCallsNow;
        return true;
    }

    /// <summary>N1MM+ mode off: restore own “only calls” setting.</summary>
    public static bool LeaveOnlyCalls(AppSettings s)
    {
        // If nothing was saved, "only calls" goes off.
        var v = s.N1mmPrevOnlyCalls ?? false;
        s.N1mmPrevOnlyCalls = null;
        return v;
    }

    /// <summary>Send scope spectrum: N1MM+ mode + switch on + SDR + reception.</summary>
    public static bool SpectrumWanted(AppSettings s, bool sdrMode, bool receiving)
        => s.N1mmMode && s.N1mmSpectrumEnabled && sdrMode && receiving;

    /// <summary>Short note for the own COM port, or null (not affected).
    /// Says when an exclusive backend holds the COM port.</summary>
    public static string? ComNote(AppSettings s, bool externalRigctld) => s.RigBackend switch
    {
        // rigctld we did not start = external = holds the COM port
        "rigctld" when !s.RigctldAutoStart || externalRigctld
            => "rigctld was not started by ZB and is still holding the COM port – please close rigctld, then N1MM+ can open it",
        // DXLab blocks the port too (Commander)
        "DXLab" => "DXLab Commander is holding the COM port – close Commander for N1MM+",
        _ => null,
    };

    /// <summary>Text for the N1MM+ frequency line in the COM popup: no listener, waiting
    /// for RadioInfo, or the bind error.</summary>
    public static string RadioWaitText(Core.Rig.N1mmRadioListener? l)
        => l == null ? "no frequency from N1MM+"
                     : l.Bound ? $"waiting for RadioInfo (UDP {l.Port}; N1MM+: Broadcast Data → Radio)"
                               : (l.BindError ?? $"UDP {l.Port} not available");
}
