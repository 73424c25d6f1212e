using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NAudio.Wave;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>Main window.</summary>
public sealed partial class MainForm : Form
{
    private bool _srcSwitch;

    private void OpenSettings(string? title = null, Func<string, string, bool>? filter = null,
        Func<string, string>? categoryDisplay = null)
    {
        TipGuard.QuietAll();
        // Cancelling leaves the settings unchanged and restarts nothing.
        using var dlg = new SettingsDialog(_settings, title, filter, categoryDisplay); if (dlg.ShowDialog(DialogOwner()) != DialogResult.OK) { return; }
        dlg.ApplyTo(_settings);
        _miStats.Checked = _settings.RenderStatsChosen && _settings.ShowRenderStats;
        _host.ApplyDecoderSetting();
        ApplyCwRegion();
        SyncRegionCombo();
        // Saved before the rig, telnet and spot services are restarted with the new values.
        _settings.Save();
        // Index 1 is the classic decoder and index 0 the other.
        _cbDecoder.SelectedIndex = StoredUi.IsClassic(_settings.CwDecoder) ? 1 : 0;
        ShowDecoderButton();
        StartRig();
        StartTelnet();
        _host.ApplySpotSettings();
        UpdateIqOut();
        ApplySpeech();
        N1mmCheckNow();
    }

    private void StartTelnet()
    {
        var err = _host.StartTelnet();
        if (err != null)
            MessageBox.Show(this, err, "Telnet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        var uerr = _host.StartUdpSpots();
        if (uerr != null)
            MessageBox.Show(this, uerr, "UDP-Spots", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        RebuildLookup();
    }

    private void DrainSpots()
    {
        int n = 0; Spot s;
        // At most 50 spots are taken per call so a burst cannot stall the UI thread. The rest wait
        // for the next drain.
        while (n++ < 50 && _host.TryGetSpot(out s))
        {
            _spotList.Items.Insert(0, new SpotItem(s,
                SpotFormatter.Format(s, _settings.OwnCall + "-#")));
            // Spots are inserted at the top, so trimming from the end drops the oldest and holds
            // the list at 500 entries.
            while (_spotList.Items.Count > 500) { _spotList.Items.RemoveAt(_spotList.Items.Count - 1); }
        }
    }

    private void DrainEvents()
    {
        while (_uiActions.TryDequeue(out var a))
        {
            a();
        }

        int n = 0;
        while (n++ < 50 && _host.TryGetEvent(out var e))
        {
            switch (e.Kind)
            {
                case HostEventKind.Status:
                    SetStatus(e.Text, e.Value, e.Flag);
                    break;
                case HostEventKind.SourceFailed:
                    // The source-failure event carries the source generation in Value. A failure
                    // reported by an earlier, already replaced source is ignored.
                    if (e.Value != _host.SourceGeneration)
                    {
                        break;
                    }

                    StopAll();
                    // OnSourceFailed is queued with BeginInvoke, so it runs after this drain loop
                    // has returned rather than inside it.
                    BeginInvoke(new Action(() => OnSourceFailed(e.Text)));
                    break;
                case HostEventKind.RecordingStopped:
                    UpdateRecButton();
                    SetStatus(e.Text, 20);
                    break;
                case HostEventKind.TelnetStartStop:
                    // Start only when nothing runs and stop only when something runs, so a
                    // repeated telnet START or STOP does nothing.
                    if (e.Flag && _worker == null) ToggleLive();
                    else if (!e.Flag && _worker != null) StopAll();
                    SetStatus("Telnet: SKIMMER/" + (e.Flag ? "START" : "STOP"));
                    break;
                case HostEventKind.TelnetLoFreq:
                    if (!SdrSelected) { SetStatus("Telnet SKIMMER/LO_FREQ: only with source SDR-IQ", 10); break; }
                    if (SoftrockSelected) { SetStatus("Telnet SKIMMER/LO_FREQ: Softrock LO is fixed (Settings → Receiver → Softrock …)", 10); break; }
                    _miBandAuto.Checked = false;
                    SetCenterKHz(e.Value / 1000.0);
                    SetStatus($"Telnet: SKIMMER/LO_FREQ → SDR center {e.Value / 1000.0:F1} kHz");
                    break;
                case HostEventKind.TelnetStatus:
                    // Telnet SKIMMER/STATUS → highlight the call colored by reason (DUPE, NEWCTY, BNDCTY, NOTCFM)
                    bool lateStatus = e.Code == "DUPE" || e.Code == "NEWCTY"
                        || e.Code == "BNDCTY" || e.Code == "NOTCFM";
                    if (lateStatus)
                    {
                        _callStatus[e.Call] = e.Code;
                    }
                    else
                    {
                        // Any other reason clears the call's earlier status, so its highlight
                        // falls back to the CQ or quality color.
                        _callStatus.Remove(e.Call);
                    }

                    // The view gets its own copy with case-insensitive lookup. Later edits to
                    // _callStatus reach it only with the next STATUS line.
                    _view.CallStatus = new Dictionary<string, string>(
                        _callStatus, StringComparer.OrdinalIgnoreCase);
                    break;
            }
        }
    }

    private void ToneGuardTick()
    {
        // Re-assert status only when it still shows our muting
        // message or is empty, so it never clobbers another status.
        if (_monitor.MutedByTx && (_srcStatus.Length == 0 || _srcStatus == ToneMutedText))
        {
            // Shown for 1 s and renewed each tick while muted, so it disappears about a second
            // after muting ends.
            SetStatus(ToneMutedText, 1, false);
        }

        // Everything below runs only every 20th tick.
        if (_tick % 20 != 0)
        {
            return;
        }

        var g = _monitor.GuardCounts;
        // Tuple equality compares all four counters, so any change counts.
        if (g == _guardLogged || DateTime.Now - _guardLogAt < TimeSpan.FromSeconds(10))
        {
            return; // only when something changed, at most every 10 s
        }

        _guardLogged = g; _guardLogAt = DateTime.Now;
        ZbLog.Info("Audio watchdog", $"Tone muted: TX detected {g.Item1}×, releases after 2 s {g.Item2}, forced releases after 20 s {g.Item3}, noise floor relearned {g.Item4}× (TX det. {(_monitor.TxGuard ? "on" : "off")})");
    }

    private void SetStatus(string text, double seconds = 8, bool trx = false)
    {
        _srcStatus = text;
        // The status stays visible until this time unless another SetStatus replaces it.
        _srcStatusUntil = DateTime.Now.AddSeconds(seconds);
        _srcStatusTrx = trx;
    }

    // Calls keep their absolute frequency: their offsets move by the retune. Within the
    // same band and a shift smaller than the span the view is shifted; otherwise it is cleared.
    private void RetuneView(double oldBase, double oldRel, BandPlan.Band? oldBand, double newBase)
    {
        double dBase = newBase - oldBase;
        BandPlan.Band? newBand = BandPlan.ForFrequency(newBase);
        // Shift only when a previous base exists (0 means none yet), the retune is smaller than
        // the visible span, and the band is unchanged.
        bool shift = oldBase > 0 && Math.Abs(dBase) < (_view.MaxHz - _view.MinHz)
                     && oldBand == newBand;
        _store.Clear();                                      // old bucket keys are meaningless
        // Example: a call at offset +1,500 Hz on base 7,010,000, retuned to 7,012,000, gives dBase
        // 2,000 and offset −500. It stays at 7,011,500 Hz.
        foreach (var e in _callList.Entries) { e.FrequencyHz -= dBase; }
        if (!double.IsNaN(_selHz)) { _selHz -= dBase; }
        _selRow = null;
        if (shift)
        {
            _view.ShiftBase(dBase);
            _scope.ShiftBase(dBase);
        }
        else
        {
            _view.BaseHz = newBase;
            _scope.BaseHz = newBase;
            _view.Tuning = true;
            _view.Clear();
            _scope.Clear();
            SelectSignal(null, double.NaN);
        }
        // Set again after both branches, so the base equals newBase whichever path ran.
        _view.BaseHz = newBase;
        _scope.BaseHz = newBase;

        if (oldBand != newBand)
        {
            // another band: span and center per band
            ApplyViewMapping();
        }
        else
        {
            // same band: keep the span and center the view on the previous center
            // if it is still inside the view
            _view.SetSpanPreset(Math.Clamp(_settings.SpanKHz, 3.0, 15.0) * 1000, ReferenceHeight);
            // If the previous center offset is outside the new view range, center on offset 0, the
            // base frequency.
            _view.CenterOn(oldRel >= _view.MinHz && oldRel <= _view.MaxHz ? oldRel : 0);
        }
        _view.RowsChanged();
    }

    // Automatic source choice per band: from 50 MHz up the RTL-SDR, below 28 MHz
    // back from the RTL-SDR to the SDR-IQ. Returns true if it switched.
    private bool AutoSourceForBand(BandPlan.Band b)
    {
        if (SoftrockSelected)
        {
            return false; // Softrock: fixed LO, adjust source/frequency manually
        }

        // 2 is the RTL-SDR and 1 the SDR-IQ. A band starting at 50 MHz or higher wants the
        // RTL-SDR. A band ending below 28 MHz wants the SDR-IQ, but only when the RTL-SDR is
        // selected. Every other case (−1) keeps the current source.
        int want = b.StartHz >= 50_000_000 ? 2 : b.EndHz < 28_000_000 && RtlSelected ? 1 : -1;
        if (want < 0 || _cbSource.SelectedIndex == want)
        {
            return false;
        }

        // The flag makes RememberSourceBand and SourceBandSwitch, reached through the selection
        // change, return early. finally clears it even if a handler throws.
        _srcSwitch = true;
        try { _cbSource.SelectedIndex = want; } finally { _srcSwitch = false; }
        SetStatus($"Band {b.Name}: source {(want == 2 ? "RTL-SDR" : "SDR-IQ")} (automatic)");
        return true;
    }

    private void RememberSourceBand(string? source = null)
    {
        if (_srcSwitch)
        {
            return; // side effect of the automatic switch, not a manual choice
        }

        double khz = _settings.SdrCenterKHz;
        // RTL-SDR only without a LO offset

        bool rtl = (source != null ? source == "RTL-SDR" : RtlSelected);
        bool iq = (source != null ? source == "SDR-IQ" : SdrIqSelected);

        // Stored centers are in kHz: 144,050 kHz × 1000 = 144,050,000 Hz. The RTL-SDR remembers
        // only centers of at least 24 MHz without a LO offset. The SDR-IQ remembers only centers
        // up to 30 MHz.
        if (rtl && _settings.RtlLoOffsetMHz == 0 && khz * 1000 >= 24_000_000)
        {
            _settings.RtlBand = _settings.Band; _settings.RtlCenterKHz = khz;
        }
        else if (iq && khz * 1000 <= 30_000_000)
        {
            _settings.SdrIqBand = _settings.Band; _settings.SdrIqCenterKHz = khz;
        }
    }

    // Source change: when the center is outside the range of the new source, switch to
    // the band and center last used with that source.
    private void SourceBandSwitch()
    {
        if (_srcSwitch)
        {
            return;
        }

        double khz = _settings.SdrCenterKHz;
        string? band = null; double center = 0; string what = "";
        if (RtlSelected && ApplyRtlStart())
        {
            return;
        }

        if (RtlSelected && _settings.RtlLoOffsetMHz == 0 && khz * 1000 < 24_000_000)
        {
            // If the remembered RTL band or center is not at least 24 MHz, fall back to "2 m" at
            // 144,050 kHz.
            band = BandPlan.Bands.Any(b => b.Name == _settings.RtlBand && b.StartHz >= 24_000_000)
                ? _settings.RtlBand : "2 m";
            center = _settings.RtlCenterKHz * 1000 >= 24_000_000 ? _settings.RtlCenterKHz : 144050; what = "RTL-SDR (no mixer)";
        }
        else if (SdrIqSelected && khz * 1000 > 30_000_000)
        {
            band = BandPlan.Bands.Any(b => b.Name == _settings.SdrIqBand && b.EndHz <= 30_000_000)
                ? _settings.SdrIqBand : BandPlan.Default.Name;
            // A stored SDR-IQ center of 0 means none was remembered. The band center is then
            // computed and divided by 1000 to get kHz.
            center = _settings.SdrIqCenterKHz > 0 && _settings.SdrIqCenterKHz * 1000 <= 30_000_000
                ? _settings.SdrIqCenterKHz : BandPlan.CenterFor(BandPlan.Find(band), CenterRate, 1000) / 1000;
            what = "SDR-IQ";
        }

        if (band == null)
        {
            return;
        }

        _srcSwitch = true;
        try
        {
            int i = _cbBand.Items.IndexOf(band);
            if (i >= 0 && _cbBand.SelectedIndex != i)
            {
                _cbBand.SelectedIndex = i;
            }

            if (!_miBandAuto.Checked)
            {
                SetCenterKHz(center); // under auto the auto band determines the center
            }
        }
        finally { _srcSwitch = false; }
        SetStatus($"{what}: band {band}, {_settings.SdrCenterKHz:#,##0.0} kHz (last used with this source)");
    }

    // also for telnet LO_FREQ
    private void SetCenterKHz(double khz)
    {
        if (SoftrockSelected)
        {
            khz = SoftrockLoKHz; // fixed LO
        }

        // Rounded to 0.1 kHz (7,012.345 → 7,012.3) and clamped first, because NumericUpDown.Value
        // throws outside Minimum..Maximum.
        var v = (decimal)Math.Clamp(Math.Round(khz, 1), (double)_numCenter.Minimum, (double)_numCenter.Maximum);
        _settings.SdrCenterKHz = (double)v;
        _centerProgrammatic = true; // no source switch from this by-code change
        try { if (_numCenter.Value != v) { _numCenter.Value = v; } }
        finally { _centerProgrammatic = false; }
    }

    // Attention: do NOT call RowsChanged here; the caller ends with RowsChanged
    private void ApplyViewMapping()
    {
        if (_sdrMode)
        {
            _view.SetSpanPreset(Math.Clamp(_settings.SpanKHz, 3.0, 15.0) * 1000, ReferenceHeight);
            double trx = _view.BaseHz;
            double target;
            if (!double.IsNaN(_view.TrxLineHz))
            {
                // TRX line known: center on it
                target = _view.TrxLineHz;
            }
            else
            {
                // otherwise on the CW segment of the band inside the view
                var b = BandPlan.ForFrequency(trx) ?? BandPlan.Find(_settings.Band);
                var seg = BandPlan.CwSegments.FirstOrDefault(
                    sg => sg.StartHz >= b.StartHz - 1 && sg.StartHz <= b.EndHz);
                // Midpoint of the part of the segment that is visible, as an offset from the base.
                // Example: base 7,050,000, view ±96,000 and segment 7,000,000–7,040,000 give
                // target (7,000,000 + 7,040,000)/2 − 7,050,000 = −30,000 Hz.
                target = seg != null ? (Math.Max(seg.StartHz, trx + _view.MinHz)
                                      + Math.Min(seg.EndHz, trx + _view.MaxHz)) / 2 - trx : 0;
            }
            _view.CenterOn(target);
        }
        else
        {
            _view.SetHzPerPixel(_settings.AudioHzPerPixel);
            _view.CenterOn(_settings.CwPitchHz);
            PresetSdrView();
        }
    }

    /// <summary>SDR source selected but not running: preset the view to the full span around
    /// the stored center (kHz scale, CW region shading) and center it on the band's CW segment.</summary>
    private void PresetSdrView()
    {
        // Only for a selected, stopped SDR other than the Softrock. A running source or audio file
        // sets the view itself.
        if (!SdrSelected || SoftrockSelected || _sdrMode || _host.Running) { return; }
        double rate = CenterRate, ctr = _settings.SdrCenterKHz * 1000;
        _view.ShowKHz = true; _scope.ShowKHz = true;
        _view.BaseHz = ctr; _scope.BaseHz = ctr;
        _view.CwRegion = _scope.CwRegion = BandPlan.RegionOf(_settings.CwRegion);   // IARU region shading in full span
        // Full span is ±45 % of the rate. A rate of 192,000 gives −86,400 to +86,400 Hz.
        _view.MinHz = _scope.MinHz = -0.45 * rate; _view.MaxHz = _scope.MaxHz = 0.45 * rate;
        _view.SetSpanPreset(Math.Clamp(_settings.SpanKHz, 3.0, 15.0) * 1000, ReferenceHeight);
        // center the view on the CW segment of the band
        var b = BandPlan.ForFrequency(ctr) ?? BandPlan.Find(_settings.Band);
        var seg = BandPlan.CwSegments.FirstOrDefault(
            sg => sg.StartHz >= b.StartHz - 1 && sg.StartHz <= b.EndHz);
        _view.CenterOn(seg != null ? (Math.Max(seg.StartHz, ctr + _view.MinHz)
                     + Math.Min(seg.EndHz, ctr + _view.MaxHz)) / 2 - ctr : 0);
        UpdateScopeVisible();
    }

    internal (bool ShowKHz, double BaseHz, double MinHz, double MaxHz, double TopDb, double BottomDb) TestSdrViewPreset
        => (_view.ShowKHz, _view.BaseHz, _view.MinHz, _view.MaxHz, _view.Window.TopHz, _view.Window.BottomHz);

    private int ReferenceHeight
    {
        get
        {
            int screen = Screen.FromControl(this).WorkingArea.Height;
            // Working-area height less 190 px, but never below DockedCallListWidth.
            return Math.Max(DockedCallListWidth, screen - 190);
        }
    }

    private void UpdateScopeVisible()
    {
        bool v = _chkScope.Checked && (_sdrMode || SdrSelected);
        if (_scope.Visible != v) { _scope.Visible = v; }
        if (_scopeSplit.Visible != v) { _scopeSplit.Visible = v; }
    }

    private void LoadScp(string? path)
    {
        if (MarkedCalls.Path == null)
        {
            EnableMarked();   // always load the watch list, also without the N1MM export path
        }

        // Read the files on a background thread. The N1MM installation paths
        // can live on other drives where a disconnected drive blocks a synchronous file access
        // for seconds — on the UI thread that froze the GUI at start.
        string exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string scpSetting = _settings.N1mmScpFile ?? "";
        _ = Task.Run(() =>
        {
            // MASTER.DTA: path from the setting or from the candidate paths
            string? path2 = !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path
                : ScpDatabase.CandidatePaths(exeDir).FirstOrDefault(File.Exists);
            // N1MM master.scp: "-" = off, chosen file, or auto-search
            string? scp = scpSetting == "-" ? null
                : !string.IsNullOrWhiteSpace(scpSetting) ? (File.Exists(scpSetting) ? scpSetting : null)
                : ScpDatabase.N1mmScpPaths().FirstOrDefault(File.Exists);
            ScpDatabase? db = null; string? err = null;
            // With neither file found, db stays null and the status shows both as missing.
            if (path2 != null || scp != null)
            {
                try
                {
                    db = ScpDatabase.LoadAll(path2, scp);
                }
                catch (Exception ex)
                {
                    // not readable: try MASTER.DTA alone
                    err = ex.Message;
                    try
                    {
                        // The retry drops master.scp. err keeps the first failure's message even
                        // when the retry succeeds.
                        db = ScpDatabase.LoadAll(path2, null);
                    }
                    catch (Exception ex2)
                    {
                        ZbLog.Ignored("LoadScp", ex2);
                    }
                }
            }

            // ScpDatabase.Current and the status bar are updated only on the UI thread. The file
            // reads above stay off it.
            BeginInvoke(new Action(() =>
            {
                ScpDatabase.Current = db;
                // db.Count covers MASTER.DTA only. A database loaded from master.scp alone has
                // Count 0.
                bool hasDta = db != null && db.Count > 0;
                _stScp.Text = hasDta ? "" : db != null ? "⚠ MASTER.DTA missing (master.scp only)"
                                                       : "⚠ MASTER.DTA missing";
                string detail = db == null ? ""
                    : (hasDta ? $"MASTER.DTA: {db.Source} ({db.Count:N0} callsigns)\n" : "MASTER.DTA: not found\n")
                      + $"Watch list: {MarkedCalls.Path} ({MarkedCalls.All.Count:N0} callsigns)\n"
                      + (db.ScpCount > 0 ? $"master.scp (N1MM): {db.ScpSource} ({db.ScpCount:N0} callsigns)\n" : "master.scp (N1MM): not found\n");
                _stScp.ToolTipText = db != null
                    ? "Reliable (green, spotted) = callsign in one of the three sources, checked in this order:\n" + detail
                      + "Light blue = decoded, gray = unreliable (neither is spotted).\nClick: choose another MASTER.DTA or master.scp"
                    : (err != null ? "SCP file not readable: " + err + "\n" : "No MASTER.DTA / MASTER.SCP found (beside the program, in the folder above, N1MM, Win-Test, WriteLog).\n") + "Click: choose a file";
                if (err != null) { ZbLog.Info("SCP", "File not readable: " + err); }
                ZbLog.Info("SCP", db == null ? "no source found"
                    : $"MASTER.DTA {(hasDta ? db.Source + $" ({db.Count})" : "fehlt")}, master.scp {(db.ScpCount > 0 ? db.ScpSource + $" ({db.ScpCount})" : "fehlt")}");
                _view.RowsChanged();
            }));
        });
    }

    /// <summary>N1MM-compatible callsign file (File menu / SCP status bar)</summary>
    private void ChooseScpFile()
    {
        using var dlg = new OpenFileDialog();
        dlg.Title = "Choose a Super Check Partial file";
        dlg.Filter = "MASTER.DTA or N1MM master.scp (*.dta;*.scp)|*.dta;*.scp|All files (*.*)|*.*";
        string? cur = ScpDatabase.Current?.Source;
        if (cur is { Length: > 0 })
        {
            dlg.InitialDirectory = Path.GetDirectoryName(cur)!;
        }

        if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
        // The file's content decides which setting it replaces. LoadScp reads N1mmScpFile itself,
        // so both kinds reload.
        if (ScpDatabase.IsScpText(dlg.FileName)) { _settings.N1mmScpFile = dlg.FileName; }
        else { _settings.ScpFile = dlg.FileName; }
        _settings.Save();
        LoadScp(_settings.ScpFile);
    }

    /// <summary>Color for a call: manual color, then the status from a telnet STATUS line, then orange
    /// for a CQ call (when cqFirst), else the color of its quality.</summary>
    internal Color CallColor(CallEntry e, bool cqFirst)
    {
        if (e.Manual) { return _manualColor; }
        if (_callStatus.TryGetValue(e.Call, out var status))
        {
            // Color.Empty as the fallback lets an unknown status code fall through to the CQ and
            // quality colors.
            var c = SkimmerView.StatusColor(status, Color.Empty);
            if (!c.IsEmpty)
            {
                return c; // DUPE, NEWCTY, BNDCTY, NOTCFM (telnet STATUS)
            }
        }

        if (cqFirst && e.Cq)
        {
            return Color.FromArgb(0xFF, 0xAA, 0x3C); // CQ: orange
        }

        var qc = SkimmerView.CallColorOf(e.Call, e.Quality, null);
        // A quality without its own color is shown in the uncertain color.
        return qc.IsEmpty ? SkimmerView.UncertainCallColor : qc;
    }

    // call markers for the band scope
    private IEnumerable<(double Hz, string Call, bool Cq, Color Color, string Tag)> ScopeMarkers()
    {
        // ToList evaluates the colors now, so the markers reflect call status at this moment, not
        // when enumerated.
        return _callList.Entries.Select(e => (e.FrequencyHz, e.Call, e.Cq,
            CallColor(e, true), SkimmerView.QualityText(e.Quality, e.Call))).ToList();
    }
}
