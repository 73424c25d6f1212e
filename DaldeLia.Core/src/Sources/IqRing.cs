using System;
using System.Threading;

namespace DaldeLia.Core.Sources;

/// <summary>
/// Single-producer/single-consumer ring of I/Q sample pairs that keeps reset marks: the consumer
/// reads chunks that never cross a reset. Unread data is never overwritten: a block that does not
/// fit is dropped and counted, and the next stored block is flagged as a reset.
/// </summary>
public sealed class IqRing
{
    private readonly short[] _i, _q;
    private readonly int _mask;
    /// <summary>
    /// These only grow; their difference is the fill and &amp; _mask gives the array index.
    /// </summary>
    private long _write, _read;                       // running I/Q PAIR counters
    private long _markW, _markR;                      // reset-mark queue (pair position each)
    private bool _gap;                                // a block was dropped: flag the next stored chunk
    private long _droppedBlocks, _droppedPairs;
    private long _blocks;                             // blocks offered to Write, dropped or not
    private readonly long[] _marks = new long[64];    // pending reset positions

    public IqRing(int capacityPairs)
    {
        // Capacity rounds up to a power of two so positions are counter & _mask: 3000 pairs gives
        // 4096.
        int cap = 1;
        while (cap < capacityPairs)
            cap <<= 1;
        _i = new short[cap];
        _q = new short[cap];
        _mask = cap - 1;
    }

    public int Capacity => _i.Length;
    /// <summary>Blocks dropped because the consumer lagged.</summary>
    public long DroppedBlocks => Interlocked.Read(ref _droppedBlocks);
    public long DroppedPairs => Interlocked.Read(ref _droppedPairs);
    /// <summary>Blocks offered for writing, dropped or not.</summary>
    public long Blocks => Interlocked.Read(ref _blocks);
    public int Available => (int)(Volatile.Read(ref _write) - Volatile.Read(ref _read));

    /// <summary>Producer: append one block; returns false when it did not fit and was dropped
    /// (its gap is then marked as a reset).</summary>
    public bool Write(ReadOnlySpan<short> xi, ReadOnlySpan<short> xq, bool reset)
    {
        int n = Math.Min(xi.Length, xq.Length);
        Interlocked.Increment(ref _blocks);
        // An empty block stores nothing and records no reset.
        if (n <= 0)
            return true;
        long w = _write;
        // Free space is capacity minus unread pairs; the block goes in whole or not at all.
        if (n > _i.Length - (int)(w - Volatile.Read(ref _read)))  // consumer lags: drop, never clear or overwrite
        {
            Interlocked.Increment(ref _droppedBlocks);
            Interlocked.Add(ref _droppedPairs, n);
            _gap = true;
            return false;
        }
        if (reset || _gap)
        {
            long wm = _markW;                          // gap: flag the next stored chunk as a reset
            if (wm - Volatile.Read(ref _markR) < _marks.Length)     // mark queue full: skip the mark, never drop audio
            {
                _marks[wm % _marks.Length] = w;
                // The mark is published before _write so the consumer never sees the block's data
                // without its mark.
                Volatile.Write(ref _markW, wm + 1);
            }
            _gap = false;
        }
        int o = (int)(w & _mask);
        // Capacity 4096, o = 4000, n = 200: 96 pairs at the end, 104 at the start.
        int first = Math.Min(n, _i.Length - o);
        xi[..first].CopyTo(_i.AsSpan(o));
        xq[..first].CopyTo(_q.AsSpan(o));
        if (first < n)
        {
            xi[first..n].CopyTo(_i);
            xq[first..n].CopyTo(_q);
        }
        Volatile.Write(ref _write, w + n);
        return true;
    }

    /// <summary>
    /// Consumer: expose one chunk, at most <paramref name="max"/> pairs, never crossing a reset.
    /// The span is valid until <see cref="Advance"/> is called.
    /// </summary>
    public int Peek(int max, out ReadOnlySpan<short> xi, out ReadOnlySpan<short> xq, out bool reset)
    {
        long r = _read;
        long w = Volatile.Read(ref _write);
        reset = false;
        long markR = _markR, markW = Volatile.Read(ref _markW);
        // Marks at or before the read position are consumed and reported as a reset on this chunk.
        while (markR < markW && _marks[markR % _marks.Length] <= r)
        {
            reset = true;
            markR++;
        }
        Volatile.Write(ref _markR, markR);
        long avail = w - r;
        if (markR < markW)
            avail = Math.Min(avail, _marks[markR % _marks.Length] - r);
        int o = (int)(r & _mask);
        // Also stops at the array end; the wrapped rest comes with the next Peek.
        int n = (int)Math.Min(Math.Min(avail, max), _i.Length - o);
        if (n <= 0)
        {
            xi = xq = default;
            return 0;
        }
        xi = new ReadOnlySpan<short>(_i, o, n);
        xq = new ReadOnlySpan<short>(_q, o, n);
        return n;
    }

    public void Advance(int n) => Volatile.Write(ref _read, _read + n);

    /// <summary>Consumer only.</summary>
    public void Clear()
    {
        _read = _write = 0;
        _markR = _markW = 0;
        _gap = false;
    }
}
