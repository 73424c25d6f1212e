namespace DaldeLia.Prop;

using System;
using System.Linq;

/// <summary>Ein Engine-Lauf: Bänder eines Pfades (SP/LP) über die Welt oder die QTH-Box.</summary>
public sealed class P533Job
{
    public bool Lp { get; init; }
    /// <summary>Feineres Raster um das QTH (nur SP).</summary>
    public bool Box { get; init; }
    /// <summary>Engine-Prozess mit normaler Priorität.</summary>
    public bool Prio { get; init; }
    public int[] Bands { get; init; } = Array.Empty<int>();

    /// <summary>Dateistamm, eindeutig je Job eines Plans.</summary>
    public string Name => (Box ? "box" : Lp ? "lp" : "sp") + "-" + string.Join("-", Bands.Select(b => PropBands.Names[b]));
}

/// <summary>Rechteck um das QTH im 3°-Weltraster, in dem Box-Jobs rechnen.</summary>
public sealed class NearBox
{
    public const int Step = 3;
    const int HalfLat = 24, HalfLon = 36;

    public double Lat { get; }
    public double Lon { get; }
    /// <summary>Nordrand und Westrand (Grad, auf 3° gerastet); Zeilen und Spalten im 3°-Raster.</summary>
    public int North { get; }
    public int West { get; }
    public int Rows { get; }
    public int Cols { get; }

    public NearBox(double lat, double lon)
    {
        Lat = lat; Lon = lon;
        int n = Math.Min(90, Snap(lat + HalfLat)), s = Math.Max(-90, Snap(lat - HalfLat));
        int w = Math.Max(-180, Snap(lon - HalfLon)), e = Math.Min(180, Snap(lon + HalfLon));
        North = n; West = w;
        Rows = (n - s) / Step + 1;
        Cols = (e - w) / Step + 1;
    }

    static int Snap(double deg) => (int)Math.Round(deg / Step) * Step;
}

/// <summary>Rechenraster eines Jobs: R×C Punkte ab Nordrand A1 / Westrand O0 im Abstand St Grad.</summary>
public sealed class JobArea
{
    public int R { get; }
    public int C { get; }
    public double A1 { get; }
    public double O0 { get; }
    public double St { get; }

    public JobArea(P533Job job, NearBox box, int step)
    {
        if (job.Box) { A1 = box.North; O0 = box.West; St = NearBox.Step; R = box.Rows; C = box.Cols; }
        else { A1 = 90; O0 = -180; St = step; R = 180 / step + 1; C = 360 / step + 1; }
    }
}
