using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DaldeLia.Core.Rtty;

/// <summary>The overlay's placement and eligibility as pure functions (WPF: RttyOverlay,
/// Ticks).</summary>
public static class RttyTextView
{
    /// <summary>Rolling decoded text shown (the tail).</summary>
    public const int MaxTextChars = 400;

    /// <summary>At most this many lines at once.</summary>
    public const int MaxLines = 48;

    /// <summary>The CALL column compresses to this many characters, keeping the end (the suffix
    /// identifies a call).</summary>
    public const int TipChars = 40;

    /// <summary>Lines with fewer than this many real characters (the middots don't count) are
    /// ignored.</summary>
    public const int MinGoodChars = 2;

    /// <summary>The VFO position the overlay treats as its block start: 85 Hz above the channel
    /// start when normal, mirrored 85 Hz below when inverted.</summary>
    public static double DisplayHz(RttyChannelSnapshot s) => s.FrequencyHz + (s.Inverted ? -85.0 : +85.0);

    /// <summary>The visible tail of the text (≤400 chars).</summary>
    public static string VisibleText(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        // Keeps the last 400 characters: a 1000-character text shows characters 600 to 999.
        return raw.Length > MaxTextChars ? raw[^MaxTextChars..] : raw;
    }

    /// <summary>Decoded text counts when it has at least 2 non-space chars (middot isn't text).</summary>
    public static int GoodCharCount(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return 0;
        int good = 0;
        foreach (char ch in raw)
            if (ch != '·' && !char.IsWhiteSpace(ch)) good++;
        return good;
    }

    public static bool IsShowable(RttyChannelSnapshot? s, bool enabled) =>
        enabled && s != null && GoodCharCount(s.Text) >= MinGoodChars;

    /// <summary>The call column for a narrow strip: the suffix end at most TipChars chars.</summary>
    public static string TipText(string? raw)
    {
        string t = VisibleText(raw).Trim();
        // The ellipsis makes the result one character longer than TipChars, so a 100-character
        // line becomes "…" plus its last 40 characters, 41 in all.
        return t.Length <= TipChars ? t : "…" + t[^TipChars..];
    }

    /// <summary>RTTY lines placed around the CW tops the caller passes, which count as taken.
    /// <c>yOf</c> maps the overlay position hz to y (negative = off screen one way, above viewH
    /// the other way); <c>lineH</c> is the line height, <c>viewH</c> the image height. Sorted by
    /// frequency, collision-suppressed, capped at 48 lines. A <c>lineH</c> of 0 or less places
    /// nothing. <c>enabled</c> false returns an empty list right away.</summary>
    public static List<RttyTextPlacement> Place(IReadOnlyList<RttyChannelSnapshot> snaps,
        IReadOnlyList<float> cwTakenTops, Func<double, float> yOf, int lineH, int viewH, bool enabled)
    {
        var placed = new List<RttyTextPlacement>();
        if (!enabled || snaps == null || snaps.Count == 0 || lineH <= 0) return placed;
        // Copied so the RTTY tops added below never change the caller's list. The CW tops are in
        // it before any RTTY line, so CW always wins a collision.
        var taken = cwTakenTops.Count == 0 ? new List<float>() : new List<float>(cwTakenTops);
        // Channels go in ascending frequency, so when two collide the lower one is shown.
        foreach (var s in snaps.OrderBy(x => x.FrequencyHz))
        {
            if (!IsShowable(s, true)) continue;
            double hz = DisplayHz(s);
            float y = yOf(hz);                         // may be negative (higher one way)
            // Positions exactly at 0 or at viewH still count as on screen.
            if (y < 0 || y > viewH) continue;          // or > viewH (the other way) = off screen
            // The line is centred on y: y 100 with lineH 14 gives top 93.
            float top = y - lineH / 2f;
            // Tops closer than one line height collide. Two lines exactly lineH apart are both
            // shown.
            if (taken.Any(t => Math.Abs(t - top) < lineH)) continue;
            taken.Add(top);
            placed.Add(new RttyTextPlacement(s.Id, s.FrequencyHz, hz,
                s.SnrDb, VisibleText(s.Text), y, top, s.Inverted));
            // The cap is checked after adding, so the list never holds more than MaxLines.
            if (placed.Count >= MaxLines) break;
        }
        return placed;
    }

    /// <summary>RTTY placement in Hz units, with the CW frequencies as taken tops (WPF: the Canvas
    /// math then Place).</summary>
    public static List<RttyTextPlacement> PlaceByHz(IReadOnlyList<RttyChannelSnapshot> snaps,
        IReadOnlyList<double> cwFreqHz, double lineHz, bool enabled)
    {
        if (lineHz <= 0) return new List<RttyTextPlacement>();
        // Rounded to whole units with a floor of 1, so a lineHz of 0.4 becomes 1.
        int lineH = Math.Max(1, (int)Math.Round(lineHz));
        // Each CW frequency is taken as a line centre, matching Place's top = y - lineH/2.
        var takenTops = cwFreqHz.Select(f => (float)(f - lineHz / 2)).ToList();
        // With y equal to Hz, negative frequencies fail the y < 0 test. viewH only cuts off
        // frequencies above that large bound.
        return Place(snaps, takenTops, hz => (float)hz, lineH, 0x0FFFFFFF, enabled);
    }

    /// <summary>The channel nearest the TRX, within ≤maxHz, while the monitor follows the
    /// TRX.</summary>
    public static RttyChannelSnapshot? PickTrx(IReadOnlyList<RttyChannelSnapshot>? snaps, bool enabled,
        double trxHz, bool cwTakesTrx, double maxHz = 100)
    {
        // A NaN TRX frequency would make every distance NaN, so it is rejected up front. While CW
        // holds the TRX, no RTTY channel is picked.
        if (!enabled || cwTakesTrx || snaps == null || snaps.Count == 0 || double.IsNaN(trxHz)) return null;
        RttyChannelSnapshot? best = null;
        double bestD = double.MaxValue;
        foreach (var s in snaps)
        {
            if (!IsShowable(s, true)) continue;
            double d = Math.Abs(DisplayHz(s) - trxHz);
            // Strict less-than, so on equal distance the channel earlier in the list wins.
            if (d < bestD) (best, bestD) = (s, d);
        }
        // Only the nearest channel is tested against maxHz. A TRX at 14,080,000 whose nearest
        // channel displays at 14,080,150 gives null.
        return best != null && bestD <= maxHz ? best : null;
    }

    /// <summary>The channel nearest <paramref name="hz"/> within ≤<paramref name="maxHz"/>, eligible
    /// exactly like the TRX pick — but with an explicit target instead of the TRX. <c>maxHz</c>
    /// defaults to 90 Hz (a touch beyond the overlay's 85 Hz offset).</summary>
    public static RttyChannelSnapshot? AtFrequency(IReadOnlyList<RttyChannelSnapshot>? snaps,
        bool enabled, double hz, double maxHz = 90)
    {
        // A NaN target also ends in null, because no NaN distance compares less than MaxValue.
        if (!enabled || snaps == null) return null;
        RttyChannelSnapshot? best = null;
        double bestD = double.MaxValue;
        foreach (var s in snaps)
        {
            if (!IsShowable(s, true)) continue;
            double d = Math.Abs(DisplayHz(s) - hz);
            if (d < bestD) (best, bestD) = (s, d);
        }
        return best != null && bestD <= maxHz ? best : null;
    }
}

/// <summary>Heavy decoding off the capture thread: the owner enqueues IF blocks, this worker
/// processes and publishes snapshots plus RTTY call events (WPF: Ticks.RttyWorker).</summary>
public sealed class RttyWorker : IDisposable
{
    private readonly Thread _thread;
    private readonly RttyEngine _engine;
    /// <summary>
    /// Bounded to 2000 blocks. TryAdd without a timeout never blocks the caller, so a full queue
    /// drops the block and counts it.
    /// </summary>
    private readonly BlockingCollection<(float[] data, int count)> _queue = new(2000);
    private readonly ConcurrentQueue<RttyCallEvent> _events = new();
    private readonly ConcurrentQueue<string> _forget = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Volatile so other threads read the latest reference the worker assigned.
    /// </summary>
    private volatile IReadOnlyList<RttyChannelSnapshot> _published = Array.Empty<RttyChannelSnapshot>();
    private readonly List<RttyCallEvent> _tmp = new();
    private int _disposed;
    private long _dropped;

    public double SampleRate => _engine.SampleRate;
    public double CenterHz => _engine.Options.CenterHz;
    public IReadOnlyList<RttyChannelSnapshot> Published => _published;
    public long DroppedBlocks => Interlocked.Read(ref _dropped);

    public double CpuSec => _engine.CpuSec;
    public double TimeSec => _engine.TimeSec;
    public long ChannelsCreated => _engine.ChannelsCreated;
    public RttyOptions Options => _engine.Options;

    public RttyWorker(double sampleRate, RttyOptions options)
    {
        _engine = new RttyEngine(sampleRate, options);
        _thread = new Thread(Run) { IsBackground = true, Name = "RTTY", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    public void Enqueue(float[] data, int count)
    {
        if (Volatile.Read(ref _disposed) != 0 || count <= 0) return;
        // A rented array may be longer than count, so the count travels with it and only that many
        // samples are processed.
        var copy = System.Buffers.ArrayPool<float>.Shared.Rent(count);
        // The worker reads only this copy, never the caller's array after Enqueue returns.
        Array.Copy(data, copy, count);
        bool ok = false;
        try { ok = _queue.TryAdd((copy, count)); }
        catch (InvalidOperationException e) { Diagnostics.ZbLog.Ignored("RttyWorker.Catch1", e); }
        // TryAdd after CompleteAdding throws, and that case also lands here. The rented array
        // always goes back to the pool, and the block counts as dropped.
        if (!ok)
        {
            System.Buffers.ArrayPool<float>.Shared.Return(copy);
            Interlocked.Increment(ref _dropped);
        }
    }

    public bool TryGetEvent(out RttyCallEvent e) => _events.TryDequeue(out e);

    public void Forget(string call) => _forget.Enqueue(call);

    private void Run()
    {
        // The cadence runs on the engine's TimeSec, not the wall clock. nextPublish starts at 0,
        // so the first processed block publishes.
        const double PublishEvery = 0.5;   // log seconds
        double nextPublish = 0;
        try
        {
            foreach (var (buf, len) in _queue.GetConsumingEnumerable(_stop.Token))
            {
                // Forget requests are applied on this thread before the block, so only the worker
                // touches the engine.
                try
                {
                    while (_forget.TryDequeue(out var c)) _engine.Forget(c);
                    _engine.Process(buf.AsSpan(0, len));
                    _tmp.Clear();
                    _engine.DrainEvents(_tmp);
                    foreach (var e in _tmp)
                    {
                        // Keeps at most 1000 undelivered events, discarding the oldest when the
                        // owner falls behind.
                        _events.Enqueue(e);
                        while (_events.Count > 1000) _events.TryDequeue(out _);
                    }
                    if (_engine.TimeSec >= nextPublish)
                    {
                        _published = _engine.Snapshot();
                        nextPublish = _engine.TimeSec + PublishEvery;
                    }
                }
                finally { System.Buffers.ArrayPool<float>.Shared.Return(buf); }
            }
        }
        catch (OperationCanceledException e) { Diagnostics.ZbLog.Ignored("RttyWorker.Catch2", e); }
        finally
        {
            while (_queue.TryTake(out var rest)) System.Buffers.ArrayPool<float>.Shared.Return(rest.data);
        }
    }

    public void Dispose()
    {
        // Runs only once. Setting _disposed first stops Enqueue before the queue is completed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        _queue.CompleteAdding();
        _thread.Join(2000);
        _stop.Dispose();
    }
}
