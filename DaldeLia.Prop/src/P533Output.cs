/*
 * Reads one engine output file into per-band grids shaped like the job's area. Header lines name
 * the BCR and SNR columns, each data row is placed by frequency, latitude and longitude, and the
 * parse fails unless enough values arrived. PropForecaster and PropHourSweep call it once per job.
 */
namespace DaldeLia.Prop;

using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>Ermittelte Felder eines Jobs. <see cref="Snr"/> bleibt NaN, wenn die Ausgabe keine SNR-Spalte hat.</summary>
public sealed class JobGrids { public float[][,] Rel = Array.Empty<float[,]>(); public float[][,] Snr = Array.Empty<float[,]>(); }

/// <summary>ITURHFProp-Ausgabe (.out) in Arbeitsraster.</summary>
public static class P533Output
{
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    /// <summary>
    /// Column numbers in these header lines are 1-based, hence the -1 below.
    /// </summary>
    static readonly Regex SnrCol = new(@":\s*SNR\s+-", RegexOptions.CultureInvariant);
    static readonly Regex ColNo = new(@"Column\s+(\d+)", RegexOptions.CultureInvariant);

    /// <returns>Rel[k][R,C] je Feld in j.Bands-Reihenfolge.</returns>
    public static JobGrids Parse(string outPath, P533Job j, JobArea a)
    {
        int n = j.Bands.Length, R = a.R, C = a.C;
        var rel = new float[n][,];
        var snr = new float[n][,];
        // Every cell starts as NaN, so cells that no output row reaches stay NaN.
        for (int k = 0; k < n; k++) { rel[k] = Filled(R, C); snr[k] = Filled(R, C); }

        // relCol defaults to the sixth field when no BCR header appears; snrCol stays -1, and then
        // no SNR is read.
        int relCol = 5, n1 = 0, snrCol = -1;
        foreach (string line in File.ReadLines(outPath))
        {
            if (line.StartsWith("Column", StringComparison.Ordinal) && SnrCol.IsMatch(line))
            {
                var m = ColNo.Match(line);
                if (m.Success) snrCol = int.Parse(m.Groups[1].Value, Ci) - 1;
                continue;
            }
            if (line.StartsWith("Column", StringComparison.Ordinal) && line.Contains("BCR", StringComparison.Ordinal))
            {
                var m = ColNo.Match(line);
                if (m.Success) relCol = int.Parse(m.Groups[1].Value, Ci) - 1;
                continue;
            }
            if (line.Length < 10 || !char.IsDigit(line[0])) continue;
            var f = line.Split(',');
            if (f.Length <= relCol) continue;
            // Fields 2, 3 and 4 are read as frequency in MHz, latitude and longitude; rows that
            // fail to parse are skipped.
            if (!double.TryParse(f[2], NumberStyles.Float, Ci, out double f2)) continue;
            if (!double.TryParse(f[3], NumberStyles.Float, Ci, out double lat)) continue;
            if (!double.TryParse(f[4], NumberStyles.Float, Ci, out double lon)) continue;
            if (!double.TryParse(f[relCol], NumberStyles.Float, Ci, out double rl)) continue;

            int k2 = -1;
            // The frequency picks the band within 0.01 MHz; if several bands match, the last one
            // wins.
            for (int k = 0; k < n; k++)
                if (Math.Abs(PropBands.MHz[j.Bands[k]] - f2) < .01) k2 = k;
            if (k2 < 0) continue;
            // Example: A1=90, St=15, lat=60 gives r=2; lon=-150 with O0=-180 gives c=2.
            int r = (int)Math.Round((a.A1 - lat) / a.St), c = (int)Math.Round((lon - a.O0) / a.St);
            if (r < 0 || r >= R || c < 0 || c >= C) continue;

            rel[k2][r, c] = (float)rl;
            n1++;
            // SNR is clamped to -60…80 dB, so 95 is stored as 80.
            if (snrCol >= 0 && f.Length > snrCol && double.TryParse(f[snrCol], NumberStyles.Float, Ci, out double s))
                snr[k2][r, c] = (float)Math.Max(-60, Math.Min(80, s));
        }
        // n1 counts every stored value, repeats of the same cell included, so this compares writes
        // against R*C*n rather than distinct cells.
        if (n1 < R * C * n)
            throw new InvalidDataException($"ITURHFProp output incomplete ({n1} of {R * C * n} values): {Path.GetFileName(outPath)}");
        return new JobGrids { Rel = rel, Snr = snr };
    }

    static float[,] Filled(int R, int C)
    {
        var g = new float[R, C];
        for (int r = 0; r < R; r++) for (int c = 0; c < C; c++) g[r, c] = float.NaN;
        return g;
    }
}
