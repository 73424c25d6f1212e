namespace DaldeLia.Core.Host;

/// <summary>Where the program keeps its files (logbook, lists, caches, diagnose.log):
/// Documents\DaldeLia. With --no-save or the environment variable ZB_NO_SAVE_PATH the session is
/// isolated: its files live under that root and no state of the normal profile is touched.</summary>
public static class UserDataPath
{
    private static string? _root = NonEmpty(Environment.GetEnvironmentVariable("ZB_NO_SAVE_PATH"));

    /// <summary>Root of an isolated session, null in a normal one.</summary>
    public static string? Root => _root;

    public static bool IsIsolated => _root != null;

    public static string ProfileDir => _root != null
        ? Path.Combine(_root, "DaldeLia")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DaldeLia");

    /// <summary>--no-save: isolates the session under a fresh temporary root.</summary>
    public static void Isolate(string? root = null)
        => _root = root ?? Path.Combine(Path.GetTempPath(), "DaldeLia-nosave-" + System.Diagnostics.Process.GetCurrentProcess().Id);

    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
