namespace DaldeLia.Core.Logbook;

/// <summary>
/// Award counters — DXCC entities, CQ zones, DARC districts — and the
/// band x mode matrix for one award. Pure functions over a set of QSOs, so
/// recounting is immediate and testable.
///
/// Keys: DXCC numbers from the logbook's DXCC field or a prefix match,
/// CQ zones from the CQZ field or the Cty table, DOK from DARC_DOK (only
/// German QSOs count — that's what the award means).
/// </summary>
public static class LogStats
{
    public enum Award { Dxcc, Waz, Dld }

    public enum ModeClass { Cw, Ssb, Digital }

    /// <summary>DXCC country code for Germany.</summary>
    public const int Germany = 230;

    public enum CellState { None, Worked, Confirmed }

    public sealed record Counts(int Worked, int Confirmed);

    public sealed record Summary(Counts Dxcc, Counts Waz, Counts Dld, int Qsos)
    {
        /// <summary>"DXCC: 120/115 · WAZ: 38/37 · DLD: 11/11".</summary>
        public string Text =>
            $"DXCC: {Dxcc.Worked}/{Dxcc.Confirmed} · WAZ: {Waz.Worked}/{Waz.Confirmed} · DLD: {Dld.Worked}/{Dld.Confirmed}";
    }

    public sealed class Row
    {
        public string Key { get; init; } = "";

        /// <summary>Display name: country (number) for DXCC, "Zone 14" for WAZ, "DOK X04" for DLD.</summary>
        public string Name { get; init; } = "";

        /// <summary>Bands in the index order used by the sums below.</summary>
        public CellState[,] Cells { get; } = new CellState[Bands.Length, Modes.Length];

        /// <summary>Per band+mode class: the calls QSL still wants (worked, not confirmed).</summary>
        public Dictionary<string, SortedSet<string>> Unconfirmed { get; } = new();

        public bool AnyConfirmed { get; set; }
        public bool HasUnconfirmed => Unconfirmed.Count > 0;

        /// <summary>
        /// A call that is pending in several cells is listed once, in ordinal order.
        /// </summary>
        public IEnumerable<string> UnconfirmedCalls =>
            Unconfirmed.Values.SelectMany(x => x).Distinct().OrderBy(x => x, StringComparer.Ordinal);
    }

    public sealed record Matrix(
        Award Award,
        List<Row> Rows,            // sorted as the award sorts them
        int[,] WorkedSum,          // [band, mode] -> number of entities worked
        int[,] ConfirmedSum,
        Counts Total);

    public static readonly string[] Bands =
        ["160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m", "6m"];

    public static readonly ModeClass[] Modes = [ModeClass.Cw, ModeClass.Ssb, ModeClass.Digital];

    public static string ModeName(ModeClass m) => m switch
    {
        ModeClass.Cw => "CW",
        ModeClass.Ssb => "SSB",
        _ => "Digital",
    };

    public static string AwardName(Award a) => a switch
    {
        Award.Dxcc => "DXCC",
        Award.Waz => "WAZ",
        _ => "DLD",
    };

    /// <summary>
    /// A null, empty or unknown mode counts as Digital.
    /// </summary>
    public static ModeClass ClassOf(string? mode) =>
        (mode ?? "").Trim().ToUpperInvariant() switch
        {
            "CW" => ModeClass.Cw,
            "SSB" or "USB" or "LSB" or "AM" or "FM" or "PHONE" or "DSTAR" or "DIGITALVOICE" or "C4FM" => ModeClass.Ssb,
            _ => ModeClass.Digital,
        };

    /// <summary>DXCC entity: the DXCC field, else derived from the callsign.</summary>
    public static int? DxccOf(LogQso q)
    {
        // A zero or negative DXCC field is treated as absent and falls back to the callsign.
        if (q.Dxcc is { } d && d > 0)
            return d;
        return DaldeLia.Core.Spots.Cty.Dxcc(q.Call) is (var c, _) info ? c : null;
    }

    /// <summary>CQ zone: the CQZ field, else the Cty table.</summary>
    public static int? ZoneOf(LogQso q)
    {
        // NumberStyles.None rejects signs and whitespace. Values outside 1..40 fall back to the
        // Cty lookup.
        if (int.TryParse(q.F("CQZ"), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int z)
            && z is > 0 and <= 40)
            return z;
        return DaldeLia.Core.Spots.Cty.CqZone(q.Call);
    }

    /// <summary>DOK of a QSO — only for Germany; other countries' DOKs don't count.</summary>
    public static string? DokOf(LogQso q)
    {
        // The country test uses DxccOf, so it also applies to QSOs whose country came from the
        // prefix match.
        if (DxccOf(q) != Germany)
            return null;
        string d = q.F("DARC_DOK").Trim();
        return d.Length > 0 ? d.ToUpperInvariant() : null;
    }

    public static string? KeyOf(LogQso q, Award a) => a switch
    {
        Award.Dxcc => DxccOf(q) is { } d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
        Award.Waz => ZoneOf(q) is { } z ? z.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
        _ => DokOf(q),
    };

    public static string KeyName(Award a, string key) => a switch
    {
        Award.Dxcc => int.TryParse(key, out int d) ? $"{DaldeLia.Core.Spots.Cty.DxccName(d) ?? "?"} ({d})" : key,
        Award.Waz => "Zone " + key,
        _ => "DOK " + key,
    };

    /// <summary>
    /// Award summary (DXCC/WAZ/DLD with confirmation counts).
    /// </summary>
    public static Summary Summarize(IReadOnlyCollection<LogQso> qsos)
    {
        Counts C(Award a)
        {
            var worked = new HashSet<string>();
            var confirmed = new HashSet<string>();
            foreach (var q in qsos)
            {
                string? k = KeyOf(q, a);
                if (k == null)
                    continue;
                worked.Add(k);
                // An entity counts as confirmed once any of its QSOs is confirmed.
                if (QslAdif.Confirmed(q))
                    confirmed.Add(k);
            }
            return new Counts(worked.Count, confirmed.Count);
        }
        // Qsos counts every QSO, including ones that yield no key for any award.
        return new Summary(C(Award.Dxcc), C(Award.Waz), C(Award.Dld), qsos.Count);
    }

    /// <summary>Entities already confirmed — the "new one?" baseline.</summary>
    public static HashSet<int> ConfirmedDxcc(IEnumerable<LogQso> qsos) =>
        qsos.Where(QslAdif.Confirmed).Select(DxccOf).Where(d => d.HasValue).Select(d => d!.Value).ToHashSet();

    /// <summary>
    /// New-one marks for a set of QSOs, assuming chronological order: the
    /// first QSO of each entity ever (across the whole log), the first per
    /// CQ zone, and new-on-this-band for the entity. Keys are the QSO ids.
    /// </summary>
    public static Dictionary<long, NewFlags> NewMarks(IEnumerable<LogQso> qsos)
    {
        var result = new Dictionary<long, NewFlags>();
        var seenDxcc = new HashSet<int>();
        var seenZones = new HashSet<int>();
        var seenBandEntity = new HashSet<string>();
        // QSOs without a start time sort last, and Id breaks ties, so the same log always gives
        // the same marks.
        foreach (var q in qsos.OrderBy(q => q.StartUtc ?? DateTime.MaxValue).ThenBy(q => q.Id))
        {
            NewFlags f = NewFlags.None;
            if (DxccOf(q) is { } d)
            {
                if (seenDxcc.Add(d))
                    f |= NewFlags.Dxcc;
                // The band+entity pair is recorded even when the QSO is a new entity, because Add
                // runs before the flag check. Only later QSOs on other bands get BandDxcc, so a
                // new entity is never also flagged as new on the band. QSOs with an empty band are
                // not tracked per band.
                if (q.Band.Length > 0 && seenBandEntity.Add(q.Band + "|" + d) && !f.HasFlag(NewFlags.Dxcc))
                    f |= NewFlags.BandDxcc;
            }
            if (ZoneOf(q) is { } z && seenZones.Add(z))
                f |= NewFlags.Zone;
            if (f != NewFlags.None)
                result[q.Id] = f;
        }
        return result;
    }

    [Flags]
    public enum NewFlags
    {
        None = 0,
        Dxcc = 1,
        Zone = 2,
        BandDxcc = 4,
    }

    public static string NewText(NewFlags f)
    {
        var p = new List<string>();
        if (f.HasFlag(NewFlags.Dxcc)) p.Add("new DXCC entity");
        if (f.HasFlag(NewFlags.Zone)) p.Add("new CQ zone");
        if (f.HasFlag(NewFlags.BandDxcc)) p.Add("new country on the band");
        return string.Join(", ", p);
    }

    /// <summary>
    /// Build the counters + matrix. Confirmation counts distinct entities
    /// where at least one QSO carries a confirmed QSL.
    /// </summary>
    public static Matrix Build(IReadOnlyCollection<LogQso> qsos, Award a)
    {
        var rows = new Dictionary<string, Row>();
        var confirmedAny = new HashSet<string>();
        var allSeen = new HashSet<string>();

        foreach (var q in qsos)
        {
            string? key = KeyOf(q, a);
            if (key == null)
                continue;
            bool conf = QslAdif.Confirmed(q);
            allSeen.Add(key);
            if (conf)
                confirmedAny.Add(key);
            if (!rows.TryGetValue(key, out Row? row))
                rows[key] = row = new Row { Key = key, Name = KeyName(a, key) };
            if (conf)
                row.AnyConfirmed = true;

            // Bands outside the table skip only the grid. The QSO has already counted towards the
            // totals and AnyConfirmed, so Total can exceed what the grid shows.
            int bi = Array.IndexOf(Bands, q.Band);
            // The cast relies on the ModeClass values 0..2 matching the order of Modes.
            int mi = (int)ClassOf(q.Mode);
            if (bi < 0)
                continue;
            CellState worked = conf ? CellState.Confirmed : CellState.Worked;
            // CellState is ordered None < Worked < Confirmed, so this only ever upgrades a cell. A
            // later unconfirmed QSO never downgrades a cell that an earlier confirmed one set.
            if (worked > row.Cells[bi, mi])
                row.Cells[bi, mi] = worked;
        }

        // Second pass: unconfirmed callsigns per cell — a call is "wanted"
        // by QSL only if every QSO on the cell is unconfirmed.
        foreach (var q in qsos)
        {
            string? key = KeyOf(q, a);
            if (key == null || QslAdif.Confirmed(q))
                continue;
            // This lookup always succeeds because the first pass created a row for every key that
            // KeyOf returns.
            var row = rows[key];
            int bi = Array.IndexOf(Bands, q.Band);
            int mi = (int)ClassOf(q.Mode);
            // This needs the first pass to be complete. A cell that is Confirmed by any QSO
            // collects no calls, even from its unconfirmed QSOs.
            if (bi < 0 || row.Cells[bi, mi] != CellState.Worked)
                continue;
            // The cell id looks like "20m|CW" or "40m|Digital".
            string id = Bands[bi] + "|" + ModeName((ModeClass)mi);
            if (!row.Unconfirmed.TryGetValue(id, out var calls))
                row.Unconfirmed[id] = calls = new SortedSet<string>(StringComparer.Ordinal);
            calls.Add(q.Call);
        }

        // These sums count entities per cell, not QSOs. Three 20m CW contacts with one entity add
        // 1.
        var worked2 = new int[Bands.Length, Modes.Length];
        var confirmed2 = new int[Bands.Length, Modes.Length];
        foreach (var row in rows.Values)
        {
            for (int b = 0; b < Bands.Length; b++)
            {
                for (int m = 0; m < Modes.Length; m++)
                {
                    if (row.Cells[b, m] != CellState.None)
                        worked2[b, m]++;
                    if (row.Cells[b, m] == CellState.Confirmed)
                        confirmed2[b, m]++;
                }
            }
        }

        List<Row> sorted = a switch
        {
            Award.Waz => rows.Values.OrderBy(r => int.TryParse(r.Key, out int z) ? z : 99).ToList(),
            Award.Dxcc => rows.Values.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
            _ => rows.Values.OrderBy(r => r.Key, StringComparer.Ordinal).ToList(),
        };

        return new Matrix(a, sorted, worked2, confirmed2,
            new Counts(allSeen.Count, confirmedAny.Count));
    }
}
