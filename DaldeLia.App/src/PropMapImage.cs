/*
 * Holds the settings, station position, packed pixels and coastline and terminator lines of one
 * prepared propagation map.
 */
namespace DaldeLia.App;

/// <summary>Data of a prepared propagation map image.</summary>
public sealed class PropMapImage
{
    public int W, H, Band;
    public bool Lp, Azi, HasGrid;
    public float QthX, QthY;
    public PropMap.Layout Lay;
    public int[] Px = [];
    public System.DateTime NightUtc;
    public readonly List<float[]> Coast = [];
    public readonly List<float[]> Terminator = [];
}
