/*
 * Plays the monitor tone on an audio device. Tap copies each incoming sample block into a pooled
 * array and queues it without blocking. The background Loop thread runs each block through a
 * CwToneChain configured from the current properties and writes the 16-bit PCM into a jitter
 * buffer, which JitterWaveProvider hands to a WaveOutEvent at 16 kHz mono. Device opens and
 * retries run under _devLock and carry a generation number, so callbacks and delayed retries from
 * a replaced or stopped device do nothing. Start must precede Tap; Stop ends the thread, returns
 * queued arrays to the pool and closes the device.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NAudio.Wave;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Speech;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Spots;
using Diagnostics = DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

/// <summary>
/// Geräte-Wiedergabe des Monitor-Tons: DSP-Kette im eigenen Thread,
/// Jitter-Puffer vor dem Gerät (Latenz statt Lücken). Ein gestopptes
/// Ausgabegerät wird automatisch neu geöffnet.
/// </summary>
sealed class CwMonitor : IDisposable
{
    private const int OutRate = 16000;
    internal const int JitterPrefillMs = 50;
    internal const int OutLatencyMs = 160;
    internal const int OutBuffers = 4;
    private const int PoolMax = 96;

    /// <summary>
    /// Bounded to 64 blocks; when it is full, Tap drops the new block instead of waiting.
    /// </summary>
    private readonly BlockingCollection<(float[] blk, int count)> _q =
        new(new ConcurrentQueue<(float[] blk, int count)>(), 64);
    private readonly ConcurrentQueue<float[]> _pool = new();
    private readonly object _devLock = new();
    private Thread? _thread;
    private WaveOutEvent? _out;
    private JitterWaveProvider? _buf;
    private volatile bool _run;
    private double _rate;
    private bool _complex;
    private int _gainEpoch;
    private volatile bool _mutedByTx;
    /// <summary>
    /// Mirrors of the chain's guard counters, written by Loop and read from other threads through
    /// GuardCounts.
    /// </summary>
    private long _cTx, _cRel, _cForced, _cRelearn;
    private int _devGen;
    private int _restarts;

    public double FrequencyHz { get; set; } = double.NaN;
    public double VolumeDb { get; set; }
    public int BandwidthHz { get; set; } = 500;
    public ToneMode Mode { get; set; }
    public int SsbLowHz { get; set; } = 300;
    public int SsbHighHz { get; set; } = 2700;
    public int PitchHz { get; set; } = 600;
    public string AgcProfile { get; set; } = "Medium";
    public void GainChanged() => Interlocked.Increment(ref _gainEpoch);
    public Ducker Duck { get; } = new();
    public double TxHz { get; set; } = double.NaN;
    public bool TxGuard { get; set; }                       // S5
    public bool MutedByTx => _run && _mutedByTx;
    public (long Tx, long Rel, long Forced, long Relearn) GuardCounts =>
        (Volatile.Read(ref _cTx), Volatile.Read(ref _cRel),
         Volatile.Read(ref _cForced), Volatile.Read(ref _cRelearn));
    public bool Running => _run;

    public int Underruns => _buf?.Jitter.Underruns ?? 0;

    public double JitterLevelMs
    {
        get
        {
            JitterWaveProvider? bp = _buf;
            return bp == null ? double.NaN : bp.Jitter.LevelMs;
        }
    }

    public long JitterDropped => _buf?.Jitter.Dropped ?? 0L;

    private void Recycle(float[] b)
    {
        // The pool is capped, and surplus arrays are left to the garbage collector.
        if (_pool.Count < PoolMax) _pool.Enqueue(b);
    }

    public void Start(double sampleRate, bool complex)
    {
        // Stopping first means a second Start never leaves an old thread or device running.
        Stop();
        _rate = sampleRate;
        _complex = complex;
        _buf = new JitterWaveProvider(new WaveFormat(OutRate, 16, 1),
            new ToneJitterBuffer(OutRate, JitterPrefillMs, 80, 1000));
        _run = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "CW-Ton",
            Priority = ThreadPriority.Normal };
        _thread.Start();
        // The device is opened after the thread is running, so the jitter buffer already has a
        // producer.
        OpenOutput();
    }

    private void OpenOutput()
    {
        int gen;
        lock (_devLock)
        {
            if (!_run || _buf == null) return;
            // Each open gets a new generation; the PlaybackStopped handler and any scheduled retry
            // remember it.
            gen = ++_devGen;
            try
            {
                _out = new WaveOutEvent { DesiredLatency = OutLatencyMs,
                    NumberOfBuffers = OutBuffers };
                _out.Init(_buf);
                _out.PlaybackStopped += (_, e) => OnStopped(gen, e.Exception);
                _out.Play();
            }
            catch (Exception ex)
            {
                // Geräteproblem muss sichtbar sein; das Wiederöffnen wird geplant.
                Diagnostics.ZbLog.Error("CwMonitor.OpenOutput", ex);
                try { _out?.Dispose(); } catch (Exception ex2) { Diagnostics.ZbLog.Ignored("CwMonitor.OpenOutput.Dispose", ex2); }
                _out = null;
                // A failed open is retried with the same backoff as a stopped device.
                ScheduleRestart(gen);
            }
        }
    }

    /// <summary>
    /// Gestopptes Gerät (Gerät weg, Fehler, Endes-Meldung) –
    /// die Wiedergabe kommt von allein zurück.
    /// </summary>
    private void OnStopped(int gen, Exception? ex)
    {
        // Stop or a newer open has bumped _devGen, so this stop belongs to a replaced device and
        // is ignored.
        if (!_run || gen != Volatile.Read(ref _devGen)) return;
        Diagnostics.ZbLog.Info("CW-Ton", "Playback ended"
            + (ex != null ? ": " + ex.Message : "") + " – output device is reopened");
        ScheduleRestart(gen);
    }

    private void ScheduleRestart(int gen)
    {
        // Exponentiell bis 30 s: ein verschwundenes Gerät plagt nicht im 2-s-Takt.
        int n = Interlocked.Increment(ref _restarts);
        // Delay doubles per attempt: n=1 gives 2000 ms, n=2 gives 4000, n=3 gives 8000, n=4 gives
        // 16000, and from n=5 on the result is 32000, clamped to 30000.
        int ms = Math.Min(30000, 2000 << Math.Min(4, Math.Max(0, n - 1)));
        Task.Delay(ms).ContinueWith(_ =>
        {
            lock (_devLock)
            {
                // Re-checked under the lock because Stop or another open may have run during the
                // delay.
                if (!_run || gen != _devGen) return;
                try { _out?.Dispose(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("CwMonitor.Restart.Dispose", ex); }
                _out = null;
            }
            // Called after the lock is released; OpenOutput takes the lock again and bumps the
            // generation itself.
            OpenOutput();
        }, TaskScheduler.Default);
    }

    public int Restarts => _restarts;

    public void Stop()
    {
        _run = false;
        // Loop polls _run at least every 100 ms, so 500 ms normally suffices; the join does not
        // wait longer than that.
        _thread?.Join(500);
        _thread = null;
        while (_q.TryTake(out var it)) Recycle(it.blk);   // S6-Rückgabe
        lock (_devLock)
        {
            _devGen++;     // stoppt einen laufenden oder wartenden Wiederöffnungs-Versuch
            try { _out?.Stop(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("CwMonitor.Stop", ex); }
            try { _out?.Dispose(); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("CwMonitor.Stop.Dispose", ex); }
            _out = null;
            // With _buf null, a Loop that is still running recycles blocks instead of writing to a
            // dead buffer.
            _buf = null;
        }
        _restarts = 0;
    }

    /// <summary>Im Callback-Thread aufgerufen: nichts blockieren.</summary>
    public void Tap(float[] data, int count)
    {
        if (!_run) return;
        float[]? blk = null;
        while (blk == null && _pool.TryDequeue(out var p)) if (p.Length >= count) blk = p;
        // At least 4096 floats, so the new array can be reused for later, larger blocks.
        blk ??= new float[Math.Max(count, 4096)];
        Array.Copy(data, blk, count);
        if (!_q.TryAdd((blk, count))) Recycle(blk);
    }

    private void Loop()
    {
        CwToneChain? chain = null;
        // A change in _gainEpoch since the last block makes the chain relearn its guard threshold.
        int seenEpoch = Volatile.Read(ref _gainEpoch);
        // Baselines captured when the thread starts; the chain created in this loop counts from
        // zero, and the mirrors add its counts to them.
        long pTx = _cTx, pRel = _cRel, pForced = _cForced, pRelearn = _cRelearn;
        // Blöcke, die die Kette noch zurückhält (PendingBlocks), dürfen erst
        // danach in den Pool zurück.
        var tails = new Queue<float[]>();
        while (_run)
        {
            // The timeout lets the loop notice _run turning false even when no blocks arrive.
            if (_q.TryTake(out var it, 100))
            {
                JitterWaveProvider? bp = _buf;
                if (bp == null) { Recycle(it.blk); continue; }
                int bw = BandwidthHz;
                // Properties are read once per block, so a single block is processed with one
                // consistent configuration.
                ToneMode mode = Mode; int ssbLo = SsbLowHz, ssbHi = SsbHighHz;
                int pitch = PitchHz; string agc = AgcProfile;
                // The chain is created with the first block, using the rate and I/Q flag stored by
                // Start; later changes go through SetConfig.
                if (chain == null) chain = new CwToneChain(_rate, _complex, bw, mode, ssbLo, ssbHi, pitch, agc);
                else chain.SetConfig(bw, mode, ssbLo, ssbHi, pitch, agc);
                chain.VolumeDb = VolumeDb;
                chain.DuckDb = Duck.Db(Environment.TickCount64);
                chain.GuardActive = TxGuard;            // S5
                chain.TxHz = TxHz;                      // S5: Schwellauswahl
                int epoch = Volatile.Read(ref _gainEpoch);
                if (epoch != seenEpoch) { seenEpoch = epoch; chain.GainChanged(); }   // S5 Bonus
                ReadOnlySpan<short> pcm = chain.Process(it.blk, it.count, FrequencyHz);
                _mutedByTx = chain.MutedByTx;
                // thread-sichere Zähler-Spiegel (Properties oben)
                Volatile.Write(ref _cTx, pTx + chain.TxEpisodes);
                Volatile.Write(ref _cRel, pRel + chain.GuardReleases);
                Volatile.Write(ref _cForced, pForced + chain.GuardForcedReleases);
                Volatile.Write(ref _cRelearn, pRelearn + chain.GuardRelearns);
                tails.Enqueue(it.blk);
                while (tails.Count > chain.PendingBlocks) Recycle(tails.Dequeue());
                // An empty result is possible while the guard is still holding blocks back.
                if (pcm.Length > 0) bp.Jitter.Write(pcm);
            }
        }
    }

    public void Dispose() => Stop();
}

/// <summary>
/// Lets NAudio pull 16-bit mono samples directly from the jitter buffer.
/// </summary>
sealed class JitterWaveProvider(WaveFormat format, ToneJitterBuffer jitter) : IWaveProvider
{
    public WaveFormat WaveFormat { get; } = format;
    public ToneJitterBuffer Jitter { get; } = jitter;
    public int Read(byte[] buffer, int offset, int count)
    {
        // Rounds down to whole 16-bit samples before reinterpreting the bytes as shorts.
        count &= ~1;
        Jitter.Read(MemoryMarshal.Cast<byte, short>(buffer.AsSpan(offset, count)));
        // A Read returning 0 would end NAudio playback, so the full even count is always reported.
        return count;   // Stillen bringt der Puffer mit
    }
}
