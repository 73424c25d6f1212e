using System.Collections.Concurrent;
using System.IO;

namespace DaldeLia.Core.Spots;

/// <summary>Mark known calls – shown as known and spotted in normal mode too.</summary>
public static class MarkedCalls
{
    /// <summary>
    /// Used as a set so that Contains reads without taking the lock. All writes go through _lock.
    /// </summary>
    static readonly ConcurrentDictionary<string, byte> _set = new(StringComparer.Ordinal);
    static readonly object _lock = new();
    public static string Path { get; private set; }
    public static void Enable(string path)
    {
        lock (_lock)
        {
            // Path is set first. A null path disables the list, and Contains, Add and Remove then
            // return false.
            Path = path;
            // Each Enable starts empty. A missing file gives an empty list, and a read error keeps
            // whatever was added before it.
            _set.Clear();
            if (path is null) return;
            try
            {
                if (File.Exists(path))
                    foreach (var l in File.ReadAllLines(path))
                    {
                        var c = l.Trim().ToUpperInvariant();
                        if (c.Length >= 3) _set.TryAdd(c, 0);
                    }
            }
            catch (Exception ex) { Diagnostics.ZbLog.Error("MarkedCalls.Enable", ex); }
        }
    }
    public static bool Contains(string call) =>
        Path is not null && !string.IsNullOrEmpty(call) && _set.ContainsKey(call);

    public static IReadOnlyCollection<string> All => _set.Keys.ToList();

    /// Add call. Manual entry (manual=true) accepts any entry of three or
    /// more characters holding both a digit and a letter. Other adds must be
    /// strict callsigns, so that pasted noise is not taken as a call.
    public static bool Add(string call, bool manual = false)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        var ok = manual
            ? call.Length >= 3 && call.Any(char.IsAsciiDigit) &&
              call.Any(char.IsAsciiLetterUpper)
            : CallsignParser.IsCallsign(call);
        // Validation runs before the lock is taken. Non-manual adds must pass IsCallsign.
        if (Path is null || call.Length == 0 || !ok) return false;
        lock (_lock)
        {
            // A duplicate returns false and leaves the file untouched.
            if (!_set.TryAdd(call, 0)) return false;
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, call + Environment.NewLine);
            }
            catch (Exception ex) { Diagnostics.ZbLog.Error("MarkedCalls.Add", ex); }
            // Returns true even when the file write failed; the call stays in memory.
            return true;
        }
    }

    /// Remove a call from the save-list (and file).
    public static bool Remove(string call)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        if (Path is null || call.Length == 0) return false;
        lock (_lock)
        {
            if (!_set.TryRemove(call, out _)) return false;
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                var keep = File.Exists(Path)
                    ? File.ReadAllLines(Path).Where(l =>
                        !string.Equals(l.Trim(), call,
                            StringComparison.OrdinalIgnoreCase)).ToList()
                    : new List<string>();
                // Writing to a temp file and then moving it over the list means a failed write
                // leaves the old file in place.
                var tmp = Path + ".tmp";
                File.WriteAllLines(tmp, keep);
                File.Move(tmp, Path, true);
            }
            catch (Exception ex) { Diagnostics.ZbLog.Error("MarkedCalls.Remove", ex); }
            return true;
        }
    }

    /// Toggle mode for UI/middle mouse:
    /// not in list → add manual, in list → remove.
    public static bool Toggle(string call)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        // Returns true when the call ends up in the list. A successful remove returns false.
        return Contains(call) ? !Remove(call) : Add(call, manual: true);
    }
}
