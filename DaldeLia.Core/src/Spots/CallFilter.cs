using System.Text.RegularExpressions;
using DaldeLia.Core.Host;

namespace DaldeLia.Core.Spots;

/// <summary>
/// Calls that are never shown or spotted: the user's block list (blacklist.txt in the profile,
/// one call per line, editable by hand), the list shipped beside the program (blacklist.txt in
/// the program folder: illegal beacons), and grid locators read as calls.
/// </summary>
public static class CallFilter
{
    private static readonly object Lock = new();
    private static readonly Regex Locator = new("^[A-R]{2}[0-9]{2}([A-X]{2})?$", RegexOptions.Compiled);
    private static volatile HashSet<string> _user = new(StringComparer.Ordinal);
    private static HashSet<string>? _shipped;
    private static string? _userPath;
    private static DateTime _userStamp;
    private static int _checkedAt;

    private static string UserPath => Path.Combine(UserDataPath.ProfileDir, "blacklist.txt");

    public static bool IsBlocked(string call) => BlockReason(call) != null;

    /// <summary>Null when not blocked; "List" (the user's list, the only one the user can lift),
    /// "Locator", or "Beacon" (the shipped list).</summary>
    public static string? BlockReason(string call)
    {
        if (string.IsNullOrEmpty(call)) return null;
        var c = call.Trim().ToUpperInvariant();
        if (User().Contains(c)) return "List";
        if (c.Length is 4 or 6 && Locator.IsMatch(c)) return "Locator";
        if (Shipped().Contains(c)) return "Beacon";
        return null;
    }

    /// <summary>Adds the call to the user's list; an error text, or null when done.</summary>
    public static string? AddToUserList(string call)
    {
        var c = (call ?? "").Trim().ToUpperInvariant();
        if (c.Length == 0) return "no callsign";
        lock (Lock)
        {
            try
            {
                var path = UserPath;
                if (Read(path).Contains(c, StringComparer.OrdinalIgnoreCase)) return null;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A file that does not end in a line break gets one first.
                bool nl = File.Exists(path) && new FileInfo(path).Length > 0 && !File.ReadAllText(path).EndsWith("\n");
                File.AppendAllText(path, (nl ? Environment.NewLine : "") + c + Environment.NewLine);
                Reloaded(path);
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
        }
    }

    /// <summary>Removes the call from the user's list; an error text, or null when done.</summary>
    public static string? RemoveFromUserList(string call)
    {
        var c = (call ?? "").Trim().ToUpperInvariant();
        lock (Lock)
        {
            try
            {
                var path = UserPath;
                if (!File.Exists(path)) return null;
                var lines = File.ReadAllLines(path).ToList();
                // Comments and other lines stay as the user wrote them.
                if (lines.RemoveAll(l => string.Equals(l.Trim(), c, StringComparison.OrdinalIgnoreCase)) == 0) return null;
                File.WriteAllLines(path, lines);
                Reloaded(path);
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
        }
    }

    /// <summary>A logged QSO proves the call real: it leaves the user's list. Returns what was
    /// done (or why it failed), null when the call was not on the list.</summary>
    public static string? OnQsoSaved(string call)
    {
        var c = (call ?? "").Trim().ToUpperInvariant();
        if (c.Length == 0 || !User().Contains(c)) return null;
        return RemoveFromUserList(c) is { } err
            ? $"{c} is on the block list, which could not be changed: {err}"
            : $"{c} removed from the block list (QSO logged)";
    }

    /// <summary>The user's list, re-read when the file changed (checked at most every 2 s).</summary>
    private static HashSet<string> User()
    {
        int now = Environment.TickCount;
        var path = UserPath;
        if (path == _userPath && unchecked(now - _checkedAt) < 2000) return _user;
        lock (Lock)
        {
            _checkedAt = now;
            var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (path != _userPath || stamp != _userStamp) Load(path, stamp);
            return _user;
        }
    }

    private static HashSet<string> Shipped()
    {
        if (_shipped != null) return _shipped;
        var set = new HashSet<string>(StringComparer.Ordinal);
        try { foreach (var l in Read(Path.Combine(AppContext.BaseDirectory, "blacklist.txt"))) set.Add(l.Trim().ToUpperInvariant()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diagnostics.ZbLog.Ignored("CallFilter.Shipped", ex); }
        return _shipped = set;
    }

    private static void Load(string path, DateTime stamp)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        try { foreach (var l in Read(path)) set.Add(l.Trim().ToUpperInvariant()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diagnostics.ZbLog.Ignored("CallFilter.Load", ex); }
        _user = set; _userPath = path; _userStamp = stamp;
    }

    /// <summary>The list's calls; blank lines and lines starting with '#' or ';' are left out.</summary>
    private static List<string> Read(string path) =>
        !File.Exists(path) ? new List<string>()
        : File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#' && l[0] != ';').ToList();

    private static void Reloaded(string path)
    {
        Load(path, File.GetLastWriteTimeUtc(path));
        _checkedAt = Environment.TickCount;
    }
}
