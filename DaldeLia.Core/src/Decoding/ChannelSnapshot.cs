/*
 * Bundles one channel's state into a positional record; the later members are optional and default
 * to empty text, zero totals, null quality maps and MeasureFresh set to true.
 */
namespace DaldeLia.Core.Decoding;

/// <summary>
/// Record equality compares the quality dictionaries by reference, not by their contents.
/// </summary>
public sealed record ChannelSnapshot(
    int Id,
    double FrequencyHz,
    double Wpm,
    double SnrDb,
    bool KeyDown,
    string Text,
    long TextTotal,
    double Confidence,
    bool Visible,
    string Pending = "",
    double WordConfidence = 0.0,
    string Mode = "CW",
    string CallText = "",
    long CallTextTotal = 0,
    IReadOnlyDictionary<string, double>? CallQuality = null,
    IReadOnlyDictionary<string, double>? WordQuality = null,
    IReadOnlyDictionary<string, float[]>? CharQuality = null,
    bool MeasureFresh = true);
