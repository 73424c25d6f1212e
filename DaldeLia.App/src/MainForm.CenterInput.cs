using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DaldeLia.Core.Dsp;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Lookup;


namespace DaldeLia.App;
#pragma warning disable IDE1006

public sealed partial class MainForm : Form
{
    // Live theme editor: restyle the running UI from the StyleA1 values.
    void ApplyTheme()
    {
        _status.Renderer = new StatusRenderer();
        _status.BackColor = C(StyleA1.Status);
        _status.ForeColor = C(StyleA1.StatusText);
        // _stClip and _stTrx are skipped here but not recoloured below.
        foreach (ToolStripItem it in _status.Items)
        {
            // Preserve the red warning lamps: only repaint static text items.
            if (!ReferenceEquals(it, _stTx) && !ReferenceEquals(it, _stRec)
                && !ReferenceEquals(it, _stClip) && !ReferenceEquals(it, _stScp)
                && !ReferenceEquals(it, _stTrx))
            {
                it.ForeColor = C(StyleA1.StatusText);
            }
        }
        // Warning lamps get the panel's warning back colour, the scope label the warning text colour.
        _stTx.BackColor = Color.FromArgb(ControlPanel.WarnBack.Item1, ControlPanel.WarnBack.Item2, ControlPanel.WarnBack.Item3);
        _stRec.BackColor = Color.FromArgb(ControlPanel.WarnBack.Item1, ControlPanel.WarnBack.Item2, ControlPanel.WarnBack.Item3);
        _stScp.ForeColor = WarnTextColor;

        _grid.BackgroundColor = C(StyleA1.GridBack);
        _grid.GridColor = C(StyleA1.Edge);
        _grid.BorderStyle = BorderStyle.None;
        _grid.DefaultCellStyle.BackColor = C(StyleA1.GridBack);
        _grid.DefaultCellStyle.ForeColor = C(StyleA1.GridRow);
        _grid.DefaultCellStyle.SelectionBackColor = C(StyleA1.GridSelect);
        _grid.DefaultCellStyle.SelectionForeColor = C(StyleA1.Text);
        _grid.AlternatingRowsDefaultCellStyle.BackColor = C(StyleA1.GridAlt);
        // Without this, the header colours below are ignored in favour of visual styles.
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = C(StyleA1.GridHead);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = C(StyleA1.GridHeadText);
        // Header selection colours match the normal ones, so a selected header looks unchanged.
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = C(StyleA1.GridHead);
        _grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = C(StyleA1.GridHeadText);

        _spotList.BackColor = C(StyleA1.GridBack);
        _spotList.ForeColor = C(StyleA1.GridRow);

        foreach (TabPage tp in _tabs.TabPages)
        {
            tp.BackColor = C(StyleA1.GridBack);
            tp.ForeColor = C(StyleA1.GridRow);
            // Otherwise visual styles paint over BackColor.
            tp.UseVisualStyleBackColor = false;
        }
        _split.Panel2.BackColor = C(StyleA1.TabBack);

        _split.BackColor = C(StyleA1.Bar);
        ApplyFreqColumnColor();
    }

    // RTL-SDR start: band 2 m, center 144.050 MHz.
    bool ApplyRtlStart()
    {
        _srcSwitch = true;   // don't remove spots on the automatic correction from the band change
        // The try/finally always clears _srcSwitch, even if Save throws, so later band changes can
        // remove spots again.
        try
        {
            var idx = _cbBand.Items.IndexOf(RtlStartValues.Band);
            // If "2 m" is not in the list, the band is left unchanged. The index is only written
            // when it differs, so the selection-change handler does not fire for nothing.
            if (idx >= 0 && _cbBand.SelectedIndex != idx) _cbBand.SelectedIndex = idx;
            // The center is applied after the band switch, so it is the last value set.
            SetCenterKHz(RtlStartValues.CenterKHz);
            _settings.RtlBand = RtlStartValues.Band;
            _settings.RtlCenterKHz = RtlStartValues.CenterKHz;
            _settings.Save();
        }
        finally { _srcSwitch = false; }
        // The ppm format shows a sign, e.g. 1.5 → "+1.5", −2 → "−2" (Unicode minus), 0 → "0".
        SetStatus($"RTL-SDR: band {RtlStartValues.Band}, center {_settings.SdrCenterKHz:#,##0.0} kHz, correction {_settings.RtlPpm:+0.##;−0.##;0} ppm", 8);
        return true;
    }

    // Test seams: headless introspection into the source controls.
    internal double TestCenterKHz => _settings.SdrCenterKHz;
    internal string TestBand => _cbBand.Text;
    internal double TestRtlPpm => _settings.RtlPpm;
    internal void TestSetRtlPpm(double ppm) => _settings.RtlPpm = ppm;
    internal StatusStrip TestStatus => _status;
    internal DataGridView TestGrid => _grid;
    internal TabControl TestTabs => _tabs;

    // Test seam for the ON lamps: sets the checked state of the tile's target checkbox.
    internal void TestSetTile(string key, bool? check)
    {
        // An unknown key throws KeyNotFoundException. A null check or a non-checkbox target does
        // nothing, and Checked is only written on a change.
        if (_tileTarget[key] is CheckBox cb && check is bool ch && cb.Checked != ch) cb.Checked = ch;
    }

    internal void TestSyncTiles() => SyncTiles();

    internal Rectangle TestTileRect(string key) => _tiles[key].Bounds;

    // Renders the tile once, then reads its lamp rect and drawn colors.
    internal (Rectangle Rect, Color Drawn, Color Fill, Color Text) TestTileLamp(string key)
    {
        var t = _tiles[key];
        // Bitmap rejects zero sizes, so each side is at least 1 px. DrawToBitmap forces a paint,
        // so LampRect and LampDrawn reflect a real render.
        using var bmp = new Bitmap(Math.Max(1, t.Width), Math.Max(1, t.Height));
        t.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
        return (t.LampRect, t.LampDrawn, t.FillColor, t.TextColor);
    }

    internal Font? TestCapFont => _capFont;

    internal string TestDiagnosticsText() => DiagnosticsText();

    internal static string TestAppTitle => AppTitle;
    internal static string TestVersion => Version;

    // Menu/layout sync probe: measured menu width, DPI bar floor, center-band width
    // at the window floor, and the form MinimumSize.
    internal (int MenuMin, int BarMin, int CenterMin, int FormMin) TestWidthFloors =>
        (_menuMinW, BarMinWidth, Math.Max(0, ClientSize.Width - _view.Width) + _view.MinContentWidth,
         MinimumSize.Width);

    // Demo report and panel for a window shot, then the tile row is synced over it.
    internal void RenderWindowDemo(long recTick)
    {
        RenderReportDemo();
        RenderPanelDemoRec(running: true, rec: true);
        // The test state is set before SyncTiles so the tiles pick it up.
        TestOnKeys = new[] { "TX", "DX", "TXT", "AGC" };
        TestRecording = true;
        TestRecTickMs = recTick;
        SyncTiles();
    }

    // Meter size at a given DPI: 242 px wide at 96 dpi, 560:300 aspect.
    internal static Size MeterSizeFor(int dpi)
    {
        // The width is truncated and the height rounded: 96 dpi → 242×130, 144 dpi → 363×194.
        var w = (int)(242d * (dpi / 96d));
        var h = (int)Math.Round(w * 300d / 560d);
        return new Size(w, h);
    }

    // Mini stowage: base-window client bottom-left, just above the bottom bar.
    internal static Rectangle MiniSlotFor(Form f, Control? bottomBar)
    {
        var meter = MeterSizeFor(f.DeviceDpi);
        var c = f.ClientRectangle;
        var clientBottom = c.Bottom;
        // The bar is only subtracted when it is visible and docked to the bottom, so the slot sits
        // directly above it.
        if (bottomBar != null && bottomBar.Visible && bottomBar.Dock == DockStyle.Bottom)
        { clientBottom -= bottomBar.Height; }
        // Result is in screen coordinates, with the meter's top-left at client left, meter height
        // above the bottom.
        return new Rectangle(f.PointToScreen(new Point(c.Left, clientBottom - meter.Height)), meter);
    }

    // Instance convenience for callers outside the partial (mini stow placement).
    internal Rectangle PropMiniSlot() => MiniSlotFor(this, _status);

    // SPKR tile: speaker icon and lamp; ▾ opens the monitor checkbox's context menu.
    void SetupSpkrTile()
    {
        var t = _tiles["SPKR"];
        t.SpeakerIcon = true;
        t.ShowLamp = true;
        // With no context menu on _chkMonitor, the chevron does nothing.
        t.ChevronClick += () =>
        {
            // ▾ = the context menu of the checkbox the tile stands for.
            if (_chkMonitor.ContextMenuStrip is { } menu)
            {
                // Under tests the hook replaces showing the menu.
                if (TestForwardHook != null) { TestForwardHook(_chkMonitor, "Context menu"); return; }
                menu.Show(t, new Point(0, t.Height));
            }
        };
    }

    internal ContextMenuStrip SoundMenuStrip()
    {
        // Built once and cached, so later calls return the same strip.
        if (_soundMenu != null) return _soundMenu;
        var menu = new ContextMenuStrip();
        // Each entry launches its sound utility.
        for (int i = 0; i < SoundMenu.Entries.Length; i++)
        {
            // Copy of the loop variable, so each Click handler launches its own entry and not the
            // final value of i.
            var idx = i;
            var e = new ToolStripMenuItem(SoundMenu.Entries[i].Label)
                { Tag = SoundMenu.Entries[i].Target + " " + SoundMenu.Entries[i].Args };
            e.Click += (_, _) =>
            {
                var note = SoundMenu.Launch(idx);
                if (note != null) { SetStatus(note, 8); }
            };
            menu.Items.Add(e);
        }
        return _soundMenu = menu;
    }

    void ShowSoundMenu(PanelTile t)
    {
        var menu = SoundMenuStrip();
        // Recorded before the test hook returns, so tests can inspect the menu.
        _testMenu = menu;
        if (TestForwardHook != null) { TestForwardHook(_chkMonitor, "Sound menu"); return; }
        menu.Show(t, new Point(0, t.Height));
    }

    // Center tile: clicks on the center control start kHz input; ▾ holds the
    // recent centers plus Auto.
    internal ToolStripDropDown? TestCenterInput => _centerInput;
    internal ContextMenuStrip? TestCenterMenu => _centerMenu;
    internal decimal TestCenterValue => _numCenter.Value;
    internal IReadOnlyList<double> TestRecentCenters => _settings.RecentCentersKHz;

    // True for a call confirmed by an active QRZ.COM lookup.
    bool IsQrzGreen(string c)
        => _qrzGreen is { IsQrz: true, State: QrzConfirmService.Mode.Active or
            QrzConfirmService.Mode.Stopped } qs && qs.IsConfirmed(c);

    // KHZ tile: ▾ opens the recent centers, the center control opens the kHz input.
    void SetupKhzTile()
    {
        // Call shading: confirmed QRZ.COM calls.
        CallShades.QrzConfirmed = IsQrzGreen;
        var t = _tiles["KHZ"];
        t.ChevronClick += () => ShowRecentCenters(t);
        // Every part of the center control opens the input.
        void OpenInputOnClick(Control c)
        {
            c.Cursor = Cursors.Hand;
            c.Click += (_, _) => ShowCenterInput(t);
        }
        OpenInputOnClick(_numCenter);
        // NumericUpDown's inner edit box and spin buttons get their own clicks, so each child is
        // wired too.
        foreach (Control c in _numCenter.Controls) OpenInputOnClick(c);
    }

    internal void ShowCenterInput(PanelTile t)
    {
        var range = CenterHistory.Range(_settings.Source);
        // A null range means the source has no settable center.
        if (range == null || !SdrSelected || SoftrockSelected)
        {
            CenterStatus("The center of this source cannot be set here.");
            return;
        }
        // At most one input popup is open at a time.
        _centerInput?.Close();
        var dd = new ToolStripDropDown { Padding = Padding.Empty, BackColor = StudioBar.Bar,
            AutoClose = true };
        var holder = new Panel { BackColor = StudioBar.Bar,
            Padding = new Padding(this.LogicalToDeviceUnits(6)) };
        var lbl = new Label { Text = "New center (kHz):", AutoSize = true,
            ForeColor = StudioBar.Text, Font = new Font("Segoe UI", 9f),
            Location = new Point(this.LogicalToDeviceUnits(6), this.LogicalToDeviceUnits(8)) };
        // Invariant "0.0" keeps a decimal point whatever the locale, e.g. 144050 → "144050.0".
        var box = new TextBox { Text = _settings.SdrCenterKHz.ToString(
                "0.0", CultureInfo.InvariantCulture), Font = new Font("Segoe UI", 10f),
                BackColor = Color.FromArgb(32, 48, 52), ForeColor = StudioBar.Text,
                BorderStyle = BorderStyle.FixedSingle, Width = this.LogicalToDeviceUnits(96),
                MaxLength = 16 };
        var hint = new Label { Text = "Enter = set · Esc = cancel", AutoSize = true, ForeColor = StudioBar.Sub,
            Font = new Font("Segoe UI", 8f) };
        holder.Controls.Add(lbl);
        holder.Controls.Add(box);
        holder.Controls.Add(hint);
        // These fonts are created here and belong to the popup, so they are disposed with the
        // holder.
        holder.Disposed += (_, _) => { lbl.Font.Dispose(); box.Font.Dispose(); hint.Font.Dispose(); };
        // Positions are derived from lbl.Right and box.Bottom, so they are set after those
        // controls are sized.
        box.Location = new Point(lbl.Right + this.LogicalToDeviceUnits(6),
            this.LogicalToDeviceUnits(5));
        hint.Location = new Point(this.LogicalToDeviceUnits(6), box.Bottom + this.LogicalToDeviceUnits(4));
        holder.Size = new Size(Math.Max(box.Right, hint.Right) + this.LogicalToDeviceUnits(8),
            hint.Bottom + this.LogicalToDeviceUnits(6));
        // Enter applies, Esc closes without change; an invalid entry turns red until edited.
        box.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            { e.Handled = e.SuppressKeyPress = true; dd.Close(); return; }
            if (e.KeyCode != Keys.Enter) return;
            // SuppressKeyPress keeps the Enter key from reaching the text box.
            e.Handled = e.SuppressKeyPress = true;
            // Null means applied. Any other return is the error text, and the popup stays open.
            if (ApplyCenterInput(box.Text) == null) dd.Close();
            else { box.ForeColor = Color.FromArgb(255, 120, 120); box.SelectAll(); }
        };
        box.TextChanged += (_, _) => box.ForeColor = StudioBar.Text;
        dd.Items.Add(new ToolStripControlHost(holder) { AutoSize = false,
            Size = holder.Size, Margin = Padding.Empty, Padding = Padding.Empty });
        dd.Closed += (_, _) =>
        {
            // Fields are only cleared if they still refer to this popup, not to a newer one.
            if (ReferenceEquals(_centerInput, dd)) { _centerInput = null; TestCenterBox = null; }
            // Disposal is deferred so the popup is not disposed inside its own Closed handler.
            // Mono keeps routing keys to a closed drop-down (its keyboard capture), so it is not disposed there.
            if (Type.GetType("Mono.Runtime") == null) BeginInvoke(new Action(() => dd.Dispose()));
        };
        _centerInput = dd;
        TestCenterBox = box;
        dd.Show(t, new Point(0, t.Height));
        box.Focus(); box.SelectAll();
    }

    internal string? ApplyCenterInput(string text)
    {
        if (!SdrSelected || SoftrockSelected)
        { string na = "The center of this source cannot be set here."; CenterStatus(na); return na; }
        // Validate checks the text against the current source's range and returns an error message
        // or null.
        var err = CenterHistory.Validate(text, _settings.Source, out var khz);
        if (err != null) { CenterStatus(err); return err; }
        SetCenterManual(khz);
        return null;
    }

    void SetCenterManual(double khz)
    {
        double old = _settings.SdrCenterKHz;
        _settings.RecentCentersKHz ??= new List<double>();
        // The previous center is recorded as well, before the new one.
        CenterHistory.Add(_settings.RecentCentersKHz, old);
        CenterHistory.Add(_settings.RecentCentersKHz, khz);
        // One step: setting the spinner value raises the guarded ValueChanged,
        // which applies + saves; when it is unchanged save explicitly.
        // The value is rounded to 0.1 kHz and clamped to the spinner range.
        decimal r = (decimal)Math.Clamp(Math.Round(khz, 1),
            (double)_numCenter.Minimum, (double)_numCenter.Maximum);
        if (_numCenter.Value != r) _numCenter.Value = r; else _settings.Save();
        CenterStatus($"SDR center → {CenterHistory.Format((double)r)} (band {_settings.Band})");
    }

    internal void ShowRecentCenters(PanelTile t)
    {
        var menu = _centerMenu ?? (_centerMenu = StudioBar.DarkMenu());
        menu.Items.Clear();
        // A null history is shown as empty without creating the list.
        var recent = _settings.RecentCentersKHz ?? new List<double>();
        var range = CenterHistory.Range(_settings.Source);
        if (recent.Count == 0)
        {
            menu.Items.Add(new ToolStripMenuItem("No recent centers yet")
                { Enabled = false, ForeColor = StudioBar.Sub });
        }
        foreach (var c in recent.ToList())
        {
            // An entry outside the current source's range is disabled; a null range disables all
            // entries.
            var ok = range is { } r && c >= r.Low && c <= r.High && SdrSelected && !SoftrockSelected;
            var it = new ToolStripMenuItem(CenterHistory.Format(c)) {
                Checked = Math.Abs(c - _settings.SdrCenterKHz) < 0.05,
                Enabled = ok, ForeColor = ok ? StudioBar.Text : StudioBar.Sub, Tag = c };
            it.Click += (_, _) => SetCenterManual(c);
            menu.Items.Add(it);
        }
        menu.Items.Add(new ToolStripSeparator());
        // Automatic: back to the default center of the source and band.
        var auto = new ToolStripMenuItem("Automatic center") {
            ForeColor = StudioBar.Text, Enabled = SdrSelected };
        auto.Click += (_, _) => ResetCenterToAuto();
        menu.Items.Add(auto);
        menu.Show(t, new Point(0, t.Height));
    }

    internal void TestPickRecent(double khz) => SetCenterManual(khz);

    void CenterStatus(string text)
    {
        TestLastStatus = text;
        SetStatus(text, 8);
    }

    // ------------------------------------------------------- EXPAND ---
    // While EXPAND is on, the main window reaches the right screen edge;
    // switching it off restores all window positions saved when it was
    // switched on. One undo slot of recorded positions.
    void SetupExpand()
    {
        _tip.SetToolTip(_chkTxt, "EXPAND: text column (all channels), main window up to the right screen edge / Off: previous window positions, one line (TRX frequency)");
        if (_settings.NoSave) return;
        // Deferred so the saved EXPAND state is applied after the form has been shown.
        Shown += (_, _) => BeginInvoke(new Action(() => { if (_chkTxt.Checked) SetExpanded(true); }));
    }

    internal void SetExpanded(bool on)
    {
        // _expandBusy blocks re-entry while bounds change. During close only switching off is
        // allowed.
        if (_expandBusy || IsDisposed || (_closingMain && on)) return;
        _expandBusy = true;
        // Window moves here must not change MainDockedToList, so it is restored in finally.
        _dockMoving = true;
        var savedDock = _settings.MainDockedToList;
        try
        {
            if (on)
            {
                // This return leaves the method after finally, so nothing is saved. A maximized or
                // minimized window is not expanded.
                if (_onlyCalls || WindowState != FormWindowState.Normal) return;
                // ??= keeps the first snapshot when EXPAND is switched on again: one undo slot.
                _expandSnap ??= Application.OpenForms.Cast<Form>()
                    .Where(f => !f.IsDisposed && f.Visible && f.WindowState == FormWindowState.Normal)
                    .Select(f => (f, f.Bounds)).ToList();
                var target = ExpandedBounds(Bounds, Screen.FromControl(this).WorkingArea);
                if (target != Bounds) Bounds = target;
                ZbLog.Info("Window", $"EXPAND on: {_expandSnap.Count} window positions saved, main window {target}");
            }
            else if (_expandSnap != null)
            {
                var snap = _expandSnap;
                // Cleared before restoring, so a re-entrant call finds no snapshot.
                _expandSnap = null;
                if (WindowState != FormWindowState.Normal && !_closingMain)
                    WindowState = FormWindowState.Normal;
                // If the main window is not in the snapshot, the default tuple has a null Form and
                // its bounds are left alone.
                var mine = snap.FirstOrDefault(x => ReferenceEquals(x.Form, this));
                if (mine.Form != null && Bounds != mine.Bounds) Bounds = mine.Bounds;
                foreach (var (f, b) in snap)
                    if (!ReferenceEquals(f, this) && !f.IsDisposed
                        && f.WindowState == FormWindowState.Normal && f.Bounds != b)
                        f.Bounds = b;
                ZbLog.Info("Window", $"EXPAND off: {snap.Count} window positions restored");
            }
        }
        catch (Exception ex) { ZbLog.Ignored("Window.Expand", ex); }
        finally { _settings.MainDockedToList = savedDock; _dockMoving = false; _expandBusy = false; }

        // After either direction, the geometry is stored only while in normal state.
        if (WindowState == FormWindowState.Normal && !_onlyCalls)
        {
            StoreMainGeometry();
            _settings.Save();
        }
    }

    // Pure: the right edge moves to the work-area right edge, left is clamped
    // into the work area; with less than 100 px left the bounds stay as they are.
    // Top and height stay as they are.
    internal static Rectangle ExpandedBounds(Rectangle main, Rectangle work)
    {
        // Work area 0,0 1920×1040: left 50 → (50, top, 1870 wide). Left −30 → left 0, width 1920.
        // Left 1850 ≥ 1820 → unchanged.
        var left = Math.Max(main.Left, work.Left);
        return left >= work.Right - 100
            ? main
            : new Rectangle(left, main.Top, work.Right - left, main.Height);
    }

    // Close path: put the windows back BEFORE the geometry and dock children are
    // read, so the normal close stores the real positions.
    void EndExpandForClose()
    {
        // Does nothing when EXPAND is not active.
        if (_expandSnap != null) SetExpanded(false);
    }

    internal bool TestExpanded => _expandSnap != null;

    /// <summary>
    /// Unknown key gives "", unlike TestTileRect, which throws.
    /// </summary>
    internal string TestTileCaption(string key) => _tiles.TryGetValue(key, out var t) ? t.Caption : "";
}
#pragma warning restore IDE1006
