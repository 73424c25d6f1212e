using System.Linq;
using System.Text;
using DaldeLia.Core.Spots;


namespace DaldeLia.Core.Rtty;

/// <summary>Finds callsigns in the decoded RTTY text stream.</summary>
public sealed class RttyCallTracker
{
    public const double WindowSec = 180;

    /// <summary>The received text, for the display and for copying a call.</summary>
    public string Text => _text.ToString();
    public string OwnCall { get; set; } = "";

    private readonly StringBuilder _tok = new();           // the word being received
    private readonly StringBuilder _text = new();          // a window on the raw text, for the display
    private readonly List<(string tok, bool clean, double t)> _words = new();
    private readonly Dictionary<string, List<(double t, bool cq)>> _seen = new(StringComparer.Ordinal);
    private readonly HashSet<string> _confirmed = new(StringComparer.Ordinal);
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    static readonly HashSet<string> CqWords = new(StringComparer.Ordinal) { "CQ", "TEST", "QRZ", "QRZ?", "CQCQ" };
    static readonly HashSet<string> Context = new(StringComparer.Ordinal) { "CQ", "TEST", "DE", "QRZ", "QRZ?", "CQCQ", "TU" };
    // Words that, coming right after a callsign, mark that callsign as the calling station.
    static readonly HashSet<string> After = new(StringComparer.Ordinal) { "CQ", "TEST", "QRZ", "QRZ?", "CQCQ", "DE" };

    /// <summary>Forget a call seen in the stream, so that its next sighting is reported as new.</summary>
    public void Forget(string call)
    {
        _seen.Remove(call);
        _confirmed.Remove(call);
        _reported.Remove(call);
    }

    /// <summary>Takes one decoded character; calls found are added to <paramref name="events"/>.</summary>
    public void Add(RttyChar ch, List<(string call, bool confirmed, bool isCq, string cqw, int copies)> events)
    {
        char c = ch.C;
        _text.Append(!ch.Ok ? '·' : c is '\n' or '\r' ? ' ' : c);
        // Trimming back to 400 characters only after passing 480 means the removal runs about once
        // every 80 characters instead of on each one.
        if (_text.Length > 480) _text.Remove(0, _text.Length - 400);

        bool wordEnd = ch.Ok && (c == ' ' || c == '\r' || c == '\n');
        if (!ch.Ok || wordEnd)
        {
            // A word is clean only when all its characters decoded, the break before it was a real
            // separator and it ended on one too, not on a bad character.
            if (_tok.Length > 0) EndWord(_tok.ToString(), _tokClean && _leftClean && wordEnd, _tokTime, events);
            // After a bad character the next word starts unclean on its left side.
            _tok.Clear(); _tokClean = true; _leftClean = wordEnd;
            return;
        }

        // Control characters and the bell are not kept, but they spoil the word.
        if (c < ' ' || c == '\a') { _tokClean = false; return; }
        if (_tok.Length == 0) { _tokClean = true; _tokTime = ch.TimeSec; }
        // Words are cut at 16 characters and marked unclean.
        if (_tok.Length < 16) _tok.Append(c); else _tokClean = false;
    }

    bool _tokClean, _leftClean;
    double _tokTime;

    void EndWord(string w, bool clean, double t, List<(string, bool, bool, string, int)> events)
    {
        // Taken before the add; when the list is empty, default leaves prev.tok null.
        var prev = _words.Count > 0 ? _words[^1] : default;
        _words.Add((w, clean, t));
        if (_words.Count > 12) _words.RemoveAt(0);
        if (!clean) return;

        // A word from After right behind a callsign marks that call as the calling station:
        // its latest sighting gets context and the call is weighed again.
        if (After.Contains(w) && prev.tok != null && prev.clean)
        {
            var s = Seen(prev.tok);
            // Only when the call's latest sighting is that very previous word, matched by its
            // timestamp.
            if (s is { Count: > 0 } && Math.Abs(s[^1].t - prev.t) < 1e-9)
            {
                s[^1] = (s[^1].t, true);
                Evaluate(prev.tok, prev.t, CqWords.Contains(w) ? w : "", events);
            }
        }

        if (!CallsignParser.IsCallsign(w) || CallFilter.IsBlocked(w)) return;
        if (OwnCall.Length > 0 && string.Equals(w, OwnCall, StringComparison.OrdinalIgnoreCase)) return;

        // A call has context when it follows one of the Context words or repeats the word before it.
        bool context = prev.tok != null && prev.clean && (Context.Contains(prev.tok) || prev.tok == w);
        string cqw = "";
        // Looks back up to three words for a CQ word and stops at any other callsign. QRZ, QRZ?
        // and CQCQ are reported as "CQ".
        for (int i = _words.Count - 2, k = 0; i >= 0 && k < 3; i--, k++)
            if (_words[i].clean && CqWords.Contains(_words[i].tok))
            { cqw = _words[i].tok.StartsWith("QRZ", StringComparison.Ordinal) ? "CQ" : _words[i].tok == "CQCQ" ? "CQ" : _words[i].tok; break; }
            else if (CallsignParser.IsCallsign(_words[i].tok) && _words[i].tok != w && _words[i].tok != "DE") break;

        if (!_seen.TryGetValue(w, out var list)) _seen[w] = list = new();
        list.Add((t, context));
        // Sightings more than WindowSec (180 s) older than this one are dropped.
        list.RemoveAll(x => t - x.t > WindowSec);

        // Stale calls are swept only while more than 64 are tracked; w survives because it was
        // just stamped with t.
        if (_seen.Count > 64)
            foreach (var k in _seen.Where(kv => kv.Value.Count == 0 || t - kv.Value[^1].t > WindowSec).Select(kv => kv.Key).ToList())
                _seen.Remove(k);

        Evaluate(w, t, cqw, events);
    }

    List<(double t, bool cq)> Seen(string w) => _seen.TryGetValue(w, out var s) ? s : null;

    void Evaluate(string w, double t, string cqw, List<(string, bool, bool, string, int)> events)
    {
        var s = _seen[w];
        int n = s.Count;
        bool cq = s.Any(x => x.cq);
        // A call is confirmed after two sightings when one of them had context, or after three
        // without.  A call with context but fewer copies is shown as pending.
        bool confirmed = (n >= 2 && cq) || n >= 3;
        bool isCq = cqw.Length > 0;

        // A first confirmation also marks the call reported, so no pending event follows it. Every
        // later confirmed sighting is emitted again with its copy count.
        if (confirmed && _confirmed.Add(w)) { _reported.Add(w); events.Add((w, true, isCq, cqw, n)); }
        else if (confirmed) events.Add((w, true, isCq, cqw, n));
        else if (cq && _reported.Add(w)) events.Add((w, false, isCq, cqw, n));   // shown, but pending
    }
}
