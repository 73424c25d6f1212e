/*
 * Turns band-plan blocked frequency ranges into vertical pixel spans and paints them. Ranges asks
 * BandPlan for the absolute window baseHz+lo to baseHz+hi and maps each blocked piece through the
 * caller's yOf. Shade then overlays a dark fill plus a hatch, and ScaleBar draws a solid bar; both
 * clip the spans to 0..h.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using DaldeLia.Core.Sdr;

namespace DaldeLia.App;

/// <summary>Markierung der laut Bandplan gesperrten Bereiche in Anzeige und Skala.</summary>
static class CwMarking
{
    /// <summary>Y-Bereiche der gesperrten Abschnitte zwischen loRelHz und hiRelHz (relativ zu baseHz).</summary>
    public static List<(float, float)> Ranges(int region, double baseHz, double loRelHz, double hiRelHz, Func<double, float> yOf)
    {
        var ys = new List<(float, float)>();
        // Region must be 1 to 3, the base must be positive, and the relative window must be finite
        // and non-empty; otherwise the result is an empty list.
        if (region < 1 || region > 3 || !(baseHz > 0) || !double.IsFinite(loRelHz) || !double.IsFinite(hiRelHz) || hiRelHz <= loRelHz)
            return ys;
        foreach (var (lo, hi) in BandPlan.BlockedRanges(baseHz + loRelHz, baseHz + hiRelHz, region))
        {
            float y0 = yOf(lo - baseHz);
            float y1 = yOf(hi - baseHz);
            // yOf may map higher frequencies to smaller y, so each pair is stored with the smaller
            // value first.
            ys.Add((Math.Min(y0, y1), Math.Max(y0, y1)));
        }
        return ys;
    }

    public static void Shade(Graphics g, List<(float, float)> ys, int x, int w, int h)
    {
        if (ys.Count == 0 || w <= 0) return;
        Point origin = g.RenderingOrigin;
        // The hatch pattern is anchored at the rendering origin, so this pins it to the surface
        // origin; the caller's origin is restored after the loop.
        g.RenderingOrigin = new Point(0, 0);
        foreach (var (top, bottom) in ys)
        {
            float y0 = Math.Max(0f, top);
            float y1 = Math.Min(h, bottom);
            // A span thinner than half a pixel after clipping is skipped.
            if (y1 - y0 < 0.5f) continue;
            g.FillRectangle(Dark, x, y0, w, y1 - y0);
            g.FillRectangle(Hatch, x, y0, w, y1 - y0);
        }
        g.RenderingOrigin = origin;
    }

    public static void ScaleBar(Graphics g, List<(float, float)> ys, int x, int w, int h)
    {
        foreach (var (top, bottom) in ys)
        {
            float y0 = Math.Max(0f, top);
            float y1 = Math.Min(h, bottom);
            if (y1 - y0 >= 0.5f) g.FillRectangle(Bar, x, y0, w, y1 - y0);
        }
    }

    private static readonly SolidBrush Dark = new(Color.FromArgb(70, 0, 0, 0));
    private static readonly HatchBrush Hatch = new(HatchStyle.LightUpwardDiagonal,
        Color.FromArgb(34, 210, 215, 210), Color.Transparent);
    private static readonly SolidBrush Bar = new(Color.FromArgb(150, 155, 150));
}
