/*
 * Builds the main form's top bar and keeps its controls matched to the selected source and the
 * stored settings. The bar has two rows of toggles and a narrow slider column for volume, receive
 * level, the SNR threshold for new channels and the decoder limit. Receive-slider moves go through
 * a pending value: OnRxSlider stores it and restarts the _rxApply timer, and ApplyRxPending writes
 * it to the settings or the device. SyncRxControls then reloads the slider's range, position and
 * captions from the settings. _rxSync and _rxPending stop the slider and the settings from
 * overwriting each other while this happens. It also starts a diagnostics logger whose callbacks
 * post work to the UI thread and append waterfall, spectrum, IQ-ring and tone meters to each log
 * line.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Sources;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    /// <summary>Start the throttle diagnostics logger, which runs until the form closes.</summary>
    private void StartThrottleDiag()
    {
        // Invariant culture keeps the decimal separator in log fields the same whatever the user's
        // locale is.
        var ci = CultureInfo.InvariantCulture;
        // The worker is passed as a lambda, so the logger reads the current _worker field each
        // time it runs and not the value it had at start-up.
        _throttleDiag = new ThrottleDiagLogger(DiagnosticsLog.Append, () => _worker, Version)
        {
            PostUi = cb =>
            {
                // Returns false without queuing while the form has no window handle or is being
                // torn down, because BeginInvoke cannot run then; true means the callback was
                // queued.
                if (!IsHandleCreated || IsDisposed || Disposing) return false;
                BeginInvoke(cb);
                return true;
            },
            AppendIo = sb =>
            {
                // Waterfall meter: RenderMs = render cost, Fps = paints actually delivered.
                sb.Append(ci, $" wf_ms={_view.RenderMs:F1} wf_max={_view.RenderMaxMs:F1} wf_fps={_view.Fps:F0}");
                // Paint/text/present meters are only taken together with the summary line.
                if (PaintStats.IsSummaryLine(sb)) sb.Append(_view.PaintStats.TakeFormatted());
                if (PaintStats.IsSummaryLine(sb)) sb.Append(_view.TextStats.TakeFormatted());
                if (PaintStats.IsSummaryLine(sb))
                {
                    sb.Append(_view.PresentStats.TakeFormatted());
                    sb.Append(ci, $" ov_ms={_view.OverlayMs:F1}");
                    // Spectrum monitor meters: the spectrum worker + the UI paint (scu_*),
                    // taken in the same rhythm as the waterfall meters.
                    sb.Append(_scope.PaintStats.TakeFormatted()).Append(_scope.UiPaintStats.TakeFormatted("scu"));
                    // Present timestamps and arrival lines go to their own rotating log in the
                    // profile folder, with 2_000_000 passed as the size limit. Each line is
                    // stamped with local time to the millisecond.
                    var pf = Path.Combine(UserDataPath.ProfileDir, "wf-present.log");
                    // Take* returns null when there is nothing to write, and the line is then
                    // skipped.
                    var sl = _view.PresentStats.TakeStampsLine();
                    if (sl != null) RotatingLog.Append(pf, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {sl}", 2_000_000);
                    var ad = _view.PresentStats.TakeArrivalsLine();
                    if (ad != null) RotatingLog.Append(pf, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {ad}", 2_000_000);
                }
                // The pattern copies _wf into a local, so the FFT fields are appended only when a
                // waterfall exists.
                if (_wf is { } wf) sb.Append(ci, $" wf_fft={wf.Load:F2} wf_verw={wf.DroppedFrames}");
                // IQ source ring fill level.
                if (_host.Source is Rsp1Source ib) sb.Append(ci, $" iq_ring={ib.RingAvailable}/{ib.RingCapacity}");
                // A NaN jitter level is written as "-" rather than "NaN".
                var jitterLevel = _monitor.JitterLevelMs;
                sb.Append(double.IsNaN(jitterLevel) ? " ton_ms=-" : string.Format(ci, " ton_ms={0:F0}", jitterLevel));
            },
            SourceDropped = () => (_host.Source as Rsp1Source)?.DroppedBlocks ?? 0,
            ToneDropped = () => _monitor.JitterDropped
        };
        // Started once here. The logger is disposed when the form closes, and the null-conditional
        // call covers a field that has already been cleared.
        _throttleDiag.Start();
        FormClosed += (_, _) => _throttleDiag?.Dispose();
    }

    /// <summary>
    /// Creates and wires the whole top bar. Controls are added to each row in the order they
    /// appear.
    /// </summary>
    private void BuildTopRows()
    {
        // Rec. and AGC in one panel -- it moves as a whole.
        _recAgcPair = Pair(null,
            new Control[] { Spacer(8), _chkRec, _chkAgc });
        // Band, globe, frequency/kHz and rec./AGC.
        _sdrItems = new Control[] { _cbBand, _btnGlobe, (_khzPair = Pair("kHz", _numCenter, _txtCenterRo)), _recAgcPair };

        // NumericUpDown (center) is the visible one. No "Tune" button.
        _txtCenterRo.Margin = _numCenter.Margin = new Padding(1, 1, 1, 0);
        _row1L.Controls.Add(_cbSource);
        _row1L.Controls.AddRange(_sdrItems);
        _row1L.Controls.Add(Spacer(8));
        _row1L.Controls.Add(_chkMonitor);
        _row1L.Controls.AddRange(N1mmControls());

        // Second row, left: toggles; split/DX only with the feature gate.
        _row2L.Controls.AddRange(new Control[] { _chkBlanker, _chkClicks, _chkTx, DecoderButton(), Spacer(10) });
        // The split/A-B/DX group and its spacer are inserted only when Features.SplitDx is set, so
        // the toggles after it shift left when the gate is off.
        if (Features.SplitDx)
            _row2L.Controls.AddRange(new Control[] { _chkSplit, _chkAB, _chkDx, Spacer(10) });
        _row2L.Controls.AddRange(new Control[]
        { _chkScope, _chkTable, _chkCalls, _chkOnlyCalls });

        foreach (var (panel, left, right) in new[] { (_row1, _row1L, _row1R), (_row2, _row2L, _row2R) })
        {
            // Each row shows only its left flow panel, which fills the whole row.
            left.Dock = DockStyle.Fill;
            panel.Controls.Add(left);
            // The right-hand panel stays but is not displayed.
            right.Visible = false;
        }
        // _ctlPanel is not docked because LayoutTop positions it by hand.
        _ctlPanel.Dock = DockStyle.None;
        _ctlPanel.Controls.Add(_row2);
        _ctlPanel.Controls.Add(_row1);

        // Sliders column: volume, Receive, SNR and Dec. MAX in one narrow column
        // with a smaller caption font.
        _tbVol.Dock = DockStyle.None;
        _tbVol.Margin = Padding.Empty;
        // This caption font is shared by all four slider labels and is disposed on FormClosed
        // below.
        var cap = new Font("Segoe UI", 7.5f);
        _lblVol.Font = _lblRx.Font =  _lblSnr.Font = _lblDec.Font = cap;
        _sliders.Controls.AddRange(new Control[]
        {
            _tbVol, _lblVol, _tbRx, _lblRx, _tbSnr, _lblSnr, _tbDec, _lblDec
        });

        _menu.Dock = DockStyle.None;
        _menu.AutoSize = false;
        _topBox.Controls.Add(_menu);
        _topBox.Controls.Add(_ctlPanel);
        _topBox.Controls.Add(_sliders);
        BuildControlPanel();
        _topBox.Controls.Add(_panel);
        // Layout and Resize both call LayoutTop, and its _layingTop guard stops the bounds changes
        // it makes from re-entering it.
        _topBox.Layout += (_, _) => LayoutTop();
        _topBox.Resize += (_, _) => LayoutTop();

        _chkRec.Click += (_, _) => ToggleRecording();
        _tip.SetToolTip(_chkRec,
            "Rec.: start/stop I/Q recording (Ctrl+R, File → I/Q recording); red = recording is running.");
        _chkOnlyCalls.Click += (_, _) => SetOnlyCalls(!_onlyCalls);
        _tip.SetToolTip(_chkOnlyCalls,
            "Calls only: only the call list stays visible (Ctrl+O).\n" +
            "Back: Ctrl+O or click RENRERA-Skimmer on the taskbar.");

        // AGC chip on the bar: toggles the device AGC of the current source.
        _chkAgc.Click  += (_, _) => ToggleDeviceAgc();
        _tbRx.ValueChanged += (_, _) => OnRxSlider();
        // Release applies immediately; otherwise _rxApply applies after a pause.
        _tbRx.MouseUp += (_, _) => { if (_rxPending != int.MinValue) { _rxApply.Stop(); ApplyRxPending(); } };
        // The wheel moves the level by one step and the event is marked handled.
        _tbRx.MouseWheel += (_, e) =>
        {
            // Marking the event handled stops the TrackBar's own wheel handling. The value then
            // moves by exactly one per wheel event, whatever the delta: Delta 120 gives +1 and
            // Delta -240 gives -1.
            if (e is HandledMouseEventArgs h) h.Handled = true;
            var step = Math.Sign(e.Delta);
            _tbRx.Value = Math.Clamp(_tbRx.Value + step, _tbRx.Minimum, _tbRx.Maximum);
        };
        // One-shot use: the timer stops itself before applying, so a pending value is applied only
        // once.
        _rxApply.Tick += (_, _) => { _rxApply.Stop(); ApplyRxPending(); };
        // A change of gain, RF attenuation or source re-reads the receive slider, unless a drag is
        // pending.
        _tbGain.ValueChanged += (_, _) => SyncRxControls();
        _cbRf.SelectedIndexChanged += (_, _) => SyncRxControls();
        _cbSource.SelectedIndexChanged += (_, _) => SyncRxControls();

        // The stored SNR is clamped before it is assigned, because a value outside the TrackBar
        // range would throw. It is then applied with save=false, so start-up does not rewrite the
        // settings.
        _tbSnr.Value = AppSettings.ClampMinNewChannelSnr(_settings.MinNewChannelSnrDb);
        ApplySnrSlider(false);
        _tbSnr.ValueChanged += (_, _) => ApplySnrSlider(true);
        _tbSnr.MouseWheel += (_, e) =>
        {
            if (e is HandledMouseEventArgs h) h.Handled = true;
            var step = Math.Sign(e.Delta);
            _tbSnr.Value = Math.Clamp(_tbSnr.Value + step, _tbSnr.Minimum, _tbSnr.Maximum);
        };
        _tip.SetToolTip(_tbSnr, SnrTip);
        _tip.SetToolTip(_lblSnr, SnrTip);

        // Dec.-MAX slider: decoder limit applied live (SkimmerEngine.UserMaxDecoders;
        // Auto = maximum). The stored setting is migrated first.
        AppSettings.MigrateDecoders(_settings);
        // _decPos starts at the same position as the slider, so the first Snap has a previous
        // position to compare against.
        _tbDec.Value = _decPos = DecoderScale.PosOf(_settings.MaxDecoders);
        ApplyDecSlider(false);
        _tbDec.ValueChanged += (_, _) => ApplyDecSlider(true);
        _tbDec.MouseWheel += (_, e) =>
        {
            if (e is HandledMouseEventArgs h) h.Handled = true;
            var step = Math.Sign(e.Delta);
            _tbDec.Value = Math.Clamp(_tbDec.Value + step, _tbDec.Minimum, _tbDec.Maximum);
        };
        _tip.SetToolTip(_tbDec, DecTip);
        _tip.SetToolTip(_lblDec, DecTip);
        _tip.SetToolTip(_txtCenterRo, "SDR center in kHz – from v0.7.3.13 always adjustable in the kHz box, including with CAT.");
        // The timer and the caption font are owned by the form and released when it closes.
        FormClosed += (_, _) => { _rxApply.Dispose(); cap.Dispose(); };
    }

    /// <summary>
    /// Sizes the menu, control rows and panel inside _topBox, and sets _topBox's height to what is
    /// visible.
    /// </summary>
    private void LayoutTop()
    {
        // SetBounds and the Height assignment below raise Layout and Resize again, and this flag
        // turns those nested calls into no-ops.
        if (_layingTop || IsDisposed) return;
        _layingTop = true;
        try
        {
            var expanded = _miBar.Checked;
            int w = _topBox.ClientSize.Width;
            // Menu bar height: the natural height of the MenuStrip, but never under 24
            // logical pixels.
            int menuH = Math.Max(_menu.GetPreferredSize(Size.Empty).Height, this.LogicalToDeviceUnits(24));
            int lineH = _row1.Height + _row2.Height;
            _menu.SetBounds(0, 0, Math.Max(50, w), menuH);
            _ctlPanel.Visible = _panel.Visible = expanded;
            // The control rows keep their size but sit at x = -30000, out of view. Their width is
            // at least BarMinWidthOld, so their contents still get laid out.
            _ctlPanel.SetBounds(-30000, menuH, Math.Max(Math.Max(50, w), BarMinWidthOld), lineH);
            int panelH = _geo?.Height ?? 0;
            if (expanded) _panel.SetBounds(0, menuH, Math.Max(50, w), panelH);
            // Expanded: the menu height plus the panel height, for example 24 + 60 = 84.
            // Collapsed: the menu alone, 24. Height is assigned only when it differs, to avoid an
            // extra resize.
            int want = menuH + (expanded ? panelH : 0);
            if (_topBox.Height != want) _topBox.Height = want;
        }
        finally { _layingTop = false; }
    }

    /// <summary>Dec.-MAX position → caption.</summary>
    internal static string DecCaption(int n) => DecoderScale.Caption(n);

    /// <summary>
    /// Moves the raw slider value to an allowed position and pushes the resulting decoder count to
    /// the engine, the governor and the caption.
    /// </summary>
    private void ApplyDecSlider(bool save)
    {
        int snap = DecoderScale.Snap(_tbDec.Value, _decPos);
        // Assigning the snapped value raises ValueChanged again, which re-enters this method with
        // a value that is already snapped, so this pass stops here.
        if (snap != _tbDec.Value) { _decPos = snap; _tbDec.Value = snap; return; }
        _decPos = snap;
        int n = DecoderScale.ValueAt(snap);
        bool auto = DecoderScale.IsAuto(n);
        // Auto sets the engine limit to 400 and clears the governor's manual flag. Any other count
        // is used as-is and marks the limit as manual.
        SkimmerEngine.UserMaxDecoders = auto ? 400 : n;
        LoadGovernor.ManualDecoders = !auto;
        string txt = DecCaption(n);
        if (_lblDec.Text != txt) _lblDec.Text = txt;
        // Saves only on a user change that actually alters the stored count.
        if (save && _settings.MaxDecoders != n) { _settings.MaxDecoders = n; _settings.Save(); }
    }

    /// <summary>−db / +db caption; 0 → "SNR 0".</summary>
    internal static string SnrCaption(int db) => db < 0 ? $"SNR −{-db}" : $"SNR {db}";

    /// <summary>
    /// Clamps the slider value, turns it into the engine's new-channel threshold and shows the
    /// clamped value; for example -10 shows as "SNR −10".
    /// </summary>
    private void ApplySnrSlider(bool save)
    {
        int neg = AppSettings.ClampMinNewChannelSnr(_tbSnr.Value);
        SkimmerEngine.MinNewSnrDb = AppSettings.MinNewChannelSnrThreshold(neg);
        string txt = SnrCaption(neg);
        if (_lblSnr.Text != txt) _lblSnr.Text = txt;
        if (save && _settings.MinNewChannelSnrDb != neg)
        {
            _settings.MinNewChannelSnrDb = neg;
            _settings.Save();
        }
    }

    /// <summary>
    /// The column is as wide as the widest caption it can show, measured in the label font plus 4
    /// pixels, and never narrower than 30 logical pixels.
    /// </summary>
    private int SliderColumnWidth()
    {
        // Minimum determined by content: the longest label + padding.
        int w = this.LogicalToDeviceUnits(30);
        foreach (var txt in new[] { "Tone off", "mute", "−40 dB", "In −40", "HF −30", "IF −59", "IF AGC", "RTL 49,6", "RTL AGC", "Receive", "SNR −10", "Dec. MAX", "Dec. 400" })
            w = Math.Max(w, TextRenderer.MeasureText(txt, _lblVol.Font).Width + 4);
        return w;
    }

    private void UpdateVolCaption()
    {
        // Shows "Tone off" when the monitor is unchecked, whatever the volume value is.
        string txt = _chkMonitor.Checked ? VolumeText(_tbVol.Value) : "Tone off";
        if (_lblVol.Text != txt) _lblVol.Text = txt;
    }

    /// <summary>The center is always editable in the kHz box – it is only disabled
    /// while the SoftRock source is selected.</summary>
    private void UpdateCenterField()
    {
        // Forces the editable numeric box to be shown and the read-only text box to be hidden.
        // Visible is set only when it would change.
        if (!_numCenter.Visible) _numCenter.Visible = true;
        if (_txtCenterRo.Visible) _txtCenterRo.Visible = false;
        _numCenter.Enabled = !SoftrockSelected;
    }

    /// <summary>
    /// The Rec. chip is checked while the host has a recording, and its enabled state copies the
    /// recording menu item.
    /// </summary>
    private void UpdateRecToggle()
    {
        // Rec. follows the enabled state of the recording menu item.
        bool on = _host.Recording != null;
        if (_chkRec.Checked != on) _chkRec.Checked = on;
        if (_chkRec.Enabled != _miRecord.Enabled) _chkRec.Enabled = _miRecord.Enabled;
        // Colors are swapped only when the state changes, detected by comparing against RecBack.
        if (on && _chkRec.BackColor != RecBack) { _chkRec.BackColor = RecBack; _chkRec.ForeColor = Color.White; }
        else if (!on && _chkRec.BackColor == RecBack)
        {
            _chkRec.UseVisualStyleBackColor = true;
            _chkRec.BackColor = SystemColors.Control;
            _chkRec.UseVisualStyleBackColor = true;
            _chkRec.ForeColor = SystemColors.ControlText;
        }
    }

    // ----- Receive control: always on the input/tuner itself, immediate -----

    private RxKind CurrentRxKind => _cbSource.SelectedIndex switch
    {
        (int)SdrSourceChoice.SoundCard => RxKind.Sound,
        (int)SdrSourceChoice.SdrIq => RxKind.SdrIq,
        (int)SdrSourceChoice.RtlSdr => RxKind.Rtl,
        (int)SdrSourceChoice.RspLocal => RxKind.Rsp,
        _ => RxKind.None
    };

    /// <summary>
    /// Returns the index of the table entry nearest the requested tenths of a dB. A tie keeps the
    /// lower index because the comparison is strict. For a table 0, 9, 14, a request of 12 gives
    /// index 2 (2 away, against 3).
    /// </summary>
    private static int RtlIndex(int tenthDb)
    {
        int[] steps = RtlSdrSource.R820tGains;
        int best = 0;
        for (int i = 1; i < steps.Length; i++)
            if (Math.Abs(steps[i] - tenthDb) < Math.Abs(steps[best] - tenthDb)) best = i;
        return best;
    }

    /// <summary>Adjust range/position/caption/AGC state of the slider to the current source.</summary>
    private void SyncRxControls()
    {
        if (_rxPending != int.MinValue) return; // slider is just being dragged around - don't tamper with it
        var k = CurrentRxKind;
        int min, max, val;
        bool space;
        // The sound-card tooltip is the default and is overwritten by each other case.
        string tip = "Receive: sound-card input level (−40 … 0 dB, immediate) – as in Settings → Input.";
        switch (k)
        {
            case RxKind.Sound:
                min = -40; max = 0;
                val = _tbGain.Value;
                space = _tbGain.Enabled;
                break;
            case RxKind.SdrIq:
                // Slider value = minus the attenuation combo index. With four entries the range is
                // -3…0. Math.Max turns an unselected combo (-1) into 0.
                min = -(SdrIqProtocol.RfGains.Length - 1); max = 0;
                val = -Math.Max(0, _cbRf.SelectedIndex);
                space = _cbRf.Enabled;
                tip = "Receive: HF attenuation of the SDR-IQ (0 / −10 / −20 / −30 dB) – as in Settings → Receiver → RF attenuation.\n" +
                      "Receive restarts briefly (after you release).";
                break;
            case RxKind.Rtl:
                min = 0; max = RtlSdrSource.R820tGains.Length - 1;
                // A negative RtlGainTenthDb means tuner AGC. The slider then shows the stored
                // manual gain and is disabled.
                val = RtlIndex(_settings.RtlGainTenthDb >= 0
                    ? _settings.RtlGainTenthDb : _settings.RtlGainManualTenthDb);
                space = _settings.RtlGainTenthDb >= 0;
                tip = "Receive: gain of the RTL-SDR (0 … 49.6 dB) – as in Settings → Receiver → RTL-SDR …\n" +
                      "With AGC the tuner controls itself. Receive restarts briefly after you release.";
                break;
            case RxKind.Rsp:
                // The slider shows the IF reduction negated, so a reduction of 40 sits at -40 and
                // "up" means more gain. It is enabled only with the SDRplay AGC off.
                min = -59; max = -20;
                val = -_settings.Rsp1GainReduction;
                space = _settings.Rsp1AgcMode == SdrPlayAgc.Off;
                tip = "Receive: IF gain of the RSP1(x) (IF reduction 20 … 59 dB; up = more gain, takes effect immediately) –\n" +
                      "as in Settings → Receiver → RSP1(x) … With SDRplay AGC, AGC controls the IF.";
                break;
            default:
                min = 0; max = 1; val = 0; space = false;
                tip = "Receive: this source has no level control.";
                break;
        }

        // While set, the Value and range changes below raise ValueChanged, but OnRxSlider ignores
        // them.
        _rxSync = true;
        try
        {
            if (_tbRx.Minimum != min || _tbRx.Maximum != max)
            {
                // Minimum is first lowered to at most the current Maximum, then Maximum is set,
                // then the final Minimum, so min never passes max during the change. RSP to RTL:
                // Minimum -20, Maximum N, Minimum 0.
                _tbRx.Minimum = Math.Min(min, _tbRx.Maximum); _tbRx.Maximum = max;
                _tbRx.Minimum = min;
            }
            val = Math.Clamp(val, min, max);
            if (_tbRx.Value != val) _tbRx.Value = val;
            if (_tbRx.Enabled != space) _tbRx.Enabled = space;
        }
        finally { _rxSync = false; }

        // Tooltips are reset only when the source kind changes.
        if (k != _rxKind)
        {
            _rxKind = k;
            _tip.SetToolTip(_tbRx, tip);
            _tip.SetToolTip(_lblRx, tip);
        }
        // The caption uses the clamped value, so it matches the slider position.
        string rxTxt = RxCaption(k, val);
        if (_lblRx.Text != rxTxt) _lblRx.Text = rxTxt;

        // AGC chip on the bar: enabled for RSP and RTL; checked = device AGC of the current
        // source (RSP: AGC mode not off; RTL: RtlGainTenthDb < 0).
        bool rxSp = k is RxKind.Rsp or RxKind.Rtl;
        bool agcSp = rxSp;
        bool agc = k == RxKind.Rsp ? _settings.Rsp1AgcMode != SdrPlayAgc.Off
                 : k == RxKind.Rtl && _settings.RtlGainTenthDb < 0;
        if (_chkAgc.Enabled != agcSp) _chkAgc.Enabled = agcSp;
        if (_chkAgc.Checked != agc) _chkAgc.Checked = agc;
        string tip2 = k switch
        {
            RxKind.Rsp => $"AGC: SDRplay AGC of the RSP1(x) on/off (on = {(_settings.Rsp1AgcMode != SdrPlayAgc.Off ? _settings.Rsp1Agc : _settings.Rsp1AgcOn)}, setpoint {_settings.Rsp1AgcSetPointDbfs} dBFS).\n" +
                           "Level and setpoint: Settings → Receiver → RSP1(x) … Off by default; RENRERA controls the level for the decoder itself anyway.",
            RxKind.Rtl => "AGC: tuner AGC of the RTL-SDR (gain “automatic”) on/off; off = gain on the “Receive” slider.\n" +
                           "Further values: Settings → Receiver → RTL-SDR … Receive restarts briefly when switching.",
            RxKind.SdrIq => "AGC: the SDR-IQ has no receiver AGC (HF attenuation on the “Receive” slider). " +
                             "RENRERA controls the level for the decoder itself.",
            _ => "AGC: SDR sources only"
        };
        if (_tip.GetToolTip(_chkAgc) != tip2) _tip.SetToolTip(_chkAgc, tip2);
    }

    /// <summary>
    /// Builds the receive caption. Sound -12 gives "In −12"; an RTL table entry of 496 tenths gives
    /// "RTL 49.6" in the current culture's decimal format. AGC modes show "RTL AGC" or "IF AGC"
    /// whatever the value is.
    /// </summary>
    private string RxCaption(RxKind k, int v) => k switch
    {
        RxKind.Sound => v == 0 ? "In 0" : $"In −{-v}",
        RxKind.SdrIq => SdrIqProtocol.RfGains[Math.Clamp(-v, 0, SdrIqProtocol.RfGains.Length - 1)] is var a && a < 0 ? $"HF −{-a}" : "HF 0",
        RxKind.Rtl => _settings.RtlGainTenthDb < 0 ? "RTL AGC" : "RTL " + (RtlSdrSource.R820tGains[Math.Clamp(v, 0, RtlSdrSource.R820tGains.Length - 1)] / 10.0).ToString("0.#", CultureInfo.CurrentCulture),
        RxKind.Rsp => _settings.Rsp1AgcMode != SdrPlayAgc.Off ? "IF AGC" : $"IF −{-v}",
        _ => "Receive"
    };

    private void OnRxSlider()
    {
        // Ignores value changes made by SyncRxControls itself.
        if (_rxSync) return;
        var k = CurrentRxKind;
        _lblRx.Text = RxCaption(k, _tbRx.Value);
        if (k == RxKind.Sound)
        {
            // Directly connected to the TrackBar – the audio level is cheap and wanted live.
            if (_tbGain.Value != _tbRx.Value) _tbGain.Value = _tbRx.Value;
            return;
        }
        // For device sources the value is only stored here; ApplyRxPending writes it out.
        _rxPending = _tbRx.Value;
        // Intermediate slider steps are not applied to the device; the value is applied
        // after release or after a short pause.
        _rxApply.Interval = k == RxKind.Rsp ? 150 : 700;
        // Restarting on every step means only the last value is applied, 150 ms (RSP) or 700 ms
        // (others) after movement stops.
        _rxApply.Stop();
        _rxApply.Start();
    }

    /// <summary>
    /// Writes the pending receive value to the combo or the settings of the current source, then
    /// resyncs the slider and tells the monitor the gain changed.
    /// </summary>
    private void ApplyRxPending()
    {
        if (_rxPending == int.MinValue) return;
        int v = _rxPending;
        // Cleared before anything else, so the SyncRxControls call at the end is not blocked by
        // its pending-drag guard.
        _rxPending = int.MinValue;
        switch (CurrentRxKind)
        {
            case RxKind.SdrIq:
                int idx = Math.Clamp(-v, 0, SdrIqProtocol.RfGains.Length - 1);
                // Sound-card values never reach this method, because OnRxSlider applies them
                // directly. The SDR-IQ goes through the attenuation combo, whose change event
                // resyncs the slider.
                if (_cbRf.SelectedIndex != idx) _cbRf.SelectedIndex = idx;
                break;
            case RxKind.Rtl:
                int g = RtlSdrSource.R820tGains[Math.Clamp(v, 0, RtlSdrSource.R820tGains.Length - 1)];
                // Applied only in manual mode (>= 0) and only when the gain changes; in AGC mode
                // the slider value is dropped.
                if (_settings.RtlGainTenthDb >= 0 && _settings.RtlGainTenthDb != g)
                {
                    // Both the active and the remembered manual gain are updated, so switching AGC
                    // off later returns to this gain.
                    _settings.RtlGainTenthDb = _settings.RtlGainManualTenthDb = g;
                    _settings.Save();
                    // The running RTL source is restarted to take the new gain.
                    if (_host.Source is RtlSdrSource)
                    {
                        // The running RTL stream is stopped and started again so the tuner picks
                        // up the new gain.
                        StopAll();
                        ToggleLive();
                    }
                }
                break;
            case RxKind.Rsp:
                // The negated slider value is clamped to the reduction range the RSP allows before
                // it is compared and stored.
                int draw = Rsp1Models.ClampGain(-v);
                if (_settings.Rsp1GainReduction != draw)
                {
                    _settings.Rsp1GainReduction = draw;
                    _settings.Save();
                    ApplyRspLive();
                }
                break;
        }
        // Resync re-reads the stored value, so the slider snaps to what was actually applied.
        SyncRxControls();
        _monitor.GainChanged();
    }

    private void ApplyRspLive()
    {
        // Does nothing unless an RSP source is running.
        if (_host.Source is not Rsp1Source src) return;
        // A failing Apply leaves the saved setting in place and reports the message in the status
        // bar with 15 passed as its duration.
        try { src.Apply(_settings.Rsp1Options()); _monitor.GainChanged(); }
        catch (Exception ex) { SetStatus("RSP: setting not applied: " + ex.Message, 15, false); }
    }
}
