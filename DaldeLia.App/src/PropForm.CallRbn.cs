using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>The propagation map in its own window: the BCR forecast, with the feed and RBN spots drawn over it.</summary>
internal sealed partial class PropForm : Form, IMapStation, ILookupMap
{
    private void FetchOwnHistory()
    {
        // Calls shorter than three characters are not fetched.
        if (_own.Length < 3) return;
        // Only the latest request may write its result; an earlier fetch that finishes later sees
        // a different generation and is dropped.
        int gen = ++_ownHistGen;
        _ownHist = "RBN history 15 min is loading …";
        // Copied so the fetch keeps the call it started with even if _own changes while it runs.
        string call = _own;
        _ = Task.Run(async () =>
        {
            var (spots, err) = await RbnHistory.FetchAsync(call, 15, CancellationToken.None).ConfigureAwait(false);
            Ui(() =>
            {
                if (gen != _ownHistGen) return;
                // Spots are added even when an error came back, so whatever was received is still
                // shown.
                foreach (var hs in spots) _rbnStore.Add(hs);
                _ownHist = err == null
                    ? $"RBN history 15 min: {spots.Count} spots"
                    : "RBN history not loaded (" + err + ")";
                _map.Invalidate();
                ShowStatus();
            });
        })!;
    }

    // The map's state – used to restore band, zoom and view together with a layout.

    internal MapState SaveState() => new(_band.SelectedIndex, _z, _mx, _my, _rbnOn, _mark, _callRbn);

    internal void RestoreState(MapState st)
    {
        if (IsDisposed) return;
        // Invalidates fetches and refreshes still in flight, so they cannot overwrite the restored
        // call list when they arrive.
        _callRbnGen++;
        _mark = st.Mark;
        _callRbn = st.CallRbn;
        _markPending = null;
        // Refreshing only runs while a call list is shown and the RBN view is on; CallRbnTick
        // stops the timer under the same conditions.
        if (_callRbn != null && st.Rbn) _callRbnTimer.Start(); else _callRbnTimer.Stop();
        if (_rbnOn != st.Rbn) SetView(st.Rbn, fetchOwn: true);
        _z = st.Z; _mx = st.Mx; _my = st.My;
        // An index from a stored state that is outside the current band list is ignored, and the
        // current band stays.
        if (st.Band >= 0 && st.Band < _band.Items.Count && _band.SelectedIndex != st.Band)
            _band.SelectedIndex = st.Band;
        RequestMap();
        _titleStrip.Invalidate();
        ShowStatus();
    }

    // Test interface for the call markers. A call can be marked from outside - optionally right away with its position.

    /// <summary>Marks a call on the map. Without a position no marker is shown.</summary>
    internal void MarkCall(string? call, double lat = double.NaN, double lon = double.NaN)
    {
        if (IsDisposed) return;
        // A marker needs both coordinates; NaN or a placeholder point clears it, as does a null
        // call.
        _mark = call != null && !double.IsNaN(lat) && !double.IsNaN(lon) && !PropPlaceholder.IsPoint(lat, lon) ? (call, lat, lon) : null;
        _map.Invalidate();
    }

    /// <summary>Marks a call typed in from the list. Its own spotting in the feeds takes precedence; otherwise it falls back on the QRZ lookup and, while that is still pending, waits for it.</summary>
    internal string MarkFromList(string call)
    {
        if (IsDisposed) return "";
        call = call.Trim().ToUpperInvariant();
        _markPending = null;  // a potential earlier wait for this lookup ends with the new request
        // A spot in the feed wins over a QRZ result, even a finished one.
        if (SpotPlace(call) is var (lat, lon))
        {
            MarkCall(call, lat, lon);
            ApplyCallHours(call, lat, lon);
            return call + " marked on the map";
        }

        MarkCall(null);  // also takes an already shown marker off again
        if (!_loc.Enabled)
            return call + ": no location (QRZ.com is not set up)";
        // Only the state matters here; the coordinates are not used on this path.
        var st = _loc.Get(call, out _, out _);
        if (st == PropLocState.Pending)
        {
            // Wait for QRZ.com. nudge the lookup to the front of the line - it may have been queued back behind the other feeds.
            _markPending = call;
            _loc.Prioritize(call);
            return call + ": looking up the location at QRZ.com …";
        }
        return call + ": no QRZ location – not on the map";
    }

    /// <summary>The place a call can be marked at: its own spotting in the feeds first, otherwise a finished QRZ lookup.</summary>
    internal (double Lat, double Lon)? SpotPlace(string call)
    {
        // The first matching feed spot wins; the comparison ignores case.
        foreach (var hs in _feed.Spots)
            if (string.Equals(hs.Call, call, StringComparison.OrdinalIgnoreCase))
                return (hs.Lat, hs.Lon);
        return _loc.Get(call, out var lat, out var lon) == PropLocState.Found ? (lat, lon) : (((double, double)?)null);
    }

    /// <summary>Loads this call's RBN history of the last 15 minutes right away instead of waiting for a signal in the air, and starts the refresh timer.</summary>
    internal void ShowCallRbn(string call)
    {
        if (IsDisposed) return;
        call = call.Trim().ToUpperInvariant();
        // Raising the generation makes every fetch or refresh still in flight for an earlier call
        // drop its result on arrival.
        int gen = ++_callRbnGen;
        _callRbn = (call, new List<RbnSpot>(), null, true);
        _titleStrip.Invalidate();
        _map.Invalidate();
        ShowStatus();
        _ = Task.Run(async () =>
        {
            var (spots, err) = await RbnHistory.FetchAsync(call, 15, CancellationToken.None).ConfigureAwait(false);
            Ui(() => SetCallRbn(gen, call, spots, err));
        });
        // A refresh still in flight for the previous call would be discarded by the generation
        // check, so the flag is reset here and the next tick can fetch at once.
        _callRbnRefreshing = false;
        _callRbnTimer.Stop();
        // Stop and Start restart the interval, so the first refresh comes one full period after
        // this load rather than at the old timer's next tick.
        _callRbnTimer.Start();
    }

    /// <summary>Whether the refresh timer of the call lookup is running.</summary>
    internal bool CallRbnTimerOn => _callRbnTimer.Enabled;
    /// <summary>How often the timer has actually refreshed the call - for the tests. A fetch already in flight is skipped, so one false tick is no full refresh.</summary>
    internal int CallRbnRefreshes { get; private set; }

    /// <summary>One refresh, exactly as the timer would have given it.</summary>
    internal void TestCallRbnTick() => CallRbnTick();

    internal List<RbnSpot> TestCallRbnSpots() => _callRbn?.Spots.ToList() ?? new List<RbnSpot>();

    internal bool CallRbnLoading => _callRbn?.Loading == true;

    /// <summary>Fetches a fresh look-back for the shown call and merges it into the shown list. Stops the timer once there is nothing left to refresh.</summary>
    private void CallRbnTick()
    {
        // Nothing left to refresh: the timer stops itself instead of ticking idle.
        if (IsDisposed || _callRbn == null || !_rbnOn)
        {
            _callRbnTimer.Stop();
            return;
        }
        if (_callRbnRefreshing) return;  // the previous one has not finished yet - no piling up
        var (call, shown, _, _) = _callRbn.Value;
        // Captured now; if a new call is shown before the fetch returns, MergeCallRbn discards the
        // result.
        int gen = _callRbnGen;
        _callRbnRefreshing = true;
        CallRbnRefreshes++;
        _ = Task.Run(async () =>
        {
            var (spots, err) = await RbnHistory.FetchAsync(call, 15, CancellationToken.None).ConfigureAwait(false);
            Ui(() => MergeCallRbn(gen, call, spots, err));
        });
    }

    internal void MergeCallRbn(int gen, string call, List<RbnSpot> list, string? err)
    {
        // Cleared before any early return: a result that is discarded here still ends the fetch in
        // flight, otherwise CallRbnTick would skip every later tick and refreshing would stop for
        // good.
        _callRbnRefreshing = false;
        // A newer ShowCallRbn or RestoreState has raised the generation, or the initial load is
        // still running; in either case this refresh must not touch the list, since SetCallRbn
        // will replace it.
        if (IsDisposed || gen != _callRbnGen || _callRbn is not var (c, shown, _, loading) || c != call || loading) return;
        // On an error an empty list is merged, so no new spots are added and the shown list is
        // kept.
        var merged = RbnHistory.Merge(shown, err == null ? list : new List<RbnSpot>(), DateTime.UtcNow, 15);
        _callRbn = (call, merged, err == null ? null : _callRbn.Value.Error, false);
        _titleStrip.Invalidate();
        _map.Invalidate();
        ShowStatus();
    }

    internal void SetCallRbn(int gen, string call, List<RbnSpot> list, string? err)
    {
        // Unlike a merge, this also replaces a list that is still loading.
        if (IsDisposed || gen != _callRbnGen || _callRbn?.Call != call) return;  // a newer call has come in in the meantime - do not overwrite it
        _callRbn = (call, list, err, false);
        // The spots are of one specific band - jump the view to it, if no other band has spots. The status box then says where they are.
        if (list.Count > 0 && !list.Any(x => x.Band == _band.SelectedIndex))
        {
            var first = list.FirstOrDefault(x => x.Band >= 0);
            // Guards against a band index outside the current band list.
            if (first.Band >= 0 && first.Band < _band.Items.Count) _band.SelectedIndex = first.Band;
        }
        _titleStrip.Invalidate();
        _map.Invalidate();
        ShowStatus();
    }

    // Test interface – the view and its zoom

    internal int CallRbnGen => _callRbnGen;

    internal string? CallRbnCall => _callRbn?.Call;
    internal int CallRbnCount => _callRbn?.Spots.Count ?? 0;
    internal (string Call, double Lat, double Lon)? Mark => _mark;
    internal int BandIndex => _band.SelectedIndex;
    internal bool RbnView => _rbnOn;

    /// <summary>The zoom and the left edge of the map content, as currently drawn.</summary>
    internal (double Z, double Mx, double My) Zoom => (_z, _mx, _my);

    internal void TestZoom(double z, double mx, double my)
    {
        _z = z; _mx = mx; _my = my;
        RequestMap();
    }

    /// <summary>One wheel notch over a point of the map, exactly as the mouse does it.</summary>
    internal void TestWheel(int delta, Point p) => MapMouseWheel(_map, new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, delta));

    /// <summary>The map's size right now – to compute a zoom to fill exactly.</summary>
    internal Size MapSize => _map.ClientSize;

    private void PaintMark(Graphics g, in PropMap.Layout view)
    {
        // A call list takes over from the own-spot marker as long as it is shown.
        (string Call, double Lat, double Lon)? mark;
        // While a call list is shown, or the RBN view is off, the marked call is drawn; otherwise
        // the own station is marked at its own position.
        if (_callRbn != null) mark = _mark;
        else if (!_rbnOn) mark = _mark;
        else if (_own.Length > 0) mark = (_own, _ctl.Lat, _ctl.Lon);
        else mark = null;
        bool own = _callRbn == null && _rbnOn;

        // Nothing is drawn when there is no marker or its position does not project onto the
        // visible map.
        if (mark is not var (call0, lat, lon) || !PropMap.Project(in view, _ctl.Lat, _ctl.Lon, lat, lon, out var x, out var y)) return;

        var col = own ? OwnMarkColor : MarkColor;
        if (own) _seen.OwnMark = true; else _seen.Mark = true;
        using var pen = new Pen(col, S(2));
        float rr = S(9);
        g.DrawEllipse(pen, x - rr, y - rr, 2 * rr, 2 * rr);
        g.DrawEllipse(Pens.White, x - rr - S(2), y - rr - S(2), 2 * rr + 2 * S(2), 2 * rr + 2 * S(2));
        var sz = TextRenderer.MeasureText(call0, Font, System.Drawing.Size.Empty, TextFormatFlags.NoPadding);
        int tx = (int)(x + rr + S(4)), ty = (int)(y - sz.Height / 2f);
        // The label flips to the left of the ring when it would run past the right edge.
        if (tx + sz.Width + S(6) > _map.ClientSize.Width) tx = (int)(x - rr - S(4)) - sz.Width;
        Box(g, new Rectangle(tx, ty, sz.Width, sz.Height), BoxBrush);
        TextRenderer.DrawText(g, call0, Font, new Rectangle(tx, ty, sz.Width + 1, sz.Height), own ? Color.FromArgb(0, 64, 160) : Color.FromArgb(176, 0, 0), TextFormatFlags.NoPadding);
    }

    internal void TestSetView(bool rbn)
    {
        SetView(rbn, fetchOwn: true);
    }

    internal bool RbnRunning => _rbn.Running;

    internal void TestAddRbn(RbnSpot s) => _rbnStore.Add(in s);

    /// <summary>Where a call came out on the overview as a visible feed spot.</summary>
    internal Point? TestSpotPoint(string call)
    {
        var view = View();
        var now = DateTime.UtcNow;
        int band = _band.SelectedIndex;
        foreach (var hs in _feed.Spots)
            if (hs.Call == call && PropSpots.Visible(in hs, band, _spotExpiryMin, now) &&
                PropMap.Project(in view, _ctl.Lat, _ctl.Lon, hs.Lat, hs.Lon, out var x, out var y))
                return new Point((int)Math.Round(x), (int)Math.Round(y));
        return null;
    }

    internal void TestClick(Point p, MouseButtons b)
    {
        MapMouseDown(_map, new MouseEventArgs(b, 1, p.X, p.Y, 0));
        MapMouseUp(_map, new MouseEventArgs(b, 1, p.X, p.Y, 0));
    }

    /// <summary>The calls that are on the map right now – to check that everything that has been heard or typed in is there.</summary>
    internal IReadOnlyList<string> TestVisibleCalls()
    {
        var now = DateTime.UtcNow;
        int band = _band.SelectedIndex;
        return _feed.Spots.Where(s => PropSpots.Visible(in s, band, _spotExpiryMin, now)).Select(s => s.Call).ToList();
    }


    private void SetImage(PropMapImage img)
    {
        if (IsDisposed) return;
        // With 32 bits per pixel the stride is exactly W*4 bytes, so the flat array copies in one
        // block, provided Px holds W*H premultiplied values.
        var bmp = new Bitmap(img.W, img.H, PixelFormat.Format32bppPArgb);
        var lk = bmp.LockBits(new Rectangle(0, 0, img.W, img.H), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try { Marshal.Copy(img.Px, 0, lk.Scan0, img.Px.Length); }
        finally { bmp.UnlockBits(lk); }
        // _img is kept for its layout, coast and terminator; only the pixel array is dropped, so
        // Px must not be read again after this.
        img.Px = System.Array.Empty<int>();  // the bitmap already holds all there is – the array is freed straight away
        // The old bitmap is disposed only after the new one is fully built, so PaintMap never
        // finds _bmp empty in between.
        _bmp?.Dispose();
        _bmp = bmp;
        _img = img;
        _map.Invalidate();
    }

    // ---- Painting ----

    private void PaintMap(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_mini ? StudioBar.Bar : Color.FromArgb(214, 230, 242));
        var img = _img;
        var view = View();
        // Reset on every frame; the paint steps below set only what they actually drew.
        _seen = default;
        if (_bmp != null && img != null)
        {
            var l = img.Lay;
            // An image rendered without zoom counts as zoom 1 at offset 0.
            double kz = l.Zoomed ? l.Z : 1, bx = l.Zoomed ? l.Mx : 0, by = l.Zoomed ? l.My : 0;
            // Scale from the rendered image to the current view. Example: rendered at zoom 2 with
            // bx = -100, now _z = 3 gives f = 1.5 and an x shift of _mx + 150.
            double f = _z / kz;
            // Only when size and projection match can the old bitmap be reused by scaling; the
            // tolerances keep float noise from triggering a resample.
            if (img.Azi == _azi && img.W == _map.ClientSize.Width && img.H == _map.ClientSize.Height &&
                (Math.Abs(f - 1) > 1e-9 || Math.Abs(_mx - f * bx) > 1e-6 || Math.Abs(_my - f * by) > 1e-6))
            {
                // Zoomed: the ready bitmap is blown up and shifted bilinearly. This is the gap until its own repaint has arrived.
                using var m = new System.Drawing.Drawing2D.Matrix((float)f, 0, 0, (float)f, (float)(_mx - f * bx), (float)(_my - f * by));
                g.Transform = m;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g.DrawImage(_bmp, 0, 0, _bmp.Width, _bmp.Height);
            }
            else g.DrawImageUnscaled(_bmp, 0, 0);
            // The slice's geometry, read from the very layout the image was rendered on – one single source of truth, so that a later change in the computation cannot move one of the two over the other.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var li = img.Lay;
            // Saved so the globe or rectangle clip applies only to coast and terminator, not to
            // the markers drawn after it.
            var clip = g.Clip;
            using (var path = new GraphicsPath())
            {
                // The coastline is drawn over the whole screen and clipped to the globe's disc, or to the (zoomed) rectangle in Mercator
                double sc = li.Scale;
                if (li.Azi) path.AddEllipse((float)li.ScreenX(li.Cx - li.R), (float)li.ScreenY(li.Cy - li.R), (float)(2 * li.R * sc), (float)(2 * li.R * sc));
                else path.AddRectangle(new RectangleF((float)li.ScreenX(li.X0), (float)li.ScreenY(li.Y0), (float)(li.Wd * sc), (float)(li.Ht * sc)));
                g.SetClip(path);
                foreach (var pts in img.Coast) g.DrawLines(CoastPen, Pts(pts));
                if (_grayline)
                    foreach (var pts in img.Terminator) g.DrawLines(TermPen, Pts(pts));
                _seen.Night = _grayline && img.Terminator.Count > 0;  // a hint only after the line can actually be seen
                g.Clip = clip;
            }
            // Markers are projected in screen coordinates with the current view, so the bitmap's
            // zoom transform must be gone first.
            g.ResetTransform();
            if (PropMap.Project(in view, _ctl.Lat, _ctl.Lon, _ctl.Lat, _ctl.Lon, out var mx, out var my))
            {
                float cr = S(4);
                using (var br = new SolidBrush(Color.FromArgb(198, 40, 40))) g.FillEllipse(br, mx - cr, my - cr, cr * 2, cr * 2);
                g.DrawEllipse(Pens.White, mx - cr, my - cr, cr * 2, cr * 2);
                _seen.Qth = true;
            }
            PaintSpots(g, in view);
            PaintHighlight(g, in view);
            PaintMark(g, in view);
            PaintTarget(g, in view);  // also above the spot bubbles
            g.SmoothingMode = SmoothingMode.None;
            // No legend on the mini map
            if (!_mini) PaintLegend(g);
        }

        // Without an image the status text already says what is missing ("Band data is loading…"); the banner would only repeat it
        if (img != null && !img.HasGrid && !_mini)
        {
            string note = _st is { HasQth: false }
                ? "No grid"
                : "There is no forecast for this band yet – computing …";
            // Kept at least S(80) wide so the note still wraps on a very narrow map.
            int nw = Math.Max(S(80), _map.ClientSize.Width - S(40));
            var sz = TextRenderer.MeasureText(g, note, Font, new System.Drawing.Size(nw, 0), TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            var box = new Rectangle((_map.ClientSize.Width - sz.Width) / 2 - S(8), (_map.ClientSize.Height - sz.Height) / 2 - S(4), sz.Width + S(16), sz.Height + S(8));
            g.FillRectangle(SystemBrushes.Control, box);
            g.DrawRectangle(Pens.Gray, box);
            TextRenderer.DrawText(g, note, Font, new Rectangle(box.X + S(8), box.Y + S(4), sz.Width, sz.Height), TextColor, TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }

        PaintBusy(g); PaintNoRbnHint(g);
        if (_seen.Rtty != _titleRtty)  // the title is redrawn only when the RTTY state changes, not with every map frame
        {
            _titleRtty = _seen.Rtty;
            _titleStrip.Invalidate();
        }

        // The details of a spot, once the mouse pointer is over it.
        LastTipText = "";
        // Hover priority: RBN spot, then feed spot, then target marker, then the bare map point.
        // Only the first hit shows a tip.
        if (_map.Hover is Point hp && img != null && !_dragging && RbnAt(in view, hp) is var (hs, hatA, hatD))
        {
            // A report time later than the local clock would give a negative age; it is shown as 0
            // minutes.
            var age = DateTime.UtcNow - hs.Utc; if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            PropMap.Target(_ctl.Lat, _ctl.Lon, hatA, hatD, out var bear, out _, out var km, out _);
            string cI = CountryOf(hs.Skimmer);
            string via = $"{hs.Skimmer} hears {hs.Spotted}  {hs.SnrDb} dB  {hs.Speed} {hs.Unit}";
            string plus = cI.Length > 0 ? "\n" + cI : "";
            string text = via + plus + $"\n{hs.KHz.ToString("#,0.0", EnUs)} kHz ({PropZb.BandName(hs.Band)}) · {km.ToString("#,0", EnUs)} km · bearing {bear.ToString("0", EnUs)}°\nlast {hs.Utc:HH:mm} UTC ({(int)age.TotalMinutes} min ago)";
            Tip(g, hp, text);
        }
        else if (_map.Hover is Point ROFhp && img != null && !_dragging && SpotAt(in view, ROFhp) is PropSpot spot)
        {
            var age = DateTime.UtcNow - spot.LastUtc; if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            string text = SpotTipText(in spot, age);
            Tip(g, ROFhp, text);
        }
        else if (_map.Hover is Point TGhp && img != null && !_dragging && TargetHit(in view, TGhp))
            LastTipText = TargetTipText();  // the target marker hands its text on instead of drawing a tip
        else if (_map.Hover is Point hh && img != null && !_dragging && PropMap.Unproject(in view, _ctl.Lat, _ctl.Lon, hh.X + 0.5, hh.Y + 0.5, out var lat, out var lon))
        {
            // The point following the cursor – the forecast on the selected band there in percent and dB, and the distance
            double snr = _ctl.ValueAt(_band.SelectedIndex, _lp.Checked, false, lat, lon);
            double s = _ctl.ValueAt(_band.SelectedIndex, _lp.Checked, true, lat, lon);
            double kmP = Cty.DistanceKm(_ctl.Lat, _ctl.Lon, lat, lon);
            string text = $"{Math.Abs(lat).ToString("0.0", EnUs)}° {(lat >= 0 ? "N" : "S")}  {Math.Abs(lon).ToString("0.0", EnUs)}° {(lon >= 0 ? "O" : "W")}  {kmP.ToString("#,0", EnUs)} km" +
                          (double.IsNaN(snr) ? "" : "\nBCR " + snr.ToString("0", EnUs) + " %" + (double.IsNaN(s) ? "" : "  SNR " + s.ToString("0", EnUs) + " dB"));
            Tip(g, hh, text);
        }
    }

    internal string SpotTipText(in PropSpot hs, TimeSpan age)
    {
        PropMap.Target(_ctl.Lat, _ctl.Lon, hs.Lat, hs.Lon, out var bear, out _, out var km, out _);
        string country = CountryOf(hs.Call);
        return $"{hs.Call}  {(hs.Hz / 1000d).ToString("#,0.0", EnUs)} kHz{(hs.Cq ? "  CQ" : "")}" + (country.Length > 0 ? "\n" + country : "") +
               $"\n{km.ToString("#,0", EnUs)} km · bearing {bear.ToString("0", EnUs)}°" +
               $"\nlast heard {hs.LastUtc:HH:mm} UTC ({(int)Math.Max(0, age.TotalMinutes)} min ago)";
    }

    /// <summary>The call's country from the DXCC table. Empty if the call has no match.</summary>
    private static string CountryOf(string call)
    {
        // A failed lookup is logged and treated like a call with no match.
        try { return Cty.Dxcc(call)?.Item2 ?? ""; }
        catch (Exception ex) { ZbLog.Ignored("PropForm.CountryOf", ex); return ""; }
    }

    internal string TestSpotTip(string call)
    {
        foreach (var hs in _feed.Spots)
            if (hs.Call == call) return SpotTipText(in hs, DateTime.UtcNow - hs.LastUtc);
        return "";
    }
}
