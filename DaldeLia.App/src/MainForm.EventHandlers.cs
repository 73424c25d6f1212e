/*
 * Part of the main window that builds and places the meter block with its four faders, exposes
 * internal hooks for tests, and handles most control events. Most handlers follow one pattern:
 * copy the control's value into _settings, save, then push it to _host, _monitor or _view, or
 * relayout or restart the source. Sync flags such as _spanSync, _splitSync, _dxSync, _regionSync
 * and _syncingAuto let code change a control without its handler acting, and while _srcSwitch is
 * set several follow-up steps of band and source changes are skipped. Center-frequency edits
 * retune on a chain of background tasks, where a generation counter lets only the newest request
 * retune and update the view.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DaldeLia.Core.Decoding;
using System.Collections.Generic;
using DaldeLia.Core.Display;
using System.Threading;
using System.Threading.Tasks;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

/// <summary>The main window.</summary>
public sealed partial class MainForm : Form
{
    private static readonly string Version = AppVersion();

    /// <summary>Fixed formatting culture for all fields.</summary>
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Start/Stop button colours while running.</summary>
    private static readonly Color StartRunBack = Color.FromArgb(200, 230, 201);
    private static readonly Color StartRunFore = Color.FromArgb(27, 94, 32);


    /// <summary>
    /// Wraps each of the four track bars in a StudioFader whose caption, unit and ticks are read
    /// through delegates on every paint, so they follow the current label text and receiver kind.
    /// PlaceMeterBlock relies on the _block assigned here.
    /// </summary>
    private MeterBlock BuildMeterBlock()
    {
        _block = new MeterBlock(_meter);
        // The three arrays run parallel and their order fixes the fader index: 0 monitor, 1 IF, 2
        // SNR, 3 Dec. FaderUnit and FaderTicks switch on that same index.
        var src = new[] { _tbVol, _tbRx, _tbSnr, _tbDec };
        var lbl = new[] { _lblVol, _lblRx, _lblSnr, _lblDec };
        var heads = new[] { "MONITOR", "IF", "SNR", "Dec." };
        for (int i = 0; i < 4; i++)
        {
            // k copies i because a for-loop variable is shared across iterations; lambdas
            // capturing i would all see 4 after the loop and index past the arrays. AccessibleName
            // below reads heads[i] at once, so it is unaffected.
            int k = i; var tb = src[i];
            var f = new StudioFader(tb)
            {
                Caption = () =>
                {
                    var (cap, u) = ControlPanel.SplitCaption(lbl[k].Text, heads[k]);
                    if (cap == "Tone") cap = "MONITOR"; // der Ton ist bloß der Monitor-Pegel
                    return (cap, FaderUnit(k), u);
                },
                Ticks = () => FaderTicks(k, tb),
                // Rad/Loslassen an den Traegerschieber weiterreichen: OnMouseWheel/OnMouseUp sind protected.
                ForwardWheel = e => OnMouseWheelMi.Invoke(tb, new object[] { e }),
                ForwardMouseUp = e => OnMouseUpMi.Invoke(tb, new object[] { e }),
                AccessibleName = heads[i],
            };
            // Tooltip an den Fader
            f.MouseEnter += (_, _) => { var s = _tip.GetToolTip(tb); if (_tip.GetToolTip(f) != s) _tip.SetToolTip(f, s); };
            // The fader draws from the track bar's value, enabled state and label, so each change
            // to them forces a repaint.
            tb.ValueChanged += (_, _) => f.Invalidate();
            lbl[i].TextChanged += (_, _) => f.Invalidate();
            tb.EnabledChanged += (_, _) => f.Invalidate();
            _faders[i] = f;
        }
        _block.SetFaders(_faders);
        // Dragging the meter itself moves the whole block.
        _meter.DragTarget = _block;
        _meter.BackColor = C(StyleA2.BlockCase);
        // After a drag the new top-left corner is persisted and the calibration button is moved
        // along with the block.
        _block.PositionChanged += () =>
        {
            _settings.MeterX = _block.Left; _settings.MeterY = _block.Top; _settings.Save();
            PlaceMeterCalButton();
        };
        // Clearing both coordinates makes PlaceMeterBlock fall back to its default position (0,
        // 2).
        _block.PositionReset += () =>
        {
            _settings.MeterX = null; _settings.MeterY = null; _settings.Save();
            PlaceMeter();
        };
        _tip.SetToolTip(_block, "Instrument and slider: drag at the grab bar (or at the instrument), double-click = default place.");
        FormClosed += (_, _) => _block.DisposeFonts();
        return _block;
    }

    /// <summary>
    /// Index 1 (IF) has no unit for a Sound receiver and dB otherwise; index 3 (Dec.) and any other
    /// index have none.
    /// </summary>
    private string FaderUnit(int i) => i switch
    {
        0 or 2 => "dB", // Tone, SNR
        1 => CurrentRxKind == RxKind.Sound ? "" : "dB",
        _ => "",
    };

    /// <summary>
    /// Only the IF scale depends on the receiver kind, and it is built from the SDR-IQ and R820T
    /// gain tables.
    /// </summary>
    private IReadOnlyList<FaderScale.Tick> FaderTicks(int i, TrackBar tb) => i switch
    {
        0 => FaderScale.Ton(tb.Minimum, tb.Maximum),
        1 => FaderScale.Zf(CurrentRxKind.ToString(), tb.Minimum, tb.Maximum, SdrIqProtocol.RfGains, RtlSdrSource.R820tGains),
        2 => FaderScale.Snr(tb.Minimum, tb.Maximum),
        _ => FaderScale.DecoderScaleTicks(),
    };

    private void PlaceMeterBlock(bool meterShown)
    {
        // Block size scales with the window DPI at a fixed 560:300 aspect: at 144 DPI s = 1.5,
        // width = 363 and height = round(363 * 300 / 560) = 194.
        double s = this.DeviceDpi / 96.0;
        int blw = (int)(242 * s), blh = (int)Math.Round(blw * 300.0 / 560.0);
        _block.LayoutBlock(s, new Size(blw, blh), meterShown);
        // A saved position is used only when both X and Y are set; otherwise the block goes to (0,
        // 2).
        var (x, y) = _settings.MeterX is int mx && _settings.MeterY is int my ? (mx, my) : (0, 2);
        // bei jeder Platzierung Kleinfenster-robust klammern (Block + Einstellgerät bleiben erreichbar)
        var (cx, cy) = MeterDrag.Clamp(x, y, _block.Width, _block.Height, 0, 0, Math.Max(1, _view.ClientSize.Width), Math.Max(1, _view.ClientSize.Height));
        var p = new Point(cx, cy);
        if (_block.Location != p) _block.Location = p;
        if (!_block.Visible) _block.Visible = true;
        _block.BringToFront();
    }

    private void ApplyFreqColumnColor()
    {
        var fcol = _grid.Columns["Freq"];
        if (fcol != null) fcol.DefaultCellStyle.ForeColor = C(StyleA2.Freq);
    }

    /// <summary>
    /// Internal members prefixed Test expose private state and layout steps to tests.
    /// </summary>
    internal System.Windows.Forms.Control TestBlock => _block;
    internal StudioFader[] TestFaders => _faders;
    internal TrackBar[] TestTrackBars => new[] { _tbVol, _tbRx, _tbSnr, _tbDec };
    internal (int? X, int? Y) TestMeterPos => (_settings.MeterX, _settings.MeterY);
    internal void TestPlaceMeter() => PlaceMeter();
    internal void TestSetMeterShow(bool on) { _settings.MeterShow = on; PlaceMeter(); }

    internal System.Windows.Forms.Control TestTileParent() => _panel;

    /// <summary>
    /// The tile is painted into a throwaway bitmap first so AccentRect and AccentDrawn reflect a
    /// fresh paint; the size is floored at 1 because Bitmap rejects a zero width or height.
    /// </summary>
    internal (System.Drawing.Rectangle Rect, Color Randlinie) TestTileAccent(string key)
    {
        var t = _tiles[key];
        using var bmp = new Bitmap(Math.Max(1, t.Width), Math.Max(1, t.Height));
        t.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
        return (t.AccentRect, t.AccentDrawn);
    }
    /// <summary>
    /// A tile counts as on only when it is both switched on and available.
    /// </summary>
    internal bool TestTileOn(string key) => _tiles[key].On && _tiles[key].Available;
    internal bool TestTileAvail(string key) => _tiles[key].Available;
    internal string TestTileCaptionStrict(string key) => _tiles[key].Caption;

    internal static int PropBgDelayMs = 1;
    private static readonly Color N1mmLit = Color.FromArgb(46, 125, 50);
    private static readonly Color N1mmGrey = Color.FromArgb(225, 225, 225);
    /// <summary>
    /// Each entry pairs a mode key with its display text.
    /// </summary>
    private static readonly ValueTuple<string, string>[] ToneModes =
    [
        ("Auto", "Automatic (mode via CAT, otherwise CW)"),
        ("CW", "CW"),
        ("CWR", "CW-R (mirrored)"),
        ("USB", "USB"),
        ("LSB", "LSB"),
    ];

    private static readonly Color SplitAsk = Color.FromArgb(0, 200, 230);
    private static readonly Color RecBack = Color.FromArgb(211, 47, 47);

    private static readonly Color DecoderFallbackBack = Color.FromArgb(230, 120, 0);

    /// <summary>
    /// Reflection handles to protected Control methods, looked up once; the null-forgiving operator
    /// asserts they exist. OnMouseUpMi and OnMouseWheelMi forward fader input to the underlying
    /// track bar.
    /// </summary>
    private static readonly System.Reflection.MethodInfo OnClickMi = typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
    private static readonly System.Reflection.MethodInfo OnMouseUpMi = typeof(Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
    private static readonly System.Reflection.MethodInfo OnMouseWheelMi = typeof(Control).GetMethod("OnMouseWheel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    private void OnStylesChanged(object? s, EventArgs a) { SetupSpeakerIcon(); ApplyBarTooltips(); ApplyBarLayout(); }
    private void OnClientResized(object? s, EventArgs a) => LayoutRow2(); // Knoepfe mitziehen
    private void OnSpotDoubleClick(object? s, EventArgs a) => SpotDoubleClicked();
    private void OnLayoutTick(object? s, EventArgs a) => ApplyBarLayout();
    /// <summary>
    /// The layout is queued with BeginInvoke so it runs after the current DPI-change message has
    /// been handled.
    /// </summary>
    private void OnDpiChangedLayout(object? s, EventArgs a) => BeginInvoke(new Action(ApplyBarLayout));
    /// <summary>
    /// SuppressKeyPress keeps the Enter key from being passed on to the control after the commit.
    /// </summary>
    private void OnKey(object? s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitCenterEdit(); } } // Enter in the center-box: one tuning commit
    private void OnCenterMouseDown(object? s, MouseEventArgs e) { if (e.Button == MouseButtons.Right) ResetCenterToAuto(); }
    private void OnCenterHandleCreated(object? s, EventArgs a) => SuppressWindowsTextMenu(_numCenter);
    private void OnResetDone(object? s, EventArgs a) { BeginInvoke(new Action(() => CheckSdrPlay(true, null, false))); }

    private string FormatViewFreq(double hz) => _view.FormatFreq(hz);
    /// <summary>
    /// Dropping a display row also drops its entry from the call list, keyed by the row's key.
    /// </summary>
    private void OnRowRemoved(DisplayRow r) => _callList.Forget(r.Key);
    private double StoreNow() => _storeClock.Elapsed.TotalSeconds;

    private void OnScopeDimChanged(int pc) { _settings.ScopeDimPercent = pc; _settings.Save(); }
    private void OnAveragingChanged(string a) { _settings.SpectrumAveraging = a; _settings.Save(); }
    /// <summary>
    /// The width is stored for the scope's current mode, so each mode keeps its own width.
    /// </summary>
    private void OnScopeSplitterMoved(object? s, SplitterEventArgs a) { SetScopeWidthFor(_scope.Mode, _scope.Width); _settings.Save(); UpdateMinWidth(); }
    private void OnMinWidthChanged(object? s, EventArgs a) => UpdateMinWidth();
    private void OnScopeModeChanged(BandScopeView.ScopeMode m)
    {
        // Switching mode restores the width remembered for that mode before saving.
        _settings.BandScopeMode = BandScopeView.ModeKey(m);
        _scope.Width = ScopeWidthFor(m);
        _settings.Save();
        UpdateMinWidth();
    }

    private void OnClearClick(object? s, EventArgs a) => ClearText();
    private void OnStatusResize(object? s, EventArgs a) => FitStatus(true);
    private void OnDockMove(object? s, EventArgs a) => PlaceDockedCallForm();
    private void OnDockResize(object? s, EventArgs a) => PlaceDockedCallForm();
    private void OnDockVisible(object? s, EventArgs a) => PlaceDockedCallForm();
    private void OnScpFileClick(object? s, EventArgs a) => ChooseScpFile();
    private void OnLiveClick(object? s, EventArgs a) => ToggleLive();
    private void OnDevicesRefresh(object? s, EventArgs a) => LoadDevices();

    /// <summary>
    /// The first two center updates are mutually exclusive: the first needs auto-band off and a
    /// band not reported by the TRX, the second needs one of them. The third runs when an SDR is
    /// selected and the current center plus CenterRate does not cover the new band; a stored manual
    /// center for that band that also fails to cover it is discarded before the center is
    /// recomputed.
    /// </summary>
    private void OnBandChanged(object? s, EventArgs a)
    {
        _settings.Band = (string)_cbBand.SelectedItem;
        _settings.Save();
        SyncUnlikelyPath();
        if (!_srcSwitch && AutoSourceForBand(BandPlan.Find(_settings.Band)) && !_miBandAuto.Checked && !_bandFromTrx)
            SetCenterKHz(DesiredCenterKHz());
        if (_miBandAuto.Checked || _bandFromTrx)
            SetCenterKHz(DesiredCenterKHz());
        if (!_srcSwitch && SdrSelected && !BandPlan.CenterCovers(BandPlan.Find(_settings.Band), _settings.SdrCenterKHz * 1000.0, CenterRate))
        {
            if (_settings.TryManualCenter(_settings.Band, out double c) && !BandPlan.CenterCovers(BandPlan.Find(_settings.Band), c * 1000.0, CenterRate))
                _settings.ClearManualCenter(_settings.Band);
            SetCenterKHz(DesiredCenterKHz());
        }
        SyncAutoMenu();
        // A band that came from the transceiver is not sent back to it, and nothing is sent during
        // a source switch.
        if (!_bandFromTrx && !_srcSwitch) BandToTrx(BandPlan.Find(_settings.Band));
        ApplyViewMapping();
    }

    private void OnBandAutoChanged(object? s, EventArgs a)
    {
        // Programmatic changes of the menu check are ignored via _syncingAuto.
        if (_syncingAuto) return;
        if (_miBandAuto.Checked)
        {
            // Turning auto on drops the band's manual center and tunes to the automatic one;
            // turning it off only stores the flag and leaves the center where it is.
            _settings.ClearManualCenter(_settings.Band);
            _settings.CenterFromBand = true;
            _settings.Save();
            SetCenterKHz(AutoCenterKHz());
        }
        else
        {
            _settings.CenterFromBand = false;
            _settings.Save();
        }
        _numCenter.Enabled = true;
    }

    /// <summary>
    /// In SDR mode z is a span in Hz, stored as kHz; in audio mode the same value is stored as Hz
    /// per pixel. While a DX view is active the span is not persisted.
    /// </summary>
    private void OnViewSpanChanged(double z)
    {
        if (_dx.HasValue) AnchorDxView();
        if (_sdrMode)
        {
            if (!_dx.HasValue) _settings.SpanKHz = z / 1000.0;
            int preset = FrequencyWindow.NearestPreset(z);
            if (_cbSpan.SelectedIndex != preset && preset < _cbSpan.Items.Count)
            {
                // _spanSync makes OnSpanPresetChanged return early, so selecting the nearest
                // preset here does not reapply that preset to the view.
                _spanSync = true;
                _cbSpan.SelectedIndex = preset;
                _spanSync = false;
            }
        }
        else
        {
            _settings.AudioHzPerPixel = z;
        }
        _settings.Save();
    }

    private void OnSpanPresetChanged(object? s, EventArgs a)
    {
        if (_spanSync) return;
        // SpanPresetsHz must stay in the same order as the combo box items.
        double span = FrequencyWindow.SpanPresetsHz[_cbSpan.SelectedIndex];
        if (!_dx.HasValue) { _settings.SpanKHz = span / 1000.0; _settings.Save(); }
        if (_sdrMode) _view.SetSpanPreset(span, ReferenceHeight);
    }

    /// <summary>
    /// The hold time takes effect on the store immediately and is persisted.
    /// </summary>
    private void OnTextHoldCommit(object? s, EventArgs a) { _store.HoldSec = (double)_numHold.Value; _settings.TextHoldSec = (double)_numHold.Value; _settings.Save(); }

    /// <summary>call list show/hide.</summary>
    private void OnCallsChanged(object? s, EventArgs a) { _settings.ShowCallList = _chkCalls.Checked; _settings.Save(); UpdateCallForm(); }

    /// <summary>Band Scope show/hide.</summary>
    private void OnScopeChanged(object? s, EventArgs a) { _settings.ShowBandScope = _chkScope.Checked; _settings.Save(); UpdateScopeVisible(); }

    private void OnBandScopeClick(double hz)
    {
        // The view is centered on the clicked frequency before tuning to it.
        _view.CenterOn(hz);
        ClickTune(hz, "Band Scope", null);
    }

    private void OnBandScopeWheel(int notches, bool ctrl, bool shift) => WheelTune(notches, ctrl, shift);
    private void OnWaterfallWheel(int notches, bool ctrl, bool shift) => WheelTune(notches, ctrl, shift);

    private void OnWaterfallWidthChanged(int w) { _settings.WaterfallWidthPx = w; _settings.Save(); }
    private void OnScaleWidthChanged(int w) { _settings.ScaleWidthPx = w; _settings.Save(); }
    private void OnCallColumnWidthChanged(int w) { _settings.CallColumnWidthPx = w; _settings.Save(); }
    private WaterfallProcessor CurrentWaterfall() => _wf;

    private void OnSourceChanged(object? s, EventArgs a)
    {
        // A running worker is stopped, and the old source's band remembered, before
        // _settings.Source is overwritten.
        if (_worker != null) StopAll();
        RememberSourceBand(_settings.Source);
        // Index 0 and any unlisted index map to the sound card.
        _settings.Source = _cbSource.SelectedIndex switch
        {
            1 => "SDR-IQ",
            2 => "RTL-SDR",
            3 => "RSP1",
            4 => "Softrock",
            _ => "Sound card",
        };
        _settings.Save();
        UpdateSourcePanels();
        SourceBandSwitch();
        ApplyMonitorSettings();
        // Setup dialogs are queued with BeginInvoke so they open after this handler returns; the
        // RSP1 dialog opens only when CheckSdrPlay returns true.
        if (_cbSource.SelectedIndex == 2 && !_srcSwitch)
            BeginInvoke(new Action(() => ShowRtlDialog()));
        if (_cbSource.SelectedIndex == 3 && !_srcSwitch)
            BeginInvoke(new Action(() => { if (CheckSdrPlay(false, null, false)) ShowRsp1Dialog(); }));
        if (SoftrockSelected && !_srcSwitch)
        {
            // For Softrock the center is set to its LO, and the device dialog opens if no device
            // is stored.
            SetCenterKHz(SoftrockLoKHz);
            if (string.IsNullOrEmpty(_settings.SoftrockDevice))
                BeginInvoke(new Action(() => ShowSoftrockDialog()));
        }
    }

    /// <summary>
    /// Only user edits are remembered as a manual center. Only SDR-IQ, RTL-SDR and RSP1 sources are
    /// retuned, and SDR-IQ refuses centers above 33,333,333 Hz.
    /// </summary>
    private async void OnCenterChanged(object? s, EventArgs a)
    {
        _settings.SdrCenterKHz = (double)_numCenter.Value;
        if (!_centerProgrammatic && !_srcSwitch) RememberManualCenter((double)_numCenter.Value);
        _settings.Save();
        RememberSourceBand(null);
        if (_sourceStopping || _host.Source is not (SdrIqSource or RtlSdrSource or Rsp1Source)) return;
        if (_host.Source is SdrIqSource && _settings.SdrCenterKHz * 1000.0 > 33_333_333.0)
        {
            SetStatus("SDR-IQ: only up to 30 MHz (HF). For 2 m choose source RTL-SDR.", 15, false);
            return;
        }
        // The old base, relative window center and band are captured before retuning so RetuneView
        // can shift the view afterwards.
        double oldBase = _view.BaseHz;
        double oldRel = _view.Window.CenterHz;
        var oldBand = BandPlan.ForFrequency(oldBase);
        double requested = _settings.SdrCenterKHz * 1000.0;
        // Each request bumps the generation and runs after the previous task, whose exception is
        // logged and ignored. Example: typing 7030 then 14030 quickly gives generations 5 and 6;
        // task 5 sees 6 and skips, task 6 retunes to 14030000 Hz.
        long generation = ++_sourceGeneration;
        var previous = _sourceTask;
        var task = Task.Run(async () =>
        {
            try { await previous.ConfigureAwait(false); }
            catch (Exception ex) { ZbLog.Ignored("MainForm.Catch1", ex); }
            if (generation == Interlocked.Read(ref _sourceGeneration)) _host.Retune(requested);
        });
        _sourceTask = task;
        try
        {
            await task;
            // A superseded or disposed form returns silently, so only the newest request touches
            // the view or status.
            if (generation != _sourceGeneration || IsDisposed) return;
        }
        catch (Exception ex)
        {
            if (generation != _sourceGeneration || IsDisposed) return;
            StopAll();
            SetStatus("Tuning failed: " + ex.Message, 30, false);
            return;
        }
        // A source that is null after retuning is treated as a failed start.
        if (_host.Source == null)
        {
            StopAll();
            SetStatus("The source could not be started.", 30, false);
            return;
        }
        // A pending start is completed by AfterStart once the first retune has finished.
        if (_sourceStarting)
        {
            _sourceStarting = false;
            AfterStart();
        }
        RetuneView(oldBase, oldRel, oldBand, _host.CenterHz);
    }

    private void OnRateChanged(object? s, EventArgs a)
    {
        _safeRate = null;
        _settings.SdrSampleRate = ((RateItem)_cbRate.SelectedItem).Rate;
        _settings.Save();
        // With auto-band on, the center is recomputed before RestartIfSdr so the restart uses the
        // new center.
        if (_miBandAuto.Checked) SetCenterKHz(AutoCenterKHz());
        RestartIfSdr();
    }

    /// <summary>
    /// Combo indices map straight into the gain tables, so the item order must match the tables.
    /// </summary>
    private void OnRfGainChanged(object? s, EventArgs a) { _settings.SdrRfGainDb = SdrIqProtocol.RfGains[_cbRf.SelectedIndex]; _settings.Save(); RestartIfSdr(); }
    private void OnIfGainChanged(object? s, EventArgs a) { _settings.SdrIfGainDb = SdrIqProtocol.IfGains[_cbIf.SelectedIndex]; _settings.Save(); RestartIfSdr(); }
    private void OnSwapIqChanged(object? s, EventArgs a) { _settings.SdrSwapIq = _miSwap.Checked; _settings.Save(); RestartIfSdr(); }

    private void OnGainChanged(object? s, EventArgs a)
    {
        _monitor.GainChanged();
        UpdateGainLabel();
        _host.SetGain(_tbGain.Value);
        _settings.InputGainDb = _tbGain.Value;
        _settings.Save();
    }

    private void OnSensitivityChanged(object? s, EventArgs a)
    {
        _host.SetSensitivity(CurrentSensitivity);
        _settings.Sensitivity = CurrentSensitivity.ToString();
        _settings.Save();
    }

    private void OnBlankerChanged(object? s, EventArgs a) { _host.SetBlanker(_chkBlanker.Checked); _settings.ImpulseBlanker = _chkBlanker.Checked; _settings.Save(); }

    private void OnTxChanged(object? s, EventArgs a)
    {
        // TX detection also turns on the monitor's TX guard.
        _host.SetTxDetection(_chkTx.Checked);
        _monitor.TxGuard = _chkTx.Checked;
        _settings.TxDetection = _chkTx.Checked;
        _settings.Save();
    }

    private void OnRegionChanged(object? s, EventArgs a)
    {
        // Ignored while _regionSync is set or when no string item is selected.
        if (_regionSync || _cbRegion.SelectedItem is not string region) return;
        _settings.CwRegion = region;
        _settings.Save();
        ApplyCwRegion();
    }

    private void OnDecoderChanged(object? s, EventArgs a)
    {
        // Index 1 means Classic and any other index Viterbi; an unchanged choice returns before
        // the host is touched.
        string decoder = _cbDecoder.SelectedIndex == 1 ? "Classic" : "Viterbi";
        if (decoder == _settings.CwDecoder) return;
        _settings.CwDecoder = decoder;
        _settings.Save();
        _host.ApplyDecoderSetting();
        SetStatus(DecoderStatusText(decoder), 6, false);
        ShowDecoderButton();
    }

    private void OnAudioTap(float[] data, int count)
    {
        // The same buffer goes to the monitor and the IQ output; only the first count samples are
        // meant.
        _monitor.Tap(data, count);
        _iqOut.Tap(data, count);
    }

    /// <summary>Tune-knob: in SSB the wheel moves the upper edge of the passband, otherwise it steps the monitor bandwidth.</summary>
    private void OnToneWheel(int n)
    {
        bool ssb = EffToneMode() is ToneMode.USB or ToneMode.LSB;
        if (ssb)
        {
            // The upper edge moves 100 Hz per notch, clamped between low + 1000 and 3500 Hz: with
            // low 300 and high 2700, n = 2 gives 2900 and n = 10 gives 3500. SsbRange may adjust
            // the result, and an unchanged edge saves nothing.
            int c = _settings.SsbLowHz, w = Math.Clamp(_settings.SsbHighHz + 100 * n, c + 1000, 3500);
            (c, w) = CwToneDsp.SsbRange(c, w);
            if (w == _settings.SsbHighHz) return;
            _settings.SsbHighHz = w; _settings.Save(); MonitorFrequency();
            return;
        }
        // Outside SSB the monitor bandwidth is stepped; an unchanged value returns early.
        int bandwidthHz = CwToneDsp.Step(_monitor.BandwidthHz, n);
        if (bandwidthHz == _monitor.BandwidthHz) return;
        _monitor.BandwidthHz = bandwidthHz;
        RememberMonitorBw(bandwidthHz); MonitorFrequency();
    }

    // ----------------------------------------------------------- Monitor audio

    private void OnMonitorChanged(object? s, EventArgs a)
    {
        // the volume slider is only usable when monitoring is enabled
        UpdateSpeakerIcon();
        _tbVol.Enabled = _chkMonitor.Checked;
        UpdateVolCaption();
        UpdateMonitor();
    }

    /// <summary>
    /// One chained assignment sets the converted volume on both the monitor and the settings.
    /// </summary>
    private void OnVolumeChanged(object? s, EventArgs a) { _monitor.VolumeDb = _settings.MonitorVolumeDb = SliderToVolume(_tbVol.Value); _settings.Save(); UpdateVolCaption(); }

    // Mousewheel over the monitor volume slider: consumed here.
    private void OnVolumeWheel(object? s, MouseEventArgs e)
    {
        // Marking the event handled keeps the track bar's own wheel handling out, and this happens
        // before the monitor check, so the wheel is swallowed even when monitoring is off.
        if (e is System.Windows.Forms.HandledMouseEventArgs h) h.Handled = true;
        if (!_chkMonitor.Checked) return;
        // A standard notch is 120; smaller deltas from fine-grained wheels still move one step by
        // sign. Delta 240 gives 2 steps, i.e. +4 on the slider.
        int steps = e.Delta / 120; if (steps == 0) steps = Math.Sign(e.Delta);
        _tbVol.Value = Math.Clamp(_tbVol.Value + 2 * steps, _tbVol.Minimum, _tbVol.Maximum);
        UpdateVolCaption();
    }

    // ---------------------------------------------------------------- Split

    private void OnSplitChanged(object? s, EventArgs a)
    {
        // With an uplink chosen, checking starts a DX split; unchecking during a DX split ends it.
        // Otherwise checking tries a manual split and unchecks the box again if that fails.
        if (_splitSync) return;
        if (_chkSplit.Checked && _upSel.HasValue) { StartDxSplit(); return; }
        if (!_chkSplit.Checked && _dxSplit.HasValue) { EndDxSplit("manual", true); return; }
        if (_chkSplit.Checked)
        {
            if (!ManualSplitOn()) SetSplitBox(false);
            return;
        }
        // A false result from SetSplit means no TRX control is configured; the TX line is cleared
        // in both cases.
        if (!_host.SetSplit(false)) SetStatus("Split: no TRX control selected (Setup → Transceiver …)", 8, true);
        else SetStatus("Split off", 5, true);
        _view.TxLineHz = double.NaN;
    }

    // ------------------------------------------------------------ DX-Split

    private void OnDxChanged(object? s, EventArgs a)
    {
        // Ignored while _dxSync is set; checking starts DX mode and unchecking ends it as a manual
        // end.
        if (_dxSync) return;
        if (_chkDx.Checked) { StartDx(); return; }
        EndDx("manual");
    }
}
