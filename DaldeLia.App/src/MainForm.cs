/*
 * Declares the main window's state: many fields, layout constants, tooltip texts and internal test
 * hooks. The executable members are small: a start-button styler, two factories for toolbar
 * controls, and three render routines that fill the view, display store and call list with fixed
 * sample signals to produce a repeatable picture. The render routines follow the same order: set
 * the view's base frequency and limits, apply the mapping, push snapshots into the store, copy the
 * store rows into the call list, and finally set markers and call RowsChanged so the view redraws
 * with the final state.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Rtty;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Standard toolbar row height in pixels; Toggle derives its fixed button height from it (25 −
    /// 2 = 23 px).
    /// </summary>
    public const int RowH = 25;

    internal int MenuHeight => _menu.Height;
    // Hoehe des Steuerblocks; 0 bei ausgeschaltetem Steuerblock.
    internal int ControlBlockHeight => _miBar.Checked
        ? _panel.Height
        : 0;

    /// <summary>
    /// Fenstertitel aus der maschinenlesbaren <see cref="Version"/>.
    /// </summary>
    private static string AppTitle => $"RENRERA-Skimmer {Version} – N0CALL";

    /// <summary>
    /// Always returns the fixed string "1.0".
    /// </summary>
    private static string AppVersion() => "1.0";

    private CallListForm? _callForm;
    private int _frameNo;
    private double _clipShown;
    private bool _srcStatusTrx;
    private bool? _lastRigConnected;
    private long? _tuneTarget;
    private int _tick;

    // Statusleiste des Hauptfensters:

    private ToolStripMenuItem? _miToneMode;
    private ToolStripMenuItem? _miSpkrSettings;

    /// <summary>Mindestbreite des Fensters mit dem aktuellen Menü (erst im Formular messbar).</summary>
    private int _menuMinW;

    private Control? _khzPair;

    private bool _regionSync;
    private bool _bandFromTrx;                 // Band folgt dem TRX → kein SetBand-Rückruf

    private BandSync? _bandSync;

    private bool _trxOutside;


    /// <summary>
    /// Four frequency values plus the time in _guardLogAt, kept together so a later comparison can
    /// tell whether the same combination was already recorded.
    /// </summary>
    private (long target, long center, long current, long span) _guardLogged;
    private DateTime _guardLogAt;

    private DaldeLia.Core.Display.DisplayRow? _selRow;   // Decoder-Signal, auf das getunt wurde
    private DaldeLia.Core.Display.DisplayRow? _trxRow;   // Signal, dem der TRX folgt
    internal const double TrxHysteresisHz = 25.0;
    private bool _centerProgrammatic;
    private bool _syncingAuto;

    private readonly AppSettings _settings;
    private readonly SkimmerHost _host;
    private int? _safeRate;
    /// <summary>Diagnosefenster (Menü) – null, solange es geschlossen ist.</summary>
    private DiagnosticsForm? _diagForm;

    // ------------------------------------------------------------------
    // Quelle
    // ------------------------------------------------------------------
    private long _sourceGeneration;
    private bool _sourceStopping;
    private bool _sourceStarting;
    private bool _sdrMode;
    private bool _closeApproved;
    private bool _recShown;
    private bool _waitFirstFrame;
    private bool _gotFrame;
    private Stopwatch? _waitStart;

    private (long hz, DateTime since)? _pendingTune;
    private ContextMenuStrip? _ctx;                          // Rechtsklickmenü der Spotliste
    private ICallLookup? _lookup;
    private bool _kHooked;

    internal const string ToneMutedText = "Tone muted: TX detected";
    private bool _spanSync;
    private bool _closingMain;
    private const int DockedCallListWidth = 300;
    private bool _placingCallForm;

    private (double FreqHz, string Call, int OffHz)? _upSel;
    private (long, string Call, DateTime, bool)? _dxSplit;
    private bool _splitSync;
    /// <summary>
    /// Marked volatile so reads see writes made from any thread without taking a lock.
    /// </summary>
    private volatile bool _txHoldNow;
    private int _lastSplitSeq;
    private bool _dxSync;
    private (double, string)? _lastStation;
    private (string, long)? _dx;
    private double _dxSpanBefore;
    private const double DxChannelHz = 250.0;
    private string? _shownSaveProblem;

    // ------------------------------------------------------------------
    // Bedienelemente
    // ------------------------------------------------------------------
    private ToolStripMenuItem? _miRtl;
    private ToolStripMenuItem? _miRsp;
    private ToolStripMenuItem? _miSdrCal;




    /// <summary>
    /// Tooltip text joined with \n line breaks; the ranges and steps it states are only text and
    /// are not enforced by this constant.
    /// </summary>
    private const string SnrTip =
        "SNR: minimum SNR for new decoder channels (−10 … +15 dB, 1 dB steps, takes effect immediately).\n" +
        "Lower = more weak signals, more load. Higher = less load, weak signals drop out.\n" +
        "−10 dB = no threshold (as until v0.7.3.13). Existing channels remain.\n" +
        "The callsign list is not filtered by this.";

    /// <summary>
    /// Tooltip text for the decoder-count control; like SnrTip it only describes the behaviour and
    /// enforces nothing.
    /// </summary>
    private const string DecTip =
        "Dec.: maximum simultaneous decoder channels (10 … 400, logarithmic, MAX above; applies at once).\n" +
        "MAX (top) = the throttle controls the load automatically (as before, at most 400). Default 100.\n" +
        "Below MAX the throttle is off: hard upper limit, the operator is responsible for the load.\n" +
        "Dragging down closes surplus channels immediately (weakest first).";
    private Control? _recAgcPair;
    private bool _layingTop;
    private bool _rxSync;
    private const int SliderColumns = 4;

    private bool _dockMoving;                // eigenes Bewegen der Fenster (keine Endlosschleife)
    private bool _dockReady;
    private bool _mainMoveLoop;

    private QsoForm? _qsoForm;
    private LookupChain? _qsoChain;
    private string? _qsoOff;
    private bool _placingQso;
    private bool _qsoClosingByCode;
    private System.Windows.Forms.Timer? _qsoPendTimer;
    private ParagonTagRequest? _tagHooked;
    private PropForm? _propForm;
    private QrzLookup? _mapQrz;
    private PropQrzLocator? _propQrz;
    internal const int RttySdrIqRate = 196078;
    internal Action<string>? PropLookupOverride;
    private string? _mapMarkCall;
    private LookupResultForm? _lookupForm;
    private ToolStripControlHost? _hostTxt;
    private ToolStripControlHost? _hostF10;
    private ToolStripMenuItem? _miF10Ref;
    private bool _toggleSync;

    private LotwService? _lotw;                                  // QSL / LoTW (null = aus)
    private QrzConfirmService? _qrzGreen;
    private int _qrzGreenKey = -1;
    private bool _lotwRefreshQueued, _qrzRefreshQueued;
    private QrzConfirmService.Mode _qrzGreenShown = QrzConfirmService.Mode.Off;
    /// <summary>
    /// Static, so a value set here is shared by every MainForm instance.
    /// </summary>
    internal static LotwService? LotwOverride;
    internal Action<string>? OpenUrlOverride;
    internal IMapStation? TestMapStation;
    internal Action<string>? TestTuneLog;

    internal const int SoftrockIndex = 4;
    /// <summary>
    /// Declared non-nullable but initialised with null!, so it must be assigned before first use or
    /// any access throws a NullReferenceException.
    /// </summary>
    private ToolStripMenuItem _miSoftrock = null!;
    internal Action<string>? SoftrockMessageOverride;   // null = MessageBox.Show

    private int _softrockBad;
    private bool _softrockWarned;

    private UpCallResolver? _upFix;
    private LogDb? _logDb;
    private string? _logDbProblem;
    private QslUpload? _qsl;
    private LotwDownload? _lotwDl;
    private System.Net.Http.HttpClient? _qslHttp;
    private LogbookForm? _logForm;
    private System.Windows.Forms.Timer? _trxFollow;
    private PropController? _propBg;

    internal bool TestAbForce;
    private SpeechOutput? _speech;
    private string? _speechCall;
    private bool _speechErrorShown;
    /// <summary>
    /// F10 is handled by Windows as a system key, so its release arrives as WM_SYSKEYUP rather than
    /// WM_KEYUP; these two constants allow that message and key to be recognised.
    /// </summary>
    private const int WM_SYSKEYUP = 0x0105;
    private const int VK_F10 = 0x79;
    private const string N1mmTip =
        "N1MM+: N1MM+ mode on/off (lights up green = on).\n" +
        "On: UDP to N1MM+ and Telnet spot server on, TRX control disconnected (rigctld stopped, COM port free for N1MM+).\n" +
        "Off: UDP/Telnet as before, transceiver reconnected. Kept after a restart.\n" +
        "From v0.9.8.9: On → “Calls only” (only the call list; return to the main window: uncheck “Calls only” there). Off → as before.\n" +
        "From v0.9.9.0: On starts N1MM+ if it is not running (Setup → 4a2). Gray = settings do not match N1MM+ (click explains).";
    private bool _n1mmRestoring;
    private N1mmSpectrumSender? _n1mmSpec;
    private WaterfallProcessor? _n1mmSpecWf;
    private bool _n1mmClickBusy;
    private N1mmWatch? _n1mmWatch;
    internal const string N1mmCategory = "4a2 N1MM+ mode (N1MM+ button)";
    internal const string N1mmCategoryShown = "N1MM+ mode";
    private N1mmRestoreSteps? _n1mmSteps;
    private Process? _n1mmProc;
    /// <summary>
    /// Volatile for the same reason as _txHoldNow: a flag written on one thread and polled on
    /// another needs no lock.
    /// </summary>
    private volatile bool _n1mmProcExited;
    internal const string DecoderTip =
        "Decoder: shows the active decoder – click switches between Viterbi (default) and Classic.\n" +
        "Takes effect immediately, including for running signals (the word in progress is finished, the text remains).\n" +
        "Same setting as menu Settings → Decoder.\n" +
        "Orange “Classic”: automatic fallback on overload (Viterbi selected) – back to Viterbi as soon as the load drops.";

    // ------------------------------------------------------------------
    // Bedienfeld
    // ------------------------------------------------------------------
    private ControlPanel.Geometry _geo;
    private Font? _capFont;
    private Font? _subFont;
    private Font? _sliderHeadFont;
    private Font? _sliderValFont;
    private Font? _capSubFont;
    /// <summary>
    /// Static, unlike the font fields around it, so its value is shared by all instances.
    /// </summary>
    private static string? _semi;
    private bool _panelBuilt;

    /// <summary>
    /// Running uses the fixed run colours. Idle switches back to the visual-style background and
    /// the system text colour, which also undoes a Gold background left by RenderWait.
    /// </summary>
    private void StartStyle(bool running)
    {
        if (running)
        {
            _btnStart.BackColor = StartRunBack;
            _btnStart.ForeColor = StartRunFore;
        }
        else
        {
            // Restoring the themed background is needed, because otherwise the run colour set
            // earlier would stay visible.
            _btnStart.UseVisualStyleBackColor = true;
            _btnStart.ForeColor = SystemColors.ControlText;
        }
    }

    /// <summary>Demo-Bild der Anzeige mit festen Beispielsignalen.</summary>
    internal void RenderDemo()
    {
        // Local factory in which only id, offset and text vary. The text length is taken from the
        // text itself, and every other argument is the same constant for each demo signal.
        ChannelSnapshot Sn(int id, double hz, string t) => new(
            id, hz, 22, 15, false, t, t.Length, 0.9, true, "", 0, "CW", "", 0, null, null, null, true);
        // View offsets are relative to BaseHz. The limits of ±27 kHz around 7.03 MHz cover
        // 7.003–7.057 MHz, and ApplyViewMapping has to run after the limits are set so the mapping
        // uses them.
        _sdrMode = true;
        _view.ShowKHz = true;
        _view.BaseHz = 7.03e6;
        _view.MinHz = -27_000;
        _view.MaxHz = 27_000;
        ApplyViewMapping();
        // One timestamp is shared by the store update and the call-list update so both see the
        // same moment.
        var now = _storeClock.Elapsed.TotalSeconds;
        var snaps = new[]
        {
            Sn(1, -6100, "CQ CQ DE DL1ABC DL1ABC K "),
            Sn(2, -4900, "TU 5NN 73 DE OK2XQ "),
            Sn(3, -3600, "G4ABC 599 BK TNX FER CALL "),
            Sn(4, -2200, "CQ TEST DE EA8ZQW EA8ZQW TEST "),
            Sn(5, -900, "R 5NN TU "),
            Sn(6, 1400, "CQ DE SP3QXT SP3QXT K "),
        };
        // The store must be updated first, because the call list is filled from _store.Rows, which
        // holds the new rows only after Update.
        _store.Update(snaps, now);
        _callList.Update(_store.Rows, DateTime.UtcNow, now);
        // If no row has Key 2, FirstOrDefault returns null and the manual call step is skipped.
        var showN = _store.Rows.FirstOrDefault(r => r.Key == 2);
        if (showN is not null)
        {
            DisplayTextStore.SetManualCall(showN, "OK2XQ");
            _callList.SetManual(showN, DateTime.UtcNow);
        }
        var dry = _store.Rows.FirstOrDefault(r => r.Key == 5);
        if (dry is not null)
        {
            DisplayTextStore.SetManualCall(dry, "K9QZV");
            // The row is marked as spotted and also given a manual call and a SPOTTED flash, so
            // the picture shows all three states on one signal.
            dry.ManualSpotted = true;
            _callList.SetManual(dry, DateTime.UtcNow);
            _view.Flash(dry.Key, "SPOTTED", 60000);
        }
        // −4900 Hz relative to 7,030,000 Hz is 7,025,100 Hz, which matches the label "7,025.10"
        // and places the line on row 2. The TX line at −3600 Hz sits on row 3.
        _view.TrxLineHz = -4900;
        _view.TrxLabel = "7,025.10";
        _view.TxLineHz = -3600;
        _view.CenterOn(-2500);
        // Called last so the view redraws once with all markers and flashes in place.
        _view.RowsChanged();
    }

    /// <summary>Demo-Bild mit RTTY-Zeile und zwei CW-Signalen.</summary>
    internal void RenderRttyTextDemo()
    {
        ChannelSnapshot Sn(int id, double hz, string t) => new(
            id, hz, 22, 15, false, t, t.Length, 0.9, true, "", 0, "CW", "", 0, null, null, null, true);
        // Base 14.080 MHz with ±40 kHz limits. The span preset then narrows the visible window to
        // 15,000 Hz.
        _sdrMode = true;
        _view.ShowKHz = true;
        _view.BaseHz = 14.080e6;
        _view.MinHz = -40_000;
        _view.MaxHz = 40_000;
        ApplyViewMapping();
        _view.SetSpanPreset(15_000, ReferenceHeight);
        // Changes the settings object itself, because ApplyTextView reads the text view from
        // _settings rather than taking a parameter.
        _settings.TextView = "Textspalte";
        ApplyTextView();
        _settings.RttyEnabled = true;
        _view.RttyEnabled = true;
        var now = _storeClock.Elapsed.TotalSeconds;
        var snaps = new[]
        {
            Sn(1, -1800, "CQ CQ DE DL1ABC DL1ABC K "),
            Sn(2, -600, "TU 5NN 73 DE OK2XQ "),
        };
        _store.Update(snaps, now);
        _callList.Update(_store.Rows, DateTime.UtcNow, now);
        // The call-list entry sits at 1600 Hz. The RTTY channel snapshot is placed at 1490 + 25 =
        // 1515 Hz.
        _callList.UpdateRtty("OM7QX", 1600, 21, true, true, "CQ", DateTime.UtcNow);
        _view.SetRttyChannels(new[]
        {
            new RttyChannelSnapshot(11, 1490 + 25, 21, "CQ CQ DE OM7QX OM7QX CQ", 0.92, false),
        });
        // 14,080,000 + 1600 Hz = 14,081,600 Hz, which matches the label "14,081.60".
        _view.TrxLineHz = 1600;
        _view.TrxLabel = "14,081.60";
        _view.CenterOn(0);
        _view.RowsChanged();
        UpdateTrxLine();
    }

    /// <summary>Testszenario in einem Schritt: Band, Startfrequenz (kHz), neue Mittenfrequenz in kHz,
    /// Zielposition relativ zur Mitte.</summary>
    internal void RenderScenario(string band, double startKHz, double newKHz, double relHz, double rateOverride = 0)
    {
        var bi = _cbBand.Items.IndexOf(band);
        // IndexOf returns −1 for an unknown band name, so the current selection stays unchanged.
        if (bi >= 0) _cbBand.SelectedIndex = bi;
        _sdrMode = true;
        // A positive override replaces EffectiveRate, and zero or a negative value falls back to
        // it.
        var rate = rateOverride > 0 ? rateOverride : EffectiveRate;
        _view.ShowKHz = true;
        _scope.ShowKHz = true;
        _view.BaseHz = startKHz * 1000;
        _scope.BaseHz = startKHz * 1000;
        // The limits are ±45 % of the rate, so for example a rate of 192,000 gives −86,400 …
        // +86,400 Hz for both view and scope.
        _view.MinHz = _scope.MinHz = -rate * 0.45;
        _view.MaxHz = _scope.MaxHz = rate * 0.45;
        UpdateScopeVisible();
        // SpanKHz is clamped to 3–15 kHz before conversion, so a setting of 20 gives 15,000 Hz and
        // 1 gives 3,000 Hz.
        _view.SetSpanPreset(Math.Clamp(_settings.SpanKHz, 3.0, 15.0) * 1000, ReferenceHeight);
        _view.CenterOn(relHz);
        // Base, window centre and band are captured before SetCenterKHz changes the base, because
        // RetuneView needs the state from before the change.
        var oldBase = _view.BaseHz;
        var oldCenter = _view.Window.CenterHz;
        var newBand = BandPlan.ForFrequency(oldBase);
        _srcSwitch = true;
        // try/finally resets _srcSwitch even if SetCenterKHz throws, so the flag can never stay
        // set.
        try { SetCenterKHz(newKHz); } finally { _srcSwitch = false; }
        RetuneView(oldBase, oldCenter, newBand, newKHz * 1000);
        _settings.TextView = "EineZeile";
        ApplyTextView();
        UpdateTrxLine();
        Console.WriteLine($"Band list: {string.Join(", ", _cbBand.Items.Cast<object>())} | Decoder: {string.Join("/", _cbDecoder.Items.Cast<object>())} visible={_cbDecoder.Visible}, tone visible={_chkMonitor.Visible}");
        // The printed span is base plus the window's bottom and top offsets, converted to kHz. For
        // example, base 7,030,000 Hz with bottom −7,500 Hz prints 7022.5.
        Console.WriteLine($"Source {_cbSource.SelectedItem}, band {_cbBand.SelectedItem}, center {_view.BaseHz / 1000:F1} kHz, span {(_view.BaseHz + _view.Window.BottomHz) / 1000:F1}–{(_view.BaseHz + _view.Window.TopHz) / 1000:F1} kHz, rate {rate:F0}");
    }

    /// <summary>Fenstermitte (relative Hz) – Prüfbild.</summary>
    internal double RenderCenterRelHz() => _view.Window.CenterHz;

    /// <summary>
    /// Shows the waiting state only. StartStyle(false) later restores the normal look.
    /// </summary>
    internal void RenderWait()
    {
        _btnStart.Text = "Wait";
        _btnStart.BackColor = Color.Gold;
    }

    /// <summary>Schalter mit einheitlicher Größe.</summary>
    private static CheckBox Toggle(string text, bool autoCheck = true) => new()
    {
        Text = text,
        Appearance = Appearance.Button,
        AutoSize = true,
        AutoCheck = autoCheck,
        MinimumSize = new Size(0, RowH - 2),
        MaximumSize = new Size(0, RowH - 2),
        Margin = new Padding(1, 1, 1, 0),
        TextAlign = ContentAlignment.MiddleCenter,
    };

    /// <summary>
    /// Horizontal strip that never wraps, with 3 px side padding and no margin, so neighbouring
    /// strips touch.
    /// </summary>
    private static FlowLayoutPanel BarSide() => new()
    {
        WrapContents = false,
        Padding = new Padding(3, 0, 3, 0),
        Margin = Padding.Empty,
    };

    /// <summary>
    /// Forwarding properties with no cached copy: each access reads the current object from _host.
    /// </summary>
    private RigManager _rig => _host.Rig;
    private DecoderWorker _worker => _host.Worker;

    private const int SafeRate = 55_556;

    private double _meterLastSec;
    private int _meterFrames;
    /// <summary>
    /// Internal accessor that lets tests reach the meter calibration button.
    /// </summary>
    internal LabelButton TestBtnMeterCal => _btnMeterCal;
    private SMeterCalForm? _calForm;
    private DaldeLia.Core.Display.SMeterAutoCal? _autoCal;
    private Color _autoCalInfoColor = SystemColors.ControlText;

    private Bitmap? _spkOn, _spkOff;
    private bool _onlyCalls;
    private bool _switchingOnlyCalls;
    private FormWindowState _stateBeforeOnly;
    private bool _row2Layout;

    private ThrottleDiagLogger? _throttleDiag;

    internal double TestPanelScale = 1.0;


    /// <summary>
    /// Internal test hooks. A null value means the hook is unset.
    /// </summary>
    internal string[]? TestOnKeys;
    internal bool? TestRecording;
    internal Action<Control, string>? TestForwardHook;
    internal long? TestRecTickMs;
    internal long? TestSplitTickMs;

    private ContextMenuStrip? _testMenu;
    private Font? _menuFont;
    private Font? _menuBaseFont;
    private ContextMenuStrip? _soundMenu;
    private ToolStripDropDown? _centerInput;
    private ContextMenuStrip? _centerMenu;
    internal TextBox? TestCenterBox;
    internal string? TestLastStatus;
    /// <summary>
    /// Pairs each form with a saved rectangle so the window bounds can be restored later.
    /// </summary>
    private List<(Form Form, Rectangle Bounds)>? _expandSnap;
    private bool _expandBusy;
    private MeterBlock? _block;
}
