namespace DaldeLia.Core.Decoding;

/// <summary>
/// Cross-measurement call completion: readings of the same signal are aligned per
/// element, their LLRs are summed, and the consensus word is re-decoded.
/// </summary>
public sealed partial class CallCombiner
{
    /// <summary>
    /// Matches WordSoft.MaxElements; each slot owns M consecutive floats in _mark and _gap.
    /// </summary>
    private const int M = 64;
    public const int Capacity = 256;
    private const int MaxGroup = 24;

    // Trace: replacements only.
    public static System.Action<string, string, double>? Trace { get; set; }

    // Read-level trace: one line per reading with the group size and the replacement (or "=").
    public static System.Action<string>? ReadTrace { get; set; }
    public static double MaxHz { get; set; } = 100;       // matching section: ±100 Hz
    public static double WindowSec { get; set; } = 300;   // readings older than this expire
    public static double SureLlr { get; set; } = 2.5;     // element contradiction threshold

    public double NowSec { get; set; }

    public void Clear() { lock (_lock) { Array.Clear(_used); _next = 0; } }

    /// <summary>Timing key: element count in the top bits, gap positions as a bitmask
    /// (bit i = gap after element i).</summary>
    private static ulong Key(float[] gap, int o, int n)
    {
        // Only the first 58 gaps fit below the length bits, so longer readings that differ only
        // after them share a key.
        ulong k = (ulong)n << 58;
        for (int b = 0; b < n - 1 && b < 58; b++) if (gap[o + b] > 0) k |= 1UL << b;
        return k;
    }

    /// <summary>Adds a decoded reading of the signal at hz and time tSec (seconds) and
    /// returns the (possibly improved) word with its quality.</summary>
    public (string Word, double Q) Add(double hz, double tSec, WordSoft r)
    {
        int ln = r.N;
        double q = 1.0;
        // A reading's quality is its worst character Q, or 0 when it has no characters.
        for (int i = 0; i < r.NChars; i++) q = Math.Min(q, r.CharQ[i]);
        if (r.NChars == 0) q = 0;
        // Empty or oversized readings are returned unchanged and never stored.
        if (ln <= 0 || ln > M) return (r.Word, q);

        lock (_lock)
        {
            Readings++;
            int dup = -1;
            for (int i = 0; i < Capacity; i++) if (_used[i])
            {
                // Expiry uses the time distance in either direction, freeing stale slots during
                // the same scan.
                if (Math.Abs(tSec - _t[i]) > WindowSec) { _used[i] = false; continue; }
                // A re-report of the same kind within DuplicateSec and 30 Hz reuses its slot
                // instead of taking a new one; the last match in index order wins.
                if (_kind[i] == r.Kind && Math.Abs(_t[i] - tSec) < DuplicateSec && Math.Abs(_hz[i] - hz) < 30) dup = i;
            }
            int slot = dup >= 0 ? dup : _next;
            // Without a duplicate the ring advances, overwriting the oldest slot after Capacity
            // insertions.
            if (dup < 0) _next = (_next + 1) % Capacity;
            _used[slot] = true; _hz[slot] = hz; _t[slot] = tSec;
            _n[slot] = ln; _kind[slot] = r.Kind;
            Array.Copy(r.Mark, 0, _mark, slot * M, ln); Array.Copy(r.Gap, 0, _gap, slot * M, ln);
            // Gaps sit between characters: the last element has no trailing gap
            _gap[slot * M + ln - 1] = 0;
            _key[slot] = Key(_gap, slot * M, ln);

            // The new reading is always _grp[0], so anchor ties favour it.
            int grp = 0; _grp[grp++] = slot;
            // length allowance for indels: a fifth of the length, at least 2
            int ld = Math.Max(2, ln / 5);
            // Stopping once grp exceeds MaxGroup keeps every write inside _grp's MaxGroup + 1
            // entries.
            for (int k = 1; k < Capacity && grp <= MaxGroup; k++)
            {
                // Walks backwards from the newest entry; adding 512 keeps the index non-negative
                // because both terms stay below Capacity.
                int j = ((dup >= 0 ? _next : slot) - k + 512) % Capacity;
                if (j == slot || !_used[j] || _kind[j] != r.Kind) continue;
                if (Math.Abs(_hz[j] - hz) > MaxHz) continue;               // outside the frequency section
                if (Math.Abs(_t[j] - tSec) < DuplicateSec) continue;       // same read
                if (Math.Abs(_n[j] - ln) > (AllowIndels ? ld : 0)) continue; // length budget (±0 strict)
                if (Align(slot, j) >= 0) _grp[grp++] = j;
            }

            string? fixedWord = null; double fixedQ = q;
            if (WordSoft.Enabled && grp > 1)
            {
                Combined++;
                // anchor: the reading whose timing key most of the group shares
                int best = -1, bestT = -1, counSame = 0;
                for (int a = 0; a < grp; a++)
                {
                    int ts = 0;
                    for (int b = 0; b < grp; b++) if (_key[_grp[b]] == _key[_grp[a]]) ts++;
                    if (_grp[a] == slot) counSame = ts;
                    // Strict > keeps the first reading that reaches the top count.
                    if (ts > bestT) { bestT = ts; best = _grp[a]; }
                }
                bool forward = false;
                if (_key[best] != _key[slot])
                {
                    // a different timing is accepted only as a strict-majority consensus of at least 2 readings
                    if (AllowIndels && bestT >= 2 && bestT > counSame && 2 * bestT > grp) forward = true;
                    else best = slot;
                }

                // combine when the reading holds an unsure element
                bool fixing = false;
                {
                    // Any mark, or any gap except the last, below SureLlr makes the reading worth
                    // combining.
                    for (int e = 0; e < ln && !fixing; e++)
                        fixing = (Math.Abs(r.Mark[e]) < SureLlr || (e < ln - 1 && Math.Abs(r.Gap[e]) < SureLlr));
                }
                if (forward || fixing)
                {
                    int Cn = _n[best]; int o1 = best * M;
                    // Sums start from the anchor's own LLRs; its final gap is zeroed like a stored
                    // one.
                    for (int i = 0; i < Cn; i++) { _sumM[i] = _mark[o1 + i]; _sumG[i] = i < Cn - 1 ? _gap[o1 + i] : 0; }
                    for (int k = 0; k < grp; k++)
                    {
                        int p = _grp[k];
                        // Align is rerun for each member because _map holds only the latest
                        // alignment, mapping anchor elements to p's elements.
                        if (p == best || Align(best, p) < 0) continue;
                        int o = p * M;
                        // A gap is added only when both neighbouring anchor elements map to
                        // adjacent elements of p, so it separates the same pair.
                        for (int i = 0; i < Cn; i++) { int m = _map[i]; if (m < 0) continue; _sumM[i] += _mark[o + m]; if (i < Cn - 1 && m < _n[p] - 1 && _map[i + 1] == m + 1) _sumG[i] += _gap[o + m]; }
                    }
                    var amend = WordSoft.Decode(_sumM, _sumG, Cn, _q);
                    if (amend != r.Word && !amend.Contains('#') && DaldeLia.Core.Spots.CallsignParser.IsCallsign(amend) && KeepsSure(best, slot, r.Word, amend))
                    {
                        Changed++; fixedWord = amend; fixedQ = 1.0;
                        // This quality comes from the summed LLRs, so agreeing readings raise it
                        // above any single one.
                        for (int i = 0; i < amend.Length && i < _q.Length; i++) fixedQ = Math.Min(fixedQ, _q[i]);
                        Trace?.Invoke(r.Word, amend, hz);
                    }
                }
            }
            ReadTrace?.Invoke($"LES {hz:F0} {tSec:F1} {r.Kind} {r.Word} K={ln} grp={grp - 1} dup={dup >= 0} → {fixedWord ?? "="}");
            return fixedWord != null ? (fixedWord, fixedQ) : (r.Word, q);
        }
    }

    public long Readings { get; private set; }
    public long Combined { get; private set; }
    public long Changed { get; private set; }

    public static double DuplicateSec { get; set; } = 1;
    public static double IndelCost { get; set; } = 1.5;      // one insertion/deletion
    public static bool AllowIndels { get; set; } = true;

    /// <summary>Needleman-Wunsch alignment of reading a against b: cost of conflicting
    /// elements and gaps plus indels; -1 for readings that don't belong (sure conflicts,
    /// too many indels or gap mismatches).</summary>
    private double Align(int a, int b)
    {
        int la = _n[a], lb = _n[b];
        int oa = a * M, ob = b * M;
        int w = lb + 1;
        _dp[0] = 0;
        // The first row and column cost one IndelCost per skipped element; rows are lb + 1 wide,
        // which fits _dp for lengths up to M.
        for (int j = 1; j <= lb; j++) { _dp[j] = (float)(j * IndelCost); _bt[j] = 2; }
        for (int i = 1; i <= la; i++)
        {
            _dp[i * w] = (float)(i * IndelCost); _bt[i * w] = 1;
            for (int j = 1; j <= lb; j++)
            {
                float sub = _dp[(i - 1) * w + j - 1] + Conflict(_mark[oa + i - 1], _mark[ob + j - 1]);
                // Gaps count half, and the last elements have no gap to compare.
                if (i < la && j < lb) sub += 0.5f * Conflict(_gap[oa + i - 1], _gap[ob + j - 1]);
                float del = _dp[(i - 1) * w + j] + (float)IndelCost, ins = _dp[i * w + j - 1] + (float)IndelCost;
                // On ties a match wins, then a deletion.
                byte bt = 0; float dp = sub; if (del < dp) { dp = del; bt = 1; } if (ins < dp) { dp = ins; bt = 2; }
                _dp[i * w + j] = dp; _bt[i * w + j] = bt;
            }
        }
        float cost = _dp[la * w + lb];
        // A sure conflict left on the best path pushes the cost to at least 1e6 and rejects the
        // pair.
        if (cost >= 1e6f) return -1;
        // _map has M + 1 entries because this reset also writes index la.
        for (int e = 0; e <= la; e++) _map[e] = -1;
        int pi = la, pj = lb, indels = 0, misgap = 0;
        while (pi > 0 || pj > 0)
        {
            byte bt = pi == 0 ? (byte)2 : pj == 0 ? (byte)1 : _bt[pi * w + pj];
            // Opposite marks on matched elements also count toward misgap.
            if (bt == 0) { _map[pi - 1] = pj - 1; if ((_mark[oa + pi - 1] > 0) != (_mark[ob + pj - 1] > 0)) misgap++; pi--; pj--; }
            else if (bt == 1) { pi--; indels++; }
            else { pj--; indels++; }
        }
        // This is the same indel budget as the group length filter: 12 against 14 elements allows
        // 2.
        if (indels > (AllowIndels ? Math.Max(2, Math.Min(la, lb) / 5) : 0)) return -1;
        // gap patterns of aligned neighbouring elements must largely agree
        for (int i = 0; i < la - 1; i++)
        {
            int j = _map[i];
            if (j < 0 || j >= lb - 1 || _map[i + 1] != j + 1) continue;
            if ((_gap[oa + i] > 0) != (_gap[ob + j] > 0)) misgap++;
        }
        // The limit is about a quarter of the 2·la − 1 marks and gaps: la = 12 allows 5.
        if (misgap > Math.Max(2, (2 * la - 1) / 4)) return -1;
        return cost;
    }

    /// <summary>Opposing elements cost the weaker |LLR|; when both are sure (|LLR| ≥ SureLlr)
    /// the conflict is prohibitive.</summary>
    private static float Conflict(float x, float y)
    {
        // A zero LLR counts as negative here.
        if ((x > 0) == (y > 0)) return 0f;
        float m = Math.Min(Math.Abs(x), Math.Abs(y));
        return m >= SureLlr ? 1e6f : m;
    }

    private readonly object _lock = new();
    private readonly float[] _mark = new float[Capacity * M];
    private readonly float[] _gap = new float[Capacity * M];
    private readonly double[] _hz = new double[Capacity], _t = new double[Capacity];
    private readonly int[] _n = new int[Capacity];
    private readonly ulong[] _key = new ulong[Capacity];
    private readonly CwDecoderKind[] _kind = new CwDecoderKind[Capacity];
    private readonly bool[] _used = new bool[Capacity];
    private readonly float[] _sumM = new float[M], _sumG = new float[M], _q = new float[M];
    private readonly int[] _grp = new int[MaxGroup + 1], _map = new int[M + 1];
    private readonly float[] _dp = new float[(M + 1) * (M + 1)];
    private readonly byte[] _bt = new byte[(M + 1) * (M + 1)];
    private int _next;
}
