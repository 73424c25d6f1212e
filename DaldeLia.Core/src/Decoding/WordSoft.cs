namespace DaldeLia.Core.Decoding;

/// <summary>
/// Soft-decision word: per-element mark/gap LLRs, Morse → character decoding and a
/// per-character Q = M/(M+3).
/// </summary>
public sealed class WordSoft
{
    public const int MaxElements = 64;
    public const double Scale = 8.0;

    public readonly float[] Mark = new float[MaxElements];
    public readonly float[] Gap = new float[MaxElements];
    public readonly float[] CharQ = new float[MaxElements];
    public string Word = "";
    public int N, NChars;
    public bool Valid;
    public double LagSec;
    public CwDecoderKind Kind;

    public void Reset() { N = 0; NChars = 0; Valid = false; }

    public static bool Enabled { get; set; } = true;

    /// <summary>LLR from the log ratio of a measured duration to the threshold; a duration on
    /// the other side of the threshold gets the floor magnitude, and a negative polarity flips the sign.</summary>
    public static float Llr(double ms, double threshold, bool positive)
    {
        // Durations and thresholds are floored at 0.5 so the log stays finite; e.g. 120 ms against
        // a 60 ms threshold gives 8·ln 2 ≈ 5.55.
        double s = Scale * Math.Log(Math.Max(ms, 0.5) / Math.Max(threshold, 0.5));
        float v = (float)Math.Abs(s);
        // The sign always follows the polarity argument; a duration on the wrong side of the
        // threshold, or exactly on it, keeps only the Floor magnitude.
        if (!(positive ? s > 0 : s < 0)) v = Floor;
        return positive ? v : -v;
    }
    public const float Floor = 0.1f;
    /// <summary>
    /// Maps an |LLR| into [0, 1): 3 gives 0.5, 9 gives 0.75.
    /// </summary>
    public static float Q(double m) => (float)(m / (m + 3));

    /// <summary>Call-like token: 3–12 characters of digits, upper-case letters, '/' or '#',
    /// with at least one digit and one letter.</summary>
    public static bool IsCallLike(string w) =>
        w.Length is >= 3 and <= 12 && w.Any(char.IsAsciiDigit) && w.Any(char.IsAsciiLetterUpper) &&
        w.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c) || c == '/' || c == '#');

    private static readonly Dictionary<char, string> Pattern = BuildPatterns();

    private static Dictionary<char, string> BuildPatterns()
    {
        var d = new Dictionary<char, string>();
        // Only single-character letters, digits and '/' are kept; a later table entry for the same
        // character overwrites an earlier one.
        foreach (var (p, c) in MorseTable.All)
            if (c.Length == 1 && (char.IsAsciiLetterUpper(c[0]) || char.IsAsciiDigit(c[0]) || c[0] == '/'))
                d[c[0]] = p;
        return d;
    }

    public static string? PatternOf(char c) => Pattern.TryGetValue(c, out var p) ? p : null;

    /// <summary>Best-path string plus per-character Q (min |LLR| over the character's elements
    /// and the gaps that follow them).</summary>
    public static string Decode(float[] mark, float[] gap, int n, float[]? charQ = null)
    {
        var sb = new System.Text.StringBuilder(16);
        var pat = new System.Text.StringBuilder(8);
        float minM = float.MaxValue;
        int ci = 0;
        for (int i = 0; i < n; i++)
        {
            pat.Append(mark[i] > 0 ? '-' : '.');
            minM = Math.Min(minM, Math.Abs(mark[i]));
            bool endCh = i == n - 1 || gap[i] > 0; // a positive gap ends the character
            // The last element's gap is skipped because the word ends there anyway.
            if (i < n - 1) minM = Math.Min(minM, Math.Abs(gap[i]));
            if (endCh)
            {
                // An unknown pattern becomes '#', which IsCallLike still accepts but the combiner
                // refuses as a replacement.
                sb.Append(MorseTable.Lookup(pat.ToString()) ?? "#");
                // Characters beyond charQ's length get no score but still advance the count.
                if (charQ != null && ci < charQ.Length) charQ[ci] = Q(minM);
                ci++;
                pat.Clear();
                minM = float.MaxValue;
            }
        }
        return sb.ToString();
    }
}
