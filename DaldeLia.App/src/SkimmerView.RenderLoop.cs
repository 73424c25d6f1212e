/*
 * Renders a scrolling spectrum waterfall with a frequency scale and text overlays. UpdateMapping
 * works out which frame bins feed each screen row, and WriteColumn turns the per-row levels in
 * _acc into palette colours in the next column of a ring bitmap. DrawRing then draws that bitmap
 * from oldest to newest column. A background thread paces ticks from DwmFlush or a roughly 60 Hz
 * sleep and queues RenderFrame on the UI thread, allowing at most one queued tick at a time
 * through _framePending. RenderFrame decides whether to repaint only the waterfall rectangle or
 * the whole control, which redraws the cached scale and text layers.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using DaldeLia.Core.Display;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

public sealed partial class SkimmerView : Control
{
    #region FFT/WF DSP и колонка

    /// <summary>Карта «строка экрана → бины кадра»; перестраивается только при смене размера, кадра или окна.</summary>
    private void UpdateMapping(int h, WaterfallFrame f)
    {
        // The tuple key holds every input that affects the mapping, so a repeated call with the
        // same height, frame layout and window returns without recomputing.
        WfGeo geo = _g;
        var key = (h, f.Length, f.FirstBinHz, f.BinHz, geo.MinHz, geo.MaxHz, geo.WinVersion);
        // The length check forces a rebuild whenever the arrays don't match h, even if the key
        // compares equal.
        if (key == _mapKey && _k0.Length == h) return;
        _mapKey = key;
        // All five per-row arrays are reallocated together, so they always share length h.
        if (_k0.Length != h)
        {
            _k0 = new int[h];
            _k1 = new int[h];
            _frac = new float[h];
            _outside = new bool[h];
            _interpRow = new bool[h];
        }
        int bins = f.Length;
        double hzpp = geo.Hzpp;
        for (int y = 0; y < h; y++)
        {
            // Each row is sampled at its pixel centre (y + 0.5).
            double hz = geo.HzOfY(y + 0.5);
            _outside[y] = hz < geo.MinHz || hz > geo.MaxHz;
            double pos = (hz - f.FirstBinHz) / f.BinHz;
            // When a row covers no more than one bin, adjacent bins are interpolated. Example: pos
            // 10.3 gives k0 10, k1 11 and frac 0.3.
            _interpRow[y] = hzpp <= f.BinHz;
            if (_interpRow[y])
            {
                // строка уже бина: интерполяция между соседними бинами
                int k = (int)Math.Floor(pos);
                _k0[y] = Math.Clamp(k, 0, bins - 1);
                _k1[y] = Math.Clamp(k + 1, 0, bins - 1);
                _frac[y] = (float)Math.Clamp(pos - k, 0d, 1d);
            }
            else
            {
                // строка шире бина: диапазон бинов под строкой
                double half = hzpp / f.BinHz / 2d;
                _k0[y] = Math.Clamp((int)Math.Floor(pos - half), 0, bins - 1);
                // The lower clamp bound is _k0[y], so the range never ends before it starts.
                _k1[y] = Math.Clamp((int)Math.Ceiling(pos + half), _k0[y], bins - 1);
            }
        }
    }

    /// <summary>Пишет уровни строки в следующую колонку кольцевого буфера водопада.</summary>
    private unsafe void WriteColumn()
    {
        Bitmap bmp = _bmp;
        int h = bmp.Height;
        // A negative _writeX means no column has been written yet, so writing starts at 0.
        // Otherwise it advances and wraps; on an 800-pixel bitmap, 799 becomes 0.
        _writeX = _writeX < 0 ? 0 : (_writeX + 1) % bmp.Width;
        // Only the one-pixel-wide target column is locked, so Scan0 points at (_writeX, 0) and
        // each row sits one stride lower.
        BitmapData data = bmp.LockBits(new Rectangle(_writeX, 0, 1, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            byte* col = (byte*)data.Scan0;
            int[] palette = _g.Palette;
            int stride = data.Stride;
            int last = palette.Length - 1;
            int outsideArgb = unchecked((int)0xFF1C1E1C);   // точки вне окна
            const float floorDb = -2f;
            // Levels map linearly from floorDb over RangeDb onto the palette. RangeDb is held to
            // at least 5 so the scale stays finite. Example: 256 entries and a 60 dB range give
            // scale 4.25, so 28 dB maps to (30)*4.25, which is index 127.
            float scale = last / Math.Max(5f, _g.RangeDb);
            for (int y = 0; y < h; y++)
            {
                float v = _acc[y];
                int* px = (int*)(col + y * stride);
                // A NaN level marks a row outside the window, and such rows get the fixed colour
                // rather than a palette entry.
                if (float.IsNaN(v))
                {
                    *px = outsideArgb;
                }
                else
                {
                    // Levels below floorDb or beyond the range are clamped to the first or last
                    // palette entry.
                    int idx = (int)((v - floorDb) * scale);
                    *px = palette[idx < 0 ? 0 : idx > last ? last : idx];
                }
            }
        }
        finally
        {
            // UnlockBits sits in finally so the bitmap is never left locked if a write throws.
            bmp.UnlockBits(data);
        }
    }

    #endregion

    #region Отрисовка (шкала и водопад)

    /// <summary>Выводит кольцевой буфер: от самой старой колонки к самой свежей.</summary>
    private void DrawRing(Graphics g, Rectangle dst)
    {
        Bitmap bmp = _bmp;
        int w = bmp.Width;
        int h = bmp.Height;
        // The three graphics modes are saved here and restored at the end, so the caller's
        // Graphics state is unchanged.
        InterpolationMode oldInterp = g.InterpolationMode;
        PixelOffsetMode oldOffset = g.PixelOffsetMode;
        CompositingMode oldComp = g.CompositingMode;
        // Nearest-neighbour sampling, half-pixel offset and SourceCopy copy each column 1:1
        // without smoothing or alpha blending.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.CompositingMode = CompositingMode.SourceCopy;
        // The oldest column is the one after the last one written. Example: with w 800 and _writeX
        // 299, columns 300–799 are drawn first on the left, then 0–299, which puts the newest
        // column at the right edge.
        int oldest = (Math.Max(-1, _writeX) + 1) % w;
        int tail = w - oldest;
        // Before any column is written, oldest is 0 and the whole bitmap is drawn in one call.
        if (tail > 0)
            g.DrawImage(bmp, new Rectangle(dst.Left, dst.Top, tail, h), new Rectangle(oldest, 0, tail, h), GraphicsUnit.Pixel);
        if (oldest > 0)
            g.DrawImage(bmp, new Rectangle(dst.Left + tail, dst.Top, oldest, h), new Rectangle(0, 0, oldest, h), GraphicsUnit.Pixel);
        g.CompositingMode = oldComp;
        g.PixelOffsetMode = oldOffset;
        g.InterpolationMode = oldInterp;
    }

    /// <summary>Фоновый поток кадров: тикает по DwmFlush (или по таймеру ~60 Гц) и ставит рендер в очередь UI.</summary>
    public void StartRenderLoop()
    {
        // A second call while a loop thread exists does nothing.
        if (_loop != null) return;
        _loopRun = true;
        _loop = new Thread(() =>
        {
            bool useDwm = true;
            try
            {
                // Requests 1 ms system timer resolution so the fallback Sleep can hit frame
                // boundaries; timeEndPeriod after the loop undoes it.
                timeBeginPeriod(1u);
            }
            catch (Exception ex)
            {
                ZbLog.Ignored("SkimmerView.StartRenderLoop", ex);
            }
            Stopwatch sw = Stopwatch.StartNew();
            while (_loopRun)
            {
                if (useDwm)
                {
                    try
                    {
                        // DwmFlush blocks until the next composition. A nonzero result or an
                        // exception switches this thread to sleeping for the rest of its life.
                        if (DwmFlush() != 0) useDwm = false;
                    }
                    catch (Exception ex)
                    {
                        ZbLog.Ignored("SkimmerView.DwmFlush", ex);
                        useDwm = false;
                    }
                }
                if (!useDwm)
                {
                    // Sleeps until the next 16.667 ms multiple of loop time. Example: at 40 ms,
                    // ceil(2.4)*16.667 is 50.0, so the wait is 10 ms. A result of 0 becomes 1 ms.
                    int waitMs = (int)(Math.Ceiling(sw.Elapsed.TotalMilliseconds / 16.667) * 16.667 - sw.Elapsed.TotalMilliseconds);
                    Thread.Sleep(Math.Max(1, waitMs));
                }
                // _loopRun is checked again after waiting, so no tick is posted once a stop has
                // been requested.
                if (!_loopRun) break;
                // Only the thread that flips _framePending from 0 to 1 posts a tick. RenderFrame
                // resets the flag, so slow UI work drops ticks instead of piling them up in the
                // queue.
                if (Interlocked.CompareExchange(ref _framePending, 1, 0) == 0)
                {
                    // The post time is stored so RenderFrame can record the delay between posting
                    // and running on the UI thread.
                    Interlocked.Exchange(ref _postedTicks, Stopwatch.GetTimestamp());
                    try
                    {
                        // Without a window handle BeginInvoke can't be used, so the flag is
                        // cleared and a later tick retries.
                        if (IsHandleCreated)
                            BeginInvoke(new Action(RenderFrame));
                        else
                            _framePending = 0;
                    }
                    catch (Exception ex)
                    {
                        ZbLog.Ignored("SkimmerView.BeginInvoke", ex);
                        _framePending = 0;
                    }
                }
            }
            try
            {
                timeEndPeriod(1u);
            }
            catch (Exception ex)
            {
                ZbLog.Ignored("SkimmerView.StartRenderLoop", ex);
            }
        })
        {
            // A background thread does not keep the process alive on exit.
            IsBackground = true,
            Name = "RENRERA waterfall",
            Priority = ThreadPriority.Normal
        };
        _loop.Start();
        // The presenter is started after the loop thread.
        StartPresenter();
    }

    /// <summary>Один тик UI: статистика, гашение вспышек, проверка геометрии и решение — рисовать только водопад или весь контрол.</summary>
    private void RenderFrame()
    {
        try
        {
            long now = Stopwatch.GetTimestamp();
            TickStats.Tick(now * 1000d / Stopwatch.Frequency);
            long posted = Interlocked.Read(ref _postedTicks);
            if (posted > 0L)
                UiDelayStats.Add((now - posted) * 1000d / Stopwatch.Frequency);
            if (_presOn) PublishGeo();
            FrameTick?.Invoke();
            // Rows are released here only when the presenter is off.
            int released = _presOn ? 0 : ReleaseDue();
            _ticks++;
            if (_tickWatch.ElapsedMilliseconds >= 1000L)
            {
                // The tick rate is measured over windows of at least one second. The nominal frame
                // time is updated only for rates between 30 and 250 Hz; 59.8 rounds to 60, giving
                // 16.667 ms.
                VsyncHz = _ticks * 1000d / _tickWatch.ElapsedMilliseconds;
                _ticks = 0;
                _tickWatch.Restart();
                double hz = VsyncHz;
                if (hz > 30d && hz < 250d)
                    TickStats.NominalMs = 1000d / Math.Round(VsyncHz);
            }

            long ms = _clock.ElapsedMilliseconds;
            if (_flash.Count > 0)
            {
                // Expired keys are collected first because removing entries while enumerating the
                // dictionary would throw.
                _flashDone.Clear();
                foreach (var kv in _flash)
                    if (kv.Value.Until <= ms) _flashDone.Add(kv.Key);
                foreach (int key in _flashDone)
                {
                    _flash.Remove(key);
                    _textDirty = true;
                }
            }
            if (!_textDirty && TextGate.TakeDue(ms)) _textDirty = true;
            // A held freeze is released two seconds after it started once _freezeLeft is set.
            if (_freezeKey.HasValue && _freezeLeft && ms - _freezeSinceMs >= 2000L) ReleaseFreeze();

            if (!_presOn && _bmpMap.HasValue)
            {
                var map = _bmpMap.Value;
                double topHz = Window.TopHz;
                double hzpp = Window.HzPerPixel;
                int height = Window.Height;
                // If the window's top frequency, Hz per pixel or height differ from those stored
                // in _bmpMap, the geometry is captured again, Rewarp runs and a full frame is
                // forced.
                if (map.Item1 != topHz || map.Item2 != hzpp || map.Item3 != height)
                {
                    _g = CaptureGeo(true);
                    Rewarp();
                    _forceFrame = true;
                }
            }
            if (_presOn) UpdateOverlay(ms);
            PumpTextFrames();
            bool textPaint = TextNeedsPaint;
            // With throttling on and nothing urgent, only every (ThrottleLevel+1)-th tick paints;
            // level 2 paints one tick in three. The counter advances only when the earlier
            // conditions hold, because && short-circuits.
            bool skip = ThrottleLevel > 0 && !textPaint && !_scaleDirty && !_forceFrame
                        && ++_throttleN % (ThrottleLevel + 1) != 0;
            // A throttled tick that released rows sets _pendingRows, so those rows are painted on
            // a later tick.
            if (skip && released > 0)
            {
                _pendingRows = true;
                return;
            }
            // Without other triggers, a paint still happens if more than 500 ms have passed since
            // the last one.
            if (released > 0 || _pendingRows || textPaint || _scaleDirty || _forceFrame || ms - _lastFrameMs > 500L)
            {
                // A rows-only paint invalidates just the waterfall rectangle. Once more than 500
                // ms have passed since the last full paint, the next paint is full instead.
                bool rowsOnly = !textPaint && !_scaleDirty && !_forceFrame && ms - _lastFullMs <= 500L;
                _pendingRows = false;
                _forceFrame = false;
                _lastFrameMs = ms;
                if (rowsOnly)
                {
                    _paintFull = false;
                    Invalidate(WaterfallRect);
                    // Update paints the invalidated region synchronously, inside this tick.
                    Update();
                    return;
                }
                _lastFullMs = ms;
                _paintFull = true;
                // Refresh paints synchronously, so _paintFull is true only during this full paint.
                Refresh();
                _paintFull = false;
            }
        }
        finally
        {
            // The flag is cleared in finally so an exception can't stop the loop from posting
            // future ticks.
            _framePending = 0;
        }
    }

    private void Relayout()
    {
        // Marks both cached layers stale and forces the next tick to do a full paint.
        _textDirty = _scaleDirty = true;
        _forceFrame = true;
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The window height is updated before Relayout, so the layers are rebuilt against the new
        // size.
        Window.SetHeight(H);
        Relayout();
        WindowChanged?.Invoke();
    }

    /// <summary>Слой шкалы: деления, подписи частот, зоны вне расчёта, метка и полоса трансивера.</summary>
    private void RenderScaleLayer()
    {
        int h = H;
        var key = (h, Window.Version, _baseHz, _showKHz, _trxHz, _trxLabel, _cwRegion, _splitMarks);
        // The layer is redrawn only when marked dirty, missing, or when any input in the key has
        // changed.
        if (!_scaleDirty && _scaleLayer != null && object.Equals(key, _scaleKey)) return;
        _scaleKey = key;
        _scaleDirty = false;
        // The bitmap is replaced only when its size no longer matches; the old one is disposed
        // first.
        if (_scaleLayer == null || _scaleLayer.Height != h || _scaleLayer.Width != ScaleWidth)
        {
            _scaleLayer?.Dispose();
            _scaleLayer = new Bitmap(ScaleWidth, h, PixelFormat.Format32bppPArgb);
        }
        using Graphics g = Graphics.FromImage(_scaleLayer);
        Color back = Rgb(StyleA1.ScaleBack);
        g.Clear(back);
        double hzPerPx = Math.Max(1e-09, Window.HzPerPixel);
        int fontH = _scaleFont.Height;
        double labelStep = 1000d;
        // Picks the first label step whose pixel spacing is at least 1.15 font heights, falling
        // back to 50 kHz. Example: at 50 Hz/px with a 15 px font, 1000/50 = 20 ≥ 17.25, so labels
        // go every 1 kHz.
        foreach (double step in new double[] { 1000d, 2000d, 5000d, 10000d, 20000d, 50000d })
        {
            labelStep = step;
            if (step / hzPerPx >= 1.15 * fontH) break;
        }
        // Major ticks fall every kHz when a kHz spans at least 4 px; otherwise they follow the
        // label step.
        double majorStep = 1000d / hzPerPx >= 4d ? 1000d : labelStep;
        bool narrow = Window.SpanHz <= 5001d;
        bool half = 500d / hzPerPx >= 4d;
        // 100 Hz ticks need 2 px of spacing in narrow spans of 5001 Hz or less, and 3 px
        // otherwise. Failing that, ticks fall every 500 Hz if those are 4 px apart, or else on the
        // major step.
        double tickStep = 100d / hzPerPx >= (narrow ? 2 : 3) ? 100d : half ? 500d : majorStep;

        using var majorPen = new Pen(Rgb(StyleA1.Scale), 2f);
        using var halfPen = new Pen(Rgb(StyleA1.Scale), 1.4f);
        using var finePen = new Pen(Rgb(StyleA1.ScaleFine), narrow ? 1.2f : 1f);

        // In kHz mode BaseHz is added so ticks and labels show absolute frequency.
        double offset = ShowKHz ? BaseHz : 0d;
        double lo = Window.BottomHz + offset;
        double hi = Window.TopHz + offset;
        int fineLen = narrow ? 7 : 5;
        for (double v = Math.Ceiling(lo / tickStep) * tickStep; v <= hi; v += tickStep)
        {
            float y = YOf(v - offset);
            // Repeated addition of tickStep drifts, so multiples are tested with a tolerance of a
            // tenth of a tick step.
            bool major = Math.Abs(Math.IEEERemainder(v, majorStep)) < tickStep / 10d;
            bool mid = !major && half && Math.Abs(Math.IEEERemainder(v, 500d)) < tickStep / 10d;
            int len = major ? 14 : mid ? 9 : fineLen;
            g.DrawLine(major ? majorPen : mid ? halfPen : finePen, 0f, y, len, y);
            if (major && Math.Abs(Math.IEEERemainder(v, labelStep)) < tickStep / 10d)
            {
                string text = ShowKHz
                    ? Math.Round(v / 1000d).ToString("F0", CultureInfo.InvariantCulture)
                    : v.ToString("F0", CultureInfo.InvariantCulture);
                Font font = _scaleFont;
                Size size = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding);
                // A label too wide for the column is measured again in the small font.
                if (Gap + size.Width > ScaleWidth - 6)
                {
                    font = _scaleSmallFont;
                    size = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding);
                }
                int top = (int)Math.Round((double)(y - size.Height / 2f));
                // Labels are drawn only if they stay below MarkerCol and inside the layer height.
                if (top >= MarkerCol && top + size.Height <= h)
                    TextRenderer.DrawText(g, text, font, new Point(Gap, top), Rgb(StyleA2.Freq), back, TextFormatFlags.NoPadding);
            }
        }

        // зоны вне расчёта затемняются
        using (var outsideBrush = new SolidBrush(Color.FromArgb(12, 14, 12)))
        {
            // Because higher frequencies sit higher on screen, the band above _maxHz and the band
            // below _minHz are darkened.
            float yTop = YOf(_maxHz);
            float yBottom = YOf(_minHz);
            if (yTop > 0f) g.FillRectangle(outsideBrush, 0f, 0f, ScaleWidth, yTop);
            if (yBottom < h) g.FillRectangle(outsideBrush, 0f, yBottom, ScaleWidth, h - yBottom);
        }
        CwMarking.ScaleBar(g, BlockedYs(), ScaleWidth - 5, 5, h);

        string unit = ShowKHz ? "kHz" : "Hz";
        int unitW = TextRenderer.MeasureText(g, unit, _scaleSmallFont).Width;
        TextRenderer.DrawText(g, unit, _scaleSmallFont, new Point(Math.Max(0, ScaleWidth - unitW - 2), 1), Rgb(StyleA2.Freq), back);

        // _trxBlock is cleared first, so it stays empty when the transceiver mark is off-screen.
        _trxBlock = RectangleF.Empty;
        if (!TrxVisible) return;
        float trxY = YOf(_trxHz);
        const float markX = 0.5f;
        // With a passband, a translucent band from TrxPassHi to TrxPassLo is drawn instead of the
        // triangle marker. It is at least 2 px tall and is clipped to the layer.
        if (HasPassband)
        {
            float top = Math.Max(0f, YOf(TrxPassHi));
            float bottom = Math.Min(h, YOf(TrxPassLo));
            var band = new RectangleF(1f, top, Math.Max(8, ScaleWidth - 7), Math.Max(2f, bottom - top));
            using (var fill = new SolidBrush(Color.FromArgb(PassbandAlpha, 235, 35, 35)))
                g.FillRectangle(fill, band);
            using (var edge = new Pen(Color.FromArgb(200, 255, 235, 235), 1f))
                g.DrawRectangle(edge, band.X, band.Y, band.Width - 1f, band.Height - 1f);
        }
        else
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PointF[] tri = Tri(markX, trxY, markX + 13f, trxY - 8f, trxY + 8f);
            // Split marks change the triangle's fill and outline colours.
            g.FillPolygon(CachedBrush(_splitMarks ? Color.FromArgb(255, 220, 0) : Color.FromArgb(235, 35, 35)), tri);
            g.DrawPolygon(CachedPen(_splitMarks ? Color.FromArgb(90, 70, 0) : Color.FromArgb(255, 235, 235), 1f), tri);
            g.SmoothingMode = SmoothingMode.None;
            _trxBlock = new RectangleF(0f, trxY - 9f, markX + 15f, 18f);
        }

        string label = TrxLabel;
        TestTrxLabel = null;
        if (label.Length > 0)
        {
            Size size = TextRenderer.MeasureText(g, label, _scaleSmallFont, Size.Empty, TextFormatFlags.NoPadding);
            // The label box is capped so it never reaches past ScaleWidth minus MarkerCol.
            // TestTrxLabel records whether that cap truncated it.
            int boxW = Math.Min(size.Width + 6, ScaleWidth - MarkerCol);
            int boxH = size.Height + 4;
            TestTrxLabel = (label, size.Width + 6 > boxW, boxW, size.Width);
            var box = new Rectangle(15, (int)Math.Round((double)(trxY - boxH / 2f)), boxW, boxH);
            // The box is centred on the transceiver row, then clamped vertically to stay inside
            // the layer.
            box.Y = Math.Clamp(box.Y, 0, Math.Max(0, h - boxH));
            // _trxBlock grows to cover both the marker and the label box.
            _trxBlock = _trxBlock.IsEmpty ? (RectangleF)box : RectangleF.Union(_trxBlock, box);
            using (var fill = new SolidBrush(Color.FromArgb(120, 20, 20)))
                g.FillRectangle(fill, box);
            using (var edge = new Pen(Color.FromArgb(255, 120, 120)))
                g.DrawRectangle(edge, box.X, box.Y, box.Width - 1, box.Height - 1);
            TextRenderer.DrawText(g, label, _scaleSmallFont, new Rectangle(box.X + 3, box.Y + 2, box.Width - 4, size.Height),
                Color.White, Color.FromArgb(120, 20, 20), TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        }
    }

    private bool TrxVisible
    {
        get
        {
            // A NaN frequency means no transceiver mark; otherwise the mark is visible when its
            // row lies within 0..H.
            if (double.IsNaN(_trxHz)) return false;
            float y = YOf(_trxHz);
            return y >= 0f && y <= H;
        }
    }

    #endregion

    #region Подписи и сообщения

    /// <summary>Плашка DX и над ней строки репортов; возвращает верхнюю занятую координату.</summary>
    private int DrawDxInfo(TextOps g, int callL, int colW, int h)
    {
        // Without DX info nothing is drawn and the full height h is returned as the top.
        if (!_dxInfo.HasValue) return h;
        var dx = _dxInfo.Value;
        int lineH = LineH;
        // The box sits one line above the bottom margin, and a line higher when XmasRule.Active.
        int y = h - lineH - 8 - (XmasRule.Active ? lineH + 4 : 0);
        var box = new Rectangle(callL - 2, y - 2, colW + 2, lineH + 4);
        Color back = Color.FromArgb(20, 30, 70);
        g.FillRectangle(CachedBrush(back), box);
        g.DrawRectangle(CachedPen(Color.FromArgb(90, 140, 255), 1f), box.X, box.Y, box.Width - 1, box.Height - 1);
        g.DrawText("DX " + dx.Item1 + "  " + dx.Item2, _callFont, new Rectangle(callL + 2, y, colW - 4, lineH + 2),
            Color.White, back, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        int top = box.Y;
        Color rowBack = Color.FromArgb(14, 18, 14);
        for (int i = 0; i < _dxReports.Count; i++)
        {
            var (call, rst, ins) = _dxReports[i];
            // Reports stack upward from the box, one line each. Stacking stops at the first row
            // that would start above 0.
            int rowY = box.Y - (i + 1) * (lineH + 1) - 2;
            if (rowY < 0) break;
            g.FillRectangle(CachedBrush(rowBack), (float)(callL - 2), (float)(rowY - 1), (float)(colW + 2), (float)(lineH + 1));
            // The third element of each report sets the blend weight between RstColor and the row
            // background.
            g.DrawText(call + " " + rst, _callFont, new Rectangle(callL + 2, rowY, colW - 4, lineH),
                Blend(RstColor, rowBack, 1f - ins), rowBack, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            top = rowY - 1;
        }
        return top;
    }

    /// <summary>Синхронная запись и исполнение текстового кадра, если геометрия сменилась или текст устарел.</summary>
    private void RenderTextLayer()
    {
        if (_textDisposed) return;
        EnsureCharWidth();
        TextGeo geo = CurrentTextGeo();
        // The current frame is reused when geometry is unchanged and the text is either clean or
        // being rendered asynchronously.
        if (_curFrame != null && _curFrame.Geo == geo && (!_textDirty || AsyncText)) return;
        long start = Stopwatch.GetTimestamp();
        TextFrame frame = RentFrame();
        RecordTextFrame(frame, geo);
        // Execution holds _exec.Lock, so this synchronous frame never runs alongside another use
        // of the executor.
        lock (_exec.Lock)
        {
            _exec.Execute(frame);
        }
        frame.Sync = true;
        TextStats.AddCache(frame.CacheHits, frame.CacheMisses);
        double ms = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
        TextStats.AddSync(ms);
        // _textMs keeps the largest synchronous text time seen, not the latest.
        _textMs = Math.Max(_textMs, ms);
        InstallFrame(frame);
    }

    #endregion
}
