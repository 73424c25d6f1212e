/*
 * Turns each processing report into load and backlog measures, then decides whether the decoder
 * level and the display level rise, fall or stay. ReportCore advances the signal clock and a short
 * backlog history. It measures load from process or decoder-thread CPU time, or else from the
 * reported processing time. It then takes the first matching branch: fixed level, manual mode,
 * disabled, transmit handling, the newer rule sets, or the legacy rules kept here. ReportTx and
 * ReportBacklog only store state for the next Report, which always ends in Record so that a marked
 * change becomes a pending event.
 */
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Decoding;

public sealed partial class LoadGovernor
{
    /// <summary>Start-grace: after a mode/band/channel-number change (v0.9.8) neither escalation (except backlog > 3 s)
    /// nor recovery — the loading ML is not judged.</summary>
    public bool InGrace => RulesV0984 && _sig < (double.IsNaN(_graceUntil) ? StartGraceSec : _graceUntil);

    /// <summary>v0.9.8.2 "backlog growing": backlog has grown ≥ BacklogGrowthSec
    /// within BacklogGrowthWindowSec (younger than half of the window → no verdict).</summary>
    public bool BacklogGrowing
    {
        get
        {
            if (_blHist.Count == 0) return false;
            var (s, v) = _blHist.Peek();
            // The oldest entry must be at least half a window old, so a history just cleared gives
            // no verdict; with a 1.0 s window, an entry 0.3 s old returns false.
            if (_sig - s < 0.5 * BacklogGrowthWindowSec) return false;
            // Example: backlog 0.45 s now and 0.30 s at the oldest entry gives a growth of 0.15,
            // which is at least 0.10, so the result is true.
            return _backlogSec - v >= BacklogGrowthSec;
        }
    }

    /// <summary>Transmit state: throttling caused during TX is undone when TX ends.</summary>
    public void ReportTx(bool active)
    {
        // With TX rules off, the flag is held false, so no TX phase, restore or calm reset can
        // apply.
        if (!TxRules) { _tx = false; return; }
        // After a run was ended as stale, active reports are ignored until one inactive report
        // clears the flag; only then can a new phase start.
        if (_txStale)
        {
            if (!active) _txStale = false;
            return;
        }
        // The snapshot is taken only if none is pending, so an earlier unrestored snapshot wins.
        if (active && !_tx)
        {
            if (_lvlBeforeTx < 0) _lvlBeforeTx = Level;
            if (_dispBeforeTx < 0) _dispBeforeTx = DisplayLevel;
            _txRunSec = 0;
        }
        // Record is called here because ReportTx runs outside Report, whose finally would
        // otherwise store the marked change.
        if (!active && _tx)
        {
            EndTxPhase(ThrottleReason.TxEnd);
            Record();
        }
        _tx = active;
    }

    private void EndTxPhase(ThrottleReason why = ThrottleReason.TxEnd)
    {
        // Only levels above the snapshot are restored; lower levels stay. Example: Level 1 before
        // TX and 3 now goes back to 1, and the display is compared on its own.
        if (_lvlBeforeTx >= 0 && (Level > _lvlBeforeTx || DisplayLevel > _dispBeforeTx))
        {
            Mark(why);
            if (Level > _lvlBeforeTx) { Level = _lvlBeforeTx; _levelChanges++; }
            if (DisplayLevel > _dispBeforeTx) { DisplayLevel = _dispBeforeTx; DisplayLevelChanges++; }
            TxRestores++;
        }
        // Clearing these counters keeps time gathered during TX from firing a step just after it;
        // _sinceTx = 0 starts the TxGraceSec and TxRelatedSec spans.
        _overSec = 0; _underSec = 0; _probeSec = 0;
        _dispOverSec = 0; _dispUnderSec = 0;
        _txCalmSec = 0;
        _lvlBeforeTx = -1;
        _dispBeforeTx = -1;
        _sinceTx = 0;
    }

    /// <summary>
    /// Only stored; the next Report judges it and adds it to the histories.
    /// </summary>
    public void ReportBacklog(double sec) => _backlogSec = sec;

    /// <summary>One processing report: processing time, signal time covered and optionally
    /// the decoder threads' CPU time.</summary>
    public void Report(double procSec, double signalSec, double decoderCpuSec = double.NaN)
    {
        // Reports without signal time are dropped whole, which keeps the divisions by signalSec
        // below from dividing by zero.
        if (signalSec <= 0) return;
        // The finally block runs Record on every return and exception, and it stores an event only
        // if a level really changed.
        try { ReportCore(procSec, signalSec, decoderCpuSec); }
        finally { Record(); }
    }

    private void ReportCore(double procSec, double signalSec, double decoderCpuSec)
    {
        _diagBacklogNow = _backlogSec;
        _sig += signalSec;
        // The history is cut to BacklogGrowthWindowSec but always keeps one entry for
        // BacklogGrowing to compare against.
        _blHist.Enqueue((_sig, _backlogSec));
        while (_blHist.Count > 1 && _sig - _blHist.Peek().sig > BacklogGrowthWindowSec) _blHist.Dequeue();
        if (_backlogSec > _diagBacklogPeak) _diagBacklogPeak = _backlogSec;

        if (UseProcessCpu)
        {
            _accSig += signalSec;
            // One report without decoder CPU makes the whole interval fall back to process CPU.
            if (double.IsNaN(decoderCpuSec)) _decMissing = true;
            else _accDec += decoderCpuSec;
            double now = NowSource?.Invoke() ?? Now;
            // The first call only seeds the baselines; load is first computed one interval later.
            if (_cpu0 < 0)
            {
                _cpu0 = ProcessCpuSec();
                _t0 = now;
                _accSig = 0; _accDec = 0; _decMissing = false;
                _gc0 = GcPauseSec();
            }
            else if (now - _t0 >= 0.25 && _accSig > 0)
            {
                // Reached once at least 0.25 s of wall time and some signal time have gathered;
                // shorter spans keep accumulating.
                double cpuNow = ProcessCpuSec();
                bool decCpu = UseThreadCpu && !_decMissing;
                DecoderCpuMeasured = decCpu;
                if (RulesV0992)
                {
                    double wall = now - _t0;
                    // Load is divided by the larger of signal and wall time. Example: 1.8 s CPU
                    // over 1.0 s signal and 1.2 s wall on 3 cores gives 1.8 / (1.2 × 3) = 0.5.
                    double span = Math.Max(_accSig, wall);
                    double gcNow = GcPauseSec();
                    // Clamping keeps the pause share between zero and the interval's wall time.
                    double gc = Math.Clamp(gcNow - _gc0, 0, wall);
                    _gc0 = gcNow;
                    double cpu = decCpu ? _accDec : cpuNow - _cpu0;
                    double procLoad = (cpuNow - _cpu0) / (span * Cores);
                    // The smoothing step is span/2, capped at 1: a 0.5 s span moves the value a
                    // quarter of the way to the new load.
                    _pload += Math.Min(1, span / 2) * (procLoad - _pload);
                    _rawInst = cpu / (span * Cores);
                    // GC pause time is removed from the load; _rawInst keeps it for the logs. The
                    // ring sample is capped at 1, while Smooth gets the uncapped value.
                    double inst = Math.Max(0, cpu - gc) / (span * Cores);
                    GcPauseTotalSec += gc;
                    WallTotalSec += wall;
                    PushSample(Math.Min(1, inst), span, gc, wall);
                    Smooth(inst, _accSig);
                    UpdateSieve(_accSig);
                }
                else
                {
                    double procLoad = (cpuNow - _cpu0) / (_accSig * Cores);
                    _pload += Math.Min(1, _accSig / 2) * (procLoad - _pload);
                    Smooth(decCpu ? _accDec / (_accSig * Cores) : procLoad, _accSig);
                    _gc0 = GcPauseSec();
                }
                // Baselines move to the end of each measured interval.
                _cpu0 = cpuNow;
                _t0 = now;
                _accSig = 0; _accDec = 0; _decMissing = false;
            }
        }
        else
        {
            // Load is work per signal time: 0.3 s of work for 1 s of signal gives 0.3.
            Smooth(procSec / signalSec, signalSec);
            if (RulesV0992)
            {
                PushSample(Math.Min(1, procSec / signalSec), signalSec, 0, signalSec);
                UpdateSieve(signalSec);
            }
        }

        // A fixed level overrides Enabled, manual mode and TX; the display level is left as it is,
        // and the measures above still update.
        if (FixedLevel >= 0)
        {
            Level = Math.Min(FixedLevel, MaxLevel);
            MaxLevelReached = Math.Max(MaxLevelReached, Level);
            return;
        }
        // Manual mode only applies while the governor is enabled.
        if (Enabled && ManualDecoders)
        {
            ReportManual(signalSec);
            return;
        }
        // Counters from before manual mode are cleared so they cannot fire right after it.
        if (_wasManual)
        {
            _wasManual = false;
            _overSec = 0; _underSec = 0; _probeSec = 0;
            _dispOverSec = 0; _dispUnderSec = 0;
        }
        // Marks only when a level really changes; the fallback ends at once.
        if (!Enabled)
        {
            if (Level != 0 || DisplayLevel != 0) Mark(ThrottleReason.Disabled);
            Level = 0;
            DisplayLevel = 0;
            ClassicFallback = false;
            return;
        }

        if (TxRules)
        {
            if (_tx)
            {
                // A TX run lasting TxStaleSec is ended as if TX had stopped, and ReportTx then
                // ignores it until it reports inactive.
                _txRunSec += signalSec;
                if (_txRunSec >= TxStaleSec)
                {
                    _tx = false; _txStale = true; TxStaleEnds++;
                    EndTxPhase(ThrottleReason.TxStale);
                }
            }
            else if (_sinceTx < double.MaxValue) _sinceTx += signalSec;

            // During or within TxRelatedSec after TX, TxCalmResetSec of quiet drops both levels
            // straight to 0: at Level 3, 20 s after TX, 3 s of quiet gives Level 0.
            bool related = _tx || _sinceTx <= TxRelatedSec;
            bool quiet = _load < LowLoad && _backlogSec < 0.1;
            _txCalmSec = related && quiet ? _txCalmSec + signalSec : 0;
            if (_txCalmSec >= TxCalmResetSec && (Level > 0 || DisplayLevel > 0) && !_tx)
            {
                Mark(ThrottleReason.TxCalm);
                if (Level > 0) _levelChanges++;
                if (DisplayLevel > 0) DisplayLevelChanges++;
                Level = 0;
                DisplayLevel = 0;
                TxCalmResets++;
                _txCalmSec = 0;
                _overSec = 0; _underSec = 0; _probeSec = 0;
                UpdateFallback(signalSec);
                return;
            }
            // During TX and TxGraceSec after it, nothing steps; over-time is cleared so TX load
            // does not build up.
            if (TxPhase)
            {
                _overSec = 0;
                _dispOverSec = 0;
                UpdateFallback(signalSec);
                return;
            }
        }

        if (RulesV0992)
        {
            if (RulesV0a10) DecideV0a10(signalSec);
            else DecideV0992(signalSec);
            return;
        }

        // Legacy rules.
        _backlogHold = _backlogSec > 0.5 ? _backlogHold + signalSec : 0;
        // Legacy: overload means load above HighLoad, or a backlog over 0.5 s while busy or held
        // for BacklogHoldSec.
        bool busy = _load > LowLoad;
        bool over = _load > HighLoad || (_backlogSec > 0.5 && (busy || _backlogHold >= BacklogHoldSec));
        bool calm = _load < LowLoad && _backlogSec < 0.1;
        _overSec = over ? _overSec + signalSec : 0;
        _underSec = calm ? _underSec + signalSec : 0;
        _probeSec = _load < ProbeLoad && _backlogSec < 0.1 ? _probeSec + signalSec : 0;
        // Example: load 0.55 (busy with LowLoad 0.5) and backlog 2.5 s is over the 2 s limit, so
        // it escalates.
        bool escalate = Level < MaxLevel && (_overSec >= 1 || _backlogSec > (busy ? 2 : 6));
        bool allowed = true;
        if (RulesV0984)
        {
            // In grace only a growing backlog above GraceEmergencyBacklogSec passes. Only allowed
            // = false blocks the display's process-load step; missing growth blocks just the
            // decoder.
            if (InGrace && (!escalate || !(_backlogSec > GraceEmergencyBacklogSec) || !BacklogGrowing))
            { if (escalate) EscBlockedGrace++; allowed = false; }
            else if (_sig - _lastEscSig < EscalateSpacingSec)
            { if (escalate) EscBlockedSpacing++; allowed = false; }
            else if (escalate && !BacklogGrowing)
            { EscBlockedNoGrowth++; escalate = false; }
            if (!allowed) escalate = false;
        }

        if (DisplayFirst)
        {
            _dispOverSec = _pload > DisplayHigh ? _dispOverSec + signalSec : 0;
            _dispUnderSec = _pload < DisplayLow ? _dispUnderSec + signalSec : 0;
            // With DisplayFirst a decoder escalation raises the display first and returns, so
            // Level rises only after the display is at MaxDisplayLevel.
            if (DisplayLevel < MaxDisplayLevel && (escalate || (_dispOverSec >= 1 && allowed)))
            {
                _lastEscSig = _sig;
                Mark(escalate ? EscReason(busy) : ThrottleReason.DisplayProcLoad);
                DisplayLevel++; DisplayLevelChanges++; _dispOverSec = 0; _dispUnderSec = 0;
                if (escalate) { _overSec = 0; _underSec = 0; _probeSec = 0; }
                MaxDisplayLevelReached = Math.Max(MaxDisplayLevelReached, DisplayLevel);
                UpdateFallback(signalSec);
                return;
            }
            // The display recovers only at decoder Level 0 after DownSec of both process and
            // decoder calm.
            if (!escalate && !InGrace && Level == 0 && DisplayLevel > 0 && _dispUnderSec >= DownSec && _underSec >= DownSec)
            {
                Mark(ThrottleReason.DisplayCalm);
                DisplayLevel--; DisplayLevelChanges++; _dispUnderSec = 0;
            }
        }

        if (escalate)
        {
            Mark(EscReason(busy));
            _lastEscSig = _sig;
            Level++; _levelChanges++;
            _overSec = 0; _underSec = 0; _probeSec = 0;
            MaxLevelReached = Math.Max(MaxLevelReached, Level);
        }
        else if (!InGrace && Level > 0 && (_underSec >= DownSec || _probeSec >= ProbeSec))
        {
            // Calm wins over Probe when both counters have reached their limits.
            Mark(_underSec >= DownSec ? ThrottleReason.Calm : ThrottleReason.Probe);
            Level--; _levelChanges++;
            _underSec = 0; _probeSec = 0;
        }
        UpdateFallback(signalSec);
    }

    /// <summary>Legacy rules: reason of a decoder escalation.</summary>
    private ThrottleReason EscReason(bool busy)
    {
        // The reason is tested in the same order as the escalation conditions.
        if (_backlogSec > (busy ? 2 : 6)) return busy ? ThrottleReason.Backlog2s : ThrottleReason.Backlog6s;
        if (_load > HighLoad) return ThrottleReason.LoadHigh;
        return busy ? ThrottleReason.BacklogBusy : ThrottleReason.BacklogHeld;
    }

    /// <summary>Total GC pause time since process start.</summary>
    private double GcPauseSec()
    {
        // A GC pause source set from outside replaces the runtime call; if the runtime call fails,
        // this returns 0.
        if (GcPauseSource != null) return GcPauseSource();
        try { return GC.GetTotalPauseDuration().TotalSeconds; }
        catch (Exception ex) { ZbLog.Ignored($"{nameof(LoadGovernor)}.GcPause", ex); return 0; }
    }
}
