using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using DaldeLia.Core.Rig;

namespace DaldeLia.Core.Spots;

/// <summary>
/// Turns decoder output into skimmer-style spots: decoded text is consumed
/// word by word per channel, callsign candidates are tallied, and a spot is
/// made once enough sightings or a CQ/DE context vouch for the call.
/// </summary>
public sealed class SpotEngine
{
    private sealed class ChannelState
    {
        /// <summary>
        /// Characters of the consumed text total taken through complete words.
        /// </summary>
        public long Consumed;
        /// <summary>A possibly-glued word held until the end of the turn:
        /// form, first-seen time, snapshot, RF frequency, reads.</summary>
        public (string W, DateTime First, ChannelSnapshot Snap, double? Hz, int N)? KHold;
        /// <summary>Short-form/long-form read tally per short form — see KRule.Decide.</summary>
        public readonly Dictionary<string, KRule.Pair> KPairs = new(StringComparer.Ordinal);
        /// <summary>CallQuality per word as last seen on THIS channel.</summary>
        public readonly Dictionary<string, double> Quality = new();
        public readonly List<string> Words = new();
        /// <summary>The channel's newest spot, held until the next word or
        /// HoldSec so that a following word can still retract it.</summary>
        public Spot? Held;
        public DateTime HeldUtc;
        public readonly List<DateTime> WordUtc = new();
        /// <summary>call -> (sightings, Hz, seen with CQ, seen in DE context).</summary>
        public readonly Dictionary<string, (int Reads, double Hz, bool Cq, bool CqEver)> Seen =
            new();
        public readonly Dictionary<string, (DateTime First, DateTime Last)> SeenUtc = new();
        public readonly HashSet<string> De = new();
        /// <summary>Words followed by a separate tail (…+DET DE).</summary>
        public readonly HashSet<string> SepTail = new();
        /// <summary>Quality of the word's LAST reading.</summary>
        public readonly Dictionary<string, double> WordQ = new();
    }

    private readonly Dictionary<int, ChannelState> _ch = new();
    /// <summary>
    /// Sent spots across all channels, frequency in kHz; used for dedupe and garbled checks.
    /// </summary>
    private readonly List<(string Call, double Khz, DateTime Utc, bool Cq)> _sent = new();

    public double DedupeMinutes { get; set; } = 10;
    public double DedupeKHz { get; set; } = 0.2;
    public int MinSightings { get; set; } = 2;
    /// <summary>Strict mode: earlier sightings of a call count only inside
    /// this window.</summary>
    public double StrictWindowMinutes { get; set; } = 5;
    /// <summary>Strict mode: decoder confidence a single DE-context read
    /// needs to be spotted.</summary>
    public double StrictDeConfidence { get; set; } = 0.8;
    /// <summary>A CQ/TEST counts for a call only when heard within this
    /// many seconds.</summary>
    public double CqWindowSec { get; set; } = 30;
    /// <summary>Strict mode: a call read twice in a row after a recent
    /// CQ/TEST, both reads confident, counts as a DE-context read.</summary>
    public bool CqDoubleCounts { get; set; } = true;
    /// <summary>Own callsign: never spotted.</summary>
    public string OwnCall { get; set; } = "";
    /// <summary>A channel's held spot is released after this many seconds.</summary>
    public double HoldSec { get; set; } = 3;

    /// <summary>Strict arbitration of sightings before a call is spotted.</summary>
    public bool Strict { get; set; }
    public static bool RepeatRule
    {
        // Shared with DisplayTextStore, so setting it affects every engine.
        get => DisplayTextStore.RepeatRule;
        set => DisplayTextStore.RepeatRule = value;
    }
    /// <summary>Listed-only: calls missing from the SCP database
    /// (ScpDatabase.Current) are tallied but not spotted.</summary>
    public static bool ListedOnly { get; set; } = true;
    public long NotListedSuppressed { get; private set; }
    /// <summary>Spotted calls that proved garbled (a Seen neighbour within
    /// 100 Hz that is a Morse variant with more evidence, or a Seen call
    /// this one is a fragment of).</summary>
    public long GarbledSuppressed { get; private set; }
    /// <summary>Calls read with DE glued on whose call was already seen or spotted nearby.</summary>
    public long GluedDeSuppressed { get; private set; }
    /// <summary>End-of-turn words whose glued tail was stripped.</summary>
    public long EotStripped { get; private set; }
    /// <summary>End-of-turn words followed by a separate tail: tallied, not spotted.</summary>
    public long EotDoubt { get; private set; }
    /// <summary>Glued-tail words left in doubt and not spotted.</summary>
    public long GlueAmbiguous { get; private set; }
    public long KRetracted { get; private set; }
    /// <summary>Calls needing two reads held after only one.</summary>
    public long SuspectHeld { get; private set; }
    /// <summary>Glued tails stripped down to the plain call.</summary>
    public long GlueStripped { get; private set; }

    /// <summary>
    /// Null for an unknown channel or a call with no quality reported on it.
    /// </summary>
    public double? QualityOf(int channelId, string call) =>
        _ch.TryGetValue(channelId, out var s) && s.Quality.TryGetValue(call, out var q) ? q : null;
    /// <summary>Candidates strict arbitration turned away.</summary>
    public long StrictRejected { get; private set; }
    /// <summary>Held spots withdrawn by a following word.</summary>
    public long Retracted { get; private set; }

    /// <summary>
    /// True only for equal length with exactly one differing position; identical strings give
    /// false.
    /// </summary>
    static bool OneSubstitution(string a, string b)
    {
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i] && ++diff > 1) return false;
        return diff == 1;
    }

    bool CqBefore(ChannelState st, DateTime utc)
    {
        var calls = Enumerable.Range(0, st.Words.Count)
            .Where(i => st.Words[i].Length > 0).ToList();
        // calls[^1] is the current read and calls[^2] the repeat, so the scan starts at calls[^3].
        // It looks back at most four words and stops at the first callsign or end-of-exchange
        // word.
        if (calls.Count < 3) return false; // need 2 prior reads + the final one
        for (int n = 0, i = calls.Count - 3; i >= 0 && n < 4; i--, n++)
        {
            var w = st.Words[calls[i]];
            if (w is "CQ" or "TEST")
                return (utc - st.WordUtc[calls[i]]).TotalSeconds <= CqWindowSec;
            if (w is "K" or "KN" or "BK" or "TU" or "<KN>" or "5NN" or "599" || CallsignParser.IsCallsign(w))
                return false; // a callsign or end of exchange first
        }
        return false;
    }

    static void AddWord(ChannelState st, string w, DateTime utc)
    {
        st.Words.Add(w);
        st.WordUtc.Add(utc);
        // Words and WordUtc are kept the same length and trimmed to the newest 20.
        if (st.Words.Count > 20) { st.Words.RemoveAt(0); st.WordUtc.RemoveAt(0); }
    }

    /// <summary>
    /// This call is the operator's own; a skimmer never spots itself.
    /// Exact, base (suffix-stripped), slashed-part or glued-DE match.
    /// </summary>
    bool IsOwnCall(string w)
    {
        var own = OwnCall.Trim().ToUpperInvariant();
        if (own.Length == 0) return false;
        if (w == own || ScpDatabase.BaseCall(w) == ScpDatabase.BaseCall(own)) return true;
        var ownBase = ScpDatabase.BaseCall(own);
        // Matches the base call as any slash-separated part, such as a portable prefix or suffix.
        if (w.Split('/').Any(p => p == ownBase)) return true;
        if (w.Length > 2 && w.EndsWith("DE", StringComparison.Ordinal))
        {
            var stripped = w[..^2];
            return stripped == ownBase || ScpDatabase.BaseCall(stripped) == ownBase;
        }
        return false;
    }

    bool GluedDe(ChannelState st, string w, double hz, DateTime utc)
    {
        // Length 5 or more leaves at least three characters before DE.
        if (!CallList.GluedDeRule || w.Length < 5 || !w.EndsWith("DE", StringComparison.Ordinal))
            return false;
        var call = w[..^2];
        if (!CallsignParser.IsCallsign(call)) return false;
        if (st.Seen.TryGetValue(call, out var s) &&
            Math.Abs(s.Hz - hz) <= 80) return true; // same channel: same station
        return _sent.Any(x => x.Call == call && Math.Abs(x.Khz * 1000 - hz) <= 130 &&
                              (utc - x.Utc).TotalMinutes < 15);
    }

    /// <summary>QRG following for STRICT sightings: how many reads of `w` on
    /// other channels within ±100 Hz in the last StrictWindowMinutes.</summary>
    int OtherChannelReads(string w, double hz, int ch, DateTime utc)
    {
        // Reads on the caller's own channel are left out; they are counted in Seen.
        if (!_qrg.TryGetValue(w, out var l)) return 0;
        var n = 0;
        foreach (var (rhz, rutc, rch) in l)
            if (rch != ch && Math.Abs(rhz - hz) <= 100 &&
                (utc - rutc).TotalMinutes <= StrictWindowMinutes) n++;
        return n;
    }

    /// <summary>Recent (QRG, time, channel) reads of each token across the
    /// whole feed.</summary>
    readonly Dictionary<string, List<(double Hz, DateTime Utc, int ch)>> _qrg = new();

    void NoteRead(string w, double hz, int ch, DateTime utc)
    {
        // The whole table is cleared past 400 tokens; each token keeps its newest 12 reads.
        if (_qrg.Count > 400) _qrg.Clear();
        if (!_qrg.TryGetValue(w, out var l)) _qrg[w] = l = new();
        l.Add((hz, utc, ch));
        if (l.Count > 12) l.RemoveAt(0);
    }

    /// <summary>Spots a held end-of-turn word once per read: stripped of its
    /// glued tail, or only tallied when a separate tail followed it.</summary>
    List<Spot> EotWord(ChannelState st, (string W, DateTime First, ChannelSnapshot Snap, double? Hz, int N) k)
    {
        var spots = new List<Spot>();
        var stripped = GluedTail.Candidate(k.W, true);
        // Doubt means only tallying, never spotting; otherwise the stripped form is used when
        // there is one.
        bool doubt = stripped != null && st.SepTail.Contains(k.W);
        if (doubt) EotDoubt++;
        else if (stripped != null) EotStripped++;
        for (int i = 0; i < k.N; i++)
        {
            var spot = doubt
                ? OnWord(st, k.W, k.Snap, k.Hz, k.First, noSpot: true)
                : OnWord(st, stripped ?? k.W, k.Snap, k.Hz, k.First);
            if (spot != null) spots.Add(spot);
        }
        return spots;
    }

    static string? KWord(ChannelState st, string w)
    {
        // Short-form = the long form minus its trailing digit; long- and
        // short-form arrivals only JOIN when seen adjacent in the pair.
        var kRead = KRule.ShortOf(w);
        KRule.Pair? p;
        bool isShort;
        if (kRead != null)
        {
            isShort = true;
            if (!st.KPairs.TryGetValue(kRead, out p))
            {
                // Caps the table at 20 entries by dropping the first key enumerated.
                if (st.KPairs.Count >= 20)
                    st.KPairs.Remove(st.KPairs.Keys.First());
                p = new KRule.Pair { Long = w, Short = kRead,
                    ShortReads = st.Seen.TryGetValue(kRead, out var e) ? e.Reads : 0 };
                // Counts how many of the most recent call-like words equal the short form,
                // skipping blanks and non-calls; two or more in a row set Double.
                int k2 = 0;
                for (int j = st.Words.Count - 1; j >= 0; j--)
                {
                    var prev = st.Words[j];
                    if (prev.Length == 0 || !Decoding.WordSegmenter.IsCall(prev)) continue;
                    if (prev != kRead) break;
                    k2++;
                }
                if (k2 > 0)
                {
                    p.LastForm = kRead; p.Run = k2;
                    if (k2 >= 2) p.Double = kRead;
                }
                st.KPairs[kRead] = p;
            }
            else if (p.Long != w) return null;
        }
        else if (st.KPairs.TryGetValue(w, out p)) isShort = false;
        else return null;
        p.Read(isShort);
        var final = KRule.Decide(p, out p.Why);
        var negated = final == p.Long ? p.Short : p.Long;
        p.Decided = final;
        // Transfer the negated form's tallies to the decided form.
        if (st.Seen.Remove(negated, out var negStat))
        {
            // The decided form keeps its own Hz and first-seen time when it already has them;
            // reads and CQ flags are summed or or-ed.
            var cur = st.Seen.TryGetValue(final, out var c) ? c : (0, negStat.Hz, false, false);
            st.Seen[final] = (cur.Item1 + negStat.Reads, cur.Item2, cur.Item3 || negStat.Cq, cur.Item4 || negStat.CqEver);
            if (st.SeenUtc.Remove(negated, out var negUtc) && !st.SeenUtc.ContainsKey(final))
                st.SeenUtc[final] = negUtc;
        }
        return final;
    }

    Spot? OnWord(ChannelState st, string w, ChannelSnapshot c, double? hz, DateTime utc,
                 bool noSpot = false)
    {
        w = UpCallFix.ApplyRf(w, hz);
        bool korrigiert = false;
        // Shortest-first pairing of short and long forms.
        if (KRule.Enabled && w.Length >= 5)
        {
            var k = KWord(st, w);
            if (k != null) { w = k; korrigiert = true; }
        }
        if (GluedTail.Rule && !korrigiert && !CallList.IsMarked(w))
        {
            var (kind, b) = GluedTail.Classify(w, ScpDatabase.Current);
            // Skips glue handling when the K rule pairs this word with b as its short form.
            if (kind != GlueKind.None && !(KRule.Enabled && KRule.ShortOf(w) == b))
            {
                if (kind == GlueKind.StripOnly) { w = b; GlueStripped++; }
                else
                {
                    var seen = st.Seen.ContainsKey(b);
                    var separate = st.SepTail.Contains(w);
                    // Strips when the base call was seen and no separate tail followed. Holds back
                    // the spot when neither or both are true. A separate tail on an unseen base
                    // leaves w unchanged and spottable.
                    if (seen && !separate) { w = b; GlueStripped++; }
                    else if (!separate || seen) { GlueAmbiguous++; noSpot = true; }
                }
            }
        }
        // Listed-only: just hide — keep full tallying so a confirmation
        // or the list itself can surface the call later.
        if (ListedOnly && !noSpot && CallsignParser.IsAutomaticCandidate(w) &&
            !CallList.ScpFull(w, ScpDatabase.Current))
        {
            // OnWordCore still tallies the call, and when it would have spotted, its _sent dedupe
            // entry stays and blocks repeats in the window.
            if (OnWordCore(st, w, c, hz, utc) != null) NotListedSuppressed++;
            return null;
        }
        var r = OnWordCore(st, w, c, hz, utc);
        return noSpot ? null : r;
    }

    Spot? OnWordCore(ChannelState st, string w, ChannelSnapshot c, double? hz, DateTime utc)
    {
        // Context is taken from the last three non-empty words before AddWord adds w. Moving
        // AddWord above this would make every word its own context.
        var recent = Enumerable.Range(0, st.Words.Count)
            .Where(i => st.Words[i].Length > 0).TakeLast(3).ToList();
        var recentWords = recent.Select(i => st.Words[i]).ToList();
        bool cqRun = recent.Any(i => st.Words[i] is "CQ" or "TEST" &&
            (utc - st.WordUtc[i]).TotalSeconds <= CqWindowSec);
        AddWord(st, w, utc);
        // A separate tail ("…+DET DE") vouches for the word before it.
        if (GluedTail.IsSeparateTail(w) && recentWords.Count > 0 &&
            recentWords[^1].Length >= 5)
        {
            if (st.SepTail.Count > 40) st.SepTail.Clear();
            st.SepTail.Add(recentWords[^1]);
        }
        // Without an RF frequency a word enters context but is never tallied.
        if (!CallsignParser.IsAutomaticCandidate(w) || hz == null) return null;
        if (c.CallQuality?.TryGetValue(w, out var wq) == true)
        {
            if (st.Quality.Count > 40) st.Quality.Clear();
            st.Quality[w] = wq;
        }
        if (IsOwnCall(w)) return null;                                       // never spot yourself
        if (CallFilter.IsBlocked(w)) return null;                            // never spot the blocked
        bool de = recentWords.Count > 0 && recentWords[^1] == "DE";
        var deCtx = Strict ? de : recentWords.Count > 0 && recentWords[^1] is "DE" or "CQ" or "TEST";
        var cqCtx = Strict ? cqRun : recentWords.Any(p => p is "CQ" or "TEST");
        bool doubled = false;
        // Per-word quality falls back to channel confidence; lastQ is read before the overwrite
        // and is 0 on a first read.
        double q = c.WordQuality != null && c.WordQuality.TryGetValue(w, out var wq2) ? wq2 : c.Confidence;
        double lastQ = st.WordQ.TryGetValue(w, out var lq) ? lq : 0;
        if (st.WordQ.Count > 40) st.WordQ.Clear();
        st.WordQ[w] = q;
        // A call read twice in a row after a recent CQ, both reads confident,
        // counts as a DE-context read.
        if (Strict && CqDoubleCounts && recentWords.Count > 0 && recentWords[^1] == w &&
            ItuPrefix.IsValid(w) && q >= StrictDeConfidence && lastQ >= StrictDeConfidence &&
            CqBefore(st, utc))
            deCtx = doubled = true;
        if (st.Seen.TryGetValue(w, out var prev))
        {
            // Strict mode counts sightings inside the window only.
            bool strictPeriod = Strict && st.SeenUtc.TryGetValue(w, out var from) &&
                                (utc - from.First).TotalMinutes > StrictWindowMinutes;
            // A different frequency (>100 Hz away) is a NEW station.
            if (Math.Abs(prev.Hz - hz.Value) > 100 || strictPeriod)
                prev = new(0, hz.Value, false, false);
            prev = (prev.Reads + 1, hz.Value, prev.Cq || cqCtx, prev.CqEver || deCtx);
        }
        else prev = new(1, hz.Value, cqCtx, deCtx);
        st.Seen[w] = prev;
        // Latest sighting and latest sighting in CQ context.
        var t = st.SeenUtc.TryGetValue(w, out var u) ? u : (DateTime.MinValue, DateTime.MinValue);
        // First receives this sighting's time and Last the newest CQ-context sighting. So the
        // strict window check above measures the gap since the previous sighting, and the CQ
        // refresh below measures from the newest CQ.
        st.SeenUtc[w] = (utc, cqCtx ? utc : t.Item2);
        // The read is already tallied, so a second read can still spot the call.
        if (DisplayTextStore.SuspectRule && prev.Reads < 2 &&
            KnownCalls.NeedsTwoReads(w))
        {
            SuspectHeld++;
            return null;
        }
        // Only frequencies above 1 kHz are looked up as a band.
        var band = hz > 1000 && BandSync.BandOf((long)Math.Round(hz.Value)) is { } bandInfo
            ? bandInfo.Name
            : UnlikelyPath.BandName;
        if (!UnlikelyPath.Allow(w, utc, band)) return null;
        if (Strict)
        {
            var valid = ItuPrefix.IsValid(w);
            var db = ScpDatabase.Current;
            // With no SCP database loaded, known falls back to prefix validity.
            var known = db?.Contains(w) ?? valid;
            // A single DE-context read is enough only if no neighbour within 100 Hz with 2+ reads
            // and no spot within 300 Hz in 15 minutes differs from w by exactly one character.
            var strongDe = prev.CqEver && valid && (c.Confidence >= StrictDeConfidence || doubled)
                        && !st.Seen.Any(kv => kv.Key != w && kv.Value.Reads >= 2 &&
                                      Math.Abs(kv.Value.Hz - hz.Value) <= 100 &&
                                      OneSubstitution(kv.Key, w))
                        && !_sent.Any(x => x.Call != w && Math.Abs(x.Khz * 1000 - hz.Value) <= 300 &&
                                       (utc - x.Utc).TotalMinutes < 15 &&
                                       OneSubstitution(x.Call, w));
            // A call that is not known and has a weak suffix needs 3 reads under the repeat rule,
            // other calls 2. Without the repeat rule MinSightings applies.
            var required = Strict && DisplayTextStore.RepeatRule &&
                !known && DisplayTextStore.WeakSuffix(w) ? 3
                : DisplayTextStore.RepeatRule ? 2 : MinSightings;
            if (DisplayTextStore.RepeatRule)
            {
                NoteRead(w, hz.Value, c.Id, utc);
                // Counts this channel's reads plus reads on other channels within 100 Hz in the
                // strict window. Only the local prev is raised; st.Seen keeps the per-channel
                // count.
                int qrg = prev.Reads + OtherChannelReads(w, hz.Value, c.Id, utc);
                var validCqContext = known && db != null && recentWords.Count > 0 &&
                    recentWords[^1] is "CQ" or "TEST" or "DE";
                var genuineSolid = validCqContext && cqRun && q >= StrictDeConfidence;
                var markedGap = CallList.IsMarked(w);
                if (qrg < required && !genuineSolid && !markedGap)
                { StrictRejected++; return null; }
                if (qrg > prev.Reads)
                    prev = new(qrg, prev.Hz, prev.Cq, prev.CqEver);
            }
            if (!((prev.Reads >= Math.Max(2, MinSightings) && known) ||
                  (known && CallList.IsMarked(w))) && !strongDe)
            { if (prev.Reads >= MinSightings || prev.CqEver) StrictRejected++; return null; }
            // Strict mode: CQ only with a CQ/TEST heard within CqWindowSec.
            prev = (prev.Reads, prev.Hz,
                    cqCtx || (utc - st.SeenUtc[w].Last).TotalSeconds <= CqWindowSec, prev.CqEver);
        }
        else if (prev.Reads < MinSightings && !prev.CqEver) return null;
        // Checked after the sighting rules so the glued read is still tallied.
        if (GluedDe(st, w, hz.Value, utc)) { GluedDeSuppressed++; return null; }
        // Rounds to 0.1 kHz: 7025340 Hz gives 70253.4, rounded 70253, so 7025.3 kHz.
        var khz = Math.Round(hz.Value / 100) / 10;
        foreach (var (call, p) in st.Seen)
        {
            if (call == w || Math.Abs(p.Hz - hz.Value) > 100) continue;
            // Equal reads are settled by DE context.
            bool betterEvidence = p.Reads > prev.Reads || (p.Reads == prev.Reads && p.CqEver && !prev.CqEver);
            // A Morse variant of a better-evidenced neighbour is its garbled reading.
            if (betterEvidence && CallCorrection.IsMorseVariant(w, call)) { GarbledSuppressed++; return null; }
        }
        foreach (var (call, p) in st.Seen)
        {
            if (call == w || Math.Abs(p.Hz - hz.Value) > 100) continue;
            if (!CallCorrection.IsFragmentOf(w, call)) continue;
            // Count every fragment of the same call on this frequency.
            var reads = p.Reads;
            foreach (var (other, op) in st.Seen)
                if (other != call && other != w &&
                    Math.Abs(op.Hz - hz.Value) <= 100 &&
                    CallCorrection.IsFragmentOf(other, call))
                    reads += op.Reads;
            // Fragments of one call on this frequency are summed before comparing with this
            // candidate.
            if (reads >= 2 && reads >= prev.Reads) // confirming gap takes precedence
            {
                GarbledSuppressed++;
                return null;
            }
            // The SCP database knows the complete call but not this fragment.
            if (RepeatRule && ScpDatabase.Current is { } scp &&
                scp.Contains(call) && !scp.Contains(w)) { GarbledSuppressed++; return null; }
        }
        // Within 0.3 kHz and 15 minutes, a Morse variant of a sent spot with fewer than 3 reads is
        // taken as a misread.
        if (prev.Reads < 3 && _sent.Any(x => x.Call != w && Math.Abs(x.Khz - khz) <= 0.3 &&
                             (utc - x.Utc).TotalMinutes < 15 &&
                             CallCorrection.IsMorseVariant(w, x.Call)))
        {
            GarbledSuppressed++;
            return null;
        }
        // A re-heard call is CQ if ANY sighting had it.
        var kind = prev.Cq ? "CQ" : (de || st.De.Contains(w) ? "DE" : "");
        if (de) st.De.Add(w);
        if (DedupeMinutes > 0)
        {
            var in_window = _sent.Where(x => x.Call == w && Math.Abs(x.Khz - khz) <= DedupeKHz &&
                                             (utc - x.Utc).TotalMinutes < DedupeMinutes).ToList();
            // A CQ spot repeats only over earlier non-CQ spots.
            if (in_window.Count > 0 && (kind != "CQ" || in_window.Any(x => x.Cq))) return null;
            _sent.Add((w, khz, utc, kind == "CQ"));
        }
        return new Spot(w, khz, c.SnrDb, (int)Math.Round(c.Wpm), kind, utc, c.Mode);
    }

    /// <summary>Feed a time slice; returns a spot per newly-seen call per channel.</summary>
    public List<Spot> Process(IReadOnlyList<ChannelSnapshot> channels, Func<ChannelSnapshot, double?> rfHz,
                              DateTime utc)
    {
        var done = new List<Spot>();
        var alive = new HashSet<int>();
        foreach (var c in channels)
        {
            alive.Add(c.Id);
            if (!_ch.TryGetValue(c.Id, out var st)) { st = new(); _ch[c.Id] = st; }
            // A held spot goes out after HoldSec even if no further word arrives.
            if (st.Held != null && (utc - st.HeldUtc).TotalSeconds >= HoldSec)
            { done.Add(st.Held); st.Held = null; }
            // A held end-of-turn word is released only after EotSec with no pending text and the
            // key up.
            if (st.KHold is { } kh && (utc - kh.First).TotalSeconds >= DisplayTextStore.EotSec &&
                 string.IsNullOrEmpty(c.Pending) && !c.KeyDown) // plain silence or a crisply cut transmission
            { st.KHold = null; done.AddRange(EotWord(st, kh)); }

            // Late-marked call text is consumed when present, the plain text otherwise.
            bool lateMarks = c.CallText.Length > 0 || c.CallTextTotal > 0;
            var total = lateMarks ? c.CallTextTotal : c.TextTotal;
            var new_chars = total - st.Consumed;
            // Nothing is read until the total grows past Consumed.
            if (new_chars <= 0) continue;
            var text = lateMarks ? c.CallText : c.Text;
            // newPart is the last new_chars characters of text, or all of it when the decoder has
            // dropped older text. Example: Consumed 90, total 100 and a 30-char text give
            // new_chars 10; a last space at index 6 moves Consumed to 97, and the 3 trailing chars
            // of an unfinished word wait for the next slice.
            var newPart = new_chars >= text.Length ? text : text[^(int)new_chars..];
            int sp = newPart.LastIndexOf(' ');
            // No space means only part of a word has arrived, so nothing is consumed yet.
            if (sp < 0) continue;
            st.Consumed += sp + 1; // consume through the space: through complete words only
            // When more arrived than text still holds, the lost characters are skipped. Consumed
            // is set to total minus the unfinished tail: with a 5-char text and the space at index
            // 2 that is 100 - 2 = 98.
            if (new_chars > text.Length) st.Consumed = total - (newPart.Length - sp - 1);

            var hz = rfHz(c);
            foreach (var (w, wordBreakStub) in newPart[..sp].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                         // Each token splits into its word segments; the first is flagged.
                         .SelectMany(t => WordSegmenter.Split(t).Select((p, k) => (Pre: p, Stub: k == 0))))
            {
                // A repeat of the held word only raises its read count.
                if (st.KHold is { } hh && hh.W == w) { st.KHold = (w, hh.First, c, hz, hh.N + 1); continue; }
                if (st.KHold is { } held)
                {
                    st.KHold = null;
                    // A separate tail after the held word vouches for it.
                    if (GluedTail.IsSeparateTail(w))
                    {
                        if (st.SepTail.Count > 40) st.SepTail.Clear();
                        st.SepTail.Add(held.W);
                    }
                    // A held word read N times is replayed N times. Each new spot releases the
                    // previous one, and HeldUtc takes the first-read time that the spot and its
                    // _sent entry carry, so a retraction can match it.
                    for (int k = 0; k < held.N; k++)
                    {
                        if (st.Held != null)
                        {
                            done.Add(st.Held);
                            st.Held = null;
                        }
                        var tail = OnWord(st, held.W, held.Snap, held.Hz, held.First);
                        if (tail != null) { st.Held = tail; st.HeldUtc = held.First; }
                    }
                }
                // A word that retracts the previous call withdraws it and its
                // held spot before the new word enters context.
                var prior = st.Words.Count > 0 ? st.Words[^1] : "";
                // The retracted call loses its tallies. Its word slot is blanked rather than
                // removed to keep Words and WordUtc aligned.
                if (prior.Length > 0 && CallCorrection.Retracts(prior, w, wordBreakStub))
                {
                    st.Seen.Remove(prior);
                    st.De.Remove(prior);
                    st.SeenUtc.Remove(prior);
                    if (st.Held != null && st.Held.Call == prior)
                    {
                        var gone = st.Held;
                        st.Held = null;
                        Retracted++;
                        // Dedupe record off too: the call's real sighting
                        // must not be suppressed inside the dedupe window.
                        _sent.RemoveAll(x => x.Call == gone.Call && x.Utc == st.HeldUtc);
                    }
                    st.Words[^1] = "";
                }
                // A long form following the held short form replaces it when
                // the pairing decides for the long form.
                if (KRule.Enabled && st.Held is { } wrongCall &&
                    KRule.ShortOf(w) == wrongCall.Call &&
                    st.KPairs.TryGetValue(wrongCall.Call, out var rbPair) &&
                    rbPair.Long == w)
                {
                    // Decide on a copy without committing the pair.
                    var rbSnapshot = rbPair.Clone();
                    rbSnapshot.Read(true);
                    if (KRule.Decide(rbSnapshot, out _) == w)
                    {
                        var gone = st.Held;
                        st.Held = null;
                        Retracted++;
                        KRetracted++;
                        _sent.RemoveAll(x => x.Call == gone.Call && x.Utc == st.HeldUtc);
                    }
                }
                // Any held spot not withdrawn by this word is released now; a held spot survives
                // only until the next word.
                if (st.Held != null) { done.Add(st.Held); st.Held = null; }
                // An error sign speaks for NO call and never becomes a spot.
                if (CallCorrection.IsErrorSign(w))
                { AddWord(st, "", utc); continue; }
                // A glued-tail word waits for the end of the turn.
                if (DisplayTextStore.EotRule && !KRule.Enabled && GluedTail.Candidate(w, true) != null &&
                    !CallList.IsMarked(w) &&
                    GluedTail.Classify(w, ScpDatabase.Current).Item1 != GlueKind.StripOnly)
                { st.KHold = (w, utc, c, hz, 1); continue; }

                Spot? spot = OnWord(st, w, c, hz, utc);
                if (spot != null)
                {
                    st.Held = spot;
                    st.HeldUtc = utc;
                }
            }
        }
        // Release state for channels that closed.
        foreach (var k in _ch.Keys.Where(k => !alive.Contains(k)).ToList())
        {
            if (_ch[k].Held != null) done.Add(_ch[k].Held!);
            if (_ch[k].KHold is { } kh) done.AddRange(EotWord(_ch[k], kh));
            _ch.Remove(k);
        }
        // With DedupeMinutes 0 this empties _sent, so the glued-DE and garbled checks against sent
        // spots find nothing.
        _sent.RemoveAll(x => (utc - x.Utc).TotalMinutes >= DedupeMinutes);
        return done;
    }

    /// <summary>
    /// Operator spot: a call heard on a received QRG goes through the same
    /// validity, own-call, blocklist and dedupe checks as decoded calls;
    /// there is no force-a-spot bypass.
    /// </summary>
    public Spot? ManualSpot(string call, double rfHz, double snrDb, int wpm, bool cq, DateTime utc)
    {
        if (!CallsignParser.IsAutomaticCandidate(call)) return null;
        if (IsOwnCall(call)) return null;
        if (CallFilter.IsBlocked(call)) return null;
        // Same 0.1 kHz rounding as decoded spots, so both dedupe against each other.
        var khz = Math.Round(rfHz / 100.0) / 10.0;
        var kind = cq ? "CQ" : "";
        if (DedupeMinutes > 0)
        {
            var inWin = _sent.Where(x => x.Call == call && Math.Abs(x.Khz - khz) <= DedupeKHz &&
                                         (utc - x.Utc).TotalMinutes < DedupeMinutes).ToList();
            // A CQ spot repeats only over earlier non-CQ spots.
            if (kind == "CQ" ? inWin.Any(x => x.Cq) : inWin.Count > 0) return null;
            _sent.Add((call, khz, utc, kind == "CQ"));
        }
        return new Spot(call, khz, snrDb, wpm, kind, utc, "CW");
    }
}
