/*
 * Toggles the receiver's AGC, keeps the main window docked to the call-list window, saves and
 * restores window geometry when screens change, and runs the QSO entry form. Docking reacts to the
 * window's move and size events. Several flags (_dockReady, _dockMoving, _placingCallForm,
 * _placingQso, _qsoClosingByCode) are set around the code's own placements and closes so that the
 * events these raise are not taken as user actions. Double clicks in the view or the call list
 * reach OpenQso. OpenQso picks a frequency through QsoFreq, starts the draft, shows the form and
 * starts an asynchronous lookup checked by generation. SaveQso appends the draft to the ADIF
 * logbook and starts the next empty draft.
 */
using Microsoft.Win32;
using DaldeLia.Core.Display;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Host;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    // =============================================================================
    #region Device AGC
    // =============================================================================

    // ---- AGC: RTL switches between tuner AGC and the remembered manual gain,        ----
    // ---- RSP switches the SDRplay AGC at runtime.                                   ----
    private void ToggleDeviceAgc()
    {
        // The receiver kind is read once. A kind other than RTL or RSP changes nothing, and only
        // the controls are refreshed at the end.
        var source = CurrentRxKind;
        if (source == RxKind.Rtl)
        {
            // A negative RtlGainTenthDb means tuner AGC. Switching back to manual restores the
            // remembered manual value, which is in tenths of a dB.
            if (_settings.RtlGainTenthDb < 0)             // auto → manual (remembered)
            {
                _settings.RtlGainTenthDb = _settings.RtlGainManualTenthDb;
            }
            else
            {
                // The manual gain is remembered before the -1 marker overwrites it, so the next
                // toggle returns to it. For example, 296 is stored and the live value becomes -1.
                _settings.RtlGainManualTenthDb = _settings.RtlGainTenthDb;
                _settings.RtlGainTenthDb = -1;           // manual → auto
            }
            _settings.Save();
            // takes effect on a live restart only
            if (_host.Source is RtlSdrSource)
            {
                // RTL gain is only applied when the source opens. A running RTL source is stopped
                // and started again, in that order, so that the new gain takes effect.
                StopAll(); ToggleLive();
            }
            // Tenths are shown as dB with at most one decimal: 296 gives "29.6 dB" and 300 gives
            // "30 dB".
            SetStatus(_settings.RtlGainTenthDb < 0 ? "RTL-SDR: tuner AGC on" : $"RTL-SDR: gain {_settings.RtlGainTenthDb / 10.0:0.#} dB", 6, false);
        }
        else if (source == RxKind.Rsp)
        {
            // The mode is compared through Rsp1AgcMode, but the string Rsp1Agc is what gets
            // rewritten and saved.
            if (_settings.Rsp1AgcMode != SdrPlayAgc.Off)   // SDRplay AGC → off
            {
                // The active AGC mode string is kept in Rsp1AgcOn, so turning AGC back on restores
                // that exact mode.
                _settings.Rsp1AgcOn = _settings.Rsp1Agc;   // remembered for the way back
                _settings.Rsp1Agc = "Off";
            }
            else
            {
                _settings.Rsp1Agc = _settings.Rsp1AgcOn;   // back on
            }
            _settings.Save();
            // Unlike RTL, the RSP change is pushed to the running device without a restart.
            ApplyRspLive();
            SetStatus(_settings.Rsp1AgcMode != SdrPlayAgc.Off
                          ? "RSP: SDRplay AGC on (" + _settings.Rsp1Agc + ")"
                          : $"RSP: SDRplay AGC off – IF reduction {_settings.Rsp1GainReduction} dB", 6, false);
        }

        // Runs for every receiver kind, so the controls always show the saved state.
        SyncRxControls();
    }

    #endregion
    // =============================================================================

    // =============================================================================
    #region ListDock
    // =============================================================================

    /// Wires the move/resize/screen events of the main window. Moves inside the
    /// ResizeBegin/End pair are evaluated once at the end.
    private void SetupDock()
    {
        // While ResizeBegin/ResizeEnd bracket a drag, the LocationChanged and SizeChanged handlers
        // do nothing. MainMovedForDock then runs once at ResizeEnd instead of for each
        // intermediate position.
        ResizeBegin += (_, _) => _mainMoveLoop = true;
        ResizeEnd += (_, _) => { _mainMoveLoop = false; MainMovedForDock(); };
        LocationChanged += (_, _) => { if (!_mainMoveLoop) MainMovedForDock(); };
        SizeChanged += (_, _) => { if (!_mainMoveLoop) MainMovedForDock(); };
        // The static SystemEvents event is detached on FormClosed, so it no longer calls into a
        // closed form.
        SystemEvents.DisplaySettingsChanged += OnScreensChanged;
        FormClosed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnScreensChanged;
    }

    /// The call-list window when docking applies to it now, otherwise null.
    private CallListForm? DockList() => _dockReady && !_dockMoving && !_onlyCalls && !_switchingOnlyCalls
                                        && !_closingMain && !_settings.CallListDocked && Visible
                                        && WindowState == FormWindowState.Normal
                                        && _callForm is { IsDisposed: false, Visible: true, WindowState: FormWindowState.Normal }
                                            ? _callForm : null;

    /// The main window follows the list while docked.
    private void DockFollow()
    {
        // Nothing moves unless the main window is marked as docked and DockList allows docking.
        // The frame lookups can also return null, and that aborts the move too.
        if (!_settings.MainDockedToList || DockList() is not { } list) return;
        if (WinGeo.Frame(list) is not { } listNow || WinGeo.Frame(this) is not { } mainNow) return;
        // ListDock decides the main window's new frame from the list's frame, the main window's
        // frame and the screen areas. A null result leaves the main window where it is.
        if (ListDock.OnListChanged(true, listNow, mainNow, WinGeo.Areas()) is { } target)
            MoveMainFrame(target, mainNow);
    }

    /// Sets the frame rectangle of the main window, converted to window bounds by its insets.
    private void MoveMainFrame(GeoRect target, GeoRect now)
    {
        // The target is a frame rectangle. The insets between the current Bounds and the current
        // frame are added back to turn it into window bounds.
        var w = WindowGeometry.ToWindow(target, WindowGeometry.InsetsOf(GR(Bounds), now));
        // _dockMoving makes DockList return null, so the move and size events raised by this
        // Bounds assignment don't re-enter docking. The finally block clears the flag even if the
        // assignment throws.
        _dockMoving = true;
        try { Bounds = new Rectangle(w.X, w.Y, w.W, w.H); }
        finally { _dockMoving = false; }
        // The docked position is stored and saved at once, so a restart restores the window next
        // to the list.
        StoreMainGeometry();
        _settings.Save();
    }

    /// A manual main window move decides about docking.
    private void MainMovedForDock()
    {
        if (DockList() is not { } list) return;
        if (WinGeo.Frame(list) is not { } listNow || WinGeo.Frame(this) is not { } mainNow) return;
        // ListDock.OnMainMoved gets the current docked flag and the DPI. It returns the new docked
        // state and, optionally, a snap target.
        var (docked, target) = ListDock.OnMainMoved(_settings.MainDockedToList, listNow, mainNow, WinGeo.Areas(), this.DeviceDpi);
        // Logging, status and saving happen only when the docked state actually flips. An
        // unchanged state only snaps.
        if (docked != _settings.MainDockedToList)
        {
            _settings.MainDockedToList = docked;
            ZbLog.Info("Window", docked
                ? $"Main window docked to the list (list {listNow}, main window {mainNow})"
                : $"Main window detached from the list (list {listNow}, main window {mainNow})");
            SetStatus(docked ? "Main window docked to the call list"
                             : "Main window detached from the call list (drag within 10 px: docked again)", 5, false);
            _settings.Save();
        }
        // While docked, the main window snaps to the target that ListDock computed.
        if (docked && target is { } t) MoveMainFrame(t, mainNow);
    }

    /// First placement is done, docking applies from here on.
    private void DockArm() { _dockReady = true; DockFollow(); }

    /// Screen configuration changed: restore the arrangement stored for the new screens.
    private void OnScreensChanged(object? sender, EventArgs e)
    {
        // BeginInvoke queues the work on the form's UI thread. The form may close before the
        // queued delegate runs, so IsDisposed and _closingMain are checked again inside it.
        if (IsDisposed) return;
        BeginInvoke(() =>
        {
            if (IsDisposed || _closingMain) return;
            // ScreenLayouts.Switch reports whether another stored arrangement applies and
            // describes it. The text "unchanged" means no work is needed.
            var change = ScreenLayouts.Switch(_settings, WinGeo.Screens(), WinGeo.SystemDpi(), out var what);
            if (what == "unchanged") return;
            ZbLog.Info("Window", "Screens changed, arrangement: " + what);
            // In the only-calls mode the windows are not repositioned here; only the settings are
            // saved.
            if (_onlyCalls) { _settings.Save(); return; }
            // When no other arrangement applies, the main window just follows the list again.
            if (!change) { DockFollow(); _settings.Save(); return; }
            // With _dockReady false, DockList returns null during the placements below. DockArm in
            // the finally block re-enables docking and follows the list even if a placement
            // throws.
            _dockReady = false; // our own placements must not count as user moves
            try
            {
                // A minimized main window is not repositioned.
                if (WindowState != FormWindowState.Minimized)
                    WinGeo.Apply(this, MainGeometry(), "Main window (screens changed)");
                // The call list is placed only when it is visible and not docked.
                if (_callForm is { IsDisposed: false, Visible: true } c && !_settings.CallListDocked)
                    PlaceCallList(c, CallListGeometry(), "Call list (screens changed)");
            }
            finally { DockArm(); }
            _settings.Save();
        });
    }

    private static GeoRect GR(Rectangle r) => new(r.X, r.Y, r.Width, r.Height);

    /// Stored geometry of the main window to restore.
    private int[]? MainGeometry() => WindowGeometry.MainToRestore(
        _settings.OnlyCallsMain, _settings.WindowFrame,
        _settings.WindowX, _settings.WindowY, _settings.WindowW, _settings.WindowH,
        _settings.Maximized, IsHandleCreated ? this.DeviceDpi : 96);

    /// <summary>
    /// A stored width of at most 100 or an X of -1 yields null, meaning no stored call-list
    /// geometry to apply.
    /// </summary>
    private int[]? CallListGeometry() => _settings.CallListW <= 100 || _settings.CallListX == -1 ? null : WindowGeometry.Choose(_settings.CallListFrame,
                new GeoRect(_settings.CallListX, _settings.CallListY, _settings.CallListW, _settings.CallListH), false, 96);

    /// <summary>
    /// The only-calls variant rejects the stored geometry when either its width or its height is at
    /// most 100.
    /// </summary>
    private int[]? CallListOnlyGeometry() => _settings.CallListOnlyW <= 100 || _settings.CallListOnlyH <= 100
        ? null
        : WindowGeometry.Choose(_settings.CallListOnlyFrame,
                new GeoRect(_settings.CallListOnlyX, _settings.CallListOnlyY, _settings.CallListOnlyW, _settings.CallListOnlyH), false, 96);

    // Storage is skipped in the minimized state.
    private void StoreMainGeometry()
    {
        // In the only-calls mode the frame stored for the main window is copied over. Bit 2 of its
        // state sets Maximized, and the window rectangle is estimated from the frame with insets
        // for the current DPI.
        if (_onlyCalls && WindowGeometry.TryUnpack(_settings.OnlyCallsMain, out var oldRect, out var oldState))
        {
            _settings.WindowFrame = _settings.OnlyCallsMain;
            _settings.Maximized = (oldState & 2) != 0;
            var oldWin = WindowGeometry.ToWindow(oldRect, FrameInsets.Estimate(this.DeviceDpi));
            _settings.WindowX = oldWin.X;
            _settings.WindowY = oldWin.Y;
            _settings.WindowW = oldWin.W;
            _settings.WindowH = oldWin.H;
            return;
        }
        // A minimized window or one without a handle stores nothing, so the last good values stay.
        if (WindowState == FormWindowState.Minimized || !IsHandleCreated) return;
        _settings.Maximized = WindowState == FormWindowState.Maximized;
        // RestoreBounds gives the normal-state rectangle when the window is maximized, so the
        // maximized size is not stored as the normal size.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowX = b.X;
        _settings.WindowY = b.Y;
        _settings.WindowW = b.Width;
        _settings.WindowH = b.Height;
        // The frame is replaced only when Capture returns one; otherwise the previous frame stays.
        if (WinGeo.Capture(this) is { } f) _settings.WindowFrame = f;
    }

    private void StoreCallListGeometry(CallListForm cf, bool only)
    {
        // As with the main window, a minimized list keeps its last stored geometry.
        if (cf.WindowState == FormWindowState.Minimized) return;
        var b = cf.WindowState == FormWindowState.Normal ? cf.Bounds : cf.RestoreBounds;
        var f = WinGeo.Capture(cf);
        // only selects which settings set is written: the only-calls geometry or the normal
        // call-list geometry.
        if (only)
        {
            _settings.CallListOnlyX = b.X;
            _settings.CallListOnlyY = b.Y;
            _settings.CallListOnlyW = b.Width;
            _settings.CallListOnlyH = b.Height;
            if (f != null) _settings.CallListOnlyFrame = f;
        }
        else
        {
            _settings.CallListX = b.X;
            _settings.CallListY = b.Y;
            _settings.CallListW = b.Width;
            _settings.CallListH = b.Height;
            if (f != null) _settings.CallListFrame = f;
        }
    }

    /// Screen-safe placement with own-move echo suppression.
    private bool PlaceCallList(CallListForm cf, int[]? g, string who)
    {
        // _placingCallForm is true only while Apply runs and is cleared in finally. Apply's result
        // is passed through unchanged.
        _placingCallForm = true;
        try { return WinGeo.Apply(cf, g, who); }
        finally { _placingCallForm = false; }
    }

    // After start-up the main window is placed again with its exact stored frame.
    private void RestoreMainExact()
    {
        var g = MainGeometry();
        // Only a window in the normal state with stored geometry is placed again. The bounds
        // before and after are logged when they differ.
        if (WindowState == FormWindowState.Normal && g != null)
        {
            var before = Bounds;
            WinGeo.Apply(this, g, "Main window (start)");
            if (Bounds != before)
            {
                ZbLog.Info("Window", $"Main window after start {Fmt(before)} → {Fmt(Bounds)} (frame {WinGeo.Frame(this)?.ToString() ?? "?"})");
            }

        }
        // A frame left over from the only-calls mode is moved into WindowFrame once and then
        // cleared. The geometry is then stored and saved.
        if (_settings.OnlyCallsMain != null)
        {
            _settings.WindowFrame = _settings.OnlyCallsMain;
            _settings.OnlyCallsMain = null;
            StoreMainGeometry();
            _settings.Save();
        }
    }

    // =============================================================================
    #endregion
    // =============================================================================
    // =============================================================================
    #region QSO form
    // =============================================================================

    /// Wires the menu item, the view's call double click and the placement of the docked QSO form.
    private void SetupQso()
    {
        // The menu item toggles the form: a visible, undisposed form is closed, otherwise it is
        // shown.
        _miQso.Click += (_, _) => { if (_qsoForm is { IsDisposed: false, Visible: true }) CloseQsoForm(); else ShowQsoForm(); };
        // Calls double-clicked in the view start a QSO at the row's frequency, with the source
        // Skimmer.
        _view.CallDoubleClicked += (r, call) => OpenQso(call, QsoSource.Skimmer, r.FrequencyHz);
        // A docked QSO form follows every move and resize of the main window.
        Move += (_, _) => PlaceDockedQso();
        SizeChanged += (_, _) => PlaceDockedQso();
        // The form reopens at start-up if it was open when the program last closed.
        Shown += (_, _) => { if (_settings.QsoFormShown) ShowQsoForm(); };
    }

    /// The call-list window's double clicks start a QSO here.
    private void HookQso(CallListForm cf)
    {
        // List entries carry their own frequency; RTTY entries start the QSO in RTTY, all others
        // in CW.
        cf.EntryDoubleClicked += e => OpenQso(e.Call, QsoSource.List, e.FrequencyHz, e.IsRtty ? "RTTY" : "CW");
        // A double click on an empty place opens an empty draft with no frequency hint, for typing
        // a call by hand.
        cf.EmptyDoubleClicked += () => OpenQso("", QsoSource.Input, null);
    }

    /// Rebuilds the lookup chain from the credentials.
    private void RebuildQsoLookup(string qrzUser, string qrzPass, string hamUser, string hamPass)
    {
        // The field is cleared before the old chain is disposed, so _qsoChain never refers to a
        // disposed chain.
        var old = _qsoChain;
        _qsoChain = null;
        old?.Dispose();
        // A service counts as configured when the user name is not blank and the password is not
        // empty. A non-null reason leaves _qsoChain null, and that reason is handed to the lookup
        // instead.
        _qsoOff = QsoLookup.OffReason(_settings.LookupService,
            !string.IsNullOrWhiteSpace(qrzUser) && qrzPass.Length > 0,
            !string.IsNullOrWhiteSpace(hamUser) && hamPass.Length > 0);
        if (_qsoOff == null)
            _qsoChain = LookupChain.Create(qrzUser, qrzPass, hamUser, hamPass, null);
    }

    /// The frequency at the time of a QSO start with its source: transceiver connected → its
    /// RX frequency (pending while an own tune echo is expected), otherwise the engine's RF frequency.
    private (double? Hz, QsoSource FreqSource) QsoFreq(double? engineHz) => QsoFreq(engineHz, out _);

    private (double? Hz, QsoSource FreqSource) QsoFreq(double? engineHz, out DateTime until)
    {
        // until stays default unless a pending transceiver tune gives it a value.
        until = default;
        // A connected rig with a positive frequency wins over the engine frequency.
        if (_rig.Controller is { Connected: true } rig && rig.FrequencyHz is { } trx && trx > 0)
        {
            // PickTrx weighs the rig's frequency against _pendingTune at the current time. When a
            // tune echo is still expected, the source is TrxTarget and until says how long to
            // wait.
            var (hz, pending, pend) = QsoDraft.PickTrx(trx, _pendingTune, DateTime.UtcNow);
            until = pend;
            return (hz, pending ? QsoSource.TrxTarget : QsoSource.Rig);
        }
        // The engine frequency is converted by SignalRf, and only a positive RF value is used.
        if (engineHz is { } e && SignalRf(e) is { } rf && rf > 0)
        {
            return (rf, QsoSource.Channel);
        }

        return (null, QsoSource.Empty);
    }

    /// Opens/focuses the QSO form and starts a QSO with the frequency and mode at the time of the click.
    internal void OpenQso(string call, QsoSource src, double? engineHz, string mode = "CW")
    {
        if (IsDisposed || _closingMain) return;
        var click = DateTime.UtcNow;
        // The call is trimmed and upper-cased: " dl1abc " becomes "DL1ABC". A null call becomes an
        // empty one.
        call = (call ?? "").Trim().ToUpperInvariant();
        // The same non-empty call keeps the running draft and its start time; the form is only
        // brought forward.
        if (call.Length > 0 && _qso.SameCall(call))
        {
            ShowQsoForm(); // the same call again: only bring the open QSO form forward
            SetStatus("A QSO with " + call + " is already in the form (not saved)", 6, false);
            return;
        }
        // the form holds an unsaved QSO: Yes discards it and uses the click
        if (_qso.NeedsConfirmReplace(call))
        {
            ShowQsoForm();
            var onQso = _qso.Call.Length > 0 ? "with " + _qso.Call : "(no callsign)";
            var getsQso = call.Length > 0 ? "with a new QSO with " + call : "with an empty form";
            // No is the default button, and any answer other than Yes keeps the unsaved draft. The
            // message box is owned by the QSO form when one exists.
            if (MessageBox.Show(_qsoForm ?? (IWin32Window)this,
                    $"The QSO {onQso} has not been saved yet.\n\nDiscard it and replace it {getsQso}?",
                    "QSO form", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
            {
                SetStatus("QSO form: unsaved QSO remains", 5, false);
                return;
            }
        }
        // The start time is the click time taken before the dialog, but the frequency is read now,
        // after any confirmation.
        var (freq, freqSrc) = QsoFreq(engineHz, out var until);
        // Begin returns the draft generation. The lookup gets it so that results for a replaced
        // draft can be dropped.
        var gen = _qso.Begin(call, src, click, freq, freqSrc, mode);
        // When the rig frequency is only a pending tune target, the draft marks it as pending
        // until the echo deadline and StartQsoPending begins watching it.
        if (freqSrc == QsoSource.TrxTarget && freq is { } pendHz)
        {
            _qso.SetFreqPending(pendHz, until, false);
            StartQsoPending();
        }
        ShowQsoForm();
        var fmt = freq is { } qf
            ? $", {QsoDraft.FormatKHz(qf)} kHz ({QsoDraft.SourceText(freqSrc)})"
            : ", frequency unknown";
        // Without a call no lookup starts. The call field gets focus, and QsoCallConfirmed starts
        // the lookup once Enter is pressed.
        if (call.Length == 0)
        {
            _qsoForm?.ShowDraft("Enter a callsign and confirm with Enter – then start time and lookup" + fmt, true);
            _qsoForm?.FocusCall();
            return;
        }
        _qsoForm?.ShowDraft($"QSO with {call} started {click:HH:mm:ss} UTC{fmt}", true);
        ZbLog.Info("QSO", $"QSO form: {call} ({QsoDraft.SourceText(src)}){fmt}");
        // StartQsoLookup is async void and not awaited, so OpenQso returns while the lookup runs.
        StartQsoLookup(gen, call);
    }

    /// Start by hand: the typed call is confirmed with Enter, start time and lookup follow.
    private void QsoCallConfirmed(string call)
    {
        // ConfirmCall decides whether the typed call is accepted. If it is refused, the draft
        // message is cleared and no lookup starts.
        if (!_qso.ConfirmCall(call, DateTime.UtcNow, true))
        {
            _qsoForm?.ShowDraft(null, false);
            return;
        }
        _qsoForm?.ShowDraft($"Callsign {_qso.Call}, start {_qso[QsoField.StartUtc].Text} UTC", true);
        StartQsoLookup(_qso.Generation, _qso.Call);
    }

    /// Lookup fill for a QSO only if the call is still the draft's (generation check in the service).
    private async void StartQsoLookup(int gen, string call)
    {
        // Each lookup message goes to the log, the status bar and the form's draft line.
        void Report(string msg) { ZbLog.Info("QSO form", msg); SetStatus(msg); _qsoForm?.ShowDraft(msg, false); }

        // The query status appears only when a chain exists. Without one, _qsoOff carries the
        // reason into FillWithRetryAsync.
        if (_qsoChain != null) SetStatus($"QSO form {call}: querying {_qsoChain.Source} …", 10, false);
        try
        {
            // The catch below matters: an exception leaving an async void method is raised on the
            // UI context instead of being handled here.
            await QsoLookup.FillWithRetryAsync(_qso, gen, call, _qsoChain, _qsoOff,
                Report, null, default);
        }
        catch (Exception ex)

        {
            ZbLog.Error("QsoLookup", ex);
            // The failure is recorded against this generation and call, so a newer draft is not
            // marked.
            _qso.MarkLookupFailed(gen, call);
            Report($"QSO form {call}: lookup failed ({ex.Message})");
        }
    }

    // Manual save: the completed QSO is appended as an ADIF record, then an empty draft
    // starts with the current frequency.
    private void SaveQso()
    {
        // CompleteForSave returns null when the draft has no callsign, and then nothing is
        // written.
        var rec = _qso.CompleteForSave(DateTime.UtcNow);
        if (rec == null)
        {
            SetStatus("QSO form: no callsign – nothing saved", 8, false);
            _qsoForm?.ShowDraft("No callsign – nothing saved.", false);
            return;
        }
        var path = Path.Combine(UserDataPath.ProfileDir, "logbuch.adi");
        string msg;
        try
        {
            // If appending fails, the method returns before the draft is reset, so the QSO stays
            // in the form.
            AdifLog.Append(path, rec, DateTime.UtcNow, Version);
        }
        catch (Exception ex)
        {
            ZbLog.Error("Save QSO", ex);
            _qsoForm?.ShowDraft("Not saved: " + ex.Message, false);
            MessageBox.Show(_qsoForm ?? (IWin32Window)this,
                "The QSO could not be appended to the logbook – it stays in the form.\n\n" + path + "\n\n" + ex.Message,
                "QSO form", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        msg = $"Saved: {rec[QsoField.Call].Text} {rec.StartUtc:HH:mm}–{rec.EndUtc:HH:mm} UTC → {path}";
        // SaveQsoToDb returns text that is appended to the status message.
        msg += SaveQsoToDb(rec);
        // Without a logbook database, the saved call is added to LogbookCalls directly.
        if (_logDb == null)
        {
            LogbookCalls.Add(rec[QsoField.Call].Text);
        }
        if (MarkedCalls.Path == null) EnableMarked();
        // CallFilter.OnQsoSaved returns text only when saving this call changes the block list;
        // that text is added to the message and logged.
        if (CallFilter.OnQsoSaved(rec[QsoField.Call].Text) is { } blocked)
        {
            msg += " – " + blocked;
            ZbLog.Info("Block list", blocked);
        }
        ZbLog.Info("QSO", msg);
        // The next draft takes only the rig frequency, because no engine frequency is passed.
        // Without a connected rig the frequency source is Empty.
        var (freq, src) = QsoFreq(null, out var until);
        _qso.BeginEmpty(freq, src);
        if (src == QsoSource.TrxTarget && freq is { } pendHz)
        {
            _qso.SetFreqPending(pendHz, until, false);
            StartQsoPending();
        }
        // An unknown frequency adds nothing to the prompt.
        var fmt = freq is { } qf ? $", {QsoDraft.FormatKHz(qf)} kHz ({QsoDraft.SourceText(src)})" : "";
        _qsoForm?.ShowDraft(msg + "  Enter the callsign for the next QSO" + fmt, true);
        _qsoForm?.FocusCall();
        SetStatus(msg, 10, false);
    }

    /// Open/focus the QSO form in its stored shape (docked or free).
    private void ShowQsoForm()
    {
        if (IsDisposed || _closingMain) return;
        // A new form is built only when none exists or the old one is disposed. Each handler is
        // wired once, on the new instance.
        if (_qsoForm is not { IsDisposed: false })
        {
            var f = _qsoForm = new QsoForm(_qso) { Docked = _settings.QsoFormDocked };
            f.SaveClicked += SaveQso;
            f.StateChanged += m =>
            {
                // The default hint text is not copied to the status bar. Other messages get a
                // "QSO: " prefix unless they already start with "QSO".
                if (m.Length > 0 && m != "Double-click a callsign (call list or call column) to start a QSO; double-click an empty place in the list: enter a callsign by hand.")
                    SetStatus(m.StartsWith("QSO", StringComparison.Ordinal) ? m : "QSO: " + m, 10, false);
            };
            f.DiscardClicked += DiscardQso;
            f.FreqRefreshRequested += QsoFreqRefresh;
            f.HistoryRequested += ShowQsoHistory;
            f.CallConfirmed += QsoCallConfirmed;
            f.Problem += t => SetStatus(t, 8, false);
            // Undocking places the form freely. The default placement is used when no four-value
            // frame is stored.
            f.DockClicked += () =>
            {
                _settings.QsoFormDocked = !_settings.QsoFormDocked;
                f.Docked = _settings.QsoFormDocked;
                if (f.Docked) PlaceDockedQso();
                else PlaceFreeQso(f, _settings.QsoFormFrame is not { Length: 4 });
                _settings.Save();
            };
            // The frame is only remembered in the free shape and only for user moves
            // (_placingQso covers our own placements); dragging a docked form undocks it.
            f.Move += (_, _) =>
            {
                // Moves caused by _placingQso placements and moves of a hidden form are ignored.
                if (_placingQso || !f.Visible) return;
                // A move while the left mouse button is down on a docked form is a user drag, so
                // the form undocks and its frame starts being stored.
                if (f.Docked && Control.MouseButtons == MouseButtons.Left) { _settings.QsoFormDocked = false; f.Docked = false; }
                if (!f.Docked) StoreQsoFrame(f);
            };
            // Size changes are stored only in the free shape and only for user changes.
            f.SizeChanged += (_, _) => { if (!_placingQso && f.Visible && !f.Docked) StoreQsoFrame(f); };
            // LoTW checks answer false when no _lotw data is loaded.
            f.IsLotw = c => _lotw?.IsLotw(c) ?? false;
            HookQsoForm(f);
            f.FormClosing += (_, ev) =>
            {
                // Only a user close asks about unsaved input. A close by code or while the main
                // window closes skips the prompt and keeps the data.
                if (ev.CloseReason == CloseReason.UserClosing && !_closingMain && !_qsoClosingByCode)
                {
                    if (QsoHasUnsavedInput() && !QsoAskDiscard(f))
                    {
                        ev.Cancel = true; // No keeps the form open
                        SetStatus("QSO form stays open", 4, false);
                        return;
                    }
                    // After the user agrees, or when there is no unsaved input, the draft is
                    // discarded before the form goes.
                    DiscardQsoData();
                }
                if (!f.Docked) StoreQsoFrame(f);
                // QsoFormShown is cleared only on a user close. When the main window closes, it
                // stays true so the form reopens at the next start.
                if (ev.CloseReason == CloseReason.UserClosing && !_closingMain)
                {
                    _settings.QsoFormShown = false;
                    _miQso.Checked = false;
                    _settings.Save();
                }
            };
            // The field is cleared only if it still points to this form, so a newer form replacing
            // it is not lost.
            f.FormClosed += (_, _) => { if (ReferenceEquals(_qsoForm, f)) _qsoForm = null; };
            // In the only-calls mode the form is shown without the main window as owner.
            if (_onlyCalls) f.Show(); else f.Show(this);
            if (f.Docked && !_onlyCalls) PlaceDockedQso();
            else PlaceFreeQso(f, _settings.QsoFormFrame is not { Length: 4 });
            // An active draft keeps its own display (null); otherwise the start hint is shown.
            f.ShowDraft(_qso.Active ? null : "Double-click a callsign (call list or call column) to start a QSO; double-click an empty place in the list: enter a callsign by hand.", true);
        }
        else
        {
            // An existing form is restored from minimized before it is activated.
            if (_qsoForm.WindowState == FormWindowState.Minimized) _qsoForm.WindowState = FormWindowState.Normal;
            _qsoForm.Activate();
        }
        // The setting is saved only when it actually changes.
        if (!_settings.QsoFormShown)
        {
            _settings.QsoFormShown = true;
            _settings.Save();
        }
        _miQso.Checked = true;
    }

    /// Close the QSO form, remembering the last position.
    private void CloseQsoForm()
    {
        if (_qsoForm is { IsDisposed: false } f)
        {
            // The free-shape frame is stored before closing, because FormClosing skips nothing but
            // the prompt here.
            if (!f.Docked) StoreQsoFrame(f);
            _settings.QsoFormShown = false;
            _miQso.Checked = false;
            _settings.Save();
            // _qsoClosingByCode makes FormClosing skip the discard prompt and DiscardQsoData. It
            // is reset in finally even if Close throws.
            _qsoClosingByCode = true; // programmatic close: no discard prompt
            try { f.Close(); }
            finally { _qsoClosingByCode = false; }
        }
    }

    /// Unsaved QSO input: an active draft with content or a pending call in the form's call field.
    internal bool QsoHasUnsavedInput() =>
        _qso.Active && _qso.HasContent || _qsoForm is { IsDisposed: false } f && f.HasPendingCall;

    #endregion
    // =============================================================================

    // Test hooks: access to the form and the draft in tests.
    internal QsoForm? TestQsoForm => _qsoForm;
    /// <summary>
    /// Exposes the same draft field that OpenQso, SaveQso and the form work on.
    /// </summary>
    internal QsoDraft TestQso => _qso;
}
