using System.Diagnostics;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Rtty;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

// Source lifecycle, centre/band, window and settings helpers of the main window.
public sealed partial class MainForm
{
    // ------------------------------------------------------------------
    // Source lifecycle
    // ------------------------------------------------------------------

    /// <summary>Start/Stop: stops a running or starting source, otherwise starts the selected one.</summary>
    private void ToggleLive()
    {
        if (_sourceStarting || (_worker != null && !_sourceStopping))
        {
            StopAll();
            return;
        }
        var errors = new List<string>();
        var src = CreateLiveSource(errors);
        if (src == null)
        {
            if (errors.Count > 0)
            {
                string msg = string.Join("\n", errors);
                SetStatus(msg.Split('\n')[0], 20);
                MessageBox.Show(this, msg, "Start", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }
        _ = StartSourceAsync(src, true);
    }

    /// <summary>The source for the selected receiver with its current settings; null (with a reason
    /// in errors, or after the user cancelled a dialog) when none can be built.</summary>
    private ISampleSource? CreateLiveSource(List<string> errors)
    {
        try
        {
            double centerHz = _settings.SdrCenterKHz * 1000;
            switch ((SdrSourceChoice)_cbSource.SelectedIndex)
            {
                case SdrSourceChoice.SdrIq:
                    if (centerHz > 33_333_333)
                    {
                        errors.Add("SDR-IQ: only up to 30 MHz (HF). For 2 m choose source RTL-SDR.");
                        return null;
                    }
                    return new SdrIqSource(centerHz, EffectiveRate, _settings.SdrRfGainDb, _settings.SdrIfGainDb,
                        _settings.SdrSwapIq, SdrClockPlan());
                case SdrSourceChoice.RtlSdr:
                    return new RtlSdrSource(centerHz, EffectiveRate, _settings.RtlLoOffsetMHz * 1e6, _settings.RtlLoMinusRf,
                        _settings.RtlPpm, _settings.RtlGainTenthDb);
                case SdrSourceChoice.RspLocal:
                    if (!CheckSdrPlay(false, null, false)) return null;
                    return new Rsp1Source(centerHz, _settings.Rsp1Options());
                case SdrSourceChoice.Softrock:
                    return CreateSoftrockSource();
                default:
                    if (_cbDevice.SelectedItem is not DeviceItem dev)
                    {
                        errors.Add("No sound card selected (Settings → Receiver → Device).");
                        return null;
                    }
                    return new SoundcardSource(dev.Index, dev.Name, CurrentChannel);
            }
        }
        catch (Exception ex)
        {
            ZbLog.Error("MainForm.CreateLiveSource", ex);
            errors.Add("The source could not be opened: " + (SdrPlayApiProblem(ex) ?? ex).Message);
            return null;
        }
    }

    /// <summary>Starts src on the host after any queued start, stop or retune; returns the error text or
    /// null. showErrors: a failure is also shown in a message box.</summary>
    private async Task<string?> StartSourceAsync(ISampleSource src, bool showErrors)
    {
        _sourceStopping = false;
        _sourceStarting = true;
        _waitFirstFrame = true;
        _gotFrame = false;
        _waitStart = Stopwatch.StartNew();
        _btnStart.Text = "Wait";
        long generation = ++_sourceGeneration;
        var sens = CurrentSensitivity;
        bool blanker = _chkBlanker.Checked, txDet = _chkTx.Checked;
        double gain = _tbGain.Value;
        var previous = _sourceTask;
        var start = Task.Run(async () =>
        {
            try { await previous.ConfigureAwait(false); }
            catch (Exception ex) { ZbLog.Ignored("MainForm.StartSource.Previous", ex); }
            _host.Start(src, sens, blanker, txDet, gain);
        });
        _sourceTask = start;
        try
        {
            await start;
        }
        catch (Exception ex)
        {
            ZbLog.Error("MainForm.StartSource", ex);
            if (generation == _sourceGeneration) { _sourceStarting = false; EndWait(); StartStyle(false); _btnStart.Text = "Start"; }
            string msg = src.Name + ": " + (SdrPlayApiProblem(ex) ?? ex).Message;
            SetStatus("Start failed – " + msg, 30);
            if (showErrors && !IsDisposed) MessageBox.Show(this, msg, "Start", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return msg;
        }
        if (IsDisposed) return null;
        // Only one path may finish a pending start (the centre edit can do it as well).
        if (_sourceStarting && generation == _sourceGeneration) { _sourceStarting = false; AfterStart(); }
        return null;
    }

    /// <summary>The UI side of a started source: view mapping, monitor, I/Q output, start button.</summary>
    private void AfterStart()
    {
        var src = _host.Source;
        if (src == null) return;
        _sdrMode = _host.SdrMode;
        _sourceName = src.Name;
        _view.ShowKHz = _scope.ShowKHz = _sdrMode;
        // Calls keep their absolute frequency on the new base, as RetuneView keeps them.
        double dBase = (_sdrMode ? _host.CenterHz : 0) - _view.BaseHz;
        foreach (var e in _callList.Entries) e.FrequencyHz -= dBase;
        if (_sdrMode)
        {
            _view.BaseHz = _scope.BaseHz = _host.CenterHz;
            _view.MinHz = _scope.MinHz = -0.45 * src.SampleRate;
            _view.MaxHz = _scope.MaxHz = 0.45 * src.SampleRate;
            _view.CwRegion = _scope.CwRegion = BandPlan.RegionOf(_settings.CwRegion);
        }
        else
        {
            _view.BaseHz = _scope.BaseHz = 0;
            _view.MinHz = _scope.MinHz = double.IsNaN(_host.ViewMinHz) ? 0 : _host.ViewMinHz;
            _view.MaxHz = _scope.MaxHz = double.IsNaN(_host.ViewMaxHz) ? src.SampleRate / 2 : _host.ViewMaxHz;
        }
        _store.Clear();
        _textCleared.Clear();
        _view.Clear();
        ApplyViewMapping();
        _view.RowsChanged();
        UpdateScopeVisible();
        UpdateMonitor();
        UpdateIqOut();
        StartStyle(true);
        if (!_waitFirstFrame) _btnStart.Text = "Stop";
        SetStatus(src.Name + " running", 6);
        ZbLog.Info("Source", $"started: {src.Name}, {src.SampleRate:F0} Hz{(_sdrMode ? $", centre {_host.CenterHz / 1000:F1} kHz" : "")}");
        SyncTiles();
    }

    /// <summary>Stops receiving: queued after any running start or retune, UI at once.</summary>
    private void StopAll()
    {
        _sourceStarting = false;
        EndWait();
        _sourceStopping = true;
        long generation = ++_sourceGeneration;
        if (_monitor.Running) _monitor.Stop();
        if (_iqOut.Running) _iqOut.Stop();
        var previous = _sourceTask;
        var stop = Task.Run(async () =>
        {
            try { await previous.ConfigureAwait(false); }
            catch (Exception ex) { ZbLog.Ignored("MainForm.StopAll.Previous", ex); }
            _host.Stop();
        });
        _sourceTask = stop;
        _sdrMode = false;
        StartStyle(false);
        _btnStart.Text = "Start";
        _view.SetMonitorBand(double.NaN, double.NaN, 0, null);
        _stTx.Visible = false;
        UpdateRecButton();
        SyncTiles();
        stop.ContinueWith(t =>
        {
            if (t.Exception != null) ZbLog.Error("MainForm.StopAll", t.Exception.GetBaseException());
            try
            {
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(() => { if (generation == _sourceGeneration) _sourceStopping = false; UpdateRecButton(); }));
            }
            catch (InvalidOperationException ex) { ZbLog.Ignored("MainForm.StopAll.Done", ex); }
        }, TaskScheduler.Default);
    }

    /// <summary>The source reported a failure (already stopped by the event drain).</summary>
    private void OnSourceFailed(string message)
    {
        SetStatus("Source failed: " + message, 60);
        ZbLog.Info("Source", "failed: " + message);
        if (!IsDisposed && Visible)
            MessageBox.Show(this, message, "Receive stopped", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>SDR settings apply on a new start: a running SDR source is restarted.</summary>
    private void RestartIfSdr()
    {
        if (_worker == null || _sourceStopping || !_sdrMode) return;
        StopAll();
        ToggleLive();
    }

    /// <summary>Fills the sound-card list and keeps the stored device selected.</summary>
    private void LoadDevices()
    {
        List<(int Index, string Name)> devices;
        try { devices = SoundcardSource.GetDevices(); }
        catch (Exception ex)
        {
            ZbLog.Ignored("MainForm.LoadDevices", ex);
            devices = new();
        }
        _cbDevice.BeginUpdate();
        try
        {
            _cbDevice.Items.Clear();
            foreach (var (index, name) in devices) _cbDevice.Items.Add(new DeviceItem(index, name));
            int sel = devices.FindIndex(d => d.Name == _settings.DeviceName);
            if (sel < 0 && devices.Count > 0) sel = 0;
            if (sel >= 0) _cbDevice.SelectedIndex = sel;
        }
        finally { _cbDevice.EndUpdate(); }
        if (_cbChannel.Items.Count == 0) _cbChannel.Items.AddRange(new object[] { "Mix", "Left", "Right" });
        _cbChannel.SelectedIndex = Math.Clamp(_settings.ChannelSelect, 0, _cbChannel.Items.Count - 1);
    }

    /// <summary>While waiting for the first spectrum the start button blinks; after 15 s the wait is given up.</summary>
    private void BlinkWait()
    {
        if (!_waitFirstFrame || _waitStart == null) return;
        bool on = _waitStart.ElapsedMilliseconds / 500 % 2 == 0;
        _btnStart.Text = "Wait";
        _btnStart.BackColor = on ? Color.Gold : SystemColors.Control;
        if (_waitStart.Elapsed.TotalSeconds > 15)
        {
            EndWait();
            if (_worker != null) SetStatus("No spectrum from " + _sourceName + " yet – check the device", 20);
        }
    }

    /// <summary>Ends the wait state: the start button shows the running state again.</summary>
    private void EndWait()
    {
        bool was = _waitFirstFrame;
        _waitFirstFrame = false;
        _waitStart = null;
        if (!was) return;
        bool running = _worker != null && !_sourceStopping;
        _btnStart.Text = running ? "Stop" : "Start";
        StartStyle(running);
    }

    /// <summary>New text of the channel at the TRX line (NaN = none) goes to the transceiver's ticker.</summary>
    private void FeedTicker(double priorityHz)
    {
        var ticker = _rig.Ticker;
        if (ticker == null || _rig.Controller?.FrequencyHz is not { } trx) return;
        double off = _host.Rtty is { } rw ? rw.CenterHz - _host.CenterHz : 0;
        if (TickerAtTrx.Pick(priorityHz, _host.CwPublished, _host.Rtty?.Published, off) is not { } hit)
        {
            _tickerFeed.Reset();
            return;
        }
        string add = _tickerFeed.Next(hit.FeedId, hit.Text, hit.Total);
        if (add.Length > 0) ticker.Enqueue(add, trx);
    }

    /// <summary>Plays a WAV (audio) or I/Q file through the normal path.</summary>
    private void OpenFile(string? path = null)
    {
        if (path == null)
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Open WAV/I-Q file",
                Filter = "WAV files (*.wav)|*.wav|All files (*.*)|*.*",
                InitialDirectory = Directory.Exists(_settings.RecordFolder) ? _settings.RecordFolder : "",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            path = dlg.FileName;
        }
        string name = Path.GetFileName(path);
        StopAll();
        try
        {
            if (IqWavFile.ReadInfo(path).LooksLikeIq)
            {
                _ = StartSourceAsync(new IqFileSource(path), true);
                return;
            }
            var wav = WavFile.Read(path, CurrentChannel);
            var sens = CurrentSensitivity; bool blanker = _chkBlanker.Checked; double gain = _tbGain.Value;
            var previous = _sourceTask;
            var start = Task.Run(async () =>
            {
                try { await previous.ConfigureAwait(false); }
                catch (Exception ex) { ZbLog.Ignored("MainForm.OpenFile.Previous", ex); }
                _host.StartAudioFile(wav, name, sens, blanker, gain);
            });
            _sourceTask = start;
            start.ContinueWith(t => BeginInvoke(new Action(() =>
            {
                if (t.Exception != null) { SetStatus("File could not be played: " + t.Exception.GetBaseException().Message, 20); return; }
                _sourceStopping = false;
                _sdrMode = false;
                _sourceName = name;
                _view.ShowKHz = _scope.ShowKHz = false;
                foreach (var e in _callList.Entries) e.FrequencyHz += _view.BaseHz;   // absolute frequency kept (RetuneView)
                _view.BaseHz = _scope.BaseHz = 0;
                _view.MinHz = _scope.MinHz = _host.ViewMinHz;
                _view.MaxHz = _scope.MaxHz = _host.ViewMaxHz;
                ApplyViewMapping();
                StartStyle(true);
                _btnStart.Text = "Stop";
                SetStatus("File: " + name, 10);
            })), TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            ZbLog.Error("MainForm.OpenFile", ex);
            MessageBox.Show(this, ex.Message, "Open file", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Starts or stops the I/Q recording of the running SDR source.</summary>
    private void ToggleRecording()
    {
        if (_host.Recording != null)
        {
            _host.StopRecording();
        }
        else if (_worker == null || !_sdrMode)
        {
            SetStatus("I/Q recording: start an SDR source first", 8);
        }
        else
        {
            try { SetStatus("I/Q recording: " + Path.GetFileName(_host.StartRecording()), 10); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                SetStatus(ex.Message, 15);
            }
        }
        UpdateRecButton();
    }

    /// <summary>Recording item, status lamp and Rec. toggle follow the host's recorder.</summary>
    private void UpdateRecButton()
    {
        var rec = _host.Recording;
        bool on = rec != null;
        if (on != _recShown)
        {
            _recShown = on;
            _miRecord.Text = on ? "Stop I/Q recording" : "Start I/Q recording";
        }
        _stRec.Visible = on;
        if (rec != null) _stRec.Text = $" REC {TimeSpan.FromSeconds(rec.Seconds):mm\\:ss} ";
        UpdateRecToggle();
    }

    // ------------------------------------------------------------------
    // Centre and band
    // ------------------------------------------------------------------

    /// <summary>Centre for the band: the remembered manual centre, else the band-plan centre.</summary>
    private double DesiredCenterKHz() => SoftrockSelected
        ? SoftrockLoKHz
        : BandPlan.DesiredCenterKHz(BandPlan.Find(_settings.Band), CenterRate, _settings.BandManualCenterKHz);

    /// <summary>Enter in the centre box: the typed value is taken as one tuning step.</summary>
    private void CommitCenterEdit()
    {
        decimal v = _numCenter.Value;   // reading Value parses the typed text and raises ValueChanged
        _numCenter.Select(0, _numCenter.Text.Length);
        SetStatus($"SDR center {v:#,##0.0} kHz", 4);
    }

    /// <summary>Drops the band's manual centre and goes back to the automatic centre.</summary>
    private void ResetCenterToAuto()
    {
        _settings.ClearManualCenter(_settings.Band);
        _settings.CenterFromBand = true;
        _settings.Save();
        SyncAutoMenu();
        SetCenterKHz(DesiredCenterKHz());
        SetStatus($"SDR center automatic: {_settings.SdrCenterKHz:#,##0.0} kHz (band {_settings.Band})", 6);
    }

    /// <summary>A centre typed by the user is kept for the band and ends the automatic centre.</summary>
    private void RememberManualCenter(double khz)
    {
        if (!SdrSelected || SoftrockSelected) return;
        _settings.SetManualCenter(_settings.Band, khz);
        _settings.CenterFromBand = false;
        SyncAutoMenu();
    }

    /// <summary>"Center from band" shows whether the automatic centre applies (no handler run).</summary>
    private void SyncAutoMenu()
    {
        bool auto = _settings.CenterFromBand && !_settings.TryManualCenter(_settings.Band, out _);
        if (_miBandAuto.Checked == auto) return;
        _syncingAuto = true;
        try { _miBandAuto.Checked = auto; }
        finally { _syncingAuto = false; }
    }

    /// <summary>A click tune in SDR mode: the decoder window moves to the target now (the centre when it
    /// lies outside the received span), the TRX follows; the TRX reading is stale until it arrives.</summary>
    private void SdrFirst(double rf, long hz, string what)
    {
        _pendingTune = (hz, DateTime.UtcNow + QsoDraft.PendingWait);
        if (!_sdrMode) return;
        var src = _host.Source;
        if (src is { CanTune: true } && !SoftrockSelected
            && SdrCenterFollow.Target(hz, _host.CenterHz, src.SampleRate, _settings.Band, BandPlan.RegionOf(_settings.CwRegion)) is { } c)
        {
            SetCenterKHz(c / 1000.0);
            CatLog($"{what}: SDR center → {c / 1000.0:0.0} kHz for TRX {FreqDisplay.KHzFull(hz)} kHz");
            return;
        }
        double rel = rf - _view.BaseHz;
        if (rel >= _view.MinHz && rel <= _view.MaxHz) _view.CenterOn(rel);
    }

    /// <summary>True while an own tune is pending and the TRX still reports another frequency.</summary>
    private bool TrxReadStale(long trxHz)
    {
        if (_pendingTune is not { } p) return false;
        if (DateTime.UtcNow > p.since || Math.Abs(trxHz - p.hz) <= QsoDraft.PendingToleranceHz)
        {
            _pendingTune = null;
            return false;
        }
        return true;
    }

    // ------------------------------------------------------------------
    // Window and settings
    // ------------------------------------------------------------------

    /// <summary>Everything of the window that is kept on exit.</summary>
    private void SaveWindow()
    {
        StoreMainGeometry();
        _settings.Save();
    }

    /// <summary>Stores position, size and maximized state of the main window.</summary>
    private void SaveWindowBounds()
    {
        StoreMainGeometry();
        _settings.Save();
    }

    /// <summary>Columns of the decoder table (Freq, WPM, SNR, Q, Text).</summary>
    private void SetupGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.Font = new Font("Consolas", 9.5f);
        DataGridViewTextBoxColumn Col(string name, string header, int width, bool fill = false) => new()
        {
            Name = name, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable,
            AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
        };
        _grid.Columns.AddRange(Col("Freq", "Freq", 90), Col("Wpm", "WPM", 45), Col("Snr", "SNR", 45), Col("Q", "Q", 45),
            Col("Text", "Text", 400, true));
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Tag is double hz) ClickTune(hz, "Table", null);
        };
    }

    /// <summary>Tells about problems found while loading the settings file.</summary>
    private void ShowSettingsProblems()
    {
        if (AppSettings.LoadProblem is not { Length: > 0 } problem) return;
        ZbLog.Info("Settings", problem.Replace("\n", " "));
        SetStatus(problem.Split('\n')[0], 30);
        MessageBox.Show(this, problem, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>Asks for the station data (callsign, locator …).</summary>
    private void AskStation()
    {
        using var dlg = new StationSetupForm(_settings);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.OwnCall = dlg.Call; _settings.MyLocator = dlg.Locator;
        _settings.Save();
    }

    private void ShowAbout()
    {
        using var dlg = new AboutForm(Version);
        dlg.ShowDialog(this);
    }

    /// <summary>Clears the decoded text: the channels show only what is decoded from now on.</summary>
    private void ClearText()
    {
        foreach (var c in _host.CwPublished) _textCleared[c.Id] = c.TextTotal;
        foreach (DataGridViewRow row in _grid.Rows) row.Cells["Text"].Value = "";
        _store.Clear(_textCleared);
        _view.RowsChanged();
        _trxLine.SetContent("", "", "");
        SetStatus("Text cleared", 3);
    }

    /// <summary>Text of a channel without the part before the last "Clear text" (its visible tail).</summary>
    private string VisibleText(ChannelSnapshot c)
    {
        string t = c.Text ?? "";
        if (_textCleared.TryGetValue(c.Id, out long at))
        {
            long drop = at - (c.TextTotal - t.Length);
            t = drop >= t.Length ? "" : drop > 0 ? t.Substring((int)drop) : t;
        }
        return RttyTextView.VisibleText(t);
    }

    /// <summary>Double-click on a spot: tune the TRX to it.</summary>
    private void SpotDoubleClicked()
    {
        if (_spotList.SelectedItem is not SpotItem it) return;
        double rf = it.Spot.FrequencyKHz * 1000;
        if (_sdrMode)
        {
            ClickTune(rf - _host.CenterHz, "Spot", it.Spot.Call);
            return;
        }
        var rig = _rig.Controller;
        if (rig is not { Connected: true })
        {
            SetStatus("Tuning not possible: TRX disconnected", 8, true);
            return;
        }
        long hz = RigTuning.SignalToTrx(rf, Convention, _settings.CwPitchHz, EffReverse);
        _pendingTune = (hz, DateTime.UtcNow + QsoDraft.PendingWait);
        rig.RequestTune(hz, RigMode);
        SetStatus($"Spot {it.Spot.Call} {RigController.FormatKHz(rf)} kHz …", 4, true);
    }

    /// <summary>S-meter calibrations are kept per receiver (and its serial or device name).</summary>
    private string MeterDeviceKey() => _settings.Source + ((SdrSourceChoice)_cbSource.SelectedIndex switch
    {
        SdrSourceChoice.SdrIq => "/" + _settings.SdrIqLastSerial,
        SdrSourceChoice.RspLocal => "/" + _settings.Rsp1LastSerial,
        SdrSourceChoice.Softrock => "/" + _settings.SoftrockDevice,
        SdrSourceChoice.SoundCard => "/" + _settings.DeviceName,
        _ => "",
    });

    /// <summary>Width of a toggle button for text in the toggle font.</summary>
    private int TextWidth(string text) => TextRenderer.MeasureText(text, _chkTxt.Font).Width + this.LogicalToDeviceUnits(12);

    /// <summary>Keeps a changed monitor setting.</summary>
    private void Remember() => _settings.Save();

    /// <summary>The globe button is lit for the bands the propagation map covers (160 m … 10 m).</summary>
    private void UpdateGlobeTone()
    {
        bool covered = _cbBand.SelectedItem is string band && PropZb.BandIndex(band) >= 0;
        _btnGlobe.Enabled = covered;
        _btnGlobe.Invalidate();
    }

    /// <summary>LoTW fetch and callsign lookup for the logbook window.</summary>
    private void HookLogbookForm(LogbookForm f)
    {
        f.LotwAutoDue = () => _settings.QslLotwAutoFetch && _logDb != null && _lotwDl != null
            && LotwDownload.NotReady(QslAccessNow()) == null && LotwDownload.Due(_logDb, DateTime.UtcNow);
        f.LotwFetch = async auto =>
        {
            var a = QslAccessNow();
            if (LotwDownload.NotReady(a) is { } notReady) return notReady;
            if (_logDb == null || _lotwDl == null) return "LoTW fetch: the logbook is not open";
            var o = await _lotwDl.RunAsync(_logDb, a, DateTime.UtcNow);
            ZbLog.Info("LoTW", (auto ? "auto: " : "") + o.Message);
            return o.Message;
        };
        f.QslLookup = call => _lookup != null
            ? _lookup.LookupAsync(call)
            : Task.FromResult(new LookupResult(call, "", Error: "No callsign lookup set up (Setup → Callsign lookup)"));
    }

    /// <summary>Monthly cty.dat update into dir, then the country list is reloaded from there.</summary>
    private async Task DoCtyUpdateAsync(string dir)
    {
        if (CtyUpdate.SourceUrl is not { Length: > 0 } url || _qslHttp == null) return;
        try
        {
            byte[] data = await _qslHttp.GetByteArrayAsync(url).ConfigureAwait(false);
            Directory.CreateDirectory(dir);
            string tmp = Path.Combine(dir, "cty.dat.tmp"), dst = Path.Combine(dir, "cty.dat");
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, dst, true);
            Cty.DownloadDir = dir;
            Cty.Reload();
            ZbLog.Info("CTY", $"cty.dat updated ({data.Length} bytes)");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            ZbLog.Ignored("CTY.Update", ex);
        }
    }

    /// <summary>Settings-dialog filter: all entries of one category.</summary>
    private static Func<string, string, bool> P(string category) => (c, _) => c == category;

    /// <summary>Settings-dialog filter: the named entries.</summary>
    private static Func<string, string, bool> ByName(string[] names) => (_, n) => names.Contains(n);

    // ------------------------------------------------------------------
    // Host wrappers
    // ------------------------------------------------------------------

    private void ClickTune(double engineHz, string what, string? call) => TuneToSignal(engineHz, what, call);

    private double? SignalRf(double hz) => _host.SignalRf(hz);

    /// <summary>(Re)starts TRX control; an error is shown, the Paragon tag request is hooked.</summary>
    private void StartRig()
    {
        string? err = _host.StartRig();
        if (err != null)
        {
            SetStatus("TRX: " + err, 20, true);
            ZbLog.Info("TRX", err);
        }
        HookParagonTag();
        _stTrx.Text = err != null ? "TRX: error" : _rig.Controller == null ? _rig.StatusLine().text
            : "TRX: " + (_rig.Controller.Connected ? "connected" : "connecting …");
    }
}
