using DaldeLia.Core.Decoding;

namespace DaldeLia.Core.Display;

/// <summary>
/// Память переданных рапортов по позиции на ленте.
/// Рапорт, следующий за словом "RST", запоминается для позиции rowKey с временем;
/// пока он в окне HoldSec, его можно рисовать в скобках ("CALL(599)").
/// Forget очищает позицию.</summary>
public sealed class GivenReports
{
    /// <summary>Позиция → последнее слово.</summary>
    private readonly Dictionary<int, string> _prev = new();
    /// <summary>Позиция → (нормализованный рапорт, время).</summary>
    private readonly Dictionary<int, (string Rep, double T)> _rep = new();
    /// <summary>Сколько секунд держать рапорт (3 мин).</summary>
    public double HoldSec { get; set; } = 180;
    /// <summary>
    /// Version changes whenever a stored report is added, replaced or removed, so readers can tell
    /// when to redraw.
    /// </summary>
    public int Version { get; private set; }

    public void OnWord(int rowKey, string word, double sec)
    {
        var w = (word ?? "").Trim().ToUpperInvariant();
        if (w.Length == 0) return;
        // A report is stored only when the word just before it at the same rowKey is exactly
        // "RST", compared after trim and upper-casing.
        if (_prev.TryGetValue(rowKey, out var prev) && prev == "RST" && TextRules.IsReport(w))
        { _rep[rowKey] = (TextRules.NormalizeReport(w), sec); Version++; }
        // Every non-empty word becomes the new previous word, including the report itself.
        _prev[rowKey] = w;
    }

    /// <summary>Рапорт для позиции, если ещё в окне hold.</summary>
    public string? For(int rowKey, double now)
        => _rep.TryGetValue(rowKey, out var r) && now - r.T <= HoldSec && now >= r.T
            ? r.Rep : null;

    public void Forget(int rowKey)
    {
        _prev.Remove(rowKey);
        // Version changes only if a report was actually removed.
        if (_rep.Remove(rowKey)) Version++;
    }
}
