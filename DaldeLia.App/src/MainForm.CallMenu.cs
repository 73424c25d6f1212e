/*
 * Runs the main window's per-callsign actions: the right-click call and text menus, setting and
 * spotting a manual call, pinning, deleting, blocking, the watch list, callsign lookup, click and
 * mouse-wheel tuning, the Setup menu and external list editing. Most actions change the shared
 * call list, the display rows in _store and the marked or blocked lists, then refresh _view and,
 * if it is open, _callForm so both stay in step. Results that arrive off the UI path (spot
 * results, k= corrections, editor exit) are posted back through _uiActions or BeginInvoke before
 * they touch rows or controls. RebuildLookup must run before lookups or the k= rule can use the
 * configured service, and it ends by rewiring that rule.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Dsp;
using DaldeLia.Core.Host;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

public sealed partial class MainForm : Form {

    // Tunes the TX frequency to the clicked signal; RX stays where it is.
    private void TuneTx(double engineHz, string what) {
        // The checks run in a fixed order (controller chosen, connected, signal RF known); each
        // failure shows a status and returns before anything is sent, and only the TX side is
        // moved through _host.
        var rig = _rig.Controller;
        if (rig == null) {
            SetStatus("Split: no TRX control selected (Setup → Transceiver …)", 8, true); return;
        }
        if (!rig.Connected) {
            SetStatus("Split not possible: TRX disconnected", 8, true); return;
        }
        double? txRf = SignalRf(engineHz);
        if (txRf == null) {
            SetStatus("Split not possible: TRX frequency unknown", 8, true); return;
        }
        // The signal's RF becomes the dial value the rig expects, using the convention, CW pitch
        // and reverse setting; TuneToSignal uses the same conversion, so RX clicks and TX split
        // land on the same signal.
        long txHz = RigTuning.SignalToTrx(txRf.Value, Convention, _settings.CwPitchHz, EffReverse);
        _host.TuneTx(txHz);
        SetStatus($"TX target {RigController.FormatKHz(txRf.Value)} kHz ({what}) – RX stays", 4, true);
    }
    /// <summary>
    /// The watch list is switched on with the profile's gemerkt.txt the first time it is needed, so
    /// Add always has a file behind it.
    /// </summary>
    private void RememberManual(string call) {
        if (MarkedCalls.Path == null) EnableMarked();
        MarkedCalls.Add(call);
        PropMarkedLater(call);
    }
    private void OnWordRightClick(DisplayRow r, string word) {
        // Trim with a character array only strips the ends: "dl1abc," becomes "DL1ABC" and
        // "DL1ABC/" becomes "DL1ABC", while "DL1ABC/P" keeps its inner slash.
        string call = word.Trim().Trim(new[] { '.', ',', '?', '!', ':', ';', '=', '/' }).ToUpperInvariant();
        if (!CallsignParser.IsManualCallsign(call)) {
            SetStatus($"“{word}” is not a callsign", 4); return;
        }
        int n = DisplayTextStore.SetManualCall(r, call);   // 2nd right-click = spot
        RememberManual(call);
        // The first right-click of a pair only sets the call; the spot comes with the second one.
        _callList.SetManual(r, DateTime.UtcNow);
        _view.RowsChanged();
        // A count of 1 from SetManualCall means only the call was set; any other count falls
        // through to the spot attempt.
        if (n == 1) { _view.Flash(r.Key, "FIXED"); SetStatus($"{call} set (right-click again = spot)", 6); return; }
        // ManualSpotted is set only in the success callback below, so after one sent spot further
        // right-clicks on this row just flash and stop.
        if (r.ManualSpotted) { _view.Flash(r.Key, "SPOTTED");
            SetStatus($"{call} was already spotted", 4); return; }
        double? rf = SignalRf(r.FrequencyHz);
        if (rf == null) { _view.Flash(r.Key, "NO SPOT"); SetStatus("Spot not possible: frequency unknown (TRX disconnected)", 6); return; }
        // The kHz value is taken before the request so the status can show it later, e.g. 14025300
        // Hz gives "14025.3 kHz".
        double khz = rf.Value / 1000.0;
        // WPM is rounded to a whole number (22.6 becomes 23); the result is handled by queuing the
        // work on _uiActions rather than touching rows and view inside the callback.
        _host.RequestManualSpot(call, rf.Value, r.SnrDb, (int)Math.Round(r.Wpm), r.Cq, spotted => {
            _uiActions.Enqueue(() => {
                if (spotted) {
                    r.ManualSpotted = true;      // second right-click now ignored on THIS row
                    _callList.SetManual(r, DateTime.UtcNow);
                    _view.RowsChanged();
                    _view.Flash(r.Key, "SPOTTED");
                    SetStatus($"Spot sent: {call} {khz:F1} kHz (manual)", 6);
                } else {
                    _view.Flash(r.Key, "BLOCKED");
                    SetStatus($"Spot {call} not sent: duplicate lock or own callsign", 6);
                }
            });
        });
    }
    /// <summary>
    /// Finds the display row for a call-list entry by handing the current rows and the EntryFor
    /// mapping to CallList.RowOfEntry.
    /// </summary>
    private DisplayRow? RowOfEntry(CallEntry e) =>
        CallList.RowOfEntry(_store.Rows, e, _callList.EntryFor, 80);
    private void ShowMenu(Point screen, params ToolStripItem[] items) {
        // The previous menu is disposed before a new one is built, so only one context menu exists
        // and old ones do not pile up.
        _ctx?.Dispose(); _ctx = new ContextMenuStrip();
        _ctx.Items.AddRange(items);
        _ctx.Show(screen);
    }
    private void ShowCallMenu(DisplayRow r, string call, Point screen) {
        ShowMenu(screen, CallMenuItems(r, call));
    }

    /// <summary>The right-click call menu as-is.</summary>
    internal ToolStripItem[] RenderCallMenuItems(string call) => CallMenuItems(null, call);

    /// <summary>The monitor bar with a 600 Hz tone.</summary>
    internal void RenderMonitorBar(double relHz, int bw) {
        // Forces the monitor on at -6 volume and places the monitor band around relHz using the
        // offsets CwToneDsp returns for this bandwidth and a 600 Hz tone.
        _chkMonitor.Checked = true;
        _tbVol.Value = -6;
        UpdateVolCaption();
        var (lo, hi) = CwToneDsp.RfOffsets(bw, 600); _view.SetMonitorBand(relHz + lo, relHz + hi, bw);
        _view.RenderBwHover();
    }

    /// <summary>
    /// r may be null (RenderCallMenuItems passes null); then Pin is disabled and its handler
    /// returns early, while the other items act on the call string alone.
    /// </summary>
    private ToolStripItem[] CallMenuItems(DisplayRow? r, string call) {
        var del = new ToolStripMenuItem($"Delete ({call})");
        // Deletion runs only after the operator confirms the dialog.
        del.Click += (_, _) => { if (Confirm.Ask(this, $"Remove {call} from the call list and the call column?\n\nIt will reappear only after a new confirmation.", "Delete callsign")) DeleteCall(call); };
        // Pin keeps the call on the signal; a second click releases it.
        var pin = new ToolStripMenuItem("Pin") { Checked = r != null && r.CallFixed && r.ManualCall == call };
        pin.Enabled = r != null;
        pin.Click += (_, _) => {
            if (r == null) return;
            // When this exact call is pinned the click releases it; when the row is unpinned or
            // pinned to another call, this call is fixed instead.
            if (r.CallFixed && r.ManualCall == call) {
                DisplayTextStore.ReleaseCall(r);
                _callList.ReleaseManual(r);
                SetStatus($"{call} released – recognition takes over again", 5); 
            }
            else { DisplayTextStore.FixCall(r, call);
                  _callList.SetManual(r, DateTime.UtcNow); // pinned = operator decision
                  RememberManual(call); _view.Flash(r.Key, "PINNED"); SetStatus($"{call} pinned (right-click → Pin = release)", 6); }
            // Both branches end here so the view and an open call window always show the new
            // state.
            _view.RowsChanged();
            if (_callForm is { IsDisposed: false }) _callForm.RefreshList(true);
        };
        var fix = new ToolStripMenuItem($"Correct …");
        fix.Click += (_, _) => CorrectCall(r, call);
        var spot = new ToolStripMenuItem($"Add to the block list ({call})");
        // Blocking also asks first; AddToBlacklist then writes the list and deletes the call.
        spot.Click += (_, _) => { if (Confirm.Ask(this, $"Add {call} to the block list (blacklist.txt)?\n\nIt will then no longer be shown and will never be spotted.", "Block callsign")) AddToBlacklist(call); };
        // The check mark mirrors current watch-list membership; a click toggles it.
        var mark = new ToolStripMenuItem($"Add to the watch list ({call})") { Checked = MarkedCalls.Contains(call) };
        mark.Click += (_, _) => ToggleMarked(call);
        // Without a service the item still calls LookupCall, which then opens the dialog in its
        // no-service form.
        var look = new ToolStripMenuItem(_lookup != null ? $"Look up ({call}, {_lookup.Source})" : $"Look up ({call}) – set up the service under Setup → Callsign lookup");
        look.Click += (_, _) => LookupCall(call);
        var friend = new ToolStripMenuItem(FriendMenuText(call)) { Checked = FriendCalls.Contains(call) };
        friend.Click += (_, _) => ToggleFriend(call);
        return new ToolStripItem[] { fix, mark, look, new ToolStripSeparator(), del, pin, spot, friend,
            new ToolStripSeparator(), ListClearItem() };
    }

    // ---------------------------------------------------------------- Callsign lookup
    private void RebuildLookup() {
        (_lookup as IDisposable)?.Dispose(); _lookup = null;
        // The old service is disposed when it supports IDisposable, and the base URLs are set
        // before any client is created from them.
        var s = _settings;
        QrzLookup.BaseUrl = s.QrzXmlUrl; HamQthLookup.BaseUrl = s.HamQthXmlUrl;
        var qrzPw = SecretText.Unprotect(s.QrzPassword); var hqPw = SecretText.Unprotect(s.HamQthPassword);
        // Only these three strings select a service; any other value leaves _lookup null.
        _lookup = s.LookupService switch {
            "QRZ.com" => CallLookupFactory.Create("QRZ.com", s.QrzUser, qrzPw),
            "HamQTH" => CallLookupFactory.Create("HamQTH", s.HamQthUser, hqPw),
            "QRZ.com, then HamQTH" =>
                LookupChain.Create(s.QrzUser, qrzPw, s.HamQthUser, hqPw),
            _ => null,
        };
        // The dependent lookups are rebuilt with the same unprotected credentials whatever service
        // was chosen above.
        RebuildQsoLookup(s.QrzUser, qrzPw, s.HamQthUser, hqPw);
        RebuildMapQrz(s.QrzUser, qrzPw);
        RebuildQrzGreen(s.QrzUser, qrzPw, s.HamQthUser, hqPw);
        // Runs last so the k= rule sees the _lookup just built.
        HookKRule();
    }

    /// <summary>Wires the k= rule to the configured callsign lookup; corrections are
    /// reapplied to the display on the UI thread.</summary>
    private void HookKRule() {
        // With no service or NoSave the rule gets no lookup; otherwise the delegate copies _lookup
        // into l so a null check and the query use the same instance, and a network error yields
        // null rather than a "not found" answer.
        KRule.Lookup = _lookup == null || _settings.NoSave ? null : async (c, ct) => {
            var l = _lookup;
            if (l == null) return null;
            // Nothing here touches the UI, so the continuation need not return to the UI thread.
            var r = await l.LookupAsync(c, ct).ConfigureAwait(false);
            return r.NetError ? null : r.Found;
        };
        // Lookup is replaced on every rebuild, but the Corrected handler is added only once, so
        // rebuilds do not stack handlers.
        if (_kHooked) return;
        _kHooked = true;
        // Background worker: only post, never touch UI state directly.
        KRule.Corrected += (_, sht, _) => {
            try {
                // BeginInvoke throws InvalidOperationException when the window handle is gone;
                // that case is logged and dropped.
                BeginInvoke(() => {
                    if (IsDisposed) return;
                    // ReapplyK returns how many rows changed; the view and call window refresh
                    // only when it is above zero.
                    if (_store.ReapplyK(sht) > 0) { _view.RowsChanged(); if (_callForm is { IsDisposed: false }) _callForm.RefreshList(true); }
                });
            } catch (InvalidOperationException ex) { ZbLog.Ignored("MainForm.Catch3", ex); }
        };
    }

    /// <summary>Look up the call and show the answer; no service = the dialog with "no service".</summary>
    private async void LookupCall(string call) {
        // Without a service the status says so and the dialog still opens, with a null outcome.
        if (_lookup == null) {
            SetStatus($"Callsign window: no service set up (Setup → Callsign lookup …)", 10);
            ShowLookupDialog(null, call); return;
        }
        SetStatus($"{call}: querying {_lookup.Source} …", 10);
        try {
            var outc = await CallLookupFallback.LookupAsync(_lookup, call);
            // The form can close while the query runs, so nothing is shown after the await once it
            // is disposed.
            if (IsDisposed) return;
            SetStatus(outc.Describe(), 20);
            ZbLog.Info("Query", outc.Describe());
            ShowLookupDialog(outc, call);
        } catch (Exception ex) { ZbLog.Error("LookupCall", ex); SetStatus($"{call}: lookup failed ({ex.Message})", 10); }
    }

    /// <summary>Marked + blacklist behind the lookup window's buttons — the
    /// SAME code as the main-window right-click menu (ToggleMarked, AddToBlacklist).</summary>
    private LookupResultForm.CallActions LookupActions(string call) => new(
        IsMarked: () => MarkedCalls.Contains(call),
        ToggleMark: () => ToggleMarked(call),
        Delete: () => DeleteCall(call),
        Block: () => AddToBlacklist(call));

    /// <summary>
    /// Enables the watch list on first use, like RememberManual.
    /// </summary>
    private void ToggleMarked(string call) {
        if (MarkedCalls.Path == null) EnableMarked();
        // Membership is read before Toggle so three outcomes can be told apart: added, removed, or
        // neither because the text was rejected as a callsign.
        bool was = MarkedCalls.Contains(call);
        bool nowMarked = MarkedCalls.Toggle(call);
        if (nowMarked) {
            // A newly marked call is upgraded in the call list; a removed one triggers Requalify
            // instead.
            _callList.Upgrade(call);
            SetStatus($"{call} added to the watch list (gemerkt.txt) – treated as reliable", 6);
        } else if (was) {
            SetStatus($"{call} removed from the watch list", 6);
            _callList.Requalify();
        } else {
            SetStatus($"“{call}” is not recognized as a callsign – not added to the watch list", 6);
        }
        _view.RowsChanged();
        if (_callForm is { IsDisposed: false }) _callForm.RefreshList(true);
        // The propagation view is updated for an added call, and re-pushed for a removed one only
        // when its window is open.
        if (nowMarked) PropMarked(call);
        else if (was && _propForm is { IsDisposed: false }) PushPropSpots();
    }
    private static void EnableMarked() => MarkedCalls.Enable(Path.Combine(UserDataPath.ProfileDir, "gemerkt.txt"));
    private ToolStripMenuItem ListClearItem() {
        // The item is enabled only when something can be cleared: list entries or a row carrying a
        // decoded or manual call.
        var i = new ToolStripMenuItem("Clear list") { Enabled = _callList.Entries.Count > 0 ||
            _store.Rows.Any(r => r.Call != null || r.ManualCall != null) };
        i.Click += (_, _) => { if (Confirm.Ask(this, "Clear the entire call list and call column?\n\nSpots and log stay untouched.", "Clear list")) ClearCallList(); };
        return i;
    }

    /// <summary>Drop every accumulated call from the list and the call column. Spots and log stay.</summary>
    private void ClearCallList() {
        // ClearListAndColumn returns the number of entries cleared, shown in the status.
        int n = _callList.ClearListAndColumn(_store);
        _view.RowsChanged();
        if (_callForm is { IsDisposed: false }) _callForm.RefreshList(true);
        SetStatus($"Call list cleared ({n}) – spots and log remain", 6);
    }

    // Block = Delete + blacklist.txt.
    private void AddToBlacklist(string call) {
        // The normalized call is what goes into the block list and the status text.
        string c = call.Trim().ToUpperInvariant();
        string? err = CallFilter.AddToUserList(c);
        // When the list cannot be written nothing is deleted; the operator gets a warning and the
        // method stops.
        if (err != null) {
            MessageBox.Show(this, $"The block list could not be written:\n\n{err}", "Block list",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Deletion happens only after the block-list write succeeded.
        DeleteCall(call);
        SetStatus($"{c} blocked (blacklist.txt) – no longer shown and not spotted", 8);
    }

    // Removes the call from every row that carries it, releases a manual call back to the
    // decoder and forgets it in the call list; a marked call stays marked.
    private void DeleteCall(string call) {
        // Loops over a snapshot of the rows, so the loop does not run on the live collection while
        // rows are edited.
        foreach (var r in _store.Rows.ToList()) {
            // A row matches by manual call, decoded call or the call of its call-list entry.
            if (r.ManualCall == call || r.Call == call || _callList.EntryFor(r)?.Call == call) {
                if (r.ManualCall == call) _callList.ReleaseManual(r);  // give the call back to the decoder
                DisplayTextStore.DeleteCall(r, call);
            }
        }
        _callList.Remove(call);
        _host.ForgetCall(call);   // the next copy reads as new again
        // The propagation window is refreshed only when it is open.
        if (_propForm is { IsDisposed: false }) PushPropSpots();
        _view.RowsChanged();
        if (_callForm is { IsDisposed: false }) _callForm.RefreshList(true);
        SetStatus($"{call} deleted – will reappear only after a new confirmation", 6);
    }

    private void ShowTextMenu(DisplayRow? r, string? word, Point screen) {
        var clear = new ToolStripMenuItem("Clear text");
        clear.Click += (_, _) => ClearText();
        // The same end-trimming as OnWordRightClick; the item passes the raw word, which
        // OnWordRightClick trims again and checks with IsManualCallsign, so it can still reject a
        // word IsCallsign accepted here.
        string? c = word?.Trim().Trim(new[] { '.', ',', '?', '!', ':', ';', '=', '/' }).ToUpperInvariant();
        if (r != null && c != null && CallsignParser.IsCallsign(c)) {
            var setc = new ToolStripMenuItem($"Set “{c}” as the callsign");
            setc.Click += (_, _) => OnWordRightClick(r, word!);
            ShowMenu(screen, clear, new ToolStripSeparator(), setc);
        } else ShowMenu(screen, clear);
    }

    // Click on the signal = tune the rig there.
    private void TuneToSignal(double engineHz, string what, string? tagCall = null) {
        // Returns silently when N1MM tuning is blocked; otherwise the same three checks as TuneTx
        // run in the same order.
        if (N1mmTuneBlocked()) return;
        var rig = _rig.Controller;
        if (rig == null) {
            SetStatus("Tuning: no TRX control selected (Setup → Transceiver …)", 8, true); return;
        }
        if (!rig.Connected) {
            SetStatus("Tuning not possible: TRX disconnected", 8, true); return;
        }
        double? rf = SignalRf(engineHz);
        if (rf == null) {
            SetStatus("Tuning not possible: TRX frequency unknown", 8, true); return;
        }
        long hz = RigTuning.SignalToTrx(rf.Value, Convention, _settings.CwPitchHz, EffReverse);
        SdrFirst(rf.Value, hz, what);        // slide the decoder window now, the rig follows
        _tuneTarget = hz;                    // the decoder window is ours while a tune pends
        SetParagonTag(tagCall, hz);
        // The rig is asked for the converted dial frequency in the current rig mode.
        rig.RequestTune(hz, RigMode);
        SetStatus($"Click target {RigController.FormatKHz(rf.Value)} kHz ({what}) …", 4, true);
    }

    // A mouse wheel notch tunes the TRX by a step that Ctrl/Shift modify; notches accumulate
    // and are flushed to the rig as one tuning move.
    private void WheelTune(int notches, bool ctrl, bool shift) {
        // Unlike a click, a wheel notch needs the rig's current frequency, because the step is
        // added to it.
        if (N1mmTuneBlocked()) return;
        var rig = _rig.Controller;
        if (rig == null) {
            SetStatus("Tuning: no TRX control selected (Setup → Transceiver …)", 8, true); return;
        }
        if (!rig.Connected || rig.FrequencyHz == null) {
            SetStatus("Tuning not possible: TRX disconnected", 8, true); return;
        }
        // The step comes from the Ctrl/Shift state; HoldMs is set on every call, and the new
        // target is computed from the rig frequency, notch count, step and the wheel clock's time.
        int step = WheelTuner.StepHz(ctrl, shift);
        _wheel.HoldMs = 1500;
        long hz = _wheel.Wheel(rig.FrequencyHz.Value, notches, step, _wheelClock.Elapsed.TotalMilliseconds);
        SetStatus($"TRX {RigController.FormatKHz(hz)} kHz (mouse wheel, {step} Hz)", 3, true);
        // Flushing at once lets a pending target reach the rig without waiting for the next timer
        // pass.
        FlushWheel();
    }
    private void FlushWheel() {
        double now = _wheelClock.Elapsed.TotalMilliseconds;
        // The view's follow factor has three values: 0.98 when _dx is set, 0.96 while the wheel is
        // active, otherwise 0.8.
        _view.FollowInner = _dx != null
            ? 0.98
            : _wheel.Active(now) ? 0.96 : 0.8;
        FlushTxWheel(now);
        // Poll returns a frequency only when a move is due; it is sent only to a connected rig,
        // and _tuneTarget records it.
        if (_wheel.Poll(now) is long hz) {
            var rig = _rig.Controller;
            if (rig != null && rig.Connected) {
                rig.RequestTune(hz, RigMode);
                _tuneTarget = hz;
            }
        }
    }

    private void ApplyCwRegion() {
        // The region is resolved once and pushed to host, view and scope so all three use the same
        // value.
        int region = BandPlan.RegionOf(_settings.CwRegion);
        _host.SetCwRegion(region);
        _view.CwRegion = region; _scope.CwRegion = region;
    }
    private System.Windows.Forms.ToolStripMenuItem BuildSetupMenu() {
        // A local helper that builds a menu item whose click runs the given action.
        ToolStripMenuItem Item(string text, Action a) { var i = new ToolStripMenuItem(text); i.Click += (_,_)=>a(); return i; }

        // These name lists filter the settings pages: station and spot-rule fields get their own
        // pages and are left out of the Telnet and Display pages.
        string[] station = { "OwnCall", "OperatorName", "OperatorQth", "OperatorGrid", "MyLocator", "DxMinKm" };
        string[] rules = { "SpotStrict", "TelnetCqOnly", "DedupeMinutes" };
        var spots = new ToolStripMenuItem("Spots") { DropDownItems = { Item("Telnet server …", () => OpenSettings("Setup – Telnet server", (c, n) => c == "4 Telnet spots" && !station.Contains(n) && !rules.Contains(n))), Item("UDP to N1MM+ …", () => OpenSettings("Setup – UDP to N1MM+", P("4a UDP spots (N1MM format)"))), Item("Spot rules …", () => OpenSettings("Setup – Spot rules", ByName(rules))), Item("N1MM+ …", OpenN1mmSettings) } };
        // TX detection on QRN: a keying must be visible for at least 150 ms.
        var miTxQrn = new ToolStripMenuItem("TX detection QRN-proof (≥ 150 ms)") {
            CheckOnClick = true, Checked = _settings.TxQrnProof };
        // The choice is saved at once and QrnConfirmMs set to 150 or 0 ms.
        miTxQrn.CheckedChanged += (_, _) => {
            _settings.TxQrnProof = miTxQrn.Checked; _settings.Save();
            ImpulseBlanker.QrnConfirmMs = miTxQrn.Checked ? 150 : 0;
            SetStatus($"TX detection QRN-proof: {(miTxQrn.Checked ? "on" : "off")} – takes effect at the next start", 8);
        };
        string appData = UserDataPath.ProfileDir;
        // Each list item opens the file in an editor; the watch and friends lists get a reload
        // action run after the editor exits, the block list gets none.
        var lists = new ToolStripMenuItem("Lists") { DropDownItems = {
            Item("Edit block list …", () => EditList(Path.Combine(appData, "blacklist.txt"), null)),
            Item("Edit watch list …", () => EditList(MarkedCalls.Path ?? Path.Combine(appData, "gemerkt.txt"), p => { MarkedCalls.Enable(p); _callList.Requalify(); _callList.UpgradeMarked(); _view.RowsChanged(); })),
            Item("Edit friends list …", () => EditList(FriendCalls.Path ?? Path.Combine(appData, "freunde.txt"), p => { FriendCalls.Enable(p); FriendsChanged(); })),
            Item("SCP file (MASTER.DTA or N1MM master.scp) …", ChooseScpFile) } };
        // The DXpedition entry appears only when Features.SplitDx is on, with a hidden separator
        // in its place otherwise; "All settings" leaves out the three transceiver categories
        // handled by OpenTransceiver.
        var m = new ToolStripMenuItem("&Setup") { DropDownItems = {
            Item("Transceiver …", OpenTransceiver), spots, Item("Station …", () => OpenSettings("Setup – Station", ByName(station))),
            Item("I/Q recording …", () => OpenSettings("Setup – I/Q recording", P("5 I/Q recording"))),
            Item("I/Q output …", () => OpenSettings("Setup – I/Q output", P("8 I/Q output (virtual cable)"))),
            lists,
            Item("Callsign lookup …", () => OpenSettings("Setup – Callsign lookup", P("4b Callsign lookup"))),
            Item("Speech output …", OpenSpeechSettings),
            Item("QSL (LoTW, Club Log, eQSL, QRZ, HamQTH) …", OpenQslSetup),
            Item("Display …", () => OpenSettings("Setup – Display", (c, n) => c == "6 Display" && !station.Contains(n))),
            Features.SplitDx ? Item("DXpedition …", () => OpenSettings("Setup – DXpedition", P("9 DXpedition"))) : new ToolStripSeparator { Visible = false },
            miTxQrn,
            new ToolStripSeparator(),
            Item("All settings …", () => OpenSettings("Setup – All settings (transceiver: Setup → Transceiver …)", (c, _) => c is not ("1 Transceiver" or "2 rigctld (Hamlib)" or "3 DXLab Commander")))
        } };
        return m;
    }

    // One modal for the rig backends; on OK the settings are saved and the rig is restarted.
    private void OpenTransceiver() {
        // The dialog is disposed on return; settings are saved and the rig restarted only when it
        // closes with OK.
        using var dlg = new TransceiverForm(_settings, LiveRigStatus);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.Save();
        StartRig();
    }

    private void EditList(string path, Action<string>? reload) {
        try {
            // Folder and empty file are created first so the editor always opens an existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!File.Exists(path)) File.WriteAllText(path, "");
            // The path is quoted so profile folders with spaces open correctly.
            // Outside Windows the desktop's opener (xdg-open) hands the file to its text editor.
            var p = Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "notepad.exe" : "xdg-open", $"\"{path}\"") { UseShellExecute = false });
            SetStatus($"{Path.GetFileName(path)} in the editor – changes take effect after saving", 10);
            // The reload runs after the editor process exits, posted to the UI thread; if the form
            // is gone, BeginInvoke's InvalidOperationException is logged, and any other failure
            // above is reported in the status.
            if (p != null && reload != null) p.WaitForExitAsync().ContinueWith(_ => { try { BeginInvoke(() => { reload(path); SetStatus($"{Path.GetFileName(path)} reloaded", 6); }); } catch (InvalidOperationException ex) { ZbLog.Ignored("MainForm.Catch4", ex); } });
        } catch (Exception ex) { SetStatus($"{Path.GetFileName(path)} cannot be opened: {ex.Message}", 10); }
    }
}
