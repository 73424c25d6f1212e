using System;
using System.Collections.Generic;
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Display
{
    /// <summary>
    /// One spectrum-display frame's CALLS-column preparation: the column
    /// candidates, each with its call-list entry, the per-candidate shown text
    /// after double-call resolution, the label-layout items with their
    /// priorities and the key → index map.
    /// </summary>
    public sealed class CallColumnPrep
    {
        /// <summary>
        /// Add fills Rows and Items; Resolve fills Entries and Shown. All four share one index per
        /// candidate, so Resolve runs once per Clear.
        /// </summary>
        public readonly List<DisplayRow> Rows = new List<DisplayRow>();
        public readonly List<CallEntry?> Entries = new List<CallEntry?>();
        public readonly List<string?> Shown = new List<string?>();
        /// <summary>Label-layout items (Key, Y, Prio), one per candidate.</summary>
        public readonly List<(int Key, float Y, byte Prio)> Items = new List<(int, float, byte)>();
        public readonly Dictionary<int, int> IndexOf = new Dictionary<int, int>();

        /// <summary>
        /// Case-insensitive: calls differing only in letter case collide.
        /// </summary>
        private readonly Dictionary<string, int> _byCall = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public int Duplicates { get; private set; }

        public void Clear()
        {
            Rows.Clear(); Entries.Clear(); Shown.Clear(); Items.Clear(); IndexOf.Clear();
            _byCall.Clear();
            Duplicates = 0;
        }

        /// <summary>Register one candidate at its signal position; its priority is set in Resolve.</summary>
        public void Add(DisplayRow r, float y)
        {
            // A repeated Key points IndexOf at the newest row.
            IndexOf[r.Key] = Rows.Count;
            Rows.Add(r);
            Items.Add((r.Key, y, CallLabelLayout.PrioNone));
        }

        /// <summary>After all candidates are added: entries, double-call resolution and priorities.</summary>
        public void Resolve(CallList? calls, DisplayRow trx, bool showText, Func<int, bool>? hasFlash = null)
        {
            // Double-call pass: each call is shown once; the loser's text is cleared.
            for (int i = 0; i < Rows.Count; i++)
            {
                var r = Rows[i];
                var e = calls?.EntryFor(r);
                // A manual call wins. With a call list only the entry's call is used; without one,
                // the row's own Call.
                var text = r.ManualCall ?? (calls != null ? e?.Call : r.Call);
                if (CallFilter.IsBlocked(text)) text = null;   // the row falls out of the display
                Entries.Add(e);
                Shown.Add(text);
                if (text == null) continue;
                // Entries[i] is appended before Wins reads it. Each collision counts once in
                // Duplicates, whoever wins.
                if (_byCall.TryGetValue(text, out int j))
                {
                    if (Wins(i, j, trx)) { Shown[j] = null; _byCall[text] = i; }
                    else Shown[i] = null;
                    Duplicates++;
                }
                else _byCall[text] = i;
            }
            // Priorities: TRX cursor, shown call or flash, text fallback, none.
            for (int i = 0; i < Rows.Count; i++)
            {
                var r = Rows[i];
                // With no shown call: PrioCall while flashing; PrioNone when text is off, or when
                // the row has a call but a blank line; otherwise PrioText.
                byte prio;
                if (ReferenceEquals(r, trx)) prio = CallLabelLayout.PrioTrx;
                else if (Shown[i] == null)
                    prio = hasFlash != null && hasFlash(r.Key) ? CallLabelLayout.PrioCall
                         : !showText || (r.Call != null || r.ManualCall != null) && IsBlank(r) ? CallLabelLayout.PrioNone
                         : CallLabelLayout.PrioText;
                else prio = CallLabelLayout.PrioCall;
                // Tuple elements held in a list cannot be assigned, so the item is replaced whole.
                var it = Items[i];
                Items[i] = (it.Key, it.Y, prio);
            }
        }

        /// <summary>
        /// The double-call winner: TRX beats all, then manual over auto, then nearer
        /// the call-list entry's frequency (1 Hz deadband), then stronger SNR, then
        /// more recent activity.
        /// </summary>
        private bool Wins(int i, int j, DisplayRow trx)
        {
            var ri = Rows[i]; var rj = Rows[j];
            if (ReferenceEquals(ri, trx)) return true;
            if (ReferenceEquals(rj, trx)) return false;
            if ((ri.ManualCall != null) != (rj.ManualCall != null)) return ri.ManualCall != null;
            // Row i's entry is used when it has one, else row j's.
            var e = Entries[i] ?? Entries[j];
            if (e != null)
            {
                double di = Math.Abs(ri.FrequencyHz - e.FrequencyHz), dj = Math.Abs(rj.FrequencyHz - e.FrequencyHz);
                // Distances within 1 Hz of each other fall through to SNR.
                if (Math.Abs(di - dj) > 1.0) return di < dj;
            }
            if (ri.SnrDb != rj.SnrDb) return ri.SnrDb > rj.SnrDb;
            // A full tie keeps the earlier row j.
            return ri.LastActivitySec > rj.LastActivitySec;
        }

        private static bool IsBlank(DisplayRow r)
        {
            string line = r.Line;
            for (int i = 0; i < line.Length; i++) if (!char.IsWhiteSpace(line[i])) return false;
            return true;
        }
    }
}
