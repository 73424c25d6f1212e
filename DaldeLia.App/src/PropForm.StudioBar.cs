/*
 * Builds and drives the two-row tile bar above the propagation map, sizes the window against its
 * owner, and shows a reload progress box and a fading hint over the map. BuildStudioBar creates
 * the tiles and binds clicks, right-clicks and the wheel to handlers that change the form's
 * underlying controls (_band, _dest, _pwr, _gain, _noise and the view items). Most of those
 * handlers then call SyncPropTiles, which rebuilds every caption and lamp from the controls'
 * state. LayoutPropBar, FitToOwner and KeepOwnerWidth share the same 9 groups and the
 * PropBarGroups set, so the width measured for the window matches the layout placed on the bar.
 * Forecast, locator and RBN callbacks repaint through Ui, and BeginReload arms a wait flag that
 * UpdateReloadPct turns into a percentage until the reload has finished.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DaldeLia.Core;
using DaldeLia.Core.Display;
using DaldeLia.Prop;

namespace DaldeLia.App;

/// <summary>Big world map with a propagation overlay (SSN forecast, P.533-3) for the active band, latest month and
/// 24 UTC hours — blue = low reliability, green = mid, yellow = high. Myself and the spotted station in red, RBN spots as
/// squares with the RBN's own signal-strength circle; hover and the source filter behave like the RBN form. Opened from
/// the main window's PROP tile; loads the prediction data on first open.</summary>
internal sealed partial class PropForm : Form, IMapStation, ILookupMap
{
    /// <summary>
    /// Used by SyncPropTiles so the gain caption always has a dot decimal separator, e.g. 2.5
    /// becomes "2.5 dBi" whatever the user's culture.
    /// </summary>
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    // (name, lat, lon) for the destination menu — the seven continents of the shared list, no artificial country spots.
    internal static readonly (string Name, double Lat, double Lon)[] Destinations =
        Array.ConvertAll(PropContinents.All, c => (c.Name, c.Lat, c.Lon));

    private static readonly Color MarkColor = Color.FromArgb(0xD0, 0x10, 0x10);          // myself
    private static readonly Color OwnMarkColor = Color.FromArgb(0x10, 0x60, 0xD0);       // your own callsign, own QTH
    internal static readonly Color HighlightColor = Color.FromArgb(0xFF, 0xD0, 0x00);    // deck hover
    private static readonly Pen CoastPen = new(Color.FromArgb(0x9A, 0x8A, 0x66)), TermPen = new(Color.FromArgb(150, 0x30, 0x30, 0x60), 1.5f) { DashStyle = DashStyle.Dash };
    private static readonly Color TextColor = Color.FromArgb(0x20, 0x20, 0x20);
    private static readonly SolidBrush TipBrush = new(Color.FromArgb(0xFF, 0xFF, 0xF0));
    private static readonly SolidBrush BoxBrush = new(Color.White);
    private static readonly SolidBrush SpotBrush = new(Color.FromArgb(0x10, 0x50, 0xC8));    // non-CQ RBN = blue
    private static readonly SolidBrush SpotCqBrush = new(Color.FromArgb(0xF0, 0x80, 0x10)); // CQ RBN = orange
    /// <summary>
    /// Matches an "a/b" pair of integers with optional whitespace around the slash and captures
    /// both numbers.
    /// </summary>
    private static readonly Regex Frac =
        new(@"(\d+)\s*/\s*(\d+)", RegexOptions.CultureInvariant);
    private static readonly Color FlashFill = Color.FromArgb(0x4E, 0x7C, 0x84);
    /// <summary>
    /// Passed as the wrap set to both StudioBar.PlaceWidth and StudioBar.Place, so measuring and
    /// placing use the same grouping.
    /// </summary>
    internal static readonly HashSet<int> PropBarGroups = new() { 0, 2, 5, 6 };

    // The "no RBN from here" feedback fades out on its own instead of staying until the next action.
    private void TickNoRbnHint(DateTime now, ref bool active)
    {
        if (_noRbnHint == null) return;
        // Once the deadline has passed, the hint is cleared and active is left unchanged. While
        // the hint is still showing, active is set so that the caller keeps ticking.
        if (now >= _noRbnUntil)
        {
            ClearNoRbnHint();
            return;
        }
        active = true;
    }

    private void PaintNoRbnHint(Graphics g)
    {
        if (string.IsNullOrEmpty(_noRbnHint)) return;
        using var f = new Font(Font.FontFamily, 11f, FontStyle.Bold);
        var sz = TextRenderer.MeasureText(_noRbnHint, f);
        // The text is centred, but the left edge is kept at 8 at the least, so the box (8 px wider
        // on each side) never starts left of 0. For example, a 400 px map with 300 px of text
        // gives x=50 and a box from 42 to 358.
        var x = Math.Max(8, (_map.ClientSize.Width - sz.Width) / 2);
        var r = new Rectangle(x - 8, 12, sz.Width + 16, sz.Height + 6);
        using (var bg = new SolidBrush(Color.FromArgb(210, 20, 20, 20))) g.FillRectangle(bg, r);
        TextRenderer.DrawText(g, _noRbnHint, f, r, Color.FromArgb(255, 210, 80),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    public void FitToOwner(Form owner)
    {
        Owner = owner;
        _widthOwner = owner;
        // The minimum height is S(MinH) unless the current minimum is already larger, and the
        // minimum width is the full bar width.
        int need = NeededOuterWidth();
        MinimumSize = new Size(need, Math.Max(S(MinH), MinimumSize.Height));
        var work = Screen.FromControl(owner).WorkingArea;
        var box = LayoutPreset.ScaleBox(LayoutPreset.PropagationBox, new GeoRect(work.X, work.Y, work.Width, work.Height));
        StartPosition = FormStartPosition.Manual;
        // The preset box is scaled to the owner screen's working area and widened to the bar width
        // and the minimum height before WindowPlaces.Fit; the widened box moves left as far as it
        // must to stay within the working area.
        int w = Math.Max(need, box.Item3);
        // For example, with a working area from 0 to 1920, a box at x=1500 and w=600, Min(1500,
        // 1320) gives 1320, so the window ends exactly at the right edge. Max(work.X, …) keeps it
        // from going past the left edge.
        Bounds = WindowPlaces.Fit(new Rectangle(Math.Max(work.X, Math.Min(box.Item1, work.Right - w)), box.Item2, w, Math.Max(S(MinH), box.Item4)));
        // Places the tiles for the final bounds. The bar's Resize handler only fires when the
        // bar's size actually changes, so this call is still needed when it does not.
        LayoutPropBar();
    }

    internal int NeededOuterWidth()
    {
        // 9 groups, matching the 9 passed to StudioBar.Place in LayoutPropBar.
        int barWidth = StudioBar.PlaceWidth(this, 9, PropBarGroups);
        // Converts the bar's client width into the outer window width, borders included. The
        // height only needs to be positive, hence at least 100.
        return SizeFromClientSize(new Size(barWidth, Math.Max(100, ClientSize.Height))).Width;
    }

    internal IReadOnlyDictionary<string, PanelTile> TestTiles => _pt;
    /// <summary>
    /// The setter updates _grayline, pushes it to _ctl, resyncs the tiles and repaints the map.
    /// </summary>
    internal bool TestGrayline { get => _grayline; set { _grayline = value; _ctl.SetGrayline(value); SyncPropTiles(); _map.Invalidate(); } }
    internal bool TestMini => _mini;
    internal void TestMinimize() => MinimizeToMeter();
    internal void TestRestore() => RestoreFromMini(true);

    // ------------------------------------------------------- STUDIO-BAR (Prop-WO01) ---------------------------------------
    private void BuildStudioBar()
    {
        // Two rows of tiles.
        _bar.Height = StudioBar.BarHeight(this, 2);
        _bar.BackColor = StudioBar.Bar;
        _bar.Paint += (_, e) => StudioBar.Fill(e.Graphics, _bar.ClientRectangle);
        // Re-places the tiles whenever the bar is resized.
        _bar.Resize += (_, _) => LayoutPropBar();
        MakeTile("BAND", "Map band (160 m … 10 m; P.533 applies up to 30 MHz).", acc: StudioBar.AccSrc);
        MakeTile("SP", "Short path.", lamp: true);
        MakeTile("LP", "Long path.", lamp: true);
        MakeTile("AZI", "Azimuthal map (equidistant around your own QTH).", acc: StudioBar.AccProp);
        MakeTile("WORLD", "Show the whole map and turn auto-zoom off. Mouse wheel = zoom at the pointer, drag = pan.", acc: StudioBar.AccProp);
        MakeTile("AUTO", "Auto-zoom: the map zooms itself so that all shown stations are visible with a margin. Switching it off returns to the world view; the spots stay.", lamp: true);
        MakeTile("TARGET", "Target: choose a fixed area. “SELECT TARGET” removes the target again.\nOr left-click an empty place on the map.");
        MakeTile("PWR", "TX PWR: logarithmic slider 0.1…1500 W, snapped to fixed steps. Esc discards, a click outside applies. The mouse wheel (recommended) or a drag sets the power; a change recalculates the forecast (about 20 s, starts 1.5 s after the last change).", acc: StudioBar.AccSrc);
        MakeTile("GAIN", "Antenna gain in dBi, equal in all directions (isotropic + gain).", acc: StudioBar.AccSrc);
        MakeTile("NOISE", "Man-made noise at the receive site (ITU-R P.372): city, residential, rural …", acc: StudioBar.AccSrc);
        // The ZB and RBN tooltips are taken from the Tag of the matching view items, so both
        // places show the same text.
        MakeTile("ZB", (string)_viewZb.Tag!, lamp: true, acc: StudioBar.AccView);
        MakeTile("RBN", (string)_viewRbn.Tag!, lamp: true, acc: StudioBar.AccView);
        MakeTile("CLEAR", "Clear all RBN spots from the map (no confirmation). New spots appear again afterwards.", acc: StudioBar.AccView);
        MakeTile("GRAY", "Show or hide the grayline (night side and day/night boundary).", lamp: true);
        MakeTile("HELP", "Help on the propagation forecast.");
        MakeTile("RELOAD", "Reload the propagation forecast and prediction data (SSN) from the Internet.");
        MakeTile("MINI", "Shrinks the map to the size of the analog meter, bottom left in the main window (map only).\nLeft-click on the small map: full size again. Right-click: close the map (open it again with MAP).");
        MakeTile("QUIT", "Closes the map completely.");
        // Left-click handlers return string? and return null where there is nothing to report.
        // BAND also opens its menu on right-click.
        OnTileLeft("BAND", () => { ShowBandMenu(); return null; });
        _pt["BAND"].RightClick += () => ShowBandMenu();
        // A positive wheel delta steps to the previous list entry and a negative one to the next;
        // StepBand clamps at both ends.
        _pt["BAND"].Wheel += d => StepBand(d > 0 ? -1 : 1);
        OnTileLeft("SP", () => SelectPath(false));
        OnTileLeft("LP", () => SelectPath(true));
        OnTileLeft("AZI", ShowAzimuthal);
        OnTileLeft("WORLD", ShowWorld);
        OnTileLeft("AUTO", ToggleAuto);
        OnTileLeft("TARGET", () => { ShowDestMenu(); return null; });
        _pt["TARGET"].RightClick += () => ShowDestMenu();
        OnTileLeft("PWR", () => { OpenPowerSlider(); return null; });
        // Right-click raises the power by one logarithmic step, the same as wheel-up.
        _pt["PWR"].RightClick += () => StepPowerLog(1);
        _pt["PWR"].Wheel += d => StepPowerLog(d > 0 ? 1 : -1);
        // Gain moves in 0.5 dBi steps. On right-click, any non-null text that StepWithNote returns
        // is passed on to ShowNote.
        OnTileLeft("GAIN", () => StepWithNote(_gain, +new decimal(0.5), () => StepGain(+new decimal(0.5)), "Gain", "dBi"));
        _pt["GAIN"].RightClick += () => { string? nA = StepWithNote(_gain, -new decimal(0.5), () => StepGain(-new decimal(0.5)), "Gain", "dBi"); if (nA != null) ShowNote(nA); };
        _pt["GAIN"].Wheel += d => StepGain(d > 0 ? +new decimal(0.5) : -new decimal(0.5));
        OnTileLeft("NOISE", () => { ShowNoiseMenu(); return null; });
        _pt["NOISE"].RightClick += () => ShowNoiseMenu();
        // If the view is already on, a message is returned and the checkbox is left as it is.
        OnTileLeft("ZB", () => { if (_viewZb.Checked) return "ZB: the ZB view is already on."; _viewZb.Checked = true; return null; });
        OnTileLeft("RBN", () => { if (_viewRbn.Checked) return "RBN: the RBN view is already on."; _viewRbn.Checked = true; return null; });
        OnTileLeft("CLEAR", ClearSpotsTile);
        // Toggles the grayline and repaints both the map and the title strip.
        OnTileLeft("GRAY", () => { _grayline = !_grayline; _ctl.SetGrayline(_grayline); _map.Invalidate(); _titleStrip.Invalidate(); return null; });
        OnTileLeft("HELP", () => { HelpForm.ShowHelp(this, "Propagation forecast"); return null; });
        OnTileLeft("RELOAD", ReloadForecast);
        OnTileLeft("MINI", () => { MinimizeToMeter(); return null; });
        OnTileLeft("QUIT", () => { Close(); return null; });
        _uiTick.Tick += (_, _) => UiTick();
        // The timer is stopped on close so UiTick does not run on a closed form.
        FormClosed += (_, _) => _uiTick.Stop();
        // Runs only after every tile exists, so all tiles get the bar fonts. Layout and captions
        // are then set once, since no Resize may have fired yet.
        StudioBar.ApplyFonts(this, _pt.Values);
        LayoutPropBar();
        SyncPropTiles();
        KeyPreview = true;   // Esc is a global close shortcut even when the map panel has no focus
        KeyDown += PropEsc;
    }

    private void PropEsc(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Escape) return;
        // dropdown menus consume their own Esc (focused items); never close the window from here
        if (_menus.IsOpen(_pt.GetValueOrDefault("BAND")) || _menus.IsOpen(_pt.GetValueOrDefault("TARGET")) || _menus.IsOpen(_pt.GetValueOrDefault("NOISE"))) return;
        // _pwrDiscard is set before the slider closes, so that closing throws the chosen value
        // away; the PWR tooltip promises that Esc discards. The key is consumed so the form stays
        // open.
        if (PowerSliderOpen) { _pwrDiscard = true; _pwrDrop!.Close(); e.Handled = e.SuppressKeyPress = true; return; }
        // When this flag is set, one Esc is consumed and the flag is cleared, so only the
        // following Esc closes the form.
        if (_pwrEscJustClosed) { _pwrEscJustClosed = false; e.Handled = e.SuppressKeyPress = true; return; }
        e.Handled = e.SuppressKeyPress = true;
        Close();
    }

    internal void TestEscKey() => PropEsc(this, new KeyEventArgs(Keys.Escape));   // backup (B-I4 pattern)

    private void LayoutPropBar()
    {
        // _bar.Resize can fire before BuildStudioBar has created the tiles; without this guard the
        // _pt lookups below would throw.
        if (_pt.Count == 0) return;
        _bar.Height = StudioBar.BarHeight(this, 2);
        var wrap = PropBarGroups;
        // Each tile gets a (group, slot) pair across 9 groups: slot 0 is the row BAND…GAIN and
        // slot 1 is the row NOISE…QUIT.
        StudioBar.Place(_bar, new (PanelTile Item, int Group, int Slot)[]
        {
            (_pt["BAND"], 0, 0), (_pt["SP"], 1, 0), (_pt["LP"], 2, 0), (_pt["AZI"], 3, 0), (_pt["WORLD"], 4, 0),
            (_pt["AUTO"], 5, 0), (_pt["TARGET"], 6, 0), (_pt["PWR"], 7, 0), (_pt["GAIN"], 8, 0),
            (_pt["NOISE"], 0, 1), (_pt["ZB"], 1, 1), (_pt["RBN"], 2, 1), (_pt["CLEAR"], 3, 1), (_pt["GRAY"], 4, 1),
            (_pt["HELP"], 5, 1), (_pt["RELOAD"], 6, 1), (_pt["MINI"], 7, 1), (_pt["QUIT"], 8, 1)
        }, 9, wrap);
    }

    private void SyncPropTiles()
    {
        if (_pt.Count == 0) return;
        // With no band selected the text is empty, and the tile falls back to the caption "BAND".
        string band = _band.SelectedIndex < 0 ? "" : _band.SelectedItem?.ToString() ?? "";
        SetTile(_pt["BAND"], band.Length > 0 ? band.ToUpperInvariant() : "BAND", "BAND", false);
        SetTile(_pt["SP"], "SP", "", _sp.Checked, true);
        SetTile(_pt["LP"], "LP", "", _lp.Checked, true);
        SetTile(_pt["AZI"], "AZIMUTHAL", "", _azi);
        // WORLD is lit only when the map is not azimuthal and the zoom is exactly 1.0.
        SetTile(_pt["WORLD"], "WORLD", "", !_azi && _z == 1.0);
        SetTile(_pt["AUTO"], AutoTileCaption, "", _auto, true);
        // Index 0 of _dest is "SELECT TARGET", so continent k sits at index k+1. For example,
        // index 1 shows PropContinents.All[0].Code. Indexes past the list fall back to "TARGET".
        string dest = _dest.SelectedIndex > 0 && _dest.SelectedIndex <= PropContinents.All.Length
            ? PropContinents.All[_dest.SelectedIndex - 1].Code : "TARGET";
        // The "SELECT" sub-caption appears only while no target is chosen.
        SetTile(_pt["TARGET"], dest, _dest.SelectedIndex > 0 ? "" : "SELECT", false);
        SetTile(_pt["PWR"], PropPowerScale.Format((double)_pwr.Value), "TX PWR", false);
        SetTile(_pt["GAIN"], _gain.Value.ToString("0.0", EnUs) + " dBi", "GAIN", false);
        string noise = _noise.SelectedIndex >= 0 && _noise.SelectedIndex < PropZb.NoiseCaption.Length
            ? PropZb.NoiseCaption[_noise.SelectedIndex] : "NOISE";
        SetTile(_pt["NOISE"], noise, "NOISE", false);
        SetTile(_pt["ZB"], "ZB", "", _viewZb.Checked, true);
        SetTile(_pt["RBN"], "RBN", "", _viewRbn.Checked, true);
        // CLEAR is available only while the RBN view is on or LookupShown is true.
        SetTile(_pt["CLEAR"], "SPOTS", "CLEAR", false, avail: _viewRbn.Checked || LookupShown);
        SetTile(_pt["GRAY"], "GRAYLINE", "", _grayline, true);
        SetTile(_pt["HELP"], "HELP", "", false);
        SetTile(_pt["RELOAD"], ReloadTileCaption, ReloadTileSub, false);
        SetTile(_pt["MINI"], "MINIMIZE", "", false);
        SetTile(_pt["QUIT"], "EXIT", "", false);
    }

    private void SetTile(PanelTile t, string cap, string sub, bool on, bool lamp = false, bool avail = true)
    {
        t.ShowLamp = lamp;
        // A tile whose key is in _flashUntil is painted with FlashFill; all others use the default
        // fill.
        t.Set(cap, sub, on, false, avail, false, _flashUntil.ContainsKey(t.Key) ? FlashFill : null, null);
    }

    private void StepBand(int d)
    {
        int count = _band.Items.Count;
        if (count == 0) return;
        // For example, with 10 bands at index 9 and d=+1, the clamp keeps 9 and nothing is
        // assigned. The tiles are resynced either way.
        int idx = Math.Clamp(_band.SelectedIndex + d, 0, count - 1);
        if (idx != _band.SelectedIndex) _band.SelectedIndex = idx;
        SyncPropTiles();
    }

    private void StepPower(decimal d)
    {
        // A linear decimal step, clamped to the control's own Minimum and Maximum. Value is
        // written only when it actually changes.
        decimal v = Math.Clamp(_pwr.Value + d, _pwr.Minimum, _pwr.Maximum);
        if (v != _pwr.Value) _pwr.Value = v;
        SyncPropTiles();
    }

    private void StepGain(decimal d)
    {
        decimal v = Math.Clamp(_gain.Value + d, _gain.Minimum, _gain.Maximum);
        if (v != _gain.Value) _gain.Value = v;
        SyncPropTiles();
    }

    private void ShowBandMenu()
    {
        var m = StudioBar.DarkMenu();
        for (int i = 0; i < _band.Items.Count; i++)
        {
            // A for loop shares a single i across iterations, so each click lambda needs its own
            // copy of the index.
            int idx = i;
            var it = new ToolStripMenuItem((_band.Items[i]?.ToString() ?? "").ToUpperInvariant()) { Checked = i == _band.SelectedIndex };
            it.ForeColor = StudioBar.Text;
            it.Click += (_, _) => { _band.SelectedIndex = idx; SyncPropTiles(); };
            m.Items.Add(it);
        }
        // Opens the menu directly below the tile; PropEsc checks through _menus whether this menu
        // is open.
        _menus.Show(_pt["BAND"], m, new Point(0, _pt["BAND"].Height));
    }

    private void ShowDestMenu()
    {
        var m = StudioBar.DarkMenu();
        for (int i = 0; i < _dest.Items.Count; i++)
        {
            int idx = i;
            // Items read "CODE  NAME". The "SELECT TARGET" entry at index 0 clears the target.
            var it = new ToolStripMenuItem(i == 0 ? "SELECT TARGET"
                : i - 1 < PropContinents.All.Length ? PropContinents.All[i - 1].Code + "  " + PropContinents.All[i - 1].Name.ToUpperInvariant() : "")
            { Checked = i == _dest.SelectedIndex };
            it.ForeColor = StudioBar.Text;
            it.Click += (_, _) => { _dest.SelectedIndex = idx; SyncPropTiles(); };
            m.Items.Add(it);
        }
        _menus.Show(_pt["TARGET"], m, new Point(0, _pt["TARGET"].Height));
    }

    private void ShowNoiseMenu()
    {
        var m = StudioBar.DarkMenu();
        for (int i = 0; i < _noise.Items.Count; i++)
        {
            int idx = i;
            // Uses PropZb.NoiseCaption where it has an entry, and otherwise the item's own text in
            // upper case.
            var it = new ToolStripMenuItem(i >= 0 && i < PropZb.NoiseCaption.Length ? PropZb.NoiseCaption[i] : (_noise.Items[i]?.ToString() ?? "").ToUpperInvariant())
            { Checked = i == _noise.SelectedIndex };
            it.ForeColor = StudioBar.Text;
            it.Click += (_, _) => { _noise.SelectedIndex = idx; SyncPropTiles(); };
            m.Items.Add(it);
        }
        _menus.Show(_pt["NOISE"], m, new Point(0, _pt["NOISE"].Height));
    }

    // Reload with percentage — the wait flag arms before the start (immediate visible feedback) and stays until
    // the last subprocess has finished
    private void BeginReload()
    {
        _reloadWait = true;
        _reloadPct = 0;
        PlaceReloadPct();
        // The box stays hidden while the form is minimized to the meter.
        _pct.Visible = !_mini;
        _pct.Invalidate();
        _ctl.RefreshFromInternet();
    }

    private void UpdateReloadPct(PropStatus st)
    {
        if (!_reloadWait) { _pct.Visible = false; return; }
        // The percentage is based on a fixed count of 20 files.
        int fileCount = 20;
        // the percentage starts at the first published file
        if (st.Running || !string.IsNullOrWhiteSpace(st.Activity))
        {
            // For example, 5 published files give 25 %, and 25 would give 125, which the clamp
            // cuts to 99. Before the first file is published, the value is 3 while the activity
            // mentions SSN and 8 otherwise.
            int target = st.Published > 0
                ? (int)Math.Round(100.0 * st.Published / Math.Max(1, fileCount))
                : st.Activity.IndexOf("SSN", StringComparison.OrdinalIgnoreCase) >= 0 ? 3 : 8;
            // The value stays between 1 and 99 while work is running; 100 is reached only in the
            // finished branch below.
            _reloadPct = Math.Clamp(target, 1, 99);
            PlaceReloadPct();
            _pct.Visible = !_mini;
            _pct.Invalidate();
            return;
        }
        // Reached once the status is neither running nor reports any activity.
        _reloadPct = 100;                   // everything finished
        _pct.Invalidate();
        _reloadWait = false;
        _pct.Visible = false;
    }

    /// <summary>Top-right inside the map.</summary>
    private void PlaceReloadPct()
    {
        int width = S(112), height = S(16), margin = S(8);
        if (_pct.Size.Width != width || _pct.Size.Height != height) _pct.Size = new Size(width, height);
        // Right-aligned with the margin, clamped at 0 when the map is narrower than the box.
        _pct.Location = new Point(Math.Max(0, _map.ClientSize.Width - width - margin), margin);
    }

    private void PaintReloadPct(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var area = _pct.ClientRectangle;
        g.Clear(Color.FromArgb(0x1C, 0x24, 0x26));
        // The bar fills the inner width inside the 1 px frame. For example, a width of 112 at 50 %
        // gives Round(110 × 0.5) = 55 px.
        int filled = Math.Clamp((int)Math.Round((area.Width - 2) * (_reloadPct / 100.0)), 0, Math.Max(0, area.Width - 2));
        if (filled > 0) using (var b = new SolidBrush(Color.FromArgb(180, 0xC8, 0xB8, 122))) g.FillRectangle(b, 1, 1, filled, area.Height - 2);
        using (var p = new Pen(Color.FromArgb(0x46, 0x5A, 0x5E))) g.DrawRectangle(p, 0, 0, area.Width - 1, area.Height - 1);
        TextRenderer.DrawText(g, _reloadPct.ToString(CultureInfo.InvariantCulture) + " %", Font, area,
            Color.FromArgb(230, 230, 224), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
    internal bool TestReloadVisible => _pct.Visible;
    internal int TestReloadPct => _reloadPct;
    internal void TestBeginReload() => BeginReload();
    internal void TestReloadStatus(PropStatus st) => UpdateReloadPct(st);

    internal Size TestMiniClient => _mini ? ClientSize : Size.Empty;

    private void OnForecastChanged()
    {
        // Repaints the map and the status text through Ui, the same way as the other source
        // callbacks below.
        Ui(() => { _map.Invalidate(); ShowStatus(); });
    }

    private void OnLocatorResolved(string call)
    {
        // Acts only when the resolved call is the one waiting to be marked, compared without
        // regard to case. _markPending is read again inside Ui because it may have changed in the
        // meantime.
        if (_markPending != null && string.Equals(call, _markPending, StringComparison.OrdinalIgnoreCase))
        {
            Ui(() =>
            {
                var pending = _markPending;
                if (pending != null && _loc.Get(pending, out double lat, out double lon) == PropLocState.Found)
                {
                    // Cleared only when the locator has returned a position; otherwise the call
                    // stays pending for a later resolve.
                    _markPending = null;
                    MarkCall(pending, lat, lon);
                    ApplyCallHours(pending, lat, lon);
                }
            });
        }
        // A repaint is needed only while RBN spots or a call's spot are shown, since only those
        // depend on the resolved locations.
        if (_rbnOn || _callRbn.HasValue)
            Ui(() => { _map.Invalidate(); ShowStatus(); });
    }

    private void OnRbnSpot(RbnSpot sp)
    {
        // The spot is stored at once, and only the repaint goes through Ui.
        _rbnStore.Add(in sp);
        Ui(() => { _map.Invalidate(); ShowStatus(); });
    }

    private void OnRbnStatus()
    {
        Ui(ShowStatus);
    }

    private void WidenedToOwner(object? sender, EventArgs ea) => KeepOwnerWidth();
    private void WidthOwnerMoved(object? sender, EventArgs e) => KeepOwnerWidth();

    /// <summary>Widens the form so the whole bar fits; the height stays untouched.</summary>
    internal void KeepOwnerWidth()
    {
        // Skipped in mini mode and when there is no owner or it has been disposed.
        if (_mini || _widthOwner == null || _widthOwner.IsDisposed) return;
        int need = NeededOuterWidth();
        // The minimum width is only ever raised here, never lowered.
        if (MinimumSize.Width < need) MinimumSize = new Size(need, Math.Max(S(MinH), MinimumSize.Height));
        int w = Math.Max(need, Width);
        // Only the width changes; the height stays as the user left it.
        if (Width != w) Width = w;
        LayoutPropBar();
    }
}
