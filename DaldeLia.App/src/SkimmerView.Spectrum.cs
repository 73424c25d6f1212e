/*
 * Lays out the panes from the client width, owns the shared frequency scale and writes incoming
 * spectrum frames as columns into a ring bitmap. Frames enter through AddSpectrum into a pacer and
 * reach WriteSpectrum either through ReleaseDue or through the pacer's callback. WriteSpectrum
 * reduces each frame's bins to one value per pixel row, combines FramesPerColumn frames by
 * maximum, then writes a column and commits it to the history. When the frequency mapping or
 * bitmap size changes, Rewarp, EnsureBitmap and RenderHistory rebuild the picture. Window and row
 * changes set dirty flags and call Invalidate only while _loop is null.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Rtty;

namespace DaldeLia.App;

/// <summary>Waterfall on the left, then the frequency scale, the marker column, the call column and the
/// optional text column.</summary>
public sealed partial class SkimmerView : Control
{
    readonly Font _scaleFont = new("Consolas", 12, FontStyle.Bold);
    readonly Font _scaleSmallFont = new("Consolas", 8.5f, FontStyle.Bold);

    /// <summary>One vertical frequency scale shared by the waterfall and every text pane.</summary>
    public FrequencyWindow Window { get; } = new();

    /// <summary>
    /// Notification and invalidation happen only when SetCenter returns true; the span and
    /// Hz-per-pixel setters below always notify.
    /// </summary>
    public void CenterOn(double hz) { if (Window.SetCenter(hz)) WindowMoved(); }
    public void SetSpanPreset(double spanHz, int referenceHeight)
    { Window.SetSpanPreset(spanHz, referenceHeight); WindowMoved(); }
    public void SetHzPerPixel(double hzpp) { Window.SetHzPerPixel(hzpp); WindowMoved(); }
    /// <summary>
    /// Marks the scale and text layers dirty, forces the next frame and raises WindowChanged;
    /// Invalidate is called only when _loop is null.
    /// </summary>
    void WindowMoved()
    {
        _scaleDirty = _textDirty = _forceFrame = true;
        WindowChanged?.Invoke();
        if (_loop == null) Invalidate();
    }
    /// <summary>
    /// Default visible range, handed to Window.SetRange in the constructor.
    /// </summary>
    double _minHz = 200, _maxHz = 3000;
    int _cwRegion = 1;
    float _charWidth = -1;
    Font _textFont = new("Consolas", 11), _callFont = new("Consolas", 11, FontStyle.Bold), _callFontRegular = new("Consolas", 11), _textFontBold = new("Consolas", 11, FontStyle.Bold);
    int _neededDigits = -1, _neededTrxDigits = -1, _neededW = 96;
    float _textScale = 1;
    int _writeX = -1;
    int[] _warpBuf = []; // pixel buffer for the compensating shift (reused)
    int[] _palette = BuildPalette(WaterfallPalette.Green);
    public float RangeDb { get; set; } = 30f;
    /// <summary>Spectrum frames combined (max) into one history column; 1 = one column per frame.</summary>
    public int FramesPerColumn { get; set; } = 1;
    readonly Font _trxFont = new("Segoe UI", 7, FontStyle.Bold);

    int _wfWidth = 420; // user-set waterfall pane width, px; clamped to the window at draw time

    /// <summary>
    /// With the text column on, the user width is clamped so the scale, marker, call column, gap
    /// and a text pane of at least MinPane still fit; the upper bound is floored at MinPane so the
    /// clamp never gets min above max. With the text column off, the waterfall takes all width left
    /// after the fixed columns.
    /// </summary>
    int WaterfallWidth => _showText
        ? Math.Clamp(_wfWidth, MinPane, Math.Max(MinPane, ClientSize.Width - ScaleWidth - MarkerCol - TextCallColWidth - Gap - MinPane))
        : Math.Max(MinPane, ClientSize.Width - ScaleWidth - MarkerCol - Gap - CallColWidth);
    /// <summary>
    /// The text pane gets whatever the waterfall leaves, at least 1 px, and 0 when hidden.
    /// </summary>
    int TextWidth => _showText ? Math.Max(1, ClientSize.Width - ScaleWidth - MarkerCol - CallColWidth - Gap - WaterfallWidth) : 0;
    Rectangle WaterfallRect => new(0, 0, WaterfallWidth, Math.Max(1, ClientSize.Height));

    /// <summary>Waterfall pane width in px.</summary>
    public int WaterfallPixelWidth => WaterfallWidth;
    public int BannerIndent { get; set; }
    /// <summary>
    /// Columns run left to right, each starting where the previous one ends; Gap only separates the
    /// call column from the text.
    /// </summary>
    int AxisX => WaterfallWidth;
    int MarkerLeft => AxisX + ScaleWidth;
    int CallLeft => MarkerLeft + MarkerCol;
    int TextLeft => CallLeft + CallColWidth + Gap;
    int H => Math.Max(1, ClientSize.Height);
    int LineH => _textFont.Height + 2;

    public event Action<int>? CallColumnTextWidthChanged;
    /// <summary>
    /// Negative values are stored as 0, which makes TextCallColWidth fall back to BaseCallColWidth;
    /// cached label placements are cleared because they depend on the column width.
    /// </summary>
    public int CallColumnTextWidthPx { get => _callColUserText; set { if (value != _callColUserText) { _callColUserText = Math.Max(0, value); _labels.Clear(); Relayout(); LayoutWidthChanged?.Invoke(); } } }
    public event Action<int>? CallColumnWidthChanged;
    public int CallColumnWidthPx { get => _callColUser; set { if (value != _callColUser) { _callColUser = Math.Max(0, value); _labels.Clear(); Relayout(); LayoutWidthChanged?.Invoke(); } } }
    /// <summary>
    /// A user width of 0 means the measured base width; the result always lies between the minimum
    /// and maximum call column widths.
    /// </summary>
    int UserCallColWidth => Math.Clamp(_callColUser > 0 ? _callColUser : BaseCallColWidth, MinCallColWidth, MaxCallColWidth);
    int MinCallColWidth
    {
        get
        {
            // Floored to one pane so the minimum always fits a short callsign.
            if (_callColLow > 0) return _callColLow;
            // Measured once and cached in _callColLow; the getter does not re-measure while the
            // cache is positive.
            int w = Math.Max(MinPane, TextRenderer.MeasureText("K1A", _callFont, Size.Empty,
                TextFormatFlags.NoPadding).Width + LeaderPx + 4);
            return _callColLow = w;
        }
    }
    /// <summary>
    /// At most 70% of the client width and never so wide that the scale, marker, gap and one pane
    /// no longer fit, but never below the minimum, since Math.Clamp throws when its minimum exceeds
    /// its maximum.
    /// </summary>
    int MaxCallColWidth => Math.Max(MinCallColWidth, Math.Min((int)(ClientSize.Width * 0.7), ClientSize.Width - ScaleWidth - MarkerCol - Gap - MinPane));

    public bool ShowTextColumn
    {
        get => _showText;
        // Toggling swaps which call-column width applies, so cached labels are cleared and layout
        // listeners are told.
        set
        {
            if (_showText == value) return;
            _showText = value;
            _labels.Clear();
            Relayout();
            LayoutWidthChanged?.Invoke();
        }
    }

    /// <summary>
    /// Setting always invalidates; WriteSpectrum clears _tuning without invalidating.
    /// </summary>
    public bool Tuning { get => _tuning; set { _tuning = value; Invalidate(); } }

    public bool FollowTrx { get; set; } = true;

    public bool FollowAllowed { get; set; } = true;
    public double FollowInner { get; set; } = 0.8;
    public double TrxPassLo { get; private set; } = double.NaN;
    public double TrxPassHi { get; private set; } = double.NaN;
    double _monLo = double.NaN, _monHi = double.NaN;
    IReadOnlyList<(string Call, string Msg, float Hz)> _dxReports = System.Array.Empty<(string, string, float)>();
    string _trxLabel = "";
    public double DimAfterSec { get; set; } = 8;
    Color _manualColor = Color.FromArgb(255, 64, 255);
    double _trxHz = double.NaN, _txHz = double.NaN;
    double _trxFollowed = double.NaN;

    readonly Dictionary<int, (string Text, long Until)> _flash = new();

    bool _forceFrame = true;
    readonly System.Windows.Forms.Timer _tipTimer = new() { Interval = 1000 };
    readonly ToolTip _tip = new() { InitialDelay = 250, ReshowDelay = 100, AutoPopDelay = 15000 };
    List<(RectangleF R, DisplayRow Row)> _hit = [], _markHit = [];
    List<(RectangleF R, DisplayRow Row, string Channel)> _callHit = [];
    List<(RectangleF R, DisplayRow Row, int Word, string Text)> _wordHit = [];
    internal readonly TextRefreshGate TextGate = new();
    public PaintStats PaintStats { get; } = new();
    readonly WaterfallHistory _hist = new();
    readonly int[] _histLut = new int[256];
    readonly List<int> _flashDone = [];
    readonly CallLabelLayout _labels = new();
    readonly CallColumnPrep _prep = new();
    readonly Stopwatch _tickWatch = Stopwatch.StartNew();
    readonly Stopwatch _fpsWatch = Stopwatch.StartNew();
    // Per-row reduce scratch: bin range, interpolation, out-of-range flags and the column accumulator.
    float[] _acc = [];
    int[] _k0 = [], _k1 = []; float[] _frac = [];
    bool[] _outside = [];
    readonly WaterfallPacer<WaterfallFrame> _pending = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    public FrameTimingStats TickStats { get; } = new(1200);
    public FrameTimingStats UiDelayStats { get; } = new(600) { NominalMs = 8 };
    public FrameTimingStats ColumnLateStats { get; } = new(600) { NominalMs = 17 }; // how late each column waited
    bool _scaleDirty = true, _textDirty = true;
    bool[] _interpRow = [];
    readonly TextLayerExecutor _exec = new();
    readonly Stack<TextFrame> _freeFrames = new(); // recycled text frames
    List<(int Y, int X)> _greyBuf = [];
    readonly List<float> _takenBuf = [];
    readonly Font _ryFont = new("Consolas", 8, FontStyle.Bold);
    readonly Font _reportFont = new("Consolas", 9, FontStyle.Regular);
    IReadOnlyList<RttyChannelSnapshot> _rttySnaps = System.Array.Empty<RttyChannelSnapshot>();
    List<(RectangleF R, RttyChannelSnapshot Snap, string Slot)> _rttyTextHit = [];
    List<(RectangleF R, CallEntry E)> _rttyHit = [];
    List<(double Y, int X, CallEntry E)> _rttySel = [];
    List<(int Hz, float LabelX, float MarkerX, Color Stroke)> _leaders = [];
    RectangleF _trxBlock = RectangleF.Empty;
    // Reusable paint-time objects.
    readonly SolidBrush _cBrush = new(Color.Black);
    readonly Pen _cPen = new(Color.Black, 1f);
    readonly PointF[] _cTri = new PointF[3];
    bool _rttyEnabled = true;
    readonly List<LabelPlacement> _placeBuf = [];
    internal bool BackgroundText { get; set; } = true;
    WfGeo _g = new();
    readonly ConcurrentQueue<WaterfallFrame> _fwd = new();
    readonly TextLayerStats _textStats = new();
    public TextLayerStats TextStats => _textStats;
    readonly ConcurrentQueue<Action> _wfCmds = new();
    readonly object _hwndLock = new();
    double _lastArrival = -10;
    readonly ColumnClock _colClock = new();
    public PresentStats PresentStats { get; } = new();
    string _requested = "auto";
    readonly double[] _testPos = new double[4096], _testT = new double[4096];
    internal double[] TestPos => _testPos;
    internal double[] TestT => _testT;
    long _ovSeenGdi = -1;
    Dib _back = new(), _ovDib = new();
    readonly object _ovLock = new();
    int[] _ovPubPx = [], _ovWork = [];
    long _ovLastMs = long.MinValue;

    public SkimmerView()
    {
        // Opaque plus AllPaintingInWmPaint means no background erase, so painting must cover the
        // whole client area.
        DoubleBuffered = true;
        BackColor = Color.FromArgb(10, 12, 10);
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Window.SetRange(_minHz, _maxHz);
        _tipTimer.Tick += (_, _) => ShowTipNow();
    }

    int BaseCallColWidth
    {
        get
        {
            // Wide enough for a long compound callsign, plus the leader.
            if (_callColMin <= 0) _callColMin = TextRenderer.MeasureText("TEST DL/OZ9ZZ/P UP",
                _callFont, Size.Empty, TextFormatFlags.NoPadding).Width + LeaderPx + 8;
            return _callColMin;
        }
    }
    int TextCallColWidth => Math.Clamp(_callColUserText > 0 ? _callColUserText : BaseCallColWidth, MinCallColWidth, MaxTextCallColWidth);
    /// <summary>
    /// Leaves at least 80 px for text beside the call column in text mode, floored to the minimum
    /// width.
    /// </summary>
    int MaxTextCallColWidth => Math.Max(MinCallColWidth, ClientSize.Width - ScaleWidth - MarkerCol - Gap - 80);
    // Each mode keeps its own call column width.
    int CallColWidth => _showText ? TextCallColWidth : UserCallColWidth;

    float _markL = float.NaN;

    internal bool TestNearDivider(int x) => NearDivider(x);
    internal (int CallColPx, int TxDivPx, int TextDivPx) TestCallColumn() =>
        (CallColWidth, DividerX(2), _showText ? DividerX(1) : -1);

    /// <remarks>Test harness: drag the call-column splitter to <paramref name="toX"/> through the mouse handlers.</remarks>
    internal void TestDrag(int fromX, int toX)
    {
        // Drives the real mouse handlers at mid-height: press, a move through the midpoint, a move
        // to the target, release.
        int y = Math.Max(1, ClientSize.Height / 2);
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, fromX, y, 0));
        OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, (fromX + toX) / 2, y, 0));
        OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, toX, y, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, toX, y, 0));
    }

    /// <summary>
    /// The old store's RowRemoved handler is detached first so a replaced store stops reaching this
    /// view.
    /// </summary>
    public void SetStore(DisplayTextStore store)
    {
        if (_store != null) _store.RowRemoved -= OnRowRemoved;
        _store = store;
        store.RowRemoved += OnRowRemoved;
        _labels.Clear();
        _textDirty = true;
    }
    /// <summary>
    /// Drops the cached label placement of a row the store removed.
    /// </summary>
    void OnRowRemoved(DisplayRow r) => _labels.Forget(r.Key);

    public void RowsChanged()
    {
        _textDirty = true;
        if (_loop == null) Invalidate();
    }

    /// <summary>
    /// Without a store this falls back to a plain RowsChanged.
    /// </summary>
    public void RowsTick()
    {
        if (_store == null) { RowsChanged(); return; }
        double now = StoreClock?.Invoke() ?? 0;
        int height = Math.Max(1, H);
        // The range checked is extended by two line heights each side so rows just off-screen
        // still count; e.g. H 600 and LineH 15 give y from -30 to 630. Min and Max order the two
        // Hz ends whichever way the scale runs.
        int margin = 2 * Math.Max(1, LineH);
        double hzA = Window.HzOfY(-margin), hzB = Window.HzOfY(height + margin);
        double halfPixelHz = Math.Abs(Window.HzPerPixel) * 0.5;
        int signature = TextLayerSignature.Compute(_store.Rows, now, DimAfterSec, halfPixelHz, Math.Min(hzA, hzB), Math.Max(hzA, hzB));
        // The gate receives the signature with a millisecond time; the view repaints only when the
        // gate reports pending work.
        TextGate.Offer(signature, _clock.ElapsedMilliseconds);
        if (_loop == null && TextGate.Pending) { _textDirty = true; Invalidate(); }
    }

    /// <summary>
    /// Marks the gate dirty without computing a signature.
    /// </summary>
    public void RowsSoftChanged()
    {
        TextGate.MarkDirty();
        if (_loop == null) { _textDirty = true; Invalidate(); }
    }

    public void Clear()
    {
        // Ring clearing is queued through WfRun, while frames still waiting in the pacer are
        // released at once.
        WfRun(ClearRing);
        _pending.Clear(f => f.Release());
        _labels.Clear();
        _textDirty = _scaleDirty = true;
        Invalidate();
    }

    /// <summary>
    /// A zero shift is ignored. Pending frames are released because their bins are relative to the
    /// old base. The bitmap mapping's top moves by -deltaHz so the next Rewarp shifts rows, and the
    /// history shifts by the same delta; both run through WfRun.
    /// </summary>
    public void ShiftBase(double deltaHz)
    {
        if (deltaHz == 0) return;
        _baseHz += deltaHz;
        _pending.Clear(f => f.Release());
        WfRun(() =>
        {
            if (_bmpMap is { } map) _bmpMap = (map.Item1 - deltaHz, map.Item2, map.Item3);
            _hist.ShiftHz(deltaHz);
        });
        _labels.Clear();
        _scaleDirty = _textDirty = _forceFrame = true;
        if (_loop == null) Invalidate();
    }

    float YOf(double hz) => Window.YOf(hz);
    double HzOfY(float y) => Window.HzOfY(y);

    /// <summary>
    /// Returns false and only records the target mapping when there is no bitmap, no written column
    /// or no previous mapping, and returns false when the mapping is unchanged. Otherwise each new
    /// row is filled from the old row that covered its centre frequency, or with palette[0] when
    /// none did; only rows move, columns are not resampled.
    /// </summary>
    unsafe bool Rewarp()
    {
        WfGeo geo = _g;
        (double, double, int) target = (geo.Top, geo.Hzpp, geo.H);
        if (_bmp == null || _writeX < 0 || _bmpMap is not { } old)
        {
            _bmpMap = target;
            return false;
        }
        if (old == target) return false;
        double oldTop = old.Item1, oldHzpp = old.Item2;
        int w = _bmp.Width, h = _bmp.Height;
        BitmapData data = _bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            int stride = data.Stride / 4;
            // The copy buffer only grows and is reused between warps.
            if (_warpBuf.Length < stride * h) _warpBuf = new int[stride * h];
            Marshal.Copy(data.Scan0, _warpBuf, 0, stride * h);
            int* pixels = (int*)data.Scan0;
            int fill = geo.Palette[0];
            for (int y = 0; y < h; y++)
            {
                // Example: old top 3000 Hz and 5 Hz per pixel, new row centre at 2987.5 Hz gives
                // (3000 - 2987.5) / 5 = 2.5, floored to old row 2.
                int src = (int)Math.Floor((oldTop - geo.HzOfY(y + 0.5)) / oldHzpp);
                int* row = pixels + y * stride;
                if (src < 0 || src >= h)
                {
                    for (int x = 0; x < w; x++) row[x] = fill;
                }
                else
                {
                    fixed (int* from = &_warpBuf[src * stride])
                        Buffer.MemoryCopy(from, row, w * 4L, w * 4L);
                }
            }
        }
        finally { _bmp.UnlockBits(data); }
        _bmpMap = target;
        // Bumping the epoch records that the ring's pixels changed.
        _ringEpoch++;
        return true;
    }

    public double HistRenderMs { get; private set; }
    public long HistRenders { get; private set; }

    unsafe void RenderHistory()
    {
        Bitmap bmp = _bmp!;
        long started = Stopwatch.GetTimestamp();
        int w = bmp.Width, h = bmp.Height;
        // Skipped when the row mapping has not yet been built for this bitmap height.
        if (_k0.Length != h) return;
        WaterfallHistory.BuildLut(_histLut, _g.Palette, _g.RangeDb);
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            int stride = data.Stride / 4;
            var pixels = new Span<int>((void*)data.Scan0, stride * h);
            // Rows are rebuilt from the history through a palette lookup table built for the
            // current range, aligned to the current write column.
            _hist.Render(pixels, stride, w, h, _k0, _k1, _frac, _interpRow, _outside, _histLut, unchecked((int)0xFF1C1E1C), Math.Max(0, _writeX), true);
        }
        finally { bmp.UnlockBits(data); }
        HistRenderMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        HistRenders++;
        _histDirty = false;
        // This time throttles the next history render in WriteSpectrumCore to once per 0.08 s.
        _histLast = _clock.Elapsed.TotalSeconds;
        _ringEpoch++;
        if (!_presOn) _forceFrame = true;
    }

    /// <summary>
    /// In kHz mode the absolute frequency (base plus offset) is shown; otherwise the offset in
    /// whole Hz with invariant formatting.
    /// </summary>
    public string FormatFreq(double hz) =>
        ShowKHz ? FreqDisplay.KHz(BaseHz + hz) : hz.ToString("F0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The pacer receives the frame with its own timestamp, the arrival time and WriteSpectrum as a
    /// callback.
    /// </summary>
    public void AddSpectrum(WaterfallFrame f) =>
        _pending.Add(f, f.TimeSec, _clock.Elapsed.TotalSeconds, WriteSpectrum);

    int ReleaseDue()
    {
        // At most 16 frames per call, so a backlog is worked off over several calls; each frame's
        // lateness is recorded in milliseconds.
        const int MaxColumnsPerCall = 16;
        double now = _clock.Elapsed.TotalSeconds;
        int released = 0;
        WaterfallFrame frame = default!;
        while (released < MaxColumnsPerCall && _pending.TryRelease(now, out frame))
        {
            ColumnLateStats.Add(1000 * _pending.LastLateness);
            WriteSpectrum(frame);
            released++;
        }
        return released;
    }

    void WriteSpectrum(WaterfallFrame f)
    {
        _tuning = false;
        // Release runs in finally so the frame is returned even if writing throws.
        try { WriteSpectrumCore(f); }
        finally { f.Release(); }
    }

    void WriteSpectrumCore(WaterfallFrame f)
    {
        // Without presentation the geometry is captured here from the current control size;
        // otherwise the last captured _g is used.
        if (!_presOn)
        {
            Rectangle wf = WaterfallRect;
            if (wf.Height < 4) return;
            Window.SetHeight(wf.Height);
            _g = CaptureGeo(true);
        }
        WfGeo geo = _g;
        int ringW = geo.RingW, h = geo.H;
        if (h < 4) return;
        EnsureBitmap(ringW, h);
        bool warped = Rewarp();
        UpdateMapping(h, f);
        float[] rel = f.Rel;
        _hist.Ensure(_bmp!.Width, f.Length, f.FirstBinHz, f.BinHz, HistCapacity());
        if (warped) _histDirty = true;
        // A warp forces a history rerender, but rerenders are throttled to one per 0.08 s.
        if (_histDirty && _clock.Elapsed.TotalSeconds - _histLast >= 0.08) RenderHistory();
        // The history accumulator restarts on the first frame of each column.
        _hist.Accumulate(rel, f.Length, _accCount == 0);
        // A height change resets the column accumulator.
        if (_acc.Length != h) { _acc = new float[h]; _accCount = 0; }
        // Rows outside the spectrum get NaN; a row narrower than a bin interpolates, e.g. k0 3, k1
        // 4, frac 0.25 with values 10 and 20 gives 12.5; a row spanning several bins takes their
        // maximum.
        for (int y = 0; y < h; y++)
        {
            float v;
            if (_outside[y]) v = float.NaN;
            else if (_interpRow[y]) v = rel[_k0[y]] + (rel[_k1[y]] - rel[_k0[y]]) * _frac[y];
            else
            {
                v = float.MinValue;
                for (int k = _k0[y]; k <= _k1[y]; k++) if (rel[k] > v) v = rel[k];
            }
            // The first frame of a column, or a NaN value, is stored as is; later frames keep the
            // maximum.
            _acc[y] = _accCount == 0 || float.IsNaN(v) ? v : Math.Max(_acc[y], v);
        }
        // A column is written only after FramesPerColumn frames, e.g. every third frame for 3;
        // values below 1 act as 1.
        if (++_accCount < Math.Max(1, geo.FramesPerColumn)) return;
        _accCount = 0;
        WriteColumn();
        _hist.Commit(_writeX);
        if (_presOn) ColumnWritten(f.TimeSec);
    }

    /// <summary>
    /// History capacity is the virtual screen width, at least 1920 and at most 8192 columns; if
    /// reading the screen throws, the error is logged and 1920 is used.
    /// </summary>
    static int HistCapacity()
    {
        try
        {
            const int MaxColumns = 8192;
            Rectangle screen = SystemInformation.VirtualScreen;
            return Math.Min(MaxColumns, Math.Max(screen.Width, 1920));
        }
        catch (Exception ex)
        {
            ZbLog.Ignored("SkimmerView.MaxWidth", ex);
            return 1920;
        }
    }

    void EnsureBitmap(int w, int h)
    {
        // Same size means no change.
        if (_bmp != null && _bmp.Width == w && _bmp.Height == h) return;
        Bitmap ring = NewRingBitmap(w, h, out IntPtr hbm);
        WfGeo geo = _g;
        using (Graphics gr = Graphics.FromImage(ring))
        {
            gr.Clear(Color.FromArgb(geo.Palette[0]));
            if (_bmp != null && _writeX >= 0 && _bmpMap is { } map)
            {
                // Carry the old contents over, right-aligned and shifted to the new mapping.
                using Bitmap old = Linearized();
                gr.CompositingMode = CompositingMode.SourceCopy;
                int dy = (int)Math.Round((map.Item1 - geo.Top) / geo.Hzpp);
                gr.DrawImageUnscaled(old, w - old.Width, dy);
                _writeX = w - 1;
                _bmpMap = (geo.Top, geo.Hzpp, h);
            }
            else
            {
                _writeX = -1;
                _bmpMap = null;
            }
        }
        // The old ring is disposed only after Linearized has copied it.
        DisposeRing();
        _bmp = ring;
        _bmpHbm = hbm;
        _accCount = 0;
        // With history present, the new ring is marked for a full history rerender from its last
        // column.
        if (_hist.Count > 0) { _writeX = w - 1; _histDirty = true; }
        RingCreated();
    }

    /// <summary>
    /// Unrolls the ring into a plain bitmap in display order; the caller owns and disposes the
    /// copy.
    /// </summary>
    Bitmap Linearized()
    {
        var copy = new Bitmap(_bmp!.Width, _bmp.Height, PixelFormat.Format32bppPArgb);
        using Graphics gr = Graphics.FromImage(copy);
        DrawRing(gr, new Rectangle(0, 0, copy.Width, copy.Height));
        return copy;
    }

    void Remap()
    {
        // Clearing _mapKey happens only when not presenting; both scale and text are marked for
        // redraw.
        if (!_presOn) _mapKey = default;
        _scaleDirty = _textDirty = true;
    }
}
