using System.Runtime;

namespace DaldeLia.Core.Display;

/// <summary>Опрашивает GC.GetGCMemoryInfo().PauseDurations (новые записи по
/// Index) и отдаёт макс. паузу интервала. Семплить в конце интервала телеметрии.</summary>
public sealed class GcPauseSampler
{
    private int _lastCount = -1;
    private long _lastIndex = -1;

    /// <summary>Макс. пауза (мс) с прошлого вызова; NaN если GC не было.</summary>
    public double Sample()
    {
        int count = GC.CollectionCount(0);
        // Every collection raises the gen-0 count, so an unchanged count means no GC happened, and
        // the costlier GetGCMemoryInfo call is skipped. The initial -1 makes the first call always
        // go on.
        if (count == _lastCount) return double.NaN;       // быстрый путь: GC не было
        _lastCount = count;
        var info = GC.GetGCMemoryInfo(GCKind.Any);
        // The same Index means this info describes a collection that was already sampled.
        if (info.Index == _lastIndex) return double.NaN;
        _lastIndex = info.Index;
        double max = 0;
        foreach (var d in info.PauseDurations)
            if (d.TotalMilliseconds > max) max = d.TotalMilliseconds;
        return max;
    }
}
