namespace DaldeLia.Core.Host;

/// <summary>
/// Mode switch-off as <b>one task after another</b> on the UI thread. Each step is a
/// <see cref="System.Func{Task}"/> (the caller wraps its contract; <c>null</c> task = step
/// already done). Next step only after the previous one finished — via <c>post</c> (the UI
/// synchronization context in the Wire-up), so that nothing runs recursively on the calling
/// thread. Pure and deterministic: the tests drive the steps themselves.
/// </summary>
public sealed class N1mmRestoreSteps
{
    private readonly Action<System.Action> _post;
    private Action? _done;
    private Action<string>? _log;

    /// <summary>true while steps are pending or running.</summary>
    public bool Busy { get; private set; }

    /// <summary>Start of the current round (watchdog when a step leaves its task pending).</summary>
    public DateTime Started { get; private set; }

    /// <summary>Finished steps of the current round (or the last) — order and proof of the tests.</summary>
    public List<string> Done { get; } = [];
    private readonly Queue<(string name, Func<Task?> step)> _q = new();

    /// <summary><paramref name="post"/>: deliver a callback to the UI thread. Tests: run inline.</summary>
    public N1mmRestoreSteps(Action<System.Action> post) => _post = post;

    /// <summary>Start a round (ignored while one is running — never in parallel).</summary>
    public void Run(IEnumerable<(string name, Func<Task?> step)> steps, Action done, DateTime now, Action<string>? log = null)
    {
        // A Run while busy is dropped entirely, including its done callback and log.
        if (Busy) return;
        _q.Clear();
        foreach (var s in steps) _q.Enqueue(s);
        _done = done;
        _log = log;
        Busy = true;
        Started = now;
        Done.Clear();
        // The first step is posted rather than run here, so with a real UI post Run returns before
        // any step starts.
        _post(Next);
    }

    /// <summary>Watchdog: a round that has run longer than the exit wait window.</summary>
    public bool Overdue(DateTime now) => Busy && now - Started >= N1mmExitWatch.Timeout;

    /// <summary>Abandon the rest of the round (watchdog) — the done callback is dropped.</summary>
    public void Abort()
    {
        _q.Clear();
        Busy = false;
        _done = null;
    }

    private void Next()
    {
        // This stops a continuation from an aborted round that still posts Next from advancing
        // anything.
        if (!Busy) return;
        if (_q.Count == 0)
        {
            Busy = false;
            // Busy is cleared and _done is taken before the invoke, so done runs exactly once and
            // may itself start a new round.
            var done = _done;
            _done = null;
            done?.Invoke();
            return;
        }
        var (name, step) = _q.Dequeue();
        Task? task = null;
        // A step that throws one of the filtered types is logged and treated as finished; other
        // exception types escape Next.
        try { task = step(); }
        catch (Exception ex) when (ex is System.InvalidOperationException
                                      or System.IO.IOException
                                      or System.UnauthorizedAccessException
                                      or System.ArgumentException
                                      or System.ComponentModel.Win32Exception)
        { _log?.Invoke($"N1MM+ restore step „{name}“: {ex.Message}"); }
        // The name is recorded even when the step threw, so Done lists attempted steps in order.
        Done.Add(name);
        // A null task moves on via post at once. Otherwise the continuation runs on any
        // completion, faulted or cancelled included, then posts back to the UI thread.
        if (task is null) _post(Next);
        else task.ContinueWith(_ => _post(Next), System.Threading.CancellationToken.None,
                               System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
                               System.Threading.Tasks.TaskScheduler.Default);
    }
}
