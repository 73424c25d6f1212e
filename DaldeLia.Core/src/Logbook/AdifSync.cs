namespace DaldeLia.Core.Logbook;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// Synchronizes logbuch.adi with the database. Every modification of the
/// database is immediately written back complete and atomically to
/// logbuch.adi. A backup copy of the previous
/// file is stored in the subfolder 'adi-sicherung'; only the latest
/// (a number defined in the <see cref="KeepBackups"/> variable) versions are kept there.
/// </summary>
public static class AdifSync
{
    /// <summary>Old logbuch.adi files to retain in the subfolder (letzten 20 Versionen).</summary>
    public const int KeepBackups = 20;

    /// <summary>Subfolder for the automatic file-backups, next to logbuch.adi.</summary>
    public const string BackupFolder = "adi-sicherung";

    /// <summary>Logical identity of a QSO: call|QSO start (UCT, minutes)|band|mode.</summary>
    public static string Key(LogQso q) =>
        $"{q.Call}|{q.StartUtc?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}|{q.Band}|{q.Mode}";

    /// <summary>Result of a file write-back (already reported to the log).</summary>
    public sealed record Result(bool Written, int Count, int Orphans, string? BackupPath, string Message);

    /// <summary>
    /// Rewrites logbuch.adi from <paramref name="dbQsos"/>. <paramref name="removedKeys"/>
    /// includes the <see cref="Key"/>s of just-deleted contacts that are to be removed from the ADI
    /// too (the deletion rule insists: immediate rewriting).
    /// Safety checks:
    /// (1) Any QSO in the ADI whose identity is not part of the database
    ///     refuses the write-back rewrite - otherwise immediate write-back would overwrite them,
    ///     irreversibly. Remedy: import logbuch.adi first, then it can be written back.
    /// (2) A backup copy is stored in the 'adi-sicherung' folder — also when QSO are added.
    /// Writing is atomic: written temporarily file, back up the old file, rename. The tempfile
    /// must pass the read-back test; any error leaves the old ADI file unchanged.
    /// </summary>
    public static Result Rewrite(string adiPath, IReadOnlyCollection<LogQso> dbQsos,
        IEnumerable<string> removedKeys, string why, string programVersion, DateTime nowUtc)
    {
        string dir = Path.GetDirectoryName(adiPath) ?? ".";
        Directory.CreateDirectory(dir);

        // Case-insensitive keys keep case differences in call or mode from counting as orphans.
        var dbKeys = new HashSet<string>(dbQsos.Select(Key), StringComparer.OrdinalIgnoreCase);
        // Just-deleted contacts count as known, so their ADI records are dropped instead of
        // blocking the rewrite.
        foreach (var k in removedKeys) dbKeys.Add(k);
        int orphans = 0;
        // An empty file is treated as absent: no orphan check, no backup, and a move instead of a
        // replace.
        bool existed = File.Exists(adiPath) && new FileInfo(adiPath).Length > 0;
        if (existed)
        {
            foreach (var rec in AdifReader.ReadFile(adiPath))
            {
                var q = LogQso.FromFields(rec, 0);
                // Only records with a call and a parsable start can form a comparable key. Other
                // records are never counted.
                if (q.Call.Length > 0 && q.StartUtc.HasValue && !dbKeys.Contains(Key(q))) orphans++;
            }
        }
        // This returns before any backup or write, so the ADI stays untouched.
        if (orphans > 0)
        {
            string msg = $"logbook.adi not synchronized ({why}): {orphans} QSO are only in logbook.adi, not in the database – " +
                         $"ADI unchanged. Remedy: Logbook → ADIF import of logbook.adi.";
            Diagnostics.ZbLog.Info("Logbook", msg);
            return new Result(false, 0, orphans, null, msg);
        }

        string? backup = null;
        if (existed)
        {
            string dir2 = Path.Combine(dir, BackupFolder);
            Directory.CreateDirectory(dir2);
            // Non-alphanumerics become '-' and are trimmed at the ends, so "QSO deleted!" gives
            // "qso-deleted".
            string tag = new string(why.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');
            // Local wall-clock in the name (not UCT): otherwise 02:53 CEST files
            // appear to be “day 1”.
            backup = Path.Combine(dir2, $"logbuch-vor-{tag}-{DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)}.adi");
            // Each clash appends to the previous name: "...-fff.adi", then "...-fff-1.adi", then
            // "...-fff-1-2.adi".
            for (int n = 1; File.Exists(backup); n++) backup = Path.Combine(dir2, Path.GetFileNameWithoutExtension(backup) + "-" + n + ".adi");
            File.Copy(adiPath, backup, overwrite: false);
            // The newest KeepBackups files by write time are kept, with ties broken by name
            // descending. Delete failures are only logged.
            foreach (var old in Directory.GetFiles(dir2, "logbuch-vor-*.adi").OrderByDescending(f => File.GetLastWriteTimeUtc(f)).ThenByDescending(f => f, StringComparer.Ordinal).Skip(KeepBackups))
            {
                try { File.Delete(old); } catch (Exception ex) { Diagnostics.ZbLog.Ignored("AdifSync.Backup", ex); }
            }
        }

        // QSOs without a start sort last, and Id fixes the order among equal starts.
        var ordered = dbQsos.OrderBy(q => q.StartUtc ?? DateTime.MaxValue).ThenBy(q => q.Id).ToList();
        string text = AdifLog.Header(nowUtc, programVersion) + string.Concat(ordered.Select(q => q.ToAdif()));

        string tmp = adiPath + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(text);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
            // Read-back test of the new file before the old one is replaced.
            int check = AdifReader.ReadFile(tmp).Count;
            // A count mismatch throws, so the catch removes the temp file and the old ADI stays.
            if (check != ordered.Count) throw new IOException($"Check: {check} instead of {ordered.Count} QSO in the temporary file");
            // File.Replace needs an existing destination, which is why an absent or empty file
            // takes the move path.
            if (existed) File.Replace(tmp, adiPath, null);
            else File.Move(tmp, adiPath, true);
        }
        catch (Exception ex)
        {
            // A failed cleanup is only logged, so the original error is the one reported.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception tmpEx) { Diagnostics.ZbLog.Ignored("AdifSync.Tmp", tmpEx); }
            Diagnostics.ZbLog.Error("AdifSync", ex);
            return new Result(false, 0, 0, backup, $"logbook.adi not synchronized ({why}): {ex.Message} – old file remains");
        }

        string okMsg = $"logbook.adi synchronized ({why}): {ordered.Count} QSO" + (backup != null ? $", backup {Path.GetFileName(backup)}" : "");
        Diagnostics.ZbLog.Info("Logbook", okMsg);
        return new Result(true, ordered.Count, 0, backup, okMsg);
    }
}
