namespace DaldeLia.Core.Display;

/// <summary>Телеметрия слоя текста за интервал:
/// время записи Render (n/avg/max с разбивкой), воркер, синхронный путь, задержка,
/// отброшенные и обращения к кэшу. Потокобезопасно. TakeFormatted снимает и обнуляет.</summary>
public sealed class TextLayerStats
{
    private readonly object _lock = new();
    private long _pN, _wN, _sN, _lN, _dN, _rcHit, _rcMiss;
    private double _pSum, _pMax, _prepSum, _loopSum, _rttySum, _wSum, _wMax, _sSum, _sMax, _lSum, _lMax;

    /// <summary>Запись Render: ms суммарно + разбивка prep/loop/rtty.</summary>
    public void AddRecord(double ms, double prepMs, double loopMs, double rttyMs)
    { lock (_lock) { _pN++; _pSum += ms; if (ms > _pMax) _pMax = ms; _prepSum += prepMs; _loopSum += loopMs; _rttySum += rttyMs; } }

    /// <summary>Длительность в воркере.</summary>
    public void AddWorker(double ms) { lock (_lock) { _wN++; _wSum += ms; if (ms > _wMax) _wMax = ms; } }

    /// <summary>Длительность в потоке Render.</summary>
    public void AddSync(double ms) { lock (_lock) { _sN++; _sSum += ms; if (ms > _sMax) _sMax = ms; } }

    /// <summary>Задержка показа.</summary>
    public void AddLatency(double ms) { lock (_lock) { _lN++; _lSum += ms; if (ms > _lMax) _lMax = ms; } }

    /// <summary>Отброшенная запись.</summary>
    public void AddDiscarded() { lock (_lock) _dN++; }

    /// <summary>Число обращений к кэшу сегментации Render за итерацию.</summary>
    public void AddCache(int hits, int misses) { lock (_lock) { _rcHit += hits; _rcMiss += misses; } }

    /// <summary>Снять строку для лога и обнулить. txp=Render (n/avg/max),
    /// prep/loop/rtty — подфазы, txl — задержка (avg/max), txd — отброшенные, rc — попадания/промахи кэша.</summary>
    public string TakeFormatted()
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Formatting and resetting happen under one lock, so no Add between them is lost or
        // counted twice.
        lock (_lock)
        {
            var s = string.Format(ci, " txp={0}/{1:F1}/{2:F1} prep={3:F1} loop={4:F1} rtty={5:F1} txw={6}/{7:F1}/{8:F1} txs={9}/{10:F1}/{11:F1} txl={12:F0}/{13:F0} txd={14} rc={15}/{16}",
                _pN, Avg(_pSum, _pN), _pMax, Avg(_prepSum, _pN), Avg(_loopSum, _pN), Avg(_rttySum, _pN),
                _wN, Avg(_wSum, _wN), _wMax, _sN, Avg(_sSum, _sN), _sMax, Avg(_lSum, _lN), _lMax, _dN, _rcHit, _rcMiss);
            _pN = _wN = _sN = _lN = _dN = _rcHit = _rcMiss = 0;
            _pSum = _pMax = _prepSum = _loopSum = _rttySum = _wSum = _wMax = _sSum = _sMax = _lSum = _lMax = 0;
            return s;
        }
    }

    /// <summary>
    /// An interval with no samples reports 0 instead of dividing by zero.
    /// </summary>
    private static double Avg(double s, long n) => n > 0 ? s / n : 0;
}
