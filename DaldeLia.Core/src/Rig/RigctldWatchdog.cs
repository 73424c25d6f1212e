using System.Diagnostics;
using System.Net.Sockets;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Rig;

/// <summary>
/// Starts rigctld as a child process and restarts it whenever it exits or
/// stops answering on its TCP port. Restarts are delayed with an exponential
/// backoff (capped at <see cref="MaxBackoffSec"/>). An rigctld that is already
/// reachable before our first start is adopted and left alone.
/// </summary>
public sealed class RigctldWatchdog : IDisposable
{
    private readonly object _lock = new();
    private readonly Func<IWatchedProcess> _launch;
    private readonly Func<bool> _portOpen;
    private readonly Func<bool> _externalRunning;
    private readonly Thread? _thread;
    private volatile bool _stop;

    private IWatchedProcess? _proc;
    private DateTime _startedAt;
    private DateTime _nextStart = DateTime.MinValue;
    private DateTime _portOkSince = DateTime.MinValue;
    private DateTime _portBadSince = DateTime.MinValue;
    private int _failures;
    private string _reason = "rigctld stopped";

    public bool Ok { get; private set; }
    public string Status { get; private set; } = "rigctld: starting";
    public int Restarts { get; private set; }
    public int Starts { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Called when the port becomes reachable again and after each start –
    /// lets the rig controller reconnect.
    /// </summary>
    public Action? Reconnect { get; set; }

    /// <summary>
    /// Time after the start within which a closed TCP port is tolerated
    /// – rigctld also opens the chosen radio/COM port first.
    /// </summary>
    public double PortGraceSec { get; set; } = 10.0;
    /// <summary>Upper limit of the restart delay (seconds).</summary>
    public double MaxBackoffSec { get; set; } = 60.0;
    /// <summary>How long the port has to be reachable continuously before
    /// the start attempts are counted as reset (seconds).</summary>
    public double StableSec { get; set; } = 30.0;

    public RigctldWatchdog(Func<IWatchedProcess> launch, Func<bool> portOpen,
        Func<bool>? externalRunning = null, bool autoRun = true)
    {
        _launch = launch;
        _portOpen = portOpen;
        // Without a check, an outside rigctld is never waited for: a closed port leads straight to
        // our own start.
        _externalRunning = externalRunning ?? (() => false);
        if (autoRun)
        {
            // Background thread, so it does not keep the application alive. Exceptions from Tick
            // are logged and the loop goes on.
            _thread = new Thread(() =>
            {
                while (!_stop)
                {
                    try { Tick(DateTime.UtcNow); }
                    catch (Exception ex) { ZbLog.Error("RigctldWatchdog.Tick", ex); }
                    // 0.5 s in small steps – stop stays responsive
                    for (int n = 0; n < 5 && !_stop; n++) Thread.Sleep(100);
                }
            }) { IsBackground = true, Name = "rigctld watchdog" };
            _thread.Start();
        }
    }

    /// <summary>
    /// Delay grows with each failure and is capped at MaxBackoffSec: failures 1, 2, 3, 4 give 1, 2,
    /// 4, 8 s, and failure 7 (64 s) is capped at 60 s. With zero failures it is 1 s.
    /// </summary>
    private double Backoff => Math.Min(MaxBackoffSec, Math.Pow(2, Math.Max(0, _failures - 1)));

    /// <summary>
    /// One test run. Public for directly testing the logic.
    /// </summary>
    public void Tick(DateTime now)
    {
        lock (_lock)
        {
            // Checked under the lock so a Tick that gets the lock after Dispose set _stop does not
            // launch a new process.
            if (_stop) return;
            bool portOk = SafePort();

            if (portOk)
            {
                // Reconnect fires only on the change from unreachable to reachable, once per
                // reachable phase. The first open tick counts as such a change.
                if (_portOkSince == DateTime.MinValue)
                {
                    _portOkSince = now;              // reachable again: start reconnection
                    Reconnect?.Invoke();
                }
                _portBadSince = DateTime.MinValue;
                // Only an unbroken reachable phase of StableSec resets the backoff. A port that
                // keeps flapping never resets it.
                if (now - _portOkSince >= TimeSpan.FromSeconds(StableSec))
                    _failures = 0;                   // stable again: restart attempt fresh
            }
            else
            {
                _portOkSince = DateTime.MinValue;
                // Keeps the start of the current unreachable phase. Later bad ticks do not move
                // it.
                if (_portBadSince == DateTime.MinValue) _portBadSince = now;
            }

            // --- no process belonging to us ---
            if (_proc == null)
            {
                // With no child of ours, an open port means someone else's rigctld. It is adopted
                // and never started over.
                if (portOk)
                {
                    Set(true, Starts == 0 ? "rigctld running (started externally)" : "rigctld running");
                    return;
                }
                // there is one from outside, just not answering yet: wait, don't interfere
                if (Starts == 0 && _externalRunning()
                    && now - _portBadSince < TimeSpan.FromSeconds(PortGraceSec))
                {
                    Set(false, "rigctld (external) is not responding");
                    return;
                }
                // _nextStart begins at MinValue, so the first start happens at once.
                if (now < _nextStart)
                {
                    Set(false, $"{_reason} – restart in {Math.Ceiling((_nextStart - now).TotalSeconds):0} s");
                    return;
                }
                StartNow(now);
                return;
            }

            // --- process belongs to us ---
            if (_proc.HasExited)
            {
                // Exit code and last STDERR line are read before Dispose, while the process object
                // is still usable.
                var code = _proc.ExitCode;
                string? tail = _proc.LastError;
                _proc.Dispose();
                _proc = null;
                _failures++;
                // _failures is already raised here, so the first crash waits 1 s.
                _nextStart = now.AddSeconds(Backoff);
                _reason = "rigctld stopped"
                        + (code == null ? "" : $" (Code {code})")
                        + (string.IsNullOrWhiteSpace(tail) ? "" : ": " + tail!.Trim());
                Set(false, $"{_reason} – restart in {Backoff:0} s");
                return;
            }
            if (portOk)
            {
                Set(true, Restarts > 0 ? $"rigctld running (restarted, {Restarts}×)" : "rigctld running");
                return;
            }
            // Process alive, port closed: terminate only when the grace period is over
            // AND the port has been closed for as long a time as well (measured
            // from the start or the end of the last reachable phase).
            double badSec = (now - (_portBadSince > _startedAt ? _portBadSince : _startedAt)).TotalSeconds;
            if (now - _startedAt >= TimeSpan.FromSeconds(PortGraceSec) && badSec >= PortGraceSec)
            {
                // A failed Kill is only logged. The process is dropped and counted as a failure
                // anyway.
                try { _proc.Kill(); } catch (Exception ex) { ZbLog.Ignored("RigctldWatchdog.Tick", ex); }
                string? tail = _proc.LastError;
                _proc.Dispose();
                _proc = null;
                _failures++;
                _nextStart = now.AddSeconds(Backoff);
                _reason = "rigctld not responding on the port – stopped"
                        + (string.IsNullOrWhiteSpace(tail) ? "" : " (" + tail!.Trim() + ")");
                Set(false, $"{_reason} – restart in {Backoff:0} s");
            }
            else
            {
                Set(false, "rigctld started, waiting for port …");
            }
        }
    }

    private bool SafePort()
    {
        // A probe that throws counts as a closed port.
        try { return _portOpen(); }
        catch (Exception ex) { ZbLog.Ignored("RigctldWatchdog.SafePort", ex); return false; }
    }

    private void StartNow(DateTime now)
    {
        try
        {
            _proc = _launch();
            if (Starts > 0) Restarts++;
            Starts++;
            _startedAt = now;
            // Port trouble from before this start does not count against the new process.
            _portBadSince = now;                 // grace clock starts now
            Set(false, Restarts > 0 ? $"rigctld restarted ({Restarts}×), connecting …"
                                    : "rigctld started, connecting …");
            Reconnect?.Invoke();
        }
        catch (Exception ex)
        {
            // A failed launch is handled like a crash: counted, with the same backoff delay.
            _proc = null;
            _failures++;
            _nextStart = now.AddSeconds(Backoff);
            _reason = "rigctld could not be started: " + ex.Message;
            Set(false, $"{_reason} – restart in {Backoff:0} s");
        }
    }

    private void Set(bool ok, string status)
    {
        // Changed fires only on a real change, not on every 0.5 s tick. It runs on the caller of
        // Tick while _lock is held.
        bool changed = ok != Ok || status != Status;
        Ok = ok;
        Status = status;
        if (changed) Changed?.Invoke();
    }

    public void Dispose()
    {
        // Setting _stop first ends the loop within about 100 ms. The wait is still limited to 1.5
        // s because a Tick can block in the port probe.
        _stop = true;
        _thread?.Join(1500);
        lock (_lock)
        {
            if (_proc != null)
            {
                try { if (!_proc.HasExited) _proc.Kill(); }
                catch (Exception ex) { ZbLog.Ignored("RigctldWatchdog.Dispose", ex); }
                _proc.Dispose();
                _proc = null;
            }
        }
    }

    /// <summary>Port check from outside: anyone listening at host:port?</summary>
    public static bool ProbeTcp(string host, int port, int timeoutMs = 700)
    {
        try
        {
            using var c = new TcpClient();
            var task = c.ConnectAsync(host, port);
            // A refused connect before the timeout makes Wait throw, which yields false. After a
            // timeout, disposing the client drops the pending attempt.
            return task.Wait(timeoutMs) && c.Connected;
        }
        catch (Exception ex) { ZbLog.Ignored("RigctldWatchdog.ProbeTcp", ex); return false; }
    }
}

/// <summary>
/// rigctld as a child process: STDERR and STDOUT are drained asynchronously
/// – otherwise the pipes can fill up and the process ends up "hanging".
/// The last non-empty STDERR line is kept as <see cref="LastError"/>.
/// </summary>
public sealed class WatchedProcess : IWatchedProcess
{
    private readonly Process _p;
    private volatile string? _lastErr;

    public WatchedProcess(ProcessStartInfo psi)
    {
        // Stream redirection requires UseShellExecute to be off.
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        psi.RedirectStandardOutput = true;
        _p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Blank lines do not overwrite the last message. The handler runs on another thread, hence
        // the volatile field.
        _p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _lastErr = e.Data; };
        // STDOUT is discarded, but BeginOutputReadLine still needs a handler so the pipe keeps
        // draining.
        _p.OutputDataReceived += (_, _) => { };
        // Throwing lets StartNow count this as a failed start.
        if (!_p.Start()) throw new InvalidOperationException("Process does not start");
        _p.BeginErrorReadLine();
        _p.BeginOutputReadLine();
    }

    /// <summary>
    /// If the state cannot be read, the process counts as exited so the watchdog replaces it.
    /// </summary>
    public bool HasExited { get { try { return _p.HasExited; } catch (Exception ex) { ZbLog.Ignored("WatchedProcess.HasExited", ex); return true; } } }
    public int? ExitCode { get { try { return _p.HasExited ? _p.ExitCode : null; } catch (Exception ex) { ZbLog.Ignored("WatchedProcess.ExitCode", ex); return null; } } }
    public string? LastError => _lastErr;

    public void Kill()
    {
        // Kill(true) ends the whole process tree.
        try { if (!_p.HasExited) _p.Kill(true); }
        catch (Exception ex) { ZbLog.Ignored("RigctldWatchdog.Kill", ex); }
    }

    public void Dispose() => _p.Dispose();
}
