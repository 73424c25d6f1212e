namespace DaldeLia.Core.Display;

/// <summary>Hides key clicks in the waterfall rows (display only). A wide click lifts most bins of
/// one row at once: such a row is replaced by the last clean one, for at most <see cref="MaxRows"/>
/// rows in a row (a longer rise is real). In <see cref="SkirtMode"/> the click sidebands of strong
/// stations are removed too: bins on the falling skirt of a strong peak may not jump above their
/// previous level.</summary>
public sealed class ClickSuppressor
{
    const float RiseDb = 6f, WideShare = 0.3f, StrongDb = 20f, SkirtRiseDb = 3f, SkirtEndDb = 3f;
    const int MainLobe = 2, MaxSkirt = 40;

    public int MaxRows { get; set; } = 8;
    public bool SkirtMode { get; set; }

    float[] _prev = Array.Empty<float>();
    int _held;

    /// <summary>Works in place on the first <paramref name="n"/> bins (dB above noise).</summary>
    public void Process(float[] relDb, int n)
    {
        if (_prev.Length != n) { _prev = new float[n]; Array.Copy(relDb, _prev, n); _held = 0; return; }
        int up = 0;
        for (int i = 0; i < n; i++) if (relDb[i] - _prev[i] > RiseDb) up++;
        if (up > WideShare * n && _held < MaxRows)
        {
            _held++;
            Array.Copy(_prev, relDb, n);
            return;
        }
        _held = 0;
        if (SkirtMode)
            for (int p = 1; p < n - 1; p++)
            {
                float pk = relDb[p];
                if (pk < StrongDb || pk < relDb[p - 1] || pk < relDb[p + 1]) continue;
                Skirt(relDb, n, p, -1);
                Skirt(relDb, n, p, +1);
            }
        Array.Copy(relDb, _prev, n);
    }

    // Walks down one side of the peak while the level keeps falling.
    void Skirt(float[] rel, int n, int p, int dir)
    {
        float last = rel[p];
        for (int d = 1; d <= MaxSkirt; d++)
        {
            int i = p + dir * d;
            if (i < 0 || i >= n || rel[i] > last || rel[i] < SkirtEndDb) break;
            last = rel[i];
            if (d > MainLobe && rel[i] > _prev[i] + SkirtRiseDb) rel[i] = _prev[i];
        }
    }

    public void Reset() { _prev = Array.Empty<float>(); _held = 0; }
}
