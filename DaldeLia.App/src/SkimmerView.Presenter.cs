/*
 * Drives the waterfall from a dedicated presenter thread. Each pass waits for a composition tick
 * or a timed sleep, then runs commands queued in _wfCmds and pulls frames from a test hook or from
 * WaterfallSource into the column ring. It then composes the visible span of that ring, plus the
 * latest published overlay, into a back buffer and blits it to the window. UpdateOverlay builds
 * the overlay by drawing it over black and over white, then publishes the pixels under _ovLock
 * with a version counter that PresentGdi compares. Window-handle reads and the final blit are
 * guarded by _hwndLock. GDI buffers are released when the loop exits.
 */
using System;
using System.Windows.Forms.Design;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using DaldeLia.Core.Display;
using System.Runtime.InteropServices;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

public sealed partial class SkimmerView : Control {
    // Presenter thread: paces itself on DwmFlush (or a sleep timer when DWM is unavailable,
    // the session is remote or the window is minimised), drains queued commands, pulls
    // new columns and presents the visible part of the ring with GDI.
    private void PresentLoop() {
        // Raising the system timer resolution to 1 ms lets the Thread.Sleep calls below wake close
        // to their target. It is paired with timeEndPeriod in the finally block.
        try { timeBeginPeriod(1); }
        catch (Exception ex) { ZbLog.Ignored("SkimmerView.PresentLoop", ex); }
        // Once cleared, dwmOk stays false for the rest of the loop, so a single DwmFlush failure
        // switches pacing to the sleep timer for good.
        bool dwmOk = true;
        bool remote = GetSystemMetrics(0x1000 /* SM_REMOTESESSION */) != 0;
        _mode = remote ? WfMode.GdiSleep : WfMode.Gdi;
        // lastSlow starts at -10 so that the very first pass meets the one-second test and runs
        // SlowChecks at once.
        double lastPresent = 0, lastSlow = -10;
        object lastSource = null;
        // Offsetting by _clock's elapsed ticks makes now below count seconds on the same timeline
        // as _clock.
        long origin = System.Diagnostics.Stopwatch.GetTimestamp() - _clock.ElapsedTicks;
        try {
            while (_presRun) {
                // This is re-evaluated each pass because SlowChecks can change _minimised and
                // _mode.
                bool sleepTimer = !dwmOk || _mode == WfMode.GdiSleep || _minimised;
                if (!sleepTimer) {
                    try {
                        if (DwmFlush() != 0) {
                            dwmOk = false;
                            Log("DwmFlush failed → sleep timer");
                        }
                    } catch (Exception ex) {
                        ZbLog.Ignored("SkimmerView.PresentLoop.DwmFlush", ex);
                        dwmOk = false;
                    }
                }
                if (sleepTimer || !dwmOk) {
                    // The period is 50 ms while minimised and about 16.667 ms otherwise. The wake
                    // target is the next period boundary at least 0.5 ms ahead. For example, with
                    // nowMs = 100 the target is ceil(100.5 / 16.667) = 7 periods, about 116.67 ms,
                    // so the thread sleeps 16 ms. Math.Max guarantees a sleep of at least 1 ms.
                    double period = _minimised ? 50 : 1000.0 / 60;
                    double nowMs = _clock.Elapsed.TotalMilliseconds;
                    double next = Math.Ceiling((nowMs + 0.5) / period) * period;
                    System.Threading.Thread.Sleep(Math.Max(1, (int)(next - nowMs)));
                }
                // _presRun is checked again after the wait so a stop request does not trigger one
                // more present.
                if (!_presRun) break;

                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                double now = (double)(t0 - origin) / System.Diagnostics.Stopwatch.Frequency;
                double refresh = PresentStats.RefreshMs / 1000.0;
                // With a 16.67 ms refresh and 5 ms since the last present, the sleep is (int)11.67
                // - 1 = 10 ms. The extra millisecond is subtracted so the thread wakes before the
                // next composition rather than after it.
                if (!sleepTimer && dwmOk && now - lastPresent < 0.5 * refresh) {
                    // DwmFlush returned early: wait out the rest of the refresh period.
                    System.Threading.Thread.Sleep(Math.Max(1, (int)((refresh - (now - lastPresent)) * 1000) - 1));
                    // t0 and now are re-read so that the position and cost figures use the actual
                    // wake time.
                    t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                    now = (double)(t0 - origin) / System.Diagnostics.Stopwatch.Frequency;
                }
                lastPresent = now;

                // Queued commands run on this thread before any frame is written. A throwing
                // command is logged and skipped without stopping the loop.
                while (_wfCmds.TryDequeue(out var cmd)) {
                    try { cmd(); }
                    catch (Exception ex) { ZbLog.Ignored("SkimmerView.WfCmd", ex); }
                }

                // Geometry is read once per pass and stored in _g, so the whole pass works with
                // one snapshot. Until a geometry is published, nothing is pulled or drawn.
                var geo = _geoPub;
                if (geo == null) continue;
                _g = geo;
                // _bmpMap holds the Top, Hzpp and height the ring was drawn with. If the frequency
                // mapping changed but the height did not, Rewarp is tried, and _histDirty is set
                // when it returns true.
                if (_bmp != null && _bmpMap.HasValue) {
                    var map = _bmpMap.Value;
                    if ((map.Item1 != geo.Top || map.Item2 != geo.Hzpp || map.Item3 != geo.H)
                        && _bmp.Height == geo.H && Rewarp())
                        _histDirty = true;
                }

                // A test hook takes precedence, and WaterfallSource is invoked only when no hook
                // is set. When take is null and source is non-null, proc is therefore non-null.
                var take = TestFrameSource;
                var proc = take == null ? WaterfallSource?.Invoke() : null;
                object source = (object)take ?? proc;
                // Sources are compared by reference. A new source resets the column clock so
                // timing from the previous source does not carry over.
                if (source != lastSource) {
                    lastSource = source;
                    _colClock.Reset();
                }
                int taken = 0;
                long colsBefore = _colN;
                WaterfallFrame frame = null;
                // At most RingMargin frames are taken per pass. Any further frames wait for the
                // next pass.
                while (source != null && taken < RingMargin
                       && (take != null ? take(out frame) : proc.TryGetFrame(out frame))) {
                    taken++;
                    _colClock.OnArrival(frame.TimeSec, now);
                    _lastArrival = now;
                    _tuning = false;
                    try { WriteSpectrumCore(frame); }
                    catch (Exception ex) { ZbLog.Ignored("SkimmerView.PresentLoop.Write", ex); }
                    var scope = ScopeColumn;
                    if (scope != null) {
                        try { scope(frame); }
                        catch (Exception ex) { ZbLog.Ignored("SkimmerView.PresentLoop.Scope", ex); }
                    }
                    // _fwd keeps at most the newest 128 frames. Older frames are dequeued and
                    // released here.
                    _fwd.Enqueue(frame);
                    while (_fwd.Count > 128 && _fwd.TryDequeue(out var old)) old.Release();
                }
                // The arrival is recorded with the number of ring columns actually added, measured
                // from _colN, not with the number of frames taken.
                if (taken > 0) PresentStats.AddArrival(now * 1000, (int)(_colN - colsBefore));

                if (now - lastSlow >= 1) {
                    lastSlow = now;
                    SlowChecks();
                }
                // While minimised, frames are still consumed and written, but nothing is
                // positioned or presented.
                if (_minimised) {
                    PresentStats.Break();
                    continue;
                }

                _colClock.Advance(now);
                double pos = Position(geo, now, out bool under);
                // An underrun is counted only if a frame arrived within the last second, so a
                // stopped source does not keep adding underruns.
                if (under && now - _lastArrival < 1) PresentStats.AddUnderrun();
                PresentStats.Resyncs = _colClock.Resyncs;
                PresentStats.Rate = _colClock.Rate;
                PresentStats.LatencyMs = _colClock.LatencySec * 1000;
                PresentGdi(geo, pos);
                var scopeOut = ScopePresent;
                if (scopeOut != null) {
                    try { scopeOut(_colClock.TimeSec); }
                    catch (Exception ex) { ZbLog.Ignored("SkimmerView.PresentLoop.ScopeOut", ex); }
                }
                // Masking with Length - 1 wraps the index only if TestPos.Length is a power of
                // two. TestT and TestPos share the same slot for each present.
                int mask = TestPos.Length - 1;
                TestT[(int)(TestPosCount & mask)] = now;
                TestPos[(int)(TestPosCount++ & mask)] = pos;
                // The cost is measured from t0, after the wait, so pacing time is excluded.
                PresentCostMs = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                PresentStats.AddPresent((System.Diagnostics.Stopwatch.GetTimestamp() - origin) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            }
        } catch (Exception ex) {
            // Any exception that escapes ends the presenter. The finally block still frees GDI
            // objects, notifies the scope and restores the timer resolution.
            ZbLog.Ignored("SkimmerView.PresentLoop", ex);
            Log("presenter stopped: " + ex.Message);
        } finally {
            FreeGdi();
            try { ScopeStopped?.Invoke(); }
            catch (Exception ex) { ZbLog.Ignored("SkimmerView.PresentLoop.ScopeStopped", ex); }
            try { timeEndPeriod(1); }
            catch (Exception ex) { ZbLog.Ignored("SkimmerView.PresentLoop", ex); }
        }
    }

    private static void Log(string msg) {
        try {
            // Logging failures are swallowed so that diagnostics cannot stop the presenter.
            DiagnosticsLog.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} WFPRESENT {msg}");
        } catch (Exception ex) {
            ZbLog.Ignored("SkimmerView.PresentLog", ex);
        }
    }

    // Column position to present, clamped to what the ring still holds.
    private double Position(WfGeo g, double now, out bool under) {
        // Before the column clock has seen a column, the newest column is shown. Otherwise the
        // result is clamped so that its left edge, pos - W + 1, stays inside the ring. For
        // example, with RingW = 1000, W = 800 and newest = 5000, oldest is 4802. The leftmost
        // drawn column is then 4003, and the ring holds columns 4001 to 5000.
        long newest = _colN - 1;
        under = false;
        double pos = _colClock.Newest < 0 ? newest : _colClock.Position(ref under);
        double oldest = newest - (g.RingW - g.W - 2);
        if (pos < oldest) pos = oldest;
        if (pos > newest) pos = newest;
        return pos;
    }

    // Once a second: minimised state, remote session, mode label and refresh period.
    private void SlowChecks() {
        IntPtr hwnd;
        lock (_hwndLock) hwnd = _surfHwnd;
        // GA_ROOT gives the top-level window, so the minimised flag reflects the whole form rather
        // than the child surface.
        if (hwnd != IntPtr.Zero) _minimised = IsIconic(GetAncestor(hwnd, 2 /* GA_ROOT */));
        // Remote sessions are re-checked every second. The code switches only toward GdiSleep,
        // never back.
        if (GetSystemMetrics(0x1000 /* SM_REMOTESESSION */) != 0 && _mode != WfMode.GdiSleep) {
            _mode = WfMode.GdiSleep;
            Log("remote session → sleep timer");
        }
        var stats = PresentStats;
        string mode = _mode switch {
            WfMode.Gdi => "gdi",
            WfMode.GdiSleep => "gdi-sleep",
            _ => "ui",
        };
        stats.Mode = mode + (_minimised ? "-min" : "");
        // cbSize must be filled before the call. The refresh period arrives in QPC units and is
        // converted with Stopwatch.Frequency: at 10,000,000 Hz, 166,667 becomes about 16.67 ms. On
        // failure or a zero period, the previous RefreshMs is kept.
        var info = new DWM_TIMING_INFO { cbSize = (uint)Marshal.SizeOf<DWM_TIMING_INFO>() };
        try {
            if (DwmGetCompositionTimingInfo(IntPtr.Zero, ref info) == 0 && info.qpcRefreshPeriod > 0)
                PresentStats.RefreshMs = info.qpcRefreshPeriod * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        } catch (Exception ex) {
            ZbLog.Ignored("SkimmerView.DwmTiming", ex);
        }
    }

    /// <summary>
    /// Packs a GDI BLENDFUNCTION with AC_SRC_OVER in the low byte, the constant alpha in the third
    /// byte and AC_SRC_ALPHA in the top byte for per-pixel alpha. For example, Blend(128, false) is
    /// 0x00800000 and Blend(255, true) is 0x01FF0000.
    /// </summary>
    private static uint Blend(int alpha, bool perPixel) =>
        ((uint)(alpha & 0xFF) << 16) | (perPixel ? 0x01000000u : 0u);

    // Composes the visible columns (with a sub-column blend of the next one) and the
    // overlay into the back buffer, then blits it to the window.
    private void PresentGdi(WfGeo g, double pos) {
        IntPtr hwnd;
        lock (_hwndLock) hwnd = _surfHwnd;
        // Nothing is drawn without a surface handle, with an empty geometry, or if the back buffer
        // cannot be allocated.
        if (hwnd == IntPtr.Zero || g.W < 1 || g.H < 1) return;
        int w = g.W, h = g.H;
        if (!_back.Ensure(w, h)) return;

        // The ring is used only if its bitmap matches the ring width and height exactly. Otherwise
        // the frame is filled with the first palette entry.
        bool ringReady = _bmp != null && _bmpHbm != IntPtr.Zero && _bmp.Width == g.RingW && _bmp.Height == h;
        if (!ringReady) {
            Fill(_back.Bits, w * h, g.Palette[0]);
        } else {
            if (_ringDc == IntPtr.Zero) _ringDc = CreateCompatibleDC(IntPtr.Zero);
            var old = SelectObject(_ringDc, _bmpHbm);
            // For pos = 1234.6 and w = 800, frac is round(0.6 × 255) = 153. Columns 435 to 1234
            // are copied opaquely, then columns 436 to 1235 are blended over them at 153/255 to
            // give a sub-column scroll. frac rounds to 255 only when the fraction is at least
            // about 0.998, and that case is treated as the next whole column.
            long col = (long)Math.Floor(pos);
            int frac = (int)Math.Round((pos - col) * 255);
            if (frac >= 255) { col++; frac = 0; }
            BlitCols(col - w + 1, w, h, g.RingW, 255);
            if (frac > 0) BlitCols(col - w + 2, w, h, g.RingW, frac);
            SelectObject(_ringDc, old);
        }

        lock (_ovLock) {
            // The published pixels are copied once per version and only if their size matches the
            // frame. On a size mismatch the version is not marked as seen, so the copy is retried
            // on every frame.
            if (_ovVer != _ovSeenGdi && _ovPubW == w && _ovPubH == h) {
                if (_ovDib.Ensure(w, h)) Marshal.Copy(_ovPubPx, 0, _ovDib.Bits, w * h);
                _ovSeenGdi = _ovVer;
                _ovBoxGdi = _ovPubBox;
            }
        }
        // Only the bounding box that Combine reported is blended, using the overlay's per-pixel
        // alpha.
        if (_ovDib.Dc != IntPtr.Zero && _ovDib.W == w && _ovDib.H == h && _ovBoxGdi.Item3 > 0) {
            var box = _ovBoxGdi;
            GdiAlphaBlend(_back.Dc, box.Item1, box.Item2, box.Item3, box.Item4,
                _ovDib.Dc, box.Item1, box.Item2, box.Item3, box.Item4, Blend(255, true));
        }
        // Pending GDI drawing into the memory DCs is completed before the bits are blitted or
        // read.
        GdiFlush();

        lock (_hwndLock) {
            // If the surface handle changed after drawing began, the frame is dropped. The blit
            // runs under the same lock the handle was read with.
            if (_surfHwnd != hwnd) return;
            var dc = GetDC(hwnd);
            if (dc == IntPtr.Zero) return;
            BitBlt(dc, 0, 0, w, h, _back.Dc, 0, 0, SRCCOPY);
            ReleaseDC(hwnd, dc);
        }

        // The snapshot is the composed back buffer including the overlay. Its fields are filled in
        // before the request flag is cleared.
        if (TestSnapReq) {
            var snap = new int[w * h];
            Marshal.Copy(_back.Bits, snap, 0, w * h);
            TestSnapW = w;
            TestSnapH = h;
            TestSnap = snap;
            TestSnapReq = false;
        }
    }

    // Copies n ring columns starting at 'first', splitting the copy where the ring wraps.
    private void BlitCols(long first, int n, int h, int rw, int alpha) {
        // The copy splits where the ring wraps. With rw = 1000, sx = 900 and n = 800, it takes 100
        // columns from x = 900 and then 700 columns from x = 0, placed at destination x = 100.
        int sx = RingX(first, rw);
        int run = Math.Min(n, rw - sx);
        Col(0, sx, run, h, alpha);
        if (run < n) Col(run, 0, n - run, h, alpha);
    }

    private void Col(int dx, int sx, int w, int h, int alpha) {
        if (w <= 0) return;
        // Full alpha uses a plain copy. Lower alpha uses constant-alpha blending of the ring onto
        // what is already in the back buffer.
        if (alpha >= 255) {
            BitBlt(_back.Dc, dx, 0, w, h, _ringDc, sx, 0, SRCCOPY);
            return;
        }
        GdiAlphaBlend(_back.Dc, dx, 0, w, h, _ringDc, sx, 0, w, h, Blend(alpha, false));
    }

    /// <summary>
    /// The caller must pass a buffer that holds at least n 32-bit pixels. The back buffer does this
    /// with w × h.
    /// </summary>
    private static unsafe void Fill(IntPtr bits, int n, int v) {
        int* p = (int*)bits;
        for (int i = 0; i < n; i++) p[i] = v;
    }

    /// <summary>
    /// Dib.Free reselects the DC's original bitmap before deleting it.
    /// </summary>
    private void FreeGdi() {
        _back.Free();
        _ovDib.Free();
        if (_ringDc != IntPtr.Zero) { DeleteDC(_ringDc); _ringDc = IntPtr.Zero; }
    }

    // Cost of the last overlay rebuild in milliseconds.
    public double OverlayMs { get; private set; }

    private void UpdateOverlay(long ms) {
        var rc = WaterfallRect;
        int w = rc.Width, h = rc.Height;
        if (w < 1 || h < 1) return;
        var key1 = (w, h, _bmp == null, _tuning, _palette[0], Window.Version, _baseHz);
        var key2 = (_showKHz, _cwRegion, _minHz, _maxHz, TxActive, BannerIndent, MonitorBarRect());
        var key3 = (_bwHover, _monBw, _monMode, _trxHz, _txHz, _splitMarks, _dragDivider, DividerX(_dragKind));
        // The rebuild is skipped only when every key, including the axis, is unchanged and less
        // than 1000 ms have passed. So the overlay is rebuilt at least once a second even when
        // nothing changed.
        if (key1 == _ovK1 && key2 == _ovK2 && key3 == _ovK3 && _ovAxis == AxisX && ms - _ovLastMs < 1000) return;
        _ovK1 = key1; _ovK2 = key2; _ovK3 = key3; _ovAxis = AxisX; _ovLastMs = ms;
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        if (_ovOnBlack == null || _ovOnBlack.Width != w || _ovOnBlack.Height != h) {
            _ovOnBlack?.Dispose(); _ovOnWhite?.Dispose();
            _ovOnBlack = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            _ovOnWhite = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        }
        // The same overlay is drawn over black and over white. How much a pixel differs between
        // the two renders shows how transparent it is, and both renders are passed to Combine.
        using (var gb = Graphics.FromImage(_ovOnBlack)) {
            gb.Clear(Color.Black);
            DrawWfOverlay(gb, w, h);
        }
        using (var gw = Graphics.FromImage(_ovOnWhite)) {
            gw.Clear(Color.White);
            DrawWfOverlay(gw, w, h);
        }
        // The work buffer is reallocated only when the pixel count changes.
        if (_ovWork.Length != w * h) _ovWork = new int[w * h];
        var rect = new Rectangle(0, 0, w, h);
        var bb = _ovOnBlack.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var bw = _ovOnWhite.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        (int X, int Y, int W, int H) box;
        try {
            unsafe {
                box = OverlayAlpha.Combine(new ReadOnlySpan<int>((void*)bb.Scan0, w * h),
                    new ReadOnlySpan<int>((void*)bw.Scan0, w * h), _ovWork, w, h);
            }
        } finally {
            _ovOnBlack.UnlockBits(bb); _ovOnWhite.UnlockBits(bw);
        }
        lock (_ovLock) {
            (_ovWork, _ovPubPx) = (_ovPubPx, _ovWork);
            _ovPubW = w; _ovPubH = h; _ovPubBox = box; _ovVer++;
        }
        OverlayMs = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    }

    private void DrawWfOverlay(Graphics g, int w, int h) {
        // Without a ring bitmap, the overlay paints an opaque background and a hint text that
        // cover the waterfall.
        if (_bmp == null) {
            using var bg = new SolidBrush(Color.FromArgb(_palette[0]));
            g.FillRectangle(bg, 0, 0, w, h);
            TextRenderer.DrawText(g, _tuning ? "Tuning …" : "Press Start or open a file …",
                _textFont, new Point(10, 10), Color.Gray);
        }
        CwMarking.Shade(g, BlockedYs(), 0, w, h);
        if (TxActive) {
            // The banner is a 24-pixel band in semi-transparent red across the top.
            g.FillRectangle(TxBarBrush, 0, 0, w, 24);
            TextRenderer.DrawText(g, "TX detected – decoding paused", _textFont,
                new Point(6 + BannerIndent, 3), Color.White);
        }
        DrawMonitorBar(g);
        DrawTrxTag(g);
        int dx = DividerX(_dragKind);

        // The drag divider line is drawn only while dragging and only if it lies within the width.
        if (_dragDivider && dx < w) {
            using var dp = new Pen(Color.FromArgb(140, 180, 140), 2f);
            g.DrawLine(dp, dx, 0, dx, h);
        }
    }

    private void DisposeOverlay() {
        _ovOnBlack?.Dispose(); _ovOnWhite?.Dispose();
        _ovOnBlack = _ovOnWhite = null;
    }

    public static readonly Color SureColor = Rgb(StyleA1.CallSure);
    public static readonly Color NormalCallColor = Rgb(StyleA1.CallNormal);
    public static readonly Color UncertainCallColor = Rgb(StyleA1.CallUncertain);
    internal static readonly Color CqColor = Rgb(StyleA1.Gold);
    internal static readonly Color WfTextColor = Rgb(StyleA1.WfText);
    public static readonly Color KnownColor = Color.FromArgb(110, 220, 40);
    public static readonly Color DecodedColor = Color.FromArgb(90, 170, 255);
    internal static readonly Color RstColor = Color.FromArgb(255, 60, 255);
    internal static readonly Color GivenReportColor = Rgb(StyleA1.Report);

    /// <summary>
    /// Brushes and pens are static, so they are shared by all instances.
    /// </summary>
    private static readonly SolidBrush TxBarBrush = new(Color.FromArgb(160, 160, 0, 0));
    private static readonly SolidBrush TxTriBrush = new(Color.FromArgb(235, 35, 35));
    private static readonly Pen TxTriPen = new(Color.FromArgb(255, 235, 235), 1f);
    private static readonly SolidBrush CallColBrush = new(Color.FromArgb(14, 18, 14));
    private static readonly SolidBrush MarkColBrush = new(Color.FromArgb(18, 22, 18));
    private static readonly Pen TextDivPen = new(Color.FromArgb(48, 60, 48));
    internal static readonly Color CallDividerColor = Color.FromArgb(150, 158, 150);
    internal static readonly Color CallDividerHoverColor = Color.FromArgb(235, 240, 235);

    /// <summary>
    /// This geometry snapshot is published through _geoPub and read once per presenter pass. Rows
    /// run downward in frequency: with Top = 3000 and Hzpp = 2, HzOfY(10) is 2980. The default
    /// palette holds a single opaque black entry.
    /// </summary>
    private sealed class WfGeo {
        public int W, H;
        public int RingW;          // columns kept in the ring
        public int FramesPerColumn;
        public double Top;         // Hz at row 0
        public double Hzpp;        // Hz per pixel row
        public double MinHz, MaxHz;
        public long WinVersion;
        public double HzOfY(double y) => Top - y * Hzpp;
        public int[] Palette = { unchecked((int)0xff000000) };
        public float RangeDb = 30f;
    }

    // Top-down 32-bit DIB section selected into its own memory DC.
    private sealed class Dib {
        public IntPtr Dc, Hbm, Old, Bits;
        public int W, H;

        public bool Ensure(int w, int h) {
            if (Dc != IntPtr.Zero && W == w && H == h) return true;
            Free();
            var bih = new BITMAPINFOHEADER { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            Hbm = CreateDIBSection(IntPtr.Zero, ref bih, 0, out Bits, IntPtr.Zero, 0);
            if (Hbm == IntPtr.Zero || Bits == IntPtr.Zero) {
                if (Hbm != IntPtr.Zero) DeleteObject(Hbm);
                Hbm = Bits = IntPtr.Zero;
                return false;
            }
            Dc = CreateCompatibleDC(IntPtr.Zero);
            Old = SelectObject(Dc, Hbm);
            W = w; H = h;
            return true;
        }

        public void Free() {
            if (Dc != IntPtr.Zero) {
                SelectObject(Dc, Old);
                DeleteDC(Dc);
                Dc = IntPtr.Zero;
            }
            if (Hbm != IntPtr.Zero) {
                DeleteObject(Hbm);
                Hbm = IntPtr.Zero;
            }
            Bits = Old = IntPtr.Zero;
            W = H = 0;
        }
    }

    /// <summary>
    /// Its marshalled size is 40 bytes, which matches the biSize value that Dib.Ensure sets.
    /// </summary>
    private struct BITMAPINFOHEADER {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    /// <summary>
    /// Pack = 1 keeps padding out between the 32-bit and 64-bit fields, so Marshal.SizeOf gives the
    /// cbSize that DwmGetCompositionTimingInfo is handed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct DWM_TIMING_INFO {
        public uint cbSize;
        public uint rateRefreshNum;
        public uint rateRefreshDen;
        public ulong qpcRefreshPeriod;
        public uint rateComposeNum;
        public uint rateComposeDen;
        public ulong qpcVBlank;
        public ulong cRefresh;
        public uint cDXRefresh;
        public ulong qpcCompose;
        public ulong cFrame;
        public uint cDXPresent;
        public ulong cRefreshFrame;
        public ulong cFrameSubmitted;
        public uint cDXPresentSubmitted;
        public ulong cFrameConfirmed;
        public uint cDXPresentConfirmed;
        public ulong cRefreshConfirmed;
        public uint cDXRefreshConfirmed;
        public ulong cFramesLate;
        public uint cFramesOutstanding;
        public ulong cFrameDisplayed;
        public ulong qpcFrameDisplayed;
        public ulong cRefreshFrameDisplayed;
        public ulong cFrameComplete;
        public ulong qpcFrameComplete;
        public ulong cFramePending;
        public ulong qpcFramePending;
        public ulong cFramesDisplayed;
        public ulong cFramesComplete;
        public ulong cFramesPending;
        public ulong cFramesAvailable;
        public ulong cFramesDropped;
        public ulong cFramesMissed;
        public ulong cRefreshNextDisplayed;
        public ulong cRefreshNextPresented;
        public ulong cRefreshesDisplayed;
        public ulong cRefreshesPresented;
        public ulong cRefreshStarted;
        public ulong cPixelsReceived;
        public ulong cPixelsDrawn;
        public ulong cBuffersEmpty;
    }

    /// <summary>
    /// Has the same shape as TryGetFrame: it returns false when no frame is ready.
    /// </summary>
    internal delegate bool FrameTake(out WaterfallFrame f);

    /// <summary>
    /// In the presenter code here, _mode is only ever set to Gdi or GdiSleep. Ui appears only as
    /// the "ui" label.
    /// </summary>
    private enum WfMode { Ui, Gdi, GdiSleep }
}
