using DaldeLia.Core.Sdr;
using static DaldeLia.Core.Sdr.BandPlan;

namespace DaldeLia.Core.Rig;

/// <summary>
/// Moves the SDR center after the TRX when the TRX, tuned inside the CW segment of its band, has
/// left the usable part of the displayed span.
///
/// The new center is <see cref="BandPlan.CenterFor"/> for the band when that view covers the TRX;
/// otherwise the TRX frequency rounded to 100 Hz.
///
/// Confirmation: the TRX must stay within ±2 kHz for <see cref="ConfirmSec"/> seconds before the
/// center changes, so a fast tune across the band never moves it. After a change, no further change
/// is made for <see cref="CooldownSec"/> seconds.
/// </summary>
public sealed class SdrCenterFollow
{
    public const double MarginHz = 1000;

    /// <summary>How long the TRX must stay within ±2 kHz before a center change is returned.</summary>
    public double ConfirmSec { get; set; } = 2;

    /// <summary>Wait after a center change before the next decision.</summary>
    public double CooldownSec { get; set; } = 3;

    /// <summary>
    /// MinValue means there is no cooldown until the first change.
    /// </summary>
    private DateTime _cooldownUntil = DateTime.MinValue;
    private DateTime? _since;
    private long _sinceHz;

    /// <summary>45 % of the sample rate minus the margin: never bring the TRX closer to the edge than MarginHz.</summary>
    public static double UsableHalfHz(double sampleRate) => 0.45 * sampleRate - MarginHz;

    /// <summary>The CW segment of a band — null if the band has none.</summary>
    public static Band? SegmentOf(string bandName, int region) =>
        (region is >= 1 and <= 3 ? BandPlan.CwSegmentsFor(region) : BandPlan.CwSegmentsR1)
            .FirstOrDefault(s => s.Name == bandName);

    /// <summary>Observes the TRX frequency; returns a new center only once it has been confirmed (TRX mode: only the CW segment).</summary>
    public double? OnTrx(long trxHz, double centerHz, double sampleRate, string bandName, int region, DateTime now)
    {
        var target = Target(trxHz, centerHz, sampleRate, bandName, region);
        // Having no target or being in cooldown clears the confirmation, so ConfirmSec starts over
        // afterwards.
        if (target is null || now < _cooldownUntil)
        {
            _since = null;
            return null;
        }
        // The anchor stays at the first reading. A drift of more than 2 kHz from it restarts the
        // timer, even when the TRX creeps slowly.
        if (_since is null || Math.Abs(trxHz - _sinceHz) > 2000)
        {
            _since = now;
            _sinceHz = trxHz;
            return null;
        }
        // With ConfirmSec 2, readings at t=0 and t=2.0 s return the target on the second reading.
        if ((now - _since.Value).TotalSeconds < ConfirmSec) return null;

        _since = null;
        _cooldownUntil = now.AddSeconds(CooldownSec);
        return target;
    }

    /// <summary>
    /// The target center, or null (no change). trxHz &lt;= 0: not read — never act. Unknown band, no CW
    /// segment, or TRX outside the CW segment: no change. TRX already within the usable span around
    /// the current center: no change. Otherwise <see cref="BandPlan.CenterFor"/> if the TRX lies within
    /// the usable span around it, else the TRX frequency rounded to 100 Hz.
    /// </summary>
    public static double? Target(long trxHz, double centerHz, double sampleRate, string bandName, int region)
    {
        // The !(sampleRate > 0) test also rejects NaN.
        if (trxHz <= 0 || bandName is null || !(sampleRate > 0) || !double.IsFinite(centerHz)) return null;
        var band = BandPlan.Bands.FirstOrDefault(b => b.Name == bandName);
        var seg = SegmentOf(bandName, region);
        if (band is null || seg is null) return null;
        if (trxHz < seg.StartHz || trxHz > seg.EndHz) return null;
        // For example, a sample rate of 48000 gives 0.45 * 48000 − 1000 = 20600 Hz on each side of
        // the center.
        var half = UsableHalfHz(sampleRate);
        if (Math.Abs(trxHz - centerHz) <= half) return null;
        // Out of the span: back on the band-plan center; the last resort is a round 100 Hz grid.
        var sp = BandPlan.CenterFor(band, sampleRate, MarginHz);
        if (Math.Abs(trxHz - sp) <= half) return sp;
        // For example, 14025049 Hz rounds to 14025000.
        return Math.Round(trxHz / 100.0) * 100.0;
    }
}
