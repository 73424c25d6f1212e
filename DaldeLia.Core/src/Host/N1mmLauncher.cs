using System.Diagnostics;

namespace DaldeLia.Core.Host;

/// <summary>Decision and helpers for starting N1MM+ from N1MM+ mode (pure logic, unit-testable).</summary>
public static class N1mmLauncher
{
    /// <summary>Process name (without .exe), always checked when testing whether N1MM+ runs.</summary>
    public const string ProcessName = "N1MMLogger.net";
    /// <summary>Default install locations.</summary>
    public static readonly string[] DefaultPaths =
    {
        @"C:\Program Files (x86)\N1MM Logger+\N1MMLogger.net.exe",
        @"C:\Program Files\N1MM Logger+\N1MMLogger.net.exe",
    };
    public const string ExeName = "N1MMLogger.net.exe";

    /// <summary>Which executable: configured (must exist) > first existing default folder >
    /// more (further search, pluggable) > null. null ⇒ do not start.</summary>
    public static string? Find(string configured, Func<string, bool> exists,
        Func<IEnumerable<string>>? more = null)
    {
        // Null becomes empty, and surrounding quotes from a pasted path are removed before the
        // checks.
        configured = (configured ?? "").Trim().Trim('"');
        // A configured path is final. If it is missing, return null and do not fall back to the
        // default folders.
        if (configured.Length > 0) return exists(configured) ? configured : null;
        foreach (var c in DefaultPaths) if (exists(c)) return c;
        // The further search runs only when no default folder matched. Blank entries from it are
        // skipped.
        if (more != null) foreach (var x in more())
            if (!string.IsNullOrWhiteSpace(x) && exists(x)) return x;
        return null;
    }

    /// <summary>Running check keys: the standard process name and, if a path is given,
    /// the process name derived from it (without .exe).</summary>
    public static IEnumerable<string> Names(string? path)
    {
        yield return ProcessName;
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Splitting on both slash kinds gives the file name for either separator, e.g.
            // "D:\N1MM\Logger.exe" → "Logger.exe".
            var f = Path.GetFileName((path ?? "").Trim().Trim('"').Replace('\\', '/').Split('/').Last());
            // ".exe" is stripped case-insensitively: "Logger.EXE" → "Logger".
            var stem = f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? f[..^4] : f;
            // The standard name was already yielded, so it is not checked twice.
            if (stem.Length > 0 && !stem.Equals(ProcessName, StringComparison.OrdinalIgnoreCase))
                yield return stem;
        }
    }

    public enum Outcome { Off, AlreadyRunning, Started, NotFound, Failed }
    public sealed record Result(Outcome Outcome, string? Path, string Message);

    /// <summary>Is N1MM+ already running? <paramref name="anyProcess"/> = process check by name (default: Process.GetProcessesByName).</summary>
    public static bool IsRunning(string? path, Func<string, bool>? anyProcess = null)
    {
        anyProcess ??= n =>
        {
            var ps = Process.GetProcessesByName(n);
            // Only the count is needed, so every returned Process handle is released at once.
            foreach (var p in ps) p.Dispose();
            return ps.Length > 0;
        };
        return Names(path).Any(anyProcess);
    }

    /// <summary>If auto start is on and N1MM+ is not yet running: start N1MM+. Injectable (tests):
    /// exists = file check; more = further search; anyProcess = running check by process name;
    /// start = process start.</summary>
    public static Result Ensure(AppSettings s, Func<string, bool> exists,
        Func<IEnumerable<string>> more, Func<string, bool> anyProcess, Func<string, bool> start)
    {
        if (!s.N1mmAutoStart)
            return new(Outcome.Off, null, "Start N1MM+ automatically: off");
        // null means nothing is configured. The running check then uses only ProcessName, and Find
        // treats null as empty and searches.
        var target = string.IsNullOrWhiteSpace(s.N1mmExePath) ? null : s.N1mmExePath.Trim().Trim('"');
        if (IsRunning(target, anyProcess))
            return new(Outcome.AlreadyRunning, target, "N1MM+ is already running – not started again");
        var exe = Find(target!, exists, more);
        if (exe is null)
            return new(Outcome.NotFound, target, target is not null
                ? "N1MM+ not started: program file “" + target + "” was not found.\n\nFix: Setup → Settings …, category “4a2 N1MM+ mode (N1MM+ button)”, correct the “N1MM+: program file” field (empty = search automatically).\n\nN1MM+ operation is still on."
                : "N1MM+ not started: N1MMLogger.net.exe was not found (default folder "
                  + DefaultPaths[0] + ", registry, Start menu).\n\nFix: Setup → Settings …, category “4a2 N1MM+ mode (N1MM+ button)”, enter “N1MM+: program file”.\n\nN1MM+ operation is still on.");
        try
        {
            return start(exe)
                ? new(Outcome.Started, exe, "N1MM+ started: " + exe)
                : new(Outcome.Failed, exe, "N1MM+ not started: " + exe);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                      or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return new(Outcome.Failed, exe, "N1MM+ not started: " + exe
                + "\n(" + ex.Message + ")\n\nN1MM+ mode is still on.");
        }
    }

    /// <summary>Default start: runs the program with its own folder as working directory.
    /// shell=false: direct process start. Returns true if a process object was returned or the shell was used.</summary>
    public static bool Start(string path, bool shell = true)
    {
        var psi = new ProcessStartInfo(path) { UseShellExecute = shell };
        // The logger runs from its own folder. Empty when the path has no directory part.
        psi.WorkingDirectory = Path.GetDirectoryName(path) ?? "";
        using var p = Process.Start(psi);
        // With shell execute, Process.Start can return null even though a program was launched, so
        // the shell case counts as started.
        return p is not null || shell;
    }
}
