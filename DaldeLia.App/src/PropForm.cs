/*
 * Drives the propagation window's band bar and interactive map: it follows bands chosen elsewhere,
 * sizes the bar controls for the monitor's DPI, and asks the controller for a map for the current
 * band, path, projection, size and view. Zoom and pan live in _z, _mx and _my. The wheel, drags,
 * auto zoom and the view layout all read and write them, and ViewChanged repaints at once and then
 * restarts a debounce timer. Mouse handlers share the _down and _dragging state to tell a click
 * from a drag. A click then picks a spot, sets or clears a great-circle target, or switches
 * between the ZB and RBN views. The _loading flag is raised around programmatic changes to
 * controls so those changes are not taken as user input, and RequestMap does nothing while it is
 * set.
 */
namespace DaldeLia.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using DaldeLia.Core;
using DaldeLia.Core.Diagnostics;

/// <summary>Propagation window: band control bar over the world/azimuthal map.</summary>
internal sealed partial class PropForm : Form, IMapStation, ILookupMap
{
    /// <summary>Tooltip line shown under the target's details.</summary>
    internal const string TargetTipHours = "Target for “Hours …”: hourly forecast to this point";

    /// <summary>
    /// Controller that takes map requests and supplies the own station's Lat/Lon, the centre passed
    /// to every projection, route and hit test below.
    /// </summary>
    private readonly PropController _ctl;
    private readonly ComboBox _band;
    private readonly CheckBox _sp, _lp;
    private readonly Button _proj, _world;
    private readonly CheckBox _autoBtn;
    /// <summary>
    /// _loading wraps programmatic changes to bar controls so they do not act as user input;
    /// RequestMap also returns early while it is set.
    /// </summary>
    private bool _auto, _azi, _loading;
    private readonly System.Windows.Forms.Timer _autoTimer;
    private readonly Button _hoursBtn;
    private readonly ComboBox _dest;
    private readonly NumericUpDown _pwr, _gain;
    private readonly ComboBox _noise;
    private readonly MapPanel _map;
    private readonly StripPanel _titleStrip, _status;
    private readonly System.Windows.Forms.Timer _stationDelay, _sizeDelay, _ageTimer, _viewDelay, _powerDelay, _callRbnTimer;
    private readonly ToolTip _tip, _mapTip;
    private PropStatus? _st;
    private Bitmap? _bmp;
    private PropMapImage? _img;
    /// <summary>
    /// Zoom factor and pan offset in pixels; 1, 0, 0 is the unzoomed view, for which View returns
    /// the plain layout.
    /// </summary>
    private double _z, _mx, _my;
    /// <summary>
    /// Pointer position and pan at the left press; a drag sets the pan from these plus the pointer
    /// offset, so moves never accumulate error.
    /// </summary>
    private Point _downAt;
    private double _downMx, _downMy;
    /// <summary>
    /// _down lasts from a left press to its release; _dragging turns on once the pointer has moved
    /// more than 4 px from the press.
    /// </summary>
    private bool _down, _dragging;
    /// <summary>
    /// Null means no target; a target set by clicking the map has an empty Name.
    /// </summary>
    private (double Lat, double Lon, string Name)? _target;
    private double _spotExpiryMin;
    private readonly PropQrzLocator _loc;
    private readonly PropZbFeed _feed;
    private readonly RbnClient _rbn;
    private readonly RbnStore _rbnStore;
    private FlowLayoutPanel? _viewGroup;
    private readonly CheckBox _viewZb, _viewRbn;          // map source
    private bool _rbnOn;
    private readonly Button _clearRbn, _legendBtn;
    private bool _legendOpen;
    private readonly Action<string> _onLocated;
    private readonly string _own;
    private PropHoursForm? _hoursForm;
    private readonly PropBandFollow _follow;
    internal static (string Host, int Port)? RbnEndpoint;
    private string? _highlight;   // callsign framed on the map
    internal const int MinW = 560, MinH = 370;
    private bool _targetHidden;
    private bool _lookupShown;
    public Func<Keys, Control, bool>? SpeechKey;
    public Func<bool>? SpeechOn;
    private Seen _seen;
    /// <summary>Fixed texts of the status-bar hints.</summary>
    internal const string HintLeft = "Left-click a spot: its RBN spots (15 min), yellow frame in the list";
    internal const string HintRight = "Right-click a spot: callsign window, yellow frame in the list";
    internal const string HintRbn = "Right-click the map: back to the ZB view";
    internal const string HintNoTrx = "Map clicks never tune the TRX";
    internal const string HintFree = "Left-click an empty place: target (diamond, 24-hour table)";

    private string? _ownHist;
    private int _ownHistGen;
    private int? _lookupBand;
    /// <summary>
    /// Callsign position that auto zoom also covers while a callsign RBN lookup is held in
    /// _callRbn.
    /// </summary>
    private (string Call, double Lat, double Lon)? _mark;
    private (string Call, List<RbnSpot> Spots, string? Error, bool Loading)? _callRbn;
    private int _callRbnGen;
    private string? _markPending;
    private bool _callRbnRefreshing;
    internal readonly Dictionary<string, int> TestAlpha = [];
    private string[]? _statusLines;
    private bool _statusWarn;
    private bool _titleRtty;
    private readonly Dictionary<string, Func<string?>> _leftActions;
    private readonly Dictionary<string, DateTime> _flashUntil;
    private readonly System.Windows.Forms.Timer _uiTick;
    private string? _note;
    private DateTime _noteUntil;
    private bool _refreshBusy;
    private bool _refreshSaw;
    private DateTime _refreshAt;
    private int _busyPhase;
    private FormBorderStyle _miniSavedBorder;
    private Size _miniSavedMin;
    internal const int FlashMs = 350;
    internal const int NoteMs = 5000;
    private bool _busyPainted;
    private const string NoRbnDataHintText = "NO RBN DATA AVAILABLE";
    internal const string PowerWheelHint = "Mouse wheel (recommended) or drag to set power";
    internal const string PowerRecalcHint = "Note: changing power recalculates the propagation forecast (about 20 s)";
    internal const int PowerDebounceMs = 1500;
    private double _lastPowerW;
    private ToolStripDropDown? _pwrDrop;
    private bool _pwrDiscard;
    private bool _pwrEscJustClosed;
    private double _pwrPreview;
    private string? _noRbnHint;
    private DateTime _noRbnUntil;
    private readonly Panel _bar;
    private readonly Dictionary<string, PanelTile> _pt;
    private readonly StudioBar.MenuToggle _menus;
    private bool _grayline;
    private bool _mini;
    private bool _hoursKept;
    private bool _reloadWait;
    internal const string AutoTileCaption = "AUTO ZOOM";
    internal const string ReloadTileCaption = "UPDATE", ReloadTileSub = "FORECAST";
    private int _reloadPct;
    private Form? _widthOwner;
    private FormBorderStyle _savedBorder;
    private Rectangle _savedBounds;
    private readonly Panel? _pct;

    /// <summary>
    /// Adopt a band chosen elsewhere (main window console): follow only, no feedback to ZB.
    /// </summary>
    public void ShowBand(string zbBand)
    {
        int i = PropZb.BandIndex(zbBand);
        // A band unknown to PropZb gives a negative index and leaves the list as it is; the
        // follower is still seeded with the band.
        if (i >= 0 && _band.SelectedIndex != i)
            _band.SelectedIndex = i;
        _follow.Seed(zbBand);
    }

    /// <summary>Auto band follow: a new frequency switches the band list to the band it is on;
    /// PropBandFollow decides whether to follow.</summary>
    public void FollowZb(string zbBand)
    {
        if (IsDisposed) return;
        // The hint is captured before Update so the status bar is redrawn only when the follower's
        // hint text actually changed.
        string btn = _follow.Hint;
        // A negative result means the follower chose not to switch, and the list stays on its
        // band.
        int i = _follow.Update(zbBand);
        if (i >= 0 && _band.SelectedIndex != i)
            _band.SelectedIndex = i;
        if (btn != _follow.Hint) ShowStatus();
    }

    /// <summary>
    /// Button-look checkbox with a fixed size; its tooltip text is kept in Tag.
    /// </summary>
    private static CheckBox Toggle(string text, string tip) =>
        new() { Text = text, Appearance = Appearance.Button, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Tag = tip };
    private static Label Lbl(string t) => new() { Text = t, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(2, 0, 0, 0) };

    private void ProjText() => _proj.Text = _azi ? "World map" : "Azimuthal";
    private int S(int v) => this.LogicalToDeviceUnits(v);        // design px scaled to this monitor's DPI

    /// <summary>DPI-dependent sizes of the bar controls.</summary>
    private void ApplySizes()
    {
        // Row height is at least 23 design pixels, or the band list's own height if that is
        // taller, so every bar button lines up with the list.
        int rowH = Math.Max(S(23), _band.PreferredHeight);
        _band.Width = TextWidth("160 m", 28);
        CheckBox[] mode = [_sp, _lp];
        foreach (CheckBox b in mode) { b.Width = Math.Max(S(34), TextWidth("LP", 14)); b.Height = rowH; }
        CheckBox[] view = [_viewZb, _viewRbn];
        foreach (CheckBox v in view) { v.Width = Math.Max(S(30), TextWidth(v.Text, 10)); v.Height = rowH; }
        _clearRbn.Width = TextWidth("Clear spots", 14); _clearRbn.Height = rowH;
        _legendBtn.Size = new Size(Math.Max(S(20), TextWidth("?", 10)), Math.Max(S(20), TextWidth("?", 10)));
        if (_viewGroup != null) _viewGroup.Margin = Padding.Empty;
        _proj.AutoSize = false;
        _proj.Width = Math.Max(TextWidth("World map", 16), TextWidth("Azimuthal", 16)); _proj.Height = rowH;
        _world.AutoSize = false;
        _world.Width = TextWidth("World", 16); _world.Height = rowH;
        _autoBtn.Width = Math.Max(S(34), TextWidth("Auto", 12)); _autoBtn.Height = rowH;
        _hoursBtn.AutoSize = false; _hoursBtn.Width = TextWidth("Hours …", 16); _hoursBtn.Height = rowH;
        _dest.Width = TextWidth("Select target", 26);
        // The opening list is as wide as the box or its widest item, whichever is larger.
        _dest.DropDownWidth = Math.Max(_dest.Width, (from object o in _dest.Items select TextWidth(o.ToString() ?? "", 30)).Max());
        _pwr.Width = TextWidth("1500", 26); _gain.Width = TextWidth("-10,0", 26);
        // Wide enough for the longest of the noise texts.
        _noise.Width = PropZb.NoiseText.Max(t => TextWidth(t, 28));
    }

    /// <summary>
    /// Puts controls in one non-wrapping, auto-sized row with a scaled gap on its right; labels
    /// keep the margin Lbl gave them, other controls get small scaled margins.
    /// </summary>
    private FlowLayoutPanel Group(params Control[] cs)
    {
        var g = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(0, 0, S(8), 0), Padding = Padding.Empty
        };
        foreach (Control c in cs)
        {
            if (c is not Label) c.Margin = new Padding(S(2), S(2), S(1), S(2));
            g.Controls.Add(c);
        }
        return g;
    }

    /// <summary>
    /// Queues the action on the UI thread; it is dropped when the form is disposed or has no
    /// handle, and an InvalidOperationException from BeginInvoke, which it raises when the handle
    /// is gone, is logged and ignored.
    /// </summary>
    private void Ui(Action a)
    { if (IsDisposed || !IsHandleCreated) return; try { BeginInvoke(a); } catch (InvalidOperationException ex) { ZbLog.Ignored("PropForm.Catch1", ex); } }
    /// <summary>
    /// Requests the map for the current band, path, projection and view.
    /// </summary>
    private void RequestMap()
    {
        // The title strip is repainted first, even when the request below is skipped.
        _titleStrip.Invalidate();
        // Skipped during programmatic control changes and before the handle exists, when the
        // client size is not yet valid.
        if (_loading || !IsHandleCreated) return;
        _ctl.RequestMap(_band.SelectedIndex, _lp.Checked, _azi,
            _map.ClientSize.Width, _map.ClientSize.Height, _z, _mx, _my);
        _map.Invalidate();
        // Keeps the UI ticker running while MapBusy reports a pending map.
        if (MapBusy) StartUiTick();
    }

    /// <summary>Where the cone is drawn right now: the own cache zoomed around the pan.</summary>
    private PropMap.Layout View()
    {
        var v = PropMap.MakeLayout(_map.ClientSize.Width, _map.ClientSize.Height, _azi);
        // At zoom 1 with no pan the plain layout is returned; otherwise a copy carries the current
        // zoom and pan.
        if (_z == 1 && _mx == 0 && _my == 0) return v;
        return v with { Z = _z, Mx = _mx, My = _my };
    }

    private void ResetZoom()
    {
        // Only resets the fields; the caller must repaint or request a map.
        _z = 1; _mx = _my = 0;
    }

    /// <summary>
    /// Auto zoom set from outside; does not raise <see cref="AutoZoomChanged"/>.
    /// </summary>
    public bool AutoZoom
    {
        get => _auto;
        set
        {
            // Raises _loading around the checkbox change so its handler does not loop back here;
            // unlike SetAuto this never raises AutoZoomChanged, and turning it on refits at once.
            if (_auto == value) return;
            _auto = value; _loading = true; _autoBtn.Checked = value; _loading = false;   // no handler loop
            if (value) AutoFit(force: true);
        }
    }
    public event Action<bool>? AutoZoomChanged;
    internal int TestAutoFits { get; private set; }

    internal void TestClickAuto() => ToggleAuto();
    internal void TestClickWorld() => ShowWorld();

    internal bool TestAutoChecked => _autoBtn.Checked;
    internal void TestAutoTick() => AutoFit(force: false);

    /// <summary>Simulates a left-button drag on the map.</summary>
    internal void TestDrag(Point from, Point to)
    {
        MapMouseDown(_map, new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
        MapMouseMove(_map, new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
        MapMouseUp(_map, new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
    }

    private void SetAuto(bool on)
    {
        bool changed = _auto != on;            // announce only a real change
        _auto = on;
        // The checkbox is touched only when it differs, again under _loading.
        if (_autoBtn.Checked != on) { _loading = true; _autoBtn.Checked = on; _loading = false; }
        if (changed) AutoZoomChanged?.Invoke(on);
        if (on) AutoFit(force: true);
    }

    /// <summary>Points the auto zoom has to cover: visible spots plus the own station.</summary>
    internal List<(double, double)> AutoPoints()
    {
        // The points are pixel positions in the unzoomed layout, not latitude and longitude.
        var pts = new List<(double X, double Y)>();
        int w = _map.ClientSize.Width, h = _map.ClientSize.Height;
        // A map under 20 px on either side, or an own position that is NaN, gives an empty list,
        // so no fit happens.
        if (w < 20 || h < 20 || double.IsNaN(_ctl.Lat) || double.IsNaN(_ctl.Lon)) return pts;
        var layout = PropMap.MakeLayout(w, h, _azi);

        // RBN view: the RBN dots, plus the looked-up callsign while a lookup is held. ZB view:
        // feed spots still visible for the selected band and expiry at the current UTC time.
        if (RbnShown)                                    // visible spot dots
        {
            foreach (var (_, lat, lon) in RbnPoints(out _))
                Add(lat, lon);
            if (_callRbn != null && _mark is { } cm) Add(cm.Lat, cm.Lon);
        }
        else
        {
            var now = DateTime.UtcNow;
            int band = _band.SelectedIndex;
            foreach (PropSpot sp in _feed.Spots)
                if (PropSpots.Visible(sp, band, _spotExpiryMin, now)) Add(sp.Lat, sp.Lon);
        }
        // The own station is added only when at least one other point exists; for example, three
        // projectable spots give four points, and none give an empty list.
        if (pts.Count > 0) Add(_ctl.Lat, _ctl.Lon);     // anchor
        return pts;

        void Add(double lat, double lon)
        {
            // Only points that project in the unzoomed layout for this projection are kept, as
            // the unzoomed pixel points that the fit takes.
            if (PropMap.Project(layout, _ctl.Lat, _ctl.Lon, lat, lon, out float x, out float y))
                pts.Add((x, y));
        }
    }

    /// <summary>One refit towards the current view points.</summary>
    private void AutoFit(bool force)
    {
        // No refit while auto is off, the form is disposed, or the left button is held, so a press
        // or drag is never overridden.
        if (!_auto || IsDisposed || _down) return;
        int w = _map.ClientSize.Width, h = _map.ClientSize.Height;
        if (w < 20 || h < 20) return;
        var pts = AutoPoints();
        (double zt, double mxt, double myt) = PropAutoZoom.Fit(w, h, _azi, pts);
        // A timer tick (force false) refits only when NeedsRefit finds the current view
        // unsuitable; force, used when auto is turned on, skips that test.
        if (!force && !PropAutoZoom.NeedsRefit(w, h, _z, _mx, _my, pts, zt)) return;
        // A zoom change under 1e-6 and pan changes under half a pixel count as already fitted,
        // with no repaint and no count; for example, _mx 10.3 against 10.6 differs by 0.3 and is
        // skipped.
        if (Math.Abs(zt - _z) < 1e-6 && Math.Abs(mxt - _mx) < 0.5 && Math.Abs(myt - _my) < 0.5)
            return;                                             // already fits
        _z = zt; _mx = mxt; _my = myt;
        TestAutoFits++;
        // Before the handle exists only a repaint is queued, and the view timer is not started.
        if (IsHandleCreated) ViewChanged();
        else _map.Invalidate();
    }

    /// <summary>Repaints at once and re-fetches only when the view has settled.</summary>
    private void ViewChanged()
    {
        _map.Invalidate();
        // Restarting the timer on each change means a burst of wheel or drag steps ends in a
        // single expiry.
        _viewDelay.Stop(); _viewDelay.Start();
    }

    private void MapMouseWheel(object? sender, MouseEventArgs e)
    {
        // The minimized map ignores the wheel.
        if (_mini) return;
        if (_auto) SetAuto(false);                       // manual intervention ends auto
        // Each notch (Delta 120) scales by 1.25, so two notches in give 1.5625 and one notch out
        // gives 0.8, zoomed around the pointer position.
        double f = Math.Pow(1.25, e.Delta / 120.0);
        PropMap.ZoomAt(_map.ClientSize.Width, _map.ClientSize.Height,
                       f, e.X, e.Y, ref _z, ref _mx, ref _my);
        ViewChanged();
    }

    /// <summary>Left-clicking a callsign on the map.</summary>
    public event Action<string>? CallClicked;

    /// <summary>Right-clicking a spot on the map.</summary>
    public event Action<string>? CallRightClicked;

    private void MapMouseDown(object? sender, MouseEventArgs e)
    {
        // In mini mode MiniMouse may take the press; true means it was consumed.
        if (MiniMouse(e, false)) return;
        // Map interaction takes keyboard focus, unless a numeric field or list is active.
        if (!_map.Focused && base.ActiveControl is not (NumericUpDown or ComboBox))
            _map.Focus();
        if (e.Button == MouseButtons.Left)
        {
            // Only records the press; whether it is a click or a drag is decided on move and
            // release.
            _down = true; _dragging = false; _downAt = e.Location; _downMx = _mx; _downMy = _my;
        }
        else if (e.Button == MouseButtons.Right) MapRightClick(e.Location);
    }

    private void MapRightClick(Point p)
    {
        // In the ZB view a spot under the pointer blocks clearing the target, so a right-click on
        // a spot lying on the route acts only on the spot.
        if (!RbnShown && _img != null && SpotAt(View(), p) is not null) { }   // spot beats target when both are there
        else if (_img != null && TargetHit(View(), p)) ClearTarget();        // the cross under the pointer
        // In the RBN view a right-click only returns to ZB: it ticks the ZB box, or calls SetView
        // if the box is already ticked, and ignores spots.
        if (RbnShown) { if (!_viewZb.Checked) _viewZb.Checked = true; else SetView(false, true); return; }
        if (_img != null && SpotAt(View(), p) is { } s) { HighlightCall = s.Call; CallRightClicked?.Invoke(s.Call); }
    }

    private void ClearTarget()
    {
        if (_target is null) return;
        // Resets the target list to its first entry.
        _loading = true; _dest.SelectedIndex = 0; _loading = false;   // list only, fires no handler
        // The hourly table belongs to the old target, so it is closed after the change is
        // announced.
        _target = null; TargetChanged(); CloseHours();
    }

    /// <summary>Screen runs of the great-circle route to the target (short or long path),
    /// split where the route leaves the view or wraps around.</summary>
    private List<PointF[]> RouteLines(in PropMap.Layout view)
    {
        const double rad = Math.PI / 180;
        var runs = new List<PointF[]>();
        if (_target is not { } d) return runs;
        bool lp = _lp.Checked;
        // Azimuth and distance are in radians; the long path reverses the azimuth by pi and takes
        // the rest of the circle, 2 pi minus the distance.
        PropMap.DistAz(_ctl.Lat * rad, _ctl.Lon * rad, d.Lat * rad, d.Lon * rad,
                       out double qDist, out double qAz);       // track from the QTH
        if (lp) { qAz += Math.PI; qDist = 2 * Math.PI - qDist; }
        var run = new List<PointF>();
        // A jump of more than a third of the map width (at least 40 px) between successive points
        // counts as a wrap across the edge; on a 900 px map that is 300 px.
        float wrap = Math.Max(40, _map.ClientSize.Width / 3f);
        // 181 samples from the QTH (i = 0) to the target (i = 180).
        for (int i = 0; i <= 180; i++)
        {
            PropMap.Dest(_ctl.Lat * rad, _ctl.Lon * rad, qAz, qDist * i / 180,
                         out double la, out double lo);
            // Normalizes longitude to -180..180; for example, 190 becomes (190 + 540) % 360 - 180
            // = -170.
            la /= rad; lo = (lo / rad + 540) % 360 - 180;
            float x, y;
            // A point that does not project ends the current run; runs of fewer than two points
            // are dropped.
            if (!PropMap.Project(view, _ctl.Lat, _ctl.Lon, la, lo, out x, out y))
            {
                if (run.Count > 1) runs.Add(run.ToArray());
                run.Clear();
                continue;
            }
            if (run.Count > 0 && Math.Abs(x - run[^1].X) > wrap)
            {
                if (run.Count > 1) runs.Add(run.ToArray());
                run.Clear();
            }
            run.Add(new PointF(x, y));
        }
        if (run.Count > 1) runs.Add(run.ToArray());
        return runs;
    }

    /// <summary>
    /// Cross, tag, or any point near the route runs.
    /// </summary>
    private bool TargetHit(in PropMap.Layout view, Point p)
    {
        // Only a target that is currently shown can be hit.
        if (ShownTarget is not { } d) return false;
        if (PropMap.Project(view, _ctl.Lat, _ctl.Lon, d.Lat, d.Lon, out float cx, out float cy)
            && Math.Abs(p.X - cx) + Math.Abs(p.Y - cy) <= S(9))
            return true;
        float near = S(5);
        foreach (var run in RouteLines(view))
            for (int i = 1; i < run.Length; i++)
                if (SegDist(p, run[i - 1], run[i]) <= near) return true;
        return false;
    }

    /// <summary>
    /// Projects p onto line ab and clamps the parameter to 0..1 so the ends act as endpoints; a
    /// zero-length segment measures to a. With a (0,0), b (10,0), p (15,3): t clamps to 1, giving
    /// distance to b, which is the square root of 34, about 5.83.
    /// </summary>
    private static double SegDist(Point p, PointF a, PointF b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, n = dx * dx + dy * dy;
        double t = n <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / n, 0, 1);
        double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>Name, locator, bearing and distance of the target.</summary>
    internal string TargetTipText()
    {
        // Empty when there is no target.
        if (_target is not ({ } la, { } lo, { } nm)) return "";
        PropMap.Target(_ctl.Lat, _ctl.Lon, la, lo, out double sb, out double lb, out double sk, out double lk);
        bool lp = _lp.Checked;
        // The name line appears only for named targets, not for one set by clicking the map.
        string disp = nm.Length > 0 ? $"{nm}\n" : "";
        // Bearing in whole degrees and distance in km with thousands separators, taken from the LP
        // or SP values to match the selected path.
        return $"{disp}Locator {PropPlaceholder.Locator6(la, lo)}" +
               $"\n{(lp ? "LP" : "SP")} bearing {(lp ? lb : sb).ToString("0", EnUs)}° · {(lp ? lk : sk).ToString("#,0", EnUs)} km";
    }

    private void MapMouseMove(object? sender, MouseEventArgs e)
    {
        if (_mini) return;
        if (_down && (e.Button & MouseButtons.Left) != 0)
        {
            int dx = e.X - _downAt.X, dy = e.Y - _downAt.Y;
            // The squared distance must exceed 16, so moving 3 px right and 3 px down (18) already
            // starts a drag.
            if (!_dragging && dx * dx + dy * dy > 16 /* 4 px threshold */) _dragging = true;
            // Panning needs zoom above 1; at zoom 1 a drag only stops the release from counting as
            // a click.
            if (_dragging && _z > 1)
            {
                if (_auto) SetAuto(false);               // grabbing the map moves the view
                // t is a copy of _z, so any zoom correction ClampView makes is discarded and only
                // the clamped pan is kept.
                double mx = _downMx + dx, my = _downMy + dy, t = _z;
                PropMap.ClampView(_map.ClientSize.Width, _map.ClientSize.Height, ref t, ref mx, ref my);
                _mx = mx; _my = my;
                ViewChanged();
            }
        }
        // Hover and tooltip update on every move, during drags too.
        _map.Hover = e.Location;
        UpdateMapTip(e.Location);
    }

    /// <summary>
    /// Target tip only where no RBN or own spot is under the pointer.
    /// </summary>
    private void UpdateMapTip(Point p)
    {
        string tip = "";
        // No target tip during a drag or before a map image exists.
        if (_img != null && !_dragging)
        {
            var view = View();
            if (RbnAt(view, p) is null && SpotAt(view, p) is null && TargetHit(view, p))
                tip = TargetTipText() + "\n" + TargetTipHours;
        }
        SetMapTip(tip);
    }

    /// <summary>
    /// Visibility of the tip follows its text alone — an empty string clears it.
    /// </summary>
    private void SetMapTip(string t)
    {
        // A missing tooltip counts as empty, so clearing an absent tip does nothing.
        if ((_mapTip.GetToolTip(_map) ?? "") == t) return;       // unchanged: no tooltip churn
        _mapTip.SetToolTip(_map, t);
        if (t.Length == 0) _mapTip.Hide(_map);                   // move away: no stale tip
    }

    internal string TestMapTip => _mapTip.GetToolTip(_map) ?? "";
    internal void TestMouseMove(Point p) => MapMouseMove(_map, new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));

    private void MapMouseUp(object? sender, MouseEventArgs e)
    {
        if (MiniMouse(e, true)) return;
        // Only a left release that follows a recorded press counts; the end of a drag is swallowed
        // as no click.
        if (e.Button != MouseButtons.Left || !_down) return;
        _down = false;
        if (_dragging) { _dragging = false; return; }
        if (_mini) { RestoreFromMini(true); return; }
        // A spot under the pointer is highlighted, its RBN lookup shown and CallClicked raised;
        // otherwise the click sets a target.
        if (_img != null) { var view = View(); if (SpotAt(view, e.Location) is { } s) { HighlightCall = s.Call; ShowLookupRbn(s.Call, (s.Lat, s.Lon)); CallClicked?.Invoke(s.Call); return; } }
        FreeClick(e.X, e.Y);
    }

    /// <summary>
    /// Left-click on an empty place: sets the target there and shows the hourly table.
    /// </summary>
    private bool FreeClick(int x, int y)
    {
        if (_img == null) return false;
        // Unprojects the pixel centre; a point off the map returns false and leaves the target
        // unchanged.
        if (!PropMap.Unproject(View(), _ctl.Lat, _ctl.Lon, x + 0.5, y + 0.5,
                               out double la, out double lo)) return false;
        // The list is reset quietly because the target is now a map point, not a list entry.
        _loading = true; _dest.SelectedIndex = 0; _loading = false;   // list only, fires no handler
        SetTarget(la, lo, "");
        ShowHoursAuto();
        return true;
    }

    /// <summary>
    /// Keyboard focus to the map.
    /// </summary>
    public void FocusMap()
    {
        if (!IsDisposed) _map.Select();
    }

    internal int TestDestIndex => _dest.SelectedIndex;
    internal PropHoursForm? TestHoursForm => _hoursForm;
    internal void TestOpenHours() => OpenHours();
    internal PropController TestCtl => _ctl;
    internal (double Lat, double Lon)? TestTarget =>
        _target is { } t ? (t.Lat, t.Lon) : null;
    internal int TestTargetChanges { get; private set; }
    internal int TestRouteSegments { get; private set; }
    internal string? LastTipText { get; private set; }

    internal void TestHover(Point? p) { _map.Hover = p; _map.Refresh(); }

    internal bool TestTargetHit(Point p) => _img != null && TargetHit(View(), p);

    internal Point? TestTargetPoint()
    {
        if (_target is not ({ } la, { } lo, _)
            || !PropMap.Project(View(), _ctl.Lat, _ctl.Lon, la, lo, out float x, out float y))
            return null;
        return new Point((int)Math.Round(x), (int)Math.Round(y));
    }

    internal Point? TestRouteMid()
    {
        var view = View();
        var longest = RouteLines(view).OrderByDescending(a => a.Length).FirstOrDefault();
        return longest is null ? null
            : new Point((int)Math.Round(longest[longest.Length / 2].X),
                        (int)Math.Round(longest[longest.Length / 2].Y));
    }

    internal void TestSetTarget(double lat, double lon, string name) => SetTarget(lat, lon, name);

    internal void TestSetLp(bool on) { if (on) _lp.Checked = true; else _sp.Checked = true; }

    /// <summary>
    /// Null or blank clears the marker.
    /// </summary>
    public string? HighlightCall
    {
        get => _highlight;
        set
        {
            // Trimmed and upper-cased, so padded or lower-case input selects the same call;
            // setting the same value again causes no repaint.
            string? c = string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
            if (c == _highlight) return;
            _highlight = c;
            _map.Invalidate();
        }
    }
}
