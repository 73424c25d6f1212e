/*
 * Keeps two sets of known callsigns, one from MASTER.DTA data and one from N1MM master.scp text.
 * The loaders split file bytes or in-memory lists into callsign-shaped words, filter them through
 * CallsignParser, and store them in the matching set. Lookups try the exact call first and then
 * its BaseCall, and also consult MarkedCalls and LogbookCalls. SureSource and QualityText name
 * where a call was found, and the path helpers list the usual places to look for the files.
 * Current holds the active instance that CallsignParser.IsListedSpecial reads.
 */
using System.Text;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Spots;

public sealed class ScpDatabase
{
    public const string LabelDta = "MASTER.DTA";
    public const string LabelMarked = "Watch list";
    public const string LabelScp = "master.scp";

    /// <summary>
    /// Segments BaseCall drops; this set also holds A, QRPP and LH.
    /// </summary>
    static readonly HashSet<string> PortableSuffix = new(StringComparer.Ordinal)
    {
        "P", "M", "MM", "AM", "QRP", "A", "QRPP", "LH",
    };
    /// <summary>
    /// Volatile so a reference assigned on one thread is seen by readers on others; it stays null
    /// until assigned, which is why callers use ?. on it.
    /// </summary>
    public static volatile ScpDatabase Current;
    /// <summary>
    /// Count covers only the MASTER.DTA set; ScpCount covers only the master.scp set.
    /// </summary>
    public int Count => _calls.Count;
    public int ScpCount => _n1mm.Count;
    // MASTER.DTA and master.scp (N1MM) are kept separately; the checks combine both.
    readonly HashSet<string> _calls = new(StringComparer.Ordinal);
    readonly HashSet<string> _n1mm = new(StringComparer.Ordinal);
    public string Source { get; private set; } = "";
    public string ScpSource { get; private set; } = "";

    /// <summary>
    /// Trims and uppercases each entry and drops those under three characters; unlike ParseInto, it
    /// does not check callsign shape.
    /// </summary>
    public static ScpDatabase FromCalls(IEnumerable<string> calls)
    {
        var db = new ScpDatabase();
        foreach (var raw in calls)
        {
            var call = raw.Trim().ToUpperInvariant();
            if (call.Length >= 3)
                db._calls.Add(call);
        }
        return db;
    }

    public static ScpDatabase Load(string path) => LoadAll(path, null);

    /// Text master.scp is an N1MM file; its lines commented with # or //
    /// are skipped when it is read.
    public static bool IsScpText(string path) =>
        string.Equals(Path.GetExtension(path), ".scp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The dta path picks its set by extension, so a .scp file passed as dta fills the N1MM set.
    /// The scp file is parsed only when it is a different path (case-insensitive), so the same file
    /// is never read twice. Source falls back to ScpSource, so LoadAll("master.scp", null) reports
    /// that path for both. File errors are not caught here.
    /// </summary>
    public static ScpDatabase LoadAll(string dta, string scp)
    {
        var db = new ScpDatabase();
        if (!string.IsNullOrEmpty(dta))
        {
            var target = IsScpText(dta) ? db._n1mm : db._calls;
            ParseInto(IsScpText(dta) ? ScpTextBytes(dta) : File.ReadAllBytes(dta), target);
            if (IsScpText(dta)) db.ScpSource = dta; else db.Source = dta;
        }
        if (!string.IsNullOrEmpty(scp) &&
            !string.Equals(scp, dta, StringComparison.OrdinalIgnoreCase))
        {
            ParseInto(ScpTextBytes(scp), db._n1mm);
            db.ScpSource = scp;
        }
        if (db.Source.Length == 0)
            db.Source = db.ScpSource;
        return db;
    }

    /// <summary>
    /// Latin1 maps each character back to one byte. Comment lines are removed after their leading
    /// whitespace, and the rest are joined with '\n', which ParseInto treats as a separator.
    /// </summary>
    static byte[] ScpTextBytes(string path)
    {
        var clean = File.ReadAllLines(path, Encoding.Latin1)
            .Where(l => { var t = l.TrimStart(); return !t.StartsWith('#') && !t.StartsWith("//", StringComparison.Ordinal); });
        return Encoding.Latin1.GetBytes(string.Join('\n', clean));
    }

    public static ScpDatabase FromCalls(IEnumerable<string> dta, IEnumerable<string> scp)
    {
        var db = FromCalls(dta);
        foreach (var raw in scp)
        {
            var c = raw.Trim().ToUpperInvariant();
            if (c.Length >= 3) db._n1mm.Add(c);
        }
        return db;
    }

    /// <summary>
    /// Fills the MASTER.DTA set only.
    /// </summary>
    public static ScpDatabase Parse(byte[] data)
    {
        var db = new ScpDatabase();
        ParseInto(data, db._calls);
        return db;
    }

    // Bytes outside the callsign alphabet separate the tokens.
    static void ParseInto(byte[] data, HashSet<string> calls)
    {
        // Each byte becomes a char, and lowercase ASCII is folded up by subtracting 32. Only A–Z,
        // 0–9 and '/' build a token; any other byte ends it.
        var sb = new StringBuilder(16);
        void Flush()
        {
            // The 3–14 length range matches what IsCallsign accepts. A token is kept if it passes
            // IsCallsign itself or if its BaseCall does.
            if (sb.Length >= 3 && sb.Length <= 14)
            {
                var w = sb.ToString();
                // Count only actual callsigns or rows whose base call is one.
                if (CallsignParser.IsCallsign(w) || CallsignParser.IsCallsign(BaseCall(w)))
                    calls.Add(w);
            }
            sb.Clear();
        }
        foreach (var b in data)
        {
            char c = (char)b;
            if (c >= 'a' && c <= 'z') c = (char)(c - 32);
            bool keep = c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '/';
            if (keep)
            {
                // Once the builder holds 20 characters, the next kept character clears it and is
                // itself lost. A 25-character run therefore yields only its last four characters
                // as a token.
                if (sb.Length < 20) sb.Append(c); else sb.Clear();
            }
            else Flush();
        }
        // Flushes a token that runs to the end of the data without a separator.
        Flush();
    }

    // Drops portable suffixes (/P /M /MM) and extra prefixes around the call.
    public static string BaseCall(string call)
    {
        if (!call.Contains('/'))
            return call;
        // Empty segments from doubled or edge slashes are dropped.
        var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Keep the longest segment that is a callsign; portable suffixes
        // and digit-only segments are skipped.
        string best = "";
        // The longest segment passing IsCallsign wins, and the first one wins a tie. For
        // "F/K1ABC/P", P is a portable suffix, F is too short to be a call, and K1ABC is returned.
        foreach (var p in parts)
        {
            if (PortableSuffix.Contains(p)) continue;
            if (p.All(char.IsDigit)) continue;
            if (CallsignParser.IsCallsign(p) && p.Length > best.Length) best = p;
        }
        return best.Length > 0 ? best : call; // unknown format — the original
    }

    /// <summary>
    /// Checks the three sets with the exact call, then with its base call. The logbook is asked
    /// only about the call as given.
    /// </summary>
    public bool Contains(string call)
    {
        if (string.IsNullOrEmpty(call)) return false;
        if (_calls.Contains(call) || MarkedCalls.Contains(call) || _n1mm.Contains(call))
            return true;
        var baseCall = BaseCall(call);
        if (baseCall != call && (_calls.Contains(baseCall) || MarkedCalls.Contains(baseCall) ||
                                 _n1mm.Contains(baseCall)))
            return true;
        return LogbookCalls.Contains(call);
    }
    /// <summary>
    /// Looks only in the N1MM set, first the exact call and then the base call.
    /// </summary>
    public bool InScp(string call)
    {
        if (string.IsNullOrEmpty(call)) return false;
        if (_n1mm.Contains(call)) return true;
        var baseCall = BaseCall(call);
        return baseCall != call && _n1mm.Contains(baseCall);
    }
    // Names the list in which the call was found.
    public static string SureSource(string call, ScpDatabase db)
    {
        // Sources are tried in this order: MASTER.DTA, watch list (exact or base), master.scp,
        // logbook. With a null db, only the watch list and logbook are checked.
        if (string.IsNullOrEmpty(call)) return null;
        if (db != null && db.InMaster(call)) return LabelDta;
        if (MarkedCalls.Contains(call) || MarkedCalls.Contains(BaseCall(call))) return LabelMarked; // our list
        if (db != null && db.InScp(call)) return LabelScp; // N1MM master.scp
        return LogbookCalls.Contains(call) ? "Logbook" : null;
    }
    /// <summary>
    /// Sure adds its source label when one is found; any value other than Sure or Normal gets the
    /// uncertain text.
    /// </summary>
    public static string QualityText(CallQuality q, string call, ScpDatabase db) =>
        q switch
        {
            CallQuality.Sure => SureSource(call, db) is { } src
                ? $"sure ({src})"
                : "sure",
            CallQuality.Normal =>
                "decoded (after DE/CQ or repeated), not in MASTER.DTA/watch list/master.scp/logbook – will not be spotted",
            _ => "uncertain (heard once)",
        };
    public bool InMaster(string call)
    {
        if (string.IsNullOrEmpty(call)) return false;
        if (_calls.Contains(call)) return true;
        var baseCall = BaseCall(call);
        return baseCall != call && _calls.Contains(baseCall);
    }

    /// <summary>Usual places: next to the exe, Win-Test, WriteLog, My Documents, AppData.</summary>
    public static IEnumerable<string> CandidatePaths(string exeDir)
    {
        // Lists non-.scp paths first and .scp paths last, keeping their order within each group.
        // The paths are not checked for existence.
        var all = AllCandidates(exeDir).ToList();
        return all.Where(p => !IsScpText(p)).Concat(all.Where(IsScpText));
    }

    /// <summary>Only N1MM+'s machine master.scp.</summary>
    public static IEnumerable<string> N1mmScpPaths()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Distinct drops the repeat when MyDocuments equals the profile's Documents folder; empty
        // folder results are skipped.
        foreach (var h in new[] { home,
                                      string.IsNullOrEmpty(profile) ? "" : Path.Combine(profile, "Documents"),
                                      appData }.Distinct())
        {
            if (!string.IsNullOrEmpty(h))
                yield return Path.Combine(h, "N1MM Logger+", "SupportFiles", LabelScp);
        }
    }

    static IEnumerable<string> AllCandidates(string exeDir)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        // Includes exeDir's parent; a null from GetDirectoryName becomes "" and is filtered out
        // below.
        string[] dirs =
        {
            exeDir,
            Path.GetDirectoryName(exeDir) ?? "",
            Path.Combine(home, "N1MM Logger+", "SupportFiles"),
            Path.Combine(appData, "N1MM Logger+", "SupportFiles"),
            Path.Combine(pf86, "Win-Test"),
            Path.Combine(pf, "Win-Test"),
            Path.Combine(pf86, "WriteLog", "Programs"),
        };
        // Each folder yields four names; on a case-insensitive file system, MASTER.DTA and
        // master.dta point to the same file.
        foreach (var d in dirs.Where(d => !string.IsNullOrEmpty(d)))
            foreach (var name in new[] { LabelDta, "master.dta", "MASTER.SCP", LabelScp })
                yield return Path.Combine(d, name);
    }
}
