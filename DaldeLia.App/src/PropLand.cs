/*
 * Loads GeoJSON coastline polygons, keeps each ring as a flat lon/lat array, and rasterises all
 * rings into a 1440×720 land mask of 0.25° cells by scanline filling. Load must call Fill only
 * after every ring is collected, because each row pairs up the sorted crossings of all rings
 * together. Frac then samples the mask bilinearly.
 */
using System.Text.Json;

namespace DaldeLia.App;

/// <summary>Land mask at 0.25°, filled from coastline polygons.</summary>
public sealed class PropLand
{
    /// <summary>
    /// 360° × 4 columns and 180° × 4 rows.
    /// </summary>
    public const int MW = 1440, MH = 720;
    /// <summary>
    /// Each ring is stored as lon0, lat0, lon1, lat1, …; inner rings are kept as well and become
    /// holes under the even-odd filling.
    /// </summary>
    public readonly List<double[]> Rings = [];
    public readonly bool[,] Mask = new bool[MH, MW]; // [row, col], true = land

    public static PropLand Load(string path)
    {
        var land = new PropLand();
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        foreach (var f in doc.RootElement.GetProperty("features").EnumerateArray())
        {
            var geom = f.GetProperty("geometry");
            var coords = geom.GetProperty("coordinates");
            // Geometry types other than Polygon and MultiPolygon are skipped.
            switch (geom.GetProperty("type").GetString())
            {
                case "Polygon":
                    foreach (var r in coords.EnumerateArray())
                    {
                        land.Rings.Add(Ring(r));
                    }
                    break;
                case "MultiPolygon":
                    foreach (var poly in coords.EnumerateArray())
                    {
                        foreach (var r in poly.EnumerateArray())
                        {
                            land.Rings.Add(Ring(r));
                        }
                    }
                    break;
            }
        }
        land.Fill();
        return land;
    }

    private static double[] Ring(JsonElement r)
    {
        var a = new double[r.GetArrayLength() * 2];
        int k = 0;
        foreach (var p in r.EnumerateArray())
        {
            a[k++] = p[0].GetDouble();
            a[k++] = p[1].GetDouble();
        }
        return a;
    }

    private void Fill()
    {
        var xs = new List<double>();
        for (int row = 0; row < MH; ++row)
        {
            // Each row is sampled at its centre line, in grid units.
            double yc = row + 0.5;
            xs.Clear();
            foreach (var ring in Rings)
            {
                int n = ring.Length / 2;
                for (int i = 0; i < n; ++i)
                {
                    int jj = (i + 1) % n;
                    // Converts to grid units, for example lon 10, lat 50 gives x 760, y 160.
                    double x1 = (ring[2 * i] + 180) * 4, y1 = (90 - ring[2 * i + 1]) * 4;
                    double x2 = (ring[2 * jj] + 180) * 4, y2 = (90 - ring[2 * jj + 1]) * 4;
                    // The half-open test counts a vertex on the scanline once and skips horizontal
                    // edges, so the division below never divides by zero.
                    if ((y1 <= yc && y2 > yc) || (y2 <= yc && y1 > yc))
                    {
                        xs.Add(x1 + (yc - y1) * (x2 - x1) / (y2 - y1));
                    }
                }
            }
            xs.Sort();
            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                // Fills the columns whose centre lies between a pair of crossings; for crossings
                // 10.3 and 14.7 that is columns 10 through 14.
                int x1 = Math.Max(0, (int)Math.Ceiling(xs[k] - 0.5));
                int x2 = Math.Min(MW - 1, (int)Math.Ceiling(xs[k + 1] - 0.5) - 1);
                for (int x = x1; x <= x2; ++x)
                {
                    Mask[row, x] = !Mask[row, x];
                }
            }
        }
    }

    /// <summary>Land share by position (bilinear): 0 open sea … 1 inland, smooth coastline edge.</summary>
    public double Frac(double lat, double lon)
    {
        // Frac example: lat 90 gives fr -0.5, and r0 is then clamped to row 0.
        double fr = (90 - lat) * 4 - 0.5, fc = (lon + 180) * 4 - 0.5; // cell centre = integer value
        int r0 = (int)Math.Floor(fr), c0 = (int)Math.Floor(fc);
        double dr = fr - r0, dc = fc - c0;
        int r1 = Math.Min(MH - 1, Math.Max(0, r0 + 1));
        r0 = Math.Min(MH - 1, Math.Max(0, r0));
        // Columns wrap across the antimeridian, while rows are clamped at the poles.
        int c1 = ((c0 + 1) % MW + MW) % MW;
        c0 = (c0 % MW + MW) % MW;
        double a = Mask[r0, c0] ? 1 : 0, b = Mask[r0, c1] ? 1 : 0, c = Mask[r1, c0] ? 1 : 0, d = Mask[r1, c1] ? 1 : 0;
        return ((a * (1 - dc) + b * dc) * (1 - dr)) + ((c * (1 - dc) + d * dc) * dr);
    }
}
