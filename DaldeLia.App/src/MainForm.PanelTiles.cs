/*
 * Links the control-panel tiles of the main window to the controls they stand for. It also handles
 * the font size of the main window, the I/Q recording limit menu and the status-bar warnings, and
 * exposes internal seams and demo states for tests. A tile's left click, right click or mouse
 * wheel goes through TileLeft, TileRight or TileWheel. A few keys get a popup or input built here;
 * the rest are forwarded to the target control from _tileTarget, either to TestForwardHook when
 * one is set or by invoking the control's handler through reflection. TileTip builds each tile's
 * tooltip from the target's own tooltip plus key-specific text. The font size lives as a percent
 * in the settings: StepFont saves it, and ApplyFontScale rebuilds the menu font from _menuBaseFont
 * and scales the waterfall text.
 */
using System.Drawing.Drawing2D;
using System.Reflection;
using DaldeLia.Core.Decoding;
using System.Text;
using DaldeLia.Prop;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;

namespace DaldeLia.App;

public sealed partial class MainForm
{
    // S-LY2.1: test seams (internal, for the tests).
    internal IReadOnlyDictionary<string, PanelTile> TestTiles => _tiles;
    internal Control TestPanel => _panel;
    internal Control TestMeter => _meter;
    // S-LY2.2: the live state of the panel.
    internal void RenderPanelDemo()
    {
        // Puts the panel into a fixed running state: SDR mode, the start button showing "Stop",
        // and the AGC, scope, calls, monitor and table boxes switched on (each set only if it is
        // off).
        _sdrMode = true;
        _btnStart.Text = "Stop";
        if (!_chkAgc.Checked) _chkAgc.Checked = true;
        if (!_chkScope.Checked) _chkScope.Checked = true;
        if (!_chkCalls.Checked) _chkCalls.Checked = true;
        if (!_chkMonitor.Checked) _chkMonitor.Checked = true;
        if (!_chkTable.Checked) _chkTable.Checked = true;
        // Tiles are synced only after all checkboxes are set, so they show the final state.
        SyncTiles();
        _settings.MeterShow = true; _meter.Mode = SignalMeter.MeterMode.Snr;
        // PlaceMeter runs a second time once the meter has been made visible, so its placement is
        // worked out for the visible meter.
        PlaceMeter(); if (!_meter.Visible) { _meter.Visible = true; PlaceMeter(); }
        // Feeds the meter one reading (18 with a second argument of 1), and Refresh paints it at
        // once.
        _meter.Advance(18d, 1d); _meter.Refresh();
    }
    internal void RenderPanelDemoRun(bool running)
    {
        RenderPanelDemo();
        // The button text from RenderPanelDemo is overwritten here, so SyncTiles runs again
        // afterwards.
        _btnStart.Text = running ? "Stop" : "Start";
        SyncTiles();
    }
    internal Control TestSliders => _sliders;
    internal Label[] TestSliderHeads => _sHead;
    internal Label[] TestSliderValues => _sVal;
    internal Font TestSliderValFont => _sliderValFont;
    internal ToolStripItem TestLive => _miLive;
    internal MenuStrip TestMenu => _menu;
    internal ToolStripItem TestCollapse => _miCollapse;
    /// <summary>
    /// Finds the Settings menu by its text with ampersands (mnemonic markers) removed, using an
    /// ordinal prefix match; the result is null when no top-level item matches.
    /// </summary>
    internal ToolStripMenuItem TestSettingsMenu =>
        _menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(x =>
            (x.Text ?? "").Replace("&", "").StartsWith("Settings", StringComparison.Ordinal));
    internal void TestFillToneModeItems(ToolStripItemCollection items)
        => FillToneModeItems(items);
    internal ToolStripMenuItem TestMenuStart => _miStart;
    internal void TestClickMenuStart() => _miStart.PerformClick();
    internal NumericUpDown TestCenterField => _numCenter;
    internal Control TestTarget(string key) => _tileTarget[key];
    internal DaldeLia.Core.Display.ControlPanel.Geometry TestGeometry => _geo;
    internal ContextMenuStrip TestLastMenu => _testMenu;
    internal void TestTileLeft(string key) => TileLeft(_tiles[key]);
    internal void TestTileRight(string key) => TileRight(_tiles[key]);
    internal void TestTileWheel(string key, int delta)
        => TileWheel(_tiles[key], delta);
    /// <summary>
    /// TileTip runs first so the returned tooltip is current.
    /// </summary>
    internal string TestTileTip(string key) { TileTip(_tiles[key]); return _tip.GetToolTip(_tiles[key]) ?? ""; }
    internal void TestRelayout(double scale)
    {
        // The scale is set before the relayout so that ApplyBarLayout uses it.
        TestPanelScale = scale;
        ApplyBarLayout();
    }
    internal void TestSync() { SyncTiles(); UpdateLive(); }
    internal bool TestOwnVisible(Control c) => OwnVisible(c);

    private void UpdateLive()
    {
        // Does nothing until the panel has been built.
        if (!_panelBuilt) return;
        // The worker is read once into a local, so the null checks and the reads below all use the
        // same instance.
        var w = _worker;
        var dg = w?.Engine.PublishedDiagnostics;
        // Without a worker, LiveText gets a null load, a NaN sieve value and level 0.
        string text = ControlPanel.LiveText(dg?.Load, w?.Engine.Governor.SieveDb ?? double.NaN,
            dg?.GovernorLevel ?? 0, DateTime.UtcNow);
        // Text and tooltip are written only when the text changes; the tooltip therefore copies
        // _stLoad's text as it stands at that moment.
        if (_miLive.Text != text)
        {
            _miLive.Text = text;
            _miLive.ToolTipText = "Short display; details in the status bar at the bottom:\n" + _stLoad.Text;
        }
        // Colour from the governor level: 3 or more gives the warning colour, 1 or 2 the mild
        // warning colour, and 0 gives the normal live colour. Missing diagnostics also give the
        // live colour, because a comparison with null is false. Example: level 2 gives the mild
        // colour.
        var col = dg?.GovernorLevel >= 3 ? C(StyleA1.StatusWarn) : dg?.GovernorLevel > 0 ? C(ControlPanel.WarnTextMild) : C(ControlPanel.Live);
        if (_miLive.ForeColor != col) _miLive.ForeColor = col;
    }

    // Live width: the longest plausible content (correction % / 100 s clock).
    private int LiveWidth()
        => TextRenderer.MeasureText("Decoder 100 % · Sieve ≥ 20 dB · Level 4 · UTC 23:59",
               _menu.Font).Width + this.LogicalToDeviceUnits(6);

    private void ForwardTileClick(Control c)
    {
        // With a test hook set, the hook gets the control and "Click" instead, and SyncTiles is
        // skipped too.
        if (TestForwardHook is { } h)
        {
            h(c, "Click");
            return;
        }
        // Reflection call into the control's click handler. An exception it throws arrives wrapped
        // in a TargetInvocationException, so the inner one is rethrown with its original stack
        // trace. A wrapper without an inner exception passes through unchanged, and SyncTiles is
        // then skipped.
        try { OnClickMi.Invoke(c, new object[] { EventArgs.Empty }); }
        catch (TargetInvocationException tie) when (tie.InnerException != null)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw(); }
        // Resyncs the tiles after the target control has handled the click.
        SyncTiles();
    }

    // Right-click on a target control: MouseUp with the given button, like the click forwarding.
    private void ForwardTileMouseUp(Control c, MouseButtons b)
    {
        if (TestForwardHook is { } h) { h(c, "Right-click"); return; }
        // Invokes the control's MouseUp handler through reflection with one click at (1,1). Unlike
        // ForwardTileClick, an exception here is not unwrapped.
        OnMouseUpMi.Invoke(c, new object[] { new MouseEventArgs(b, 1, 1, 1, 0) });
    }

    // Left-click: popup menus for SRC / BAND, center input for KHZ; all else forwards a click to the target.
    private void TileLeft(PanelTile t)
    {
        // Keys handled here build their own UI; every other key must have an entry in _tileTarget.
        switch (t.Key)
        {
            case "SRC": ShowComboMenu(t, _cbSource, withDevices: true); break;
            case "BAND": ShowComboMenu(t, _cbBand, withDevices: false); break;
            case "PROP":
                // The map tile only forwards while the globe button is enabled; otherwise it just
                // reports the band limit in the status bar.
                if (_btnGlobe.Enabled) ForwardTileClick(_btnGlobe);
                else SetStatus("Map (propagation): 160 m … 10 m only", 5d);
                break;
            case "KHZ": ShowCenterInput(t); break;
            default: ForwardTileClick(_tileTarget[t.Key]); break;
        }
    }
    private void TileRight(PanelTile t)
    {
        switch (t.Key)
        {
            case "BAND": break;// no right-click behaviour
            // A right click on the center tile becomes a right-button MouseUp on the center field,
            // which opens that field's menu.
            case "KHZ": ForwardTileMouseUp(_numCenter, MouseButtons.Right); break; // center menu
            case "SPKR": ShowSoundMenu(t); break;
            case "SCOPE":
                if (TestForwardHook is { } sh)
                {
                    sh(_chkScope, "Scope menu");// the scope has its own menu (S-LY2.1)
                    break;
                }
                // The scope's own context menu is shown at the tile's bottom-left corner and kept
                // in _testMenu; nothing happens if the scope has no menu.
                if (_scope.ContextMenuStrip is { } sm)
                {
                    _testMenu = sm;
                    sm.Show(t, new Point(0, t.Height));
                }
                break;
            default:
                var c = _tileTarget[t.Key];
                // A target with a context menu has that menu shown under the tile. The test hook
                // is checked only in this branch, because ForwardTileMouseUp checks it itself.
                if (c.ContextMenuStrip is { } cm)
                {
                    if (TestForwardHook is { } h) { h(c, "Context menu"); return; }
                    cm.Show(t, new Point(0, t.Height));
                }
                else
                    ForwardTileMouseUp(c, MouseButtons.Right);
                break;
        }
    }
    private void TileWheel(PanelTile t, int delta)
    {
        // Only the speaker tile reacts to the wheel; the delta is passed on unchanged to
        // _chkMonitor's wheel handler.
        if (t.Key != "SPKR") return;
        if (TestForwardHook is { } h) { h(_chkMonitor, "Mouse wheel"); return; }
        OnMouseWheelMi.Invoke(_chkMonitor,
            new object[] { new HandledMouseEventArgs(MouseButtons.None, 0, 1, 1, delta) });
    }

    // Tooltips of the tiles – adapted to the pure tile action (click = left, right-click/arrow = menu).
    private void TileTip(PanelTile t)
    {
        var target = _tileTarget[t.Key];
        // Starts from the target control's tooltip; each case below either replaces it or appends
        // to it.
        string baseTip = _tip.GetToolTip(target) ?? "";
        switch (t.Key)
        {
            case "PROP": baseTip = "MAP = propagation map (click opens, another click closes)"; break;
            case "KHZ": baseTip = "SDR center frequency\n" + "Click: enter a new center in kHz (Enter = set, Esc = cancel)\n▾ at the bottom right: recently used centers, automatic center\n" + "Right-click: automatic center"; break;
            case "SRC": baseTip += "\nClick: choose source and device"; break;
            case "SPKR": baseTip = "TONE (speaker) = " + baseTip + "\nLamp green = tone on, dark = tone off\n" + "▾ at the bottom right: tone mode (same list under Settings → TONE)\n" + "Right-click: open the Windows sound settings or the Sound control panel"; break;
            case "TX": baseTip = "TX / DETECT = " + baseTip; break;
            case "SCOPE": baseTip = baseTip
                + "\n" + "Right-click: choose the view (spectrum + waterfall, waterfall only, spectrum only), "
                + "dimming, averaging";
                break;
            case "REC": baseTip += "\n" + RecTipExtra(); break;// S-LY2.3: colour states + limit
            case "N1MM": baseTip += "\nRight-click or ▾ at the bottom right: N1MM+ settings";
                break;
        }
        // Adds the generic menu hint for every tile with a menu, except the keys whose own text
        // above already describes their menu.
        if (t.HasMenu && t.Key != "BAND" && t.Key != "KHZ" && t.Key != "SPKR" && t.Key != "N1MM")
        {// S-LY2.1.5: spell the dropdown out
            baseTip += "\nRight-click or ▾ at the bottom right: Settings";
        }
        // S-LY2.1.3: never an empty tooltip – all tiles get a fallback (before the unavailable suffix).
        if (baseTip.Trim().Length == 0) baseTip = TileFallbackTip(t.Key);
        if (!t.Available) baseTip += "\n(currently unavailable)";
        // The tooltip is set only when it differs, since this runs repeatedly.
        if (_tip.GetToolTip(t) != baseTip)
            _tip.SetToolTip(t, baseTip);
    }

    // Popup menu with the entries of a combo box (for SRC also the devices and a rescan).
    private void ShowComboMenu(PanelTile t, ComboBox cb, bool withDevices)
    {
        // The menu lists the combo box entries with the current selection checked.
        var m = new ContextMenuStrip();
        for (int i = 0; i < cb.Items.Count; i++)
        {
            // k copies the loop index because a for-loop variable is shared across iterations, so
            // each handler would otherwise see the final value.
            int k = i;
            var it = new ToolStripMenuItem(cb.GetItemText(cb.Items[i])) { Checked = i == cb.SelectedIndex };
            it.Click += (_, _) =>
            {
                // The selection is assigned only when it differs; the tiles are resynced in either
                // case.
                if (cb.SelectedIndex != k) cb.SelectedIndex = k;
                SyncTiles();
            };
            m.Items.Add(it);
        }
        // The device section appears only for SRC and only when there is at least one device; it
        // has a disabled "Device:" header line.
        if (withDevices && _cbDevice.Items.Count > 0)
        {
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem("Device:") { Enabled = false });
            for (int i = 0; i < _cbDevice.Items.Count; i++)
            {
                int k = i;
                var dev = new ToolStripMenuItem(_cbDevice.GetItemText(_cbDevice.Items[i])) { Checked = i == _cbDevice.SelectedIndex };
                dev.Click += (_, _) => { if (_cbDevice.SelectedIndex != k) _cbDevice.SelectedIndex = k; };
                m.Items.Add(dev);
            }
            var rescan = new ToolStripMenuItem("Rescan devices");
            // Rescan goes through ForwardTileClick, so the refresh button's own click handler
            // runs, followed by SyncTiles.
            rescan.Click += (_, _) => ForwardTileClick(_btnRefresh);
            m.Items.Add(rescan);
        }
        // A new menu is built on every click. Disposal is queued with BeginInvoke so it runs only
        // after the Closed handlers have returned. _testMenu may still point at the disposed
        // menu afterwards.
        m.Closed += (_, _) => BeginInvoke(new Action(m.Dispose));
        // Kept so tests can reach the menu that was shown last.
        _testMenu = m;
        m.Show(t, new Point(0, t.Height));
    }

    // S-LY2.3.2: font size of the main window. A−/A+ in the menu bar scale the control panel, the menu bar
    // and the text in the waterfall together; saved.
    private double FontScale => ControlPanel.ClampFontPct(_settings.UiFontPercent) / 100d;
    // S-LY2.3.3: the blinking caption of the recording display.
    internal static string RecBlinkCaption(bool recording, long tickMs) => ControlPanel.RecBlinkCaption(recording, tickMs);
    // S-LY2.3.3: the REC tile tooltip – colour meanings + limit.
    private string RecTipExtra()
    {
        // A limit of 0 or below reads "No time limit"; a limit of 10 reads "Ends automatically
        // after 10 min".
        int lim = _settings.RecordMaxMinutes;
        return (lim > 0 ? $"Ends automatically after {lim} min" : "No time limit")
            + ", at STOP, when exiting, and when switching to N1MM+ mode (the file is closed). "
            + "“REC” blinks during recording.";
    }
    private static string TileFallbackTip(string key) => key switch
    {
        "SRC" => "Source: choose receiver or sound card",
        "BAND" => "Choose band",
        "AGC" => "AGC: automatic gain control",
        "NB" => "NB: noise blanker (impulses)",
        "CLICK" => "CLICK: suppress key clicks",
        "TX" => "TX / DETECT: detection of your own transmission",
        "VFO" => "VFO A/B",
        "SPLIT" => "SPLIT: split operation",
        "DX" => "DX: DX-Station",
        "DEC" => "Decoder: Viterbi or Classic",
        "SCOPE" => "SCOPE: Band Scope on/off",
        "LIST" => "LIST: table and spots at the bottom",
        "TXT" => "EXPAND: text column, main window up to the right screen edge (off: previous window positions)",
        "CALLS" => "CALLS: call list",
        "CONLY" => "CALLS ONLY: call list only",
        "PROP" => "MAP: propagation map (click opens, another click closes)",
        _ => key,
    };
    private void BuildFontButtons()
    {
        // The 80 and 150 in the label text match the bounds that ApplyFontScale uses to enable A−
        // and A+.
        _miFontPlus.ToolTipText = "A+: larger font in the main window (control panel, menu bar, text in the waterfall); saved";
        _miFontMinus.ToolTipText = "A−: smaller font in the main window; saved";
        _lblFont.ToolTipText = "Font size of the main window (" + 80 + " … " + 150 + " %)";
        _lblFont.ForeColor = Color.FromArgb(StyleA1.Menu.Item1, StyleA1.Menu.Item2, StyleA1.Menu.Item3);
        _miFontPlus.Click += (_, _) => StepFont(+1);
        _miFontMinus.Click += (_, _) => StepFont(-1);
        // The three font items are appended to the end of the menu bar.
        _menu.Items.AddRange(new ToolStripItem[] { _miFontPlus, _miFontMinus, _lblFont });
        _menu.ShowItemToolTips = true;
        SetStripTipDelay(_menu);
        // The base font must be set before ApplyFontScale captures it as the unscaled reference.
        _menu.Font = new Font("Segoe UI", 9.75f);
        _menuBaseFont = _menu.Font;
        // No relayout during construction; StepFont asks for one later.
        ApplyFontScale(relayout: false);
    }

    // S-LY2.3.4: 2 s tooltip delay for a ToolStrip, via its non-public ToolTip property; otherwise the
    // Windows delay stays.
    internal static bool SetStripTipDelay(ToolStrip strip)
    {
        try
        {
            // The property is looked up by name; if it is missing, p is null and the method logs
            // and returns false.
            var p = typeof(ToolStrip).GetProperty("ToolTip", BindingFlags.Instance | BindingFlags.NonPublic);
            if (p?.GetValue(strip) is ToolTip tip)
            {
                // The delays are in milliseconds: 2 s before the tooltip first appears and before
                // it reappears, and 15 s on screen.
                tip.InitialDelay = 2000;
                tip.ReshowDelay = 2000;
                tip.AutoPopDelay = 15000;
                return true;
            }
            // Reached when the property is missing or its value is not a ToolTip; an exception is
            // logged as ignored, and both paths return false.
            ZbLog.Info("Tooltip", "ToolStrip.ToolTip not found – menu bar with Windows delay");
        }
        catch (Exception ex) { ZbLog.Ignored("MainForm.SetStripTipDelay99", ex); }
        return false;
    }
    private void StepFont(int dir)
    {
        int cur = ControlPanel.ClampFontPct(_settings.UiFontPercent);
        // The stored percent is clamped before stepping. If the step leaves it unchanged, the size
        // is already at a limit and only a message is shown.
        int next = ControlPanel.StepFontPct(cur, dir);
        if (next == cur) { SetStatus($"Font: {cur} % ({(dir > 0 ? "largest" : "smallest")} step)", 4d); return; }
        _settings.UiFontPercent = next;
        // The new percent is saved before it is applied.
        _settings.Save();
        ApplyFontScale(relayout: true);
        SetStatus($"Font: {next} %", 4d);
    }
    private void ApplyFontScale(bool relayout)
    {
        float s = (float)FontScale;
        // Falls back to the current menu font if no base font was captured.
        var baseFont = _menuBaseFont ?? _menu.Font;
        var old = _menuFont;
        // The new size is always derived from the unscaled base, so repeated steps do not
        // compound; for example 9.75 pt at 120 % gives 11.7 pt.
        _menuFont = new Font(baseFont.FontFamily, baseFont.SizeInPoints * s, baseFont.Style);
        _menu.Font = _menuFont;
        // The previous scaled font belongs to this code and is disposed only after the menu has
        // switched to the new one.
        old?.Dispose();
        _view.SetTextScale(s);// text in the waterfall
        // A− is disabled at 80 % and A+ at 150 %.
        _miFontMinus.Enabled = ControlPanel.ClampFontPct(_settings.UiFontPercent) > 80;
        _miFontPlus.Enabled = ControlPanel.ClampFontPct(_settings.UiFontPercent) < 150;
        // The bar is laid out again only once the window handle exists.
        if (relayout && IsHandleCreated) ApplyBarLayout();
    }

    // S-LY2.3.5: recording limit directly in the Recording menu.
    private ToolStripMenuItem RecLimitMenu()
    {
        var m = new ToolStripMenuItem("End I/Q recording automatically");
        foreach (int c in RecordLimit.Choices)
        {
            int v = c;
            // The Tag holds the minutes value, which DropDownOpening compares with the setting.
            var it = new ToolStripMenuItem(RecordLimit.ChoiceText(v)) { Tag = v };
            it.Click += (_, _) => { _settings.RecordMaxMinutes = v; _settings.Save(); SetStatus("I/Q recording: " + RecordLimit.ChoiceText(v), 5d); };
            m.DropDownItems.Add(it);
        }
        // Check marks are refreshed from the settings each time the menu opens, so they follow
        // changes made elsewhere.
        m.DropDownOpening += (_, _) => { foreach (ToolStripMenuItem it in m.DropDownItems) it.Checked = (int)it.Tag == _settings.RecordMaxMinutes; };
        m.ToolTipText = "By default the recording ends after 10 min. It also ends at STOP, when exiting, "
            + "and when switching to N1MM+ mode.";
        return m;
    }

    // S-LY2.3.6/.7: the recording ends when N1MM+ mode is switched on – the file is closed.
    private void StopRecForN1mm()
    {
        // Does nothing when no recording is running.
        if (_host.Recording == null) return;
        if (TestForwardHook is { } h) { h(_chkRec, "Recording end N1MM+"); return; }
        // StopRecording runs on the thread pool without being awaited; any exception from it is
        // only logged.
        _ = Task.Run(() => { try { _host.StopRecording("Recording ended (N1MM+ mode) and saved"); } catch (Exception ex) { ZbLog.Error("MainForm.StopRecForN1mm99", ex); } });
    }


    // S-LY2.3.8: warning in the status bar, bright. Called constantly – only ever write on a change.
    private static void SetWarn(ToolStripStatusLabel l, string text)
    {
        // Called often, so text and colours are written only when they change.
        if (l.Text != text) l.Text = text;
        // An empty text clears the background to Color.Empty and restores the normal status
        // foreground.
        var bg = text.Length > 0 ? Color.FromArgb(ControlPanel.WarnBack.Item1, ControlPanel.WarnBack.Item2, ControlPanel.WarnBack.Item3) : Color.Empty;
        // S-LY2.3.13: own foreground colour for the warning.
        var fg = text.Length > 0 ? Color.FromArgb(ControlPanel.WarnFore.Item1, ControlPanel.WarnFore.Item2, ControlPanel.WarnFore.Item3) : StatusTextColor;
        if (l.BackColor != bg) l.BackColor = bg;
        if (l.ForeColor != fg) l.ForeColor = fg;
    }
    private static Color WarnTextColor => Color.FromArgb(ControlPanel.WarnText.Item1, ControlPanel.WarnText.Item2, ControlPanel.WarnText.Item3);
    private static Color WarnTextMildColor => Color.FromArgb(ControlPanel.WarnTextMild.Item1, ControlPanel.WarnTextMild.Item2, ControlPanel.WarnTextMild.Item3);
    internal ToolStripItem TestFontMinus => _miFontMinus;
    internal ToolStripItem TestFontPlus => _miFontPlus;
    internal void TestStepFont(int dir) => StepFont(dir);
    internal int TestFontPercent => _settings.UiFontPercent;
    internal ToolTip TestMainTip => _tip;
    internal ToolStripMenuItem TestRecLimitMenu() => RecLimitMenu();
    internal void TestStopRecForN1mm() => StopRecForN1mm();
    internal ToolStripStatusLabel TestClipLabel => _stClip;
    internal void RenderPanelDemoRec(bool running, bool rec)
    {
        // Builds on the running demo, then sets the record box and resyncs so the REC tile shows
        // it.
        RenderPanelDemoRun(running);
        _chkRec.Checked = rec;
        SyncTiles();
    }

    // S-LY2.3.12: report demo – given reports drawn around the callsigns.
    internal GivenReports TestGiven => _given;
    internal void RenderReportDemo()
    {
        // Sn builds a channel snapshot from an id, a frequency offset in Hz and a decoded text;
        // every other field is fixed.
        static ChannelSnapshot Sn(int id, double hz, string t) => new ChannelSnapshot(
            id, hz, 22d, 15d, false, t, t.Length, 0.9, true, "", 0d, "CW",
            "", 0L, null, null, null, true);
        _sdrMode = true;
        _view.ShowKHz = true;
        // The view is centered on 7020 kHz with ±40 kHz of offsets, and the mapping is applied
        // before the span preset is set.
        _view.BaseHz = 7_020_000;
        _view.MinHz = -40000; _view.MaxHz = +40000; ApplyViewMapping();
        _view.SetSpanPreset(15000, ReferenceHeight);
        _settings.TextView = "Textspalte"; ApplyTextView();
        // The store's timestamps come from _storeClock, not from wall time.
        double now = _storeClock.Elapsed.TotalSeconds;
        var snaps = new[] {
            Sn(1, -2600, "CQ CQ DE DL1ABC DL1ABC K "),
            Sn(2, -1200, "DE DL6XYZ DL6XYZ GE OM UR RST 5NN 5NN MY NAME IS TOM RST ES QTH NR SPRINGFIELD "),
            Sn(3,   400, "DE OK1XX OK1XX TNX FER CALL UR RST 57N 57N NAME PETR "),
            Sn(4,  1800, "TU 5NN 73 DE SP9XYZ SP9XYZ ") };
        // The same snapshots are fed twice, half a second apart.
        _store.Update(snaps, now); _store.Update(snaps, now + 0.5);
        // The call list is built from the store rows after both updates.
        _callList.Update(_store.Rows, DateTime.UtcNow, now);
        // Centers the view and notifies it that rows have changed, so the demo reports can be
        // drawn.
        _view.CenterOn(0); _view.RowsChanged();
    }
    internal int TestViewGivenDrawn => _view.TestGivenDrawn;

    // Palette colours from StyleA1.
    internal static Color StatusTextColor => C(StyleA1.StatusText);
    /// <summary>
    /// The status colours are built from the StyleA1 palette through C.
    /// </summary>
    internal static Color StatusOkColor => C(StyleA1.StatusOk);
    internal static Color StatusBadColor => C(StyleA1.StatusBad);
}
