using System.Drawing;
using System.Windows.Forms;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;

namespace DaldeLia.App;

/// <summary>
/// Window geometry, form-level: a saved location per form key, a saved frame (with state),
/// and the clamp helpers that keep forms on the monitors' work areas. Pure math lives in DaldeLia.Core.
/// </summary>
internal static class WindowPlaces
{
    /// <summary>
    /// While null, nothing is restored or saved.
    /// </summary>
    public static AppSettings? Settings { set; get; }

    // Work areas of every monitor.
    public static (int X, int Y, int W, int H)[] Areas()
        => Screen.AllScreens.Select(s => (s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height)).ToArray();

    // Clamps a rectangle into the monitors' work areas.
    public static Rectangle Fit(Rectangle r)
    {
        (int X, int Y, int W, int H) c = WindowFit.Fit((r.X, r.Y, r.Width, r.Height), Areas());
        return new Rectangle(c.X, c.Y, c.W, c.H);
    }

    /// <summary>Applies the saved location on Load (via the saved frame if there is one, otherwise the
    /// clamped location), applies the frame again once shown, and saves location and frame on closing.</summary>
    public static void Attach(Form f, string key)
    {
        f.Load += (_, _) =>
        {
            // A saved entry counts only with four values, width at least 100 and height at least
            // 60.
            if (Settings?.WindowPlaces is not { } all || !all.TryGetValue(key, out int[]? g)
                || g is null || g.Length != 4 || g[2] < 100 || g[3] < 60) return;
            // Manual, so the start position does not override the saved location.
            f.StartPosition = FormStartPosition.Manual;
            int[] chosen = WindowGeometry.Choose(Settings.WindowFrames?.GetValueOrDefault(key), new GeoRect(g[0], g[1], g[2], g[3]), false);
            // The frame-based target is preferred. When the tuple is malformed, the clamped saved
            // location, grown to MinimumSize, is used.
            f.Bounds = WinGeo.Target(f, chosen, out _) is Rectangle t ? t : Fit(new Rectangle(g[0], g[1], Math.Max(g[2], f.MinimumSize.Width),
                Math.Max(g[3], f.MinimumSize.Height)));
        };
        // Once shown, the saved frame is applied again and verified.
        f.Shown += (_, _) =>
        {
            if (Settings?.WindowPlaces is not { } all || !all.TryGetValue(key, out int[]? g) || g is null || g.Length != 4 || g[2] < 100 || g[3] < 60) return;
            // Applied again on Shown because Apply can only read the DWM frame for verification
            // once the form is visible.
            WinGeo.Apply(f, WindowGeometry.Choose(Settings.WindowFrames?.GetValueOrDefault(key), new GeoRect(g[0], g[1], g[2], g[3]), false), key);
        };
        f.FormClosing += (_, _) =>
        {
            // A minimised form saves nothing. A maximised one saves its RestoreBounds.
            if (Settings is null || f.WindowState == FormWindowState.Minimized) return;
            Rectangle r = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
            Settings.WindowPlaces ??= new();
            Settings.WindowPlaces[key] = new[] { r.X, r.Y, r.Width, r.Height };
            if (WinGeo.Capture(f) is { } frame) (Settings.WindowFrames ??= new())[key] = frame;
            Settings.Save();
        };
    }

    /// <summary>Fit all open normal, bordered forms into the monitors' work areas.</summary>
    public static void FitOpenForms()
    {
        // Copied first so changes to OpenForms during the loop do not break enumeration.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            if (f.WindowState == FormWindowState.Normal && f.FormBorderStyle != FormBorderStyle.None)
            {
                Rectangle r = Fit(f.Bounds);
                // Assigned only when clamping changed something, so unchanged forms get no move or
                // resize.
                if (r != f.Bounds) f.Bounds = r;
            }
    }
}
