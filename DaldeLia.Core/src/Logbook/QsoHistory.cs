/*
 * Collects the logged QSOs with a given station from field dictionaries and turns them into
 * display entries, newest first. Calls are compared through Key, so two calls match whenever
 * ScpDatabase.BaseCall yields the same result for both. The band comes from BAND or, failing that,
 * from FREQ, and the start time from QSO_DATE plus TIME_ON, read as UTC.
 */
namespace DaldeLia.Core.Logbook;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DaldeLia.Core.Spots;

/// <summary>A logged QSO to display in the spot info.</summary>
public sealed record QsoHistoryEntry(string Call, string Band, DateTime? StartUtc, string DateText, string TimeText);

/// <summary>Finds the logbook records for a call (ADIF or database rows) for the info window.</summary>
public static class QsoHistory
{
    public static string Key(string call)
    {
        // A null or blank call becomes the empty string, which is never passed to BaseCall.
        var k = (call ?? "").Trim().ToUpperInvariant();
        return k.Length == 0 ? k : ScpDatabase.BaseCall(k);
    }

    public static List<QsoHistoryEntry> For(IEnumerable<Dictionary<string, string>> records, string call)
    {
        string key = Key(call);
        var result = new List<QsoHistoryEntry>();
        // An empty key returns nothing rather than matching records whose own key is empty.
        if (key.Length == 0) return result;
        foreach (var rec in records)
        {
            // Whether "CALL" also matches other letter cases depends on the comparer of each
            // record's dictionary.
            if (!rec.TryGetValue("CALL", out var c) || Key(c) != key) continue;
            string qsoDate = rec.GetValueOrDefault("QSO_DATE") ?? "";
            string timeOn = rec.GetValueOrDefault("TIME_ON") ?? "";
            string band = rec.GetValueOrDefault("BAND") ?? "";
            // FREQ is in MHz and AdifBand.Of takes Hz: 14.074 becomes 14074000; a null band result
            // becomes "".
            if (band.Length == 0 && double.TryParse(rec.GetValueOrDefault("FREQ"), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz))
                band = AdifBand.Of(mhz * 1e6) ?? "";
            DateTime? startUtc = null;
            // A four-digit TIME_ON gets "00" seconds, so 1234 becomes 123400; if date plus time
            // fails to parse, the date alone gives midnight UTC.
            string t = timeOn.Length == 4 ? timeOn + "00" : timeOn;
            if (DateTime.TryParseExact(qsoDate + t, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
                startUtc = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            else if (DateTime.TryParseExact(qsoDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
                startUtc = DateTime.SpecifyKind(d, DateTimeKind.Utc);
            string dateText = startUtc.HasValue ? startUtc.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : qsoDate;
            // With no parsed start, the raw QSO_DATE and TIME_ON text is shown as it is.
            string timeText = startUtc.HasValue && t.Length >= 4 ? startUtc.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : timeOn;
            result.Add(new QsoHistoryEntry(c.Trim().ToUpperInvariant(), band.ToLowerInvariant(), startUtc, dateText, timeText));
        }
        // Undated entries sort as DateTime.MinValue and therefore come last.
        return result.OrderByDescending(e => e.StartUtc ?? DateTime.MinValue).ToList();
    }
}
