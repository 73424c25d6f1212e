/*
 * Holds the fixed amateur band table and the CW sub-segments for each IARU region, and derives
 * receiver settings from them. Bands are found by name (Find, Default) or by frequency
 * (ForFrequency). RegionOf turns a region name into an index from 0 to 3, and that index picks the
 * segment table used by IsInCwSegment and BlockedRanges. The centre-frequency helpers share one
 * rule: only ±UsableFraction of the sample rate around a centre counts as usable. All tables are
 * static and read-only, so lookups share no mutable state.
 */
namespace DaldeLia.Core.Sdr;

/// <summary>Bandplan + vereinfachte IARU-CW-Segmente für IARU-Region 1/2/3.</summary>
public static class BandPlan
{
    /// <summary>
    /// StartHz and EndHz are inclusive bounds in Hz. A StartCenterHz above zero makes CenterFor
    /// return that value instead of computing one.
    /// </summary>
    public sealed record Band(string Name, double StartHz, double EndHz, double StartCenterHz = 0);

    /// <summary>
    /// Find matches names exactly, so band names must stay unique.
    /// </summary>
    public static readonly IReadOnlyList<Band> Bands = new[]
    {
        // StartCenterHz: feste Start-Mittenfrequenz des Bands (0 = aus der Abtastrate berechnet)
        new Band("160 m",  1.810e6, 2.000e6),
        new Band("80 m",   3.500e6, 3.800e6),
        new Band("60 m",   5.351_5e6, 5.366_5e6, 5.352_5e6),
        new Band("40 m",   7.000e6, 7.200e6),
        new Band("30 m",   10.100e6, 10.150e6),
        new Band("20 m",   14.000e6, 14.350e6),
        new Band("17 m",   18.068e6, 18.168e6),
        new Band("15 m",   21.000e6, 21.450e6),
        new Band("12 m",   24.890e6, 24.990e6),
        new Band("10 m",   28.000e6, 29.700e6),
        new Band("6 m",    50.000e6, 52.000e6, 50.050e6),
        new Band("4 m",    70.000e6, 70.500e6, 70.050e6),
        new Band("2 m",    144.000e6, 146.000e6, 144.050e6),
        new Band("70 cm",  430.000e6, 440.000e6, 432.050e6),
        new Band("23 cm",  1240.000e6, 1300.000e6, 1296.050e6),
    };

    /// <summary>
    /// Throws if no entry is named "40 m", and then Find also throws for unknown names.
    /// </summary>
    public static Band Default => Bands.First(b => b.Name == "40 m");

    /// <summary>
    /// Unknown or null names fall back to the 40 m band, so the result is never null.
    /// </summary>
    public static Band Find(string name) => Bands.FirstOrDefault(b => b.Name == name) ?? Default;

    /// <summary>
    /// The lower bound is widened by 50 kHz so a frequency just below a band still maps to it. For
    /// example, 1.77 MHz gives 160 m because 1.810 MHz − 50 kHz = 1.76 MHz. The upper bound is
    /// exact, and a frequency outside every band gives null.
    /// </summary>
    public static Band? ForFrequency(double hz) => Bands.FirstOrDefault(b => hz >= b.StartHz - 50_000 && hz <= b.EndHz);

    /// <summary>Obergrenze der HF-Kette; oberhalb findet keine CW-Segment-Prüfung statt.</summary>
    public const double HfMaxHz = 30e6;
    /// <summary>Nutzbarer Anteil der Abtastrate je Seite der Mittenfrequenz.</summary>
    public const double UsableFraction = 0.45;
    public const double Rsp1SampleRateHz = 100_000;

    /// <summary>
    /// Without a region argument the region 1 table is used, matching the one-argument
    /// IsInCwSegment.
    /// </summary>
    public static IReadOnlyList<Band> CwSegments => CwSegmentsR1;

    /// <summary>Regionsnamen (Index = Region; 0 = keine Prüfung).</summary>
    public static readonly string[] RegionNames = { "None (high load)", "IARU Region 1", "IARU Region 2", "IARU Region 3" };

    /// <summary>
    /// An exact name from RegionNames gives its index. Otherwise a name starting with "None" in any
    /// letter case gives 0, so "none" yields 0. Every other name, including null, gives region 1,
    /// so "Region 2" yields 1.
    /// </summary>
    public static int RegionOf(string? name)
    {
        int i = Array.IndexOf(RegionNames, name ?? "");
        if (i >= 0) { return i; }
        return name != null && name.StartsWith("None", StringComparison.OrdinalIgnoreCase) ? 0 : 1; // unbekannte Namen → Region 1
    }

    /// <summary>
    /// Indices outside 1–3, including 0, get an empty list, so range checks find no segments.
    /// </summary>
    public static IReadOnlyList<Band> CwSegmentsFor(int region) => region switch
    {
        1 => CwSegmentsR1,
        2 => CwSegmentsR2,
        3 => CwSegmentsR3,
        _ => Array.Empty<Band>(),
    };

    /// <summary>Liegt die Frequenz in einem CW-Segment der Region 1?</summary>
    public static bool IsInCwSegment(double hz) => IsInCwSegment(hz, 1);

    /// <summary>Region 0 (keine Prüfung) und alles oberhalb <see cref="HfMaxHz"/> gelten als im Segment.</summary>
    public static bool IsInCwSegment(double hz, int region) => region < 1 || region > 3 || hz > HfMaxHz || CwSegmentsFor(region).Any(b => hz >= b.StartHz && hz <= b.EndHz);

    /// <summary>
    /// Only StartHz and EndHz matter in the segment tables; StartCenterHz stays 0.
    /// </summary>
    public static readonly IReadOnlyList<Band> CwSegmentsR1 = new[]
    {
        new Band("160 m", 1.810e6, 1.838e6),
        new Band("80 m",  3.500e6, 3.570e6),
        new Band("60 m",  5.351_5e6, 5.354e6),
        new Band("40 m",  7.000e6, 7.040e6),
        new Band("30 m",  10.100e6, 10.130e6),
        new Band("20 m",  14.000e6, 14.070e6),
        new Band("17 m",  18.068e6, 18.095e6),
        new Band("15 m",  21.000e6, 21.070e6),
        new Band("12 m",  24.890e6, 24.915e6),
        new Band("10 m",  28.000e6, 28.070e6),
    };

    public static readonly IReadOnlyList<Band> CwSegmentsR2 = new[]
    {
        new Band("160 m", 1.810e6, 1.839e6),
        new Band("80 m",  3.500e6, 3.570e6),
        new Band("60 m",  5.351_5e6, 5.354e6),
        new Band("40 m",  7.000e6, 7.040e6),
        new Band("30 m",  10.100e6, 10.130e6),
        new Band("20 m",  14.000e6, 14.070e6),
        new Band("17 m",  18.068e6, 18.095e6),
        new Band("15 m",  21.000e6, 21.070e6),
        new Band("12 m",  24.890e6, 24.915e6),
        new Band("10 m",  28.000e6, 28.070e6),
    };

    public static readonly IReadOnlyList<Band> CwSegmentsR3 = new[]
    {
        new Band("160 m", 1.800e6, 1.830e6),
        new Band("80 m",  3.500e6, 3.535e6),
        new Band("60 m",  5.351_5e6, 5.354e6),
        new Band("40 m",  7.000e6, 7.030e6),
        new Band("30 m",  10.100e6, 10.130e6),
        new Band("20 m",  14.000e6, 14.070e6),
        new Band("17 m",  18.068e6, 18.095e6),
        new Band("15 m",  21.000e6, 21.070e6),
        new Band("12 m",  24.890e6, 24.915e6),
        new Band("10 m",  28.000e6, 28.070e6),
    };

    /// <summary>Teilbereiche von [loHz, hiHz] außerhalb der CW-Segmente der Region, begrenzt auf <see cref="HfMaxHz"/>.
    /// Region 0 oder ein Bereich ganz oberhalb von <see cref="HfMaxHz"/> blockiert nichts.</summary>
    public static List<(double Lo, double Hi)> BlockedRanges(double loHz, double hiHz, int region)
    {
        var b = new List<(double, double)>();
        // Returns an empty list for a region outside 1–3 and for an empty or inverted range.
        // Written as !(hiHz > loHz), the test also returns empty when either bound is NaN.
        if (region < 1 || region > 3 || !(hiHz > loHz)) { return b; }
        if (loHz >= HfMaxHz) { return b; } // gesamter Bereich oberhalb der HF-Grenze (30,0 MHz): keine Beschränkung
        // Clipping hi to 30 MHz means a range that spans the limit is only blocked up to HfMaxHz;
        // the part above stays free.
        hiHz = Math.Min(hiHz, HfMaxHz);
        // x is the sweep position: the lowest frequency not yet covered by a segment or by an
        // emitted gap.
        double x = loHz;
        // Sorting by StartHz emits the gaps in ascending order. Example for region 1, 6.99–7.10
        // MHz: segments ending below 6.99 MHz are skipped. 40 m (7.000–7.040) adds the gap (6.99,
        // 7.00) and moves x to 7.04. 30 m starts above 7.10 and ends the loop, and the tail adds
        // (7.04, 7.10).
        foreach (var s in CwSegmentsFor(region).OrderBy(z => z.StartHz))
        {
            if (s.EndHz < x) { continue; }
            if (s.StartHz > hiHz) { break; }
            if (s.StartHz > x) { b.Add((x, s.StartHz)); }
            // Max keeps x from moving backwards if a segment lies inside an earlier one.
            x = Math.Max(x, s.EndHz);
        }
        if (x < hiHz) { b.Add((x, hiHz)); }
        return b;
    }

    /// <summary>Mittenfrequenz, damit der Bandanfang mit <paramref name="marginHz"/> Abstand im Nutzbereich liegt
    /// (auf 100 Hz gerundet); eine feste StartCenterHz des Bands hat Vorrang.</summary>
    public static double CenterFor(Band band, double sampleRate, double marginHz = 1_000)
        => band.StartCenterHz > 0 ? band.StartCenterHz : Math.Round((band.StartHz + UsableFraction * sampleRate - marginHz) / 100) * 100;

    /// <summary>Für die Quelle «RSP1» die feste Rate <see cref="Rsp1SampleRateHz"/> (breit: doppelt), sonst <paramref name="effectiveRate"/>.</summary>
    public static double CenterRateHz(string source, double effectiveRate, bool rsp1Wide = false)
        => string.Equals(source, "RSP1", StringComparison.OrdinalIgnoreCase) ? (rsp1Wide ? 2 * Rsp1SampleRateHz : Rsp1SampleRateHz) : effectiveRate;

    /// <summary>Unterste Grenze des nutzbaren Intervalls <c>[LowerEdge, center+UsableFraction·Rate]</c>.</summary>
    public static double LowerEdgeHz(double centerHz, double sampleRate) => centerHz - UsableFraction * sampleRate;

    /// <summary>Überlappt der Nutzbereich (±UsableFraction·Rate) um <paramref name="centerHz"/> das Band?</summary>
    public static bool CenterCovers(Band band, double centerHz, double sampleRate)
    {
        // This is the usable half-width, for example 21.6 kHz at a 48 kHz sample rate.
        double half = UsableFraction * sampleRate;
        // The overlap test has inclusive ends, so touching a band edge counts. A NaN or infinite
        // centre never covers.
        return double.IsFinite(centerHz) && centerHz + half >= band.StartHz && centerHz - half <= band.EndHz;
    }

    /// <summary>Empfohlene LO je Band in kHz: der manuelle Wert aus <paramref name="manuals"/>, falls vorhanden,
    /// sonst <see cref="CenterFor"/> zur Abtastrate.</summary>
    public static double DesiredCenterKHz(Band band, double sampleRate, IReadOnlyDictionary<string, double>? manuals)
    {
        // A manual entry is returned unchanged, so it must already be in kHz. Non-finite entries
        // are ignored and the computed value is used instead.
        if (manuals != null && manuals.TryGetValue(band.Name, out double man) && double.IsFinite(man)) { return man; }
        // Example for 40 m at 48 kHz: 7,000,000 + 21,600 − 1,000, rounded to 100 Hz, gives
        // 7,020,600 Hz, returned as 7020.6 kHz. Its usable lower edge of 6,999,000 Hz sits 1 kHz
        // below the band start. Bands with a fixed StartCenterHz return that value instead.
        return CenterFor(band, sampleRate) / 1000.0;
    }
}
