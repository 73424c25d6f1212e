/*
 * Keeps one call tracker per channel id and runs each decoded character of a channel through its
 * tracker. Every finding becomes a call event on the engine, stamped with the channel's frequency,
 * SNR and the character's time.
 */
namespace DaldeLia.Core.Rtty;

/// <summary>One call tracker per live channel; turns what each tracker finds
/// into call events on the engine.</summary>
public sealed class RttyCallTrackerSet
{
    private readonly RttyEngine _eng;
    private readonly Dictionary<int, RttyCallTracker> _t = new();
    /// <summary>
    /// Scratch list reused for every character, so nothing is allocated per character.
    /// </summary>
    private readonly List<(string Call, bool New, bool Dx, string Qth, int Speed)> _ev = new();
    private readonly HashSet<string> _forgotten = new(StringComparer.Ordinal);

    internal RttyCallTrackerSet(RttyEngine e)
    {
        _eng = e;
    }

    /// <summary>
    /// Replaces any tracker already held for the same id, so its text starts empty.
    /// </summary>
    internal void Open(RttyChannel c) => _t[c.Id] = new RttyCallTracker { OwnCall = _eng.Options.OwnCall };

    internal void Close(RttyChannel c) => _t.Remove(c.Id);

    internal string TextOf(int id) => _t.TryGetValue(id, out var t) ? t.Text : "";

    internal void Forget(string call)
    {
        foreach (var t in _t.Values) t.Forget(call);
    }

    /// <summary>Sees every decoded character, by channel id.</summary>
    public Action<int, RttyChar>? CharTap { get; set; }

    internal void Feed(RttyChannel ch, List<RttyChar> chars)
    {
        // Characters from a channel without an open tracker are dropped.
        if (!_t.TryGetValue(ch.Id, out var t)) return;
        foreach (var c in chars)
        {
            CharTap?.Invoke(ch.Id, c);
            // Cleared before each character so earlier findings are not emitted again.
            _ev.Clear();
            t.Add(c, _ev);
            // The mark tone sits 85 Hz from the channel frequency, lower when inverted: 1000 Hz
            // gives 1085, or 915 inverted.
            foreach (var e in _ev)
                _eng.Emit(new RttyCallEvent(e.Call, ch.Id, ch.FrequencyHz, ch.SnrDb, e.New, e.Dx, e.Qth, e.Speed, c.TimeSec)
                {
                    MarkHz = ch.FrequencyHz + (ch.Inverted ? -85 : 85)
                });
        }
    }
}
