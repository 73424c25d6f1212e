using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DaldeLia.Prop;

namespace DaldeLia.App
{
    // Propagation map window: band, projection, destination with its hours window,
    // ZB and RBN spots, legend.
    internal sealed partial class PropForm : Form, IMapStation, ILookupMap
    {
        // Test seams for the headless test.
        internal (string Call, PointF Pt)? TestHighlightDrawn { get; private set; }
        internal bool TestTargetSet => _target != null;
        // Choose the destination by list index and run the selection through the very same
        // DestChanged handler that the UI uses: original station or continent.
        internal void TestChooseDest(int i) => _dest.SelectedIndex = i;
        internal string TestDestTip => _tip.GetToolTip(_dest) ?? "";
        internal string TestZbTip => _tip.GetToolTip(_viewZb) ?? "";
        internal string? TitleText { get; private set; }

        // ---------- destination ----------
        void SetTarget(double lat, double lon, string name) // sets AND reveals: every user choice
        {
            // Every user choice also reveals the target, even one hidden by a closed hours window.
            _target = (lat, lon, name);
            _targetHidden = false;
            TargetChanged();
        }
        // What is marked/drawn/shown: nothing while the hours window is closed — set it aside for that
        
        (double Lat, double Lon, string Name)? ShownTarget => _targetHidden ? null : _target;
        internal bool TestTargetHidden => _targetHidden;
        internal bool TestTargetShown => ShownTarget != null;

        // The target changed: mark it, have its hours computed. (TargetChanged IS the hours
        // request — later there is no need for another one just because the map redraws.)
        void TargetChanged()
        {
            TestTargetChanges++;
            _map.Invalidate();
            // While no window exists this does nothing, and _target reaches a later window through
            // its constructor.
            _hoursForm?.SetTarget(_target);
        }

        // Hf/Lp changed: resend the path and have the hours recomputed. Only when the hours
        // window exists — otherwise later it will be computed as usual when it is opened.
        void PathChanged()
        {
            var h = _hoursForm;
            // Without a live window, nothing is sent; the constructor in OpenHours picks up _lp
            // and _target when it is opened.
            if (h is null || h.IsDisposed) return;
            h.SetLp(_lp.Checked);
            _ctl.RequestHours(on: true, _lp.Checked);
        }

        // Set a destination for a station has to show the window
        // per spot or in the RBN call list — the target without its hours is useless,
        // Enter (or the mouse click on a row) means: target plus hours, the app decides.
        void ApplyCallHours(string call, double lat, double lon) // the core of Click24H
        {
            // A NaN or placeholder position gives no target and no hours window; the call is then
            // ignored.
            if (double.IsNaN(lat) || double.IsNaN(lon) || PropPlaceholder.IsPoint(lat, lon)) return;
            // The index moves to entry 0, the original station, with _loading raised around it, as
            // in SetView and TestSelectContinent. SetTarget then puts the call's own place on top
            // of it.
            _loading = true;
            _dest.SelectedIndex = 0;
            _loading = false;
            SetTarget(lat, lon, call);
            ShowHoursAuto();
        }
        internal void TestApplyCallHours(string call, double lat, double lon) => ApplyCallHours(call, lat, lon);

        void Click24H()
        {
            // The map mark wins over the list highlight. With neither, the window opens for
            // whatever target is already set.
            if (_mark is var (mCall, mLat, mLon)) { ApplyCallHours(mCall, mLat, mLon); return; }
            if (HighlightCall is string hc && SpotPlace(hc) is var (hLat, hLon))
            { ApplyCallHours(hc, hLat, hLon); return; }
            OpenHours();
        }
        internal void TestClick24H() => Click24H();
        // 19D.1 seam: the described MAP handoff for a call WITH a place (RBN table row,
        // single click, or hover-then-Enter) — test-setup part: the map entry, then the
        // window is closed; the call under test is Click24H itself (root-relativ).
        internal void TestMapCall24H(string call, double lat, double lon)
        {
            ShowLookupRbn(call, (lat, lon));
            var h = _hoursForm;
            if (h != null && !h.IsDisposed) h.Close();
            Click24H();
        }
        internal bool TestHoursVisible
        {
            get { var h = _hoursForm; return h != null && !h.IsDisposed && !h.Disposing; }
        }

        // Continents view (D8): fit the map to the continent (stops the auto-fit).
        void FocusContinent(PropContinents.Item c)
        {
            SetAuto(false); // explicit focus — stop the auto-fit
            int w = _map.ClientSize.Width, ht = _map.ClientSize.Height;
            if (w < 20 || ht < 20) return;  // map too small to focus yet
            // A NaN station position falls back to fixed coordinates, so Fit always gets a centre.
            double sLat = double.IsNaN(_ctl.Lat) ? 48.6 : _ctl.Lat;
            double sLon = double.IsNaN(_ctl.Lon) ? 11.8 : _ctl.Lon;
            var (z, mx, my) = PropContinents.Fit(w, ht, _azi, c, sLat, sLon);
            _z = z; _mx = mx; _my = my;
            // Before the handle exists only a repaint is queued. The new _z/_mx/_my are already
            // stored for it.
            if (IsHandleCreated) ViewChanged();
            else _map.Invalidate();
            SyncPropTiles();
        }
        internal void TestSelectContinent(string code)
        {
            int i = PropContinents.IndexOf(code);
            if (i < 0) return;
            var c = PropContinents.All[i];
            _loading = true;
            // i + 1, because list entry 0 is the original station and the continents follow it.
            _dest.SelectedIndex = i + 1;
            _loading = false;
            SetTarget(c.Lat, c.Lon, c.Name);
            ShowHoursAuto();
            FocusContinent(c);
        }
        // World view (can't be from the list — the first entry is the original station): reset the zoom.
        internal void TestClickWorldView() => ClickWorld();
        internal (double Z, double Mx, double My) TestView => (_z, _mx, _my);

        // ---------- tool bar buttons ----------
        void ClickWorld()
        {
            // The window is closed first: its FormClosed handler sets _targetHidden while _target
            // is still set, and ClearTarget follows.
            CloseHours();
            ClearTarget();
            SetAuto(false);
            ResetZoom();
            RequestMap();
        }

        void ClickAzi() // az/uniform (azimutal vs Mercator)
        {
            _azi = !_azi;
            ProjText();
            // The zoom is reset before AutoFit, so the fit starts from the plain view of the new
            // projection.
            ResetZoom();
            AutoFit(true);
            RequestMap();
        }

        void ClickLegend()
        {
            _legendOpen = !_legendOpen;
            _map.Invalidate();
            LegendChanged?.Invoke(_legendOpen);
            SyncPropTiles(); // Cluster 2: the panel button shares the standard state
        }

        // ---------- the hours window (a window of its own) ----------
        // Open it when it is not open (a target was chosen from a list or per spot) —
        // its Close button brings it back.
        void ShowHoursAuto()
        {
            var h = _hoursForm;
            // A closed window is disposed, so a stale reference counts as no window.
            if (h != null && !h.IsDisposed) return;
            OpenHours();
        }

        void CloseHours()
        {
            var h = _hoursForm;
            if (h != null && !h.IsDisposed)
                h.Close();
        }

        void OpenHours()
        {
            var h = _hoursForm;
            if (h != null && !h.IsDisposed) { h.Activate(); return; }
            // The lambda reads power, gain and noise each time it is called, not when the window
            // opens. Math.Max guards SelectedIndex -1 when no noise entry is selected.
            _hoursForm = new PropHoursForm(_ctl, _lp.Checked, _target, () => (_pwr.Value, _gain.Value, PropZb.NoiseText[Math.Max(0, _noise.SelectedIndex)])) { Owner = this };
            _hoursForm.SetBand(_band.SelectedIndex);
            // After a close the field is nulled, so the next OpenHours builds a new window. The
            // target is kept but hidden, and the next open or SetTarget reveals it again. The
            // IsDisposed check skips the redraw when the close comes while this form is going
            // away.
            _hoursForm.FormClosed += (_, _) =>
            {
                _ctl.RequestHours(false, _lp.Checked); // the map no longer needs last hour's computation
                _hoursForm = null;
                if (!IsDisposed && _target != null) { _targetHidden = true; _map.Invalidate(); }
            };
            // Reopening shows a target that was hidden by the last close before the window
            // appears.
            if (_targetHidden) { _targetHidden = false; _map.Invalidate(); }
            _hoursForm.Show(this);
            // The hours are requested only once the window is shown, matching the off request in
            // FormClosed.
            _ctl.RequestHours(on: true, _lp.Checked);
        }

        // ---------- the app feeds spots and marking (no knowledge about spot tables) ----------
        // src: DaldeLia's call list (frequency in Hz, last report, CQ, secure); expiryMin: ZB window
        public void SetSpots(IReadOnlyList<(string Call, double Hz, DateTime LastUtc, bool Cq, bool Secure)> src,
                             double expiryMin, HashSet<string>? rttyCalls = null)
        {
            if (IsDisposed) return;
            _spotExpiryMin = expiryMin;
            _feed.SetSnapshot(src, expiryMin, rttyCalls);
        }

        public void Marked(string call)
        {
            if (!IsDisposed) _feed.Marked(call);
        }

        // ---------- ZB/RBN view switch ----------
        // fetchOwn: always true from the user's switch; the re-arm on becoming visible again
        // controls it (state-driven, no shadow flag).
        void SetView(bool rbn, bool fetchOwn = true)
        {
            // The old view is captured before _rbnOn changes. Own history is fetched only on the
            // switch from ZB to RBN, and the highlight is dropped only on the switch from RBN to
            // ZB, so repeating the same view does neither.
            bool was = _rbnOn;
            _rbnOn = rbn;
            _loading = true;
            _viewZb.Checked = !rbn;
            _viewRbn.Checked = rbn;
            _loading = false;
            // A hidden form does not start the RBN polling. Leaving RBN always stops it, whether
            // visible or not.
            if (rbn && Visible) _rbn.Start();
            else if (!rbn) _rbn.Stop();
            // Whenever _callRbn is dropped or replaced, _callRbnGen is bumped with it, here and in
            // EndLookupRbn, EndLookupZb and ClearRbnSpots.
            if (!rbn && _callRbn != null) { _callRbnGen++; _callRbn = null; }
            if (!rbn) _callRbnTimer.Stop();
            if (!rbn && _lookupShown) EndLookupZb();
            if (rbn && !was && fetchOwn) FetchOwnHistory();
            // buffer ops: own path spots on the map, buffer average spans everything —
            _clearRbn.Visible = rbn;  // the clear symbol lives with the RBN view
            if (!rbn && was) HighlightCall = null;
            _titleStrip.Invalidate();
            _map.Invalidate();
            ShowStatus();
            AutoFit(true); // view change = projection change: scale afresh
        }

        // Open spots of a call (own keyboard, like the band map). No place: metadata list,
        // else the callsign list of the own band. With place: its own path dot, plus the
        // station becomes the target (line, hours).
        public void ShowLookupRbn(string call, (double Lat, double Lon)? place)
        {
            if (IsDisposed) return;
            ClearNoRbnHint();
            // Calls are trimmed and upper-cased, so lookups and marks compare the same form.
            call = call.Trim().ToUpperInvariant();
            // fetchOwn is false because the lookup set replaces the own history. EndLookupRbn
            // fetches it again.
            if (!_rbnOn) SetView(true, false);
            // ??= keeps the band from before the first lookup across chained lookups, so
            // EndLookupRbn and EndLookupZb restore that band and not one chosen during the lookup.
            _lookupBand ??= _band.SelectedIndex;
            _markPending = null;
            _mark = null;
            _lookupShown = true;
            if (place is var (plat, plon))
            {
                MarkCall(call, plat, plon);
                ApplyCallHours(call, plat, plon); // own path
            }
            else MarkFromList(call);
            ShowCallRbn(call);
        }

        public void EndLookupRbn()
        {
            if (IsDisposed) return;
            _lookupShown = false;
            _callRbnGen++;
            _callRbn = null;
            _callRbnTimer.Stop();
            _mark = null;
            _markPending = null;
            if (!_rbnOn) SetView(true, false);
            // The stored index is checked against the current list, and it is assigned only when
            // it differs, so there is no needless refetch.
            if (_lookupBand is int b && b >= 0 && b < _band.Items.Count && _band.SelectedIndex != b)
                _band.SelectedIndex = b; // band change refetches plus AutoFit
            _lookupBand = null;
            // The store is emptied before the refetch, so the lookup's spots never mix with the
            // own history.
            _rbnStore.Clear(); // the temporary lookup set is fetched again from the own history
            FetchOwnHistory();
            _titleStrip.Invalidate();
            _map.Invalidate(); // HighlightCall is already null (view change)
            ShowStatus(); // the lookup banner must be gone
        }

        internal bool LookupShown => _lookupShown;
        bool IMapStation.LookupShown => _lookupShown;
        string? IMapStation.CallRbnCall => CallRbnCall;
        bool IMapStation.RbnView => RbnView;
        // Prop is not a device: SWITCH TO ZB closes the own hours window as well (19C:
        // "window hidden incl. its own close"). The form stays open, hidden.
        public void SwitchToZbCloseHours()
        {
            if (IsDisposed) return;
            CloseHours();
            // Only an RBN view is switched; a ZB view stays as it is, with no refetch.
            if (RbnView) SetView(false, true);
            SyncPropTiles();
        }
        void IMapStation.SwitchToZbCloseHours() => SwitchToZbCloseHours();
        (double, double)? IMapStation.SpotPlace(string call) => SpotPlace(call);
        void IMapStation.ShowLookupRbn(string call, (double, double)? place) => ShowLookupRbn(call, place);
        void ILookupMap.ShowLookupRbn(string call, (double La, double Lo)? place) => ShowLookupRbn(call, place);

        void EndLookupZb()
        {
            _lookupShown = false;
            _callRbnGen++;
            _callRbn = null;
            _callRbnTimer.Stop();
            _mark = null;
            _markPending = null;
            if (_lookupBand is int b && b >= 0 && b < _band.Items.Count && _band.SelectedIndex != b)
                _band.SelectedIndex = b;
            _lookupBand = null;
        }

        // click handlers re-fire on a programmatic change in WinForms — toggle properly
        // (same pattern as in the table host).
        internal void TestClickZb() => _viewZb.Checked = !_viewZb.Checked;
        internal void TestClickRbn() => _viewRbn.Checked = !_viewRbn.Checked;

        // Delete both buffers (own spots on the map, standard average) — wins over a pending request.
        internal void ClearRbnSpots()
        {
            if (IsDisposed) return;
            _rbnStore.Clear();
            // Bumping the generation and replacing the history text happen together. Both buffers
            // then read as cleared even if a fetch is still on its way.
            _ownHistGen++;
            _ownHist = $"Spots cleared {DateTime.UtcNow:HH:mm} UTC";
            // An open call lookup stays open with an empty spot list, so its banner remains.
            if (_callRbn is var (cC, _, _, _)) { _callRbnGen++; _callRbn = (cC, new List<RbnSpot>(), null, false); }
            _map.Invalidate();
            ShowStatus();
        }

        // ---------- legend window ----------
        public bool LegendOpen
        {
            get => _legendOpen;
            // Unlike ClickLegend, the setter raises no LegendChanged, so setting it from outside
            // does not report back.
            set { if (_legendOpen != value) { _legendOpen = value; _map.Invalidate(); SyncPropTiles(); } }
        }
        public event Action<bool>? LegendChanged;

        internal string TestLegendText() => string.Join(" | ", LegendItems().Select(i => i.Text));
        internal bool TestLegendButtonVisible => _legendBtn.Visible && _legendBtn.Parent == _map;
        internal bool TestClearRbnVisible => _clearRbn.Visible;
        internal void TestClickLegend() => ClickLegend();
        internal void TestClickClearRbn() => ClearRbnSpots();
        internal int RbnStoreCount => _rbnStore.Snapshot(_band.SelectedIndex, DateTime.UtcNow).Count;
        internal string OwnHistText => _ownHist;
        internal string LookupBanner => _callRbn is var (c, _, _, _) ? BannerText(c) : "";
        static string BannerText(string call) => $"RBN spots of {call}, last 15 min (ZB/right-click: back, RBN: own spots)";

        // ---------- keys ----------
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The speech key handler gets every key first; a true return consumes it.
            if (SpeechKey?.Invoke(keyData, ActiveControl) is true) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void WndProc(ref Message m)
        {
            if (MainForm.EatF10Up(ref m, SpeechOn?.Invoke() is true)) { m.Result = IntPtr.Zero; return; }
            base.WndProc(ref m);
        }

        // ---------- legend panel ----------
        void PlaceLegendButton()
        {
            int xBtn = S(6);
            // Math.Max keeps the button at least S(6) from the top when the map is shorter than
            // the button.
            _legendBtn.Location = new Point(xBtn, Math.Max(xBtn, _map.ClientSize.Height - _legendBtn.Height - xBtn));
        }

        List<(Sym Sym, string Text)> LegendItems()
        {
            var items = new List<(Sym, string)>();
            Seen s = _seen;
            if (s.Qth) items.Add((Sym.Qth, "own QTH"));
            if (s.Cw) items.Add((Sym.Circle, "ZB spot CW (circle)"));
            if (s.Rtty) items.Add((Sym.Square, "ZB spot RTTY (square)"));
            if (s.Cq) items.Add((Sym.CqCircle, "calls CQ (orange)"));
            if (s.Rbn20) items.Add((Sym.Tri20, "RBN-Skimmer ≥ 20 dB"));
            if (s.Rbn10) items.Add((Sym.Tri10, "RBN-Skimmer 10–19 dB"));
            if (s.Rbn0) items.Add((Sym.Tri0, "RBN-Skimmer < 10 dB"));
            if (s.Mark) items.Add((Sym.Ring, "marked station"));
            if (s.OwnMark) items.Add((Sym.OwnRing, "own callsign (RBN)"));
            if (s.Highlight) items.Add((Sym.Highlight, "selected/marked in the call list"));
            // The entry needs both a drawn target and a shown target, so a target hidden with the
            // hours window closed gets no entry.
            if (s.Target && ShownTarget != null) items.Add((Sym.Cross, "Target and route"));
            if (s.Night) items.Add((Sym.Dash, "Day/night boundary"));
            if (!RbnShown)
            {
                items.Add((Sym.MouseL, HintLeft));
                items.Add((Sym.MouseR, HintRight));
            }
            else items.Add((Sym.MouseR, HintRbn));
            items.Add((Sym.MouseL, HintFree));
            items.Add((Sym.Info, HintNoTrx));
            return items;
        }

        void PaintLegend(Graphics g)
        {
            if (!_legendOpen) return; // closed: the button built into the map is all that remains
            var items = LegendItems();
            // When only mouse and info hints remain, a placeholder line goes on top, so the panel
            // never lists just hints.
            if (items.All(i => i.Sym == Sym.MouseL || i.Sym == Sym.MouseR || i.Sym == Sym.Info))
                items.Insert(0, (Sym.Dash, "nothing to show"));
            int h = Math.Max(Font.Height, S(14)) + S(2);
            int symW = S(18);
            int pad = S(6);
            int textW;
            using (var sf0 = new StringFormat(StringFormat.GenericTypographic))
                textW = (int)Math.Ceiling(items.Max(i => g.MeasureString(i.Text, Font, 1000, sf0).Width)) + S(2);
            int w = pad + symW + S(4) + textW + pad;
            // Example with S(x) = x and Font.Height 13: h = 16, so 5 items give hd = 6 + 80 + 6 −
            // 2 = 90.
            int hd = pad + items.Count * h + pad - S(2);
            int left = _legendBtn.Left;
            int top = _legendBtn.Top - S(4) - hd;
            // The panel grows upward from the button and is clamped at S(4), so with many items it
            // may overlap the button.
            if (top < S(4)) top = S(4);
            var prevSm = g.SmoothingMode;
            // No smoothing, for crisp panel edges. Both graphics states are restored at the end,
            // because g is the map's paint surface.
            g.SmoothingMode = SmoothingMode.None;
            using (var back = new SolidBrush(Color.FromArgb(200, 255, 255, 250)))
                g.FillRectangle(back, left, top, w, hd);
            using (var bp = new Pen(Color.FromArgb(160, 90, 90, 90)))
                g.DrawRectangle(bp, left, top, w, hd);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var prevTr = g.TextRenderingHint;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var tb = new SolidBrush(TextColor);
            using var sf = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoWrap };
            for (int i = 0; i < items.Count; i++)
            {
                float sx = left + pad + symW / 2f;
                // Row centre, lifted by S(1). The text below is centred on the same sy.
                float sy = top + pad + i * h + h / 2f - S(1);
                DrawSym(g, items[i].Sym, sx, sy);
                g.DrawString(items[i].Text, Font, tb, left + pad + symW + S(4), sy - Font.Height / 2f, sf);
            }
            g.TextRenderingHint = prevTr;
            g.SmoothingMode = prevSm;
        }

        void DrawSym(Graphics g, Sym s, float x, float y)
        {
            float r = S(4);
            switch (s)
            {
                case Sym.Qth:
                    using (var b = new SolidBrush(Color.FromArgb(198, 40, 40)))
                        g.FillEllipse(b, x - r, y - r, 2 * r, 2 * r);
                    g.DrawEllipse(Pens.White, x - r, y - r, 2 * r, 2 * r);
                    break;
                case Sym.Circle:
                    g.FillEllipse(SpotBrush, x - r, y - r, 2 * r, 2 * r);
                    g.DrawEllipse(Pens.White, x - r, y - r, 2 * r, 2 * r);
                    break;
                case Sym.CqCircle:
                    g.FillEllipse(SpotCqBrush, x - r, y - r, 2 * r, 2 * r);
                    g.DrawEllipse(Pens.White, x - r, y - r, 2 * r, 2 * r);
                    break;
                case Sym.Square:
                    {
                        // 0.886 is about the square root of pi over two, so the square has the
                        // circle's area. With r = 4: side 7.09, area 50.2, and the circle's area
                        // is 50.3.
                        float sq = r * 0.886f;
                        g.FillRectangle(SpotBrush, x - sq, y - sq, 2 * sq, 2 * sq);
                        g.DrawRectangle(Pens.White, x - sq, y - sq, 2 * sq, 2 * sq);
                        break;
                    }
                case Sym.Tri20:
                case Sym.Tri10:
                case Sym.Tri0:
                    {
                        float tr = S(5); // wee bit larger than the spot symbols
                        var tri = new[] { new PointF(x, y - tr), new PointF(x + tr, y + tr * 0.8f), new PointF(x - tr, y + tr * 0.8f) };
                        int snr = s == Sym.Tri10 ? 10 : s == Sym.Tri20 ? 20 : 0;
                        using (var b = new SolidBrush(RbnColor(snr)))
                            g.FillPolygon(b, tri);
                        g.DrawPolygon(Pens.White, tri);
                        break;
                    }
                case Sym.Ring:
                case Sym.OwnRing:
                    {
                        float rr = S(6); // wee bit larger than the spot symbols
                        using (var pen = new Pen(s == Sym.Ring ? MarkColor : OwnMarkColor, S(2)))
                            g.DrawEllipse(pen, x - rr, y - rr, 2 * rr, 2 * rr);
                        break;
                    }
                case Sym.Cross: DrawTargetMark(g, x, y, S(6)); break;
                case Sym.Highlight: DrawHighlight(g, x, y, S(6)); break;
                case Sym.Info:
                    {
                        using (var pen = new Pen(Color.FromArgb(90, 90, 90), Math.Max(1f, S(1))))
                        {
                            float rr = S(5);
                            g.DrawEllipse(pen, x - rr, y - rr, 2 * rr, 2 * rr);
                            using var dot = new SolidBrush(Color.FromArgb(90, 90, 90));
                            float w = Math.Max(1.5f, S(2));
                            g.FillRectangle(dot, x - w / 2, y - S(1), w, S(4)); // stem
                            g.FillRectangle(dot, x - w / 2, y - S(3), w, w);    // dot
                        }
                        break;
                    }
                case Sym.Dash:
                    g.DrawLine(TermPen, x - S(8), y, x + S(8), y);
                    break;
                case Sym.MouseL:
                case Sym.MouseR:
                    {
                        using var pen = new Pen(Color.FromArgb(90, 90, 90), Math.Max(1f, S(1)));
                        float w = S(7), h = S(10);
                        using (var fill = new SolidBrush(Color.FromArgb(90, 90, 90)))
                            g.FillRectangle(fill, s == Sym.MouseL ? x - w / 2 : x, y - h / 2, w / 2, h / 3);
                        g.DrawRectangle(pen, x - w / 2, y - h / 2, w, h);
                        g.DrawLine(pen, x, y - h / 2, x, y - h / 6);
                        g.DrawLine(pen, x - w / 2, y - h / 6, x + w / 2, y - h / 6);
                        break;
                    }
            }
        }

        void DrawHighlight(Graphics g, float x, float y, float r)
        {
            using (var halo = new Pen(Color.FromArgb(48, 48, 48), S(5)))
                g.DrawEllipse(halo, x - r, y - r, 2 * r, 2 * r);
            using (var ring = new Pen(HighlightColor, S(3)))
                g.DrawEllipse(ring, x - r, y - r, 2 * r, 2 * r);
        }

        void DrawTargetMark(Graphics g, float x, float y, float r)
        {
            var pts = new[] { new PointF(x, y - r), new PointF(x + r, y), new PointF(x, y + r), new PointF(x - r, y) };
            using (var b = new SolidBrush(Color.FromArgb(176, 0, 176)))
                g.FillPolygon(b, pts);
            g.DrawPolygon(Pens.White, pts);
        }

        // The highlighted call (band map / RBN list) as a ring around its point — only while
        // that spot is visible (own view and window), checked with the rules of PropSpots.
        void PaintHighlight(Graphics g, in PropMap.Layout view)
        {
            // Cleared on every paint, so the seam reports only what this paint drew.
            TestHighlightDrawn = null;
            if (RbnShown || _highlight is not { } call) return;
            DateTime now = DateTime.UtcNow;
            int bi = _band.SelectedIndex;
            // Only the first matching spot that is visible and projects onto the view gets the
            // ring.
            foreach (var s in _feed.Spots)
                if (string.Equals(s.Call, call, StringComparison.OrdinalIgnoreCase)
                    && PropSpots.Visible(in s, bi, _spotExpiryMin, now)
                    && PropMap.Project(in view, _ctl.Lat, _ctl.Lon, s.Lat, s.Lon, out float x, out float y))
                {
                    DrawHighlight(g, x, y, S(11));
                    // This flag is what brings the highlight entry into the legend.
                    _seen.Highlight = true;
                    TestHighlightDrawn = (s.Call, new PointF(x, y));
                    return;
                }
        }
    }
}
