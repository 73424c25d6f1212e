/*
 * A plain mutable struct holding one snapshot of a throttling decision. It records the reason, the
 * old and new level and display values, and the load, backlog, timing, channel, thread-pool and
 * garbage-collection figures taken at that moment.
 */
namespace DaldeLia.Core.Diagnostics;

public struct ThrottleEvent
{
    public long Ticks;
    public ThrottleReason Reason;
    public byte OldLevel;
    public byte NewLevel;
    public byte OldDisplay;
    public byte NewDisplay;
    public bool Tx;
    public bool Fallback;
    public bool DecCpu;
    public float Load;
    public float Inst;
    public float Load10;
    public float ProcLoad;
    public float BacklogSec;
    public float BacklogHoldSec;
    public float OverSec;
    public float UnderSec;
    public float ProbeSec;
    public float BlockMs;
    public float BlockMax2sMs;
    public float SignalSec;
    public int NewCh2s;
    public int Hist2s;
    public int Channels;
    public int MaxCh;
    public int Gc0;
    public int Gc1;
    public int Gc2;
    public long GcPauseTicks;
    public long TpPending;
    public int TpThreads;
}

/// <summary>
/// Stored as a byte to match the byte fields beside it, so values must stay within 0 to 255. None
/// is 0, the default of an unset event.
/// </summary>
public enum ThrottleReason : byte
{
    None = 0,
    LoadHigh,
    BacklogBusy,
    BacklogHeld,
    Backlog2s,
    Backlog6s,
    DisplayProcLoad,
    Calm,
    Probe,
    DisplayCalm,
    TxEnd,
    TxCalm,
    TxStale,
    Disabled,
    Load5High,
    BacklogSustained,
    WindowsCalm,
    BacklogGrowing,
    BacklogLatency,
    BacklogGone,
}
