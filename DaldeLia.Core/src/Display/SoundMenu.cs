namespace DaldeLia.Core.Display;

/// <summary>
/// Windows sound programs started from ours: the sound settings and the Sound control panel.
/// </summary>
public static class SoundMenu
{
    /// <summary>Tests intercept the started program instead of opening it, exactly once per call.</summary>
    public static Action<System.Diagnostics.ProcessStartInfo>? TestLauncher;

    /// <summary>
    /// The index into this array is what StartInfo and Launch take. An index out of range throws
    /// before Launch's try block.
    /// </summary>
    public static readonly (string Label, string Target, string Args)[] Entries =
    [
        ("Sound settings",       "ms-settings:sound", ""),
        ("Sound control panel",  "control.exe", "mmsys.cpl"),
    ];

    /// <summary>
    /// Shell execute is needed so the ms-settings: URI and control.exe are handed to the Windows
    /// shell.
    /// </summary>
    public static System.Diagnostics.ProcessStartInfo StartInfo(int i) =>
        new(Entries[i].Target, Entries[i].Args) { UseShellExecute = true };

    /// <summary>Starts one entry; returns the text of a failure or null.</summary>
    public static string? Launch(int i)
    {
        var info = StartInfo(i);
        // With the hook set, nothing is started and no failure text is returned.
        if (TestLauncher != null) { TestLauncher(info); return null; }
        // The Process object is disposed at once; the started program keeps running. A null return
        // is tolerated by using.
        try { using var _ = System.Diagnostics.Process.Start(info); return null; }
        catch (Exception ex) { return $"{Entries[i].Label} could not be opened: {ex.Message}"; }
    }

    /// <summary>Lamp colour: on, off, or not available.</summary>
    public static (int r, int g, int b) Lamp(bool on, bool available) =>
        !available ? StyleA2.LampNa : on ? StyleA2.LampOn : StyleA2.LampOff;

    /// <summary>
    /// Square box for the icon: left of the chevron (or the right margin), above the lamp,
    /// at least 6 px and at most <paramref name="maxSide"/>, centred where there is room.
    /// </summary>
    public static (int x, int y, int side) IconBox(int width, int height, int lampTop, int chevronLeft,
        int maxSide, int margin, int top)
    {
        // Example: width 100, margin 4, no chevron, lampTop 40, top 4, maxSide 24 gives right 96,
        // room 92, tall 35, side 24, x = 38, y = 9.
        var right = chevronLeft > 0 ? chevronLeft - margin : width - margin;
        var room = right - margin;
        var tall = lampTop - 1 - top;
        var side = Math.Max(6, Math.Min(maxSide, Math.Min(room, tall)));
        var centre = (margin + right) / 2;
        var x = Math.Max(margin, Math.Min(centre - side / 2, right - side));
        // When the 6 px floor exceeds tall, the box starts at top instead of moving above it. In
        // the same way, x never goes left of margin.
        var y = Math.Max(top, top + (tall - side) / 2);
        return (x, y, side);
    }

    public const string Tip =
        "TONE (speaker) = {0}\nLamp green = tone on, dark = tone off\n▾ at the bottom right: tone mode (same list under Settings → TONE)\n" +
        "Right-click: open the Windows sound settings or the Sound control panel";
}
