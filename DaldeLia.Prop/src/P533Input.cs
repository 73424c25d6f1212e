/*
 * Writes the ITURHFProp input as one "key value" line per setting, newline-terminated. Transmitter
 * and receiver both sit at the QTH, the job's bands form a comma-separated frequency list, and
 * four corner points plus the increment describe the area grid. All numbers use invariant culture.
 */
namespace DaldeLia.Prop;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Eingabedatei (.in) für ITURHFProp: Flächenrechnung vom QTH über das Job-Raster.</summary>
public static class P533Input
{
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>Bandbreite der SNR-Angaben (Hz) und geforderter SNR (dB) für CW.</summary>
    public const double BandwidthHz = 500, RequiredSnrDb = 6;

    /// <summary>
    /// Any value not listed maps to RURAL.
    /// </summary>
    public static string NoiseName(ManMadeNoise n) => n switch
    {
        ManMadeNoise.City => "CITY",
        ManMadeNoise.Residential => "RESIDENTIAL",
        ManMadeNoise.QuietRural => "QUIETRURAL",
        ManMadeNoise.Quiet => "QUIET",
        ManMadeNoise.Noisy => "NOISY",
        _ => "RURAL",
    };

    public static string Build(P533Job job, JobArea a, PropOptions opt, PropTime t, string engineDir)
    {
        // One to four decimals: 3 gives "3.0", −12.34567 gives "-12.3457".
        string N(double v) => v.ToString("0.0###", Ci);
        // For a world job at step 6, R = 31 and C = 61, so south = 90 − 30·6 = −90 and east = −180
        // + 60·6 = 180.
        double south = a.A1 - (a.R - 1) * a.St, east = a.O0 + (a.C - 1) * a.St;
        string data = Path.Combine(engineDir, "Data") + Path.DirectorySeparatorChar;
        var sb = new StringBuilder();
        void L(string k, string v) => sb.Append(k).Append(' ').Append(v).Append('\n');
        L("PathName", "\"" + job.Name + "\"");
        L("PathTXName", "\"" + (string.IsNullOrWhiteSpace(opt.Call) ? "QTH" : opt.Call) + "\"");
        L("Path.L_tx.lat", N(opt.Lat));
        L("Path.L_tx.lng", N(opt.Lon));
        L("TXAntFilePath", "\"ISOTROPIC\"");
        L("TXGOS", N(opt.AntennaGainDbi));
        L("PathRXName", "\"Area\"");
        L("Path.L_rx.lat", N(opt.Lat));
        L("Path.L_rx.lng", N(opt.Lon));
        L("RXAntFilePath", "\"ISOTROPIC\"");
        L("RXGOS", "0.0");
        L("AntennaOrientation", "\"TX2RX\"");
        L("Path.year", t.Year.ToString(Ci));
        L("Path.month", t.Month.ToString(Ci));
        L("Path.hour", t.Hour.ToString(Ci));
        L("Path.SSN", ((int)Math.Round(t.Ssn)).ToString(Ci));
        L("Path.frequency", string.Join(",", job.Bands.Select(b => PropBands.MHz[b].ToString("0.000", Ci))));
        // Watts to dB relative to 1 kW: 100 W gives 10·log10(0.1) = −10.0.
        L("Path.txpower", N(10 * Math.Log10(opt.PowerW / 1000)));            // dB(1 kW)
        L("Path.BW", N(BandwidthHz));
        L("Path.SNRr", N(RequiredSnrDb));
        L("Path.SNRXXp", "90");
        L("Path.ManMadeNoise", "\"" + NoiseName(opt.Noise) + "\"");
        L("Path.Modulation", "\"ANALOG\"");
        L("Path.SorL", job.Lp ? "\"LONGPATH\"" : "\"SHORTPATH\"");
        L("RptFileFormat", "\"RPT_BCR | RPT_SNR\"");
        L("LL.lat", N(south)); L("LL.lng", N(a.O0));
        L("LR.lat", N(south)); L("LR.lng", N(east));
        L("UL.lat", N(a.A1)); L("UL.lng", N(a.O0));
        L("UR.lat", N(a.A1)); L("UR.lng", N(east));
        L("latinc", N(a.St));
        L("lnginc", N(a.St));
        // Path to the Data folder with a trailing separator.
        L("DataFilePath", "\"" + data + "\"");
        return sb.ToString();
    }
}
