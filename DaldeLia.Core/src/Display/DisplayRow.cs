/*
 * Holds what the display knows about one decoder lane: its signal measurements, the text tape with
 * its pending tail, the station's call and CQ state, and many internal bookkeeping collections.
 * Setters and fields are internal, so only this assembly can change a row; ManualSpotted is the
 * one property settable from anywhere. The shown code only derives views from that state: padded
 * text, a call-gated UpWord, per-character quality and a summary string.
 */
using System.Text;
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Display;

// One display row = one decoder lane: committed tape, pending tail, the call
// and CQ state of the station on it.
public sealed class DisplayRow
{
    public int Key { get; internal set; }
    /// <summary>
    /// Starts at -1, so a new row reports Active false until a non-negative channel is assigned.
    /// </summary>
    public int ChannelId { get; internal set; } = -1;
    public double FrequencyHz { get; internal set; }
    public double Wpm { get; internal set; }
    public double SnrDb { get; internal set; }
    public bool MeasureValid { get; internal set; }
    public bool KeyDown { get; internal set; }
    public bool Shown { get; internal set; }
    public bool Active => ChannelId >= 0;
    public double CreatedSec { get; internal set; }
    public double LastActivitySec { get; internal set; }
    public string Committed => _tape.ToString();                    // copy out; caller must not mutate
    // Monotonic tail so the row width never shrinks.
    public string Line
    {
        get
        {
            // C# concatenation treats a null string as empty, so a null Pending adds nothing.
            string t = _tape?.ToString() + Pending;   // copy out; mutators edit the StringBuilder
            // Pads with spaces up to _highWater but never truncates. For example, tape "CQ" plus
            // pending "D" gives "CQD", and with _highWater 5 the result gets two trailing spaces;
            // this getter only reads _highWater.
            return t.Length >= _highWater ? t : t + new string(' ', _highWater - t.Length);
        }
    }
    public string Pending { get; internal set; } = "";
    public string Call { get; internal set; }
    public bool Cq { get; internal set; }

    // A not-yet-confirmed call's own CQ.
    public bool CqHeld { get; internal set; }
    public string CqWord { get; internal set; } = "CQ";

    internal string _cqCall;
    internal string _cqOwner;
    internal string _cqCaller;
    internal bool _cqCallerNoDe;
    internal bool _cqPicked;
    /// <summary>
    /// Starts at negative infinity, so it compares as earlier than any finite time in seconds.
    /// </summary>
    internal double _checkSec = double.NegativeInfinity;
    internal string _cqPickedCall;

    // "UP <word>" sent by a caller, and the call it belongs to.
    internal string _upCall;
    internal int _upIdx = -10;
    public string UpWord { get; internal set; }

    /// <summary>
    /// Yields UpWord only when a call is given and it equals _upCall ignoring case; a null UpWord,
    /// a null argument or a different call all give null.
    /// </summary>
    public string UpFor(string call) =>
        UpWord == null || call == null || !string.Equals(call, _upCall, StringComparison.OrdinalIgnoreCase) ? null : UpWord;

    public bool XmasExchange { get; internal set; }
    /// <summary>
    /// True only while XmasExchange is set and XmasRule.Active also holds.
    /// </summary>
    public bool HiddenCall => XmasExchange && XmasRule.Active;

    public string ManualCall { get; internal set; }
    public int ManualCount { get; internal set; }
    public bool ManualSpotted { get; set; }
    public int Replacements { get; internal set; }
    public int RejectedCorrections { get; internal set; }
    public int KeptGreyWords { get; internal set; }

    // The call we KNOW, and when we knew it.
    public double CallSec { get; internal set; } = double.NaN;

    // Calls this row has already retracted, in order.
    public IReadOnlyList<string> RetractedCalls => _retracted;
    /// <summary>
    /// RetractedCalls hands out this same list, so readers see later additions.
    /// </summary>
    internal readonly List<string> _retracted = new();
    internal int _lastCallIdx = -10;

    /// <summary>
    /// Returns the live _grey list typed as read-only, so it reflects later edits to the spans.
    /// </summary>
    public IReadOnlyList<(int, int)> GreyRanges => _grey;

    // Per-character quality of a word; '¤' falls back to the '#' form of the key.
    public float[] CharQualityOf(string word)
    {
        var map = _cqMap;
        // A missing map or an empty word yields null.
        if (map == null || word.Length == 0) return null;
        // A stored array is used only if it has one value per character of the word; otherwise the
        // lookup falls through.
        if (map.TryGetValue(word, out var q) && q.Length == word.Length) return q;
        // Retries with every '¤' replaced by '#'. For example, "AB¤" looks up "AB#", and that
        // array must still hold three values.
        if (word.IndexOf('¤') >= 0 && map.TryGetValue(word.Replace('¤', '#'), out q) && q.Length == word.Length) return q;
        return null;
    }

    public bool CallFixed { get; internal set; }

    /// <summary>
    /// For example, 700 Hz with no call, no CQ and Line "CQ" gives 700.0 Hz - "CQ"; F1 uses the
    /// current culture.
    /// </summary>
    public override string ToString() => $"{FrequencyHz:F1} Hz {Call ?? "-"}{(Cq ? " CQ" : "")} \"{Line}\"";

    internal double _lastScoreAdded;
    internal string _lastCallKey;
    internal int _highWater;
    internal long _cutTotal;
    internal long _lastTotal;
    internal int _channelStart;
    internal int _seg;
    internal IReadOnlyDictionary<string, double> _qMap;
    internal IReadOnlyDictionary<string, float[]> _cqMap;
    internal (string, string, double, int)? _kPend;
    internal string _doubleCall;
    internal string _lastOther;
    internal int _wordIndex;

    // Live tape and the grey spans over it.
    internal readonly StringBuilder _tape = new();
    internal readonly List<(int a, int b)> _grey = new();
    internal readonly List<(int a, int b)> _greyDisp = new();

    internal readonly List<string> _fedWords = new();
    internal string _lastRaw = "", _rawSinceStart = "";
    internal readonly List<string> _words = new();
    internal readonly List<int> _wordSeg = new();
    internal double _qChan = 1;
    /// <summary>
    /// Keys here compare ordinally, so case matters, unlike UpFor, which ignores case.
    /// </summary>
    internal readonly Dictionary<string, double> _callQ = new(StringComparer.Ordinal), _callScore = new(StringComparer.Ordinal);
    internal readonly HashSet<string> _disputed = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, int> _exact = new(StringComparer.Ordinal), _reads = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, int> _gluedRaw = new(StringComparer.Ordinal);
    internal readonly HashSet<string> _ambigK = new(StringComparer.Ordinal);
    internal readonly HashSet<string> _sepTail = new(StringComparer.Ordinal);
    internal readonly HashSet<string> _kMoved = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, int> _gluedAfter = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, string> _gluedDropped = new(StringComparer.Ordinal);
    internal readonly HashSet<string> _eotAmbig = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, KRule.Pair> _kPairs = new(StringComparer.Ordinal);
    internal readonly HashSet<string> _kLosers = new(StringComparer.Ordinal);
    internal readonly HashSet<string> _cqClean = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, double> _callSec = new(StringComparer.Ordinal);  // when we knew each call
    internal readonly HashSet<string> _displaced = new(StringComparer.Ordinal);
    internal int _cqAt = -100;
    internal readonly Dictionary<string, int> _deleted = new(StringComparer.Ordinal);
}
