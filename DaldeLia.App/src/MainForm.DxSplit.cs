using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Spots;
using System.Linq;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    private void UpdateCallForm()
    {
        if (_chkCalls.Checked)
        {
            // An open list is kept; checking again creates no second window.
            if (_callForm is { IsDisposed: false }) return;
            _callForm = new CallListForm(_callList, hz => _view.FormatFreq(hz), _callList.ExpiryMinutes, e => CallColor(e, false))
                { ManualColor = _manualColor };
            Rectangle? target = WinGeo.Target(_callForm, CallListGeometry(), out int cmon);
            if (target is { } cb) _callForm.Bounds = cb; else _callForm.Location = new Point(Math.Max(0, Right - 370), Top + 120);
            _callForm.EntryClicked += e => { ListCallClicked(e.Call); SelectSignal(RowOfEntry(e), e.FrequencyHz); StationClicked(RowOfEntry(e), e.Call, e.UpWord); _view.CenterOn(e.FrequencyHz); if (_dxSplit == null) ClickTune(e.FrequencyHz, e.Call, e.Call); };
            _callForm.EntryRightClicked += (e, pt) => { MarkOnMap(e.Call); ShowCallMenu(RowOfEntry(e), e.Call, pt); };
            HookQso(_callForm);
            _callForm.GlobeClicked += OpenDatabasePage;
            _callForm.MapMarkCall = _mapMarkCall;
            HookCallForm(_callForm);
            _callForm.EmptyRightClicked += p =>
                ShowMenu(p, ListClearItem(), N1mmSettingsItem());
            _callForm.ClearClicked += () => ClearCallList();
            _callForm.ExpiryChanged += m => { _settings.CallListExpiryMin = m; _settings.Save(); DisplayTextStore.OwnerHoldSec = m * 60.0; };
            _callForm.IsDx = IsDxEntry;
            _callForm.DxOnly = _settings.CallListDxOnly;
            _callForm.DxOnlyChanged += on => { _settings.CallListDxOnly = on; _settings.Save(); };
            _callForm.CqOnly = _settings.CallListCqOnly;
            _callForm.CqOnlyChanged += on => { _settings.CallListCqOnly = on; _settings.Save(); };
            _callForm.CallColumnWidth = _settings.CallListCallColumnPx;
            _callForm.CallColumnWidthChanged += w => { _settings.CallListCallColumnPx = w; _settings.Save(); };
            _callForm.Docked = _settings.CallListDocked;
            _callForm.DockClicked += () =>
            {
                if (_callForm is not { IsDisposed: false } cf) return;
                if (!_settings.CallListDocked)
                {
                    _settings.CallListDocked = true;
                    cf.Docked = true;
                    PlaceDockedCallForm();
                }
                else
                {
                    _settings.CallListDocked = false;
                    cf.Docked = false;
                    // Raised around the programmatic move, so the LocationChanged, SizeChanged and
                    // Resize handlers do not save it or take it for a user drag; the finally
                    // clears it even if setting Bounds throws.
                    _placingCallForm = true;
                    try { cf.Bounds = new Rectangle(Math.Max(0, Right - 370), Top + 120, 360, 560); }
                    finally { _placingCallForm = false; }
                    SaveCallForm();
                }
                _settings.Save();
            };
            _callForm.Move += (_, _) => CallFormMovedByUser();
            _callForm.ResizeEnd += (_, _) => { if (_onlyCalls || !_settings.CallListDocked) { SaveCallForm(); _settings.Save(); } };
            // Geometry is saved only for a floating or calls-only list, and not while we place it,
            // while the main window closes, or while it is hidden.
            _callForm.LocationChanged += (_, _) => { if ((_onlyCalls || !_settings.CallListDocked) && !_placingCallForm && !_closingMain && _callForm is { Visible: true }) { SaveCallForm(); _settings.Save(); } };
            _callForm.SizeChanged += (_, _) => { if ((_onlyCalls || !_settings.CallListDocked) && !_placingCallForm && !_closingMain && _callForm is { Visible: true }) { SaveCallForm(); _settings.Save(); } };
            // Dragging or resizing a docked list with the left mouse button undocks it.
            _callForm.Resize += (_, _) => CallFormMovedByUser();
            _callForm.LocationChanged += (_, _) => DockFollow();
            _callForm.SizeChanged += (_, _) => DockFollow();
            _callForm.FormClosing += (_, ev) =>
            {
                SaveCallForm();
                // Only a close by the user clears the checkbox; closing together with the main
                // window leaves it checked.
                if (ev.CloseReason == CloseReason.UserClosing && !_closingMain)
                    _chkCalls.Checked = false;
            };
            HookOnlyCalls(_callForm);
            if (_onlyCalls)
            {
                _callForm.Bounds = OnlyCallsBounds(_callForm);
                _callForm.Show();
                PlaceCallList(_callForm, CallListOnlyGeometry(), "Call list (Calls only)");
            }
            else
            {
                // Shown owned by the main window; the calls-only list is shown without an owner.
                _callForm.Show(this);
                if (!_settings.CallListDocked) PlaceCallList(_callForm, CallListGeometry(), "Call list");
            }
            if (_settings.CallListDocked && !_onlyCalls) PlaceDockedCallForm();
            if (_settings.N1mmMode) _callForm.SetN1mmList(true);
        }
        else if (_callForm is { IsDisposed: false })
        {
            SaveCallForm();
            _callForm.Close();
            // Cleared so the next check creates a new list.
            _callForm = null;
        }
    }

    /// <summary>Resets the display/operation settings to the build defaults. Device and station
    /// are kept, the current settings are backed up to a file, then after confirmation DaldeLia
    /// restarts — cheaper and more reliable than putting all sections back into a dozen controls
    /// by hand; the decoder is assembled at startup.</summary>
    private void ResetToFactory()
    {
        // Cancel is the default button, so Enter does not reset.
        if (MessageBox.Show(this,
                "Reset display and operation to factory defaults?\n" +
                "(layout, colors, waterfall, Band Scope, averaging, speed, key clicks, call list, DX only, windows)\n\n" +
                "Kept: source (SDR-IQ), bar, frequency, bandwidth, RF/IF, TRX connection with COM port,\ncallsign, grid, Telnet, MASTER.DTA, and decoder.\n\n" +
                $"The current settings.json is first backed up as settings-YYYYMMDD-HHMMSS.json in the same folder\n({AppSettings.FilePath}).\n\nZB-Skimmer then restarts.",
                "Factory defaults", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;
        // First flush the settings still in memory, then set NoSave — otherwise the restarted
        // process would be overwritten with the old values on exit.
        _settings.Flush();
        // NoSave is raised before the reset, so no save in between writes old values over the
        // defaults.
        _settings.NoSave = true;
        string? backup;
        try
        {
            backup = DaldeLia.Core.Host.AppSettings.ResetToFactory(_settings);
        }
        catch (Exception ex)
        {
            // On failure normal saving resumes, because nothing was reset.
            _settings.NoSave = false;
            MessageBox.Show(this, "Reset is not possible – nothing was changed.\n\n" + ex.Message, "Factory defaults", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        _settings.NoSave = true;   // after the reset: no save of the old in-memory settings on exit
        if (MessageBox.Show(this,
                "Display and operation reset, device and station kept." + (backup != null ? "\nBackup: " + backup : "") + "\n\nRestart now?",
                "Factory defaults", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
        {
            // The flag is set before Close, so it is already in place while the form closes.
            Program.RestartRequested = true;
            Close();
        }
        else
            SetStatus("Factory settings take effect after the next start", 15);
    }

    private void PlaceDockedCallForm()
    {
        // A minimized main window has no usable bounds to dock against.
        if (_onlyCalls || !_settings.CallListDocked || _callForm is not { IsDisposed: false } cf || WindowState == FormWindowState.Minimized) return;
        Rectangle scr = Screen.FromControl(this).WorkingArea;
        // Before the view has a handle, PointToScreen cannot be used, so the top of the form is
        // taken instead.
        int y = _view.IsHandleCreated ? _view.PointToScreen(Point.Empty).Y : Top;
        int bottom = Bounds.Bottom;
        int w = Math.Max(DockedCallListWidth, cf.MinimumSize.Width);
        int x = Right;
        // If the list does not fit to the right, it goes to the left of the main window; if that
        // leaves the screen too, it sits flush with the right edge. Example: screen right 1920,
        // main from 200 to 1700, width 300 gives x = 1620.
        if (x + w > scr.Right)
            x = Left - w >= scr.Left ? Left - w : scr.Right - w;
        var wanted = new Rectangle(x, y, w, Math.Max(120, bottom - y));
        // Bounds are applied to a normal window only, so a minimized or maximized list is restored
        // first.
        if (cf.WindowState != FormWindowState.Normal) cf.WindowState = FormWindowState.Normal;
        // An unchanged rectangle is not set again, so no move or size events fire.
        if (cf.Bounds == wanted) return;
        _placingCallForm = true;
        try { cf.Bounds = wanted; }
        finally { _placingCallForm = false; }
    }

    private void CallFormMovedByUser()
    {
        if (_placingCallForm || _onlyCalls || !_settings.CallListDocked || _callForm is not { IsDisposed: false } cf) return;
        if (!cf.Visible || cf.WindowState != FormWindowState.Normal) return;
        // Only a move with the left mouse button held counts as a user drag; moves from code or
        // the system keep the list docked.
        if (Control.MouseButtons != MouseButtons.Left) return;
        _settings.CallListDocked = false;
        cf.Docked = false;
        SaveCallForm();
        _settings.Save();
    }

    private void SyncUnlikelyPath()
    {
        UnlikelyPath.MyLocator = _settings.MyLocator;
        UnlikelyPath.BandName = _settings.Band;
    }

    /// <summary>Distance from our locator for the DX-only filter — cached per callsign. A station
    /// without a known distance counts as not DX.</summary>
    private bool IsDxEntry(CallEntry e)
    {
        // Distances depend on our locator, so a changed locator empties the cache.
        if (_dxKmLoc != _settings.MyLocator) { _dxKm.Clear(); _dxKmLoc = _settings.MyLocator; }
        if (!_dxKm.TryGetValue(e.Call, out double? km))
        {
            km = Cty.DistanceKm(_settings.MyLocator, e.Call);
            // The whole cache is dropped above 20000 entries to bound its size.
            if (_dxKm.Count > 20000) _dxKm.Clear();
            _dxKm[e.Call] = km;
        }
        // An unknown distance is not DX, and a distance equal to DxMinKm is not DX either.
        return km is { } d && d > _settings.DxMinKm;
    }

    private void SaveCallForm()
    {
        if (_callForm is not { IsDisposed: false } cf) return;
        if (_onlyCalls) { SaveOnlyCallsBounds(cf); return; }
        // A docked list takes its place from the main window, so its geometry is not stored.
        if (_settings.CallListDocked) return;
        StoreCallListGeometry(cf, false);
    }

    private void PumpSpectra()
    {
        // Local copy, so the same processor is used for the whole pump.
        WaterfallProcessor? wf = _wf;
        if (wf == null) return;
        // The loop condition n++ < 64 also counts the failed attempt, so after taking k frames n
        // is k + 1; "n > 1" therefore means at least one frame arrived, and at most 64 are taken
        // per pump.
        int n = 0;
        // Band scope from the SAME frame loop feed as the display — no second dequeue for it.
        bool scope = _scope.Visible;
        if (_view.PresenterActive)
        {
            // With an active presenter the view forwards its frames; they are metered and released here.
            while (n++ < 64 && _view.TryTakeForwarded(out WaterfallFrame fw))
            {
                MeterFrame(wf, fw);
                if (scope) _scope.AddSpectrum(fw);
                // Forwarded frames are not kept by the view, so each one must be released here
                // after metering and the scope.
                fw.Release();
            }
        }
        else
        {
            WaterfallFrame f = default;
            while (n++ < 64 && wf.TryGetFrame(out f))
            {
                MeterFrame(wf, f);
                if (scope) _scope.AddSpectrum(f);
                _view.AddSpectrum(f);   // reference handed over; the view releases it after rendering
            }
        }
        MeterTick();
        if (n > 1) _gotFrame = true;
        // Pass is done once spectra flow AND the engine produced channels.
        if (_gotFrame && _waitFirstFrame && (_worker?.Engine.TicksChannels ?? 0) > 0)
            EndWait();
        // Throttle the band scope: render only on every ScopeDivisor-th pump.
        if (scope && ++_frameNo % ScopeDivisor == 0) _scope.Tick();
    }

    private void AnnounceClick(DisplayRow r)
    {
        if (_telnet == null) return;
        // Order: manual call, decoded call, else the last word in the committed text that parses
        // as a callsign.
        string? call = r.ManualCall ?? r.Call ?? r.Committed.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .AsEnumerable().Reverse().FirstOrDefault(CallsignParser.IsCallsign);
        double? sig = SignalRf(r.FrequencyHz);
        // Hz to kHz with one decimal: 14,025,340 Hz gives 140,253.4, which rounds to 140,253,
        // giving 14,025.3 kHz; Math.Round rounds midpoints to even.
        if (call != null && sig != null)
            _host.AnnounceClick(call, Math.Round(sig.Value / 100.0) / 10.0);   // in kHz, one decimal
    }

    /// <summary>True when the row's call was entered by hand or its call-list entry is at least possible and not displaced.</summary>
    private bool Confirmed(DisplayRow r)
    {
        if (r.ManualCall != null) return true;
        CallEntry? e = _callList.EntryFor(r);
        return e != null && e.Quality >= CallQuality.Normal && !e.Displaced;
    }

    /// <summary>The station marker follows the call — click in the panoramic display or entry click in the call list.</summary>
    private void StationClicked(DisplayRow? r, string? call, string? upFromList = null)
    {
        // Recorded even during a DXpedition, so StartDx can prefill from the last clicked station.
        if (call != null) _speechCall = call;
        if (r != null && call != null) _lastStation = (r.FrequencyHz, call);
        if (_dx != null) return;   // a DXpedition always takes precedence over a split request
        // Switching to another station during an active split ends it.
        if (_dxSplit is { } prev && !string.Equals(prev.Call, call, StringComparison.OrdinalIgnoreCase))
            EndDxSplit("another callsign clicked");
        // Precedence: the row's up for this call, then the row's up word when the call was entered
        // by hand, then the up word passed from the list.
        string? up = r?.UpFor(call) ?? ((r?.ManualCall != null && r.ManualCall == call) ? r.UpWord : null) ?? upFromList;
        up ??= call == null ? null : (r == null ? null : _callList.EntryFor(r)?.UpWord)   // fall back to the call-list entry
               ?? _callList.Entries.FirstOrDefault(e => string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase))?.UpWord;
        // A split for the same call keeps its proposal untouched.
        if (_dxSplit != null) return;   // an active split stays untouched
        // Without a row or a matching list entry the frequency falls back to 0.
        double freqHz = r?.FrequencyHz ?? (_callList.Entries.FirstOrDefault(e => string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase))?.FrequencyHz ?? 0);
        _upSel = (call != null && up != null) ? (freqHz, call, UpMarker.OffsetHz(up)) : null;
        ShowSplitAsk();
    }

    /// <summary>
    /// Same condition as the ask state in ShowSplitAsk.
    /// </summary>
    internal bool TestSplitAsk => _upSel != null && _dxSplit == null && !_chkSplit.Checked;
    internal string? TestUpSelCall => _upSel?.Call;
    internal int TestUpSelOffHz => _upSel?.OffHz ?? 0;

    internal void TestStationClicked(DisplayRow? r, string? call, string? upFromList = null)
        => StationClicked(r, call, upFromList);

    /// <summary>"Split?" as a bright yellow button until asked — button attracts more than a checkbox.</summary>
    private void ShowSplitAsk()
    {
        bool ask = _upSel != null && _dxSplit == null && !_chkSplit.Checked;
        _chkSplit.Text = ask ? "Split?" : "Split";
        if (ask) { _chkSplit.BackColor = SplitAsk; _chkSplit.ForeColor = Color.Black; }
        else if (_dxSplit != null) { _chkSplit.BackColor = SplitAsk; _chkSplit.ForeColor = Color.Black; }  // a split is active → stays highlighted so you see it
        else { _chkSplit.BackColor = Color.Empty; _chkSplit.ForeColor = Color.Empty; _chkSplit.UseVisualStyleBackColor = true; }
        _tip.SetToolTip(_chkSplit, ask
            ? $"{_upSel!.Value.Call} works UP {(_upSel!.Value.OffHz / 1000.0).ToString("0.#", EnUs)} kHz – on: split on the TRX (VFO A = DX, VFO B = DX + {(_upSel!.Value.OffHz / 1000.0).ToString("0.#", EnUs)} kHz)"
            : "Split: a click in the waterfall tunes the TX VFO (VFO B), Shift+click tunes RX.\nOff: split on the TRX is off.");
        SyncTiles();
    }

    private void SetSplitBox(bool on)
    {
        // Raised only around this assignment, so a change from code can be told apart from a user
        // click.
        _splitSync = true;
        try { _chkSplit.Checked = on; } finally { _splitSync = false; }
    }

    /// <summary>Split on: VFO A = RX frequency, VFO B = RX + proposed offset. With CI-V both go
    /// in a single request, otherwise as a tune followed by a TX tune.</summary>
    private void StartDxSplit()
    {
        // Precondition: _upSel is set.
        var (freqHz, call, offHz) = _upSel!.Value;
        RigController? rc = _rig.Controller;
        string? why = rc == null ? "Split: no TRX control selected (Setup → Transceiver …)"
            : !rc.Connected ? "Split not possible: TRX disconnected"
            : SignalRf(freqHz) == null ? "Split not possible: TRX frequency unknown" : null;
        // A refused split unchecks the box and restores the ask state.
        if (why != null) { SetStatus(why, 8, true); SetSplitBox(false); ShowSplitAsk(); return; }
        long trx = RigTuning.SignalToTrx(SignalRf(freqHz)!.Value, Convention, _settings.CwPitchHz, EffReverse);
        // The TX offset is added to the TRX frequency: 14,025,000 + 2,000 gives a TX of 14,027,000
        // Hz.
        long tx = trx + offHz;
        if (rc!.Civ3) rc.RequestSplitTune(trx, RigMode, tx);
        else { rc.RequestTune(trx, RigMode); rc.RequestTxTune(tx); }
        _tuneTarget = trx;
        // Starts unconfirmed; DxSplitTick confirms it or gives up.
        _dxSplit = (trx, call!, DateTime.UtcNow, false);
        _dxStartStatus = rc.SplitStatus;   // capture the CAT's current split status, so an earlier error is not taken as the reply to this request
        SetStatus($"Split {call}: RX {RigController.FormatKHz(trx)} · TX {RigController.FormatKHz(tx)} kHz", 6, true);
        ShowSplitAsk();
    }

    private void EndDxSplit(string why, bool sendOff = true)
    {
        if (_dxSplit == null) return;
        _dxSplit = null;
        _upSel = null;
        // False when the TRX already dropped split, so nothing is sent back to it.
        if (sendOff) _host.SetSplit(false);
        SetSplitBox(false);
        _view.TxLineHz = double.NaN;
        SetStatus("Split off (" + why + ")", 5, true);
        ShowSplitAsk();
    }

    private void DxSplitTick(RigController rc)
    {
        if (_dxSplit is not (var expectRx, var call, var t0, var confirmed)) return;
        if (!rc.SplitOn)
        {
            // A split status that changed after our request is the TRX refusing the split.
            bool fail = rc.SplitStatus.Length > 0 && rc.SplitStatus != _dxStartStatus;
            // Otherwise give up once the CAT's confirmation time has passed without split.
            if (fail || DateTime.UtcNow - t0 > TimeSpan.FromMilliseconds(rc.SplitConfirmMs))
            {
                // Clears the state directly rather than through EndDxSplit, so no split-off is
                // sent for a split the TRX never switched on.
                _dxSplit = null; _upSel = null; SetSplitBox(false); ShowSplitAsk();
                if (fail) SetStatus(rc.SplitStatus, 8, true);
                else SetStatus("Split: the TRX control (CAT) does not support split", 8, true);
            }
            return;
        }
        long? va;        // VFO A = RX
        // With CI-V, the current frequency stands for VFO A while A is active; otherwise the
        // separately read VFO A value is used.
        if (rc.Civ3) va = rc.ActiveVfo == 'A' ? rc.FrequencyHz : rc.VfoAHz;
        else va = rc.VfoAHz;
        // An unknown VFO A frequency just waits for the next tick.
        if (va is not { } rx) return;
        // Once confirmed, VFO A may drift up to 1 kHz: with the DX at 14,025,000 Hz, 14,025,800
        // keeps the split and 14,026,200 ends it.
        bool aligned = Math.Abs(rx - expectRx) <= 1000;
        if (!confirmed)
        {
            // Confirm once VFO A has reached the DX frequency, or after 3 s for the retune.
            if (Math.Abs(rx - expectRx) <= 10 || DateTime.UtcNow - t0 > TimeSpan.FromSeconds(3))
                _dxSplit = (expectRx, call, t0, true);
        }
        else if (!aligned)
        {
            EndDxSplit("VFO A more than 1 kHz from the DX frequency");
        }
    }

    /// <summary>Follows a split switched on or off at the TRX: the split checkbox mirrors the TRX,
    /// and our DX split or DXpedition ends when the TRX drops split.</summary>
    private void SplitFollowTick(RigController rc)
    {
        if (!Features.SplitDx) return;
        // Acts once per new split read from the CAT; ticks without a new read change nothing.
        if (rc.SplitReadSeq == _lastSplitSeq) return;
        _lastSplitSeq = rc.SplitReadSeq;
        // Only a split read taken after the latest split request counts, so an older read cannot
        // undo a split change we just asked for.
        if (rc.SplitReadAfterGen != rc.SplitReqGen) return;
        if (_chkSplit.Checked == rc.SplitOn) return;
        // Our DX split is ended first without sending split-off, because the TRX already dropped
        // it; a running DXpedition is then ended as well.
        if (_dxSplit != null && !rc.SplitOn)   // our DX split fell off in the TRX
        {
            EndDxSplit("switched off on the TRX", sendOff: false);
            if (_dx != null) EndDx("Split switched off on the TRX");
            return;
        }
        if (_dx != null && !rc.SplitOn)   // DXpedition mode follows even without a DX split
        {
            SetSplitBox(false);
            _view.TxLineHz = double.NaN;
            EndDx("Split switched off on the TRX");
            ShowSplitAsk();
            return;
        }
        SetSplitBox(rc.SplitOn);
        if (!rc.SplitOn) _view.TxLineHz = double.NaN;
        ShowSplitAsk();
        // Status shows 8 s for a TRX split message, 5 s otherwise.
        SetStatus(rc.SplitOn ? "Split switched on at the TRX" : (rc.SplitStatus.Length > 0 ? rc.SplitStatus : "Split switched off on the TRX"), rc.SplitOn || rc.SplitStatus.Length == 0 ? 5 : 8, true);
    }

    /// <summary>Fills the SPAN menu with the presets up to the view's current maximum.</summary>
    private void FillSpanCombo(int select)
    {
        // Keeps the index changes made while refilling from being taken as a user choice.
        _spanSync = true;
        try
        {
            _cbSpan.Items.Clear();
            int n = FrequencyWindow.PresetCount(_view.Window.MaxPresetHz);
            for (int i = 0; i < n; i++)
                _cbSpan.Items.Add((FrequencyWindow.SpanPresetsHz[i] / 1000.0).ToString("0.#", EnUs) + " kHz");
            _cbSpan.SelectedIndex = Math.Clamp(select, 0, n - 1);
        }
        finally { _spanSync = false; }
    }

    /// <summary>Sets the DX checkbox from code — _dxSync keeps the checkbox handler from
    /// re-entering StartDx/EndDx.</summary>
    private void SetDxBox(bool on)
    {
        _dxSync = true;
        try { _chkDx.Checked = on; }
        finally { _dxSync = false; }
    }

    /// <summary>DXpedition: asks for callsign, DX frequency and TX offset, prefilled from the last
    /// clicked station. Accepting stores them, narrows the panadapter around the DX frequency and,
    /// with a connected TRX, sets the split — VFO A to the DX frequency, VFO B to the DX offset.</summary>
    private void StartDx()
    {
        // Prefill with the last clicked station, else the station proposed for split.
        string call = _settings.DxCall;
        double khz = _settings.DxFreqKHz;
        // The last clicked station wins over the split proposal, and only when its RF frequency is
        // known; the kHz value is rounded to 0.1 kHz.
        if (_lastStation is (var lfHz, var lc) && SignalRf(lfHz) is { } lf)
            { call = lc; khz = Math.Round(lf / 100.0) / 10.0; }
        else if (_upSel is (var ufHz, var uc, _) && SignalRf(ufHz) is { } uf)
            { call = uc; khz = Math.Round(uf / 100.0) / 10.0; }
        var ask = DxDialog.Ask(this, call, khz, _settings.DxUpKHz);
        // Cancelling the dialog unchecks the DX box again.
        if (ask == null) { SetDxBox(false); return; }
        var (c, hz) = ask.Value;
        _settings.DxCall = c;
        _settings.DxFreqKHz = hz / 1000.0;
        _settings.Save();
        // Dropped without sending split-off, because the split request below replaces it.
        if (_dxSplit != null) { _dxSplit = null; _upSel = null; }   // starting the DXpedition cancels a running DX split
        _dx = (c, hz);
        _rst.Clear();
        _rst.OwnerCall = c;
        if (_sdrMode)
        {
            // Remembers the span in force before, falling back to the setting converted from kHz
            // to Hz.
            _dxSpanBefore = _view.Window.SpanPresetHz > 0 ? _view.Window.SpanPresetHz : _settings.SpanKHz * 1000;
            // Up to ±15 kHz for the time, so the checkbox click does not open the larger preset list.
            _view.Window.MaxPresetHz = 30_000;
            FillSpanCombo(FrequencyWindow.NearestPreset(10_000));
            _view.SetSpanPreset(10_000, ReferenceHeight);   // the station in the middle
            AnchorDxView();
        }
        // The sign is written separately, so a negative offset gets the typographic minus; the
        // magnitude always shows at least one decimal.
        string off = (_settings.DxUpKHz >= 0 ? "+" : "−") + Math.Abs(_settings.DxUpKHz).ToString("0.0#", EnUs);
        if (_rig.Controller is not { Connected: true } rc)
        {
            SetSplitBox(false);
            ShowSplitAsk();
            SetStatus("DXpedition " + c + ": no TRX connected – split not set", 8, true);
        }
        else
        {
            long trx = RigTuning.SignalToTrx(hz, Convention, _settings.CwPitchHz, EffReverse);
            // Offset from kHz to whole Hz: 1.5 kHz adds 1,500 Hz to the TRX frequency.
            long tx = trx + (long)Math.Round(_settings.DxUpKHz * 1000.0);
            if (rc.Civ3) rc.RequestSplitTune(trx, RigMode, tx);   // RX, mode and split in one request
            else
            {
                rc.RequestTune(trx, RigMode);
                rc.RequestTxTune(tx);
            }
            _tuneTarget = trx;
            // The DXpedition sets no _dxSplit, so DxSplitTick does not supervise it; only
            // SplitFollowTick ends it when the TRX drops split.
            SetSplitBox(true);
            ShowSplitAsk();
            SetStatus($"DXpedition {c}: RX {RigController.FormatKHz(trx)} · TX {RigController.FormatKHz(tx)} kHz ({off} kHz)", 8, true);
        }
        UpdateDxView();
    }

}
