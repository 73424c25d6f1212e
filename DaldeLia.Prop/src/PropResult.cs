/*
 * Holds one hour's maps plus the settings they were computed with; the runners fill Rel and Snr
 * slot by slot and count filled slots in Published.
 */
namespace DaldeLia.Prop;

using System.Collections.Generic;

/// <summary>
/// Prognoseergebnis einer Rechenstunde: 10 Bänder × SP/LP,
/// BCR- und SNR-Karten.
/// </summary>
public sealed class PropResult
{
    public PropTime Time { get; init; }
    public double Lat { get; init; }
    public double Lon { get; init; }
    public int StepDeg { get; init; }
    public double PowerW { get; init; }
    public double AntennaGainDbi { get; init; }
    public ManMadeNoise Noise { get; init; }
    public System.DateTime ComputedUtc { get; set; }

    /// <summary>[Bandindex, 0=SP 1=LP] → Prozent; null = nicht erhalten.</summary>
    public readonly float[,][,] Rel = new float[PropBands.Count, 2][,];
    /// <summary>[Bandindex, 0=SP 1=LP] → dB; null = nicht erhalten.</summary>
    public readonly float[,][,] Snr = new float[PropBands.Count, 2][,];

    public readonly List<string> Errors = new();
    public int Published { get; set; }
    /// <summary>
    /// All 10 bands on both paths must be counted: 10 × 2 = 20.
    /// </summary>
    public bool Complete => Published == 20;
}
