using SD = System.Drawing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;

namespace DaldeLia.App;

/// <summary>
/// Dedicated execution thread for the TEXT LAYER. ONE replay
/// in flight: a submit while one executes is refused and the caller
/// drops that frame. This thread never touches the UI state, the canvas,
/// or views — it completes finished frames through a queue the paint
/// side drains.
/// </summary>
sealed class TextLayerWorker : IDisposable
{
    private readonly TextLayerExecutor _exec;
    private readonly Thread _thread;
    private readonly AutoResetEvent _go = new(false);
    private readonly ConcurrentQueue<TextFrame> _done = new();
    private volatile bool _stop;
    private TextFrame _job;
    private int _busy;
    private readonly TextLayerStats _stats;

    /// <summary>TEST ONLY: artificial replay delay (forces slow-replay scenarios).</summary>
    internal int TestDelayMs;

    /// <summary>Build the worker around an executor; starts its background thread</summary>
    public TextLayerWorker(TextLayerExecutor exec, TextLayerStats stats)
    {
        _exec = exec;
        _stats = stats;
        _thread = new Thread(Loop) { IsBackground = true, Name = "RENRERA text layer" };
        _thread.Start();
    }

    /// <summary>True while a replay is in flight.</summary>
    public bool Busy => Volatile.Read(ref _busy) != 0;

    /// <summary>The worker thread's liveness.</summary>
    public bool IsAlive => _thread.IsAlive;

    /// <summary>
    /// Submit a frame for replay.
    /// </summary>
    /// <returns>false when a replay is in flight or the worker is stopping —
    /// the caller drops the frame.</returns>
    public bool Submit(TextFrame f)
    {
        // The compare-exchange claims the single in-flight slot. A submit while it is taken
        // returns false and the frame is dropped.
        if (_stop || Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return false;
        }
        // The job is published before the signal, so the woken thread finds it.
        Volatile.Write(ref _job, f);
        _go.Set();
        return true;
    }

    /// <summary>Next finished frame, or null.</summary>
    public TextFrame TakeDone() => _done.TryDequeue(out TextFrame f) ? f : null;

    private void Loop()
    {
        while (true)
        {
            _go.WaitOne();
            if (_stop)
            {
                break;
            }
            // Taking the job with Exchange means Shutdown cannot also return it.
            TextFrame f = Interlocked.Exchange(ref _job, null);
            if (f == null)
            {
                continue;
            }
            try
            {
                if (TestDelayMs > 0)
                {
                    Thread.Sleep(TestDelayMs);
                }
                // The executor's scratch GDI state needs this lock, which Dispose also takes.
                lock (_exec.Lock)
                {
                    _exec.Execute(f);
                }
                if (!f.Failed)
                {
                    // Stats count only replays that succeeded.
                    _stats?.AddWorker(f.ExecMs);
                }
            }
            catch (Exception e)
            {
                // A failed frame is still queued as done so the paint side can recycle it.
                f.Failed = true;
                ZbLog.Ignored("TextLayerWorker", e);
            }
            _done.Enqueue(f);
            // Busy is cleared only after the frame is queued, so a frame is never both in flight
            // and submittable again.
            Volatile.Write(ref _busy, 0);
        }
    }

    private bool _shut;

    /// <summary>
    /// Stop the thread, waiting at most <paramref name="ms"/> for it; a hung
    /// replay is abandoned rather than hanging quit. Finished frames and the
    /// unclaimed job are returned so the owner recycles them.
    /// </summary>
    /// <returns>Frames drained from the done queue plus the unclaimed job.</returns>
    public List<TextFrame> Shutdown(int ms = 2000)
    {
        List<TextFrame> drained = new();
        if (!_shut)
        {
            _shut = true;
            // _stop is set before the signal so the woken loop exits instead of replaying.
            _stop = true;
            _go.Set();
            _thread.Join(ms);
            // The event is disposed only once the thread has exited. A thread still running may
            // wait on it again.
            if (!_thread.IsAlive)
            {
                _go.Dispose();
            }
        }
        while (_done.TryDequeue(out TextFrame f))
        {
            drained.Add(f);
        }
        // A job submitted but not yet taken by the loop is returned for recycling.
        TextFrame claimed = Interlocked.Exchange(ref _job, null);
        if (claimed != null)
        {
            drained.Add(claimed);
        }
        return drained;
    }

    /// <summary>End the worker (see <see cref="Shutdown"/>).</summary>
    public void Dispose()
    {
        Shutdown();
    }
}
