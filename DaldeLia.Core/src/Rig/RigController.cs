/*
 * Keeps a radio's receive frequency, split and VFO state in step with requests from other threads.
 * Public Request methods only record the latest wish under a lock and wake a single background
 * worker, which owns the connection built by the injected factory. Each worker round reconnects if
 * needed and drains a late reply. It then takes the queued requests, or leaves them queued while
 * the TX probe reports transmitting, and applies them through either the CIV3C rigctld path
 * (Civ3Round) or the generic path. Optional reads follow: TX frequency, mode, split status,
 * S-meter and CIV3C status. Last comes the frequency poll. Results are published through
 * properties and the Changed event, both on the worker thread, and at stop a queued Paragon
 * restore is sent before the link is closed.
 */
using System;
using System.Threading;
using DaldeLia.Core.Display;

namespace DaldeLia.Core.Rig
{
    /// <summary>
    /// Keeps the TRX frequency in sync with the clicked station on its own thread: it tunes when a
    /// clicked station is reported, polls the radio at a configurable interval, and reconnects by
    /// itself when the connection drops.
    /// </summary>
    public sealed class RigController : IDisposable
    {
        /// <summary>
        /// Used both as status text and as a marker: the worker compares SplitStatus with this
        /// exact string to know whether to clear it once the TX hold ends.
        /// </summary>
        public const string TxHoldText = "Split: waiting – TX active (the Paragon does not reply while transmitting)";
        /// <summary>
        /// Number of failed S-meter probe reads after which StrengthSupported becomes false; it is
        /// reset to null on the next connect.
        /// </summary>
        public const int StrengthProbeTries = 3;

        /// <summary>
        /// Called once per connect attempt; the previous connection object is disposed first, so no
        /// link object is reused.
        /// </summary>
        private readonly Func<IRigConnection> _factory;
        /// <summary>
        /// Guards the request fields (_tune, _tuneAt, _splitReq, _txTune, _vfoReq, _txWant and the
        /// split generations) that caller threads and the worker both touch.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// AutoResetEvent: a request Set cuts the worker's current wait short, so a click is acted
        /// on without waiting out the poll interval.
        /// </summary>
        private readonly AutoResetEvent _wake = new(false);
        private readonly Thread _thread;
        /// <summary>
        /// Written by Dispose on the caller's thread and read by the worker loop, hence volatile.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Holds only the newest tune request: a later RequestTune overwrites an untaken one, so
        /// rapid clicks drive the radio once, to the last station.
        /// </summary>
        private (long Hz, RigCwMode Mode)? _tune;
        /// <summary>
        /// Round counter taken modulo ModeEvery to decide when the mode is read.
        /// </summary>
        private int _modePoll;
        private int _splitPoll;
        /// <summary>
        /// Forces one mode read after each connect when ModeEvery is zero or negative and periodic
        /// reads are off.
        /// </summary>
        private bool _modeAfterConnect;
        /// <summary>
        /// Time of the latest tune request; SettleTune measures the settle delay from here.
        /// </summary>
        private DateTime _tuneAt;
        private bool? _splitReq;
        private long? _txTune;
        /// <summary>
        /// _splitGenAtTake records SplitReqGen when a round takes its requests; after the round it
        /// is copied to _splitGenDone, so a later status read can report which request generation
        /// it already reflects.
        /// </summary>
        private int _splitGenDone, _splitGenAtTake;
        /// <summary>
        /// Watch on a requested TX frequency: target Hz, deadline and resets done so far;
        /// CheckTxWant replaces it with a new tuple instead of editing it.
        /// </summary>
        private (long Hz, DateTime Until, int Resets)? _txWant;
        /// <summary>
        /// Set from any thread by RequestReconnect and consumed by the worker at the top of its
        /// next round.
        /// </summary>
        private volatile bool _reconnect;
        /// <summary>
        /// Counts S-meter support probes on the current connection; reset on connect.
        /// </summary>
        private int _probeTries;
        private DateTime _nextProbe;
        /// <summary>Paragon reset state – written to the link at shutdown when still connected.</summary>
        private ParagonRestore.State? _restore;
        /// <summary>
        /// Set on every connect so the CIV3C initialisation (hamlib cache off) runs once per new
        /// connection.
        /// </summary>
        private bool _civ3Init;
        private char? _vfoReq;
        /// <summary>
        /// Frequency polled while a VFO was believed active. It is only written into VfoAHz/VfoBHz
        /// once a status read confirms the same VFO. Example: poll 14074000 Hz with ActiveVfo 'A'
        /// gives ('A', 14074000); a status reply of A stores it in VfoAHz, while a reply of B
        /// discards it and counts PendDiscarded.
        /// </summary>
        private (char Vfo, long Hz)? _pend;

        /// <summary>Poll interval (milliseconds).</summary>
        public int PollMs { get; set; } = 400;
        /// <summary>Poll interval while requests are pending.</summary>
        public int BusyPollMs { get; set; }
        /// <summary>Wait actually used this iteration (diagnostics).</summary>
        public int LastWaitMs { get; private set; }
        /// <summary>Rounds skipped because the link still had a pending reply.</summary>
        public int SkippedAfterTimeout { get; private set; }
        /// <summary>Operating mode is read every N polls.</summary>
        public int ModeEvery { get; set; } = 5;
        /// <summary>Transmit frequency read only every N polls while split is on.</summary>
        public int SplitEvery { get; set; } = 1;
        public int SplitConfirmMs { get; set; } = 3000;
        /// <summary>Split is offered at all. When off, split requests are dropped.</summary>
        public bool SplitAllowed { get; set; } = true;

        /// <summary>Minimum spacing of split status reads. 0 = off.</summary>
        public int SplitReadMs { get; set; } = 3000;
        /// <summary>Minimum spacing after a split status read without a reply.</summary>
        public int SplitReadBackoffMs { get; set; } = 30000;
        /// <summary>
        /// Earliest time for the next generic split status read; set to 500 ms after each connect
        /// and pushed out further after a read with no reply.
        /// </summary>
        private DateTime _nextSplitRead = DateTime.MinValue;

        /// <summary>Tolerance when comparing the read-back transmit frequency with the requested one.</summary>
        public int TxVerifyTolHz { get; set; } = 10;
        /// <summary>How long a requested transmit frequency is watched after it was set.</summary>
        public int TxWatchMs { get; set; } = 3000;
        /// <summary>Maximum number of times a drifted transmit frequency is set again.</summary>
        public int TxMaxResets { get; set; } = 3;

        /// <summary>
        /// Updated only through Set, together with Connected and FrequencyHz.
        /// </summary>
        public string Status { get; private set; } = "TRX disconnected";
        /// <summary>Human-readable split fault; empty when everything is OK.</summary>
        public string SplitStatus { get; private set; } = "";
        /// <summary>
        /// Reflects the last Set call, not the socket itself; the catch path sets it false.
        /// </summary>
        public bool Connected { get; private set; }
        public long? FrequencyHz { get; private set; }
        /// <summary>Transmit frequency – known only while split is on.</summary>
        public long? TxFrequencyHz { get; private set; }
        /// <summary>
        /// On the generic path it comes from SetSplit results and GetSplit reads; on the CIV3C path
        /// status reads overwrite it with what the radio reports.
        /// </summary>
        public bool SplitOn { get; private set; }

        /// <summary>
        /// Transmit-in-progress probe: while it returns true, pending tune and split changes are held back
        /// and applied on the first round after the transmission.
        /// </summary>
        public Func<bool>? TxHold { get; set; }
        /// <summary>
        /// Counts entries into the TX hold status, not rounds spent waiting.
        /// </summary>
        public int TxHoldWaits { get; private set; }
        public string BackendName { get; }
        /// <summary>
        /// Parsed by RigModeNames from the backend's mode name; reset to Unknown when ReadMode is
        /// off or the link fails.
        /// </summary>
        public RigOpMode Mode { get; private set; }

        /// <summary>Raw hamlib mode name of the last mode read.</summary>
        public string? LastModeName { get; private set; }
        /// <summary>Passband of the last mode read in Hz.</summary>
        public int? LastPassbandHz { get; private set; }

        /// <summary>Whether to read the operating mode from the receiver.</summary>
        public bool ReadMode { get; set; }

        /// <summary>
        /// New <see cref="Mode"/> and/or <see cref="FrequencyHz"/>/<see cref="Status"/> are available.
        /// Fired on the worker thread – subscribers must marshal back to the UI thread themselves.
        /// </summary>
        public event Action? Changed;

        /// <summary>Status sequence number – incremented on every completed split status read.</summary>
        public int SplitReadSeq { get; private set; }
        /// <summary>Split request generation that the status sequence <see cref="SplitReadSeq"/> already includes.</summary>
        public int SplitReadAfterGen { get; private set; }
        /// <summary>Split status reads.</summary>
        public int SplitReads { get; private set; }
        /// <summary>Times a drifted transmit frequency was set again.</summary>
        public int TxResets { get; private set; }
        /// <summary>Current split request generation.</summary>
        public int SplitReqGen { get; private set; }

        /// <summary>Reconnect at once on the next iteration (port/baud setting change).</summary>
        public void RequestReconnect()
        {
            // The flag clears the connect cooldown; a connection that still reports IsConnected is
            // kept, and only a dead one is dropped and rebuilt at once.
            _reconnect = true;
            _wake.Set();
        }

        /// <summary>S-meter read interval. 0 = never.</summary>
        public int StrengthReadMs { get; set; }
        /// <summary>S-meter value in dB.</summary>
        public int? StrengthDb { get; private set; }
        /// <summary>Increments together with <see cref="StrengthDb"/>; zero means no sample yet.</summary>
        public int StrengthSeq { get; private set; }
        /// <summary>Strength reads actually sent.</summary>
        public int StrengthReads { get; private set; }
        /// <summary>Cache-off status of the hamlib link.</summary>
        public bool CacheOff { get; private set; }

        /// <summary>null while support not yet determined – after three failed reads false until reconnect.</summary>
        public bool? StrengthSupported { get; private set; }

        /// <summary>
        /// Empty after a successful S-meter read or probe; holds the backend error text after a
        /// miss.
        /// </summary>
        public string StrengthStatus { get; private set; } = "";
        public int StrengthProbeFirstMs { get; set; } = 1500;
        public int StrengthProbeEveryMs { get; set; } = 3000;
        /// <summary>
        /// True only for a non-null controller that is connected, has confirmed S-meter support and
        /// whose last strength read did not fail.
        /// </summary>
        public static bool SMeterUsable(RigController? rc) =>
            rc is { Connected: true, StrengthSupported: true } && string.IsNullOrEmpty(rc.StrengthStatus);

        /// <summary>
        /// Next time a regular S-meter read is due; MinValue lets the first one go at once.
        /// </summary>
        private DateTime _nextStrength = DateTime.MinValue;

        /// <summary>Fixed TX-above-RX split offset when no TX frequency was given (default 2 kHz).</summary>
        public long SplitOffsetHz { get; set; } = 2000;

        /// <summary>Interval of the CIV3C status reads. 0 = off.</summary>
        public int StatusMs { get; set; } = 500;
        /// <summary>
        /// Next CIV3C status tick; reset to MinValue on connect so the first status read is
        /// immediate.
        /// </summary>
        private DateTime _nextStatus = DateTime.MinValue;
        /// <summary>Text of the last status read.</summary>
        public string LastStatus { get; private set; } = "";

        /// <summary>
        /// The worker starts inside the constructor, so its first round may run before the caller
        /// has set PollMs and the other options. Being a background thread it does not keep the
        /// process alive, but it only stops through Dispose.
        /// </summary>
        public RigController(Func<IRigConnection> factory, string backendName)
        {
            _factory = factory;
            BackendName = backendName;
            _thread = new Thread(Run) { IsBackground = true, Name = "TRX control" };
            _thread.Start();
        }
        /// <summary>Point the radio at a clicked station.</summary>
        public void RequestTune(long hz, RigCwMode mode)
        {
            // The request and its timestamp are written together under the lock, so SettleTune
            // never sees a new request paired with an old time.
            lock (_lock)
            {
                _tune = (hz, mode);
                _tuneAt = DateTime.UtcNow;
            }
            // Signalled outside the lock so the woken worker does not block on it at once.
            _wake.Set();
        }

        /// <summary>Settle time after the last tune request before driving the radio. 0 = drive as soon as possible.</summary>
        public int TuneSettleMs { get; set; }
        /// <summary>
        /// Sleeps until TuneSettleMs have passed since the newest tune request, re-reading _tuneAt
        /// each pass, so further clicks extend the wait. Example with 300 ms: clicks at t=0 and
        /// t=200, worker arriving at t=100 sleeps 200 ms, then at t=300 finds 100 ms elapsed and
        /// sleeps until t=500. It returns early when no tune is queued or the controller stops, and
        /// it never sleeps with the lock held.
        /// </summary>
        private void SettleTune()
        {
            while (TuneSettleMs > 0 && !_stop)
            {
                double left;
                lock (_lock)
                {
                    if (_tune is null) return;
                    left = TuneSettleMs - (DateTime.UtcNow - _tuneAt).TotalMilliseconds;
                }
                if (left <= 0) return;
                Thread.Sleep((int)Math.Ceiling(left));
            }
        }

        /// <summary>
        /// Picks the backend's own split error text for Paragon or a CIV3C rigctld link; null makes
        /// callers fall back to a generic rejection message.
        /// </summary>
        private static string? SplitErr(IRigConnection conn) => conn switch
        {
            ParagonConnection p => p.SplitError,
            RigctldConnection r when r.Civ3Split => r.SplitError,
            _ => null,
        };

        /// <summary>
        /// Switching split off also drops a queued TX frequency and the TX watch, so neither can
        /// turn split back on; each request bumps the generation.
        /// </summary>
        public void RequestSplit(bool on) { lock (_lock) { _splitReq = on; if (!on) { _txTune = null; _txWant = null; } SplitReqGen++; } _wake.Set(); }
        public void RequestTxTune(long hz) { lock (_lock) { _txTune = hz; SplitReqGen++; } _wake.Set(); }

        /// <summary>
        /// Worker loop. The connection is local to this thread; every exchange with the radio
        /// happens here.
        /// </summary>
        private void Run()
        {
            IRigConnection? conn = null;
            // True while a TCP link is still waiting for the reply of a timed-out exchange; most
            // optional reads are skipped then to avoid piling up more.
            bool LinkPending() => conn is TcpRigConnection tcp && tcp.Pending;
            // Two-second cooldown between connect attempts; RequestReconnect clears it.
            DateTime nextAttempt = DateTime.MinValue;
            while (!_stop)
            {
                // Stays true when the round throws, so the catch path uses the busy wait length.
                var busy = true;
                try
                {
                    if (_reconnect)
                    {
                        _reconnect = false;
                        // any connect cooldown is stale now – the settings changed or a retry was requested
                        nextAttempt = DateTime.MinValue;
                        if (conn is { IsConnected: false })
                        {
                            conn.Dispose();
                            conn = null;
                        }
                    }
                    if (conn == null || !conn.IsConnected)
                    {
                        // During the cooldown the rest of the round is skipped; a request only
                        // wakes the loop early to check the time again.
                        if (DateTime.UtcNow < nextAttempt)
                        {
                            _wake.WaitOne(200);
                            continue;
                        }
                        // Set before Connect, so an attempt that throws into the catch below still
                        // waits 2 s before retrying.
                        nextAttempt = DateTime.UtcNow.AddSeconds(2);
                        conn?.Dispose();
                        conn = _factory();
                        conn.Connect();
                        // Everything below this point is per-connection state that must not carry
                        // over from the old link.
                        _modeAfterConnect = true;
                        _probeTries = 0;
                        _nextProbe = DateTime.UtcNow.AddMilliseconds(StrengthProbeFirstMs);
                        // Support is unknown again on a new link, so probing restarts and
                        // listeners are told.
                        if (StrengthSupported is not null) { StrengthSupported = null; Changed?.Invoke(); }
                        _nextSplitRead = DateTime.UtcNow.AddMilliseconds(500);
                        _civ3Init = true;
                        // The selected VFO and any pending poll are unknown until the first status
                        // read on the new link.
                        ActiveVfo = null; _pend = null;
                        _nextStatus = DateTime.MinValue;
                    }

                    // Any late answer is absorbed before this round sends commands, so it is not
                    // mistaken for one of their replies.
                    if (conn is TcpRigConnection drain && drain.Pending) drain.DrainPending();

                    (long Hz, RigCwMode Mode)? tune = null;
                    bool? splitReq = null;
                    long? txTune = null;
                    char? vfoReq = null;

                    var civ3 = conn as RigctldConnection;
                    bool isCiv3 = civ3 is { Civ3Split: true };
                    // Runs once per connection; CacheOff records whether rigctld confirmed the
                    // cache switch.
                    if (isCiv3 && _civ3Init)
                    {
                        _civ3Init = false;
                        CacheOff = civ3!.Civ3Init();
                        Civ3Log?.Invoke("Hamlib cache off (\\set_cache 0): " + (CacheOff ? "ok" : "not confirmed"));
                    }
                    // The TX probe is asked once per round and that value drives every hold
                    // decision below.
                    var txHold = TxHold?.Invoke() == true;
                    if (isCiv3)
                    {
                        Civ3Round(civ3!, txHold, ref tune, ref splitReq, ref txTune, ref vfoReq);
                    }
                    else
                    {
                        // Generic path: unlike the CIV3C path, a tune request is taken and applied
                        // even during TX hold; only split and TX frequency wait.
                        SettleTune();
                        lock (_lock) { tune = _tune; _tune = null; }
                        if (tune is not null)
                        {
                            // Mode is set before frequency; both return values are ignored, and
                            // the next frequency poll shows what the radio actually has.
                            conn.SetMode(tune.Value.Mode);
                            if (conn is ParagonConnection)
                            {
                                // For a Paragon the display shows the 100 Hz rounded value at
                                // once, before the radio is polled.
                                long rounded = ParagonProtocol.Round100(tune.Value.Hz);
                                Set(true, rounded, $"TRX: {FormatKHz(rounded)} kHz");
                            }
                            conn.SetFrequency(tune.Value.Hz);
                        }
                        lock (_lock)
                        {
                            // While transmitting, queued split and TX frequency requests are left
                            // in the shared fields and taken on the first round without TX.
                            if (txHold && (_splitReq is not null || _txTune is not null))
                            {
                                // the pending request stays queued – applied on the first round after the TX
                                splitReq = null; txTune = null;
                            }
                            else
                            {
                                splitReq = _splitReq; _splitReq = null; txTune = _txTune; _txTune = null;
                                _splitGenAtTake = SplitReqGen;
                            }
                        }
                        // These fields are still set here only when the round above left them
                        // queued, so this shows the hold text; otherwise a stale hold text is
                        // cleared.
                        if (txHold && (_splitReq is not null || _txTune is not null))
                        {
                            if (SplitStatus != TxHoldText) { SplitStatus = TxHoldText; TxHoldWaits++; Changed?.Invoke(); }
                        }
                        else if (SplitStatus == TxHoldText) { SplitStatus = ""; Changed?.Invoke(); }

                        // With split disallowed, requests are dropped and split is shown off
                        // without sending anything to the radio.
                        if ((splitReq is not null || txTune is not null) && !SplitAllowed)
                        {
                            SplitOn = false; TxFrequencyHz = null; splitReq = null; txTune = null;
                            SplitStatus = "Split off – “Poll frequency only” (TRX/settings) does not address the TX VFO";
                            Changed?.Invoke();
                        }
                        if (splitReq is not null)
                        {
                            bool ok = conn.SetSplit(splitReq.Value);
                            // SplitOn becomes true only when split on was requested and the
                            // backend accepted it.
                            SplitOn = splitReq.Value && ok;
                            if (!SplitOn) TxFrequencyHz = null;
                            SplitStatus = ok ? "" : $"{SplitErr(conn) ?? $"Split {(splitReq.Value ? "on" : "off")}: {BackendName} rejects it or does not support it"}";
                            Changed?.Invoke();
                        }
                        if (txTune is not null)
                        {
                            // turn split on first so the TX frequency is set on the TX VFO
                            if (!SplitOn)
                            {
                                SplitOn = conn.SetSplit(true);
                                if (!SplitOn) SplitStatus = $"{SplitErr(conn) ?? "Split on: " + BackendName + " rejects it or does not support it"}";
                            }
                            if (SplitOn)
                            {
                                if (!conn.SetSplitFrequency(txTune.Value)) SplitStatus = $"{SplitErr(conn) ?? "TX frequency: " + BackendName + " rejects it"}";
                                else
                                {
                                    // Starts a TxWatchMs watch so later reads can catch the radio
                                    // moving the TX frequency and set it again.
                                    lock (_lock) _txWant = (txTune.Value, DateTime.UtcNow.AddMilliseconds(TxWatchMs), 0);
                                    VerifyTx(conn);
                                }
                            }
                            Changed?.Invoke();
                        }
                    }

                    // Marks the requests taken this round as applied; split status reads from now
                    // on report this generation.
                    lock (_lock) _splitGenDone = _splitGenAtTake;

                    if (!isCiv3)
                    {
                        // With SplitEvery 1 the TX frequency is read each round; with larger
                        // values only when the counter hits a multiple (SplitEvery 3: counts 0, 3,
                        // 6) or a split request came in this round. The counter only advances when
                        // SplitEvery is not 1.
                        if (SplitOn && !LinkPending() && SplitEvery > 0 && txTune is null && (SplitEvery == 1 || _splitPoll++ % SplitEvery == 0 || splitReq is not null))
                        {
                            long? tx = conn.GetSplitFrequency();
                            if (tx is not null) { TxFrequencyHz = tx; CheckTxWant(conn, tx.Value); }
                        }
                        else if (SplitOn && !LinkPending() && txTune is null && _txWant is not null)
                            VerifyTx(conn);
                    }

                    int modeEvery = ModeEvery;
                    bool modeRead = false;
                    // Reads the mode when ModeEvery is positive and the counter hits a multiple
                    // (ModeEvery 5: every fifth round), on any round with a tune, or once after
                    // connect when ModeEvery is zero or negative; never while a reply is pending.
                    if (ReadMode && !LinkPending() && (modeEvery > 0 && _modePoll++ % modeEvery == 0 || tune is not null || modeEvery <= 0 && _modeAfterConnect))
                    {
                        _modeAfterConnect = false;
                        modeRead = true;
                        var m = RigModeNames.Parse(conn.GetModeName());
                        // Raw mode name and passband are only available from a rigctld link; other
                        // backends keep the previous values.
                        if (conn is RigctldConnection cRig) { LastModeName = cRig.LastModeName; LastPassbandHz = cRig.LastPassbandHz; }
                        if (m != Mode) { Mode = m; Changed?.Invoke(); }
                    }
                    else if (!ReadMode && Mode != RigOpMode.Unknown) { Mode = RigOpMode.Unknown; Changed?.Invoke(); }
                    // Generic split status reads skip rounds that read the mode or applied split
                    // requests, and follow the _nextSplitRead schedule.
                    if (!isCiv3 && SplitAllowed && SplitReadMs > 0 && !modeRead && splitReq is null && txTune is null && !LinkPending()
                        && DateTime.UtcNow >= _nextSplitRead)
                        ReadSplit(conn);
                    if (StrengthReadMs > 0 && !modeRead && splitReq is null && txTune is null && !LinkPending()
                        && DateTime.UtcNow >= _nextStrength)
                    {
                        // The next read time is set before the exchange, so a slow or failed read
                        // does not cause immediate retries.
                        _nextStrength = DateTime.UtcNow.AddMilliseconds(StrengthReadMs);
                        StrengthReads++;
                        int? d = conn.GetStrength();
                        // StrengthSeq only advances with a real sample, so readers can tell a new
                        // value from a repeated one.
                        if (d is not null) { StrengthDb = d; StrengthSeq++; StrengthStatus = ""; StrengthSupported = true; Changed?.Invoke(); }
                        else StrengthStatus = "S-meter: " + BackendName + " returns no value (STRENGTH)";
                    }
                    else if (StrengthSupported is null && !modeRead && splitReq is null && txTune is null && tune is null && !LinkPending()
                        && DateTime.UtcNow >= _nextProbe)
                    {
                        // S-meter reads not turned on: only probe whether the backend supports them
                        _probeTries++;
                        // Probe with S-meter reads off. With the defaults the first probe runs
                        // about 1500 ms after connect and misses retry every 3000 ms, so the third
                        // miss (about 7500 ms in) marks the S-meter unsupported until the next
                        // connect.
                        StrengthReads++;
                        int? d = conn.GetStrength();
                        if (d is not null) { StrengthDb = d; StrengthSupported = true; StrengthStatus = ""; Changed?.Invoke(); }
                        else if (_probeTries >= StrengthProbeTries)
                        { StrengthSupported = false; StrengthStatus = "S-meter: " + BackendName + " returns no value (STRENGTH)"; Changed?.Invoke(); }
                        else _nextProbe = DateTime.UtcNow.AddMilliseconds(StrengthProbeEveryMs);
                    }
                    // CIV3C status reads are skipped while transmitting, since the radio does not
                    // reply then.
                    if (isCiv3 && StatusMs > 0 && !txHold && !LinkPending() && DateTime.UtcNow >= _nextStatus)
                    {
                        // overrun ticks are dropped instead of being caught up
                        var now_ = DateTime.UtcNow; _nextStatus = _nextStatus.AddMilliseconds(StatusMs);
                        // Ticks advance in StatusMs steps from the previous schedule; if that
                        // lands in the past the schedule restarts from now. Right after connect,
                        // MinValue plus 500 ms is past, so the next tick is now plus 500 ms.
                        if (_nextStatus <= now_) _nextStatus = now_.AddMilliseconds(StatusMs);
                        var st = civ3!.Civ3Status();
                        if (st is { } gotSt) Civ3StatusRead(gotSt);
                        else StatusMisses++;
                    }

                    // With a reply still outstanding the frequency poll is skipped and the plain
                    // PollMs wait is used, so the late answer can arrive before the next drain.
                    if (LinkPending())
                    {
                        SkippedAfterTimeout++;
                        _wake.WaitOne(PollMs);
                        continue;
                    }

                    long? hz = conn.GetFrequency();
                    // A missing reply on a link that has dropped is turned into an exception, so
                    // the catch below runs the disconnect handling.
                    if (hz is null && !conn.IsConnected) throw new System.IO.IOException("Connection ended");
                    // On CIV3C the polled value is kept pending until a status read confirms the
                    // VFO it belongs to.
                    if (isCiv3) Civ3Polled(hz);
                    else
                    {
                        bool ok = hz is not null;
                        Set(ok, hz ?? FrequencyHz, ok
                            ? $"TRX: {FormatKHz(hz!.Value)} kHz"
                            : $"TRX: no reply ({BackendName})");
                    }
                    // A round counts as busy while TX is held, any request was applied, or a TX
                    // watch is running.
                    busy = txHold || tune is not null || splitReq is not null || txTune is not null || vfoReq is not null || _txWant is not null;
                }
                catch (Exception e)
                {
                    // Any failure, including a failed connect, ends up here; the disposed
                    // connection reports not connected, so the next round rebuilds it after the
                    // cooldown.
                    conn?.Dispose();
                    TxFrequencyHz = null;
                    Mode = RigOpMode.Unknown;
                    StrengthSupported = null;
                    Set(false, null, $"TRX disconnected ({BackendName}: {e.Message})");
                    busy = true;
                }
                // BusyPollMs can only lengthen the wait. With PollMs 400, BusyPollMs 100 gives 400
                // ms and BusyPollMs 800 gives 800 ms on busy rounds.
                LastWaitMs = BusyPollMs > 0 && busy ? Math.Max(PollMs, BusyPollMs) : PollMs;
                _wake.WaitOne(LastWaitMs);
            }
            // After stop, a queued restore is sent only over a rigctld link that is still
            // connected, with a 1500 ms budget and the ticker cleared first.
            if (_restore is { } rest && conn is RigctldConnection cRest && cRest.IsConnected)
            {
                try
                {
                    // Each command gets the time left in the budget as its own timeout, through
                    // SendRawTimed.
                    var r = ParagonRestore.Apply(rest, (cmd, ms) => cRest.SendRawTimed(cmd, ms), true, 1500);
                    Civ3Log?.Invoke(r.TimedOut
                        ? $"Paragon reset: timeout after {r.ElapsedMs} ms, {r.Sent.Count} command(s) sent"
                        : $"Paragon reset: {r.Sent.Count} command(s) in {r.ElapsedMs} ms");
                    if (r.Error is not null) Civ3Log?.Invoke("Paragon reset: " + r.Error);
                }
                catch (Exception e) { Civ3Log?.Invoke("Paragon reset canceled: " + e.Message); }
            }
            // The worker owns and closes the connection; Dispose on another thread only signals
            // the stop.
            conn?.Dispose();
        }

        /// <summary>
        /// Plain write without the lock; the last call wins, and the worker reads it only after its
        /// loop has ended.
        /// </summary>
        public void QueueParagonRestore(ParagonRestore.State state) { _restore = state; }

        /// <summary>Selected VFO: 'A' or 'B' (null = not yet known).</summary>
        public char? ActiveVfo { get; private set; }
        /// <summary>Frequency of VFO A.</summary>
        public long? VfoAHz { get; private set; }
        /// <summary>Frequency of VFO B.</summary>
        public long? VfoBHz { get; private set; }
        /// <summary>Frequency read from the TRX on the last poll.</summary>
        public long? PolledHz { get; private set; }
        /// <summary>
        /// ParagonRestore.TryCapture requires this flag to be true before it captures any state.
        /// </summary>
        public bool Civ3 { get; set; }
        /// <summary>
        /// Invoked on the worker thread, like Changed.
        /// </summary>
        public Action<string>? Civ3Log { get; set; }

        /// <summary>
        /// Paragon tag LED from CIV3C status reads; null until the first one.
        /// </summary>
        public bool? TagLed { get; private set; }
        public int StatusReads { get; private set; }
        /// <summary>Status polls the TRX did not reply to.</summary>
        public int StatusMisses { get; private set; }
        /// <summary>A pending frequency was discarded because the status read reported another VFO.</summary>
        public int PendDiscarded { get; private set; }

        /// <summary>
        /// RX tune and TX frequency are queued under one lock, so the worker always takes them in
        /// the same round; on CIV3C this switches split on with exactly this RX/TX pair.
        /// </summary>
        public void RequestSplitTune(long rxHz, RigCwMode mode, long txHz) { lock (_lock) { _tune = (rxHz, mode); _tuneAt = DateTime.UtcNow; _txTune = txHz; SplitReqGen++; } _wake.Set(); }
        /// <summary>
        /// Any VFO other than 'A' or 'B' is ignored without an error.
        /// </summary>
        public void RequestVfo(char vfo) { if (vfo != 'A' && vfo != 'B') return; lock (_lock) _vfoReq = vfo; _wake.Set(); }

        /// <summary>The CIV3C/Paragon part of one poll round. Under TX hold the pending requests are only deferred.</summary>
        private void Civ3Round(RigctldConnection c, bool txHold, ref (long Hz, RigCwMode Mode)? t, ref bool? sp, ref long? tx, ref char? vq)
        {
            // Requests taken here go back to Run through the ref parameters, where they decide the
            // mode read, the optional reads and the busy wait.
            SettleTune();
            bool held;
            lock (_lock)
            {
                // Unlike the generic path, CIV3C holds every request during TX, including tune and
                // VFO selection.
                held = txHold && (_tune is not null || _splitReq is not null || _txTune is not null || _vfoReq is not null);
                if (!held)
                {
                    t = _tune; _tune = null; sp = _splitReq; _splitReq = null; tx = _txTune; _txTune = null;
                    vq = _vfoReq; _vfoReq = null;
                    _splitGenAtTake = SplitReqGen;
                }
            }
            if (held)
            {
                if (SplitStatus != TxHoldText) { SplitStatus = TxHoldText; TxHoldWaits++; Changed?.Invoke(); }
                return;
            }
            if (SplitStatus == TxHoldText) { SplitStatus = ""; Changed?.Invoke(); }

            // Noted before SplitAllowed may drop the requests, so the split read sequence below
            // still advances for a dropped request.
            bool wantSplit = sp is not null || tx is not null;

            if (!SplitAllowed && (sp is not null || tx is not null))
            {
                SplitOn = false; TxFrequencyHz = null;
                SplitStatus = "Split off – “Poll frequency only” (TRX/settings) does not address the TX VFO";
                sp = null; tx = null;
                Changed?.Invoke();
            }

            if (vq is char vfo && ActiveVfo != vfo)
            {
                // The cached VFO frequencies give the new VFO's frequency at once; TX is shown as
                // the other VFO only while split is on.
                if (c.Civ3Vfo(vfo, $"Select VFO {vfo}"))
                {
                    ActiveVfo = vfo; _pend = null;
                    FrequencyHz = Hz(vfo) ?? FrequencyHz;
                    TxFrequencyHz = SplitOn ? Hz(Other(vfo)) : null;
                    SplitStatus = "";
                }
                else SplitStatus = c.SplitError ?? $"VFO {vfo}: no confirmation";
                Changed?.Invoke();
            }

            if (sp == false)
            {
                // 'where' reports how far the off sequence got: 1 means split is off, 2 that VFO A
                // is selected, 3 that A was copied to B.
                bool ok = c.Civ3SplitOff(out int where);
                if (where >= 1) { SplitOn = false; TxFrequencyHz = null; }
                if (where >= 2) { ActiveVfo = 'A'; _pend = null; FrequencyHz = VfoAHz ?? FrequencyHz; }
                if (where >= 3 && VfoAHz is long aHz) VfoBHz = aHz;
                SplitStatus = ok ? "" : c.SplitError ?? "Split off: no confirmation";
                Civ3Log?.Invoke(ok ? "Split off: 0F 00, 07 00, 07 A0 (A=B) – ZB is on VFO A" : "Split off failed: " + SplitStatus);
                Changed?.Invoke();
            }

            if ((sp == true || tx is not null) && !SplitOn)
            {
                // The RX frequency comes from the queued tune or the current one. Example: RX
                // 14074000 Hz with no TX given and the default 2000 Hz offset puts 14076000 Hz on
                // VFO B.
                long? rxKnown = t?.Hz ?? FrequencyHz;
                if (rxKnown is not long rx) SplitStatus = "Split on: frequency of VFO A still unknown";
                else
                {
                    long b = tx ?? rx + SplitOffsetHz;
                    bool ok = c.Civ3SplitOn(rx, b, t?.Mode ?? default, ActiveVfo ?? '?', out char after);
                    if (after == 'A' || after == 'B') ActiveVfo = after;
                    _pend = null;
                    // Split is shown on when confirmed or when the link reports it active even
                    // without confirmation.
                    SplitOn = ok || c.Civ3SplitActive;
                    if (ok)
                    {
                        VfoAHz = rx; VfoBHz = b; FrequencyHz = rx; TxFrequencyHz = b; PolledHz = rx; SplitStatus = "";
                    }
                    else SplitStatus = c.SplitError ?? "Split on: no confirmation";
                    Civ3Log?.Invoke(ok
                        ? $"Split on: VFO A {FormatKHz(rx)} kHz (RX), VFO B {FormatKHz(b)} kHz (TX), ZB is on VFO A"
                        : "Split on failed: " + SplitStatus);
                }
                // Both requests are used up by the split-on sequence, so the branches below do not
                // apply them again.
                t = null; tx = null;
                Changed?.Invoke();
            }
            else if (SplitOn)
            {
                if (t is { } rxTune)
                {
                    // With split on, the RX tune goes to the selected VFO only; the TX VFO is left
                    // alone.
                    if (c.Civ3Freq(rxTune.Hz, "RX frequency"))
                    {
                        if (ActiveVfo is char avA) SetHz(avA, rxTune.Hz);
                        _pend = null; FrequencyHz = rxTune.Hz; SplitStatus = "";
                    }
                    else SplitStatus = c.SplitError ?? "RX frequency: no confirmation";
                    Changed?.Invoke();
                }
                if (tx is long txHz)
                {
                    // The TX VFO is taken to be the one not selected, so without a known selected
                    // VFO the TX frequency is not sent.
                    if (ActiveVfo is not char av) SplitStatus = "TX frequency: selected VFO unknown (state 7E 00 not yet read) – not set";
                    else
                    {
                        char other = Other(av);
                        // Selects the TX VFO, sets its frequency, then selects the RX VFO again;
                        // the frequency is only sent after a confirmed selection.
                        bool selOk = c.Civ3Vfo(other, $"TX tune: select VFO {other}");
                        bool freqOk = selOk && c.Civ3Freq(txHz, $"TX frequency VFO {other}");
                        string? err = selOk & freqOk ? null : c.SplitError;
                        if (selOk && !c.Civ3Vfo(av, $"TX tune: back to VFO {av}"))
                        {
                            // If the way back fails, the radio is recorded as still sitting on the
                            // TX VFO, and the warning is appended to any earlier error.
                            ActiveVfo = other;
                            err = (err is not null ? err + "; " : "") + $"WARNING: return to VFO {av} failed – the Paragon is on VFO {other}";
                        }
                        _pend = null;
                        if (freqOk) { SetHz(other, txHz); TxFrequencyHz = txHz; }
                        SplitStatus = err ?? "";
                    }
                    Changed?.Invoke();
                }
            }
            else if (t is { } plain)
            {
                // Without split only a plain tune is sent; clearing _pend keeps an older polled
                // value from being confirmed over the new frequency.
                c.SetMode(plain.Mode);
                if (c.SetFrequency(plain.Hz))
                {
                    if (ActiveVfo is char av0) SetHz(av0, plain.Hz);
                    _pend = null;
                }
            }

            if (wantSplit)
            {
                // Status listeners see this round's generation as reflected even when the split
                // requests were dropped or failed.
                SplitReadAfterGen = _splitGenAtTake;
                SplitReadSeq++;
                Changed?.Invoke();
            }
        }

        /// <summary>" | SPLIT RX A 14074.42 · TX B 14076.42" – selected VFO and frequency for RX and TX.</summary>
        public string Civ3SplitText()
        {
            // TX is always shown as the VFO not selected; an unknown VFO gives "?" on both sides.
            string rxVfo = ActiveVfo?.ToString() ?? "?";
            string txVfo = ActiveVfo switch { 'A' => "B", 'B' => "A", _ => "?" };
            return $" | SPLIT RX {rxVfo} {(FrequencyHz is { } f ? FormatKHz(f) : "?")} · TX {txVfo} {(TxFrequencyHz is { } tf ? FormatKHz(tf) : "?")}";
        }

        /// <summary>
        /// Any value other than 'A', '?' included, maps to 'A'.
        /// </summary>
        private static char Other(char v) => v == 'A' ? 'B' : 'A';
        /// <summary>
        /// Any value other than 'A' reads VFO B's frequency.
        /// </summary>
        private long? Hz(char v) => v == 'A' ? VfoAHz : VfoBHz;
        private void SetHz(char v, long hz) { if (v == 'A') VfoAHz = hz; else VfoBHz = hz; }

        /// <summary>
        /// Applies a CIV3C status reply. It confirms or discards the pending poll, then takes VFO,
        /// split and tag from the radio and derives RX and TX frequencies from the cached VFO
        /// values. It reports the request generation done before this read, and Changed fires only
        /// if VFO, split or tag actually changed.
        /// </summary>
        private void Civ3StatusRead(CivTagProtocol.Civ3cStatus st)
        {
            StatusReads++;
            LastStatus = st.ToString();
            char newVfo = st.Vfo;
            if (_pend is { } p)
            {
                if (p.Vfo == newVfo) SetHz(newVfo, p.Hz);
                else PendDiscarded++;
                _pend = null;
            }
            bool vfoChanged = ActiveVfo != newVfo;
            bool splitChanged = SplitOn != st.Split;
            bool tagChanged = TagLed != st.Tag;
            ActiveVfo = newVfo; SplitOn = st.Split; TagLed = st.Tag;
            if (vfoChanged) FrequencyHz = Hz(newVfo) ?? FrequencyHz;
            TxFrequencyHz = SplitOn ? Hz(Other(newVfo)) : null;
            if (splitChanged)
            {
                SplitStatus = "";
                // When the radio reports split off, the TX watch ends so no TX frequency is pushed
                // back.
                if (!SplitOn) lock (_lock) { _txWant = null; }
            }
            if (vfoChanged || splitChanged)
                Civ3Log?.Invoke($"Paragon state (7E 00): {st}{(vfoChanged ? " – VFO changed" : "")}{(splitChanged ? (SplitOn ? " – split on the radio on" : " – split on the radio off") : "")}");
            int done;
            lock (_lock) done = _splitGenDone;
            SplitReadAfterGen = done;
            SplitReadSeq++;
            if (vfoChanged || splitChanged || tagChanged) Changed?.Invoke();
        }

        private void Civ3Polled(long? hz)
        {
            if (hz is not long f)
            {
                Set(false, FrequencyHz, $"TRX: no reply ({BackendName})");
                return;
            }
            PolledHz = f;
            // The polled frequency is shown at once, but only stored for its VFO after the next
            // status read confirms that VFO.
            if (ActiveVfo is char av) _pend = (av, f);
            TxFrequencyHz = SplitOn && ActiveVfo is char cur ? Hz(Other(cur)) : null;
            Set(true, f, $"TRX VFO {ActiveVfo?.ToString() ?? "?"}: {FormatKHz(f)} kHz{(SplitOn ? " (RX)" : "")}");
        }

        /// <summary>
        /// The generation is read before the exchange, so requests taken while the read runs are
        /// not reported as reflected. A null reply backs off by the larger of SplitReadMs and
        /// SplitReadBackoffMs, 30000 ms with the defaults.
        /// </summary>
        private void ReadSplit(IRigConnection conn)
        {
            int gen;
            lock (_lock) gen = _splitGenDone;
            SplitReads++;
            bool? on = conn.GetSplit();
            if (on is null)
            {
                _nextSplitRead = DateTime.UtcNow.AddMilliseconds(Math.Max(SplitReadMs, SplitReadBackoffMs));
                return;
            }
            _nextSplitRead = DateTime.UtcNow.AddMilliseconds(SplitReadMs);
            bool changed = on.Value != SplitOn;
            SplitOn = on.Value;
            if (!SplitOn)
            {
                TxFrequencyHz = null;
                lock (_lock) _txWant = null;
            }
            else if (TxFrequencyHz is null || changed)
            {
                long? tx = conn.GetSplitFrequency();
                if (tx is not null) TxFrequencyHz = tx;
            }
            if (changed && SplitOn) SplitStatus = "";
            SplitReadAfterGen = gen;
            SplitReadSeq++;
            Changed?.Invoke();
        }

        private void VerifyTx(IRigConnection conn)
        {
            long? tx = conn.GetSplitFrequency();
            if (tx is not null) { TxFrequencyHz = tx; CheckTxWant(conn, tx.Value); }
        }

        /// <summary>
        /// Compares a TX read-back with the watch. Example with tolerance 10 Hz and target
        /// 14076000: a read of 14076008 counts as correct and just ends the watch once its deadline
        /// has passed. A read of 14075500 triggers a reset, up to TxMaxResets times within the
        /// watch; after that, or after the deadline, the watch ends with a status message.
        /// </summary>
        private void CheckTxWant(IRigConnection conn, long read)
        {
            (long Hz, DateTime Until, int Resets)? want;
            lock (_lock) want = _txWant;
            if (want is not { } w) return;
            if (Math.Abs(read - w.Hz) <= TxVerifyTolHz)
            {
                if (DateTime.UtcNow > w.Until) lock (_lock) _txWant = null;
                return;
            }
            if (DateTime.UtcNow > w.Until || w.Resets >= TxMaxResets)
            {
                lock (_lock) _txWant = null;
                SplitStatus = $"TX frequency: TRX reports {FormatKHz(read)} instead of {FormatKHz(w.Hz)} kHz (auto-split in the TRX menu?)";
                return;
            }
            // The reset count is raised before sending, so a failing SetSplitFrequency still uses
            // up one of the allowed resets.
            lock (_lock) _txWant = (w.Hz, w.Until, w.Resets + 1);
            TxResets++;
            if (conn.SetSplitFrequency(w.Hz))
            {
                long? again = conn.GetSplitFrequency();
                if (again is not null)
                {
                    TxFrequencyHz = again;
                    if (Math.Abs(again.Value - w.Hz) <= TxVerifyTolHz) SplitStatus = "";
                }
            }
        }

        private void Set(bool connected, long? hz, string status)
        {
            // Changed fires only when at least one of the three values differs, so repeated
            // identical polls stay quiet.
            bool changed = connected != Connected || hz != FrequencyHz || status != Status;
            Connected = connected;
            FrequencyHz = hz;
            Status = status;
            if (changed) Changed?.Invoke();
        }

        public static string FormatKHz(double hz) => FreqDisplay.KHz(hz);

        public void Dispose()
        {
            // Stops the loop and wakes it from its wait, then waits at most 1700 ms. If the last
            // round and the restore take longer, Dispose returns while the background thread is
            // still running.
            _stop = true;
            _wake.Set();
            _thread.Join(1700);
        }
    }
}
