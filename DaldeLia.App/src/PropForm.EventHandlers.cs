/*
 * Event handlers for the propagation map form turn UI changes into map requests, station settings
 * and view changes. The _loading flag makes handlers ignore changes that the code itself makes to
 * controls, which lets the paired check boxes behave like radio buttons. Text input and resizing
 * are debounced by restarting one-shot timers, and each tick stops its timer before acting.
 * Showing the form starts the controller, the timers and, when enabled, the RBN feed. Closing
 * stops all of these, unhooks events and disposes resources.
 */
namespace DaldeLia.App;

internal sealed partial class PropForm : Form, IMapStation, ILookupMap
{
    private void OnStatusMouseMove(object? a, System.Windows.Forms.MouseEventArgs e){ var t = string.Join("\n", _statusLines); if (_tip.GetToolTip(_status) != t) _tip.SetToolTip(_status, t); }

    private void OnBandChanged(object? a, EventArgs b) { RequestMap(); AutoFit(false); _hoursForm?.SetBand(_band.SelectedIndex); }

    /// <summary>
    /// Setting _lp under _loading keeps OnLongPathChanged from reacting. Unchecking the last
    /// checked box checks it again, which fires this handler once more and requests the map, so one
    /// of the pair always stays checked.
    /// </summary>
    private void OnShortPathChanged(object? a, EventArgs b){ if(_loading)return; if(_sp.Checked){_loading=true;_lp.Checked=false;_loading=false;RequestMap();PathChanged();} else if(!_lp.Checked)_sp.Checked=true; }

    private void OnLongPathChanged(object? a, EventArgs b){ if(_loading)return; if(_lp.Checked){_loading=true;_sp.Checked=false;_loading=false;RequestMap();PathChanged();} else if(!_sp.Checked)_lp.Checked=true; }

    /// <summary>
    /// Checking a box calls SetView with a flag that says which view is meant. Unchecking the only
    /// checked box checks it again under _loading, so SetView is not called a second time.
    /// </summary>
    private void OnViewZbChanged(object? a, EventArgs b){ if(_loading)return; if(_viewZb.Checked) SetView(false, true); else if(!_viewRbn.Checked){_loading=true;_viewZb.Checked=true;_loading=false;} }

    /// <summary>
    /// Same pairing as the Zb box, but when it re-checks itself it also ends an open lookup.
    /// </summary>
    private void OnViewRbnChanged(object? a, EventArgs b){ if(_loading)return; if(_viewRbn.Checked) SetView(true, true); else if(!_viewZb.Checked){_loading=true;_viewRbn.Checked=true;_loading=false; if (LookupShown) EndLookupRbn(); } }

    private void OnClearRbnClick(object? a, EventArgs b) { ClearRbnSpots(); }

    private void OnLegendClick(object? a, EventArgs b){ _legendOpen = !_legendOpen; _map.Invalidate(); LegendChanged?.Invoke(_legendOpen); SyncPropTiles(); }

    private void OnPlaceLegend(object? a, EventArgs b) { PlaceLegendButton(); }

    private void OnProjectionClick(object? a, EventArgs b){ _azi=!_azi; ProjText(); ResetZoom(); AutoFit(true); RequestMap(); }

    private void OnResetViewClick(object? a, EventArgs b) { SetAuto(false); ResetZoom(); RequestMap(); }

    private void OnAutoChanged(object? a, EventArgs b){ if(_loading)return; SetAuto(_autoBtn.Checked); }

    private void OnAutoTick(object? a, EventArgs b) { AutoFit(false); }

    /// <summary>
    /// Index 0 means no destination. Other indexes are shifted by one into PropContinents.All, so
    /// index 3 selects All[2].
    /// </summary>
    private void OnDestChanged(object? a, EventArgs b) { if(_loading)return; if(_dest.SelectedIndex<=0){ if(_target!=null){_target=null;TargetChanged();} CloseHours(); return; } var t=PropContinents.All[_dest.SelectedIndex-1]; SetTarget(t.Lat,t.Lon,t.Name); ShowHoursAuto(); FocusContinent(t); }

    private void OnHoursClick(object? a, EventArgs b) { OpenHours(); }

    private void OnViewDelayTick(object? a, EventArgs b){ _viewDelay.Stop(); RequestMap(); }

    /// <summary>
    /// Each change restarts the delay, so ApplyStation runs only once the input pauses.
    /// </summary>
    private void OnStationInputChanged(object? a, EventArgs b){ if(_loading)return; _stationDelay.Stop(); _stationDelay.Start(); }
    private void ApplyStation()
    {
        // Power is snapped through PropPowerScale. If the snapped value differs, the spinner is
        // rewritten under _loading so change handlers that check the flag ignore it.
        double b = DaldeLia.Prop.PropPowerScale.Round((double)_pwr.Value);
        if ((decimal)b != _pwr.Value) { _loading = true; _pwr.Value = (decimal)b; _loading = false; }
        // Math.Max turns a SelectedIndex of -1 (no selection) into the first NoiseOrder entry.
        _lastPowerW = b; _ctl.SetStation(b, (double)_gain.Value, PropZb.NoiseOrder[Math.Max(0, _noise.SelectedIndex)]);
    }
    private void OnStationDelayTick(object? a, EventArgs b) { _stationDelay.Stop(); ApplyStation(); }
    private void OnPowerDelayTick(object? a, EventArgs b) { _powerDelay.Stop(); ApplyStation(); }

    private void OnFormResize(object? a, EventArgs b){ _sizeDelay.Stop(); _sizeDelay.Start(); }

    private void OnSizeDelayTick(object? a, EventArgs b) { _sizeDelay.Stop(); ResetZoom(); AutoFit(true); RequestMap(); }

    private void OnAgeTick(object? a, EventArgs b) { ShowStatus(); }

    private void OnMapMouseLeave(object? a, EventArgs b) { _map.Hover = null; SetMapTip(""); }

    /// <summary>
    /// The map takes focus only if the form already has it and the active control is not a spinner
    /// or combo box, so typing in those controls is not interrupted.
    /// </summary>
    private void OnMapActivate(object? a, EventArgs b){ var f=ContainsFocus; if(f){var act=ActiveControl;f=!(act is NumericUpDown||act is ComboBox);} if(f)_map.Focus(); }

    /// <summary>
    /// As a record struct it compares field by field, but the Spots list inside CallRbn compares by
    /// reference.
    /// </summary>
    internal readonly record struct MapState
    (
        int Band,
        double Z,
        double Mx,
        double My,
        bool Rbn,
        (string Template, double Lat, double Lon)? Mark,
        (string Cs, List<RbnSpot> Spots, string Snr, bool Timed)? CallRbn
    );

    /// <summary>
    /// Status is applied inside Ui, like images, so fields and controls change on the UI thread.
    /// </summary>
    private void OnStatus(PropStatus st) { Ui(() => { _st = st; ShowStatus(); TrackRefresh(st); }); }

    private void OnImage(PropMapImage img) { Ui(() => SetImage(img)); }   // Bild auf dem UI-Thread übernehmen

    private void OnFormShown(object? a, EventArgs b){ _ctl.Start(); _ageTimer.Start(); _autoTimer.Start(); RequestMap(); if(_rbnOn)_rbn.Start(); }

    private void OnCallRbnTick(object? a, EventArgs b) { CallRbnTick(); }

    private void OnClosedCleanup(object? a, FormClosedEventArgs b){
        if(_mini) RestoreFromMini(false);
        _ageTimer.Stop(); _stationDelay.Stop(); _powerDelay.Stop(); _sizeDelay.Stop(); _viewDelay.Stop(); _autoTimer.Stop(); _callRbnTimer.Stop();
        // Removing the Located handler stops location events from reaching the closed form.
        _rbn.Dispose(); _loc.Located -= _onLocated; _feed.Detach();
        if(_hoursForm is not null && !_hoursForm.IsDisposed) _hoursForm.Close();
        // _bmp is set to null after disposal, so later code sees no image instead of a disposed
        // one.
        _ctl.Stop(); _bmp?.Dispose(); _bmp = null; _tip.Dispose();
    }

    // Textbreite + skalierter Zellenrand
    private int TextWidth(string t, int pad) => TextRenderer.MeasureText(t, Font).Width + S(pad);
    // Ziel nur bei endlicher Projektion in die Punktliste übernehmen
    private void AddTargetPoint(double la, double lo, in PropMap.Layout bl, List<(double, double)> o) { if (PropMap.Project(bl, _ctl.Lat, _ctl.Lon, la, lo, out var x, out var y) && float.IsFinite(x) && float.IsFinite(y)) o.Add((x, y)); }
    /// <summary>
    /// Double-buffered user painting with a full repaint on resize avoids flicker.
    /// </summary>
    private sealed class StripPanel : Panel { public StripPanel(){ DoubleBuffered=true; SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint|ControlStyles.ResizeRedraw,true); BackColor=SystemColors.Control; } }
    /// <summary>
    /// Registers the tile in _pt under its key, replacing any earlier tile with the same key. A
    /// tooltip is set only if the tip text is not empty.
    /// </summary>
    private PanelTile MakeTile(string key, string tip, bool lamp=false, bool menu=false, (int r, int g, int b)? acc=null)
    { var t = StudioBar.Tile(key, tip, lamp, menu, acc); _pt[key] = t; if (tip.Length > 0) _tip.SetToolTip(t, tip); return t; }
    private sealed class MapPanel : Panel
    {
        private Point? _hover;
        /// <summary>
        /// Selectable plus TabStop let the panel take keyboard focus, which OnMapActivate relies
        /// on.
        /// </summary>
        public MapPanel(){ DoubleBuffered=true; SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable,true); TabStop=true; }
        /// <summary>
        /// The setter always invalidates, even for an unchanged value, so every assignment causes a
        /// repaint.
        /// </summary>
        public Point? Hover { get=>_hover; set { _hover=value; Invalidate(); } }
    }

    private struct Seen
    {
        public bool Qth, Cw, Rtty, Cq, Mark, OwnMark, Target, Night, Rbn20, Rbn10, Rbn0, Highlight;
    }

    private enum Sym
    {
        Qth = 0,
        Circle = 1,
        Square = 2,
        CqCircle = 3,
        Ring = 4,
        OwnRing = 5,
        Cross = 6,
        Dash = 7,
        Tri20 = 8,
        Tri10 = 9,
        Tri0 = 10,
        MouseL = 11,
        MouseR = 12,
        Highlight = 13,
        Info = 14,
    }
}
