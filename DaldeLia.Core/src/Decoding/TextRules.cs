namespace DaldeLia.Core.Decoding;

/// <summary>
/// Правила текста ленты: сырой 3-символьный рапорт (первая цифра 1–5,
/// затем 1–9/N), разбиение слитых токенов с учётом RST, склейка одиночных букв
/// перед словом на …RST и нормализация RST 5NN → 599.
/// </summary>
public static class TextRules
{
    private static readonly char[] Vowels = { 'A', 'E', 'I', 'O', 'U' };

    /// <summary>Сырой 3-символьный рапорт 1NN (первая цифра 1–5, 2-я и 3-я 1–9/N).</summary>
    public static bool IsReport(string? w) => w is { Length: 3 } && w[0] is >= '1' and <= '5'
        && RepChar(w[1]) && RepChar(w[2]);

    /// <summary>
    /// 'N' is accepted as 9, and NormalizeReport maps it that way. '0' is rejected, so "5NN" is a
    /// report and "590" is not.
    /// </summary>
    private static bool RepChar(char c) => c is >= '1' and <= '9' or 'N';
    public static string NormalizeReport(string w) => IsReport(w) ? w.Replace('N', '9') : w;

    private static bool Letters(string s) => s.Length > 0 && s.All(c => c is >= 'A' and <= 'Z');
    private static bool HasVowel(string s) => s.IndexOfAny(Vowels) >= 0;
    /// <summary>
    /// Bare "RST" counts. A longer word counts only if it is all letters, so "5RST" does not.
    /// </summary>
    private static bool EndsRst(string s) => s == "RST" || (s.Length > 3 && Letters(s) && s.EndsWith("RST", StringComparison.Ordinal));

    /// <summary>Слитое буквенное слово оставить целым, если среди частей WordSegmenter
    /// есть незнакомая 1-буквенная или с гласной.</summary>
    public static bool KeepWhole(string t, IReadOnlyList<string> parts)
    {
        // Fewer than two parts means nothing was split. Words under 4 characters or with
        // non-letters are never kept whole here.
        if (parts.Count < 2 || t.Length < 4 || !Letters(t)) return false;
        foreach (var p in parts)
            if (!WordSegmenter.IsKnown(p) && (p.Length == 1 || HasVowel(p))) return true;
        return false;
    }

    public static string[] SplitToken(string tok, string? next)
    {
        if (IsReport(tok)) return new[] { tok };
        // Example: "RST12N" gives "RST" and "12N". The N is replaced later in Words.
        if (tok.Length == 6 && tok.StartsWith("RST", StringComparison.Ordinal) && IsReport(tok[3..]))
            return new[] { "RST", tok[3..] };                                 // RST12N
        var parts = WordSegmenter.Split(tok);
        if (parts.Length < 2) return parts;
        if (KeepWhole(tok, parts)) return new[] { tok };
        // rst > 0 excludes "RST" as the first part. The word stays whole unless the following part
        // is a report, or, for a last part, the next token is.
        var rst = Array.IndexOf(parts, "RST");                                // …RST без рапорта следом — целиком
        if (rst > 0 && Letters(tok) && !(rst + 1 < parts.Length ? IsReport(parts[rst + 1])
                                         : next is not null && IsReport(next)))
            return new[] { tok };
        return parts;
    }

    public readonly record struct Item(string Word, int Token, int First, int Last);   // Token = номер токена исходного текста

    // Склейка до 3 одиночных букв перед словом на …RST (если следом не рапорт);
    // RST 12N → RST 129
    public static List<Item> Words(
        IReadOnlyList<(string Word, int Token)> src)
    {
        var w = new List<Item>(src.Count);
        for (int i = 0; i < src.Count; i++)
            w.Add(new Item(src[i].Word, src[i].Token, i, i));
        for (int i = 0; i < w.Count; i++)
        {
            if (!EndsRst(w[i].Word) || i + 1 >= w.Count) continue;
            if (IsReport(w[i + 1].Word)) continue;                            // уже рапорт
            int start = i;
            // At most 3 single letters are absorbed, counted back from the RST word.
            while (start - 1 >= 0 && i - (start - 1) <= 3 && Mergeable(w[start - 1].Word))
                start--;
            if (start == i) continue;
            var run = string.Concat(w.Skip(start).Take(i - start + 1).Select(x => x.Word));
            // Example: "A","B","RST" merges into "ABRST". "C","Q","RST" gives "CQRST", which has
            // no vowel and is left apart.
            if (run.Length < 4 || !HasVowel(run)) continue;
            // The merged item keeps the first item's Token and spans its First through the RST
            // word's Last.
            w[start] = new Item(run, w[start].Token, w[start].First, w[i].Last);
            w.RemoveRange(start + 1, i - start);
            // The loop's i++ continues right after the merged word.
            i = start;
        }
        for (int j = 1; j < w.Count; j++)
            if (w[j - 1].Word == "RST" && IsReport(w[j].Word) && w[j].Word.Contains('N'))
                w[j] = w[j] with { Word = NormalizeReport(w[j].Word) };       // RST 12N → RST 129
        return w;
    }

    private static bool Mergeable(string s) => s.Length == 1 && Letters(s);

    public static string Segment(string text)
    {
        if (text.Length == 0) return text;
        // If the text does not end with a space, its last token is still being received. It is
        // passed through unsplit.
        var trailing = text[^1] != ' ';
        var toks = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var src = new List<(string Word, int Token)>();                      // Token = номер токена
        for (int i = 0; i < toks.Length; i++)
        {
            if (trailing && i == toks.Length - 1) { src.Add((toks[i], i)); break; }
            // The unfinished last token is never offered as lookahead, so a partial report cannot
            // decide a split.
            var next = (i + 1 < toks.Length && !(trailing && i + 1 == toks.Length - 1))
                ? toks[i + 1] : null;
            foreach (var p in SplitToken(toks[i], next))
                src.Add((p, i));
        }
        var sb = new System.Text.StringBuilder(text.Length + 8);
        foreach (var it in Words(src))
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(it.Word);
        }
        // The output ends with a space exactly when the input did.
        if (!trailing) sb.Append(' ');
        return sb.ToString();
    }
}
