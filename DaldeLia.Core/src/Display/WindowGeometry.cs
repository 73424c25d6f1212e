namespace DaldeLia.Core.Display;

/// <summary>Fensterrechteck für Save/Restore-Persistenz.</summary>
public readonly record struct GeoRect(int X, int Y, int W, int H)
{
    public int Right => X + W;
    public int Bottom => Y + H;
    public override string ToString() => $"{W}×{H} an ({X}, {Y})";
}

public readonly record struct FrameInsets(int L, int T, int R, int B)
{
    /// <summary>Geschätzte Rand-Insets: T == 0; L/R/B = 7 Px bei 96 DPI, mit der DPI skaliert.</summary>
    public static FrameInsets Estimate(int dpi)
    {
        // Off Windows the frame is the window's bounds (no invisible resize borders): no insets.
        if (!OperatingSystem.IsWindows()) return default;
        // At 144 DPI this gives round(7·1.5) = 11 px; DPI below 96 is treated as 96.
        var f = (int)Math.Round(7.0 * Math.Max(96, dpi) / 96);
        return new FrameInsets(f, 0, f, f);
    }
    /// <summary>Jeder Inset liegt zwischen 0 und 64 Px.</summary>
    public bool Plausible => L is >= 0 and <= 64 && T is >= 0 and <= 64 && R is >= 0 and <= 64 && B is >= 0 and <= 64;
}

public static class WindowGeometry
{
    /// <summary>
    /// Flag bits for the fifth element of a packed array.
    /// </summary>
    public const int Snapped = 1, Maximized = 2;
    /// <summary>Toleranz für „am Rand" in 96-DPI-Pixeln, mit der DPI skaliert.</summary>
    public const int EdgeTol = 12;

    /// <summary>
    /// Each inset is the frame's distance inside the window on that side; a frame lying inside the
    /// window gives non-negative values.
    /// </summary>
    public static FrameInsets InsetsOf(GeoRect window, GeoRect frame) => new(frame.X - window.X, frame.Y - window.Y,
        window.Right - frame.Right, window.Bottom - frame.Bottom);
    public static GeoRect ToWindow(GeoRect frame, FrameInsets i) => new(frame.X - i.L, frame.Y - i.T,
        frame.W + i.L + i.R, frame.H + i.T + i.B);
    public static GeoRect ToFrame(GeoRect window, FrameInsets i) => new(window.X + i.L, window.Y + i.T,
        window.W - i.L - i.R, window.H - i.T - i.B);

    /// <summary>[X, Y, W, H, flags], flags Bit0 Snapped | Bit1 Maximized.</summary>
    public static int[] Pack(GeoRect frame, int flags) => [frame.X, frame.Y, frame.W, frame.H, flags];
    public static bool TryUnpack(int[]? a, out GeoRect frame, out int flags)
    {
        frame = default; flags = 0;
        // At least four values and a size of at least 50×50 are required; a missing flags element
        // reads as 0.
        if (a is not { Length: >= 4 } || a[2] < 50 || a[3] < 50) return false;
        frame = new GeoRect(a[0], a[1], a[2], a[3]);
        flags = a.Length >= 5 ? a[4] : 0;
        return true;
    }

    /// <summary>Fläche mit dem größten Schnitt; ohne Schnitt die mit dem kleinsten Abstand vom Frame-Mittelpunkt.</summary>
    public static (int X, int Y, int W, int H) AreaOf(GeoRect r, (int, int, int, int)[] areas)
    {
        var best = areas[0];
        long bestOv = -1;
        double bestD = double.MaxValue;
        foreach (var a in areas)
        {
            // The first factor is cast to long so the product of two int spans cannot overflow.
            long ov = (long)Math.Max(0, Math.Min(r.Right, a.Item1 + a.Item3) - Math.Max(r.X, a.Item1)) *
                Math.Max(0, Math.Min(r.Bottom, a.Item2 + a.Item4) - Math.Max(r.Y, a.Item2));
            double mx = r.X + r.W / 2.0, my = r.Y + r.H / 2.0;
            double dx = Math.Max(0, Math.Max(a.Item1 - mx, mx - (a.Item1 + a.Item3)));
            double dy = Math.Max(0, Math.Max(a.Item2 - my, my - (a.Item2 + a.Item4)));
            double d = dx * dx + dy * dy;
            // Any overlap beats distance, and distance only ranks areas with no overlap; on equal
            // overlap the earlier area stays. An empty array throws at areas[0].
            if (ov > bestOv || (ov == bestOv && ov == 0 && d < bestD)) { best = a; bestOv = ov; bestD = d; }
        }
        return best;
    }
    /// <summary>Gespeicherten Frame auf die Arbeitsflächen zurückholen: über die volle Höhe (oder gesnappt) bleibt er
    /// an der Fläche ausgerichtet, sonst wird er per WindowFit eingepasst.</summary>
    public static GeoRect Restore(GeoRect frame, int flags, (int, int, int, int)[] areas, int dpi = 96)
    {
        if (areas.Length == 0) return frame;
        // 12 px at 96 DPI, 18 px at 144 DPI.
        var tol = (int)Math.Round(EdgeTol * Math.Max(96, dpi) / 96.0);
        var a = AreaOf(frame, areas);
        int ar = a.Item1 + a.Item3, ab = a.Item2 + a.Item4;
        bool snap = (flags & Snapped) != 0;
        bool ys = Math.Abs(frame.Y - a.Item2) <= tol, yb = Math.Abs(frame.Bottom - ab) <= tol;
        // Full height means both edges are within tolerance, or the frame is snapped with each
        // edge near or beyond the area's edge.
        if (ys && yb || (snap && (ys || frame.Y < a.Item2) && (yb || frame.Bottom > ab)))
        {
            int x = frame.X, r = frame.Right;
            if (Math.Abs(x - a.Item1) <= tol) x = a.Item1;
            if (Math.Abs(r - ar) <= tol) r = ar;
            int w = Math.Min(r - x, a.Item3);
            // At least 100 px of the frame stay inside the area horizontally; top and height come
            // from the area.
            x = Math.Clamp(x, a.Item1 - w + 100, ar - 100);
            return new GeoRect(x, a.Item2, w, a.Item4);
        }
        // The size is capped to the chosen area before fitting.
        var f = WindowFit.Fit((frame.X, frame.Y, Math.Min(frame.W, a.Item3), Math.Min(frame.H, a.Item4)), areas);
        return new GeoRect(f.Item1, f.Item2, f.Item3, f.Item4);
    }
    /// <summary>Passt der gespeicherte Frame mit plausiblen Insets in das Fensterrechteck?</summary>
    public static bool Consistent(int[]? packed, GeoRect window)
    {
        if (!TryUnpack(packed, out var frame, out _)) return false;
        var ins = InsetsOf(window, frame);
        return ins.Plausible;
    }
    /// <summary>Gespeicherten Frame nehmen, wenn er zum Fensterrechteck passt; sonst den Frame aus dem Fensterrechteck
    /// schätzen. Ohne brauchbares Fensterrechteck zählt nur der Frame.</summary>
    public static int[]? Choose(int[]? frame, GeoRect? window, bool maximized, int dpi = 96)
    {
        // A window smaller than 50×50 counts as unusable.
        if (window is { W: >= 50, H: >= 50 } w)
        {
            if (Consistent(frame, w)) return frame;
            return Pack(FromLegacy(w, FrameInsets.Estimate(dpi)), maximized ? Maximized : 0);
        }
        return TryUnpack(frame, out _, out _) ? frame : null;
    }
    /// <summary>Ein gültiger Hauptschlüssel gewinnt; sonst Choose aus Frame und Fensterrechteck, Maximized-Bit nach
    /// dem aktuellen Zustand.</summary>
    public static int[]? MainToRestore(int[]? onlyCallsMain, int[]? windowFrame, int windowX, int windowY,
        int windowW, int windowH, bool maximized, int dpi = 96)
    {
        if (TryUnpack(onlyCallsMain, out _, out _)) return onlyCallsMain;
        int[] w = windowFrame;
        // A negative windowX means there is no window rectangle.
        GeoRect? box = windowX >= 0 ? new GeoRect(windowX, windowY, windowW, windowH) : null;
        var chosen = Choose(w, box, maximized, dpi);
        if (chosen is { Length: >= 5 })
        {
            // Cloned so that setting or clearing the maximized bit leaves the caller's array
            // unchanged.
            chosen = (int[])chosen.Clone();
            chosen[4] = maximized ? chosen[4] | Maximized : chosen[4] & ~Maximized;
        }
        return chosen;
    }

    /// <summary>Alt→neu: Frame = Fensterrechteck abzüglich geschätzter Insets.</summary>
    public static GeoRect FromLegacy(GeoRect window, FrameInsets estimate) => ToFrame(window, estimate);

    /// <summary>Alter Startfenster-Clamp: Größe auf die Fläche gekappt, Ecke höchstens so weit rechts/unten, dass das
    /// Fenster in die Fläche passt.</summary>
    public static GeoRect OldStartClamp(GeoRect window, (int, int, int, int) a)
    {
        int w = Math.Min(window.W, a.Item3), h = Math.Min(window.H, a.Item4);
        return new GeoRect(Math.Min(window.X, a.Item1 + a.Item3 - w), Math.Min(window.Y, a.Item2 + a.Item4 - h), w, h);
    }
}
