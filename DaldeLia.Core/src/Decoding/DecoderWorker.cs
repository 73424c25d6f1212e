using System.Buffers;
using System.Collections.Concurrent;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Decoding
{
    /// <summary>
    /// Runs the skimmer on its own thread, fed from the capture callback.
    /// The callback copies the block (it's streamed memory) and posts it; the worker
    /// decodes it. The queue is deep on purpose: slow-but-correct beats skipping a call.
    /// Only when the queue is truly saturated do we drop, and the engine is told about
    /// the gap so its filter history doesn't straddle a hole of unknown length.
    /// </summary>
    public sealed class DecoderWorker : IDisposable
    {
        /// <summary>The live engine. Swappable: a discontinuity replaces it with a fresh
        /// one so the decoders re-acquire gain, noise floor and tone from the present
        /// signal instead of grinding on stale state. Always read through
        /// Volatile.Read.</summary>
        public SkimmerEngine Engine => Volatile.Read(ref _engine);
        /// <summary>
        /// _floatsPerSec converts queued float counts into seconds of backlog. Complex input has
        /// two floats per sample.
        /// </summary>
        readonly double _rate, _floatsPerSec;
        readonly bool _complex;
        readonly SkimmerOptions _options;
        SkimmerEngine _engine;
        /// <summary>
        /// MarkDiscontinuity bumps this value. Each queued block carries the value current when it
        /// was enqueued, and the worker discards blocks whose tag differs.
        /// </summary>
        long _epoch;
        public bool IsComplex => _complex;

        // Backlog is measured in floats, queued, not yet decoded. Accounting in
        // floats rather than in blocks means complex input carries twice the
        // weight of real audio at the same rate. Interlocked, because the capture
        // thread adds and the worker thread subtracts.
        long _queuedFloats;

        // Declared before _thread so it is initialised before Run begins.
        readonly BlockingCollection<(float[] Buf, int Len, long Epoch)> _queue =
            new(boundedCapacity: 4000);
        readonly CancellationTokenSource _stop = new();
        readonly Thread _thread;
        volatile float _gainLin = 1f; // gain set by the user
        volatile float _peakDb = -120f;
        int _disposed;
        readonly object _clipLock = new();
        double _clipSum;
        long _blocks;

        public DecoderWorker(double sampleRate, bool complex, SkimmerOptions options,
                             ThreadPriority priority = ThreadPriority.AboveNormal)
        {
            _rate = sampleRate; _complex = complex; _options = options;
            // Example: 48000 Hz complex input gives 96000 floats per second, so 48000 queued
            // floats read as 0.5 s of backlog.
            _floatsPerSec = sampleRate * (complex ? 2 : 1);
            _engine = NewEngine();
            _thread = new Thread(Run) { IsBackground = true, Name = "Decoder", Priority = priority };
            _thread.Start();
        }

        /// <summary>
        /// Only the worker thread reads and writes this, so it needs no synchronisation.
        /// </summary>
        bool _catchingUp;

        /// <summary>
        /// Whether the engine survives a catch-up. On, catch-up is latched and dropping
        /// keeps the engine; off, every dropped block declares a discontinuity, so the
        /// engine is replaced without carrying its governor state over.
        /// </summary>
        public static bool CatchUpKeepsEngine { get; set; } = true;

        /// <summary>Backlog in seconds below which a latched catch-up ends and decoding
        /// resumes.</summary>
        public static double CatchUpTargetSec { get; set; } = 1.0;

        /// <summary>Current backlog in seconds. Public so the UI can show it: a backlog you
        /// cannot see is a backlog you cannot act on.</summary>
        public double BacklogSec => Math.Max(0, Interlocked.Read(ref _queuedFloats)) / _floatsPerSec;

        /// <summary>Gain applied to each block before it is queued.</summary>
        public double GainDb { set => _gainLin = (float)Math.Pow(10, value / 20.0); }
        public int Dropped { get; private set; }
        /// <summary>Seconds discarded by deliberate catch-up, counted separately from Dropped:
        /// Dropped means the queue was full; this means we chose not to decode a backlog.</summary>
        public double CatchUpDroppedSec { get; private set; }
        public double MaxBacklogSec { get; private set; }
        public long Discontinuities { get; private set; }
        public long CatchUps { get; private set; }
        /// <summary>
        /// After Dispose the queue is disposed and Count throws, so this reports zero instead.
        /// </summary>
        public int QueuedBlocks { get { try { return _queue.Count; } catch (ObjectDisposedException) { return 0; } } }
        /// <summary>Peak level in dBFS, held across blocks and decaying by 1.5 dB per
        /// block.</summary>
        public float PeakDbfs => _peakDb;

        /// <summary>Enqueue one capture block with levels already computed by the
        /// caller.</summary>
        public void Enqueue(float[] samples, int count, float peak, float clipFraction)
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            lock (_clipLock) { _clipSum += clipFraction; _blocks++; }
            // The 1e-9 floor keeps a silent block at -180 dB rather than negative infinity. A
            // louder block replaces the held peak at once.
            _peakDb = Math.Max(20f * MathF.Log10(peak + 1e-9f), _peakDb - 1.5f);

            // Rent a buffer rather than allocating per block, and return it after decoding.
            var buf = ArrayPool<float>.Shared.Rent(Math.Max(1, count));
            float g = _gainLin;
            if (g == 1f) Array.Copy(samples, buf, count);
            else for (int i = 0; i < count; i++) buf[i] = samples[i] * g;

            // The count is added before the block is queued, because the worker subtracts it as
            // soon as it takes the block. BacklogSec clamps any negative reading to zero.
            Interlocked.Add(ref _queuedFloats, count);
            bool added = false;
            // TryAdd without a timeout fails at once when 4000 blocks are queued. It throws once
            // Dispose has called CompleteAdding.
            try { added = _queue.TryAdd((buf, count, Interlocked.Read(ref _epoch))); }
            catch (InvalidOperationException ex) { ZbLog.Ignored("DecoderWorker.Catch1", ex); }
            // Either failure undoes the count, returns the buffer and counts as a drop that
            // declares a discontinuity.
            if (!added)
            {
                Interlocked.Add(ref _queuedFloats, -count);
                ArrayPool<float>.Shared.Return(buf);
                Dropped++;
                // The engine is told that the history across this gap is meaningless.
                MarkDiscontinuity();
            }
        }

        /// <summary>For callers that do not compute levels themselves: computes peak and
        /// the fraction of full-scale samples, then enqueues the whole block.</summary>
        public void Enqueue(float[] samples)
        {
            float peak = 0; int clipped = 0;
            foreach (var v in samples)
            {
                float a = Math.Abs(v);
                peak = Math.Max(peak, a);
                // Any sample at or above 0.998 of full scale counts as clipped.
                if (a >= 0.998f) clipped++;
            }
            Enqueue(samples, samples.Length, peak, samples.Length == 0 ? 0 : (float)clipped / samples.Length);
        }

        /// <summary>Declares a break in the stream: blocks queued before it are discarded
        /// and the engine is replaced before the next block is decoded.</summary>
        public void MarkDiscontinuity() => Interlocked.Increment(ref _epoch);
        /// <summary>
        /// Returns the mean clip fraction per block since the last call, then resets. Each block
        /// weighs the same whatever its length, and no blocks gives 0.
        /// </summary>
        public double TakeClipFraction()
        {
            lock (_clipLock) { double v = _blocks == 0 ? 0 : _clipSum / _blocks; _clipSum = 0; _blocks = 0; return v; }
        }

        /// <summary>
        /// The real-input engine takes an integer rate, so a fractional rate is truncated.
        /// </summary>
        SkimmerEngine NewEngine() => _complex
            ? SkimmerEngine.CreateComplex(_rate, _options)
            : new SkimmerEngine((int)_rate, _options);

        void Run()
        {
            // This starts equal to the initial epoch of 0, so the constructor's engine decodes the
            // first blocks without being replaced.
            long seen = 0;
            try
            {
                foreach (var (buf, len, ep) in _queue.GetConsumingEnumerable(_stop.Token))
                {
                    // The block is subtracted first, so the backlog read below excludes the block
                    // being handled.
                    Interlocked.Add(ref _queuedFloats, -len);
                    // A continue inside this try still runs the finally, so skipped blocks return
                    // their buffers too.
                    try
                    {
                        var backlog = BacklogSec;
                        MaxBacklogSec = Math.Max(MaxBacklogSec, backlog);
                        // The epoch is read once, so the stale check and the replacement below
                        // agree on the same value.
                        long now = Interlocked.Read(ref _epoch);
                        // A block queued before the last discontinuity belongs to the old
                        // stream; discard it.
                        if (ep != now)
                        {
                            CatchUpDroppedSec += len / _floatsPerSec;
                            continue;
                        }
                        if (CatchUpKeepsEngine)
                        {
                            // Hysteresis: enter catch-up above 4 s with the governor at its
                            // top level, exit only when the backlog is back under the target.
                            // Without a latch the worker hovers at the threshold whenever it
                            // is falling behind, decoding and dropping in turn.
                            if (!_catchingUp && backlog > 4 && Engine.Governor.Level >= 4) { _catchingUp = true; CatchUps++; }
                            if (_catchingUp)
                            {
                                // Example with the default target: a backlog that enters catch-up
                                // at 4.5 s is dropped block by block until it falls to 1.0 s.
                                if (backlog > CatchUpTargetSec) { CatchUpDroppedSec += len / _floatsPerSec; continue; }
                                _catchingUp = false;
                            }
                        }
                        else
                        {
                            // Each drop here bumps the epoch. Every block already queued is then
                            // discarded as stale, and the next fresh block gets a new engine.
                            if (backlog > 4 && Engine.Governor.Level >= 4)
                            {
                                CatchUpDroppedSec += len / _floatsPerSec;
                                // Declare the gap so the decoders do not integrate across it.
                                MarkDiscontinuity();
                                continue;
                            }
                        }
                        // Replacement is lazy. Several discontinuities between two decoded blocks
                        // cause one new engine and one count.
                        if (seen != now)
                        {
                            // The stream has a gap: replace the engine so gain chains, noise
                            // floors and tone tracks re-acquire from the present signal
                            // instead of averaging across the hole.
                            var old = Engine;
                            var cohort = NewEngine();
                            // Carry the governor's state across to the new engine.
                            if (CatchUpKeepsEngine) cohort.Governor.InheritFrom(old.Governor);
                            // Volatile.Write publishes the replacement so threads reading Engine
                            // see it fully built.
                            Volatile.Write(ref _engine, cohort);
                            seen = now; Discontinuities++;
                        }
                        // The backlog is reported before this block is processed and does not
                        // include it.
                        Engine.Governor.ReportBacklog(backlog);
                        if (_complex) Engine.ProcessComplex(buf.AsSpan(0, len));
                        else Engine.Process(buf.AsSpan(0, len));
                    }
                    finally { ArrayPool<float>.Shared.Return(buf); }
                }
            }
            catch (OperationCanceledException ex) { ZbLog.Ignored("DecoderWorker.Catch2", ex); }
            finally
            {
                // Return buffers that were queued but never decoded to the pool.
                while (_queue.TryTake(out var leftover))
                {
                    Interlocked.Add(ref _queuedFloats, -leftover.Len);
                    ArrayPool<float>.Shared.Return(leftover.Buf);
                }
            }
        }

        public void Dispose()
        {
            // Only the first call proceeds; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Cancelling first stops the worker without decoding what remains. The drain in Run's
            // finally returns those buffers.
            _stop.Cancel();
            // After this, TryAdd in Enqueue throws InvalidOperationException, which Enqueue
            // catches and counts as a drop.
            _queue.CompleteAdding();
            // The join is skipped when Dispose runs on the decoder thread itself, which would
            // otherwise wait on itself forever.
            if (!ReferenceEquals(_thread, Thread.CurrentThread)) _thread.Join();
            // The queue is disposed only after the join, by which point Run's final drain has
            // emptied it.
            _queue.Dispose();
            _stop.Dispose();
        }
    }
}
