namespace DaldeLia.App;

using System.Collections.Concurrent;
using DaldeLia.Core;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;

/// <summary>Skimmer panel: scale | aligned call column | streamed waterfall. Two zones are kept so that a
/// row's text sits at the HEIGHT OF ITS FREQUENCY in the waterfall: the scale pane (frequency labels) and
/// the CallList-style call column (call + CW badge / RTTY logo). Together they have one height, and the
/// waterfall to their right is that same height — a trace at freqY(f) in the waterfall is the call at
/// freqY(f) in the column. Drag the divider between the call column and the waterfall to resize.</summary>
public sealed partial class SkimmerView : Control
{
    /// <summary>Un-freeze the pane: drop the frozen column and let every renderer resync to live.</summary>
    private void ReleaseFreeze()
    {
        _freezeKey = null;
        _frozen = null;
        _freezeLeft = false;
        _textDirty = true;
    }

    /// <summary>Word hit testing: the (maximal spaceless run, row) under the point if row text
    /// was painted there. The Telnet/Text pane right-click menu acts on Words, not the whole line.</summary>
    public (DisplayRow Row, string Word)? WordAt(Point pt)
    {
        foreach (var (box, row, x, shown) in _wordHit)
        {
            if (!box.Contains(pt)) continue;
            var cw = Math.Max(1f, _charWidth);
            // The width is floored at 1 so a zero or unmeasured char width cannot divide by zero.
            int i = (int)Math.Floor((pt.X - x) / cw);
            // A space or an out-of-range index yields null. Only the first box containing the
            // point is tried.
            if (i < 0 || i >= shown.Length || shown[i] == ' ') return null;
            // Grows to the maximal spaceless run. For example, in "CQ DL1ABC" a hit at index 5
            // gives s=3, e=8, the word "DL1ABC".
            int s = i, e = i;
            while (s > 0 && shown[s - 1] != ' ') s--;
            while (e < shown.Length - 1 && shown[e + 1] != ' ') e++;
            return (row, shown.Substring(s, e - s + 1));
        }
        return null;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_txDrag)
        {
            _txDrag = false;
            Capture = false;
            // The drop point is clamped to [_minHz, _maxHz] before it is stored and reported.
            var hz = Math.Clamp(HzOfY(e.Y), _minHz, _maxHz);
            _txHz = hz;
            _forceFrame = true;
            TxDragged?.Invoke(hz, true);    // committed drag: retune now
        }
        else if (_dragDivider)
        {
            _dragDivider = false;
            Capture = false;
            if (_showText) { _wfWidth = WaterfallWidth; WaterfallWidthChanged?.Invoke(_wfWidth); }
            if (_dragKind == 2 && !_showText) CallColumnWidthChanged?.Invoke(_callColUser);
            if (_showText && _dragKind is 1 or 2) CallColumnTextWidthChanged?.Invoke(_callColUserText);
            if (_dragKind == 3) ScaleWidthChanged?.Invoke(_scaleW);
            LayoutWidthChanged?.Invoke();
            // Reset only after the events above have read which divider was dragged.
            _dragKind = 0;
            Invalidate();
        }
        else if (_panArmed)
        {
            // Drag pans the window by the grab point; a click with no real movement still recenters.
            bool wasPanning = _panning;
            _panning = _panArmed = false;
            Capture = false;
            Cursor = Cursors.Default;
            if (!wasPanning) ClickAt(e.Location);
        }
        else if (e.Button == MouseButtons.Left)
        {
            // Left-click anywhere recenters the window on that place.
            ClickAt(e.Location);
        }
        else if (e.Button == MouseButtons.Right)
        {
            foreach (var (box, row, key) in _callHit)
                if (box.Contains(e.Location)) { CallRightClicked?.Invoke(row, key, PointToScreen(e.Location)); return; }
            // Blank text cell over a call row: same context menu.
            if (e.X >= CallLeft && e.X < CallLeft + CallColWidth)
                CallColumnRightClicked?.Invoke(PointToScreen(e.Location));
            else
            {
                // Telnet/Text pane: the Word under the pointer gets the Station menu.
                if (TextRightClicked != null)
                {
                    DisplayRow onRow = null;
                    foreach (var (box, row, _, _) in _wordHit)
                        if (box.Contains(e.Location)) { onRow = row; break; }
                    if (onRow != null) { TextRightClicked(onRow, WordAt(e.Location)?.Word, PointToScreen(e.Location)); return; }
                }
                // Waterfall/gutter right-click: the same Station menu as the call column.
                var w = WordAt(e.Location);
                if (w != null) WordRightClicked?.Invoke(w.Value.Row, w.Value.Word);
            }
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && CallDoubleClicked != null)
        {
            // A double-click is two single clicks (Windows dbltime apart): the FIRST click moved +
            // refocused the pane, which moved the row out from under the pointer, so the second
            // click lands on a different row than it started on. When recent click 1 ran on this row,
            // use its row, not the one currently under the mouse.
            if (_firstCall is { } fc && Environment.TickCount64 - fc.Tick <= 2 * SystemInformation.DoubleClickTime)
            { _firstCall = null; CallDoubleClicked(fc.Row, fc.Key); return; }
            foreach (var (box, row, key) in _callHit)
                if (box.Contains(e.Location)) { CallDoubleClicked(row, key); break; }
        }
    }

    /// <summary>Click anywhere to recenter the window there: over a call row slides to that row (exactly
    /// the call column's single-click), over a row's text selects that row, over the waterfall selects the
    /// nearest row or the frequency.</summary>
    private void ClickAt(Point pt)
    {
        bool hit = false;
        // Cleared on every click so a double-click never reuses a row from an earlier, unrelated
        // click.
        _firstCall = null;
        foreach (var (box, row, key) in _callHit)
            if (box.Contains(pt)) { _firstCall = (row, key, Environment.TickCount64); CallClicked?.Invoke(row, key); hit = true; break; }
        // Parked vertically between two call rows with the arrow elsewhere: the ARROW's row is the one
        // being pointed at — ride it instead of jumping to a different call's frequency.
        if (!hit && ArrowRowAt(pt) is { } arrowRow)
            foreach (var (box, row, key) in _callHit)
                if (ReferenceEquals(row, arrowRow)) { CallClicked?.Invoke(row, key); break; }

        foreach (var (box, row) in _hit)
            if (box.Contains(pt)) { RowClicked?.Invoke(row); return; }

        if (WaterfallRect.Contains(pt) || InPanArea(pt))
        {
            double hz = HzOfY(pt.Y);
            // Plain click selects the AIM. If the nearest shown row lies close to the clicked frequency
            // OR its line is under the pointer, snap the aim to that row; otherwise just set a frequency.
            DisplayRow nearRow = null;
            if (_store != null)
                nearRow = _store.Rows.Where(r => r.Shown)
                    .OrderBy(r => Math.Abs(r.FrequencyHz - hz)).FirstOrDefault();
            // Snap to a row when it is within 60 Hz or its line is within 6 pixels. Otherwise the
            // click selects a bare frequency.
            if (nearRow != null && (Math.Abs(nearRow.FrequencyHz - hz) < 60
                                    || Math.Abs(YOf(nearRow.FrequencyHz) - pt.Y) <= 6)) RowClicked?.Invoke(nearRow);
            else FrequencyClicked?.Invoke(hz);
        }
    }

    /// <summary>Scale-zone wheel rides the host's LIVE wheel (ScaleTune): full travel, direction and rate all
    /// taken from the current knob value, so a negative scale plays true both ways and wheel+keyboard share
    /// one accumulator.</summary>
    public event Action<int, bool, bool> ScaleWheelTune;

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // CWT monitor tag wheel resizes TX+RX on the bar (wins over Centered: the bar owns its wheel).
        if (MonitorBwWheel != null && (_bwHover || InMonitorBar(e.Location))
            && MonitorBarRect() is { IsEmpty: false })
        {
            // Marks the wheel as consumed so it is not passed on to the parent.
            if (e is HandledMouseEventArgs hb) hb.Handled = true;
            _bwHover = true;                                         // stays while the hover timer re-checks
            _bwWheelAcc += e.Delta;
            // Integer division truncates toward zero and the remainder stays in the accumulator.
            // With acc 100 and delta 60, the sum 160 gives k=1 and leaves 40. With -130, k=-1
            // leaves -10. Fine-grained wheels (delta 40) need three events per step.
            int k = _bwWheelAcc / 120;
            if (k == 0) return;
            _bwWheelAcc -= k * 120;
            MonitorBwWheel(k);
            return;
        }
        // Split CWT waterfall: the whole WATERFALL zone is the RX dial; the TX bar rides along (the
        // fixed-offset pair moves as a unit). Scale-zone wheel keeps the scale dial for full range.
        if (SplitWheel && TxWheelTune != null
            && WheelZones.Zone(true, false,
                e.X >= 0 && e.X < AxisX, false,
                e.X >= AxisX && e.X < AxisX + ScaleWidth) == WheelZone.Waterfall)
        {
            if (e is HandledMouseEventArgs hw) hw.Handled = true;
            _txWheelAcc += e.Delta;
            int k = _txWheelAcc / 120;
            if (k == 0) return;
            _txWheelAcc -= k * 120;
            var m = ModifierKeys;
            TxWheelTune(k, (m & Keys.Shift) != 0, (m & Keys.Control) != 0);
            return;
        }
        // Scale zone: the LIVE wheel (normal direction over RWT — no inversion; full range on a dial).
        if (e.X >= AxisX && e.X < AxisX + ScaleWidth && ScaleWheelTune != null)
        {
            if (e is HandledMouseEventArgs hs) hs.Handled = true;
            _scaleWheelAcc += e.Delta;
            int k = _scaleWheelAcc / 120;
            if (k == 0) return;
            _scaleWheelAcc -= k * 120;
            var m = ModifierKeys;
            ScaleWheelTune(k, (m & Keys.Shift) != 0, (m & Keys.Control) != 0);
            return;
        }
        // Ctrl+wheel PANS instead of zooming.
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // Only the sign of the delta is used: each event pans a tenth of the span whatever the
            // notch size.
            if (Window.Pan(Math.Sign(e.Delta) * Window.SpanHz / 10.0)) WindowMoved();
            return;
        }
        // Zoom: step to the next span preset when the window has presets, else scale Hz-per-pixel by
        // 1.25 per notch. Listeners follow via ZoomChanged.
        if (Window.SpanPresetHz > 0.0)
        {
            // Negated so that wheel-down (negative delta) steps the same way as a positive
            // StepZoom step and as the Hz-per-pixel path.
            if (Window.StepPreset(-Math.Sign(e.Delta)))
            {
                WindowMoved();
                ZoomChanged?.Invoke(Window.SpanPresetHz);
            }
        }
        else
        {
            // One notch up (delta +120) multiplies Hz-per-pixel by 0.8, zooming in. One notch down
            // multiplies it by 1.25.
            double factor = Math.Pow(1.25, -e.Delta / 120.0);
            double hzpp = Window.HzPerPixel;
            Window.SetHzPerPixel(hzpp * factor);
            // An unchanged value means SetHzPerPixel rejected or clamped the change, so no move or
            // ZoomChanged is raised.
            if (Window.HzPerPixel != hzpp)
            {
                WindowMoved();
                ZoomChanged?.Invoke(Window.HzPerPixel);
            }
        }
    }

    /// <summary>Zoom <paramref name="steps"/> (signed) via the programmatic buttons: the next/previous span
    /// PRESET when the window has one, otherwise the Hz-per-pixel zoom.</summary>
    public void StepZoom(int steps)
    {
        if (steps == 0) return;
        if (Window.SpanPresetHz > 0.0)
        {
            bool moved = false;
            // Any step that moved counts, so a partial move still fires ZoomChanged once.
            for (int i = 0; i < Math.Abs(steps); i++) moved |= Window.StepPreset(Math.Sign(steps));
            if (moved) { WindowMoved(); ZoomChanged?.Invoke(Window.SpanPresetHz); }
        }
        else
        {
            double hzpp = Window.HzPerPixel;
            Window.SetHzPerPixel(hzpp * Math.Pow(1.25, steps));
            if (Window.HzPerPixel != hzpp) { WindowMoved(); ZoomChanged?.Invoke(Window.HzPerPixel); }
        }
    }

    public static int[] BuildPalette(WaterfallPalette kind)
    {
        // (position, colour) stops, linearly interpolated. WinLog runs from near-black through deep
        // green to pale green; Fire runs black -> blue -> cyan -> yellow -> red -> white.
        (double pos, Color c)[] winlog =
        {
            (0,   Color.FromArgb(8, 11, 8)),
            (0.15, Color.FromArgb(18, 30, 20)), (0.35, Color.FromArgb(30, 75, 36)), (0.60, Color.FromArgb(40, 165, 52)),
            (0.85, Color.FromArgb(95, 240, 95)), (1.0, Color.FromArgb(220, 255, 220)),
        };
        (double pos, Color c)[] fire =
        {
            (0,   Color.Black),   (0.25, Color.FromArgb(0, 0, 160)), (0.5, Color.FromArgb(0, 200, 220)),
            (0.7, Color.Yellow),  (0.88, Color.Red), (1.0, Color.White),
        };
        var stops = kind == WaterfallPalette.Green ? winlog : fire;
        int[] pal = new int[256];
        for (int v = 0; v < 256; v++)
        {
            double p = v / 255.0;
            int s = 0;
            while (s < stops.Length - 2 && p > stops[s + 1].pos) s++;
            var (p0, c0) = stops[s]; var (p1, c1) = stops[s + 1];
            // For example, Fire with v=128 gives p ≈ 0.502, which falls in segment 0.5..0.7, so t
            // ≈ 0.0098.
            double t = (p - p0) / (p1 - p0);
            int R = (int)(c0.R + (c1.R - c0.R) * t), G = (int)(c0.G + (c1.G - c0.G) * t), B = (int)(c0.B + (c1.B - c0.B) * t);
            // Opaque ARGB. unchecked is needed because 0xFF000000 does not fit in a signed int.
            pal[v] = unchecked((int)0xFF000000) | (R << 16) | (G << 8) | B;
        }
        return pal;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Presenter FIRST (it legitimately reads the ring we are about to free), then the ring, then the
            // path's own overlay bitmap — a live Graphics over a freed handle is undefined.
            _loopRun = false;
            StopPresenter();
            DisposeTextFrames();
            DisposeRing();
            _scaleLayer?.Dispose();
            DisposeOverlay();
            _scaleFont.Dispose(); _scaleSmallFont.Dispose(); _textFont.Dispose(); _callFont.Dispose(); _callFontRegular.Dispose(); _textFontBold.Dispose(); _trxFont.Dispose(); _tip.Dispose(); _tipTimer.Dispose(); _tipWin?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Color.FromArgb throws for channels outside 0..255, so t must stay within [0, 1].
    /// </summary>
    private static Color Blend(Color a, Color b, float t) =>
        Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    /// <summary>Geometry the waterfall renderer reads. The previous capture is handed back while nothing it
    /// holds has changed, so back-to-back identical frames share ONE object.</summary>
    /// <param name="legacy">true = the UI-path snapshot (ring exactly as wide as the waterfall); false = the
    /// published geometry, whose ring carries RingMargin extra columns.</param>
    private WfGeo CaptureGeo(bool legacy)
    {
        var rect = WaterfallRect;
        int w = rect.Width, h = rect.Height;
        int ringW = legacy ? w : w + RingMargin;
        var prev = legacy ? _geoLegacy : _geoPub;
        // Exact comparisons on every field the renderer reads. Any change, including the window
        // version, yields a new object, so reference equality means identical geometry.
        if (prev != null && prev.W == w && prev.H == h && prev.RingW == ringW && prev.Top == Window.TopHz
            && prev.Hzpp == Window.HzPerPixel && prev.WinVersion == Window.Version && prev.MinHz == _minHz
            && prev.MaxHz == _maxHz && prev.Palette == _palette && prev.RangeDb == RangeDb
            && prev.FramesPerColumn == FramesPerColumn)
            return prev;
        var geo = new WfGeo
        {
            W = w, H = h, RingW = ringW, Top = Window.TopHz, Hzpp = Window.HzPerPixel, WinVersion = Window.Version,
            MinHz = _minHz, MaxHz = _maxHz, Palette = _palette, RangeDb = RangeDb, FramesPerColumn = FramesPerColumn
        };
        // Only the legacy capture is cached here. The published one is stored by PublishGeo.
        if (legacy) _geoLegacy = geo;
        return geo;
    }

    /// <summary>Publish the current geometry for the presenter and keep the surface on the waterfall
    /// rectangle, at the bottom of the z-order.</summary>
    private void PublishGeo()
    {
        var geo = CaptureGeo(false);
        // The reference is swapped only on change, so the presenter can detect new geometry by
        // reference alone.
        if (!ReferenceEquals(geo, _geoPub)) _geoPub = geo;
        if (_surface != null && !_surface.IsDisposed)
        {
            if (_surface.Bounds != WaterfallRect) _surface.Bounds = WaterfallRect;
            // The last child index is the bottom of the z-order. SendToBack is only called when
            // the surface is not already there.
            if (Controls.Count > 1 && Controls.GetChildIndex(_surface) != Controls.Count - 1) _surface.SendToBack();
        }
    }

    /// <summary>
    /// While the presenter runs, ring changes are queued for its thread instead of touching the
    /// ring from the UI thread; with no presenter they run inline.
    /// </summary>
    private void WfRun(Action a) { if (_presOn) _wfCmds.Enqueue(a); else a(); }
    private void ClearRing()
    {
        // Drop the ring (it is reallocated on the next write) and reset the writer and time map with it.
        DisposeRing();
        // -1 means no column has been written yet, so the next write starts the ring afresh.
        _writeX = -1;
        _accCount = 0;
        _hist.Clear();
        _bmpMap = null;                 // empty ring: no timestamp-copy until columns are written
        _colClock.Reset();
        // Bumping the epoch tells a presenter refill that started before the wipe not to continue
        // into the fresh ring.
        _ringEpoch++;                   // a presenter base-refill must not resume across the wipe
    }
    /// <summary>Ring bitmap of <paramref name="w"/> x <paramref name="h"/> 32-bit: a true DIB section
    /// (pixels at a known address) when the GDI object is available, else a plain managed bitmap (hbm 0).</summary>
    private Bitmap NewRingBitmap(int w, int h, out nint hbm)
    {
        hbm = 0;
        try
        {
            var bi = new BITMAPINFOHEADER
            {
                biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32  // top-down
            };
            hbm = CreateDIBSection(IntPtr.Zero, ref bi, 0, out nint bits, IntPtr.Zero, 0);
            if (hbm != 0 && bits != 0)
                return new Bitmap(w, h, w * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
        }
        catch (Exception e) { ZbLog.Ignored("SkimmerView.NewRingBitmap", e); }
        // Reached when the section failed or had no bits: free any half-made section so hbm is 0
        // exactly when the bitmap is managed.
        if (hbm != 0) { DeleteObject(hbm); hbm = 0; }
        return new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
    }
    private void DisposeRing()
    {
        _bmp?.Dispose(); _bmp = null;
        if (_bmpHbm != IntPtr.Zero) { DeleteObject(_bmpHbm); _bmpHbm = IntPtr.Zero; }
    }

    /// <summary>Align a FRESH ring bitmap with the writer's current column: shift so column _colN-1 lands at
    /// the writer's current position. Pure bookkeeping: no pixels, no locks.</summary>
    private void RingCreated() { _ringShift = _writeX - (_colN - 1); _ringEpoch++; }

    /// <summary>Ring position of column <paramref name="i"/>: the exact wrap the writer uses,
    /// minus the alignment shift. Non-negative for columns inside the ring margin.</summary>
    private int RingX(long i, int rw) { long x = (i + _ringShift) % rw; return (int)(x < 0 ? x + rw : x); }

    /// <summary>A column was committed at ring index _colN at column-TIME <paramref name="ts"/>.
    /// The ONLY way _colN advances — display and the time↔slot map therefore share ONE truth.</summary>
    private void ColumnWritten(double ts) { _colClock.AddColumn(_colN, ts); _colN++; }

    // ---------------- Display geometry + renderer ----------------
    public Func<WaterfallProcessor> WaterfallSource { get; set; }
    /// <summary>A presenter is running and owns the waterfall pixels.</summary>
    public bool PresenterActive => _presOn;
    /// <summary>Wall-second the last DISPLAYED column belongs to (NaN off-presenter): the
    /// call list's watch prediction uses the same newest-displayed clock the waterfall draws from.</summary>
    public double DisplayTimeSec => _presOn ? _colClock.TimeSec : double.NaN;
    internal FrameTake TestFrameSource { get; set; }
    // ---------------- Test / inspection accessors ----------------
    /// <summary>PresentCostMs = last composite cost; ColumnsWritten = _colN; the rest are ring geometry.
    /// Read-only mirrors for geometry verification.</summary>
    internal double PresentCostMs { get; private set; }
    internal long ColumnsWritten => _colN;
    internal bool PresenterAlive => _presThread?.IsAlive ?? false;
    internal int RingEpoch => _ringEpoch;
    internal string ModeName => PresentStats.Mode;

    /// <summary>Host-timebase forwarding: frames the presenter forwarded to the main loop through a
    /// ConcurrentQueue; the loop's pump drains them.</summary>
    public bool TryTakeForwarded(out WaterfallFrame f) => _fwd.TryDequeue(out f);

    /// <summary>Start the presenter: a waterfall surface child at the bottom of the z-order and a background
    /// thread that draws the waterfall onto it. The ZB_WF_MODE override "ui" (or no frame source) keeps
    /// drawing on the UI thread.</summary>
    private void StartPresenter()
    {
        var req = (Environment.GetEnvironmentVariable("ZB_WF_MODE") ?? "").Trim().ToLowerInvariant();
        // Any value other than "ui" or "gdi" is treated as "auto".
        _requested = (req == "ui" || req == "gdi") ? req : "auto";    // no env = the default (auto)
        // 'ui' forces UI-thread rendering; never start without a source or test frames, nor off
        // Windows (the presenter draws with gdi32/user32/dwmapi).
        if (_requested == "ui" || (WaterfallSource == null && TestFrameSource == null) || !OperatingSystem.IsWindows())
        { PresentStats.Mode = "ui"; return; }
        // The surface is a child of this control, sent to the bottom z-order so controls draw over it.
        _surface = new WaterfallSurface { Bounds = WaterfallRect };
        // The handle is read by the presenter thread, so every write goes through _hwndLock.
        _surface.HandleCreated += (s, _) => { lock (_hwndLock) _surfHwnd = ((Control)s).Handle; };
        _surface.HandleDestroyed += (_, _) => { lock (_hwndLock) _surfHwnd = IntPtr.Zero; };
        Controls.Add(_surface);
        _surface.SendToBack();
        // Every later child is pushed above the surface by sending the surface back again.
        ControlAdded += (_, e) => { if (!ReferenceEquals(e.Control, _surface)) _surface?.SendToBack(); };
        _surface.CreateControl();       // handle exists now
        // Set explicitly as well, once CreateControl has made the handle.
        lock (_hwndLock) _surfHwnd = _surface.Handle;
        // Recycle any frames left over from a previous mode.
        _pending.Clear(f => f.Release());
        // The geometry is published before _presOn and before the thread starts, so the first loop
        // pass already has geometry.
        _g = CaptureGeo(false);         // initial geo, before the presenter publishes
        _geoPub = _g;
        // From here on WfRun queues ring work for the presenter thread.
        _presOn = true;
        _presRun = true;
        _presThread = new Thread(PresentLoop) { IsBackground = true, Name = "RENRERA waterfall present", Priority = ThreadPriority.Normal };
        _presThread.Start();
    }
    private void StopPresenter()
    {
        _presRun = false;
        var pt = _presThread; _presThread = null;
        // A presenter that does not stop within 2 s is logged and left behind; shutdown carries
        // on.
        if (pt != null && !pt.Join(2000)) ZbLog.Ignored("SkimmerView.StopPresenter", new TimeoutException("presenter did not stop"));
        // Forwarded frames the host loop will never consume: recycle.
        while (_fwd.TryDequeue(out var f)) f.Release();
    }
}
