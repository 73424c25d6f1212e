using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Rig;

/// <summary>
/// CAT connection to a Paragon 585.
///
/// Tuning, mode, split and TAG are sent as key bytes; the status comes back
/// as a 30-byte block in answer to the 5C query.
/// </summary>
public sealed class ParagonConnection : IRigConnection, IDisposable
{
    private readonly Func<IParagonLink> _factory;
    private IParagonLink? _link;

    /// <summary>Earliest moment (Now, ms) when the line may be used again.</summary>
    private double _quietUntil;
    /// <summary>Last valid status block and when it arrived.</summary>
    private ParagonStatus? _last;
    private bool _noAnswerLogged;

    /// <summary>
    /// Next Frequency read reuses the just-received block once. Set by the
    /// QSY: it queries the frequency right after tuning and the read poll
    /// shortly after would only repeat the same.
    /// </summary>
    private bool _reuseOnce;
    /// <summary>What was logged as last answer, so identical regular
    /// answers stay out of the log; only changes count.</summary>
    private string? _lastLoggedBlock;

    /// <summary>TX frequency last written to VFO B.</summary>
    private long? _txHz;
    /// <summary>Frequency of our own TAG on the display, or null.</summary>
    private long? _spotHz;
    /// <summary>Frequency reported before the tune that wrote the TAG.</summary>
    private long? _spotBeforeHz;
    /// <summary>The Paragon has been read near the spot at least once.</summary>
    private bool _spotSeen;
    private string? _lastBandName;
    private string? _ownBand;

    /// <summary>Time domain in milliseconds (monotonic, for pacing).</summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _lastAt = double.NegativeInfinity;
    /// <summary>Last read attempt failed: force a fresh one before the next tune.</summary>
    private bool _lastFailed = true;
    public int ReadTimeoutMs { get; set; } = 1000;
    /// <summary>Minimum gap after a query before the line is used again.</summary>
    public int MinGapMs { get; set; } = 300;
    /// <summary>Fixed gap between keys during a tune/TAG/split burst.</summary>
    public int KeyGapMs { get; set; } = 300;
    /// <summary>Time to leave free after sending so the Paragon can settle.</summary>
    public int SettleMs { get; set; } = 500;
    /// <summary>Validity of a just-received status block for an immediate re-query.</summary>
    public int ReuseMs { get; set; } = 1000;
    /// <summary>How often the tuned frequency is re-read after a QSY – purely a confirmation, the tune itself stays unchanged.</summary>
    public int ReReads { get; set; } = 4;
    /// <summary>Spacing of these re-reads.</summary>
    public int ReReadGapMs { get; set; } = 400;
    /// <summary>Timeout of the check read after keys that write the display (TAG, TAG clear).</summary>
    public int FinalReadMs { get; set; } = 1500;

    public string PortName { get; init; } = "";

    public ParagonConnection(Func<IParagonLink> factory) { _factory = factory; }

    public string Name => "Paragon 585";
    public bool IsConnected => _link?.IsOpen ?? false;
    /// <summary>How many re-reads this session's QSYs needed.</summary>
    public int ReReadCount { get; private set; }

    /// <summary>
    /// Trace sink for these exchanges – called per logged exchange, no chatter.
    /// </summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Optional TAG source: its text is written as character keys during a tune.
    /// </summary>
    public ParagonTagRequest? Tag { get; set; }

    /// <summary>Last valid status block, or null.</summary>
    public ParagonStatus? LastStatus => _last;

    /// <summary>Session counters for the .txt export: tune runs, and when the last answer arrived.</summary>
    public int Tunes { get; private set; }
    public DateTime? LastAnswerUtc { get; private set; }
    /// <summary>TAG inscriptions that were sent.</summary>
    public int TagWrites { get; private set; }

    private void L(string text)
    {
        // Exceptions from the log sink are swallowed so logging can never break CAT traffic.
        if (Log is { } a) { try { a("CAT Paragon: " + text); } catch (Exception ex) { ZbLog.Ignored("ParagonConnection.Log", ex); } }
        else ZbLog.Info("Paragon", text);
    }

    public void Connect()
    {
        // Any open link is closed first, so Connect also serves as a reconnect.
        Dispose();
        var l = _factory();
        try
        {
            l.Open();
        }
        catch (Exception ex)
        {
            // The failed link is disposed here because it never reaches _link.
            l.Dispose();
            throw new IOException("Paragon: port not available (" + ex.Message + ")", ex);
        }
        _link = l;
        _quietUntil = Now + MinGapMs;
        // _lastFailed starts true, so the first key burst needs a live read.
        _last = null; _lastAt = double.NegativeInfinity; _lastLoggedBlock = null; _lastFailed = true;
        L("Port opened");
    }

    private double Now => _clock.Elapsed.TotalMilliseconds;

    private void WaitQuiet()
    {
        var d = _quietUntil - Now;
        if (d > 0) Thread.Sleep((int)Math.Ceiling(d));
    }

    private void Lost(Exception ex)
    {
        L("Connection lost (" + ex.Message + ") – will be reopened");
        try { _link?.Dispose(); } catch (Exception inner) { ZbLog.Ignored("ParagonConnection.Lost", inner); }
        // With _last null, mode and split changes refuse until a fresh block arrives.
        _link = null; _last = null; _lastFailed = true;
    }

    /// <summary>
    /// One key. Only bytes the protocol allows are sent (TAG characters only
    /// within a TAG burst).
    /// </summary>
    private void Put(byte b, bool tag = false)
    {
        // This check runs before the quiet wait. Its InvalidOperationException is not caught by
        // the IOException handlers and goes to the caller.
        if (!(tag ? ParagonProtocol.IsTagAllowed(b) : ParagonProtocol.IsAllowed(b)))
            throw new InvalidOperationException($"Paragon: byte {b:X2} is not allowed here");
        WaitQuiet();
        _link!.Write(b);
    }

    private void SendKeys(byte[] keys, bool tag)
    {
        // Keys are never spaced closer than 300 ms, whatever KeyGapMs is set to.
        int gap = Math.Max(KeyGapMs, 300);
        foreach (var k in keys) { Put(k, tag); _quietUntil = Now + gap; }
        // Max keeps the last key gap if it is longer than SettleMs.
        _quietUntil = Math.Max(_quietUntil, Now + SettleMs);
    }

    /// <summary>
    /// One 5C reply. 30 bytes within the timeout or null; a short reply is
    /// discarded like a wrong one. timeoutMs 0 = ReadTimeoutMs.
    /// </summary>
    private ParagonStatus? Query(string? mustLog = null, int timeoutMs = 0)
    {
        var l = _link;
        if (l is not { IsOpen: true }) return null;
        try
        {
            WaitQuiet();
            // Stale bytes are dropped first so they cannot be counted into this reply's 30 bytes.
            l.DiscardInput();
            Put(0x5C);
            var b = new byte[30];
            int n = 0;
            double deadline = Now + (timeoutMs > 0 ? timeoutMs : ReadTimeoutMs);
            while (n < b.Length)
            {
                // Rounding up gives a read of at least 1 ms while any time is left. The loop ends
                // only on a full block or an expired deadline.
                int left = (int)Math.Ceiling(deadline - Now);
                if (left <= 0) break;
                int r = l.Read(b, n, b.Length - n, left);
                if (r > 0) n += r;
            }
            _quietUntil = Now + MinGapMs;
            // Set pessimistically before any checks and cleared only for a complete, plausible
            // block. A short, garbled or sub-100 kHz reply therefore also forces ReadyForKeys to
            // query again before keys go out.
            _lastFailed = true;
            if (n < b.Length)
            {
                // Missing replies of the regular poll are logged once until
                // the Paragon answers again; forced queries always log.
                if (mustLog != null)
                    L($"{mustLog}: 5C → {(n == 0 ? "no reply" : $"only {n} of 30 bytes: {CivTagProtocol.Hex(b[..n])}")} (timeout {(timeoutMs > 0 ? timeoutMs : ReadTimeoutMs)} ms)");
                else if (!_noAnswerLogged)
                    L(n == 0 ? "5C → no reply (continue at the normal interval)" : $"5C → only {n} of 30 bytes (discarded): {CivTagProtocol.Hex(b[..n])}");
                // This is also set by forced queries, so the next regular poll stays silent until
                // a good block logs "answers again".
                _noAnswerLogged = true;
                return null;
            }
            var s = ParagonStatus.Parse(b);
            if (s == null)
            {
                L("5C → block discarded (digits invalid): " + CivTagProtocol.Hex(b));
                return null;
            }
            // Plausibility: a "frequency" below 100 kHz out of a block with
            // valid digits is noise, not a reading — discarded instead of
            // passed on.
            if (s.FrequencyHz < 100_000)
            {
                L($"5C → block discarded (implausible {s.FrequencyHz / 1000.0:0.00} kHz): {CivTagProtocol.Hex(b)}");
                return null;
            }
            _lastFailed = false;
            if (_noAnswerLogged) { L("Paragon answers again"); _noAnswerLogged = false; }
            var d = s.Describe();
            // A forced log also records the block, so the next regular poll does not repeat an
            // identical answer.
            if (mustLog != null) { L($"{mustLog}: 5C → {d} [{CivTagProtocol.Hex(b)}]"); _lastLoggedBlock = d; }
            else if (d != _lastLoggedBlock) { L($"5C → {d} [{CivTagProtocol.Hex(b)}]"); _lastLoggedBlock = d; }
            _last = s;
            _lastAt = Now;
            LastAnswerUtc = DateTime.UtcNow;
            return s;
        }
        catch (IOException ex)
        {
            Lost(ex);
            return null;
        }
    }

    /// <summary>
    /// Window during which the sent frequency is held after a burst, so a
    /// stray reply does not pull the display back to a different frequency.
    /// </summary>
    public const int HoldArrowMs = 2000;

    private long? _holdSentHz;
    /// <summary>Frequency held before this one (re-read that arrives late).</summary>
    private long? _holdOldHz;
    private double _holdUntil;

    /// <summary>Open while a burst still sends keys so a late re-read cannot collapse the hold; afterwards the window counts from EndHoldWindow.</summary>
    private void BeginHold(long sent, long? old)
    {
        // Hold until the reported frequency comes back in ±100 Hz.
        _holdSentHz = sent;
        _holdOldHz = old;
        // The hold has no end while the burst and its re-reads run. Only EndHoldWindow starts the
        // HoldArrowMs countdown.
        _holdUntil = double.PositiveInfinity;
    }
    private void EndHoldWindow()
    {
        if (_holdSentHz != null) _holdUntil = Now + HoldArrowMs;
    }

    private long? Held(long? reported)
    {
        if (_holdSentHz is not { } s) return reported;
        if (reported is { } now)
        {
            // The tuned frequency confirmed in band: the report enters and
            // the hold collapses (the normal case after the reread).
            if (Math.Abs(now - s) <= 100) { _holdSentHz = null; return now; }
            // A late reply with the unchanged pre-tune frequency keeps the
            // sent frequency within the window; any other value ends the hold.
            if (_holdOldHz is { } old && now == old && Now < _holdUntil) return s;
            // Inside the window, a reply that is neither within 100 Hz of the sent frequency nor
            // the pre-tune value ends the hold. For example, sent 7_030_000 and old 7_010_000: a
            // reply of 7_010_000 still returns 7_030_000, while 7_020_000 is passed on and drops
            // the hold.
            if (Now < _holdUntil) { if (!(_holdOldHz is { } old2 && now == old2)) { _holdSentHz = null; return now; } }
        }
        // Once the window has run out, the report is passed through unchanged, null included.
        // Before that, a null report returns the held frequency.
        if (Now >= _holdUntil) { _holdSentHz = null; return reported; }
        return s;
    }

    public long? GetFrequency()
    {
        // Reuse applies once and only while the block is younger than ReuseMs. The flag is cleared
        // on both paths.
        if (_reuseOnce && _last != null && Now - _lastAt < ReuseMs)
        {
            _reuseOnce = false;
            return Held(_last.FrequencyHz);
        }
        _reuseOnce = false;
        // The regular poll only logs changes and failures, not every
        // 5C exchange.
        var f = Query()?.FrequencyHz;
        // The band and clear check runs only on a fresh reading, never on a reused block.
        if (f is { } freq) CheckBandOrClear(freq);
        return Held(f);
    }

    public string? GetModeName()
    {
        var m = _last?.ModeName;
        // "TUNE" and an empty name are both reported as no mode.
        return m is { Length: > 0 } && _last!.ModeName != "TUNE" ? _last!.ModeName : null;
    }

    /// <summary>
    /// Keys go out only on a live read: after a failed read the TRX is
    /// queried first, otherwise nothing is sent.
    /// </summary>
    private bool ReadyForKeys(string what)
    {
        if (_lastFailed && Query() == null) { L(what + ": Paragon is not responding – nothing sent"); return false; }
        // Query calls Lost on an IOException, which nulls _link, so the link is re-read here.
        var l = _link;                       // Query may have lost the link
        if (l is not { IsOpen: true }) return false;
        WaitQuiet();
        _link!.DiscardInput();
        return true;
    }

    public bool SetMode(RigCwMode mode)
    {
        // Only CW is ever keyed. Unchanged succeeds without sending, and any other mode fails.
        if (mode != RigCwMode.CW) return mode == RigCwMode.Unchanged;
        if (ParagonProtocol.ModeKey(RigOpMode.CW) is not { } key) return false;
        var last = _last;
        if (last == null) return false;                    // mode of the TRX unknown → no key
        if (last.Mode == RigOpMode.CW) return true;
        try
        {
            if (!ReadyForKeys("Mode")) return false;
            L($"Mode {last.ModeName} → CW: sending {(char)key}");
            Put(key);
            _quietUntil = Now + KeyGapMs;
            // The cached status is updated without a read, so GetModeName shows CW at once.
            _last = last with { Mode = RigOpMode.CW };     // display follows at once
            return true;
        }
        catch (IOException ex)
        {
            Lost(ex);
            return false;
        }
    }

    public bool SetFrequency(long hz)
    {
        string? tag = Tag?.Take(hz);
        // The old spot is dropped before the burst, so CheckClear cannot clear on readings taken
        // while tuning away from it.
        _spotHz = null;
        // TAG only while the Paragon reports TAG active; otherwise none.
        var l0 = _last?.TagActive ?? false;
        if (!l0) tag = null;
        if (ParagonProtocol.TagKeys(tag) == null) tag = null;    // too long: off

        long target = ParagonProtocol.Round100(hz);
        var from = _last?.FrequencyHz;
        // A clear is appended only when no new TAG is written over it, a TAG is shown and both
        // frequencies lie in differently named bands.
        bool clear = tag == null && l0 && IsBandChange(from, target);
        var keys = ParagonProtocol.SetKeys(hz, tag);             // digit rounding + TAG in one burst
        if (keys == null) { L($"Tune to {hz} Hz rejected (outside 0.1 … 30 MHz)"); return false; }
        if (clear) { var ck = new List<byte>(keys); ck.AddRange(ParagonProtocol.ClearKeys()); keys = ck.ToArray(); }
        try
        {
            if (!ReadyForKeys("Tune")) { if (tag != null) Tag!.Finish("Paragon TAG: " + tag + " not written – Paragon is not responding", false); return false; }
            // ReadyForKeys may have queried again; the newer frequency is the pre-tune reference
            // for the hold and the spot.
            from = _last?.FrequencyHz ?? from;          // refreshed step reference
            Tunes++;
            var extra = tag != null ? " + TAG " + tag : clear ? " + clear TAG (band change)" : "";
            // The frequency is target (100s rounding).
            L($"Tune {target / 1000.0:0.0} kHz{extra}: sending {ParagonProtocol.Keys(keys)} [{CivTagProtocol.Hex(keys)}], per key {Math.Max(KeyGapMs, 300)} ms");
            SendKeys(keys, true);
            if (tag != null) TagWrites++;
            if (clear) Clears++;
            RememberOwnTune(target);
            // The hold starts after the send, with the pre-tune frequency as the stale value to
            // tolerate.
            BeginHold(target, from);
        }
        catch (IOException ex)
        {
            Lost(ex);
            if (tag != null) Tag!.Finish("Paragon TAG: " + tag + " not written – connection lost", false);
            return false;
        }
        // Query freshly and re-read only until the tuned frequency comes
        // back. TAG and clear write the display, so their check read gets
        // the longer timeout.
        var confirm = Query(mustLog: "Check", timeoutMs: (tag != null) || clear ? FinalReadMs : 0);
        // Re-reads stop at the first exact match with the 100 Hz target. With ReReads 4 and a 400
        // ms gap, a radio that never confirms costs at least 1.6 s of gaps plus up to five reply
        // timeouts.
        for (int i = 1; i <= ReReads && (confirm == null || confirm.FrequencyHz != target); i++)
        {
            L(confirm == null
                ? $"Check: no reply – reread {i}/{ReReads} in {ReReadGapMs} ms (5C only)"
                : $"Check: TRX still reports {confirm.FrequencyHz / 1000.0:0.00} kHz – reread {i}/{ReReads} in {ReReadGapMs} ms (5C only)");
            // Max keeps a longer pending quiet time, such as the post-burst settle, from being
            // shortened.
            _quietUntil = Math.Max(_quietUntil, Now + ReReadGapMs);
            ReReadCount++;
            var rr = Query(mustLog: $"Reread {i}");
            // A failed re-read keeps the last good reading, so the loop and the final verdict act
            // on the newest valid block.
            confirm = rr ?? confirm;
        }
        // The confirmation block stands in for the next Frequency read, within ReuseMs.
        _reuseOnce = confirm != null;
        EndHoldWindow();
        bool rigOk = confirm != null && confirm.FrequencyHz == target;
        if (confirm == null)
            L($"Check: no reply after tuning to {target / 1000.0:0.0} kHz");
        else
            L(rigOk ? $"Check: {confirm.FrequencyHz / 1000.0:0.00} kHz applied" : $"Check: TRX reports {confirm.FrequencyHz / 1000.0:0.00} kHz instead of {target / 1000.0:0.0} kHz (arrow stays on the sent frequency)");
        if (tag != null)
        {
            _spotHz = target;
            _spotBeforeHz = from;
            // The spot counts as seen when the check read is within
            // 500 Hz of the tuned frequency.
            _spotSeen = rigOk || (confirm != null && Math.Abs(confirm.FrequencyHz - target) <= 500);
            Tag!.Finish("Paragon TAG: " + tag, true);
        }
        // False means the keys went out but the frequency was not confirmed. The TAG bookkeeping
        // above has already been done.
        return rigOk;
    }

    public string? SplitError { get; private set; }
    /// <summary>Split turn-ons of this session.</summary>
    public int SplitOns { get; private set; }
    /// <summary>How often the turn-on found VFO B in a different mode and put it right first.</summary>
    public int ModeFixes { get; private set; }
    public bool? GetSplit() => _last?.Split;
    /// <summary>
    /// A TX frequency is reported only while the last block shows split.
    /// </summary>
    public long? GetSplitFrequency() => _last?.Split == true ? _txHz : null;

    /// <summary>
    /// The second query runs only when the first returns null.
    /// </summary>
    private ParagonStatus? QueryTwice(string what) => Query(mustLog: what) ?? Query(mustLog: what + " (2nd attempt)");

    public bool SetSplit(bool on)
    {
        SplitError = null;
        var last = _last;
        try
        {
            if (!on)
            {
                if (last == null) { SplitError = "Split off: Paragon is not responding"; return false; }
                // Split is already off, so the TX frequency is forgotten without sending a key.
                if (!last.Split) { _txHz = null; return true; }
                if (!ReadyForKeys("Split off")) { SplitError = "Split off: Paragon is not responding"; return false; }
                var offKeys = new byte[] { (byte)'J' };
                L("Split off: send " + ParagonProtocol.Keys(offKeys));
                SendKeys(offKeys, false);
                var after = QueryTwice("Check split off");
                bool done = after != null && !after.Split;
                if (done) _txHz = null;
                else SplitError = "Split off: Paragon still reports split";
                return done;
            }

            if (last == null) { SplitError = "Split: Paragon is not responding"; return false; }
            if (last.Split) return true;                       // already on
            // Split keys assume VFO A is selected. From VFO B nothing is sent.
            if (last.Vfo != 'A') { SplitError = "Split: VFO B is active on the Paragon – please select VFO A"; L(SplitError); return false; }
            // VFO A's mode bits are taken from the cached block before switching, as the reference
            // for VFO B.
            byte aBits = ParagonProtocol.ModeBits(last.Raw[7]);
            if (!ReadyForKeys("Split on")) { SplitError = "Split: Paragon is not responding"; return false; }
            SplitOns++;
            var toB = new byte[] { (byte)'F' };
            L("Split on: read mode of VFO B – sending " + ParagonProtocol.Keys(toB));
            SendKeys(toB, false);
            var vfoB = QueryTwice("VFO B");
            if (vfoB == null) { SplitError = "Split: no reply after switching to VFO B – please check the VFO on the Paragon"; L(SplitError); return false; }
            // After an unconfirmed switch, nothing further is sent, so no keys land on an unknown
            // VFO.
            if (vfoB.Vfo != 'B') { SplitError = "Split: switch to VFO B not confirmed – nothing further sent"; L(SplitError); return false; }
            byte bBits = ParagonProtocol.ModeBits(vfoB.Raw[7]);
            var burst = new List<byte>();
            if (bBits != aBits)
            {
                if (ParagonProtocol.ModeKeyForBits(aBits) is not { } fix)
                {
                    SplitError = "Split: VFO B has a different mode";
                    L($"{SplitError} (A {ParagonProtocol.ModeBitsName(aBits)}, B {ParagonProtocol.ModeBitsName(bBits)}; no unique key) – back to VFO A, split stays off");
                    // F takes the radio back to VFO A; the same key was used to reach VFO B.
                    SendKeys(new byte[] { (byte)'F' }, false);
                    QueryTwice("back to VFO A");
                    return false;
                }
                L($"VFO B {ParagonProtocol.ModeBitsName(bBits)} ≠ VFO A {ParagonProtocol.ModeBitsName(aBits)}: VFO B to {ParagonProtocol.ModeBitsName(aBits)} ({(char)fix})");
                burst.Add(fix);
                ModeFixes++;
            }
            burst.Add((byte)'F');                              // back to VFO A
            L("Split on: sending " + ParagonProtocol.Keys(burst.ToArray()) + " (back to VFO A)");
            SendKeys(burst.ToArray(), false);
            var back = QueryTwice("VFO A");
            if (back == null || back.Vfo != 'A') { SplitError = "Split: return to VFO A not confirmed – please check the VFO on the Paragon"; L(SplitError); return false; }
            // A changed mode on VFO A is only logged and does not fail the turn-on.
            if (ParagonProtocol.ModeBits(back.Raw[7]) != aBits)
                L("Note: VFO A reports " + ParagonProtocol.ModeBitsName(ParagonProtocol.ModeBits(back.Raw[7])) + " instead of " + ParagonProtocol.ModeBitsName(aBits));
            L("Split on: send J");
            SendKeys(new byte[] { (byte)'J' }, false);
            var check = QueryTwice("Check split");
            if (check?.Split != true)
            {
                // When the modes differed, the mode mismatch is named as the likely cause.
                SplitError = bBits != aBits
                    ? "Split: VFO B has a different mode"
                    : "Split: the Paragon did not turn split on";
                L(SplitError);
            }
            else L("Split on confirmed");
            return check?.Split == true;
        }
        catch (IOException ex)
        {
            Lost(ex);
            SplitError = "Split: connection lost";
            return false;
        }
    }

    public bool SetSplitFrequency(long hz)
    {
        SplitError = null;
        // Same digit rule as SetFrequency: rounded to 100 Hz.
        if (ParagonProtocol.TuneKeys(hz) is not { } digits)
        {
            L($"TX frequency {hz} Hz rejected (outside 0.1 … 30 MHz)"); return false;
        }
        // VFO A must be active; otherwise nothing is sent.
        var last = _last;
        if (last == null || last.Vfo != 'A')
        {
            SplitError = last == null ? "TX frequency: Paragon is not responding" : "TX frequency: VFO B is active on the Paragon";
            return false;
        }
        // F, the digits, F: switch to VFO B, tune it, and return to A. Success requires only that
        // VFO A is confirmed afterwards.
        var keys = new List<byte> { (byte)'F' };
        keys.AddRange(digits);
        keys.Add((byte)'F');
        var burst = keys.ToArray();
        try
        {
            if (!ReadyForKeys("TX frequency")) { SplitError = "TX frequency: Paragon is not responding"; return false; }
            long tx = ParagonProtocol.Round100(hz);
            L($"TX frequency (VFO B) {tx / 1000.0:0.0} kHz: sending {ParagonProtocol.Keys(burst)} [{CivTagProtocol.Hex(burst)}]");
            SendKeys(burst, false);
            var check = QueryTwice("Check VFO A");
            if (check == null || check.Vfo != 'A')
            {
                SplitError = "TX frequency: return to VFO A not confirmed – please check the VFO on the Paragon"; L(SplitError); return false;
            }
            // The rounded value is stored, matching what the digit keys tune.
            _txHz = tx;
            return true;
        }
        catch (IOException ex)
        {
            Lost(ex);
            SplitError = "TX frequency: connection lost";
            return false;
        }
    }

    /// <summary>TAG clears of this session, for the .txt export.</summary>
    public int Clears { get; private set; }
    /// <summary>Name of the band under a frequency, or null outside all bands.</summary>
    private static string? BandNameOf(long hz) => BandSync.BandOf(hz)?.Name;

    /// <summary>Both frequencies inside bands of different names: a switch worth a TAG clear. Values outside any band stay neutral and count as the same band.</summary>
    private static bool IsBandChange(long? from, long to)
    {
        if (from is not { } f) return false;
        var a = BandNameOf(f);
        var b = BandNameOf(to);
        // A frequency outside every band never counts as a band change.
        return a != null && b != null && a != b;
    }

    /// <summary>After our own tune: the arriving reports belong to that tune until the TRX reports a frequency in our band (checked in CheckBandOrClear); until then only the spot distance check applies.</summary>
    private void RememberOwnTune(long target)
    {
        _ownBand = BandNameOf(target);
        // Our own band becomes the reference, so reports from the same band are not seen as a
        // change.
        if (_ownBand != null) _lastBandName = _ownBand;
    }

    /// <summary>Band cleanup needs a foreign band report: while the TRX has not yet confirmed our own tuned band, only the distance check in CheckClear applies.</summary>
    private void CheckBandOrClear(long f)
    {
        var band = BandNameOf(f);
        if (_ownBand != null)
        {
            // Once our band is confirmed, normal band tracking resumes for this and later reports.
            if (band == _ownBand) { _ownBand = null; }        // confirmed in our band
            else { CheckClear(f); return; }                   // not yet confirmed: distance check only
        }
        bool changed = _lastBandName != null && band != null && band != _lastBandName;
        if (band != null) _lastBandName = band;
        // Band tracking above keeps running even when no TAG is shown.
        if (_last?.TagActive != true) return;                 // no TAG shown → no spot to clean
        if (changed)
        {
            // The spot is dropped before sending, so the clear happens at most once even if the
            // send fails.
            _spotHz = null;                                   // our TAG belongs to the old band
            SendClear($"Band change to {band} ({f / 1000.0:0.00} kHz) – clear TAG");
            return;
        }
        CheckClear(f);
    }

    /// <summary>While our own TAG is on the display, a reported frequency more than 500 Hz from the spot frequency is a tune-away by hand – clear once. The pre-tune frequency is exempt until the Paragon has been read near the spot at least once.</summary>
    private void CheckClear(long f)
    {
        // Within ±500 Hz of _spotHz the TAG is ours and stays; a reading
        // equal to the frequency before the tune, before the spot has been
        // seen, is a stale value and no tune-away.
        if (_spotHz is not { } anchor) return;
        if (Math.Abs(f - anchor) <= 500) { _spotSeen = true; return; }    // tuned, spot untouched
        // The pre-tune reading is exempt only until the spot has been seen once.
        if (!_spotSeen && _spotBeforeHz is { } old && f == old) return;   // stale before-tune value settling
        // Cleared before sending, so one tune-away gives one clear.
        _spotHz = null;
        SendClear($"VFO {f / 1000.0:0.00} kHz, more than {500} Hz beside spot {anchor / 1000.0:0.0} kHz – clear TAG");
    }

    private void SendClear(string why)
    {
        var keys = ParagonProtocol.ClearKeys();
        try
        {
            if (!ReadyForKeys("Clear TAG")) return;
            L($"{why}: send {ParagonProtocol.Keys(keys)} [{CivTagProtocol.Hex(keys)}]");
            SendKeys(keys, true);
            Clears++;
        }
        catch (IOException ex)
        {
            Lost(ex);
        }
    }

    public void Dispose()
    {
        try { _link?.Dispose(); } catch (Exception ex) { ZbLog.Ignored("ParagonConnection.Dispose", ex); }
        _link = null;
    }
}
