using DaldeLia.Core.Sdr;
using static DaldeLia.Core.Sdr.BandPlan;

namespace DaldeLia.Core.Rig;

/// <summary>
/// One-shot in the first seconds after the CAT connect: read the frequency the TRX is actually set to
/// and correct the band and center once.
///
/// Only readings within <see cref="WindowSec"/> seconds after the start are acted on; after that the
/// sync is done.
/// </summary>
public sealed class StartTrxSync(DateTime startUtc)
{
    /// <summary>Seconds after the start within which a TRX reading is still acted on.</summary>
    public double WindowSec { get; set; } = 60;

    public bool Done { get; private set; }

    /// <summary>Gives up: no further correction is made.</summary>
    public void Skip() => Done = true;

    public readonly record struct Plan(string? Band, double? CenterHz, string BandName);

    /// <summary>
    /// The correction for a read TRX frequency, or null. trxHz &lt;= 0: not read — never act.
    /// </summary>
    public Plan? OnTrx(long trxHz, string? currentBand, Func<string, double> centerForBandHz, double sampleRate, DateTime now)
    {
        if (Done) return null;
        // The window ends the sync even when no valid reading ever came.
        if ((now - startUtc).TotalSeconds > WindowSec) { Done = true; return null; }
        // An unread frequency does not use up the one shot; later readings in the window still
        // count.
        if (trxHz <= 0) return null;
        // Done is set before the band lookup, so a frequency outside every band also ends the sync
        // with no correction.
        Done = true;

        var band = BandSync.BandOf(trxHz);
        if (band is null || !(sampleRate > 0)) return null;
        // A null band means the band is already current; only the center may still change.
        var newBand = band.Name == currentBand ? null : band.Name;
        var c = Target(trxHz, centerForBandHz(band.Name), band, sampleRate);
        return newBand is null && c is null ? null : new Plan(newBand, c, band.Name);
    }

    /// <summary>Center target for a TRX frequency in a band — null: do not touch (TRX already in view).</summary>
    public static double? Target(long trxHz, double centerHz, Band band, double sampleRate)
    {
        var half = SdrCenterFollow.UsableHalfHz(sampleRate);
        // A non-finite current center, such as NaN, always falls through to a new target.
        if (double.IsFinite(centerHz) && Math.Abs(trxHz - centerHz) <= half) return null;
        var sp = BandPlan.CenterFor(band, sampleRate, 1000);
        if (Math.Abs(trxHz - sp) <= half) return sp;
        return Math.Round(trxHz / 100.0) * 100.0;
    }
}
