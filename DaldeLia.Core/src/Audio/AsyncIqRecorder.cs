/*
 * Runs I/Q recording on its own background thread so the audio callback only copies samples into a
 * bounded queue and never waits on the disk. Write copies each block into a pooled array, the
 * thread hands it to IqWavWriter and returns the array, and Dispose or a failure completes the
 * queue so the thread drains it, returns leftover arrays and finalizes the file. The gate lock
 * ties the closed flag to CompleteAdding, so no block is added after the queue is completed.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace DaldeLia.Core.Audio;

/// <summary>
/// Dedicated I/Q file writer thread. Shared-mode WASAPI remains in the system period,
/// but disk latency cannot block its packet loop. The queue owns pooled float blocks.
/// </summary>
public sealed class AsyncIqRecorder : IDisposable
{
    private readonly IqWavWriter _writer;
    /// <summary>
    /// Up to 128 pending blocks. TryAdd without a timeout returns false at once when the queue is
    /// full, instead of blocking the caller.
    /// </summary>
    private readonly BlockingCollection<(float[] Data, int Count)> _queue = new(boundedCapacity: 128);
    private readonly Thread _thread;
    private readonly object _gate = new();
    private bool _closed;
    private Exception? _error;

    /// <summary>
    /// Runs on the writer thread before each block is written. An exception from it ends the
    /// recording like a disk error.
    /// </summary>
    internal Action? BeforeWrite { get; set; }
    public event Action<string>? Failed;
    public string Path => _writer.Path;
    public double Seconds => _writer.Seconds;
    public long FileBytes => _writer.FileBytes;
    public string? Error => _error?.Message;

    public AsyncIqRecorder(string path, int rate, double center, bool float32)
    {
        _writer = new IqWavWriter(path, rate, center, float32);
        _thread = new Thread(Run) { IsBackground = true, Name = "I/Q file", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    public void Write(float[] samples, int count)
    {
        var close = false;
        // The closed check and TryAdd share the lock with Run and Dispose, so TryAdd never runs
        // after CompleteAdding, which would throw.
        lock (_gate)
        {
            if (_closed) return;
            int n = Math.Max(1, count);
            var copy = ArrayPool<float>.Shared.Rent(n);
            Array.Copy(samples, copy, count);
            // A full queue ends the recording for good rather than stalling the producer. The
            // rented copy goes straight back to the pool.
            if (!_queue.TryAdd((copy, count)))
            {
                ArrayPool<float>.Shared.Return(copy);
                _closed = true;
                _queue.CompleteAdding();
                close = true;
            }
        }
        // Failed is raised outside the lock so a handler cannot deadlock against the gate.
        if (!close) return;
        _error = new InvalidOperationException("Recording ended: write queue full; receive stays active.");
        Failed?.Invoke(_error.Message);
    }

    private void Run()
    {
        try
        {
            // Ends once adding is completed and every queued block has been taken.
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try { BeforeWrite?.Invoke(); _writer.Write(item.Data, item.Count); }
                finally { ArrayPool<float>.Shared.Return(item.Data); }
            }
        }
        catch (Exception ex)
        {
            _error = ex;
            // Closing under the gate stops further Write calls from queueing blocks that nobody
            // would consume.
            lock (_gate) { _closed = true; _queue.CompleteAdding(); }
            Failed?.Invoke("Recording error: " + ex.Message);
        }
        finally
        {
            while (_queue.TryTake(out var item)) ArrayPool<float>.Shared.Return(item.Data);
            // Disposing the writer patches the final header. A failure here is reported only if no
            // earlier error was recorded.
            try { _writer.Dispose(); }
            catch (Exception ex)
            {
                if (_error is null) { _error = ex; Failed?.Invoke("Recording error: " + ex.Message); }
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (!_closed) { _closed = true; _queue.CompleteAdding(); }
        }
        // Skips Join when called on the writer thread itself, such as from a Failed handler, where
        // joining would wait on itself forever.
        if (!ReferenceEquals(_thread, Thread.CurrentThread)) _thread.Join();
    }
}
