/*
 * Creates and wires the main skimmer window. The field initializers build every control, timer and
 * helper object with fixed defaults. The constructor then restores their values from AppSettings,
 * mostly before the matching change handlers are attached, so restoring neither saves nor retunes
 * anything. Most handlers follow one pattern: write the new value into _settings, call Save, then
 * forward it to the SkimmerHost, the SkimmerView, the band scope or the tone monitor. Work that
 * needs a window handle or a laid-out toolbar is deferred to the Load and Shown events. Closing
 * happens in two passes: a cancelled first pass stops the source in the background, and a second,
 * approved pass actually closes the window.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using DaldeLia.Core.Dsp;
using DaldeLia.Core.Host;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>
/// Main window for the Windows test version: source selection, waterfall, call list and text column.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// The constructor fills this combo in a fixed order (Sound card, SDR-IQ, RTL-SDR, RSP1(x),
    /// Softrock). Two matching switches translate its index to and from the stored source name, so
    /// adding a source means changing both of them.
    /// </summary>
    private ComboBox _cbSource = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 96 };
    private ComboBox _cbDevice = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    private ComboBox _cbChannel = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private Button _btnRefresh = new() { Text = "↻", Width = 26 };
    /// <summary>
    /// SDR center in kHz, from 10 to 1,766,000, in 0.5 kHz steps with one decimal shown.
    /// NumericUpDown throws when Value is set outside Minimum and Maximum, so the constructor
    /// clamps the stored center into this same range first.
    /// </summary>
    private NumericUpDown _numCenter = new()
    {
        DecimalPlaces = 1, Minimum = 10, Maximum = 1_766_000, Increment = 0.5m, Width = 84, ThousandsSeparator = true
    };
    private ComboBox _cbRate = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
    private ComboBox _cbRf = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 65 };
    private ComboBox _cbIf = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 55 };
    private ToolStripMenuItem _miSwap = new("Swap I/Q") { CheckOnClick = true };
    private ComboBox _cbBand = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 62 };
    private ToolStripMenuItem _miBandAuto = new("Center from band") { CheckOnClick = true };
    private Button _btnStart = new()
    {
        Text = "Start", Width = 76, Height = 23, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Margin = new Padding(10, 0, 4, 0)
    };
    private ToolStripMenuItem _miFile = new("Open WAV/I-Q file …");
    /// <summary>
    /// Input gain in whole dB from −40 to 0. The stored gain is rounded and clamped into this range
    /// before it is assigned, because an out-of-range TrackBar value would throw.
    /// </summary>
    private TrackBar _tbGain = new()
    {
        Minimum = -40, Maximum = 0, TickFrequency = 10, SmallChange = 1, LargeChange = 5, Width = 110,
        AutoSize = false, Height = 23, TickStyle = TickStyle.None
    };
    private Label _lblGain = new() { AutoSize = true, Padding = new Padding(0, 4, 4, 0) };
    private ComboBox _cbSens = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private ComboBox _cbDecoder = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 78 };
    private CheckBox _chkMonitor = Toggle("🔈 Tone", true);
    private CwMonitor _monitor = new();
    /// <summary>
    /// Tone volume slider. It is enabled only while the tone toggle is checked, and VolumeToSlider
    /// and SliderToVolume convert its position to and from dB.
    /// </summary>
    private TrackBar _tbVol = new()
    {
        Minimum = -41, Maximum = 6, TickFrequency = 10, SmallChange = 1, LargeChange = 6, Orientation = Orientation.Vertical,
        Width = 26, AutoSize = false, Height = 50, TickStyle = TickStyle.None, Enabled = false, Dock = DockStyle.Left
    };
    private Label _lblVol = new()
    {
        AutoSize = false, Width = 46, Height = 23, TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty
    };
    /// <summary>
    /// Receives every block the host hands out through BlockTap, next to the tone monitor.
    /// </summary>
    private IqOutput _iqOut = new();
    private ComboBox _cbRegion = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private CheckBox _chkBlanker = Toggle("NB", true);
    private CheckBox _chkTx = Toggle("TX det.", true);
    private ToolStripMenuItem _miPalGreen = new("Green");
    private ToolStripMenuItem _miPalClassic = new("Classic");
    private ComboBox _cbSpan = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 72 };
    private NumericUpDown _numHold = new() { Minimum = 10, Maximum = 600, Increment = 10, Width = 60 };
    private CheckBox _chkCalls = Toggle("Calls", true);
    private CheckBox _chkScope = Toggle("Scope", true);
    private ComboBox _cbRange = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
    private CheckBox _chkTable = Toggle("List", true);
    private CheckBox _chkSplit = Toggle("Split", true);
    private CheckBox _chkDx = Toggle("DX", true);
    private CheckBox _chkDecClicks = Toggle("Click freq. dec.", true);
    private ClickThroughMenuStrip _menu = new() { Dock = DockStyle.Top, Padding = new Padding(4, 1, 0, 1) };
    private TrxTextLine _trxLine = new() { Dock = DockStyle.Bottom };
    private ToolStripMenuItem _miTextOne = new("Text: one line (TRX frequency)");
    private ToolStripMenuItem _miTextCol = new("Text: text column (all channels)");
    private ToolStripMenuItem _miBar = new("Toolbar")
    {
        CheckOnClick = true, ShortcutKeys = Keys.Control | Keys.B, ShortcutKeyDisplayString = "Ctrl+B"
    };
    private ToolStripMenuItem _miCollapse = new("▲") { ToolTipText = "Show/hide the toolbar (Ctrl+B)" };
    private ToolStripMenuItem _miRecord = new("Start I/Q recording")
    {
        ShortcutKeys = Keys.Control | Keys.R, ShortcutKeyDisplayString = "Ctrl+R"
    };
    private ToolStripMenuItem _miStats = new("Frame rate in the status bar") { CheckOnClick = true };
    private Panel _ctlPanel = new() { Dock = DockStyle.Top, Margin = Padding.Empty };
    private FlowLayoutPanel _row1L = BarSide();
    private FlowLayoutPanel _row1R = BarSide();
    private FlowLayoutPanel _row2L = BarSide();
    private FlowLayoutPanel _row2R = BarSide();
    private Panel _row1 = new() { Dock = DockStyle.Top, Margin = Padding.Empty };
    private Panel _row2 = new() { Dock = DockStyle.Top, Margin = Padding.Empty };
    private Control[] _sdrItems = Array.Empty<Control>();
    private SkimmerView _view = new() { Dock = DockStyle.Fill };
    private BandScopeView _scope = new() { Dock = DockStyle.Left };
    private Panel _hiddenCombos = new() { Visible = false, Size = new Size(1, 1) };
    private CheckBox _chkClicks = Toggle("Clicks", true);
    private Splitter _scopeSplit = new()
    {
        Dock = DockStyle.Left, Width = 5, MinSize = 112, MinExtra = 200, BackColor = Color.FromArgb(48, 60, 48)
    };
    private DisplayTextStore _store = new();
    private CallList _callList = new();
    /// <summary>
    /// Texts in _store age on this stopwatch's elapsed seconds rather than on wall time, and the
    /// view reads the same clock through StoreClock.
    /// </summary>
    private Stopwatch _storeClock = Stopwatch.StartNew();
    private DataGridView _grid = new();
    private ListBox _spotList = new()
    {
        Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5f), BackColor = Color.FromArgb(16, 20, 16),
        ForeColor = Color.FromArgb(170, 230, 170), IntegralHeight = false
    };
    private DarkTabs _tabs = new() { Dock = DockStyle.Fill };
    private SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
    private ToolStripStatusLabel _stLevel = new() { AutoSize = true };
    private ToolStripStatusLabel _stTx = new()
    {
        AutoSize = true, ForeColor = Color.White, BackColor = Color.DarkRed, Visible = false, Text = " TX – decoding paused "
    };
    private ToolStripStatusLabel _stClip = new() { AutoSize = true };
    private ToolStripStatusLabel _stTrx = new() { AutoSize = true, Text = "TRX: off" };
    private ToolStripStatusLabel _stSpots = new() { AutoSize = true };
    private ToolStripStatusLabel _stRec = new()
    {
        AutoSize = true, ForeColor = Color.White, BackColor = Color.Firebrick, Visible = false
    };
    private ToolStripStatusLabel _stInfo = new() { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
    private ToolStripStatusLabel _stRender = new() { AutoSize = true, ForeColor = StatusTextColor };
    private ToolStripStatusLabel _stLoad = new() { AutoSize = true };
    private ToolStripStatusLabel _stScp = new() { AutoSize = true, IsLink = false, Text = "", ForeColor = WarnTextColor };
    private System.Windows.Forms.Timer _uiTimer = new() { Interval = 50 };
    /// <summary>
    /// A ConcurrentQueue, so actions can be added to it from any thread without extra locking.
    /// </summary>
    private ConcurrentQueue<Action> _uiActions = new();
    private Color _manualColor = Color.FromArgb(255, 64, 255);
    /// <summary>
    /// The first diagnostic log is due one minute after the form is created.
    /// </summary>
    private DateTime _nextDiagLog = DateTime.Now.AddSeconds(60);
    private string _sourceName = "";
    private Dictionary<int, DataGridViewRow> _rows = new();
    private Dictionary<int, long> _textCleared = new();
    private DateTime _clipUntil = DateTime.MinValue;
    private string _srcStatus = "";
    /// <summary>
    /// Starts at DateTime.MaxValue, a time that is never reached.
    /// </summary>
    private DateTime _srcStatusUntil = DateTime.MaxValue;
    /// <summary>
    /// Keyed by callsign without regard to case, so the same station written in upper or lower case
    /// shares one entry; _dxKm below uses the same comparer.
    /// </summary>
    private Dictionary<string, string> _callStatus = new(StringComparer.OrdinalIgnoreCase);
    private StatusStrip _status = new();
    /// <summary>
    /// For each status label, holds the full text and the text actually shown, which FitStatus may
    /// shorten when the status line is narrow.
    /// </summary>
    private Dictionary<ToolStripStatusLabel, (string Full, string Shown)> _stText = new();
    private ToolTip _tip = new();
    private DateTime _bandHzSaved = DateTime.MinValue;
    private CatJumpGate _viewGate = new();
    private SdrCenterFollow _centerFollow = new();
    private double _selHz = double.NaN;
    /// <summary>
    /// Starts as an already completed task, so the first retune and the close path can await it
    /// without a special case.
    /// </summary>
    private Task _sourceTask = Task.CompletedTask;
    private TickerFeed _tickerFeed = new();
    private WheelTuner _wheel = new();
    private Stopwatch _wheelClock = Stopwatch.StartNew();
    private Dictionary<string, double?> _dxKm = new(StringComparer.OrdinalIgnoreCase);
    private string _dxKmLoc = "";
    private string _lastSplitStatus = "";
    private string _dxStartStatus = "";
    private RstWatch _rst = new();
    private long _blankSeen = -1;
    private DateTime _blankUntil = DateTime.MinValue;
    private GcPauseSampler _gcSampler = new();
    private Queue<(DateTime T, long Removed)> _nonCwHist = new();
    private SignalMeter _meter = new() { Visible = false };
    private Stopwatch _meterClock = Stopwatch.StartNew();
    private double _meterDbfs = double.NaN;
    private double _meterDbfsAvg = double.NaN;
    private double _meterSnr = double.NaN;
    private ToolStripMenuItem _miMeter = new("S-meter in the zoom (SNR/S)") { CheckOnClick = true };
    private LabelButton _btnMeterCal = new()
    {
        Text = "S-Kal.", Visible = false, TabStop = false, BackColor = Color.White,
        Font = new Font("Segoe UI", 7.5f), BorderColor = Color.Gray
    };
    private SplitRxBandwidth _splitBw = new();
    private WheelTuner _txWheel = new();
    private ToolStripMenuItem _miOnlyCalls = new("Calls only (only the call list)")
    {
        ShortcutKeys = Keys.Control | Keys.O, ShortcutKeyDisplayString = "Ctrl+O",
        ToolTipText = "Only the call list stays visible; RENRERA-Skimmer is on the taskbar.\nBack: Ctrl+O or click RENRERA-Skimmer on the taskbar."
    };
    private List<Form> _hiddenByOnlyCalls = new();
    private Panel _topBox = new() { Dock = DockStyle.Top, Margin = Padding.Empty };
    private Panel _sliders = new() { Margin = Padding.Empty };
    private TrackBar _tbRx = new()
    {
        Orientation = Orientation.Vertical, AutoSize = false, TickStyle = TickStyle.None, Width = 26, Height = 70,
        SmallChange = 1, LargeChange = 3, Minimum = -40, Maximum = 0, Margin = Padding.Empty
    };
    private Label _lblRx = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty };
    /// <summary>
    /// SNR slider from −10 to 15, starting at the bottom position.
    /// </summary>
    private TrackBar _tbSnr = new()
    {
        Orientation = Orientation.Vertical, AutoSize = false, TickStyle = TickStyle.None, Width = 26, Height = 70,
        SmallChange = 1, LargeChange = 1, Minimum = -10, Maximum = 15, Value = -10, Margin = Padding.Empty
    };
    private Label _lblSnr = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty };
    /// <summary>
    /// Decoder slider from 0 to DecoderScale.MaxPos, starting at the top. _decPos below starts at
    /// the same value, so the two agree before the first move.
    /// </summary>
    private TrackBar _tbDec = new()
    {
        Orientation = Orientation.Vertical, AutoSize = false, TickStyle = TickStyle.None, Width = 26, Height = 70,
        SmallChange = 1, LargeChange = 3, Minimum = 0, Maximum = DecoderScale.MaxPos, Value = DecoderScale.MaxPos,
        Margin = Padding.Empty
    };
    private int _decPos = DecoderScale.MaxPos;
    private Label _lblDec = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty };
    private CheckBox _chkRec = Toggle("Rec.", false);
    private CheckBox _chkAgc = Toggle("AGC", false);
    private CheckBox _chkOnlyCalls = Toggle("Calls only", false);
    private TextBox _txtCenterRo = new()
    {
        ReadOnly = true, TabStop = false, Width = 84, TextAlign = HorizontalAlignment.Right, Visible = false
    };
    private System.Windows.Forms.Timer _rxApply = new() { Interval = 600 };
    private int _sliderColW = 48;
    private RxKind _rxKind = (RxKind)(-1);
    private int _rxPending = int.MinValue;
    private QsoDraft _qso = new();
    private ToolStripMenuItem _miQso = new("QSO form (logbook)")
    {
        ToolTipText = "Show or hide the QSO form. Double-click a callsign (call list, call column) to start a QSO."
    };
    /// <summary>
    /// Asks whether an unsaved QSO may be discarded and returns true only on Yes. No is the default
    /// button, so Enter keeps the QSO. The property is settable, so another prompt can be put in
    /// its place.
    /// </summary>
    internal Func<IWin32Window, bool> QsoAskDiscard { get; set; } = owner =>
        MessageBox.Show(owner, "Discard QSO?", "QSO form", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    private System.Windows.Forms.Timer _propSpotTimer = new() { Interval = 5000 };
    private System.Windows.Forms.Timer _propBandTimer = new() { Interval = 1000 };
    private GlobeButton _btnGlobe = new();
    private CheckBox _chkTxt = new()
    {
        Text = "Txt", Appearance = Appearance.Button, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
        Height = 23, Margin = Padding.Empty
    };
    private CheckBox _chkF10 = new()
    {
        Text = "10 Hz", Appearance = Appearance.Button, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
        Height = 23, Margin = Padding.Empty
    };
    private System.Windows.Forms.Timer _qrzGreenTimer = new() { Interval = 2000 };
    /// <summary>
    /// Device and rate lookups go through these settable delegates. By default they call
    /// SoftrockSource directly, and the rate lookup passes null as the second argument.
    /// </summary>
    internal Func<List<(int, string)>> SoftrockDevicesProvider { get; set; } = SoftrockSource.GetDevices;
    internal Func<int, List<int>> SoftrockRatesProvider { get; set; } = d => SoftrockSource.SupportedRates(d, null);
    private ToolStripMenuItem _miLogbook = new("Logbook …")
    {
        ToolTipText = "Logbook window: search, sort, edit, delete, ADIF export/import, QSL upload"
    };
    private List<Task> _uploads = new();
    private System.Windows.Forms.Timer _propBgDelay = new() { Interval = 1 };
    /// <summary>
    /// Created with the UTC time at which the form is constructed.
    /// </summary>
    private StartTrxSync _startTrx = new(DateTime.UtcNow);
    private CheckBox _chkAB = Toggle("VFO A", false);
    internal char? TestAbVfo { get; set; } = 'A';
    private CheckBox _chkN1mm = Toggle("N1MM+", false);
    private string _n1mmSpecKey = "";
    private List<N1mmCheck.Problem> _n1mmProblems = new();
    private System.Windows.Forms.Timer _tipSweep = new() { Interval = 500 };
    private System.Windows.Forms.Timer _n1mmWatchTimer = new() { Interval = 1500 };
    private System.Windows.Forms.Timer _n1mmFastTimer = new() { Interval = 150 };
    private N1mmExitWatch _n1mmExit = new();
    private CheckBox _chkDecoder = Toggle("Viterbi", false);
    private GcMinute _gcMinute = new();
    private Panel _panel = new() { Margin = Padding.Empty };
    private FlowLayoutPanel _carry = new()
    {
        AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty
    };
    private Panel _khzHost = new() { Margin = Padding.Empty };
    private Dictionary<string, PanelTile> _tiles = new();
    private Dictionary<string, Control> _tileTarget = new();
    private ToolStripLabel _miLive = new()
    {
        Alignment = ToolStripItemAlignment.Right, AutoSize = false, TextAlign = ContentAlignment.MiddleRight
    };
    private ToolStripMenuItem _miStart = new("RUN")
    {
        Available = false, Tag = "start95", Font = new Font("Segoe UI", 9f, FontStyle.Bold)
    };
    /// <summary>
    /// Header labels, value labels and faders are each arrays of four slots.
    /// </summary>
    private Label[] _sHead = new Label[4];
    private Label[] _sVal = new Label[4];
    /// <summary>
    /// Cache of fitted fonts, keyed by a string, a style and an integer, so the same fit is not
    /// built twice.
    /// </summary>
    private Dictionary<(string, FontStyle, int), Font> _sliderFit = new();
    private float _minFitPt = 8f;
    private ToolStripMenuItem _miFontMinus = new("A−")
    {
        Alignment = ToolStripItemAlignment.Right, Tag = "font99", AutoToolTip = false
    };
    private ToolStripMenuItem _miFontPlus = new("A+")
    {
        Alignment = ToolStripItemAlignment.Right, Tag = "font99", AutoToolTip = false
    };
    private ToolStripLabel _lblFont = new("Font") { Alignment = ToolStripItemAlignment.Right };
    private GivenReports _given = new();
    private StudioFader[] _faders = new StudioFader[4];

    /// <summary>
    /// Order matters throughout: the settings are migrated and the host is created before any
    /// control reads them, controls get their restored values before their handlers are attached,
    /// and the UI timer starts last.
    /// </summary>
    public MainForm(AppSettings settings)
    {
        _settings = settings;
        // Clearing the flag and saving right away makes the next start treat the migration as
        // done.
        if (_settings.RigctldMigratedNow)
        {
            _settings.RigctldMigratedNow = false; // only once per run
            _settings.Save();
        }
        // Logs which screen layout is selected for the stored settings, the current screens and
        // the system DPI.
        DaldeLia.Core.Diagnostics.ZbLog.Info("Window",
            "Order: " + DaldeLia.Core.Display.ScreenLayouts.Select(_settings,
                WinGeo.Screens(), WinGeo.SystemDpi()));
        // FreqDisplay.TenHz is static, so this sets the 10 Hz display setting for the whole
        // process, before the host and the view exist.
        FreqDisplay.TenHz = _settings.FreqTenHz;
        _host = new SkimmerHost(_settings, Version);

        Text = AppTitle;
        Icon = AppIcon.Get();
        Font = new Font("Segoe UI", 9f);
        StartPosition = FormStartPosition.Manual;
        Width = _settings.WindowW;
        Height = _settings.WindowH;

        // The window position was saved in WPF-DIPs (96 per inch); winforms uses pixels, where
        // that is only true at 100% DPI. On every other monitor it must be converted along –
        // otherwise the window comes up bluntly at the wrong place or off the screen at a high DPI.
        int[] mg = MainGeometry();
        // Target returns the bounds to restore, or null; with null the window is centered on the
        // screen instead. midx is read as flags, and bit value 2 restores the maximized state.
        // Example: midx = 3 has that bit set, so the window opens maximized.
        var target = WinGeo.Target(this, mg, out int midx);
        if (target is { } tb) Bounds = tb; else StartPosition = FormStartPosition.CenterScreen;
        if ((midx & 2) != 0) WindowState = FormWindowState.Maximized;
        _hiddenCombos.Controls.AddRange(new Control[]
        {
            _cbRf, _cbIf, _cbSens, _cbRegion, _cbDevice, _cbChannel, _cbRate, _cbDecoder, _cbSpan, _cbRange, _chkDecClicks
        });

        BuildTopRows();
        _lblGain.AutoSize = false;                    // fixed column so the combo does not shift
        _lblGain.Width = 52;
        _lblGain.Height = 23;
        _lblGain.TextAlign = ContentAlignment.MiddleLeft;
        _lblGain.Padding = Padding.Empty;

        // Speaker icon, tooltips and bar layout need the window handle – hence at Load.
        Load += (_, _) =>
        {
            SetupSpeakerIcon();
            ApplyBarTooltips();
            ApplyBarLayout();  // the toolbar only knows its real width once it is laid out
        };
        _row2L.WrapContents = false;
        _row2.Resize += (_, _) => LayoutRow2();   // centering depends on the measured panel width
        // The bars are sized to the font at 96 DPI; on displays with a different scaling the
        // real extent is set afterwards when the window opens (or the DPI changes).
        Shown += (_, _) => ApplyBarLayout();
        // BeginInvoke queues the SdrPlay check behind the messages already pending, so it runs
        // after the Shown handlers have returned and the window is on screen.
        Shown += (_, _) => BeginInvoke(new Action(() => CheckSdrPlay(true, null, false)));
        // Deferred so the layout runs after WinForms has rescaled the controls for the new DPI.
        // Form.DpiChanged exists from .NET Framework 4.7 on (not in Mono), so it is hooked by reflection.
        if (typeof(Form).GetEvent("DpiChanged") is { } dpiChanged)
            dpiChanged.AddEventHandler(this, Delegate.CreateDelegate(dpiChanged.EventHandlerType!, this,
                typeof(MainForm).GetMethod(nameof(OnDpiChangedLayout), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!));

        // Combos and sliders all get the same margins: one pixel on the left, top and right, none
        // at the bottom.
        var uiEls = new Control[]
        {
            _cbSource, _cbDevice, _cbChannel, _numCenter, _cbRate, _cbRf, _cbIf, _cbBand,
            _cbSens, _cbDecoder, _cbSpan, _cbRange, _tbGain, _tbVol
        };
        foreach (var c in uiEls)
            c.Margin = new Padding(1, 1, 1, 0);  // all elements on the same plane; spacing comes from the panel

        BuildMenu();
        SetupPropagation();
        SetupCallMarkSources();
        SetupUpCallResolver();
        SetupLogbookAndQsl();
        SetupExpand();
        SetupPropBackground();
        _tip.SetToolTip(_cbSource, "Source: sound card, SDR-IQ, RTL-SDR, RSP1(x) (RSP1, RSP1A, RSP1B), or Softrock (I/Q via the stereo input\nof a sound card, fixed LO frequency).\nSource settings: menu Settings → Receiver.");
        _tip.SetToolTip(_cbBand, "Band – the skimmer follows the TRX band; with “Follow the transceiver”, a choice here also switches the TRX.");
        _tip.SetToolTip(_numCenter,
            "SDR center in kHz. Apply the entry with Enter, also with CAT connected.\n" +
            "The value applies per band until you change it or right-click to return to the automatic center\n" +
            "(the lower edge is then exactly 1 kHz below the band edge, according to the rate of the selected device).");
        _tip.SetToolTip(_chkSplit, "Split: a click in the waterfall tunes the TX VFO (VFO B), Shift+click tunes RX.\nOff: split on the TRX is off.");

        // The items must stay in the order both index/name switches expect: 0 Sound card, 1
        // SDR-IQ, 2 RTL-SDR, 3 RSP1(x), 4 Softrock. The display text RSP1(x) is stored as RSP1.
        _cbSource.Items.AddRange(new object[] { "Sound card", "SDR-IQ", "RTL-SDR", "RSP1(x)", "Softrock" });
        // Any unknown stored name falls back to the sound card. Nothing reacts to this selection
        // yet, because the source handler is attached further down.
        _cbSource.SelectedIndex = _settings.Source switch
        {
            "SDR-IQ" => 1, "RTL-SDR" => 2, "RSP1" => 3, "Softrock" => 4,
            _ => 0
        };
        if (AppSettings.SourceWasMsi)
            SetStatus("The stored source MSI-SDR no longer exists. RSP1(x) via the SDRplay API is set.", 30);
        // Regions are added in the order 1, 2, 3, 0, so an item's index is not its region number.
        // SyncRegionCombo selects the entry, and the change handler stores the name, not the
        // index.
        foreach (int region in new[] { 1, 2, 3, 0 })
            _cbRegion.Items.Add(DaldeLia.Core.Sdr.BandPlan.RegionNames[region]);
        SyncRegionCombo();
        _cbChannel.Items.AddRange(new object[] { "Mix", "Left", "Right" });
        // Clamped to 0..2, so a damaged setting cannot make SelectedIndex throw.
        _cbChannel.SelectedIndex = Math.Clamp(_settings.ChannelSelect, 0, 2);
        _numCenter.Value = (decimal)Math.Clamp(_settings.SdrCenterKHz, 10, 1_766_000);
        foreach (int rate in SdrIqProtocol.SampleRates) _cbRate.Items.Add(new RateItem(rate));

        ApplyRttyWindowOnce();
        _view.RttyEnabled = _settings.RttyEnabled;
        // After a crash the last rate of the SDR-IQ is no longer reused, but set back to a safe one.
        if (SessionGuard.PreviousSessionUnclean && _settings.Source == "SDR-IQ" && _settings.SdrSampleRate > SafeRate)
            _safeRate = SafeRate;
        // If EffectiveRate is missing from SdrIqProtocol.SampleRates, IndexOf gives −1 and
        // Math.Max turns that into 0. The second test then sees the −1 and picks item 3, so a
        // missing rate ends at item 3, never at item 0. This runs before the rate handler exists,
        // so no restart happens.
        _cbRate.SelectedIndex = Math.Max(0, Array.IndexOf(SdrIqProtocol.SampleRates, EffectiveRate));
        if (_cbRate.SelectedIndex < 0 || Array.IndexOf(SdrIqProtocol.SampleRates, EffectiveRate) < 0)
            _cbRate.SelectedIndex = 3; // safe default

        // An unknown stored gain gives −1, which Math.Max turns into the first gain of the table.
        // The IF gain below works the same way.
        foreach (int g in SdrIqProtocol.RfGains) _cbRf.Items.Add($"{g} dB");
        _cbRf.SelectedIndex = Math.Max(0, Array.IndexOf(SdrIqProtocol.RfGains, _settings.SdrRfGainDb));
        foreach (int g in SdrIqProtocol.IfGains) _cbIf.Items.Add($"{g} dB");
        _cbIf.SelectedIndex = Math.Max(0, Array.IndexOf(SdrIqProtocol.IfGains, _settings.SdrIfGainDb));
        _miSwap.Checked = _settings.SdrSwapIq;

        foreach (var b in BandPlan.Bands) _cbBand.Items.Add(b.Name);
        // BandPlan.Find resolves the stored band, and its name is looked up in the combo. If the
        // name is not there, the first band is selected.
        _cbBand.SelectedIndex = Math.Max(0, _cbBand.Items.IndexOf(BandPlan.Find(_settings.Band).Name));

        // A remembered manual center for the band switches the automatic center off.
        _miBandAuto.Checked = !_settings.TryManualCenter(_settings.Band, out _) && _settings.CenterFromBand;
        _numCenter.Enabled = true;                 // the frequency entry is always active
        // This runs before the entry's ValueChanged handler is attached, so no save-as-manual or
        // retune reacts to the start-up center.
        SetCenterKHz(DesiredCenterKHz());

        _numCenter.KeyDown += (_, e) =>
        {
            // Only Enter commits an edit. Other keys just edit the text, and the value is applied
            // only through CommitCenterEdit.
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;             // no beep / no default button
            CommitCenterEdit();
        };
        _numCenter.MouseUp += (_, e) =>
        {
            // A right-click drops the manual center and returns to the automatic one.
            if (e.Button == MouseButtons.Right)
                ResetCenterToAuto();
        };
        // The frequency entry is a separate control; the suppression has to get it explicitly too.
        SuppressWindowsTextMenu(_numCenter);
        // Repeated whenever the control's handle is created, so a new handle gets the same
        // treatment.
        _numCenter.HandleCreated += (_, _) => SuppressWindowsTextMenu(_numCenter);

        _view.WaterfallWidthPx = _settings.WaterfallWidthPx;
        _view.ScaleWidthPx = _settings.ScaleWidthPx;
        _view.CallColumnWidthPx = Math.Max(0, _settings.CallColumnWidthPx);
        _cbSens.Items.AddRange(new object[] { "low", "medium", "high" });
        // An unknown sensitivity text falls back to medium, at index 1.
        _cbSens.SelectedIndex = ParseSensitivity(_settings.Sensitivity) switch
        {
            Sensitivity.Low => 0,
            Sensitivity.High => 2,
            _ => 1,
        };
        _tbGain.Value = (int)Math.Clamp(Math.Round(_settings.InputGainDb), -40, 0);
        _chkBlanker.Checked = _settings.ImpulseBlanker;
        _chkTx.Checked = _settings.TxDetection;
        // The stored span in kHz is converted to Hz and snapped to the nearest preset before the
        // span combo is filled.
        FillSpanCombo(FrequencyWindow.NearestPreset(_settings.SpanKHz * 1000));
        // Clamped to the 10..600 s range of the hold box, which would throw outside it. The store
        // takes the resulting value.
        _numHold.Value = (decimal)Math.Clamp(_settings.TextHoldSec, 10, 600);
        _store.HoldSec = (double)_numHold.Value;
        // Expiry is kept between 1 and 240 minutes. OwnerHoldSec gets the same span in seconds,
        // e.g. 30 min gives 1800 s.
        _callList.ExpiryMinutes = Math.Clamp(_settings.CallListExpiryMin, 1, 240);
        DisplayTextStore.OwnerHoldSec = _callList.ExpiryMinutes * 60;
        // A static hook, so call lists format frequencies through this form's view.
        CallList.FormatFreq = (hz) => _view.FormatFreq(hz);
        _chkCalls.Checked = _settings.ShowCallList;
        _chkScope.Checked = _settings.ShowBandScope;
        _view.SetStore(_store);
        _view.Calls = _callList;
        // A row removed by expiry is forgotten by the call list as well.
        _store.RowRemoved += r => _callList.Forget(r.Key);
        // The texts age on their own clock.
        _view.StoreClock = () => _storeClock.Elapsed.TotalSeconds;
        // The scope starts with the green palette built by the view.
        _scope.Attach(_view, SkimmerView.BuildPalette(WaterfallPalette.Green));
        _scope.Markers = ScopeMarkers;

        // Decoder combo: item index 1 is the classic decoder.
        _cbDecoder.Items.AddRange(new object[] { "Viterbi", "Classic" });
        _cbDecoder.SelectedIndex = StoredUi.IsClassic(_settings.CwDecoder) ? 1 : 0;

        _manualColor = ParseColor(_settings.ManualCallColor);
        // QrnConfirmMs is static: it is set to 150 ms when TxQrnProof is on, otherwise 0, for
        // every blanker in the process.
        DaldeLia.Core.Dsp.ImpulseBlanker.QrnConfirmMs = _settings.TxQrnProof ? 150 : 0;
        _view.ManualColor = _manualColor;
        // Render statistics are shown only if they were both chosen and switched on.
        _miStats.Checked = _settings.RenderStatsChosen && _settings.ShowRenderStats;
        _miBar.Checked   = !_settings.ControlsCollapsed;   // toolbar state restored from the settings
        ApplyCollapsed();
        // The range handler further down captures this array and maps SelectedIndex back to dB
        // through it. A stored range missing from the list, e.g. 35, gives −1 and so selects 20
        // dB.
        int[] ranges = [20, 30, 40, 50];
        foreach (int dbRange in ranges)
            _cbRange.Items.Add($"{dbRange} dB");
        _cbRange.SelectedIndex = Math.Max(0, Array.IndexOf(ranges, _settings.RangeDb));


        _settings.NormalizeWaterfallSpeed();
        _chkTable.Checked = _settings.ShowTable;
        UpdateGainLabel();
        ApplyViewSettings();

        SetupGrid();
        var tableTab = new TabPage("Table") { Controls = { _grid } };
        var spotsTab = new TabPage("Spots") { Controls = { _spotList } };
        _spotList.DoubleClick += (_, _) => SpotDoubleClicked();
        _tabs.TabPages.Add(tableTab);
        _tabs.TabPages.Add(spotsTab);
        // WinForms docks controls in reverse order of addition. The band scope, added last, takes
        // the left edge first; the splitter sits to its right; the view fills what remains.
        _split.Panel1.Controls.Add(_view);
        _split.Panel1.Controls.Add(_scopeSplit);
        _split.Panel1.Controls.Add(_scope);
        Controls.Add(_hiddenCombos); // hidden comboboxes – values kept, but not accessible to the user
        _scope.Mode = BandScopeView.ParseMode(_settings.BandScopeMode);
        // Each scope mode has its own stored width, and the width of the restored mode is applied
        // here.
        _scope.Width = ScopeWidthFor(_scope.Mode);
        _scope.DimPercent = _settings.ScopeDimPercent;
        // Dimming and averaging changes made in the scope are saved at once.
        _scope.DimChanged += percent =>
        {
            _settings.ScopeDimPercent = percent;
            _settings.Save();
        };
        _scope.Averaging = _settings.SpectrumAveraging ?? "Medium";
        _scope.AveragingChanged += avg =>
        {
            _settings.SpectrumAveraging = avg;
            _settings.Save();
        };
        // After the user drags the splitter, the new width is stored for the current mode only.
        // Other modes keep their own widths.
        _scopeSplit.SplitterMoved += (_, _) =>
        {
            SetScopeWidthFor(_scope.Mode, _scope.Width);
            _settings.Save();
            UpdateMinWidth();
        };
        _scope.VisibleChanged += (_, _) => UpdateMinWidth();
        _scope.ModeChanged += m =>
        {
            // A mode change stores the mode key and restores that mode's width, which also changes
            // the minimum form width.
            _settings.BandScopeMode = BandScopeView.ModeKey(m);
            _scope.Width = ScopeWidthFor(m);
            _settings.Save();
            UpdateMinWidth();
        };
        // Added after the scope, so it is docked before it. It runs along the whole bottom of the
        // upper pane, under both scope and waterfall.
        _split.Panel1.Controls.Add(_trxLine);

        // The “Clear text” context menu belongs to the text line.
        var textMenu = new ContextMenuStrip();
        var clearItem = new ToolStripMenuItem("Clear text");
        clearItem.Click += (_, _) => ClearText();
        textMenu.Items.Add(clearItem);
        _trxLine.ContextMenuStrip = textMenu;
        _split.Panel2.Controls.Add(_tabs);
        // The table pane stays collapsed whenever the List toggle is off.
        _split.Panel2Collapsed = !_chkTable.Checked;

        var status = _status;
        status.ShowItemToolTips = true;
        status.Resize += (_, _) => FitStatus(true);  // adapts the text length to the width of the line
        // Any move or resize of the form or of the view re-places the docked call form.
        Move += (_, _) => PlaceDockedCallForm();
        Resize += (_, _) => PlaceDockedCallForm();
        _view.SizeChanged += (_, _) => PlaceDockedCallForm();
        status.Items.AddRange(new ToolStripItem[]
        {
            _stLevel, _stTx, _stTrx, _stClip, _stRec, _stSpots, _stLoad, _stScp, _stInfo, _stRender
        });
        _stScp.Click += (_, _) => ChooseScpFile();
        // Docking again starts from the last control added. The status strip, which docks at the
        // bottom by default, goes first; the top bars follow; the split container fills the rest.
        Controls.Add(_split);
        Controls.Add(_topBox);  // all bars as one control
        Controls.Add(status);
        MainMenuStrip = _menu;

        ApplyTheme();

        _btnStart.Click += (_, _) => ToggleLive();
        _btnRefresh.Click += (_, _) => LoadDevices();
        // This handler serves user choices, band changes coming from the TRX (_bandFromTrx) and
        // programmatic source switches (_srcSwitch). The two flags decide which of the following
        // steps apply.
        _cbBand.SelectedIndexChanged += (_, _) =>
        {
            _settings.Band = (string)_cbBand.SelectedItem!;
            _settings.Save();
            SyncUnlikelyPath();
            // With a manual center and outside a source switch, the center is moved only when
            // AutoSourceForBand reports true for the new band.
            if (!_srcSwitch && AutoSourceForBand(BandPlan.Find(_settings.Band))
                && !_miBandAuto.Checked && !_bandFromTrx)
                SetCenterKHz(DesiredCenterKHz());
            // Automatic mode and a band change from the TRX always center to the band.
            if (_miBandAuto.Checked || _bandFromTrx) SetCenterKHz(DesiredCenterKHz());
            // This check runs only for SDR sources. If the current center does not cover the new
            // band at CenterRate, a stored manual center for that band is kept only when it covers
            // the band itself. Otherwise it is cleared before DesiredCenterKHz is asked for the
            // new center.
            if (!_srcSwitch && SdrSelected
                && !BandPlan.CenterCovers(BandPlan.Find(_settings.Band), _settings.SdrCenterKHz * 1000, CenterRate))
            {  // the current center does not cover the new band: drop an unsuitable manual center
                if (_settings.TryManualCenter(_settings.Band, out double stole)
                    && !BandPlan.CenterCovers(BandPlan.Find(_settings.Band), stole * 1000, CenterRate))
                    _settings.ClearManualCenter(_settings.Band);
                SetCenterKHz(DesiredCenterKHz());
            }
            SyncAutoMenu();
            // A band change that came from the TRX is not sent back to it.
            if (!_bandFromTrx && !_srcSwitch) BandToTrx(BandPlan.Find(_settings.Band));
            // The view mapping is refreshed last, after center and TRX have been handled.
            ApplyViewMapping();
        };
        _miBandAuto.CheckedChanged += (_, _) =>
        {
            if (_syncingAuto) return;
            // Checking the item clears the band's manual center and applies the automatic center
            // at once. Unchecking only stores the flag and leaves the current center where it is.
            if (_miBandAuto.Checked)
            {
                _settings.ClearManualCenter(_settings.Band); // only in this mode may the auto-center apply again
                _settings.CenterFromBand = true;
                _settings.Save();
                SetCenterKHz(AutoCenterKHz());
            }
            else
            {
                _settings.CenterFromBand = false;
                _settings.Save();
            }
            _numCenter.Enabled = true;
        };
        _view.ZoomChanged += z =>
        {
            // The red DX line belongs to its frequency – a (wheel) zoom centers it again.
            if (_dx.HasValue) AnchorDxView();
            // In SDR mode z is the span in Hz, stored as kHz only when no DX session is active
            // (e.g. 10000 gives 10 kHz), and the combo is moved to the nearest preset. In audio
            // mode z is Hz per pixel and is stored as such.
            if (_sdrMode)
            {
                if (!_dx.HasValue) _settings.SpanKHz = z / 1000;
                int ix = FrequencyWindow.NearestPreset(z);
                if (_cbSpan.SelectedIndex != ix && ix < _cbSpan.Items.Count)
                {
                    // _spanSync stops the span combo's own handler from reacting, so the view is
                    // not reset to the preset while it is zooming.
                    _spanSync = true;
                    _cbSpan.SelectedIndex = ix;
                    _spanSync = false;
                }
            }
            else _settings.AudioHzPerPixel = z;
            _settings.Save();
        };
        _cbSpan.SelectedIndexChanged += (_, _) =>
        {
            if (_spanSync) return;
            double hz = FrequencyWindow.SpanPresetsHz[_cbSpan.SelectedIndex];
            // During a DX session the span is applied but not stored, so the regular span in the
            // settings survives the session.
            if (!_dx.HasValue)
            {
                _settings.SpanKHz = hz / 1000;
                _settings.Save();
            }
            if (_sdrMode) _view.SetSpanPreset(hz, ReferenceHeight);
        };
        _numHold.ValueChanged += (_, _) =>
        {
            _store.HoldSec = (double)_numHold.Value;
            _settings.TextHoldSec = (double)_numHold.Value;
            _settings.Save();
        };
        _chkCalls.CheckedChanged += (_, _) =>
        {
            _settings.ShowCallList = _chkCalls.Checked;
            _settings.Save();
            UpdateCallForm();
        };
        _chkScope.CheckedChanged += (_, _) =>
        {
            _settings.ShowBandScope = _chkScope.Checked;
            _settings.Save();
            UpdateScopeVisible();
        };
        _scope.FrequencyClicked += hz =>
        {
            // A click in the scope centers the waterfall on that frequency and tunes to it, the
            // same way a waterfall click does.
            _view.CenterOn(hz);
            ClickTune(hz, "Band Scope", null);
        };
        // The wheel over the scope and over the frequency scale both tune through WheelTune.
        _scope.WheelTune += (int notches, bool ctrl, bool shift) => WheelTune(notches, ctrl, shift);
        _view.ScaleWheelTune += (int notches, bool ctrl, bool shift) => WheelTune(notches, ctrl, shift);
        _view.WaterfallWidthChanged += w =>
        {
            _settings.WaterfallWidthPx = w; _settings.Save();
        };
        _view.ScaleWidthChanged += w => { _settings.ScaleWidthPx = w; _settings.Save(); };
        _view.LayoutWidthChanged += UpdateMinWidth;
        _view.CallColumnWidthChanged += w => { _settings.CallColumnWidthPx = w; _settings.Save(); };
        // Spectra are pumped on each frame tick of the view's render loop.
        _view.FrameTick += PumpSpectra;

        // The view pulls the waterfall through this delegate, so it always gets the current _wf.
        _view.WaterfallSource = () => _wf;
        _cbSource.SelectedIndexChanged += (_, _) =>
        {
            // A running worker is stopped before the source name changes.
            if (_worker != null) StopAll();
            RememberSourceBand(_settings.Source); // the band that was live in the old source
            // This must mirror the index mapping used when the combo was filled at start-up.
            _settings.Source = _cbSource.SelectedIndex switch
            {
                1 => "SDR-IQ",
                2 => "RTL-SDR",
                3 => "RSP1",
                4 => "Softrock",
                _ => "Sound card",
            };
            _settings.Save();
            UpdateSourcePanels();
            SourceBandSwitch(); // go to the last-heard band of the new source (center restored)
            ApplyMonitorSettings();
            // Device dialogs are queued with BeginInvoke, so they open after the selection change
            // has finished, and they are skipped during a programmatic source switch. The RSP1
            // dialog opens only if the SdrPlay check passes.
            if (_cbSource.SelectedIndex == 2 && !_srcSwitch)
                BeginInvoke(new Action(() => ShowRtlDialog()));
            if (_cbSource.SelectedIndex == 3 && !_srcSwitch)
                BeginInvoke(new Action(() => { if (CheckSdrPlay(false, null, false)) ShowRsp1Dialog(); }));
            if (SoftrockSelected && !_srcSwitch)
            {
                // The Softrock center is set to its LO frequency (SoftrockLoKHz).
                SetCenterKHz(SoftrockLoKHz);
                if (string.IsNullOrEmpty(_settings.SoftrockDevice))
                    BeginInvoke(new Action(() => ShowSoftrockDialog())); // ask for the device right away
            }
        };
        _numCenter.ValueChanged += async (_, _) =>
        {
            // Every change is stored. Only a change not made by code and not made during a source
            // switch is remembered as the band's manual center.
            _settings.SdrCenterKHz = (double)_numCenter.Value;
            if (!_centerProgrammatic && !_srcSwitch) RememberManualCenter((double)_numCenter.Value);
            _settings.Save();
            RememberSourceBand(null); // manual tuning stays with the source
            // Nothing is retuned while the source is stopping, or when the host's source is not
            // one of the three tunable SDR types; in those cases the value is only saved.
            if (_sourceStopping || _host.Source is not (SdrIqSource or RtlSdrSource or Rsp1Source)) return;
            // The limit is compared in Hz: 30,000 kHz gives 30,000,000 Hz and passes, while
            // 144,000 kHz gives 144,000,000 Hz and only shows the status text. The refused value
            // has already been stored in the settings above.
            if (_host.Source is SdrIqSource && _settings.SdrCenterKHz * 1000 > 33_333_333)
            {
                SetStatus("SDR-IQ: only up to 30 MHz (HF). For 2 m choose source RTL-SDR.", 15);
                return;
            }
            // Remember the old view so markers and calls can move along with the new center.
            double oldBase = _view.BaseHz, oldRel = _view.Window.CenterHz;
            var oldBand = BandPlan.ForFrequency(oldBase);
            // The retune runs in the background so the UI thread stays free.
            double requested = _settings.SdrCenterKHz * 1000;
            // Each edit takes a new generation. Example: two edits in quick succession take
            // generations 5 and 6, and task 6 waits for task 5. If the counter is already 6 when
            // task 5 runs, task 5 skips its Retune, and its continuation returns after the await,
            // so only generation 6 retunes and updates the view.
            long generation = ++_sourceGeneration; // a later retune supersedes this one
            // The retune waits for a still running start or stop of the source.
            var previous = _sourceTask;
            var retune = Task.Run(async () =>
            {
                // An exception from the earlier start, stop or retune is only logged, so it cannot
                // block this retune.
                try { await previous.ConfigureAwait(false); }
                catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("MainForm.Catch1", ex); }
                // The counter is read with Interlocked.Read, because this code runs on a pool
                // thread while the UI thread increments it.
                if (generation == Interlocked.Read(ref _sourceGeneration)) _host.Retune(requested);
            });
            // Becomes the new end of the chain, so the next retune and the close path wait for
            // this one.
            _sourceTask = retune;
            try
            {
                await retune;
                // After the await, the form may be disposed or a newer retune may own the view.
                // Either case stops here without touching the UI.
                if (generation != _sourceGeneration || IsDisposed) return;
            }
            catch (Exception ex)
            {
                // A failure stops the source and is reported only by the newest generation.
                if (generation != _sourceGeneration || IsDisposed) return;
                StopAll();
                SetStatus("Tuning failed: " + ex.Message, 30);
                return;
            }
            if (_host.Source == null)
            {
                StopAll();
                SetStatus("The source could not be started.", 30);
                return;
            }
            // Only one path may finish a pending start.
            if (_sourceStarting) { _sourceStarting = false; AfterStart(); }
            // Moves markers and calls from the old base and window center to the center the host
            // actually reports.
            RetuneView(oldBase, oldRel, oldBand, _host.CenterHz);
        };
        _cbRate.SelectedIndexChanged += (_, _) =>
        {
            _safeRate = null; // a choice of the user counts as trusting the device again
            _settings.SdrSampleRate = ((RateItem)_cbRate.SelectedItem!).Rate;
            _settings.Save();
            // In automatic mode a new rate also moves the center, because the automatic center
            // depends on the device rate.
            if (_miBandAuto.Checked) SetCenterKHz(AutoCenterKHz());
            RestartIfSdr();
        };
        _cbRf.SelectedIndexChanged += (_, _) =>
        {
            _settings.SdrRfGainDb = SdrIqProtocol.RfGains[_cbRf.SelectedIndex];
            _settings.Save();
            RestartIfSdr();
        };
        _cbIf.SelectedIndexChanged += (_, _) =>
        {
            _settings.SdrIfGainDb = SdrIqProtocol.IfGains[_cbIf.SelectedIndex];
            _settings.Save();
            RestartIfSdr();
        };
        _miSwap.CheckedChanged += (_, _) =>
        {
            _settings.SdrSwapIq = _miSwap.Checked;
            _settings.Save();
            RestartIfSdr();
        };
        // Each slider step is passed to the monitor and the host and saved at once.
        _tbGain.ValueChanged += (_, _) =>
        {
            _monitor.GainChanged();
            UpdateGainLabel();
            _host.SetGain(_tbGain.Value);
            _settings.InputGainDb = _tbGain.Value;
            _settings.Save();
        };
        _cbSens.SelectedIndexChanged += (_, _) =>
        {
            _host.SetSensitivity(CurrentSensitivity);
            _settings.Sensitivity = CurrentSensitivity.ToString();
            _settings.Save();
        };
        _chkBlanker.CheckedChanged += (_, _) =>
        {
            _host.SetBlanker(_chkBlanker.Checked);
            _settings.ImpulseBlanker = _chkBlanker.Checked;
            _settings.Save();
        };
        _chkTx.CheckedChanged += (_, _) =>
        {
            _host.SetTxDetection(_chkTx.Checked);
            _monitor.TxGuard = _chkTx.Checked;
            _settings.TxDetection = _chkTx.Checked;
            _settings.Save();
        };
        _cbRegion.SelectedIndexChanged += (_, _) =>
        {
            // _regionSync suppresses saving while code selects the region. The stored value is the
            // visible region name.
            if (!_regionSync && _cbRegion.SelectedItem is string reg)
            {
                _settings.CwRegion = reg;
                _settings.Save();
                ApplyCwRegion();
            }
        };
        _cbDecoder.SelectedIndexChanged += (_, _) =>
        {
            string wanted = _cbDecoder.SelectedIndex == 1 ? "Classic" : "Viterbi";
            // Returns when the choice equals the stored decoder, so re-selecting the same entry
            // does not re-apply it on the host.
            if (wanted == _settings.CwDecoder) return;
            _settings.CwDecoder = wanted;
            _settings.Save();
            _host.ApplyDecoderSetting();
            SetStatus(DecoderStatusText(wanted), 6);
            ShowDecoderButton();
        };
        // Each block the host hands out goes first to the tone monitor and then to the I/Q output,
        // within the same call.
        _host.BlockTap = (data, n) => { _monitor.Tap(data, n); _iqOut.Tap(data, n); };
        // Snap is applied once, and the snapped value is written to both the monitor and the
        // settings.
        _monitor.BandwidthHz = _settings.MonitorBwHz = CwToneDsp.Snap(_settings.MonitorBwHz);
        _monitor.TxGuard = _settings.TxDetection;
        ApplyMonitorSettings();
        // Wheel on the yellow semi-transparent filter band of the scale: CW bandwidth,
        // in the SSB modes the high-cut frequency.
        _view.MonitorBwWheel += n =>
        {
            // In USB or LSB a wheel notch moves the high cut by 100 Hz, clamped between low + 1000
            // Hz and 3500 Hz, and the result then passes through SsbRange. Example: low 300, high
            // 2700 and two notches up give 2900 before SsbRange. At the 3500 limit a further notch
            // gives the stored value again and returns without saving.
            if (EffToneMode() is ToneMode.USB or ToneMode.LSB) // SSB: adjust the *high-cut* frequency
            {
                int lo = _settings.SsbLowHz;
                int hi = Math.Clamp(_settings.SsbHighHz + 100 * n, lo + 1000, 3500);
                var (slo, shi) = CwToneDsp.SsbRange(lo, hi);
                if (shi == _settings.SsbHighHz) return;
                _settings.SsbHighHz = shi;
                _settings.Save();
                MonitorFrequency();
                return;
            }
            // In the CW modes Step moves the bandwidth by n steps. An unchanged result, e.g. at an
            // end of the range, saves nothing.
            int bw = CwToneDsp.Step(_monitor.BandwidthHz, n);
            if (bw == _monitor.BandwidthHz) return;
            _monitor.BandwidthHz = bw;
            RememberMonitorBw(bw);
            MonitorFrequency();
        };
        _tip.SetToolTip(_chkMonitor,
            "Monitor: selected signal (TRX channel or selection) as a CW tone (pitch 300…1000 Hz, default 600 Hz) through the Windows default playback device.\n" +
            "Filter: yellow semi-transparent area on the scale – the mouse wheel in it sets the bandwidth (CW 50 … 3000 Hz, SSB upper edge in 100 Hz steps).\n" +
            "Volume: vertical slider on the right or mouse wheel over this button (−40 … +6 dB, all the way down is mute).\n" +
            "Tone mode: right-click or Settings → Tone – Automatic (CAT), CW, CW-R, USB, LSB.");
        // The tone mode lives in the context menu of the tone button – right-click. The menu is
        // built freshly on every opening so the radio selection is always up to date; the first
        // item is only a placeholder that has to be present for `Opening` to fire at all.
        var toneMenu = new ContextMenuStrip();
        toneMenu.Items.Add(new ToolStripMenuItem("…"));
        toneMenu.Opening += (_, _) => FillToneModeItems(toneMenu.Items);
        _chkMonitor.ContextMenuStrip = toneMenu;
        _chkMonitor.CheckedChanged += (_, _) =>
        {
            UpdateSpeakerIcon();
            _tbVol.Enabled = _chkMonitor.Checked;
            UpdateVolCaption();
            UpdateMonitor();
        };
        // The stored volume is turned into a slider position and back, so the monitor gets exactly
        // the value the slider can show.
        _tbVol.Value = VolumeToSlider(_settings.MonitorVolumeDb);
        _monitor.VolumeDb = SliderToVolume(_tbVol.Value);
        _tbVol.ValueChanged += (_, _) =>
        {
            _monitor.VolumeDb = _settings.MonitorVolumeDb = SliderToVolume(_tbVol.Value);
            _settings.Save();
            UpdateVolCaption();
        };
        _chkMonitor.MouseWheel += (_, e) =>
        {
            if (e is HandledMouseEventArgs h) h.Handled = true; // otherwise the form handles the wheel as well
            if (!_chkMonitor.Checked) return;
            // One notch is 120 units of Delta, and smaller deltas count as one notch in their
            // direction. Each notch moves the slider two steps within its Minimum and Maximum,
            // e.g. Delta 240 gives +4 and Delta 60 gives +2. Setting Value raises the slider's
            // ValueChanged, which sets and saves the volume.
            int notches = e.Delta / 120;
            if (notches == 0) notches = Math.Sign(e.Delta);
            _tbVol.Value = Math.Clamp(_tbVol.Value + 2 * notches, _tbVol.Minimum, _tbVol.Maximum);
            UpdateVolCaption();
        };
        _tip.SetToolTip(_tbVol, "Tone volume (−40 … +6 dB, all the way down is mute); only with the tone on");
        _chkSplit.CheckedChanged += (_, _) =>
        {
            // With a callsign chosen for the up/split mode, checking starts a DX split, and
            // unchecking ends an active DX split. Otherwise the TRX split is switched directly,
            // and a failed switch-on is undone in the box.
            if (_splitSync) return;
            if (_chkSplit.Checked && _upSel != null) StartDxSplit();
            else if (!_chkSplit.Checked && _dxSplit != null) EndDxSplit("manual", true);
            else if (_chkSplit.Checked)
            {
                if (!ManualSplitOn()) SetSplitBox(false); // on failure: uncheck again
            }
            else
            {
                if (!_host.SetSplit(false)) SetStatus("Split: no TRX control selected (Setup → Transceiver …)", 8, true);
                else SetStatus("Split off", 5, true);
                _view.TxLineHz = double.NaN;
            }
        };
        // These setup calls run after the core handlers above exist, so they can build on them.
        SetupSplit();
        SetupAbToggle();
        SetupMeter();
        SetupScreenFit();
        SetupBoundsMemory();
        SetupDock();
        SetupOnlyCalls();
        SetupQso();
        TipGuard.Attach(_tip, this);
        SetupTipGuard();
        _tip.SetToolTip(_chkDx,
            "DXpedition: callsign and frequency of the DXpedition (from the clicked station or by hand),\n" +
            "span 10 kHz (up to 30 kHz), split: RX on the DX frequency, TX + offset (Setup, default 2 kHz UP).\n" +
            "Heard 599/5NN of the DXpedition in magenta next to the callsign.");
        _chkDx.CheckedChanged += (_, _) =>
        {
            // _dxSync lets code set the box without starting or ending a DX session.
            if (_dxSync) return;
            if (_chkDx.Checked) StartDx(); else EndDx("manual");
        };
        // WordAppended is a single delegate and is assigned here. RowRemoved gets a second handler
        // next to the call-list handler added earlier, and both run on each removal.
        _store.WordAppended = (r, w, t) => { OnDxWord(r, w, t); _given.OnWord(r.Key, w, t); };
        _store.RowRemoved += r => { _rst.Forget(r.Key); _given.Forget(r.Key); };
        // Given reports are looked up on the same store clock the texts age on.
        _view.GivenReportFor = k => _given.For(k, _storeClock.Elapsed.TotalSeconds);
        _cbRange.SelectedIndexChanged += (_, _) =>
        {
            // Maps the selection back to dB through the same array that filled the combo.
            _settings.RangeDb = ranges[_cbRange.SelectedIndex];
            _settings.Save();
            ApplyViewSettings();
        };
        _chkTable.CheckedChanged += (_, _) =>
        {
            _split.Panel2Collapsed = !_chkTable.Checked;
            _settings.ShowTable = _chkTable.Checked;
            _settings.Save();
        };
        _cbChannel.SelectedIndexChanged += (_, _) =>
        {
            _settings.ChannelSelect = _cbChannel.SelectedIndex;
            _settings.Save();
        };
        _cbDevice.SelectedIndexChanged += (_, _) =>
        {
            if (_cbDevice.SelectedItem is DeviceItem item)
            {
                _settings.DeviceName = item.Name;
                _settings.Save();
            }
        };
        _view.CallClicked += (_, c) =>
        {
            // A click on a callsign in the waterfall marks that call in the call form, if one is
            // open, and tunes exactly as a click in the list does.
            var cf = _callForm; if (cf is { IsDisposed: false }) cf.SelectCall(c); // mark the call matching the clicked waterfall callsign
            ListCallClicked(c); // single click on the callsign = the same tuning as a click in the list
        };
        _view.RowClicked += r =>
        {
            SelectSignal(r, r.FrequencyHz);
            // The callsign is resolved from the manual call first, then from the call list entry,
            // then from the decoded call. A blocked call is dropped, but the tuning still happens.
            string? call = r.ManualCall ?? _callList.EntryFor(r)?.Call ?? r.Call;
            if (CallFilter.IsBlocked(call))
                call = null;   // callsign blocked: no Monitor/QSO filling – the tuning stays
            StationClicked(r, call, null);
            // In DX split the click only centers the waterfall.
            if (_dxSplit != null)
            {
                _view.CenterOn(r.FrequencyHz);
                return;
            }
            // Without a callsign the label is the speed, e.g. "25 WPM", when UpMarker.ShowWpm
            // allows it, otherwise the word Signal.
            ClickTune(r.FrequencyHz, call ?? (UpMarker.ShowWpm(r.Wpm, r.SnrDb, false) ? $"{r.Wpm:F0} WPM" : "Signal"), call);
            AnnounceClick(r);
        };
        _view.FrequencyClicked += hz => { SelectSignal(null, hz); ClickTune(hz, "Waterfall", null); };
        _view.WordRightClicked += OnWordRightClick;
        _view.CallRightClicked += (r, call, pt) => { MarkOnMap(call); ShowCallMenu(r, call, pt); };
        _view.CallColumnRightClicked += pt => ShowMenu(pt, [ListClearItem()]);
        _view.TextRightClicked += ShowTextMenu;
        _uiTimer.Tick += (_, _) =>
        {
            UpdateUi();
        };
        // Second Load handler. Event handlers run in the order they were added, so this runs after
        // the speaker icon, tooltips and bar layout are set up.
        Load += (_, _) =>
        {
            // Report problems found while loading the settings file.
            ShowSettingsProblems();
            // A run that does not save settings never asks for station data.
            if (!_settings.NoSave && _settings.NeedsStationSetup) AskStation();
            LoadDevices();
            UpdateSourcePanels();
            // Once the split container is taller than DockedCallListWidth, the lower pane gets 200
            // px.
            if (_split.Height > DockedCallListWidth)
                _split.SplitterDistance = _split.Height - 200;
            // The rig, the telnet link and the N1MM check start only at Load, after devices and
            // source panels are in place.
            StartRig();
            StartTelnet();
            N1mmCheckNow();
            ApplyViewMapping();
            _view.Focus();
            _view.StartRenderLoop();
            UpdateScopeVisible();
            UpdateCallForm();
            LoadScp(_settings.ScpFile);
            // Prepare the P3CH file in the background without blocking the UI load;
            // skipped in an isolated run, which writes no state.
            if (!UserDataPath.IsIsolated)
                _ = Task.Run(async () =>
                {
                    await Patt3ChFile.StartAsync();
                    try
                    {
                        // The list refresh is posted to the UI thread only while the form is alive
                        // and has a handle. If the handle goes away in between, BeginInvoke throws
                        // and the error is only logged.
                        if (!IsDisposed && IsHandleCreated)
                            BeginInvoke(new Action(() => { var cf = _callForm; if (cf is { IsDisposed: false }) cf.RefreshList(true); }));
                    }
                    catch (InvalidOperationException ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("Patt3Ch.Refresh", ex); } // Handle disappeared in the meantime
                });
            // After a crash, show the notice.
            if (SessionGuard.PreviousSessionUnclean)
                BeginInvoke(new Action(ShowUncleanNotice));
        };
        // Bounds are saved at the end of a move or resize only in the normal window state.
        ResizeEnd += (_, _) => { if (WindowState == FormWindowState.Normal) SaveWindowBounds(); };
        // Also save when the window is maximized or restored.
        SizeChanged += (_, _) =>
        {
            // Saves only when the maximized state differs from the stored one, i.e. once per
            // maximize or restore.
            bool max = WindowState == FormWindowState.Maximized;
            if (IsHandleCreated && Visible && max != _settings.Maximized) SaveWindowBounds();
        };
        // Also save size changes in normal state, but not while closing or in Calls-only mode.
        SizeChanged += (_, _) =>
        {
            if (IsHandleCreated && Visible && !_closingMain && !_onlyCalls
                && WindowState == FormWindowState.Normal) SaveWindowBounds();
        };
        // An async handler hands control back to WinForms at its first await, so Cancel has to be
        // set before any await. The real close comes later through BeginInvoke(Close), which
        // arrives here with _closeApproved set and returns without cancelling.
        FormClosing += async (_, ev) =>
        {
            if (_closeApproved) return;
            // An unsaved QSO form may block the close.
            if (!_closingMain && ev.CloseReason == CloseReason.UserClosing && QsoBlocksClose())
            {
                ev.Cancel = true;
                return; // the user checks the QSO form; the close can be retried
            }
            // The close is postponed until the source has been stopped in the background.
            ev.Cancel = true;
            if (_closingMain) return;              // FormClosing can arrive twice
            _closingMain = true;
            // The call form, the window and the settings are saved before the source stops. A
            // failure here is logged, and the shutdown continues.
            try
            {
                EndExpandForClose();
                SaveCallForm();
                SaveWindow();
                LogWindows("Exit");
                _settings.Flush();
            }
            catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("MainForm.FormClosing.Fenster", ex); }

            // Stop the source and dispose the host in the background, then close for real.
            // The settings are flushed even if stopping throws.
            try
            {
                StopAll();
                // Waits for any pending start, stop or retune before the host is disposed.
                // Disposal runs on a pool thread, so the UI thread keeps processing messages.
                await _sourceTask;
                await Task.Run(_host.Dispose);
                _closeApproved = true;
                // Queued rather than called directly, so Close runs after this handler has
                // finished.
                BeginInvoke(Close);
            }
            finally
            {
                _settings.Flush();
            }
        };
        // Also flush the settings on a process end without a regular close.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _settings.Flush(); } catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("MainForm.ProcessExit", ex); } };
        FormClosed += (_, _) => SessionGuard.EndClean();   // regular end → no crash case for the next start
        InitSpeech();
        StartThrottleDiag();
        // Started last, so the first UpdateUi tick finds every control and handler already wired.
        _uiTimer.Start();
    }
}
