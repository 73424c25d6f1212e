namespace DaldeLia.Core.Display;

/// <summary>
/// Content signature of the text layers (CALLS call column,
/// TEXT overlay): hash of all words and age refreshes
/// in the relevant frequency range. If the signature of a layer changes, the
/// layer must be redrawn; if it stays the same,
/// the stored render stays. The age
/// states are part of the signature, so that dimming
/// also triggers a redraw.
/// Platform-free: testable on HOST.
/// </summary>
public static class TextLayerSignature
{
    /// <summary>
    /// Signature of all callsign rows within the inclusive range
    /// <paramref name="loHz"/>–<paramref name="hiHz"/> — rows whose frequency
    /// lies outside the visible window must not trigger repaints. Width and
    /// height of the respective layer are not part of the signature.
    /// </summary>
    public static int Compute(IReadOnlyList<DisplayRow> rows, double now, double dimAfterSec, double quantHz,
        double loHz = double.NaN, double hiHz = double.NaN)
    {
        // HashCode uses a random seed per process, so signatures compare only within one run and
        // must not be stored.
        var hc = new HashCode();
        // A zero, negative, NaN or infinite quantHz falls back to 1 Hz. With q = 10, 7012.3 and
        // 7019.9 both hash as 701, so drift inside one bucket causes no redraw.
        double q = quantHz > 0 && !double.IsInfinity(quantHz) ? quantHz : 1;
        int count = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (!r.Shown) continue;
            // A NaN bound leaves that side open; both bounds are inclusive.
            if (!double.IsNaN(loHz) && r.FrequencyHz < loHz) continue;
            if (!double.IsNaN(hiHz) && r.FrequencyHz > hiHz) continue;
            count++;
            hc.Add(r.Key);
            hc.Add((long)Math.Floor(r.FrequencyHz / q));
            // Each flag has its own bit, so two changed flags cannot cancel. Bit 128 flips once an
            // inactive row has been idle longer than dimAfterSec, which changes the signature
            // without any new word.
            int refresh = (r.Active ? 1 : 0) | (r.KeyDown ? 2 : 0) | (r.Cq ? 4 : 0)
                        | (r.CqHeld ? 8 : 0) | (r.ManualSpotted ? 16 : 0) | (r.XmasExchange ? 32 : 0)
                        | (r.CallFixed ? 64 : 0)
                        | (!r.Active && now - r.LastActivitySec > dimAfterSec ? 128 : 0);
            hc.Add(refresh);
            hc.Add(r.Call);
            hc.Add(r.ManualCall);
            hc.Add(r.CqWord);
            hc.Add(r.UpWord);
            hc.Add(r._upCall);
            hc.Add(r.Pending);
            hc.Add(r._highWater);
            // Lengths and counts go in before their contents, so content shifting from one field
            // into the next still changes the hash.
            hc.Add(r._tape.Length);
            foreach (var chunk in r._tape.GetChunks()) hc.AddBytes(System.Runtime.InteropServices.MemoryMarshal.AsBytes(chunk.Span));
            hc.Add(r._grey.Count);
            foreach (var (s, l) in r._grey) { hc.Add(s); hc.Add(l); }
            hc.Add(r._greyDisp.Count);
            foreach (var (s, l) in r._greyDisp) { hc.Add(s); hc.Add(l); }
        }
        hc.Add(count);
        return hc.ToHashCode();
    }
}

/// <summary>
/// Refresh gate of the text layers. A layout pass runs per layer at
/// most every <see cref="MinIntervalMs"/>; at the latest
/// after <see cref="MaxIntervalMs"/> a forced refresh, so that age
/// states still update
/// even without any word activity. Platform-free — the timing is
/// testable independently of the UI thread.
/// </summary>
public sealed class TextRefreshGate
{
    /// <summary>
    /// 250 ms allows at most four builds per second. 1000 ms forces one at least every second while
    /// offers keep coming.
    /// </summary>
    public double MinIntervalMs { get; set; } = 250;
    public double MaxIntervalMs { get; set; } = 1000;

    private bool _has, _pending;
    private int _sig;
    /// <summary>
    /// Negative infinity lets the first TakeDue pass without waiting for MinIntervalMs.
    /// </summary>
    private double _lastBuildMs = double.NegativeInfinity;

    /// <summary>Counter for tuning the intervals in replays.</summary>
    public long Offers { get; private set; }
    public long Changes { get; private set; }
    public long Forced { get; private set; }

    /// <summary>Called each tick with the layer signature.</summary>
    public void Offer(int sig, double nowMs)
    {
        Offers++;
        // The first Offer after construction or Reset always counts as a change.
        if (!_has || sig != _sig)
        {
            _has = true;
            _sig = sig;
            _pending = true;
            Changes++;
        }
        else if (!_pending && nowMs - _lastBuildMs >= MaxIntervalMs)
        {
            // A forced refresh happens only inside Offer, so it needs ticks to keep arriving. The
            // interval counts from the last Built, not from the last change.
            _pending = true;   // nothing changed, yet age states update
            Forced++;
        }
    }

    /// <summary>Brush change of the layer — refresh without signature change.</summary>
    public void MarkDirty() => _pending = true;

    public bool Pending => _pending;

    /// <summary>Take rebuild due only after the minimum interval has elapsed.</summary>
    public bool TakeDue(double nowMs)
    {
        // TakeDue clears the flag but does not restart the interval; only Built does. Callers call
        // Built after each rebuild, or the minimum interval stops holding.
        if (!_pending || nowMs - _lastBuildMs < MinIntervalMs)
            return false;
        _pending = false;
        return true;
    }

    public void Built(double nowMs)
    {
        _lastBuildMs = nowMs;
        _pending = false;
    }

    public void Reset()
    {
        // The counters are kept. Clearing _has makes the next Offer a change, and setting _pending
        // lets the next TakeDue fire at once.
        _has = false;
        _pending = true;
        _lastBuildMs = double.NegativeInfinity;
    }
}
