namespace DaldeLia.Core.Host;

/// <summary>
/// Setting values as stored versus as shown. Values of old versions (German words) show in the
/// current wording through <see cref="LegacyMigration.Values"/>; a shown value goes back to its
/// stored form, which for the few values still stored in the old word (the carrier display) is
/// that word.
/// </summary>
public static class StoredUi
{
    /// <summary>Stored values that are still current in the old wording.</summary>
    static readonly string[] KeptStored = { "Traeger" };

    public static string Show(string stored) => LegacyMigration.MapValue(stored);

    public static string[] ShowAll(string[] stored) => stored.Select(Show).ToArray();

    public static string Store(string ui)
        => KeptStored.FirstOrDefault(k => Show(k) == ui) ?? LegacyMigration.MapValue(ui);

    /// <summary>The decoder or palette setting names the classic variant, in either wording.</summary>
    public static bool IsClassic(string stored)
        => string.Equals(Show(stored), "Classic", StringComparison.OrdinalIgnoreCase);
}
