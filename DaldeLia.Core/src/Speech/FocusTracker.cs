/*
 * Declares the kinds of focused control and the available speech actions.
 */
namespace DaldeLia.Core.Speech;

public enum FocusKind
{
    Other,
    TextBox,
    ComboBox,
    Grid,
    PropertyGrid,
}

public enum SpeechAction { None, FreqFull, FreqShort, Mode, VfoSplit, Signal, CallIcao, CountryBearing, UtcTime, ToggleMute }
