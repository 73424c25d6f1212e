using System.Text.RegularExpressions;
using DaldeLia.Core.Display;
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Decoding;

//  Scores whether a decoded word is *plausible* rather than band-noise garbage.
public static class WordPlausibility
{
  // Marker for a character the decoder could not resolve; '\u0003' is folded
  // into it before scoring.
  private const char Invalid = (char)1;
  /// <summary>
  /// HasLongChar counts any character outside this set as a long character. An empty word has none.
  /// </summary>
  private const string ShortChars = "ETIANMS";
  /// <summary>
  /// A run of three or more of the same one of these characters in an unknown word cuts the weight
  /// to 0.4.
  /// </summary>
  private const string RunChars = "ETISHN5";

  // Minimum character-probability score for a protected word to be a legitimate
  // detection. Tunable: ProtectedMinScore2 applies to words of two characters,
  // ProtectedMinScore to longer ones.
  public static double ProtectedMinScore { get; set; } = 0.50;
  /// <summary>
  /// Two-character protected words need a slightly higher score. For example, "TU" at 0.52 fails
  /// while "TNX" at 0.52 passes.
  /// </summary>
  public static double ProtectedMinScore2 { get; set; } = 0.55;

  private static readonly HashSet<string> Common = new(StringComparer.Ordinal)
  {
    // QSO essentials
    "CQ","DE","TEST","TU","5NN","599","579","589","73","72","88","TNX","TKS",
    // Q-codes
    "QRZ","QSL","QSO","QTH","QRL","QRS","QRQ","QRP","QRO","QSB","QRM","QRN","QSY",
    // Other ham jargon
    "NAME","OP","ANT","PSE","AGN","BK","KN","SK","AR","UR","RST","ES",
    "FB","GM","GA","GE","GN","HW","CPY","HR","WX","DR","OM","YL","PWR","RIG",
    "NR","ENN","CFM","CUL","SRI","VY",
    // GL/HPE/FER (good luck, hope, thanks) and ABT/THE/AND (about/the/and).
    "GL","HPE","FER","ABT","THE","AND",
    "IS","MY","IN","ON","AT","TO","SO","OK","CQ?","DX",
    "POTA","SOTA","WWFF","IOTA","QRV","W",
    // Single-letter callsign prefixes and common short calls
    "K",
    "R",
    "5",
    "EU","NA","AS","AF","OC","SA",   // continent prefixes
    "DL",              // Germany
    "LOC","MNI","BTU","HI","NW","GD","GUD","SIG","RPRT","BEST",
    "DE?",
  };

  private static readonly Regex Call = new(
    @"^(?:[A-Z0-9]{1,4}/)?[A-Z0-9]?[A-Z][A-Z0-9]?[0-9][A-Z]{1,4}(?:/[A-Z0-9]{1,4})?$",
    RegexOptions.Compiled);

  /// <summary>
  /// Tokens of 2 to 5 characters drawn from digits and the letters T, N, A, E and O. Mixed
  /// letter/digit tokens of this shape escape the 0.75 penalty below.
  /// </summary>
  private static readonly Regex Number = new(@"^[0-9TNAEO]{2,5}$", RegexOptions.Compiled);

  private static bool HasLongChar(string w)
  {
    foreach (char c in w) if (ShortChars.IndexOf(c) < 0) return true;
    return false;
  }

  private static bool SegmentsValid(string w)
  {
    string[] segs = WordSegmenter.Split(w);
    // Split returns the token whole when it finds no split, so fewer than two pieces means no
    // valid segmentation.
    if (segs.Length < 2 || segs.Length > 4) return false;
    int singles = 0;
    bool anyData = false;
    foreach (string p in segs)
    {
      // every piece must be a known word, call or number
      if (!WordSegmenter.IsKnown(p)) return false;
      if (p.Length == 1) singles++;
      // A piece carries data if it is a call, a number of three or more digits, or two or more
      // characters with a long character. "R 599" passes on "599" with one single-character piece.
      if (WordSegmenter.IsCall(p) ||
          (p.Length >= 3 && p.All(char.IsDigit)) ||
          (p.Length >= 2 && HasLongChar(p)))
        anyData = true;
    }
    // fragment-style phrases (several single characters around a call) are
    // noise, not words; exchanges ("R 599", "5 QSL") and runs of calls
    // stay valid.
    return singles <= 1 && anyData;
  }

  private static readonly HashSet<string> ProtectedWords = new(StringComparer.Ordinal)
  {
    "CQ","TEST","5NN","599","579","589","569","559","549",
    "73","72","88","55","33","99",
    "TNX","TKS","TU","NAME","UP","RST","UR",
    "QRZ","QSL","QSO","QTH","QRL","QRS","QRQ","QRP","QRO",
    "QSB","QRM","QRN","QSY","QRT","QRX","QRV","QSX",
    "PSE","AGN","ANT","RIG","WX","CPY","CFM","CUL",
  };

  // A protected word is a clean (no unresolved characters) ham word decoded
  // with enough confidence, or a longer word that fully matches the
  // super-check-partial database.
  public static bool Protected(string word, double score = 1.0)
  {
    // Fold first, so both unresolved markers reject the word.
    word = word.Replace('\u0003', Invalid);
    if (word.Length < 2 || word.IndexOf(Invalid) >= 0) return false;
    if (ProtectedWords.Contains(word))
      return score >= (word.Length <= 2 ? ProtectedMinScore2 : ProtectedMinScore);
    // Unlisted words ignore the score and need at least four characters plus a full
    // super-check-partial match.
    return word.Length >= 4 && CallList.ScpFull(word, ScpDatabase.Current);
  }

  // Mean character probability, scaled by word-level checks.
  public static double Evaluate(string word, IReadOnlyList<double> charQuality)
  {
    if (word.Length == 0) return 0;
    word = word.Replace('\u0003', Invalid);
    // Holds the mean of charQuality, not a minimum. An empty list divides by 1 and yields 0, so
    // the result is 0.
    double chMin = 0;
    foreach (double q in charQuality) chMin += q;
    chMin /= Math.Max(1, charQuality.Count);
    double w = 1.0;

    // Unresolved characters. A single one in a substantive word is merely an
    // uncertain letter; in short fragments it collapses sharply.
    int invalid = 0;
    foreach (char c in word) if (c == Invalid) invalid++;
    // For example, "AB?D" gets 0.75, "A?" gets 0.4, and two unresolved characters give 0.16.
    if (invalid == 1 && word.Length >= 4) w *= 0.75;
    else if (invalid > 0) w *= Math.Pow(0.4, invalid);

    string clean = word.Replace(Invalid.ToString(), "");
    bool isCommon = Common.Contains(clean);
    bool isCallSignalVocab =
        clean.Length >= 3 &&
        clean.Length <= 12 &&
        (Call.IsMatch(clean) ||
         (CallsignParser.HasLongDigits(clean) &&
          CallsignParser.IsCallsign(clean)));
    bool isMessageSegment =
        clean.StartsWith('<') && clean.EndsWith('>');
    // Only tokens of four or more characters that are otherwise unrecognized are tried as phrases.
    // A valid split counts as common.
    if (!isCommon && !isCallSignalVocab && !isMessageSegment &&
        clean.Length >= 4 && SegmentsValid(clean))
      isCommon = true;

    // Short common words containing a long-element character are strong
    // evidence of a real signal.
    bool longSignal = isCommon && clean.Length <= 3 && HasLongChar(clean);

    // A word made only of unresolved characters scores 0.
    if (clean.Length == 0)
      return 0;
    // '<' outside a bracketed message marker is unusual in normal text.
    if (!isMessageSegment && clean.Contains('<'))
      w *= 0.6;

    // Symbols that never occur in normal text
    foreach (char c in clean)
    {
      if ("()&\"'@:;!_$".IndexOf(c) >= 0) { w *= 0.6; break; }
    }

    // A single unresolved character already returned 0 above, so this branch only sees a resolved
    // character.
    if (word.Length == 1)
    {
      string ch = word;
      bool plausible = ch == "K" || ch == "R" || ch == "?" || ch == "=" || ch == "+" || ch == "/";
      if (plausible || isMessageSegment) w *= 0.90;
      else if (char.IsDigit(ch[0])) w *= 0.50;
      else w *= 0.15;
    }
    else if (!isCommon && !isCallSignalVocab && !isMessageSegment)
    {
      int over = 0;
      foreach (char c in clean) if (ShortChars.IndexOf(c) >= 0) over++;
      double ratio = (double)over / clean.Length;
      // Every character is short. For example, "ETA" gets 0.45 and "TEAS" gets 0.55.
      if (ratio >= 0.99)
        w *= clean.Length <= 3 ? 0.45 : 0.55;
      else if (ratio >= 0.75)
        w *= 0.7;

      int run = 1, maxRun = 1;
      for (int i = 1; i < clean.Length; i++)
      {
        if (clean[i] == clean[i - 1] && RunChars.IndexOf(clean[i]) >= 0)
        { run++; maxRun = Math.Max(maxRun, run); }
        else run = 1;
      }
      if (maxRun >= 3) w *= 0.4;

      if (clean.Length == 2 && !char.IsDigit(clean[0]) && !char.IsDigit(clean[1]))
        w *= 0.75;

      bool hasDigit = false;
      bool hasLetter = false;
      foreach (char c in clean)
      {
        if (char.IsDigit(c)) hasDigit = true;
        else if (char.IsLetter(c)) hasLetter = true;
      }
      if (hasDigit && hasLetter && !Number.IsMatch(clean)) w *= 0.75;
    }

    // Only the long-signal boost can push w above 1, and the final clamp still caps the result at
    // 1. For example, a mean of 0.7 with w at 1.0 gives 0.875. The common boost caps at 1.0, so it
    // can only undo earlier penalties.
    if (longSignal)
      w = Math.Min(1.25, w * 1.32);
    else if (isCommon || isCallSignalVocab)
      // Known ham words and callsign-shaped tokens get a modest boost.
      w = Math.Min(1.0, w * 1.20);

    return Math.Clamp(chMin * w, 0, 1);
  }
}
