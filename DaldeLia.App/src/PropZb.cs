using System.Globalization;
using DaldeLia.Prop;

namespace DaldeLia.App;

/// <summary>Texts and band names of the propagation window.</summary>
public static class PropZb
{
    /// <summary>0…9 for "160" … "10" (also "20 m"); −1 otherwise.</summary>
    public static int BandIndex(string? zbBand) => PropBands.IndexOf(zbBand);

    public static string BandName(int band) => band is >= 0 and < PropBands.Count ? PropBands.Names[band] + " m" : "";

    /// <summary>Noise list order, quiet to noisy: list index → ITU-R P.372 category.</summary>
    public static readonly ManMadeNoise[] NoiseOrder =
        { ManMadeNoise.Quiet, ManMadeNoise.QuietRural, ManMadeNoise.Rural, ManMadeNoise.Residential, ManMadeNoise.City, ManMadeNoise.Noisy };
    public static readonly string[] NoiseText = { "Quiet", "Quiet rural", "Rural", "Residential", "City", "Noisy" };
    public static readonly string[] NoiseCaption = { "QUIET", "QUIET RURAL", "RURAL", "RESIDENTIAL", "CITY", "NOISY" };

    /// <summary>SSN line of the status bar; <paramref name="warn"/> when the value is a default or its data are older than 12 hours.</summary>
    public static string SsnText(SsnInfo? s, DateTime nowUtc, out bool warn)
    {
        if (s == null || double.IsNaN(s.Ssn)) { warn = false; return "SSN: fetching …"; }
        string v = "SSN " + Math.Round(s.Ssn).ToString("0", CultureInfo.InvariantCulture) + " · " + s.Note;
        if (s.Source == SsnSource.Default) { warn = true; return v; }
        warn = s.DataTimeUtc is not { } d || nowUtc - d > TimeSpan.FromHours(12);
        return s.Source == SsnSource.Live && s.DataTimeUtc is { } dt ? v + $" (data {dt:HH:mm} UTC)" : v;
    }
}

/// <summary>
/// Band follow: the map takes the main window's band each time that band changes; in between a band chosen on the
/// map stays. A band outside 160…10 m leaves the map as it is and shows a hint.
/// </summary>
public sealed class PropBandFollow
{
    private string? _last;

    /// <summary>Text for the status bar while the main window is on a band the forecast lacks.</summary>
    public string? Hint { get; private set; }

    /// <summary>Takes the band as seen, without following.</summary>
    public void Seed(string? zbBand) { _last = zbBand; Hint = null; }

    /// <returns>Band index to switch to, or −1 to stay.</returns>
    public int Update(string? zbBand)
    {
        if (zbBand == _last) return -1;
        _last = zbBand;
        int i = PropZb.BandIndex(zbBand);
        Hint = i < 0 && !string.IsNullOrWhiteSpace(zbBand) ? $"Band {zbBand} is not in the forecast (160 m … 10 m)" : null;
        return i;
    }
}
