/*
 * Maps upload services and states to display names, status words and stable keys. Key is the enum
 * name uppercased, and FromKey reverses it case-insensitively over All, returning null for an
 * unknown key. UploadInfo pairs a state with an optional UTC time and a message.
 */
namespace DaldeLia.Core.Logbook;

/// <summary>Klartext-Name und Status-Text der Upload-Dienste für die Anzeige.</summary>
public static class QslNames
{
    public static readonly QslService[] All =
        { QslService.Lotw, QslService.ClubLog, QslService.Eqsl, QslService.Qrz, QslService.HamQth };

    /// <summary>
    /// Any value not matched above, including one outside the listed services, displays as
    /// "HamQTH".
    /// </summary>
    public static string Name(QslService s) => s switch
    {
        QslService.Lotw => "LoTW", QslService.ClubLog => "Club Log", QslService.Eqsl => "eQSL",
        QslService.Qrz => "QRZ", _ => "HamQTH",
    };

    public static string Key(QslService s) => s.ToString().ToUpperInvariant();

    public static QslService? FromKey(string k) =>
        All.Cast<QslService?>().FirstOrDefault(s => string.Equals(Key(s!.Value), k, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Never and any other unmatched state display as "open".
    /// </summary>
    public static string StateText(UploadState s) => s switch
    {
        UploadState.Requested => "running", UploadState.Ok => "sent",
        UploadState.Error => "error", UploadState.Confirmed => "confirmed", _ => "open",
    };
}

public sealed record UploadInfo(UploadState State, DateTime? Utc, string Message)
{
    public static readonly UploadInfo None = new(UploadState.Never, null, "");
}
