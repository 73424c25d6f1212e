namespace DaldeLia.Core.Display;

/// <summary>
/// Метка UP: разбор "UP"/"UP N" со слова ленты (N 1–20, без N — 1),
/// отстройка N кГц и правило показа WPM.
/// </summary>
public static class UpMarker
{
    /// <summary>UP [N] → отстройка в Гц: N кГц, N по умолчанию 1; не UP — 0.</summary>
    public static int OffsetHz(string? up)
    {
        // The comparison is ordinal and case-sensitive, so "up" gives 0.
        if (string.IsNullOrEmpty(up) || !up.StartsWith("UP", StringComparison.Ordinal)) return 0;
        var rest = up[2..].Trim();
        if (rest.Length == 0) return 1000;
        // Example: "UP 5" gives 5000. "UP 30" or "UPX" gives 1000, because any UP without a valid
        // 1–20 counts as 1 kHz.
        return int.TryParse(rest, out var n) && n is >= 1 and <= 20 ? n * 1000 : 1000;
    }

    /// <summary>Число после UP: 1–20 без ведущего нуля.</summary>
    public static bool IsUpNumber(string w) => w.Length is 1 or 2
        && int.TryParse(w, out var n) && n is >= 1 and <= 20 && w[0] != '0';

    /// <summary>Слово ленты → метка UP: "UP" или "UP N"; иначе null.</summary>
    public static string? Parse(string w)
        => w switch
        {
            "UP" => "UP",
            _ when w.Length > 2 && w.StartsWith("UP", StringComparison.Ordinal)
                && IsUpNumber(w[2..]) => "UP " + w[2..],
            _ => null,
        };

    /// <summary>Показ WPM: подтверждённый позывной, либо ≤35 WPM при SNR ≥8 дБ.</summary>
    public static bool ShowWpm(double wpm, double snrDb, bool confirmedCall)
        => confirmedCall || (wpm <= 35 && snrDb >= 8);
}
