/*
 * Keeps the list of heard callsigns, keyed case-insensitively, and feeds it from three sources:
 * decoder display rows through Update, RTTY decodes through UpdateRtty, and manual corrections
 * through SetManual, SetCorrected and CorrectEntry. Update resolves each row to a single call with
 * ResolveRow and passes it through the fragment, glued-DE, hold and K-loser rules. It then creates
 * or refreshes a CallEntry, removes related rival entries near the same frequency, and grades
 * quality from the SCP list, marked calls and read support. Changes bump Version so a view can
 * poll it before redrawing. Per-row bookkeeping is keyed on DisplayRow.Key and is released by
 * Forget or Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeLia.Core.Display;

public sealed class CallList
{
    /// <summary>
    /// Minutes an entry lives without a fresh read; also the age limit for held CQ flags and
    /// K-loser records. Every reader clamps it to at least 0.1 minutes, so zero or a negative value
    /// acts as six seconds.
    /// </summary>
    public double ExpiryMinutes { get; set; } = 10.0;
	/// <summary>
	/// Cap on the (row, call) pairs remembered by LogNew; reaching it empties the whole set, so a
	/// pair already logged may be logged again afterwards.
	/// </summary>
	public const int LoggedMax = 5000;
    private const string GluedLetters = "RKD";
        /// <summary>
        /// When null, each lookup falls back to ScpDatabase.Current as it stands at the moment of
        /// that call.
        /// </summary>
        public DaldeLia.Core.Spots.ScpDatabase? Scp { get; set; }
        /// <summary>
        /// A live, unordered view of the dictionary values rather than a copy; Sorted gives a
        /// display order.
        /// </summary>
        public IReadOnlyCollection<CallEntry> Entries => _entries.Values;
        /// <summary>
        /// The Cq flag can stay set after the row stops showing CQ, because HoldRules may hold it
        /// through HeldCq.
        /// </summary>
        public static bool InCqView(CallEntry e) => e.Cq;
        /// <summary>
        /// A CQ noted by NoteCq still counts when the row is within 30 Hz of CqHz and the CQ is no
        /// older than ExpiryMinutes. A NaN CqHz means no CQ was noted and gives false. Example:
        /// CqHz 700, hz 725, noted 3 minutes ago with the default 10-minute expiry gives true.
        /// </summary>
        bool HeldCq(CallEntry e, double hz, DateTime utcNow)
            => !double.IsNaN(e.CqHz)
                && Math.Abs(hz - e.CqHz) <= 30.0
                && utcNow - e.CqUtc <= TimeSpan.FromMinutes(Math.Max(0.1, ExpiryMinutes));
        /// <summary>
        /// Stamps CqUtc and CqHz only when the row shows CQ and the call is either its displayed
        /// call or its CQ caller. A replayed older read cannot roll the stamp back; only a later
        /// read moves it, or the first one while CqHz is NaN.
        /// </summary>
        static void NoteCq(CallEntry e, DisplayRow r, string call, DateTime readUtc)
        {
            // Both paths require r.Cq; the inner test accepts a row whose CQ belongs to a caller
            // other than its displayed call.
            if (!r.Cq || !string.Equals(r.Call, call, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(r._cqCaller, call, StringComparison.OrdinalIgnoreCase) || !r.Cq)
                    return;
            }
            if (readUtc > e.CqUtc || double.IsNaN(e.CqHz))
            {
                e.CqUtc = readUtc;
                e.CqHz = r.FrequencyHz;
            }
        }
        /// <summary>
        /// Incremented by each mutation that alters listed data; callers compare it with a saved
        /// value to detect change.
        /// </summary>
        public long Version { get; private set; }

        /// <summary>
        /// Handles rows in order. nowSec runs on the same clock as r.CallSec, and the gap nowSec −
        /// CallSec is subtracted from utcNow to date each read. Expire runs at the end, so an entry
        /// not refreshed in this pass can disappear here.
        /// </summary>
        public void Update(IEnumerable<DisplayRow> rows, DateTime utcNow, double nowSec)
        {
            foreach (var r in rows)
            {
                // A row with a manual call bypasses every automatic rule below.
                if (r.ManualCall != null) { UpdateManual(r, utcNow, nowSec); continue; }
                // Runs before the row's own call is resolved and filtered, so a CQ caller is still
                // listed when the row's call is rejected below.
                AddCqPartner(r, utcNow, nowSec);
                // A retracted read loses its entry only if it was counted at most once and is not
                // the row's current call. Clearing the list stops the same retraction from
                // applying again on the next pass.
                if (r._retracted.Count > 0)
                {
                    foreach (var rc in r._retracted)
                        if (_entries.TryGetValue(rc, out var rt) && rt.Count <= 1 && rc != r.Call)
                        { _entries.Remove(rc); Version++; }
                    r._retracted.Clear();
                }
                if (r._kLosers.Count > 0)
                    DropKLosers(r, utcNow);
                // A call the row now hides is removed unless it is manual, flagged CQ, or more
                // than 30 Hz away, which would make it a different signal.
                if (r.HiddenCall && r.Call != null && _entries.TryGetValue(r.Call, out var hit)
                    && !hit.Manual && !hit.Cq && Math.Abs(hit.FrequencyHz - r.FrequencyHz) <= 30.0)
                { _entries.Remove(r.Call); Version++; }
                var (call, support) = ResolveRow(r);
                // When the row no longer resolves to a call but its previous call is disputed and
                // unmarked, that entry is lowered from Normal to Uncertain and kept.
                if (call == null && r.Call != null && _entries.TryGetValue(r.Call, out var kept)
                    && kept.Quality == DaldeLia.Core.Spots.CallQuality.Normal
                    && DisplayTextStore.Disputed(r, r.Call) && !IsMarked(r.Call))
                { kept.Quality = DaldeLia.Core.Spots.CallQuality.Uncertain; Version++; }
                // A NaN CallSec means the row has no timed read, so nothing can be dated or
                // counted.
                if (call == null || double.IsNaN(r.CallSec)) continue;
                var scpNow = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
                // The resolved call is the row's double call, which may sit beside the entries it
                // displaced instead of replacing them.
                var extendsDouble = r._doubleCall != null && r._doubleCall == call;
                // Only a read later than the last one counted for this row key is new. Example:
                // stored 12.4 and CallSec still 12.4, so the same read seen on another pass is not
                // counted twice.
                bool newCall = !_lastCallSec.TryGetValue(r.Key, out double prevSec) || r.CallSec > prevSec;
                // Drops a read that is a lead fragment of an entry of at least Normal quality
                // within FragmentHz.
                if (FragmentRule && _entries.Values.Any(
                        o => o.Quality >= DaldeLia.Core.Spots.CallQuality.Normal
                             && Math.Abs(o.FrequencyHz - r.FrequencyHz) <= FragmentHz
                             && IsLeadFragment(call, o.Call)))
                    continue;
                // Drops a read equal to a nearby listed call with "DE" appended.
                if (GluedDeRule && _entries.Values.Any(
                        o => Math.Abs(o.FrequencyHz - r.FrequencyHz) <= FragmentHz
                             && IsGluedDe(call, o.Call)))
                    continue;
                // With HoldRules, a call new to the list and absent from the SCP set is held back
                // while a listed, related entry from another row sits within 30 Hz. RowKey ≥ 0
                // leaves out RTTY entries, whose RowKey is -1.
                if (HoldRules && !_entries.ContainsKey(call) && _entries.Values.Any(
                        o => o.RowKey != r.Key && o.RowKey >= 0
                             && Math.Abs(o.FrequencyHz - r.FrequencyHz) <= 30.0
                             && Related(o.Call, call) && ScpFull(o.Call, scpNow) && !ScpFull(call, scpNow)))
                    continue;
                // A call recently dropped as a K loser near this frequency stays out until its
                // record lapses.
                if (KLost(call, r, utcNow)) continue;
                // UnlikelyPath only gates calls that are new both to this row and to the list;
                // existing entries keep updating.
                if (newCall && !_entries.ContainsKey(call) && !DaldeLia.Core.Spots.UnlikelyPath.Allow(call, utcNow)) continue;
                // A new entry starts at Count 0 with newCall forced true, so the counting block
                // below raises Count to 1 and dates LastUtc.
                if (!_entries.TryGetValue(call, out var entry))
                {
                    entry = new CallEntry { Call = call, FirstUtc = utcNow, LastUtc = utcNow, Count = 0 };
                    _entries[call] = entry;
                    newCall = true;
                }
                LogNew(r, call);
                // Support only ratchets upward.
                entry.Support = Math.Max(entry.Support, support);
                if (extendsDouble && !entry.Double) { entry.Double = true; entry.Displaced = false; Version++; }
                // Rivals are other calls, manual ones only while some row still binds them. A
                // rival qualifies if it is related and within 30 Hz, unless HoldRules keeps one
                // owned by another row that this call does not beat on the list. Lead fragments or
                // glued-DE forms within FragmentHz also qualify. ToList fixes the set before
                // removals change the dictionary.
                if (ReplaceFragments)
                foreach (var other in _entries.Values.Where(
                    o => !string.Equals(o.Call, call, StringComparison.OrdinalIgnoreCase)
                         && (!o.Manual || _manualRows.ContainsValue(o.Call))
                         && ((Math.Abs(o.FrequencyHz - r.FrequencyHz) <= 30.0 && Related(o.Call, call)
                              && !(HoldRules && OtherRow(o, r) && !ListBetter(call, o)))
                             || (FragmentRule && !o.Manual && entry.Quality >= DaldeLia.Core.Spots.CallQuality.Normal
                              && Math.Abs(o.FrequencyHz - r.FrequencyHz) <= FragmentHz && IsLeadFragment(o.Call, call))
                             || (GluedDeRule && !o.Manual && Math.Abs(o.FrequencyHz - r.FrequencyHz) <= FragmentHz
                              && IsGluedDe(o.Call, call)))).ToList())
                {
                    // For a double call, the entries it displaced are flagged Displaced and
                    // Uncertain and kept instead of removed.
                    if (extendsDouble && !other.Manual && r._displaced.Contains(other.Call))
                    {
                        if (!other.Displaced)
                        { other.Displaced = true; other.Double = false;
                            other.Quality = DaldeLia.Core.Spots.CallQuality.Uncertain; Version++; }
                        continue;
                    }
                    // A call the row's K decision moved away from loses the list protection below.
                    bool moved = other.RowKey == r.Key && r._kMoved.Contains(other.Call);
                    // A listed rival survives an unlisted newcomer. If that rival sits on this row
                    // with an ambiguous K, it is lowered to Uncertain instead.
                    if (HoldRules && ListProtected(other, call) && !moved)
                    { if (other.RowKey == r.Key && DisplayTextStore.AmbiguousK(r, other.Call) && !other.Manual && other.Quality > DaldeLia.Core.Spots.CallQuality.Suspect)
                      { other.Quality = DaldeLia.Core.Spots.CallQuality.Uncertain; Version++; } continue;   }
                    _entries.Remove(other.Call); Version++;
                }
                // SCP-listed means Sure. Otherwise Normal needs support ≥ 2, no dispute, not a
                // variant-only read under RepeatRule, and no master variant under SuspectRule.
                // Anything else is Suspect. Example: an unlisted call with support 1 is Suspect.
                var q = ScpFull(call, scpNow);
                var computedQ = q ? DaldeLia.Core.Spots.CallQuality.Sure
                    : support >= 2 && !DisplayTextStore.Disputed(r, call) && !(DisplayTextStore.RepeatRule && DisplayTextStore.VariantOnly(r, call))
                    && !(DisplayTextStore.SuspectRule
                    && DaldeLia.Core.Spots.KnownCalls.MasterVariant(call) != null)
                    ? DaldeLia.Core.Spots.CallQuality.Normal : DaldeLia.Core.Spots.CallQuality.Suspect;
                // An ambiguous K read caps this read's grade at Uncertain.
                bool suspect = DisplayTextStore.AmbiguousK(r, call);
                var quality = suspect ? DaldeLia.Core.Spots.CallQuality.Uncertain : computedQ;
                // This step only raises quality; lowering happens through the explicit rules just
                // below.
                if (quality > entry.Quality)
                { entry.Quality = quality; Version++; }
                // An ambiguous K pulls a non-manual entry graded above Suspect down to Uncertain,
                // even if the step above just raised it.
                if (suspect && !entry.Manual && entry.Quality > DaldeLia.Core.Spots.CallQuality.Suspect)
                { entry.Quality = DaldeLia.Core.Spots.CallQuality.Uncertain; Version++; }
                // A displaced Normal entry whose current read is disputed, suspect and unmarked
                // falls to Suspect.
                if (entry.Displaced && entry.Quality == DaldeLia.Core.Spots.CallQuality.Normal
                    && quality == DaldeLia.Core.Spots.CallQuality.Suspect
                    && DisplayTextStore.Disputed(r, call) && !IsMarked(call))
                { entry.Quality = quality; Version++; }
                        // CQ word, CQ context and up word follow every read, regardless of its
                        // timing.
                        if (r.CqWord != entry.CqWord) { entry.CqWord = r.CqWord; Version++; }
                        if (!entry.CqHeard && CqContext(r, call)) { entry.CqHeard = true; Version++; }
                        var word = r.UpFor(call);
                        if (entry.UpWord != word) { entry.UpWord = word; Version++; }
                        // A current valid measurement fills in an entry that has none, even when
                        // the refresh block below does not run.
                        if (r.CallSec >= entry.LastCallSec && r.MeasureValid && !entry.MeasureValid
                            && (entry.SnrDb != r.SnrDb || entry.Wpm != r.Wpm))
                        { entry.SnrDb = r.SnrDb; entry.Wpm = r.Wpm; entry.MeasureValid = true; Version++; }
                // Wall-clock time of the read. Example: utcNow 12:00:10, nowSec 500, CallSec 497
                // gives 12:00:07. A CallSec ahead of nowSec clamps to utcNow.
                var readUtc = utcNow - TimeSpan.FromSeconds(Math.Max(0.0, nowSec - r.CallSec));
                // Noting the CQ first lets newCq below hold a CQ read in this same pass.
                if (HoldRules) NoteCq(entry, r, call, readUtc);
                var newCq = HoldRules ? (r.Cq || HeldCq(entry, r.FrequencyHz, utcNow)) : r.Cq;
                // Refreshes on a new read, or on a read no older than the last one whose CQ state
                // changed or whose frequency moved 5 Hz or more. Example: entry at 700 Hz and row
                // at 703 Hz with no new read and unchanged CQ leaves the entry as it is.
                if (newCall || (r.CallSec >= entry.LastCallSec && (entry.Cq != newCq || !(Math.Abs(entry.FrequencyHz - r.FrequencyHz) < 5.0))))
                {
                    _lastCallSec[r.Key] = r.CallSec;
                    if (newCall)
                    {
                        // With HoldRules, LastUtc only moves forward once counted, so a late older
                        // read cannot make the entry look older.
                        if (!HoldRules || entry.Count == 0 || readUtc > entry.LastUtc)
                            entry.LastUtc = readUtc;
                        entry.Count++;
                    }
                    if (r.CallSec >= entry.LastCallSec)
                    {
                        entry.FrequencyHz = r.FrequencyHz;
                        entry.Cq = newCq;
                        entry.LastCallSec = r.CallSec;
                        entry.RowKey = r.Key;
                        // Reads from display rows mark the entry CW, replacing an RY mode set by
                        // UpdateRtty.
                        entry.Mode = "CW";
                    }
                    // An invalid measurement never overwrites a valid one; otherwise the latest
                    // read's SNR and speed are copied.
                    if (r.CallSec >= entry.LastCallSec && (r.MeasureValid || !entry.MeasureValid))
                    {
                        if (entry.SnrDb != r.SnrDb || entry.Wpm != r.Wpm)
                        { entry.SnrDb = r.SnrDb; entry.Wpm = r.Wpm; entry.MeasureValid = r.MeasureValid; }
                    }
                    // FromVisible latches: once any shown row fed the entry, it stays true.
                    entry.FromVisible |= r.Shown;
                    Version++;
                }
            }
            Expire(utcNow);
        }

        /// <summary>
        /// Returns null for an empty, blocked, or brand-new call that UnlikelyPath rejects. An
        /// unconfirmed decode creates a Suspect entry with Support 1, but returns an existing entry
        /// untouched. A confirmed decode refreshes everything below.
        /// </summary>
        public CallEntry? UpdateRtty(string call, double frequencyHz, double snrDb,
            bool confirmed, bool cq, string? cqWord, DateTime utcNow)
        {
            if (string.IsNullOrEmpty(call) || DaldeLia.Core.Spots.CallFilter.IsBlocked(call))
                return null;
            if (!_entries.ContainsKey(call) && !DaldeLia.Core.Spots.UnlikelyPath.Allow(call, utcNow))
            {
                return null;
            }
            var scp = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
            // Unconfirmed decodes are Suspect. Confirmed ones are Sure if SCP-listed, else Normal.
            var computedQ = !confirmed ? DaldeLia.Core.Spots.CallQuality.Suspect
                : ScpFull(call, scp) ? DaldeLia.Core.Spots.CallQuality.Sure
                : DaldeLia.Core.Spots.CallQuality.Normal;
            if (!_entries.TryGetValue(call, out var entry))
            {
                entry = new CallEntry
                {
                    Call = call, FirstUtc = utcNow, LastUtc = utcNow, Count = 0,
                    Mode = "RY", Quality = computedQ, Support = confirmed ? 2 : 1
                };
                _entries[call] = entry;
            }
            else if (!confirmed) return entry;
            // A confirmed RTTY decode replaces the grade of an entry from another mode, even
            // downward. Within RY the grade only rises.
            if (computedQ > entry.Quality || (entry.Mode != "RY" && confirmed)) entry.Quality = computedQ;
            entry.Mode = "RY";
            // RowKey -1 and LastCallSec −∞ detach the entry from display rows. A later row read
            // with a real CallSec then passes Update's "no older than" tests, and HoldRules'
            // RowKey ≥ 0 checks skip it.
            entry.RowKey = -1;
            entry.LastCallSec = double.NegativeInfinity;
            entry.FrequencyHz = frequencyHz;
            entry.SnrDb = snrDb;
            entry.Wpm = 0.0;
            entry.MeasureValid = true;
            entry.LastUtc = utcNow;
            entry.Count++;
            // Without a CQ in this decode, a held CQ is cleared once it is older than
            // ExpiryMinutes or more than 30 Hz away. A NaN CqHz also clears it, since the negated
            // comparison is then true.
            if (cq)
            {
                entry.Cq = true; entry.CqHeard = true;
                entry.CqWord = string.IsNullOrEmpty(cqWord) ? "CQ" : cqWord;
                entry.CqUtc = utcNow;
                entry.CqHz = frequencyHz;
            }
            else if (entry.Cq && (utcNow - entry.CqUtc > TimeSpan.FromMinutes(Math.Max(0.1, ExpiryMinutes))
                                  || !(Math.Abs(frequencyHz - entry.CqHz) <= 30.0)))
                entry.Cq = false;
            Version++;
            return entry;
        }

        /// <summary>
        /// Lists the row's CQ caller as its own CQ entry when it is a different station from the
        /// row's resolved call. The caller must not be listed yet, must carry a score and read time
        /// in the row, must not be blocked or deleted, must have a base of at least four
        /// characters, and must pass the repeat and UnlikelyPath checks.
        /// </summary>
        void AddCqPartner(DisplayRow r, DateTime utcNow, double nowSec)
        {
            string? partner = r._cqCaller;
            if (!KeepCqPartner || partner == null || r.HiddenCall || _entries.ContainsKey(partner)
                || !r._callScore.TryGetValue(partner, out double sup)
                || !r._callSec.TryGetValue(partner, out double lastSec)
                || DaldeLia.Core.Spots.CallFilter.IsBlocked(partner)
                    || DisplayTextStore.IsDeleted(r, partner)
                    || Base(partner).Length < 4)
                return;
            if (r._cqCallerNoDe && !DisplayTextStore.RepeatOk(r, partner)) return;
            if (DisplayTextStore.SuspectRule && DaldeLia.Core.Spots.KnownCalls.NeedsTwoReads(partner)
                && !DisplayTextStore.RepeatOk(r, partner)) return;
            if (!DaldeLia.Core.Spots.UnlikelyPath.Allow(partner, utcNow)) return;
            var (owner, _) = ResolveRow(r);
            // Identical, Related or head/tail Extension reads of the owner count as the same
            // station and add nothing.
            if (owner == null || owner == partner || Related(owner, partner)
                || Extension(owner, partner)) return;
            var scp = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
            var computedQ = ScpFull(partner, scp) ? DaldeLia.Core.Spots.CallQuality.Sure
                : sup >= 2 && !DisplayTextStore.Disputed(r, partner)
                    && DaldeLia.Core.Spots.KnownCalls.MasterVariant(partner) == null
                    ? DaldeLia.Core.Spots.CallQuality.Normal : DaldeLia.Core.Spots.CallQuality.Suspect;
            // LastUtc and CqUtc are backdated to the partner's read time. Count starts at 1
            // because this read is already counted.
            var entry = new CallEntry
            {
                Call = partner, FirstUtc = utcNow, LastUtc = utcNow - TimeSpan.FromSeconds(Math.Max(0.0, nowSec - lastSec)),
                Count = 1, FrequencyHz = r.FrequencyHz, Cq = true, CqHeard = true, CqWord = r.CqWord,
                LastCallSec = lastSec, Support = sup, Quality = computedQ,
                CqUtc = utcNow - TimeSpan.FromSeconds(Math.Max(0.0, nowSec - lastSec)),
                CqHz = r.FrequencyHz, RowKey = r.Key,
                FromVisible = r.Shown
            };
            _entries[partner] = entry;
            LogNew(r, partner);
            Version++;
        }

        /// <summary>
        /// Handles each call the row's K decision rejected, skipping the row's current call and
        /// calls confirmed online. A non-manual entry on this row is removed. If the call is not
        /// known, its place and time go into _kLost, and its entry is also removed when within 2000
        /// Hz. The whole record set is emptied on reaching 500.
        /// </summary>
        void DropKLosers(DisplayRow r, DateTime utcNow)
        {
            foreach (var call in r._kLosers)
            {
                if (r.Call == call || DaldeLia.Core.Spots.KRule.ConfirmedOnline(call)) continue;
                bool away = !DaldeLia.Core.Spots.KnownCalls.Known(call);
                if (away)
                {
                    if (_kLost.Count >= 500) _kLost.Clear();
                    _kLost[call] = (r.FrequencyHz, utcNow);
                }
                if (_entries.TryGetValue(call, out var e) && !e.Manual
                    && (e.RowKey == r.Key || (away && Math.Abs(e.FrequencyHz - r.FrequencyHz) <= 2000.0)))
                { _entries.Remove(call); Version++; KDropped++; }
            }
        }

	/// <summary>
	/// Running count of entries removed by DropKLosers; Clear does not reset it.
	/// </summary>
	public int KDropped { get; private set; }

        /// <summary>
        /// True when the call is a recorded K loser and this row is within 2000 Hz of where it was
        /// lost. The record is dropped, returning false, once a K pair on the row decides for the
        /// call, once it outlives ExpiryMinutes, or once the call becomes known or confirmed
        /// online.
        /// </summary>
        bool KLost(string call, DisplayRow r, DateTime utcNow)
        {
            if (!_kLost.TryGetValue(call, out var lost)) return false;
            var hz = r.FrequencyHz;
            foreach (var pr in r._kPairs.Values)
            {
                if (pr.Decided == call) { _kLost.Remove(call); return false; }
            }
            if (utcNow - lost.Utc > TimeSpan.FromMinutes(Math.Max(0.1, ExpiryMinutes))
                || DaldeLia.Core.Spots.KnownCalls.Known(call) || DaldeLia.Core.Spots.KRule.ConfirmedOnline(call))
            { _kLost.Remove(call); return false; }
            return Math.Abs(hz - lost.Hz) <= 2000.0;
        }

        /// <summary>
        /// Optional formatter for log lines. A null result or an exception falls back to whole
        /// hertz.
        /// </summary>
        public static Func<double, string>? FormatFreq { get; set; }

        /// <summary>
        /// Logs each (row key, call) pair at most once until the set fills and is cleared.
        /// </summary>
        void LogNew(DisplayRow r, string call)
        {
            if (_logged.Count >= LoggedMax) _logged.Clear();
            if (!_logged.Add((r.Key, call))) return;
            string fz;
            try { fz = FormatFreq?.Invoke(r.FrequencyHz) ?? $"{r.FrequencyHz:F0} Hz"; }
            catch { fz = $"{r.FrequencyHz:F0} Hz"; }
            DaldeLia.Core.Diagnostics.ZbLog.Info("New callsign", $"{fz} Channel {r.Key}: {call}");
            NewLogged++;
        }
	/// <summary>
	/// Count of log lines written by LogNew; not reset by Clear.
	/// </summary>
	public int NewLogged { get; private set; }
        /// <summary>
        /// True when the existing entry is SCP-listed and the challenger is not, which HoldRules
        /// uses to keep the existing entry.
        /// </summary>
        bool ListProtected(CallEntry old, string call)
        {
            var scp = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
            return ScpFull(old.Call, scp) && !ScpFull(call, scp);
        }
        /// <summary>
        /// An entry with a negative RowKey, such as an RTTY one, never counts as belonging to
        /// another row.
        /// </summary>
        static bool OtherRow(CallEntry old, DisplayRow r) => old.RowKey >= 0 && old.RowKey != r.Key;
        /// <summary>
        /// Mirror of ListProtected: the challenger is listed and the existing entry is not.
        /// </summary>
        bool ListBetter(string call, CallEntry old)
        {
            var scp = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
            return ScpFull(call, scp) && !ScpFull(old.Call, scp);
        }
        /// <summary>
        /// The call is tied to a CQ on this row through any of four row fields, compared
        /// case-insensitively.
        /// </summary>
        internal static bool CqContext(DisplayRow r, string call) =>
            (r.Cq && string.Equals(r.Call, call, StringComparison.OrdinalIgnoreCase))
            || (r.CqHeld && string.Equals(r._cqCall, call, StringComparison.OrdinalIgnoreCase))
            || string.Equals(r._cqOwner, call, StringComparison.OrdinalIgnoreCase)
            || string.Equals(r._cqCaller, call, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Also drops every manual row binding for the call, so later passes see no row holding it
        /// manually.
        /// </summary>
        public void Remove(string call)
        {
            if (_entries.Remove(call)) Version++;
            foreach (var kv in _manualRows.Where(kv => string.Equals(kv.Value, call, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
                _manualRows.Remove(kv);
        }

        /// <summary>
        /// Re-grades every entry after the SCP or marked lists change. Example: a Suspect entry
        /// gets marked, so BeforeMark becomes Suspect and quality Sure. Once unmarked, it returns
        /// to Suspect. A Sure entry that was never marked and is no longer listed drops to Normal.
        /// </summary>
        public bool Requalify()
        {
            var scp = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
            bool changed = false;
            foreach (var e in _entries.Values)
            {
                if (e.BeforeMark is {} was && !IsMarked(e.Call))
                {
                    e.BeforeMark = null;
                    if (e.Quality == DaldeLia.Core.Spots.CallQuality.Sure && was != DaldeLia.Core.Spots.CallQuality.Sure)
                    { e.Quality = was; changed = true; }
                }
                if (IsMarked(e.Call))
                { if (e.Quality != DaldeLia.Core.Spots.CallQuality.Sure)
                    { e.BeforeMark ??= e.Quality; e.Quality = DaldeLia.Core.Spots.CallQuality.Sure; e.Displaced = false; changed = true; } }
                else if (e.Quality == DaldeLia.Core.Spots.CallQuality.Sure && !ScpFull(e.Call, scp))
                { e.Quality = DaldeLia.Core.Spots.CallQuality.Normal; changed = true; }
            }
            if (changed) Version++;
            return changed;
        }

        // Release the row's standing as a correction target.
        public void ReleaseManual(DisplayRow r)
        {
            // Dropping the corrected flag first means later passes treat the row as an ordinary
            // one.
            _correctedRows.Remove(r.Key);
            if (_manualRows.Remove(r.Key, out var oldCall)
                && _entries.TryGetValue(oldCall, out var oldEntry))
            { oldEntry.Manual = false; oldEntry.ManualSpotted = false; Version++; }
        }

        /// <summary>
        /// NaN nowSec tells UpdateManual there is no read timing, so LastUtc becomes utcNow.
        /// </summary>
        public void SetManual(DisplayRow r, DateTime utcNow)
        { _correctedRows.Remove(r.Key); UpdateManual(r, utcNow, double.NaN); }

        /// <summary>
        /// Marks the row as corrected and pins LastUtc to keepUtc, or utcNow. Later passes move it
        /// only when a newer read arrives.
        /// </summary>
        public void SetCorrected(DisplayRow r, DateTime utcNow, DateTime? keepUtc)
        { _correctedRows.Add(r.Key); UpdateManual(r, utcNow, double.NaN, keepUtc ?? utcNow); }

        // A manual correction replaces an established entry in place,
        // carrying its history over to the corrected call.
        public CallEntry? CorrectEntry(string oldCall, string newCall)
        {
            // Nothing changes when the old call is not listed or the new one is blocked.
            if (!_entries.TryGetValue(oldCall, out var old)) return null;
            if (DaldeLia.Core.Spots.CallFilter.IsBlocked(newCall)) return null;
            // For an ordinally identical call the entry found below is the old one, so the copying
            // writes onto itself.
            if (!string.Equals(oldCall, newCall, StringComparison.Ordinal))
                _entries.Remove(oldCall);
            // Manual bindings of the old call are cut here; UpdateManual rebinds on a later pass.
            foreach (var kv in _manualRows.Where(kv => kv.Value == oldCall).Select(kv => kv.Key).ToList())
                _manualRows.Remove(kv);
            // An existing entry for the new call keeps its own Count and the earlier FirstUtc. It
            // takes the old entry's frequency, timing and CQ state.
            if (!_entries.TryGetValue(newCall, out var entry))
                entry = new CallEntry { Call = newCall, FirstUtc = old.FirstUtc,
                    Count = Math.Max(1, old.Count) };
            entry.FrequencyHz = old.FrequencyHz;
            entry.LastUtc = old.LastUtc;
            entry.FirstUtc = ReferenceEquals(entry, old) ? old.FirstUtc
                : entry != null && entry.FirstUtc < old.FirstUtc ? entry.FirstUtc : old.FirstUtc;
            entry.Cq = old.Cq; entry.CqUtc = old.CqUtc; entry.CqHz = old.CqHz; entry.RowKey = old.RowKey;
            entry.CqHeard |= old.CqHeard; entry.CqWord = old.CqWord;
            entry.UpWord = old.UpWord;
            entry.FromVisible |= old.FromVisible;
            entry.LastCallSec = old.LastCallSec;
            entry.Manual = true; entry.ManualSpotted = false; entry.Double = false; entry.Displaced = false;
            // The grade is reset from list membership alone: Sure or Normal.
            entry.Quality = ScpFull(newCall, Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current)
                ? DaldeLia.Core.Spots.CallQuality.Sure : DaldeLia.Core.Spots.CallQuality.Normal;
            _entries[newCall] = entry;
            Version++;
            return entry;
        }

        /// <summary>
        /// Applies a row's manual call, marking the entry Manual and graded by list membership.
        /// Related non-manual entries within 30 Hz are then removed. For corrected rows, a pass
        /// without setUtc only acts on a newer read or an entry that already exists. So a corrected
        /// call removed from the list returns only with a fresh read.
        /// </summary>
        void UpdateManual(DisplayRow r, DateTime utcNow, double nowSec,
            DateTime? setUtc = null)
        {
            var call = r.ManualCall!;
            if (DaldeLia.Core.Spots.CallFilter.IsBlocked(call)) return;
            bool correctedRow = _correctedRows.Contains(r.Key);
            bool grew = false;
            // grew: a corrected row carries a read later than the last one seen for its key.
            if (correctedRow && !double.IsNaN(nowSec) && !double.IsNaN(r.CallSec)
                && (!_lastCallSec.TryGetValue(r.Key, out double mprev) || r.CallSec > mprev))
            { _lastCallSec[r.Key] = r.CallSec; grew = true; }
            if (correctedRow && setUtc == null && !grew && !_entries.ContainsKey(call)) return;
            if (r._retracted.Count > 0) r._retracted.Clear();
            // Switching a row's manual call releases the manual flags of the previous call's
            // entry.
            if (_manualRows.TryGetValue(r.Key, out var oldCall)
                && oldCall != call && _entries.TryGetValue(oldCall, out var oldEntry))
            { oldEntry.Manual = false; oldEntry.ManualSpotted = false; }
            _manualRows[r.Key] = call;
            if (!_entries.TryGetValue(call, out var e))
            {
                e = new CallEntry { Call = call, FirstUtc = utcNow, Count = 1 };
                _entries[call] = e;
            }
            var scp = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
            var q = ScpFull(call, scp)
                ? DaldeLia.Core.Spots.CallQuality.Sure : DaldeLia.Core.Spots.CallQuality.Normal;
            // Version is bumped only for visible changes; frequency drift under 5 Hz is applied
            // silently.
            if (!e.Manual || e.ManualSpotted != r.ManualSpotted || e.Quality != q
                || e.Cq != r.Cq || Math.Abs(e.FrequencyHz - r.FrequencyHz) >= 5.0)
                Version++;
            e.Manual = true;
            e.ManualSpotted = r.ManualSpotted;
            e.Quality = q;
            if (HoldRules) NoteCq(e, r, call, utcNow);
            e.FrequencyHz = r.FrequencyHz;
            e.Cq = r.Cq || (HoldRules && HeldCq(e, r.FrequencyHz, utcNow));
            e.CqWord = r.CqWord;
            e.FromVisible |= r.Shown;
            e.RowKey = r.Key;
            e.CqHeard |= CqContext(r, call);
            // Ordinary manual rows refresh LastUtc to now on every pass. Corrected rows keep the
            // pinned time and advance only to later read times.
            if (!correctedRow)
                e.LastUtc = utcNow;
            else if (setUtc != null)
                e.LastUtc = setUtc.Value;
            else if (grew)
            {
                var seenUtc = utcNow - TimeSpan.FromSeconds(Math.Max(0.0, nowSec - r.CallSec));
                if (seenUtc > e.LastUtc) { e.LastUtc = seenUtc; Version++; }
            }
            foreach (var other in _entries.Values.Where(o => !o.Manual
                && Math.Abs(o.FrequencyHz - r.FrequencyHz) <= 30.0 && Related(o.Call, call)).ToList())
            { _entries.Remove(other.Call); Version++; }
        }

    /// <summary>
    /// a is b with "DE" appended, where b has at least three characters and parses as a callsign.
    /// Example: a seven-character read ending in DE whose first five characters form a listed call
    /// gives true.
    /// </summary>
    public static bool IsGluedDe(string a, string b)
        => a.Length == b.Length + 2 && b.Length >= 3
            && a.EndsWith("DE", StringComparison.Ordinal)
            && a.StartsWith(b, StringComparison.Ordinal)
            && DaldeLia.Core.Spots.CallsignParser.IsCallsign(b);
        /// <summary>
        /// Checks the marked set for both the full call and its base call.
        /// </summary>
        public static bool IsMarked(string? call) => !string.IsNullOrEmpty(call)
            && (DaldeLia.Core.Spots.MarkedCalls.Contains(call)
                || DaldeLia.Core.Spots.MarkedCalls.Contains(DaldeLia.Core.Spots.ScpDatabase.BaseCall(call)));
        /// <summary>
        /// Promotes every entry with this call or the same base call to Sure when it is marked or
        /// SCP-listed. The prior grade is saved in BeforeMark so Requalify can restore it. Only the
        /// argument is trimmed and upper-cased before the base comparison.
        /// </summary>
        public bool Upgrade(string call)
        {
            if (string.IsNullOrEmpty(call)) return false;
            var scp = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
            var b = DaldeLia.Core.Spots.ScpDatabase.BaseCall(call.Trim().ToUpperInvariant());
            bool changed = false;
            foreach (var e in _entries.Values)
                if ((string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase)
                    || DaldeLia.Core.Spots.ScpDatabase.BaseCall(e.Call) == b)
                    && e.Quality != DaldeLia.Core.Spots.CallQuality.Sure
                    && (IsMarked(e.Call) || ScpFull(e.Call, scp)))
                { e.BeforeMark ??= e.Quality; e.Quality = DaldeLia.Core.Spots.CallQuality.Sure; e.Displaced = false; changed = true; }
            if (changed) Version++;
            return changed;
        }

        /// <summary>
        /// Promotes every marked entry that is not yet Sure, saving its prior grade in BeforeMark.
        /// </summary>
        public bool UpgradeMarked()
        {
            var scp = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
            bool changed = false;
            foreach (var e in _entries.Values)
            {
                if (e.Quality == DaldeLia.Core.Spots.CallQuality.Sure || !IsMarked(e.Call)) continue;
                e.BeforeMark ??= e.Quality;
                e.Quality = DaldeLia.Core.Spots.CallQuality.Sure;
                e.Displaced = false;
                changed = true;
            }
            if (changed) Version++;
            return changed;
        }

        /// <summary>
        /// A base shorter than four characters never counts. Otherwise the call must be in the SCP
        /// database, in the marked set (full or base), or in the logbook.
        /// </summary>
        public static bool ScpFull(string call, DaldeLia.Core.Spots.ScpDatabase? scp)
            => Base(call).Length >= 4
                && ((scp != null && scp.Contains(call)) || DaldeLia.Core.Spots.MarkedCalls.Contains(call)
                    || DaldeLia.Core.Spots.MarkedCalls.Contains(Base(call))
                    || DaldeLia.Core.Spots.LogbookCalls.Contains(call));

        // The display row holding an entry, else the nearest channel row within tolHz.
        public static DisplayRow? RowOfEntry(IEnumerable<DisplayRow> rows,
            CallEntry e, Func<DisplayRow, CallEntry?> entryFor, double tolHz = 80.0)
        {
            // Materialised once because the rows are scanned twice below.
            var list = rows as IReadOnlyCollection<DisplayRow> ?? rows.ToList();
            // Prefers a row whose manual call, displayed call or resolved entry matches, nearest
            // in frequency. Otherwise it takes the nearest channel row (ChannelId ≥ 0) within
            // tolHz.
            var exact = list.Where(x => x.ManualCall == e.Call || x.Call == e.Call
                    || ReferenceEquals(entryFor(x), e))
                .OrderBy(x => Math.Abs(x.FrequencyHz - e.FrequencyHz)).FirstOrDefault();
            return exact ?? list.Where(x => x.ChannelId >= 0
                    && Math.Abs(x.FrequencyHz - e.FrequencyHz) <= tolHz)
                .OrderBy(x => Math.Abs(x.FrequencyHz - e.FrequencyHz)).FirstOrDefault();
        }

        static string Unglue(string k, DisplayRow r, DaldeLia.Core.Spots.ScpDatabase scp)
        {
            return k;
        }

        /// <summary>
        /// Starts from the row's confirmed call and returns (null, 0) when there is none or it is
        /// blocked. With ReplaceFragments, scores of keys mapping to the same call are summed.
        /// Among reads related to the winner, the best by Better takes over. Example: unlisted
        /// winner scoring 2 and a related listed read scoring 1 yields the listed read with 1.
        /// </summary>
        public (string? Call, double Score) ResolveRow(DisplayRow r)
        {
            var scp = Scp ?? DaldeLia.Core.Spots.ScpDatabase.Current;
            var winner = DisplayTextStore.ConfirmedCall(r);
            if (winner == null || DaldeLia.Core.Spots.CallFilter.IsBlocked(winner)) return (null, 0.0);
            if (!ReplaceFragments)
                return (winner, r._callScore.GetValueOrDefault(winner));
            // A double call is taken as it stands, without merging related reads.
            if (r._doubleCall == winner) return (winner, r._callScore.GetValueOrDefault(winner));
            var merged = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var (k, s) in r._callScore)
            {
                var u = Unglue(k, r, scp);
                merged[u] = merged.GetValueOrDefault(u) + s;
            }
            var wu = Unglue(winner, r, scp);
            string winnerCall = wu;
            var wscore = merged.GetValueOrDefault(wu);
            foreach (var (k, s) in merged)
            {
                if (k == winnerCall) continue;
                if (k == wu || Related(k, wu))
                    if (Better(k, s, winnerCall, wscore, scp))
                    { winnerCall = k; wscore = s; }
            }
            // Example: base of three characters scoring 3.5 is rejected; scoring 4 is kept.
            if (Base(winnerCall).Length <= 3 && wscore < 4.0)
                return (null, 0.0);
            if (DisplayTextStore.IsDeleted(r, winnerCall)) return (null, 0.0);
            if (DaldeLia.Core.Spots.CallFilter.IsBlocked(winnerCall)) return (null, 0.0);
            return (winnerCall, wscore);
        }

        /// <summary>
        /// An SCP-listed read beats an unlisted one. Then the higher score wins. On a tie, a wins
        /// if it has a slash and b does not, or is longer while b has no slash.
        /// </summary>
        static bool Better(string a, double sa, string b, double sb,
            DaldeLia.Core.Spots.ScpDatabase scp)
        {
            var fa = ScpFull(a, scp); var fb = ScpFull(b, scp);
            if (fa != fb) return fa;
            if (sa != sb) return sa > sb;
            return (a.Contains('/') && !b.Contains('/'))
                || (a.Length > b.Length && !b.Contains('/'));
        }

        static (int M, int D, int F, double S, int N) Rank(CallEntry e, DaldeLia.Core.Spots.ScpDatabase scp)
            => (e.Manual ? 1 : 0, e.Displaced ? -1 : 0, ScpFull(e.Call, scp) ? 1 : 0, e.Support, e.Count);

        static int Cmp((int M, int D, int F, double S, int N) a,
                       (int M, int D, int F, double S, int N) b)
            => a.CompareTo(b);

        // A newcomer is suppressed when a related entry on its frequency
        // outranks it, or when MaxCallsPerFrequency unrelated ones there do.
        bool Suppressed(string call, double sup, double hz, DaldeLia.Core.Spots.ScpDatabase scp,
            HashSet<string>? ignore = null)
        {
            (int M, int D, int F, double S, int N) mine = (0, 0, ScpFull(call, scp) ? 1 : 0, sup, 1);
            var near = _entries.Values.Where(o => Math.Abs(o.FrequencyHz - hz) <= 30.0
                && (ignore == null || !ignore.Contains(o.Call))).ToList();
            if (near.Any(o => Related(o.Call, call) && Cmp(Rank(o, scp), mine) > 0))
                return true;
            return near.Count(o => !Related(o.Call, call) && Cmp(Rank(o, scp), mine) > 0) >= MaxCallsPerFrequency;
        }

        /// <summary>
        /// Collects every listed call plus each row's manual and displayed call, deletes each from
        /// every row that shows it, then empties the list. Manual bindings are released before
        /// deleting. Returns the number of distinct calls, counted ordinally so case variants count
        /// separately. EntryFor runs before Clear, so rows folded into related entries are
        /// included.
        /// </summary>
        public int ClearListAndColumn(DisplayTextStore store)
        {
            var calls = new HashSet<string>(Entries.Select(e => e.Call), StringComparer.Ordinal);
            foreach (var r in store.Rows)
            {
                if (r.ManualCall != null) calls.Add(r.ManualCall);
                if (r.Call != null) calls.Add(r.Call);
            }
            foreach (var r in store.Rows.ToList())
                foreach (var c in calls)
                    if (r.ManualCall == c || r.Call == c || EntryFor(r)?.Call == c)
                    {
                        if (r.ManualCall == c) ReleaseManual(r);
                        DisplayTextStore.DeleteCall(r, c);
                    }
            int n = calls.Count;
            Clear();
            return n;
        }

        /// <summary>
        /// Sorts ascending by column and reverses for descending order. Unknown column names sort
        /// by frequency. NaN SNR sorts lowest.
        /// </summary>
        public IReadOnlyList<CallEntry> Sorted(string column, bool descending)
        {
            IOrderedEnumerable<CallEntry> ordered = column switch
            {
                "UTC" => _entries.Values.OrderBy(e => e.LastUtc),
                "Call" => _entries.Values.OrderBy(e => e.Call, StringComparer.Ordinal),
                "CQ" => _entries.Values.OrderBy(e => e.Cq ? 0 : 1).ThenBy(e => e.FrequencyHz),
                "SNR" => _entries.Values.OrderBy(e => double.IsNaN(e.SnrDb) ? double.MinValue : e.SnrDb),
                "WpM" => _entries.Values.OrderBy(e => e.Wpm),
                "Mode" => _entries.Values.OrderBy(e => e.Mode, StringComparer.Ordinal).ThenBy(e => e.FrequencyHz),
                _ => _entries.Values.OrderBy(e => e.FrequencyHz),
            };
            var list = ordered.ToList();
            if (descending) list.Reverse();
            return list;
        }

        /// <summary>
        /// Case-insensitive keys; an entry keeps the spelling under which it was first stored.
        /// </summary>
        readonly Dictionary<string, CallEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Row key → CallSec of the last read counted for that row; gates newCall.
        /// </summary>
        readonly Dictionary<int, double> _lastCallSec = new();
	/// <summary>
	/// Row key → manual call; several rows may bind the same call.
	/// </summary>
	readonly Dictionary<int, string> _manualRows = new();
	/// <summary>
	/// Call → frequency and time where it was dropped as a K loser; ordinal keys, unlike _entries.
	/// </summary>
	readonly Dictionary<string, (double Hz, DateTime Utc)> _kLost =
            new(StringComparer.Ordinal);
        /// <summary>
        /// (row key, call) pairs already logged by LogNew.
        /// </summary>
        readonly HashSet<(int Row, string Call)> _logged = new();
        /// <summary>
        /// Rows whose manual call came from SetCorrected.
        /// </summary>
        readonly HashSet<int> _correctedRows = new();
        void Consolidate(DaldeLia.Core.Spots.ScpDatabase scp)
        {
            var kept = new List<CallEntry>();
            foreach (var e in _entries.Values
                .OrderByDescending(e => Rank(e, scp)).ThenByDescending(e => e.LastUtc).ToList())
            {
                var same = kept.Where(k => Math.Abs(k.FrequencyHz - e.FrequencyHz) <= 30.0).ToList();
                if (((!e.Manual && !e.Displaced
                      && same.Any(k => Related(k.Call, e.Call)))
                     || same.Count >= MaxCallsPerFrequency)
                    || (Base(e.Call).Length <= 3 && e.Support < 4.0))
                { _entries.Remove(e.Call); Version++; }
                else
                    kept.Add(e);
            }
        }
        /// <summary>
        /// Tries the manual call first, then the resolved call. Failing both, it returns the
        /// nearest related entry within 30 Hz, since Update may have folded the row's read into a
        /// related listed call.
        /// </summary>
        public CallEntry? EntryFor(DisplayRow r)
        {
            if (r.ManualCall != null && _entries.TryGetValue(r.ManualCall, out var m))
                return m;
            var (call, _) = ResolveRow(r);
            if (call == null) return null;
            if (_entries.TryGetValue(call, out var e)) return e;
            return _entries.Values
                .Where(o => Math.Abs(o.FrequencyHz - r.FrequencyHz) <= 30.0 && Related(o.Call, call))
                .OrderBy(o => Math.Abs(o.FrequencyHz - r.FrequencyHz))
                .FirstOrDefault();
        }

        /// <summary>
        /// Compares base calls only. A shorter piece under three characters never matches. Example:
        /// a four-character base heading or ending a six-character base gives true.
        /// </summary>
        public static bool Extension(string a, string b)
        {
            // Same station under two reads: one base call heads or tails
            // the other.
            var pa = Base(a); var pb = Base(b);
            if (pa == pb) return true;
            var shortc = pa.Length < pb.Length ? pa : pb;
            var longc = pa.Length < pb.Length ? pb : pa;
            return shortc.Length >= 3
                && (longc.StartsWith(shortc, StringComparison.Ordinal)
                    || longc.EndsWith(shortc, StringComparison.Ordinal));
        }

        /// <summary>
        /// Longest slash-separated part, with the first one winning a tie. Example: "XX/AB1CD/P"
        /// gives "AB1CD". An empty string gives an empty string.
        /// </summary>
        static string Base(string c) =>
            c.Split('/').OrderByDescending(p => p.Length).First();

        public static bool IsLeadFragment(string a, string b)
        {
            // a matches a stretch of b from its second character on, its
            // first character equal to b's or a tail of that one's code.
            a = Base(a); b = Base(b);
            // Needs a base of at least three characters containing a digit, and b strictly longer.
            if (a.Length < 3 || b.Length <= a.Length || !a.Any(char.IsAsciiDigit)) return false;
            for (int o = 0; o + a.Length <= b.Length; o++)
            {
                if (string.CompareOrdinal(a, 1, b, o + 1, a.Length - 1) == 0)
                {
                    // At offset 0, an exact head followed by a code word such as DE or K means a
                    // real call with a tail, not a fragment.
                    if (o == 0 && a[0] == b[0] && GluedTail.Contains(b[a.Length..]))
                        return false; // a real call heading a code-word tail
                    if (a[0] == b[o]) return true;
                    // The first character may differ when its Morse code is a tail of b's
                    // character code. Example: E (.) against I (..) matches.
                    if (FragCode.TryGetValue(a[0], out var ca)
                        && FragCode.TryGetValue(b[o], out var cb)
                        && cb.Length > ca.Length && cb.EndsWith(ca, StringComparison.Ordinal))
                        return true;
                }
            }
            return false;
        }

        public static bool Related(string a, string b)
        {
            // Same station under fragments or a decoder misread.
            var pa = Base(a);
            var pb = Base(b);
            if (pa == pb) return true;
            // CallCorrection's fragment test is tried in both directions, plus its Morse variant
            // test.
            if (DaldeLia.Core.Spots.CallCorrection.IsFragmentOf(pa, pb)
                || DaldeLia.Core.Spots.CallCorrection.IsFragmentOf(pb, pa)
                || DaldeLia.Core.Spots.CallCorrection.IsMorseVariant(pa, pb)) return true;
            // A shared head of four or more characters, lengths at most one apart.
            int hd = 0;
            while (hd < Math.Min(pa.Length, pb.Length) && pa[hd] == pb[hd]) hd++;
            // Example: "AB1CDE" and "AB1CDF" share a five-character head, at least 6 − 1, with
            // equal lengths, so they are related.
            if (hd >= 4 && hd >= Math.Min(pa.Length, pb.Length) - 1
                && Math.Abs(pa.Length - pb.Length) <= 1) return true;
            // The shorter read is the longer one's tail, at most two
            // characters shorter.
            var sv = pa.Length < pb.Length ? pa : pb;
            var lv = pa.Length < pb.Length ? pb : pa;
            // Example: a five-character base that ends a seven-character one is related; against
            // an eight-character one it is not.
            if (sv.Length >= 4 && lv.Length - sv.Length <= 2
                && lv.EndsWith(sv, StringComparison.Ordinal)) return true;
            // Same first digit and code elements at most two edits apart.
            if (sv.Length < 4) return false;
            // Both reads need a digit, and their first digits must match before code elements are
            // compared.
            int i = pa.IndexOfAny("0123456789".ToCharArray()), j = pb.IndexOfAny("0123456789".ToCharArray());
            if (i < 0 || j < 0 || pa[i] != pb[j]) return false;
            string x = DaldeLia.Core.Spots.CallCorrection.Elements(pa);
            string y = DaldeLia.Core.Spots.CallCorrection.Elements(pb);
            // Compares the Elements strings of both bases; a distance of two or less counts as the
            // same station.
            return Lev(x, y) <= 2;
        }

        /// <summary>
        /// Edit distance over a single row, with prev holding the diagonal cell. A length gap over
        /// two returns 99 at once, which Related's ≤ 2 test reads as unrelated.
        /// </summary>
        static int Lev(string a, string b)
        {
            if (Math.Abs(a.Length - b.Length) > 2) return 99;
            var d = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) d[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                int prev = d[0]; d[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cur = d[j];
                    d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1),
                        prev + (a[i - 1] == b[j - 1] ? 0 : 1));
                    prev = cur;
                }
            }
            return d[b.Length];
        }

        /// <summary>
        /// Removes entries whose LastUtc is older than ExpiryMinutes. With HoldRules, it also
        /// clears stale noted CQ flags on non-manual entries; entries with a NaN CqHz keep Cq.
        /// </summary>
        public void Expire(DateTime utcNow)
        {
            var lim = utcNow - TimeSpan.FromMinutes(Math.Max(0.1, ExpiryMinutes));
            foreach (var call in _entries.Where(kv => kv.Value.LastUtc < lim).Select(kv => kv.Key).ToList())
            { _entries.Remove(call); Version++; }
            if (HoldRules)
                foreach (var e in _entries.Values)
                    if (e.Cq && !double.IsNaN(e.CqHz) && e.CqUtc < lim && !e.Manual)
                    { e.Cq = false; Version++; }
        }

        /// <summary>
        /// The manual flag is cleared only when no other row still binds the same call.
        /// </summary>
        public void Forget(int rowKey)
        {
            _lastCallSec.Remove(rowKey);
            _correctedRows.Remove(rowKey);
            if (_manualRows.Remove(rowKey, out var call)
                && _entries.TryGetValue(call, out var e) && !_manualRows.ContainsValue(call))
            { e.Manual = false; Version++; }
        }

        /// <summary>
        /// _kLost, _logged and the counters survive Clear.
        /// </summary>
        public void Clear() { _entries.Clear(); _lastCallSec.Clear(); _manualRows.Clear(); _correctedRows.Clear(); Version++; }

    /// <summary>
    /// Static, so shared by every instance. It turns on list protection, CQ holding and the
    /// forward-only LastUtc rule.
    /// </summary>
    public static bool HoldRules { get; set; } = true;

    /// <summary>
    /// Turns on AddCqPartner.
    /// </summary>
    public static bool KeepCqPartner { get; set; } = true;

    /// <summary>
    /// Turns on the glued-DE checks in Update.
    /// </summary>
    public static bool GluedDeRule { get; set; } = true;

    // Most distinct calls kept per frequency.
    public static int MaxCallsPerFrequency { get; set; } = 2;

    // Fold related reads into the row's resolved call. Default on.
    public static bool ReplaceFragments { get; set; } = true;

    /// <summary>
    /// Frequency window for the fragment and glued-DE rules, wider than the 30 Hz used for related
    /// calls.
    /// </summary>
    public static double FragmentHz { get; set; } = 80.0;

    // Drop lead fragments of a listed call.
    public static bool FragmentRule { get; set; } = true;
    /// <summary>
    /// Code words that may follow a call; a head match followed by one of them is not a fragment.
    /// </summary>
    static readonly HashSet<string> GluedTail =
        new(StringComparer.Ordinal) { "DE", "K", "R", "KN", "BK", "TU", "UR", "ES", "TEST", "AR", "SK" };

    // Morse code of each single character.
    static readonly Dictionary<char, string> FragCode = DaldeLia.Core.Decoding.MorseTable.All
        .Where(kv => kv.Value.Length == 1).GroupBy(kv => kv.Value[0])
        .ToDictionary(g => g.Key, g => g.First().Key);
}
