using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DaldeLia.Core.Sdr;

namespace DaldeLia.Core.Rig;

/// <summary>Two-way band sync (WPF: Ticks.BandSync). A band change reported by a polled rig is
/// only accepted after it repeats (bounce suppression): the last band the rig actually showed wins,
/// and our own last command is not echoed as a change. The configuration is public so the test
/// can provoke the states; the WPF wrapper maps its settings onto it.</summary>
public sealed class BandSync
{
    /// <summary>Our own switch until the rig confirms it or <see cref="EchoSec"/> ends.</summary>
    private string? _pending;
    private DateTime _pendingUntil;
    /// <summary>The TRX candidate under confirmation: an IF and a frequency neighbourhood must
    /// agree across polls.</summary>
    private string? _cand;
    private int _candN;
    /// <summary>
    /// Frequency of the candidate's first reading. Later readings are compared with it, not with
    /// each other.
    /// </summary>
    private long _candHz;
    private DateTime _candSince;

    /// <summary>The skimmer band the rig says we are on (owner applies <see cref="OnTrxFrequency"/>'s
    /// return; tests provoke whole state trajectories).</summary>
    public string CurrentBand { get; private set; }

    /// <summary>Remembered VFO per band — survives restarts only through an explicit cache
    /// argument.</summary>
    public Dictionary<string, long> LastHz { get; }

    // Settings mirror (WPF Configuration: BandFollowTrx, BandEcho, BandConfirm/Sec/Hz,
    // DefaultBandOffsetHz).
    public bool FollowTrx { get; set; }
    /// <summary>
    /// With the defaults, our own QSY may take 3 s to show. A new TRX band needs 2 readings, at
    /// least 2 s apart, within 2 kHz of the first. A QSY with no remembered VFO lands 25 kHz into
    /// the band.
    /// </summary>
    public double EchoSec { get; set; } = 3;
    public int Confirm { get; set; } = 2;
    public double ConfirmSec { get; set; } = 2;
    public long ConfirmTolHz { get; set; } = 2000;
    public int DefaultOffsetHz { get; set; } = 25_000;

    public BandSync(string band, Dictionary<string, long>? lastHz = null)
    {
        CurrentBand = band;
        // The passed dictionary is used itself, not copied, so the caller's cache sees every
        // update.
        LastHz = lastHz ?? new Dictionary<string, long>();
    }

    /// <summary>
    /// Band edges are inclusive, and a frequency in no band gives null.
    /// </summary>
    public static BandPlan.Band? BandOf(long hz) => BandPlan.Bands.FirstOrDefault(b => hz >= b.StartHz && hz <= b.EndHz);

    /// <summary>Last TRX band actually shown (bounce suppression; WPF: PollTrxOnce._trxBand).</summary>
    public string? TrxBand { get; private set; }

    /// <summary>Band from a FRESHLY polled rig frequency; null = keep the current band. A frequency
    /// outside the plan keeps the band and resets the candidate. Every accepted VFO is remembered
    /// (same band where we React or not, like RememberBandFrequency in WPF).</summary>
    public string? OnTrxFrequency(long hz, DateTime now)
    {
        var band = BandOf(hz);
        // This also restarts confirmation. An out-of-plan reading between two readings of a new
        // band makes counting start again.
        if (band == null) { _cand = null; return null; }   // outside the plan: keep (WPF rule)
        // While our own QSY is pending, readings of any other band are ignored until EchoSec
        // passes. The first reading in the pending band ends the wait and is then handled below as
        // usual.
        if (_pending is not null)
        {
            if (band.Name == _pending) _pending = null;                  // confirmed
            else if (now < _pendingUntil) return null;                   // not yet: keep current band
            else _pending = null;                                        // echo expired
        }
        // The first reading only sets the baseline and never switches the skimmer.
        if (TrxBand == null) { TrxBand = band.Name; LastHz[band.Name] = hz; return null; }  // first contact
        // A reading back in the known TRX band drops the candidate, so stray single readings never
        // add up.
        if (band.Name == TrxBand) { LastHz[band.Name] = hz; _cand = null; return null; }    // no news
        // With 2000 Hz tolerance, a first reading at 14,025,000 counts on at 14,026,500. At
        // 14,030,000 it restarts with that as the new reference.
        if (_cand == band.Name && Math.Abs(hz - _candHz) <= ConfirmTolHz) _candN++;
        else { _cand = band.Name; _candN = 1; _candHz = hz; _candSince = now; }
        // Both rules must hold. With 400 ms polls the second reading at 0.4 s is too early, so the
        // change is taken at the first reading 2 s after the first one.
        if (_candN < Confirm || (now - _candSince).TotalSeconds < ConfirmSec) return null;  // waiting to confirm
        _cand = null; TrxBand = band.Name; LastHz[band.Name] = hz;
        // The TRX band and VFO are recorded even when the skimmer is already on that band. Only a
        // differing band is returned.
        if (band.Name == CurrentBand) return null;                       // same band: remember VFO only
        CurrentBand = band.Name;
        return band.Name;
    }

    /// <summary>The skimmer band changed (user, CAT line, start): later TRX frequencies are compared
    /// against the new band; the candidate and the TRX band stay as they are.</summary>
    public void SetSkimmerBand(string band)
    {
        // Leaves the candidate running, so a TRX change under confirmation can still complete
        // against the new band.
        CurrentBand = band;
    }

    /// <summary>The skimmer changed band → the TRX VFO to QSY, or null (band follow off, or the TRX
    /// already sits in the band).</summary>
    public long? OnSkimmerBand(string band, long? trxHz, DateTime now)
    {
        CurrentBand = band;
        // The band and candidate change even when no QSY follows.
        _cand = null;
        var b = BandPlan.Bands.FirstOrDefault(x => x.Name == band);
        if (b == null) return null;
        // A TRX already in the band gets no command and no echo wait. A null trxHz always goes on
        // to a QSY when following.
        if (trxHz is { } cur && cur >= b.StartHz && cur <= b.EndHz) return null;   // TRX is there already
        if (!FollowTrx) return null;
        // Default = the legacy jump: band's CW start + 25 kHz (WPF: BandEligibility.DefaultVfoHz).
        var seg = BandPlan.CwSegments.FirstOrDefault(x => x.Name == b.Name);
        // The remembered VFO is used only while it lies inside the band. Otherwise the target is
        // the CW segment start plus the offset, or the band start plus the offset, e.g. 14,000,000
        // + 25,000 = 14,025,000.
        long target = LastHz.TryGetValue(b.Name, out var lh) && lh >= b.StartHz && lh <= b.EndHz
            ? lh : (long)((seg?.StartHz ?? b.StartHz) + DefaultOffsetHz);
        _pending = band; _pendingUntil = now.AddSeconds(EchoSec);  // until our command is confirmed
        // With TrxBand already the target, the rig's confirming reading is "no news". Readings
        // still on the old band are held off by _pending instead of starting a candidate back.
        TrxBand = band;                                            // bounce baseline (WPF order: pending, then TrxBand)
        return target;
    }
}

/// <summary>One absurd CAT reading must not snap every display to 0 — a display-side filter (WPF:
/// Ticks.CatJumpGate, owner applies Accept's bool and forwards TakeEvent). Once accepted a VFO it
/// stays; a jump of more than <see cref="JumpHz"/> is held back until it repeats for
/// <see cref="HoldSec"/>. 0 is always rejected and resets the candidate.</summary>
public sealed class CatJumpGate
{
    public double HoldSec { get; set; } = 2;
    public long JumpHz { get; set; } = 3000;
    public long TolHz { get; set; } = 2000;
    private long? _ok;
    private long? _cand;
    private DateTime _candSince;
    private string? _event;

    public long? AcceptedHz => _ok;
    public string? TakeEvent() { var e = _event; _event = null; return e; }

    public bool Accept(long hz, DateTime now)
    {
        // Zero or negative readings keep the accepted VFO. _cand 0 marks a run of zeros, so only
        // the first zero raises an event and the next real jump starts a fresh candidate.
        if (hz <= 0)
        {
            if (_cand != 0) _event = "CAT 0 Hz discarded";
            _cand = 0;
            return false;
        }
        // The first reading is taken unconditionally. Steps of up to JumpHz follow directly and
        // drop any candidate, so 14,025,000 follows to 14,027,900 but holds at 14,030,000.
        if (_ok is null || Math.Abs(hz - _ok.Value) <= JumpHz) { _ok = hz; _cand = null; return true; }
        // A new candidate, or one more than TolHz from the current one, restarts the hold timer.
        // Close readings keep the first candidate's value and start time.
        if (_cand is null || _cand == 0 || Math.Abs(hz - _cand.Value) > TolHz)
        {
            _cand = hz; _candSince = now;
            // Interpolation uses the current culture, so the decimal separator follows the system.
            _event = $"CAT jump {_ok.Value / 1000.0:0.00} → {hz / 1000.0:0.00} kHz, display waits {HoldSec:0.#} s";
            return false;
        }
        // Accepted at the first close reading at least HoldSec after the candidate began.
        if ((now - _candSince).TotalSeconds < HoldSec) return false;
        _event = $"CAT jump {_ok.Value / 1000.0:0.00} → {hz / 1000.0:0.00} kHz confirmed ({(now - _candSince).TotalSeconds:0.0} s)";
        _ok = hz; _cand = null;
        return true;
    }
}

/// <summary>Hamlib serial timing rules: poll interval, reply timeout, mode and split cadence and
/// the serial set-conf line, as plain functions of the settings, baud rate and model.</summary>
public static class CatTiming
{
    /// <summary>Implicit poll interval for the CAT routines (WPF: Configuration.CatPollMs=400).</summary>
    public const int LegacyPollMs = 400;

    /// <summary>Implicit reply timeout for the CAT routines (WPF:
    /// Configuration.CatReplyTimeoutMs=1000).</summary>
    public const int LegacyTimeoutMs = 1000;

    /// <summary>Implicit Icom mode-query interval for the CAT routines (WPF: CatModeEveryNPolls=5).</summary>
    public const int LegacyModeEvery = 5;

    /// <summary>Automatic mode-query interval in seconds on slow lines (WPF: CatModeSec=10).</summary>
    public const int SlowModeSec = 10;

    /// <summary>IC-7300 CI-V fast route: baud ≥ 4800 and model 3013. PollMs = the poll interval;
    /// BusyPollMs = the interval while SPLIT TX is on; ModeEvery = mode query every 10th poll;
    /// SplitEvery = split re-read every 5th poll.</summary>
    public const int Civ3FastPollMs = 200;
    public const int Civ3BusyPollMs = 400;
    /// <summary>
    /// At the 200 ms poll, mode every 10th and split every 5th poll mean every 2 s and every 1 s.
    /// </summary>
    public const int Civ3ModeEvery = 10;
    public const int Civ3SplitEvery = 5;

    /// <summary>TRX poll interval in ms by baud: above 2400 bd → 400, 1201–2400 → 1000, up to
    /// 1200 → 1500, unknown baud → 400.</summary>
    public static int AutoPollMs(int baud) => baud switch
    {
        <= 0 => LegacyPollMs,
        <= 1200 => 1500,
        <= 2400 => LegacyTimeoutMs,
        _ => LegacyPollMs,
    };

    /// <summary>Explicit setting wins (clamped 100–10000), 0 = the baud-based auto interval.</summary>
    public static int PollMs(int setting, int baud) => setting > 0 ? Math.Clamp(setting, 100, 10000) : AutoPollMs(baud);

    /// <summary>True on the fast IC-7300 route: hamlib model 3013 at 4800 baud or more.</summary>
    public static bool Civ3Fast(int baud, int model) => model == 3013 && baud >= 4800;

    /// <summary>Like <see cref="PollMs(int, int)"/>, but an Icom IC-7300 (hamlib model 3013) at baud ≥ 4800
    /// gets the 200 ms poll; everything else falls through to <see cref="AutoPollMs"/>.</summary>
    public static int PollMs(int setting, int baud, int model) => setting > 0
        ? PollMs(setting, baud)
        : Civ3Fast(baud, model) ? Civ3FastPollMs : AutoPollMs(baud);

    /// <summary>Poll interval while SPLIT TX is on; 0 = unchanged.</summary>
    public static int BusyPollMs(int setting, int baud, int model) =>
        setting <= 0 && Civ3Fast(baud, model) ? Civ3BusyPollMs : 0;

    /// <summary>Icom mode-query frequency in polls: explicit seconds win (negative = never, 0 =
    /// auto); on the fast IC-7300 route auto means every 10th poll (WPF caller:
    /// CatRigDetails.ModeEvery).</summary>
    public static int ModeEvery(int modeSec, int baud, int pollMs, int model) =>
        modeSec == 0 && Civ3Fast(baud, model) && pollMs == Civ3FastPollMs
            ? Civ3ModeEvery
            : ModeEvery(modeSec, baud, pollMs);

    /// <summary>Split frequency re-read in polls: 1 = every round. Fast IC-7300 route: every 5th
    /// round; otherwise see <see cref="SplitEvery(int, int)"/> (WPF: CatRigDetails.SplitEvery).</summary>
    public static int SplitEvery(int baud, int pollMs, int model) =>
        Civ3Fast(baud, model) && pollMs == Civ3FastPollMs ? Civ3SplitEvery : SplitEvery(baud, pollMs);

    /// <summary>Per-command reply timeout by baud: up to 1200 bd → 3000 ms, up to 2400 bd →
    /// 2000 ms, faster or unknown → 1000 ms.</summary>
    public static int TimeoutMs(int baud) => baud switch
    {
        <= 0 => LegacyTimeoutMs,
        <= 1200 => 3000,
        <= 2400 => 2000,
        _ => LegacyTimeoutMs,
    };

    /// <summary>Mode-query frequency in polls: negative = never (0), explicit seconds are turned
    /// into polls, 0 = auto (about every 10 s below 4800 bd, else every 5th poll).</summary>
    public static int ModeEvery(int modeSec, int baud, int pollMs)
    {
        if (modeSec < 0) return 0;
        // Seconds become polls rounded to nearest: 3 s at 400 ms is 7.5, which Math.Round takes to
        // 8. Max(1, pollMs) keeps a zero interval from dividing by zero.
        if (modeSec > 0) return Math.Max(1, (int)Math.Round(modeSec * 1000.0 / Math.Max(1, pollMs)));
        // At 1200 bd with 1500 ms polls, 10000 / 1500 ≈ 6.67, so the mode is queried every 7th
        // poll. Unknown baud (0) falls through to LegacyModeEvery.
        if (baud > 0 && baud < 4800) return Math.Max(1, (int)Math.Round(SlowModeSec * 1000.0 / Math.Max(1, pollMs)));
        return LegacyModeEvery;
    }

    /// <summary>Split frequency re-read in polls: about every 10 s below 4800 bd, else every
    /// round.</summary>
    public static int SplitEvery(int baud, int pollMs)
    {
        // At 2400 bd with 1000 ms polls, the split is re-read every 10th poll.
        if (baud > 0 && baud < 4800) return Math.Max(1, (int)Math.Round(10000.0 / Math.Max(1, pollMs)));
        return 1;
    }

    /// <summary>Models that poll the frequency only by default.</summary>
    public static readonly int[] FreqOnlyModels = { 16009 };

    /// <summary>Frequency-only polling: a positive setting turns it on, 0 = auto (on for the
    /// <see cref="FreqOnlyModels"/>), negative = off.</summary>
    public static bool FreqOnly(int setting, int model) =>
        setting > 0 || setting == 0 && Array.IndexOf(FreqOnlyModels, model) >= 0;

    /// <summary>The own-command pause in ms: a positive setting wins (capped at 5000), 0 = 300 ms on
    /// the <see cref="FreqOnlyModels"/> and none elsewhere, negative = none (WPF caller:
    /// CatRigDetails.MinGapMs).</summary>
    public static int MinGapMs(int setting, int model) =>
        setting > 0 ? Math.Min(setting, 5000) : setting >= 0 && Array.IndexOf(FreqOnlyModels, model) >= 0 ? 300 : 0;

    /// <summary>Hamlib serial timing for the private rigctld: timeout/retry/post-write delay from
    /// the three menu fields (empty or "auto" = automatic, unparsable or negative = -1, unset). The
    /// <see cref="FreqOnlyModels"/> get a 1000 ms timeout and no retries automatically; explicit
    /// values win.</summary>
    public static (int TimeoutMs, int Retry, int PostWriteMs) RigctldTiming(string? timeout, string? retry, string? postWrite, int model)
    {
        bool freqOnly = Array.IndexOf(FreqOnlyModels, model) >= 0;
        // Clamps are timeout 500–10000, retry 0–5 and delay 0–2000. An explicit "0" timeout
        // becomes 500.
        return (ParseSetting(timeout, freqOnly ? LegacyTimeoutMs : -1, 500, 10000),
            ParseSetting(retry, freqOnly ? 0 : -1, 0, 5),
            ParseSetting(postWrite, -1, 0, 2000));
    }

    /// <summary>The serial set-conf line for rigctld; null = nothing explicit to send.
    /// `Default`/`Standard` send nothing (the driver default). `timing` = <see cref="RigctldTiming"/>
    /// results: a timeout above 0 and a retry or post-write delay of 0 or more are sent.</summary>
    public static string? SetConf(string? stopBits, string? handshake, string? dtr, string? rts, (int TimeoutMs, int Retry, int PostWriteMs)? timing = null)
    {
        var parts = new List<string>();
        if (timing is { } t)
        {
            // A timeout of 0 is not sent, but a retry or delay of 0 is. (1000, 0, -1) with stop
            // bits "2" gives "timeout=1000,retry=0,stop_bits=2".
            if (t.TimeoutMs > 0) parts.Add("timeout=" + t.TimeoutMs.ToString(CultureInfo.InvariantCulture));
            if (t.Retry >= 0) parts.Add("retry=" + t.Retry.ToString(CultureInfo.InvariantCulture));
            if (t.PostWriteMs >= 0) parts.Add("post_write_delay=" + t.PostWriteMs.ToString(CultureInfo.InvariantCulture));
        }
        Add("stop_bits", stopBits, StopBitsValues);
        Add("serial_handshake", handshake, HandshakeValues);
        Add("dtr_state", dtr, LineValues);
        Add("rts_state", rts, LineValues);
        return parts.Count > 0 ? string.Join(",", parts) : null;

        void Add(string key, string? v, string[] allowed)
        {
            // Values match the list case-insensitively and are sent in the list's spelling, so
            // "hardware" becomes "Hardware". Values not in the list are dropped silently.
            v = (v ?? "").Trim();
            if (v.Length == 0 || v.Equals("Standard", StringComparison.OrdinalIgnoreCase)
                || v.Equals("Default", StringComparison.OrdinalIgnoreCase)) return;
            foreach (var a in allowed)
                if (a != "Standard" && a != "Default" && a.Equals(v, StringComparison.OrdinalIgnoreCase))
                { parts.Add(key + "=" + a); return; }
        }
    }

    /// <summary>One-line summary of the resolved rig CAT timing: poll interval in ms,
    /// per-command reply timeout in ms, Icom mode-query cadence (<c>modeEvery</c> polls; 0 = only
    /// after a tuning command).</summary>
    public static string Describe(int pollMs, int timeoutMs, int modeEvery) =>
        string.Format(CultureInfo.InvariantCulture,
            "Poll {0} ms, timeout {1} ms, mode {2}",
            pollMs, timeoutMs,
            modeEvery > 0 ? $"every {modeEvery}th poll" : "only after tuning");

    /// <summary>Accepted values of the dropdowns; parity is not offered.</summary>
    public static readonly string[] StopBitsValues = { "Default", "Standard", "1", "2" };
    public static readonly string[] HandshakeValues = { "Default", "Standard", "None", "XONXOFF", "Hardware" };
    public static readonly string[] LineValues = { "Default", "Standard", "ON", "OFF" };

    internal static int ParseSetting(string? v, int auto, int min, int max)
    {
        v = (v ?? "").Trim();
        // Any text starting with "auto" counts as automatic. Negative or unparsable text such as
        // "200ms" gives -1, meaning unset.
        return v.Length == 0 || v.StartsWith("auto", StringComparison.OrdinalIgnoreCase) ? auto
            : int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) && x >= 0 ? Math.Clamp(x, min, max) : -1;
    }
}

/// <summary>Icom split-TX commands and reply parsing over rigctld (WPF: IcomCatConnect split
/// members): select VFO B, set mode and frequency, then select VFO A again.</summary>
public static class CivSplit
{
    public const int HamlibModel = 3013;
    public const int RetryMs = 300;
    public const int Attempts = 2;
    public const int TimeoutMs = 4500;
    /// <summary>Echo-command worst case: send timeout (4.5 s) + retry gap (0.3 s) + send timeout
    /// (4.5 s) + grace = 12 s.</summary>
    public const int ConfirmMs = 12_000;
    public const string VfoB = "V VFOB\n", VfoA = "V VFOA\n";
    public const string CacheOff = "\\set_cache 0\n";

    /// <summary>The rigctld set-mode command; a negative passband is sent as 0.</summary>
    public static string SetMode(string mode, int passbandHz) =>
        "M " + mode + " " + Math.Max(0, passbandHz).ToString(CultureInfo.InvariantCulture) + "\n";

    /// <summary>
    /// Invariant digits with no separators: 14,080,000 Hz sends "F 14080000\n".
    /// </summary>
    public static string SetFreq(long hz) => "F " + hz.ToString(CultureInfo.InvariantCulture) + "\n";

    /// <summary>The mode and passband bytes of an 8-byte CI-V answer frame
    /// (<c>fe ?? e0 5e 04 … fd</c>); anything else is <c>null</c>, not a throw.</summary>
    public static (byte Mode, byte Passband)? ModeBytes(string? line)
    {
        var b = CivTagProtocol.Parse(line).Item2;
        // The reply carries the addresses in reverse order to Frame, 0xE0 before 0x5E.
        return b.Length == 8 && b[0] == 0xfe && b[2] == 0xe0 && b[3] == 0x5e && b[4] == 0x04 && b[7] == 0xfd
            ? (b[5], b[6]) : null;
    }

    /// <summary>A CI-V frame around the command bytes: preamble, dst 0x5E, src 0xE0, the command,
    /// end 0xFD.</summary>
    public static byte[] Frame(params byte[] cmd)
    {
        // Five bytes wrap the command, so a 2-byte command gives a 7-byte frame.
        var f = new byte[cmd.Length + 5];
        f[0] = 0xfe; f[1] = 0xfe; f[2] = 0x5e; f[3] = 0xe0;
        cmd.CopyTo(f, 4);
        f[^1] = 0xfd;
        return f;
    }

    /// <summary>No line at all, or hamlib's RPRT -5 report code from rigctld.</summary>
    public static bool IsNoAnswer(string? line) =>
        line == null ? true : RigctldProtocol.TryParseReport(line, out int p) && p == -5;

    /// <summary>The RPRT 0 answer.</summary>
    public static bool IsOk(string? line) =>
        line != null && RigctldProtocol.TryParseReport(line, out int p) && p == 0;

    public static bool TryParseMode(string? reply, out string mode, out int passbandHz)
    {
        mode = ""; passbandHz = 0;
        if (reply == null) return false;
        // CR is dropped so CRLF replies split like LF ones, and blank lines are skipped.
        var l = reply.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // A first line starting with RPRT is a report, not a mode.
        if (l.Length == 0 || l[0].Trim().StartsWith("RPRT", StringComparison.Ordinal)) return false;
        mode = l[0].Trim();
        if (mode.Length == 0 || mode.Contains(' ')) return false;   // glued fields: protocol does not do fallbacks
        // A missing or unparsable passband still returns true, with passbandHz 0.
        if (l.Length > 1) int.TryParse(l[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out passbandHz);
        return true;
    }

    /// <summary>A caller error message for a failed split command.</summary>
    public static string Error(string what, string? line, bool splitOn = false)
    {
        if (IsNoAnswer(line))
            return what + ": no reply from the Paragon (" + Attempts + " attempts) – is it transmitting?";
        // -9 reads as a rejection, with a longer hint when split is on. Other report codes are
        // shown by number, and a line that is no report is quoted as unexpected.
        if (line != null && RigctldProtocol.TryParseReport(line, out int e))
            return e == -9
                ? what + (splitOn ? ": Paragon rejects (FA) – RIT/XIT or TUNE active, or mode on VFO A and B differs"
                                  : ": Paragon rejects (FA)")
                : what + $": rigctld error RPRT {e}";
        return what + ": unexpected reply “" + line?.Trim() + "”";
    }
}
