namespace DaldeLia.Core.Sources;

/// <summary>SDRplay API assistance for the Sources settings page: whether to show
/// the 'Search for API' button and which state is shown there. The decision logic
/// is here as a pure function so it is testable.</summary>
public static class SdrPlayAssistant
{
    /// <summary>The button only when there is something for it to do, and not
    /// after having once hidden it at startup. <paramref name="atStartup" /> tells
    /// the startup check apart from a user opening the page – that is an explicit
    /// wish and may show again, the startup hint may not.</summary>
    public static bool ShouldShow(
        SdrPlayApiState api, bool devicePresent, bool rspSelected, bool atStartup, bool startupHintDismissed)
    {
        // An installed API never shows the button, whatever the other flags are.
        if (api == SdrPlayApiState.Installed) return false;
        // Either a detected device or an RSP chosen as source is enough to show it.
        if (!devicePresent && !rspSelected) return false;
        // A dismissal only suppresses the startup check. Opening the page (atStartup false) still
        // shows the button.
        if (atStartup && startupHintDismissed) return false;
        return true;
    }

    /// <summary>What the file state means on this machine. <paramref name="dllPath" />
    /// is where the API was found (registry or standard path) and
    /// <paramref name="fileVersion100" /> its file version as 100 × major + minor
    /// (315 = API 3.15); null if unknown.
    ///
    /// A dll that is present with a version from 3.08 on, or of unknown version,
    /// counts as <see cref="SdrPlayApiState.Installed" />.</summary>
    public static SdrPlayApiState StateOf(string? dllPath, int? fileVersion100)
    {
        if (dllPath == null) return SdrPlayApiState.Missing;
        // TooOld applies only to major 3 below 308, such as 307. Other majors (207, 400) and a
        // null version count as Installed.
        if (fileVersion100 is { } v && v / 100 == 3 && v < SdrPlayLayout.MinApi100) return SdrPlayApiState.TooOld;
        return SdrPlayApiState.Installed;
    }

    /// <summary>Current probe read-only: one locator query of the dll
    /// (<see cref="SdrPlayLocator.Find" />) plus its file version. No loading of
    /// the dll, no device enumeration.</summary>
    public static SdrPlayApiState Probe()
    {
        string? path = SdrPlayLocator.Find(); // single dll query for both the state and the version readout
        // The version is only read when a path was found. With no path, the state is Missing
        // without a file access.
        return StateOf(path, path is null ? null : SdrPlayLocator.FileVersion100(path));
    }
}
