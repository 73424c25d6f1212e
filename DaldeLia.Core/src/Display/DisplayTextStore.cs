using DaldeLia.Core.Decoding;
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Display;

/// <summary>
/// Builds the display rows from the decoders' channel snapshots: one row per lane, its committed
/// tape and pending tail, the calls read on it and the CQ state. A lane that ends leaves its row
/// inactive; it is dropped after <see cref="HoldSec"/> without activity (pinned rows after
/// <see cref="OwnerHoldSec"/>) and a new lane within <see cref="RejoinHz"/> takes it over.
/// </summary>
public sealed class DisplayTextStore
{
    /// <summary>A call counts only after a second read (a weak suffix of an unknown call: a third).</summary>
    public static bool RepeatRule { get; set; } = true;
    /// <summary>Calls that <see cref="KnownCalls.NeedsTwoReads"/> need two reads even after DE/CQ.</summary>
    public static bool SuspectRule { get; set; } = true;
    /// <summary>A K/KN glued to the end of a call at the end of a turn is held back for <see cref="EotSec"/>.</summary>
    public static bool EotRule { get; set; } = true;
    public static double EotSec { get; set; } = 2.0;
    /// <summary>How long a CQ stays with the row's call, and how long a pinned row is kept.</summary>
    public static double OwnerHoldSec { get; set; } = 600;

    const double RejoinHz = 25;
    const int TapeColumns = 400, KeepWords = 24, CqReach = 4;

    readonly List<DisplayRow> _rows = new();
    readonly Dictionary<int, DisplayRow> _byChannel = new();
    readonly Dictionary<int, long> _clearedAt = new();
    readonly Dictionary<int, string> _pendingAtClear = new();
    readonly int _maxChars;
    int _nextKey = 1 << 20;

    /// <param name="xMax">Share of a 400-column line the tape may fill; older text is cut off at the front.</param>
    public DisplayTextStore(double xMax = 1.0)
    {
        _maxChars = Math.Max(40, (int)Math.Round(Math.Clamp(xMax, 0.05, 1.0) * TapeColumns));
    }

    public IReadOnlyList<DisplayRow> Rows => _rows;
    /// <summary>Seconds an inactive row is kept after its last activity.</summary>
    public double HoldSec { get; set; } = 60;
    public event Action<DisplayRow> RowRemoved;
    public Action<DisplayRow, string, double> WordAppended;

    public void Update(IReadOnlyList<ChannelSnapshot> snaps, double nowSec)
    {
        var seen = new HashSet<int>();
        foreach (var s in snaps)
        {
            seen.Add(s.Id);
            if (!_byChannel.TryGetValue(s.Id, out var r)) r = Attach(s, nowSec);
            Feed(r, s, nowSec);
        }
        foreach (var id in _byChannel.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            var r = _byChannel[id];
            _byChannel.Remove(id);
            r.ChannelId = -1; r.KeyDown = false; r.Pending = "";
        }
        for (int i = _rows.Count - 1; i >= 0; i--)
        {
            var r = _rows[i];
            double hold = r.CallFixed ? Math.Max(HoldSec, OwnerHoldSec) : HoldSec;
            if (r.Active || nowSec - r.LastActivitySec <= hold) continue;
            _rows.RemoveAt(i);
            RowRemoved?.Invoke(r);
        }
    }

    /// <param name="textFrom">Per channel, the text total at a "Clear text": a row attached to that
    /// channel again shows only what was decoded after it.</param>
    public void Clear(IReadOnlyDictionary<int, long>? textFrom = null)
    {
        _clearedAt.Clear(); _pendingAtClear.Clear();
        if (textFrom != null)
            foreach (var kv in textFrom)
            {
                _clearedAt[kv.Key] = kv.Value;
                if (_byChannel.TryGetValue(kv.Key, out var old)) _pendingAtClear[kv.Key] = old.Pending;
            }
        var gone = _rows.ToList();
        _rows.Clear(); _byChannel.Clear();
        foreach (var r in gone) RowRemoved?.Invoke(r);
    }

    /// <summary>Re-decides every K pair whose short form is <paramref name="shortForm"/> (an online
    /// answer arrived); returns the number of rows whose call changed.</summary>
    public int ReapplyK(string shortForm)
    {
        int n = 0;
        foreach (var r in _rows)
            foreach (var p in r._kPairs.Values.Where(p => p.Short == shortForm).ToList())
            {
                string before = r.Call;
                DecideK(r, p);
                Resolve(r, r.LastActivitySec);
                if (r.Call != before) n++;
            }
        return n;
    }

    DisplayRow Attach(ChannelSnapshot s, double now)
    {
        var r = _rows.Where(x => !x.Active && Math.Abs(x.FrequencyHz - s.FrequencyHz) <= RejoinHz)
            .OrderBy(x => Math.Abs(x.FrequencyHz - s.FrequencyHz)).FirstOrDefault();
        if (r == null)
        {
            r = new DisplayRow { Key = _rows.Any(x => x.Key == s.Id) ? _nextKey++ : s.Id, CreatedSec = now };
            _rows.Add(r);
        }
        else
        {
            r._seg++;
            if (r._tape.Length > 0 && r._tape[r._tape.Length - 1] != ' ') r._tape.Append(' ');
            r._wordIndex = r._tape.Length;
        }
        r.ChannelId = s.Id;
        r._lastTotal = _clearedAt.TryGetValue(s.Id, out long cleared) ? cleared : 0;
        r._channelStart = r._tape.Length;
        r.LastActivitySec = now;
        _byChannel[s.Id] = r;
        return r;
    }

    void Feed(DisplayRow r, ChannelSnapshot s, double now)
    {
        r.FrequencyHz = s.FrequencyHz; r.Wpm = s.Wpm; r.SnrDb = s.SnrDb;
        r.MeasureValid = s.MeasureFresh; r.KeyDown = s.KeyDown; r.Shown = s.Visible;
        r._qMap = s.WordQuality; r._cqMap = s.CharQuality; r._qChan = s.Confidence;
        string text = s.Text ?? "";
        // A hidden channel reports its total without text: what it decoded meanwhile comes with
        // its text once it is shown.
        long total = text.Length == 0 ? Math.Min(s.TextTotal, r._lastTotal) : s.TextTotal;
        long start = total - text.Length;
        // The decoder started over (new stream): its text follows after a gap.
        if (total < r._lastTotal)
        {
            r._seg++;
            if (r._tape.Length > 0 && r._tape[r._tape.Length - 1] != ' ') r._tape.Append(' ');
            r._channelStart = r._tape.Length;
            r._lastTotal = start;
        }
        // Text the decoder corrected in place: rewrite the tape from the first difference.
        long from = Math.Max(start, Math.Max(r._lastTotal - (r._tape.Length - r._channelStart), 0));
        for (long p = from; p < r._lastTotal; p++)
        {
            int ti = r._tape.Length - (int)(r._lastTotal - p);
            if (r._tape[ti] == text[(int)(p - start)]) continue;
            r._tape.Length = ti;
            r._lastTotal = p;
            r.Replacements++;
            if (r._wordIndex > ti) r._wordIndex = WordStart(r._tape, ti);
            r._grey.RemoveAll(g => g.a + g.b > ti);
            break;
        }
        bool grew = total > r._lastTotal;
        if (grew)
        {
            long a = Math.Max(r._lastTotal, start);
            // Text lost between two windows leaves a word gap.
            if (a > r._lastTotal && r._tape.Length > r._channelStart && r._tape[r._tape.Length - 1] != ' ') r._tape.Append(' ');
            r._tape.Append(text, (int)(a - start), (int)(total - a));
            r._lastTotal = total;
        }
        string pending = s.Pending ?? "";
        // The tail that was pending at a "Clear text" stays hidden until the decoder changes it.
        if (_pendingAtClear.TryGetValue(s.Id, out var atClear))
        {
            if (pending == atClear) pending = "";
            else _pendingAtClear.Remove(s.Id);
        }
        if (grew || s.KeyDown || pending != r.Pending) r.LastActivitySec = now;
        r.Pending = pending;
        Words(r, s, now);
        Cut(r);
        r._highWater = Math.Max(r._highWater, r._tape.Length + r.Pending.Length);
        Resolve(r, now);
    }

    static int WordStart(System.Text.StringBuilder t, int i)
    {
        while (i > 0 && t[i - 1] != ' ') i--;
        return i;
    }

    void Cut(DisplayRow r)
    {
        int over = r._tape.Length - _maxChars;
        if (over <= 0) return;
        int cut = over;
        while (cut < r._tape.Length && r._tape[cut - 1] != ' ') cut++;
        r._tape.Remove(0, cut);
        r._cutTotal += cut;
        r._wordIndex = Math.Max(0, r._wordIndex - cut);
        r._channelStart = Math.Max(0, r._channelStart - cut);
        r._highWater = Math.Max(0, r._highWater - cut);
        for (int i = r._grey.Count - 1; i >= 0; i--)
        {
            var (a, b) = r._grey[i];
            if (a + b <= cut) r._grey.RemoveAt(i); else r._grey[i] = (Math.Max(0, a - cut), a + b - Math.Max(a, cut));
        }
    }

    // Every word the tape completed (ended by a space) since the last pass.
    void Words(DisplayRow r, ChannelSnapshot s, double now)
    {
        var t = r._tape;
        int i = r._wordIndex;
        while (true)
        {
            while (i < t.Length && t[i] == ' ') i++;
            int e = i;
            while (e < t.Length && t[e] != ' ') e++;
            if (e >= t.Length) break;
            string w = MorseTable.Visible(t.ToString(i, e - i)).ToUpperInvariant();
            if (s.WordQuality != null && s.WordQuality.TryGetValue(w, out var q) && q < 0.5) r._grey.Add((i, e - i));
            Word(r, w, s, now);
            i = e;
        }
        r._wordIndex = i;
    }

    void Word(DisplayRow r, string w, ChannelSnapshot s, double now)
    {
        string prev = r._words.Count > 0 ? r._words[r._words.Count - 1] : null;
        r._words.Add(w); r._wordSeg.Add(r._seg);
        if (r._words.Count > KeepWords) { r._words.RemoveAt(0); r._wordSeg.RemoveAt(0); r._cqAt--; r._lastCallIdx--; r._upIdx--; }
        int idx = r._words.Count - 1;
        WordAppended?.Invoke(r, w, now);

        if (prev != null && XmasRule.IsExchange(prev, w)) r.XmasExchange = true;
        if (w is "CQ" or "QRZ" || (w == "TEST" && prev != "CQ")) { r._cqAt = idx; r.CqWord = w == "QRZ" ? "QRZ" : w == "TEST" ? "TEST" : "CQ"; return; }
        if (prev == "UP" && w.Length > 0) { r.UpWord = w; r._upCall = r.Call; r._upIdx = idx; }
        if (!WordSegmenter.IsCall(w) || CallFilter.IsBlocked(w)) return;

        bool de = prev == "DE";
        bool doubled = prev == w && idx - 1 == r._lastCallIdx;
        double q = s.CallQuality != null && s.CallQuality.TryGetValue(w, out var cq) ? Math.Clamp(cq, 0.25, 1) : 1;
        r._reads[w] = r._reads.GetValueOrDefault(w) + 1;
        r._exact[w] = r._exact.GetValueOrDefault(w) + 1;
        r._callScore[w] = r._callScore.GetValueOrDefault(w) + q + (de ? 1 : 0);
        r._callQ[w] = Math.Max(r._callQ.GetValueOrDefault(w), q);
        r._callSec[w] = now;
        r._lastCallIdx = idx;
        r._lastScoreAdded = q + (de ? 1 : 0);
        if (r._deleted.ContainsKey(w) && r._reads[w] >= 2) r._deleted.Remove(w);
        if (de || doubled) r._cqClean.Add(w);
        if (doubled && r._doubleCall != w)
        {
            r._doubleCall = w;
            foreach (var o in r._reads.Keys.Where(o => o != w && (w.Contains(o) || OneSub(o, w))))
                r._displaced.Add(o);
        }
        // A call within a few words after CQ is the station calling.
        if (idx - r._cqAt <= CqReach)
        {
            r._cqCall = w; r._cqCaller = w; r._cqCallerNoDe = !r._words.Skip(Math.Max(0, r._cqAt)).Contains("DE");
            r._checkSec = now;
        }
        else if (r._cqCall != null && r._cqCall != w) r._lastOther = w;
        // Two calls one letter apart, neither clearly ahead, dispute each other.
        foreach (var o in r._reads.Keys.Where(o => o != w && o.Length == w.Length && OneSub(o, w)).ToList())
        {
            int a = r._reads[w], b = r._reads[o];
            if (Math.Abs(a - b) < 2) { r._disputed.Add(w); r._disputed.Add(o); }
            else r._disputed.Remove(a > b ? w : o);
        }
        if (KRule.Enabled) NoteK(r, w);
    }

    static void NoteK(DisplayRow r, string w)
    {
        string sht = KRule.ShortOf(w);
        var p = sht != null ? r._kPairs.GetValueOrDefault(w) : r._kPairs.Values.FirstOrDefault(x => x.Short == w);
        if (p == null && sht == null) return;
        if (p == null) r._kPairs[w] = p = new KRule.Pair { Long = w, Short = sht };
        p.Read(sht != null);
        if (p.LongReads + p.ShortReads >= 2) DecideK(r, p);
        else { r._ambigK.Add(p.Long); r._ambigK.Add(p.Short); }
    }

    static void DecideK(DisplayRow r, KRule.Pair p)
    {
        p.Decided = KRule.Decide(p, out p.Why);
        string loser = p.Decided == p.Long ? p.Short : p.Long;
        r._ambigK.Remove(p.Long); r._ambigK.Remove(p.Short);
        r._kLosers.Remove(p.Decided); r._kLosers.Add(loser);
        r._kMoved.Remove(p.Decided); r._kMoved.Add(loser);
        // The loser's reads count for the winner.
        if (r._callScore.TryGetValue(loser, out double sc))
        {
            r._callScore[p.Decided] = r._callScore.GetValueOrDefault(p.Decided) + sc;
            r._callSec[p.Decided] = Math.Max(r._callSec.GetValueOrDefault(p.Decided, double.NegativeInfinity), r._callSec[loser]);
            r._reads[p.Decided] = r._reads.GetValueOrDefault(p.Decided) + r._reads.GetValueOrDefault(loser);
            r._callScore.Remove(loser); r._reads.Remove(loser);
        }
    }

    // The row's call, its read time and CQ state after this pass.
    static void Resolve(DisplayRow r, double now)
    {
        string call = Decoded(r);
        if (call != r.Call)
        {
            if (r.Call != null && r._reads.GetValueOrDefault(r.Call) <= 1 && !r._retracted.Contains(r.Call))
                r._retracted.Add(r.Call);
            r.Call = call;
        }
        r.CallSec = call != null && r._callSec.TryGetValue(call, out var t) ? t : double.NaN;
        bool cqFresh = r._cqCall != null && now - r._checkSec <= OwnerHoldSec;
        r.Cq = call != null && cqFresh && r._cqCall == call;
        if (r.Cq) r._cqOwner = call;
        r.CqHeld = cqFresh && !r.Cq && call == null;
    }

    // Best decoded call that the rules confirm (manual calls aside).
    static string Decoded(DisplayRow r)
    {
        if (r.CallFixed && r.ManualCall != null) return r.ManualCall;
        string best = null;
        foreach (var (c, sc) in r._callScore)
        {
            if (IsDeleted(r, c) || r._kLosers.Contains(c) || !Confirmed(r, c)) continue;
            if (best == null || sc > r._callScore[best] || (sc == r._callScore[best] && r._callSec[c] > r._callSec[best])) best = c;
        }
        return best;
    }

    static bool Confirmed(DisplayRow r, string c)
    {
        int reads = r._reads.GetValueOrDefault(c);
        int need = RepeatRule ? (WeakSuffix(c) && !KnownCalls.Known(c) ? 3 : 2) : 1;
        if (reads >= need) return true;
        // One read after DE (or doubled) is enough unless the call needs two reads.
        return r._cqClean.Contains(c) && !(SuspectRule && KnownCalls.NeedsTwoReads(c));
    }

    static bool OneSub(string a, string b)
    {
        if (a.Length != b.Length) return false;
        int d = 0;
        for (int i = 0; i < a.Length && d < 2; i++) if (a[i] != b[i]) d++;
        return d == 1;
    }

    public static bool Disputed(DisplayRow row, string call) => call != null && row._disputed.Contains(call);
    public static bool AmbiguousK(DisplayRow row, string call) => call != null && row._ambigK.Contains(call);
    /// <summary>The call was never read as it stands, only reached through a K decision.</summary>
    public static bool VariantOnly(DisplayRow row, string call) => call != null && row._exact.GetValueOrDefault(call) == 0;
    public static bool IsDeleted(DisplayRow row, string call) => call != null && row._deleted.ContainsKey(call);
    public static bool RepeatOk(DisplayRow row, string call) => call != null && row._reads.GetValueOrDefault(call) >= 2;

    /// <summary>The row's call: the operator's, else the decoded one the rules confirm.</summary>
    public static string ConfirmedCall(DisplayRow row) => row.ManualCall ?? Decoded(row);

    /// <summary>Forgets the call on the row until it is confirmed anew (two new reads).</summary>
    public static void DeleteCall(DisplayRow row, string call)
    {
        row._deleted[call] = row._reads.GetValueOrDefault(call);
        row._reads.Remove(call); row._exact.Remove(call); row._callScore.Remove(call); row._callQ.Remove(call);
        row._cqClean.Remove(call); row._disputed.Remove(call);
        if (row.ManualCall == call) { row.ManualCall = null; row.ManualCount = 0; row.CallFixed = false; }
        if (row._cqCall == call) row._cqCall = null;
        if (row._cqCaller == call) row._cqCaller = null;
        if (row._doubleCall == call) row._doubleCall = null;
        if (row.Call == call) { row.Call = null; row.CallSec = double.NaN; row.Cq = false; }
    }

    /// <summary>The operator's call for the row; returns how often in a row it was given (1, 2, …).</summary>
    public static int SetManualCall(DisplayRow row, string call)
    {
        if (row.ManualCall == call) return ++row.ManualCount;
        row.ManualCall = call;
        row.ManualSpotted = false;
        return row.ManualCount = 1;
    }

    /// <summary>Pins the call to the row (also a correction): decoding no longer changes it.</summary>
    public static void FixCall(DisplayRow row, string call)
    {
        string old = row.Call;
        if (old != null && old != call && !row._retracted.Contains(old)) row._retracted.Add(old);
        row.ManualCall = call;
        row.CallFixed = true;
        row.Call = call;
        if (double.IsNaN(row.CallSec)) row.CallSec = row.LastActivitySec;
        row._callSec[call] = row.CallSec;
    }

    /// <summary>Hands the row back to the decoder.</summary>
    public static void ReleaseCall(DisplayRow row)
    {
        row.CallFixed = false;
        row.ManualCall = null;
        row.ManualCount = 0;
        row.Call = Decoded(row);
        row.CallSec = row.Call != null ? row._callSec[row.Call] : double.NaN;
    }

    public static CallQuality Quality(DisplayRow row, ScpDatabase scp)
    {
        string call = row.ManualCall ?? row.Call;
        if (call == null) return CallQuality.Uncertain;
        if (CallList.ScpFull(call, scp)) return CallQuality.Sure;
        if (row.ManualCall != null) return CallQuality.Normal;
        if (AmbiguousK(row, call)) return CallQuality.Uncertain;
        return RepeatOk(row, call) || row._cqClean.Contains(call) ? (Disputed(row, call) ? CallQuality.Suspect : CallQuality.Normal)
            : CallQuality.Suspect;
    }

    /// <summary>A suffix (after the last digit) of at most one letter, or of letters of at most two
    /// elements only (E I T A N M): such calls come out of split or merged characters easily.</summary>
    public static bool WeakSuffix(string call)
    {
        if (string.IsNullOrEmpty(call)) return false;
        string b = call.Contains('/') ? ScpDatabase.BaseCall(call) : call;
        int d = b.Length - 1;
        while (d >= 0 && !char.IsDigit(b[d])) d--;
        if (d < 0) return false;
        string suf = b.Substring(d + 1);
        return suf.Length <= 1 || suf.All(c => "EITANM".IndexOf(c) >= 0);
    }
}
