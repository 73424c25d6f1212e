/*
 * A WinForms control draws the skimmer's waterfall pane, with a frequency scale column, a marker
 * column and overlays such as the TRX/RX/TX tags and the yellow monitor bar. Most public setters
 * compare against the stored value and then only raise dirty flags (_scaleDirty, _textDirty,
 * _forceFrame), so the work is left to a later paint. A few setters instead act at once through
 * Relayout, Remap or Invalidate. The scale width is either automatic or a user value, and it is
 * never allowed below what the widest scale number and TRX kHz label need. Static helpers map call
 * quality and shade to colours, and GDI, user32, DWM and winmm imports give direct access to
 * device contexts, DIB sections and timing.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DaldeLia.Core.Display;
using DaldeLia.Core.Rtty;
using DaldeLia.Core.Spots;
namespace DaldeLia.App;
/// <summary>The skimmer pane: the waterfall display with its frequency scale and markers.</summary>
public sealed partial class SkimmerView : Control
{
    /// <summary>
    /// 0 means automatic width; any other value is a user width already clamped to
    /// MinScaleWidth..MaxScaleWidth by ScaleWidthPx.
    /// </summary>
    private int _scaleW;
    private int _scaleWheelAcc;
    public const int MinScaleWidth = 70;
    public const int MaxScaleWidth = 220;
    private const int MinPane = 40;
    private const int MarkerCol = 16;
    private const int Gap = 18;
    /// <summary>
    /// The user width is clamped up to NeededScaleWidth, and the upper bound is lifted to that need
    /// when it exceeds 220. Example: with a need of 90, a user 70 becomes 90 and a user 200 stays
    /// 200; with a need of 240, a user 200 becomes 240.
    /// </summary>
    private int ScaleWidth => _scaleW > 0
        ? Math.Clamp(_scaleW, NeededScaleWidth, Math.Max(NeededScaleWidth, MaxScaleWidth))
        : NeededScaleWidth;

    /// <summary>Width the Hz scale column needs: room for the largest scale number and for
    /// the TRX tag's kHz number, memoised on their digit counts.</summary>
    private int NeededScaleWidth
    {
        get
        {
            // In kHz mode the widest number is the absolute kHz at the top of the range (base
            // 14,000,000 + max 3000 gives 14003). Otherwise it is the larger magnitude of the min
            // and max Hz.
            long top = _showKHz ? (long)Math.Round(Math.Abs(_baseHz + _maxHz) / 1000)
                : (long)Math.Round(Math.Max(Math.Abs(_minHz), Math.Abs(_maxHz)));
            // The TRX tag always shows kHz, whatever ShowKHz says, so its digit count is taken
            // from base plus max.
            long trx = (long)Math.Round(Math.Abs(_baseHz + _maxHz) / 1000);
            // Both digit counts are floored at 4, so small bands still reserve room for four
            // digits. Abs keeps a sign from adding a digit.
            int n = Math.Max(4, top.ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
            int t = Math.Max(4, trx.ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
            // Text is measured again only when a digit count changes; otherwise the cached
            // _neededW is returned as is.
            if (n != _neededDigits || t != _neededTrxDigits)
            {
                // A run of n '8' characters in the scale font stands in for the widest number,
                // plus the gap and 13 px of padding, with MinScaleWidth as the floor.
                _neededW = Math.Max(MinScaleWidth, Gap + TextRenderer.MeasureText(new string('8', n),
                    _scaleFont, System.Drawing.Size.Empty, TextFormatFlags.NoPadding).Width + 4 + 9);
                // Measures the kHz label for the largest value with t integer digits, (10^t −
                // 0.01) kHz passed in Hz. For t = 5 that is 99999.99 kHz, formatted by
                // FreqDisplay.KHz in the small scale font.
                var trxPx = TextRenderer.MeasureText(
                    DaldeLia.Core.Display.FreqDisplay.KHz((Math.Pow(10, t) - 0.01) * 1000, true),
                    _scaleSmallFont, System.Drawing.Size.Empty, TextFormatFlags.NoPadding).Width;
                // The column must also fit that tag plus 6 px and the marker column, whichever is
                // wider.
                _neededW = Math.Max(_neededW, trxPx + 6 + MarkerCol);
                _neededDigits = n; _neededTrxDigits = t;
            }
            return _neededW;
        }
    }
    /// <summary>0 = auto; otherwise the user's width in px. Setting it relayouts and fires
    /// LayoutWidthChanged.</summary>
    public int ScaleWidthPx
    {
        get => _scaleW;
        set
        {
            // Zero or negative input selects automatic width; anything else is clamped, so 300
            // becomes 220 and 50 becomes 70.
            int v = value <= 0 ? 0 : Math.Clamp(value, MinScaleWidth, MaxScaleWidth);
            // Returns early when the clamped value is unchanged, so repeated sets cause no
            // relayout and raise no event.
            if (v == _scaleW) return;
            _scaleW = v; _scaleDirty = true; Relayout(); LayoutWidthChanged?.Invoke();
        }
    }
    /// <summary>
    /// Raised by ScaleWidthPx after the relayout, once the new width is in effect.
    /// </summary>
    public event Action? LayoutWidthChanged;
    public event Action<int>? ScaleWidthChanged;
    /// <summary>The smallest content width that keeps the text surface usable.</summary>
    public int MinContentWidth => MinPane + ScaleWidth + MarkerCol + Gap + CallColWidth + (_showText ? MinPane : 0);

    /// <summary>Changes the caption/list font size.</summary>
    public void SetTextScale(float k)
    {
        // The scale is clamped to 0.5..2, and changes under 0.001 are ignored so that no fonts are
        // rebuilt.
        k = Math.Clamp(k, 0.5f, 2f);
        if (Math.Abs(k - _textScale) < 0.001f) return;
        _textScale = k;
        // The old fonts are captured first and disposed only after all four fields hold new fonts,
        // so no field ever points at a disposed font. At k = 1.5 the new size is 16.5 pt.
        var old = new[] { _textFont, _callFont, _callFontRegular, _textFontBold };
        float sz = 11f * k;
        _textFont = new Font("Consolas", sz);
        _callFont = new Font("Consolas", sz, FontStyle.Bold);
        _callFontRegular = new Font("Consolas", sz);
        _textFontBold = new Font("Consolas", sz, FontStyle.Bold);
        foreach (var f in old) f.Dispose();
        _charWidth = -1f;       // re-measure on next layout
        _callColMin = 0;        // re-derive the call column floor
        _callColLow = 0;        // recompute on next paint
        Invalidate();
    }
    internal float TextScale => _textScale;
    internal float TextFontPt => _textFont.SizeInPoints;

    /// <summary>
    /// Turns an (R, G, B) tuple into an opaque Color.
    /// </summary>
    private static Color Rgb((int R, int G, int B) c) => Color.FromArgb(c.R, c.G, c.B);

    /// <summary>
    /// Normal maps to the decoded colour and Sure to the known colour; every other quality falls to
    /// the uncertain colour.
    /// </summary>
    public static Color QualityColor(CallQuality q) => q switch
    {
        CallQuality.Normal => DecodedColor,
        CallQuality.Sure => KnownColor,
        _ => UncertainCallColor,
    };

    public static Color ShadeColor(CallShade s) => s switch
    {
        CallShade.Known => KnownColor,
        CallShade.Decoded => DecodedColor,
        _ => UncertainCallColor,
    };

    /// <summary>
    /// A Hidden shade yields Color.Empty, which callers can test for instead of drawing the call.
    /// </summary>
    public static Color CallColorOf(string call, CallQuality q, Func<string, bool>? qrz = null)
    {
        var shade = CallShades.Of(call, q, qrz);
        return shade != CallShade.Hidden ? ShadeColor(shade) : Color.Empty;
    }

    public static string QualityText(CallQuality q, string call)
        => ScpDatabase.QualityText(q, call, ScpDatabase.Current);

    private const int RingMargin = 64;
    /// <summary>
    /// The standard GDI raster operation for a plain source copy in BitBlt.
    /// </summary>
    private const uint SRCCOPY = 0x00CC0020;

    private WfGeo _geoLegacy = new();
    /// <summary>
    /// Volatile so that a reader on another thread sees the latest published geometry reference.
    /// </summary>
    private volatile WfGeo _geoPub;
    private long _colN;
    private long _ringShift;
    private int _ringEpoch;
    private volatile bool _presOn;
    private volatile bool _presRun;
    private Thread? _presThread;
    internal long TestPosCount;
    internal volatile bool TestSnapReq;
    internal int[]? TestSnap;
    internal int TestSnapW, TestSnapH;

    private WaterfallSurface? _surface;
    private IntPtr _surfHwnd;
    private WfMode _mode = WfMode.Ui;
    internal System.Action<DaldeLia.Core.Display.WaterfallFrame>? ScopeColumn;
    internal System.Action<double>? ScopePresent;
    internal System.Action? ScopeStopped;
    private volatile bool _minimised;

    private IntPtr _ringDc;
    private (int, int, int, int) _ovBoxGdi;
    private int _ovPubW, _ovPubH;
    private (int, int, int, int) _ovPubBox;
    private long _ovVer;
    private Bitmap? _ovOnBlack, _ovOnWhite;
    private (int, int, bool, bool, int, long, double) _ovK1;
    private (bool, int, double, double, bool, int, Rectangle) _ovK2;
    private (bool, int, string?, double, double, bool, bool, int) _ovK3;
    private int _ovAxis;

    private IntPtr _bmpHbm;
    /// <summary>
    /// Handles returned by these imports must be freed with the matching call: DeleteObject for
    /// bitmaps, DeleteDC for created DCs, and ReleaseDC for DCs from GetDC.
    /// </summary>
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr hdc,
        ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y,
        int w, int h, IntPtr src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] private static extern bool GdiAlphaBlend(IntPtr dst, int x, int y,
        int w, int h, IntPtr src, int sx, int sy, int sw, int sh, uint blend);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("dwmapi.dll")] private static extern int DwmGetCompositionTimingInfo(IntPtr hwnd, ref DWM_TIMING_INFO info);
    /// <summary>
    /// timeBeginPeriod and timeEndPeriod must be called in pairs with the same period value.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);
    /// <summary>Blocks until DWM's next composition pass.</summary>
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();
    private WaterfallPalette _paletteKind = WaterfallPalette.Green;

    private Bitmap? _bmp;
    private DisplayTextStore? _store;
    private Func<int, bool>? _hasFlash;
    private int _accCount;
    private DisplayRow? _tipFor;
    private (double TopHz, double BottomHz, int H)? _bmpMap;
    private (int, int, double, double, double, double, long) _mapKey;
    private long _postedTicks;
    private Bitmap? _scaleLayer;
    private object? _scaleKey;

    // ----- instrumentation (stats window) -----
    private int _frames;
    private double _renderSum, _renderMax; // ms per frame, reset after each sample
    public double Fps { get; private set; }
    public double RenderMs { get; private set; }
    /// <summary>Worst frame time since the stats window last sampled.</summary>
    public double RenderMaxMs { get; private set; }
    public double LatencySec { get => _pending.LatencySec; set => _pending.LatencySec = value; }
    private double _baseHz;
    public double MinHz
    {
        get => _minHz;
        // Each set pushes both bounds to Window and remaps, even when the value has not changed.
        set { _minHz = value; Window.SetRange(_minHz, _maxHz); Remap(); }
    }
    public double MaxHz
    {
        get => _maxHz;
        set { _maxHz = value; Window.SetRange(_minHz, _maxHz); Remap(); }
    }
    /// <summary>
    /// Marks only the scale and text as dirty and does not invalidate; the next repaint picks the
    /// change up.
    /// </summary>
    public double BaseHz { get => _baseHz; set { if (value != _baseHz) { _baseHz = value; _scaleDirty = _textDirty = true; } } }
    private bool _showKHz;
    public bool ShowKHz { get => _showKHz; set { if (value != _showKHz) { _showKHz = value; _scaleDirty = _textDirty = true; } } }
    /// <summary>
    /// Unlike BaseHz, a region change also invalidates at once.
    /// </summary>
    public int CwRegion { get => _cwRegion; set { if (value != _cwRegion) { _cwRegion = value; _scaleDirty = true; Invalidate(); } } }
    /// <summary>
    /// Gives the y ranges that CwMarking marks, but only in kHz mode, over the visible span clipped
    /// to _minHz.._maxHz, with YOf mapping Hz to pixels. In Hz mode the list is empty.
    /// </summary>
    private System.Collections.Generic.List<(float T, float B)> BlockedYs()
        => ShowKHz ? CwMarking.Ranges(_cwRegion, BaseHz, Math.Max(Window.BottomHz, _minHz), Math.Min(Window.TopHz, _maxHz), hz => YOf(hz))
                   : new System.Collections.Generic.List<(float, float)>();
    public int WaterfallWidthPx
    {
        get => _wfWidth;
        set { _wfWidth = value; Relayout(); }
    }
    /// <summary>Whether hz is inside the displayed band.</summary>
    public bool IsShown(double hz) => hz >= Math.Max(Window.BottomHz, _minHz) && hz <= Math.Min(Window.TopHz, _maxHz);

    public int ThrottleLevel { get; set; }

    /// <summary>
    /// Stores the text with an expiry of now plus ms on _clock, 1500 ms by default. A second flash
    /// for the same key replaces the first.
    /// </summary>
    public void Flash(int rowKey, string text, int ms = 1500)
    {
        _flash[rowKey] = (text, _clock.ElapsedMilliseconds + ms); _textDirty = true;
    }
    public int? FrozenRowKey => _freezeKey;
    public const int FreezeMinMs = 2000;
    private int? _freezeKey;
    private long _freezeSinceMs;
    private bool _freezeLeft;
    private (string, int, int, List<(int, int)>)? _frozen;
    private int _throttleN;
    private bool _pendingRows;
    internal const int TrxTagGap = 4;
    private bool _tx;

    private int _callColMin;

    /// <summary>
    /// The text layer is marked dirty only when the colour actually changes.
    /// </summary>
    public Color ManualColor { get => _manualColor; set
    {
        if (value == _manualColor) return; _manualColor = value; _textDirty = true;
    } }

    public CallList? Calls { get; set; }
    public Func<string, bool>? IsLotw
    {
        get; set;
    }
    /// <summary>
    /// Clears the cached labels so that they are rebuilt with the new lookup results. It
    /// invalidates directly only when no _loop thread exists.
    /// </summary>
    public void LotwChanged() { _labels.Clear(); _textDirty = true; if (_loop == null) Invalidate(); }
    public void ListedChanged() => LotwChanged();
    public Func<string, bool>? IsFriend { get; set; }
    private string? _mapMark;
    public string? MapMarkCall
    {
        get => _mapMark;
        set
        {
            // The comparison ignores case, so a change that only alters case does not rebuild
            // labels. A real change reuses LotwChanged to clear the label cache.
            if (string.Equals(value, _mapMark, StringComparison.OrdinalIgnoreCase)) return;
            _mapMark = value; LotwChanged();
        }
    }
    private void DrawMapMark(Graphics g, string call, int cx, float top, int w, int lineH)
    {
        // Draws only for the marked call, compared without regard to case. The box is set 3 px
        // left and 1 px up and made 5 px wider than the call, and Width−1/Height−1 keep the 2 px
        // pen inside it.
        if (_mapMark == null || !string.Equals(call, _mapMark, StringComparison.OrdinalIgnoreCase)) return;
        var box = new Rectangle(cx - 3, (int)top - 1, w + 5, lineH);
        using (var pen = new Pen(CallListForm.MapMarkColor, 2f))
            g.DrawRectangle(pen, box.X, box.Y, box.Width - 1, box.Height - 1);
        TestMapMarkDrawn = (call, box);
    }
    internal (string, Rectangle)? TestMapMarkDrawn;
    internal int TestBoldDrawn;
    internal int TestHiddenCalls;
    internal (string, bool, int, int)? TestTrxLabel;
    private const string RttyTag = "RTTY";
    private IReadOnlyDictionary<string, string>? _callStatus;
    public IReadOnlyDictionary<string, string>? CallStatus
    {
        get => _callStatus;
        set { _callStatus = value; _textDirty = true; }
    }
    private const int LeaderPx = 12;
    private bool _showText;
    private int _callColUserText;
    internal int TestLotwDrawn;
    private int _callColLow;
    private int _callColUser;
    private bool _tuning;
    private bool _histDirty;
    private double _histLast;
    private Thread? _loop;
    private volatile bool _loopRun;
    private int _framePending;
    private int _ticks;
    private bool _paintFull;
    private long _lastFrameMs;
    private long _lastFullMs;
    internal int TestGivenDrawn;
    private RttyChannelSnapshot _rttyTipFor;
    private double _textMs;
    private TextLayerWorker _worker;
    private TextFrame _curFrame;
    private int _framesAlive;
    private long _frameSeq;
    private bool _textDisposed;
    private bool _dragDivider;
    private bool _callDivHover;
    private bool _panArmed;
    private bool _panning;
    private int _panStartY;
    private int _panLastY;
    private int _dragKind;
    private TipWindow _tipWin;
    private Point _tipAt;
    private int? _hoverKey;

    public bool TxActive
    {
        get => _tx;
        // A TX state change forces the next frame to be drawn.
        set { if (value != _tx) { _tx = value; _forceFrame = true; } }
    }
    private bool _txDrag;
    private int _txWheelAcc;
    public event System.Action<int, bool, bool>? TxWheelTune;
    /// <summary>Raised on a TX-line left-drag: (new TX Hz, final).</summary>
    public event System.Action<double, bool>? TxDragged;
    public bool TxDragging => _txDrag;

    /// <summary>
    /// A point counts as near only in split-wheel mode with a TX frequency set, left of MarkerLeft,
    /// and within 5 px of the TX line's y.
    /// </summary>
    private bool NearTxLine(System.Drawing.Point p)
        => SplitWheel && !double.IsNaN(_txHz) && p.X >= 0 && p.X < MarkerLeft && Math.Abs(p.Y - YOf(_txHz)) <= 5;

    public double TxLineHz
    {
        get => _txHz;
        set
        {
            // Outside updates are ignored during a drag, so the dragged position is not
            // overwritten.
            if (_txDrag) return;
            // NaN never equals NaN, so the extra check stops a repeated NaN from forcing frames.
            if (value != _txHz && !(double.IsNaN(value) && double.IsNaN(_txHz))) { _txHz = value; _forceFrame = true; }
        }
    }

    public bool SplitWheel { get; set; }
    public string? TrxLabel { get => _trxLabel; set { if (value != _trxLabel) { _trxLabel = value; _scaleDirty = true; } } }
    public double TrxLineHz
    {
        get => _trxHz;
        set
        {
            if (value != _trxHz && !(double.IsNaN(value) && double.IsNaN(_trxHz)))
            {
                _trxHz = value; _scaleDirty = true; _textDirty = true; _forceFrame = true;
            }
            // Following happens only within _minHz.._maxHz and after a move of more than 50 Hz
            // from the last followed value. From 1000 Hz, a move to 1040 does nothing and a move
            // to 1060 re-centres. _trxFollowed is updated even when EnsureVisible reports no move.
            if (!double.IsNaN(value) && FollowTrx && FollowAllowed && value >= _minHz && value <= _maxHz
                && (double.IsNaN(_trxFollowed) || Math.Abs(value - _trxFollowed) > 50))
            {
                _trxFollowed = value;
                if (Window.EnsureVisible(value, FollowInner)) WindowMoved();
            }
        }
    }
    public void SetTrxPassband(double lo, double hi)
    {
        // Both bounds are compared with NaN treated as equal to NaN, so resetting an unset
        // passband changes nothing.
        if ((lo == TrxPassLo || double.IsNaN(lo) && double.IsNaN(TrxPassLo))
            && (hi == TrxPassHi || double.IsNaN(hi) && double.IsNaN(TrxPassHi))) return;
        TrxPassLo = lo; TrxPassHi = hi;
        _scaleDirty = true; _textDirty = true;
    }
    /// <summary>
    /// A passband exists only when both bounds are set.
    /// </summary>
    private bool HasPassband => !double.IsNaN(TrxPassLo) && !double.IsNaN(TrxPassHi);
    public double VsyncHz { get; private set; }
    public Func<double>? StoreClock { get; set; }
    private bool _splitMarks;
    public bool SplitMarks { get => _splitMarks; set { if (value != _splitMarks) { _splitMarks = value; _scaleDirty = true; _forceFrame = true; } } }
    internal const int PassbandAlpha = 102;
    private int _monBw;
    private string? _monMode;
    private bool _bwHover;
    private int _bwWheelAcc;
    private (string TopLabel, string UpperLabel)? _dxInfo;
    public (string TopLabel, string UpperLabel)? DxInfo
    {
        get => _dxInfo;
        set { if (value != _dxInfo) { _dxInfo = value; _textDirty = true; } }
    }
    public IReadOnlyList<(string, string, float)> DxReports
    {
        get => _dxReports;
        set
        {
            value ??= Array.Empty<(string, string, float)>();
            if (value.SequenceEqual(_dxReports)) return;
            _dxReports = value; _textDirty = true;
        }
    }

    public void SetMonitorBand(double lo, double hi, int bwHz, string? modeText = null)
    {
        // Besides the NaN-aware band bounds, the bandwidth and mode text must also match for the
        // call to be a no-op.
        if ((lo == _monLo || double.IsNaN(lo) && double.IsNaN(_monLo))
            && (hi == _monHi || double.IsNaN(hi) && double.IsNaN(_monHi))
            && bwHz == _monBw && modeText == _monMode) return;
        _monLo = lo; _monHi = hi; _monBw = bwHz; _monMode = modeText;
        _forceFrame = true;
        // Clearing the band also drops the hover state, so no stale label reappears.
        if (double.IsNaN(lo)) _bwHover = false;
        if (_loop == null) Invalidate();
    }
    public event Action<int>? MonitorBwWheel;
    internal void RenderBwHover() { _bwHover = true; _forceFrame = true; Invalidate(); }

    private Rectangle MonitorBarRect()
    {
        // Empty when either bound is NaN or when the band lies wholly above or below the pane.
        if (double.IsNaN(_monLo) || double.IsNaN(_monHi)) return Rectangle.Empty;
        float yHi = YOf(_monHi), yLo = YOf(_monLo);
        float top = Math.Min(yHi, yLo), bottom = Math.Max(yHi, yLo);
        if (bottom < 0 || top > H) return Rectangle.Empty;
        // The bar is at least 6 px tall, centred on the band and clipped to 0..H. For y 100 and
        // 102 the height is 6, the midpoint 101, and y runs from 98 to 104.
        int height = Math.Max(6, (int)Math.Round((double)(bottom - top)));
        int mid = (int)Math.Round((double)((top + bottom) / 2f));
        int y0 = Math.Max(0, mid - height / 2);
        int y1 = Math.Min(H, mid - height / 2 + height);
        // The bar starts 1 px right of the axis and spans the scale less 7 px, at least 8 px wide
        // and 2 px tall.
        return new Rectangle(AxisX + 1, y0, Math.Max(8, ScaleWidth - 7), Math.Max(2, y1 - y0));
    }
    private bool InMonitorBar(Point p)
    {
        var r = MonitorBarRect();
        if (r.IsEmpty) return false;
        // The hit area reaches 3 px above and below the bar, so thin bars are easier to hover.
        r.Inflate(0, 3);
        return r.Contains(p);
    }
    private void DrawMonitorBar(Graphics g)
    {
        var r = MonitorBarRect();
        if (r.IsEmpty) return;
        // The fill uses PassbandAlpha (102 of 255), and the frame turns brighter while hovered.
        using (var fill = new SolidBrush(Color.FromArgb(PassbandAlpha, 255, 215, 0))) g.FillRectangle(fill, r);
        using (var frame = new Pen(Color.FromArgb(_bwHover ? 230 : 150, 255, 215, 0), 1f))
            g.DrawRectangle(frame, r.X, r.Y, r.Width - 1, r.Height - 1);
        if (!_bwHover) return;
        // The label shows the bandwidth, with the mode text in front of it when one is set.
        string text = _monMode == null ? $"{_monBw} Hz" : $"{_monMode} {_monBw} Hz";
        var sz = TextRenderer.MeasureText(g, text, _scaleSmallFont, Size.Empty, TextFormatFlags.NoPadding);
        int w = sz.Width + 8, h = sz.Height + 4;
        // The label goes left of the bar and above it. If there is no room above, it moves below
        // the bar and is kept inside the pane.
        int x = Math.Max(0, r.Left - 1 - w - 3);
        int y = r.Top - h - 2;
        if (y < 0) y = Math.Min(Math.Max(0, H - h), r.Bottom + 2);
        var box = new Rectangle(x, y, w, h);
        var back = Color.FromArgb(40, 34, 0);
        using (var b = new SolidBrush(back)) g.FillRectangle(b, box);
        using (var p = new Pen(Color.FromArgb(255, 215, 0))) g.DrawRectangle(p, box.X, box.Y, box.Width - 1, box.Height - 1);
        TextRenderer.DrawText(g, text, _scaleSmallFont, new Point(box.X + 4, box.Y + 2),
            Color.FromArgb(255, 225, 60), back, TextFormatFlags.NoPadding);
    }

    private void DrawTrxTag(Graphics g)
    {
        // Nothing is drawn when the TRX marker is hidden or the axis is under 30 px from the left
        // edge.
        if (!TrxVisible || AxisX < 30) return;
        // Split marks draw RX at the TRX frequency, and a TX tag only when a TX frequency is set
        // and lies on screen. Otherwise a single TRX tag is drawn.
        if (SplitMarks)
        {
            DrawTag(g, YOf(_trxHz), "RX", Color.FromArgb(255, 225, 40), Color.FromArgb(200, 40, 34, 0));
            if (!double.IsNaN(_txHz))
            {
                float ty = YOf(_txHz);
                if (ty >= 0 && ty <= H)
                    DrawTag(g, ty, "TX", Color.FromArgb(255, 80, 80), Color.FromArgb(200, 40, 8, 8));
            }
        }
        else
            DrawTag(g, YOf(_trxHz), "TRX", Color.FromArgb(255, 80, 80), Color.FromArgb(200, 40, 8, 8));
    }
    private void DrawTag(Graphics g, float y, string text, Color fg, Color back)
    {
        var sz = TextRenderer.MeasureText(g, text, _trxFont, Size.Empty, TextFormatFlags.NoPadding);
        int w = sz.Width + 6, h = sz.Height + 2;
        // The tag's right edge sits 4 px left of the axis, centred on y. It is then clamped into
        // the pane, so an off-screen RX frequency pins its tag to an edge.
        var r = new Rectangle(AxisX - 4 - w, (int)Math.Round((double)(y - h / 2f)), w, h);
        r.Y = Math.Clamp(r.Y, 0, Math.Max(0, H - h));
        using (var b = new SolidBrush(back)) g.FillRectangle(b, r);
        TextRenderer.DrawText(g, text, _trxFont, new Point(r.X + 3, r.Y + 1), fg, TextFormatFlags.NoPadding);
    }

    public event Action<DisplayRow>? RowClicked;
    public event Action<DisplayRow, string>? CallClicked;
    public event Action<DisplayRow, string>? CallDoubleClicked;
    public event Action<DisplayRow, string>? WordRightClicked;
    public event Action<DisplayRow, string, Point>? CallRightClicked;
    public event Action<Point>? CallColumnRightClicked;
    public event Action<DisplayRow, string, Point>? TextRightClicked;
    public event Action<double>? FrequencyClicked;
    public event Action<double>? ZoomChanged;
    public event Action? WindowChanged;
    public event Action<int>? WaterfallWidthChanged;
    public event Action? FrameTick;

    internal int TestScaleWidth => ScaleWidth;
    internal string TestRttyTag => RttyTag;
    internal void TestClick(Point p) => ClickAt(p);
    /// <summary>
    /// Returns the first hit rectangle whose call matches without regard to case, or null when none
    /// does.
    /// </summary>
    internal RectangleF? TestCallRect(string call)
    {
        foreach (var (rect, _, c) in _callHit)
            if (string.Equals(c, call, StringComparison.OrdinalIgnoreCase)) return rect;
        return null;
    }

    public WaterfallPalette Palette
    {
        get => _paletteKind;
        // Every set rebuilds the palette table, even when the same palette is chosen again.
        set { _paletteKind = value; _palette = BuildPalette(value); }
    }

    private (DisplayRow Row, string Key, long Tick)? _firstCall;
}
