using System.Collections.Concurrent;

namespace DaldeLia.App;

/// <summary>
/// One dedicated background thread for the propagation stack. Work items are queued in a
/// BlockingCollection and run by exactly one consumer thread in FIFO order.
/// The thread's SynchronizationContext posts back into the queue, so async chains started there keep
/// their continuations on this thread. Exceptions of a work item go to the error callback.
/// </summary>
public sealed class PropWorker
{
    private readonly System.Threading.Thread _t;
    private readonly Action<Exception> _onError;
    private readonly System.Collections.Concurrent.BlockingCollection<(System.Threading.SendOrPostCallback Cb, object? St)> _q = new();

    public PropWorker(string name, Action<Exception> onError)
    {
        _onError = onError;
        // Background, so it never keeps the process alive.
        _t = new System.Threading.Thread(Loop) { IsBackground = true, Name = name, Priority = System.Threading.ThreadPriority.BelowNormal };
        _t.Start();
    }

    public bool OnWorker => System.Threading.Thread.CurrentThread == _t;

    public int ManagedThreadId => _t.ManagedThreadId;

    private void Loop()
    {
        // Installed before the first item so awaits inside items resume on this thread.
        System.Threading.SynchronizationContext.SetSynchronizationContext(new Ctx(this));
        foreach (var (cb, st) in _q.GetConsumingEnumerable())
        {
            // A throwing item is reported and the loop continues with the next one.
            try { cb(st); } catch (Exception ex) { _onError(ex); }
        }
    }

    /// <summary>Enqueue; false after Complete.</summary>
    public bool Post(System.Threading.SendOrPostCallback cb, object? st)
    {
        // Add throws once CompleteAdding has been called, which is mapped to false.
        try { _q.Add((cb, st)); return true; }
        catch (InvalidOperationException) { return false; }
    }

    public bool Post(Action a) => Post(_ => a(), null);

    /// <summary>Stop accepting and drain what remains; false on timeout.</summary>
    public bool Complete(TimeSpan wait)
    {
        // Items already queued still run; Join waits for them to drain.
        _q.CompleteAdding();
        // On the worker itself, joining its own thread is impossible, so this returns true at
        // once.
        return OnWorker || _t.Join(wait);
    }

    /// <summary>The SynchronizationContext the worker installs: Post only; a blocking Send from
    /// another thread is not supported.</summary>
    private sealed class Ctx : System.Threading.SynchronizationContext
    {
        private readonly PropWorker _w;

        public Ctx(PropWorker w) => _w = w;
        public override void Post(System.Threading.SendOrPostCallback d, object? state) => _w.Post(d, state);

        public override void Send(System.Threading.SendOrPostCallback d, object? state)
        {
            // Runs inline on the worker; from any other thread it would need a blocking wait.
            if (_w.OnWorker) d(state);
            else throw new NotSupportedException("Send on the propagation thread is not intended.");
        }

        /// <summary>
        /// Copies are the same instance, so they post into the same queue.
        /// </summary>
        public override System.Threading.SynchronizationContext CreateCopy() => this;
    }
}
