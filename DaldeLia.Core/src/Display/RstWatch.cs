namespace DaldeLia.Core.Display;

/// <summary>
/// Callers' last RST reports overlaid ON the label column: each caller we heard most recently
/// shows its RST up at the caller's own signal height, rank 1 biggest brightest and pinned
/// NEWEST-first, ranks 2–4 smaller and dimmer while unfaded. Purely a view overlay — rows,
/// copy and combo are untouched.
///
/// RST capture is word-triggered: the first decoded word names the caller row (bare callsign),
/// the next decoded word is its report (599/5NN).
/// </summary>
public sealed class RstWatch
{
    public double CallWindowSec { get; set; } = 10;
    public int Keep { get; set; } = 4;                       // last N callers, newest first

    /// <summary>One watched report.</summary>
    public sealed record Report(string Call, string Word, double Sec, int RowKey);

    /// <summary>
    /// Holds, per row, the last accepted callsign and when it was heard. The entry stays after a
    /// report, so a repeat report within the window replaces the earlier one.
    /// </summary>
    private readonly Dictionary<int, (string Call, double Sec)> _lastCall = new();
    private readonly List<Report> _reports = new();
    public IReadOnlyList<Report> Reports => _reports;

    /// <summary>Bumped whenever the report list changes.</summary>
    public int Version { get; private set; }

    /// <summary>Own callsign as entered — already-done callers filter out.</summary>
    public string? OwnerCall { get; set; }

    /// <summary>True for an RST token (contest 5NN or run-together 599).</summary>
    public static bool IsRst(string w) => w is "599" or "5NN";

    /// <summary>
    /// Feed one decoded word for a row. Callers: a bare callsign that is not blocked-clutter and
    /// not us. RST reports: 599/5NN within the call window of that caller.
    /// </summary>
    public void OnWord(int rowKey, string? word, double sec)
    {
        if (string.IsNullOrEmpty(word)) return;
        var w = word.Trim().ToUpperInvariant();
        if (w.Length == 0) return;
        if (IsRst(w))
        {
            // A report keeps the callsign from the call step even if the decoder has since
            // decayed it to Pending and hides it (e.g. the reply goes silent right after).
            if (!_lastCall.TryGetValue(rowKey, out var c) || sec - c.Sec > CallWindowSec || sec < c.Sec) return;
            Add(new Report(c.Call, w, sec, rowKey)); return;
        }
        // Other words are ignored without clearing the pending call, so words between the call and
        // the report do not break the pairing.
        if (!DaldeLia.Core.Spots.CallsignParser.IsCallsign(w) || DaldeLia.Core.Spots.CallFilter.IsBlocked(w)) return;
        // The own call is matched by base call, ignoring case.
        if (OwnerCall is not null &&
            string.Equals(DaldeLia.Core.Spots.ScpDatabase.BaseCall(w),
                          DaldeLia.Core.Spots.ScpDatabase.BaseCall(OwnerCall), StringComparison.OrdinalIgnoreCase)) return;
        // A newer callsign on the same row replaces the pending one.
        _lastCall[rowKey] = (w, sec);
    }

    /// <summary>New report from a worked call: newest first, earlier report for that call replaced.</summary>
    private void Add(Report r)
    {
        int i = _reports.FindIndex(x => x.Call == r.Call);
        if (i >= 0) _reports.RemoveAt(i);
        _reports.Insert(0, r);
        while (_reports.Count > Math.Max(1, Keep)) _reports.RemoveAt(_reports.Count - 1);
        Version++;
    }

    /// <summary>The caller's newest report and its rank, or null.</summary>
    public (Report Report, int Rank)? For(string? call)
    {
        if (call is null) return null;
        for (int i = 0; i < _reports.Count; i++)
            if (string.Equals(_reports[i].Call, call, StringComparison.OrdinalIgnoreCase)) return (_reports[i], i);
        return null;
    }

    /// <summary>
    /// Alpha for a watched report in its column: bigger/brighter ranking, then a slow fade
    /// (120 s to the floor) so a stale pile-up dims rather than vanishing. Floor 0.15.
    /// </summary>
    public static double Alpha(int rank, double ageSec, double fadeSec = 120)
    {
        // Rank is 0-based. Rank 1 at 60 s gives 0.75 × 0.625 ≈ 0.47. Rank 3 past 120 s gives about
        // 0.11, which is raised to the 0.15 floor.
        double baseA = rank switch { 0 => 1.0, 1 => 0.75, 2 => 0.6, _ => 0.45 };
        double fade = 1.0 - 0.75 * Math.Clamp(ageSec / Math.Max(1, fadeSec), 0, 1);
        return Math.Clamp(baseA * fade, 0.15, 1.0);
    }

    public void Clear() { _lastCall.Clear(); _reports.Clear(); Version++; }
    /// <summary>
    /// Drops only the pending call. Reports stay and Version does not change.
    /// </summary>
    public void Forget(int rowKey) => _lastCall.Remove(rowKey);
}
