namespace DaldeLia.Core.Display;

/// <summary>
/// Перф-телеметрия: агрегирует длительности полной/водопадной перерисовки,
/// текста, хранения и GC-пауз за интервал (p_full n/avg/max, p_wf, txt, st avg/max, gcp max).
/// Потокобезопасно (отрисовка — UI-поток, Store — приёмный поток).
/// Take снимает накопленное и обнуляет.
/// </summary>
public sealed class PaintStats
{
    private readonly object _lock = new();
    private long _fullN, _wfN, _txtN, _stN, _gcN;
    private double _fullSum, _fullMax, _wfSum, _wfMax, _txtSum, _txtMax, _stSum, _stMax, _gcMax;

    /// <summary>Полная перерисовка (full=true) или водопадный тик. ms — длительность.</summary>
    public void AddPaint(bool full, double ms)
    { lock (_lock) {
        if (full) { _fullN++; _fullSum += ms; if (ms > _fullMax) _fullMax = ms; }
        else { _wfN++; _wfSum += ms; if (ms > _wfMax) _wfMax = ms; }
    } }

    /// <summary>Фаза слоя текста.</summary>
    public void AddText(double ms)
    { lock (_lock) { _txtN++; _txtSum += ms; if (ms > _txtMax) _txtMax = ms; } }

    /// <summary>Фаза STORE.</summary>
    public void AddStore(double ms)
    { lock (_lock) { _stN++; _stSum += ms; if (ms > _stMax) _stMax = ms; } }

    /// <summary>Длительность GC-паузы за интервал (если была).</summary>
    public void AddGcPause(double ms)
    { lock (_lock) { _gcN++; if (ms > _gcMax) _gcMax = ms; } }

    /// <summary>Снять накопленное (avg/max) и обнулить.</summary>
    public (long fN, double fAvg, double fMax, long wN, double wAvg, double wMax, long tN,
            double tAvg, double tMax, long sN, double sAvg, double sMax, long gN, double gMax) Take()
    { lock (_lock) {
        // Averages are computed inside the lock before the reset below, so each count, sum and max
        // in the result comes from the same interval.
        var r = (_fullN, Avg(_fullSum, _fullN), _fullMax, _wfN, Avg(_wfSum, _wfN), _wfMax,
                 _txtN, Avg(_txtSum, _txtN), _txtMax, _stN, Avg(_stSum, _stN), _stMax, _gcN, _gcMax);
        // Resetting here makes every Take report only what arrived since the previous Take or
        // TakeFormatted.
        _fullN = _wfN = _txtN = _stN = _gcN = 0;
        _fullSum = _fullMax = _wfSum = _wfMax = _txtSum = _txtMax = _stSum = _stMax = _gcMax = 0;
        return r;
    } }

    /// <summary>
    /// An interval with no samples reports an average of 0 instead of dividing by zero.
    /// </summary>
    private static double Avg(double s, long n) => n > 0 ? s / n : 0;

    /// <summary>Строка отчёта периода: с позиции 23 стоит метка " DROSSEL10S ".</summary>
    public static bool IsSummaryLine(System.Text.StringBuilder sb)
    {
        // This check rejects lines too short to hold the tag at position 23, and it keeps the
        // indexing below in range.
        if (sb.Length < 23 + TAG.Length) return false;
        for (int i = 0; i < TAG.Length; i++)
            if (sb[23 + i] != TAG[i]) return false;
        return true;
    }
    private const string TAG = " DROSSEL10S ";

    /// <summary>Строка для лога: " p_full=n/avg/max p_wf=… txt=… st=… gcp=n/max".</summary>
    public string TakeFormatted()
    {
        var s = Take();
        // Invariant culture keeps the decimal point a dot on every system locale, so log lines
        // read the same everywhere.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            " p_full={0}/{1:F1}/{2:F1} p_wf={3}/{4:F1}/{5:F1} txt={6}/{7:F1}/{8:F1} st={9}/{10:F2}/{11:F2} gcp={12}/{13:F1}",
            s.fN, s.fAvg, s.fMax, s.wN, s.wAvg, s.wMax,
            s.tN, s.tAvg, s.tMax, s.sN, s.sAvg, s.sMax, s.gN, s.gMax);
    }
}
