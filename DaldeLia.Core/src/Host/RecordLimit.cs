namespace DaldeLia.Core.Host;

/// <summary>
/// Recording time limit — stops the WAV capture after a set time.
/// Default 10 minutes, chosen by the operator.
/// </summary>
public static class RecordLimit
{
    /// <summary>Default limit: 10 minutes.</summary>
    public const int DefaultMinutes = 10;

    /// <summary>The operator's choices — 0 = no limit (recording runs until stopped).</summary>
    public static readonly int[] Choices = [10, 30, 60, 0];

    /// <summary>
    /// Has the recording reached its limit? Pure — tested without a clock.
    /// 0 = unlimited, never reached.
    /// </summary>
    public static bool Reached(double seconds, int maxMinutes)
        => maxMinutes > 0 && seconds >= maxMinutes * 60d;

    /// <summary>OSD line when the recording ended at its limit.</summary>
    public static string Message(string file, int maxMinutes)
        => $"Recording ended after {maxMinutes} min and saved: {file}";

    /// <summary>Button caption for a limit choice.</summary>
    public static string ChoiceText(int m) => m <= 0 ? "no time limit" : $"end after {m} min";
}
