namespace DaldeLia.Core.Display;

/// <summary>
/// Пейсер прорисовки водопада: каждой колонке назначается срок показа
/// = время периода + оценка сдвига часов + LatencySec. Оценка сдвига берёт минимум
/// (или прыжок > 2 с) сразу, иначе медленно сглаживается. TryRelease выдаёт колонки
/// по сроку (FIFO); сверх MaxQueued старейшие отдаются в overflow.</summary>
public sealed class WaterfallPacer<T>
{
    private readonly Queue<(T Buffer, double Ready)> _q = new();
    private double _offset = double.NaN;     // оценка (now − timeSec); NaN до первой колонки
    public int Count => _q.Count;
    /// <summary>Опоздание последней выданной колонки относительно её срока, с.</summary>
    public double LastLateness { get; private set; }

    /// <summary>Запас к сроку показа, с.</summary>
    public double LatencySec { get; set; } = 0.15;
    /// <summary>Максимум колонок в очереди; лишние старейшие уходят в overflow.</summary>
    public int MaxQueued { get; set; } = 200;

    /// <param name="item">Накопленная колонка.</param>
    /// <param name="timeSec">Время колонки, с.</param>
    /// <param name="now">Локальное время, с.</param>
    /// <param name="overflow">Куда деть переполнение (пул буферов).</param>
    public void Add(T item, double timeSec, double now, Action<T> overflow)
    {
        double skew = now - timeSec;
        // The offset tracks the smallest observed delay. A lower skew or a jump above 2 s is taken
        // at once. Larger skews pull it up by only 0.002 of the gap per column.
        _offset = double.IsNaN(_offset) || skew < _offset || skew - _offset > 2.0
            ? skew                  // первая колонка, новый минимум или прыжок > 2 с
            : _offset + OffsetFilterCoeff * (skew - _offset);       // медленное сглаживание
        // Example: timeSec 10.0, offset 0.3 and LatencySec 0.15 give a release at local time
        // 10.45.
        _q.Enqueue((item, timeSec + _offset + LatencySec));
        // Dropped buffers go to overflow so the caller can return them to its pool.
        while (_q.Count > MaxQueued)
            overflow(_q.Dequeue().Buffer);
    }

    /// <summary>
    /// At 0.002 per column, about 500 columns close roughly 63% of a gap.
    /// </summary>
    private const double OffsetFilterCoeff = 0.002;

    /// <summary>Выдать первую колонку, если её срок наступил.</summary>
    public bool TryRelease(double now, out T item)
    {
        // Only the head is checked, so columns are released in arrival order even if a later one
        // is already due.
        if (_q.Count > 0 && _q.Peek().Ready <= now)
        {
            var (b, due) = _q.Dequeue();
            // A positive value means the column was shown after its due time.
            LastLateness = now - due;
            item = b;
            return true;
        }
        item = default!;
        return false;
    }

    public void Clear(Action<T>? drop = null)
    {
        while (_q.Count > 0)
        {
            var (b, _) = _q.Dequeue();
            drop?.Invoke(b);
        }
        // The next Add seeds the offset again from its own skew.
        _offset = double.NaN;
    }
}
