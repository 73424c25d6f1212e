using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Spots;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

public sealed partial class MainForm
{
    /// <summary>
    /// START: TRX frequency onto the screen — new poll, but only when the TRX leaves the
    /// visible range (band edge or SDR center). Decision: Core/Rig/StartTrxSync.cs.
    /// </summary>
    private void StartTrxTick(long trxHz)
    {
        if (_startTrx.Done)
        {
            return;
        }
        var source = _host.Source;
        if (source is null)
        {
            return; // rig up first — next poll
        }
        // Unlike a missing source, this path calls Skip instead of just waiting for the next poll.
        if (!source.CanTune || SoftrockSelected)
        {
            _startTrx.Skip();
            return; // Softrock: hardware tuning only, leave START off (settings untouched)
        }

        // The lambda turns a band name into its desired center in Hz, for example 14074.0 kHz into
        // 14,074,000 Hz. A null plan means the TRX frequency is already visible.
        var plan = _startTrx.OnTrx(trxHz, _settings.Band, name =>
        {
            var bp = BandPlan.Find(name);
            double centerKHz = BandPlan.DesiredCenterKHz(bp, CenterRate, _settings.BandManualCenterKHz);
            return centerKHz * 1000.0;
        }, CenterRate, DateTime.UtcNow);

        if (plan is not { } p)
        {
            CatLog($"Start: TRX {FreqDisplay.KHzFull(trxHz)} kHz is in range (band {_settings.Band}, center {_settings.SdrCenterKHz:0.0} kHz) – nothing changed");
            return;
        }
        // Captured before any change so the log line can show the before and after values.
        var oldBand = _settings.Band ?? "?";
        double oldCenter = _settings.SdrCenterKHz;

        // Band selection first, then our center on top.
        if (p.Band is { } nb)
        {
            // IndexOf is -1 when the band name is not in the combo; then neither the combo nor the
            // skimmer band changes, but the center below is still applied.
            int idx = _cbBand.Items.IndexOf(nb);
            if (idx >= 0)
            {
                // The flag is up only for this one assignment; finally lowers it even if a handler
                // raised by SelectedIndex throws.
                _bandFromTrx = true;
                try { _cbBand.SelectedIndex = idx; } finally { _bandFromTrx = false; }
                Sync.SetSkimmerBand(nb);
            }
        }
        if (p.CenterHz is { } c)
        {
            SetCenterKHz(c / 1000.0);
        }

        CatLog($"Start: switched to TRX {FreqDisplay.KHzFull(trxHz)} kHz – band {oldBand} → {_settings.Band}, center {oldCenter:0.0} → {_settings.SdrCenterKHz:0.0} kHz");
        SetStatus($"Start: switched to TRX frequency {RigController.FormatKHz(trxHz)} kHz (band {_settings.Band})", 6, false);
        // This runs after band and center are both set, so the view mapping uses the new values.
        ApplyViewMapping();
    }

    // Internal access for the test hosts.
    internal bool TestStartTrxDone => _startTrx.Done;
    internal void TestStartTrx(long hz) => StartTrxTick(hz);

    /// <summary>A/B / VFO toggle (v0.9.8.1; display from v0.9.8.4).</summary>
    private void SetupAbToggle()
    {
        _chkAB.Visible = false; // only visible when A/B or split is available (UpdateAbToggle)
        _chkAB.MinimumSize = new Size(52, 23);
        _tip.SetToolTip(_chkAB, "Select VFO A / VFO B (Paragon: 07 00 / 07 01) – also without split.\n" +
                               "The caption shows the selected VFO. In split, RENRERA is on VFO B (TX) and reads its frequency;\nRX is VFO A. No switching during transmit.");
        _chkAB.Click += (_, _) => ClickAb();
    }

    private void ClickAb()
    {
        var c = _rig.Controller;
        if (c is null || !c.Connected)
        {
            SetStatus("A/B: TRX not connected", 6, true);
            return;
        }
        // Anything other than 'A', including an unknown VFO, requests A.
        char target = c.ActiveVfo == 'A' ? 'B' : 'A';
        c.RequestVfo(target);
        // RequestVfo only asks for the switch; during transmit the status says it is deferred.
        SetStatus(_txHoldNow ? $"VFO {target}: waiting until the end of transmit" : $"Select VFO {target} …", 4, true);
    }

    private void UpdateAbToggle()
    {
        var c = _rig.Controller;
        // v0.9.8.4/0.9.8.5: visible only when A/B or split is available — otherwise the
        // user cannot select a VFO anyway.
        bool show = TestAbForce || (c?.Civ3 ?? false);
        // Each property is written only on change, to avoid needless relayout and repaint on every
        // update.
        if (_chkAB.Visible != show)
        {
            _chkAB.Visible = show;
        }
        if (!show)
        {
            return;
        }
        // The test VFO is used only when forced and no controller exists; otherwise the
        // controller's value, possibly null, is shown.
        char? active = TestAbForce && c is null ? TestAbVfo : c?.ActiveVfo;
        string text = active is { } av ? "VFO " + av : "A/B ?";
        if (_chkAB.Text != text)
        {
            _chkAB.Text = text;
        }
        bool on = active == 'B';
        if (_chkAB.Checked != on)
        {
            // Setting Checked from code does not raise Click, so this never calls ClickAb.
            _chkAB.Checked = on;
        }
    }

    // Internal access for the test host.
    internal void TestUpdateAb() => UpdateAbToggle();
    internal string TestAbText => _chkAB.Text;
    internal bool TestAbVisible => _chkAB.Visible;
    internal Control TestCtlPanel => _ctlPanel;
    // Split checkbox: set without the toggle event.
    internal void TestSplitBox(bool on) => SetSplitBox(on);

    // Internal access for the test host.
    internal void TestOpenPropForecast() => OpenPropForecast("20 m");
    internal PropForm? TestPropForm => _propForm is { IsDisposed: false } ? _propForm : null;


    // ------------------------------------------------------------- Speech output F1–F12
    /// <summary>
    /// F1–F12 speech output: the voice ducks the monitor while it speaks. Keys are consumed only if
    /// focus is not in a control that uses F-keys itself (Core/Speech/SpeechKeys.cs).
    /// </summary>
    private void InitSpeech()
    {
        try
        {
            _speech = new SpeechOutput();
            // Duck gets a monotonic millisecond timestamp with each speaking edge.
            _speech.Speaking += on => _monitor.Duck.Set(on, Environment.TickCount64);
            ApplySpeech();
        }
        catch (Exception ex)
        {
            // The rest of the app continues without voice.
            ZbLog.Error("Voice.Init", ex);
            // With _speech null, ApplySpeech and RunSpeech skip all voice work, but the duck depth
            // is still applied.
            _speech = null;
        }
        // Registered even when init failed; the null-conditional makes it harmless.
        FormClosed += (_, _) => { _speech?.Dispose(); _speech = null; };
    }

    private void ApplySpeech()
    {
        _monitor.Duck.DepthDb = _settings.SpeechDuckDb;
        _speech?.Apply(_settings.SpeechVoice, _settings.SpeechRate, _settings.SpeechVolume);
        if (!_settings.SpeechEnabled)
        {
            // Disabling speech also stops an utterance already in progress.
            _speech?.Cancel();
        }
    }

    private void OpenSpeechSettings()
    {
        using var dlg = new SettingsDialog(_settings, "Setup – Speech output", (c, _) => c == "9b Speech output", null);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        dlg.ApplyTo(_settings);
        _settings.Save();
        ApplySpeech();
        N1mmCheckNow(); // the N1MM+ check depends on the speech settings too
    }

    /// <summary>Focus kind for F1–F12 processing (pure rules: Core/Speech/SpeechKeys.cs).</summary>
    internal static Core.Speech.FocusKind FocusOf(Control? c)
    {
        // This walks down the ActiveControl chain. The first matching kind wins, so a PropertyGrid
        // counts as Setup even though its inner editors are text boxes. The loop ends when a
        // container has no active child or reports itself.
        while (c is not null)
        {
            if (c is PropertyGrid) return Core.Speech.FocusKind.PropertyGrid;     // Setup: never consume
            if (c is DataGridView) return Core.Speech.FocusKind.Grid;
            if (c is ComboBox) return Core.Speech.FocusKind.ComboBox;
            if (c is TextBoxBase) return Core.Speech.FocusKind.TextBox;
            // Focus is often on an inner container; descend to active child
            var next = c is ContainerControl cont && cont.ActiveControl is not null && cont.ActiveControl != c
                ? cont.ActiveControl : null;
            c = next;
        }
        return Core.Speech.FocusKind.Other;
    }

    /// <summary>1..24 for plain F1–F24 keys, 0 for anything else or with modifiers.</summary>
    internal static int FKeyNumber(Keys keyData)
    {
        // Any Shift, Ctrl or Alt gives 0, so combinations such as Alt+F4 pass through untouched.
        if ((keyData & Keys.Modifiers) != 0)
        {
            return 0;
        }
        var key = keyData & Keys.KeyCode;
        // Keys.F1 to Keys.F24 are consecutive values, so F5 gives 5 and F12 gives 12.
        return key >= Keys.F1 && key <= Keys.F24 ? key - Keys.F1 + 1 : 0;
    }

    /// <summary>
    /// Consumes F1–F12 only if focus allows it and the key is assigned (Core/Speech/SpeechKeys.cs).
    /// </summary>
    internal bool SpeechKey(Keys keyData, Control? focused)
    {
        int n = FKeyNumber(keyData);
        if (n == 0)
        {
            return false;
        }
        var act = Core.Speech.SpeechKeys.Decide(n, FocusOf(focused), _settings.SpeechEnabled);
        if (act == Core.Speech.SpeechAction.None)
        {
            return false;
        }
        try
        {
            RunSpeech(act);
        }
        catch (Exception ex)
        {
            ZbLog.Error("Voice.Taste", ex);
        }
        // The key counts as handled even when speaking failed, so the focused control never gets a
        // half-processed F-key.
        return true;
    }

    private void RunSpeech(Core.Speech.SpeechAction a)
    {
        if (_speech is null)
        {
            return;
        }
        // The SAPI error is shown once per session; later keys still go on to the speak calls.
        if (_speech.Available == false && !_speechErrorShown)
        {
            _speechErrorShown = true;
            SetStatus("Speech output: Windows speech (SAPI) is not available – " + _speech.Error, 10, false);
        }
        if (a == Core.Speech.SpeechAction.ToggleMute)
        {
            // F10: toggle mute (announcement audible when switching ON, too).
            ZbLog.Info("Speech", _speech.Muted ? "F10: on" : "F10: mute");
            // The order matters: when unmuting, the flag is cleared before speaking, and when
            // muting, the announcement is spoken before the flag is set, so both announcements are
            // heard.
            if (_speech.Muted)
            {
                _speech.Muted = false;
                _speech.Speak("speech on", true);
                SetStatus("Speech output on (F10)", 4, false);
            }
            else
            {
                _speech.Speak("speech muted", true);
                _speech.Muted = true;
                SetStatus("Speech output muted (F10)", 4, false);
            }
            return;
        }
        // Every other action is dropped while muted; only a status hint is shown.
        if (_speech.Muted)
        {
            SetStatus("Speech output muted – F10 turns it back on", 4, false);
            return;
        }
        var text = SpeechTextFor(a);
        ZbLog.Info("Speech", $"{a}: {text.Display}");
        _speech.Speak(text, false);
    }

    /// <summary>Text for each speech action (phrasing: Core/Speech/SpeechText.cs).</summary>
    private Core.Speech.SpeechUtterance SpeechTextFor(Core.Speech.SpeechAction a)
    {
        var c = _rig.Controller;
        bool con = c?.Connected == true;
        switch (a)
        {
            case Core.Speech.SpeechAction.FreqFull:
                return Core.Speech.SpeechText.FrequencyFull(con ? c!.FrequencyHz : null, FreqDisplay.TenHz);
            case Core.Speech.SpeechAction.FreqShort:
                return Core.Speech.SpeechText.FrequencyShort(con ? c!.FrequencyHz : null, FreqDisplay.TenHz);
            case Core.Speech.SpeechAction.Mode:
                return con ? Core.Speech.SpeechText.Mode(c!.Mode)
                           : Core.Speech.SpeechUtterance.Of(Core.Speech.SpeechText.GroupPauseMs, "Mode", "no value");
            case Core.Speech.SpeechAction.VfoSplit:
                return con ? Core.Speech.SpeechText.VfoSplit(c!.ActiveVfo, c.SplitOn, c.TxFrequencyHz, FreqDisplay.TenHz)
                           : Core.Speech.SpeechText.VfoNoValue();
            case Core.Speech.SpeechAction.Signal:
                // NaN stands for no reading when the meter is hidden.
                return Core.Speech.SpeechText.Signal(_meter.ShowsS, _meter.Visible ? _meter.PeakValue : double.NaN);
            case Core.Speech.SpeechAction.CallIcao:
                return Core.Speech.SpeechText.CallIcao(_speechCall);
            case Core.Speech.SpeechAction.CountryBearing:
            {
                // A blank call skips the lookup, so country and bearing get null.
                var ent = string.IsNullOrWhiteSpace(_speechCall) ? null : Cty.Lookup(_speechCall);
                return Core.Speech.SpeechText.CountryBearing(_speechCall, ent?.Name,
                    Cty.LocatorToLatLon(_settings.MyLocator),
                    ent is null ? null : (ent.Lat, ent.Lon));
            }
            case Core.Speech.SpeechAction.UtcTime:
                return Core.Speech.SpeechText.UtcTime(DateTime.UtcNow);
            default:
                return Core.Speech.SpeechUtterance.One(" ");
        }
    }

    /// <summary>
    /// Function keys are processed BEFORE the focused control (focus rules follow FocusOf).
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey runs before the focused control sees the key; returning true stops it
        // there.
        if (SpeechKey(keyData, ActiveControl))
        {
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>WM_SYSKEYUP with VK_F10 while speech is on.</summary>
    internal static bool EatF10Up(ref Message m, bool speechOn)
        => speechOn && m.Msg == WM_SYSKEYUP && (int)(long)m.WParam == VK_F10;

    /// <summary>Swallows the F10 key-up while speech is on, so the menu bar is not activated.</summary>
    protected override void WndProc(ref Message m)
    {
        // The null check covers messages that arrive before _settings is assigned.
        if (EatF10Up(ref m, _settings is not null && _settings.SpeechEnabled))
        {
            // Returning without base.WndProc skips default processing of the F10 key-up, which
            // would otherwise activate the menu bar.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    // -------------------------------------------------------------- N1MM+ mode (v0.9.8.8)
    /// <summary>
    /// Controls for the control bar: a spacer followed by the N1MM+ button.
    /// </summary>
    private Control[] N1mmControls()
    {
        _chkN1mm.Click += (_, _) => N1mmClicked();
        _tip.SetToolTip(_chkN1mm, N1mmTip);
        ShowN1mm();
        return new Control[] { Spacer(8), _chkN1mm };
    }

    private void ShowN1mm()
    {
        bool legacy = _settings.N1mmMode;
        // Problems gray the button only while the mode is off; once on, switching off is never
        // blocked.
        bool blocked = !legacy && _n1mmProblems.Count > 0; // rule 13: gray = settings do not match
        _chkN1mm.Checked = legacy;
        _chkN1mm.UseVisualStyleBackColor = !legacy && !blocked; // BackColor applies without it
        _chkN1mm.BackColor = legacy ? N1mmLit : blocked ? N1mmGrey : SystemColors.Control; // rules 10/13
        _chkN1mm.ForeColor = legacy ? Color.White : blocked ? SystemColors.GrayText : SystemColors.ControlText;
        _tip.SetToolTip(_chkN1mm, _n1mmProblems.Count == 0 ? N1mmTip
            : "N1MM+: N1MM+ mode on/off (lights up green = on).\nOn: UDP to N1MM+ and Telnet spot server on, TRX control disconnected (rigctld stopped, COM port free for N1MM+).\nOff: UDP/Telnet as before, transceiver reconnected. Kept after a restart.\n" +
              "From v0.9.8.9: On → “Calls only” (only the call list; return to the main window: uncheck “Calls only” there). Off → as before.\n" +
              "From v0.9.9.0: On starts N1MM+ if it is not running (Setup → 4a2). Gray = settings do not match N1MM+ (click explains).\n\n" +
              "BLOCKED – settings do not match N1MM+ (click shows the remedy):\n• " + String.Join("\n• ", _n1mmProblems.Select(p => p.What)));
        // These stay disabled during the restore wait even outside the N1MM+ mode.
        _chkOnlyCalls.Enabled = !legacy && !_n1mmRestoring;   // v0.9.9.2: override only outside legacy
        _miOnlyCalls.Enabled  = !legacy && !_n1mmRestoring;   // and outside the restore wait
    }

    private void SetN1mm(bool on)
    {
        // If the mode is unchanged, only the button is redrawn; nothing is started or stopped.
        if (on == _settings.N1mmMode)
        {
            ShowN1mm();
            return;
        }
        // Rig decision BEFORE the mode is switched: an external rigctld changes the COM port note.
        bool ext = on && _rig.ExternalRigctld;
        if (!on)
        {
            // This is called before the try so the finally's EndN1mmRestoreUi always pairs with
            // it, and the call list leaves the restore state even if a step throws.
            BeginN1mmRestoreUi(); // v0.9.9.2: call list shows only the restore state
        }
        try
        {
            if (on)
            {
                StopRecForN1mm();
            }
            (bool telnet, bool udp) = on ? N1mmMode.Enter(_settings) : N1mmMode.Leave(_settings);
            // This is saved before the rig and servers start, so an exception in a later step
            // leaves the new mode already persisted.
            _settings.Save();
            StartRig(); // off: spots to the transceiver again; on: TRX control disconnected
            if (telnet)
            {
                // A Telnet or UDP start error is only shown; the mode switch is not undone.
                string? telErr = _host.StartTelnet();
                if (telErr is not null)
                    MessageBox.Show(this, telErr, "Telnet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            if (udp)
            {
                string? udpErr = _host.StartUdpSpots();
                if (udpErr is not null)
                    MessageBox.Show(this, udpErr, "UDP-Spots", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            ShowN1mm();        // BackColor right after StartUdpSpots/StartTelnet (button already on the new value)
            N1mmOnlyCalls(on); // v0.9.8.9: mode supplies the override; on legacy it is ended (now off)
            // Both steps apply only on entry; on exit the call list is restored by the finally
            // block.
            if (on)
            {
                ApplyN1mmCallList(true);
            }
            if (on)
            {
                N1mmAutoStart();
            }
            string msg = on
                ? $"N1MM+ mode on: Telnet port {_settings.TelnetPort}, UDP {_settings.UdpSpotsHost}:{_settings.UdpSpotsPort}, TRX control disconnected"
                : "N1MM+ mode off: UDP/Telnet as before, TRX is reconnected";
            if (on)
            {
                // ext was read before Enter changed the settings, so the COM note reflects the rig
                // state at the click.
                string? note = N1mmMode.ComNote(_settings, ext);
                if (note is not null) msg += " – " + note;
            }
            ZbLog.Info("N1MM+", msg);
            SetStatus(msg, 15, true);
        }
        finally
        {
            // v0.9.9.2: the restore wait state ends in any case, so the call list comes back
            // even when the switch fails.
            if (!on)
            {
                EndN1mmRestoreUi();
            }
        }
    }

    /// <summary>
    /// Call list and “Calls only” controls for the N1MM+ mode: on = N1MM+ list, the override
    /// controls locked; off = normal list, controls free again (outside the restore wait).
    /// </summary>
    private void ApplyN1mmCallList(bool on)
    {
        _chkOnlyCalls.Enabled = !on && !_n1mmRestoring;
        _miOnlyCalls.Enabled = !on && !_n1mmRestoring;
        var form = _callForm;
        if (form is not null && !form.IsDisposed)
        {
            form.SetN1mmList(on);
        }
        SyncTiles();
    }

    /// <summary>v0.9.9.2: while the mode is left the call list shows only the restore state.</summary>
    private void BeginN1mmRestoreUi()
    {
        // The flag is set first so ShowN1mm and ApplyN1mmCallList keep the "Calls only" controls
        // disabled while it holds.
        _n1mmRestoring = true;
        _chkOnlyCalls.Enabled = false;
        _miOnlyCalls.Enabled = false;
        var form = _callForm;
        if (form is not null && !form.IsDisposed)
        {
            form.BeginN1mmRestore();
        }
        SyncTiles();
    }

    private void EndN1mmRestoreUi()
    {
        // The flag is cleared before ApplyN1mmCallList so that call can enable the controls again.
        _n1mmRestoring = false;
        ApplyN1mmCallList(false);
    }

    // Internal access for the test host.
    internal void TestN1mmShow(bool on)
    {
        _settings.N1mmMode = on;
        ShowN1mm();
    }
    internal Rectangle TestN1mmBounds => _chkN1mm.Bounds;
    internal Rectangle TestTonBounds => _chkMonitor.Bounds;
    internal int TestRow1Width => _row1L.ClientSize.Width;
    internal bool TestN1mmVisible => _chkN1mm.Visible && _chkN1mm.Parent == _row1L;
    internal Color TestN1mmBack => _chkN1mm.BackColor;
    internal string TestN1mmText => _chkN1mm.Text;

    /// <summary>Width a control row needs for its visible controls (padding and margins included).</summary>
    internal int TestRowNeed(int row)
    {
        FlowLayoutPanel panel = row == 1 ? _row1L : _row2L;
        int need = panel.Padding.Horizontal;
        foreach (Control ctl in panel.Controls)
        {
            if (!BarShows(ctl))
            {
                continue;
            }
            // AutoSize controls are measured by preferred size because their Width may not be laid
            // out yet. Example: padding 4+4, margins 6, widths 50 and 80 give 8 + 56 + 86 = 150.
            int width = ctl.AutoSize ? ctl.GetPreferredSize(Size.Empty).Width : ctl.Width;
            need += ctl.Margin.Horizontal + width;
        }
        return need;
    }

    internal int TestMenuMinW => _menuMinW;
    internal int TestMinWidth => MinimumSize.Width;

    /// <summary>In N1MM+ mode tuning is done in N1MM+; true (with a status hint) blocks local tuning.</summary>
    private bool N1mmTuneBlocked()
    {
        if (!_settings.N1mmMode)
        {
            return false;
        }
        SetStatus("N1MM+ mode: tune in N1MM+ – RENRERA follows the frequency from N1MM+ (RadioInfo)", 6, true);
        return true;
    }

    /// <summary>
    /// Spectrum feed to N1MM+: a sender with its own timer serves the window around the current
    /// SDR base frequency, fed with the waterfall's frames. Target or interval change = release
    /// and re-create; a waterfall change = detach and re-attach the frame tap.
    /// </summary>
    private void N1mmSpectrumEnsure()
    {
        // One snapshot for the whole method, so checks and attach use the same waterfall even if
        // _wf changes.
        var wf = _wf; // captured snapshot
        bool want = N1mmMode.SpectrumWanted(_settings, _sdrMode, wf is not null);
        int intervalMs = AppSettings.ClampN1mmSpectrumIntervalMs(_settings.N1mmSpectrumIntervalMs);
        // The key holds host, port and clamped interval, for example "host:port/250". It is empty
        // when no spectrum is wanted, so switching the feed off also differs from the stored key
        // and releases the sender.
        string key = want ? $"{_settings.N1mmSpectrumHost}:{_settings.N1mmSpectrumPort}/{intervalMs}" : "";
        if (key != _n1mmSpecKey)
        {
            // Detach before Dispose so the waterfall no longer calls OfferFrame on a sender that
            // is being released.
            N1mmSpectrumDetach();
            _n1mmSpec?.Dispose();
            _n1mmSpec = null;
            // The key is stored even when creating the sender fails, so a bad or busy endpoint is
            // not retried on every call, only after host, port or interval change.
            _n1mmSpecKey = key;
            if (want)
            {
                try
                {
                    _n1mmSpec = new N1mmSpectrumSender(_settings.N1mmSpectrumHost, _settings.N1mmSpectrumPort, null, false)
                    { BaseHz = _view.BaseHz, IntervalMs = intervalMs };
                    _n1mmSpec.Start();
                    ZbLog.Info("N1MM+", $"Spectrum to N1MM+: {_n1mmSpec.Target}, name “{_n1mmSpec.Name}”, own timer, interval {_n1mmSpec.IntervalMs} ms, 2048 values, average");
                }
                catch (Exception ex)
                    when (ex is System.Net.Sockets.SocketException or ArgumentException)
                {
                    // One bad or busy endpoint must not take the main form down.
                    ZbLog.Info("N1MM+", $"Spectrum to N1MM+: target {key} invalid ({ex.Message})");
                }
            }
        }
        var sp = _n1mmSpec;
        if (sp is null)
        {
            return;
        }
        // BaseHz is refreshed on every call, not only when the sender is re-created.
        sp.BaseHz = _view.BaseHz; // the window follows the waterfall's basis
        // Re-attach only when the waterfall instance changed; with no waterfall the sender stays
        // alive but detached.
        if (!ReferenceEquals(wf, _n1mmSpecWf))
        {
            N1mmSpectrumDetach();
            if (wf is not null)
            {
                wf.FrameTap = sp.OfferFrame;
                _n1mmSpecWf = wf;
            }
        }
    }

    /// <summary>Removes the frame tap from the waterfall the spectrum sender is attached to.</summary>
    private void N1mmSpectrumDetach()
    {
        WaterfallProcessor? wf = _n1mmSpecWf;
        if (wf is not null)
        {
            wf.FrameTap = null;
        }
        _n1mmSpecWf = null;
    }

    /// <summary>The N1MM+ mode owns “Calls only”: on entry it takes over, on exit the user's
    /// own setting returns.</summary>
    private void N1mmOnlyCalls(bool on)
    {
        bool want = on ? N1mmMode.EnterOnlyCalls(_settings, _onlyCalls) : N1mmMode.LeaveOnlyCalls(_settings);
        _settings.Save(); // idempotent per edge with the mode save
        // SetOnlyCalls runs only on an actual change of the "Calls only" state.
        if (want != _onlyCalls)
        {
            SetOnlyCalls(want);
        }
    }

    /// <summary>Test accessor: the current sender's
    /// (Sent, LastBytes, LastDataCount) — null when there is no sender.</summary>
    internal (long Sent, int LastBytes, int LastDataCount)? TestN1mmSpectrum =>
        _n1mmSpec is { } sp
            ? (sp.Sent, sp.LastBytes, sp.LastDataCount)
            : null; // detached
    // v0.9.9.3/0.9.9.4 (rule 13): checks whether the settings match N1MM+ and refreshes the button.
    private void N1mmCheckNow()
    {
        try
        {
            _n1mmProblems = N1mmCheck.Problems(_settings, TelnetPortBusy);
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or ArgumentException
                                   or InvalidOperationException)
        {
            ZbLog.Ignored("N1mmCheck", ex);
            // If the check itself fails, the list is empty and the button is not blocked.
            _n1mmProblems = [];
        }
        if (_n1mmProblems.Count > 0)
            ZbLog.Info("N1MM+", $"N1MM+ button blocked ({_n1mmProblems.Count}): " + string.Join(" | ", _n1mmProblems.Select(p => p.What)));
        ShowN1mm();
    }

    /// <summary>Can the configured Telnet port be bound now? Our own listening server on this
    /// port counts as free; otherwise a listener is opened and closed again as a probe.
    /// Loopback-only when TelnetLocalOnly.</summary>
    private bool TelnetPortBusy(int port)
    {
        var serverNow = _host.Telnet;
        if (serverNow is not null)
        {
            try
            {
                // BoundPort can throw on a disposed server; then the probe below decides.
                if (serverNow.BoundPort == port)
                {
                    return false; // our own listening server — bindable, not busy
                }
            }
            catch (ObjectDisposedException ex)
            {
                ZbLog.Ignored("MainForm0990.Catch1", ex);
            }
        }
        try
        {
            // The probe binds the same address the server would use: loopback when
            // TelnetLocalOnly, otherwise any.
            var lst = new System.Net.Sockets.TcpListener(_settings.TelnetLocalOnly ? System.Net.IPAddress.Loopback : System.Net.IPAddress.Any, port);
            lst.Start();
            lst.Stop(); // release at once — this is only a probe
            return false;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return true;
        }
    }

    /// <summary>
    /// N1MM+ button: switching on is checked first (a mismatch is explained and blocks), then
    /// receive is started if needed and the mode is committed on success; switching off is
    /// immediate. Reentry while a switch-on or the restore steps run is ignored.
    /// </summary>
    private async void N1mmClicked()
    {
        // The await below returns control to the message loop, so a second click can arrive
        // mid-switch; this flag turns it into a no-op.
        if (_n1mmClickBusy)
        {
            return; // second click while the first one is awaited — no-op
        }
        var n1mmSteps = _n1mmSteps;
        if (n1mmSteps is not null && n1mmSteps.Busy)
        {
            return; // restore steps still run
        }
        // All tips go down at the click, before any message box.
        TipGuard.QuietAll();
        // Only switching on is checked; switching off is always allowed.
        if (!_settings.N1mmMode)
        {
            N1mmCheckNow(); // rule 13: the switch-on path decides with the current state
            if (_n1mmProblems.Count > 0)
            {
                MessageBox.Show(this, N1mmCheck.Explain(_n1mmProblems), "N1MM+ mode blocked",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _n1mmClickBusy = true; // reentry guard over this click span
            try
            {
                Core.Host.N1mmSwitchOn.Result done = await Core.Host.N1mmSwitchOn.RunAsync(
                    () => _worker is not null && !_sourceStopping,
                    N1mmStartReceive,
                    // Success flips the mode right away; no commit once the form is gone.
                    () =>
                    {
                        // The commit can run after the awaited start. It checks the mode again and
                        // skips a closed form, so SetN1mm runs at most once and never on a
                        // disposed form.
                        if (!_settings.N1mmMode && !IsDisposed) SetN1mm(true);
                    },
                    m => ZbLog.Info("N1MM+", m));
                // Error is read with ! on the assumption that a failed result always carries a
                // text.
                if (!done.On)
                {
                    SetStatus("N1MM+ mode not turned on – receive could not be started", 20, false);
                    MessageBox.Show(DialogOwner(), done.Error!, N1mmCategoryShown, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                _n1mmClickBusy = false;
            }
            N1mmCheckNow(); // event-driven after the action (rule 13)
            return;
        }
        // Here the mode is on, so this always switches it off.
        SetN1mm(!_settings.N1mmMode); // off: on its own, independent of whether N1MM+ is still running (rule 3)
        N1mmCheckNow();
    }

    /// <summary>Starts receive for the N1MM+ switch-on unless it already runs; returns the error text or null.</summary>
    private async Task<string?> N1mmStartReceive()
    {
        // This uses the same condition as the predicate passed to RunAsync, so an already running
        // receive is not started twice.
        if (_worker is not null && !_sourceStopping)
        {
            return null; // receive already running
        }
        var errors = new List<string>();
        var source = CreateLiveSource(errors);
        if (source is null)
        {
            // The fallback text covers a null source that reported no error.
            return errors.Count > 0 ? string.Join("\n", errors) : "No receive source selected.";
        }
        return await StartSourceAsync(source, false);
    }
}
