namespace DaldeLia.Core.Speech;

public static class SpeechKeys
{
    /// <summary>Map an F-key number to a speech action: F2 full frequency, F3 short frequency, F4 mode,
    /// F5 VFO/split, F6 signal, F7 callsign ICAO, F8 country/bearing, F9 UTC time, F10 mute toggle.</summary>
    public static SpeechAction ActionFor(int fKey) => fKey switch
    {
        2 => SpeechAction.FreqFull,
        3 => SpeechAction.FreqShort,
        4 => SpeechAction.Mode,
        5 => SpeechAction.VfoSplit,
        6 => SpeechAction.Signal,
        7 => SpeechAction.CallIcao,
        8 => SpeechAction.CountryBearing,
        9 => SpeechAction.UtcTime,
        10 => SpeechAction.ToggleMute,
        _ => SpeechAction.None,
    };

    /// <summary>F4 is left to a focused combo box or property grid, F2 to a focused grid.</summary>
    public static bool FieldNeeds(FocusKind f, int fKey) => f switch
    {
        FocusKind.ComboBox => fKey == 4,
        FocusKind.Grid => fKey == 2,
        FocusKind.PropertyGrid => fKey == 4,
        _ => false,
    };

    /// <summary>Action for a key, or <see cref="SpeechAction.None"/> when speech is disabled / the
    /// focused field claims the key.</summary>
    public static SpeechAction Decide(int fKey, FocusKind focus, bool enabled)
    {
        // With speech disabled every key passes through, F10 included, so mute cannot be toggled
        // then.
        if (!enabled)
            return SpeechAction.None;
        var action = ActionFor(fKey);
        // A focused field keeps only the keys FieldNeeds lists (F2 in a grid, F4 in combo boxes
        // and property grids); other keys still speak.
        if (action == SpeechAction.None || FieldNeeds(focus, fKey))
            return SpeechAction.None;
        return action;
    }
}
