using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Hosting = DaldeLia.Core.Host;
using System.Runtime.Versioning;
using DaldeLia.Core.Display;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

/// Spectrum trace and waterfall strip combined. Custom-drawn.
/// Left click sets the loupe mark, drag moves it.
public sealed class BandScopeView : Control
{
    const int TraceW = 46;
    const int AxisWMin = 46;
    const int LabelX = 11;
    public const int StripWidth = 160;
    public const int MinStripWidth = 112;
    public const int MaxStripWidth = 600;

    public enum ScopeMode { Both, WfOnly, SpecOnly }
    /// <summary>
    /// Both the German and the English names are accepted, but ModeKey writes only English. Null or
    /// unknown values give Both.
    /// </summary>
    public static ScopeMode ParseMode(string? s) => s switch {
        "Wasserfall" or "Waterfall" => ScopeMode.WfOnly,
        "Spektrum" or "Spectrum" => ScopeMode.SpecOnly, _ => ScopeMode.Both };

    public static string ModeKey(ScopeMode m) => m switch {
        ScopeMode.WfOnly => "Waterfall", ScopeMode.SpecOnly => "Spectrum", _ => "Both" };
    ScopeMode _mode;
    public ScopeMode Mode {
        get => _mode;
        // _first restarts the averaging and the peak state with the next spectrum.
        set { if (_mode != value) { _mode = value; _first = true; _dirty = true; Invalidate(); } }
    }
    public event Action<ScopeMode>? ModeChanged;
    /// Brightness attenuation of the area outside the loupe (0 none .. 60 %).
    int _dim = 25;
    public int DimPercent {
        get => _dim;
        set { _dim = Math.Clamp(value, 0, 60); Invalidate(); }
    }
    public event Action<int>? DimChanged;

    int AxisW {
        get {
            // The digit count of the largest label decides the width; with
            // kHz labels the base frequency is part of the value.
            double maxHz = (ShowKHz ? BaseHz : 0) + MaxHz;
            // Example: BaseHz 14,000,000 with MaxHz 25,000 gives 14025 kHz, which is five digits.
            // At least four digits are assumed.
            int d = ShowKHz
                ? Math.Max(4, ((long)Math.Round(Math.Abs(maxHz) / 1000))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture).Length)
                : 4;
            // The width is measured only when the digit count changes, using a row of eights as
            // the widest digits.
            if (d != _axisDigits) {
                _axisDigits = d;
                _axisPx = Math.Max(AxisWMin, LabelX
                    + TextRenderer.MeasureText(new string('8', d), _font, Size.Empty, TextFormatFlags.NoPadding).Width + 6);
            }
            return _axisPx;
        }
    }
    int _axisDigits = -1;
    int _axisPx = AxisWMin;

    public double MinHz { get; set; } = -25000;
    public double MaxHz { get; set; } = 25000;
    /// Spectrum level range (dB below the strongest).
    public float RangeDb { get; set; } = 30;

    // Both: spectrum upper, waterfall lower. Spectrum only: all spectrum.
    // Waterfall only: all waterfall.
    private int AxisX => Math.Max(0, Width - AxisW);
    /// <summary>
    /// Example: Width 160 and AxisW 46 give a waterfall of 114 * 3 / 4 = 85 px, which leaves 29 px
    /// for the trace.
    /// </summary>
    int BothWf => Math.Max(15, (Width - AxisW) * 3 / 4);
    int WfWidth => _mode switch {
        ScopeMode.WfOnly => Math.Max(20, Width - AxisW),
        ScopeMode.SpecOnly => 0,
        _ => BothWf };
    int TraceX => _mode == ScopeMode.SpecOnly ? 0 : WfWidth;
    int TraceWidth => _mode switch {
        ScopeMode.WfOnly => 0,
        ScopeMode.SpecOnly => AxisX,
        _ => Math.Max(5, AxisX - BothWf) };


    // One-pole spectrum averaging by time, independent of the line rate.
    // The weighting is held per bin in linear power, so it averages
    // correctly over several orders of magnitude. "Off" shows the raw lines.

    public static readonly (string Name, double Tau)[] Averagings = {
        ("Off", 0), ("Light", 0.1), ("Medium", 0.3), ("Strong", 1) };
    public static double TauOf(string name) {
        foreach (var (n, t) in Averagings) { if (n == name) return t; }
        return 0.3;
    }

    string _avgName = "Medium";
    double _tau = 0.3;
    public string Averaging {
        get => _avgName;
        set {
            var stored = Hosting.StoredUi.Store(value);
            // A name not in Averagings falls back to "Medium", just as TauOf falls back to its 0.3
            // s.
            _avgName = Array.Exists(Averagings, a => a.Name == stored) ? stored : "Medium";
            _tau = TauOf(_avgName);
        }
    }
    public event Action<string>? AveragingChanged;

    internal long TestShownColumn => _shownK;
    internal long TestColumns => _wfN;

    /// IARU region whose CW subdivision is shaded into the strip.
    int _cwRegion = 1;
    public int CwRegion {
        get => _cwRegion;
        set { if (value != _cwRegion) { _cwRegion = value; Invalidate(); } }
    }

    public double BaseHz { get; set; }
    /// Axis labels in absolute kHz (base added); without it the offsets in Hz
    /// are shown. It also switches the CW range shading and the scale bar.
    public bool ShowKHz { get; set; } = true;
    public Func<IEnumerable<(double Hz, string Call, bool CQ, Color Col, string Tip)>>? Markers { get; set; }

    public event Action<double>? FrequencyClicked;
    public event Action<int, bool, bool>? WheelTune;

    SkimmerView? _view;

    // Time of the previous spectrum, for the time-based averaging.
    double _lastT = double.NaN;
    bool _first = true;
    float[] _trace = Array.Empty<float>();
    float[] _peak = Array.Empty<float>();
    float[] _avgLin = Array.Empty<float>();   // time-weighted mean in linear power
    float[] _col = Array.Empty<float>();   // scratch: spectrum mapped to rows

    // Time per physical column and the column shown. Lines may be added
    // while drawing, so the shown position is kept separately instead of
    // being derived from the current write index.
    double[] _wfTs = Array.Empty<double>();
    long _shownK = -1;

    /// Paint statistics of the strip.
    public ScopePaintStats PaintStats { get; } = new();

    // The palette maps the relative level over RangeDb to a waterfall colour.
    int[] _palette = Array.Empty<int>();

    readonly Font _font = new("Consolas", 9.5f, FontStyle.Bold);
    internal static readonly Color FreqColor = Color.FromArgb(StyleA2.Freq.Item1, StyleA2.Freq.Item2, StyleA2.Freq.Item3);
    readonly ToolTip _tip = new() { InitialDelay = 150, ReshowDelay = 50 };
    bool _dirty = true;

    Bitmap? _axis;
    (int h, double min, double max, double @base, bool unit) _axisKey;

    PointF[] _pts = Array.Empty<PointF>();
    PointF[] _pk = Array.Empty<PointF>();
    PointF[] _ln = Array.Empty<PointF>();

    public BandScopeView()
    {
        DoubleBuffered = true;
        Width = StripWidth;
        BackColor = Color.FromArgb(8, 10, 8);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

        var ctx = new ContextMenuStrip();
        foreach (var (label, m) in new[] {
            ("Spectrum + waterfall", ScopeMode.Both),
            ("waterfall only", ScopeMode.WfOnly),
            ("spectrum only", ScopeMode.SpecOnly) }) {
            var mi = new ToolStripMenuItem(label);
            mi.Click += (_, _) => {
                if (Mode != m) { Mode = m; ModeChanged?.Invoke(m); }
            };
            ctx.Items.Add(mi);
        }
        var dim = new ToolStripMenuItem("Dim outside the loupe");
        foreach (var pc in new[] { 0, 10, 25, 40, 50, 60 }) {
            var mi = new ToolStripMenuItem(pc + " %") { Tag = pc };
            mi.Click += (_, _) => {
                if (DimPercent != pc) { DimPercent = pc; DimChanged?.Invoke(pc); }
            };
            dim.DropDownItems.Add(mi);
        }
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add(dim);
        var avg = new ToolStripMenuItem("Spectrum averaging");
        foreach (var (name, tau) in Averagings) {
            var mi = new ToolStripMenuItem(tau > 0
                ? $"{Hosting.StoredUi.Show(name)} (≈ {tau.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("en-US"))} s)"
                : Hosting.StoredUi.Show(name)) { Tag = name };
            mi.Click += (_, _) => {
                if (Averaging != name) { Averaging = name; AveragingChanged?.Invoke(name); }
            };
            avg.DropDownItems.Add(mi);
        }
        ctx.Items.Add(avg);
        ctx.Opening += (_, _) => {
            // The first three items must stay the mode items, in enum order. Inserting anything
            // before them breaks the check marks.
            for (int i = 0; i < 3; i++)
                ((ToolStripMenuItem)ctx.Items[i]).Checked = (int)_mode == i;
            // Tags hold the boxed int and the name set when the items were built.
            foreach (ToolStripMenuItem mi in dim.DropDownItems)
                mi.Checked = (int)mi.Tag == DimPercent;
            foreach (ToolStripMenuItem mi in avg.DropDownItems)
                mi.Checked = (string)mi.Tag == Averaging;
        };
        ContextMenuStrip = ctx;
    }

    public void Attach(SkimmerView view, int[] palette)
    {
        _view = view;
        _palette = palette;
        view.WindowChanged += () => { _dirty = true; Invalidate(); };
        view.ScopeColumn = PresenterColumn;
        view.ScopePresent = PresenterTick;
        view.ScopeStopped = PresenterStopped;
    }

    /// Theme switch: swap the palette, picture data stays.
    public void SetPalette(int[] palette) { _palette = palette; }

    /// Shifts the displayed axis and data by the IQ base (XIT when receiving),
    /// so the loupe line stays where it is.
    public void ShiftBase(double deltaHz)
    {
        static void Sh(float[] a, int by, float fill) {
            // With a positive by the contents move toward higher indices and the first by entries
            // are filled. Array.Copy handles the overlapping range.
            if (by > 0) { Array.Copy(a, 0, a, by, a.Length - by); Array.Fill(a, fill, 0, by); }
            else if (by < 0) { Array.Copy(a, -by, a, 0, a.Length + by); Array.Fill(a, fill, a.Length + by, -by); }
        }
        BaseHz += deltaHz;
        int h = _trace.Length;
        // With fewer than two rows there is nothing to move, so only the base changes.
        if (h < 2 || deltaHz == 0) { Invalidate(); return; }
        // The base shift is converted to rows. Example: h 501 over 50000 Hz with a delta of 1000
        // Hz gives 10 rows. A positive delta moves the data down, toward lower offsets.
        int dy = (int)Math.Round(deltaHz * (h - 1) / Math.Max(1e-9, MaxHz - MinHz));
        // A shift of the full height or more leaves nothing to keep.
        if (Math.Abs(dy) >= h) { Clear(); return; }
        Sh(_trace, dy, 0);
        Sh(_peak, dy, 0);
        // Linear power 1 is 0 dB, which matches the 0 filled into the trace and peak rows.
        Sh(_avgLin, dy, 1);
        // The presenter ring is touched only by the presenter thread. DrainCmds runs the shift
        // there before the next column or tick.
        if (_pres) {
            // Runs on the UI thread, the presenter works on its own copies of
            // the data – hand over.
            _pcmd.Enqueue(() => PresShift(dy));
        }
        if (_wf is { } src) {
            var dst = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // Copies into a new bitmap cleared black, so the rows left vacant by the shift show
            // black.
            using (var g = Graphics.FromImage(dst)) { g.Clear(Color.Black); g.DrawImageUnscaled(src, 0, dy); }
            src.Dispose();
            _wf = dst;
        }
        _dirty = true;
        Invalidate();
    }

    public void Clear()
    {
        _trace = Array.Empty<float>(); _peak = Array.Empty<float>(); _avgLin = Array.Empty<float>();
        _lastT = double.NaN;
        _first = true;
        _wf?.Dispose(); _wf = null; _wfN = 0; _shownK = -1;
        if (_pres) { _pcmd.Enqueue(PresClear); }
        Invalidate();
    }

    double HzOfY(double y) => MaxHz - y / Math.Max(1, Height - 1) * (MaxHz - MinHz);
    float YOf(double hz) => (float)((MaxHz - hz) / Math.Max(1e-9, MaxHz - MinHz) * (Height - 1));

    public void AddSpectrum(WaterfallFrame f)
    {
        EnsurePresenter();
        int h = Math.Max(1, Height);
        // A height change reallocates the arrays and restarts the averaging.
        if (_trace.Length != h) { _trace = new float[h]; _peak = new float[h]; _avgLin = new float[h]; _first = true; }
        if (_col.Length != h) _col = new float[h];
        var col = _col;
        for (int r = 0; r < h; r++) col[r] = float.NaN;
        double scale = (h - 1) / Math.Max(1e-9, MaxHz - MinHz);
        for (int k = 0; k < f.Length; k++) {
            double hz = f.FirstBinHz + k * f.BinHz;
            if (hz < MinHz || hz > MaxHz) continue;
            // Row 0 is MaxHz at the top. Example: h 500 over 50000 Hz gives scale 0.00998, so 0 Hz
            // lands in row 249. When several bins share a row, the strongest one is kept.
            int r = (int)((MaxHz - hz) * scale);
            if (r < 0 || r >= h) continue;
            float v = f.Rel[k];
            if (float.IsNaN(col[r]) || v > col[r]) col[r] = v;
        }
        // When rows outnumber bins, an empty row takes the value of the row above.
        for (int r = 1; r < h; r++) if (float.IsNaN(col[r])) col[r] = col[r - 1];
        // Rows above the first bin have no row to copy from and get level 0.
        for (int r = 0; r < h; r++) if (float.IsNaN(col[r])) col[r] = 0;

        SpectrumSmoother.Update(col, _trace, _peak, h, 1f, 0.4f, _first);

        // Averaging by time, not by line: alpha from the elapsed time.
        double dt = double.IsNaN(_lastT) ? 0 : f.TimeSec - _lastT;
        _lastT = f.TimeSec;
        // Alpha comes from elapsed time, so the smoothing does not depend on the line rate.
        // Example: dt 0.05 s with tau 0.3 s gives 1 - e^(-0.167) ≈ 0.15. A first line, "Off", a
        // non-positive dt or a gap over 2 s takes the raw line.
        float alpha = _first || _tau <= 0 || dt <= 0 || dt > 2 ? 1f : (float)(1 - Math.Exp(-dt / _tau));
        if (_first) alpha = 1f;
        var lin = _avgLin;
        for (int r = 0; r < h; r++) {
            // The level is in dB and is averaged as linear power, 10^(dB/10).
            float p = MathF.Pow(10f, col[r] * 0.1f);
            lin[r] = alpha >= 1f ? p : lin[r] + alpha * (p - lin[r]);
            // The floor of 1e-6 (-60 dB) keeps Log10 away from zero.
            _trace[r] = 10f * MathF.Log10(Math.Max(lin[r], 1e-6f));
        }
        _first = false;

        // With a presenter the ring lives on the surface window, this one only
        // draws the spectrum and the overlays.
        if (_pres) {
            if (TraceWidth > 0) _dirty = true;
            return;
        }

        // Spectrum only needs no waterfall ring.
        if (_mode == ScopeMode.SpecOnly) { _dirty = true; return; }

        // The ring bitmap is WfWidth + RingMargin wide: OnPaint shows the
        // range ending at the shown column while new columns are written
        // ahead of it, so the margin keeps the writer off the columns drawn.
        int wow = WfWidth + RingMargin;
        if (_wf is null || _wf.Height != h || _wf.Width != wow) {
            _wf?.Dispose();
            _wf = new Bitmap(wow, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using var bg = Graphics.FromImage(_wf); bg.Clear(Color.Black);
            _wfTs = new double[wow]; _wfN = 0; _shownK = -1;
        }

        int dcol = (int)(_wfN % wow);
        if (_palette.Length > 0) {
            var bd = _wf.LockBits(new Rectangle(dcol, 0, 1, h),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try {
                int stride = bd.Stride;
                unsafe {
                    var scan = (byte*)bd.Scan0;
                    int max = _palette.Length - 1;
                    float scl = max / Math.Max(5f, RangeDb);
                    for (int r = 0; r < h; r++) {
                        // The relative level is mapped to a palette index, with -2 dB at index 0.
                        // Example: 256 entries and RangeDb 30 give scl 8.5, so 10 dB maps to index
                        // 102 and 28 dB or more to 255. RangeDb is held to at least 5 dB.
                        int idx = (int)((col[r] + 2) * scl);
                        *(int*)(scan + (long)r * stride) = _palette[idx < 0 ? 0 : idx > max ? max : idx];
                    }
                }
            } finally { _wf.UnlockBits(bd); }
        }
        // Column times are kept nondecreasing, so ShownColumn can search
        // them binary.
        _wfTs[dcol] = _wfN > 0 ? Math.Max(f.TimeSec, _wfTs[(int)((_wfN - 1) % wow)]) : f.TimeSec;
        _wfN++;
        // With TickAt driving the display, the waterfall repaints when the shown column changes
        // (see TickAt). A new line alone only matters for a visible spectrum.
        if (!_timed || TraceWidth > 0) _dirty = true;
    }

    /// Latest written column whose time is at or before `t` (NaN: the newest).
    /// The times in `_wfTs` are nondecreasing, so a binary search over the
    /// last RingMargin columns finds it; older times fall back to the oldest
    /// searched column.
    long ShownColumn(double t)
    {
        long n = _wfN;      // columns written so far (column n - 1 the newest)
        long wow = _wfTs.Length;
        if (n <= 0 || wow == 0) return -1;
        // The search covers only the last RingMargin columns. right is the lower bound, and it is
        // returned even when its time is after t.
        long left = n - 1, right = Math.Max(0, n - 1 - RingMargin);
        if (double.IsNaN(t) || _wfTs[(int)(left % wow)] <= t) return left;
        if (_wfTs[(int)(right % wow)] <= t) {
            while (left - right > 1) {
                long mid = right + (left - right) / 2;
                if (_wfTs[(int)(mid % wow)] <= t) right = mid; else left = mid;
            }
        }
        return right;
    }

    public void TickAt(double displayTimeSec)
    {
        _timed = true;
        // Invalidates only when the playhead reaches another column, not on every tick.
        if (_mode != ScopeMode.SpecOnly && ShownColumn(displayTimeSec) != _shownK) _dirty = true;
        _tickTime = displayTimeSec;
        Tick();
    }

    /// Invalidates only when something changed since the last paint.
    public void Tick()
    {
        if (_dirty) { _dirty = false; Invalidate(); }
    }

    readonly Font _snrFont = new("Segoe UI", 8.5f);
    /// Axis of the spectrum-only scope, 0..40 dB – a display range for SNR
    /// peaks, not an input threshold.
    public const float SpecSnrMaxDb = 40f;

    /// Colours of the SNR scale labels of the spectrum-only scope.
    public static readonly Color SnrLabelColor = Color.FromArgb(138, 155, 176);
    public static readonly Color SnrLabelOutline = Color.FromArgb(16, 12, 0);
    readonly Font _snrFontBold = new(MainForm.SemiboldFamily, 8.5f);

    /// Loupe ribbon and edge colours.
    internal static readonly Color LupeBarColor = Color.FromArgb(176, 28, 168, 28);
    internal static readonly Color LupeEdgeColor = Color.FromArgb(220, 36, 190, 36);
    static readonly SolidBrush LupeBarBrush = new(LupeBarColor);
    static readonly Pen LupeEdgePen = new(LupeEdgeColor, 1f) { DashStyle = DashStyle.Dot };

    /// Transmitter-frequency line of the strip: red, with a left-pointing
    /// triangle on the axis.
    static readonly Pen TrxPen = new(System.Drawing.Color.FromArgb(0xFF, 0x3C, 0x3C), 2);
    static readonly SolidBrush TrxTriBrush = new(System.Drawing.Color.FromArgb(0xEB, 0x23, 0x23));

    // Spectrum fill, peak and trace colours.
    static readonly SolidBrush FillBrush = new(Color.FromArgb(40, 100, 50));
    static readonly Pen PeakPen = new(Color.FromArgb(150, 200, 200, 90));
    static readonly Pen TracePen = new(Color.FromArgb(130, 230, 130));
    static readonly Pen GridPen = new(Color.FromArgb(StyleA1.ScaleFine.Item1, StyleA1.ScaleFine.Item2, StyleA1.ScaleFine.Item3)) { DashStyle = DashStyle.Dot };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        int h = Height;
        int Tx = TraceX, Tw = TraceWidth;
        long t0 = Stopwatch.GetTimestamp();
        EnsurePresenter();
        // The ring is drawn only when it was built for the current width. After a resize nothing
        // shows until AddSpectrum rebuilds it.
        if (!_pres && _wf is not null && WfWidth > 0 && _wf.Width == WfWidth + RingMargin) {
            int wfw = WfWidth, wow = _wf.Width;
            long k2 = ShownColumn(_timed ? _tickTime : double.NaN);
            if (k2 >= 0) {
                PaintStats.AddStep(_shownK < 0 ? 0 : k2 - _shownK);
                _shownK = k2;
                // This is the ring column shown at the left edge, so that the window ends at k2.
                // The double modulo handles a negative k2 - wfw + 1. Example: wfw 100, wow 164, k2
                // 30 gives -69, then left 95. Columns 95..163 (never written, so black) go to x
                // 0..68, and the second draw puts columns 0..30 at x 69..99.
                int left = (int)(((k2 - wfw + 1) % wow + wow) % wow);
                var clip = g.Clip;
                g.SetClip(new Rectangle(0, 0, wfw, h));
                g.DrawImageUnscaled(_wf, -left, 0);
                if (left + wfw > wow) g.DrawImageUnscaled(_wf, wow - left, 0);
                g.Clip = clip;
                // The Clip getter returns a copy, so it is disposed after being restored.
                clip?.Dispose();
            }
        }

        // Spectrum – not in waterfall-only mode; the waterfall then runs over
        // the full width.
        if (Tw > 0 && _trace.Length == h && h > 1) {
            // Spectrum only gets a dB grid matching its scale labels.
            bool spec = _mode == ScopeMode.SpecOnly;
            // Spectrum only uses a fixed 0..40 dB axis. Otherwise the axis shows RangeDb plus 10
            // dB of headroom.
            float spanDb = spec ? SpecSnrMaxDb : RangeDb + 10f;
            if (spec) {
                // Grid lines fall at 0, 10, 20, 30 and 40 dB.
                for (float g0 = 0; g0 <= SpecSnrMaxDb; g0 += 10) {
                    float x = Tx + 1 + g0 / spanDb * (Tw - 4);
                    g.DrawLine(GridPen, x, 0, x, h);
                }
            }
            // Two extra points close the fill polygon back along the left edge.
            if (_pts.Length != h + 2) { _pts = new PointF[h + 2]; _pk = new PointF[h]; _ln = new PointF[h]; }
            var pts = _pts; var pk = _pk;
            for (int y = 0; y < h; y++) {
                float v = Math.Clamp(_trace[y], 0, spanDb);
                float p = Math.Clamp(_peak[y], 0, spanDb);
                pts[y] = new PointF(Tx + 1 + v / spanDb * (Tw - 4), y);
                pk[y] = new PointF(Tx + 1 + p / spanDb * (Tw - 4), y);
            }
            pts[h] = new PointF(Tx, h - 1); pts[h + 1] = new PointF(Tx, 0);
            g.FillPolygon(FillBrush, pts);
            g.DrawLines(PeakPen, pk);
            // The trace line is drawn without the two closing points, so it gets its own copy of
            // the first h points.
            Array.Copy(pts, _ln, h);
            g.DrawLines(TracePen, _ln);
        }
        DrawOverlays(g, h, Tx, Tw);
        if (Tw > 0 && _mode == ScopeMode.SpecOnly) DrawSnrLabels(g, Tx, Tw, h);
        if (_pres) PresOverlay(h, Tx, Tw);
        (_pres ? UiPaintStats : PaintStats).AddPaint((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
    }

    /// The marks drawn over the strip – by OnPaint directly, and into the
    /// overlay bitmap of the presenter (there without the axis).
    void DrawOverlays(Graphics g, int h, int tx, int tw, bool axis = true)
    {
        // Region shading and scale bar only with the kHz option.
        var ar = ShowKHz ? CwMarking.Ranges(_cwRegion, BaseHz, MinHz, MaxHz, YOf) : new List<(float, float)>();
        CwMarking.Shade(g, ar, 0, AxisX, h);
        if (axis) g.DrawImageUnscaled(Axis(h), AxisX, 0);
        CwMarking.ScaleBar(g, ar, AxisX + AxisW - 4, 4, h);

        if (Markers is not null) {
            foreach (var (hz, _, cq, col, _) in Markers()) {
                if (hz < MinHz || hz > MaxHz) continue;
                float y = YOf(hz);
                // Marks go at the left edge of the spectrum, or just left of the axis when there
                // is no spectrum.
                float x = tw > 0 ? tx : AxisX - 12;
                g.FillRectangle(MarkerBrush(col), x + 1, y - 1, cq ? 10 : 7, cq ? 3 : 2);
            }
        }

        if (_view is not null) {
            var win = _view.Window;
            float wTop = YOf(win.TopHz), wBot = YOf(win.BottomHz);
            int ax = AxisX;
            // Everything outside the loupe gets darkened.
            if (_dim > 0) {
                // Maps the percentage to alpha, so 25 % gives 64.
                using var dim = new SolidBrush(Color.FromArgb((int)Math.Round(255.0 * _dim / 100), 0, 0, 0));
                if (wTop > 0) g.FillRectangle(dim, 0, 0, ax, wTop);
                if (wBot < h) g.FillRectangle(dim, 0, wBot, ax, h - wBot);
            }
            // The loupe as an opaque ribbon on the axis, dotted edges across
            // the strip.
            int loupeTop = (int)Math.Round(Math.Min(wTop, wBot));
            int loupeBot = (int)Math.Round(Math.Max(wTop, wBot));
            // At least 2 px high, so a very narrow loupe stays visible.
            g.FillRectangle(LupeBarBrush, ax, loupeTop, AxisW, Math.Max(2, loupeBot - loupeTop));
            if (ax > 1) {
                g.DrawLine(LupeEdgePen, 0, loupeTop, ax - 1, loupeTop);
                g.DrawLine(LupeEdgePen, 0, loupeBot, ax - 1, loupeBot);
            }
            // Geometry for tests.
            if (axis) {
                TestLupeBar = new Rectangle(ax, loupeTop, AxisW, Math.Max(2, loupeBot - loupeTop));
                TestLupeEdges = (loupeTop, loupeBot, ax);
            }
            double trxHz = _view.TrxLineHz;
            if (!double.IsNaN(trxHz) && trxHz >= MinHz && trxHz <= MaxHz) {
                float y = YOf(trxHz);
                g.DrawLine(TrxPen, 0, y, ax, y);
                // A left-pointing triangle with its tip one pixel inside the strip.
                var tri = new PointF[] { new(ax - 1, y), new(ax + 8, y - 6), new(ax + 8, y + 6) };
                // Antialiasing is on only for the triangle, and the mode is reset for the drawing
                // that follows.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillPolygon(TrxTriBrush, tri);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            }
        }
    }

    Bitmap Axis(int h)
    {
        // The labels show the absolute frequency in kHz (base added) or the
        // offset in Hz. The bitmap is cached until its key changes.
        var key = (h: Math.Max(1, h), min: MinHz, max: MaxHz, @base: BaseHz, unit: ShowKHz);
        // AxisW is not part of the key, but it changes only with the key values it is derived
        // from.
        if (_axis is not null && key == _axisKey) return _axis;
        _axisKey = key;
        if (_axis is null || _axis.Height != key.h || _axis.Width != AxisW) {
            _axis?.Dispose();
            _axis = new Bitmap(AxisW, key.h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        }
        using var g = Graphics.FromImage(_axis);
        var back = Color.FromArgb(StyleA1.ScaleBack.Item1, StyleA1.ScaleBack.Item2, StyleA1.ScaleBack.Item3);
        g.Clear(back);
        double span = MaxHz - MinHz;
        // With a zero or negative span, only the background is drawn.
        if (span <= 0) return _axis;

        // Smallest label step that is at least 1.3 cap heights apart.
        int capH = _font.Height;
        double rowHz = span / Math.Max(1, key.h);
        double step = 1000;
        // The loop leaves step at the first candidate that is wide enough, or at 50000. Example:
        // 50000 Hz over 500 rows is 100 Hz a row. If capH were 15, the step would need 19.5 px,
        // and 2000 Hz (20 px) would be taken.
        foreach (double candidate in new double[] { 1000, 2000, 5000, 10000, 20000, 50000 })
            if ((step = candidate) / rowHz >= 1.3 * capH) break;
        // 1 kHz ticks are drawn as soon as they are at least four pixels
        // apart.
        double majorStep = 1000.0 / rowHz >= 4 ? 1000 : step;
        // At 100 Hz a row, 500 Hz is 5 px, so half-kHz ticks are used.
        bool use500 = 500.0 / rowHz >= 4;
        // At 100 Hz a row, 100 Hz is 1 px, too close, so minorStep falls back to 500.
        double minorStep = 100.0 / rowHz >= 3 ? 100 : use500 ? 500 : majorStep;

        double ofs = key.unit ? key.@base : 0;
        var lc = Color.FromArgb(138, 155, 176);
        var cc = Color.FromArgb(92, 108, 126);
        using var major = new Pen(lc, 1.6f);
        using var mid = new Pen(lc, 1.2f);
        using var minor = new Pen(cc, 1f);
        // The loop runs in label units (base added when ShowKHz is set), so ticks fall on round
        // absolute frequencies. YOf gets the offset back.
        for (double hz = Math.Ceiling((MinHz + ofs) / minorStep) * minorStep; hz <= MaxHz + ofs; hz += minorStep) {
            float y = YOf(hz - ofs);
            // hz is built by repeated addition. The tolerance of a tenth of the minor step absorbs
            // the drift the remainder would show.
            bool isMajor = Math.Abs(Math.IEEERemainder(hz, majorStep)) < minorStep / 10;
            bool isMid = !isMajor && use500 && Math.Abs(Math.IEEERemainder(hz, 500)) < minorStep / 10;
            g.DrawLine(isMajor ? major : isMid ? mid : minor, 0, y, isMajor ? 6 : isMid ? 4 : 2, y);
            if (isMajor && Math.Abs(Math.IEEERemainder(hz, step)) < minorStep / 10) {
                string label = key.unit ? Math.Round(hz / 1000).ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
                                        : hz.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
                int ty = (int)Math.Round(y - capH / 2f);
                // A label that would be cut off at the top or bottom is left out.
                if (ty >= 0 && ty + capH <= key.h)
                    TextRenderer.DrawText(g, label, _font, new Point(LabelX, ty), FreqColor, back, TextFormatFlags.NoPadding);
            }
        }
        return _axis;
    }

    /// SNR scale of the spectrum-only scope: outlined values next to their
    /// grid lines, from the highest down, each skipped if it would come
    /// closer than 3 pixels to the previous one; the "dB SNR" caption sits
    /// below the number row.
    void DrawSnrLabels(Graphics g, int tx, int tw, int h)
    {
        void Outlined(string t, Point p) {
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0)
                        TextRenderer.DrawText(g, t, _snrFontBold, new Point(p.X + dx, p.Y + dy),
                            SnrLabelOutline, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, t, _snrFontBold, p, SnrLabelColor, TextFormatFlags.NoPadding);
        }
        float span = SpecSnrMaxDb;
        int floor = int.MaxValue;
        int rows = 2, hitX0 = int.MaxValue, hitX1 = int.MinValue;
        foreach (int val in new[] { 40, 30, 20, 10, 0 }) {
            float hz = tx + 1 + val / span * (tw - 4);
            string t = val.ToString(System.Globalization.CultureInfo.InvariantCulture);
            int w = TextRenderer.MeasureText(g, t, _snrFontBold, Size.Empty, TextFormatFlags.NoPadding).Width;
            int lx = (int)hz + 2;
            // A label that would run past the right edge moves to the left of its grid line.
            if (lx + w > tx + tw - 1) lx = (int)hz - 2 - w;
            // floor is the left edge of the last label drawn. Labels go from 40 down, so a label
            // that would overlap it is skipped.
            if (lx + w + 1 >= floor - 3) continue;
            Outlined(t, new Point(lx, 2));
            var ms = TextRenderer.MeasureText(g, t, _snrFontBold, Size.Empty, TextFormatFlags.NoPadding);
            rows = Math.Max(rows, 2 + ms.Height);
            hitX0 = Math.Min(hitX0, lx);
            hitX1 = Math.Max(hitX1, lx + ms.Width);
            floor = lx - 1;
        }
        var su = TextRenderer.MeasureText(g, "dB SNR", _snrFontBold, Size.Empty, TextFormatFlags.NoPadding);
        // The caption is right-aligned but never starts left of tx + 3.
        int ux = Math.Max(tx + 3, tx + tw - 3 - su.Width);
        int uy = rows + 1;
        Outlined("dB SNR", new Point(ux, uy));
        TestSnrLabelRect = new Rectangle(ux, uy, su.Width, su.Height);
        TestSnrNumbersRect = hitX0 <= hitX1 ? Rectangle.FromLTRB(hitX0, 2, hitX1, rows) : Rectangle.Empty;
    }

    /// <summary>Geometry of the last paint, for tests.</summary>
    public Rectangle TestLupeBar { get; private set; }
    public (int Top, int Bot, int Axis) TestLupeEdges { get; private set; }
    public Rectangle TestSnrLabelRect { get; private set; }
    public Rectangle TestSnrNumbersRect { get; private set; }

    /// One brush per marker colour, not per mark; the cache is emptied when
    /// it grows past 64 entries.
    readonly Dictionary<int, SolidBrush> _markerBrushes = new();
    SolidBrush MarkerBrush(Color col)
    {
        int key = col.ToArgb();
        if (_markerBrushes.TryGetValue(key, out var b)) return b;
        // Once 64 colours are cached, all brushes are disposed and the cache starts over.
        if (_markerBrushes.Count >= 64) {
            foreach (var old in _markerBrushes.Values) old.Dispose();
            _markerBrushes.Clear();
        }
        return _markerBrushes[key] = new SolidBrush(col);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || _view is null) return;
        _down = true; _dragging = false;
        _downY = e.Y;
        Capture = true;
        // Where the click landed inside the loupe: while dragging, the grab
        // point stays there.
        var win = _view.Window;
        double hz = HzOfY(e.Y);
        // A grab outside the loupe uses an offset of 0, so the loupe centres on the cursor.
        _grabOffsetHz = hz >= win.BottomHz && hz <= win.TopHz ? win.CenterHz - hz : 0;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_down && _view is not null) {
            // Less than 3 px of movement still counts as a click, which tunes on release.
            if (!_dragging && Math.Abs(e.Y - _downY) >= 3) { _dragging = true; Cursor = Cursors.SizeNS; }
            if (_dragging) { _view.CenterOn(HzOfY(e.Y) + _grabOffsetHz); Invalidate(); }
            return;
        }
        string? tip = null;
        if (Markers is not null) {
            double hz = HzOfY(e.Y);
            double tol = (MaxHz - MinHz) / Math.Max(1, Height) * 4;
            // A mark counts as hit within four rows, converted to Hz.
            var hit = System.Linq.Enumerable.Where(Markers(), m => Math.Abs(m.Hz - hz) <= tol)
                .OrderBy(m => Math.Abs(m.Hz - hz))
                .Select(m => (m.Call, m.CQ, m.Hz, m.Tip))
                .FirstOrDefault();
            // With no hit, FirstOrDefault gives a tuple with a null call.
            if (hit is not (null, _, _, _))
                tip = $"{(hit.CQ ? "CQ " : "")}{hit.Call}  {FreqDisplay.KHz(BaseHz + hit.Hz)} kHz\n{hit.Tip}";
        }
        if (tip != _tipText) {
            _tipText = tip;
            if (tip is null) _tip.Hide(this);
            else _tip.Show(tip, this, e.X - StripWidth, e.Y + 14, 15000);
        }
        Cursor = Cursors.Hand;
    }

    /// Last text shown – so the tooltip is not reasserted with every
    /// mouse event, which would make it flicker.
    string? _tipText;

    bool _dragging, _down;
    int _downY;
    double _grabOffsetHz;

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_down) return;
        bool dragged = _dragging;
        _down = _dragging = false;
        Capture = false;
        Cursor = Cursors.Hand;
        if (!dragged && e.Button == MouseButtons.Left)
            FrequencyClicked?.Invoke(HzOfY(e.Y));
    }

    /// Wheel over the loupe: each notch steps the zoom, at most three steps
    /// per event.
    int _wheelAcc;

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Marking the wheel event handled keeps it from scrolling a parent.
        if (e is HandledMouseEventArgs h) h.Handled = true;
        // Partial deltas from fine-grained wheels add up until a full notch of 120 is reached. The
        // remainder is kept, and notches are used up even outside the loupe.
        _wheelAcc += e.Delta;
        int clicks = _wheelAcc / 120;
        if (clicks == 0) return;
        _wheelAcc -= clicks * 120;
        if (_view is null) return;
        var win = _view.Window;
        double hz = HzOfY(e.Y);
        if (hz >= win.BottomHz && hz <= win.TopHz) {
            // Wheel up (positive delta) gives a negative zoom step, at most three per event.
            _view.StepZoom(-Math.Sign(clicks) * Math.Min(3, Math.Abs(clicks)));
            _dirty = true; Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _tipText = null;
        _tip.Hide(this);
    }

    /// When hidden, WinForms fires VisibleChanged but no MouseLeave – the
    /// tooltip would otherwise stay.
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Visibility changes the On flag of the published geometry.
        if (!Visible) { _tipText = null; _tip.Hide(this); }
        PresPublish();
    }

    // Waterfall ring: RingMargin columns wider than the shown range (see
    // AddSpectrum). A column never written yet draws black.
    internal const int RingMargin = 64;
    Bitmap? _wf;
    long _wfN;          // columns written so far (the ring index is _wfN % width)

    // Presented time from TickAt; without a tick the newest column is shown.
    double _tickTime = double.NaN;
    bool _timed;

    // --- Presenter: own child window over the waterfall rect. The ring lives
    // in a DIB and is blitted straight to the window DC from the timer thread
    // (PresenterTick). Overlays are drawn on the UI thread into a bitmap and
    // swapped in under `_povLock`. ---
    volatile bool _pres;
    WaterfallSurface? _psurf;
    nint _phwnd;
    readonly object _phLock = new();              // _phwnd + rendering blit
    readonly System.Collections.Concurrent.ConcurrentQueue<Action> _pcmd = new();
    readonly PDib _pring = new();                  // ring, write order = column order
    readonly PDib _pback = new();                  // back buffer, fixed draw sequence per frame
    readonly PDib _povDib = new();                 // overlay, premultiplied 32 bpp

    // Overlay pixel buffers, premultiplied 32 bpp as GdiAlphaBlend expects.
    readonly object _povLock = new();
    int[] _povPx = Array.Empty<int>(), _povWork = Array.Empty<int>();

    long _prN;
    volatile PGeo? _prGeo;
    double[] _prTs = Array.Empty<double>();
    float[] _prCol = Array.Empty<float>();
    long _prShown = -1;
    long _prOvSeen = -1;

    /// Paint statistics of the UI-side paints while the presenter is active.
    public ScopePaintStats UiPaintStats { get; } = new();

    internal bool TestPresenterMode => _pres;
    internal Rectangle TestSurfaceBounds => _psurf?.Bounds ?? Rectangle.Empty;
    internal long TestPresenterColumns => Interlocked.Read(ref _prN);
    internal long TestPresenterShown => Interlocked.Read(ref _prShown);

    void EnsurePresenter()
    {
        // The surface is created once. Later calls only update its placement.
        if (_pres || _view is null || !_view.PresenterActive || IsDisposed) {
            if (_pres) PresPlace();
            return;
        }
        _psurf = new WaterfallSurface { Bounds = PresRect() };
        _psurf.HandleCreated += (s, _) => { lock (_phLock) _phwnd = ((Control)s!).Handle; };
        _psurf.HandleDestroyed += (_, _) => { lock (_phLock) _phwnd = IntPtr.Zero; };
        _psurf.Exposed += () => _pExposed = true;
        // The surface counts as idle until the presenter thread has built its ring.
        _psurf.Idle = () => _prGeo is null;
        Controls.Add(_psurf);
        _psurf.CreateControl();
        // HandleCreated may already have set the handle. Reading it again under the lock covers
        // both orders.
        lock (_phLock) _phwnd = _psurf.Handle;
        // The control's own waterfall ring is not used from here on.
        _wf?.Dispose(); _wf = null;
        _wfN = 0;
        _shownK = -1;
        _pres = true;
        PresPlace();
    }

    Rectangle PresRect() => new(0, 0, Math.Max(0, WfWidth), Math.Max(1, Height));

    void PresPlace()
    {
        if (_psurf is null) return;
        var r = PresRect();
        bool vis = r.Width > 0;
        if (_psurf.Bounds != r) _psurf.Bounds = r;
        if (_psurf.Visible != vis) _psurf.Visible = vis;
        PresPublish();
    }

    /// Presenter geometry published by the UI thread; the presenter thread
    /// rebuilds its ring when the size changes.
    volatile PGeo? _pgeo;
    sealed record PGeo(int W, int H, int Rw, double MinHz, double MaxHz, int[] Palette, float RangeDb, bool On);

    void PresPublish()
    {
        if (!_pres) return;
        int wf = WfWidth;
        // The presenter draws only with a nonzero width, a visible control and a palette.
        var g = new PGeo(wf, Math.Max(1, Height), wf + RingMargin, MinHz, MaxHz, _palette, RangeDb,
            On: wf > 0 && Visible && _palette.Length > 0);
        var old = _pgeo;
        // A new object is published only on change, so the presenter thread rebuilds its ring only
        // when the geometry really differs. Rw follows W because RingMargin is constant.
        if (old is null || old.W != g.W || old.H != g.H || old.MinHz != g.MinHz
            || old.MaxHz != g.MaxHz || old.Palette != g.Palette || old.RangeDb != g.RangeDb
            || old.On != g.On)
            _pgeo = g;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_pres) PresPlace();
    }

    // --- Presenter: overlay bitmap (loupe, marks, CW shading) ---

    Bitmap? _povBmp;
    (int W, int H, ScopeMode Mode, int Dim, int Cw, double Base, double Min,
     (double Max, bool Unit, double Top, double Bot, double Trx, long Mh, int Mc) Tail) _povKey;
    // Version of the published overlay pixels, and the "surface was exposed
    // since the last blit" flag of the presenter thread.
    long _povVer;
    volatile bool _pExposed;
    int _povW, _povH;

    void PresOverlay(int h, int tx, int tw)
    {
        PresPlace();
        int wf = WfWidth;
        if (wf <= 0 || h <= 0) return;
        var win = _view?.Window;
        long mh = 0;
        int mc = 0;
        if (_mode == ScopeMode.WfOnly && Markers is not null) {
            foreach (var m in Markers()) {
                // Marks enter the overlay key only in waterfall-only mode. In the other modes they
                // sit at the trace, outside the overlay bitmap.
                mh = unchecked(mh * 31 + (long)Math.Round(m.Hz) * 7 + (m.CQ ? 3 : 1) + m.Col.ToArgb());
                mc++;
            }
        }
        // The last field packs the mark count and the axis position into one key entry.
        var tail = (MaxHz, ShowKHz, win?.TopHz ?? 0.0, win?.BottomHz ?? 0.0, _view?.TrxLineHz ?? double.NaN,
            mh, mc * 1000 + AxisX);
        var myKey = (W: wf, H: h, Mode: _mode, Dim: _dim, Cw: _cwRegion, Base: BaseHz, Min: MinHz, Tail: tail);
        // The overlay is redrawn only when its inputs changed.
        if (myKey.Equals(_povKey) && _povBmp is not null) return;
        _povKey = myKey;
        if (_povBmp is null || _povBmp.Width != wf || _povBmp.Height != h) {
            _povBmp?.Dispose();
            _povBmp = new Bitmap(wf, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        }
        using (var g = Graphics.FromImage(_povBmp)) {
            g.Clear(Color.Transparent);
            DrawOverlays(g, h, tx, tw, axis: false);
        }
        if (_povWork.Length != wf * h) _povWork = new int[wf * h];
        var bd = _povBmp.LockBits(new Rectangle(0, 0, wf, h),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try {
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + y * bd.Stride, _povWork, y * wf, wf);
        } finally { _povBmp.UnlockBits(bd); }
        // The presenter reads _povPx under this lock. The version bump tells it to take the new
        // pixels.
        lock (_povLock) {
            // Swap the buffers; the presenter thread copies the published
            // pixels under the same lock.
            (_povPx, _povWork) = (_povWork, _povPx);
            _povW = wf; _povH = h; _povVer++;
        }
    }

    void PresDispose()
    {
        _povBmp?.Dispose(); _povBmp = null;
        // The DIBs are released here unless the view still runs the presenter.
        if (_view is null || !_view.PresenterActive) PresenterStopped();
    }

    void DrainCmds()
    {
        // A failing command is logged, and the rest of the queue still runs.
        while (_pcmd.TryDequeue(out var c)) { try { c(); } catch (Exception ex) { ZbLog.Ignored("BandScopeView.PresenterCmd", ex); } }
    }

    void PresClear()
    {
        if (_prGeo is not null && _pring.Dc != default)
            PDib.Fill(_pring.Bits, _pring.W * _pring.H, unchecked((int)0xFF000000));
        // _prN is written through Interlocked, the same way it is read from other threads.
        Interlocked.Exchange(ref _prN, 0);
        _prShown = -1;
        // Setting _pExposed makes the next tick blit even if nothing else changed.
        _pExposed = true;
    }

    /// Moves the ring rows by dy on the presenter thread; the vacated rows
    /// go black.
    unsafe void PresShift(int dy)
    {
        if (_pring.Dc == default || dy == 0) return;
        int w = _pring.W, h = _pring.H;
        if (Math.Abs(dy) >= h) { PresClear(); return; }
        var p = (int*)_pring.Bits;
        long keep = h - Math.Abs(dy);
        // Span.CopyTo handles the overlapping source and target, moving the rows down or up.
        if (dy > 0) new Span<int>(p, (int)keep * w).CopyTo(new Span<int>(p + (long)dy * w, (int)keep * w));
        else new Span<int>(p + (long)-dy * w, (int)keep * w).CopyTo(new Span<int>(p, (int)keep * w));
        // The byte offset of the vacated rows is the top dy rows when dy > 0, otherwise the rows
        // from keep on.
        PDib.Fill((nint)p + (nint)((dy > 0 ? 0 : keep) * w * 4), Math.Abs(dy) * w, unchecked((int)0xFF000000));
        _pExposed = true;
    }

    /// Presenter thread: writes one spectrum as a ring column, using the
    /// published geometry.
    internal unsafe void PresenterColumn(WaterfallFrame f)
    {
        DrainCmds();
        var g = _pgeo;
        if (g is null || !g.On) return;
        // A new ring size restarts the ring black, with its times and counts reset.
        if (_prGeo is null || _prGeo.Rw != g.Rw || _prGeo.H != g.H || _pring.Dc == default) {
            if (!_pring.Ensure(g.Rw, g.H)) return;
            PDib.Fill(_pring.Bits, g.Rw * g.H, unchecked((int)0xFF000000));
            _prTs = new double[g.Rw];
            Interlocked.Exchange(ref _prN, 0);
            _prShown = -1;
        }
        _prGeo = g;
        // Same mapping as AddSpectrum, only the target buffer differs.
        int h = g.H;
        if (_prCol.Length != h) _prCol = new float[h];
        var col = _prCol;
        for (int r = 0; r < h; r++) col[r] = float.NaN;
        double scale = (h - 1) / Math.Max(1e-9, g.MaxHz - g.MinHz);
        for (int k = 0; k < f.Length; k++) {
            double hz = f.FirstBinHz + k * f.BinHz;
            if (hz < g.MinHz || hz > g.MaxHz) continue;
            int r = (int)((g.MaxHz - hz) * scale);
            if (r < 0 || r >= h) continue;
            float v = f.Rel[k];
            if (float.IsNaN(col[r]) || v > col[r]) col[r] = v;
        }
        for (int r = 1; r < h; r++) if (float.IsNaN(col[r])) col[r] = col[r - 1];
        long n = _prN;
        int dcol = (int)(n % g.Rw);
        var px = (int*)_pring.Bits;
        int max = g.Palette.Length - 1;
        float sc = max / Math.Max(5f, g.RangeDb);
        // Each row of the ring DIB is Rw pixels wide (top-down, unpadded), so pixel (dcol, r) is
        // at r * Rw + dcol.
        for (int r = 0; r < h; r++) {
            // Here leading rows without a bin stay NaN, since there is no second pass as in
            // AddSpectrum. They draw as level 0.
            int idx = (int)(((float.IsNaN(col[r]) ? 0f : col[r]) + 2) * sc);
            px[(long)r * g.Rw + dcol] = g.Palette[idx < 0 ? 0 : idx > max ? max : idx];
        }
        // Nondecreasing like _wfTs – the binary search of PrShownColumn relies on it.
        _prTs[dcol] = n > 0 ? Math.Max(f.TimeSec, _prTs[(n - 1) % g.Rw]) : f.TimeSec;
        // The count is raised only after the column and its time are written.
        Interlocked.Exchange(ref _prN, n + 1);
    }

    /// Same search as ShownColumn, over the presenter ring.
    long PrShownColumn(double t)
    {
        long n = _prN;
        long rw = _prTs.Length;
        if (n <= 0 || rw == 0) return -1;
        long left = n - 1, right = Math.Max(0, n - 1 - RingMargin);
        if (double.IsNaN(t) || _prTs[left % rw] <= t) return left;
        if (_prTs[right % rw] <= t)
            while (left - right > 1) {
                long mid = right + (left - right) / 2;
                if (_prTs[mid % rw] <= t) right = mid; else left = mid;
            }
        return right;
    }

    /// Presenter thread, in step with the playhead.
    internal void PresenterTick(double displayTimeSec)
    {
        DrainCmds();
        var g = _prGeo;
        var pub = _pgeo;
        // When the published geometry differs from the ring, nothing is drawn until
        // PresenterColumn has rebuilt the ring.
        if (g is null || pub is null || !pub.On || pub.Rw != g.Rw || pub.H != g.H) return;
        nint hwnd;
        lock (_phLock) hwnd = _phwnd;
        if (hwnd == IntPtr.Zero) return;
        long shown = PrShownColumn(displayTimeSec);
        bool exposed = _pExposed;
        long ov = Interlocked.Read(ref _povVer);
        // A frame is skipped when the column, the overlay and the exposure are all unchanged.
        if (shown == _prShown && ov == _prOvSeen && !exposed) return;
        long t0 = Stopwatch.GetTimestamp();
        _pExposed = false;
        int w = g.W, h = g.H, rw = g.Rw;
        if (!_pback.Ensure(w, h)) return;
        // Fixed draw sequence: black, shown part of the ring, overlays.
        PDib.Fill(_pback.Bits, w * h, unchecked((int)0xFF000000));
        if (shown >= 0) {
            // The first column is the oldest one that fits the width, but never older than what
            // the ring still holds (_prN - rw). Example: w 100, rw 164, _prN 200, shown 199 gives
            // first 100 and cols 100. s0 is 100, so 64 columns come from the ring end and 36 from
            // its start.
            long last = shown, first = Math.Max(Math.Max(0, shown - (w - 1)), _prN - rw);
            int cols = (int)(last - first + 1);
            if (cols > 0) {
                // Columns are right-aligned. With only 30 columns written, dx0 is 70 and the left
                // 70 pixels stay black.
                int dx0 = w - cols, s0 = (int)(first % rw);
                int k1 = Math.Min(cols, rw - s0);
                // A range that wraps past the ring end is copied in two pieces.
                BitBlt(_pback.Dc, dx0, 0, k1, h, _pring.Dc, s0, 0, SRCCOPY);
                if (k1 < cols) BitBlt(_pback.Dc, dx0 + k1, 0, cols - k1, h, _pring.Dc, 0, 0, SRCCOPY);
            }
        }
        if (ov != _prOvSeen) {
            // Take over the pixels into the overlay DIB, so the per-frame
            // blend needs no copy.
            lock (_povLock) {
                _prOvAny = false;
                // The overlay is taken only when it has the same size as the ring window.
                // Otherwise no overlay is blended.
                if (_povW == w && _povH == h && _povPx.Length == w * h && _povDib.Ensure(w, h)) {
                    Marshal.Copy(_povPx, 0, _povDib.Bits, w * h);
                    _prOvAny = true;
                }
            }
            _prOvSeen = ov;
        }
        // GdiAlphaBlend takes BLENDFUNCTION packed into a uint: source-over op 0 and flags 0 in
        // the low bytes, constant alpha 255 in bits 16–23, and AC_SRC_ALPHA (1) in the top byte.
        // The per-pixel alpha of the premultiplied overlay is therefore used as it stands.
        if (_prOvAny && _povDib.W == w && _povDib.H == h)
            // Premultiplied source, overlay alpha per pixel.
            GdiAlphaBlend(_pback.Dc, 0, 0, w, h, _povDib.Dc, 0, 0, w, h, 0x01 << 24 | 255 << 16);
        // GdiFlush completes this thread's batched GDI calls before the result is copied to the
        // window.
        GdiFlush();
        lock (_phLock) {
            // If the surface was replaced after hwnd was read, the stale handle is not drawn to.
            if (_phwnd != hwnd) return;     // surface replaced in the meantime
            nint dc = GetDC(hwnd);
            if (dc == default) return;
            BitBlt(dc, 0, 0, w, h, _pback.Dc, 0, 0, SRCCOPY);
            ReleaseDC(hwnd, dc);
        }
        if (shown != _prShown) PaintStats.AddStep(_prShown < 0 || shown < 0 ? 0 : shown - _prShown);
        else PaintStats.AddStep(0);
        Interlocked.Exchange(ref _prShown, shown);
        PaintStats.AddPaint((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
    }

    bool _prOvAny;

    /// Releases the presenter DIBs and invalidates the surface window so it
    /// gets repainted.
    internal void PresenterStopped()
    {
        _pring.Free();
        _pback.Free();
        _povDib.Free();
        _prGeo = null;
        nint h;
        lock (_phLock) h = _phwnd;
        // The DIBs are gone, so the surface is invalidated to repaint on its own.
        if (h != IntPtr.Zero) InvalidateRect(h, IntPtr.Zero, false);
    }

    // DIB sections: 32 bpp system memory, BitBlt/GdiAlphaBlend copy straight
    // from it. Ring, back buffer and overlay each get their own.
    const uint SRCCOPY = 0x00CC0020;

    sealed class PDib
    {
        public nint Dc, Hbm, Old, Bits;
        public int W, H;
        public bool Ensure(int w, int h)
        {
            // A DIB of the same size is kept. Any other size frees the DIB and creates a new one.
            if (Dc != default && W == w && H == h) return true;
            Free();
            if (w <= 0 || h <= 0) return false;
            // A negative height makes a top-down DIB, so row r starts at Bits + r * W * 4.
            // PresenterColumn and PresShift both index it that way. At 32 bpp the rows need no
            // padding, so the stride is exactly W * 4. biSize 40 is the size of this header, and
            // biCompression 0 means uncompressed RGB.
            var bi = new BITMAPINFOHEADER { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            Hbm = CreateDIBSection(0, ref bi, 0, out Bits, 0, 0);
            if (Hbm == 0 || Bits == 0) {
                if (Hbm != 0) DeleteObject(Hbm);
                Hbm = Bits = 0;
                return false;
            }
            Dc = CreateCompatibleDC(0);
            Old = SelectObject(Dc, Hbm);
            W = w; H = h;
            return true;
        }
        public void Free()
        {
            if (Dc != default) { SelectObject(Dc, Old); DeleteDC(Dc); Dc = default; }
            if (Hbm != default) { DeleteObject(Hbm); Hbm = default; }
            Bits = Old = 0;
            W = H = 0;
        }
        public static unsafe void Fill(nint bits, int n, int v)
        {
            var p = (int*)bits;
            for (int i = 0; i < n; i++) p[i] = v;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER bmi, uint usage,
        out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] static extern bool BitBlt(nint dst, int x, int y, int w, int h,
        nint src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] static extern bool GdiAlphaBlend(nint dst, int x, int y, int w, int h,
        nint src, int sx, int sy, int sw, int sh, uint blend);
    [DllImport("gdi32.dll")] static extern bool GdiFlush();
    [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("user32.dll")] static extern bool InvalidateRect(nint hwnd, nint rect, bool erase);

    protected override void Dispose(bool disposing)
    {
        if (disposing) { PresDispose(); _wf?.Dispose(); _axis?.Dispose(); _font.Dispose(); _snrFont.Dispose(); _snrFontBold.Dispose(); _tip.Dispose(); }
        base.Dispose(disposing);
    }
}
