namespace DaldeLia.Core.Decoding;

/// <summary>
/// The Morse code table (elements as '.' and '-' → text) and the text forms of the decoders'
/// in-band markers: '\u0001' an invalid character, '\u0002' the error sign, '\u0003' the raw
/// "----". "----" itself stays out of the table, the decoders treat it as raw.
/// </summary>
public static class MorseTable
{
    /// <summary>Invisible mark in display text: the character after it was repaired.</summary>
    public const char RepairMark = '\u0004';

    /// <summary>Code → text; prosigns are written as &lt;..&gt;.</summary>
    public static IReadOnlyDictionary<string, string> All { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [".-"] = "A", ["-..."] = "B", ["-.-."] = "C", ["-.."] = "D", ["."] = "E", ["..-."] = "F",
        ["--."] = "G", ["...."] = "H", [".."] = "I", [".---"] = "J", ["-.-"] = "K", [".-.."] = "L",
        ["--"] = "M", ["-."] = "N", ["---"] = "O", [".--."] = "P", ["--.-"] = "Q", [".-."] = "R",
        ["..."] = "S", ["-"] = "T", ["..-"] = "U", ["...-"] = "V", [".--"] = "W", ["-..-"] = "X",
        ["-.--"] = "Y", ["--.."] = "Z",
        ["-----"] = "0", [".----"] = "1", ["..---"] = "2", ["...--"] = "3", ["....-"] = "4",
        ["....."] = "5", ["-...."] = "6", ["--..."] = "7", ["---.."] = "8", ["----."] = "9",
        ["-..-."] = "/", ["..--.."] = "?", ["-...-"] = "=", [".-.-."] = "+", [".-.-.-"] = ".",
        ["--..--"] = ",", ["-....-"] = "-", ["---..."] = ":", [".----."] = "'", ["-.--.-"] = ")",
        [".-..-."] = "\"", [".--.-."] = "@", ["-.-.--"] = "!", ["-.-.-."] = ";",
        [".-.-"] = "Ä", ["---."] = "Ö", ["..--"] = "Ü", ["..-.."] = "É",
        ["...-.-"] = "<SK>", ["-.--."] = "<KN>", [".-..."] = "<AS>", ["...-."] = "<SN>",
        ["-.-.-"] = "<CT>", ["-...-.-"] = "<BK>",
    };

    /// <summary>Text of one character's elements, or null when the code is unknown.</summary>
    public static string? Lookup(string elements) => All.TryGetValue(elements, out var t) ? t : null;

    /// <summary>The word with every marker shown as '#'.</summary>
    public static string HashText(string w)
    {
        if (w.IndexOfAny(Markers) < 0) return w;
        var c = w.ToCharArray();
        for (int i = 0; i < c.Length; i++) if (c[i] is '\u0001' or '\u0002' or '\u0003') c[i] = '#';
        return new string(c);
    }

    /// <summary>
    /// Text to emit: a call-like word keeps its '#' (the quality map and the call logic key on
    /// that form); elsewhere the unreadable characters show as '¤'.
    /// </summary>
    public static string OutText(string w, string hashed, Func<string, bool> isCallLike)
    {
        if (w.IndexOfAny(Markers) < 0 || isCallLike(hashed)) return hashed;
        var c = hashed.ToCharArray();
        for (int i = 0; i < c.Length && i < w.Length; i++) if (w[i] is '\u0001' or '\u0002' or '\u0003') c[i] = '¤';
        return new string(c);
    }

    /// <summary>Display text without its repair marks.</summary>
    public static string Visible(string s) => s.IndexOf(RepairMark) < 0 ? s : s.Replace(RepairMark.ToString(), "");

    /// <summary>Index in <see cref="Visible"/> of the position <paramref name="index"/> of <paramref name="s"/>.</summary>
    public static int VisibleIndex(string s, int index)
    {
        int end = Math.Min(index, s.Length), v = index - end;
        for (int i = 0; i < end; i++) if (s[i] != RepairMark) v++;
        return v;
    }

    static readonly char[] Markers = { '\u0001', '\u0002', '\u0003' };
}
