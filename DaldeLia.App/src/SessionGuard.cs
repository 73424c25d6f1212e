/*
 * Detects whether the previous run ended cleanly by means of a marker file. Begin writes the
 * marker and EndClean deletes it, so a marker found at startup means the last session did not
 * reach EndClean. LogCrash appends entries headed by "=== " to a crash log. When that log is newer
 * than the leftover marker, Begin takes its last entry as CrashInfo. Begin must run before a new
 * marker is written, which it does itself.
 */
using System.Globalization;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Host;

namespace DaldeLia.App;

/// <summary>Session marker + structured crash record: distinguishes a clean shutdown from a crash.</summary>
internal static class SessionGuard {
    private static string Dir => UserDataPath.ProfileDir;
    public static string MarkerPath => Path.Combine(Dir, "sitzung.lauf");
    public static string CrashLogPath => Path.Combine(Dir, "absturz.log");
    public static bool PreviousSessionUnclean { get; private set; }
    public static string? CrashInfo { get; private set; }

    /// <summary>Checks the old session, sets a new marker.</summary>
    public static void Begin() {
        try {
            Directory.CreateDirectory(Dir);
            if (File.Exists(MarkerPath)) {
                PreviousSessionUnclean = true;
                string started = File.ReadAllText(MarkerPath).Trim();
                // A crash log written at or after the marker time belongs to the unclean session.
                // An older log is ignored.
                if (File.Exists(CrashLogPath) && File.GetLastWriteTime(CrashLogPath) >= File.GetLastWriteTime(MarkerPath)) {
                    string[] lines = File.ReadAllLines(CrashLogPath);
                    // Finds the last header written by LogCrash. The header plus the next three
                    // lines, the start of the exception text, become CrashInfo.
                    int i = Array.FindLastIndex(lines, l => l.StartsWith("=== "));
                    if (i >= 0) CrashInfo = string.Join("\n", lines.Skip(i).Take(4));
                }
                // With no matching crash entry, the start time stored in the marker is used
                // instead.
                if (CrashInfo is null && started.Length > 0)
                    CrashInfo = "Session started " + started + ", no error log (hang or force-closed?)";
            }
            // The new marker holds the start time and process ID, which a later Begin reports if
            // this session does not end cleanly.
            File.WriteAllText(MarkerPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " PID " + Environment.ProcessId);
        } catch (Exception ex) { ZbLog.Error("SessionGuard.Begin", ex); }
    }

    /// <summary>Delete the marker = clean end.</summary>
    public static void EndClean() {
        try { File.Delete(MarkerPath); } catch (Exception ex) { ZbLog.Ignored("SessionGuard.EndClean", ex); }
    }

    /// <summary>Structured entry with cause; 1 MB limit.</summary>
    public static void LogCrash(string where, Exception ex) {
        try {
            Directory.CreateDirectory(Dir);
            // Once the log exceeds about 1 MB it is deleted and restarted rather than trimmed, so
            // older entries are lost.
            if (File.Exists(CrashLogPath) && new FileInfo(CrashLogPath).Length > 1_000_000) File.Delete(CrashLogPath);
            string backup = CrashLogPath;
            File.AppendAllText(backup,
                $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} {where}: {ex?.GetType().Name}: {ex?.Message}\n{ex}\n");
        } catch {
            // ignored
        }
    }
}
