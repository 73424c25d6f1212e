using System.Diagnostics;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Decoding;

/// <summary>
/// Keeps processing load bounded on a busy band by escalating decoder precision and
/// display rate in measured steps, rather than reacting only after a queue has
/// overflowed.
///
/// It has two separate controls. Decoder precision may reach the emergency level.
/// Display throttling is secondary: it prefers to wait for pending decoder work and
/// for new calm evidence before reducing visible rendering further, and it recovers
/// more slowly.
/// </summary>
public sealed partial class LoadGovernor
{
    /// <summary>
    /// Decoder levels run from 0 to MaxLevel. MaxChannels, PrimeSec and Describe treat every level
    /// above 3 as the emergency setting, and the fallback watch only counts a stall at this level.
    /// </summary>
    public const int MaxLevel = 4;
    /// <summary>
    /// Display levels run from 0 to 2. Every increment is guarded by DisplayLevel &lt;
    /// MaxDisplayLevel.
    /// </summary>
    public const int MaxDisplayLevel = 2;

    private double _backlogHold;
    private double _pload;
    private double _accDec;
    private double _dispOverSec, _dispUnderSec;
    private bool _decMissing;
    private double _t0, _accSig, _sig;
    private double _load, _loadFast;
    private double _overSec, _underSec, _probeSec;
    private double _backlogSec;
    private long _levelChanges;
    private bool _tx, _txStale;
    private double _txRunSec, _txCalmSec;
    private double _gc0, _rawInst;
    private const int SampleRing = 256;
    private int _sHead, _sCount;
    private double _winSig, _winLoadSum, _winLoadW, _winBacklogSig;
    private double _downHoldSec, _downBlockedUntil;
    private int _winCount, _winsSinceChange;
    private double _goneSec, _latHold;
    private bool _blNotShrinking;
    private double _svSum, _svSec, _svOver, _svUnder;
    private int _svLastDir;
    private double _stallSec, _calmSec;
    private bool _wasManual;

    public int Level { get; private set; }
    public double Load => _load;
    public double BacklogSec => _backlogSec;
    public long LevelChanges => _levelChanges;
    public int MaxLevelReached { get; private set; }
    public bool DisplayFirst { get; set; }
    public int DisplayLevel { get; private set; }
    public int MaxDisplayLevelReached { get; private set; }
    public long DisplayLevelChanges { get; private set; }

    public double ProcessLoad => _pload;

    /// <summary>True while the load is measured from the decoder threads' CPU time
    /// instead of the CPU time of the whole process.</summary>
    public bool DecoderCpuMeasured { get; private set; }

    /// <summary>Off: no throttling and no emergency level. Band behavior is
    /// exactly as if the governor was not attached.</summary>
    public bool Enabled { get; set; }

    /// <summary>Escalations blocked by grace / spacing / backlog-growth. The
    /// escalations that actually happened stay in EscEmergency/EscGrowing/EscLatency.</summary>
    public long EscBlockedSpacing { get; private set; }
    public long EscBlockedNoGrowth { get; private set; }
    public long EscBlockedGrace { get; private set; }

    /// <summary>Signal time reported so far.</summary>
    public double SignalSec => _sig;

    // --- v0.9.8.2: state-adaptive thresholds ---
    /// <summary>Load threshold for escalation (v0.9.8.2: 0.65 instead of 0.80; at Level≥2 the
    /// emergency levels are no longer reachable with 0.80 for long periods),
    /// with backlog or 2 s load confirmation.</summary>
    public double HighLoad { get; set; } = 0.65;
    /// <summary>Load threshold above which no recovery counts as a calm second.</summary>
    public double LowLoad { get; set; } = 0.50;
    /// <summary>Calm time (backlog &lt; 0.1 s and load &lt; LowLoad) before one level recovers.
    /// With RulesV0992 no longer a level is shed per second but one level
    /// per hold time (below).</summary>
    public double DownSec { get; set; } = 10.0;
    /// <summary>Legacy rules: load below this with no backlog for ProbeSec steps one
    /// level down.</summary>
    public double ProbeLoad { get; set; } = 0.6;
    public double ProbeSec { get; set; } = 30.0;
    /// <summary>Measure the load from the process CPU time instead of the reported processing time.</summary>
    public bool UseProcessCpu { get; set; } = true;
    /// <summary>Prefer the decoder threads' CPU time when every report carried it.</summary>
    public bool UseThreadCpu { get; set; } = true;
    /// <summary>Process load above which the display is throttled (legacy and v0.9.9.2 rules).</summary>
    public double DisplayHigh { get; set; } = 0.8;
    /// <summary>Process load below which the display recovers (legacy and v0.9.9.2 rules).</summary>
    public double DisplayLow { get; set; } = 0.6;
    /// <summary>Cores the load is normalized to (all but one).</summary>
    public double Cores { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);
    /// <summary>
    /// A negative value means there is no CPU baseline yet. The first measured report only takes
    /// the baseline and produces no load sample.
    /// </summary>
    private double _cpu0 = -1;
    /// <summary>Fixed decoder level (≥ 0) instead of the governed one; −1 = governed.</summary>
    public int FixedLevel { get; set; } = -1;
    /// <summary>Legacy rules: minimum signal time between two escalations.</summary>
    public double EscalateSpacingSec { get; set; } = 2.0;
    /// <summary>Grace window after a mode/band/channel-number change (v0.9.8): during this time
    /// neither escalation (except 2 s backlog > <see cref="GraceEmergencyBacklogSec"/>)
    /// nor recovery — the ML initial load is not judged.</summary>
    public double StartGraceSec { get; set; } = 10.0;
    /// <summary>"Backlog growing" as a guard (v0.9.8.2): growth of the backlog by at least
    /// this much within <see cref="BacklogGrowthWindowSec"/>.</summary>
    public double BacklogGrowthSec { get; set; } = 0.10;
    public double BacklogGrowthWindowSec { get; set; } = 1.0;

    /// <summary>Signal time of the last escalation (v0.9.8.2: high-load escalation max
    /// every 2 s — protects Level0→2/4 jumps against one-second peaks).</summary>
    // Far-past (not NaN): every NaN difference is false, so it counts as "never".
    private double _lastEscSig = double.NegativeInfinity;
    /// <summary>Signal time up to which the start grace is valid (NaN = initial grace up to StartGraceSec).</summary>
    private double _graceUntil = double.NaN;
    /// <summary>
    /// Pairs of (signal time, raw backlog), trimmed to BacklogGrowthWindowSec. The oldest entry is
    /// the reference point for BacklogGrowing.
    /// </summary>
    private readonly Queue<(double sig, double bAdj)> _blHist = new();

    /// <summary>Grace also permits an escalation when the backlog is ≥ this many seconds
    /// — real data loss merits overriding the ML-load grace.</summary>
    public double GraceEmergencyBacklogSec { get; set; } = 3.0;
    public double TxGraceSec { get; set; } = 2.0;
    public double TxCalmResetSec { get; set; } = 3.0;
    public double TxRelatedSec { get; set; } = 60.0;
    public double TxStaleSec { get; set; } = 30.0;
    /// <summary>
    /// TX phase lasts TxGraceSec past the end of a transmission, because EndTxPhase resets _sinceTx
    /// to 0. With the default of 2 s, the first 2 s of signal after TX still count as TX.
    /// </summary>
    public bool TxPhase => _tx || _sinceTx < TxGraceSec;
    public long TxRestores { get; private set; }
    public long TxCalmResets { get; private set; }
    public long TxStaleEnds { get; private set; }
    /// <summary>
    /// A value of -1 means there is no pre-TX snapshot. Only the first TX start takes one, so
    /// repeated ReportTx(true) calls cannot overwrite the level to restore.
    /// </summary>
    private int _lvlBeforeTx = -1, _dispBeforeTx = -1;
    /// <summary>
    /// MaxValue means no TX has ended yet. Every increment is guarded by &lt; MaxValue, so TxPhase
    /// stays false until the first TX end.
    /// </summary>
    private double _sinceTx = double.MaxValue;
    // --- v0.9.9.2 windows/hold/latency/display rule switch (empirical) ---
    /// <summary>Load aggregation window.</summary>
    public double LoadAvgSec { get; set; } = 5.0;
    /// <summary>Minimum interval between two escalation events (v0.9.9.2: 10 s —
    /// v0.9.9.1 field log at Level0→2→4: backlog still 2.05 s two seconds later).</summary>
    public double UpSpacingSec { get; set; } = 10.0;
    public double WindowSec { get; set; } = 10.0;
    /// <summary>Recovery steps need this many windows with LoadAvgSec load &lt; LowLoad AND stable-backlog fraction &lt; CalmBacklogFraction.</summary>
    public int CalmWindows { get; set; } = 3;
    /// <summary>v0.9.9.2: hysteresis memory — a step-down also counts when only
    /// CalmWindows of the last CalmWindowsOf windows were calm. Default 3 of 4.</summary>
    public int CalmWindowsOf { get; set; } = 4;
    public double CalmBacklogFraction { get; set; } = 0.20;
    public double SustainedBacklogSec { get; set; } = 0.5;
    /// <summary>Adjusted backlog above SustainedBacklogSec continuously this long
    /// → escalation step (under RulesV0992).</summary>
    public double BacklogHoldSec { get; set; } = 5.0;
    /// <summary>Adjusted backlog above this many seconds while the backlog is growing →
    /// emergency escalation.</summary>
    public double EmergencyBacklogSec { get; set; } = 6.0;
    /// <summary>An escalation within this many seconds after the preceding step down counts as a pendulum.</summary>
    public double PendulumWindowSec { get; set; } = 60.0;
    /// <summary>Pendulum protection resets after this many seconds without a pendulum.</summary>
    public double PendulumResetSec { get; set; } = 600.0;
    /// <summary>Initial hold after a pendulum event.</summary>
    public double PendulumFirstHoldSec { get; set; } = 60.0;
    /// <summary>
    /// Four parallel arrays make up one sample ring. _sHead indexes the newest entry in all of
    /// them, and _sCount stops growing at SampleRing.
    /// </summary>
    private readonly double[] _sLoad = new double[SampleRing];
    private readonly double[] _sDur = new double[SampleRing];
    private readonly double[] _sGc = new double[SampleRing];
    private readonly double[] _sWall = new double[SampleRing];
    // Display-path hysteresis: the signal time of the last display escalation —
    // a display escalation is blocked because of it ONLY.
    // Far-past (not NaN): every NaN difference is false, so it counts as "never".
    private double _lastDispEscSig = double.NegativeInfinity;

    // v0.9.9.2 per-path down-spreading (v0.9.9.1 field fix): the
    // escalation history and down-hold are stored per control path, exactly like the
    // separated escalation blocking — the v0.9.9.1 single down-spreading
    // state also blocked the display down-step because the decoder
    // had stepped down shortly before. DecoderDown governs Level, DisplayDown
    // governs DisplayLevel; each path exempts ONLY its own first startup step.
    private double _lastDispDownSig = double.NegativeInfinity;
    private double _lastDownSig = double.NegativeInfinity;   // decoder path
    private double _lastPendulumSig = double.NegativeInfinity;
    /// <summary>
    /// Holds the calm verdicts of the last 8 windows. CalmWindowCount reads at most CalmWindowsOf
    /// of them, so the ring size bounds how far back that setting can look.
    /// </summary>
    private readonly bool[] _winCalm = new bool[8];
    /// <summary>
    /// Starts at -1 so that the first closed window lands in slot 0.
    /// </summary>
    private int _winHead = -1;
    /// <summary>Load of the last completed window.</summary>
    public double LastWindowLoad { get; private set; }
    /// <summary>Whether the last completed window was calm.</summary>
    public bool LastWindowCalm { get; private set; }
    /// <summary>Calm windows among the last CalmWindowsOf windows.</summary>
    public int CalmWindowCount
    {
        get
        {
            int calm = 0;
            // Walks backwards from the newest window. Adding 8 keeps the index non-negative: with
            // _winHead 1 and i 3, the slot is (1 - 3 + 8) % 8 = 6.
            for (int i = 0; i < Math.Min(CalmWindowsOf, _winCount); i++)
                if (_winCalm[(_winHead - i + 8) % 8]) calm++;
            return calm;
        }
    }
    public int WindowCount => _winCount;
    /// <summary>Backlog minus the GC pause time of the load window.</summary>
    public double BacklogNoGc { get; private set; }
    /// <summary>Signal time of the last actual level escalation/recovery (log/UX-12).</summary>
    public double LastChangeSignalSec { get; private set; } = double.NaN;
    /// <summary>
    /// History of the GC-adjusted backlog used by both window rule sets. The rule sets trim it to
    /// their own hold lengths and clear it in grace and after an escalation.
    /// </summary>
    private readonly Queue<(double s, double v)> _bAdjHist = new();
    /// <summary>
    /// Stays true until the first window-rule step down reaches decoder Level 0. That step grants
    /// each path a single startup exemption from pendulum holds.
    /// </summary>
    private bool _startup = true;
    /// <summary>Signal time of the first recovery (end of startup, NaN = none).</summary>
    public double StartupEndSec { get; private set; } = double.NaN;
    /// <summary>Hold time over which the backlog must grow by GrowMinSec for an escalation.</summary>
    public double GrowHoldSec { get; set; } = 5.0;
    public double GrowMinSec { get; set; } = 0.5;
    public double LatencyBacklogSec { get; set; } = 3.0;
    public double LatencyHoldSec { get; set; } = 10.0;
    public double GoneBacklogSec { get; set; } = 0.1;
    public double GoneSec { get; set; } = 5.0;
    public double DisplayHighV0a10 { get; set; } = 0.9;      // v0.9.9.2: 0.9
    public double DisplayLowV0a10  { get; set; } = 0.75;
    // --- v1.0 rule switch ---
    /// <summary>Pre-decode sieve. Engine default ON (for tests and the console without a
    /// GUI path); the GUI switch mirrors the setting and persists it.</summary>
    public bool SieveEnabled { get; set; } = true;
    /// <summary>Sieve: 5 s load average ABOVE this value → GROW.</summary>
    public double SieveHigh { get; set; } = 0.20;
    /// <summary>Sieve: 5 s load average below this value → SHRINK.</summary>
    public double SieveLow { get; set; } = 0.15;
    /// <summary>Sieve load averaging window.</summary>
    public double SieveAvgSec { get; set; } = 5.0;
    /// <summary>v0.9.11: overload for this long → one GROW step.</summary>
    public double SieveUpSec { get; set; } = 5.0;
    /// <summary>v0.9.11: calm for this long at Level 0 → one SHRINK step.</summary>
    public double SieveDownSec { get; set; } = 10.0;
    /// <summary>v0.9.11: one GROW step of the sieve — 2 dB, so
    /// weak channels survive.</summary>
    public double SieveUpStepDb { get; set; } = 2.0;
    /// <summary>v0.9.11: one SHRINK step of the sieve.</summary>
    public double SieveDownStepDb { get; set; } = 1.0;
    public double SieveMaxDb { get; set; } = 20.0;
    /// <summary>v0.9.11: minimum pause before the sieve reverses direction (no ping-pong).</summary>
    public double SieveReverseSec { get; set; } = 20.0;
    /// <summary>Current sieve value in dB (NaN = off). GET/SET via Interlocked/BitConverter —
    /// read by the decode thread, written by the management. On x86 aligned Int64/Double load/store atomicity exists anyway,
    /// Interlocked additionally prevents torn reads on other architectures (UX-11/#30).</summary>
    private long _sieveBits = BitConverter.DoubleToInt64Bits(double.NaN);
    public double SieveDb
    {
        get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _sieveBits));
        private set => Interlocked.Exchange(ref _sieveBits, BitConverter.DoubleToInt64Bits(value));
    }
    public double SieveLoadAvg { get; private set; }
    public int SieveChanges { get; private set; }
    private readonly Queue<(double s, double v, double d)> _svHist = new();
    private double _svLastChange = double.NegativeInfinity;

    // --- v0.9.9.1: conflict-free Viterbi path switching ---
    /// <summary>Master switch (default on; off = never switch, UX-9).</summary>
    public bool FallbackEnabled { get; set; } = true;
    /// <summary>The user has selected Viterbi (not Classic); the fallback only applies then.</summary>
    public bool ViterbiSelected { get; set; } = true;
    /// <summary>Level ≥4 with load > HighLoad/backlog > 2 s must hold this long
    /// before falling back.</summary>
    public double FallbackSec { get; set; } = 10.0;
    /// <summary>After FALLBACK: Viterbi only back when load &lt; this AND
    /// backlog &lt; 0.1 s have held for this long.</summary>
    public double RecoverLoad { get; set; } = 0.35;
    /// <summary>Base hold time of a recovery.</summary>
    public double RecoverSec { get; set; } = 60.0;
    /// <summary>A later overload within RepeatWindowSec doubles the required
    /// recovery hold time (up to 10 min).</summary>
    public double RepeatWindowSec { get; set; } = 300.0;

    public bool ClassicFallback { get; private set; }
    public int FallbackCount { get; private set; }
    public double FallbackTotalSec { get; private set; }
    private double _sinceRecover = double.MaxValue;
    private double _recoverNeed = -1;

    // v1.0 GUI switch: one decoder per receiver instead of governor-selected Viterbi. Engine default = false so the console
    // and all older tests keep the governed path. Set only by the GUI options.
    /// <summary>GUI switch: one decoder per receiver (manual Classic/QRP) instead of
    /// governor-selected Viterbi. Process-wide because every report must see it.
    /// Engine default false; the GUI switch sets it. Only takes effect while the
    /// governor is enabled.</summary>
    public static bool ManualDecoders { get; set; } = false;

    /// <summary>Number of reports handled in manual mode.</summary>
    public long ManualTicks { get; private set; }

    /// <summary>Manual mode: levels stay at 0; only TX tracking and the fallback watch
    /// keep running.</summary>
    private void ReportManual(double signalSec)
    {
        // Entering manual mode clears the stall counter, so a stall counted while governed does
        // not carry over into the manual fallback watch.
        ManualTicks++;
        if (!_wasManual)
        {
            _wasManual = true;
            _stallSec = 0;
        }
        // Mark is taken before forcing the levels to 0, so the Record in Report's finally logs the
        // drop as Disabled.
        if (Level != 0 || DisplayLevel != 0)
        {
            Mark(ThrottleReason.Disabled);
            if (Level != 0) _levelChanges++;
            if (DisplayLevel != 0) DisplayLevelChanges++;
        }
        Level = 0;
        DisplayLevel = 0;
        if (!double.IsNaN(SieveDb))
        {
            // Manual decoders disable the sieve together with the governor (v0.9.11 rule).
            SieveDb = double.NaN;
        }
        // Pass-watch stays live, otherwise a manual fallback never recovers.
        if (TxRules)
        {
            // A TX flag held longer than TxStaleSec is dropped here. Unlike the governed path,
            // manual mode has no levels to restore.
            if (_tx) { _txRunSec += signalSec; if (_txRunSec >= TxStaleSec) { _tx = false; _txStale = true; TxStaleEnds++; } }
            else if (_sinceTx < double.MaxValue) _sinceTx += signalSec;
        }
        // The backlog is adjusted by the GC pause time of the last LoadAvgSec, and the hold is
        // reset during grace, exactly as in the governed rules. This keeps the manual stall
        // threshold comparable.
        double bl = Recent(LoadAvgSec).gcSec;
        var adj = Math.Max(0, _backlogSec - bl);
        BacklogNoGc = adj;
        _backlogHold = adj > SustainedBacklogSec && !InGrace ? _backlogHold + signalSec : 0;
        UpdateFallbackManual(signalSec);
    }

    /// <summary>Manual-mode fallback watch: a sustained backlog outside TX switches to Classic.</summary>
    private void UpdateFallbackManual(double sec)
    {
        // Counts the signal time since the last return from Classic. MaxValue means no return yet,
        // and the guard keeps it at MaxValue.
        if (_sinceRecover < double.MaxValue) _sinceRecover += sec;
        if (!FallbackEnabled || !ViterbiSelected)
        {
            if (ClassicFallback) { ClassicFallback = false; _sinceRecover = 0; }
            _stallSec = _calmSec = 0;
            return;
        }
        if (!ClassicFallback)
        {
            // Only a sustained backlog outside a TX phase counts toward the stall. Any report
            // without it restarts the count from 0.
            bool stalled = (!TxRules || !TxPhase) && _backlogHold >= BacklogHoldSec;
            _stallSec = stalled ? _stallSec + sec : 0;
            if (_stallSec >= FallbackSec)
            {
                ClassicFallback = true;
                FallbackCount++;
                _stallSec = 0;
                _calmSec = 0;
                // The first fallback sets the base recovery hold. A later fallback within
                // RepeatWindowSec of the last recovery doubles the hold, capped at 600 s: 60, 120,
                // 240, 480, 600. After a longer quiet gap the hold resets to RecoverSec.
                if (_recoverNeed < 0) { _recoverNeed = RecoverSec; return; }
                _recoverNeed = _sinceRecover <= RepeatWindowSec ? Math.Min(600.0, 2 * _recoverNeed) : RecoverSec;
            }
        }
        else
        {
            FallbackTotalSec += sec;
            // Recovery needs uninterrupted calm. A single report with load or backlog above the
            // limits resets the count.
            _calmSec = _load < RecoverLoad && _backlogSec < 0.1 ? _calmSec + sec : 0;
            if (_calmSec >= _recoverNeed) { ClassicFallback = false; _calmSec = 0; _sinceRecover = 0; }
        }
    }

    /// <summary>Fallback watch: Level 4 under sustained overload switches to Classic,
    /// a long calm switches back.</summary>
    private void UpdateFallback(double sec)
    {
        if (_sinceRecover < double.MaxValue) _sinceRecover += sec;
        if (!FallbackEnabled || !ViterbiSelected || !Enabled)
        {
            if (ClassicFallback) { ClassicFallback = false; _sinceRecover = 0; }
            _stallSec = _calmSec = 0;
            return;
        }
        if (!ClassicFallback)
        {
            // A stall is only counted at the emergency level. Below that the governor still has
            // steps left to take.
            bool stalled = Level >= MaxLevel && (RulesV0992
                ? Load5 > HighLoad || _backlogHold >= BacklogHoldSec
                : _load > HighLoad || _backlogSec > 2);
            _stallSec = stalled ? _stallSec + sec : 0;
            if (_stallSec >= FallbackSec)
            {
                ClassicFallback = true;
                FallbackCount++;
                _stallSec = 0;
                _calmSec = 0;
                if (_recoverNeed < 0) { _recoverNeed = RecoverSec; return; }
                _recoverNeed = _sinceRecover <= RepeatWindowSec ? Math.Min(600.0, 2 * _recoverNeed) : RecoverSec;
            }
        }
        else
        {
            FallbackTotalSec += sec;
            _calmSec = _load < RecoverLoad && _backlogSec < 0.1 ? _calmSec + sec : 0;
            if (_calmSec >= _recoverNeed) { ClassicFallback = false; _calmSec = 0; _sinceRecover = 0; }
        }
    }

    /// <summary>Feeds a given load and backlog as if measured (simulation and tests).</summary>
    public void ReportSimulated(double load, double backlogSec, double signalSec)
        => ReportSimulated(load, double.NaN, backlogSec, signalSec);

    /// <summary>Feeds a given load, process load and backlog as if measured.</summary>
    public void ReportSimulated(double load, double processLoad, double backlogSec, double signalSec)
    {
        // UseProcessCpu is turned off for this call so that Report derives the load from procSec /
        // signalSec. The setting is restored afterwards.
        if (!double.IsNaN(processLoad)) _pload = processLoad;
        bool useProcessCpu = UseProcessCpu;
        UseProcessCpu = false;
        _backlogSec = backlogSec;
        _load = load;
        Report(load * signalSec, signalSec);
        // Assigned again after Report because Smooth blends _load toward the sample. After the
        // call, Load equals the given load exactly.
        _load = load;
        UseProcessCpu = useProcessCpu;
    }

    private void Smooth(double inst, double sec)
    {
        _diagInst = inst;
        _l10CurSum += inst * sec;
        _l10CurSec += sec;
        // Closes a bucket once at least 1 s has accumulated. A long report can make one bucket
        // longer than 1 s, so Load10 covers the 10 closed buckets plus the open one.
        if (_l10CurSec >= 1)
        {
            int slot = _l10Idx++ % L10Buckets;
            _l10Sum[slot] = _l10CurSum;
            _l10Sec[slot] = _l10CurSec;
            _l10CurSum = 0;
            _l10CurSec = 0;
        }
        // Exponential smoothing with a time constant of about 2 s, and 0.3 s for the fast value. A
        // report of 0.5 s gives alpha 0.25, so a load of 0.4 with a sample of 0.8 becomes 0.5. A
        // report of 2 s or longer replaces the load entirely.
        double alpha = Math.Min(1, sec / 2);
        double alphaFast = Math.Min(1, sec / 0.3);
        _load += alpha * (inst - _load);
        _loadFast += alphaFast * (inst - _loadFast);
    }

    private void PushSample(double load, double dur, double gc, double wall)
    {
        // Zero-length samples are dropped so that Recent never divides by a zero span.
        if (dur <= 0) return;
        _sHead = (_sHead + 1) % SampleRing;
        _sLoad[_sHead] = load;
        _sDur[_sHead] = dur;
        _sGc[_sHead] = gc;
        _sWall[_sHead] = wall;
        if (_sCount < SampleRing) _sCount++;
        // The window sums only reset when DecideV0992 closes a window. Under other rules they keep
        // accumulating.
        _winLoadSum += load * dur;
        _winLoadW += dur;
    }

    /// <summary>Average load over the last LoadAvgSec.</summary>
    public double Load5 => Recent(LoadAvgSec).load;

    /// <summary>GC pause share of the wall time over the last LoadAvgSec.</summary>
    public double GcShare5
    {
        get
        {
            var (_, _, gc, wall) = Recent(LoadAvgSec);
            return wall > 0 ? gc / wall : 0;
        }
    }

    /// <summary>Newest samples covering at least <paramref name="sec"/> of signal time:
    /// weighted load, covered span, GC pause and wall time.</summary>
    private (double load, double span, double gcSec, double wallSec) Recent(double sec)
    {
        double sum = 0, span = 0, gc = 0, wall = 0;
        int n = 0, i = _sHead;
        // Stops as soon as the span reaches sec, so the covered span can exceed it. With 2 s
        // reports and sec 5, three samples covering 6 s are used. The walk never exceeds _sCount
        // samples.
        while (n < _sCount && span < sec)
        {
            sum += _sLoad[i] * _sDur[i];
            span += _sDur[i];
            gc += _sGc[i];
            wall += _sWall[i];
            n++;
            i = (i + SampleRing - 1) % SampleRing;
        }
        // No samples gives a load of 0.
        return (span > 0 ? sum / span : 0, span, gc, wall);
    }

    private const int L10Buckets = 10;
    private double _l10CurSum = 0, _l10CurSec = 0;
    private readonly double[] _l10Sum = new double[L10Buckets], _l10Sec = new double[L10Buckets];
    private double _diagInst = 0;
    private int _l10Idx = 0;
    /// <summary>Instant decoder-path load.</summary>
    public double InstantLoad => _diagInst;
    /// <summary>Average decoder-path load percentage of the last ≤ 10 whole seconds</summary>
    public double Load10 { get { double s = _l10CurSum, d = _l10CurSec; for (int i = 0; i < L10Buckets; i++) { s += _l10Sum[i]; d += _l10Sec[i]; } return d > 0 ? s / d : 0; } }

    private double _diagBacklogNow = 0, _diagBacklogPeak = 0;
    /// <summary>Peak unadjusted backlog since the last call (per-minute log)</summary>
    public double TakeBacklogPeak() { double peak = _diagBacklogPeak; _diagBacklogPeak = _diagBacklogNow; return peak; }

    private ThrottleReason _markReason = ThrottleReason.None;
    private int _markLevel = -1, _markDisplay = -1;
    private int _pendingCount = 0;
    /// <summary>Number of level changes recorded since the last Clear.</summary>
    public int PendingChanges => _pendingCount;
    /// <summary>
    /// At most 4 changes are kept between ClearPending calls. Record drops further changes
    /// silently.
    /// </summary>
    private readonly ThrottleEvent[] _pending = new ThrottleEvent[4];
    /// <summary>Spreadings recorded since the last ClearPending, in order.</summary>
    public ReadOnlySpan<ThrottleEvent> PendingSpan => _pending.AsSpan(0, _pendingCount);
    /// <summary>Clears the spreading records.</summary>
    public void ClearPending() => _pendingCount = 0;
    private double _mOver, _mUnder, _mProbe, _mHold;

    /// <summary>Remembers the state before a level change; <see cref="Record"/> stores it
    /// once the change has happened.</summary>
    private void Mark(ThrottleReason why)
    {
        // Flushes an earlier unrecorded mark first, so two marks within one report both reach the
        // record.
        if (_markLevel >= 0) Record();
        _markReason = why;
        _markLevel = Level;
        _markDisplay = DisplayLevel;
        _mOver = _overSec;
        _mUnder = _underSec;
        _mProbe = _probeSec;
        _mHold = _backlogHold;
    }

    private void Record()
    {
        if (_markLevel < 0) return;
        int oldLevel = _markLevel, oldDisplay = _markDisplay;
        _markLevel = -1;
        _markDisplay = -1;
        // A mark whose levels ended up unchanged is discarded and produces no event.
        if (oldLevel == Level && oldDisplay == DisplayLevel) return;
        if (_pendingCount >= _pending.Length) return;
        ref ThrottleEvent ev = ref _pending[_pendingCount++];
        ev = default;
        ev.Ticks = Stopwatch.GetTimestamp();
        ev.Reason = _markReason;
        ev.OldLevel = (byte)oldLevel;
        ev.NewLevel = (byte)Level;
        ev.OldDisplay = (byte)oldDisplay;
        ev.NewDisplay = (byte)DisplayLevel;
        ev.Tx = _tx;
        ev.Fallback = ClassicFallback;
        ev.DecCpu = DecoderCpuMeasured;
        ev.Load = (float)_load;
        ev.Inst = (float)_diagInst;
        ev.Load10 = (float)Load10;
        ev.ProcLoad = (float)_pload;
        ev.BacklogSec = (float)_backlogSec;
        ev.BacklogHoldSec = (float)_mHold;
        ev.OverSec = (float)_mOver;
        ev.UnderSec = (float)_mUnder;
        ev.ProbeSec = (float)_mProbe;
    }

    /// <summary>Recommended maximum number of decoder channels per cycle.</summary>
    public int MaxChannels(int configured)
    {
        int m;
        // Caps only apply below the configured count. With 120 configured channels, Level 1 keeps
        // 120 and Level 2 gives 110.
        switch (Level) { case 0: m = configured; break; case 1: m = Math.Min(configured, 160); break;
            case 2: m = Math.Min(configured, 110); break; case 3: m = Math.Min(configured, 70); break; default: m = Math.Min(configured, 45); break; }
        return m;
    }

    /// <summary>Recommended history length in seconds; the emergency level keeps 3 s.</summary>
    public double PrimeSec(double configured)
    {
        double p;
        switch (Level) { case 0: p = configured; break; case 1: p = Math.Min(configured, 8.0); break;
            case 2: p = Math.Min(configured, 6.0); break; case 3: p = Math.Min(configured, 4.0); break; default: p = Math.Min(configured, 3.0); break; }
        return p;
    }

    /// <summary>The initial correction refines only the strongest candidates. Level2 keeps
    /// them because that is still normal operation.</summary>
    public bool AllowCorrection => Level < 2;
    /// <summary>Persistence carries weak candidates from earlier periods — the first level
    /// to drop under overload since it only recovers what earlier passes have already shown.</summary>
    public bool AllowPersistence => Level < 3;
    /// <summary>Re-priming after a stale history misses nothing sent now; it only delays the
    /// start of decoding. Refused only in emergency mode.</summary>
    public bool AllowReprime => Level < 4;
    /// <summary>How long a candidate may wait for the channel stage before it is reworked.</summary>
    public double StaleSec => Level >= 3 ? 15 : 30;

    public string Describe()
    {
        string fb = ClassicFallback ? "Overload: switched to Classic · " : "";
        string disp = DisplayLevel > 0 ? $"Display throttled (level {DisplayLevel}) · " : "";
        string dec;
        switch (Level)
        {
            case 0: dec = "full decoding"; break;
            case 1: dec = "History 8 s, ≤ 160 channels"; break;
            case 2: dec = "History 6 s, ≤ 110 channels, no initial correction"; break;
            case 3: dec = "History 4 s, ≤ 70 channels, no long-term detection"; break;
            default: dec = "History 3 s, ≤ 45 channels, emergency mode"; break;
        }
        return fb + disp + dec;
    }

    /// <summary>
    /// Seconds since an arbitrary Stopwatch origin. Only differences are used.
    /// </summary>
    internal static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public LoadGovernor() { }

    /// <summary>Time source: null = Stopwatch.GetTimestamp, SimClock.Seconds in the
    /// backdated file driver (UX-9).</summary>
    public Func<double>? NowSource { get; set; }
    /// <summary>Process CPU source: null = TotalProcessorTime of the current process.</summary>
    public Func<double>? CpuSource { get; set; }

    private Process? _proc;

    /// <summary>
    /// CpuSource replaces the process reading. A failed reading is logged and returns 0 seconds.
    /// </summary>
    private double ProcessCpuSec()
    {
        if (CpuSource != null) return CpuSource();
        try
        {
            _proc ??= Process.GetCurrentProcess();
            // Refresh is required because a Process object keeps the values of its last snapshot.
            _proc.Refresh();
            return _proc.TotalProcessorTime.TotalSeconds;
        }
        catch (Exception ex) { ZbLog.Ignored($"{nameof(LoadGovernor)}.{nameof(ProcessCpuSec)}", ex); return 0; }
    }

    public Func<double>? GcPauseSource { get; set; }
    public double GcPauseTotalSec { get; private set; }
    public double WallTotalSec { get; private set; }
    public double RawInstantLoad => _rawInst;

    /// <summary>Rule switches (process-wide, default on).</summary>
    public static bool RulesV0984 { get; set; } = true;
    public static bool TxRules { get; set; } = true;
    public static bool RulesV0992 { get; set; } = true;
    public static bool RulesV0a10 { get; set; } = true;
}
