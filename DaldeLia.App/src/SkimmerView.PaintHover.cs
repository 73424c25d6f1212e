using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using DaldeLia.Core.Rtty;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>Full-band Bandscope: scale, waterfall, decoded text with hover, center line.</summary>
public sealed partial class SkimmerView : Control
    {
        /// <summary>Adopt a completed frame as current, handing the old one's resources back to the pool.</summary>
        private void InstallFrame(TextFrame f)
        {
            var old = _curFrame;
            _curFrame = f;
            // The hit tables are swapped together with the bitmap, so hover and click tests always
            // match the image on screen.
            _hit = f.Hit;
            _callHit = f.CallHit;
            _markHit = f.MarkHit;
            _wordHit = f.WordHit;
            _rttyHit = f.RttyHit;
            _rttyTextHit = f.RttyTextHit;
            _leaders = f.Leaders;
            _markL = f.MarkL;
            // Only the displaced frame goes back to the pool. Releasing a frame that is installed
            // again would hand out the bitmap that is still being drawn.
            if (old != null && !ReferenceEquals(old, f)) ReleaseFrame(old);
        }

        /// <summary>Collect finished layers, install the newest valid one, and keep the worker fed.</summary>
        private void PumpTextFrames()
        {
            if (!AsyncText)
            {
                return;
            }
            _worker ??= new TextLayerWorker(_exec, TextStats);
            EnsureCharWidth();
            var want = CurrentTextGeo();
            while (_worker.TakeDone() is { } f)
            {
                // A frame is current only if it did not fail, was laid out for the present size,
                // and is newer than the installed one. An older frame that finishes late must not
                // replace newer text.
                bool current = !f.Failed && f.Geo == want && (_curFrame == null || f.Seq > _curFrame.Seq);
                // A failed frame is never current, but its loss must be remembered if work stopped.
                if (!current)
                {
                    if (f.Failed) _textDirty = true;
                    TextStats.AddDiscarded();
                    ReleaseFrame(f);
                    continue;
                }
                // Latency is the ticks since recording converted to milliseconds: 250,000 ticks at
                // a frequency of 10,000,000 gives 25 ms.
                TextStats.AddLatency((Stopwatch.GetTimestamp() - f.RecordedTicks) * 1000.0
                                     / Stopwatch.Frequency);
                TextStats.AddCache(f.CacheHits, f.CacheMisses);
                InstallFrame(f);
                // A new layer needs a paint even when nothing else changed.
                _forceFrame = true;
            }
            // Recording here needs an installed frame at the current size. With none, or after a
            // resize, this path submits nothing.
            if (_textDirty && _curFrame is { } cur && cur.Geo == want
                && !_worker.Busy)
            {
                // Fresh data and an idle worker: record the next layer into a pooled frame.
                var next = RentFrame();
                RecordTextFrame(next, want);
                // A refused submission returns the rented frame to the pool and keeps the data
                // marked dirty, so a later pump records it again.
                if (!_worker.Submit(next)) { ReleaseFrame(next); _textDirty = true; }
            }
        }

        /// <summary>Whether any visible column's layer needs repainting at its current size.</summary>
        private bool TextNeedsPaint
        {
            get
            {
                if (!AsyncText)
                {
                    return _textDirty;
                }
                // In async mode new data is handled by the pump. A repaint is only required when
                // there is no layer yet or the size changed.
                return _curFrame == null || _curFrame.Geo != CurrentTextGeo();
            }
        }

        private void DisposeTextFrames()
        {
            _textDisposed = true;
            // The worker is shut down before the executor is disposed, and Shutdown returns the
            // frames it still held. With no worker the list starts empty.
            var dead = _worker?.Shutdown(FreezeMinMs) ?? new List<TextFrame>();
            _exec.Dispose();
            if (_worker != null)
            {
                // Frames that completed during shutdown are drained too, so their bitmaps are
                // disposed here and not leaked.
                while (_worker.TakeDone() is { } f)
                {
                    dead.Add(f);
                }
            }
            _worker = null;
            foreach (var f in dead)
            {
                f.Bmp?.Dispose();
            }
            if (_curFrame != null) { _curFrame.Bmp?.Dispose(); _curFrame = null; }
            while (_freeFrames.Count > 0) _freeFrames.Pop().Bmp?.Dispose();
            // Every pooled, pending and current bitmap is gone at this point, so the live count
            // starts again at zero.
            _framesAlive = 0;
        }

        /// <summary>Record one row's text operation for whichever thread draws it.</summary>
        private void DrawRowText(TextOps g, int key, string vis, int cEnd, int pEnd,
            List<(int S, int E)> greyVis, int x0, int top, int textRight,
            Color textCol, Color rowBg, int lineH, float cw)
        {
            var op = g.RowText();
            op.Key = key;
            op.Vis = vis;
            op.CEnd = cEnd;
            op.PEnd = pEnd;
            // The op keeps its own array, so later changes to the list do not alter it. An empty
            // list shares the static empty array instead of allocating.
            op.GreyVis = greyVis.Count == 0 ? Array.Empty<(int, int)>() : greyVis.ToArray();
            op.X0 = x0;
            op.Top = top;
            op.TextRight = textRight;
            op.TextCol = textCol;
            op.RowBg = rowBg;
            op.LineH = lineH;
            op.Cw = cw;
            // Width, status, SCP database and fonts are captured at record time, so the drawing
            // thread works from the values as they were when the row was recorded.
            op.CharWidth = _charWidth;
            op.Status = _callStatus;
            op.Scp = DaldeLia.Core.Spots.ScpDatabase.Current;
            op.TextFont = g.Key(_textFont);
            op.TextFontBold = g.Key(_textFontBold);
        }

        public static Color StatusColor(string code, Color def)
        {
            return code switch
            {
                "DUPE" => Color.FromArgb(120, 120, 120),
                "NEWCTY" => Color.FromArgb(255, MinScaleWidth, MinScaleWidth),
                "BNDCTY" => Color.FromArgb(255, 255, 140, 200),
                "NOTCFM" => Color.FromArgb(110, 150, 255),
                _ => def,
            };
        }

        private static double NiceStep(double span, int maxTicks)
        {
            // The step is the smallest of 1, 2, 5 or 10 times a power of ten that is at least span
            // / maxTicks. For example 730 over 10 gives raw 73, mag 10 and step 100, and 30 over
            // 10 gives raw 3 and step 5. A zero span gives 0, and a negative span gives NaN.
            double raw = span / maxTicks;
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            foreach (int m in new[] { 1, 2, 5, 10 })
            {
                if (m * mag >= raw)
                {
                    return m * mag;
                }
            }
            // Fallback in case floating-point rounding leaves raw just above 10 * mag. It returns
            // the same value as the last candidate.
            return 10 * mag;
        }

        ///<summary>The row whose dashed leader is at this point, by its own key.</summary>
        private DisplayRow? ArrowRowAt(Point pt)
        {
            foreach (var (r, row) in _markHit)
            {
                if (r.Contains(pt))
                {
                    return row;
                }
            }
            // The row under the cursor, when it points its own leader.
            if (_hoverKey is { } hk)
            {
                // The hovered row's arrowhead lies in an 11 x 10 box beside the axis. This is one
                // pixel wider than the triangle, which spans x AxisX+0.5 to +8.5 and y ±4.
                foreach (var (key, yA, _, _) in _leaders)
                {
                    if (key == hk)
                    {
                        if (new RectangleF(AxisX - 1, yA - 5, 11, 10).Contains(pt))
                        {
                            // The leader only has a key, so the row is found through the call
                            // hits. If the key has no call hit, the result is null.
                            foreach (var (_, row, _) in _callHit)
                            {
                                if (row.Key == key)
                                {
                                    return row;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        ///<summary>The leader the mouse is over, repainted in front of the skirt.</summary>
        private void DrawHoverLeader(Graphics g)
        {
            if (_hoverKey is not int key)
            {
                return;
            }
            foreach (var (k, yA, mid, col) in _leaders)
            {
                if (k == key)
                {
                    DrawTrxLeader(g, yA, mid, col);
                    return;
                }
            }
        }

        /// <summary>TRX leader: one dashed line from the labels to the signal's own Hz,
        /// stopping where the down-bearing arrows begin, tipped by an arrowhead.</summary>
        internal float LeaderStopX(float yS)
        {
            float scope = AxisX + 0.5f;
            // Within 5 px above or below the TRX block, the leader stops at the block's right
            // edge, so it does not run through the block. An empty block never stops it.
            if (_trxBlock.IsEmpty || yS < _trxBlock.Top - 5f || yS > _trxBlock.Bottom + 5f)
            {
                return scope;
            }
            return AxisX + _trxBlock.Right + 1f;
        }

        /// <summary>The TRX leader: an elbow to the marker column when the label sits off the
        /// signal's level, then a level line to the stop, tipped by an arrowhead.</summary>
        private void DrawTrxLeader(Graphics g, float yS, float mid, Color col)
        {
            var pen = Blend(col, Color.FromArgb(14, Gap, 14), 0.25f);
            float x0 = CallLeft - 1;                   // the label's right edge
            float xEnd = LeaderStopX(yS);
            float bend = MarkerLeft + 10;              // x of the dotted marker column
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var p = CachedPen(pen, 1.5f);
            // If the label is more than 1.5 px off the signal's level, the line takes an elbow
            // through the marker column. Smaller offsets get a single level line instead of a
            // barely visible kink.
            if (Math.Abs(mid - yS) > 1.5f)
            {
                g.DrawLine(p, x0, mid, bend, yS);
                // The line ends at xEnd+7, inside the arrowhead that spans xEnd to xEnd+8, so no
                // gap shows between line and head.
                g.DrawLine(p, bend, yS, xEnd + 7, yS);
            }
            else
            {
                g.DrawLine(p, x0, yS, xEnd + 7, yS); // one level line
            }
            g.FillPolygon(CachedBrush(pen), Tri(xEnd, yS, xEnd + 8, yS - 4, yS + 4));
            // The Graphics is shared with the rest of the paint, so its smoothing mode is put
            // back.
            g.SmoothingMode = sm;
        }

        /// <summary>Test seam: an already-scrolled waterfall frame without and with the TRX
        /// leader, plus the down-bearing block's own rectangle, where the leader stops and
        /// the row it is drawn at.</summary>
        internal (Bitmap Pre, Bitmap Leader, Rectangle Block, float PreStop, float LeaderStop) TestTrxLeader(
            double trxHz, string label, float dy)
        {
            TrxLineHz = trxHz;
            TrxLabel = label;
            // The scale is rendered again so that _trxBlock reflects the new label before it is
            // measured.
            _scaleDirty = true;
            RenderScaleLayer();
            float yS = YOf(trxHz) + dy;

            // The waterfall's own buffer: a normal-sized frame that has scrolled since.
            var wf = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, H), PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(wf))
            {
                g.Clear(Color.FromArgb(14, Gap, 14));
                g.DrawImage(_scaleLayer, AxisX, 0);
            }

            // The leader image is cloned from the same base, so the two images differ only by the
            // leader.
            var withLeader = (Bitmap)wf.Clone();
            using (var g = Graphics.FromImage(withLeader))
            {
                // Passing mid equal to yS draws the level, elbow-free leader.
                DrawTrxLeader(g, yS, yS, Color.FromArgb(120, MaxScaleWidth, 120));
            }

            // _trxBlock is in scale-layer coordinates, and that layer is drawn at AxisX, hence the
            // offset.
            var blk = Rectangle.Ceiling(new RectangleF(_trxBlock.X + AxisX, _trxBlock.Y,
                _trxBlock.Width, _trxBlock.Height));
            return (wf, withLeader, blk, LeaderStopX(yS), yS);
        }

        /// <summary>Test seams: columns the leader rules are measured against.</summary>
        internal int TestAxisX => AxisX;

        internal int TestMarkerLeft => MarkerLeft;

        internal double TestHzAtY(float y) => HzOfY(y);

        ///<summary>Recolours a cached primitive; the steady state is the no-op paths.</summary>
        internal SolidBrush CachedBrush(Color c)
        {
            // The setter only runs when the value changes. The returned brush, pen and point array
            // are shared instances, recoloured by the next call, so they must be used before
            // another call and never disposed by callers.
            if (_cBrush.Color != c)
            {
                _cBrush.Color = c;
            }

            return _cBrush;
        }

        internal Pen CachedPen(Color c, float w)
        {
            if (_cPen.Color != c)
            {
                _cPen.Color = c;
            }
            if (_cPen.Width != w)
            {
                _cPen.Width = w;
            }

            return _cPen;
        }

        internal PointF[] Tri(float x0, float y0, float x1, float y1a, float y1b)
        {
            _cTri[0] = new PointF(x0, y0);
            _cTri[1] = new PointF(x1, y1a);
            _cTri[2] = new PointF(x1, y1b);
            return _cTri;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            long t0 = Stopwatch.GetTimestamp();
            var g = e.Graphics;
            int h = ClientSize.Height;
            // A control 10 px tall or less has no room for the layers and is only cleared.
            if (h <= 10)
            {
                g.Clear(BackColor);
                return;
            }
            var wf = WaterfallRect;
            g.CompositingQuality = CompositingQuality.HighSpeed;

            // Each layer is drawn only when the clip rectangle reaches its columns.
            var clip = e.ClipRectangle;
            // The scale is drawn only when the clip reaches the columns between the axis and the
            // markers.
            bool scaleX = clip.Right > AxisX && clip.Left < MarkerLeft;
            bool textX = clip.Right > MarkerLeft;
            if (scaleX)
            {
                RenderScaleLayer();
                g.DrawImageUnscaled(_scaleLayer, AxisX, 0);
            }

            // Waterfall only -- scale/markers drawn above so a frozen WF never hides them
            if (!_presOn)
            {
                // The ring bitmap is drawn only when it matches the waterfall's size. Until then
                // the area is filled with the palette's first colour.
                if (_bmp != null && _bmp.Width == wf.Width && _bmp.Height == wf.Height)
                {
                    DrawRing(g, wf);
                }
                else
                {
                    using (var b = new SolidBrush(Color.FromArgb(_palette[0])))
                    {
                        g.FillRectangle(b, wf);
                    }

                    if (_bmp == null)
                    {
                        TextRenderer.DrawText(g, _tuning ? "Tuning …" : "Press Start or open a file …",
                            _textFont, new Point(wf.Left + 10, 10), Color.Gray);
                    }
                }
            }

            // Blocked-call shading belongs to the scope window -- skip in text-only mode
            if (!_presOn)
            {
                CwMarking.Shade(g, BlockedYs(), wf.Left, wf.Width, h);
            }

            // TX banner sits on top of the shading (warning, though the scope's still blocked)
            if (TxActive && !_presOn)
            {
                g.FillRectangle(TxBarBrush, wf.Left, 0, wf.Width, 24);
                TextRenderer.DrawText(g, "TX detected – decoding paused", _textFont,
                    new Point(wf.Left + 6 + BannerIndent, 3), Color.White);
            }

            // Text columns: the newest finished layer, copied from the marker column rightwards.
            if (textX)
            {
                RenderTextLayer();
                var frame = _curFrame?.Bmp;
                int tx0 = MarkerLeft;
                // The copy is limited to both the frame width and the client width. Source and
                // destination rectangles are identical, so nothing is scaled.
                int tw = frame == null ? 0 : Math.Min(frame.Width, ClientSize.Width) - tx0;
                if (tw > 0)
                {
                    g.DrawImage(frame,
                        new Rectangle(tx0, 0, tw, frame.Height),
                        new Rectangle(tx0, 0, tw, frame.Height), GraphicsUnit.Pixel);
                }
            }
            DrawHoverLeader(g);              // the hovered row's leader (in front of the skirt)

            // Call column divider
            DrawCallDivider(g, h);

            // TX marker: a triangle beside the scale axis at the TX frequency.
            if (!double.IsNaN(_txHz))
            {
                float yTx = YOf(_txHz);
                // The marker is drawn only while the TX frequency maps onto the visible height.
                if (yTx >= 0 && yTx <= h)
                {
                    var sm = g.SmoothingMode;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    float mx = AxisX + 14;
                    var tri = new[] { new PointF(mx - 0.5f, yTx), new PointF(mx + 9.5f, yTx - 6),
                        new PointF(mx + 9.5f, yTx + 6) };
                    g.FillPolygon(TxTriBrush, tri);
                    g.DrawPolygon(TxTriPen, tri);
                    g.SmoothingMode = sm;
                }
            }

            DrawMonitorBar(g);
            DrawTrxTag(g);

            int dx = DividerX(_dragKind);
            if (_dragDivider)
            {
                using var pen = new Pen(Color.FromArgb(140, 180, 140), 2f);
                g.DrawLine(pen, dx, 0, dx, h);
            }

            // Profiling
            double renderMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            _frames++;
            _renderSum += renderMs;
            _renderMax = Math.Max(_renderMax, renderMs);
            // Paint statistics, keyed by whether the paint was a full one.
            PaintStats.AddPaint(_paintFull, renderMs);
            // The statistics are averaged over windows of at least one second: 58 paints in 1000
            // ms give 58 fps.
            if (_fpsWatch.ElapsedMilliseconds >= 1000)
            {
                Fps = _frames * 1000.0 / _fpsWatch.ElapsedMilliseconds;
                RenderMs = _renderSum / Math.Max(1, _frames);
                RenderMaxMs = _renderMax;
                _frames = 0;
                _renderSum = 0;
                _renderMax = 0;
                _fpsWatch.Restart();
            }
        }

        /// <summary>Test seam.</summary>
        internal bool TestCallDividerHover { get => _callDivHover; set { _callDivHover = value; _forceFrame = true; } }

        internal int TestCallDividerX => CallLeft - 2;

        internal void TestMouseMoveAt(int x, int y) => OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0));

        internal void TestMouseLeave() => OnMouseLeave(EventArgs.Empty);

        private void DrawCallDivider(Graphics g, int h)
        {
            // The divider is highlighted while it is hovered and also while it is being dragged,
            // since the pointer can leave the 2 px strip.
            using var b = new SolidBrush(_callDivHover || (_dragDivider && _dragKind == 2)
                ? CallDividerHoverColor : CallDividerColor);
            g.FillRectangle(b, CallLeft - 2, 0, 2, h);
        }

        private void SetCallDivHover(bool v)
        {
            if (v == _callDivHover)
            {
                return;
            }
            _callDivHover = v;
            _forceFrame = true;
            // Without a render loop nothing picks up _forceFrame, so the control invalidates
            // itself.
            if (_loop == null)
            {
                Invalidate();
            }
        }

        private int DividerX(int kind)
        {
            return kind switch
            {
                1 => TextLeft - 9,
                2 => CallLeft - 1,
                3 => AxisX,
                _ => -100,
            };
        }

        private int DividerAt(int x)
        {
            // The checks run in this order, so where tolerances overlap the axis divider wins,
            // then the text divider (shown only in text mode), then the call divider.
            if (Math.Abs(x - DividerX(3)) <= 4)
            {
                return 3;
            }
            if (_showText && Math.Abs(x - DividerX(1)) <= 5)
            {
                return 1;
            }
            if (Math.Abs(x - DividerX(2)) <= 4)
            {
                return 2;
            }
            return 0;
        }

        private bool NearDivider(int x)
        {
            return DividerAt(x) != 0;
        }

        ///<summary>The pan area: everything left of the marker column.</summary>
        private bool InPanArea(Point p)
        {
            return p.X >= 0 && p.X < MarkerLeft;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            // A press goes to a divider first, then to the TX line, and only then to panning.
            int div = DividerAt(e.X);
            if (div != 0)
            {
                _dragKind = div;
                _dragDivider = true;
                Capture = true;

                return;
            }
            if (NearTxLine(e.Location))
            {
                _txDrag = true;
                Capture = true;

                return;
            }
            if (InPanArea(e.Location))
            {
                // Panning is only armed here. It starts once the pointer has moved 4 px, so a
                // plain click does not pan.
                _panArmed = true;
                _panning = false;
                _panStartY = _panLastY = e.Y;
                Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_txDrag)
            {
                // The dragged TX frequency is clamped to the band.
                double hz = Math.Clamp(HzOfY(e.Y), _minHz, _maxHz);
                _txHz = hz;
                _forceFrame = true;
                TxDragged?.Invoke(hz, false);

                return;
            }
            if (_dragDivider)
            {
                if (_dragKind == 3)
                {
                    // Scale <-> marker divider. Grows the scale (its range narrows to keep
                    // tick precision) or restores the original width; WF follows so it stays
                    // pinned just left of the markers.
                    int markersX = MarkerLeft;
                    int need = NeededScaleWidth;
                    // Math.Clamp throws when its minimum exceeds its maximum, so the outer
                    // Math.Max keeps the upper bound at least need when the markers sit too far
                    // left for MinPane to fit.
                    int newW = Math.Clamp(markersX - e.X, need,
                        Math.Max(need, Math.Min(MaxScaleWidth, markersX - MinPane)));
                    // A width equal to the needed width is stored as 0, the no-override value, so
                    // dragging back to the minimum restores the default scale width.
                    _scaleW = newW == need ? 0 : newW;
                    if (_showText)
                    {
                        // In text mode the waterfall width follows the scale.
                        _wfWidth = Math.Max(MinPane, markersX - newW);
                    }
                    _scaleDirty = true;
                }
                else if (_dragKind == 2 && !_showText)
                {
                    // Call/WF divider → callsign column, anchored at its right edge.
                    int right = CallLeft + CallColWidth;
                    _callColUser = Math.Clamp(right - e.X - 1, MinCallColWidth, MaxCallColWidth);
                    // The label layout depends on the column widths, so it is cleared and built
                    // again after the change.
                    _labels.Clear();
                }
                else if (_dragKind == 2)
                {
                    // Call/Text divider — the same anchoring, with the text pane's own
                    // width ceiling; the waterfall takes up the rest.
                    int right = CallLeft + CallColWidth;
                    int wfMax = right - ScaleWidth - MarkerCol - MinCallColWidth;
                    // The same Math.Max guard keeps the clamp valid when wfMax falls below
                    // MinPane; the waterfall then stays at MinPane.
                    int wf = Math.Clamp(e.X + 1 - ScaleWidth - MarkerCol, MinPane, Math.Max(MinPane, wfMax));
                    // The call column takes whatever remains between the waterfall's end and the
                    // column's fixed right edge, within the text-mode limits.
                    _callColUserText = Math.Clamp(right - (wf + ScaleWidth + MarkerCol),
                        MinCallColWidth, MaxTextCallColWidth);
                    _wfWidth = wf;
                    _labels.Clear();
                }
                else
                {
                    // The inner Math.Max keeps the room-based bound at least MinCallColWidth when
                    // the window is narrow.
                    _callColUserText = Math.Clamp(e.X - 9 - CallLeft, MinCallColWidth,
                        Math.Min(Math.Max(MinCallColWidth, ClientSize.Width - CallLeft - Gap - MinPane),
                            MaxTextCallColWidth));
                    _labels.Clear();
                }

                Relayout();

                return;
            }

            // Monitor bar hover: repaint when the pointer enters or leaves it.
            bool barHover = !_panning && InMonitorBar(e.Location);
            if (barHover != _bwHover)
            {
                _bwHover = barHover;
                _forceFrame = true;
                if (_loop == null)
                {
                    Invalidate();
                }
            }

            if (_panArmed)
            {
                if (!_panning && Math.Abs(e.Y - _panStartY) >= 4)
                {
                    _panning = true;
                    Cursor = Cursors.SizeNS;
                    // No tip while panning.
                    HideTip();
                }
                if (_panning)
                {
                    int dy = e.Y - _panLastY;
                    if (dy != 0)
                    {
                        // The last Y advances only on real movement. WindowMoved runs only when
                        // the window actually panned.
                        _panLastY = e.Y;
                        if (Window.PanPixels(dy))
                        {
                            WindowMoved();
                        }
                    }

                    // While panning, the hover, cursor and tip logic below is skipped.
                    return;
                }
            }

            SetCallDivHover(!_panning && DividerAt(e.X) == 2);
            if (NearDivider(e.X))
            {
                Cursor = DividerAt(e.X) == 2 ? Cursors.SizeWE : Cursors.VSplit;
                HideTip();
                UpdateFreeze(null);
                return;
            }

            // Word-cell hover: the whole callsign, in call mode or text mode (shared rects).
            // Otherwise whole-row target.
            UpdateFreeze(_wordHit.FirstOrDefault(x => x.R.Contains(e.Location)).Row);

            var hit = _hit.FirstOrDefault(x => x.R.Contains(e.Location));
            SetHover(hit.Row?.Key);
            Cursor = NearTxLine(e.Location) ? Cursors.HSplit
                : (hit.Row != null || WaterfallRect.Contains(e.Location)) ? Cursors.Hand
                : InPanArea(e.Location) ? Cursors.SizeNS : Cursors.Default;
            if (hit.Row != null)
            {
                // The tip delay restarts only when the target changes. Moving within the same row
                // does not postpone the tip, and switching from an RTTY tip resets it.
                if (!ReferenceEquals(_tipFor, hit.Row) || _rttyTipFor != null)
                {
                    _tipFor = hit.Row;
                    _rttyTipFor = null;
                    _tipWin?.Hide();
                    // The tip sits 14 px below and right of the pointer, never left of the call
                    // column.
                    _tipAt = new Point(Math.Max(e.X, CallLeft) + 14, e.Y + 14);
                    _tipTimer.Stop();
                    _tipTimer.Start();
                }
            }
            else if (RttyTipAt(e.Location) is { } chTip)
            {
                if (!ReferenceEquals(_rttyTipFor, chTip) || _tipFor != null)
                {
                    _rttyTipFor = chTip;
                    _tipFor = null;
                    _tipWin?.Hide();
                    _tipAt = new Point(Math.Max(e.X, CallLeft) + 14, e.Y + 14);
                    _tipTimer.Stop();
                    _tipTimer.Start();
                }
            }
            else
            {
                HideTip();
            }
        }

        /// <summary>The RTTY channel the pointer is over: its call's text (column or
        /// word cell) or the signal's own track (which covers the whole row).</summary>
        private RttyChannelSnapshot? RttyTipAt(Point p)
        {
            // Text hits take precedence over the signal track, which covers the whole row.
            foreach (var (r, ch, _) in _rttyTextHit)
            {
                if (r.Contains(p))
                {
                    return ch;
                }
            }
            foreach (var (r, e) in _rttyHit)
            {
                if (r.Contains(p))
                {
                    return RttyTextView.AtFrequency(
                        _rttySnaps, _rttyEnabled, e.FrequencyHz, 90);
                }
            }
            return null;
        }

        private void HideTip()
        {
            _tipTimer.Stop();
            // The timer always stops. The hide calls are skipped when nothing is shown.
            if (_tipFor == null && _rttyTipFor == null && _tipWin?.Visible != true)
            {
                return;
            }

            _tipFor = null;
            _rttyTipFor = null;
            _tip.Hide(this);
            _tipWin?.Hide();
        }

        private static string ShortQuality(CallQuality q, string call)
        {
            return q switch
            {
                CallQuality.Sure => DaldeLia.Core.Spots.ScpDatabase.SureSource(call,
                    DaldeLia.Core.Spots.ScpDatabase.Current) is { } src
                    ? "sure (" + src + ")" : "sure",
                CallQuality.Normal => "decoded (read repeatedly)",
                _ => "uncertain (read 1×)",
            };
        }

        private void ShowTipNow()
        {
            _tipTimer.Stop();
            // The timer can fire after the view was hidden or disposed.
            if (IsDisposed || !Visible)
            {
                return;
            }

            // An RTTY channel: frequency, level and the decoded text it carries.
            if (_rttyTipFor is { } ch)
            {
                string rh = $"{FormatFreq(RttyTextView.DisplayHz(ch)).Replace(".", "")} · "
                            + $"{ch.SnrDb:F0} dB · RTTY";
                string rb = RttyTextView.TipText(ch.Text);
                _tipWin ??= new TipWindow();
                _tipWin.Bind(this);
                var spt = PointToScreen(_tipAt);
                // Without text the tip shows only the header line.
                _tipWin.ShowAt(rb.Length > 0 ? new[] { rh, rb } : new[] { rh },
                    spt.X, spt.Y, wide: true);
                return;
            }

            // Callsign tip: a header line (frequency, speed, level, confidence) over the
            // tail of the decoded text.
            var row = _tipFor;
            if (row == null)
            {
                return;
            }
            var entry = Calls?.EntryFor(row);

            // A pinned manual callsign overrides the committed one.
            string? call = row.ManualCall ?? entry?.Call;
            if (CallFilter.IsBlocked(call))
            {
                call = null;                  // show the real confidence, not a confident block
            }

            string conf = call != null ? ShortQuality(entry?.Quality
                ?? DisplayTextStore.Quality(row, DaldeLia.Core.Spots.ScpDatabase.Current), call) : "no callsign";

            // The speed shows only once the callsign is established.
            bool callsignSure = row.ManualCall != null
                || (entry is { Quality: >= CallQuality.Normal } && !entry.Displaced);
            string goodUp = DaldeLia.Core.Display.UpMarker.ShowWpm(row.Wpm, row.SnrDb, callsignSure)
                ? $" · {row.Wpm:F0} WpM" : "";
            string head = $"{FormatFreq(row.FrequencyHz).Replace(".", "")}{goodUp} · {row.SnrDb:F0} dB · {conf}";

            string tail = MorseTable.Visible(row.Committed).Trim();
            // Only the last MinPane characters are kept, with an ellipsis marking the cut.
            if (tail.Length > MinPane)
            {
                tail = "…" + tail[^MinPane..];
            }
            var lines = tail.Length > 0
                ? new[] { head, tail }
                : new[] { head };
            _tipWin ??= new TipWindow();
            _tipWin.Bind(this);
            var pt = PointToScreen(_tipAt);
            _tipWin.ShowAt(lines, pt.X, pt.Y, wide: true);
        }

        /// <summary>Never leave a hover window behind when this view is torn away.</summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible)
            {
                HideTipHard();
            }
        }

        /// <summary>If an owner's capture teardown drops the hover, the tip drops with it.</summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // The tip stays while the pointer is still over the view; only a lost capture with the
            // pointer outside drops it.
            if (!Capture && !ClientRectangle.Contains(PointToClient(MousePosition)))
            {
                HideTipHard();
            }
        }

        private void HideTipHard()
        {
            _tipTimer.Stop();
            _tipFor = null;
            _rttyTipFor = null;
            // Unlike HideTip this always hides. During teardown the tooltip handle may already be
            // disposed.
            try
            {
                _tip.Hide(this);
            }
            catch (ObjectDisposedException ex)
            {
                DaldeLia.Core.Diagnostics.ZbLog.Ignored("SkimmerView.Catch1", ex);
                /* handle already gone with the view */
            }
            _tipWin?.Hide();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            SetCallDivHover(false);
            HideTipHard();
            UpdateFreeze(null);
            SetHover(null);
            if (_bwHover)
            {
                _bwHover = false;
                _forceFrame = true;
                if (_loop == null)
                {
                    Invalidate();
                }
            }
        }

        ///<summary>The row under the pointer; a change repaints the text layer.</summary>
        private void SetHover(int? key)
        {
            if (key == _hoverKey)
            {
                return;
            }

            _hoverKey = key;
            // The hovered row's text layer changes with the hover, so it is recorded again.
            _textDirty = true;
            if (_loop == null)
            {
                Invalidate();
            }
        }

        /// <summary>Freeze/release one called channel's text motion.</summary>
        private void UpdateFreeze(DisplayRow? row)
        {
            long now = _clock.ElapsedMilliseconds;
            if (row != null)
            {
                // Coming back to the frozen row cancels a pending release.
                if (_freezeKey == row.Key)
                {
                    _freezeLeft = false;
                    return;
                }
                _freezeKey = row.Key;
                _freezeSinceMs = now;
                _freezeLeft = false;
                // A new row clears the snapshot and restarts the freeze timing.
                _frozen = null; // Snap fresh on next paint
                _textDirty = true;
                return;
            }
            if (_freezeKey == null)
            {
                return;
            }
            // The 2000 ms count from the start of the freeze, not from leaving. A row held longer
            // than that is released at once, while an earlier release is left to the timer.
            if (now - _freezeSinceMs < 2000)
            {
                _freezeLeft = true;
                return; // timer will finish
            }
            ReleaseFreeze();
        }
    }
