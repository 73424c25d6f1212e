/*
 * Turns a stream of real audio or interleaved I/Q samples into a changing set of per-frequency CW
 * decoder channels and publishes their text for a UI. Each sample passes through the impulse
 * blanker, the input AGC, a history ring and a chunk buffer that is fed to the channels in
 * batches. Whenever the spectrum analyzer completes a frame, OnSpectrum matches peaks to channels,
 * confirms new candidates, creates channels, queues history priming jobs, updates visibility and
 * removes channels for a long list of reasons. All mutable state is guarded by _lock, which
 * Process and ProcessComplex hold for a whole input block. Setting changes from other threads go
 * through RunOrQueue, so they run at once or at the start of the next block. BeginBlock and
 * EndBlock time each block for the LoadGovernor, whose verdicts feed back into the channel limit,
 * the SNR sieve and the decoder kind.
 */
using System.Collections.Concurrent;
using DaldeLia.Core.Dsp;

namespace DaldeLia.Core.Decoding;

/// <summary>
/// Complete CW skimmer pipeline:
/// Resampler → FFT → peak detector → channel creation → history re-prime → channel decoders → snapshots.
/// </summary>
public sealed class SkimmerEngine
{
    /// <summary>
    /// The options object is held by reference: SetSensitivity changes it in place, and OnSpectrum
    /// reads its thresholds again on every frame, so edits made through this reference take effect
    /// at the next frame.
    /// </summary>
    private readonly SkimmerOptions _opt;
    private readonly Resampler _resampler;
    private readonly SpectrumAnalyzer _spectrum;
    private readonly PeakDetector _peaks;
    /// <summary>
    /// Ring of post-AGC samples, HistorySec × SampleRate long. _historyIm is filled only in complex
    /// mode (length 0 otherwise), and _histGain keeps the AGC gain in dB that applied to each
    /// sample, so HistoryBuf can rescale old samples to the current gain.
    /// </summary>
    private readonly float[] _history;
    private readonly float[] _historyIm;
    private readonly float[] _histGain;
    private int _histWrite;
    /// <summary>
    /// _samples counts only non-transmit samples that reached the history; it serves as the engine
    /// clock for every age, cooldown and timeout. Samples skipped during transmit go to _txSamples
    /// instead.
    /// </summary>
    private long _samples;
    private readonly ImpulseBlanker _blanker;
    private readonly InputAgc _agc;
    private double _lastAgcDb;
    private double _dcRe, _dcIm;
    private readonly double _dcAlpha;
    private long _dcN;
    private long _dcWarm;
    /// <summary>
    /// Set on the first transmit sample and cleared on the first non-transmit one; it makes the
    /// flush and channel interrupt in Step happen once per transmit period.
    /// </summary>
    private bool _txActive;
    private long _txSamples;
    private readonly NonCwDetector _noncw;
    private long _tokenT;
    /// <summary>
    /// RF frequency of offset zero in complex mode. Zero or a non-finite value means unknown, and
    /// every check that needs an RF frequency is then skipped.
    /// </summary>
    private double _centerHz;
    private int _nextId = 1;
    private readonly object _lock = new();
    private readonly List<float> _buf = new();

    /// <summary>
    /// Invariant: each channel in this list has a _stats entry from CreateChannel until its
    /// removal. OnSpectrum reads _stats with the indexer, which throws on a missing key, so every
    /// removal path deletes from both.
    /// </summary>
    private readonly List<IChannelDecoder> _channels = new();
    /// <summary>Sample count at which each channel last held a spectral peak.</summary>
    private readonly Dictionary<int, long> _lastPeakSample = new();
    private readonly List<Candidate> _candidates = new();
    private readonly Dictionary<int, ChannelStats> _stats = new();
    /// <summary>
    /// Cache of hidden-channel texts keyed by channel id, stored together with the TextTotal seen
    /// when it was filled; it is reused while TextTotal is unchanged.
    /// </summary>
    private readonly Dictionary<int, (long Total, string Dec, string Pend, long Pendable)> _hiddenText = new();
    public CallCombiner Calls { get; } = new();
    /// <summary>
    /// Independence score per channel id: decays by 0.994 each frame and gains 1, up to 30, on
    /// frames where the channel keys without a stronger neighbour keying too.
    /// </summary>
    private readonly Dictionary<int, double> _indep = new();
    private readonly Ft8Ft4Lock _ft8 = new();

    /// <summary>Adaptive CPU throttle (load governor).</summary>
    public LoadGovernor Governor { get; } = new();
    public long EvictCooldownBlocks { get; private set; }
    public long RateLimited { get; private set; }
    /// <summary>
    /// Churn cooldown list of (frequency, sample) for removed channels; entries older than
    /// ChurnCooldownSec are pruned inside Cooling.
    /// </summary>
    private readonly List<(double Hz, long At)> _cool = new();
    private readonly List<(double Hz, long At)> _evictCool = new(); // recently displaced/sieved frequencies keep a cooldown
    /// <summary>
    /// NaN marks a token bucket that has not started; the first RateOk call fills it to
    /// NewChannelBurst.
    /// </summary>
    private double _tokens = double.NaN;

    private readonly Queue<(long T, bool Created)> _churn = new(); // new channels/removals, last 60 s
    /// <summary>
    /// Removal count per reason string, copied into every diagnostics record.
    /// </summary>
    private readonly Dictionary<string, long> _removedBy = new();
    public long ChannelsCreated { get; private set; }
    public long ChannelsRemoved { get; private set; }
    public long CooldownBlocks { get; private set; }
    public long NonCwBlocks { get; private set; }
    public long DigitalLockBlocks { get; private set; }

    public (double Hz, double Corr, string Call, double Sec)[] DetectedDigitalGroups() => _ft8.History();

    /// <summary>Group regions: <c>OffsetHz</c> relative to <see cref="CenterHz"/> as in snapshots
    /// (center hand-over moves them onto the FFT grid), width <c>WidthHz</c>.</summary>
    public IReadOnlyList<Ft8Ft4Lock.Group> ActiveDigitalGroups => _ft8.Active;

    /// <summary>True inside a fixed digital segment (FT8 8/14 MHz etc.) or an active FT8/FT4 group – in RF coordinates.</summary>
    public bool IsLockedRf(double rfHz) =>
        DaldeLia.Core.Sdr.DigitalModeLock.Contains(rfHz) ||
        (double.IsFinite(_centerHz) && _centerHz > 0 &&
         _ft8.IsLocked(rfHz - _centerHz, _samples / SampleRate));
    public long SegmentBlocks { get; private set; }      // RF window: outside CW segment blocked
    public double CenterHz => _centerHz;
    public long HistoryJobsRun { get; private set; }
    public long SweepRejects { get; private set; }
    public long Reprimes { get; private set; }
    public long Corrections { get; private set; }

    /// <summary>
    /// Actions that could not take _lock at once; they run under the lock at the start of the next
    /// block.
    /// </summary>
    private readonly ConcurrentQueue<Action> _pendingCmds = new();
    /// <summary>
    /// Replaced as a whole list, never edited in place, so UI threads read Published without taking
    /// _lock.
    /// </summary>
    private volatile IReadOnlyList<ChannelSnapshot> _published = Array.Empty<ChannelSnapshot>();
    private readonly List<Track> _tracks = new();    // sweep signatures
    /// <summary>
    /// Wall-clock time refreshed from Step while transmit samples arrive; TxActive ignores transmit
    /// state once this is 2 s old, so stopped input does not keep reporting transmit.
    /// </summary>
    private long _lastStepMs = Environment.TickCount64;

    public long BlankedFrames => _blanker.BlankedFrames;
    public double AgcGainDb => _agc.GainDb;
    /// <summary>
    /// Example: the blanker reports transmit, but no input has come for 2.5 s; the TickCount64
    /// difference exceeds 2000 ms and this returns false.
    /// </summary>
    public bool TxActive => (_txActive || _blanker.TxActive) && Environment.TickCount64 - _lastStepMs < 2000;
    public long TxEvents => _blanker.TxEvents;
    public double TxSeconds => _txSamples / SampleRate;
    public double SampleRate { get; }
    public bool IsComplex { get; }
    public double BinHz => _spectrum.BinHz;
    public int BinCount => _spectrum.BinCount;
    public double FirstBinHz => _spectrum.FirstBinHz;
    public SkimmerOptions Options => _opt;
    public double MinHz => _peaks.MinHz;
    public double MaxHz => _peaks.MaxHz;
    public event Action<SpectrumFrame>? SpectrumReady;
    /// <summary>New word callbacks from any decoder (UI overlay, no GDI in the engine).</summary>
    public event Action<int, string, double, bool>? WordEvaluated;
    /// <summary>
    /// Serialises WordEvaluated handlers: decoders may raise their word events from parallel flush
    /// workers, and this lock keeps two handler calls from overlapping.
    /// </summary>
    private readonly object _evLock = new();

    /// <summary>v0.25.14: per-channel queues read by the overlay – overlay stays responsive under decoder load.</summary>
    private readonly ConcurrentDictionary<int, IReadOnlyDictionary<string, double>> _wordQ = new();
    private readonly ConcurrentDictionary<int, IReadOnlyDictionary<string, float[]>> _charQ = new();
    private IReadOnlyDictionary<string, double>? WordQ(int id) => _wordQ.TryGetValue(id, out var q) ? q : null;
    private IReadOnlyDictionary<string, float[]>? CharQ(int id) => _charQ.TryGetValue(id, out var q) ? q : null;
    /// <summary>Per 0.25 s slot: counters for the 2 s window of the throttle diagnostics.</summary>
    private readonly long[] _dSlotCreated = new long[8], _dSlotHist = new long[8];
    private readonly double[] _dSlotMaxMs = new double[8];
    private long _dSlot = -1;
    private readonly List<Carrier> _carriers = new();
    public List<double> CreatedAt { get; } = new();
    public List<(double Sec, double Hz)> CreatedAtTime { get; } = new();
    /// <summary>
    /// Chunk buffer of up to 4096 samples with real part, imaginary part and blanked flag;
    /// FlushChunk hands it to all primed channels when it is full, before each spectrum frame and
    /// at the start of transmit.
    /// </summary>
    private readonly float[] _cRe = new float[4096];
    private readonly float[] _cIm = new float[4096];
    private readonly bool[] _cBl = new bool[4096];
    private readonly List<IChannelDecoder> _liveBuf = new();
    private int _cN;
    /// <summary>
    /// _flushN passes the chunk length to the cached parallel body, which cannot capture the local
    /// count without a new delegate per flush.
    /// </summary>
    private int _flushN;
    /// <summary>
    /// Delegates built once and reused, so each parallel flush does not allocate new closures.
    /// </summary>
    private Func<double>? _cpuInit;
    private Action<double>? _cpuDone;
    private Func<IChannelDecoder, ParallelLoopState, double, double>? _flushBody;
    /// <summary>
    /// Radius around PriorityHz that counts as the TRX channel, also used as the sweep exclusion
    /// radius; BuildDiagnostics reuses the same value as a 60 s window length.
    /// </summary>
    public const double TrxChannelHz = 60.0;
    private bool _fbApplied;
    /// <summary>
    /// Subtracted from a bin SNR to get the SNR-500 figure used by the sieve and the new-channel
    /// floor; SnrWindowFrames is the frame count passed to RecentMaxDbAt.
    /// </summary>
    public const double BinToSnr500Db = 14.0;
    public const int SnrWindowFrames = 24;
    public const double SieveCreateMarginDb = 1.0;
    public const double SieveMinAgeSec = 2.0;
    public static Action<string>? DiagLog;        // channel-lifecycle diagnostics
    /// <summary>
    /// Timestamp and processed-sample count at BeginBlock; EndBlock derives wall time and processed
    /// audio seconds from them.
    /// </summary>
    private long _blockT0, _blockS0;
    public double LastBlockMs => _dBlockMs;
    /// <summary>
    /// Returns the longest block in milliseconds since the previous call and resets it. The value
    /// is kept as whole microseconds in a long so Interlocked can read and swap it.
    /// </summary>
    public double TakeMaxBlockMs() => Interlocked.Exchange(ref _dBlockMaxUs, 0) / 1000.0;
    public double ProcessedSec => (_samples + _txSamples) / SampleRate;
    public int ChannelCountDiag => _channels.Count;
    public int MaxChannelsDiag => MaxCh;
    private double _dBlockMs; private long _dBlockMaxUs;
    /// <summary>
    /// True on the thread running the current block. Parallel.ForEach may run part of the work on
    /// that thread; WorkerCpuInit then returns NaN so that CPU is not counted twice, once as own
    /// CPU and once as worker CPU.
    /// </summary>
    [ThreadStatic]private static bool t_blockThread;
    private double _blockCpu0;
    private long _workerCpu100ns;
    /// <summary>
    /// Numeric marker of the pipeline stage currently running, written at fixed points so another
    /// thread can see where processing is.
    /// </summary>
    public static volatile int DiagPhase;
    public static Func<double, double>? TestDecoderCpuFilter;
    private const int DiagSlots = 8;

    public double DecoderCpuTotalSec { get; private set; }
    public double LastBlockOwnCpuSec { get; private set; }
    public double LastBlockWorkerCpuSec { get; private set; }
    public static Action<SkimmerEngine>? TestBlockHook { get; set; }
    public long TicksChannels { get; private set; }
    public long TicksSpectrum { get; private set; }

    private void RunOrQueue(Action a)
    {
        // Monitor.TryEnter does not wait: if a block is running the action is queued instead, and
        // it waits until the next Process or ProcessComplex call, however long that takes.
        if (Monitor.TryEnter(_lock))
        {
            try { a(); }
            finally { Monitor.Exit(_lock); }
        }
        else _pendingCmds.Enqueue(a);
    }

    /// <summary>
    /// Drains every queued action in order; called only from BeginBlock, so it always runs while
    /// _lock is held.
    /// </summary>
    private void RunPending()
    {
        while (_pendingCmds.TryDequeue(out var a)) a();
    }

    private void BeginBlock()
    {
        // Pending commands run first so that option, center and decoder changes apply before any
        // sample of this block is processed.
        RunPending();
        Calls.NowSec = _samples / SampleRate;
        _blockT0 = System.Diagnostics.Stopwatch.GetTimestamp();
        _blockS0 = _samples + _txSamples;
        t_blockThread = true;
        _blockCpu0 = DaldeLia.Core.Threading.ThreadCpu.NowSec();
        DiagPhase = 1;
        TestBlockHook?.Invoke(this);
        DiagPhase = 2;
    }

    /// <summary>Channels per decoder kind (Classic, Viterbi).</summary>
    public (int Classic, int Viterbi) KindCounts()
    {
        // Counts only ChannelDecoder instances; decoders made by a custom factory are left out,
        // and any kind other than Classic is counted as Viterbi.
        int classic = 0, viterbi = 0;
        foreach (var c in _channels)
            if (c is ChannelDecoder d)
            {
                if (d.Kind == CwDecoderKind.Classic) classic++;
                else viterbi++;
            }
        return (classic, viterbi);
    }

    /// <summary>
    /// Returns the worker thread's CPU time at the start, or NaN on the block thread, whose CPU is
    /// measured by BeginBlock and EndBlock.
    /// </summary>
    private double WorkerCpuInit() => !t_blockThread ? DaldeLia.Core.Threading.ThreadCpu.NowSec() : double.NaN;

    private void WorkerCpuDone(double t0)
    {
        if (double.IsNaN(t0)) return;
        double sec = DaldeLia.Core.Threading.ThreadCpu.NowSec() - t0;
        // Adds in 100 ns units through Interlocked because several workers may finish at once;
        // 0.0123 s, for example, adds 123000.
        if (sec > 0) Interlocked.Add(ref _workerCpu100ns, (long)(sec * 1e7));
    }

    /// <summary>
    /// Closes a block: wall time and CPU time (own thread plus workers) go to the governor, then
    /// the Classic fallback is applied if the governor changed it, and snapshots are rebuilt when
    /// due.
    /// </summary>
    private void EndBlock()
    {
        DiagPhase = 20;
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        double wallSec = (double)(now - _blockT0) / System.Diagnostics.Stopwatch.Frequency;
        double ownCpu = DaldeLia.Core.Threading.ThreadCpu.NowSec() - _blockCpu0;
        t_blockThread = false;
        double workerCpu = Interlocked.Exchange(ref _workerCpu100ns, 0) * 1e-7;
        double cpu = ownCpu + workerCpu;
        LastBlockOwnCpuSec = ownCpu;
        LastBlockWorkerCpuSec = workerCpu;
        if (TestDecoderCpuFilter is not null && !double.IsNaN(cpu)) cpu = TestDecoderCpuFilter(cpu);
        if (!double.IsNaN(cpu)) DecoderCpuTotalSec += cpu;
        Governor.ViterbiSelected = ChannelDecoder.DecoderKind == CwDecoderKind.Viterbi;
        Governor.ReportTx(_txActive || _blanker.TxActive);
        Governor.Report(wallSec, (_samples + _txSamples - _blockS0) / SampleRate, cpu);
        if (DaldeLia.Core.Diagnostics.ThrottleDiag.Enabled) DiagBlock(wallSec);
        // Applying the fallback here, right after the governor report, lets a switch to Classic
        // take effect before the next block's samples.
        if (Governor.ClassicFallback != _fbApplied) ApplyFallback();
        // Stopwatch ticks × 10 ≥ ticks per second means at least 0.1 s since the last build, so
        // snapshots and diagnostics are rebuilt at most ten times per second.
        if (_opt.PublishSnapshots && (now - _lastPublishTicks) * 10 >= System.Diagnostics.Stopwatch.Frequency)
        {
            _lastPublishTicks = now;
            _published = BuildSnapshots(_opt.PublishHiddenText);
            _publishedDiag = BuildDiagnostics();
        }
    }

    /// <summary>
    /// Slot index is ProcessedSec / 0.25, and the ring position is that modulo 8. Example: 10.3 s
    /// gives slot 41 at position 1; the oldest position, 2, holds counters taken at slot 34 (8.5
    /// s), so NewCh2s and Hist2s cover about the last 2 s.
    /// </summary>
    private void DiagBlock(double procSec)
    {
        double ms = procSec * 1e3;
        _dBlockMs = ms;
        long us = (long)(ms * 1e3);
        if (us > Interlocked.Read(ref _dBlockMaxUs)) Interlocked.Exchange(ref _dBlockMaxUs, us);
        long slot = (long)(ProcessedSec / 0.25);
        if (slot != _dSlot)
        {
            // On a jump of more than eight slots only the current slot is initialised; otherwise
            // each skipped slot gets the current counters as its baseline.
            long first = _dSlot < 0 || slot < _dSlot || slot - _dSlot > DiagSlots ? slot : _dSlot + 1;
            for (long s = first; s <= slot; s++)
            {
                int m0 = (int)(s % DiagSlots);
                _dSlotCreated[m0] = ChannelsCreated; _dSlotHist[m0] = HistoryJobsRun; _dSlotMaxMs[m0] = 0;
            }
            if (_dSlot < 0 || slot < _dSlot)
                for (int i = 0; i < DiagSlots; i++) { _dSlotCreated[i] = ChannelsCreated; _dSlotHist[i] = HistoryJobsRun; }
            _dSlot = slot;
        }
        int cur = (int)(slot % DiagSlots);
        if (ms > _dSlotMaxMs[cur]) _dSlotMaxMs[cur] = ms;
        // GC, thread-pool and window figures are gathered only when the governor has events
        // waiting to be logged.
        if (Governor.PendingChanges == 0) return;
        int old = (int)((slot + 1) % DiagSlots);                 // oldest slot of the last 2 s
        double maxMs = 0;
        for (int i = 0; i < DiagSlots; i++) if (_dSlotMaxMs[i] > maxMs) maxMs = _dSlotMaxMs[i];
        int g0 = GC.CollectionCount(0), g1 = GC.CollectionCount(1), g2 = GC.CollectionCount(2);
        long gp = GC.GetTotalPauseDuration().Ticks;
        long tpP = System.Threading.ThreadPool.PendingWorkItemCount;
        int tpT = System.Threading.ThreadPool.ThreadCount;
        // Each pending event is copied, filled with the block context and pushed to ThrottleDiag;
        // the pending list is then cleared.
        foreach (var ev in Governor.PendingSpan)
        {
            var e = ev;
            e.BlockMs = (float)ms;
            e.BlockMax2sMs = (float)maxMs;
            e.SignalSec = (float)ProcessedSec;
            e.NewCh2s = (int)(ChannelsCreated - _dSlotCreated[old]);
            e.Hist2s = (int)(HistoryJobsRun - _dSlotHist[old]);
            e.Channels = _channels.Count; e.MaxCh = MaxCh;
            e.Gc0 = g0; e.Gc1 = g1; e.Gc2 = g2; e.GcPauseTicks = gp;
            e.TpPending = tpP; e.TpThreads = tpT;
            DaldeLia.Core.Diagnostics.ThrottleDiag.Push(in e);
        }
        Governor.ClearPending();
    }

    /// <summary>
    /// Snapshots are sorted by frequency. Visible channels always carry their full texts; hidden
    /// ones carry empty texts unless includeHiddenText is set, in which case their texts come from
    /// _hiddenText.
    /// </summary>
    private List<ChannelSnapshot> BuildSnapshots(bool includeHiddenText)
    {
        var list = new List<ChannelSnapshot>(_channels.Count);
        foreach (var c in _channels.OrderBy(c => c.FrequencyHz))
        {
            string text, cq; long total, pendMs;
            if (c.Visible) (text, total, cq, pendMs) = c.Texts;
            else if (!includeHiddenText) { text = ""; total = c.TextTotal; cq = ""; pendMs = 0; }
            else
            {
                // cache is updated only when the decoder has new bytes (#10):
                // swapping 100+ unchanged strings per UI snapshot was noticeable GC load
                total = c.TextTotal;
                // The cached texts stay valid while TextTotal is unchanged; reading c.Texts only
                // on change keeps unchanged hidden channels from producing new strings on every
                // build.
                if (_hiddenText.TryGetValue(c.Id, out var cached) && cached.Total == total)
                    (text, cq, pendMs) = (cached.Dec, cached.Pend, cached.Pendable);
                else
                {
                    (text, total, cq, pendMs) = c.Texts;
                    _hiddenText[c.Id] = (total, text, cq, pendMs);
                }
            }
            // The pending word is shown only for visible channels, with the control characters
            // U+0001 and U+0003 shown as middle dots.
            list.Add(new ChannelSnapshot(c.Id, c.FrequencyHz, c.Speed, c.DisplaySnrDb, c.KeyDown, text, total, c.Confidence, c.Visible,
                c.Visible ? c.PendingWord.Replace('\u0001', '·').Replace('\u0003', '·') : "", c.WordConfidence, c.Mode, cq, pendMs, c.CallQuality, WordQ(c.Id), CharQ(c.Id), c.MeasureFresh));
        }
        return list;
    }

    /// <summary>UI snapshot directly from current state (otherwise only after the throttle).</summary>
    public IReadOnlyList<ChannelSnapshot> SnapshotNow()
    {
        // Takes _lock, so it waits for a running block; Published is the variant that does not
        // wait.
        lock (_lock) return BuildSnapshots(_opt.PublishHiddenText);
    }

    public EngineDiagnostics GetDiagnostics()
    {
        lock (_lock) return BuildDiagnostics();
    }

    /// <summary>Diagnostics snapshot without lock (caller holds _lock).</summary>
    private EngineDiagnostics BuildDiagnostics()
    {
        // Churn older than 60 s of engine time is dropped, and the counts are scaled to a per-60 s
        // rate over the elapsed time, clamped to 1..60 s. Example: 15 creations after 30 s give
        // frac 0.5 and a rate of 30.
        long trxSamples = (long)(TrxChannelHz * SampleRate);
        while (_churn.Count > 0 && _samples - _churn.Peek().T > trxSamples) _churn.Dequeue();
        int created = 0, removed = 0;
        foreach (var e in _churn) if (e.Created) created++; else removed++;
        double frac = Math.Min(TrxChannelHz, Math.Max(1.0, _samples / SampleRate)) / TrxChannelHz;
        return new EngineDiagnostics(
            _samples / SampleRate, _channels.Count, _channels.Count(c => c.Visible),
            ChannelsCreated, ChannelsRemoved, created / frac, removed / frac, new Dictionary<string, long>(_removedBy),
            CooldownBlocks, NonCwBlocks, _opt.NonCwDetection ? _noncw.Regions() : new List<(double, double)>(),
            Governor.Load, Governor.Level, Governor.Describe(), Governor.MaxLevelReached,
            Governor.BacklogSec, HistoryJobsRun, _carriers.Count, CarrierBlocks);
    }

    /// <summary>
    /// Updates the removal statistics and cooldown lists only; each caller removes the channel and
    /// its per-id state itself.
    /// </summary>
    private void NoteRemoved(IChannelDecoder c, string reason, bool cool)
    {
        ChannelsRemoved++;
        _removedBy[reason] = _removedBy.GetValueOrDefault(reason) + 1;
        _churn.Enqueue((_samples, false));
        if (cool && _opt.ChurnCooldownSec > 0) _cool.Add((c.FrequencyHz, _samples));
        // Displaced and sieved channels enter the eviction cooldown whatever the cool flag is, so
        // a frequency just freed for another channel is not taken again at once.
        if ((reason is "displaced" or "Sieve") && EvictCooldownSec > 0) _evictCool.Add((c.FrequencyHz, _samples)); // displaced and sieved decoders cool too
    }

    /// <summary>Frequency still in the eviction or churn cooldown of a removed channel?</summary>
    private bool Cooling(double hz)
    {
        // Both lists are pruned by age first, then a frequency within MergeHz of any entry cools.
        // Only hits in the eviction list count in EvictCooldownBlocks; callers count other blocks
        // themselves. At 12 kHz, a 20 s eviction cooldown is 240000 samples.
        if (_evictCool.Count > 0)
        {
            long evictLim = (long)(EvictCooldownSec * SampleRate);
            _evictCool.RemoveAll(x => _samples - x.At > evictLim);
            foreach (var (h, _) in _evictCool)
                if (Math.Abs(h - hz) < _opt.MergeHz) { EvictCooldownBlocks++; return true; }
        }
        if (_opt.ChurnCooldownSec <= 0 || _cool.Count == 0) return false;
        long lim = (long)(_opt.ChurnCooldownSec * SampleRate);
        _cool.RemoveAll(x => _samples - x.At > lim);
        foreach (var (h, _) in _cool)
            if (Math.Abs(h - hz) < _opt.MergeHz) return true;
        return false;
    }

    /// <summary>Token bucket for new channels (rate <see cref="NewChannelsPerSec"/>, burst <see cref="NewChannelBurst"/>).</summary>
    private bool RateOk()
    {
        // Tokens refill with engine time at NewChannelsPerSec, capped at NewChannelBurst; this
        // call only tests, and TakeToken spends. Example: 12 per second and 0.25 s since the last
        // call add 3 tokens. A rate of zero or less disables the bucket.
        if (NewChannelsPerSec <= 0) return true;
        if (double.IsNaN(_tokens)) { _tokens = NewChannelBurst; _tokenT = _samples; }
        _tokens = Math.Min(NewChannelBurst, _tokens + (_samples - _tokenT) / SampleRate * NewChannelsPerSec);
        _tokenT = _samples;
        return _tokens >= 1;
    }

    private void TakeToken()
    {
        // Never goes below zero, and does nothing while the bucket is disabled or not yet started.
        if (NewChannelsPerSec > 0 && !double.IsNaN(_tokens)) _tokens = Math.Max(0, _tokens - 1);
    }

    public double RateTokensDiag => _tokens;
    public static bool SteadyRemoval { get; set; }
    public long CarrierBlocks { get; private set; }
    public int CarrierCount => _carriers.Count;

    /// <summary>Keying check: an unkeyed steady carrier is remembered for 30 s and blocks new channels.</summary>
    private bool Keyed(double hz, bool recheck = false)
    {
        // True means the frequency may be used. A known carrier within two bins that was measured
        // less than 0.5 s ago is blocked without measuring again unless recheck is set. A NaN
        // keying depth also blocks. Known carriers expire 30 s after they were last seen steady.
        if (!KeyingCheck) return true;
        long now = _samples;
        long life = (long)(30 * SampleRate);
        if (_carriers.Count > 0) _carriers.RemoveAll(x => now - x.Steady > life);
        Carrier? known = null;
        foreach (var k in _carriers)
            if (Math.Abs(k.Hz - hz) <= 2 * BinHz) { known = k; break; }
        if (known is not null && !recheck && now - known.Checked < (long)(0.5 * SampleRate)) { CarrierBlocks++; return false; }
        double depth = _peaks.KeyingDepthDbAt(hz, out double level);
        if (double.IsNaN(depth)) return false;
        // Hysteresis: a new line passes when its level is below CarrierMinDb, a known carrier only
        // when it falls 3 dB lower. Example with defaults: level 2 dB passes when new but is
        // blocked when known (floor 0 dB); a swing of 9 dB ≥ 8 dB passes and forgets the carrier.
        if (depth >= KeyDepthDb || level < (known is not null ? CarrierMinDb - 3 : CarrierMinDb))
        {
            if (known is not null) _carriers.Remove(known);
            return true;
        }
        if (known is null)
        {
            known = new Carrier { Hz = hz };
            _carriers.Add(known);
            DiagLog?.Invoke($"{now / SampleRate:F2} s continuous carrier {hz:F1} Hz (swing {depth:F1} dB)");
        }
        known.Steady = known.Checked = now;
        CarrierBlocks++;
        return false;
    }

    private bool NonCw(double hz) => _opt.NonCwDetection && _noncw.IsNonCw(hz);

    /// <summary>Active number of decoder channels, GUI limit capped (#28).</summary>
    private int MaxCh => LoadGovernor.ManualDecoders
        ? Math.Max(1, Math.Min(IsComplex ? Math.Min(_opt.MaxChannelsIq, 400) : _opt.MaxChannels, UserMaxDecoders))
        : Governor.MaxChannels(IsComplex ? Math.Min(Math.Min(_opt.MaxChannelsIq, 400), UserMaxDecoders) : _opt.MaxChannels);
    /// <summary>Effective limit of this block (for load logging).</summary>
    public int MaxChannelsNow => MaxCh;
    public long ManualClosed { get; private set; }   // MANUAL_DECODER_LIMIT: channels closed at lowered limit
    public long ManualCapBlocks { get; private set; }// MANUAL_DECODER_LIMIT: blocked by list cap (slow cycle)

    /// <summary>MANUAL_DECODER_LIMIT: instantly close excess channels when the GUI limit drops (from v0.25.20
    /// respects the pin channel – TRX channels are only closed as a last resort and at least after the visible ones).</summary>
    private void TrimManual(int limit, string why)
    {
        // Removes channels one at a time until the count fits, each time the one with the smallest
        // key. TRX channels, channels ever visible and higher SNRs sort later, so they go last.
        limit = Math.Max(0, limit);
        while (_channels.Count > limit)
        {
            IChannelDecoder? victim = null;
            (int priority, int visible, double snr, long lastPeak) victimKey = default;
            foreach (var c in _channels)
            {
                bool vis = _stats.TryGetValue(c.Id, out var vs) && vs.EverVisible || c.Visible;
                double snr = double.IsNaN(c.DisplaySnrDb) ? double.NegativeInfinity : c.DisplaySnrDb;
                // Tuples compare field by field: non-TRX before TRX, never-visible before
                // ever-visible, then lower SNR (NaN counts as −∞), then an older last-peak sample.
                var key = (AtTrx(c) ? 1 : 0, vis ? 1 : 0, snr,
                    _lastPeakSample.GetValueOrDefault(c.Id));
                if (victim is null || key.CompareTo(victimKey) < 0) { victim = c; victimKey = key; }
            }
            if (victim is null) break;
            DiagLog?.Invoke($"{_samples / SampleRate:F2} s Channel {victim.Id} {victim.FrequencyHz:F1} Hz removed: {why}" +
                $" visible={victim.Visible} Text=\"{victim.TextWithTotal.Text}\"");
            NoteRemoved(victim, "Dec. limit", false);
            // Removes every per-id trace of the victim, including queued history jobs and the
            // unprimed mark; no cooldown entry is made.
            _jobs.RemoveAll(j => ReferenceEquals(j.C, victim));
            _unprimed.Remove(victim);
            _lastPeakSample.Remove(victim.Id);
            _stats.Remove(victim.Id); _hiddenText.Remove(victim.Id);
            _wordQ.TryRemove(victim.Id, out _); _charQ.TryRemove(victim.Id, out _); _indep.Remove(victim.Id);
            _channels.Remove(victim);
            ManualClosed++;
        }
    }

    public SkimmerEngine(int inputSampleRate, SkimmerOptions? options = null)
        : this(inputSampleRate, complex: false, options) { }

    /// <summary>I/Q pipeline at e.g. 192 kHz: analyzer FFT, resampler line-through @ 12 kHz, filter ±50 Hz, signed offsets.</summary>
    public static SkimmerEngine CreateComplex(double sampleRate, SkimmerOptions? options = null)
        => new(sampleRate, complex: true, options);

    /// <summary>
    /// Real input is resampled to a fixed 12 kHz and SampleRate is set to that; complex input keeps
    /// its own rate and needs no resampler.
    /// </summary>
    private SkimmerEngine(double inputRate, bool complex, SkimmerOptions? options)
    {
        _opt = options ?? new SkimmerOptions();
        IsComplex = complex;
        if (!complex) { _resampler = new Resampler((int)inputRate); SampleRate = 12000.0; }
        else SampleRate = inputRate;
        // FFT size comes from the options, else is suggested for complex mode, else 2048; hop
        // defaults to a quarter of the FFT.
        int fft = _opt.FftSize > 0 ? _opt.FftSize : complex ? SpectrumAnalyzer.SuggestFftSize(SampleRate) : 2048;
        int hop = _opt.Hop > 0 ? _opt.Hop : fft / 4;
        _spectrum = new SpectrumAnalyzer(SampleRate, fft, hop, complex);
        // The detector gets a frame rate of SampleRate / hop, for example 12000 / 512 ≈ 23.4
        // frames per second with the real defaults.
        _peaks = new PeakDetector(_spectrum.BinHz, _spectrum.BinCount, _spectrum.FirstBinHz, SampleRate / hop)
        {
            PersistThresholdDb = _opt.PersistThresholdDb,
            MinHz = !double.IsNaN(_opt.MinHz) ? _opt.MinHz
                : complex ? -0.45 * SampleRate : 200.0,   // classic: CW band from 200 Hz
            MaxHz = !double.IsNaN(_opt.MaxHz) ? _opt.MaxHz
                : complex ? 0.45 * SampleRate : 3000.0,   // classic: up to 3 kHz
            ThresholdDb = _opt.DetectThresholdDb,
            ExcludeAroundZeroHz = complex ? DcExcludeHz : 0.0,             // DC region only in complex (#25)
        };
        // History length in samples; for example, 10 s at 12 kHz would be 120000 floats for each
        // of the re and gain arrays.
        int histLen = (int)(_opt.HistorySec * SampleRate);
        _history = new float[histLen];
        _historyIm = new float[complex ? histLen : 0];
        _histGain = new float[histLen];
        _blanker = new ImpulseBlanker(SampleRate, complex, 200.0, 3000.0)
            { TxDetection = _opt.TxDetection };
        _agc = new InputAgc(SampleRate);
        // With the 2 s default at 192 kHz, alpha is 1/384000, and the warm-up lasts 384000 samples
        // of cumulative averaging.
        _dcAlpha = 1.0 / (DcTauSec * SampleRate);   // 2 s time constant (#26)
        _dcWarm = (long)(DcTauSec * SampleRate);    // cumulative mean until settled
        // The non-CW detector watches 200 Hz beyond each side of the peak range.
        _noncw = new NonCwDetector(_spectrum.BinCount, _spectrum.BinHz, _spectrum.FirstBinHz, SampleRate / hop)
        { MinHz = _peaks.MinHz - 200, MaxHz = _peaks.MaxHz + 200, ExcludeAroundZeroHz = complex ? DcExcludeHz : 0.0 };
        Governor.Enabled = _opt.AdaptiveLoad;
        Governor.DisplayFirst = _opt.DisplayThrottle;
        _centerHz = _opt.CenterHz;
    }

    /// <summary>Absolute RF frequency of the zero spectrum (settings/RBN): new center in IQ mode (baseband = RF − Center),
    /// display range and stored measurement RFs shift by the change. 0 = unknown (WAV mode).</summary>
    public void SetCenterHz(double hz)
    {
        // A move of more than 1 Hz from a known center clears all channels and restarts the
        // governor's grace time. The first center after an unknown one keeps the channels. In both
        // cases detected digital groups are cleared and channels inside lock segments around the
        // new center are closed.
        RunOrQueue(() =>
        {
            bool wasSet = double.IsFinite(_centerHz) && _centerHz > 0;
            bool moved = wasSet && Math.Abs(hz - _centerHz) > 1.0;
            // Unknown→RF (first Network/Auto frame): same tuning – do NOT restart (#22)
            if (moved) Governor.RestartGrace();
            _centerHz = hz;
            if (moved) ClearChannelsCore(); // tune jump: old decoders hold pre-tune dead time (#12)
            _ft8.Clear();
            CloseLocked("Lock (Middle)");   // fixed lock segments around the new center (#27)
        });
    }

    /// <summary>Outside the region CW segment (center known)? (#27)</summary>
    private bool OutsideCw(double offsetHz)
        => IsComplex && _opt.CwSegmentsOnly &&
        _opt.CwRegion is >= 1 and <= 3 && double.IsFinite(_centerHz) && _centerHz > 0 &&
        !DaldeLia.Core.Sdr.BandPlan.IsInCwSegment(_centerHz + offsetHz, _opt.CwRegion);

    /// <summary>Offset inside a fixed digital segment (center known)? (#27)</summary>
    private bool FixedLocked(double offsetHz)
        => IsComplex && double.IsFinite(_centerHz) && _centerHz > 0 &&
           DaldeLia.Core.Sdr.DigitalModeLock.Contains(_centerHz + offsetHz);

    /// <summary>Offset in a digital lock segment – fixed FT8 or FT4/FT8 group from the detector.</summary>
    private bool Locked(double offsetHz) =>
        FixedLocked(offsetHz) || _ft8.IsLocked(offsetHz, _samples / SampleRate);

    /// <summary>Immediately close active decoders in a lock segment (setting changed, dwell expired, region mismatch).</summary>
    private void CloseLocked(string why)
    {
        // Expired FT8/FT4 groups are dropped first so Locked uses current groups; candidates in
        // locked regions are then discarded as well.
        double t = _samples / SampleRate;
        _ft8.Expire(t);
        _candidates.RemoveAll(c => Locked(c.Hz));
        // Walks backwards so RemoveAt does not shift entries that are still to be checked.
        for (int i = _channels.Count - 1; i >= 0; i--)
        {
            var c = _channels[i];
            if (!Locked(c.FrequencyHz)) continue;
            DigitalLockBlocks++;
            DiagLog?.Invoke($"{t:F2} s Channel {c.Id} {c.FrequencyHz:F1} Hz removed: {why}");
            NoteRemoved(c, "Lock", false);
            _jobs.RemoveAll(j => ReferenceEquals(j.C, c));
            _unprimed.Remove(c);
            _lastPeakSample.Remove(c.Id);
            _stats.Remove(c.Id); _hiddenText.Remove(c.Id);
            _wordQ.TryRemove(c.Id, out _); _charQ.TryRemove(c.Id, out _); _indep.Remove(c.Id);
            _channels.RemoveAt(i);
        }
    }

    /// <summary>Latest channel snapshots for the UI (race-free copy, no lock in the hot path).</summary>
    public IReadOnlyList<ChannelSnapshot> Published => _published;
    /// <summary>Latest engine diagnostics (GUI/log, no lock in the hot path).</summary>
    public EngineDiagnostics PublishedDiagnostics => _publishedDiag;
    private volatile EngineDiagnostics _publishedDiag;
    /// <summary>Time of the last snapshot production (throttles the UI copy – #10).</summary>
    private long _lastPublishTicks;

    /// <summary>Apply GUI sensitivity directly to the active engine (decoder copy already changes on start).</summary>
    public void SetSensitivity(Sensitivity s) => RunOrQueue(() =>
    {
        // Updates the shared options, then pushes the detection and word thresholds to the
        // detector and to every running channel.
        _opt.ApplySensitivity(s);
        _peaks.ThresholdDb = _opt.DetectThresholdDb;
        foreach (var c in _channels) c.WordThreshold = _opt.WordThreshold;
    });

    /// <summary>Reset all channels at once (band switch). History/buffer are kept.</summary>
    public void ResetChannels() => RunOrQueue(() => { ClearChannelsCore(); Governor.RestartGrace(); });

    /// <summary>Remove all channels + tracking state and clear the history buffer. Caller holds _lock.</summary>
    private void ClearChannelsCore()
    {
        // Clears every per-channel collection plus sweep tracks, cooldowns, carrier memory, keying
        // state and digital groups.
        _channels.Clear(); _jobs.Clear(); _unprimed.Clear(); _stats.Clear(); _lastPeakSample.Clear();
        _candidates.Clear(); _tracks.Clear(); _cool.Clear(); _evictCool.Clear(); _hiddenText.Clear(); _indep.Clear(); Calls.Clear(); _carriers.Clear();
        _peaks.ResetKeying();
        _ft8.Clear();
        // Zeroes the history ring while _samples and _histWrite keep counting, so channels primed
        // right after a clear read silence for the span that was cleared.
        Array.Clear(_history); Array.Clear(_historyIm);
        // Replaced at once so the UI sees an empty list without waiting for the next publish.
        _published = Array.Empty<ChannelSnapshot>();
    }

    /// <summary>Real audio input (resampled to 12 kHz).</summary>
    public void Process(ReadOnlySpan<float> input)
    {
        // Resampling happens before the lock is taken, so callers waiting on _lock are not held up
        // by it.
        if (IsComplex) throw new InvalidOperationException("Engine expects I/Q data (ProcessComplex).");
        _buf.Clear();
        _resampler.Process(input, _buf);
        lock (_lock)
        {
            BeginBlock();
            // Blanker switches are copied from the options once per block, so option changes apply
            // at block boundaries.
            _blanker.Enabled = _opt.ImpulseBlanker;
            _blanker.TxDetection = _opt.TxDetection;
            foreach (float s in _buf) Step(s, 0f);
            EndBlock();
        }
    }

    /// <summary>Interleaved I/Q input with DC removal.</summary>
    public void ProcessComplex(Span<float> interleavedIq)
    {
        if (!IsComplex) throw new InvalidOperationException("Engine expects real data (Process).");
        lock (_lock)
        {
            BeginBlock();
            _blanker.Enabled = _opt.ImpulseBlanker;
            _blanker.TxDetection = _opt.TxDetection;
            // Walks pairs; a trailing odd value without its partner is ignored.
            for (int k = 0; k + 1 < interleavedIq.Length; k += 2)
            {
                float i = interleavedIq[k];
                float q = interleavedIq[k + 1];
                // The DC estimate is frozen during transmit so transmit samples do not shift the
                // mean. In warm-up alpha is 1/1, 1/2, 1/3 and so on, which gives the exact mean of
                // all samples so far.
                if (!_blanker.LastTx)
                {
                    double alpha = _dcN >= _dcWarm ? _dcAlpha : 1.0 / ++_dcN;
                    _dcRe += alpha * (i - _dcRe);
                    _dcIm += alpha * (q - _dcIm);
                }
                Step((float)(i - _dcRe), (float)(q - _dcIm));
            }
            EndBlock();
        }
    }

    private void Step(float re, float im)
    {
        // The blanker runs first on every sample. Transmit samples stop there: they advance
        // neither _samples nor the history, AGC or spectrum.
        _blanker.Process(ref re, ref im);
        if (_blanker.LastTx)
        {
            // At the start of transmit the chunk is flushed so channels get all audio from before
            // it, and each channel is interrupted once.
            if (!_txActive)
            {
                FlushChunk();
                _txActive = true;
                foreach (var c in _channels) c.Interrupt();
            }
            // Refreshes the wall clock on every 1024th transmit sample, when the low ten bits of
            // the counter are zero.
            if ((_txSamples++ & 1023) == 0) _lastStepMs = Environment.TickCount64;
            return;
        }
        _txActive = false;
        bool blanked = _blanker.LastBlanked;
        // While the blanker holds (pending or hang), the AGC processes the sample without adapting
        // its gain, and the sample is kept out of the spectrum below but still recorded.
        bool hold = _blanker.LastPending || _blanker.LastHang;
        if (hold)
        {
            _agc.Frozen = true;
            _agc.Process(ref re, ref im);
            _agc.Frozen = false;
        }
        else _agc.Process(ref re, ref im);
        _history[_histWrite] = re;
        if (IsComplex) _historyIm[_histWrite] = im;
        _histGain[_histWrite] = (float)_agc.GainDb;
        // The ring wraps, so the write position always points at the oldest sample.
        _histWrite = (_histWrite + 1) % _history.Length;
        _samples++;
        // Flushes before writing, so a full buffer of 4096 is processed before this sample is
        // stored.
        if (_cN == _cRe.Length) FlushChunk();
        _cRe[_cN] = re; _cIm[_cN] = im; _cBl[_cN] = blanked;
        _cN++;
        // Push returns true when a frame is complete. The chunk is flushed first so all channels
        // have consumed every sample up to this frame before OnSpectrum changes the channel list.
        if (!hold && _spectrum.Push(re, im))
        {
            FlushChunk();
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            DiagPhase = 10;
            OnSpectrum();
            DiagPhase = 2;
            TicksSpectrum += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
        }
    }

    public void Flush()
    {
        // Public entry to push buffered samples to the channels outside a block; it takes _lock.
        lock (_lock) FlushChunk();
    }

    private void FlushChunk()
    {
        // _cN is reset before processing, so the buffer counts as consumed even if a channel
        // throws. The previous DiagPhase is restored afterwards.
        int n = _cN;
        if (n == 0) return;
        _cN = 0;
        int phase = DiagPhase;
        DiagPhase = 3;
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        try { FlushCore(n); }
        finally
        {
            TicksChannels += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            DiagPhase = phase;
        }
    }

    /// <summary>Feed the buffered chunk to all primed channels (parallel from <see cref="ParallelMinChannels"/> channels).</summary>
    private void FlushCore(int n)
    {
        // Channels waiting for priming are skipped; their prime later reads the most recent
        // history, which already holds these samples.
        IReadOnlyList<IChannelDecoder> live = _channels;
        if (_unprimed.Count != 0)
        {
            _liveBuf.Clear();
            foreach (var c in _channels) if (!_unprimed.Contains(c)) _liveBuf.Add(c);
            live = _liveBuf;
        }
        // Parallel only for at least ParallelMinChannels channels and more than one CPU. Each
        // channel processes the whole chunk in order on one thread, so sample order per channel is
        // kept.
        if (live.Count >= ParallelMinChannels && Environment.ProcessorCount > 1)
        {
            _flushN = n;
            _cpuInit ??= new Func<double>(WorkerCpuInit);
            _cpuDone ??= new Action<double>(WorkerCpuDone);
            // Reads _flushN and the shared arrays at run time; they stay unchanged until ForEach
            // returns, because the block thread waits for it.
            _flushBody ??= (ch, _, t0) =>
            {
                int count = _flushN;
                float[] re = _cRe, im = _cIm;
                bool[] bl = _cBl;
                for (int i = 0; i < count; i++) ch.Process(re[i], im[i], bl[i]);
                return t0;
            };
            Parallel.ForEach(live, ParallelOpts, _cpuInit, _flushBody, _cpuDone);
            return;
        }
        foreach (var c in live)
            for (int i = 0; i < n; i++) c.Process(_cRe[i], _cIm[i], _cBl[i]);
    }

    public IReadOnlyList<ChannelSnapshot> GetChannels(bool includeHidden = false)
    {
        // Built fresh under _lock; unlike BuildSnapshots it always reads full texts, and it
        // filters hidden channels out unless includeHidden is set.
        lock (_lock)
            return _channels.Where(c => includeHidden || c.Visible).OrderBy(c => c.FrequencyHz).Select(c =>
            {
                var (text, total, cq, pendMs) = c.Texts;
                return new ChannelSnapshot(c.Id, c.FrequencyHz, c.Speed, c.DisplaySnrDb, c.KeyDown, text, total, c.Confidence, c.Visible,
                    c.PendingWord.Replace('\u0001', '·').Replace('\u0003', '·'), c.WordConfidence, c.Mode, cq, pendMs, c.CallQuality, WordQ(c.Id), CharQ(c.Id), c.MeasureFresh);
            }).ToList();
    }

    /// <summary>One FFT frame: peak tracking, channel creation, history jobs, visibility and removal.</summary>
    private void OnSpectrum()
    {
        // Frame handling order: AGC compensation, peak detection, sweep filtering, peak
        // assignment, candidates, persistent lines, history jobs, presence, visibility and finally
        // removal.
        float[] db = _spectrum.SpectrumDb;
        double agc = _agc.GainDb;
        double dAgc = agc - _lastAgcDb;
        // The detector and channel levels are corrected only when the gain has moved more than 0.5
        // dB since the last correction, so small steps add up until they pass that. Example: +6 dB
        // scales levels by 10^(6/20) ≈ 2.0.
        if (Math.Abs(dAgc) > 0.5)
        {
            _peaks.Shift(dAgc);
            double scale = Math.Pow(10.0, dAgc / 20.0);
            foreach (var c in _channels) c.ScaleLevels(scale);
            _lastAgcDb = agc;
        }
        var raw = _peaks.Process(db, _spectrum.SpectrumLin);
        FlushTraces();
        if (_opt.NonCwDetection) _noncw.Process(_peaks.ExcessLin);
        UpdateTracks(raw, out var sweepHz);
        // Peaks within 1.5 bins of an active sweeper are dropped before assignment and candidate
        // handling.
        var peaks = raw.Where(p => !sweepHz.Any(h => Math.Abs(h - p.FrequencyHz) < 1.5 * BinHz)).ToList();
        if (SpectrumReady is not null)
        {
            // Subscribers get their own copies of the spectrum and noise arrays, made only when
            // someone is subscribed.
            var noise = new float[db.Length];
            for (int i = 0; i < noise.Length; i++) noise[i] = _peaks.NoiseDb[i];
            SpectrumReady.Invoke(new SpectrumFrame((float[])db.Clone(), noise, _spectrum.FirstBinHz, _spectrum.BinHz, false, _samples / SampleRate));
        }

        // assign peaks to existing channels (nearest within MergeHz), slow frequency tracking
        var claimed = new bool[peaks.Count];
        foreach (var c in _channels)
        {
            // Each channel takes the nearest peak strictly closer than MergeHz; two channels may
            // take the same peak.
            int best = -1;
            double bestDist = _opt.MergeHz;
            for (int i = 0; i < peaks.Count; i++)
            {
                double d = Math.Abs(peaks[i].FrequencyHz - c.FrequencyHz);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            if (best < 0) continue;
            claimed[best] = true;
            _lastPeakSample[c.Id] = _samples;
            var st = _stats[c.Id];
            st.PeakFreqs.Enqueue(peaks[best].FrequencyHz);
            // The last 40 peak frequencies feed FrequencyStable; timed points from the last 1.5 s
            // feed Drifting.
            if (st.PeakFreqs.Count > 40) st.PeakFreqs.Dequeue();
            st.PeakTimes.Enqueue((_samples, peaks[best].FrequencyHz));
            while (st.PeakTimes.Count > 0 && _samples - st.PeakTimes.Peek().T > 1.5 * SampleRate) st.PeakTimes.Dequeue();
            double off = peaks[best].FrequencyHz - c.FrequencyHz;
            // Slow tracking: 5 % of the offset per frame, only for offsets between 0.5 and 10 Hz
            // on peaks above the detection threshold. A 4 Hz offset moves the channel by 0.2 Hz.
            if (Math.Abs(off) > 0.5 && Math.Abs(off) < 10 && _peaks.RawSnrAt(peaks[best].FrequencyHz) >= _opt.DetectThresholdDb)
                c.SetFrequency(c.FrequencyHz + 0.05 * off);
        }
        // Neighbour, independence and click state are refreshed before new channels are added, and
        // locked or excess channels are closed first, so the checks below see the current list.
        UpdateNeighbours();
        if (_opt.TextStability) UpdateIndependence();
        if (SkimmerOptions.ClickFilter) UpdateClicks();
        CloseLocked("Lock");
        if (LoadGovernor.ManualDecoders) TrimManual(MaxCh, "Dec. limit");

        // unclaimed peaks: candidates, confirmed after enough hits
        DiagPhase = 11;
        // Unclaimed peaks pass the filters in order; a surviving peak joins a candidate within two
        // bins or starts a new one.
        for (int i = 0; i < peaks.Count; i++)
        {
            if (claimed[i]) continue;
            var p = peaks[i];
            if (_channels.Any(c => Math.Abs(c.FrequencyHz - p.FrequencyHz) < _opt.MergeHz)) continue;
            if (_peaks.RawSnrAt(p.FrequencyHz) < _opt.DetectThresholdDb) continue;
            if (OutsideCw(p.FrequencyHz)) { SegmentBlocks++; continue; }
            if (FixedLocked(p.FrequencyHz) || _ft8.IsLocked(p.FrequencyHz, _samples / SampleRate)) { DigitalLockBlocks++; continue; }
            if (!Keyed(p.FrequencyHz)) continue;
            if (NonCw(p.FrequencyHz) && !NextToVisible(p.FrequencyHz)) { NonCwBlocks++; continue; }
            var cand = _candidates.FirstOrDefault(c => Math.Abs(c.Hz - p.FrequencyHz) < 2 * BinHz);
            if (cand is null)
            {
                cand = new Candidate { Hz = p.FrequencyHz, FirstHz = p.FrequencyHz, FirstHit = _samples };
                _candidates.Add(cand);
            }
            cand.Hits++;
            // Averages halfway toward each new hit, so recent peaks weigh most.
            cand.Hz = 0.5 * (cand.Hz + p.FrequencyHz);
            cand.LastHit = _samples;
            double span = (cand.LastHit - cand.FirstHit) / SampleRate;
            bool atTrx = AtTrxHz(cand.Hz);
            // A candidate needs ConfirmHits hits spread over ConfirmSpanSec; until then it only
            // collects hits.
            if (cand.Hits < _opt.ConfirmHits || span < _opt.ConfirmSpanSec) continue;
            // Without room, a TRX frequency or an evictable channel, the candidate is kept for
            // later rather than discarded.
            if (!(_channels.Count < MaxCh || atTrx || Evictable() is not null)) continue;
            // Example: MaxDriftHzPerSec 2 over a 1 s span allows 3.5 Hz of movement; beyond that
            // the candidate counts as a sweep and is dropped.
            if (Math.Abs(cand.Hz - cand.FirstHz) > _opt.MaxDriftHzPerSec * span + 1.5) { SweepRejects++; _candidates.Remove(cand); continue; }
            if (_peaks.OnFractionAt(cand.Hz) > 0.85) continue;     // steady carrier
            if (!Keyed(cand.Hz, recheck: true)) { _candidates.Remove(cand); continue; }
            if (Cooling(cand.Hz)) { CooldownBlocks++; _candidates.Remove(cand); continue; }
            if (!atTrx && !RateOk()) { RateLimited++; continue; }
            // When CreateChannel would reject the frequency anyway, no channel is evicted for it;
            // CreateChannel then counts the reason. Otherwise HasRoom may evict one channel, and a
            // still-full list keeps the candidate.
            if (!atTrx && !NewBlocked(cand.Hz) && !HasRoom()) continue;
            // A TRX candidate at a full list makes room by trimming in manual mode; otherwise it
            // is created above the limit and counted.
            if (atTrx && _channels.Count >= MaxCh && LoadGovernor.ManualDecoders) TrimManual(MaxCh - 1, "room for TRX (Dec. limit)");
            else if (atTrx && _channels.Count >= MaxCh) TrxOverLimit++;
            _createPath = 'S';
            CreateChannel(cand.Hz);
            _candidates.Remove(cand);
        }
        // Candidates without a hit for 1.5 s are forgotten.
        _candidates.RemoveAll(c => _samples - c.LastHit > 1.5 * SampleRate);

        // persistent weak lines
        DiagPhase = 12;
        // Persistent weak lines skip confirmation but face their own filters; a rate or room
        // failure ends the loop, since later lines would fail the same way.
        if (_opt.PersistenceDetection && Governor.AllowPersistence && (_channels.Count < MaxCh || Evictable() is not null))
        {
            foreach (var p in _peaks.PersistentPeaks())
            {
                if (_channels.Count >= MaxCh && Evictable() is null) break;
                if (_channels.Any(c => Math.Abs(c.FrequencyHz - p.FrequencyHz) < _opt.MergeHz)) continue;
                if (sweepHz.Any(h => Math.Abs(h - p.FrequencyHz) < TrxChannelHz)) continue;
                if (_peaks.OnFractionAt(p.FrequencyHz) > 0.85) continue;
                // A line within GhostHz of a channel whose long-term excess is more than 10 dB
                // above the line's SNR is taken as that channel's ghost.
                if (_channels.Any(c => Math.Abs(c.FrequencyHz - p.FrequencyHz) < _opt.GhostHz &&
                                       _peaks.LongExcessDbAt(c.FrequencyHz) - p.SnrDb > 10)) continue;
                if (OutsideCw(p.FrequencyHz)) { SegmentBlocks++; continue; }
                if (FixedLocked(p.FrequencyHz) || _ft8.IsLocked(p.FrequencyHz, _samples / SampleRate)) { DigitalLockBlocks++; continue; }
                if (!Keyed(p.FrequencyHz, recheck: true)) continue;
                if (NonCw(p.FrequencyHz)) { NonCwBlocks++; continue; }
                if (Cooling(p.FrequencyHz)) { CooldownBlocks++; continue; }
                if (!RateOk()) { RateLimited++; break; }
                if (!NewBlocked(p.FrequencyHz) && !HasRoom()) break;
                _createPath = 'P';
                CreateChannel(p.FrequencyHz);
            }
        }

        DiagPhase = 13;
        // Runs the prime jobs queued above, subject to batching, before reprimes and corrections
        // are added.
        RunHistoryJobs();
        DiagPhase = 14;
        foreach (var c in _channels)
        {
            // A reprime is queued once per channel while the governor allows it, or always for
            // call-mode, visible or TRX channels. Only background reprimes spend rate tokens.
            if (!c.NeedsReprime) continue;
            if (!(Governor.AllowReprime || c.InCallMode || c.Visible || AtTrx(c))) continue;
            if (_jobs.Any(j => ReferenceEquals(j.C, c))) continue;
            bool background = !c.InCallMode && !c.Visible && !AtTrx(c);
            if (!Governor.AllowReprime && !c.InCallMode) ReprimesPriority++;
            if (background && !RateOk()) { RateLimited++; continue; }
            if (background) TakeToken();
            _jobs.Add(new HistJob(c, 3.0, JobKind.Reprime, _samples));
            Reprimes++;
        }
        DiagPhase = 15;
        foreach (var c in _channels)
        {
            var st = _stats[c.Id];
            // Each channel gets one correction pass once it is CorrectAfterSec old, unless the
            // governor forbids it and the channel is not in call mode.
            if (c.Corrected || st.CorrectionDone || _samples - st.Created < _opt.CorrectAfterSec * SampleRate) continue;
            if (!Governor.AllowCorrection && !c.InCallMode) continue;
            st.CorrectionDone = true;
            // Example: PrimeSec 3, CorrectAfterSec 5 and an age of 5.2 s give min(8, 8.2) = 8 s of
            // history.
            double sec = Math.Min(_opt.PrimeSec + _opt.CorrectAfterSec, (_samples - st.Created) / SampleRate + _opt.PrimeSec);
            _jobs.Add(new HistJob(c, sec, JobKind.Correct, _samples));
            Corrections++;
        }
        RunHistoryJobs();
        DiagPhase = 16;
        RemoveGhostsAndDuplicates();
        foreach (var c in _channels)
        {
            // Present means a peak within CarrierHoldSec or short-term excess at the presence
            // level; a line inside a sweep radius never counts.
            bool recent = _samples - _lastPeakSample.GetValueOrDefault(c.Id) < (long)(_opt.CarrierHoldSec * SampleRate);
            bool present = recent || _peaks.ShortExcessDbAt(c.FrequencyHz) >= _opt.PresenceDb;
            bool swept = sweepHz.Any(h => Math.Abs(h - c.FrequencyHz) < TrxChannelHz);
            c.CarrierPresent = present && !swept;
            // line still present without a peak: keep visible channels alive at half hold
            if (present && !swept && !recent && (c.Visible || _stats.TryGetValue(c.Id, out var vs) && vs.EverVisible))
                _lastPeakSample[c.Id] = _samples - (long)(0.5 * _opt.CarrierHoldSec * SampleRate);
        }
        // Ever-visible channels that have been implausible for over 3 s while their line is still
        // strong are hidden instead of removed.
        UpdateVisibility();
        foreach (var c in _channels)
        {
            var st = _stats[c.Id];
            if (st.LowConfidenceSince < 0 || _samples - st.LowConfidenceSince <= 3 * SampleRate || !st.EverVisible) continue;
            if (_peaks.LongExcessDbAt(c.FrequencyHz) < _opt.PersistThresholdDb - 2) continue;
            c.Visible = false;
            st.LowConfidenceSince = -1;
            // A reprime at most every 8 s per channel, so a channel repeatedly found implausible
            // does not reprime on every frame.
            if (_samples - st.LastInPlaceReset >= 8 * SampleRate)
            {
                _jobs.Add(new HistJob(c, 3.0, JobKind.Reprime, _samples));
                st.LastInPlaceReset = _samples;
                Reprimes++;
            }
            DiagLog?.Invoke($"{_samples / SampleRate:F2} s Channel {c.Id} {c.FrequencyHz:F1} Hz hidden/new reset (implausible, Line present)");
        }
        RunHistoryJobs();

        bool stab = _opt.TextStability;
        double sieve = Governor.SieveDb;
        // The predicate both decides and cleans up. Channels pass through unchanged unless one of
        // the criteria below is true.
        _channels.RemoveAll(c =>
        {
            var st = _stats[c.Id];
            // A NaN sieve disables it; a NaN display SNR compares false, so such a channel is
            // never sieved.
            bool sieved = !double.IsNaN(sieve) && !AtTrx(c) && _samples - st.Created > SieveMinAgeSec * SampleRate && c.DisplaySnrDb < sieve;
            // TicksSinceLastMark is compared with seconds × 1000. Gone needs no peak for the
            // timeout plus either no mark for as long or a channel hidden and never visible.
            double timeout = stab && st.EverVisible ? Math.Max(_opt.ChannelTimeoutSec, _opt.VisibleHoldSec) : _opt.ChannelTimeoutSec;
            bool gone = _samples - _lastPeakSample.GetValueOrDefault(c.Id) > (long)(timeout * SampleRate) &&
                        (c.TicksSinceLastMark > timeout * 1000 || !c.Visible && !st.EverVisible);
            double hold = st.EverVisible ? SilenceHoldSec : SilenceHoldNeverSec;
            // An infinite hold disables this path; otherwise a channel without marks for the hold
            // time, older than that time and without present energy is gone.
            gone |= double.IsFinite(hold) && c.TicksSinceLastMark > hold * 1000 && _samples - st.Created > hold * SampleRate &&
                    _peaks.ShortExcessDbAt(c.FrequencyHz) < _opt.PresenceDb;
            bool implausible = st.LowConfidenceSince >= 0 && _samples - st.LowConfidenceSince > 3 * SampleRate && !c.InCallMode;
            // With text stability, an ever-visible implausible channel is hidden and keeps running
            // instead of being removed.
            if (implausible && stab && st.EverVisible)
            {
                c.Visible = false;
                st.LowConfidenceSince = -1;
                implausible = false;
                HiddenNotRemoved++;
            }
            // A never-visible channel with no mark for 8000 and no peak for 3 s is removed as
            // never valid.
            bool neverValid = !st.EverVisible && c.TicksSinceLastMark > 8000 &&
                              _samples - _lastPeakSample.GetValueOrDefault(c.Id) > 3 * SampleRate;
            bool drift = !c.Visible && (!stab || !st.EverVisible) && Drifting(st);
            bool carrier = !c.Visible && (!stab || !st.EverVisible) && _samples - st.Created > 6 * SampleRate &&
                           _peaks.OnFractionAt(c.FrequencyHz) > 0.9;
            bool steady = SteadyRemoval && !st.EverVisible && !c.Visible && _samples - st.Created > 3 * SampleRate &&
                          !Keyed(c.FrequencyHz, recheck: true);
            // Stale channels are never visible, not at TRX, older than the governor's stale age,
            // and either without a good signal or silent for 3000.
            bool stale = !st.EverVisible && !AtTrx(c) && _samples - st.Created > Governor.StaleSec * SampleRate &&
                         (!st.GoodSignal || c.TicksSinceLastMark >= 3000);
            if (st.GoodSignal && implausible) { implausible = false; st.LowConfidenceSince = -1; }
            bool nonCw = !st.EverVisible && NonCw(c.FrequencyHz) && !NextToVisible(c.FrequencyHz);
            bool locked = Locked(c.FrequencyHz);
            if (drift) SweepRejects++;
            if (sieved) SieveRemoved++;
            if (locked) DigitalLockBlocks++;
            if (!(gone || implausible || neverValid || drift || carrier || stale || nonCw || steady || sieved || locked)) return false;
            DiagLog?.Invoke($"{_samples / SampleRate:F2} s Channel {c.Id} {c.FrequencyHz:F1} Hz removed: " +
                $"{(gone ? "gone " : "")}{(implausible ? "implausible " : "")}{(neverValid ? "never-valid " : "")}{(drift ? "Drift " : "")}" +
                $"{(carrier ? "carrier " : "")}{(stale ? "stale" : "")}{(nonCw ? "non-CW" : "")}{(steady ? "continuous-carrier" : "")}{(locked ? "lock" : "")}" +
                $" visible={c.Visible} Text=\"{c.TextWithTotal.Text}\"");
            // Only the first true reason in this order is counted in the statistics; stale alone
            // falls through to old.
            string reason = locked ? "Lock" : sieved ? "Sieve" : nonCw ? "Non-CW" : gone ? "gone" : implausible ? "implausible"
                : neverValid ? "never valid" : drift ? "Drift" : carrier ? "Carrier" : steady ? "Continuous carrier" : "old";
            // Only never-visible, non-stale channels removed as non-CW or carrier get the churn
            // cooldown.
            NoteRemoved(c, reason, !st.EverVisible && !stale && (nonCw || carrier));
            // Queued jobs and unprimed marks of channels removed here are dropped later by
            // RunHistoryJobs, which discards jobs whose channel is no longer listed.
            _lastPeakSample.Remove(c.Id);
            _stats.Remove(c.Id);
            _hiddenText.Remove(c.Id);
            _wordQ.TryRemove(c.Id, out _); _charQ.TryRemove(c.Id, out _); _indep.Remove(c.Id);
            return true;
        });
    }

    /// <summary>Switch running channels to the selected decoder kind (GUI dropdown).</summary>
    public void ApplyDecoderKind() => RunOrQueue(() =>
    {
        // While the Classic fallback is active only the governor flag changes; running channels
        // stay Classic until the fallback ends.
        var target = ChannelDecoder.DecoderKind;
        Governor.ViterbiSelected = target == CwDecoderKind.Viterbi;
        if (_fbApplied) { DiagLog?.Invoke($"{_samples / SampleRate:F2} s decoder {target} selected – emergency switch active, channels stay Classic"); return; }
        int switched = 0;
        foreach (var c in _channels)
            if (c is ChannelDecoder d && d.Kind != target) { d.SwitchKind(target); switched++; }
        KindSwitches += switched;
        DiagLog?.Invoke($"{_samples / SampleRate:F2} s decoder switched: {target} ({switched} running channels)");
    });

    private void ApplyFallback()
    {
        // Fallback forces every ChannelDecoder to Classic without a Viterbi shadow; when it ends
        // they go back to the selected kind.
        bool fb = Governor.ClassicFallback;
        if (fb == _fbApplied) return;
        _fbApplied = fb;
        var target = fb ? CwDecoderKind.Classic : ChannelDecoder.DecoderKind;
        foreach (var c in _channels)
            if (c is ChannelDecoder d) { d.NoViterbiShadow = fb; d.SwitchKind(target); }
        DiagLog?.Invoke($"{_samples / SampleRate:F2} s Lastregler: {(fb ? "overload – switched to Classic" : "relieved – back to Viterbi")}");
    }

    private bool HasRoom()
    {
        // Evicts at most one channel per call and returns whether there is room afterwards, which
        // may still be false when the limit fell.
        if (_channels.Count < MaxCh) return true;
        var evict = Evictable();
        if (evict is null) return false;
        DiagLog?.Invoke($"{_samples / SampleRate:F2} s channel {evict.Id} {evict.FrequencyHz:F1} Hz removed: displaced" +
            $" visible=False Text=\"{evict.TextWithTotal.Text}\"");
        NoteRemoved(evict, "displaced", false);
        _lastPeakSample.Remove(evict.Id);
        _stats.Remove(evict.Id);
        _hiddenText.Remove(evict.Id);
        _wordQ.TryRemove(evict.Id, out _); _charQ.TryRemove(evict.Id, out _); _indep.Remove(evict.Id);
        _channels.Remove(evict);
        Evicted++;
        return _channels.Count < MaxCh;
    }

    /// <summary>Weakest channel that has never been visible and is not still queued for priming.</summary>
    private IChannelDecoder? Evictable()
    {
        // Candidates are hidden, never visible, already primed and present in _stats; the one with
        // the oldest last peak wins, and a missing entry counts as sample 0.
        IChannelDecoder? victim = null;
        long best = long.MaxValue;
        foreach (var c in _channels)
        {
            if (c.Visible || _unprimed.Contains(c)) continue;
            if (!_stats.TryGetValue(c.Id, out var st) || st.EverVisible) continue;
            long last = _lastPeakSample.GetValueOrDefault(c.Id);
            if (last < best) { best = last; victim = c; }
        }
        return victim;
    }

    /// <summary>Channels removed to make room (cap reached, all visible).</summary>
    public long Evicted { get; private set; }
    public long LowSnrBlocks { get; private set; }

    /// <summary>SNR of a new channel probe (v0.25.27): best peak of the last snapshots over the noise
    /// minus processing gain to 500 Hz bandwidth – see <see cref="BinToSnr500Db"/>.</summary>
    public double NewChannelSnr500At(double hz)
    {
        // The better of peak-hold over noise and the recent maximum (NaN treated as −100) minus 14
        // dB. Example: peak-hold 30 dB, noise 10 dB, recent 18 dB give max(20, 18) − 14 = 6 dB.
        double recent = _peaks.RecentMaxDbAt(hz, SnrWindowFrames);
        double best = Math.Max(_peaks.PeakHoldAt(hz) - _peaks.NoiseAt(hz), double.IsNaN(recent) ? -100 : recent);
        return best - BinToSnr500Db;   // BIN_TO_500HZ_SNRDB
    }

    /// <summary>SNR-500 sieve of the load governor for new channels (not at the TRX frequency).</summary>
    private bool SieveBlocksNew(double hz)
    {
        double sieve = Governor.SieveDb;
        // A new channel must clear the sieve by the 1 dB margin: sieve 3 dB needs at least 4 dB.
        return !double.IsNaN(sieve) && !AtTrxHz(hz) && NewChannelSnr500At(hz) < sieve + SieveCreateMarginDb;
    }

    public long SieveBlocks { get; private set; }
    public long SieveRemoved { get; private set; }

    /// <summary>SNR-500Hz floor for new channels (#25): below the GUI threshold no probe – otherwise the manager
    /// fills with noise artifacts (band dependent up to 10 dB).</summary>
    private bool BelowMinNewSnr(double hz)
    {
        double min = MinNewSnrDb;
        // The NaN default disables the floor.
        return !double.IsNaN(min) && NewChannelSnr500At(hz) < min;
    }

    /// <summary>Test trace (--key-trace): one second after creation, the keying trace of each new channel is logged.</summary>
    public static bool KeyTraceDiag { get; set; }
    private readonly List<(int Id, double Hz, long At, char Path)> _traceQ = new();
    /// <summary>Path that created the channel (trace log: S = spectrum candidate, P = persistent line).</summary>
    private char _createPath = 'S';
    private float[] _traceBuf = new float[64];
    private void FlushTraces()
    {
        // Logs the keying trace of each queued channel once it is at least 1 s old, walking
        // backwards so RemoveAt keeps the remaining indices valid; the trace buffer grows to
        // KeyFrames when needed.
        if (_traceQ.Count == 0 || DiagLog is null) return;
        const double LagSec = 1.0;
        for (int i = _traceQ.Count - 1; i >= 0; i--)
        {
            var t = _traceQ[i];
            if (_samples - t.At < (long)(LagSec * SampleRate)) continue;
            if (_traceBuf.Length < _peaks.KeyFrames) _traceBuf = new float[_peaks.KeyFrames];
            int n = _peaks.TraceDbAt(t.Hz, _traceBuf, _peaks.KeyFrames);
            var sb = new System.Text.StringBuilder();
            for (int k = 0; k < n; k++) { if (k > 0) sb.Append(','); sb.Append(_traceBuf[k].ToString("F1", System.Globalization.CultureInfo.InvariantCulture)); }
            DiagLog.Invoke($"{t.At / SampleRate:F2} s Spur {t.Id} {t.Hz:F1} Hz {t.Path} lag {(_samples - t.At) / SampleRate:F3}: {sb}");
            _traceQ.RemoveAt(i);
        }
    }

    /// <summary>CreateChannel would reject this frequency before making a channel.</summary>
    private bool NewBlocked(double hz) => OutsideCw(hz) || FixedLocked(hz) || BelowMinNewSnr(hz) || SieveBlocksNew(hz);

    /// <summary>
    /// Rejects in a fixed order, each counted once. A created channel gets the next id, spends a
    /// token, and is queued for priming and marked unprimed, so FlushCore skips it until its prime
    /// job has run.
    /// </summary>
    private void CreateChannel(double hz)
    {
        if (OutsideCw(hz)) { SegmentBlocks++; return; }      // #27
        if (FixedLocked(hz)) { DigitalLockBlocks++; return; } // #27
        // A hit from the FT8/FT4 detector closes every channel in the group's region at once.
        if (_ft8.TryReject(_peaks, hz, _samples / SampleRate))
        { DigitalLockBlocks++; CloseLocked("Lock (FT8/FT4)"); return; } // whole group region blocks CW (#27)
        if (BelowMinNewSnr(hz)) { LowSnrBlocks++; return; }
        // manual decoder limit: no new channel while the list is full
        if (LoadGovernor.ManualDecoders && _channels.Count >= MaxCh) { ManualCapBlocks++; return; }
        if (SieveBlocksNew(hz)) { SieveBlocks++; return; }   // SNR-500 sieve of the load governor
        // decoder factory from the options, otherwise the built-in one
        var ch = (_opt.DecoderFactory ?? new ChannelDecoderFactory(DefaultFactory))(_nextId++, SampleRate, hz, IsComplex);
        ChannelsCreated++;
        TakeToken();
        // The creation lists stop growing after 10000 entries.
        if (CreatedAt.Count < 10000) { CreatedAt.Add(hz); CreatedAtTime.Add((_samples / SampleRate, hz)); }
        _churn.Enqueue((_samples, true));
        ch.WordThreshold = _opt.WordThreshold;
        if (ch is ChannelDecoder cd) cd.Combiner = Calls;
        // v0.25.14: the overlay callback writes only into concurrent dictionaries (no GDI, no lock)
        int id = ch.Id;
        // May run on a parallel flush worker. Each update builds a new dictionary and swaps it in,
        // so overlay readers never see one being changed. Only accepted words of three or more
        // letters are kept.
        ch.WordEvaluated += (w, sc, ok) =>
        {
            if (ok && w.Length >= 3)
            {
                var oldSc = _wordQ.TryGetValue(id, out var cur) ? cur : null;
                // Up to 31 words are kept; when the map holds 31 the next word starts a new map
                // holding only that word.
                var ns = new Dictionary<string, double>(oldSc is { Count: <= 30 } ? oldSc.Count + 1 : 1, StringComparer.Ordinal);
                if (oldSc is { Count: <= 30 })
                    foreach (var kv in oldSc) ns[kv.Key] = kv.Value;
                ns[w] = sc;
                _wordQ[id] = ns;
            }
            // per-letter confidences only when word and letters came from the same pass (speed change: none)
            if (ok && ch.LastWordCharQ is { } lq && lq.Length == w.Length)
            {
                // The same swap scheme for per-letter confidences, keeping up to 61 words, and
                // only when the letter count matches the word length.
                var oldCh = _charQ.TryGetValue(id, out var curC) ? curC : null;
                var nc = new Dictionary<string, float[]>(oldCh is { Count: <= 60 } ? oldCh.Count + 1 : 1, StringComparer.Ordinal);
                if (oldCh is { Count: <= 60 })
                    foreach (var kv in oldCh) nc[kv.Key] = kv.Value;
                var q = new float[lq.Length];
                for (int i = 0; i < q.Length; i++) q[i] = (float)lq[i];
                nc[w] = q;
                _charQ[id] = nc;
            }
            // Handlers run under _evLock, so channels on different workers cannot invoke them at
            // the same time.
            lock (_evLock)
            {
                WordEvaluated?.Invoke(id, w, sc, ok);
            }
        };
        // Stats, prime job, unprimed mark and list entry are added together to keep the invariant
        // of _channels; the last-peak sample is set to now so timeouts count from creation.
        _stats[ch.Id] = new ChannelStats { Created = _samples };
        // The prime length comes from the governor, based on the PrimeSec option.
        _jobs.Add(new HistJob(ch, Governor.PrimeSec(_opt.PrimeSec), JobKind.Prime, _samples));
        _unprimed.Add(ch);
        _channels.Add(ch);
        _lastPeakSample[ch.Id] = _samples;
        DiagLog?.Invoke($"{_samples / SampleRate:F2} s channel {ch.Id} {hz:F1} Hz created");
        // Speed-Source-Split v0.25.0: create path as metadata in the trace instead of a text prefix
        if (KeyTraceDiag && DiagLog is not null) _traceQ.Add((ch.Id, hz, _samples, _createPath));
    }

    private readonly List<HistJob> _jobs = new();
    private readonly HashSet<IChannelDecoder> _unprimed = new();

    /// <summary>Run history jobs grouped by channel. Caller holds _lock.</summary>
    private void RunHistoryJobs(bool force = false)
    {
        // Jobs of removed channels are pruned, then the batch may wait: without force it runs only
        // with at least max(2, CPU count) jobs or once the oldest job is JobBatchSec old. Example:
        // 8 CPUs, 3 jobs, oldest 0.1 s old with 0.25 s batching — nothing runs yet.
        if (_jobs.Count == 0) return;
        UpdateNeighbours();
        if (_jobs.Any(j => !_channels.Contains(j.C)))
        {
            _jobs.RemoveAll(j => !_channels.Contains(j.C));
            _unprimed.RemoveWhere(c => !_channels.Contains(c));
            if (_jobs.Count == 0) return;
        }
        // --job-batch-sec (v0.25.8): jobs are processed in batches - otherwise many HistoryJobsRun/s under load
        if (!force && _jobs.Count < Math.Max(2, Environment.ProcessorCount) &&
            _samples - _jobs.Min(j => j.Since) < JobBatchSec * SampleRate) return;
        // One history copy sized to the longest job serves all jobs of the batch.
        double maxSec = 0; foreach (var j in _jobs) maxSec = Math.Max(maxSec, j.Sec);
        var (hr, hi, hn) = HistoryBuf(maxSec);               // pooled field – reads happen synchronously below
        // Grouping by channel keeps each channel's jobs in order on one thread while different
        // channels run in parallel.
        var groups = _jobs.GroupBy(j => j.C).Select(g => g.ToList()).ToList(); // list per channel = tiler costs once (#11)
        _jobs.Clear(); HistoryJobsRun += groups.Count;
        void Run(List<HistJob> list)
        {
            foreach (var j in list)
            {
                // Each job takes the newest samples from the end of the buffer. Example: 36000
                // samples available and a 2 s job at 12 kHz start at 12000 with length 24000.
                int len = (int)Math.Min(hn, Math.Min(j.Sec * SampleRate, int.MaxValue));
                int start = hn - len;
                var re = hr.AsSpan(start, len);
                var im = IsComplex ? hi.AsSpan(start, len) : ReadOnlySpan<float>.Empty;
                switch (j.Kind)
                {
                    case JobKind.Prime: j.C.Prime(re, im); break;
                    case JobKind.Reprime: j.C.Reprime(re, im); break;
                    case JobKind.Correct: j.C.Reprime(re, im, correct: true); break;
                }
            }
        }
        // Workers only read the shared buffers; HistoryBuf rewrites them on its next call, which
        // happens after ForEach returns.
        if (groups.Count > 1 && Environment.ProcessorCount > 1)
            Parallel.ForEach(groups, ParallelOpts, WorkerCpuInit, (g, _, t0) => { Run(g); return t0; }, WorkerCpuDone);
        else foreach (var g in groups) Run(g);
        // Every channel that had a job of any kind in this batch now receives chunk samples again.
        foreach (var list in groups) _unprimed.Remove(list[0].C);
        if (DiagLog is not null)
            foreach (var list in groups)
                foreach (var j in list.Where(j => j.Kind == JobKind.Correct))
                    DiagLog.Invoke($"{_samples / SampleRate:F2} s channel {j.C.Id} {j.C.FrequencyHz:F1} Hz correction: \"{j.C.TextWithTotal.Text}\"");
    }

    /// <summary>Reusable re-prime buffer (no realloc per job, v0.25.7): history rescaled to the current AGC gain.</summary>
    private float[] _poolRe = Array.Empty<float>(), _poolIm = Array.Empty<float>();
    private (float[] Re, float[] Im, int N) HistoryBuf(double maxSec)
    {
        // Copies the newest samples from the ring, oldest first, up to the history length, the
        // samples seen so far and the request. The returned arrays are reused by the next call.
        int avail = (int)Math.Min(Math.Min(_samples, _history.Length), Math.Min(maxSec * SampleRate, int.MaxValue));
        if (_poolRe.Length < _history.Length) { _poolRe = new float[_history.Length]; _poolIm = new float[IsComplex ? _history.Length : 0]; }
        int start = (_histWrite - avail + _history.Length) % _history.Length;
        double curAgc = _agc.GainDb; float last = float.NaN; double scale = 1.0;
        for (int i = 0; i < avail; i++)
        {
            int p = (start + i) % _history.Length;
            // Pow is recomputed only when the recorded gain changes. Example: recorded 10 dB and
            // current 16 dB give 10^(6/20) ≈ 2.0.
            if (_histGain[p] != last) { last = _histGain[p]; scale = Math.Pow(10.0, (curAgc - last) / 20.0); }
            _poolRe[i] = (float)(_history[p] * scale);
            if (IsComplex) _poolIm[i] = (float)(_historyIm[p] * scale);
        }
        return (_poolRe, _poolIm, avail);
    }

    private void RemoveGhostsAndDuplicates()
    {
        // Channels are sorted by signal level, strongest first, and each one is compared with
        // every weaker one. With GhostFix, unprimed channels neither remove nor get removed.
        var remove = new HashSet<IChannelDecoder>();
        // v0.25.7: channels not primed yet may not remove others (#13)
        var order = (_opt.GhostFix ? _channels.Where(c => !_unprimed.Contains(c)) : _channels)
            .OrderByDescending(c => c.SignalLevel).ToList();
        bool Ever(IChannelDecoder c) => _stats.TryGetValue(c.Id, out var x) && x.EverVisible;
        for (int i = 0; i < order.Count; i++)
        {
            var a = order[i];
            if (remove.Contains(a)) continue;
            for (int j = i + 1; j < order.Count; j++)
            {
                var b = order[j];
                if (remove.Contains(b)) continue;
                double dist = Math.Abs(a.FrequencyHz - b.FrequencyHz);
                // With GhostFix, a never-visible stronger channel may not remove an ever-visible
                // weaker one; in a duplicate pair the stronger one goes instead.
                bool validKill = _opt.GhostFix && Ever(b) && !Ever(a);   // a never-visible stronger one must not remove an ever-visible weaker one
                // SSB fix: both strong, different callsigns visible recently – nothing is removed (both stay in the manager).
                if (_opt.TextStability && dist >= _opt.MergeHz && (Independent(b) || (Ever(b) && Ever(a)))) { GhostProtected++; continue; }
                // Within MergeHz the pair is a duplicate. Removing the stronger one ends its
                // comparisons, since it is no longer kept.
                if (dist < _opt.MergeHz)
                {
                    if (validKill) { remove.Add(a); break; } // keep the validated weaker decoder, drop the stronger duplicate
                    remove.Add(b);                          // b weaker (order sorted)
                }
                else if (dist > _opt.GhostHz || validKill) continue;                     // no interaction
                else
                {
                    // Channels between MergeHz and NeighbourMaxHz are left to neighbour cancel
                    // when it is enabled.
                    if (ChannelDecoder.NeighbourCancel && dist <= NeighbourMaxHz) continue; // real neighbours – handled by neighbour cancel
                    double gain = Biquad.ButterworthGain(dist, b.FilterCutoffHz, 4);
                    // b is taken as leakage of a when b's level is below twice a's level times the
                    // filter gain for that distance at b's cutoff. Example: gain 0.1 and a at 1.0
                    // remove b below 0.2.
                    if (b.SignalLevel < a.SignalLevel * gain * 2.0) remove.Add(b);
                }
            }
        }
        if (remove.Count > 0)
        {
            foreach (var c in remove)
            {
                DiagLog?.Invoke($"{_samples / SampleRate:F2} s Channel {c.Id} {c.FrequencyHz:F1} Hz removed: Ghost/Duplicate" +
                    $" Text=\"{c.TextWithTotal.Text}\"");
                // never-visible channels get a cooldown
                NoteRemoved(c, "Ghost/Duplicate", !Ever(c));
                // The cooldown decision uses Ever before the stats entry is deleted, since Ever
                // reads _stats.
                _stats.Remove(c.Id);
                _lastPeakSample.Remove(c.Id);
                _hiddenText.Remove(c.Id);
                _wordQ.TryRemove(c.Id, out _); _charQ.TryRemove(c.Id, out _); _indep.Remove(c.Id);
            }
            // Removed from the list in one pass once all removed channels are cleaned up.
            _channels.RemoveAll(remove.Contains);
        }
    }

    private void UpdateVisibility()
    {
        // GoodSignal is refreshed for every channel before any visibility decision, including
        // channels skipped as click phantoms.
        foreach (var c in _channels)
        {
            var st = _stats[c.Id];
            double conf = c.Confidence;
            bool stable = FrequencyStable(st);
            double wconf = c.WordConfidence;
            // Good signal needs text stability, twice the minimum marks, SNR at least 6 dB above
            // the minimum, plausible speed, a stable frequency and at least 60 % valid characters.
            st.GoodSignal = _opt.TextStability && c.MarksSeen >= 2 * _opt.MinMarks &&
                            c.SnrDb >= _opt.MinSnrDb + 6 && c.SpeedPlausible && stable &&
                            c.ValidCharFraction >= 0.6;
            bool goodConf = conf >= _opt.MinConfidence || st.GoodSignal;
            bool strong = c.MarksSeen >= _opt.MinMarks && c.SnrDb >= _opt.MinSnrDb &&
                          goodConf && c.SpeedPlausible && stable && c.AcceptedChars >= _opt.MinAcceptedChars &&
                          (wconf >= _opt.MinWordConfidence ||
                           (st.GoodSignal && wconf >= _opt.MinWordConfidence - 0.2));
            // hidden click phantoms (keying mostly together with a stronger sibling) stay hidden
            if (!c.Visible && SkimmerOptions.ClickFilter && ClickPhantom(c)) { ClickBlocked++; continue; }
            if (!c.Visible)
            {
                // With text stability, a channel that was visible before may return with word
                // confidence 0.15 below the minimum, without the full strong test.
                bool unstableSwitch = _opt.TextStability && st.EverVisible && c.MarksSeen >= _opt.MinMarks &&
                                      goodConf && c.SpeedPlausible && wconf >= _opt.MinWordConfidence - 0.15;
                if (strong || unstableSwitch)
                {
                    c.Visible = true;
                    st.EverVisible = true;
                    st.LowConfidenceSince = -1;
                }
            }
            else if (!st.GoodSignal && (conf < _opt.MinConfidence - 0.2 || wconf < _opt.MinWordConfidence - 0.25))
            {
                // The low-confidence timer starts once and keeps its first sample, so its age
                // shows how long the channel has been implausible.
                if (st.LowConfidenceSince < 0) st.LowConfidenceSince = _samples;
            }
            else st.LowConfidenceSince = -1;
        }
    }

    /// <summary>Ever-visible channels hidden instead of removed when implausible (text stability).</summary>
    public long HiddenNotRemoved { get; private set; }
    public long GhostProtected { get; private set; }
    /// <summary>An ever-visible channel sits within neighbour distance of this frequency.</summary>
    private bool NextToVisible(double hz) => ChannelDecoder.NeighbourCancel && _channels.Any(o =>
    {
        // Only channels outside MergeHz and within NeighbourMaxHz that were ever visible count;
        // without neighbour cancel this is always false.
        double d = Math.Abs(o.FrequencyHz - hz);
        return d >= _opt.MergeHz && d <= NeighbourMaxHz && _stats.TryGetValue(o.Id, out var os) && os.EverVisible;
    });

    private readonly List<double> _nbTmp = new();

    /// <summary>Pass each channel its direct neighbours (offsets within MergeHz..<see cref="NeighbourMaxHz"/>).</summary>
    private void UpdateNeighbours()
    {
        // Only the adjacent channel on each side can become a neighbour, passed as a signed
        // offset: negative below, positive above.
        var all = _channels.OrderBy(c => c.FrequencyHz).ToArray();
        for (int i = 0; i < all.Length; i++)
        {
            _nbTmp.Clear();
            if (i > 0) { double d = all[i - 1].FrequencyHz - all[i].FrequencyHz; if (-d >= _opt.MergeHz && -d <= NeighbourMaxHz) _nbTmp.Add(d); }
            if (i + 1 < all.Length) { double d = all[i + 1].FrequencyHz - all[i].FrequencyHz; if (d >= _opt.MergeHz && d <= NeighbourMaxHz) _nbTmp.Add(d); }
            int oldN = (all[i] as ChannelDecoder)?.NeighbourCount ?? 0;
            // NearCarrier marks an adjacent channel between MergeHz and 250 Hz away on either
            // side.
            if (all[i] is ChannelDecoder dd) // line > 250 Hz is not a higher harmonic but a neighbour
                dd.NearCarrier = i > 0 && all[i].FrequencyHz - all[i - 1].FrequencyHz is var dl && dl >= _opt.MergeHz && dl < 250 ||
                                 i + 1 < all.Length && all[i + 1].FrequencyHz - all[i].FrequencyHz is var du && du >= _opt.MergeHz && du < 250;
            all[i].SetNeighbours(_nbTmp.Count == 0 ? Array.Empty<double>() : _nbTmp.ToArray());
            if (DiagLog is not null && oldN != _nbTmp.Count)
                DiagLog($"{_samples / SampleRate:F2} s Channel {all[i].Id} {all[i].FrequencyHz:F1} Hz Neighbors: " +
                        string.Join(", ", _nbTmp.Select(d => d.ToString("F0"))));
        }
    }

    public long ClickBlocked { get; private set; }
    /// <summary>(edge score, score of edges shared with a stronger sibling, level) for the diagnostic overlay.</summary>
    public (double ClicksPerMin, double ClickyFrac, double LevelDb) ClickInfo(int id)
    {
        // Unknown ids give a zero score, and a removed channel gives level 0.
        _click.TryGetValue(id, out var s);
        var ch = _channels.FirstOrDefault(c => c.Id == id);
        return (s.Score, s.Dirty, ch?.SignalLevel ?? 0);
    }
    /// <summary>This channel keys mostly together with a stronger sibling – pure clicks.</summary>
    private bool ClickPhantom(IChannelDecoder c)
        => _click.TryGetValue(c.Id, out var s) && s.Score >= 6 && s.Dirty >= 0.75 * s.Score;
    /// <summary>--click-diag: recorded keying edges per channel (+tick = key down, −tick = key up, key = decoder id).</summary>
    public static bool ClickDiag { get; set; }
    /// <summary>
    /// Filled only while ClickDiag is set; a positive tick is a key-down edge, a negative tick a
    /// key-up edge.
    /// </summary>
    public readonly Dictionary<int, List<long>> ClickEdges = new();
    private long _clickTick;
    /// <summary>v0.23.22: per-channel click observer – each channel sees only its own key.</summary>
    private readonly Dictionary<int, (bool Key, long Edge, double Score, double Dirty)> _click = new();
    public double ClickTickSec => _opt.Hop / SampleRate;
    private void UpdateClicks()
    {
        // The tick advances once per frame. The map is pruned only when it grows past four times
        // the channel count plus 64.
        _clickTick++;
        if (_channels.Count == 0) return;
        // drop entries of removed decoders
        if (_click.Count > 4 * _channels.Count + 64)
            foreach (int k in _click.Keys.Where(i => !_channels.Any(c => c.Id == i)).ToList()) _click.Remove(k);
        var all = _channels.OrderBy(c => c.FrequencyHz).ToArray();
        var edge = new bool[all.Length];
        for (int i = 0; i < all.Length; i++) // edge detection before siblings can evaluate them
        {
            var c = all[i];
            bool key = c.KeyDown;
            var s = _click.TryGetValue(c.Id, out var v) ? v : (Key: key, Edge: -100L, Score: 0.0, Dirty: 0.0);
            if (key != s.Key)
            {
                // All edges are recorded before scoring, so a sibling's edge from this same frame
                // counts; a sibling's last edge may go either way.
                s.Edge = _clickTick; edge[i] = key;       // only key-down edges are scored
                if (ClickDiag) (ClickEdges.TryGetValue(c.Id, out var e) ? e : ClickEdges[c.Id] = new()).Add(key ? _clickTick : -_clickTick);
            }
            s.Key = key; _click[c.Id] = s;
        }
        for (int i = 0; i < all.Length; i++)
        {
            if (!edge[i]) continue;
            var a = all[i]; bool other = false;
            // A sibling counts when it is farther than MergeHz, within ClickSpanHz, at least
            // ClickRatio times as strong and changed state within the last two ticks.
            for (int j = i - 1; j >= 0 && a.FrequencyHz - all[j].FrequencyHz <= _opt.ClickSpanHz && !other; j--)
                other = a.FrequencyHz - all[j].FrequencyHz > _opt.MergeHz          // same key = double
                        && all[j].SignalLevel >= _opt.ClickRatio * a.SignalLevel
                        && !(_clickTick - _click[all[j].Id].Edge > 2);              // sibling keyed within the last two ticks
            for (int j = i + 1; j < all.Length && all[j].FrequencyHz - a.FrequencyHz <= _opt.ClickSpanHz && !other; j++)
                other = all[j].FrequencyHz - a.FrequencyHz > _opt.MergeHz
                        && all[j].SignalLevel >= _opt.ClickRatio * a.SignalLevel
                        && !(_clickTick - _click[all[j].Id].Edge > 2);
            var s = _click[a.Id];
            // Both scores decay by 0.95 per key-down edge. Ten edges all shared with a sibling
            // give Score = Dirty ≈ 8.0, which meets the phantom test (≥ 6 and Dirty ≥ 75 %).
            s.Score = s.Score * 0.95 + 1; s.Dirty = s.Dirty * 0.95 + (other ? 1 : 0);
            _click[a.Id] = s;
        }
    }

    /// <summary>Per-channel score of keying without a stronger neighbour keying at the same time.</summary>
    private bool Independent(IChannelDecoder c) => _indep.TryGetValue(c.Id, out var v) && v >= 6;
    /// <summary>
    /// Runs once per frame: the score decays by 0.994, and rises by 1, up to 30, when the channel
    /// keys down while no stronger channel within GhostHz keys down.
    /// </summary>
    private void UpdateIndependence()
    {
        if (_channels.Count == 0) return;
        var all = _channels.OrderBy(c => c.FrequencyHz).ToArray();
        for (int i = 0; i < all.Length; i++)
        {
            var c = all[i];
            double v = _indep.GetValueOrDefault(c.Id) * 0.994;
            if (c.KeyDown)
            {
                bool other = false; // neighbours key at the same time
                for (int j = i - 1; j >= 0 && c.FrequencyHz - all[j].FrequencyHz <= _opt.GhostHz && !other; j--)
                    other = all[j].KeyDown && all[j].SignalLevel > c.SignalLevel;
                for (int j = i + 1; j < all.Length && all[j].FrequencyHz - c.FrequencyHz <= _opt.GhostHz && !other; j++)
                    other = all[j].KeyDown && all[j].SignalLevel > c.SignalLevel;
                if (!other) v = Math.Min(30, v + 1);
            }
            _indep[c.Id] = v;
        }
    }

    private bool Drifting(ChannelStats st)
    {
        // Needs at least six points over 0.5 s, a slope above MaxDriftHzPerSec and a total shift
        // above two bins.
        if (st.PeakTimes.Count < 6) return false;
        var pts = st.PeakTimes.ToArray();
        if ((pts[^1].T - pts[0].T) / SampleRate < 0.5) return false;
        return Math.Abs(Slope(pts, out _)) > _opt.MaxDriftHzPerSec && Math.Abs(pts[^1].Hz - pts[0].Hz) > 2 * BinHz;
    }

    private double Slope(IReadOnlyList<(long T, double Hz)> pts, out double r2)
    {
        // Least-squares slope in Hz per second with its r²; both are zero when all points share
        // one time.
        double n = pts.Count, st = 0, sh = 0;
        foreach (var (t, h) in pts) { st += t / SampleRate; sh += h; }
        st /= n; sh /= n;
        double num = 0, den = 0, sst = 0;
        foreach (var (t, h) in pts)
        {
            double dt = t / SampleRate - st, dh = h - sh;
            den += dt * dt; num += dt * dh; sst += dh * dh;
        }
        double m = den > 0 ? num / den : 0;
        r2 = den > 0 && sst > 0 ? num * num / (den * sst) : 0;
        return m;
    }

    /// <summary>Update sweep signatures and count active sweepers.</summary>
    private void UpdateTracks(List<SpectralPeak> peaks, out List<double> sweepHz)
    {
        // Peaks are matched strongest first, each to a free track seen within 0.4 s whose
        // extrapolated frequency lies within max(3 bins, 40 Hz); otherwise a new track starts.
        // Points older than 1.5 s are dropped.
        long maxAge = (long)(0.4 * SampleRate);
        long keep = (long)(1.5 * SampleRate);
        var used = new HashSet<Track>();
        // strongest peaks claim first: at a tie the strength gate then decides, not list order
        foreach (var p in peaks.OrderByDescending(p => p.LevelDb))
        {
            Track? best = null; double bestDvar = double.MaxValue;
            foreach (var tr in _tracks)
            {
                if (used.Contains(tr) || _samples - tr.LastT > maxAge) continue;
                // A new track has slope 0 until it has enough points, so its prediction is simply
                // its last frequency.
                double pred = tr.LastHz + tr.Slope * (_samples - tr.LastT) / SampleRate;
                double dv = Math.Abs(p.FrequencyHz - pred);
                if (dv < Math.Max(3 * BinHz, 40) && dv < bestDvar) { bestDvar = dv; best = tr; }
            }
            if (best is null) { best = new Track(); _tracks.Add(best); }
            used.Add(best);
            best.Pts.Add((_samples, p.FrequencyHz));
            best.Pts.RemoveAll(x => _samples - x.T > keep);
        }
        _tracks.RemoveAll(tr => _samples - tr.LastT > maxAge);
        sweepHz = new List<double>();
        foreach (var tr in _tracks)
        {
            tr.Sweeping = false;
            // A track sweeps with five or more points over 0.3 s, a steep slope, r² above 0.8 and
            // a span above max(2 bins, 10 Hz).
            if (tr.Pts.Count < 5 || (tr.LastT - tr.Pts[0].T) / SampleRate < 0.3) continue;
            tr.Slope = Slope(tr.Pts, out double r2);
            double span = Math.Abs(tr.LastHz - tr.Pts[0].Hz);
            if (Math.Abs(tr.Slope) > _opt.MaxDriftHzPerSec && r2 > 0.8 && span > Math.Max(2 * BinHz, 10))
            {
                tr.Sweeping = true;
                // sweeper point only when the signature is still active: a finished scan
                // would hold its former turning-point frequency back as taboo forever
                if (_samples - tr.LastT < (long)(0.1 * SampleRate)) sweepHz.Add(tr.LastHz);
            }
        }
    }

    private static bool FrequencyStable(ChannelStats st)
    {
        // Population standard deviation below 6 Hz over at least five peaks. Example: 100, 102,
        // 98, 101, 99 Hz give variance 2 and about 1.41 Hz, which counts as stable.
        if (st.PeakFreqs.Count < 5) return false;
        double mean = st.PeakFreqs.Average();
        return Math.Sqrt(st.PeakFreqs.Sum(f => (f - mean) * (f - mean)) / st.PeakFreqs.Count) < 6;
    }

    /// <summary>
    /// Built-in factory: while the fallback is applied, new channels start as Classic without a
    /// Viterbi shadow.
    /// </summary>
    private IChannelDecoder DefaultFactory(int id, double fs, double hz, bool wide)
    {
        // emergency switch: once decided – cheap channel type for new ones
        if (!_fbApplied) return new ChannelDecoder(id, fs, hz, wide);
        return new ChannelDecoder(id, fs, hz, wide, CwDecoderKind.Classic) { NoViterbiShadow = true };
    }

    /// <summary>TRX/pin frequency (NaN = none): channels there are created first and are not closed/reset
    /// due to load or sweeper taboo (v0.21). Audio frequency in filter mode, signed offset in IQ mode.</summary>
    public double PriorityHz
    {
        // The double is kept as its 64-bit pattern so Interlocked.Read and Exchange give atomic
        // access from any thread without _lock; NaN means no TRX frequency.
        get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _priorityBits));
        set => Interlocked.Exchange(ref _priorityBits, BitConverter.DoubleToInt64Bits(value));
    }
    /// <summary>Lock-free read so the UI thread is never stalled by priority changes</summary>
    private long _priorityBits = BitConverter.DoubleToInt64Bits(double.NaN);
    private bool AtTrx(IChannelDecoder c)
    {
        double hz = PriorityHz;
        // A channel within 60 Hz of the TRX frequency counts as the TRX channel.
        return !double.IsNaN(hz) && Math.Abs(c.FrequencyHz - hz) <= TrxChannelHz;
    }
    private bool AtTrxHz(double hz)
    {
        double t = PriorityHz;
        return !double.IsNaN(t) && Math.Abs(hz - t) <= TrxChannelHz;
    }
    /// <summary>TRX channel created although the channel limit was reached.</summary>
    public long TrxOverLimit { get; private set; }
    /// <summary>Reprimes granted to priority channels while the governor blocks reprimes.</summary>
    public long ReprimesPriority { get; private set; }
    public long KindSwitches { get; private set; }

    /// <summary>
    /// Static tunables shared by every engine in the process; most are read on each frame, so
    /// changes apply from the next frame.
    /// </summary>
    public static double DcTauSec { get; set; } = 2.0;
    public static double DcExcludeHz { get; set; } = 0.0;
    public static double EvictCooldownSec { get; set; } = 20.0;
    public static double NewChannelsPerSec { get; set; } = 12.0;
    public static double NewChannelBurst { get; set; } = 40.0;
    public static double SilenceHoldSec { get; set; } = 10.0;
    public static double SilenceHoldNeverSec { get; set; } = 5.0;
    public static int UserMaxDecoders { get; set; } = 400;
    /// <summary>
    /// Leaves one core for the block thread and the rest of the process.
    /// </summary>
    public static ParallelOptions ParallelOpts { get; set; } =
        new() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
    public static double KeyDepthDb { get; set; } = 8.0;
    public static bool KeyingCheck { get; set; } = true;
    public static double CarrierMinDb { get; set; } = 3.0;
    public static int ParallelMinChannels { get; set; } = 6;
    public static double MinNewSnrDb { get; set; } = double.NaN;
    public static double JobBatchSec { get; set; } = 0.25;
    public static double NeighbourMaxHz { get; set; } = 70.0;

    /// <summary>
    /// A peak seen but not yet confirmed: averaged frequency, first frequency for the drift test,
    /// hit count, and first and last hit in engine samples.
    /// </summary>
    private sealed class Candidate
    {
        public double Hz;
        public double FirstHz;
        public int Hits;
        public long FirstHit;
        public long LastHit;
    }

    /// <summary>
    /// Per-channel bookkeeping for visibility, removal and corrections; every time field is in
    /// engine samples.
    /// </summary>
    private sealed class ChannelStats
    {
        public long Created;
        public bool CorrectionDone;
        public bool EverVisible;
        public bool GoodSignal;
        public readonly Queue<double> PeakFreqs = new();
        public readonly Queue<(long T, double Hz)> PeakTimes = new();
        public long LowConfidenceSince = -1;
        /// <summary>
        /// Starts far in the past but at half of long.MinValue, so subtracting it from _samples
        /// cannot overflow and the first in-place reset is always allowed.
        /// </summary>
        public long LastInPlaceReset = long.MinValue / 2;
    }

    /// <summary>
    /// A track always has at least one point, because UpdateTracks adds one when it creates the
    /// track; LastHz and LastT read the last point.
    /// </summary>
    private sealed class Track
    {
        public bool Sweeping;
        public double Slope;
        public double LastHz => Pts[^1].Hz;
        public long LastT => Pts[^1].T;
        public readonly List<(long T, double Hz)> Pts = new();
    }

    /// <summary>
    /// Remembered unkeyed carrier: Checked is when it was last measured, Steady when it was last
    /// found steady; both are in engine samples.
    /// </summary>
    private sealed class Carrier
    {
        public double Hz;
        public long Checked;
        public long Steady;
    }

    /// <summary>
    /// Since is the sample at which the job was queued, used by the batching wait in
    /// RunHistoryJobs.
    /// </summary>
    private readonly record struct HistJob(IChannelDecoder C, double Sec, JobKind Kind, long Since);

    /// <summary>
    /// Prime calls Prime, while Reprime and Correct both call Reprime, Correct with correct set to
    /// true.
    /// </summary>
    private enum JobKind
    {
        Prime,
        Reprime,
        Correct,
    }
}
