/*
 * Connects the main form to the logbook database, QSL upload services, radio-frequency following
 * for the QSO form, the UP call resolver and background propagation precomputation. The Setup
 * methods run once, attach timers and event handlers, and return early under NoSave before any
 * file work. Later work starts from user events: a saved QSO is inserted into _logDb, then
 * StartUploads runs background tasks whose results reach the UI thread through UiPost. The methods
 * share _logDb and _logDbProblem, the _qsl uploader, the _uploads task list and _propBg. The
 * internal Test members expose this state to headless tests.
 */
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Spots;
using DaldeLia.Prop;
using NAudio.Dsp;
using NAudio.Wave;

namespace DaldeLia.App;

public sealed partial class MainForm
{
    // === QSO form, prefix colour, rig CAT (stage 0660) ====================

    // the dialog; on OK it fills the settings and, on a changed device,
    // restarts Live
    internal void ShowSoftrockDialog()
    {
        // rx is null when the current source is not a SoftrockSource; the dialog still edits the
        // settings, but the Live restart below is skipped.
        var rx = _host.Source as SoftrockSource;
        List<(int Index, string Name)> devices;
        // Device enumeration can throw; the error is shown and the dialog never opens.
        try { devices = SoftrockDevicesProvider(); }
        catch (Exception ex)
        {
            ShowSoftrockMessage("No audio devices: " + ex.Message,
                MessageBoxIcon.Error);
            return;
        }
        if (devices.Count == 0)
        {
            ShowSoftrockMessage("No capture device found.",
                MessageBoxIcon.Warning);
            return;
        }
        // Snapshot taken before the dialog, compared with the saved values afterwards to decide on
        // a restart.
        var before = SoftrockCurrent;
        using var dlg = new SoftrockDialog(_settings, devices,
            SoftrockRatesProvider, rx);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Settings change and are saved only on OK; Cancel leaves them untouched.
        dlg.ApplyTo(_settings);
        _settings.Save();
        var now = SoftrockCurrent;
        // With the Softrock source selected, the centre frequency follows the new LO frequency,
        // for example LoKHz 7050 sets the centre to 7050 kHz.
        if (SoftrockSelected) SetCenterKHz(now.LoKHz);
        // a changed device or rate: restart Live once, so that the new
        // sound chain takes effect immediately
        if (rx is not null && (now.Device != before.Device || now.LoKHz != before.LoKHz
            || now.SampleRate != before.SampleRate))
        {
            // Stopping first puts Live into a known stopped state before ToggleLive runs.
            StopAll();
            ToggleLive();
        }
    }

    // headless test doubles
    internal void TestSelectSource(int i) => _cbSource.SelectedIndex = i;
    internal void TestSelectBand(string band) => _cbBand.SelectedItem = band;
    internal (decimal Value, bool Enabled) TestCenter
        => (_numCenter.Value, _numCenter.Enabled);
    internal double TestCenterRate => CenterRate;
    /// <summary>
    /// The property pattern is false when the menu item is null, hidden or disabled.
    /// </summary>
    internal bool TestSoftrockMenu
        => _miSoftrock is { Available: true, Enabled: true };
    internal string TestSourceText => _cbSource.Text;

    // === v0.9.6 extensions ====================================================

    // The UP resolver of THIS host (v0.9.7: one per screen; a second
    // instance resolves its own view).
    internal UpCallResolver? UpFix => _upFix;

    /// <summary>
    /// Builds this form's resolver over the adxo.html memory in the profile folder. QRZ lookups go
    /// to _mapQrz, or return a "not set up" result when it is missing. The resolver's Resolve and
    /// the host's RF lookup are then published as process-wide hooks.
    /// </summary>
    private void SetupUpCallResolver()
    {
        // --no-save / ZB_NO_SAVE_PATH: NO file changes (cache,
        // settings, logbook, diag) - resolutions only in memory, for the
        // whole session.
        if (_settings.NoSave)
        {
            // hand the PROCESS-WIDE DX resolver empty, so the last
            // closed App instance (OnFormClosed) or a lost race cannot
            // leave the app without resolution
            UpCallFix.Resolve = null;
            UpCallFix.RfOf = null;
            return;
        }
        // the adxo.html memory ("Documents\DaldeLia\adxo.html") applies
        // to all sources: UP, UP2, and a secondary UP3.
        _upFix = new UpCallResolver(Path.Combine(UserDataPath.ProfileDir,
            "adxo.html"))
        {
            Qrz = (c, ct) => _mapQrz is null
                ? Task.FromResult(new LookupResult(c, "QRZ.com", null, null,
                    null, null, "QRZ.com is not set up"))
                : _mapQrz.LookupAsync(c, ct)
        };
        // Corrected can fire off the UI thread, so the work is posted with BeginInvoke.
        // BeginInvoke throws InvalidOperationException when the window handle does not exist,
        // before creation or after destruction, and that case is only logged.
        _upFix.Corrected += (from, to, why) =>
        {
            // the call list UI (Remove, Status) runs on the form thread
            try { BeginInvoke(() =>
            {
                // The form may be disposed between posting and running.
                if (IsDisposed) return;
                _callList.Remove(from);
                SetStatus($"UP correction: {from} → {to} ({why})");
            }); }
            catch (InvalidOperationException ex)
            {
                DaldeLia.Core.Diagnostics.ZbLog.Ignored("MainForm096.Catch1", ex);
            }
        };
        // v0.9.7: write to the PROCESS-WIDE fallback; closing the form
        // hands it back empty.
        UpCallFix.Resolve = _upFix.Resolve;
        // The hook returns double, so a null RF from the host becomes NaN.
        UpCallFix.RfOf = hz => _host.SignalRf(hz) ?? double.NaN;
        FormClosed += (_, _) => { UpCallFix.Resolve = null; UpCallFix.RfOf = null; };
    }
    // === v0.9.7 extensions ====================================================

    // === v0.9.7: logbook + QSL uploading, WSJT-X start =======================

    private void SetupLogbookAndQsl()
    {
        _miLogbook.Click += (_, _) => OpenLogbook();
        // A single HTTP object is shared by the QSL uploader and the LotW download, so the
        // Disposed handler frees it after both of them.
        _qslHttp = QslUpload.NewHttp(Version);
        _qsl = new QslUpload(_qslHttp) { ProgramVersion = Version, ClubLogUrl = _settings.QslClubLogUrl, EqslUrl = _settings.QslEqslUrl,
            QrzUrl = _settings.QslQrzUrl, HamQthUrl = _settings.QslHamQthUrl, HamQthLoginUrl = _settings.HamQthXmlUrl,
            TqslDataDir = _settings.QslTqslDataDir.Length > 0 ? _settings.QslTqslDataDir : null };
        _qsl.ClubLogRest.BaseUrl = _settings.QslClubLogRestUrl;
        _lotwDl = new LotwDownload(_qslHttp) { Url = _settings.QslLotwReportUrl };

        // v0.9.9.3: real radio frequency in the QSO form (WinForms
        // wrapper; the counters and logic live in QsoDraft.FollowTrx).
        _trxFollow = new System.Windows.Forms.Timer { Interval = 500 };
        // A WinForms timer ticks on the UI thread, so TrxFollowTick can update the QSO form
        // directly.
        _trxFollow.Tick += (_, _) => TrxFollowTick();
        _trxFollow.Start();
        Disposed += (_, _) =>
        {
            _trxFollow.Dispose();
            // Pending LotW requests are cancelled before disposal. Each disposal has its own try,
            // so one failure does not skip the rest.
            try { _lotwDl?.CancelPending(); _lotwDl?.Dispose(); } catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("MainForm097.Catch3", ex); }
            try { _qsl?.Dispose(); } catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("MainForm097.Catch4", ex); }
            try { _qslHttp?.Dispose(); } catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("MainForm097.Catch5", ex); }
        };
        // Under NoSave no CTY reload, no database and no update happen here, so _logDb stays
        // unopened by this method.
        if (_settings.NoSave) return;

        // CTY file: the profile folder (updates land there) is used once
        // it holds a cty.dat.
        string cty = Path.Combine(UserDataPath.ProfileDir, "cty");
        // The profile CTY folder replaces the default only once it holds a cty.dat; otherwise Cty
        // keeps its current source.
        if (File.Exists(Path.Combine(cty, "cty.dat")))
        {
            Cty.DownloadDir = cty;
            Cty.Reload();
        }
        OpenLogDb(Path.Combine(UserDataPath.ProfileDir, "logbuch.db"));
        // v0.9.9.2: CTY monthly update in the background (only when the
        // CTY tab consent is on).
        if (_settings.CtyAutoUpdate && CtyUpdate.Due(cty, DateTime.UtcNow))
        {
            // The update runs fire-and-forget; its result is not awaited here.
            _ = Task.Run(() => DoCtyUpdateAsync(cty));
        }
    }

    // Open (or reopen) the logbook database. A failed open clears the stale
    // database handle and names the problem on screen.
    private void OpenLogDb(string path)
    {
        // v0.9.9.4: show the REAL database result (no more "logbook
        // loaded" in every case).
        try
        {
            // The previous handle is disposed before the reopen, so reopening the same path does
            // not hold two connections.
            _logDb?.Dispose();
            _logDb = LogDb.Open(path);
            string adi = Path.Combine(
                Path.GetDirectoryName(path) ?? UserDataPath.ProfileDir, "logbuch.adi");
            // ImportAdiOnce returns a message or null. The message is shown on Shown, which
            // WinForms raises only on the first display, so a reopen after startup shows no
            // status.
            string oldMsg = _logDb.ImportAdiOnce(adi);
            if (oldMsg is not null)
                Shown += (_, _) => SetStatus(oldMsg, 15);
            // After a migration, the ADI file is rewritten from the database so that it matches
            // the migrated rows.
            if (_logDb.MigratedQsos > 0)
            {
                // a live-reached old database was copied over - hold it
                // back with the ADI too (otherwise it would only
                // say "logbook loaded" again on the next start).
                var sync = SyncAdiQuiet(_logDb, adi, "Migration v0.9.9.4");
                string msg = _logDb.MigrationMessage! + " – " + sync.Message;
                Shown += (_, _) => SetStatus(msg, 15);
            }
            _logDbProblem = null;
            // The local copy ties the Changed handler to this database instance, not to whatever
            // _logDb points to later.
            LogDb sub = _logDb;
            sub.Changed += () => ReloadLogbookCalls(sub);
            ReloadLogbookCalls(sub);
        }
        catch (Exception ex)
        {
            DaldeLia.Core.Diagnostics.ZbLog.Error("Logbook database", ex);
            // With _logDb null, SaveQsoToDb and OpenLogbook report this text instead of using the
            // database.
            _logDbProblem = "Logbook database not usable: " + ex.Message;
            _logDb = null;
            Shown += (_, _) => SetStatus(_logDbProblem + " – QSOs still go to logbuch.adi", 20);
        }
    }

    // ADIF view after a database migration - rewrite failure describes
    // only (the SQLite database stays the source of truth).
    private DaldeLia.Core.Logbook.AdifSync.Result SyncAdiQuiet(
        LogDb db, string adi, string why)
    {
        try
        {
            // Rewrites the whole ADI file from every row that db.Query() returns. Failures turn
            // into a failed Result rather than an exception, so callers can always read Message.
            return AdifSync.Rewrite(adi, db.Query(),
                Array.Empty<string>(), why, Version, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            DaldeLia.Core.Diagnostics.ZbLog.Error("Logbook.AdifSync", ex);
            return new AdifSync.Result(false, 0, 0, null,
                "logbook.adi not synchronized (" + why + "): " + ex.Message);
        }
    }

    // logbuch.adi next to the database (file placement stays untouched)
    private string LogAdiPath(LogDb db) => Path.Combine(
        Path.GetDirectoryName(db.Path) ?? UserDataPath.ProfileDir, "logbuch.adi");

    private static void ReloadLogbookCalls(LogDb db)
    {
        // Replaces the shared set of worked calls; errors are only logged so that a Changed event
        // never throws.
        try { LogbookCalls.Set(db.AllCalls()); }
        catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Error("Logbook callsigns", ex); }
    }

    /// <summary>
    /// Built fresh on every call, so QSL setup changes take effect on the next upload or readiness
    /// check.
    /// </summary>
    private DaldeLia.Core.Logbook.QslAccess QslAccessNow() => QslSettings.From(_settings);

    // the 500 ms timer reads the frequency of the connected radio and feeds
    // it into QsoDraft.FollowTrx; no radio or no frequency passes null
    private void TrxFollowTick()
    {
        var rig = _rig.Controller;
        // Example: a connected rig reporting 14074000 Hz gives hz = 14074000.0; a disconnected
        // rig, a null frequency or 0 gives null.
        double? hz = rig is { Connected: true } && rig.FrequencyHz is long f && f > 0
            ? f : null;
        // The draft is redrawn only when FollowTrx reports a change.
        if (_qso.FollowTrx(hz) && _qsoForm is { IsDisposed: false } form)
            form.ShowDraft(null, false);
    }

    private void HookQsoForm(QsoForm f)
    {
        f.LogbookClicked += OpenLogbook;
        f.UploadChecksChanged += keys =>
        {
            // Checkbox changes are saved at once, so the selection survives a restart.
            _settings.QsoUploadChecked = keys;
            _settings.Save();
        };
        RefreshUploadChecks(f);
    }

    private void RefreshUploadChecks(QsoForm? f = null)
    {
        f ??= _qsoForm;
        if (f is null || f.IsDisposed) return;
        var access = QslAccessNow();
        // QslUpload.NotReady is evaluated per service against the current access data, together
        // with the saved checked keys.
        f.SetUploadServices(s => QslUpload.NotReady(s, access, false),
            _settings.QsoUploadChecked);
    }

    // stores the QSO in the database and starts the checked uploads; the
    // returned text is appended to the status line
    private string SaveQsoToDb(QsoRecord rec)
    {
        // An empty result covers both the NoSave case and a database that was never opened without
        // error; the note appears only after a failed open.
        if (_logDb is null)
            return _logDbProblem is null ? "" : " (logbuch.adi only – database not usable)";
        long id;
        try { id = _logDb.Insert(LogQso.FromRecord(rec), "QSO form"); }
        catch (Exception ex)
        {
            DaldeLia.Core.Diagnostics.ZbLog.Error("Logbook database", ex);
            // On an insert failure no upload starts; the QSO exists only in logbuch.adi.
            return " (logbuch.adi only – database: " + ex.Message + ")";
        }
        _logForm?.Reload();
        // With no open QSO form no services are checked, so nothing is uploaded.
        var services = _qsoForm?.CheckedUploads() ?? new List<QslService>();
        if (services.Count == 0) return "";
        StartUploads(new[] { id }, services);
        // Example: checked services A and B give " – upload A, B running".
        return " – upload " + string.Join(", ", services.Select(QslNames.Name)) + " running";
    }

    // one background worker per request; several QSOs go as a batch,
    // a single one on its own
    internal Task StartUploads(IReadOnlyList<long> ids, IReadOnlyList<QslService> services)
    {
        // Fields are copied to locals so the background task keeps these instances even if the
        // fields change meanwhile.
        var db = _logDb;
        var up = _qsl;
        if (db is null || up is null || ids.Count == 0 || services.Count == 0)
            return Task.CompletedTask;
        // Access data is read once on the calling thread and shared by every service in this
        // request.
        var access = QslAccessNow();
        var task = Task.Run(async () =>
        {
            // Services run one after another, each with its own counters and status message.
            foreach (var s in services)
            {
                int ok = 0, skip = 0, fail = 0;
                string last = "";
                if (ids.Count > 1)
                {
                    try
                    {
                        var sum = await up.RunBatchAsync(db, ids, s, access, default).ConfigureAwait(false);
                        ok = sum.Ok;
                        skip = sum.Skipped;
                        fail = sum.Failed;
                        last = sum.Last;
                    }
                    catch (Exception ex)
                    {
                        DaldeLia.Core.Diagnostics.ZbLog.Error("QSL-Uploading", ex);
                        // A thrown batch counts every QSO as failed; the message passes through
                        // QslUpload.Scrub together with the access data.
                        fail = ids.Count;
                        last = QslUpload.Scrub(ex.Message, access);
                    }
                }
                else
                {
                    foreach (long id in ids)
                    {
                        QslResult? r;
                        try { r = await up.RunAsync(db, id, s, access, default).ConfigureAwait(false); }
                        catch (Exception ex)
                        {
                            DaldeLia.Core.Diagnostics.ZbLog.Error("QSL-Uploading", ex);
                            r = new QslResult(false, ex.Message, false);
                        }
                        // A null result counts as skipped.
                        if (r is null) skip++;
                        else if (r.Ok) ok++;
                        else
                        {
                            fail++;
                            last = r.Message;
                        }
                        if (r is not null && ids.Count == 1) last = r.Message;
                    }
                }
                // Example with three QSOs, two uploaded and one failed: "Name: 2 uploaded, 0
                // skipped, 1 errors – " followed by the last error text.
                string msg = ids.Count == 1
                    ? QslNames.Name(s) + ": " + (skip > 0 ? "already uploaded or in progress – skipped" : last)
                    : $"{QslNames.Name(s)}: {ok} uploaded, {skip} skipped, {fail} errors" + (fail > 0 ? " – " + last : "");
                // The ADI file is resynchronised only after a batch with at least one success.
                if (ids.Count > 1 && ok > 0)
                {
                    var sync = SyncAdiQuiet(db, LogAdiPath(db), "Uploading " + QslNames.Name(s));
                    DaldeLia.Core.Diagnostics.ZbLog.Info("Logbook", sync.Message);
                }
                UiPost(() =>
                {
                    // Failures stay on the status line for 20 seconds, successes for 10.
                    SetStatus(msg, fail > 0 ? 20 : 10, false);
                    if (_qsoForm is { IsDisposed: false } form)
                        form.ShowDraft(msg, false);
                    _logForm?.Reload();
                });
            }
        });
        // The list is shared with TestUploadsDone under this lock; finished tasks are pruned so
        // only unfinished ones are kept.
        lock (_uploads)
        {
            _uploads.RemoveAll(x => x.IsCompleted);
            _uploads.Add(task);
        }
        return task;
    }

    private void UiPost(Action a)
    {
        // Nothing is posted once the form is disposed; a handle that is already destroyed makes
        // BeginInvoke throw, and that is only logged.
        if (IsDisposed) return;
        try { BeginInvoke(a); }
        catch (InvalidOperationException ex)
        {
            DaldeLia.Core.Diagnostics.ZbLog.Ignored("MainForm097.Catch2", ex);
        }
    }

    // opens the logbook window, or brings the open one to the front
    private void OpenLogbook()
    {
        // Without a database the stored open error is shown, or a generic message under NoSave.
        if (_logDb is null)
        {
            MessageBox.Show(this, _logDbProblem ?? "The logbook database is not open.",
                "Logbook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // An existing window is restored from minimised and activated instead of opening a second
        // one.
        if (_logForm is { IsDisposed: false })
        {
            if (_logForm.WindowState == FormWindowState.Minimized)
                _logForm.WindowState = FormWindowState.Normal;
            _logForm.Activate();
            return;
        }
        // Access data is passed as a delegate, so the window always sees the current QSL settings.
        LogbookForm f = new LogbookForm(_logDb, Version, () => QslAccessNow());
        _logForm = f;
        f.UploadRequested += (ids, svc) => StartUploads(ids, svc);
        HookLogbookForm(f);
        f.FormClosed += (_, _) =>
        {
            // The field is cleared only when it still refers to this window.
            if (_logForm == f) _logForm = null;
        };
        f.FrameChanged += b =>
        {
            _settings.LogbookFrame = new[] { b.X, b.Y, b.Width, b.Height };
            _settings.Save();
        };
        var frame = _settings.LogbookFrame;
        // The saved frame is used only with four values, a width of at least DockedCallListWidth
        // and a height of at least 200; otherwise the window opens 40 px offset from the main
        // form.
        if (frame is { Length: 4 } && frame[2] >= DockedCallListWidth && frame[3] >= 200)
            f.Bounds = WindowPlaces.Fit(new Rectangle(frame[0], frame[1], frame[2], frame[3]));
        else
            f.Bounds = WindowPlaces.Fit(new Rectangle(Left + 40, Top + 40, f.Width, f.Height));
        f.Show(this);
    }

    internal LotwDownload? TestLotwDl => _lotwDl;
    internal bool TestQsoHasUnsavedInput => QsoHasUnsavedInput();

    private void OpenQslSetup()
    {
        // Settings are saved and the upload checkboxes refreshed only on OK; the log line records
        // each service as on or off.
        using var dlg = new QslSetupForm(_settings, _qsl);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.Save();
        RefreshUploadChecks();
        DaldeLia.Core.Diagnostics.ZbLog.Info("QSL", "QSL setup changed: " + string.Join(", ",
            QslNames.All.Select(s => QslNames.Name(s) + " " + (QslAccessNow().On(s) ? "on" : "off"))));
    }

    internal LogDb? TestLogDb => _logDb;
    internal void TestOpenLogDb(string path) => OpenLogDb(path);
    internal LogbookForm? TestLogForm => _logForm;
    internal void TestOpenLogbook() => OpenLogbook();
    internal void TestSaveQso() => SaveQso();

    /// <summary>
    /// Runs the same logic as TrxFollowTick with a given frequency instead of the rig's.
    /// </summary>
    internal void TestTrxFollow(double? hz)
    {
        if (_qso.FollowTrx(hz) && _qsoForm is { IsDisposed: false } form)
            form.ShowDraft(null, false);
    }

    internal QslUpload? TestQsl => _qsl;

    internal Task TestUploadsDone()
    {
        // Waits on a snapshot of the tasks taken under the lock; uploads started later are not
        // included.
        lock (_uploads)
        {
            return Task.WhenAll(_uploads.ToArray());
        }
    }

    internal QslSetupForm TestQslSetup() => new QslSetupForm(_settings, _qsl);
    internal AppSettings TestSettings => _settings;
    internal string TestSaveToDb(QsoRecord r) => SaveQsoToDb(r);

    // === v0.9.7.1: propagation precomputation in the background ===============

    private PropControllerConfig PropConfig() => new PropControllerConfig
    {
        DataRoot = UserDataPath.ProfileDir,
        Locator = _settings.MyLocator ?? "",
        Call = _settings.OwnCall ?? "",
        GeoJsonPath = Path.Combine(AppContext.BaseDirectory, "ne_110m_land.geojson"),
        SsnUrl = _settings.SsnUrl
    };

    private void SetupPropBackground()
    {
        if (!Features.SplitDx)
        {
            _chkSplit.Visible = false;
            _chkDx.Visible = false;
        }
        // A WinForms timer needs an Interval above zero, so the value is clamped to at least 1 ms.
        _propBgDelay.Interval = Math.Max(1, PropBgDelayMs);
        _propBgDelay.Tick += (_, _) =>
        {
            // The timer stops itself first, so it works as a one-shot delay before each start.
            _propBgDelay.Stop();
            StartPropBackground();
        };
        if (_settings.NoSave) return;
        // The first start is queued with BeginInvoke, so it runs after the Shown handlers.
        Shown += (_, _) => BeginInvoke(new Action(StartPropBackground));
        FormClosed += (_, _) =>
        {
            _propBgDelay.Stop();
            // On close the delay timer stops first, then the computation is stopped with blocking.
            StopPropBackground(true);
        };
    }

    // starts the background precomputation unless it runs already, the
    // program is closing or the propagation form does the work itself
    private void StartPropBackground()
    {
        // Starts nothing when a computation exists, the main form is closing or disposed, or an
        // open propagation form exists.
        if (_propBg is not null || _closingMain || IsDisposed
            || _propForm is { IsDisposed: false }) return;
        var cfg = PropConfig();
        // Without a locator that Cty can convert to a position, no computation is started.
        if (!Cty.LocatorToLatLon(cfg.Locator).HasValue)
        {
            DaldeLia.Core.Diagnostics.ZbLog.Info("Ausbreitung",
                "24-hour table: precomputation not started (no valid home locator in Settings)");
            return;
        }
        cfg.HoursOnly = false;
        cfg.HoursAtStart = true;
        cfg.Background = true;
        try
        {
            _propBg = new PropController(cfg, null,
                s => DaldeLia.Core.Diagnostics.ZbLog.Info("Ausbreitung", s));
            var t0 = DateTime.UtcNow;
            _propBg.HoursChanged += s =>
            {
                // PropBgDone is set only here, once all 24 hours are done and the computation has
                // stopped; only that event writes the summary with its elapsed seconds.
                if (s.Done >= 24 && !s.Running && !PropBgDone)
                {
                    PropBgDone = true;
                    var bg = _propBg;
                    DaldeLia.Core.Diagnostics.ZbLog.Info("Ausbreitung",
                        $"24-hour table: precomputation finished, {s.Done}/24 hours in {(DateTime.UtcNow - t0).TotalSeconds:0} s"
                        + (bg is null ? "" : $" ({bg.ComputedHours} computed, {bg.CachedHourLoads} from the cache)")
                        + (s.Error is not null ? " (" + s.Error + ")" : ""));
                }
            };
            _propBg.Start();
            DaldeLia.Core.Diagnostics.ZbLog.Info("Ausbreitung",
                "Map of the current hour and 24-hour table: precomputation started in the background (low priority, UI not blocked, new at every hour change)");
        }
        catch (Exception ex)
        {
            // A failed start leaves _propBg null, so a later call can try again.
            DaldeLia.Core.Diagnostics.ZbLog.Ignored("Ausbreitung.Hintergrund", ex);
            _propBg = null;
        }
    }

    // wait: block until stopped (program exit); otherwise stop in the background
    private void StopPropBackground(bool wait = false)
    {
        var bg = _propBg;
        // The field is cleared before stopping, so StartPropBackground can create a new
        // computation right away.
        _propBg = null;
        if (bg is null) return;
        if (!PropBgDone)
        {
            DaldeLia.Core.Diagnostics.ZbLog.Info("Ausbreitung",
                $"24-hour table: precomputation ended before completion ({(wait ? "program exit" : "map opened – continues there")}), {bg.ComputedHours} computed, {bg.CachedHourLoads} from the cache");
        }
        if (wait)
        {
            bg.Stop();
            return;
        }
        // Without wait, Stop runs on the thread pool so the UI thread is not blocked.
        _ = Task.Run(bg.Stop);
    }

    internal PropController? TestPropBackground => _propBg;
    internal void TestStartPropBackground() => StartPropBackground();
    internal void TestStopPropBackground() => StopPropBackground(true);

    internal bool PropBgDone { get; private set; }

    internal List<string> TestMenuTexts(string top)
    {
        // Menu texts are compared with the ampersand mnemonic markers removed.
        var item = _menu.Items.OfType<ToolStripMenuItem>()
            .FirstOrDefault(i => (i.Text ?? "").Replace("&", "") == top);
        // Returns only available, non-separator items, or an empty list when no top menu matches.
        return item?.DropDownItems.Cast<ToolStripItem>()
            .Where(i => i.Available && i is not ToolStripSeparator)
            .Select(i => (i.Text ?? "").Replace("&", ""))
            .ToList() ?? new List<string>();
    }

    /// <summary>
    /// The check box counts as visible when it is Visible or still sits in _row2L's controls.
    /// </summary>
    internal bool TestSplitVisible
        => _chkSplit.Visible || _row2L.Controls.Contains(_chkSplit);
    internal bool TestDxVisible
        => _chkDx.Visible || _row2L.Controls.Contains(_chkDx);
}
