using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;

namespace DaldeLia.App;

/// <summary>
/// Window geometry bound to WinForms: frames via DWM (documented attribute 9),
/// placement via GetWindowPlacement with the work-area offset compensation, restore targets with
/// the actually resulting frame verified AFTER the move and corrected exactly once.
/// </summary>
internal static class WinGeo
{
    /// <summary>
    /// The extended frame is the visible rectangle. Form.Bounds can include invisible resize
    /// borders.
    /// </summary>
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out RECT value, int size);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT wp);
    /// <summary>Windows 11 snap state; missing on older systems.</summary>
    [DllImport("user32.dll")] private static extern bool IsWindowArranged(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();

    // ``GetDpiForSystem`` exists since Windows 10 1607; older/stripped systems return 96.
    public static int SystemDpi()
    {
        if (!OperatingSystem.IsWindows()) return 96;
        // A missing dwmapi or user32 entry falls back to 96 instead of throwing.
        try { return (int)GetDpiForSystem(); } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return 96; }
    }

    /// <summary>Screen work areas – same source and coordinate convention as the window places.</summary>
    public static (int X, int Y, int W, int H)[] Areas() => WindowPlaces.Areas();

    /// <summary>All screens with their bounds and work areas.</summary>
    public static ScreenInfo[] Screens() => Screen.AllScreens
        .Select(s => new ScreenInfo(G(s.Bounds), G(s.WorkingArea), s.Primary)).ToArray();

    private static GeoRect G(Rectangle r) => new(r.X, r.Y, r.Width, r.Height);

    private static Rectangle R(GeoRect g) => new(g.X, g.Y, g.W, g.H);

    /// <summary>Visible frame incl. borders (DWM) – null without a handle. Mono draws no invisible
    /// resize borders: off Windows the frame is the bounds.</summary>
    public static GeoRect? Frame(Form f)
    {
        if (!f.IsHandleCreated) return null;
        if (!OperatingSystem.IsWindows()) return G(f.Bounds);
        try
        {
            // Any nonzero HRESULT counts as failure and gives null.
            if (DwmGetWindowAttribute(f.Handle, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) != 0) return null;
            var g = new GeoRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            // An empty or inverted frame counts as no frame.
            return g.W > 0 && g.H > 0 ? g : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// <summary>Insets live from the form (bounds against the DWM frame), otherwise estimated from the DPI.</summary>
    public static FrameInsets Insets(Form f)
    {
        // Live insets only for a visible, normal window. The measurement must also look plausible.
        if (f.Visible && f.WindowState == FormWindowState.Normal && Frame(f) is { } fr)
        {
            var ins = WindowGeometry.InsetsOf(G(f.Bounds), fr);
            if (ins.Plausible) return ins;
        }
        // Without a handle the estimate assumes 96 DPI.
        return FrameInsets.Estimate(f.IsHandleCreated ? f.DeviceDpi : 96);
    }

    /// <summary>
    /// Static for all forms. It is set once, on the first missing entry point, and never cleared.
    /// </summary>
    private static bool _noArranged;

    /// <summary>Windows 11 snap state; where that signal is missing, the placement is compared
    /// with the bounds.</summary>
    public static bool IsSnapped(Form f)
    {
        if (!f.IsHandleCreated || f.WindowState != FormWindowState.Normal || !OperatingSystem.IsWindows()) return false;
        if (!_noArranged)
        {
            // The missing entry point is remembered once, later calls skip the import.
            try { return IsWindowArranged(f.Handle); }
            catch (EntryPointNotFoundException) { _noArranged = true; }
        }
        // Heuristic: the placement's normal rect (in screen coordinates) differs from the bounds.
        var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        // A failed placement call counts as not snapped.
        if (!GetWindowPlacement(f.Handle, ref wp)) return false;
        var ws = WorkspaceOffset(f);
        // Example: a work area starting 40 px below the monitor top turns a normal-rect top of 100
        // into screen Y 140. If that differs from Bounds, the window counts as snapped.
        return new Rectangle(wp.rcNormalPosition.Left + ws.X, wp.rcNormalPosition.Top + ws.Y,
            wp.rcNormalPosition.Right - wp.rcNormalPosition.Left,
            wp.rcNormalPosition.Bottom - wp.rcNormalPosition.Top) != f.Bounds;
    }

    /// <summary>GetWindowPlacement coordinates are workspace-based: the work-area offset of the
    /// form's monitor turns them into screen coordinates.</summary>
    private static Point WorkspaceOffset(Form f)
    {
        var scr = Screen.FromHandle(f.Handle);
        return new(scr.WorkingArea.X - scr.Bounds.X, scr.WorkingArea.Y - scr.Bounds.Y);
    }

    /// <summary>Packed frame snapshot with state (2 = maximised, 1 = snapped) – null when minimised
    /// or without a handle.</summary>
    public static int[]? Capture(Form f)
    {
        if (!f.IsHandleCreated || f.WindowState == FormWindowState.Minimized) return null;
        var ins = Insets(f);
        // Maximised stores the restore bounds as a frame with state 2. Normal prefers the live DWM
        // frame over bounds minus insets.
        return f.WindowState == FormWindowState.Maximized
            ? WindowGeometry.Pack(WindowGeometry.ToFrame(G(f.RestoreBounds), ins), 2)
            : WindowGeometry.Pack(Frame(f) ?? WindowGeometry.ToFrame(G(f.Bounds), ins), IsSnapped(f) ? 1 : 0);
    }

    /// <summary>Target Bounds + flags for a stored geometry (clamped to the work areas) –
    /// null for a malformed tuple. The form's MinimumSize is respected.</summary>
    public static Rectangle? Target(Form f, int[]? g, out int flags)
    {
        if (!WindowGeometry.TryUnpack(g, out var stored, out flags)) return null;
        var fr = WindowGeometry.Restore(stored, flags, Areas(),
            f.IsHandleCreated ? f.DeviceDpi : 96);
        var ins = Insets(f);
        var b = WindowGeometry.ToWindow(fr, ins);
        // Only the size grows to MinimumSize; the position stays.
        return new Rectangle(b.X, b.Y, Math.Max(b.W, f.MinimumSize.Width), Math.Max(b.H, f.MinimumSize.Height));
    }

    /// <summary>Place a visible/hidden form on a stored geometry; after the move compare the
    /// actually resulting frame exactly once and correct it. False = malformed geometry.</summary>
    public static bool Apply(Form f, int[]? g, string who)
    {
        if (Target(f, g, out int flags) is not { } t) return false;
        // Back to Normal first, so the Bounds below set the restore rectangle, which a maximised
        // state then keeps.
        if (f.WindowState != FormWindowState.Normal) f.WindowState = FormWindowState.Normal;
        f.Bounds = t;
        // Maximised windows skip the frame check.
        if ((flags & 2) != 0) { f.WindowState = FormWindowState.Maximized; return true; }
        // Only a visible window has a DWM frame to compare against.
        if (f.Visible && WindowGeometry.TryUnpack(g, out var fr0, out _) && Frame(f) is { } actual)
        {
            var expect = WindowGeometry.Restore(fr0, flags, Areas(), f.DeviceDpi);
            if (actual != expect)
            {
                // The insets come from the measured frame, not the estimate. The correction
                // happens once and is not checked again.
                var want = R(WindowGeometry.ToWindow(expect, WindowGeometry.InsetsOf(G(f.Bounds), actual)));
                ZbLog.Info("Window", $"{who}: frame {actual} instead of {expect} – corrected");
                f.Bounds = want;
            }
        }
        return true;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT ptMinPosition;
        public POINT ptMaxPosition;
        public RECT rcNormalPosition;
    }
}
