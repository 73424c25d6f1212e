using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Rtty;
using DaldeLia.Core.Spots;
using DaldeLia.Prop;
using NAudio.Wave;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    /// <summary>Test hook: opens the QSO form for a callsign (CW).</summary>
    internal void TestOpenQso(string call) => OpenQso(call, QsoSource.Skimmer, null, "CW");
    internal void TestOpenQso(string call, string mode) => OpenQso(call, QsoSource.Skimmer, null, mode);

    /// <summary>Test hook: shows the QSO form.</summary>
    internal void TestShowQso() => ShowQsoForm();
    internal bool QsoShownSetting => _settings.QsoFormShown;

    /// <summary>Persists a QSO form's free location.</summary>
    private void StoreQsoFrame(Form f)
    {
        // A minimized or maximized form's Bounds are not its free place. Storing them would bring
        // the form back at the wrong size.
        if (f.WindowState != FormWindowState.Normal) { return; }
        Rectangle r = f.Bounds;
        _settings.QsoFormFrame = [r.X, r.Y, r.Width, r.Height];
        _settings.Save();
    }

    /// <summary>Places a freestanding QSO form – with center on the main window, otherwise at its remembered place,
    /// so that each session starts where the user last left the form.</summary>
    private void PlaceFreeQso(Form f, bool center)
    {
        // Raised only while the bounds are set from code, so anything reading _placingQso can tell
        // these moves from the user's. The finally lowers it even if Fit throws.
        _placingQso = true;
        try
        {
            if (!center)
            {
                int[] fr = _settings.QsoFormFrame;
                // The stored frame is used only if it has four entries and is at least 200 × 150.
                // Anything else falls back to centering.
                if (fr is { Length: 4 } && fr[2] >= 200 && fr[3] >= 150)
                {
                    // The width is capped at the form's current width but kept at least at its
                    // minimum. For example, stored 900, form 600 and minimum 400 give 600. The
                    // height is taken as stored, but never below the minimum.
                    f.Bounds = WindowPlaces.Fit(new Rectangle(
                        fr[0], fr[1], Math.Max(Math.Min(fr[2], f.Width), f.MinimumSize.Width),
                        Math.Max(fr[3], f.MinimumSize.Height)));
                    return;
                }
            }
            f.Bounds = WindowPlaces.Fit(new Rectangle(
                Left + (Width - f.Width) / 2, Top + (Height - f.Height) / 2, f.Width, f.Height));
        }
        finally { _placingQso = false; }
    }

    /// <summary>Docked form in the bottom right corner of the main window; follows its frame –
    /// a detached form keeps its place.</summary>
    private void PlaceDockedQso()
    {
        if (_onlyCalls || _closingMain || WindowState == FormWindowState.Minimized) { return; }
        QsoForm? f = _qsoForm;
        if (f is null || f.IsDisposed || !f.Visible || !f.Docked) { return; }
        if (!IsHandleCreated) { return; }
        // The form sits 8 px from the right edge and 8 px above the status bar. With a 1000 × 700
        // client, a 22 px status bar and a 400 × 300 form, it lands at 592, 370 in client
        // coordinates. Math.Max keeps it at the client's left or top when the form is larger than
        // the client.
        Point pos = PointToScreen(new Point(Math.Max(0, ClientSize.Width - f.Width - 8),
            Math.Max(0, ClientSize.Height - _status.Height - f.Height - 8)));
        Rectangle want = new(pos, f.Size);
        // Bounds set on a minimized or maximized form do not take effect as given, so the form is
        // restored to Normal first.
        if (f.WindowState != FormWindowState.Normal) { f.WindowState = FormWindowState.Normal; }
        // Returns early when the form is already in place, which avoids a redundant move.
        if (f.Bounds == want) { return; }
        // Same flag as in PlaceFreeQso, so this move can be told apart from one the user makes.
        _placingQso = true;
        try { f.Bounds = want; }
        finally { _placingQso = false; }
    }

    /// <summary>The main window may only close when no QSO is in progress in the QSO form – otherwise
    /// it would be lost along with the window.</summary>
    private bool QsoBlocksClose()
    {
        // No prompt when the draft is inactive or empty. Anything but Yes blocks the close, and No
        // is the default button.
        if (!_qso.Active || !_qso.HasContent) { return false; }
        return MessageBox.Show(this,
            $"The QSO {(_qso.Call.Length > 0 ? "with " + _qso.Call : "in the form")}" +
            " has not been saved yet.\n\nExit anyway? (It will be lost.)", "QSO form",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes;
    }

    /// <summary>Bar buttons of the main window show on one line with their real font –
    /// even on a 120 dpi screen, where the hard 23 px (96 dpi) height lets the text get cut off.</summary>
    private void FitBarButtons()
    {
        // The padding scales with DPI, while the 23 px floor stays fixed. Text 17 px high at 96
        // dpi gives 17 + 7 = 24.
        int grip = this.LogicalToDeviceUnits(7);     // padding above/below the text
        int minH = 23;
        foreach (FlowLayoutPanel row in new[] { _row1L, _row1R, _row2L, _row2R })
        {
            foreach (Control c in row.Controls)
            {
                if (c is not ButtonBase b || c is RadioButton) { continue; }   // radiobuttons keep their shape
                if (c is CheckBox cb && cb.Appearance != Appearance.Button) { continue; }
                int h = Math.Max(minH, TextRenderer.MeasureText(
                    b.Text.Length > 0 ? b.Text : "Ag", b.Font).Height + grip);
                if (b.AutoSize)
                {
                    // an auto-sized button is pinned by its minimum and maximum height – raise both to the font.
                    if (b.MaximumSize.Height != h)
                    {
                        b.MinimumSize = new Size(b.MinimumSize.Width, h);
                        b.MaximumSize = new Size(b.MaximumSize.Width, h);
                    }
                }
                else if (b.Height < h)
                {
                    b.Height = h;
                }
            }
        }
    }

    /// <summary>Waits for the TRX to confirm a tuned frequency (polled from the TRX).</summary>
    private void StartQsoPending()
    {
        // The timer is created once, on first use, and disposed with the main window.
        if (_qsoPendTimer is null)
        {
            _qsoPendTimer = new System.Windows.Forms.Timer { Interval = 250 };
            _qsoPendTimer.Tick += (_, _) => QsoPendingTick();
            Disposed += (_, _) => _qsoPendTimer?.Dispose();
        }
        _qsoPendTimer.Start();
    }
    private void QsoPendingTick()
    {
        // No connection, or a frequency of 0 or less, is passed on as null.
        long now = _rig.Controller is { Connected: true } rc && rc.FrequencyHz is { } f && f > 0 ? f : 0;
        double? freq = now > 0 ? now : null;
        var r = _qso.FreqTick(freq, DateTime.UtcNow);
        // The timer keeps running while waiting. Confirmed, Unconfirmed and any other state stop
        // it.
        if (r == QsoDraft.PendingState.Waiting) { return; }
        _qsoPendTimer?.Stop();
        if (r == QsoDraft.PendingState.Confirmed)
        {
            string txt = "QSO form: frequency confirmed by the TRX (" + _qso[QsoField.Freq].Text + " kHz)";
            _qsoForm?.ShowDraft(txt, false);
            ZbLog.Info("QSO", txt);
        }
        else if (r == QsoDraft.PendingState.Expired)
        {
            string txt = "Frequency not confirmed by the TRX – " + _qso[QsoField.Freq].Text +
                         " kHz is the tune target, please check";
            _qsoForm?.ShowDraft(txt, false);
            SetStatus(txt, 10, false);
            ZbLog.Info("QSO", txt);
        }
    }

    /// <summary>Re-reads the frequency from the TRX (⟳); without a TRX connection the frequency stays
    /// unchanged.</summary>
    private void QsoFreqRefresh()
    {
        if (!_qso.Active) { return; }
        RigController? rc = _rig.Controller;
        if (rc is not { Connected: true } || rc.FrequencyHz is not { } f || f <= 0)
        {
            SetStatus("QSO form: no TRX connection – frequency unchanged", 8, false);
            _qsoForm?.ShowDraft("QSO form: no TRX connection – frequency unchanged", false); return;
        }
        var (tuneHz, src) = QsoFreq(null, out DateTime atUtc);
        if (tuneHz is not { } hz) { return; }
        // A polled frequency is marked pending and waits for the TRX to confirm it through the 250
        // ms timer. Any other source is taken as is.
        if (src == QsoSource.TrxTarget) { _qso.SetFreqPending(hz, atUtc); StartQsoPending(); }
        else { _qso.SetFreqFromTrx(hz); }
        string txt = $"QSO form: frequency {QsoDraft.FormatKHz(hz)} kHz ({QsoDraft.SourceText(src)})";
        _qsoForm?.ShowDraft(txt, true);
        SetStatus(txt, 6, false);
    }

    /// <summary>Discards the data and closes the form.</summary>
    private void DiscardQso() { DiscardQsoData(); CloseQsoForm(); }
    /// <summary>Discards the data, leaves the form open.</summary>
    private void DiscardQsoData()
    {
        // The call is read before Clear so it can still appear in the status text.
        string call = _qso.Call;
        _qso.Clear();
        // Stopped so a pending confirmation cannot land in the cleared draft.
        _qsoPendTimer?.Stop();
        SetStatus(call.Length > 0 ? "QSO form: QSO with " + call + " discarded, form closed"
                                  : "QSO form: discarded, form closed", 5, false);
    }

    /// <summary>Shows every earlier QSO of a callsign from the logbook.</summary>
    private void ShowQsoHistory(string call)
    {
        string path = Path.Combine(UserDataPath.ProfileDir, "logbuch.adi");
        var history = QsoHistory.For(AdifReader.ReadFile(path), call);
        var dlg = new QsoHistoryForm(call, QsoHistory.Key(call), history, path);
        dlg.FormClosed += (_, _) => dlg.Dispose();          // modeless dialog: dispose on close
        // Owned by the QSO form while that is open, otherwise by the main window.
        dlg.Show(_qsoForm is { IsDisposed: false } q ? q : this);
    }

    private void SetParagonTag(string call, long trxHz)
    {
        ParagonTagRequest? tag = _rig.ParagonTag;
        if (tag is null) { return; }              // Paragon only
        // a filtered callsign (spot_blocklist.txt) must not be tagged on the Paragon.
        tag.Set(CallFilter.IsBlocked(call) ? null : call, trxHz);
    }
    /// <summary>The current connection state of the TRX, read at call time; null without a connection.</summary>
    private string? LiveRigStatus()
    {
        RigController? c = _rig.Controller;
        if (c is null) { return null; }
        // A Paragon is reported even while not connected, as "port open, not responding". Other
        // backends give null when disconnected.
        if (_rig.ParagonConn is not null || c.BackendName == "Paragon 585")
        {
            ParagonConnection? pc = _rig.ParagonConn;
            string port = pc?.PortName is { Length: > 0 } p ? " an " + p : "";
            string freq = c.FrequencyHz is { } f ? RigController.FormatKHz(f) + " kHz" : "frequency unknown";
            string last = pc?.LastAnswerUtc is not { } a
                ? "no reply yet"
                : $"last reply {Math.Max(0, (int)(DateTime.UtcNow - a).TotalSeconds)} s ago";
            return $"{c.BackendName}{port}, {freq}, {last}{(c.Connected ? "" : " (port open, Paragon is not responding)")}";
        }
        if (!c.Connected) { return null; }
        return c.BackendName + ", " + (c.FrequencyHz is { } f2 ? RigController.FormatKHz(f2) + " kHz" : "Frequency unbekannt");
    }
    private void HookParagonTag()
    {
        ParagonTagRequest? tag = _rig.ParagonTag;
        // Hooks each tag instance only once. A new instance from the rig gets its own handler.
        if (tag is null || ReferenceEquals(tag, _tagHooked)) { return; }
        _tagHooked = tag;
        tag.Finished += (txt, ok) =>
        {
            // Finished may come from another thread, so the work is marshaled through BeginInvoke.
            // A failure stays on the status line longer (15 vs 6).
            if (IsDisposed || !IsHandleCreated) { return; }
            try { BeginInvoke(() => { SetStatus(txt, ok ? 6 : 15, true); ApplyParagonTrxArrow(); }); }
            // A handle destroyed between the check and BeginInvoke is harmless while closing.
            catch (InvalidOperationException ex) { ZbLog.Ignored("MainForm0739.Catch1", ex); }
        };
    }
    private void ApplyParagonTrxArrow()
    {
        RigController? c = _rig.Controller;
        if (c is not { Connected: true } || c.FrequencyHz is not { } hz || hz <= 0) { return; }
        // SDR: absolute TRX line and passband in the waterfall; otherwise the CW pitch.
        var (line, low, high) = TrxMarkerAbs(hz, c.Mode);
        // In SDR mode the marker is absolute and the view is relative to BaseHz. A line at
        // 7,030,000 Hz with a base of 7,000,000 Hz draws at 30,000. Outside SDR mode the line sits
        // at the CW pitch.
        _view.TrxLineHz = _sdrMode ? line - _view.BaseHz : _settings.CwPitchHz;
        _view.TrxLabel = RigController.FormatKHz(hz);
        // NaN edges mean no passband is drawn. Outside SDR mode that is always the case.
        _view.SetTrxPassband(
            _sdrMode && !double.IsNaN(low) ? low - _view.BaseHz : double.NaN,
            _sdrMode && !double.IsNaN(high) ? high - _view.BaseHz : double.NaN);
    }

    /// <summary>Locator for the propagation map – shares the map's lookup instance (a new one
    /// would have its own daily limit).</summary>
    private PropQrzLocator PropLocator() => _propQrz ??= new PropQrzLocator(
        (c, ct) => _mapQrz?.LookupAsync(c, ct)
                   ?? Task.FromResult(new LookupResult(c, "QRZ.com", null, null, null, null, "QRZ.com is not set up")),
        Path.Combine(UserDataPath.ProfileDir, "Ausbreitung", "qrz-standorte.json"));

    /// <summary>Map marker lookup via QRZ.com – rebuilt whenever the lookup credentials or service are stored.</summary>
    private void RebuildMapQrz(string qrzUser, string qrzPass)
    {
        // The old instance is disposed before being replaced. It stays null when the service is
        // "Off", or when the factory returns something other than a QrzLookup.
        _mapQrz?.Dispose();
        _mapQrz = null;
        if (_settings.LookupService == "Off") { return; }
        _mapQrz = CallLookupFactory.Create("QRZ.com", qrzUser, qrzPass) as QrzLookup;
    }

    private void SetupPropagation()
    {
        BuildGlobe();
        _propSpotTimer.Tick += (_, _) => PushPropSpots();
        _propBandTimer.Tick += (_, _) => PushPropBand();
        _cbBand.SelectedIndexChanged += (_, _) =>
        {
            if (_propForm is { IsDisposed: false }) { PushPropBand(); }
        };
        FormClosing += (_, _) =>
        {
            try
            {
                // The map closes with the main window. A failure here is only logged, so the main
                // close goes on.
                if (_propForm is { IsDisposed: false } pf) { pf.Close(); }
            }
            catch (Exception ex) { ZbLog.Ignored("MainForm.Ausbreitung.Schliessen", ex); }
            _propQrz?.Dispose();
            _propQrz = null;
        };
    }

    /// <summary>Map open → close it; otherwise open it.</summary>
    private void TogglePropForecast(string? band)
    {
        if (_propForm is { IsDisposed: false } pf)
        {
            try { pf.Close(); }
            catch (Exception ex) { ZbLog.Ignored("MainForm.Ausbreitung.Toggle", ex); }
        }
        else
        {
            OpenPropForecast(band);
        }
    }

    private void OpenPropForecast(string? band)
    {
        // Bands outside 160 m to 10 m are ignored.
        if (PropZb.BandIndex(band) < 0) { return; }            // 160 m … 10 m only
        if (_propForm is null || _propForm.IsDisposed)
        {
            // the map takes over in the foreground: stop the background work.
            _propBgDelay.Stop();
            StopPropBackground(false);
            // The propagation map is a tool window owned by the main window.
            PropForm.RbnEndpoint = (_settings.RbnHost, _settings.RbnPort);
            RbnHistory.Url = _settings.RbnHistoryUrl;
            _propForm = new PropForm(PropConfig(), PropLocator());
            _propForm.FitToOwner(this);
            _propForm.MiniSlot = PropMiniSlot;
            _propForm.ShowBand(band);
            _propForm.LegendOpen = _settings.MapLegendOpen;
            _propForm.LegendChanged += open =>
            {
                _settings.MapLegendOpen = open;
                _settings.Save();
            };
            _propForm.AutoZoom = _settings.MapAutoZoom;
            _propForm.AutoZoomChanged += on =>
            {
                _settings.MapAutoZoom = on;
                _settings.Save();
            };
            _propForm.CallClicked += PropCallClicked;
            _propForm.SpeechKey = SpeechKey;
            _propForm.SpeechOn = () => _settings.SpeechEnabled;
            _propForm.CallRightClicked += PropCallRightClicked;
            _propForm.FormClosed += (_, _) =>
            {
                _propSpotTimer.Stop();
                _propBandTimer.Stop();
                // Background work resumes after the map closes, unless saving is off or the main
                // window is closing.
                if (!_settings.NoSave && !_closingMain) { _propBgDelay.Start(); }
            };
            _propForm.Show();
            // Pushed at once rather than waiting for the first timer tick.
            PushPropSpots();
            _propSpotTimer.Start();
            _propBandTimer.Start();
        }
        else
        {
            _propForm.ShowBand(band);
            if (_propForm.WindowState == FormWindowState.Minimized) { _propForm.WindowState = FormWindowState.Normal; }
            _propForm.Activate();
            _propForm.BringToFront();
        }
    }

    /// <summary>Timer tick: the map follows the ZB band selection.</summary>
    private void PushPropBand()
    {
        // The timer stops itself once the map is gone.
        if (_propForm is null || _propForm.IsDisposed) { _propBandTimer.Stop(); return; }
        _propForm.FollowZb(_cbBand.SelectedItem as string);
    }

    private void PushPropSpots()
    {
        if (_propForm is null || _propForm.IsDisposed) { _propSpotTimer.Stop(); return; }
        // absolute frequency = view base + entry offset
        double b = _view.BaseHz;
        ScpDatabase scp = _callList.Scp ?? ScpDatabase.Current;
        var spots = new List<(string Call, double FreqKHz, DateTime LastUtc, bool CqCall, bool Secure)>(
            _callList.Entries.Count);
        // callsigns decoded as RTTY
        var rtty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (CallEntry e in _callList.Entries)
        {
            spots.Add((e.Call, b + e.FrequencyHz, e.LastUtc, e.Cq, PropSecure.IsSecure(e.Call, e.Quality, scp)));
            if (e.IsRtty) { rtty.Add(e.Call); }
        }
        _propForm.SetSpots(spots, _callList.ExpiryMinutes, rtty);
    }

    /// <summary>Marks a callsign in the map from another thread – handed over to the UI thread
    /// (no-op if the map is closed).</summary>
    private void PropMarkedLater(string call)
    {
        // BeginInvoke needs a window handle. The map is checked again in PropMarked because it may
        // close before the queued call runs.
        if (_propForm is null || _propForm.IsDisposed || !IsHandleCreated) { return; }
        BeginInvoke(() => PropMarked(call));
    }

    /// <summary>Marks a callsign in the map and refreshes the spots.</summary>
    private void PropMarked(string call)
    {
        if (_propForm is null || _propForm.IsDisposed) { return; }
        _propForm.Marked(call);
        PushPropSpots();
    }

    /// <summary>With RTTY on, raises the SDR sample rate once to the RTTY rate (and recenters a band-based
    /// center); whatever is selected later is respected.</summary>
    private void ApplyRttyWindowOnce()
    {
        // This runs once per profile. The flag is set before anything else, so a lower rate chosen
        // later is never raised again. The rate is only ever raised here, never lowered.
        if (_settings.RttyWindowApplied || !_settings.RttyEnabled) { return; }
        _settings.RttyWindowApplied = true;
        if (_settings.SdrSampleRate < RttySdrIqRate)
        {
            _settings.SdrSampleRate = RttySdrIqRate;
            // The center is recomputed only when it comes from the band and the user has no manual
            // center for this band.
            if (_settings.CenterFromBand && !_settings.BandManualCenterKHz.ContainsKey(_settings.Band))
            {
                _settings.SdrCenterKHz = BandPlan.DesiredCenterKHz(
                    BandPlan.Find(_settings.Band), BandPlan.CenterRateHz(_settings.Source, RttySdrIqRate, rsp1Wide: true),
                    _settings.BandManualCenterKHz);
            }
        }
        // Saved even when the rate was already high enough, so the once-only flag persists.
        _settings.Save();
    }
    private ToolStripMenuItem BuildRttyMenuItem()
    {
        ToolStripMenuItem mi = new("RTTY-Skimmer (170 Hz, 45 Bd)")
        {
            CheckOnClick = true,
            Checked = _settings.RttyEnabled,
            ToolTipText = "RTTY callsigns in parallel with the CW decoder (the whole receive window outside the CW segments).\n" +
                "Off: CW only as in v0.8.2. SDR-IQ: 196.1 kHz is best, RSP1: 200 kHz with RTTY.",
        };
        mi.CheckedChanged += (_, _) => SetRtty(mi.Checked);
        return mi;
    }

    private void SetRtty(bool on)
    {
        // Repeated CheckedChanged with the same state does nothing, which avoids a needless save
        // and SDR restart.
        if (_settings.RttyEnabled == on) { return; }
        _settings.RttyEnabled = on;
        _settings.Save();
        _view.RttyEnabled = on;
        if (!on)
        {
            _view.SetRttyChannels(null);
            UpdateTrxLine();
        }
        SetStatus("RTTY-Skimmer " + (on ? "on" : "off") + (_host.SdrMode ? " – SDR restarts" : ""), 8);
        if (on && _settings.Source == "SDR-IQ" && _settings.SdrSampleRate < RttySdrIqRate && _safeRate is null)
        {
            int want = Array.IndexOf(SdrIqProtocol.SampleRates, RttySdrIqRate);
            // When the rate combo index is changed, this returns before the recentering and
            // RestartIfSdr below. IndexOf gives -1 when the RTTY rate is not in the list, and the
            // code then falls through.
            if (want >= 0 && _cbRate.SelectedIndex != want) { _cbRate.SelectedIndex = want; return; }
        }
        if (_settings.Source == "RSP1" && _miBandAuto.Checked)
        {
            // On an RSP1 with automatic band centering, the center is recomputed for the new RTTY
            // setting.
            SetCenterKHz(AutoCenterKHz());     // band-based tune target as with the band change
        }
        RestartIfSdr();
    }

    /// <summary>Timer tick: moves the RTTY call events from the host into the ZB list.</summary>
    private void DrainRtty()
    {
        int n = 0;
        bool added = false;
        // The RTTY worker's center may differ from the host's. With the worker at 7,080,000 Hz and
        // the host at 7,050,000 Hz, 30,000 Hz is added to every mark offset.
        double off = _host.Rtty is { } rw ? rw.CenterHz - _host.CenterHz : 0;   // the RTTY worker may run on its own center
        RttyCallEvent ev = default;
        // At most 200 events are taken per tick so one tick's UI work stays bounded, and the rest
        // wait for the next tick. The count is tested before TryGetRttyEvent, so an event is never
        // dequeued and then dropped.
        while (n++ < 200 && _host.TryGetRttyEvent(out ev))
        {
            // ev.MarkHz is relative to the RTTY worker's center – shifted onto the ZB list's center.
            CallEntry? e = _callList.UpdateRtty(ev.Call, ev.MarkHz + off, ev.SnrDb, ev.Confirmed, ev.Cq, ev.CqWord,
                DateTime.UtcNow);
            // A null entry was not added to the list.
            if (e is not null) { e.FromVisible = true; added = true; }
        }
        if (added) { _view.RowsSoftChanged(); }      // RTTY line in the waterfall – also while paused
        PublishRttyText();
    }

    /// <summary>RTTY text strips into the waterfall – one snapshot per call, shifted onto the view's center.</summary>
    private void PublishRttyText()
    {
        if (!_settings.RttyEnabled) { _view.SetRttyChannels(null); return; }
        RttyWorker? w = _host.Rtty;
        if (w is null) { _view.SetRttyChannels(null); return; }
        double off = w.CenterHz - _host.CenterHz;          // RTTY worker on its own center
        var pub = w.Published;
        // No published channels clears the strips.
        if (pub.Count == 0) { _view.SetRttyChannels(null); return; }
        // With no offset the published list is passed as is. Otherwise each entry is copied with
        // its frequency shifted.
        _view.SetRttyChannels(off == 0 ? pub : pub.Select(s => s with { FrequencyHz = s.FrequencyHz + off }).ToList());
    }

    /// <summary>The globe button toggles the propagation map.</summary>
    private void BuildGlobe()
    {
        _btnGlobe.Click += (_, _) => TogglePropForecast(_cbBand.SelectedItem as string);
        _tip.SetToolTip(_btnGlobe, "Map: propagation forecast (ITU-R P.533) and ZB spots for this band (160 m … 10 m)");
        // the globe tone follows the band selection
        _cbBand.SelectedIndexChanged += (_, _) => UpdateGlobeTone();
        UpdateGlobeTone();
    }

    /// <summary>Left click on a callsign in the map: marks it (with a flash in the skimmer window).</summary>
    private void PropCallClicked(string call)
    {
        _speechCall = call;
        SetMapMark(call, flash: true);
        SetStatus("Map: RBN spots of " + call + ", last 15 min – ZB, RBN, or a right-click on the map clears them", 8);
    }

    /// <summary>Right click on a callsign in the map: marks it without a flash and looks it up.</summary>
    private void PropCallRightClicked(string call)
    {
        _speechCall = call;
        SetMapMark(call, flash: false);

        // A set override replaces the lookup entirely.
        if (PropLookupOverride is not null) { PropLookupOverride(call); return; }
        // BeginInvoke: the lookup form belongs to the UI thread.
        BeginInvoke(() => { if (!IsDisposed) { LookupCall(call); } });
    }

    /// <summary>Test hook: current map marker (may be null).</summary>
    internal string? TestMapMarkCall => _mapMarkCall;
    /// <summary>Sets or clears the callsign marker and hands it to the skimmer window.</summary>
    private void SetMapMark(string? call, bool flash)
    {
        // Blank input clears the mark. Otherwise it is stored trimmed and upper-cased.
        _mapMarkCall = string.IsNullOrWhiteSpace(call) ? null : call.Trim().ToUpperInvariant();
        if (_callForm is { IsDisposed: false } cf)
        {
            cf.MapMarkCall = _mapMarkCall;
            if (flash) { cf.FlashMapMark(); }
        }
    }

    /// <summary>Left click in a list: highlights the callsign in the map and brings it to the front. In the RBN view
    /// a callsign without CQ switches the map to the ZB view; otherwise the RBN lookup of the callsign is shown.</summary>
    private void ListCallClicked(string? call)
    {
        if (string.IsNullOrWhiteSpace(call)) { return; }
        call = call.Trim().ToUpperInvariant();
        // Clicking the call that is already marked clears the mark, and the highlight below still
        // happens.
        if (string.Equals(_mapMarkCall, call, StringComparison.OrdinalIgnoreCase)) { SetMapMark(null, false); }
        IMapStation? ms = MapStation;
        if (ms is null) { return; }
        // In the RBN view, a call without CQ switches the map to the ZB view and is counted in
        // RbnSkipped.
        if (ms.RbnView && !GaveCq(call))
        {
            ms.SwitchToZbCloseHours(); ms.HighlightCall = call; MapToFront();
            SetStatus("Map: " + call + " has not sent CQ/TEST – switched to ZB view", 5);
            RbnSkipped++;
            return;
        }
        ms.HighlightCall = call; MapToFront();
        // Does not reopen the lookup already shown for this call.
        if (ms.LookupShown && string.Equals(ms.CallRbnCall, call, StringComparison.OrdinalIgnoreCase)) { return; }
        ms.ShowLookupRbn(call, ms.SpotPlace(call));
    }

    /// <summary>
    /// Counts both a sent CQ and a heard CQ, with the call compared case-insensitively.
    /// </summary>
    private bool GaveCq(string call) =>
        _callList.Entries.Any(e => (e.Cq || e.CqHeard) && string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase));

    /// <summary>Test hook: clicks on callsigns without CQ that switched the map away from the RBN view.</summary>
    internal int RbnSkipped { get; private set; }
    internal void TestListCallClicked(string? call) => ListCallClicked(call);
    /// <summary>Test hook: map-to-front events.</summary>
    internal int TestMapFronts { get; private set; }
}
