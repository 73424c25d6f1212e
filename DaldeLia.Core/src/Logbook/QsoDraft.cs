using System.Globalization;
using System.Text.RegularExpressions;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Logbook;

/// <summary>One stage value with its provenance.</summary>
public readonly record struct QsoValue(string Text, QsoSource Source)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);
}

/// <summary>Editable state of the QSO currently being logged (in-memory only, never persisted).</summary>
public sealed class QsoDraft
{
    public int Generation { get; private set; }
    public bool Active { get; private set; }
    public DateTime? StartUtc { get; private set; }
    public DateTime? EndUtc { get; private set; }        // No user stamp → filled at save.
    public double? FreqHz { get; private set; }
    public double? PendingHz { get; private set; }       // Self-set frequency not yet acknowledged by rigctld
    public DateTime PendingUntilUtc { get; private set; }
    public const double PendingToleranceHz = 60;
    public static readonly TimeSpan PendingWait = TimeSpan.FromSeconds(10);
    public int? DxccNumber { get; private set; }
    public string? Country { get; private set; }        // name from a lookup; takes text precedence over number
    public QsoSource DxccSource { get; private set; }
    public int? CqZone { get; private set; }             // CQ Zone (WAZ) from a lookup, 1..40
    public QsoExtraKind ExtraKind => QsoText.ExtraKind(Call);

    /// <summary>Suggested RST on a new call (<see cref="Modes"/>): 59 for SSB, else 599 — the user overwrites it by hand.</summary>
    public const string RstSuggestion = "599";
    public static string RstFor(string mode) => NormMode(mode) == "SSB" ? "59" : RstSuggestion;

    private readonly Dictionary<QsoField, QsoValue> _f = [];

    /// <summary>
    /// A missing entry reads as empty with source Empty, so removing a field equals never setting
    /// it.
    /// </summary>
    public QsoValue this[QsoField f] => _f.TryGetValue(f, out var v) ? v : new QsoValue("", QsoSource.Empty);
    public string Call => this[QsoField.Call].Text;

    // ---- Draft protection ------------------------------------------------

    /// <summary>A new call would overwrite ongoing work (not an empty draft, not the same call).</summary>
    public bool NeedsConfirmReplace(string newCall) => Active && HasContent && !SameCall(newCall);

    /// <summary>Double-click on the same call — do not restart the draft (it would reset fields filled in meanwhile, e.g. by TRX following).</summary>
    public bool SameCall(string newCall) =>
        Active && Call.Length > 0 && string.Equals(Call, Norm(newCall), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Suggestions, lookups and rig values do not count. Only a call or a non-empty hand entry
    /// does.
    /// </summary>
    public bool HasContent =>
        Call.Length > 0 || _f.Values.Any(v => v.Source == QsoSource.Hand && !v.IsEmpty);

    private static string Norm(string? s) => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>Result of the last lookup for the current callsign (for the UI); null — no attempt.</summary>
    public bool? LastLookupOk { get; private set; }

    /// <summary>The lookup failed for the current callsign (the draft is invariant — this is just a marker).</summary>
    public void MarkLookupFailed(int generation, string askedCall)
    {
        if (IsCurrent(generation, askedCall)) LastLookupOk = false;
    }

    // ---- Lifecycle -------------------------------------------------------

    /// <summary>Field source for a lookup source name: HamQTH or QRZ.</summary>
    public static QsoSource SourceOf(string lookupSource) =>
        lookupSource.StartsWith("HamQTH", StringComparison.OrdinalIgnoreCase) ? QsoSource.HamQth : QsoSource.Qrz;

    /// <summary>"Still the same" QSO — the runner discards the result of a lookup whose generation stopped matching.</summary>
    public bool IsCurrent(int generation, string askedCall) =>
        generation == Generation && Active && string.Equals(Call, Norm(askedCall), StringComparison.OrdinalIgnoreCase);

    /// <summary>Normalized mode from the list (<see cref="Modes"/>: CW, RTTY, SSB, DATA); SSB/USB/LSB count as SSB.</summary>
    public static string? NormMode(string? m)
    {
        var x = Norm(m);
        // Any other mode outside Modes yields null.
        if (x is "USB" or "LSB") return "SSB";
        return Modes.Contains(x) ? x : null;
    }

    /// <summary>Double-click — a new QSO; old values cleared. Call is optional (channel appeared), TRX frequency present or not.</summary>
    public int Begin(string call, QsoSource callSource, DateTime clickUtc, double? freqHz, QsoSource freqSource, string mode = "CW")
    {
        _f.Clear();
        // Bumping the generation makes every lookup still in flight for the previous draft return
        // -1 or be ignored.
        Generation++;
        LastLookupOk = null;
        Active = true;
        EndUtc = null;
        StartUtc = null;
        PendingHz = null;
        DxccNumber = null;
        Country = null;
        DxccSource = QsoSource.Empty;
        CqZone = null;
        var c = Norm(call);
        if (c.Length > 0)
        {
            // StartUtc is stamped only when a call is present. A draft without a call has no start
            // until ConfirmCall.
            StartUtc = DateTime.SpecifyKind(clickUtc, DateTimeKind.Utc);
            _f[QsoField.Call] = new(c, callSource);
            _f[QsoField.StartUtc] = new(FormatUtc(StartUtc.Value), QsoSource.Click);
            SetDxccPrefix();
        }
        // Mode must be set before RstSent, because RstFor reads it. An unknown mode falls back to
        // CW.
        _f[QsoField.Mode] = new(NormMode(mode) ?? "CW", QsoSource.Suggestion);
        _f[QsoField.RstSent] = new(RstFor(this[QsoField.Mode].Text), QsoSource.Suggestion);
        // SetFreq runs after _f.Clear, so no hand band survives and the band is derived from the
        // new frequency.
        SetFreq(freqHz, freqSource);
        return Generation;
    }

    /// <summary>TRX follow while NO QSO is in progress — only resets the frequency/mode-suggestion (double-click/Enter later takes it over).</summary>
    public int BeginEmpty(double? freqHz, QsoSource freqSource) => Begin("", QsoSource.Empty, default, freqHz, freqSource);

    /// <summary>Confirms a typed call. A changed call starts a new generation and drops looked-up values of the previous call.</summary>
    public bool ConfirmCall(string call, DateTime nowUtc, bool retry = false)
    {
        if (!Active) return false;
        var c = Norm(call);
        if (c == Call)
        {
            // Same call: a failed lookup may be retried once more.
            if (retry && c.Length > 0 && LastLookupOk == false) { Generation++; LastLookupOk = null; return true; }
            return false;
        }
        Generation++;
        LastLookupOk = null;
        _f[QsoField.Call] = new(c, c.Length > 0 ? QsoSource.Input : QsoSource.Empty);
        // Only values from QRZ/HamQTH belong to the old call. Hand-typed fields stay.
        foreach (QsoField f in new[] { QsoField.Name, QsoField.Qth, QsoField.Locator, QsoField.State, QsoField.Dok })
            if (this[f].Source is QsoSource.Qrz or QsoSource.HamQth)
                _f.Remove(f);
        DxccNumber = null;
        Country = null;
        CqZone = null;
        SetDxccPrefix();
        // The start is stamped only on the first non-empty call. Correcting the call keeps the
        // original start.
        if (c.Length > 0 && StartUtc is null)
        {
            StartUtc = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
            _f[QsoField.StartUtc] = new(FormatUtc(StartUtc.Value), QsoSource.Input);
        }
        return c.Length > 0;
    }

    /// <summary>DXCC suggestion from the call prefix — the lowest-priority source for the country (see <see cref="DxccText"/>).</summary>
    private void SetDxccPrefix()
    {
        // This runs on every call change and resets number, name and source, including a DXCC
        // entered by hand.
        _f[QsoField.Dxcc] = QsoText.DxccPrefix(Call) is { } p ? new(p, QsoSource.Cty) : new("", QsoSource.Empty);
        // Full Cty.dat lookup — the last fallback for the country (exceptions, longest prefix, wildcards).
        if (Call.Length > 0 && Cty.Dxcc(Call) is { } e)
        {
            DxccNumber = e.Number;
            Country = e.Name;
            DxccSource = QsoSource.Cty;
        }
        else
        {
            DxccNumber = null; Country = null; DxccSource = QsoSource.Empty;
        }
    }

    /// <summary>COMPOSED DXCC value for the record = country NAME + number (ARRL DXCC list), e.g. "Czech Republic (503)".
    /// Without a number only the country name, otherwise empty.</summary>
    public string DxccText
    {
        get
        {
            // With a number but no name, the name comes from Cty, for example 503 → "Czech
            // Republic (503)". "?" is used if that is unknown too.
            if (DxccNumber is int n)
                return $"{Country ?? Cty.DxccName(n) ?? "?"} ({n})";
            return Country ?? "";
        }
    }

    /// <summary>Manual entry in the DXCC field: empty → "unknown"; a number "727" or "727 India" or text "India" → number+name from ARRL DXCC.</summary>
    public bool SetDxccByHand(string? text)
    {
        if (!Active) return false;
        var t = (text ?? "").Trim();
        // An empty entry is stored as a Hand source, so a later ApplyLookup does not fill the DXCC
        // back in.
        if (t.Length == 0) { DxccNumber = null; Country = null; DxccSource = QsoSource.Hand; return true; }
        // Accepts "727", "727 India" (the trailing text is ignored, and the name comes from Cty)
        // and "India (727)". "India" alone does not match and falls to the name search below.
        var m = Regex.Match(t, @"^(?:(?<nr>\d{1,3})\s*(?<rest>.*)|(?<name>.*?)\s*\((?<nr2>\d{1,3})\)\s*)$");
        if (int.TryParse(m.Success ? (m.Groups["nr"].Success ? m.Groups["nr"].Value : m.Groups["nr2"].Value) : "",
                NumberStyles.None, CultureInfo.InvariantCulture, out var num) && num > 0)
        {
            var nm = Cty.DxccName(num);
            if (nm is null) return false;
            DxccNumber = num; Country = nm; DxccSource = QsoSource.Hand;
            return true;
        }
        // Exact, case-insensitive name match only. The first entity with that name wins.
        foreach (var (nr, nm) in Cty.DxccEntities())
            if (string.Equals(nm, t, StringComparison.OrdinalIgnoreCase))
            { DxccNumber = nr; Country = nm; DxccSource = QsoSource.Hand; return true; }
        return false;
    }

    /// <summary>Self-set QRG (click/list/polite) — pending window; rigctld confirmation or timeout.
    /// <paramref name="explicitBand"/> = the user explicitly changed the band → a band chosen by hand is dropped and follows the new QRG.</summary>
    public void SetFreqPending(double targetHz, DateTime untilUtc, bool explicitBand = false)
    {
        if (!Active) return;
        if (explicitBand && this[QsoField.Band].Source == QsoSource.Hand)
            _f.Remove(QsoField.Band);              // a band chosen by hand re-derives from the frequency
        SetFreq(targetHz, QsoSource.TrxTarget);
        // If targetHz was invalid, FreqHz is null and no pending window opens.
        PendingHz = FreqHz;                        // "expected" QRG for TRX confirmation
        PendingUntilUtc = untilUtc;
    }

    /// <summary>TRX — authoritative continuous source (resolves pending). Overwrites the frequency; a band chosen by hand follows it.</summary>
    public void SetFreqFromTrx(double hz)
    {
        if (!Active) return;
        PendingHz = null;
        // A hand-chosen band is dropped so that SetFreq re-derives it from the rig frequency.
        if (this[QsoField.Band].Source == QsoSource.Hand) _f.Remove(QsoField.Band);
        SetFreq(hz, QsoSource.Rig);
    }

    /// <summary>Sync the logged QRG to a value read from the rig; returns true if the QRG field changed.</summary>
    public bool FollowTrx(double? rigHz)
    {
        // Invalid readings return early, so they never replace LastTrxHz.
        if (rigHz is not { } h || !double.IsFinite(h) || h <= 0) return false;
        // LastTrxHz is recorded before the Active/pending check. A rig move seen during a pending
        // window or with no QSO is therefore consumed and is not applied later unless the rig
        // moves again by 5 Hz or more.
        if (LastTrxHz is { } last && Math.Abs(last - h) < 5) return false;   // rigctld arrived, nothing changed on the rig
        LastTrxHz = h;
        if (!Active || PendingHz is not null) return false;                      // no QSO in progress / a self-set QRG waits for confirmation
        // Skip only if the field is already rig-sourced at this frequency. A hand or target value
        // is replaced.
        if (FreqHz is { } cur && Math.Abs(cur - h) < 5 && this[QsoField.Freq].Source == QsoSource.Rig)
            return false;
        SetFreqFromTrx(h);
        return true;
    }

    /// <summary>Last frequency read from the rig (null = not yet).</summary>
    public double? LastTrxHz { get; private set; }

    /// <summary>Pure helper for the UI loop (testable): for a self-set QRG and the read level, returns which QRG to use
    /// and the adjusted pending deadline. A read value differing from the expected one → keep the pending, next (shorter) pass;
    /// past the deadline → trust the TRX again.</summary>
    public static (double qrg, bool waiting, DateTime untilUtc) PickTrx(long rigHz, (long qrg, DateTime until)? pend, DateTime nowUtc)
    {
        // Keep the target only while the deadline holds and the reading is more than 60 Hz off.
        // The new deadline is the earlier of the old one and now + 10 s. For example, with a
        // deadline of 12:00:20 and now at 12:00:05, now + 10 s is 12:00:15, so 12:00:15 is
        // returned. Repeated passes can only shorten the wait.
        if (pend is { } p && nowUtc <= p.until && Math.Abs(rigHz - p.qrg) > PendingToleranceHz)
        { var until = nowUtc + PendingWait; return (p.qrg, true, p.until < until ? p.until : until); }
        return (rigHz, false, default);
    }

    public enum PendingState { None, Waiting, Confirmed, Expired }

    /// <summary>Evaluates the pending window after a reading/timer tick (direction 2): within tolerance → Confirmed, past the deadline → Expired, otherwise Waiting.</summary>
    public PendingState FreqTick(double? rigHz, DateTime nowUtc)
    {
        if (PendingHz is not { } pending) return PendingState.None;
        // If anything overwrote the target frequency (hand entry, TRX follow, a new Begin), the
        // pending window is meaningless and is dropped.
        if (!Active || this[QsoField.Freq].Source != QsoSource.TrxTarget)
        { PendingHz = null; return PendingState.None; }
        // Within ±60 Hz counts as confirmed. The field takes the actual rig reading (for example
        // 14072530 instead of the target 14072500) with source Rig.
        if (rigHz is { } h && Math.Abs(h - pending) <= PendingToleranceHz)
        { PendingHz = null; SetFreq(h, QsoSource.Rig); return PendingState.Confirmed; }
        // On expiry the frequency keeps the target value and its TrxTarget source. Only the
        // pending marker goes.
        if (nowUtc >= PendingUntilUtc) { PendingHz = null; return PendingState.Expired; }
        return PendingState.Waiting;
    }

    /// <summary>Right-click → UTC clock in the cell (the QSO time is not only captured by the double-click).</summary>
    public bool SetNow(QsoField field, DateTime nowUtc)
    {
        if (!Active || field is not (QsoField.StartUtc or QsoField.EndUtc)) return false;
        var t = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        // Truncate to whole seconds: 12:34:56.789 becomes 12:34:56.
        t = t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond));                 // seconds are shown (UTC hh:mm:ss)
        if (field == QsoField.StartUtc) StartUtc = t; else EndUtc = t;
        _f[field] = new(FormatUtc(t), QsoSource.Now);
        return true;
    }

    private void SetFreq(double? hz, QsoSource src)
    {
        FreqHz = hz is { } v && double.IsFinite(v) && v > 0 ? v : null;
        _f[QsoField.Freq] = FreqHz is { } h ? new(FormatKHz(h), src) : new("", QsoSource.Empty);
        // A band chosen by hand is kept. Otherwise it comes from AdifBand, or is empty when the
        // frequency is outside any band.
        if (this[QsoField.Band].Source != QsoSource.Hand)
            _f[QsoField.Band] = FreqHz is { } h2 && AdifBand.Of(h2) is { } b ? new(b, QsoSource.Frequency) : new("", QsoSource.Empty);
    }

    /// <summary>Manual entry in a cell (Call goes through ConfirmCall).</summary>
    public bool SetByHand(QsoField field, string? text)
    {
        var t = (text ?? "").Trim();
        if (field is QsoField.Call or QsoField.Locator) t = t.ToUpperInvariant();
        switch (field)
        {
            case QsoField.Call:
                ConfirmCall(t, DateTime.UtcNow);
                return true;
            case QsoField.Freq:
                if (t.Length == 0)
                {
                    FreqHz = null;
                    _f[field] = new("", QsoSource.Hand);
                    // An empty Hand value does not count in HasContent, because IsEmpty is true.
                    if (this[QsoField.Band].Source != QsoSource.Hand) _f[QsoField.Band] = new("", QsoSource.Empty);
                    return true;
                }
                if (!TryParseKHz(t, out var khz)) return false;
                SetFreq(khz * 1000, QsoSource.Hand);
                return true;
            case QsoField.StartUtc or QsoField.EndUtc:
                if (t.Length == 0)
                {
                    if (field == QsoField.StartUtc) StartUtc = null; else EndUtc = null;
                    _f[field] = new("", QsoSource.Hand);
                    return true;
                }
                if (!TryParseUtc(t, field == QsoField.EndUtc ? StartUtc : null, out var dt)) return false;
                if (field == QsoField.StartUtc) StartUtc = dt; else EndUtc = dt;
                _f[field] = new(FormatUtc(dt), QsoSource.Hand);
                return true;
            case QsoField.Mode:
                {
                    var m = NormMode(t);
                    if (m is null) return false;
                    _f[field] = new(m, QsoSource.Hand);
                    // The RST follows the mode only while it is still a suggestion, for example
                    // CW→SSB gives 599→59. A hand RST is kept.
                    if (this[QsoField.RstSent].Source == QsoSource.Suggestion) _f[QsoField.RstSent] = new(RstFor(m), QsoSource.Suggestion);
                    return true;
                }
            default:
                _f[field] = new(t, QsoSource.Hand);
                return true;
        }
    }

    /// <summary>Merges a lookup result (per-source no-overwrite policy). Returns the number of applied fields; -1 = not applied (different QSO).</summary>
    public int ApplyLookup(int generation, string askedCall, LookupResult r, bool substitute = false)
    {
        if (generation != Generation || !Active ||
            !string.Equals(Call, Norm(askedCall), StringComparison.OrdinalIgnoreCase))
            return -1;   // the QSO changed/ended → the lookup no longer applies
        // Set even when not found, so the UI can show the failure and ConfirmCall can allow a
        // retry.
        LastLookupOk = r.Found;
        if (!r.Found) return 0;

        var src = SourceOf(r.Source);

        int n = 0;
        // No-overwrite policy: a field the user typed/picked by hand always wins over the automatic data.
        void Set(QsoField f, string? v)
        {
            // Blank lookup values never clear an existing field, and Hand values are never
            // overwritten.
            if (string.IsNullOrWhiteSpace(v) || this[f].Source == QsoSource.Hand) return;
            _f[f] = new(f == QsoField.Locator ? v.Trim().ToUpperInvariant() : v.Trim(), src);
            n++;
        }
        Set(QsoField.Name, QsoText.FirstName(r.FirstName ?? r.FullName ?? r.Name));
        Set(QsoField.Qth, QsoText.CleanCity(r.City ?? r.Qth));
        Set(QsoField.Locator, r.Grid);
        // State and DOK only where the call's extra field asks for them.
        if (ExtraKind == QsoExtraKind.State) Set(QsoField.State, QsoText.State(r.State));
        if (ExtraKind == QsoExtraKind.Dok && !string.IsNullOrWhiteSpace(r.Dok)) Set(QsoField.Dok, r.Dok.Trim().ToUpperInvariant());
        // The CQ zone belongs to the call holder — never attach it to an unrelated call.
        if (!substitute && r.CqZone is int cqz && string.Equals(Norm(r.Call), Call, StringComparison.OrdinalIgnoreCase)) CqZone = cqz;
        // DXCC number from the DB = ARRL DXCC list (entity number): only for the asked call, never over a hand entry.
        if (!substitute && DxccSource != QsoSource.Hand && r.DxccNumber is int dx && string.Equals(Norm(r.Call), Call, StringComparison.OrdinalIgnoreCase))
        {
            DxccNumber = dx;
            // A blank name leaves Country null, so DxccText falls back to the Cty name for the
            // number.
            Country = string.IsNullOrWhiteSpace(r.DxccName) ? null : r.DxccName.Trim();
            DxccSource = src;
        }
        return n;
    }

    /// <summary>The record for logging — UTC end stamped at save if missing, nothing else composed.</summary>
    public QsoRecord? CompleteForSave(DateTime nowUtc)
    {
        if (!Active || Call.Length == 0 || StartUtc is null) return null;
        if (EndUtc is null)
        {
            // The end stamp is stored on the draft too, so a repeated call keeps the first save
            // time.
            EndUtc = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
            _f[QsoField.EndUtc] = new(FormatUtc(EndUtc.Value), QsoSource.Save);
        }
        var x = ExtraKind;
        // Every QsoField is present in the record. Fields never set appear as empty with source
        // Empty.
        var fields = Enum.GetValues<QsoField>().ToDictionary(f => f, f => this[f]);
        // Dok and State are kept only when the call's extra field asks for them.
        if (x != QsoExtraKind.Dok) fields.Remove(QsoField.Dok);
        if (x != QsoExtraKind.State) fields.Remove(QsoField.State);
        return new QsoRecord(StartUtc.Value, EndUtc.Value, FreqHz, fields)
        {
            DxccNumber = DxccNumber,
            Country = Country,
            DxccSource = DxccSource,
            CqZone = CqZone
        };
    }

    public void Clear()
    {
        _f.Clear();
        Active = false;
        EndUtc = StartUtc = null;
        FreqHz = null;
        PendingHz = null;
        DxccNumber = null;
        Country = null;
        CqZone = null;
        // The generation bump rejects lookups still running for the cleared draft.
        Generation++;
    }

    public static string FormatUtc(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// 14072500 Hz → "14072.50". Two decimals are kept, that is, 10 Hz resolution.
    /// </summary>
    public static string FormatKHz(double hz) => (hz / 1000).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>"14072.5", "14072,5", "14 072,5 kHz" → kHz (spaces and "kHz" ignored, a comma is the decimal separator).</summary>
    public static bool TryParseKHz(string t, out double khz)
    {
        t = t.Replace(" ", "").Replace("kHz", "", StringComparison.OrdinalIgnoreCase);
        // With a comma present, dots are treated as thousands separators. "14.072,5" becomes
        // "14072.5". Without a comma, a dot is the decimal point.
        if (t.Contains(',')) t = t.Replace(".", "").Replace(',', '.');   // CZ form 14 072,5
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out khz)
            && khz is > 0 and < 3e8;
    }

    /// <summary>"YYYY-MM-DD HH:mm[:ss]" (UTC) or an "HH:mm[:ss]" time under the given date (roll 23:55 → 00:05 next day).</summary>
    public static bool TryParseUtc(string t, DateTime? dateFrom, out DateTime dt)
    {
        var ic = CultureInfo.InvariantCulture;
        var as_ = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
        if (DateTime.TryParseExact(t, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm"], ic, as_, out dt))
        { dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc); return true; }
        // A bare time is accepted only when a base date exists. EndUtc passes StartUtc and
        // StartUtc passes null, so a time-only start is rejected. TimeSpan "hh" limits hours to
        // 0..23.
        if (dateFrom is { } d0 && TimeSpan.TryParseExact(t, ["hh\\:mm\\:ss", "hh\\:mm", "hhmmss", "hhmm"], ic, out var ts))
        {
            dt = DateTime.SpecifyKind(d0.Date + ts, DateTimeKind.Utc);
            // Rollover: start 2024-style date at 23:55, input "00:05" gives the same date 00:05,
            // which is earlier than the start, so one day is added.
            if (dt < d0) dt = dt.AddDays(1);
            return true;
        }
        dt = default;
        return false;
    }

    public static string SourceText(QsoSource s) => s switch
    {
        QsoSource.List => "from the call list",
        QsoSource.Skimmer => "from the skimmer view",
        QsoSource.Click => "on double-click",
        QsoSource.Rig => "from the TRX (rigctld)",
        QsoSource.Channel => "channel frequency",
        QsoSource.Frequency => "from frequency",
        QsoSource.Suggestion => "suggestion",
        QsoSource.Qrz => "from QRZ",
        QsoSource.HamQth => "from HamQTH",
        QsoSource.Hand => "manual",
        QsoSource.Save => "when saving",
        QsoSource.Fixed => "fixed",
        QsoSource.Input => "when entering the callsign",
        QsoSource.TrxTarget => "TRX target (waiting for rigctld)",
        QsoSource.Now => "now (right-click)",
        QsoSource.Cty => "from the list",
        _ => ""
    };

    /// <summary>QSO modes for logging (pick from the list; default CW).
    /// SSB covers the whole LSB/USB family — <see cref="NormMode"/> normalizes USB/LSB to "SSB".</summary>
    public static readonly string[] Modes = ["CW", "RTTY", "SSB", "DATA"];
}
