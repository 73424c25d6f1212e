using System.IO;
using System.Text.Json;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Logbook;

/// <summary>One QSO as an ADIF record – canonical, field-based (ADIF 3.1.4 names).</summary>
public sealed record QsoRecord(
    DateTime StartUtc,      // TIME_ON (FT8/FT4: slot start; otherwise QSO start)
    DateTime EndUtc,        // TIME_OFF (FT8/FT4: slot end; otherwise QSO end)
    double? FreqHz,         // FREQ
    IReadOnlyDictionary<QsoField, QsoValue> Fields)
{
    /// <summary>Missing field → empty value "" (the logger shows it as a blank).</summary>
    public QsoValue this[QsoField f] => Fields.TryGetValue(f, out var v) ? v : new QsoValue("", QsoSource.Empty);

    /// <summary>DXCC entity number (structural, not via ADIF field).</summary>
    public int? DxccNumber { get; init; }
    /// <summary>Country name (structural).</summary>
    public string Country { get; init; } = "";
    /// <summary>Where DxccNumber/Country comes from.</summary>
    public QsoSource DxccSource { get; init; } = QsoSource.Empty;
    /// <summary>CQ zone of the caller's DXCC entity.</summary>
    public int? CqZone { get; init; }
}

/// <summary>Maps a band plan frequency to the ADIF band abbreviation (e.g. 80m, 2m – lower case).</summary>
public static class AdifBand
{
    /// <summary>Band name without spaces, lower case; null when the frequency lies in no band.</summary>
    public static string? Of(double hz)
        => Sdr.BandPlan.Bands.FirstOrDefault(x => hz >= x.StartHz && hz <= x.EndHz)?.Name.Replace(" ", "").ToLowerInvariant();
}

/// <summary>
/// Runs callsign lookups through a lookup chain, with retries after net errors, and maps the
/// outcome to a logger message and the draft entry.
/// </summary>
public static class QsoLookup
{
    /// <summary>
    /// Why there is no usable lookup chain, or null when one is configured.
    /// </summary>
    public static string? OffReason(string? service, bool qrzReady, bool hamQthReady)
        => string.IsNullOrEmpty(service) || service == "Off"
            ? "Callsign lookup is off (Setup → Callsign lookup …) – name, QTH, and grid stay empty"
            : !qrzReady && !hamQthReady
                ? "no credentials for QRZ.com or HamQTH (Setup → Callsign lookup …) – name, QTH, and grid stay empty"
                : null;

    /// <summary>One line for a lookup outcome. <paramref name="offReason"/> is the complete status when there is no chain at all.</summary>
    public static async Task<string> FillAsync(QsoDraft draft, int generation, string call,
        LookupChain? chain, string? offReason, CancellationToken ct = default)
        => (await FillExAsync(draft, generation, call, chain, offReason, ct)).Message;

    /// <summary>
    /// One lookup attempt: chain lookup + mapping (logger line, form fill, note).
    /// Carries whether there was a net error – the basis for retrying on a timer instead of ending the attempt.
    /// </summary>
    public readonly record struct Reply(string Message, bool NetError);

    /// <summary>One lookup attempt with the chain, mapped to a <see cref="Reply"/>.</summary>
    public static async Task<Reply> FillExAsync(QsoDraft draft, int generation, string call,
        LookupChain? chain, string? offReason, CancellationToken ct = default)
    {
        // Without a chain the draft is left untouched, and the off reason becomes the whole
        // status.
        if (chain is null)
            return new Reply($"QSO form {call}: {offReason ?? "no callsign lookup set up"}", false);
        LookupChain.ChainOutcome chained;
        try { chained = await chain.FindAsync(call, ct); }
        catch (Exception e)
        {
            // An exception is marked on the draft and reported with NetError false, so the retry
            // loop does not repeat it.
            draft.MarkLookupFailed(generation, call);
            return new Reply($"QSO form {call}: lookup failed ({e.Message})", false);
        }
        var (outcome, notes, anyNetError, netFailed) = (chained.Outcome, chained.Notes, chained.AnyNetError, chained.NetFailed);
        var f = draft.ApplyLookup(generation, call, outcome.Result, outcome.Substitute);
        // A negative field count means the draft rejected this reply as stale. It is reported
        // before any not-found handling so that nothing else is said about the old callsign.
        if (f < 0) return new Reply($"QSO form: reply for {call} discarded (meanwhile another QSO/callsign)", false);
        // No service reached → keep the attempt alive: name the services that were unreachable, not just the
        // last one.
        if (!outcome.Result.Found && anyNetError)
        {
            var na = $"no connection to {string.Join("/", netFailed)}";
            // Notes that start with "Service:" for an unreachable service would repeat the "no
            // connection" part, so only the remaining notes are appended.
            var others = notes.Where(n => !netFailed.Any(x => n.StartsWith(x + ":", StringComparison.Ordinal))).ToList();
            return new Reply($"QSO form {call}: {na}" + (others.Count > 0 ? "; " + string.Join("; ", others) : ""), true);
        }
        if (!outcome.Result.Found)
        {
            // A specific not-found text for the callsign takes precedence over the generic message
            // below.
            var ham = LogbookCalls.NotFoundText(call);
            if (ham is not null) return new Reply($"QSO form {call}: {ham} – name, QTH, and grid stay empty", false);
        }
        if (!outcome.Result.Found)
            return new Reply($"QSO form {call}: no service knows the callsign ({outcome.Result.Error}) – name, QTH, and grid stay empty", false);
        var notePart = notes.Count > 0 ? string.Join("; ", notes) + " → " : "";
        var via = outcome.Substitute ? " (fallback match " + outcome.BaseCall + ")" : "";
        // A positive count means fields were filled. Zero means the service found the call but
        // supplied nothing usable.
        return new Reply(notePart + (f > 0
            ? $"QSO form {call}: {f} field(s) from {outcome.Result.Source}{via}"
            : $"QSO form {call}: {outcome.Result.Source} returns no data{via}"), false);
    }

    /// <summary>Retry delays in seconds after a net error: 5 s, 15 s, 60 s.</summary>
    public static readonly int[] RetryDelaysSec = { 5, 15, 60 };

    /// <summary>
    /// Lookup with attempt count: on a net error the attempt is repeated after a delay – up to
    /// <see cref="RetryDelaysSec"/> times. Returns the number of attempts made.
    /// </summary>
    public static async Task<int> FillWithRetryAsync(QsoDraft draft, int generation, string call,
        LookupChain chain, string? offReason, Action<string> report,
        Func<TimeSpan, CancellationToken, Task>? delay = null, CancellationToken ct = default)
    {
        // A caller may pass its own delay; otherwise Task.Delay is used.
        delay ??= Task.Delay;
        for (var attempt = 0; ; attempt++)
        {
            var reply = await FillExAsync(draft, generation, call, chain, offReason, ct);
            // Stop when the reply is not a net error, or when the draft has moved on to another
            // generation or callsign, so a stale retry never overwrites the form.
            if (!reply.NetError || !draft.IsCurrent(generation, call))
            {
                report(reply.Message);
                return attempt + 1;
            }
            // Attempt counts from 0, so there are at most four attempts: waits of 5, 15 and 60 s
            // follow attempts 0, 1 and 2, and attempt 3 ends with a return value of 4.
            if (attempt >= RetryDelaysSec.Length)
            {
                report(reply.Message + " – no further attempts; Enter in the callsign box looks up again");
                return attempt + 1;
            }
            var wait = RetryDelaysSec[attempt];
            report(reply.Message + $" – retry in {wait} s ({attempt + 1}/{RetryDelaysSec.Length})");
            // On cancellation the count is returned without a further report.
            try { await delay(TimeSpan.FromSeconds(wait), ct); }
            catch (OperationCanceledException) { return attempt + 1; }
            // The draft is checked again after the wait because the callsign may have been retyped
            // during the delay.
            if (!draft.IsCurrent(generation, call)) return attempt + 1; // meanwhile typed anew
        }
    }
}

/// <summary>Small text helpers for log fields.</summary>
public static class QsoText
{
    // Directory + file part are collapsed separately: the final backslash also isolates the filename.
    static readonly System.Text.RegularExpressions.Regex LongPath = new(@"[A-Za-z]:\\(?:[^\\\s]+\\)+[^\\\s]+",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>Ziffernsuffix: "58", "58156", "D-58453", oder Ö/CH "6840".</summary>
    static readonly System.Text.RegularExpressions.Regex PostCode =
        new(@"^(?:[A-Z]{1,3}-)?\d{3,6}$|^\d{3}\s?\d{2}$", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex Paren =
        new(@"\([^)]*\)|\[[^\]]*\]", System.Text.RegularExpressions.RegexOptions.Compiled);   // bracketed text mostly belongs to the city information ("(LAX)"), not the name

    // Trailing district part ("OT …", "Ortsteil …") does not belong in the QTH.
    static readonly System.Text.RegularExpressions.Regex OtPart =
        new(@"\s*(?:,|-|/)?\s*\b(?:OT|Ortsteil|Stadtteil|Gemeindeteil|Ot\.)\b.*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>"C:\Users\…\MAP65v3.11\logger\logs\2026-05-30-1822.wsjtxlog" → "…\logs\2026-05-30-1822.wsjtxlog".</summary>
    public static string ShortenPaths(string? t) => LongPath.Replace(t ?? "", m =>
    {
        var v = m.Value;
        // Paths of 40 characters or fewer stay as they are. A longer one such as
        // "C:\a\b\logs\x.log" keeps only its last directory and file name: "…\logs\x.log".
        if (v.Length <= 40) return v;
        var seg = v.Split('\\');
        return seg.Length < 3 ? v : "…\\" + seg[^2] + "\\" + seg[^1];
    });

    /// <summary>First name from the stored full name, skipping short titles ending in a dot ("Dr.", "Ing.").</summary>
    public static string? FirstName(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        foreach (var part in s.Trim().Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = part.Trim('"', '\'', '(', ')');
            if (t.Length == 0) continue;
            // short title like "Dr." is skipped
            if (t.EndsWith('.') && t.Length <= 5) continue;
            return t;
        }
        // Null when every token is a title or only quotes and brackets.
        return null;
    }

    /// <summary>
    /// A QTH from the <em>full</em> address field, cleaned down to what the logger can name: bracketed
    /// remarks are removed, of comma/semicolon separated segments the first one with a letter that is not
    /// a post code is kept, a trailing district part ("OT …") is stripped, and leading and trailing post
    /// code words are dropped. Null when nothing usable remains.
    /// </summary>
    public static string? CleanCity(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Bracketed text belongs with the service information: "(LAX)" is not part of the QTH.
        var v = Paren.Replace(s, " ");
        List<string> toks;
        // Segments are used only when a comma or semicolon is present; otherwise the whole text
        // goes on to the district and post-code steps.
        if (v.IndexOfAny(new[] { ',', ';' }) >= 0)
        {
            var parts = v.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(p => p.Trim()).ToList();
            // First segment with a letter that is not a post code ("Springfield, 12345" → "Springfield").
            v = parts.FirstOrDefault(p => p.Any(char.IsLetter) && !PostCode.IsMatch(p))
                ?? parts.FirstOrDefault() ?? "";
        }
        v = OtPart.Replace(v, "");    // "Musterstadt OT Nord" → "Musterstadt"
        // Leading post code words ("58453 Hagen").
        var words = v.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 0 && PostCode.IsMatch(words[0].ToUpperInvariant())) words.RemoveAt(0);
        // Trailing post code words ("Hagen D-58453").
        while (words.Count > 0 && PostCode.IsMatch(words[^1].ToUpperInvariant())) words.RemoveAt(words.Count - 1);
        // Removing the district part and the post codes can leave stray separators, which are
        // trimmed here. For example, "58453 Hagen" gives "Hagen".
        var city = string.Join(" ", words).Trim(' ', '-', '/', '.');
        return city.Length == 0 ? null : city;
    }

    /// <summary>US state code from a user field ("AL"/"al" → "AL"), else null.</summary>
    public static string? State(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var v = s.Trim().ToUpperInvariant();
        // Any two ASCII letters are accepted; the code is not checked against a list of states.
        return v.Length == 2 && v.All(c => c >= 'A' && c <= 'Z') ? v : null;
    }

    /// <summary>Country prefix via cty.dat, else null.</summary>
    public static string? DxccPrefix(string? call)
        => string.IsNullOrWhiteSpace(call) ? null : Spots.Cty.Lookup(call.Trim())?.Prefix;

    /// <summary>Country name via cty.dat, else null.</summary>
    public static string? DxccCountry(string? call)
        => string.IsNullOrWhiteSpace(call) ? null : Spots.Cty.Lookup(call.Trim())?.Name;

    /// <summary>True for German calls (base call starting with DA–DR).</summary>
    public static bool GermanLicense(string? call)
    {
        if (string.IsNullOrWhiteSpace(call)) return false;
        var b = ScpDatabase.BaseCall(call.Trim().ToUpperInvariant());
        // The base call's second letter must be A–R: "DL1ABC" gives true, while "DS1ABC" and
        // two-character calls give false.
        return b.Length >= 3 && b[0] == 'D' && b[1] >= 'A' && b[1] <= 'R';
    }

    /// <summary>True when the call's cty prefix is one of <see cref="StatePrefixes"/>.</summary>
    public static bool UsStation(string? call)
    {
        var p = DxccPrefix(call);
        // The prefix must equal a listed entry exactly; any cty prefix not in StatePrefixes gives
        // false.
        return p is not null && Array.IndexOf(StatePrefixes, p) >= 0;
    }

    /// <summary>Extra field kind for a call: DL → Dok, US → State, else None.</summary>
    public static QsoExtraKind ExtraKind(string? call)
        => GermanLicense(call) ? QsoExtraKind.Dok
         : UsStation(call) ? QsoExtraKind.State : QsoExtraKind.None;

    /// <summary>Capitalize the first letter of each word without changing the rest ("long beach" → "Long Beach", "Bad Berka" stays).</summary>
    public static string TitleWords(string? s)
    {
        // Null becomes "", and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        var chars = s.ToCharArray();
        bool wordStart = true;
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (wordStart && char.IsLower(c)) chars[i] = char.ToUpperInvariant(c);
            // A word starts after whitespace or a hyphen, so "baden-baden" becomes "Baden-Baden".
            // Only lowercase letters are raised, which is why "McDonald" stays as it is.
            wordStart = char.IsWhiteSpace(c) || c == '-';
        }
        return new string(chars);
    }

    /// <summary>cty prefixes counted as US stations.</summary>
    public static readonly string[] StatePrefixes = { "K", "KL", "KH6" };
}
