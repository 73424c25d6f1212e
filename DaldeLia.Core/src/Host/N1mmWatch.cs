namespace DaldeLia.Core.Host;

/// <summary>
/// N1MM+ mode end detection by process absence. Pure logic without a timer: the host goes
/// through the polls on its own timer; this class decides from them whether the mode should end.
///
/// <para>Per poll, <see cref="Poll"/> takes whether N1MM+ mode is on; the probe (the given
/// function, so the debounce logic is testable without a process) says whether N1MM+ is
/// running → whether the mode should end. Rules:
/// </para>
/// <list type="bullet">
///   <item>Mode off → <see cref="Reset"/>, return <c>false</c>; the NEXT mode-on starts
///         <b>newly armed</b> — a stale state from the old round must never fire the new one.</item>
///   <item>Probe throws (OS/API access denied) → <b>not ended</b>, wait for the next poll.</item>
///   <item>Not running + was running before → <b>miss</b>: ends at
///         <see cref="MissNeeded"/> consecutive misses (debounce against a single
///         scheduling hiccup; default 2), then returns <c>true</c> via one <see cref="Reset"/>
///         — the host compensates exactly one time.</item>
///   <item>Not running + N1MM+ never SEEN running this round → never ends: an N1MM+ that
///         was never seen is not pulled down.</item>
/// </list>
/// </summary>
public sealed class N1mmWatch(Func<bool> running)
{
    /// <summary>OSD line of a watch-compensated end of mode.</summary>
    public const string EndedText = "N1MM+ has ended – N1MM+ mode automatically off: Telnet/UDP as before, main window and “Calls only” as before, transceiver is reconnected, spectrum to N1MM+ off";

    private readonly Func<bool> _running = running;
    private int _miss;

    /// <summary>Consecutive misses before it counts as “ended”.</summary>
    public int MissNeeded { get; set; } = 2;

    /// <summary>Is the mode watched at all; <see cref="Reset"/> clears.</summary>
    public bool Armed { get; private set; }

    /// <summary>Was N1MM+ seen running since the last arm (<see cref="Reset"/> clears).</summary>
    public bool SeenRunning { get; private set; }

    /// <summary>Polls so far (test + diagnostics).</summary>
    public int Polls { get; private set; }

    /// <summary>
    /// One watch poll (call from a timer, UI thread only). <paramref name="modeOn"/>: N1MM+
    /// mode is on. <b>true</b> → N1MM+ was seen running this round and has now been missing
    /// for <see cref="MissNeeded"/> consecutive polls → the host runs the N1MM mode switch-off.
    /// <b>Mode off → start fresh</b>: <see cref="Reset"/>, <c>false</c>. A failing probe gives
    /// no verdict.
    /// </summary>
    public bool Poll(bool modeOn)
    {
        if (!modeOn) { Reset(); return false; }
        // The first mode-on poll after a Reset arms the watch and clears sightings and misses, so
        // nothing from an earlier round carries over.
        if (!Armed) { Armed = true; SeenRunning = false; _miss = 0; }   // new round → start fresh
        bool found;
        // This counts every mode-on poll, including ones whose probe throws, and Reset never
        // clears it.
        Polls = Polls + 1;
        // Exceptions outside the filtered types propagate to the host's timer.
        try { found = _running(); }
        catch (Exception ex) when (ex is System.InvalidOperationException
                                     or System.ComponentModel.Win32Exception
                                     or System.UnauthorizedAccessException
                                     or System.NotSupportedException)
        { return false; }   // probing failed → wait for the next poll, no verdict
        if (found)
        {
            SeenRunning = true;
            // A sighting clears the miss count, so only consecutive misses add up to an end.
            _miss = 0;
            return false;
        }
        if (!SeenRunning) return false;   // N1MM+ was never seen running this arm → never pull
        // With MissNeeded 2, the first miss gives _miss 1 and returns false; the second gives 2
        // and returns true. A value of 1 or less ends on the first miss.
        if (++_miss < MissNeeded) return false;
        // Disarming means the next poll re-arms with SeenRunning false, so N1MM+ must be seen
        // again before another true; each sighting yields at most one end.
        Reset();                          // ends once; the next round starts fresh
        return true;
    }

    /// <summary>Mode switch-off finished / mode off → stop watching.</summary>
    public void Reset() => (Armed, SeenRunning, _miss) = (false, false, 0);
}
