namespace DaldeLia.Core.Display;

/// <summary>DARC-Weihnachtswettbewerb: Zeitfenster und Austauschfolge Rapport + DOK/Seriennummer.</summary>
public static class XmasRule
{
    /// <summary>Hinweistext für ausgeblendete Teilnehmer.</summary>
    public const string Hint = "DARC X-MAS CONTEST – participant hidden";

    /// <summary>Zeitfenster 26.12. 08:30–10:59 UTC.</summary>
    public static bool InWindow(DateTime u) => u.Month == 12 && u.Day == 26
        && (u.Hour == 8 && u.Minute >= 30 || u.Hour is 9 or 10);

    /// <summary>Fester Zeitpunkt; hat Vorrang vor Fake-Uhr und Echtzeit.</summary>
    public static DateTime? Override { get; set; }

    /// <summary>Fake-Uhr: läuft ab dem gesetzten Zeitpunkt in Echtzeit weiter. SetFakeClock(null) ⇒ System-UTC ab jetzt.</summary>
    public static void SetFakeClock(DateTime? utc) { Fake = utc; Start = DateTime.UtcNow; }
    private static DateTime? Fake;
    private static DateTime Start = DateTime.UtcNow;
    /// <summary>
    /// Override wins, then the fake clock advancing in real time from when it was set, then system
    /// UTC.
    /// </summary>
    public static DateTime UtcNow => Override ?? (Fake is { } f ? f + (DateTime.UtcNow - Start) : DateTime.UtcNow);
    public static bool Active => InWindow(UtcNow);

    /// <summary>Parst ein Datum invariant als UTC.</summary>
    public static DateTime? Parse(string s) => DateTime.TryParse(s,
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    private static bool Rst(string w) => w is "59" or "599" or "5NN" or "ENN" or "5N";

    /// <summary>
    /// Either "NM", or one uppercase letter followed by two digits.
    /// </summary>
    private static bool Dok(string w) => w == "NM"
        || w.Length == 3 && char.IsAsciiLetterUpper(w[0]) && char.IsAsciiDigit(w[1]) && char.IsAsciiDigit(w[2]);

    /// <summary>Seriennummer aus 1–4 Zeichen: Ziffern oder Kurzziffern A/N/O/T.</summary>
    private static bool Serial(string w)
    {
        if (w.Length is < 1 or > 4) return false;
        foreach (var c in w)
            if (!char.IsAsciiDigit(c) && c is not ('A' or 'N' or 'O' or 'T')) return false;
        // A single character must be a digit; two or more characters may all be letters.
        return char.IsAsciiDigit(w[^1]) || w.Length >= 2;
    }

    /// <summary>Austausch nach einem Rapport, oder Rapport und DOK/Seriennummer in einem Wort.</summary>
    public static bool IsExchange(string prev, string w)
    {
        // A serial standing alone needs at least one digit.
        if (Rst(prev) && (Dok(w) || Serial(w) && w.Any(char.IsAsciiDigit))) return true;
        // Only these three reports are accepted joined to the rest of the exchange.
        foreach (var p in new[] { "599", "5NN", "ENN" })
        {
            // The report must be followed by at least one character.
            if (w.Length <= p.Length || !w.StartsWith(p, StringComparison.Ordinal)) continue;
            var rest = w[p.Length..];
            // The rest must be a DOK or up to four digits.
            if (Dok(rest) || rest.All(char.IsAsciiDigit) && rest.Length <= 4) return true;
        }
        return false;
    }
}
