using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Decoding;

public sealed partial class LoadGovernor
{
    /// <summary>Restarts the start grace from the current signal time.</summary>
    public void RestartGrace()
    {
        // The grace window runs from the current signal time. Clearing the growth history means
        // BacklogGrowing gives no verdict until half a window of new history exists.
        _graceUntil = _sig + StartGraceSec;
        _blHist.Clear();
    }

    /// <summary>Copies the governor state of a just-stopped process load to the new
    /// instance without restarting the emergency life cycle.</summary>
    public void InheritFrom(LoadGovernor old)
    {
        // Only levels, settings, maxima and startup state carry over. Counters, windows, holds, TX
        // and fallback state start fresh in the new instance.
        Level = old.Level;
        DisplayLevel = old.DisplayLevel;
        FixedLevel = old.FixedLevel;
        Enabled = old.Enabled;
        DisplayFirst = old.DisplayFirst;
        MaxLevelReached = Math.Max(MaxLevelReached, old.MaxLevelReached);
        MaxDisplayLevelReached = Math.Max(MaxDisplayLevelReached, old.MaxDisplayLevelReached);
        // An operational trip (overload/backlog), not a mode start: carry the
        // startup state over like the rest of the state.
        _startup = old._startup;
        _startupExemptDec = old._startupExemptDec;
        _startupExemptDisp = old._startupExemptDisp;
        StartupEndSec = old.StartupEndSec;
    }

    /// <summary>Sets decoder and display level directly (clamped to their ranges).</summary>
    public void PresetLevels(int level, int display)
    {
        // Out-of-range requests are clamped, not rejected. Presetting levels raises the recorded
        // maxima but does not count as a level change.
        Level = Math.Clamp(level, 0, MaxLevel);
        DisplayLevel = Math.Clamp(display, 0, MaxDisplayLevel);
        MaxLevelReached = Math.Max(MaxLevelReached, Level);
        MaxDisplayLevelReached = Math.Max(MaxDisplayLevelReached, DisplayLevel);
    }
}
