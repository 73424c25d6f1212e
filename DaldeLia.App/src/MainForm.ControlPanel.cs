using DaldeLia.Core.Display;

namespace DaldeLia.App;

public sealed partial class MainForm
{
    private void BuildControlPanel()
    {
        _panelBuilt = true;
        _panel.BackColor = C(ControlPanel.Back);
        _tip.InitialDelay = 2000;
        _tip.ReshowDelay = 2000;
        _tip.AutoPopDelay = 15000;

        // --- Sliders zone (z3) inside the fenced TopBox -------------
        // The Settings column keeps the four trackbars unchanged in class terms:
        // Tone/IF/SNR numeric captions go, a fixed two-word caption
        // comes back per column, value unchanged. The labels are just reparented.
        _ctlPanel.Controls.Add(_carry);
        _carry.Location = new Point(0, 0);
        foreach (var (lbl, i) in new[] {
                     (_lblVol, 0), (_lblRx, 1), (_lblSnr, 2), (_lblDec, 3) })
        {
            _sliders.Controls.Remove(lbl);
            _carry.Controls.Add(lbl);
            _sHead[i] = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                                    Margin = Padding.Empty,
                                    ForeColor = C(StyleA1.SliderHead), BackColor = Color.Transparent };
            _sVal[i]  = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                                    Margin = Padding.Empty,
                                    ForeColor = C(StyleA1.SliderValue), BackColor = Color.Transparent };
            int k = i;
            // The reparented source label stays the text source. Any change to its text re-splits
            // it into head and value.
            lbl.TextChanged += (_, _) => SyncSliderCaption(k);
            _sliders.Controls.Add(_sHead[i]);
            _sliders.Controls.Add(_sVal[i]);
            // One cursor + a per-control ToolTip are not inherited by child
            // Labels, so without this the tooltip pops only on the MARGINS
            // flanking the tiny caption/value and the important middle is silent
            // (OPINION-4). Every child mirrors the parent's exact tip, by
            // construction — the same string, no per-column copies to drift.
            foreach (var c in new Control[] { _sHead[i], _sVal[i] })
                c.MouseEnter += (_, _) =>
                {
                    string tip = _tip.GetToolTip(lbl);
                    // The tip is copied lazily on hover, and only when it differs, so a tip
                    // changed later on the source label is picked up.
                    if (_tip.GetToolTip(c) != tip) _tip.SetToolTip(c, tip);
                };
            SyncSliderCaption(i);
        }
        _sliders.BackColor = C(StyleA1.SliderBack);
        foreach (var tb in new[] { _tbVol, _tbRx, _tbSnr, _tbDec })
            tb.BackColor = _sliders.BackColor;
        _sliders.Paint += (_, e) =>
        {
            using var pen = new Pen(C(StyleA1.Edge));
            // The −1 keeps the right and bottom edges inside the client area.
            e.Graphics.DrawRectangle(pen, 0, 0, _sliders.Width - 1, _sliders.Height - 1);
            var geo = _geo;
            // Before the first measurement there is no column width, so only the border is drawn.
            if (geo is null) return;
            using var sep = new Pen(C(StyleA1.SliderSep));
            // The insets scale with the panel: at 1.5 the left offset is 3 px and the vertical
            // inset is 9 px.
            int l = (int)Math.Round(2 * PanelScale), m = (int)Math.Round(6 * PanelScale);
            // Three separators divide the four columns, at 1, 2 and 3 column widths from the left
            // inset.
            for (int i = 1; i < 4; i++)
                e.Graphics.DrawLine(sep, l + i * geo.SliderColW, m,
                                    l + i * geo.SliderColW, _sliders.Height - 1 - m);
        };
        _topBox.Controls.Remove(_sliders);
        _ctlPanel.Controls.Add(_sliders);

        // --- tiles + hidden backing stores -------------------------------------
        foreach (var spec in ControlPanel.Tiles)
        {
            var t = new PanelTile(spec.Key, spec.Group)
            {
                Caption = spec.Caption,
                HasMenu = spec.ShowChevron,
                Prominent = spec.Key == "STOP",
            };
            _tiles[spec.Key] = t;
            _panel.Controls.Add(t);
            t.LeftClick += () => TileLeft(t);
            t.RightClick += () => TileRight(t);
            t.Wheel += d => TileWheel(t, d);
            t.MouseEnter += (_, _) => TileTip(t);
        }

        SetupSpkrTile();

        // Each backing store syncs the tile on its state events. No
        // appearance-only handler may repaint a scope, table or spectrum.
        foreach (var (key, c) in new (string Key, Control C)[] {
                     ("SRC", _cbSource), ("BAND", _cbBand), ("PROP", _btnGlobe),
                     ("KHZ", _numCenter), ("AGC", _chkAgc), ("NB", _chkBlanker),
                     ("CLICK", _chkClicks), ("SPKR", _chkMonitor), ("REC", _chkRec),
                     ("STOP", _btnStart), ("N1MM", _chkN1mm), ("TX", _chkTx),
                     ("VFO", _chkAB), ("SPLIT", _chkSplit), ("DX", _chkDx),
                     ("DEC", _chkDecoder), ("SCOPE", _chkScope), ("LIST", _chkTable),
                     ("TXT", _chkTxt), ("CALLS", _chkCalls),
                     ("CONLY", _chkOnlyCalls) })
        {
            _tileTarget[key] = c;
            c.TextChanged += (_, _) => SyncTiles();
            c.EnabledChanged += (_, _) => SyncTiles();
            c.VisibleChanged += (_, _) => SyncTiles();
            c.BackColorChanged += (_, _) => SyncTiles();
            if (c is CheckBox cb) cb.CheckedChanged += (_, _) => SyncTiles();
            if (c is ComboBox cmb) cmb.SelectedIndexChanged += (_, _) => SyncTiles();
            // Only the kHz box keeps a tab stop; every other backing store is taken out of the tab
            // order.
            c.TabStop = c == _numCenter;  // padding stop, not O
        }
        // F10 is not a tile target, yet it feeds tile state, so it also triggers a resync.
        _chkF10.CheckedChanged += (_, _) => SyncTiles();

        // --- KHz shell: the numeric box is embedded ON THE KHZ TILE ------
        // One control, one source (this keeps the calibrated freq/tick/
        // suppression logic untouched). The box keeps its caption styling and
        // its entire box-internal text; the tile provides the shell.
        var ktile = _tiles["KHZ"];
        // The box is detached from its current parent first, if it has one, before going into the
        // host.
        _numCenter.Parent?.Controls.Remove(_numCenter);
        _khzHost.Controls.Add(_numCenter);
        SuppressWindowsTextMenu(_numCenter);
        SuppressWindowsTextMenu(_khzHost);
        ktile.Controls.Add(_khzHost);
        _numCenter.BorderStyle = BorderStyle.None;
        _numCenter.TextAlign = HorizontalAlignment.Center;
        _numCenter.Margin = Padding.Empty;
        // Our dark strip IS the whole border: the native thin edge
        // of the embedded box is hidden rather than restyled.
        if (_numCenter.Controls.Count > 0) _numCenter.Controls[0].Visible = false;
        SetupKhzTile();

        // --- menu strip: collapsed-mode mirrors; styles; events ----------------
        // A/B and the old GLOBE item retired to privilege controls and
        // own their PanelTiles; the sdr on/off tile moved out of the strip to the
        // header capsule. BAR is the only toggle item left; the
        // START/STOP item remains because collapse auto-hides the header.
        _miStart.Click += (_, _) => ForwardTileClick(_btnStart);
        _miStart.MouseEnter += (_, _) => _miStart.ToolTipText = _tip.GetToolTip(_btnStart);
        _menu.Renderer = new DarkMenuRenderer();
        _menu.BackColor = C(ControlPanel.MenuBack);
        _panel.Paint += (_, e) =>
        {
            using var pen = new Pen(C(StyleA2.MenuLine));
            e.Graphics.DrawLine(pen, 0, 0, _panel.Width, 0);
        };
        _miLive.ForeColor = C(ControlPanel.Live);

        _panel.Resize += (_, _) => LayoutControlPanel();
        FormClosed += (_, _) =>
        {
            // These fonts are created here and owned by the form, so they are released when it
            // closes.
            _capFont?.Dispose();
            _subFont?.Dispose();
            _capSubFont?.Dispose();
            _sliderHeadFont?.Dispose();
            _sliderValFont?.Dispose();
        };
    }

    /// <summary>Writes the caption arranger's result into a slider column pair:
    /// Head = the knob name, Value = knob meaning ∥ value text,
    /// both size-fitted into their zone.</summary>
    private void SyncSliderCaption(int i)
    {
        var lbl = i switch { 0 => _lblVol, 1 => _lblRx, 2 => _lblSnr, _ => _lblDec };
        string text = lbl.Text;
        string noun = i switch { 0 => "Tone", 1 => "IF", 2 => "SNR", _ => "Dec." };
        var (head, val) = ControlPanel.SplitCaption(text, noun);
        // Texts are written only on change, which avoids extra TextChanged events and repaints.
        if (_sHead[i].Text != head) _sHead[i].Text = head;
        if (_sVal[i].Text != val) _sVal[i].Text = val;
        FitSliderLabel(_sHead[i], _sliderHeadFont);
        FitSliderLabel(_sVal[i], _sliderValFont);
    }

    /// <summary>Caption fit: shrink the column's reference font (7.5–9pt,
    /// family-idempotent) until the string fits its zone — never ellipsis, the
    /// cached settled size (F6 kind). Keeps the label's style → one grid.</summary>
    private void FitSliderLabel(Label l, Font? bf)
    {
        // Fitting is skipped until a font exists and layout has given the label a width.
        if (bf is null || l.Width <= 0) return;
        var f = SliderFitFont(l.Text, bf, l.Width);
        // The font is reassigned only when the fitted result is a different object.
        if (!ReferenceEquals(l.Font, f)) l.Font = f;
    }

    internal Font SliderFitFont(string text, Font bf, int avail)
    {
        // When the text already fits at the base size the base font itself is returned and nothing
        // is cached, so only shrunk results ever enter _sliderFit.
        if (TextRenderer.MeasureText(text, bf).Width <= avail) return bf;
        // The key holds no size or family, so the cache is only valid for the current slider
        // fonts; MeasureControlPanel clears it when it rebuilds them.
        var key = (text, bf.Style, avail);
        if (_sliderFit.TryGetValue(key, out var hit)) return hit;
        float basePt = bf.SizeInPoints;
        Font f = bf;
        // The floor is 70% of the base size, raised to _minFitPt, and never above the base. With
        // a 9pt base and a 7.5pt floor: max(6.3, 7.5) = 7.5, so the steps are 8.75, 8.5 … 7.5. If
        // the base is already below the floor, the loop does not run and the base comes back.
        float minPt = Math.Min(basePt, Math.Max(basePt * 0.7f, _minFitPt));
        // The 0.01 slack lets the floor itself be tried despite float drift from repeated 0.25
        // steps. If no size fits, the smallest one tried is kept: the text may overflow but is
        // never ellipsized.
        for (float pt = basePt - 0.25f; pt >= minPt - 0.01f; pt -= 0.25f)
        {
            f = new Font(bf.FontFamily, pt, bf.Style);
            if (TextRenderer.MeasureText(text, f).Width <= avail) break;
        }
        _sliderFit[key] = f;
        return f;
    }

    /// <summary>display_scale_for "panel" (F7/F8): the test override when set,
    /// else the device DPI over 96. 9pt@96 = 12 px.</summary>
    private double PanelScale => TestPanelScale > 0
        ? TestPanelScale : (this.DeviceDpi / 96.0);

    private void MeasureControlPanel()
    {
        double S = PanelScale;
        // The form font already follows the real DPI. Under a test scale it is corrected by test
        // over real. Test 2.0 at 96 dpi gives hpf 2.0; at 144 dpi (1.5) it gives about 1.33.
        double hpf = TestPanelScale > 0 ? (TestPanelScale / (this.DeviceDpi / 96.0)) : 1.0;
        hpf = hpf * FontScale;      // worksheet content-extent factor
        float basePt = Font.SizeInPoints;
        // Sizes are written for a 9pt design. With a 12pt form font and hpf 1, mk(fam, 10) yields
        // 13.33pt.
        Font mk(string fam, float pt) =>
            new Font(fam, (float)(basePt * pt / 9f * hpf), FontStyle.Regular);
        // MeasureControlPanel can run again, for example after a DPI change, so the previous fonts are
        // released before being replaced.
        _capFont?.Dispose(); _subFont?.Dispose(); _capSubFont?.Dispose();
        _sliderHeadFont?.Dispose(); _sliderValFont?.Dispose();
        string fam = SemiboldFamily;
        _capFont = mk(fam, 10);        // key caption — mixed case now
        _capSubFont = mk(fam, 8.25f);  // tile BOTTOM face
        _subFont = mk(fam, 7.5f);      // tile TOP face
        _sliderHeadFont = mk("Segoe UI", 9);  // slider column caption (entity)
        _sliderValFont = mk(fam, 9);          // slider column value zone (worksheet)
        // The fit floor uses the same 9pt-relative scaling as the fonts, so 7.5 here tracks the
        // slider fonts at every scale.
        _minFitPt = (float)(basePt * 7.5f / 9f * hpf);  // ControlPanel.SliderFitMinPt
        int maxCap = 0;
        // The geometry measures BASE captions: render state may only drop a
        // suffix BELOW the labeled floor (a longer base fact could be truncated
        // only at that floor); the render then arranges downward from the base.
        foreach (var b in ControlPanel.BaseCaptions)
            maxCap = Math.Max(maxCap, TextRenderer.MeasureText(b, _capFont).Width);
        foreach (var b in ControlPanel.BaseSubs)
            maxCap = Math.Max(maxCap, TextRenderer.MeasureText(b, _subFont).Width);
        foreach (var b in new[] { "VITERBI", "14.025,0" })
            maxCap = Math.Max(maxCap, TextRenderer.MeasureText(b, _capSubFont).Width);
        var subSz   = TextRenderer.MeasureText("Ag", _subFont).Height;
        // Line-pitch measures (OPINION-19 layout law): the row height comes
        // from the TEXT it holds — the same renderer call the labels draw
        // with — never from text-free DPI padding.
        int faceH = TextRenderer.MeasureText("Ag", _capFont, new Size(int.MaxValue, int.MaxValue),
                                    TextFormatFlags.NoPadding).Height;
        // The small row stacks the bottom-face line on the top-face line, so its height is the sum
        // of both unpadded heights.
        int smH = TextRenderer.MeasureText("Ag", _capSubFont, new Size(int.MaxValue, int.MaxValue),
                                 TextFormatFlags.NoPadding).Height
                  + TextRenderer.MeasureText("Ag", _subFont, new Size(int.MaxValue, int.MaxValue),
                                 TextFormatFlags.NoPadding).Height;   // bold rides above
        int maxSliderCap = 0;
        foreach (var b in ControlPanel.SliderBaseTexts)
            maxSliderCap = Math.Max(maxSliderCap,
                TextRenderer.MeasureText(b, _sliderValFont).Width);

        _geo = ControlPanel.Compute(S, maxCap, faceH, subSz, maxSliderCap,
                                          sliderCount: 4, twoLineH: smH);
        foreach (var t in _tiles.Values)   // every fit-tested tile shares the floor
        {
            t.MinPt = _minFitPt;
            t.CapSubFont = _capSubFont;
            t.SetFonts(_capFont, _subFont, S);
        }
        // Column captions stay label-styled (tips); their grid is independent
        // of the tile-caption grid.
        for (int i = 0; i < 4; i++)
        {
            _sHead[i].Font = _sliderHeadFont;
            _sVal[i].Font = _sliderValFont;
        }
        // The fonts were just rebuilt, so cached fits computed against the previous base sizes are
        // stale.
        _sliderFit.Clear();
        _numCenter.Font = _capSubFont;
        LayoutControlPanel();
    }

    private void LayoutControlPanel()
    {
        var g = _geo;
        if (g is null) return;
        foreach (var spec in ControlPanel.Tiles)
        {
            var (tx, ty, tw, th) = g.TileRect(spec);
            _tiles[spec.Key].SetBounds(tx, ty, tw, th);
        }
        // KHz tile: centered, bottom-anchored, clamped to the tile.
        var noBounds = new Size(int.MaxValue, int.MaxValue);
        int lh = TextRenderer.MeasureText("Ag", _capSubFont, noBounds,
                                            TextFormatFlags.NoPadding).Height;
        int lowH = TextRenderer.MeasureText("Ag", _subFont, noBounds,
                                            TextFormatFlags.NoPadding).Height;
        // Existence law (OPINION-34): the box grows DOWNWARD into the row's
        // honest floor below the bold bar, never into the face-over-bar gap.
        int boxH = Math.Min(_numCenter.PreferredHeight,
                            Math.Max(lh + 1, g.TileH - lowH - 2));
        // The line pair is centred, then moved up 1 and kept at least 1 from the top. For example,
        // (40 − 15 − 12) / 2 − 1 = 5.
        int boxY = Math.Max(1, (g.TileH - lh - lowH) / 2 - 1);  // Π8: clear floor = the small strip height (OPINION-27)
        int btnW = (int)Math.Round(16 * PanelScale);     // the box's own ▲▼ strip
        int rightPad = (int)Math.Round(3 * PanelScale);  // point near — not ON — glass
        int triLead = (int)Math.Round(3 * PanelScale);
        // The width has a floor of 20 px, so a very narrow tile still leaves a usable field even
        // if it overhangs.
        int boxW = Math.Max(20, g.TileW - btnW - rightPad);
        _khzHost.SetBounds(triLead, boxY, boxW, boxH);             // the one field, right-clamped
        // The box is made wider than its host by its first child's width. That strip falls past
        // the host's right edge and is clipped, leaving only the text field visible.
        int btnReserve = _numCenter.Controls.Count > 0 ? _numCenter.Controls[0].Width : 0;
        _numCenter.SetBounds(0, 0, boxW + btnReserve, boxH);

        // Slider zone: tracks + captions inside the slider rect.
        var (sx, sy, sw, sh) = g.SliderRect;
        _sliders.SetBounds(sx, sy, sw, sh);
        int cH = TextRenderer.MeasureText("Ag", _sliderHeadFont).Height;   // box-safe, 9pt
        int vCapH = TextRenderer.MeasureText("Ag", _sliderValFont).Height;
        // The track is 26 px at scale 1 with a floor of 22, so at 0.75 it stays 22 rather than 20.
        int trackW = Math.Max(22, (int)Math.Round(26 * PanelScale));
        int ox = (int)Math.Round(2 * PanelScale);
        var barblock = new[] { _tbVol, _tbRx, _tbSnr, _tbDec };
        for (int i = 0; i < 4; i++)
        {
            int top = (int)Math.Round(3 * PanelScale);
            _sHead[i].SetBounds(ox, top, g.SliderColW, cH);
            barblock[i].SetBounds(ox + (g.SliderColW - trackW) / 2, top + cH,
                                           trackW, Math.Max(20, sh - cH - vCapH - 2 * top));
            _sVal[i].SetBounds(ox, sh - vCapH - top, g.SliderColW, vCapH);
            FitSliderLabel(_sHead[i], _sliderHeadFont);
            FitSliderLabel(_sVal[i], _sliderValFont);
            ox += g.SliderColW;
        }
        // Changing Height raises Resize, which calls LayoutControlPanel again. The second pass finds
        // the heights equal and stops.
        if (_panel.Height != g.Height) _panel.Height = g.Height;  // Resize → relayout
    }

    /// <summary>Mirrors the working controls onto the strips: captions from the
    /// control sources, states from Enabled/Checked. Subscribes to events only — no
    /// appearance-only handler may repaint a scope, table or spectrum.
    /// Debug harness seeds (TestOnKeys, TestRecording) wire in here.</summary>
    private void SyncTiles()
    {
        // Source-control events can fire before the tiles exist or after disposal, so those calls
        // are ignored.
        if (!_panelBuilt || IsDisposed) return;
        // fill and text are one-shot overrides. The next Tile call applies them and then resets
        // them, so only the tile called right after they are set (SPLIT or DEC) gets them.
        Color? fill = null, text = null;
        void Tile(string key, string cap, string lower, bool on, bool avail,
                  bool annunc = false, bool dim = false)
        { var t = _tiles[key];
            t.Caption = cap; t.Lower = lower; t.On = on;
            t.Available = avail; t.CaptionDim = dim; t.Annunc = annunc;
            t.Fill = fill; t.TextOverride = text;
            fill = null; text = null; }

        bool sdr = SdrSelected;   // config only — Features.SdrEnabled deliberately not consulted
        Tile("SRC", ControlPanel.SourceCaption(_cbSource.Text), "",
             false, _cbSource.Enabled);
        // SDR families share one tile: Connect selects, BAR owns power.
        // PROP is live over SDR too — each station's own times recompute for
        // the live hour.
        Tile("BAND", _cbBand.Text, "", false, sdr && _cbBand.Enabled);
        Tile("PROP", "MAP", "", _propForm is { IsDisposed: false } && _propForm.Visible,
             sdr && _btnGlobe.Enabled);
        // Without SDR the caption is "–" and the embedded box is hidden a few lines below.
        Tile("KHZ", sdr ? "" : "–", "kHz", false, sdr);
        // KHz shell: the box sits ON the tile, dim caption palette;
        // hidden without SDR (the tile then shows "–").
        if (_khzHost.Visible != sdr) _khzHost.Visible = sdr;
        _numCenter.BackColor = C(StyleA2.Fill("KHZ", false));
        _numCenter.ForeColor = _numCenter.Enabled
            ? C(StyleA2.Text) : C(StyleA2.TextNa);
        Tile("AGC", "AGC", "", _chkAgc.Checked,
             sdr && _chkAgc.Enabled);
        Tile("NB", "NB", "", _chkBlanker.Checked, _chkBlanker.Enabled);
        Tile("CLICK", "CLICK", "", _chkClicks.Checked, _chkClicks.Enabled);
        Tile("SPKR", "TONE", "", _chkMonitor.Checked, _chkMonitor.Enabled);
        {
            var rt = _tiles["REC"];
            var r = DaldeLia.Core.Display.StyleA1.RecLamp(
                TestRecording ?? _chkRec.Checked,
                TestRecTickMs ?? Environment.TickCount64);
            // A null lamp colour clears the REC lamp.
            rt.RecLamp = r is { } rc ? C(rc) : null;
        }
        Tile("REC", "REC", "", TestRecording ?? _chkRec.Checked,
             sdr && (TestRecording == true || _chkRec.Enabled));
        {
            // The run state comes from the button text. Any text other than "Stop" or "Wait"
            // counts as the idle state.
            bool stop = _btnStart.Text == "Stop";
            bool wait = _btnStart.Text == "Wait";
            Tile("STOP", StyleA2.RunCaption(stop, wait), "",
                 false, _btnStart.Enabled);
            var sc = StyleA2.RunCaption(stop, wait);
            if (_miStart.Text != sc) _miStart.Text = sc;  // the one tile/item label map
            // The retired capsule START: own only while BAR is off —
            // BAR on it was a second mouse path onto the tile's event.
            bool sOwn = !_miBar.Checked;
            // The menu item is offered only while BAR is unchecked, so the same action never has
            // two mouse paths.
            if (_miStart.Available != sOwn) _miStart.Available = sOwn;
            if (_miStart.Enabled != _btnStart.Enabled)
                _miStart.Enabled = _btnStart.Enabled;
            _miStart.Checked = stop;
        }
        Tile("N1MM", "N1MM+", "", _chkN1mm.Checked, true,
             dim: !_chkN1mm.Checked && _n1mmProblems.Count > 0);
        Tile("TX", "TX/DETECT", "", _chkTx.Checked, _chkTx.Enabled);
        Tile("VFO", _chkAB.Text.ToUpperInvariant(), "",
             false, Features.SplitDx && OwnVisible(_chkAB) && _chkAB.Enabled);
        // Armed-waiting pulses the SPLIT tile cyan. Suppressed by
        // the existing control-set rule.
        bool armedWait = Features.SplitDx && _upSel is { } && _dxSplit is null
                         && !_chkSplit.Checked;
        bool pulseOn = armedWait
            && ((TestSplitTickMs ?? Environment.TickCount64) / 400) % 2 == 0;
        if (armedWait)
        {
            fill = pulseOn ? Color.FromArgb(0x00, 0xC8, 0xE6) : Color.FromArgb(0x18, 0x28, 0x2C);
            text = pulseOn ? Color.Black : C(StyleA2.Text);
        }
        Tile("SPLIT", "SPLIT", "", armedWait || _chkSplit.Checked,
             Features.SplitDx && OwnVisible(_chkSplit) && _chkSplit.Enabled);
        // Persistent worked-but-out-of-range display:
        // violet owns the DX'd cell, blue owns DEC's fallback degrade.
        Tile("DX", "DX", "", _chkDx.Checked,
             Features.SplitDx && OwnVisible(_chkDx) && _chkDx.Enabled);
        // The fallback state is read from the checkbox colour. BackColorChanged is subscribed
        // above, so the DEC tile follows it.
        if (_chkDecoder.BackColor == DecoderFallbackBack)
        {
            fill = C(ControlPanel.FallbackFill);
            text = C(StyleA2.Text);
        }
        Tile("DEC", _chkDecoder.Text.ToUpperInvariant(), "DECODER",
             false, _chkDecoder.Enabled);
        Tile("SCOPE", "SCOPE", "", _chkScope.Checked, _chkScope.Enabled);
        Tile("LIST", "LIST", "", _chkTable.Checked, _chkTable.Enabled);
        Tile("TXT", "EXPAND", "", _chkTxt.Checked, _chkTxt.Enabled);
        Tile("CALLS", "CALLS", "", _chkCalls.Checked, _chkCalls.Enabled);
        Tile("CONLY", "CALLS ONLY", "", _chkOnlyCalls.Checked, _chkOnlyCalls.Enabled);

        // Debug-only seed: independent ON keys for fixture-sheet renders (Π3 row 2).
        if (TestOnKeys is not null)
            foreach (string k in TestOnKeys)
            {
                var t = _tiles[k];
                // Only tiles that actually change are forced on and repainted.
                if (!t.On || !t.Available) { t.On = true; t.Available = true; t.Invalidate(); }
            }
    }

    private static bool OwnVisible(Control c) => c.Visible;
}
