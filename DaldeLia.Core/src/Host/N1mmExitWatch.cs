namespace DaldeLia.Core.Host;

/// <summary>
/// N1MM+ exit watch (pure, wired in tests). Called on the poll cadence: <paramref name="visible"/> =
/// whether the N1MM+ window is visible right now, <paramref name="ended"/> = whether the mode
/// ended (<see cref="N1mmWatch"/>: N1MM+ is gone). The pattern:
///
/// <list type="bullet">
///   <item>The window goes from visible to invisible → <see cref="Step.ShowWait"/>.</item>
///   <item>N1MM+ becomes visible again during the wait, or the wait window expires → <see cref="Step.Cancel"/>.</item>
///   <item>N1MM+ ended after the window was seen or during the wait → <see cref="Step.Restore"/>.</item>
/// </list>
/// </summary>
public sealed class N1mmExitWatch
{
    /// <summary>The wait window.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>Expected poll spacing (where wired: the existing 0.15 s cadence).</summary>
    public const int TickMs = 150;

    /// <summary>
    /// This is meaningful only while Waiting; it is set when the wait starts and read by the
    /// timeout check.
    /// </summary>
    private DateTime _since;

    /// <summary>true while waiting after the window was closed.</summary>
    public bool Waiting { get; private set; }

    /// <summary>Was the window seen visible since the mode-on (a hidden window alone never starts a wait).</summary>
    public bool SeenVisible { get; private set; }

    /// <summary>One poll tick — result = what the host does:</summary>
    /// <remarks>
    /// Mode off → nothing, state cleared. Mode ended → <see cref="Step.Restore"/> when the
    /// window had been seen or a wait was running. Window visible again during the wait →
    /// <see cref="Step.Cancel"/>. Window invisible after visible → <see cref="Step.ShowWait"/>;
    /// the wait expiring → <see cref="Step.Cancel"/>.
    /// </remarks>
    public Step Tick(bool modeOn, bool? visible, bool ended, DateTime now)
    {
        if (!modeOn) { Reset(); return Step.None; }
        // The end is checked before visibility, so an end wins over a visible window in the same
        // tick.
        if (ended)
        {
            // An end with the window never seen and no wait running is ignored (None), but the
            // state is still cleared.
            var restore = SeenVisible || Waiting;   // end that matters for a started wait
            Reset();
            return restore ? Step.Restore : Step.None;
        }
        // A null visibility (unknown) neither starts nor cancels a wait, but an expired wait is
        // still cancelled below.
        if (visible == true)
        {
            SeenVisible = true;
            if (Waiting) { Waiting = false; return Step.Cancel; }   // visible again: leave the overlay
            return Step.None;
        }
        if (visible == false && SeenVisible && !Waiting) { Waiting = true; _since = now; return Step.ShowWait; }   // window really gone
        // Expiry is only noticed on a tick, so with 150 ms polls a wait started at t cancels
        // between t+20 s and about t+20.15 s. SeenVisible is cleared so a window that stays hidden
        // cannot restart the wait.
        if (Waiting && now - _since >= Timeout) { Waiting = false; SeenVisible = false; return Step.Cancel; }       // nothing happened: normal again
        return Step.None;
    }

    /// <summary>Mode off / ended elsewhere (close handler) → drop the wait state.</summary>
    public void Reset() => (Waiting, SeenVisible) = (false, false);

    /// <summary>Tick result.</summary>
    public enum Step
    {
        /// <summary>Nothing to do.</summary>
        None,

        /// <summary>Window closed: show the exit wait overlay, count.</summary>
        ShowWait,

        /// <summary>N1MM+ ended: the host runs the mode switch-off path.</summary>
        Restore,

        /// <summary>Leave the wait overlay (window visible again or the wait expired).</summary>
        Cancel,
    }
}
