namespace DaldeLia.Core.Host;

/// <summary>
/// What switching N1MM+ mode on (usually the “N1MM+” toggle button) has to do — D090‑1550.
///
/// • Receiving first: the mode counts on the CW set on the main window being decoded onto N1MM+.
/// • If receive is not running: start it (the same step as “Start”), then switch the mode on.
/// • No silent switch-on and no failure that consumes the settings: a FAILED cold start is a
///   distinct result (a dialog naming the remedy), and the mode is NOT switched on.
/// • UI thread only (the seams — <c>startReceive</c>, <c>switchOn</c>); the test is headless.
/// </summary>
public static class N1mmSwitchOn
{
    /// <summary>
    /// Proof step: the cold receive (start method) ran through — D090‑1550.
    /// </summary>
    public const string StepReceive = "Reception started";

    /// <summary>
    /// Proof step: the mode itself switched on.
    /// </summary>
    public const string StepSwitch = "N1MM+ mode on (COM free → Calls only → start N1MM+)";

    /// <summary>
    /// Turn N1MM+ mode on.
    ///
    /// <c>receiving</c> — reads the receive state (UI thread).
    /// <c>startReceive</c> — starts receive like “Start” (awaited; its return value is the
    /// failure text or <c>null</c>; exceptions are caught here).
    /// <c>switchOn</c> — switches the mode to on; runs only when receive is running.
    ///
    /// Outcome: a cold start FAILS (receive could not be brought up or is not running after
    /// the start – e.g. no device selected on the bar) → the mode stays off, the host shows
    /// <see cref="FailText"/>. A successful cold start or receive already running → the mode
    /// is switched on.
    /// </summary>
    public static async System.Threading.Tasks.Task<Result> RunAsync(
        System.Func<bool>         receiving,
        System.Func<System.Threading.Tasks.Task<string?>> startReceive,
        System.Action             switchOn,
        System.Action<string>?    log = null)
    {
        // Steps are recorded only after each stage succeeds, so a failed cold start returns an
        // empty list.
        var steps = new System.Collections.Generic.List<string>();
        var started = false;
        // If receive is already running, the start is skipped and StartedReceive stays false.
        if (!receiving())
        {
            string? failure;
            // ConfigureAwait(true) resumes on the captured context, so the second receiving()
            // check and switchOn run on the UI thread as the seams require.
            try { failure = await startReceive().ConfigureAwait(true); }
            catch (Exception ex) when (ex is System.InvalidOperationException
                                          or System.IO.IOException
                                          or System.UnauthorizedAccessException
                                          or System.ArgumentException
                                          or System.NotSupportedException
                                          or System.TimeoutException)
            { failure = ex.Message; }
            // A start that reports no failure text but leaves receive off still counts as a failed
            // cold start.
            if (failure is null && !receiving())
                failure = "Receive is not running after start.";
            if (failure is not null)
            {
                // Start failed → no switch-on and no consumption of the settings. The host
                // shows the message.
                log?.Invoke("N1MM+ mode not turned on – receive could not be started: " + failure.Replace("\n", " "));
                // The result is On false, with no steps and StartedReceive false; switchOn is
                // never called on this path.
                return new Result(false, FailText(failure), steps, false);
            }
            steps.Add(StepReceive);
            started = true;
            log?.Invoke("N1MM+: receive was off – started first (like “Start”)");
        }
        // This is reached only when receive was already running or the cold start was confirmed by
        // receiving().
        switchOn();
        steps.Add(StepSwitch);
        return new Result(true, null, steps, started);
    }

    /// <summary>
    /// The message of a cold start that failed: N1MM+ mode is NOT on. <paramref name="reason"/>
    /// is the start’s own message.
    /// </summary>
    public static string FailText(string reason) =>
        "N1MM+ mode was NOT turned on: receive could not be started.\n\n" +
        reason.Trim() +
        "\n\nRemedy: check source and device on the bar (e.g. SDR connected, " +
        "capture device selected), start receive with “Start” and then click N1MM+ " +
        "again. The main window stays open, the COM port unchanged.";

    /// <summary>
    /// Outcome of one attempt. <see cref="StartedReceive"/> is part of the proof: receive
    /// was off and had to be started first. <see cref="Error"/> set → N1MM+ mode is NOT on.
    /// </summary>
    public sealed record Result(bool On, string? Error, System.Collections.Generic.IReadOnlyList<string> Steps, bool StartedReceive);
}
