namespace DaldeLia.Core.Decoding;

public sealed partial class CallCombiner
{
    /// <summary>
    /// The consensus in _sumM/_sumG (laid out on the anchor <paramref name="best"/>) may replace
    /// the new reading only when it keeps every element the reading was sure of (|LLR| ≥
    /// SureLlr): a sure mark or gap of the reading with the opposite sign in the consensus vetoes
    /// the amendment. Elements of the reading that the alignment skips are not compared.
    /// </summary>
    private bool KeepsSure(int best, int slot, string word, string amend)
    {
        int n = _n[slot], o = slot * M;
        if (best == slot)
        {
            for (int i = 0; i < n; i++) _map[i] = i;
        }
        else
        {
            // _map then maps the anchor's elements onto the reading's.
            if (Align(best, slot) < 0) return false;
            var inv = new int[M + 1];
            for (int i = 0; i <= n; i++) inv[i] = -1;
            for (int i = 0; i < _n[best]; i++) if (_map[i] >= 0) inv[_map[i]] = i;
            Array.Copy(inv, _map, M + 1);
        }
        for (int e = 0; e < n; e++)
        {
            int a = _map[e];
            if (a < 0) continue;
            float m = _mark[o + e];
            if (Math.Abs(m) >= SureLlr && (m > 0) != (_sumM[a] > 0)) { ReadTrace?.Invoke($"KEEP {word} ↛ {amend} (mark {e})"); return false; }
            // A gap is compared only where both its elements sit next to each other in the anchor.
            if (e + 1 >= n || _map[e + 1] != a + 1) continue;
            float g = _gap[o + e];
            if (Math.Abs(g) >= SureLlr && (g > 0) != (_sumG[a] > 0)) { ReadTrace?.Invoke($"KEEP {word} ↛ {amend} (gap {e})"); return false; }
        }
        return true;
    }
}
