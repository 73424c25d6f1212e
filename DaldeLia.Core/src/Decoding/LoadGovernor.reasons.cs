using System.Globalization;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Decoding;

public sealed partial class LoadGovernor
{
    /// <summary>Number of pendulum holds: escalation within PendulumWindowSec after the preceding step down on the same path.</summary>
    public long Pendulums { get; private set; }

    /// <summary>Why the last escalation/spreading fired (v0.9.9.2): threat from the last pass,
    /// latency from the backlog history, calm/probe from load/backlog-calm state.</summary>
    public ThrottleReason LastReason { get; private set; } = ThrottleReason.None;

    // v0.9.9.2 startup×hold rule switch (v0.9.9.1 split): only the FIRST start escalation
    // is exempt from its down-hold (split per path). Further escalations after
    // this grace start a new pendulum measurement. Counter = exempted escalations.
    public int StartupExempted { get; private set; }

    private bool _startupExemptDec, _startupExemptDisp;

    /// <summary>
    /// Closed windows and the count since the last change both restart, so calm seen before a
    /// change does not count toward a step down.
    /// </summary>
    private void ClearWindows() { _winCount = 0; _winHead = -1; _winsSinceChange = 0; }

    private void DecideV0992(double signalSec)
    {
        var (l, span, gcSec, _) = Recent(LoadAvgSec);
        // The backlog is reduced by the GC pause of the load window. A backlog of 1.2 s with 0.3 s
        // of GC gives 0.9 s.
        double adjBacklog = Math.Max(0, _backlogSec - gcSec);
        BacklogNoGc = adjBacklog;
        if (InGrace)
        {
            _bAdjHist.Clear();
            _backlogHold = 0;   // grace bridges even the long hold (v0.9.9.1 behavior)
        }
        _bAdjHist.Enqueue((_sig, adjBacklog));
        while (_bAdjHist.Count > 1 && _sig - _bAdjHist.Peek().s > BacklogHoldSec) _bAdjHist.Dequeue();
        _backlogHold = adjBacklog > SustainedBacklogSec && !InGrace ? _backlogHold + signalSec : 0;

        // Backlog not shrinking within BacklogHoldSec (v0.9.9.1 definition).
        var (tS, tV) = _bAdjHist.Peek();
        // "Grows" here means not shrinking by more than 0.1 s. With a 5 s hold, the oldest entry
        // must be at least 4 s old and the backlog no more than 0.1 s below it.
        bool grows = _sig - tS >= 0.8 * BacklogHoldSec && adjBacklog >= tV - 0.1;
        // load5>threshold over ≥4 s of already filled window history.
        bool overloadHolds = span >= 0.8 * LoadAvgSec && l > HighLoad;
        bool holdCheck = _backlogHold >= BacklogHoldSec && grows;
        bool emergencyCheck = adjBacklog > EmergencyBacklogSec && BacklogGrowing;

        _winSig += signalSec;
        if (adjBacklog > SustainedBacklogSec) _winBacklogSig += signalSec;

        // A window closes once WindowSec of signal has passed. If no ring sample arrived during
        // the window, the smoothed load stands in.
        if (_winSig >= WindowSec)
        {
            double winLoad = _winLoadW > 0 ? _winLoadSum / _winLoadW : _load;
            // Calm requires a low load and a sustained backlog for less than CalmBacklogFraction
            // of the window: under 2 s of a 10 s window.
            bool calm = winLoad < LowLoad && _winBacklogSig < CalmBacklogFraction * _winSig;
            _winHead = (_winHead + 1) % 8;
            _winCalm[_winHead] = calm;
            _winCount++;
            _winsSinceChange++;
            LastWindowLoad = winLoad;
            LastWindowCalm = calm;
            _winSig = 0; _winLoadSum = 0; _winLoadW = 0; _winBacklogSig = 0;
        }

        // Pendulum memory: long after the last pendulum the doubled hold
        // resets (10 min).
        if (_sig - _lastPendulumSig > _downHoldSec + PendulumResetSec) _downHoldSec = 0;

        // Priority decides the logged reason: load first, then sustained backlog, then emergency.
        var backlogCheck = overloadHolds ? ThrottleReason.Load5High
            : holdCheck ? ThrottleReason.BacklogSustained
            : emergencyCheck ? ThrottleReason.Backlog6s
            : ThrottleReason.None;
        bool escalate = Level < MaxLevel && backlogCheck != ThrottleReason.None;

        // Start grace relaxed for emergency (v0.9.8).
        bool graceOk = true;
        // Grace lets only the emergency check through, and only with a raw backlog above
        // GraceEmergencyBacklogSec. Outside grace, escalations are at least UpSpacingSec apart.
        if (InGrace && (!emergencyCheck || !(_backlogSec > GraceEmergencyBacklogSec))) { if (escalate) EscBlockedGrace++; graceOk = false; }
        else if (_sig - _lastEscSig < UpSpacingSec) { if (escalate) EscBlockedSpacing++; graceOk = false; }
        if (!graceOk) escalate = false;

        // A step down needs enough calm windows, the newest one calm, a window closed since the
        // last change, and an expired pendulum hold.
        bool down = _winCount >= CalmWindows && CalmWindowCount >= CalmWindows && LastWindowCalm
                    && _winsSinceChange >= 1 && _sig >= _downBlockedUntil;

        if (DisplayFirst)
        {
            _dispOverSec = _pload > DisplayHigh ? _dispOverSec + signalSec : 0;
            _dispUnderSec = _pload < DisplayLow ? _dispUnderSec + signalSec : 0;
        }

        if (escalate)
        {
            // A decoder escalation also raises the display, but records only the decoder's
            // escalation time, so the display's own spacing is measured from its last escalation.
            Escalated(backlogCheck, decoder: true);
            Level++; _levelChanges++; MaxLevelReached = Math.Max(MaxLevelReached, Level);
            if (DisplayFirst && DisplayLevel < MaxDisplayLevel)
            {
                DisplayLevel++; DisplayLevelChanges++; _dispOverSec = 0; _dispUnderSec = 0; _lastDispEscSig = _sig;
                MaxDisplayLevelReached = Math.Max(MaxDisplayLevelReached, DisplayLevel);
            }
        }
        else if (DisplayFirst && DisplayLevel < MaxDisplayLevel && _dispOverSec >= LoadAvgSec
                 && !InGrace && _sig - _lastDispEscSig >= UpSpacingSec)
        {
            // v0.9.8 control branch, now under the v1.0 rule switch.
            Escalated(ThrottleReason.DisplayProcLoad, decoder: false);
            DisplayLevel++; DisplayLevelChanges++; _dispOverSec = 0; _dispUnderSec = 0; _lastDispEscSig = _sig;
            MaxDisplayLevelReached = Math.Max(MaxDisplayLevelReached, DisplayLevel);
        }
        else if (down)
        {
            // A display-only step down also requires DisplayFirst and DisplayLow held for DownSec.
            // It uses the same calm-window condition as the decoder.
            if (Level > 0 || (DisplayFirst && DisplayLevel > 0 && _dispUnderSec >= DownSec))
            {
                bool decSide = Level > 0;
                var reason = decSide ? ThrottleReason.WindowsCalm : ThrottleReason.DisplayCalm;
                Mark(reason);
                LastReason = reason; LastChangeSignalSec = _sig; _winsSinceChange = 0;
                if (decSide)
                {
                    Level--; _levelChanges++;
                    _lastDownSig = _sig;
                }
                // The first time the decoder reaches 0 ends startup. It grants each path one
                // exemption from the pendulum hold.
                if (decSide && Level == 0 && _startup) { _startup = false; _startupExemptDec = true; _startupExemptDisp = true; StartupEndSec = _sig; }
                // The display steps down together with the decoder only while the process load is
                // below DisplayLow.
                if (DisplayFirst && DisplayLevel > 0 && _pload < DisplayLow)
                {
                    DisplayLevel--; DisplayLevelChanges++; _dispUnderSec = 0; _lastDispDownSig = _sig;
                }
            }
        }

        UpdateFallback(signalSec);
    }

    // --- UX-11/#30 rule switch v1.0 ---
    /// <summary>v1.0 backlog-driven rules: no escalation on load alone; Level0 stays until
    /// a symptom holds — an emergency backlog above EmergencyBacklogSec while growing,
    /// backlog growth of GrowMinSec over GrowHoldSec, or latency above LatencyBacklogSec
    /// over LatencyHoldSec. One step down after the backlog stayed below GoneBacklogSec
    /// for GoneSec. Display first; the display path has its own hysteresis.</summary>
    public long EscGrowing { get; private set; }
    public long EscLatency { get; private set; }
    public long EscEmergency { get; private set; }

    private void DecideV0a10(double signalSec)
    {
        var (_, _, gcSec, _) = Recent(LoadAvgSec);
        double adjBacklog = Math.Max(0, _backlogSec - gcSec);
        BacklogNoGc = adjBacklog;
        if (InGrace)
        {
            _bAdjHist.Clear();
            _backlogHold = 0; _latHold = 0;   // grace blocks escalations
        }
        _bAdjHist.Enqueue((_sig, adjBacklog));
        // History is kept as long as the longest of the three holds, so every check finds a
        // reference.
        double kern = Math.Max(GrowHoldSec, Math.Max(BacklogHoldSec, LatencyHoldSec));
        while (_bAdjHist.Count > 1 && _sig - _bAdjHist.Peek().s > kern) _bAdjHist.Dequeue();
        _backlogHold = adjBacklog > SustainedBacklogSec && !InGrace ? _backlogHold + signalSec : 0;
        _latHold = adjBacklog > LatencyBacklogSec && !InGrace ? _latHold + signalSec : 0;
        _goneSec = adjBacklog < GoneBacklogSec ? _goneSec + signalSec : 0;

        // Growth: backlog rose by GrowMinSec within GrowHoldSec, with at least
        // 0.8 × GrowHoldSec of history. Latency: backlog above LatencyBacklogSec
        // for LatencyHoldSec and not shrinking.
        double vGrow = double.NaN, vLat = double.NaN;
        // The queue runs oldest first, so each reference is the oldest entry within its hold. The
        // loop stops at the growth reference, so the latency reference is only found while
        // LatencyHoldSec ≥ GrowHoldSec, as with the defaults of 10 s and 5 s.
        foreach (var (s, v) in _bAdjHist)
        {
            if (double.IsNaN(vLat) && _sig - s <= LatencyHoldSec + 1e-9) vLat = v;
            if (double.IsNaN(vGrow) && _sig - s <= GrowHoldSec + 1e-9) { vGrow = v; break; }
        }
        double histAge = _bAdjHist.Count > 0 ? _sig - _bAdjHist.Peek().s : 0;
        // Read by UpdateSieve. With no growth reference it is false.
        _blNotShrinking = !double.IsNaN(vGrow) && histAge >= 0.8 * GrowHoldSec && adjBacklog >= vGrow - 0.1;
        // With GrowMinSec 0.5 and GrowHoldSec 5, a backlog of 1.0 s five seconds ago and 1.6 s
        // now, held above SustainedBacklogSec throughout, escalates.
        bool growthCheck = _backlogHold >= GrowHoldSec && histAge >= 0.8 * GrowHoldSec
            && !double.IsNaN(vGrow) && adjBacklog - vGrow >= GrowMinSec;
        bool latencyCheck = _latHold >= LatencyHoldSec && histAge >= 0.8 * LatencyHoldSec
            && !double.IsNaN(vLat) && adjBacklog >= vLat - 0.1;
        bool emergencyCheck = adjBacklog > EmergencyBacklogSec && BacklogGrowing;

        // The emergency check outranks growth, and growth outranks latency. The chosen reason also
        // selects the counter to increment.
        var reason = emergencyCheck ? ThrottleReason.Backlog6s
            : growthCheck ? ThrottleReason.BacklogGrowing
            : latencyCheck ? ThrottleReason.BacklogLatency : ThrottleReason.None;
        bool escalate = Level < MaxLevel && reason != ThrottleReason.None;
        bool graceOk = true;
        if (InGrace && (!emergencyCheck || !(_backlogSec > GraceEmergencyBacklogSec)))
        { if (escalate) EscBlockedGrace++; graceOk = false; }
        else if (_sig - _lastEscSig < UpSpacingSec)
        { if (escalate) EscBlockedSpacing++; graceOk = false; }
        if (!graceOk) escalate = false;

        if (DisplayFirst)
        {
            _dispOverSec = _pload > DisplayHighV0a10 ? _dispOverSec + signalSec : 0;
            _dispUnderSec = _pload < DisplayLowV0a10 ? _dispUnderSec + signalSec : 0;
        }

        if (escalate)
        {
            Mark(reason); LastReason = reason; LastChangeSignalSec = _sig;
            _lastEscSig = _sig;
            // Holds and history restart after each step, so a further escalation needs the
            // condition sustained anew. With the default holds, that takes at least 5 s beyond the
            // spacing.
            _overSec = 0; _underSec = 0; _probeSec = 0; _goneSec = 0; _backlogHold = 0; _latHold = 0;
            _bAdjHist.Clear();    // holds/emergency restart after the step — only sustained conditions escalate
            if (reason == ThrottleReason.Backlog6s) EscEmergency++;
            else if (reason == ThrottleReason.BacklogGrowing) EscGrowing++;
            else EscLatency++;
            Level++; _levelChanges++; MaxLevelReached = Math.Max(MaxLevelReached, Level);
            if (DisplayFirst && DisplayLevel < MaxDisplayLevel)
            {
                DisplayLevel++; DisplayLevelChanges++; _dispOverSec = 0; _dispUnderSec = 0; _lastDispEscSig = _sig;
                MaxDisplayLevelReached = Math.Max(MaxDisplayLevelReached, DisplayLevel);
            }
        }
        else if (DisplayFirst && DisplayLevel < MaxDisplayLevel && _dispOverSec >= LoadAvgSec
                 && !InGrace && _sig - _lastDispEscSig >= UpSpacingSec)
        {
            Mark(ThrottleReason.DisplayProcLoad);
            LastReason = ThrottleReason.DisplayProcLoad; LastChangeSignalSec = _sig;
            // Display escalation keeps its own hysteresis memory.
            DisplayLevel++; DisplayLevelChanges++; _dispOverSec = 0; _dispUnderSec = 0; _lastDispEscSig = _sig;
            MaxDisplayLevelReached = Math.Max(MaxDisplayLevelReached, DisplayLevel);
        }
        // Step down after the backlog stayed below GoneBacklogSec for GoneSec;
        // no further hold.
        else if (_goneSec >= GoneSec)
        {
            // A display-only step down needs DisplayFirst and DisplayLowV0a10 held for GoneSec.
            // The decoder step takes priority when both are raised.
            if (Level > 0 || (DisplayFirst && DisplayLevel > 0 && _dispUnderSec >= GoneSec))
            {
                bool dec = Level > 0;
                var rDown = dec ? ThrottleReason.BacklogGone : ThrottleReason.DisplayCalm;
                Mark(rDown);
                LastReason = rDown; LastChangeSignalSec = _sig;
                // Each step down needs a fresh GoneSec of gone backlog. With 5 s, Level 4 takes at
                // least 20 s to reach 0.
                _goneSec = 0;   // next step needs a fresh 5 s (v0.11.1)
                if (dec) { Level--; _levelChanges++; _lastDownSig = _sig; }
                if (DisplayFirst && DisplayLevel > 0 && _pload < DisplayLowV0a10)
                {
                    // Display orthogonal: never decoder-linked, no hold.
                    DisplayLevel--; DisplayLevelChanges++; _dispUnderSec = 0; _lastDispDownSig = _sig;
                }
            }
        }

        UpdateFallback(signalSec);
    }

    private void Escalated(ThrottleReason why, bool decoder)
    {
        Mark(why);
        LastReason = why;
        LastChangeSignalSec = _sig;
        if (decoder) _lastEscSig = _sig;
        _overSec = 0; _underSec = 0; _probeSec = 0;
        // Each path measures the pendulum against its own last step down. An escalation within
        // PendulumWindowSec of that step counts.
        double path = decoder ? _lastDownSig : _lastDispDownSig;
        bool exempt = decoder ? _startupExemptDec : _startupExemptDisp;
        if (decoder) _startupExemptDec = false; else _startupExemptDisp = false;
        // The first escalation after startup on each path is exempt once. The flag is cleared
        // whether or not the exemption was used.
        if (exempt && _sig - path <= PendulumWindowSec)
        {
            StartupExempted++;
            if (decoder) _lastDownSig = double.NegativeInfinity; else _lastDispDownSig = double.NegativeInfinity;
        }
        else if (_sig - path <= PendulumWindowSec)
        {
            Pendulums++;
            _lastPendulumSig = _sig;
            // The hold grows 60, 120, 240, 480, then is capped at PendulumResetSec (600 s).
            // Resetting the path's down time means the same step down cannot trigger a second
            // pendulum.
            _downHoldSec = _downHoldSec <= 0 ? PendulumFirstHoldSec : Math.Min(PendulumResetSec, 2 * _downHoldSec);
            if (decoder) _lastDownSig = double.NegativeInfinity; else _lastDispDownSig = double.NegativeInfinity;
        }
        // With no pendulum hold, this blocks nothing. Otherwise, step downs wait until the hold
        // has passed.
        _downBlockedUntil = _sig + _downHoldSec;
        ClearWindows();
    }

    /// <summary>Window and down state for band diagnostics (per-minute log, UX-12).</summary>
    public string DownDiag => FormattableString.Invariant(
        $"sperre_bis={_downBlockedUntil:F0} halte={_downHoldSec:F0} sig={_sig:F0} fenster={_winCount} ruhig={CalmWindowCount} letztes_ruhig={LastWindowCalm} pendel={Pendulums} anlauf_frei={StartupExempted}");

    /// <summary>The full set of steering fields of one log minute: decoder level and
    /// display level with their trigger, the load average and raw load, GC share, both
    /// backlog figures, window calm state, pendulums and sieve value.</summary>
    public string MinuteFields(double gcShareMinute) => string.Format(CultureInfo.InvariantCulture,
        "drossel_stufe={0} anz={1} grund={2} last5={3:F2} last_roh={4:F2} gc_anteil={5:F0}% rueck={6:F2}s rueck_ohne_gc={7:F2}s ruhig={8}/{9} pendel={10} sieb={11}",
        Level, DisplayLevel, ReasonKey, Load5, _rawInst, 100 * Math.Clamp(gcShareMinute, 0.0, 1.0), _backlogSec, BacklogNoGc,
        CalmWindowCount, Math.Min(CalmWindowsOf, _winCount), Pendulums,
        double.IsNaN(SieveDb) ? "aus" : SieveDb.ToString("F0", CultureInfo.InvariantCulture) + "dB");

    /// <summary>Steps the pre-decode sieve up under sustained overload and down when calm.</summary>
    private void UpdateSieve(double sec)
    {
        // The sieve is turned off whenever the governor is disabled, manual, switched off, under
        // the legacy rules, or given no signal time.
        if (!Enabled || ManualDecoders || !SieveEnabled || !RulesV0992 || sec <= 0)
        { if (!double.IsNaN(SieveDb)) SieveDb = double.NaN; return; }
        _svHist.Enqueue((_sig, _load, sec));
        _svSum += _load * sec; _svSec += sec;
        // Keeps a running load sum over SieveAvgSec. The oldest entries are subtracted as they
        // leave, with at least one entry kept.
        while (_svHist.Count > 1 && _sig - _svHist.Peek().s >= SieveAvgSec)
        { var old = _svHist.Dequeue(); _svSum -= old.v * old.d; _svSec -= old.d; }
        double avg = _svSec > 0 ? _svSum / _svSec : _load;
        SieveLoadAvg = avg;
        // During grace, the overload count is discarded while the calm count and the current sieve
        // value are kept.
        if (InGrace) { _svOver = 0; return; }

        // Backlog rules: grow while throttled with a sustained, non-shrinking backlog;
        // shrink while the backlog is gone.
        if (RulesV0a10)
        {
            // Under the backlog rules the sieve grows only while the decoder is throttled and the
            // backlog is sustained and not shrinking. Load alone never grows it.
            if (Level > 0 && BacklogNoGc > SustainedBacklogSec && _blNotShrinking)
            { _svOver += sec; _svUnder = 0; }
            else if (BacklogNoGc < GoneBacklogSec) { _svUnder += sec; _svOver = 0; }
            else { _svOver = 0; _svUnder = 0; }
            // Reset after a clean recovery: Level 0 and backlog gone for GoneSec
            // turns the sieve off.
            if (Level == 0 && _svUnder >= GoneSec && !double.IsNaN(SieveDb))
            {
                // A full recovery turns the sieve straight off instead of stepping down one dB at
                // a time.
                SieveDb = double.NaN; _svUnder = 0; _svLastDir = -1; _svLastChange = _sig; SieveChanges++;
                return;
            }
        }
        else if (avg > SieveHigh) { _svOver += sec; _svUnder = 0; }
        else if (avg < SieveLow) { _svUnder += sec; _svOver = 0; }
        else { _svOver = 0; _svUnder = 0; }

        double dB = SieveDb;
        // The first step turns the sieve on at 0 dB, and later steps add SieveUpStepDb up to
        // SieveMaxDb: 0, 2, 4, up to 20 dB.
        if (_svOver >= SieveUpSec && (double.IsNaN(dB) || dB < SieveMaxDb))
        {
            // A step against the last direction has to wait SieveReverseSec after the last change.
            // A step in the same direction does not.
            if (_svLastDir >= 0 || _sig - _svLastChange >= SieveReverseSec)
            {
                SieveDb = double.IsNaN(dB) ? 0 : Math.Min(SieveMaxDb, dB + SieveUpStepDb);
                _svOver = 0; _svLastDir = 1; _svLastChange = _sig; SieveChanges++;
                return;
            }
        }
        // The sieve shrinks only at decoder Level 0. Stepping below 0 dB turns it off: with 1 dB
        // steps, 0 dB becomes off.
        if (!double.IsNaN(dB) && _svUnder >= SieveDownSec && Level == 0 &&
            (_svLastDir <= 0 || _sig - _svLastChange >= SieveReverseSec))
        {
            double next = dB - SieveDownStepDb;
            SieveDb = next < 0 ? double.NaN : next;
            _svUnder = 0; _svLastDir = -1; _svLastChange = _sig; SieveChanges++;
        }
    }
    /// <summary>
    /// With no reason recorded yet, "-" is shown.
    /// </summary>
    public string ReasonKey => LastReason != ThrottleReason.None ? ThrottleDiag.Text(LastReason) : "-";
}
