namespace DaldeLia.Core.Diagnostics;

/// <summary>Diagnostic log of the whole program: one line per event in the profile's
/// diagnose.log (rotated by <see cref="RotatingLog"/>). Writes nothing in no-save mode.</summary>
public static class ZbLog
{
    public const long MaxBytes = 2_000_000;

    public static string FilePath => Path.Combine(Host.UserDataPath.ProfileDir, "diagnose.log");

    public static void Info(string src, string msg) => Write("INFO", src, msg);

    public static void Error(string src, Exception ex) => Write("ERROR", src, ex.ToString());

    /// <summary>An exception that was caught on purpose: logged briefly, never raised.</summary>
    public static void Ignored(string src, Exception ex) => Write("IGNORED", src, ex.GetType().Name + ": " + ex.Message);

    private static void Write(string level, string src, string msg)
    {
        if (Host.UserDataPath.IsIsolated) return;
        RotatingLog.Append(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{src}] {msg}", MaxBytes);
    }
}
