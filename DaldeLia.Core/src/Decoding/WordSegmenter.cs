using System.Collections.Concurrent;
using System.Text;
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Decoding;

// Splits a *collapsed word* (run-together decoded characters) into its
// lowest-cost sequence of known words, callsigns and numbers.
public static class WordSegmenter
{
  /// <summary>
  /// Returns the index just past a mode marker that has trailing text, or -1. For example,
  /// "W1AW/PK" matches "P" with residue "K" and returns 6. A match is always greater than 0 because
  /// at least three characters precede the slash.
  /// </summary>
  private static int PortableTail(string w)
  {
    int q = w.LastIndexOf('/');
    // At least three characters must precede the slash and at least two must follow it.
    if (q < 3 || q >= w.Length - 2) return -1;
    string s = w.Substring(q + 1);
    // A mode/mobile marker after '/' that is followed by more text.
    string[] mobile = { "QRP", "MM", "AM", "P", "M", "A" };
    // Longer markers are listed before their one-letter prefixes ("MM" before "M", "AM" before
    // "A"), so the longer marker is tried first.
    foreach (string m in mobile)
      if (s.Length > m.Length && s.StartsWith(m, StringComparison.Ordinal))
      {
        string t = s.Substring(m.Length);
        if (t != "K" && t != "R")
        {
          // Otherwise the residue must be a known word of two or more
          // characters that is not all digits.
          if (t.Length < 2 || !Vocab.Contains(t) ||
              t.All(char.IsDigit)) continue;
        }
        return q + 1 + m.Length;
      }
    return -1;
  }

  // A vocabulary word, a plausible callsign or a short number.
  public static bool IsKnown(string w) =>
    Vocab.Contains(w) || IsCall(w) || IsNumber(w);
  private static bool IsNumber(string w)
  {
    int n = w.Length;
    return n >= 1 && n <= 4 && w.All(char.IsDigit);
  }
  private static double CallCost(string p)
  {
    // base cost of a callsign piece; penalize a three-letter prefix before
    // the digit and a single-character suffix
    double c = 1.5;
    int d = p.IndexOfAny("0123456789".ToCharArray());
    int dl = p.LastIndexOfAny("0123456789".ToCharArray());
    if (d == 3 && p.Take(3).All(char.IsLetter)) c += 0.3;
    if (dl >= 0 && p.Length - dl - 1 == 1) c += 0.3;
    // glued exchange tokens (DE, CQ, TU, UR) in front of a call are not
    // part of the callsign
    if (p.Length > 4 && (p.StartsWith("DE") || p.StartsWith("CQ") ||
        p.StartsWith("TU") || p.StartsWith("UR")) &&
        IsCall(p.Substring(2))) c += 1.5;
    return c;
  }

  // A valid callsign (or listed special call) without a mode tail, whose
  // base part does not start with Q, 0 or 1.
  public static bool IsCall(string w)
  {
    // Listed special calls bypass the mode-tail check and the Q/0/1 check.
    if (!CallsignParser.IsCallsign(w))
      return CallsignParser.IsListedSpecial(w);
    // a mode suffix followed by more text is not one extended callsign
    if (PortableTail(w) > 0) return false;
    // The longest slash-separated piece is the base. Ties go to the first piece, so "DL/W1AW" uses
    // "W1AW".
    string baseCallStr = w.Contains('/')
      ? w.Split('/').OrderByDescending(p => p.Length).First()
      : w;
    return baseCallStr.Length > 0 &&
           baseCallStr[0] != 'Q' && baseCallStr[0] != '0' && baseCallStr[0] != '1';
  }

  private static readonly ConcurrentDictionary<string, string[]> Cache = new();

  public static string[] Split(string token)
  {
    // Short and known tokens return early and are never cached.
    if (token.Length < 3 || IsKnown(token)) return new[] { token };
    // The cached array itself is returned, so callers must not modify it.
    if (Cache.TryGetValue(token, out var cached)) return cached;
    // Loose-only tokens are kept whole, except that a leading DE, K or R in
    // front of a callsign is split off.
    if (DaldeLia.Core.Spots.CallsignParser.IsLooseOnly(token))
    {
      // Length 5 or more leaves at least three characters for the call after "DE".
      if (token.Length >= 5 && token.StartsWith("DE", StringComparison.Ordinal) &&
        IsCall(token.Substring(2, token.Length - 2)))
        return new[] { "DE", token.Substring(2, token.Length - 2) };
      if ((token[0] == 'K' || token[0] == 'R') &&
        IsCall(token.Substring(1, token.Length - 1)))
        return new[] { token.Substring(0, 1), token.Substring(1, token.Length - 1) };
      return new[] { token };
    }
    // Whole repetition is tried first, then an embedded duplicate call, then the cost search.
    string[] split = Repetition(token) ?? InnerRepetition(token) ?? SplitCore(token);
    // The whole cache is dropped once it passes 5000 entries.
    if (Cache.Count > 5000) Cache.Clear();
    Cache[token] = split;
    return split;
  }

  // Whole token is one known piece repeated ("73 73 73")
  private static string[] Repetition(string t)
  {
    // Piece lengths start at 2, so single characters are never treated as repeats. For example,
    // "737373" becomes three "73".
    for (int len = 2; len <= t.Length / 2; len++)
    {
      if (t.Length % len != 0) continue;
      string p = t.Substring(0, len);
      if (!IsKnown(p)) continue;
      bool ok = true;
      for (int i = len; i < t.Length && ok; i += len)
        // Avoid substring allocation in tight loop
        ok = string.CompareOrdinal(t, i, p, 0, len) == 0;
      if (ok) return Enumerable.Repeat(p, t.Length / len).ToArray();
    }
    return null;
  }

  // Duplicate call embedded in other text — only when the duplicated part
  // is a real call and at most one remaining piece is unknown.
  private static string[] InnerRepetition(string t)
  {
    // Two copies of a call of at least four characters need eight characters. The longest and
    // leftmost duplicate wins.
    if (t.Length < 8) return null;
    for (int len = Math.Min(12, t.Length / 2); len >= 4; len--)
    {
      for (int i = 0; i + 2 * len <= t.Length; i++)
      {
        if (string.CompareOrdinal(t, i, t, i + len, len) != 0) continue;
        string c = t.Substring(i, len);
        if (!IsCall(c)) continue;
        var parts = new List<string>();
        if (i > 0) parts.AddRange(Split(t.Substring(0, i)));
        parts.Add(c); parts.Add(c);
        if (i + 2 * len < t.Length) parts.AddRange(Split(t.Substring(i + 2 * len)));
        // Only the first duplicate found is tried. Too many unknowns falls through to SplitCore.
        if (parts.Count(p => !IsKnown(p)) > 1) return null;
        return parts.ToArray();
      }
    }
    return null;
  }

  private static string[] SplitCore(string t)
  {
    int n = t.Length;
    var cost = new double[n + 1];
    var prev = new int[n + 1];
    var junk = new bool[n + 1];   // last segment was unrecognized
    for (int i = 1; i <= n; i++) cost[i] = double.MaxValue;
    for (int i = 0; i < n; i++)
    {
      if (cost[i] == double.MaxValue) continue;
      // Pieces are capped at 14 characters, bounding work at roughly 14 per position.
      for (int j = i + 1; j <= n && j - i <= 14; j++)
      {
        string p = t.Substring(i, j - i);
        double c;
        // Costs per piece: vocabulary 1.0 (1.3 for one character), call 1.5 and up, number 1.6,
        // and unknown 3.5 or 4.5. Fewer, known pieces win.
        if (Vocab.Contains(p)) c = p.Length == 1 ? 1.3 : 1.0;
        else if (IsCall(p)) c = CallCost(p);
        else if (IsNumber(p)) c = 1.6;
        else
        {
          // unmatched chars must be a clean head (prefix+call) or tail
          // (call+suffix); never invent letters from thin air
          if (!(i == 0 || j == n) || p.Length > 2) continue;
          c = 2.5 + p.Length;
        }
        // adjacent unmatched chars are one unknown token, not independent
        // letters — discourage costly pieces after an unknown so the
        // remainder merges
        if (i > 0 && junk[i] && c > 2.5) continue;
        // The strict less-than keeps the earliest split point on ties. junk marks only
        // unrecognized pieces.
        if (cost[i] + c < cost[j]) { cost[j] = cost[i] + c; prev[j] = i; junk[j] = c > 2.5 && !Vocab.Contains(p) && !IsCall(p) && !IsNumber(p); }
      }
    }
    if (cost[n] == double.MaxValue) return new[] { t };
    var parts = new List<string>();
    for (int i = n; i > 0; i = prev[i]) parts.Add(t.Substring(prev[i], i - prev[i]));
    parts.Reverse();
    // a single piece is no split
    if (parts.Count < 2) return new[] { t };
    // A call ending in 'D' followed by a piece starting with 'E' hides a DE
    // between two calls; split it out.
    for (int i = 0; i + 1 < parts.Count; i++)
    {
      string a = parts[i], b = parts[i + 1];
      // For example, "W1AWD" followed by "EK1ABC" becomes "W1AW", "DE", "K1ABC". The increment
      // skips the inserted "DE".
      if (a.Length >= 4 && a.EndsWith('D') && b.Length >= 4 && b[0] == 'E' &&
          IsCall(a.Substring(0, a.Length - 1)) && IsCall(b.Substring(1, b.Length - 1)))
      {
        parts[i] = a.Substring(0, a.Length - 1);
        parts[i + 1] = b.Substring(1, b.Length - 1);
        parts.Insert(i + 1, "DE");
        i++;
      }
    }
    int known = parts.Count(IsKnown);
    // A split needs at least one known piece and at most one unknown piece.
    if (known < 1 || parts.Count - known > 1) return new[] { t };
    return parts.ToArray();
  }

  private static readonly HashSet<string> Vocab = new(StringComparer.Ordinal)
  {
    "CQ","DE","K","KN","BK","TU","73","72","88",
    "5NN","599","579","589","559","569","549","RST","UR","TNX","TKS",
    "FER","FR","QSO","PSE","AGN","NAME","NM","QTH","RIG","ANT","WX",
    "GM","GA","GE","GN","ES","HR","FB","OM","YL","TEST","R","RR","NR",
    "DX","QRZ","QRL","QRS","QRQ","QSL","QSB","QRM","QRN","QRP","QRO",
    "QSY","QRT","QRX","QRV","HW","CPY","SRI","CFM","OP","RPRT","BURO",
    "VIA","LOTW","EE","CUL","SK","AR","VY","UP","PWR","W","WATT",
    "DR","GL","GD","ABT","AS","BTU","TX","RX","ALL","INFO","HPE","AGE",
    "YRS","MNI","TMW","CL","SN","CW","QRL?","QRZ?","AGN?","?","HW?",
    "NR?","QTH?","=","+","/","TU73","EEE","CWT","SST","MST","CWOPS",
    "NAQP","WPX","IOTA","POTA","SOTA","WWFF","TEST?","NIL","UNK","HI",
    "BCNU","GUD","LUCK","CONDX","GMA","WCA","COTA","BOTA","HEMA",
    "WAB","LH","ILLW","NW","AHOJ","HELLO","SIGS","QRT?",
  };

  public static string SegmentText(string text)
  {
    if (text.Length == 0) return text;
    var sb = new StringBuilder(text.Length + 16);
    int i = 0;
    while (i < text.Length)
    {
      int j = i;
      while (j < text.Length && text[j] != ' ') j++;
      if (j > i)
      {
        // The final token is copied unsplit unless a space follows it.
        string[] parts = j < text.Length
          ? Split(text.Substring(i, j - i))
          : new[] { text.Substring(i, j - i) };
        sb.Append(string.Join(" ", parts));
      }
      // Every space is kept, so runs of spaces and a trailing space survive unchanged.
      if (j < text.Length) sb.Append(' ');
      i = j + 1;
    }
    return sb.ToString();
  }
}
