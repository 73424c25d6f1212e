using DaldeLia.Core.Decoding;
using DaldeLia.Core.Rtty;

namespace DaldeLia.Core.Rig;

public sealed class TickerFeed
{
    long _id = long.MinValue;
    long _total;

    /// <summary>Text added since the last call. New feed: remember its total, return nothing.</summary>
    public string Next(long id, string text, long total)
    {
        // A new feed only sets the baseline, so text already shown is not replayed.
        if (id != _id) { _id = id; _total = total; return ""; }
        var grew = total - _total;
        _total = total;
        if (grew <= 0) return "";
        // Example: total 100→105 returns the last 5 characters. Growth beyond the retained text
        // returns all of it.
        return grew < text.Length ? text[^(int)grew..] : text;
    }
    public void Reset() => _id = long.MinValue;
}

/// <summary>
/// Picks the decoder channel nearest to the TRX frequency, within 60 Hz. CW feeds use
/// their channel id, RTTY feeds are offset by 2^32 so the ids never collide.
/// </summary>
public static class TickerAtTrx
{
    public const long RttyIdBias = 1L << 32;
    public static long CwId(int id) => id;
    /// <summary>
    /// The uint cast keeps RTTY ids at 2^32 or above, past every int CW id, even for negative ids.
    /// </summary>
    public static long RttyId(int id) => RttyIdBias + (uint)id;

    /// <summary>Nearest CW or RTTY channel to the TRX frequency; RTTY channels are shifted by rttyOffsetHz.</summary>
    public static Hit? Pick(double trxLineHz, IEnumerable<Decoding.ChannelSnapshot>? cw, IEnumerable<Rtty.RttyChannelSnapshot>? rtty, double rttyOffsetHz = 0)
    {
        if (double.IsNaN(trxLineHz)) return null;
        Hit? best = null;
        double bestD = double.MaxValue;
        if (cw is not null)
            foreach (var c in cw)
            {
                var d = Math.Abs(c.FrequencyHz - trxLineHz);
                // Strict < means the first match wins a tie, so CW beats RTTY at equal distance.
                if (d <= 60 && d < bestD) { bestD = d; best = new Hit(CwId(c.Id), c.Text ?? "", c.TextTotal); }
            }
        if (rtty is not null)
            foreach (var r in rtty)
            {
                var d = Math.Abs(Rtty.RttyTextView.DisplayHz(r) + rttyOffsetHz - trxLineHz);
                // RTTY snapshots give no running total, so the text length is used.
                if (d <= 60 && d < bestD) { bestD = d; best = new Hit(RttyId(r.Id), r.Text ?? "", (r.Text ?? "").Length); }
            }
        return best;
    }

    public readonly record struct Hit(long FeedId, string Text, long Total);
}
