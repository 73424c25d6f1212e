namespace DaldeLia.Core.Display;

/// <summary>
/// "Dock" keeps the list area and the main window touching: when the list area moves or
/// resizes, Main follows with its left edge on the list area's outer right edge; the list
/// area keeps its own width.
/// Main helps itself with a gentle magnet: when Main's left edge comes within 10 px of the
/// list area's right edge and the two overlap in height, it jumps flush onto the list.
/// </summary>
public static class ListDock
{
    /// <summary>Gap the docking magnet closes: Main within this distance of the list edge.</summary>
    public const int Threshold = 10;
    /// <summary>
    /// The tolerance scales with dpi but never drops below 10 px. At 144 dpi it is 10·144/96 = 15
    /// px; at 72 dpi it stays 10.
    /// </summary>
    private static int Tol(int dpi) => (int)Math.Round(Threshold * Math.Max(96, dpi) / 96.0);

    /// <summary>List and main belong together: the gap is small and the heights overlap.</summary>
    public static bool Near(GeoRect list, GeoRect main, int dpi = 96)
    {
        // A negative gap means the two overlap, and that counts as near within the same tolerance.
        // The height test is strict, so frames that only touch at an edge are not near.
        var gap = main.X - list.Right;
        return Math.Abs(gap) <= Tol(dpi) && main.Y < list.Bottom && main.Bottom > list.Y;
    }

    /// <summary>
    /// Where the main frame belongs while docked to the list: flush right of the list
    /// area. Top and bottom follow the list only when the list's height is its own height
    /// on its screen; otherwise Main keeps its height.
    /// </summary>
    public static GeoRect Follow(GeoRect list, GeoRect main, (int X, int Y, int W, int H)[] areas)
    {
        var y = main.Y;
        var h = main.H;
        if (areas.Length > 0)
        {
            var own = WindowGeometry.AreaOf(list, areas);
            // Main takes the list's top and height only when the list exactly fills its area's
            // height. Main's width is always kept.
            if (list.Y == own.Y && list.H == own.H) { y = list.Y; h = list.H; }
        }
        return new GeoRect(list.Right, y, main.W, h);
    }

    /// <summary>Dock follows when the list area moves or resizes; otherwise it stays out.</summary>
    public static GeoRect? OnListChanged(bool docked, GeoRect list, GeoRect main,
        (int X, int Y, int W, int H)[] areas)
    {
        if (!docked) return null;
        var want = Follow(list, main, areas);
        // Null when Main is already in place, so the caller does not move it.
        return want == main ? null : want;
    }

    /// <summary>
    /// After Main has moved or resized: keep Main docked once the two are close enough, or
    /// switch to free when Main was moved away. The returned flag is the docking to use afterwards.
    /// </summary>
    public static (bool docked, GeoRect? snap) OnMainMoved(bool docked,
        GeoRect list, GeoRect main,
        (int X, int Y, int W, int H)[] areas, int dpi = 96)
    {
        // The outcome depends only on distance: moving away undocks, and coming within tolerance
        // docks even a Main that was free.
        if (!Near(list, main, dpi)) return (false, null);
        var want = Follow(list, main, areas);
        return (true, want == main ? null : want);
    }
}
