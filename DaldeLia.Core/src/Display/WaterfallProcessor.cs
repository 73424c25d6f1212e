/*
 * Turns incoming sample blocks into waterfall rows on a dedicated background thread. Enqueue
 * copies each block into a pooled array and puts it on a bounded queue. The thread removes DC from
 * complex I/Q or resamples real audio to 12 kHz, then feeds each point to the spectrum analyzer.
 * For each finished spectrum it subtracts the noise-floor estimate, optionally suppresses clicks,
 * and queues a WaterfallFrame. TryGetFrame hands frames out, Release returns their pooled arrays,
 * and Dispose stops the thread before releasing whatever is still queued.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using Pfd = DaldeLia.Core.Decoding.SkimmerEngine;
using Spec = DaldeLia.Core.Dsp.SpectrumAnalyzer;
using Noise = DaldeLia.Core.Dsp.NoiseFloorEstimator;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Display;

/// <summary>
/// One spectrum row in dB above the noise floor. Rel is a rented array that may be longer than
/// Length, so only the first Length values count.
/// </summary>
public sealed class WaterfallFrame
{
    private int _released;
    public float[] Rel { get; }
    public int Length { get; }
    public double FirstBinHz { get; }
    public double BinHz { get; }
    public double TimeSec { get; }

    public WaterfallFrame(float[] rel, int length, double firstBinHz, double binHz, double timeSec)
    {
        Rel = rel; Length = length; FirstBinHz = firstBinHz; BinHz = binHz; TimeSec = timeSec;
    }

    /// <summary>Frame läuft demnächst von der Queue, die Rel gehört aber gerade dem Renderer: releasen,
    /// sobald das Bild im Gerät liegt.</summary>
    public void Release()
    {
        // The exchange lets only the first call return the array, even when both the overflow trim
        // and the renderer release the same frame.
        if (Interlocked.Exchange(ref _released, 1) == 0) ArrayPool<float>.Shared.Return(Rel);
    }
}

public sealed class WaterfallProcessor : IDisposable
{
    private int _disposed;
    /// <summary>
    /// Bounded at 4000 blocks, so when it is full TryAdd fails and Enqueue drops the block instead
    /// of blocking the sample thread.
    /// </summary>
    private readonly BlockingCollection<(float[] buf, int n)> _in = new(4000);
    private readonly ConcurrentQueue<WaterfallFrame> _out = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private readonly bool _complex;
    private readonly Dsp.Resampler _resampler;
    private readonly Spec _spec;
    private readonly Noise _noise;
    private readonly List<float> _rs = [];
    private readonly double _dcAlpha;
    private double _dcRe, _dcIm;
    private long _dcN, _dcWarm;
    private long _samples;

    public static bool HideClicks { get; set; } = true;
    public static int Speed { get; set; } = 1;
    public const int NoiseEvery = 4;
    public double SampleRate { get; }
    public double BinHz => _spec.BinHz;
    public double FirstBinHz => _spec.FirstBinHz;
    public int BinCount => _spec.BinCount;
    public double FramesPerSecond => SampleRate / _spec.Hop;
    public long FramesProduced { get; private set; }
    public long DroppedBlocks { get; private set; }
    public long DroppedFrames { get; private set; }
    public double Load { get; private set; }
    /// <summary>Max. Anzahl wartender Frames: mehr heißt der UI-Thread hängt — lieber älteste verwerfen als Speicher
    /// füllen.</summary>
    public int MaxQueued { get; set; } = 240;
    /// <summary>Tap am FFT-Thread.</summary>
    public Action<WaterfallFrame>? FrameTap { get; set; }
    private readonly ClickSuppressor _clicks = new();
    private int _speedNow = 1;

    /// <summary>Bildrate = Hop⁻¹, Hop = FFT/(4·Speed), nie unter 16 Samples.</summary>
    public static int SpeedOf(string name) => name == "Fast" ? 2 : 1;
    private void ApplySpeed()
    {
        int s = Math.Clamp(Speed, 1, 2);
        if (s == _speedNow) return;
        _speedNow = s;
        // With an FFT of 2048 at speed 2 the hop is 256 samples, which at 12000 Hz gives about
        // 46.9 frames/s instead of 23.4.
        _spec.Hop = Math.Max(16, _spec.FftSize / (4 * s));
        _noise.UpdateEvery = NoiseEvery * s;
        _noise.FrameScale = s;
        _clicks.MaxRows = 8 * s;
    }

    public WaterfallProcessor(double inputRate, bool complex, ThreadPriority priority = ThreadPriority.Normal)
    {
        _complex = complex;
        // Real input is always resampled to 12000 Hz, so SampleRate is the output rate, not
        // inputRate.
        if (!complex) { _resampler = new Dsp.Resampler((int)inputRate); SampleRate = 12000; }
        else SampleRate = inputRate;
        int fft = complex ? Spec.SuggestFftSize(SampleRate) : 2048;
        _spec = new Spec(SampleRate, fft, fft / 4, complex);
        _noise = new Noise(_spec.BinCount, !complex) { UpdateEvery = NoiseEvery };
        _dcAlpha = 1.0 / (Pfd.DcTauSec * SampleRate);
        // The warm-up length equals one time constant in samples, the reciprocal of _dcAlpha.
        _dcWarm = (long)(Pfd.DcTauSec * SampleRate);
        _thread = new Thread(Run) { IsBackground = true, Name = "ZB waterfall FFT", Priority = priority };
        _thread.Start();
    }

    /// <summary>Von jedem Sample-Thread. Kopiert, weil der Aufrufer seinen Puffer recyceln darf.</summary>
    public void Enqueue(float[] data, int count)
    {
        // Rent may return a larger array, so count travels with it through the queue. Max(1, …)
        // keeps a zero count from renting an empty array.
        var buf = ArrayPool<float>.Shared.Rent(Math.Max(1, count));
        Array.Copy(data, buf, count);
        bool added;
        try { added = _in.TryAdd((buf, count)); }
        catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { added = false; }
        if (!added) { ArrayPool<float>.Shared.Return(buf); DroppedBlocks++; }
    }

    public bool TryGetFrame(out WaterfallFrame frame) => _out.TryDequeue(out frame);

    public float NoiseDbAt(int bin)
    {
        var n = _noise.NoiseDb;
        return (uint)bin < (uint)n.Length ? n[bin] : float.NaN;
    }

    /// <summary>Bild-Queue-Tiefe — derselbe Zustand, auf den MaxQueued greift.</summary>
    public int Queued => _out.Count;

    private void Run()
    {
        try
        {
            foreach (var (buf, n) in _in.GetConsumingEnumerable(_stop.Token))
            {
                long t0 = Stopwatch.GetTimestamp();
                int points;
                if (_complex)
                {
                    // The buffer holds interleaved I/Q pairs, and an odd trailing value is
                    // skipped.
                    points = n / 2;
                    for (int i = 0; i + 1 < n; i += 2)
                    {
                        float i1 = buf[i], q = buf[i + 1];
                        // During warm-up the weight 1/n forms a running mean, so the first sample
                        // alone sets the estimate. After warm-up the estimate becomes an
                        // exponential average with the fixed _dcAlpha.
                        double a = _dcN < _dcWarm
                            ? 1.0 / ++_dcN
                            : _dcAlpha;
                        _dcRe += a * (i1 - _dcRe);
                        _dcIm += a * (q - _dcIm);
                        Push((float)(i1 - _dcRe), (float)(q - _dcIm));
                    }
                }
                else
                {
                    _rs.Clear();
                    _resampler.Process(buf.AsSpan(0, n), _rs);
                    points = _rs.Count;
                    foreach (var s in _rs) Push(s, 0);
                }
                ArrayPool<float>.Shared.Return(buf);
                double dt = (Stopwatch.GetTimestamp() - t0) / (double)Stopwatch.Frequency;
                double audioSec = points / SampleRate;
                // Load is a smoothed ratio of processing time to audio duration, weighted by
                // audioSec/2. For example, 0.1 s of audio processed in 0.01 s moves Load 5% of the
                // way toward 0.1, and blocks of 2 s or more replace it outright.
                if (audioSec > 0) Load += Math.Min(1, audioSec / 2) * (dt / audioSec - Load);
            }
        }
        catch (OperationCanceledException e) { ZbLog.Ignored("WaterfallProcessor.Catch1", e); }
        catch (ObjectDisposedException e) { ZbLog.Ignored("WaterfallProcessor.Catch2", e); }
        catch (InvalidOperationException e) { ZbLog.Ignored("WaterfallProcessor.Catch3", e); }
    }

    private void Push(float re, float im)
    {
        _samples++;
        // Push reports false until the analyzer has completed a new hop, so most samples end here.
        if (!_spec.Push(re, im)) return;
        // Speed changes take effect only at a frame boundary, on this thread.
        if (Speed != _speedNow) ApplySpeed();
        _noise.Update(_spec.SpectrumLin);
        int n = _spec.BinCount;
        var rel = ArrayPool<float>.Shared.Rent(n);
        var db = _spec.SpectrumDb;
        var nz = _noise.NoiseDb;
        for (int i = 0; i < n; i++) rel[i] = db[i] - nz[i];
        _clicks.SkirtMode = HideClicks;
        if (HideClicks) _clicks.Process(rel, n); else _clicks.Reset();
        var frame = new WaterfallFrame(rel, n, _spec.FirstBinHz, _spec.BinHz, _samples / SampleRate);
        // The tap runs synchronously on this thread before the frame is queued, and only its first
        // exception is logged.
        if (FrameTap is { } tap) try { tap(frame); } catch (Exception e) { if (!_tapErrLogged) { _tapErrLogged = true; ZbLog.Ignored("WaterfallProcessor.FrameTap", e); } }
        _out.Enqueue(frame);
        FramesProduced++;
        // Trims the oldest frames beyond MaxQueued and releases their arrays back to the pool.
        while (_out.Count > MaxQueued && _out.TryDequeue(out var old)) { old.Release(); DroppedFrames++; }
    }
    private bool _tapErrLogged;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancel ends the consuming loop, and CompleteAdding makes later TryAdd calls throw, which
        // Enqueue catches. Join ensures both queues are drained only after the thread has stopped
        // touching them.
        _stop.Cancel();
        _in.CompleteAdding();
        _thread.Join();
        while (_in.TryTake(out var it)) ArrayPool<float>.Shared.Return(it.buf);
        while (_out.TryDequeue(out var f)) f.Release();
    }
}
