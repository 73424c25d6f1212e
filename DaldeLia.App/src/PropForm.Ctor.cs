/*
 * Builds the propagation forecast window. It creates the forecast controller, the locator-based
 * spot feed, the RBN store and client, and the band-follow helper, then the classic input
 * controls, the drawing surfaces and the timers. The classic controls sit in a panel that starts
 * hidden. Every event is wired to handlers of the partial class only after all fields and controls
 * exist, and the sizing, studio bar and legend placement calls run last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Prop;

namespace DaldeLia.App;

internal sealed partial class PropForm
{
    public PropForm(PropControllerConfig cfg, PropQrzLocator loc)
    {
        Text = "Propagation forecast – ITU-R P.533";
        Icon = AppIcon.Get() ?? Icon;
        Font = new Font("Segoe UI", 9F);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(S(MinW), S(MinH));
        Size = new Size(S(1000), S(620));

        // The controller's messages are passed to ZbLog.Info.
        _ctl = new PropController(cfg, null, s => ZbLog.Info("Ausbreitung", s));
        _loc = loc;
        // The own call is trimmed and upper-cased, with a missing call becoming empty, and then
        // passed to the RBN client.
        _own = (cfg.Call ?? "").Trim().ToUpperInvariant();
        _feed = new PropZbFeed(loc);
        _rbnStore = new RbnStore();
        // RbnEndpoint supplies the host and port when set; otherwise the client's defaults are
        // used.
        _rbn = new RbnClient(_own, RbnEndpoint?.Host ?? RbnClient.DefaultHost, RbnEndpoint?.Port ?? RbnClient.DefaultPort);
        _follow = new PropBandFollow();
        _tip = new ToolTip();
        _mapTip = new ToolTip();
        _leftActions = new Dictionary<string, Func<string?>>();
        _flashUntil = new Dictionary<string, DateTime>();
        _pt = new Dictionary<string, PanelTile>();
        _menus = new StudioBar.MenuToggle();
        // Two entries, matching the two text lines of the status strip.
        _statusLines = new[] { "preparing …", "" };
        _grayline = true;
        _spotExpiryMin = 10;
        _lastPowerW = 100;
        ResetZoom();

        // Band, path, view and station controls: they hold the state the studio bar shows and switches.
        _band = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _band.Items.AddRange(PropBands.Names.Select(n => (object)(n + " m")).ToArray());
        // The start index is set before SelectedIndexChanged is wired, so OnBandChanged does not
        // run during construction. The same holds for the other start values below.
        _band.SelectedIndex = 5;
        _sp = Toggle("SP", "Short path");
        _lp = Toggle("LP", "Long path");
        _sp.Checked = true;
        _proj = new Button();
        ProjText();
        _world = new Button { Text = "World" };
        _autoBtn = Toggle("Auto", AutoTileCaption);
        _hoursBtn = new Button { Text = "Hours …" };
        _dest = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _dest.Items.Add("Select target");
        foreach (var c in PropContinents.All) _dest.Items.Add(c.Name);
        _dest.SelectedIndex = 0;
        _pwr = new NumericUpDown { DecimalPlaces = 1, Minimum = (decimal)PropPowerScale.MinW, Maximum = (decimal)PropPowerScale.MaxW, Value = 100 };
        _gain = new NumericUpDown { DecimalPlaces = 1, Increment = 0.5m, Minimum = -10, Maximum = 30, Value = 0 };
        _noise = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _noise.Items.AddRange(PropZb.NoiseText.Cast<object>().ToArray());
        // The noise list starts on Rural, found by its position in NoiseOrder, which is used as an
        // index into the NoiseText items.
        _noise.SelectedIndex = Array.IndexOf(PropZb.NoiseOrder, ManMadeNoise.Rural);
        _viewZb = Toggle("ZB", "ZB: the spots of the call list on the map");
        _viewRbn = Toggle("RBN", "RBN: where the Reverse Beacon Network hears your own call");
        _viewZb.Checked = true;
        _clearRbn = new Button { Text = "Clear spots", Visible = false };
        _legendBtn = new Button { Text = "?", FlatStyle = FlatStyle.Flat };
        var classic = new FlowLayoutPanel { Visible = false, AutoSize = true, Dock = DockStyle.Top };
        _viewGroup = Group(_viewZb, _viewRbn, _clearRbn);
        classic.Controls.AddRange(new Control[]
        {
            Group(Lbl("Band"), _band, _sp, _lp), Group(_proj, _world, _autoBtn), Group(_dest, _hoursBtn),
            Group(Lbl("W"), _pwr, Lbl("dBi"), _gain, _noise), _viewGroup,
        });
        // Tooltips come from a string Tag; controls without one get none.
        foreach (Control c in new Control[] { _sp, _lp, _autoBtn, _viewZb, _viewRbn, _dest })
            if (c.Tag is string t) _tip.SetToolTip(c, t);

        // Surfaces: title strip, studio bar, map, status strip.
        _titleStrip = new StripPanel { Dock = DockStyle.Top, Height = Font.Height + S(8) };
        _bar = new Panel { Dock = DockStyle.Top };
        _status = new StripPanel { Dock = DockStyle.Bottom, Height = 2 * Font.Height + S(8) };
        _map = new MapPanel { Dock = DockStyle.Fill };
        _pct = new Panel { Visible = false };
        _map.Controls.Add(_pct);
        _map.Controls.Add(_legendBtn);
        // Docked controls are laid out from the last added inward. The title strip therefore takes
        // the top edge, the bar lies under it, then the hidden classic panel, the status strip
        // takes the bottom, and the map fills the rest.
        Controls.Add(_map);
        Controls.Add(_status);
        Controls.Add(classic);
        Controls.Add(_bar);
        Controls.Add(_titleStrip);

        // The timers start stopped. The station, power, size and view delays debounce their
        // inputs, while _ageTimer and _callRbnTimer tick every 30 s.
        _autoTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _stationDelay = new System.Windows.Forms.Timer { Interval = 800 };
        _powerDelay = new System.Windows.Forms.Timer { Interval = PowerDebounceMs };
        _sizeDelay = new System.Windows.Forms.Timer { Interval = 300 };
        _viewDelay = new System.Windows.Forms.Timer { Interval = 250 };
        _ageTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        _callRbnTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        _uiTick = new System.Windows.Forms.Timer { Interval = 100 };

        _band.SelectedIndexChanged += OnBandChanged;
        _sp.CheckedChanged += OnShortPathChanged;
        _lp.CheckedChanged += OnLongPathChanged;
        _viewZb.CheckedChanged += OnViewZbChanged;
        _viewRbn.CheckedChanged += OnViewRbnChanged;
        _clearRbn.Click += OnClearRbnClick;
        _legendBtn.Click += OnLegendClick;
        _proj.Click += OnProjectionClick;
        _world.Click += OnResetViewClick;
        _autoBtn.CheckedChanged += OnAutoChanged;
        _dest.SelectedIndexChanged += OnDestChanged;
        _hoursBtn.Click += OnHoursClick;
        _pwr.ValueChanged += OnStationInputChanged;
        _gain.ValueChanged += OnStationInputChanged;
        _noise.SelectedIndexChanged += OnStationInputChanged;
        _autoTimer.Tick += OnAutoTick;
        _stationDelay.Tick += OnStationDelayTick;
        _powerDelay.Tick += OnPowerDelayTick;
        _sizeDelay.Tick += OnSizeDelayTick;
        _viewDelay.Tick += OnViewDelayTick;
        _ageTimer.Tick += OnAgeTick;
        _callRbnTimer.Tick += OnCallRbnTick;
        _titleStrip.Paint += PaintTitle;
        _status.Paint += PaintStatus;
        _status.MouseMove += OnStatusMouseMove;
        _pct.Paint += PaintReloadPct;
        _map.Paint += PaintMap;
        _map.MouseDown += MapMouseDown;
        _map.MouseMove += MapMouseMove;
        _map.MouseUp += MapMouseUp;
        _map.MouseWheel += MapMouseWheel;
        _map.MouseLeave += OnMapMouseLeave;
        _map.Resize += OnPlaceLegend;
        Activated += OnMapActivate;
        Resize += OnFormResize;
        Move += WidthOwnerMoved;
        FontChanged += WidenedToOwner;
        Shown += OnFormShown;
        FormClosed += OnClosedCleanup;

        // Both controller forecasts and feed changes lead to OnForecastChanged.
        _ctl.StatusChanged += OnStatus;
        _ctl.ImageReady += OnImage;
        _ctl.ForecastChanged += OnForecastChanged;
        _feed.Changed += OnForecastChanged;
        // The locator handler is kept in a field, so the exact delegate stays available for
        // removal from the locator, which is passed in from outside the form.
        _onLocated = OnLocatorResolved;
        _loc.Located += _onLocated;
        _rbn.OwnSpot += OnRbnSpot;
        _rbn.StatusChanged += OnRbnStatus;

        // Layout runs only after every control exists and all handlers are attached.
        ApplySizes();
        BuildStudioBar();
        PlaceLegendButton();
    }
}
