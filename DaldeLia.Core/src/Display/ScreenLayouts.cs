using DaldeLia.Core.Host;
using static System.Math;

namespace DaldeLia.Core.Display;

/// <summary>
/// Window layouts remembered per screen configuration. The known factory screen is a
/// 1920×1080 screen with a 1920×1032 work area.
/// </summary>
public static class ScreenLayouts
{
    public const int FactoryListW = 511, FactoryMainW = 842;

    public const int OtherListW = 394, OtherMainW = 1031;

    /// <summary>
    /// A screen is known by its bounds and its work area, not its OS device id. Remembered
    /// positions are stored per key.
    /// </summary>
    public static string Key(IReadOnlyList<ScreenInfo> screens, int dpi)
    {
        // Primary first, then by X and Y, so the same screens give the same key whatever order the
        // OS lists them in. The dpi is part of the key, so the same screens at another scaling
        // keep their own record. Example: one 1920×1080 screen at 0,0 with a 1920×1032 work area
        // at 96 dpi gives "1920x1080 an 0,0 frei 0,0 1920x1032; 96 dpi".
        var parts = screens.OrderByDescending(s => s.Primary)
            .ThenBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y)
            .Select(s => $"{s.Bounds.W}x{s.Bounds.H} an {s.Bounds.X},{s.Bounds.Y} frei {s.Work.X},{s.Work.Y} {s.Work.W}x{s.Work.H}");
        return $"{string.Join("; ", parts)}; {dpi} dpi";
    }

    /// <summary>
    /// 1920×1032 exactly (the factory taskbar) — checked across all screens, so being only
    /// part of a combined virtual screen does not count: the factory screen is it alone.
    /// </summary>
    public static bool IsFactoryScreen(IReadOnlyList<ScreenInfo> screens) =>
        screens.Count == 1 && screens[0].Bounds == new GeoRect(0, 0, 1920, 1080) &&
        screens[0].Work == new GeoRect(0, 0, 1920, 1032);

    /// <summary>
    /// Falls back to the first screen when none is marked primary or the primary reports zero
    /// width. Precondition: at least one screen.
    /// </summary>
    private static ScreenInfo PrimaryOf(IReadOnlyList<ScreenInfo> screens) =>
        screens.FirstOrDefault(s => s.Primary) is { Bounds.W: > 0 } p ? p : screens[0];

    public static (GeoRect list, GeoRect main) DefaultFrames(IReadOnlyList<ScreenInfo> screens)
    {
        var work = PrimaryOf(screens).Work;
        return (LayoutPreset.ScaleGeo(LayoutPreset.ListFrame, work),
                LayoutPreset.ScaleGeo(LayoutPreset.MainFrame, work));
    }

    /// <summary>
    /// First time this configuration is used: the v0.9.9.8 preset, scaled to the primary
    /// screen's work area.
    /// </summary>
    public static void ApplyDefaults(AppSettings s, IReadOnlyList<ScreenInfo> screens, int dpi)
    {
        s.OnlyCallsMain = null;
        var work = PrimaryOf(screens).Work;
        LayoutPreset.ApplyTo(s, work, dpi);
    }

    /// <summary>The remembered positions of one screen configuration.</summary>
    public static Dictionary<string, int[]> Capture(AppSettings s)
    {
        // Main holds X, Y, W, H and the maximized flag as 1/0. The other entries hold X, Y, W, H.
        var d = new Dictionary<string, int[]>
        {
            ["Main"] = new[] { s.WindowX, s.WindowY, s.WindowW, s.WindowH, s.Maximized ? 1 : 0 },
            ["List"] = new[] { s.CallListX, s.CallListY, s.CallListW, s.CallListH },
            ["Only"] = new[] { s.CallListOnlyX, s.CallListOnlyY, s.CallListOnlyW, s.CallListOnlyH },
            // store as 1/0, not by bool name, so the file type does not matter on reading
            ["Dock"] = new[] { s.MainDockedToList ? 1 : 0 },
        };
        // The frames are cloned, so the stored record shares no array with the live settings and
        // later edits do not reach it.
        if (s.WindowFrame is { } mf) d["MainFrame"] = (int[])mf.Clone();
        if (s.CallListFrame is { } lf) d["ListFrame"] = (int[])lf.Clone();
        if (s.CallListOnlyFrame is { } of) d["OnlyFrame"] = (int[])of.Clone();
        return d;
    }

    public static void Load(AppSettings s, Dictionary<string, int[]> d)
    {
        // An entry shorter than four numbers is skipped and the current values stay. A missing
        // fifth number means not maximized.
        if (d.TryGetValue("Main", out var m) && m.Length >= 4)
        { s.WindowX = m[0]; s.WindowY = m[1]; s.WindowW = m[2]; s.WindowH = m[3]; s.Maximized = m.Length > 4 && m[4] != 0; }
        if (d.TryGetValue("List", out var l) && l.Length >= 4)
        { s.CallListX = l[0]; s.CallListY = l[1]; s.CallListW = l[2]; s.CallListH = l[3]; }
        if (d.TryGetValue("Only", out var o) && o.Length >= 4)
        { s.CallListOnlyX = o[0]; s.CallListOnlyY = o[1]; s.CallListOnlyW = o[2]; s.CallListOnlyH = o[3]; }
        // Frames missing from the record are set to null, while missing positions above keep their
        // current values.
        s.WindowFrame = d.TryGetValue("MainFrame", out var mf) ? (int[])mf.Clone() : null;
        s.CallListFrame = d.TryGetValue("ListFrame", out var lf) ? (int[])lf.Clone() : null;
        s.CallListOnlyFrame = d.TryGetValue("OnlyFrame", out var of) ? (int[])of.Clone() : null;
        // A missing or empty Dock entry counts as docked. Only an explicit 0 leaves Main free.
        s.MainDockedToList = !d.TryGetValue("Dock", out var k) || k.Length == 0 || k[0] != 0;
    }

    /// <summary>True when the settings hold remembered positions of an old version.</summary>
    public static bool LegacySaved(AppSettings s)
    {
        // Any stored frame counts as remembered. Otherwise Main or List positions that differ from
        // a fresh AppSettings count. The Only window is not compared.
        var def = new AppSettings();
        if (s.WindowFrame != null || s.CallListFrame != null) return true;
        bool MainSame() => s.WindowX == def.WindowX && s.WindowY == def.WindowY && s.WindowW == def.WindowW && s.WindowH == def.WindowH;
        bool ListSame() => s.CallListX == def.CallListX && s.CallListY == def.CallListY && s.CallListW == def.CallListW && s.CallListH == def.CallListH;
        return !MainSame() || !ListSame();
    }

    /// <summary>
    /// Remember what is on screen now as belonging to the current screen configuration.
    /// </summary>
    public static void Remember(AppSettings s)
    {
        // Nothing is stored until Select or Switch has set a key.
        if (string.IsNullOrEmpty(s.LayoutKey)) return;
        (s.ScreenLayouts ??= new())[s.LayoutKey] = Capture(s);
    }

    /// <summary>
    /// Picks the layout at start-up: the saved one of this configuration, positions of an
    /// older version, or the defaults. Returns how the layout was chosen.
    /// </summary>
    public static string Select(AppSettings s, IReadOnlyList<ScreenInfo> screens, int dpi)
    {
        LayoutPreset.MigrateOnce(s);
        var key = Key(screens, dpi);
        var factory = IsFactoryScreen(screens);
        string how;
        // A null ScreenLayouts counts as "no record for this key".
        if (s.ScreenLayouts?.TryGetValue(key, out var saved) == true)
        {
            var cur = Capture(s);
            // Only X, Y, W and H are compared, not the maximized flag. If the live Main differs,
            // it is kept, and Remember below overwrites the record with it.
            if (s.LayoutKey == key && saved.TryGetValue("Main", out var sm) &&
                !sm.Take(4).SequenceEqual(cur["Main"].Take(4)))
            {
                // Same configuration as last time, but Main has moved since this record
                // was taken: keep the current position.
                how = "saved, changed from an older version";
            }
            else { Load(s, saved); how = "saved"; }
        }
        else if (s.LayoutKey == null && LegacySaved(s))
        {
            // Reached only when no key was ever stored. The old positions stay as they are, and
            // only the docking is derived from them.
            how = "applied (saved until v0.7.3.1)";
            s.MainDockedToList = LegacyDocked(s, dpi);
        }
        else
        {
            ApplyDefaults(s, screens, dpi);
            how = factory ? "Factory 1920×1032" : "Factory";
        }
        // The key must be set before Remember, which stores nothing without one. The chosen layout
        // is stored under this key, so the next start with these screens takes the saved branch.
        s.LayoutKey = key;
        Remember(s);
        return $"{how} ({key})";
    }

    private static bool LegacyDocked(AppSettings s, int dpi)
    {
        var ins = FrameInsets.Estimate(dpi);
        // Stored frames are used when they unpack. Otherwise frames are built from the window
        // positions, with insets estimated for this dpi.
        var main = WindowGeometry.TryUnpack(s.WindowFrame, out var f, out _)
            ? f : WindowGeometry.ToFrame(new GeoRect(s.WindowX, s.WindowY, s.WindowW, s.WindowH), ins);
        var list = WindowGeometry.TryUnpack(s.CallListFrame, out var lf, out _)
            ? lf : WindowGeometry.ToFrame(new GeoRect(s.CallListX, s.CallListY, s.CallListW, s.CallListH), ins);
        return ListDock.Near(list, main, dpi);
    }

    /// <summary>
    /// Switch display configuration while running: apply the saved layout or, on the known
    /// factory screen, the defaults. False when nothing changed or for an unknown screen —
    /// position as set by Windows.
    /// </summary>
    public static bool Switch(AppSettings s, IReadOnlyList<ScreenInfo> screens, int dpi, out string how)
    {
        LayoutPreset.MigrateOnce(s);
        var key = Key(screens, dpi);
        // Same configuration as now: nothing is loaded.
        if (key == s.LayoutKey) { how = "unchanged"; return false; }
        var known = true;
        if (s.ScreenLayouts?.TryGetValue(key, out var saved) == true)
        {
            Load(s, saved);
            how = "saved";
        }
        else if (IsFactoryScreen(screens))
        {
            ApplyDefaults(s, screens, dpi);
            how = "Factory 1920×1032";
        }
        else { how = "new (position as set by Windows)"; known = false; }
        // The key is set even for an unknown screen, so a repeated call with the same screens
        // reports "unchanged". Unlike Select, nothing is stored here.
        s.LayoutKey = key;
        how = $"{how} ({key})";
        return known;
    }
}
