namespace DaldeLia.Core.Display;

/// <summary>
/// Попадание сохранённого положения окна на видимую рабочую область.
/// Правило: на области должны быть видны ≥100 px ширины и ≥половина полосы заголовка (30 px).
/// </summary>
public static class WindowFit
{
    public const int MinVisibleW = 100;   // минимум видимой ширины, px
    public const int TitleH = 30;         // полоса заголовка (видна ≥15 px по высоте)

    /// <summary>Видна ли полоса заголовка r (x,y,w,h) хотя бы на одной из areas.</summary>
    public static bool TitleVisible((int x, int y, int w, int h) r, (int x, int y, int w, int h)[] areas)
    {
        foreach (var a in areas)
        {
            int right = Math.Min(r.x + r.w, a.x + a.w), left = Math.Max(r.x, a.x);
            // The title strip is the top min(TitleH, h) rows of the window, intersected with the
            // area.
            int bottom = Math.Min(r.y + Math.Min(TitleH, r.h), a.y + a.h), top = Math.Max(r.y, a.y);
            // Example: an 800 px wide window needs 100 px of overlap and 15 px of title height. A
            // 60 px wide window needs its full width.
            if (right - left >= Math.Min(MinVisibleW, r.w) && bottom - top >= Math.Min(TitleH, r.h) / 2)
                return true;
        }
        return false;
    }

    /// <summary>Вернуть r как есть (если заголовок виден) или приклеить к ближайшей area:
    /// размер не больше её размера, положение — в её пределах.</summary>
    public static (int x, int y, int w, int h) Fit((int x, int y, int w, int h) r, (int x, int y, int w, int h)[] areas)
    {
        // With no areas the rectangle is returned unchanged.
        if (areas.Length == 0 || TitleVisible(r, areas)) return r;

        double cx = r.x + r.w / 2.0, cy = r.y + r.h / 2.0;
        double best = double.MaxValue;
        var a = areas[0];
        foreach (var area in areas)
        {
            // This is the distance from the window center to the nearest point of the area, or 0
            // when the center is inside it.
            double dx = Math.Max(0, Math.Max(area.x - cx, cx - (area.x + area.w)));
            double dy = Math.Max(0, Math.Max(area.y - cy, cy - (area.y + area.h)));
            double d = dx * dx + dy * dy;
            if (d < best) { best = d; a = area; }
        }

        // Size is clamped first, so the clamp upper bounds below never fall under a.x or a.y.
        int w = Math.Min(r.w, a.w), h = Math.Min(r.h, a.h);
        int x = Math.Clamp(r.x, a.x, a.x + a.w - w);
        int y = Math.Clamp(r.y, a.y, a.y + a.h - h);
        return (x, y, w, h);
    }
}
