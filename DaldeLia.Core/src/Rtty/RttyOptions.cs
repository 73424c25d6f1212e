namespace DaldeLia.Core.Rtty;

public sealed class RttyOptions
{
    /// <summary>Centre of the band.</summary>
    public double CenterHz { get; set; } = double.NaN;
    public int CwRegion { get; set; } = 1;
    /// <summary>Fraction of the band the channel grid is centred in.</summary>
    public double UsableFraction { get; set; } = 0.45;
    public int MaxChannels { get; set; } = 48;
    /// <summary>Detection threshold over the noise floor, in dB.</summary>
    public double DetectDb { get; set; } = 8;
    public string OwnCall { get; set; } = "";

    /// <summary>
    /// Null unless assigned, since no default is set here.
    /// </summary>
    public Func<double, bool> ExtraLock { get; set; }
}
