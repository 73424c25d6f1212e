using DaldeLia.Core.Host;

namespace DaldeLia.Core.Display;

/// <summary>
/// The v0.9.9.8 factory layout, drawn for a 1920×1032 work area: call list at the left edge, the
/// main window docked to its right, the propagation window in the rest. On other screens the
/// frames are scaled to the work area.
/// </summary>
public static class LayoutPreset
{
    const int RefW = 1920, RefH = 1032;

    public static readonly GeoRect ListFrame = new(0, 0, ScreenLayouts.FactoryListW, RefH);
    public static readonly GeoRect MainFrame = new(ScreenLayouts.FactoryListW, 0, ScreenLayouts.FactoryMainW, RefH);
    public static readonly GeoRect PropagationBox = new(ScreenLayouts.FactoryListW + ScreenLayouts.FactoryMainW, 0,
        RefW - ScreenLayouts.FactoryListW - ScreenLayouts.FactoryMainW, RefH);

    /// <summary>A frame of the 1920×1032 preset on <paramref name="work"/>.</summary>
    public static GeoRect ScaleGeo(GeoRect r, GeoRect work)
    {
        int x0 = work.X + (int)Math.Round((double)r.X * work.W / RefW), x1 = work.X + (int)Math.Round((double)r.Right * work.W / RefW);
        int y0 = work.Y + (int)Math.Round((double)r.Y * work.H / RefH), y1 = work.Y + (int)Math.Round((double)r.Bottom * work.H / RefH);
        return new GeoRect(x0, y0, x1 - x0, y1 - y0);
    }

    public static (int, int, int, int) ScaleBox(GeoRect box, GeoRect work)
    {
        var g = ScaleGeo(box, work);
        return (g.X, g.Y, g.W, g.H);
    }

    /// <summary>Puts list and main window to the preset on <paramref name="work"/>, main docked.</summary>
    public static void ApplyTo(AppSettings s, GeoRect work, int dpi)
    {
        var ins = FrameInsets.Estimate(dpi);
        var list = ScaleGeo(ListFrame, work);
        var main = ScaleGeo(MainFrame, work);
        var lw = WindowGeometry.ToWindow(list, ins);
        var mw = WindowGeometry.ToWindow(main, ins);
        s.CallListX = lw.X; s.CallListY = lw.Y; s.CallListW = lw.W; s.CallListH = lw.H;
        s.WindowX = mw.X; s.WindowY = mw.Y; s.WindowW = mw.W; s.WindowH = mw.H;
        s.CallListFrame = WindowGeometry.Pack(list, 0);
        s.WindowFrame = WindowGeometry.Pack(main, 0);
        s.Maximized = false;
        s.MainDockedToList = true;
        s.LayoutV0998 = true;
    }

    /// <summary>Once per profile: remembered layouts that still hold the old factory positions
    /// are dropped, so the new preset takes their place; moved windows stay as they are.</summary>
    public static void MigrateOnce(AppSettings s)
    {
        if (s.LayoutV0998) return;
        s.LayoutV0998 = true;
        if (s.ScreenLayouts == null) return;
        var m = AppSettings.WerkMain; var l = AppSettings.WerkCallList;
        foreach (var key in s.ScreenLayouts.Keys.ToList())
        {
            var d = s.ScreenLayouts[key];
            if (d.TryGetValue("Main", out var a) && a.Length >= 4 && a[0] == m.X && a[1] == m.Y && a[2] == m.W && a[3] == m.H
                && d.TryGetValue("List", out var b) && b.Length >= 4 && b[0] == l.X && b[1] == l.Y && b[2] == l.W && b[3] == l.H)
                s.ScreenLayouts.Remove(key);
        }
    }
}
