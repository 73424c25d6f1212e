using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Logbook;

/// <summary>
/// The logbook database (logbuch.db). SQLite, one connection, all access
/// serialized by <see cref="_lock"/>.
///
/// Each QSO is one row in the <c>qso</c> table with its ADIF fields as JSON;
/// the per-service upload states live in the <c>upload</c> table and are
/// mirrored into the ADIF fields of the QSO.
///
/// The migration to schema 2 carries the old upload states into the ADIF
/// fields and takes states that only the ADIF knows into the upload table.
///
/// Every change gets a backup first (<see cref="Backup"/>): inserting, editing,
/// deleting, importing; the last five remain in db-sicherung.
/// <see cref="ImportAdiOnce"/> copies an existing logbook.adi into the logbook
/// exactly once; the ADI stays untouched.
/// </summary>
public sealed class LogDb : IDisposable
{
    public const string FileName = "logbuch.db";
    public const int KeepBackups = 5;
    public string Path { get; }
    public string BackupDir { get; }
    readonly SqliteConnection _c;
    readonly object _lock = new();
    static bool _init;
    LogDb(string path, string backupDir)
    {
        Path = path;
        BackupDir = backupDir;
        // The SQLite native bundle is initialized at the first open in the process only.
        if (!_init) { SQLitePCL.Batteries_V2.Init(); _init = true; }
        var dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        _c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, ForeignKeys = true, Pooling = false,   // the file must be free for deletion
        }.ToString());
        _c.Open();
        Exec("""
            CREATE TABLE IF NOT EXISTS meta(k TEXT PRIMARY KEY, v TEXT);
            CREATE TABLE IF NOT EXISTS qso(id INTEGER PRIMARY KEY AUTOINCREMENT, call TEXT NOT NULL, start_utc TEXT NOT NULL, end_utc TEXT,
              freq_mhz REAL, band TEXT, mode TEXT, name TEXT, qth TEXT, grid TEXT, dxcc INTEGER, country TEXT, comment TEXT,
              fields TEXT NOT NULL, origin TEXT, created_utc TEXT, changed_utc TEXT);
            CREATE INDEX IF NOT EXISTS qso_call ON qso(call);
            CREATE INDEX IF NOT EXISTS qso_start ON qso(start_utc);
            CREATE TABLE IF NOT EXISTS upload(qso_id INTEGER NOT NULL REFERENCES qso(id) ON DELETE CASCADE, service TEXT NOT NULL,
              state INTEGER NOT NULL, utc TEXT, msg TEXT, PRIMARY KEY(qso_id, service));
            """);
        // OR IGNORE keeps the level of an existing database; only a new one starts at 1.
        Exec("INSERT OR IGNORE INTO meta(k, v) VALUES('schema', '1')");
        // qslinfo: caches QSL information per callsign, independent of the schema level
        Exec("CREATE TABLE IF NOT EXISTS qslinfo(call TEXT PRIMARY KEY, mgr TEXT, lotw TEXT, eqsl TEXT, mqsl TEXT, oqrs INTEGER, src TEXT, utc TEXT)");
        // On a new database the schema row was just set to 1, so the migration runs once over an
        // empty table and only raises the level to 2.
        MigrateV0994();
        // An upload still requested at the last program end never got its reply:
        // on program start each such request becomes an error.
        var stuck = Exec("UPDATE upload SET state = 3, msg = 'canceled (program ended before the reply)' WHERE state = 1");
        if (stuck > 0) ZbLog.Info("Logbook", $"{stuck} upload(s) were still open at the last program end → error");
    }

    /// <summary>Releases pooled file handles so that the database files can be replaced</summary>
    public static void ReleaseFiles() => SqliteConnection.ClearAllPools();

    /// <summary>
    /// Without a backup folder, db-sicherung next to the database file is used. A bare file name is
    /// resolved against the working directory.
    /// </summary>
    public static LogDb Open(string path, string? backupDir = null)
        => new(path, backupDir ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? ".", "db-sicherung"));

    public void Dispose()
    {
        // Under the lock: SqliteConnection is not thread-safe. The pools are
        // cleared afterwards so that the logbook file can be replaced.
        lock (_lock) _c.Dispose();
        SqliteConnection.ClearAllPools();
    }

    /// <summary>Execute a statement with named parameters;
    /// the caller must hold the lock</summary>
    int Exec(string sql, params (string name, object? value)[] ps)
    {
        using var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    object? Scalar(string sql, params (string name, object? value)[] ps)
    {
        using var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    public string? Meta(string k) { lock (_lock) return Scalar("SELECT v FROM meta WHERE k = $k", ("$k", k)) as string; }

    void SetMeta(string k, string v)
        => Exec("INSERT INTO meta(k, v) VALUES($k, $v) ON CONFLICT(k) DO UPDATE SET v = excluded.v", ("$k", k), ("$v", v));

    public int Count() { lock (_lock) return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM qso")); }

    public int MigratedQsos { get; private set; }
    public string? MigrationMessage { get; private set; }

    /// <summary>v0.9.9.4 migration: the per-service states of the <c>upload</c> rows
    /// become ADIF fields in the stored QSO fields JSON, with the stored upload time
    /// as date. For each QSO, all services run first and the JSON is written once.
    /// States that only the ADIF fields know are taken into the <c>upload</c> table.
    /// A backup happens first.</summary>
    void MigrateV0994()
    {
        if (Scalar("SELECT v FROM meta WHERE k = 'schema'") as string != "1") return;  // already v2

        var qsos = new List<(long id, Dictionary<string, string> fields)>();
        using (var cmd = _c.CreateCommand())
        {
            cmd.CommandText = "SELECT id, fields FROM qso";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                qsos.Add((r.GetInt64(0), JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(1))
                                            is { } d ? new Dictionary<string, string>(d, StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase)));
        }
        var states = new Dictionary<(long id, QslService s), (UploadState st, string? utc)>();
        using (var cmd = _c.CreateCommand())
        {
            cmd.CommandText = "SELECT qso_id, service, state, utc FROM upload";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (QslNames.FromKey(r.GetString(1)) is {} s)
                    states[(r.GetInt64(0), s)] = ((UploadState)r.GetInt32(2), r.IsDBNull(3) ? null : r.GetString(3));
        }
        if (qsos.Count > 0) BackupLocked("Migration v0.9.9.4 (QSL states)");

        var changed = 0; var written = 0; var fromadif = 0;
        var now = Iso(DateTime.UtcNow)!;
        using var tx = _c.BeginTransaction();   // Exec enters the same transaction
        foreach (var (id, f) in qsos)
        {
            var dirty = false;
            foreach (var s in QslNames.All)
            {
                // Without an upload row, e stays default, so its utc is null and the date below
                // falls back to the current time.
                var st = states.TryGetValue((id, s), out var e) ? e.st : UploadState.Never;
                var at = e.utc is not null && DateTime.TryParseExact(e.utc, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt) ? dt : DateTime.UtcNow;
                var adif = QslAdif.FromFields(f, s);
                // The "is Ok or Confirmed" pattern binds tighter than &&, so this branch needs the
                // upload table to say Ok or Confirmed while the fields say less. It relies on the
                // value order of UploadState. For example, a table row of Confirmed with fields of
                // Ok writes Confirmed into the fields. Fields that already say Confirmed are never
                // lowered.
                if (st is UploadState.Ok or UploadState.Confirmed && adif < st && adif != UploadState.Confirmed)
                {
                    // The stored upload time becomes the date; without one, the current time.
                    if (QslAdif.Apply(f, s, st, at)) { dirty = true; written++; }
                }
                else if (adif is UploadState.Ok or UploadState.Confirmed && st != UploadState.Confirmed
                         && (st != UploadState.Ok || adif == UploadState.Confirmed))
                {
                    // The ADIF already states more than the upload table — carry it over.
                    Exec("INSERT INTO upload(qso_id, service, state, utc, msg) VALUES($id, $s, $st, $t, $m)\n" +
                         "ON CONFLICT(qso_id, service) DO UPDATE SET state = $st, utc = $t, msg = $m",
                         ("$id", id), ("$s", QslNames.Key(s)), ("$st", (int)adif), ("$t", now), ("$m", "taken from ADIF (v0.9.9.4)"));
                    fromadif++; changed++;
                }
            }
            if (dirty) { Exec("UPDATE qso SET fields = $f WHERE id = $id", ("$f", JsonSerializer.Serialize(f)), ("$id", id)); changed++; }
        }
        // Schema 2 and the migration note are written inside the transaction. If the program stops
        // before the commit, the level stays 1 and the whole migration runs again on the next
        // start.
        SetMeta("schema", "2");
        MigrationMessage = $"Logbook migrated to v0.9.9.4: {qsos.Count} QSO checked, {written} states written into the ADIF fields, {fromadif} taken from ADIF fields";
        SetMeta("migration_v0994", MigrationMessage + " at " + now + " UTC");
        tx.Commit();
        MigratedQsos = changed;
        ZbLog.Info("Logbook", MigrationMessage);
    }

    /// <summary>Write a state as ADIF fields into the QSO. Requested and Error say
    /// nothing about success and have no ADIF representation.</summary>
    void ApplyStateToFieldsLocked(long id, QslService s, UploadState st, DateTime utc, bool modified = false)
    {
        if (st is UploadState.Requested or UploadState.Error) return;
        if (Scalar("SELECT fields FROM qso WHERE id = $id", ("$id", id)) is not string json) return;
        var fields = new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(), StringComparer.OrdinalIgnoreCase);
        if (QslAdif.Apply(fields, s, st, utc, modified))
            Exec("UPDATE qso SET fields = $f WHERE id = $id", ("$f", JsonSerializer.Serialize(fields)), ("$id", id));
    }

    /// <summary>A QSL or upload state changed (paper QSL, LoTW confirmations, upload);
    /// raised after the lock is released.</summary>
    public event Action? StatusChanged;
    /// <summary>
    /// A throwing handler is logged and swallowed, so the change that was already stored still
    /// counts as done for the caller.
    /// </summary>
    void RaiseStatus() { try { StatusChanged?.Invoke(); } catch (Exception ex) { ZbLog.Ignored("LogDb.StatusChanged", ex); } }

    /// <summary>Set or overwrite a <c>meta</c> value</summary>
    public void SetMetaValue(string k, string v) { lock (_lock) SetMeta(k, v); }

    /// <summary>Set/overwrite one ADIF field in an existing QSO (user action, e.g. a
    /// park reference); unlike <see cref="Update"/>, the upload states stay.</summary>
    public void SetExtraField(long id, string key, string value)
    {
        lock (_lock)
        {
            if (Scalar("SELECT fields FROM qso WHERE id = $id", ("$id", id)) is not string json) return;
            var fields = new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(),
                                                        StringComparer.OrdinalIgnoreCase);
            if (fields.TryGetValue(key, out var old) && old == value) return;
            fields[key.ToUpperInvariant()] = value;   // ADIF fields are uppercase — lowercase name would not be found
            Exec("UPDATE qso SET fields = $f WHERE id = $id", ("$f", JsonSerializer.Serialize(fields)), ("$id", id));
        }
    }

    /// <summary>Set/clear the paper QSL mark — through the fields, with the current UTC</summary>
    public bool SetPaperQsl(long id, bool received, DateTime nowUtc)
    {
        lock (_lock)
        {
            if (Scalar("SELECT fields FROM qso WHERE id = $id", ("$id", id)) is not string json) return false;
            var fields = new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(),
                                                        StringComparer.OrdinalIgnoreCase);
            QslAdif.SetPaper(fields, received, nowUtc);
            Exec("UPDATE qso SET fields = $f, changed_utc = $now WHERE id = $id",
                 ("$f", JsonSerializer.Serialize(fields)), ("$now", Iso(nowUtc)), ("$id", id));
        }
        RaiseStatus();
        return true;
    }

    /// <summary>Adopt LoTW confirmations from the fetched list: per QSO the fields of
    /// the confirming entry. The QSO becomes Confirmed with the QSLRDATE; DXCC and the
    /// other location fields only where the database has nothing. Returns the number
    /// of QSOs that were not confirmed for LoTW before.</summary>
    public int ApplyLotwConfirmations(IReadOnlyList<(long id, IReadOnlyDictionary<string, string> fields)> list, DateTime nowUtc)
    {
        if (list.Count == 0) return 0;
        var n = 0;
        lock (_lock)
        {
            // One backup for the whole list, taken before the transaction starts.
            BackupLocked($"LoTW fetch ({list.Count} confirmations)");
            using var tx = _c.BeginTransaction();
            foreach (var (id, entry) in list)
            {
                if (Scalar("SELECT fields FROM qso WHERE id = $id", ("$id", id)) is not string json) continue;
                var fields = new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(),
                                                            StringComparer.OrdinalIgnoreCase);
                // This is read before the upload row below is set to 4 (confirmed), so only QSOs
                // that were not confirmed for LoTW before add to the returned count.
                var wasMissing = !(Scalar("SELECT state FROM upload WHERE qso_id = $id AND service = 'LOTW'", ("$id", id)) is { } s
                                   && Convert.ToInt32(s) == 4);
                QslAdif.Apply(fields, QslService.Lotw, UploadState.Confirmed, nowUtc);
                // QSLRDATE is expected as yyyyMMdd; any other length is left out of the fields and
                // out of the message.
                if (entry.TryGetValue("QSLRDATE", out var r) && r.Length == 8) fields["LOTW_QSLRDATE"] = r;   // the day we received
                // QSO-own data from the confirmation — only where the database has nothing yet
                foreach (var k in new[] { "DXCC", "COUNTRY", "CQZ", "ITUZ", "GRIDSQUARE", "STATE", "CNTY", "IOTA", "CONT", "PFX" })
                    if (entry.TryGetValue(k, out var v) && v.Trim().Length > 0
                        && !(fields.TryGetValue(k, out var cur) && cur.Trim().Length > 0))
                        fields[k] = v.Trim();
                // NumberStyles.None accepts digits only, with no sign or spaces, so anything else
                // leaves dx null. COALESCE keeps a dxcc column that is already set.
                int? dx = int.TryParse(fields.GetValueOrDefault("DXCC"), NumberStyles.None, CultureInfo.InvariantCulture, out var d) ? d : null;
                Exec("UPDATE qso SET fields = $f, dxcc = COALESCE(dxcc, $dx), changed_utc = $now WHERE id = $id",
                     ("$f", JsonSerializer.Serialize(fields)), ("$dx", dx), ("$now", Iso(nowUtc)), ("$id", id));
                Exec("INSERT INTO upload(qso_id, service, state, utc, msg) VALUES($id, 'LOTW', 4, $t, $m)\n" +
                     "ON CONFLICT(qso_id, service) DO UPDATE SET state = 4, utc = $t, msg = $m",
                     ("$id", id), ("$t", Iso(nowUtc)), ("$m", "LoTW: confirmed" + (r is { Length: 8 } ? $" ({r[..4]}-{r[4..6]}-{r[6..]})" : "")));
                if (wasMissing) n++;
            }
            tx.Commit();
        }
        RaiseStatus();
        return n;
    }

    /// <summary>The entire <c>qslinfo</c> table at once, keyed by callsign
    /// (case-insensitive), so that callers need no query per QSO.</summary>
    public Dictionary<string, QslInfo> GetQslInfo()
    {
        var d = new Dictionary<string, QslInfo>(StringComparer.OrdinalIgnoreCase);
        lock (_lock)
        using (var cmd = _c.CreateCommand())
        {
            cmd.CommandText = "SELECT call, mgr, lotw, eqsl, mqsl, oqrs, src, utc FROM qslinfo";
            using var r = cmd.ExecuteReader();
            // NULL columns read as empty strings. A row created only by SetOqrs therefore has
            // empty texts and a null time.
            string S(int i) => r.IsDBNull(i) ? "" : r.GetString(i);
            while (r.Read())
                d[S(0)] = new(S(0), S(1), S(2), S(3), S(4),
                    r.IsDBNull(5) ? null : r.GetInt32(5) != 0, S(6),
                    r.IsDBNull(7) ? null : DateTime.SpecifyKind(DateTime.ParseExact(r.GetString(7), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), DateTimeKind.Utc));
        }
        return d;
    }

    /// <summary>Store a station's QSL information (manager, LoTW, eQSL, mail QSL) with
    /// its source and timestamp; the OQRS flag is left unchanged.</summary>
    public void SetQslInfo(string call, string mgr, string lotw, string eqsl, string mqsl, string src, DateTime nowUtc)
    {
        lock (_lock)
            Exec("INSERT INTO qslinfo(call, mgr, lotw, eqsl, mqsl, src, utc) VALUES($c, $m, $l, $e, $q, $s, $t)\n" +
                 "ON CONFLICT(call) DO UPDATE SET mgr = $m, lotw = $l, eqsl = $e, mqsl = $q, src = $s, utc = $t",
                ("$c", call.Trim().ToUpperInvariant()), ("$m", mgr ?? ""), ("$l", lotw ?? ""), ("$e", eqsl ?? ""),
                ("$q", mqsl ?? ""), ("$s", src), ("$t", Iso(nowUtc)));
    }

    /// <summary>Store the OQRS flag for a callsign; the other columns are untouched.</summary>
    public void SetOqrs(string call, bool oqrs)
    {
        lock (_lock)
            Exec("INSERT INTO qslinfo(call, oqrs) VALUES($c, $o) ON CONFLICT(call) DO UPDATE SET oqrs = $o",
                 ("$c", call.Trim().ToUpperInvariant()), ("$o", oqrs ? 1 : 0));
    }

    public string? Backup(string why) { lock (_lock) return BackupLocked(why); }

    /// <summary>Copy via the online backup API (works while the database is open).
    /// A database without QSOs saves nothing — there is nothing to lose, and empty
    /// logbuch-*.db files would clutter the backup folder; per call, the oldest
    /// backups beyond <see cref="KeepBackups"/> are removed.</summary>
    string? BackupLocked(string why)
    {
        // Because of this check, the first QSO saved into an empty logbook gets no backup.
        if (Convert.ToInt32(Scalar("SELECT COUNT(*) FROM qso")) == 0) return null;
        Directory.CreateDirectory(BackupDir);
        // Local time to the millisecond; a name that is already taken gets -1, -2 and so on
        // appended.
        var name = "logbuch-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".db";
        var path = System.IO.Path.Combine(BackupDir, name);
        var i = 1;
        while (File.Exists(path)) path = System.IO.Path.Combine(BackupDir, System.IO.Path.GetFileNameWithoutExtension(name) + "-" + i++ + ".db");
        var b = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        using (var dst = new SqliteConnection(b.ToString()))
        {
            dst.Open();
            // The online backup copies the open database through the same connection, so no file
            // handle needs to be released first.
            _c.BackupDatabase(dst);
        }
        // Backups() lists newest first, so skipping KeepBackups keeps the five newest, including
        // the one just written. The names carry fixed-width timestamps, so ordinal order is time
        // order. Only logbuch-*.db files are counted, so the .adi copy from ImportAdiOnce is never
        // removed here.
        foreach (var old in Backups().Skip(KeepBackups))
            try { File.Delete(old); } catch (Exception ex) { ZbLog.Ignored("LogDb.Backup", ex); }   // an old backup left over doesn't matter
        ZbLog.Info("Logbook", "Backup prior to " + why + ": " + System.IO.Path.GetFileName(path));
        return path;
    }

    public List<string> Backups()
        => Directory.Exists(BackupDir) ? Directory.GetFiles(BackupDir, "logbuch-*.db").OrderByDescending(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal).ToList() : new();

    /// <summary>
    /// Null gives an empty string. Invariant culture and a fixed width keep the text order equal to
    /// the time order.
    /// </summary>
    static string Iso(DateTime? t) => t?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "";

    /// <summary>Parameters of a QSO for INSERT/UPDATE — the ADIF fields remain in the
    /// <c>fields</c> JSON; the searchable columns are taken from them.</summary>
    (string name, object? value)[] Cols(LogQso q)
    {
        return new (string, object?)[]
        {
            ("$call", q.Call),
            ("$start", Iso(q.StartUtc)!),
            ("$end", q.EndUtc is { } end ? Iso(end) : null),
            ("$freq", q.FreqMhz),
            ("$band", q.Band), ("$mode", q.Mode),
            ("$name", q.F("NAME")),
            ("$qth", q.F("QTH")),
            ("$grid", q.F("GRIDSQUARE").ToUpperInvariant()),
            ("$dxcc", q.Dxcc),
            ("$country", q.F("COUNTRY")),
            ("$comment", q.F("COMMENT")),
            ("$fields", JsonSerializer.Serialize(q.Fields)),
        };
    }

    /// <summary>Insert a QSO; every upload state its ADIF fields already state becomes
    /// an <c>upload</c> row. The caller holds the lock.</summary>
    long InsertLocked(LogQso q, string origin)
    {
        Exec(
            "INSERT INTO qso(call, start_utc, end_utc, freq_mhz, band, mode, name, qth, grid, dxcc, country, comment, fields, origin, created_utc, changed_utc)\n" +
            "VALUES($call, $start, $end, $freq, $band, $mode, $name, $qth, $grid, $dxcc, $country, $comment, $fields, $origin, $now, $now)",
            Cols(q).Concat(new (string, object?)[] { ("$origin", origin), ("$now", Iso(DateTime.UtcNow)) }).ToArray());
        // last_insert_rowid is per connection, and the lock keeps any other insert from running in
        // between.
        var id = (long)Scalar("SELECT last_insert_rowid()")!;
        foreach (var s in QslNames.All)
        {
            var existing = QslAdif.FromFields(q.Fields, s);
            // 0 is the open state with no ADIF mark; only states that the fields actually state
            // get a row.
            if (existing != 0)
                Exec("INSERT OR IGNORE INTO upload(qso_id, service, state, utc, msg) VALUES($id, $s, $st, $t, 'taken from ADIF')",
                     ("$id", id), ("$s", QslNames.Key(s)), ("$st", (int)existing), ("$t", Iso(DateTime.UtcNow)));
        }
        return id;
    }

    public long Insert(LogQso q, string origin = "QSO form")
    {
        if (q.Call.Length == 0 || q.StartUtc is null) throw new ArgumentException("QSO without callsign or start");
        long id;
        lock (_lock)
        {
            BackupLocked("new QSO");
            id = InsertLocked(q, origin);
        }
        RaiseChanged();
        return id;
    }

    /// <summary>The logbook content has changed (QSO created/changed/deleted/imported) —
    /// raised after releasing the lock, because handlers read the logbook back</summary>
    public event Action? Changed;
    /// <summary>
    /// As with StatusChanged, a handler's exception does not reach the caller that made the change.
    /// </summary>
    void RaiseChanged() { try { Changed?.Invoke(); } catch (Exception ex) { ZbLog.Ignored("LogDb.Changed", ex); } }

    /// <summary>All callsigns in the log, duplicates included</summary>
    public List<string> AllCalls()
    {
        var list = new List<string>();
        lock (_lock)
        using (var cmd = _c.CreateCommand())
        {
            cmd.CommandText = "SELECT call FROM qso";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (!r.IsDBNull(0)) list.Add(r.GetString(0));
        }
        return list;
    }

    /// <summary>Edit a QSO with new ADIF fields; a backup first. Every upload state
    /// is set back to open (0) so that the changed record is uploaded again;
    /// confirmed states stay unless the key fields of the QSO changed.</summary>
    public bool Update(long id, IDictionary<string, string> fields)
    {
        var q = LogQso.FromFields(fields, id);
        if (q.Call.Length == 0 || q.StartUtc is null) return false;
        lock (_lock)
        {
            // The old record is read before the UPDATE so that the key comparison below sees the
            // previous data.
            var old = QueryLocked("WHERE id = $id", new (string, object?)[] { ("$id", id) }).FirstOrDefault();
            BackupLocked("Edit");
            var n = Exec(
                "UPDATE qso SET call=$call, start_utc=$start, end_utc=$end, freq_mhz=$freq, band=$band, mode=$mode, name=$name, qth=$qth,\n" +
                "grid=$grid, dxcc=$dxcc, country=$country, comment=$comment, fields=$fields, changed_utc=$now WHERE id=$id",
                Cols(q).Concat(new (string, object?)[] { ("$id", id), ("$now", Iso(DateTime.UtcNow)) }).ToArray());
            // If the key fields changed, confirmations referred to the old data and are
            // reset too; otherwise confirmed states stay.
            var awardChanged = AdifSync.Key(q) != (old is null ? "" : AdifSync.Key(old));
            // 4 is the confirmed state. Without a key change, confirmed rows are left out of both
            // the select and the reset.
            var invalid = awardChanged ? "" : " AND state <> 4";
            var newly = new List<QslService>();   // services set back to open — their ADIF fields are reset too
            // The services are collected before the reset, because afterwards every row reads 0
            // and could not be told apart.
            using (var cmd = _c.CreateCommand())
            {
                cmd.CommandText = "SELECT service FROM upload WHERE qso_id = $id AND state <> 0" + invalid;
                cmd.Parameters.AddWithValue("$id", id);
                using var r = cmd.ExecuteReader();
                while (r.Read()) if (QslNames.FromKey(r.GetString(0)) is { } s) newly.Add(s);
            }
            Exec("UPDATE upload SET state = 0, msg = 'changed on ' || $now || ' UTC – to be uploaded again' WHERE qso_id = $id AND state <> 0" + invalid,
                 ("$id", id), ("$now", Iso(DateTime.UtcNow)));
            foreach (var s in newly)
                ApplyStateToFieldsLocked(id, s, UploadState.Never, DateTime.UtcNow, modified: true);
            if (n != 1) return false;
        }
        RaiseChanged();
        return true;
    }

    /// <summary>Delete QSOs (with their upload information) — backup beforehand</summary>
    public int Delete(IEnumerable<long> ids)
    {
        // Distinct means an id given twice is deleted and counted once.
        var set = ids.Distinct().ToList();
        if (set.Count == 0) return 0;
        int n = 0;
        lock (_lock)
        {
            BackupLocked("Deletion of " + set.Count + " QSO");
            using var tx = _c.BeginTransaction();
            // The upload rows go with the QSO through ON DELETE CASCADE. An id that no longer
            // exists adds 0, so n counts only rows actually deleted.
            foreach (var id in set) n += Exec("DELETE FROM qso WHERE id = $id", ("$id", id));
            tx.Commit();
        }
        RaiseChanged();
        return n;
    }

    /// <summary>A QSO by ID (editing)</summary>
    public LogQso? Get(long id)
    {
        lock (_lock) return QueryLocked("WHERE id = $id", new (string, object?)[] { ("$id", id) }).FirstOrDefault();
    }

    /// <summary>All QSOs, newest first; <paramref name="f"/> filters (callsign as
    /// substring, band/mode exact); <see cref="LogFilter.From"/>
    /// and <see cref="LogFilter.To"/> as UTC dates, inclusive both</summary>
    public List<LogQso> Query(LogFilter? f = null)
    {
        f ??= new LogFilter();
        var where = new List<string>();
        var ps = new List<(string, object?)>();
        if (f.Call.Trim().Length > 0)
        {
            where.Add("call LIKE $call ESCAPE '\\'");
            // Escaped so that % or _ in the input match literally instead of acting as wildcards.
            ps.Add(("$call", "%" + Like(f.Call.Trim().ToUpperInvariant()) + "%"));
        }
        if (f.Band.Trim().Length > 0) { where.Add("band = $band"); ps.Add(("$band", f.Band.Trim().ToLowerInvariant())); }
        if (f.Mode.Trim().Length > 0) { where.Add("mode = $mode"); ps.Add(("$mode", f.Mode.Trim().ToUpperInvariant())); }
        // Any time of day in From is dropped, so the whole first day is included.
        if (f.From is { } dFrom) { where.Add("start_utc >= $from"); ps.Add(("$from", Iso(dFrom.Date))); }
        // To is inclusive: the bound is midnight of the following day, compared with <. The stored
        // times are fixed-width text, so the text comparison follows time order.
        if (f.To is { } dTo) { where.Add("start_utc < $to"); ps.Add(("$to", Iso(dTo.Date.AddDays(1)))); }
        // Free-text search across the columns and the ADIF text of the fields
        if (f.Text.Trim().Length > 0)
        {
            where.Add("(call LIKE $t ESCAPE '\\' OR name LIKE $t ESCAPE '\\' OR qth LIKE $t ESCAPE '\\' OR grid LIKE $t ESCAPE '\\'" +
                      " OR comment LIKE $t ESCAPE '\\' OR country LIKE $t ESCAPE '\\' OR fields LIKE $t ESCAPE '\\')");
            // The fields JSON is searched as raw text, so ADIF field names inside it can match as
            // well as the values.
            ps.Add(("$t", "%" + Like(f.Text.Trim()) + "%"));
        }
        lock (_lock)
            return QueryLocked(where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "", ps.ToArray());
    }

    /// <summary>Escapes the wildcards of a LIKE expression (escape character \)</summary>
    static string Like(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    List<LogQso> QueryLocked(string where, (string name, object? value)[] ps)
    {
        var list = new List<LogQso>();
        var byId = new Dictionary<long, LogQso>();
        using (var cmd = _c.CreateCommand())
        {
            // newest first, same start: last entered first
            cmd.CommandText = "SELECT id, fields FROM qso " + where + " ORDER BY start_utc DESC, id DESC";
            // as in Exec: null becomes DBNull
            foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var q = LogQso.FromFields(JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(1)) ?? new(), r.GetInt64(0));
                list.Add(q);
                byId[q.Id] = q;
            }
        }
        // Without QSOs the second query is skipped, which also avoids an empty IN ().
        if (list.Count == 0) return list;
        using (var cmd = _c.CreateCommand())
        {
            // one query for all states instead of one per QSO
            cmd.CommandText = list.Count <= 500
                ? "SELECT qso_id, service, state, utc, msg FROM upload WHERE qso_id IN (" + string.Join(",", byId.Keys) + ")"
                : "SELECT qso_id, service, state, utc, msg FROM upload";  // many → cheaper to query full than dynamic IN
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (byId.TryGetValue(r.GetInt64(0), out var q) && QslNames.FromKey(r.GetString(1)) is { } s)
                    q.Uploads[s] = new((UploadState)r.GetInt32(2),
                        r.IsDBNull(3) ? null : DateTime.SpecifyKind(DateTime.ParseExact(r.GetString(3), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), DateTimeKind.Utc),
                        r.IsDBNull(4) ? "" : r.GetString(4));
        }
        return list;
    }

    public UploadInfo GetUpload(long id, QslService s) => Get(id)?.Upload(s) ?? UploadInfo.None;

    /// <summary>Claim an upload: only when the service is not already requested, sent
    /// or confirmed; the check and the claim happen under one lock, so no two uploads
    /// can send the same QSO. Returns false when declined or the QSO is gone.</summary>
    public bool TryClaimUpload(long id, QslService s, DateTime nowUtc)
    {
        lock (_lock)
        {
            var cur = Scalar("SELECT state FROM upload WHERE qso_id = $id AND service = $s", ("$id", id), ("$s", QslNames.Key(s)));
            // Never (0) and Error (3) can be claimed again. With no row at all, cur is null and
            // the claim goes ahead.
            if (cur is not null && Convert.ToInt32(cur) is 1 or 2 or 4) return false;   // already requested/sent/confirmed
            // Checked here so that the insert below does not hit the foreign key of a deleted QSO.
            if (Scalar("SELECT 1 FROM qso WHERE id = $id", ("$id", id)) is null) return false;   // the QSO is gone
            Exec("INSERT INTO upload(qso_id, service, state, utc, msg) VALUES($id, $s, 1, $t, 'angefordert')\n" +
                 "ON CONFLICT(qso_id, service) DO UPDATE SET state = 1, utc = $t, msg = 'angefordert'",
                 ("$id", id), ("$s", QslNames.Key(s)), ("$t", Iso(nowUtc)));
            return true;
        }
    }

    public void SetUpload(long id, QslService s, UploadState st, string msg, DateTime nowUtc)
    {
        lock (_lock)
        {
            Exec("INSERT INTO upload(qso_id, service, state, utc, msg) VALUES($id, $s, $st, $t, $m)\n" +
                 "ON CONFLICT(qso_id, service) DO UPDATE SET state = $st, utc = $t, msg = $m",
                 ("$id", id), ("$s", QslNames.Key(s)), ("$st", (int)st), ("$t", Iso(nowUtc)), ("$m", msg));
            // The state is mirrored into the ADIF fields of the QSO.
            ApplyStateToFieldsLocked(id, s, st, nowUtc);
        }
        // Requested is not announced; the state that follows it is.
        if (st != UploadState.Requested) RaiseStatus();
    }

    /// <summary>How many of the given QSOs are already uploaded to LoTW (sent or confirmed)</summary>
    public int LotwUploadedCount(IEnumerable<long> ids)
    {
        var set = ids.Distinct().ToList();
        if (set.Count == 0) return 0;
        lock (_lock)
            return Convert.ToInt32(Scalar(
                "SELECT COUNT(*) FROM upload WHERE service = 'LOTW' AND state IN (2, 4) AND qso_id IN (" + string.Join(",", set) + ")"));
    }

    /// <summary>Initial import of an existing logbook.adi: once per database, only if
    /// no <c>adi_import</c> marker exists yet. The ADI stays unchanged (a copy goes to
    /// the backup folder); returns the message text (null = import already done).</summary>
    public string? ImportAdiOnce(string adiPath)
    {
        lock (_lock)
        {
            // The marker is checked first, so a database that once ran this method, even without a
            // file, never imports again.
            if (Scalar("SELECT v FROM meta WHERE k = 'adi_import'") is string) return null;
            if (!File.Exists(adiPath) || new FileInfo(adiPath).Length == 0)
            {
                // A missing or empty file also sets the marker, so a logbook.adi placed there
                // later is not picked up.
                SetMeta("adi_import", "no logbook.adi " + Iso(DateTime.UtcNow));
                return "Logbook database newly created (no logbook.adi present)";
            }
            Directory.CreateDirectory(BackupDir);
            var bak = System.IO.Path.Combine(BackupDir, "logbuch-vor-db-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".adi");
            // With overwrite false, a copy with the same name from the same second throws before
            // anything is imported.
            File.Copy(adiPath, bak, false);   // never overwrites an existing copy
            var qsos = AdifReader.ReadFile(adiPath);
            int n = 0, skipped = 0;
            using var tx = _c.BeginTransaction();   // otherwise every insert would commit individually
            foreach (var f in qsos)
            {
                var q = LogQso.FromFields(f, 0);
                // Records without callsign or start are counted as skipped and not inserted.
                if (q.Call.Length == 0 || q.StartUtc is null) { skipped++; continue; }
                InsertLocked(q, "logbuch.adi");
                n++;
            }
            // The marker is written inside the transaction. If the import fails before the commit,
            // neither rows nor marker remain, and the next call tries again.
            SetMeta("adi_import", $"{n} QSO from {adiPath} at {Iso(DateTime.UtcNow)} UTC, copy {System.IO.Path.GetFileName(bak)}");
            tx.Commit();
            var msg = $"logbook.adi imported: {n} QSO"
                      + (skipped > 0 ? $", {skipped} without callsign/date skipped" : "")
                      + $" (copy {System.IO.Path.GetFileName(bak)}; the ADI stays unchanged)";
            ZbLog.Info("Logbook", msg);
            return msg;
        }
    }

    /// <summary>Export the records as ADIF, in the given order.</summary>
    public static string ExportAdif(IEnumerable<LogQso> qsos, string programVersion)
        => string.Concat(AdifLog.Header(DateTime.UtcNow, programVersion), string.Concat(qsos.Select(q => q.ToAdif()))); // whole-file export

    /// <summary>ADIF import: new QSOs only — duplicate check by call + start to the
    /// minute + band + mode; a backup first.</summary>
    public (int imported, int duplicates, int skipped) ImportAdif(string path)
    {
        var r = ImportAdifCore(path);
        // Changed is raised only when at least one QSO was inserted.
        if (r.imported > 0) RaiseChanged();
        return r;
    }

    (int imported, int duplicates, int skipped) ImportAdifCore(string path)
    {
        var qsos = AdifReader.ReadFile(path);
        lock (_lock)
        {
            BackupLocked("ADIF import");
            var existing = new HashSet<string>();
            using (var cmd = _c.CreateCommand())
            {
                // The first 16 characters of yyyy-MM-dd HH:mm:ss are yyyy-MM-dd HH:mm, so starts
                // that differ only in the seconds count as the same QSO.
                cmd.CommandText = "SELECT call, substr(start_utc, 1, 16), band, mode FROM qso";
                using var r = cmd.ExecuteReader();
                while (r.Read()) existing.Add($"{r.GetString(0)}|{r.GetString(1)}|{(r.IsDBNull(2) ? "" : r.GetString(2))}|{(r.IsDBNull(3) ? "" : r.GetString(3))}");
            }
            int n = 0, dup = 0, skipped = 0;
            using var tx = _c.BeginTransaction();
            foreach (var f in qsos)
            {
                var q = LogQso.FromFields(f, 0);
                if (q.Call.Length == 0 || q.StartUtc is null) { skipped++; continue; }
                // The key has the same shape as the one built from the database. Iso of a set
                // start always has 19 characters, so Substring(0, 16) fits.
                var key = $"{q.Call}|{Iso(q.StartUtc)!.Substring(0, 16)}|{q.Band}|{q.Mode}";
                // Each new key also goes into the set, so a record repeated within the same file
                // is imported once and then counted as a duplicate.
                if (!existing.Add(key)) { dup++; continue; }
                InsertLocked(q, "Import " + System.IO.Path.GetFileName(path));
                n++;
            }
            tx.Commit();
            ZbLog.Info("Logbook", $"ADIF import {System.IO.Path.GetFileName(path)}: {n} new, {dup} duplicate, {skipped} unusable");
            return (n, dup, skipped);
        }
    }

    /// <summary>One row of the <c>qslinfo</c> cache</summary>
    public sealed record QslInfo(string Call, string Mgr, string Lotw, string Eqsl, string Mqsl, bool? Oqrs, string Source, DateTime? Utc);
}
