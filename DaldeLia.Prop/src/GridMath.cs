/*
 * Resamples a job's global grid into the fixed 61×121 three-degree world grid by bilinear
 * interpolation, then writes a box grid over its place, clamping every value.
 */
namespace DaldeLia.Prop;

using System;

/// <summary>Umrechnung der Job-Raster in das 61×121-Weltraster (3°, Zeile 0 = 90° N, Spalte 0 = 180° W).</summary>
public static class GridMath
{
    public const int Rows = 61, Cols = 121, Step = 3;

    /// <param name="grid">Globales Raster im Schritt <paramref name="step"/> ab 90° N / 180° W.</param>
    /// <param name="box">Box-Raster im 3°-Schritt ab <see cref="NearBox.North"/>/<see cref="NearBox.West"/>; ersetzt dort das globale.</param>
    public static float[,] ToWorld(float[,] grid, int step, float[,]? box, NearBox nb, bool snr)
    {
        int gr = grid.GetLength(0), gc = grid.GetLength(1);
        var w = new float[Rows, Cols];
        for (int r = 0; r < Rows; r++)
        {
            // Source position of world row r. With step 6, row 5 gives y = 2.5, so rows 2 and 3
            // are blended at 0.5 each.
            double y = (double)r * Step / step;
            int r0 = Math.Min((int)y, gr - 1), r1 = Math.Min(r0 + 1, gr - 1);
            double fy = y - r0;
            for (int c = 0; c < Cols; c++)
            {
                double x = (double)c * Step / step;
                int c0 = Math.Min((int)x, gc - 1), c1 = Math.Min(c0 + 1, gc - 1);
                double fx = x - c0;
                // A NaN corner makes v NaN, which Limit keeps.
                double v = (grid[r0, c0] * (1 - fx) + grid[r0, c1] * fx) * (1 - fy)
                         + (grid[r1, c0] * (1 - fx) + grid[r1, c1] * fx) * fy;
                w[r, c] = Limit(v, snr);
            }
        }
        if (box != null)
        {
            // Offset of the box in the world grid: North 60, West −12 gives row 10, column 56.
            // Cells outside the world, or NaN cells, leave the interpolated value.
            int br = (90 - nb.North) / Step, bc = (nb.West + 180) / Step;
            for (int r = 0; r < box.GetLength(0); r++)
                for (int c = 0; c < box.GetLength(1); c++)
                    if (br + r < Rows && bc + c < Cols && !float.IsNaN(box[r, c]))
                        w[br + r, bc + c] = Limit(box[r, c], snr);
        }
        return w;
    }

    /// <summary>
    /// SNR is clamped to −60…80 dB and other values to 0…100, with NaN passed through.
    /// </summary>
    static float Limit(double v, bool snr) =>
        double.IsNaN(v) ? float.NaN : (float)(snr ? Math.Max(-60, Math.Min(80, v)) : Math.Max(0, Math.Min(100, v)));
}
