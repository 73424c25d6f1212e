using DaldeLia.Core.Display;

namespace DaldeLia.App;

/// <summary>
/// The dark tile bars of the call list and the map (style A²): colours, sizes in device pixels,
/// tile placement, fonts and the dark drop-down menus.
/// </summary>
public static class StudioBar
{
    const int TileW = 68, TileH = 30, Gap = 3, SidePad = 8, GroupGap = 8, VPad = 4;

    static Color C((int, int, int) c) => Color.FromArgb(c.Item1, c.Item2, c.Item3);

    public static readonly Color Bar = C(StyleA2.Bar);
    public static readonly Color Text = C(StyleA2.Text);
    public static readonly Color Sub = C(StyleA2.Text2);
    public static readonly Color Warn = C(StyleA1.StatusWarn);
    public static readonly Color Foot = C(StyleA1.StatusText);
    public static readonly (int, int, int) AccSrc = StyleA2.AccSrc;
    public static readonly (int, int, int) AccProp = StyleA2.AccProp;
    public static readonly (int, int, int) AccView = StyleA2.AccView;

    /// <summary>Logical (96 dpi) pixels in the control's device pixels.</summary>
    public static int Px(Control c, int logical) => c.LogicalToDeviceUnits(logical);

    public static int BarHeight(Control c, int rows)
        => 2 * Px(c, VPad) + rows * Px(c, TileH) + Math.Max(0, rows - 1) * Px(c, Gap);

    /// <summary>The bar background with its top rule.</summary>
    public static void Fill(Graphics g, Rectangle r)
    {
        using (var b = new SolidBrush(Bar)) g.FillRectangle(b, r);
        using var p = new Pen(C(StyleA2.MenuLine));
        g.DrawLine(p, r.Left, r.Top, r.Right, r.Top);
    }

    public static PanelTile Tile(string key, string tip, bool lamp = false, bool menu = false, (int, int, int)? accent = null)
        => new(key) { ShowLamp = lamp, HasMenu = menu, Accent = accent, AccessibleDescription = tip };

    /// <summary>One row: the tiles share the bar's width evenly.</summary>
    public static void PlaceFill(Panel bar, List<PanelTile> tiles)
    {
        if (tiles.Count == 0) return;
        int pad = Px(bar, SidePad), gap = Px(bar, Gap), top = Px(bar, VPad);
        int h = Math.Max(1, bar.ClientSize.Height - 2 * top);
        int avail = Math.Max(tiles.Count, bar.ClientSize.Width - 2 * pad - (tiles.Count - 1) * gap);
        int x = pad;
        for (int i = 0; i < tiles.Count; i++)
        {
            // The remainder goes to the first tiles, one pixel each.
            int w = avail / tiles.Count + (i < avail % tiles.Count ? 1 : 0);
            var t = tiles[i];
            if (t.Parent != bar) bar.Controls.Add(t);
            t.SetBounds(x, top, w, h);
            x += w + gap;
        }
    }

    /// <summary>A grid of groups (columns) and slots (rows); groups in <paramref name="wrap"/> start a new block.</summary>
    public static void Place(Panel bar, (PanelTile Item, int Group, int Slot)[] items, int groups, HashSet<int> wrap)
    {
        int w = Px(bar, TileW), h = Px(bar, TileH), gap = Px(bar, Gap), top = Px(bar, VPad);
        foreach (var (t, grp, slot) in items)
        {
            if (t.Parent != bar) bar.Controls.Add(t);
            t.SetBounds(ColumnX(bar, grp, wrap), top + slot * (h + gap), w, h);
        }
    }

    /// <summary>The width <see cref="Place"/> needs for that many groups.</summary>
    public static int PlaceWidth(Control c, int groups, HashSet<int> wrap)
        => ColumnX(c, groups - 1, wrap) + Px(c, TileW) + Px(c, SidePad);

    static int ColumnX(Control c, int group, HashSet<int> wrap)
    {
        int x = Px(c, SidePad);
        for (int i = 1; i <= group; i++)
            x += Px(c, TileW) + Px(c, Gap) + (wrap.Contains(i) ? Px(c, GroupGap) : 0);
        return x;
    }

    /// <summary>Caption and lower-line fonts for the tiles, scaled with the owner's DPI.</summary>
    public static void ApplyFonts(Control owner, IEnumerable<PanelTile> tiles)
    {
        double s = owner.LogicalToDeviceUnits(96) / 96.0;
        var cap = new Font("Segoe UI Semibold", ControlPanel.CaptionPt * 0.9f);
        var capSub = new Font("Segoe UI Semibold", 8.25f);
        var sub = new Font("Segoe UI", ControlPanel.SubPt);
        foreach (var t in tiles)
        {
            t.CapSubFont = capSub;
            t.SetFonts(cap, sub, s);
        }
        owner.Disposed += (_, _) => { cap.Dispose(); capSub.Dispose(); sub.Dispose(); };
    }

    public static ContextMenuStrip DarkMenu()
        => new()
        {
            BackColor = Bar, ForeColor = Text, ShowImageMargin = false, ShowCheckMargin = true,
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()),
        };

    sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Bar;
        public override Color MenuBorder => C(StyleA2.Edge);
        public override Color MenuItemBorder => C(StyleA2.Edge);
        public override Color MenuItemSelected => C(StyleA2.MenuHover);
        public override Color ImageMarginGradientBegin => Bar;
        public override Color ImageMarginGradientMiddle => Bar;
        public override Color ImageMarginGradientEnd => Bar;
        public override Color SeparatorDark => C(StyleA2.MenuLine);
        public override Color CheckBackground => C(StyleA2.BaseOn);
        public override Color CheckSelectedBackground => C(StyleA2.BaseOn);
    }

    /// <summary>
    /// Drop-down menus under tiles that close on a second click of their tile: the click that
    /// closes an open menu (the menu closes on the mouse-down) does not open it again.
    /// </summary>
    public sealed class MenuToggle
    {
        readonly Dictionary<PanelTile, ContextMenuStrip> _open = new();
        readonly Dictionary<PanelTile, long> _closedAt = new();
        const long ReopenGuardMs = 250;

        public void Show(PanelTile tile, ContextMenuStrip menu, Point at)
        {
            long now = Environment.TickCount64;
            if (_open.TryGetValue(tile, out var old) && old.Visible) { old.Close(); return; }
            if (_closedAt.TryGetValue(tile, out long t) && now - t < ReopenGuardMs) { _closedAt.Remove(tile); menu.Dispose(); return; }
            _open[tile] = menu;
            menu.Closed += (_, e) =>
            {
                if (_open.TryGetValue(tile, out var m) && m == menu) _open.Remove(tile);
                // Only a click outside (possibly on the tile itself) arms the guard.
                if (e.CloseReason == ToolStripDropDownCloseReason.AppClicked) _closedAt[tile] = Environment.TickCount64;
                menu.BeginInvokeDispose();
            };
            menu.Show(tile, at);
        }

        public bool IsOpen(PanelTile? tile) => tile != null && _open.TryGetValue(tile, out var m) && m.Visible;
    }

    static void BeginInvokeDispose(this ContextMenuStrip m)
    {
        // Disposed after the Closed handlers have run.
        if (m.IsHandleCreated) m.BeginInvoke(new Action(m.Dispose));
    }
}
