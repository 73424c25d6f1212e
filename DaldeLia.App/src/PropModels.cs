using DaldeLia.Core.Display;
using DaldeLia.Core.Spots;
using DaldeLia.Prop;

namespace DaldeLia.App;

/// <summary>Build + filter the Map visual skimmer spots and own-call entries (pure: no UI /
/// IO / Lookup access beyond the callback).</summary>
public static class PropSpots
{
    public static List<PropSpot> Build(IEnumerable<(string Call, double Freq, DateTime LastUtc, bool Cq)> src,
        double expiryMin, DateTime nowUtc, Func<string, (double Lat, double Lon)?> locate)
    {
        var list = new List<PropSpot>();
        // Expiry is floored at 0.1 min (6 s), so a zero or negative setting still keeps the
        // freshest spots. Visible uses the same floor, so the two always agree on the cutoff.
        var cut = nowUtc - TimeSpan.FromMinutes(Math.Max(0.1, expiryMin));
        foreach (var (call, freq, last, cq) in src)
        {
            // Skips empty calls, reports older than the cutoff and non-positive frequencies.
            if (string.IsNullOrEmpty(call) || last < cut || freq <= 0) continue;
            var bandIdx = PropBands.IndexOf(DaldeLia.Core.Sdr.BandPlan.ForFrequency(freq)?.Name);
            // Drops spots whose band-plan band is not one of the PropBands.
            if (bandIdx < 0) continue;
            // Drops the spot when the locate callback returns null for the call.
            if (locate(call) is not var (lat, lon)) continue;
            list.Add(new PropSpot(call, freq, last, cq, lat, lon, bandIdx));
        }
        return list;
    }

    public static bool Visible(in PropSpot s, int band, double expiryMin, DateTime nowUtc)
        => s.Band == band && s.LastUtc >= nowUtc - TimeSpan.FromMinutes(Math.Max(0.1, expiryMin));
}

/// <summary>Pure fit math for the map auto-zoom over projected points.</summary>
public static class PropAutoZoom
{
    public const double MaxAutoZoom = 5.0, Margin = 0.10;

    /// <summary>Fraction of the canvas kept free at each edge before a refit is needed.</summary>
    public const double Inset = 0.03, ZoomInFactor = 1.3;

    /// <summary>Zoom and pan that centre the projected points with a margin on each side.</summary>
    public static (double Zoom, double Mx, double My) Fit(int w, int h, bool azi,
        IReadOnlyList<(double X, double Y)> pts)
    {
        // A canvas under 20 px on either side, or no points, gives the unzoomed world view.
        if (w < 20 || h < 20 || pts.Count == 0) return (1, 0, 0);
        var minX = pts.Min(p => p.X); var maxX = pts.Max(p => p.X);
        var minY = pts.Min(p => p.Y); var maxY = pts.Max(p => p.Y);
        var layout = PropMap.MakeLayout(w, h, azi);
        // Drawn map extent: the polar disc for azimuthal, the world rectangle otherwise.
        var maxXv = azi ? 2 * layout.R : layout.Wd; var maxYv = azi ? 2 * layout.R : layout.Ht;
        // Smallest span allowed, so a tight cluster never zooms past MaxAutoZoom.
        var minSpanX = Math.Min(w, maxXv) / MaxAutoZoom;
        var minSpanY = Math.Min(h, maxYv) / MaxAutoZoom;
        // Spans are floored at 1 px, so a single point or points on one spot never divide by zero.
        var spanX = Math.Max(maxX - minX, 1.0);
        var spanY = Math.Max(maxY - minY, 1.0);
        var midX = (minX + maxX) / 2; var midY = (minY + maxY) / 2;
        // Dividing by 0.8 leaves a 10% margin on each side. For example, a 400 px spread becomes
        // 500 px. The result is then raised to the minimum span, which caps the zoom near
        // MaxAutoZoom.
        spanX = Math.Max(spanX / (1 - 2 * Margin), minSpanX);
        spanY = Math.Max(spanY / (1 - 2 * Margin), minSpanY);
        // Takes the smaller axis zoom, so both axes fit.
        var z = Math.Min(w / spanX, h / spanY);
        z = Math.Clamp(z, 1, MaxAutoZoom);
        // A zoom that is effectively 1 snaps to the exact world view with zero pan.
        if (z < 1.0001) return (1, 0, 0);
        // Chooses the pan so that z * mid + mx lands on the canvas centre.
        var mx = w / 2.0 - z * midX;
        var my = h / 2.0 - z * midY;
        // ClampView gets the last word and may change the zoom as well as the pan.
        PropMap.ClampView(w, h, ref z, ref mx, ref my);
        return (z, mx, my);
    }

    /// <summary>True when a point lies within the inset margin of the canvas, or when the
    /// fitted zoom is at least ZoomInFactor times the current zoom.</summary>
    public static bool NeedsRefit(int w, int h, double z, double mx, double my,
        IReadOnlyList<(double X, double Y)> pts, double fitZ)
    {
        // With no points, a refit is needed only to return from a zoomed-in view.
        if (pts.Count == 0) return z > 1.0001;
        var m = Inset * w; var mY = Inset * h;
        foreach (var (x, y) in pts)
        {
            var sx = z * x + mx; var sy = z * y + my;
            // With the 3% inset, a 1000 px wide canvas refits when a point comes within 30 px of
            // the left or right edge.
            if (sx < m || sx > w - m || sy < mY || sy > h - mY) return true;
        }
        // Zooming in needs a gain of at least 1.3×. At z = 2, fitZ must reach 2.6.
        return fitZ >= z * ZoomInFactor;
    }
}

/// <summary>Spot fade by age: full opacity when fresh, down to MinAlpha at the hold time.</summary>
public static class PropFade
{
    public const double MinAlpha = 0.35;

    public static double Alpha(TimeSpan age, double holdMin)
        => holdMin <= 0 || age <= TimeSpan.Zero ? 1 : 1.0 - (1.0 - MinAlpha) * Math.Clamp(age.TotalMinutes / holdMin, 0, 1);

    /// <summary>
    /// At or beyond the hold time this gives round(89.25) = 89.
    /// </summary>
    public static int Alpha255(TimeSpan age, double holdMin) => (int)Math.Round(255 * Alpha(age, holdMin));
}

/// <summary>Index of the largest non-NaN value, first maximum wins; -1 when there is none.</summary>
public static class PropHoursBest
{
    public static int Best(IReadOnlyList<double> values)
    {
        var bestIdx = -1; var best = double.NegativeInfinity;
        for (var i = 0; i < values.Count; i++)
        {
            var v = values[i];
            // The strict comparison keeps the first maximum. Since only values above −∞ are taken,
            // an all −∞ list gives -1.
            if (double.IsNaN(v) || v <= best) continue;
            best = v; bestIdx = i;
        }
        return bestIdx;
    }
}

/// <summary>Source note texts for the RENRERA and RBN providers.</summary>
public static class PropNote
{
    /// <summary>
    /// A null or blank call falls back to the fixed text. Otherwise the call is trimmed and
    /// upper-cased invariantly.
    /// </summary>
    public static string Zb(string? own)
        => string.IsNullOrWhiteSpace(own) ? "Callsigns heard by RENRERA"
            : $"Callsigns heard by {own.Trim().ToUpperInvariant()}";

    public static string Rbn(string? own)
        => string.IsNullOrWhiteSpace(own) ? "Own callsign heard by RBN skimmers"
            : $"{own.Trim().ToUpperInvariant()} heard by RBN skimmers";
}

/// <summary>Per-continent bounds: sample grid, zoom fit and coverage evaluation.</summary>
public static class PropContinents
{
    public readonly record struct Item(string Code, string Name, double Lat, double Lon,
        double LatMin, double LatMax, double LonMin, double LonMax)
    {
        /// <summary>A ≥359.9° longitude span (entire world).</summary>
        public bool LonWraps => LonMax - LonMin >= 359.9;
    }

    /// <summary>QTH used when none is configured.</summary>
    public const double DefaultQthLat = 48.60, DefaultQthLon = 11.80;

    public const double Margin = 0.1;

    /// <summary>Continent boxes: code, name, centre and lat/lon bounds.</summary>
    public static readonly Item[] All = new Item[]
    {
        new("EU", "Europe", 50.0, 10.0, 34.5, 71.5, -24.5, 40.0),
        new("NA", "North America", 45.0, -100.0, 7.0, 83.0, -168.0, -20.0),
        new("SA", "South America", -15.0, -60.0, -56.0, 12.5, -82.0, -34.0),
        new("AF", "Africa", 0.0, 20.0, -35.0, 37.5, -17.5, 51.5),
        new("AS", "Asia", 45.0, 90.0, -10.0, 77.5, 26.0, 170.0),
        new("ANT", "Antarctica", -80.0, 0.0, -90.0, -60.0, -180.0, 180.0),
        new("AUS", "Australia", -25.0, 135.0, -47.0, -10.0, 112.0, 179.0),
    };

    /// <summary>
    /// Matching is ordinal and ignores case. An unknown code gives -1.
    /// </summary>
    public static int IndexOf(string code)
    {
        for (var i = 0; i < All.Length; i++)
            if (string.Equals(All[i].Code, code, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>The (nLat+1)×(nLon+1) lat/lon grid over the continent box.</summary>
    public static IEnumerable<(double Lat, double Lon)> Sample(Item c, int nLat = 8, int nLon = 16)
    {
        // Both bounds are inclusive, so the edges are sampled. The defaults give 9 × 17 = 153
        // points.
        for (var i = 0; i <= nLat; i++)
            for (var j = 0; j <= nLon; j++)
                yield return (c.LatMin + (c.LatMax - c.LatMin) * i / nLat,
                             c.LonMin + (c.LonMax - c.LonMin) * j / nLon);
    }

    /// <summary>Zoom and pan that fit the projected sample grid of a continent (zoom 1 to 32).</summary>
    public static (double Zoom, double Mx, double My) Fit(int w, int h, bool azi, Item c,
        double qLat, double qLon)
    {
        if (w < 20 || h < 20) return (1, 0, 0);
        var layout = PropMap.MakeLayout(w, h, azi);
        var pts = new List<(double X, double Y)>();
        foreach (var (lat, lon) in Sample(c))
            if (PropMap.Project(in layout, qLat, qLon, lat, lon, out var px, out var py)
                && float.IsFinite(px) && float.IsFinite(py))
                pts.Add((px, py));
        // Fewer than 3 usable samples fall back to the world view.
        if (pts.Count < 3) return (1, 0, 0);
        return FitPts(w, h, azi, pts);
    }

    /// <summary>Symmetric pad of Margin per side, then centre, clamp and ClampView.</summary>
    private static (double Zoom, double Mx, double My) FitPts(int w, int h, bool azi,
        List<(double X, double Y)> pts)
    {
        var minX = pts.Min(p => p.X); var maxX = pts.Max(p => p.X);
        var minY = pts.Min(p => p.Y); var maxY = pts.Max(p => p.Y);
        var spanX = Math.Max(maxX - minX, 1.0);
        var spanY = Math.Max(maxY - minY, 1.0);
        var midX = (minX + maxX) / 2; var midY = (minY + maxY) / 2;
        // Unlike PropAutoZoom there is no minimum span; only the 1–32 clamp limits the zoom.
        spanX /= 1 - 2 * Margin; spanY /= 1 - 2 * Margin;
        var z = Math.Min(w / spanX, h / spanY);
        z = Math.Clamp(z, 1, 32);
        if (z < 1.0001) return (1, 0, 0);
        var mx = w / 2.0 - z * midX; var my = h / 2.0 - z * midY;
        PropMap.ClampView(w, h, ref z, ref mx, ref my);
        return (z, mx, my);
    }

    /// <summary>Coverage of a continent at a given view: covered = every finite sample lies
    /// inside the canvas; shown = covered and, unless the longitudes wrap, a fill of at
    /// least 0.7 of the canvas.</summary>
    public static (bool Covered, bool Shown, string Note) Evaluate(int w, int h, bool azi, Item c,
        double z, double mx, double my, double qLat, double qLon)
    {
        var layout = PropMap.MakeLayout(w, h, azi);
        // Evaluates at the given view instead of the layout default.
        layout = layout with { Z = z, Mx = mx, My = my };
        int total = 0, inCnt = 0, finiteCnt = 0;
        double minSx = double.PositiveInfinity, maxSx = double.NegativeInfinity,
               minSy = double.PositiveInfinity, maxSy = double.NegativeInfinity;
        foreach (var (lat, lon) in Sample(c))
        {
            total++;
            if (!PropMap.Project(in layout, qLat, qLon, lat, lon, out var sx, out var sy)
                || !float.IsFinite(sx) || !float.IsFinite(sy)) continue;
            finiteCnt++;
            if (sx < minSx) minSx = sx; if (sx > maxSx) maxSx = sx;
            if (sy < minSy) minSy = sy; if (sy > maxSy) maxSy = sy;
            if (sx >= 0 && sx <= w && sy >= 0 && sy <= h) inCnt++;
        }
        // Coverage needs at least one finite sample; every finite sample must lie on the canvas,
        // edges included.
        var covered = finiteCnt > 0 && inCnt == finiteCnt;
        var fill = finiteCnt > 0
            ? Math.Max((maxSx - minSx) / Math.Max(1, w), (maxSy - minSy) / Math.Max(1, h)) : 0;
        // A box spanning the whole longitude range, such as ANT, only needs coverage.
        var shown = c.LonWraps ? covered : covered && fill >= 0.7;
        var note = $"in={inCnt}/{finiteCnt} of {total}, fill={fill:0.00}, z={z:0.00}";
        return (covered, shown, note);
    }

    /// <summary>Every Map button text: the continent codes followed by the fixed buttons.</summary>
    public static IEnumerable<string> MapButtonTexts()
    {
        foreach (var c in All) yield return c.Code;
        yield return "TARGET"; yield return "SELECT"; yield return "BAND"; yield return "SP";
        yield return "LP"; yield return "AZIMUTHAL"; yield return "WORLD"; yield return "AUTO";
        yield return "24H"; yield return "TX PWR"; yield return "GAIN"; yield return "NOISE";
        yield return "RENRERA"; yield return "RBN"; yield return "SPOTS"; yield return "CLEAR";
        yield return "GRAYLINE"; yield return "LEGEND"; yield return "HELP";
        yield return "UPDATE"; yield return "MINIMIZE"; yield return "EXIT";
    }
}

/// <summary>A spot is secure when its call is marked, is in the master database, or its
/// quality is Sure.</summary>
public static class PropSecure
{
    /// <summary>
    /// A null or empty call is never secure. A null master counts as not containing the call.
    /// </summary>
    public static bool IsSecure(string? call, CallQuality quality, ScpDatabase? master)
        => !string.IsNullOrEmpty(call)
        && (CallList.IsMarked(call) || master?.Contains(call) == true || quality >= CallQuality.Sure);
}
