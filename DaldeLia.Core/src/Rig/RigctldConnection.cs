using System.Net.Sockets;

namespace DaldeLia.Core.Rig;

/// <summary>
/// <c>rigctld</c> via TCP (default port 4532).
/// </summary>
public sealed class RigctldConnection : TcpRigConnection, IRigConnection
{
    /// <summary>
    /// Last frequency from a successful poll; passed to the tag as the previous frequency on the
    /// next tune. Null until the first poll parses.
    /// </summary>
    private long? _lastHz;

    /// <summary>Delay injectable (test).</summary>
    public Action<int> Sleep { get; set; } = Thread.Sleep;
    /// <summary>Timeout of a Split cascade in ms.</summary>
    public int SplitTimeoutMs { get; set; } = 4500;
    /// <summary>Tight Timeout of the Split status probe in ms.</summary>
    public int StatusTimeoutMs { get; set; } = 1500;

    public RigctldConnection(string host = "127.0.0.1", int port = 4532) : base(host, port) { }

    public override string Name => "rigctld";

    // ---- Frequency -------------------------------------------------------------

    /// <summary>Read the next line of the reply.</summary>
    private string? Line() => Receive(s => s.Contains('\n'), 1)?.Split('\n')[0];

    /// <summary>Optional CI-V tag, notified after every frequency poll and tune.</summary>
    public CivTag? Tag { get; set; }

    public override long? GetFrequency()
    {
        // The tag and ticker below run only when the reply parses. A failed poll leaves _lastHz at
        // the older value.
        Send("f\n");
        long hz;
        var line = Line();
        var reply = line != null && RigctldProtocol.TryParseFrequency(line, out hz) ? hz : (long?)null;
        if (reply.HasValue)
        {
            long h = reply.Value;
            _lastHz = h;
            if (Tag is { } tag)
            {
                // The tag's raw sender is rebound to this connection before every callback, so its
                // frames go over the current session.
                tag.Raw = SendRaw;
                tag.AfterPoll(h);
            }
            Ticker?.Pump(h, SendRawTimed);
        }
        return reply;
    }

    /// <summary>Optional CI-V ticker, pumped on every frequency poll.</summary>
    public CivTicker? Ticker { get; set; }

    /// <summary>A frame with its own timeout: send it, read the next line, then restore the previous timeout.</summary>
    public string? SendRawTimed(string line, int timeoutMs)
    {
        // Both the logical timeout and the socket's ReceiveTimeout are saved. The socket value
        // only counts when a client exists.
        var t0 = TimeoutMs;
        var client0 = Client;
        var rt = client0?.ReceiveTimeout ?? 0;
        TimeoutMs = timeoutMs;
        if (client0 != null) client0.ReceiveTimeout = timeoutMs;
        try
        {
            Send(line);
            return Line();
        }
        finally
        {
            TimeoutMs = t0;
            // Restored only if the client is still the same object. If the session was replaced
            // during the call, the new client keeps its own timeout.
            if (client0 != null && ReferenceEquals(client0, Client)) client0.ReceiveTimeout = rt;
        }
    }

    public override bool SetFrequency(long hz)
    {
        Send(RigctldProtocol.SetFrequency(hz));
        var line = Line();
        // Success needs the reply "RPRT 0". The tag is notified either way and gets the outcome in
        // ok.
        var ok = line != null && RigctldProtocol.TryParseReport(line, out var c) && c == 0;
        if (Tag is { } tag)
        {
            tag.Raw = SendRaw;
            tag.AfterTune(hz, ok, _lastHz);   // TAG action after the frequency change
        }
        return ok;
    }

    /// <summary>Raw Frame: send it, read the next Line (CI-V/hex Debug).</summary>
    public string? SendRaw(string line)
    {
        Send(line);
        return Line();
    }

    public override bool SetMode(RigCwMode mode)
    {
        // Nothing is sent, so None always reports success.
        if (mode == RigCwMode.Unchanged) return true; // no CW TX → leave the mode as is
        Send(RigctldProtocol.SetMode(mode));
        var line = Line();
        return line != null && RigctldProtocol.TryParseReport(line, out var code) && code == 0;
    }

    // ---- Split (optional – not every Backend supports it) ----------------------

    /// <summary>
    /// Whether split is done step by step via raw CI-V frames (VFO select 07, split 0F,
    /// VFO frequencies) instead of the generic hamlib split command.
    /// </summary>
    public bool Civ3Split { get; set; }
    /// <summary>Human-readable Cause of the last Split failure (null = last Operation OK).</summary>
    public string? SplitError { get; private set; }

    /// <summary>Log callback for the individual steps of the CI-V split cascade.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Retries of the last Split command (for the Status report).</summary>
    public int SplitRetries { get; private set; }

    /// <summary>Sends a split command and reads the reply; with <see cref="Civ3Split"/> with a longer
    /// timeout and one retry when there is no answer.</summary>
    private string? SplitCmd(string cmd, string what, int lines = 1)
    {
        var t0 = TimeoutMs;
        // The timeout is only raised, never lowered, and the finally block restores it. Without
        // Civ3Split the current timeout is used as it is.
        if (Civ3Split) TimeoutMs = Math.Max(t0, SplitTimeoutMs);
        try
        {
            string? reply = null;
            var tries = Civ3Split ? 2 : 1; // timed-out Command once more, but no long queuing up
            for (var attempt = 1; attempt <= tries; attempt++)
            {
                if (attempt > 1) { Sleep(300); SplitRetries++; }
                Send(cmd);
                // Multi-line replies end early on an RPRT error line. Otherwise they need more
                // than `lines` parts, i.e. `lines` newlines. Example: with lines = 2, "CW\n500\n"
                // splits into 3 parts.
                reply = lines > 1
                    ? Receive(s => s.StartsWith("RPRT", StringComparison.Ordinal)
                        ? s.Contains('\n') : s.Split('\n').Length > lines, lines)
                    : Line();
                if (Civ3Split)
                    Log?.Invoke($"CI-V Split {what} [{cmd.Trim()}] Try {attempt}/{tries}: {(reply == null ? "no reply from rigctld" : "“" + reply.Trim().Replace("\n", " ") + "”")}");
                // Only an empty or missing first line counts for a retry. Any answer, even a
                // reject, stops the loop, and so does a lost connection.
                if (!CivSplit.IsNoAnswer(reply?.Split('\n')[0]) || !IsConnected) break;
            }
            return reply;
        }
        finally { TimeoutMs = t0; }
    }

    /// <summary>Switches hamlib's cache off (<c>\set_cache 0</c>).</summary>
    public bool Civ3Init() => CivSplit.IsOk(SplitCmd("\\set_cache 0\n", "Hamlib cache off"));

    /// <summary>Select a VFO (CI-V 07 00/01); success or <see cref="SplitError"/>.</summary>
    public bool Civ3Vfo(char vfo, string what)
        => Civ3Frame(what, 0x07, (byte)(vfo == 'B' ? 0x01 : 0x00));

    /// <summary>A CI-V Frame, checked via <see cref="CivTagProtocol.Parse"/>; a reject (FA) or
    /// no reply is a failure with details in <see cref="SplitError"/>.</summary>
    public bool Civ3Frame(string what, params byte[] cmd)
    {
        // Cleared first, so SplitError describes only this frame.
        SplitError = null;
        var reply = SplitCmd(CivTagProtocol.SendRaw(CivSplit.Frame(cmd)), what);
        var (kind, _, rprt) = CivTagProtocol.Parse(reply);
        if (kind == CivTagProtocol.Kind.Ok) return true;
        SplitError = kind == CivTagProtocol.Kind.NoAnswer
            ? $"{what}: no reply from the Paragon (even after a retry)"
            : kind == CivTagProtocol.Kind.Rejected
                ? $"{what}: Paragon rejected (FA)"
                : $"{what}: unexpected reply “{(reply ?? "").Trim()}“" + (rprt != 0 ? $" (RPRT {rprt})" : "");
        return false;
    }

    /// <summary>
    /// Status poll via the CI-V LED frame (see <see cref="CivTagProtocol.LedFrame"/>);
    /// one short retry on a missing or unusable reply.
    /// </summary>
    public CivTagProtocol.Civ3cStatus? Civ3Status()
    {
        var t0 = TimeoutMs;
        // The status probe uses its own short timeout, which may be lower than the current one, so
        // a dead link fails fast.
        TimeoutMs = StatusTimeoutMs;
        try
        {
            for (var attempt = 1; attempt <= 2; attempt++)   // Timeout → once a short retry
            {
                // Before resending, pending input is drained, so a late reply to the first probe
                // is not taken as the reply to the second.
                if (attempt > 1) { Sleep(300); StatusRetries++; if (Pending) DrainPending(); }
                Send(CivTagProtocol.SendRaw(CivTagProtocol.LedFrame()));
                var (kind, data, _) = CivTagProtocol.Parse(Line());
                if (kind == CivTagProtocol.Kind.Data && CivTagProtocol.Status(data) is { } s)
                    return s;
                if (!IsConnected) break;
            }
            // Counted once per call when neither attempt gave a usable status frame, including
            // after a disconnect.
            StatusFails++;                     // both attempts without a usable Frame
            return null;
        }
        finally { TimeoutMs = t0; }
    }

    /// <summary>Retries of Status polls (for the Status report).</summary>
    public int StatusRetries { get; private set; }

    /// <summary>Failed Status polls.</summary>
    public int StatusFails { get; private set; }

    /// <summary>Split OFF via CI-V: split off (0F 00), select VFO A (07 00), A=B (07 A0).</summary>
    public bool Civ3SplitOff(out int steps)
    {
        // steps tells the caller how many frames succeeded before a failure (0–3). Split is
        // switched off before the VFOs are touched.
        steps = 0;
        if (!Civ3Frame("Split off (0F 00)", 0x0F, 0x00)) return false;
        steps = 1;
        if (!Civ3Frame("Split off: select VFO A (07 00)", 0x07, 0x00)) return false;
        steps = 2;
        if (!Civ3Frame("Split off: A=B (07 A0)", 0x07, 0xA0)) return false;
        steps = 3;
        return true;
    }

    /// <summary>Set the frequency of the selected VFO; success or <see cref="SplitError"/>.</summary>
    public bool Civ3Freq(long hz, string what)
    {
        SplitError = null;
        var reply = SplitCmd(CivSplit.SetFreq(hz), what);
        if (!CivSplit.IsOk(reply)) { SplitError = CivSplit.Error(what, reply, false); return false; }
        return true;
    }

    /// <summary>Raw split on (0F 01) or off (0F 00); success or <see cref="SplitError"/>.</summary>
    public bool Civ3SplitRaw(bool on)
    {
        SplitError = null;
        var what = on ? "Split on (0F 01)" : "Split off (0F 00)";
        var cmd = CivSplit.Frame(0x0F, on ? (byte)0x01 : (byte)0x00);
        var reply = SplitCmd(CivTagProtocol.SendRaw(cmd), what);
        var (kind, _, rprt) = CivTagProtocol.Parse(reply);
        if (kind == CivTagProtocol.Kind.Ok) return true;
        SplitError = kind == CivTagProtocol.Kind.NoAnswer
            ? $"{what}: no reply from the Paragon (even after a retry)"
            : kind == CivTagProtocol.Kind.Rejected
                ? $"{what}: Paragon rejected (FA)" + (on ? " – same mode on VFO A and B? TX active?" : "")
                : $"{what}: unexpected reply “{(reply ?? "").Trim()}“" + (rprt != 0 ? $" (RPRT {rprt})" : "");
        return false;
    }

    /// <summary>Whether the split cascade has switched split on.</summary>
    public bool Civ3SplitActive { get; private set; }

    /// <summary>
    /// Split ON (Civ3Split) as a cascade: VFO A selected and its mode set, VFO B gets the mode
    /// of VFO A, back to VFO A, split on, VFO A frequency, VFO B frequency (TX), back to VFO A.
    /// </summary>
    public bool Civ3SplitOn(long a, long b, RigCwMode setMode, char active, out char activeAfter)
    {
        SplitError = null;
        // activeAfter follows the VFO the rig was last switched to, so the caller knows where the
        // rig is even when the cascade fails midway.
        activeAfter = active;
        Civ3SplitActive = false;
        if (active != 'A')
        {
            if (!Civ3Vfo('A', "Split on: select VFO A")) return false;
            activeAfter = 'A';
        }
        // The mode is set before it is read back, so the copy to VFO B carries the requested mode.
        if (setMode != RigCwMode.Unchanged && !SetMode(setMode))
        {
            SplitError = $"Split on: mode {setMode} on VFO A not set";
            return false;
        }
        // Mode of VFO A as CI-V bytes (04); otherwise via the hamlib mode readout.
        var fm0 = CivSplit.ModeBytes(SplitCmd(CivTagProtocol.SendRaw(CivSplit.Frame(new byte[] { 0x04 })), "Read mode VFO A (04)", 1));
        var (m, pb) = ("", 0);
        if (fm0 == null)
        {
            var mode0 = SplitCmd("m\n", "Read mode VFO A", 2);
            if (!CivSplit.TryParseMode(mode0, out m, out pb))
            {
                SplitError = CivSplit.IsNoAnswer(mode0)
                    ? CivSplit.Error("Split on: read mode VFO A", null, false) : "Split on: mode of VFO A cannot be read";
                return false;
            }
        }
        // Label for logs and errors: two hex bytes from CI-V, otherwise the hamlib mode name.
        var set0 = fm0 is { } fm ? $"{fm.Item1:X2} {fm.Item2:X2}" : m;
        if (!Civ3Vfo('B', "Split on: select VFO B (mode)")) return false;
        activeAfter = 'B';
        // VFO B gets the same mode as VFO A before split is switched on.
        string? err = null;
        bool ok;
        if (fm0 is { } fb)
        {
            var mc = SplitCmd(CivTagProtocol.SendRaw(CivSplit.Frame(new byte[] { 0x06, fb.Item1, fb.Item2 })),
                $"Mode {set0} on VFO B (06)");
            var kind = CivTagProtocol.Parse(mc).Item1;
            ok = kind == CivTagProtocol.Kind.Ok;
            if (!ok)
                err = kind == CivTagProtocol.Kind.Rejected
                    ? $"Split on: mode {set0} on VFO B: Paragon rejected (FA)"
                    : kind == CivTagProtocol.Kind.NoAnswer
                        ? $"Split on: mode {set0} on VFO B: no reply from the Paragon"
                        : $"Split on: mode {set0} on VFO B: reply “{(mc ?? "").Trim()}“";
        }
        else
        {
            var mode2 = SplitCmd(CivSplit.SetMode(m, pb), $"Mode {m} on VFO B", 1);
            ok = CivSplit.IsOk(mode2);
            if (!ok) err = CivSplit.Error($"Split on: mode {m} on VFO B", mode2, false);
        }
        if (!ok)
        {
            // activeAfter moves back to A only if the return works. The mode error then replaces
            // the VFO error in SplitError.
            if (Civ3Vfo('A', "back to VFO A")) activeAfter = 'A';
            SplitError = err;
            return false;
        }
        if (!Civ3Vfo('A', "Split on: back to VFO A"))
            return false;
        activeAfter = 'A';
        if (!Civ3SplitRaw(true))
            return false;
        // Set as soon as split is on, so later failures report that split stays on (see the
        // suffixes below).
        Civ3SplitActive = true;
        if (!Civ3Freq(a, "Split on: frequency VFO A"))
        { SplitError = SplitError + " (split is on)"; return false; }
        if (!Civ3Vfo('B', "Split on: select VFO B"))
        { SplitError = SplitError + " (split is on)"; return false; }
        activeAfter = 'B';
        if (!Civ3Freq(b, "Split on: frequency VFO B (TX)"))
        { SplitError = SplitError + " (split is on)"; return false; }
        if (!Civ3Vfo('A', "Split on: back to VFO A (07 00)"))
        { SplitError = SplitError + " (split is on, Paragon is on VFO B)"; return false; }
        activeAfter = 'A';
        return true;
    }

    /// <summary>
    /// Split on/off via the generic hamlib command; with <see cref="Civ3Split"/> VFO B first gets
    /// the mode of VFO A. Failure details into <see cref="SplitError"/>.
    /// </summary>
    public bool SetSplit(bool on)
    {
        SplitError = null;
        // VFO B gets VFO A's mode before split goes on.
        if (on && Civ3Split)
        {
            var mode0 = SplitCmd("m\n", "Read mode VFO A", 2);
            if (!CivSplit.TryParseMode(mode0, out var m, out var pb))
            {
                SplitError = CivSplit.IsNoAnswer(mode0)
                    ? CivSplit.Error("Split on", null, false) : "Split on: mode of VFO A cannot be read";
                return false;
            }
            if (!OnVfoB(CivSplit.SetMode(m, pb), $"Mode {m} on VFO B", $"Split on: mode {m} on VFO B"))
                return false;  // before the split is switched on
        }
        var reply = SplitCmd(RigctldProtocol.SetSplit(on), on ? "on" : "off");
        var ok = reply != null && RigctldProtocol.TryParseReport(reply, out var code) && code == 0;
        // A detailed SplitError is only written with Civ3Split. Otherwise a failure leaves it
        // null.
        if (!ok && Civ3Split) SplitError = CivSplit.Error(on ? "Split on" : "Split off", reply, on);
        return ok;
    }

    /// <summary>VFO B select, do command, return to VFO A – all via sequential commands.</summary>
    private bool OnVfoB(string cmd, string what, string errWhat)
    {
        var v = SplitCmd("V VFOB\n", "Select VFO B", 1);
        // Even when selecting B fails, a return to A is tried; its result is ignored here.
        if (!CivSplit.IsOk(v)) { SplitError = CivSplit.Error(errWhat + " (select VFO B)", v, false); BackToA(); return false; }
        var set = SplitCmd(cmd, what, 1);
        var setOk = CivSplit.IsOk(set);
        if (!setOk) SplitError = CivSplit.Error(errWhat, set, false);
        if (!BackToA())   // back to VFO A even with failure
        { SplitError = (setOk ? "" : SplitError + "; ") + "WARNING: return to VFO A failed – the Paragon may be on VFO B"; return false; }
        return setOk;
    }

    private bool BackToA() => CivSplit.IsOk(SplitCmd("V VFOA\n", "back to VFO A", 1));

    /// <summary>Set the TX Frequency (VFO B) during an active Split; with <see cref="Civ3Split"/>
    /// the frequency is set on VFO B within a VFO A⇄B cycle.</summary>
    public bool SetSplitFrequency(long hz)
    {
        SplitError = null;
        if (Civ3Split)
            return OnVfoB(CivSplit.SetFreq(hz), "TX frequency on VFO B", "TX frequency");
        var reply = SplitCmd(RigctldProtocol.SetSplitFrequency(hz), "TX frequency");
        return reply != null && RigctldProtocol.TryParseReport(reply, out var code) && code == 0;
    }

    /// <summary>The TX Frequency of the Rig while in Split mode (rigctld <c>i</c>).</summary>
    public long? GetSplitFrequency()
    {
        // With Civ3Split the read gets the longer split timeout and one retry.
        var reply = Civ3Split
            ? SplitCmd("i\n", "Read TX frequency")
            : SendLine("i\n");
        return reply != null && RigctldProtocol.TryParseFrequency(reply, out var f) ? f : null;
    }

    /// <summary>Send and read <b>exactly one</b> Line.</summary>
    private string? SendLine(string cmd)
    {
        Send(cmd);
        return Line();
    }

    /// <summary>Split ON/OFF (rigctld <c>s</c>): <c>true</c> when Split is active.</summary>
    public bool? GetSplit()
    {
        Send("s\n");
        // The reply is either one RPRT line or two lines (split flag, TX VFO). Three parts means
        // both newlines have arrived.
        var r = Receive(s => s.StartsWith("RPRT", StringComparison.Ordinal)
            ? s.Contains('\n')
            : s.Split('\n').Length >= 3, 2);
        return RigctldProtocol.TryParseSplit(r, out var on, out _) ? on : null;
    }

    /// <summary>Signal strength (rigctld <c>l STRENGTH</c>).</summary>
    public int? GetStrength()
    {
        Send("l STRENGTH\n");
        return RigctldProtocol.TryParseStrength(Line(), out var v) ? v : null;
    }

    /// <summary>Mode of the Rig (rigctld <c>m</c>) — e.g. "CW", "CWR", "USB", "LSB".</summary>
    public string? GetModeName()
    {
        Send("m\n");
        // "m" answers with mode and passband on two lines, or with one RPRT line.
        var r = Receive(s => s.StartsWith("RPRT", StringComparison.Ordinal)
            ? s.Contains('\n')
            : s.Split('\n').Length >= 3, 2);
        // On no reply the last mode and passband are kept.
        if (r == null) return null;
        if (CivSplit.TryParseMode(r, out var m, out var pb))
        {
            Ticker?.NoteMode(m);
            LastModeName = m;
            LastPassbandHz = pb;     // passband from the same reply
            return m;
        }
        // Not parsable as mode + passband: an RPRT line gives null and keeps the last values.
        // Anything else is taken as the mode name, without a passband.
        var raw = r.Split('\n')[0].Trim();          // RPRT (Reject) or unknown content
        if (raw.StartsWith("RPRT", StringComparison.Ordinal)) return null;
        Ticker?.NoteMode(raw);
        LastModeName = raw;
        LastPassbandHz = null;
        return raw;
    }

    /// <summary>Mode name of the last readout.</summary>
    public string? LastModeName { get; private set; }

    /// <summary>Passband (Hz) of the last <c>m</c> reply – Hamlib sends Mode and
    /// Passband as one reply; null when the reply could not be parsed.</summary>
    public int? LastPassbandHz { get; private set; }
}
