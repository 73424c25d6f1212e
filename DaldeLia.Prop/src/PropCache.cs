/*
 * Writes and reads the published map files: one text file per band, path and quantity, named like
 * p533lpsnr-40m.txt for band 3, LP, SNR. Each file holds a header line describing the computation,
 * then comma-separated grid rows. Save writes every available grid of a PropResult. Load returns a
 * fixed 61×121 grid only when the file exists and its header starts with the expected prefix,
 * which HeaderKey can supply.
 */
namespace DaldeLia.Prop;

using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Publikationscache: 61×121-Rasterdateien mit Kopfzeile.
/// Fehlende Dateien sind kein Fehler.
/// </summary>
public static class PropCache
{
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>Dateiname je Band, SP/LP und BCR/SNR.</summary>
    public static string FileName(int band, bool lp, bool snr) =>
        (snr ? (lp ? "p533lpsnr-" : "p533snr-") : (lp ? "p533lp-" : "p533-"))
        + PropBands.Names[band] + "m.txt";

    /// <summary>
    /// All numbers use the invariant culture, so equal inputs give identical text; time comes last,
    /// which lets HeaderKey strip it and still leave a prefix of the full header.
    /// </summary>
    public static string Header(PropResult r, int band, bool lp, bool snr) =>
        $"# RENRERA-Skimmer ITU-R P.533 {(snr ? "SNR(dB,500Hz)" : "BCR(%)")} {(lp ? "LP" : "SP")} " +
        $"band={PropBands.Names[band]} year={r.Time.Year.ToString(Ci)} month={r.Time.Month.ToString(Ci)} " +
        $"hour={r.Time.Hour.ToString(Ci)} ssn={r.Time.Ssn.ToString("0.0", Ci)} " +
        $"lat={r.Lat.ToString("0.000000", Ci)} lon={r.Lon.ToString("0.000000", Ci)} " +
        $"step={r.StepDeg.ToString(Ci)} power={r.PowerW.ToString("0.###", Ci)} " +
        $"gain={r.AntennaGainDbi.ToString("0.0##", Ci)} noise={P533Input.NoiseName(r.Noise)} " +
        $"time={r.ComputedUtc.ToString("o", Ci)}";

    /// <summary>Eine Zeile je Rasterzeile (CRLF), Werte mit einer Nachkommastelle, kommagetrennt.</summary>
    public static string Rows(float[,] g)
    {
        var sb = new StringBuilder();
        // Rows in the first dimension, columns in the second, matching the order Load parses.
        for (int r = 0; r < g.GetLength(0); r++)
        {
            for (int c = 0; c < g.GetLength(1); c++)
            {
                if (c > 0) sb.Append(',');
                sb.Append(Num(g[r, c]));
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    public static string Num(float v)
    {
        // Values round to one decimal; -0.04 would print "-0.0", which is written as "0.0".
        string s = v.ToString("0.0", Ci);
        return s == "-0.0" ? "0.0" : s;
    }

    /// <summary>Schreibt alle 40 Karten (atomar je Datei: tmp + ersetzen).</summary>
    public static void Save(PropResult r, string dir)
    {
        Directory.CreateDirectory(dir);
        for (int b = 0; b < PropBands.Count; b++)
            for (int mi = 0; mi < 2; mi++)
                foreach (bool snr in new[] { false, true })
                {
                    var g = snr ? r.Snr[b, mi] : r.Rel[b, mi];
                    // Maps not yet computed are skipped, so fewer than 40 files may be written.
                    if (g == null) continue;
                    string path = Path.Combine(dir, FileName(b, mi == 1, snr));
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, Header(r, b, mi == 1, snr) + "\r\n" + Rows(g));
                    // The target is replaced by one move of a completely written .tmp file instead
                    // of being rewritten in place.
                    File.Move(tmp, path, overwrite: true);
                }
    }

    /// <returns>Werte oder null (Datei fehlt oder Kopfzeile passt nicht).</returns>
    /// <exception cref="InvalidDataException">Zeilenformat verletzt.</exception>
    public static float[,]? Load(string path, string expectHeaderPrefix)
    {
        if (!File.Exists(path)) return null;
        string[] lines = File.ReadAllLines(path);
        // Fewer than 62 lines or another header prefix count as a cache miss and return null, not
        // an error; lines after row 61 are ignored.
        if (lines.Length < 61 + 1 || !lines[0].StartsWith(expectHeaderPrefix, StringComparison.Ordinal))
            return null;
        var g = new float[61, 121];
        for (int r = 0; r < 61; r++)
        {
            string[] f = lines[r + 1].Split(',');
            if (f.Length != 121)
                throw new InvalidDataException($"Cache damaged: {path} Row {r + 2}");
            for (int c = 0; c < 121; c++)
                g[r, c] = float.Parse(f[c], NumberStyles.Float, Ci);
        }
        return g;
    }

    /// <summary>Kopfzeile ohne time-Feld.</summary>
    public static string HeaderKey(PropResult r, int band, bool lp, bool snr) =>
        Regex.Replace(Header(r, band, lp, snr), @" time=.*$", "");
}
