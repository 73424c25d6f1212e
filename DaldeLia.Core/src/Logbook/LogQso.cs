/*
 * Holds one logbook contact as a case-insensitive map of ADIF field strings plus an upload state
 * per service, and derives typed values (call, UTC start and end, frequency, band, mode, DXCC)
 * from those strings on every access. FromFields normalises an incoming map by uppercasing keys,
 * trimming values and dropping blank ones. FromRecord passes a QsoRecord through the ADIF writer
 * and reader, so it ends up with the fields of its ADIF form. ToAdif writes the fields back as one
 * ADIF record. LogFilter is a plain set of optional view criteria.
 */
using System.Globalization;

namespace DaldeLia.Core.Logbook;

/// <summary>
/// Ein Log-Eintrag: die ADIF-Felder als Schlüssel-Wert-Paare (ADIF-Feldnamen in
/// Großbuchstaben) plus die Upload-Zustände je Dienst.
/// </summary>
public sealed class LogQso
{
    public long Id { get; init; }
    /// <summary>
    /// Keys compare case-insensitively, so "call" and "CALL" address the same entry, and F returns
    /// "" for a missing name instead of throwing.
    /// </summary>
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<QslService, UploadInfo> Uploads { get; } = new();

    /// <summary>Ein Feld (oder ""), unabhängig von der Schreibweise des Namens.</summary>
    public string F(string name) => Fields.TryGetValue(name, out var v) ? v : "";

    public string Call => F("CALL").ToUpperInvariant();
    public DateTime? StartUtc => AdifTime(F("QSO_DATE"), F("TIME_ON"));
    /// <summary>
    /// The end date falls back to QSO_DATE when QSO_DATE_OFF is empty, so a contact without an off
    /// date is assumed to end on its start day.
    /// </summary>
    public DateTime? EndUtc => AdifTime(F("QSO_DATE_OFF").Length > 0 ? F("QSO_DATE_OFF") : F("QSO_DATE"), F("TIME_OFF"));
    /// <summary>
    /// Zero, negative or unparsable FREQ gives null; the invariant culture makes "14.074" read as
    /// 14.074 in every locale.
    /// </summary>
    public double? FreqMhz { get { return double.TryParse(F("FREQ"), NumberStyles.Float, CultureInfo.InvariantCulture, out var m) && m > 0 ? m : null; } }
    /// <summary>
    /// A BAND field wins, lowercased; otherwise FREQ in MHz is scaled to Hz (14.074 becomes
    /// 14074000) for AdifBand.Of, and the result is "" when neither yields a band.
    /// </summary>
    public string Band => F("BAND").Length > 0 ? F("BAND").ToLowerInvariant()
        : FreqMhz is { } m && AdifBand.Of(m * 1_000_000) is { } b ? b : "";
    public string Mode => F("MODE").ToUpperInvariant();
    /// <summary>
    /// NumberStyles.None accepts digits only, so signs, spaces or decimal points give null.
    /// </summary>
    public int? Dxcc => int.TryParse(F("DXCC"), NumberStyles.None, CultureInfo.InvariantCulture, out var d)
        ? d : null;
    /// <summary>
    /// A service with no entry reports UploadInfo.None rather than null.
    /// </summary>
    public UploadInfo Upload(QslService s) => Uploads.TryGetValue(s, out var u) ? u : UploadInfo.None;

    /// <summary>ADIF-Zeit (yyyyMMdd + HHmm/HHmmss, UTC) → DateTime; null wenn ungültig.</summary>
    public static DateTime? AdifTime(string date, string time)
    {
        // A four-digit HHmm time gets "00" seconds appended and an empty time means midnight; any
        // other length goes through unchanged and makes the exact parse fail, returning null.
        string t = time.Length == 4 ? time + "00" : time;
        if (t.Length == 0) t = "000000";
        return DateTime.TryParseExact(date + t, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)
            ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
            : null;
    }

    public static LogQso FromFields(IDictionary<string, string> f, long id = 0)
    {
        var q = new LogQso { Id = id };
        // Blank values are skipped; keys differing only in case collapse into one entry, the later
        // value winning.
        foreach (var (k, v) in f)
            if (!string.IsNullOrWhiteSpace(v)) q.Fields[k.ToUpperInvariant()] = v.Trim();
        return q;
    }

    /// <summary>Alle Felder eines QSO-Records (über seine ADIF-Darstellung).</summary>
    public static LogQso FromRecord(QsoRecord r)
        => FromFields(AdifReader.Parse(AdifLog.Record(r))[0]);

    public string ToAdif(IDictionary<string, string>? extra = null)
    {
        // Working on a copy lets extra override values for this output without changing Fields.
        var fields = new Dictionary<string, string>(Fields, StringComparer.OrdinalIgnoreCase);
        if (extra is not null) foreach (var (k, v) in extra) fields[k] = v;
        var sb = new System.Text.StringBuilder();
        // Known fields come first in the fixed Order, and only those present are written; all
        // remaining keys follow sorted ordinally so the output is deterministic.
        foreach (var k in Order)
            if (fields.TryGetValue(k, out var v)) sb.Append(AdifLog.Field(k, v));
        foreach (var k in fields.Keys.Where(k => !Order.Contains(k, StringComparer.OrdinalIgnoreCase))
                                      .OrderBy(k => k, StringComparer.Ordinal))
            sb.Append(AdifLog.Field(k, fields[k]));
        sb.Append("<EOR>\r\n");
        return sb.ToString();
    }

    // Feldreihenfolge für Anzeige/Ausgabe
    static readonly string[] Order =
    {
        "CALL", "QSO_DATE", "TIME_ON", "QSO_DATE_OFF", "TIME_OFF", "FREQ", "BAND",
        "MODE", "SUBMODE", "RST_SENT", "RST_RCVD", "NAME", "QTH", "GRIDSQUARE", "DARC_DOK",
        "STATE", "DXCC", "COUNTRY", "COMMENT",
    };
}

/// <summary>Filter der Log-Ansicht (alle Felder optional).</summary>
public sealed class LogFilter
{
    public string Call { get; set; } = "";
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public string Band { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Text { get; set; } = "";
}
