namespace DaldeLia.Core.Diagnostics;

/// <summary>
/// Throttle diagnostics: while <see cref="Enabled"/>, the engine pushes every load-governor step
/// here; the diagnostics logger drains them (<see cref="TryTake"/>) into its log. The queue keeps
/// the newest <see cref="Capacity"/> events.
/// </summary>
public static class ThrottleDiag
{
    public const int Capacity = 256;
    private static readonly Queue<ThrottleEvent> Events = new();

    public static bool Enabled { get; set; }

    public static void Push(in ThrottleEvent e)
    {
        lock (Events)
        {
            if (Events.Count >= Capacity) Events.Dequeue();
            Events.Enqueue(e);
        }
    }

    public static bool TryTake(out ThrottleEvent e)
    {
        lock (Events)
        {
            if (Events.Count > 0) { e = Events.Dequeue(); return true; }
            e = default;
            return false;
        }
    }

    /// <summary>Short key of a reason for log lines ("load_high").</summary>
    public static string Text(ThrottleReason r)
    {
        var s = r.ToString();
        var sb = new System.Text.StringBuilder(s.Length + 4);
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && char.IsUpper(s[i])) sb.Append('_');
            sb.Append(char.ToLowerInvariant(s[i]));
        }
        return sb.ToString();
    }
}
