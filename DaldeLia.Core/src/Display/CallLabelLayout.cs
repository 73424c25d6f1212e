using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeLia.Core.Display
{
    /// <summary>
    /// Everything <see cref="CallLabelLayout"/> computes per displayed spot.
    /// <see cref="Placed"/> is false when no free position within
    /// MaxOffsetRows was found; the label then stays at its signal position.
    /// <see cref="Offset"/> is the vertical displacement from the signal
    /// position in rows: positive = below the signal, negative = above,
    /// 0 = signal position. <see cref="Top"/> is the label box's top pixel y.
    /// </summary>
    public readonly record struct LabelPlacement(int Key, float SignalY, float Top, float Offset, bool Placed)
    {
        /// <summary>
        /// The 0.01-row threshold keeps float noise from counting as a displacement.
        /// </summary>
        public bool Displaced => Placed && Math.Abs(Offset) > 0.01f;
        /// <summary>
        /// MathF.Round rounds midpoints to even: 2.5 → 2.
        /// </summary>
        public int OffsetRows => (int)MathF.Round(Offset);
    }

    /// <summary>
    /// Vertical placement of the call labels next to their traces: each label
    /// gets a free row, the signal position first, else the nearest free row
    /// beside an already placed label within MaxOffsetRows, and keeps its
    /// displacement between frames. The signals themselves are never moved.
    /// </summary>
    public sealed class CallLabelLayout
    {
        /// <summary>
        /// Kept in rows, not pixels, so a remembered label keeps its relative position when lineH
        /// changes.
        /// </summary>
        private readonly Dictionary<int, float> _offset = new Dictionary<int, float>(); // in rows
        /// <summary>
        /// _seq keeps counting across Clear, so first-seen order stays monotonic.
        /// </summary>
        private readonly Dictionary<int, long> _order = new Dictionary<int, long>();   // first-seen order
        private long _seq;

        /// <summary>A placement farther from the signal than this number of rows is overlap instead.</summary>
        public double MaxOffsetRows { get; set; } = 3;
        /// <summary>Placements that had to move off their remembered row.</summary>
        public long Moves { get; private set; }

        public void Forget(int key) { _offset.Remove(key); _order.Remove(key); }
        public void Clear() { _offset.Clear(); _order.Clear(); }
        /// <summary>The displacement remembered for the label (read-only view, e.g. diagnostics).</summary>
        public bool TryGetOffset(int key, out float rows) => _offset.TryGetValue(key, out rows);

        /// <summary>Places every item; results come in placement order; maintains the memory.</summary>
        public IReadOnlyList<LabelPlacement> Layout(IReadOnlyList<(int Key, float Y1)> items, float lineH, float height)
        {
            // Order must exist before sorting, since the sort reads _order for every item.
            foreach (var i in items)
                if (!_order.ContainsKey(i.Key)) _order[i.Key] = _seq++;
            // Known labels first (stability: whoever had a free row keeps it), fresh ones by first-seen order.
            var ordered = items.OrderBy(i => _offset.ContainsKey(i.Key) ? 0 : 1)
                               .ThenBy(i => _order[i.Key]).ToList();
            var placedTops = new List<float>();
            var result = new List<LabelPlacement>(items.Count);
            // Lowest top at which a label fits fully; 0 when the view is shorter than one row.
            float maxTop = Math.Max(0, height - lineH);
            // Just under one row, so labels exactly lineH apart, as the neighbour candidates are,
            // still count as free despite float rounding.
            float gap = lineH - 0.5f;
            // Example: 3 rows of 14 px → 42 px.
            float maxOffsetPx = (float)(MaxOffsetRows * lineH);

            bool FreeAt(float top)
            {
                foreach (float t in placedTops) if (Math.Abs(t - top) < gap) return false;
                return true;
            }
            // Allows half a row plus 0.5 px past either edge. Example: lineH 14, height 200 allows
            // tops -7.5…193.5.
            bool InWindow(float top) => top >= -lineH / 2 - 0.5f && top <= maxTop + lineH / 2 + 0.5f;

            foreach (var it in ordered)
            {
                float sig1 = it.Y1;
                float neutral = sig1 - lineH / 2;
                // 0. Remembered position — keeps the label stable between frames.
                if (_offset.TryGetValue(it.Key, out float off0))
                {
                    // Only the free check applies to the remembered row; the window and
                    // MaxOffsetRows are not rechecked.
                    float top0 = neutral + off0 * lineH;
                    if (FreeAt(top0))
                    {
                        placedTops.Add(top0);
                        result.Add(new LabelPlacement(it.Key, sig1, top0, off0, true));
                        continue;
                    }
                    // Counted once per label that lost its remembered row, wherever it lands next.
                    Moves++;
                }
                // 1-2. Signal position if free; else the nearest free row next to a placed label.
                float? chosen = null;
                if (FreeAt(neutral)) chosen = neutral;
                else
                {
                    float bestDist = float.MaxValue;
                    // Candidates lie only directly above or below placed labels, so a displaced
                    // label always sits flush against another.
                    foreach (float pt in placedTops)
                        foreach (float cand in new[] { pt - lineH, pt + lineH })
                        {
                            float d = Math.Abs(cand - neutral);
                            // Ties keep the first candidate found: the earlier placed label, and
                            // its upper side first.
                            if (d > maxOffsetPx || d >= bestDist) continue;
                            if (!InWindow(cand) || !FreeAt(cand)) continue;
                            bestDist = d; chosen = cand;
                        }
                }
                if (chosen is float top)
                {
                    // Offsets need not be whole rows. Example: neutral 95, a label at 100, lineH
                    // 14 → 86 is chosen, offset ≈ -0.64.
                    float off = (top - neutral) / lineH;
                    _offset[it.Key] = off;
                    placedTops.Add(top);
                    result.Add(new LabelPlacement(it.Key, sig1, top, off, true));
                }
                else
                {
                    // 3. Overlap on the signal position; the remembered displacement is dropped.
                    _offset.Remove(it.Key);
                    result.Add(new LabelPlacement(it.Key, sig1, neutral, 0, false));
                }
            }
            return result;
        }

        // === Zero-allocation path for the per-frame draw loop ===
        // Same algorithm as Layout, but with packed items (Key, Y1, Prio) and a
        // caller-provided list. Lower priorities are placed first: TRX cursor 0,
        // call 1, text 2; priority 3 is not placed.

        public const byte PrioTrx = 0, PrioCall = 1, PrioText = 2, PrioNone = 3;

        /// <summary>
        /// Sorts by priority, then remembered before fresh, then first-seen order. Order is unique
        /// per key, so the unstable List.Sort is deterministic unless a key repeats.
        /// </summary>
        private struct SortKey : IComparable<SortKey>
        {
            public byte Prio, Fresh;
            public long Order;
            public int Index;
            public int CompareTo(SortKey o)
            {
                int c = Prio.CompareTo(o.Prio);
                return c != 0 ? c : Fresh.CompareTo(o.Fresh) is int d && d != 0 ? d : Order.CompareTo(o.Order);
            }
        }
        /// <summary>
        /// Reused buffers: once they have grown, a frame allocates nothing.
        /// </summary>
        private readonly List<SortKey> _sort = new List<SortKey>();
        private readonly List<float> _tops = new List<float>();

        /// <summary>
        /// <paramref name="res"/> is cleared first and then receives one placement
        /// per item in placement order.
        /// </summary>
        public void Layout(IReadOnlyList<(int Key, float Y1, byte Prio)> items, float lineH, float height, List<LabelPlacement> res)
        {
            res.Clear();
            _sort.Clear(); _tops.Clear();
            for (int idx = 0; idx < items.Count; idx++)
            {
                var i = items[idx];
                int key = i.Key;
                byte prio = i.Prio;
                // Keys are registered even for PrioNone items.
                if (!_order.TryGetValue(key, out long order)) _order[key] = order = _seq++;
                _sort.Add(new SortKey { Prio = prio, Fresh = (byte)(_offset.ContainsKey(key) ? 0 : 1), Order = order, Index = idx });
            }
            _sort.Sort();
            float maxTop = Math.Max(0, height - lineH), gap = lineH - 0.5f;
            float maxOffsetPx = (float)(MaxOffsetRows * lineH);
            for (int t = 0; t < _sort.Count; t++)
            {
                var it = items[_sort[t].Index];
                int key = it.Key;
                float sig1 = it.Y1;
                byte prio = it.Prio;
                float neutral = sig1 - lineH / 2;
                // PrioNone items take no row and keep any remembered offset; sorting puts them
                // last.
                if (prio >= PrioNone) { res.Add(new LabelPlacement(key, sig1, neutral, 0, false)); continue; }
                if (_offset.TryGetValue(key, out float off0))
                {
                    float top0 = neutral + off0 * lineH;
                    if (FreeAt(top0, gap)) { _tops.Add(top0); res.Add(new LabelPlacement(key, sig1, top0, off0, true)); continue; }
                    Moves++;
                }
                // NaN stands for nothing chosen.
                float chosen = float.NaN;
                if (FreeAt(neutral, gap)) chosen = neutral;
                else
                {
                    float best = float.MaxValue;
                    int n = _tops.Count;
                    for (int i = 0; i < n; i++)
                        for (int dir = -1; dir <= 1; dir += 2)
                        {
                            float cand = _tops[i] + dir * lineH, d = Math.Abs(cand - neutral);
                            if (d > maxOffsetPx || d >= best) continue;
                            // Same bounds as InWindow in the other overload.
                            if (cand < -lineH / 2 - 0.5f || cand > maxTop + lineH / 2 + 0.5f || !FreeAt(cand, gap)) continue;
                            best = d; chosen = cand;
                        }
                }
                if (!float.IsNaN(chosen))
                {
                    float off = (chosen - neutral) / lineH;
                    _offset[key] = off;
                    _tops.Add(chosen);
                    res.Add(new LabelPlacement(key, sig1, chosen, off, true));
                }
                else { _offset.Remove(key); res.Add(new LabelPlacement(key, sig1, neutral, 0, false)); }
            }
        }

        private bool FreeAt(float top, float gap)
        {
            int n = _tops.Count;
            for (int i = 0; i < n; i++) if (Math.Abs(_tops[i] - top) < gap) return false;
            return true;
        }
    }
}
