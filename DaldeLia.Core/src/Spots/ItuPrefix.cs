/*
 * Rejects decoded calls whose first two characters cannot begin an allocated prefix. It uses a
 * table that maps each first character to the second characters allowed after it. IsValid first
 * chooses which slash part to test, then looks up that pair.
 */
namespace DaldeLia.Core.Spots;

/// <summary>
/// Callsign prefix check: the first two characters of the base call must be an
/// allocated prefix start. A decoded callsign whose prefix lies outside these is a
/// decoding error, not a real station.
/// </summary>
public static class ItuPrefix
{
    // 2nd-character set for each 1st character.
    private static readonly Dictionary<char, string> Second = new()
    {
        ['A'] = Letters + "23456789", ['B'] = Letters + "0123456789",
        ['C'] = Letters + "23456789", ['D'] = Letters + "23456789",
        ['E'] = Letters + "234567", ['F'] = Letters + "0123456789",
        ['G'] = Letters + "0123456789", ['H'] = Letters + "2346789",
        ['I'] = Letters + "0123456789", ['J'] = Letters + "2345678",
        ['K'] = Letters + "0123456789", ['L'] = Letters + "23456789",
        ['M'] = Letters + "0123456789", ['N'] = Letters + "0123456789",
        ['O'] = Letters, ['P'] = Letters + "23456789",
        ['R'] = Letters + "0123456789", ['S'] = Letters + "2356789",
        ['T'] = Letters + "2345678", ['U'] = Letters,
        ['V'] = Letters + "2345678", ['W'] = Letters + "0123456789",
        ['X'] = Letters, ['Y'] = Letters + "23456789",
        ['Z'] = Letters + "2368",
        ['2'] = Letters, ['3'] = Letters, ['4'] = Letters, ['5'] = Letters, ['6'] = Letters,
        ['7'] = Letters, ['8'] = Letters, ['9'] = Letters,
    };

    /// <summary>
    /// Because this is a const, the Second initializer above sees its value; a static readonly
    /// field there would still be null when Second is built, leaving only the digits.
    /// </summary>
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>True if the call's first two characters are an allocated prefix start.</summary>
    public static bool IsValid(string call)
    {
        if (string.IsNullOrEmpty(call)) return false;
        var basePart = call;
        // A leading slash is not split off, so "/" becomes the first character and the call fails.
        int slash = call.IndexOf('/');
        if (slash > 0)
        {
            var prefix = call[..slash];
            // A short part before the slash that is not itself a call, such as DL in DL/G4ABC, is
            // the part tested; a longer or call-like part defers to the database's base call.
            basePart = CallsignParser.IsCallsign(prefix) ||
                prefix.Length > 4 ? ScpDatabase.BaseCall(call) : prefix;
        }
        if (basePart.Length < 2) return false;
        // First characters missing from the table, such as Q, 0 and 1, are never valid.
        if (!Second.TryGetValue(basePart[0], out var s2)) return false;
        if (s2.IndexOf(basePart[1]) < 0) return false;
        return true;
    }
}
