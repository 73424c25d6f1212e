/*
 * Draws the propagation map's marker layers and finds the marker under the cursor. In normal mode,
 * feed spots are drawn as circles or equal-area squares that fade with age. In RBN mode, skimmer
 * triangles are colored by SNR instead. Painting and hit-testing apply the same visibility filter
 * and PropMap.Project, so what can be picked matches what was drawn. RbnShown switches both over
 * to the RBN path built on RbnPoints. Painting also records which marker kinds appeared in _seen
 * and the per-call alpha in TestAlpha. PaintTarget adds the route and an info box, and ShowStatus
 * builds the two status lines that PaintStatus draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using DaldeLia.Prop;
using DaldeLia.Core;

namespace DaldeLia.App;

internal sealed partial class PropForm : Form, IMapStation, ILookupMap
{
    /// <summary>
    /// Places the tooltip 14 scaled px below and right of the point, flipping to the other side
    /// when it would pass the client edge plus padding. Example: width 800, hp.X 700, text 120
    /// wide, off 14, pad 5 gives 700+14+120+5 = 839 &gt; 800, so x = 700-14-120 = 566.
    /// </summary>
    private void Tip(Graphics g, Point hp, string t)
    {
        LastTipText = t;
        var sz = TextRenderer.MeasureText(t, Font, Size.Empty, TextFormatFlags.NoPrefix);
        int w = _map.ClientSize.Width, h = _map.ClientSize.Height;
        int off = S(14), pad = S(5);
        int x = hp.X + off + sz.Width + pad <= w ? hp.X + off : hp.X - off - sz.Width;
        int y = hp.Y + off + sz.Height + pad <= h ? hp.Y + off : hp.Y - off - sz.Height;
        // Math.Max keeps the upper bound at least pad, because Math.Clamp throws when min exceeds
        // max, which happens when the tip is wider than the map.
        x = Math.Clamp(x, pad, Math.Max(pad, w - sz.Width - pad));
        y = Math.Clamp(y, pad, Math.Max(pad, h - sz.Height - pad));
        Box(g, new Rectangle(x, y, sz.Width, sz.Height), TipBrush);
        TextRenderer.DrawText(g, t, Font, new Rectangle(x, y, sz.Width + 1, sz.Height), TextColor, TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Fills and outlines a rectangle inflated 4 by 2 scaled px around the text, with antialiasing
    /// off; the caller's smoothing mode is restored afterwards.
    /// </summary>
    private void Box(Graphics g, Rectangle text, Brush b)
    {
        var r = Rectangle.Inflate(text, S(4), S(2));
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.None;
        g.FillRectangle(b, r);
        g.DrawRectangle(Pens.DimGray, r);
        g.SmoothingMode = sm;
    }

    private void PaintSpots(Graphics g, in PropMap.Layout view)
    {
        // RBN mode replaces the spot layer entirely; no feed spots are drawn alongside it.
        if (RbnShown) { PaintRbn(g, in view); return; }
        var now = DateTime.UtcNow;
        int band = _band.SelectedIndex;
        float r = S(4);
        // Cleared on each pass, so it holds only markers drawn in this paint; a repeated call
        // overwrites its entry.
        TestAlpha.Clear();
        foreach (var sp in _feed.Spots)
        {
            if (!PropSpots.Visible(in sp, band, _spotExpiryMin, now)) continue;
            if (!PropMap.Project(in view, _ctl.Lat, _ctl.Lon, sp.Lat, sp.Lon, out var px, out var py)) continue;
            // Skips markers more than six radii outside the client area; the margin still lets
            // partly visible markers draw.
            if (px < -6 * r || py < -6 * r || px > _map.ClientSize.Width + 6 * r || py > _map.ClientSize.Height + 6 * r) continue;
            if (sp.Cq) _seen.Cq = true;
            int al = PropFade.Alpha255(now - sp.LastUtc, _spotExpiryMin);
            TestAlpha[sp.Call] = al;
            var col = sp.Cq ? SpotCqBrush.Color : SpotBrush.Color;
            using var b = new SolidBrush(Color.FromArgb(al, col));
            using var p = new Pen(Color.FromArgb(al, Color.White));
            if (sp.Shape == PropSpotShape.Square)
            {
                _seen.Rtty = true;
                // With r = 4, h ≈ 3.54 and the side ≈ 7.09, so the area ≈ 50.3 ≈ π·16.
                float h = r * 0.886f; // same area as the circle
                g.FillRectangle(b, px - h, py - h, 2 * h, 2 * h);
                g.DrawRectangle(p, px - h, py - h, 2 * h, 2 * h);
            }
            else
            {
                _seen.Cw = true;
                g.FillEllipse(b, px - r, py - r, 2 * r, 2 * r);
                g.DrawEllipse(p, px - r, py - r, 2 * r, 2 * r);
            }
        }
    }

    /// <summary>Spot under the cursor (nearest within the pick radius), or null while RBN is shown.</summary>
    private PropSpot? SpotAt(in PropMap.Layout view, Point p)
    {
        if (RbnShown) return null;
        var now = DateTime.UtcNow;
        int band = _band.SelectedIndex;
        PropSpot? best = null;
        // Pick radius is 7 scaled px, compared squared to avoid a square root. bd shrinks with
        // each hit, so the nearest spot wins, and on an exact tie the later one wins because the
        // test is <=.
        double bd = (double)S(7) * S(7);
        foreach (var s in _feed.Spots)
        {
            if (!PropSpots.Visible(in s, band, _spotExpiryMin, now)) continue;
            if (!PropMap.Project(in view, _ctl.Lat, _ctl.Lon, s.Lat, s.Lon, out var px, out var py)) continue;
            double d = (px - p.X) * (px - p.X) + (py - p.Y) * (py - p.Y);
            if (d <= bd) { bd = d; best = s; }
        }
        return best;
    }

    /// <summary>
    /// True when the RBN toggle is on or a one-off call lookup is held.
    /// </summary>
    private bool RbnShown => _rbnOn || _callRbn.HasValue;

    /// <summary>
    /// Overload for callers that do not need the country-based count.
    /// </summary>
    private System.Collections.Generic.List<System.ValueTuple<RbnSpot, double, double>> RbnPoints(out int noLoc) => RbnPoints(out noLoc, out _);

    /// <summary>
    /// Returns located skimmer spots as (spot, lat, lon). Skimmers whose location state is not
    /// Found are counted in noLoc. byCty counts those located from the "cty" source.
    /// </summary>
    private System.Collections.Generic.List<System.ValueTuple<RbnSpot, double, double>> RbnPoints(out int noLoc, out int byCty)
    {
        noLoc = 0; byCty = 0;
        var ls = new List<(RbnSpot, double, double)>();
        var cut15 = DateTime.UtcNow.AddMinutes(-15);
        // The ?. makes the whole filtered chain null when there is no one-off lookup, so ?? falls
        // back to the store snapshot. The one-off list is limited to the selected band and the
        // last 15 minutes, sorted by SNR descending, so element 0 is the strongest.
        var src = (IEnumerable<RbnSpot>?)_callRbn?.Spots
            .Where(x => x.Band == _band.SelectedIndex && x.Utc >= cut15).OrderByDescending(x => x.SnrDb)
            ?? _rbnStore.Snapshot(_band.SelectedIndex, DateTime.UtcNow);
        foreach (var s in src)
        {
            if (_loc.Get(s.Skimmer, out var lat, out var lon, out var src2) == PropLocState.Found)
            {
                ls.Add((s, lat, lon));
                byCty += src2 == "cty" ? 1 : 0;
            }
            else noLoc++;
        }
        return ls;
    }

    /// <summary>SNR color on the call map: below 10 dB light violet, 10–20 dB violet, 20+ dB dark violet.</summary>
    internal static Color RbnColor(int snr) => snr < 10 ? Color.FromArgb(200, 150, 230) : snr < 20 ? Color.FromArgb(147, 60, 200) : Color.FromArgb(90, 16, 140);

    /// <summary>
    /// The fade window is 15 minutes for a one-off lookup, matching its cut-off in RbnPoints;
    /// otherwise it is the store's hold time.
    /// </summary>
    private void PaintRbn(Graphics g, in PropMap.Layout view)
    {
        float s = S(5);
        TestAlpha.Clear();
        bool oneOff = _callRbn != null;
        var nowUtc = DateTime.UtcNow;
        double hold = oneOff ? 15.0 : _rbnStore.HoldMinutes;
        var pts = RbnPoints(out var noLoc);
        foreach (var (sp, lat, lon) in pts)
        {
            if (!PropMap.Project(in view, _ctl.Lat, _ctl.Lon, lat, lon, out var px, out var py)) continue;
            if (px < -6 * s || py < -6 * s || px > _map.ClientSize.Width + 6 * s || py > _map.ClientSize.Height + 6 * s) continue;
            // Triangle with its apex s above the point and its base 0.8·s below, s being 5 scaled
            // px.
            var tri = new[] { new PointF(px, py - s), new PointF(px + s, py + s * 0.8f), new PointF(px - s, py + s * 0.8f) };
            // Same 10 and 20 dB thresholds as RbnColor, so the legend flags match the colors
            // drawn.
            if (sp.SnrDb >= 20) _seen.Rbn20 = true; else if (sp.SnrDb >= 10) _seen.Rbn10 = true; else _seen.Rbn0 = true;
            var al = PropFade.Alpha255(nowUtc - sp.Utc, hold);
            TestAlpha[sp.Skimmer] = al;
            using var b = new SolidBrush(Color.FromArgb(al, RbnColor(sp.SnrDb)));
            using var p = new Pen(Color.FromArgb(al, Color.White));
            g.FillPolygon(b, tri);
            g.DrawPolygon(p, tri);
        }

    }

    /// <summary>RBN spot under the cursor, same shape as <see cref="SpotAt"/>.</summary>
    private (RbnSpot Spot, double Lat, double Lon)? RbnAt(in PropMap.Layout view, Point p)
    {
        if (!RbnShown) return null;
        (RbnSpot Spot, double Lat, double Lon)? best = null;
        // RBN pick radius is 8 scaled px, one more than for spots. It returns null when RBN is
        // hidden, the reverse of SpotAt, so only one of the two can match at a time.
        double bd = (double)S(8) * S(8);
        foreach (var s in RbnPoints(out _))
        {
            if (!PropMap.Project(in view, _ctl.Lat, _ctl.Lon, s.Item2, s.Item3, out var px, out var py)) continue;
            double d = (px - p.X) * (px - p.X) + (py - p.Y) * (py - p.Y);
            if (d <= bd) { bd = d; best = s; }
        }
        return best;
    }

    /// <summary>
    /// Resets the route count before the early return, so it reads 0 when there is no target.
    /// </summary>
    private void PaintTarget(Graphics g, in PropMap.Layout view)
    {
        TestRouteSegments = 0;
        if (ShownTarget is not { } t) return;
        using var white = new Pen(Color.FromArgb(200, 255, 255, 255), S(4));
        using var mag = new Pen(Color.FromArgb(176, 0x00, 0xb0), System.Math.Max(1.5f, S(2)));
        foreach (var seg in RouteLines(in view))
        {
            // Each segment is drawn twice, first as a wide translucent white underlay and then as
            // a magenta line, giving a halo.
            g.DrawLines(white, seg);
            g.DrawLines(mag, seg);
            TestRouteSegments++;
        }
        bool onMap = PropMap.Project(in view, _ctl.Lat, _ctl.Lon, t.Lat, t.Lon, out float x, out float y);
        if (onMap) { _seen.Target = true; DrawTargetMark(g, x, y, S(7)); }
        // Max guards against SelectedIndex being -1 when no band is selected.
        int b = System.Math.Max(0, _band.SelectedIndex);
        PropMap.Target(_ctl.Lat, _ctl.Lon, t.Lat, t.Lon, out double sp, out double lp, out double sk, out double lk);
        // The first value feeds the SP line and the second the LP line below.
        double scs = _ctl.ValueAt(b, false, false, t.Lat, t.Lon), lcs = _ctl.ValueAt(b, true, false, t.Lat, t.Lon);
        string head = t.Name.Length > 0 ? t.Name + "\n" : "";
        // The hemisphere letter comes from the sign, and the absolute value is shown with one
        // decimal in en-US format.
        string h1 = $"Target {Math.Abs(t.Lat).ToString("0.0", EnUs)}° {(t.Lat >= 0 ? "N" : "S")} {Math.Abs(t.Lon).ToString("0.0", EnUs)}° {(t.Lon >= 0 ? "O" : "W")} · {PropZb.BandName(b)}";
        string h2 = $"\nSP {sp.ToString("0", EnUs)}° · {sk.ToString("#,0", EnUs)} km · BCR {Pct(scs)}";
        string h3 = $"\nLP {lp.ToString("0", EnUs)}° · {lk.ToString("#,0", EnUs)} km · BCR {Pct(lcs)}";
        string txt = head + h1 + h2 + h3;
        var sz = TextRenderer.MeasureText(txt, Font, Size.Empty, TextFormatFlags.NoPrefix);
        int pad = S(6);
        int right = _map.ClientSize.Width;
        var r = new Rectangle(right - sz.Width - pad - S(4), pad, sz.Width, sz.Height);
        // If the target mark lies within 12 px of the top-right box, the box moves to the
        // top-left.
        if (onMap && Rectangle.Inflate(r, S(12), S(12)).Contains((int)x, (int)y)) r.X = pad + S(4);
        Box(g, r, BoxBrush);
        TextRenderer.DrawText(g, txt, Font, new Rectangle(r.X, r.Y, r.Width + 1, r.Height), TextColor, TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// NaN is shown as a dash instead of a number.
    /// </summary>
    private static string Pct(double v) => double.IsNaN(v) ? "–" : v.ToString("0", EnUs) + " %";

    /// <summary>
    /// Pairs a flat x,y array into points; a trailing odd element is dropped by the integer
    /// division.
    /// </summary>
    private static PointF[] Pts(float[] a) { var p = new PointF[a.Length / 2]; for (int i = 0; i < p.Length; i++) p[i] = new PointF(a[2 * i], a[2 * i + 1]); return p; }

    /// <summary>Status text from the last result — a “now” line (grid/forecast) and a “source” line; grey normally, warn color when the forecast is not ready or the source hits a snag.</summary>
    private void ShowStatus()
    {
        // Reads _st once into a local, and does nothing without a result or after the form is
        // disposed.
        var st = _st;
        if (st == null || IsDisposed) return;
        var now = DateTime.UtcNow;
        string line1;
        if (!st.HasQth)
            line1 = "No valid grid – please enter “Home grid (DX only)” under Settings → Display.";
        else
        {
            // The SSN part is appended only when it is not NaN.
            string when = st.Time is { } t ? $"Forecast {t.Hour % 24:00}:00 UTC" + (double.IsNaN(t.Ssn) ? "" : ", SSN " + Math.Round(t.Ssn).ToString("0", EnUs)) + $" · next switch {PropForecaster.NextSwitchUtc(now):HH:mm} UTC" : "no forecast yet";
            string stamp = st.ComputedUtc is { } c ? $" · computed {c:HH:mm} UTC" + (st.FromCache ? " (cache)" : "") : "";
            string act = st.Activity.Length > 0 ? " · " + st.Activity : "";
            line1 = $"{when}{stamp}{act} · QTH {st.Qth} · {PropPowerScale.Format((double)_pwr.Value)}, {_gain.Value.ToString("0.#", EnUs)} dBi, {PropZb.NoiseText[Math.Max(0, _noise.SelectedIndex)]}";
        }
        // warn starts from SsnText, and an error forces it on. Each prepend puts later items
        // first, so the line reads hint · source · error · SSN text.
        string line2 = PropZb.SsnText(st.Ssn, now, out bool warn);
        if (st.Error is { } err) { line2 = err + " · " + line2; warn = true; }
        if (SourceStatus(out bool netBroken) is { } src) { line2 = src + " · " + line2; }
        if (_follow.Hint is { } fh) { line2 = fh + " · " + line2; }
        _statusLines = new[] { line1, line2 };
        // The warn color also applies when a follow hint is shown or the source reports a broken
        // network.
        _statusWarn = warn || _follow.Hint != null || netBroken;
        _status.Invalidate();
        SyncPropTiles();
    }

    /// <summary>Source line: the one-off RBN lookup, the RBN feed, or pending map locations. <paramref name="warn"/> is set when the RBN lookup failed or the RBN feed is not connected.</summary>
    private string? SourceStatus(out bool warn)
    {
        // Precedence is the one-off lookup, then the RBN feed, then feed location counts.
        warn = false;
        string band = PropZb.BandName(Math.Max(0, _band.SelectedIndex));
        if (_callRbn is { } cr) // one-off lookup by call: its own sentence
        {
            if (cr.Loading) return $"RBN {cr.Call}: fetching spots of the last {15.0:0} min …";
            if (cr.Error != null) { warn = true; return $"RBN {cr.Call}: not loaded ({cr.Error})"; }
            var lsC = RbnPoints(out int noLocC, out int byCtyC);
            // The spot count covers all bands within 15 minutes, while "best" takes lsC[0], the
            // highest SNR thanks to the sort in RbnPoints.
            string hdrC = $"RBN {cr.Call}: {lsC.Count} skimmers ({band}, {15.0:0} min, {cr.Spots.Count(x => x.Utc >= DateTime.UtcNow.AddMinutes(-15))} spots all bands, refresh every 30 s)"
                + (lsC.Count > 0 ? $", best {lsC[0].Item1.SnrDb} dB ({lsC[0].Item1.Skimmer})" : "");
            if (byCtyC > 0) hdrC += $" · {byCtyC} by country";
            if (noLocC > 0) hdrC += $" · {noLocC} without a QRZ location";
            return hdrC;
        }
        if (_rbnOn)
        {
            var ls = RbnPoints(out int noLoc, out int byCty);
            string hdr = $"RBN: {ls.Count} skimmers hear {_own} ({band}, {_rbnStore.HoldMinutes:0} min)"
                + (ls.Count > 0 ? $", best {ls[0].Item1.SnrDb} dB ({ls[0].Item1.Skimmer})" : "");
            // When disconnected, the feed's status replaces the header, but location counts and
            // history are still appended.
            string main = _rbn.Connected ? hdr : _rbn.Status;
            if (byCty > 0) main += $" · {byCty} by country";
            if (noLoc > 0) main += $" · {noLoc} without a QRZ location";
            if (_ownHist != null) main += " · " + _ownHist;
            warn = !_rbn.Connected;
            return main;
        }
        int noLoc2 = _feed.NoLocation, pend = _feed.Pending;
        // Null means the status line gets no source segment.
        if (noLoc2 == 0 && pend == 0) return null;
        return $"Map: {_feed.Spots.Count} confirmed" + (noLoc2 > 0 ? $", {noLoc2} without a QRZ location" : "") + (pend > 0 ? $", {pend} QRZ lookup in progress" : "");
    }

    // Status strip drawn by hand — a read-only TextBox cannot do color
    private void PaintStatus(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        StudioBar.Fill(g, _status.ClientRectangle);
        // Lines start 3 scaled px down and step by the font height.
        int y = S(3), lh = Font.Height;
        var lines = StatusLinesView();
        for (int i = 0; i < lines.Length; i++)
        {
            var col = (i == 1 && _statusWarn) || (i == 0 && _note != null) ? StudioBar.Warn : StudioBar.Foot;
            TextRenderer.DrawText(g, lines[i], Font, new Rectangle(S(6), y, _status.ClientSize.Width - S(12), lh), col, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            y += lh;
        }
    }
}
