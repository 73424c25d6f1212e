using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Host;

namespace DaldeLia.App;

/// <summary>Own log file in addition to OutputDebugString, because not every session has a debugger attached. Size limited by <see cref="MaxBytes"/>.</summary>
internal static class DiagnosticsLog {
    public const long MaxBytes = 2_000_000;

    public static string FilePath => Path.Combine(UserDataPath.ProfileDir, "diagnose.log");
    /// <summary>
    /// Every append passes the 2,000,000-byte limit on to RotatingLog.
    /// </summary>
    public static void Append(string line) => RotatingLog.Append(FilePath, line, MaxBytes);
}
