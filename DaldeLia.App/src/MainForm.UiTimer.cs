/*
 * Handles DXpedition state, callsign correction from the band scope, the blanker indicator, the
 * telnet settings string and the periodic display tick. UpdateUi is the driver. Each call
 * increments _tick and runs sub-steps on divisors of it. It copies rig state into the status bar
 * and the view's TRX, TX and passband lines, then pushes the decoder's published rows into _store
 * and _callList. The fields _dx, _rst, _view, _store, _callList and _srcStatus are shared between
 * these methods. CorrectCall checks the block lists before it marks the callsign, may send it as a
 * TAG, and rewrites the row and list entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    // ---- DX-Zeug --------------------------------------------------------------

    private void EndDx(string why)
    {
        // Returns early when no DX session is active, so a repeated call does not touch the span
        // or split again.
        if (_dx == null) return;
        _dx = null;
        _rst.Clear();
        _rst.OwnerCall = null;
        _view.DxInfo = null;
        _view.DxReports = Array.Empty<(string, string, float)>();
        // Lifts the preset limit back to 15 kHz. The span goes back to the width from before DX,
        // or to the settings width, clamped to 3000–15000 Hz. For example, SpanKHz 20 gives 20000,
        // which is clamped to 15000 and then snapped to the nearest preset.
        _view.Window.MaxPresetHz = 15000;
        double want = Math.Clamp(_dxSpanBefore > 0 ? _dxSpanBefore : _settings.SpanKHz * 1000,
                                 3000, 15000);
        FillSpanCombo(FrequencyWindow.NearestPreset(want));
        // In SDR mode the restored combo selection is applied to the view at once.
        if (_sdrMode)
            _view.SetSpanPreset(FrequencyWindow.SpanPresetsHz[_cbSpan.SelectedIndex], ReferenceHeight);
        // Split is only undone when the checkbox shows it on. The rig split is switched off, the
        // TX line is cleared, and the split question is offered again.
        if (_chkSplit.Checked)                                       // DXpedition-Split abgebaut
        {
            _host.SetSplit(false);
            SetSplitBox(false);
            _view.TxLineHz = double.NaN;
            ShowSplitAsk();
        }
        SetDxBox(false);
        SetStatus($"DXpedition off ({why}) – split off", 5, trx: true);
    }

    private void OnDxWord(DisplayRow row, string word, double now)
    {
        // The pattern deconstructs _dx into call and frequency and fails when _dx is null. Without
        // RST display enabled, no words are recorded.
        if (_dx is not var (dxCall, dxHz) || !_settings.DxRstShow) return;   // DX-Analyse aus → nichts merken
        var rf = SignalRf(row.FrequencyHz);
        // A word only counts when the signal's RF is within DxChannelHz of the DX frequency. An
        // unknown RF (null) is ignored.
        if (rf == null || Math.Abs(rf.Value - dxHz) > DxChannelHz) return;   // fremde Station
        _rst.OnWord(row.Key, word, now);
    }

    private void UpdateDxView()
    {
        if (_dx is not var (dxCall, dxHz))
        {
            _view.DxInfo = null;
            return;
        }
        _view.DxInfo = (dxCall, RigController.FormatKHz(dxHz));
        // With RST display off, the DX call and frequency stay visible, but the report list is
        // emptied.
        if (!_settings.DxRstShow)
        {
            _view.DxReports = Array.Empty<(string, string, float)>();
            return;
        }
        double now = _storeClock.Elapsed.TotalSeconds;
        var items = new List<(string Call, string Rst, float Alpha)>();
        for (int i = 0; i < _rst.Reports.Count; i++)       // Reports ältester zuerst → neuester rechts
        {
            var r = _rst.Reports[i];
            // Alpha depends on list position and report age in seconds and is rounded to one
            // decimal. For example, 0.87 becomes 8.7, rounds to 9, and ends as 0.9.
            items.Add((r.Call, r.Word, (float)(Math.Round(RstWatch.Alpha(i, now - r.Sec) * 10) / 10)));
        }
        _view.DxReports = items;
    }

    // ---- Rufzeichen korrigieren (Bandskop-Rechtsklick) -------------------------

    private void CorrectCall(DisplayRow? r, string call)
    {
        // Exact, case-sensitive match. A list entry alone is enough to allow a correction when
        // there is no row.
        var manualEntry = _callList.Entries.FirstOrDefault(x => x.Call == call);
        if (r == null && manualEntry == null)                  // weder Zeile noch Listeneintrag da
        {
            SetStatus($"{call} is no longer in the list", 5, trx: false);
            return;
        }
        // Uses the row's frequency when there is a row, otherwise the list entry's. The check
        // above guarantees one of them is non-null.
        double engineHz = r?.FrequencyHz ?? manualEntry!.FrequencyHz;
        string asked = InputDialog.Ask(this, "Correct callsign",
            $"Correctly heard callsign ({_view.FormatFreq(engineHz).Replace(".", "")}):", call);
        // A cancelled dialog returns null and leaves everything unchanged.
        if (asked == null) return;
        string nc = CallsignParser.CleanManual(asked);
        // The input is empty after cleaning, so no usable callsign remains.
        if (nc.Length == 0)
        {
            SetStatus("No letters/digits entered – nothing changed", 6, trx: false);
            return;
        }
        // BlockReason returns null for an allowed call. "List" means the user's block list, which
        // the user may override here. Any other reason is a hard refusal.
        var block = CallFilter.BlockReason(nc);
        if (block != null)
        {
            if (block != "List")
            {
                SetStatus($"“{nc}” not applied ({(block == "Locator" ? "Locator" : "fest gesperrt")})", 6, trx: false);
                MessageBox.Show(this, block == "Locator"
                        ? $"“{nc}” is a grid locator and is never entered as a callsign."
                        : $"“{nc}” is permanently blocked in the program (illegal beacon) and is never entered.",
                    "Correct callsign", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this,
                    $"“{nc}” is in your block list (blacklist.txt) and would never be shown.\n\n" +
                    "Remove it from the block list and enter it?", "Correct callsign",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            {
                SetStatus($"“{nc}” not applied (block list)", 6, trx: false);
                return;
            }
            // RemoveFromUserList returns error text on failure and null on success.
            if (CallFilter.RemoveFromUserList(nc) is { } rmErr)
            {
                SetStatus($"Block list not changed: {rmErr}", 8, trx: false);
                return;
            }
            // The call can still be blocked after leaving the user list, so the change stops here.
            if (CallFilter.IsBlocked(nc))                      // auf der ausgelieferten Liste → bleibt gesperrt
            {
                SetStatus($"“{nc}” is still blocked – please check blacklist.txt by hand", 8, trx: false);
                return;
            }
        }
        // The note is empty for a normal callsign. A note also lengthens the status display from 6
        // to 10.
        string note = CallsignParser.IsCallsign(nc) ? ""
            : CallsignParser.IsManualCallsign(nc) ? " – special callsign (long suffix)"
            : " – note: unusual callsign shape, please check";
        // Enables the marked-calls file first when no path is set, so Add has somewhere to write.
        if (MarkedCalls.Path == null)
            EnableMarked();                                    // korrigierte Rufzeichen werden markiert → Datei aktivieren
        MarkedCalls.Add(nc);
        PropMarkedLater(nc);
        // Runs before the row/list split, so corrections of list entries can also send a TAG.
        CorrectionTag(r, engineHz, nc);      // greift nur, wenn die korrigierte Station in der Mitte liegt
        if (r == null)                                         // Eintrag aus der manuellen Liste (kein Skimmer-Spot)
        {
            // CorrectEntry returns null when the old call has disappeared from the list in the
            // meantime.
            if (_callList.CorrectEntry(call, nc) == null)
            {
                SetStatus($"{call} is no longer in the list", 5, trx: false);
                return;
            }
            _view.RowsChanged();
            var mle = _callForm;
            if (mle != null && !mle.IsDisposed)
            {
                mle.RefreshList(true);
                mle.SelectCall(nc);
            }
            SetStatus($"{call} → {nc} corrected (list entry, set, no spot){note}", note.Length > 0 ? 10 : 6, trx: false);
            return;
        }
        // The Up name is read before FixCall renames the row. The old call is tried first, then
        // the row's current call.
        string? up = r.UpFor(call) ?? r.UpFor(r.Call);         // der aktuell berechtigte Up-Name
        // Captured before SetCorrected, so the new entry keeps the old last-heard time.
        DateTime? oldLast = manualEntry?.LastUtc;              // „Letztmals" des alten Eintrags erhalten
        DisplayTextStore.FixCall(r, nc);                       // Zeile: nur noch der neue Name
        _callList.SetCorrected(r, DateTime.UtcNow, oldLast);
        // A change in letter case only is not treated as a rename, so no entry is removed.
        if (!string.Equals(call, nc, StringComparison.OrdinalIgnoreCase))
        {
            var old = _callList.Entries.FirstOrDefault(
                x => string.Equals(x.Call, call, StringComparison.OrdinalIgnoreCase));
            // Only a non-manual entry within 30 Hz of the row is removed. A manual entry, or the
            // same call elsewhere on the band, survives.
            if (old is { Manual: false } && Math.Abs(old.FrequencyHz - r.FrequencyHz) <= 30)
                _callList.Remove(old.Call);                    // falsch geschriebener Eintrag ist weg
        }
        var neu = _callList.Entries.FirstOrDefault(x => x.Call == nc);
        // The corrected entry takes over the Up word captured before the rename.
        if (neu != null) neu.UpWord = up;                      // Up-Bestätigungen gehören zum Rufzeichen
        _view.Flash(r.Key, "CORRECTED", 1500);                 // gelber Blitz im Wasserfall
        _view.RowsChanged();
        var cf = _callForm;
        if (cf != null && !cf.IsDisposed)
        {
            cf.RefreshList(true);
            cf.SelectCall(nc);
        }
        SetStatus($"{call} → {nc} corrected (set, no spot){note}", note.Length > 0 ? 10 : 6, trx: false);
    }

    /// <summary>Läuft die Korrektur auf der angelegten Station (TRX-Mitte) und liegt kein anderer
    /// Spot näher an der Mitte? Dann wird das korrigierte Rufzeichen sofort als TAG gesendet.</summary>
    private void CorrectionTag(DisplayRow? r, double engineHz, string nc)
    {
        // Die Mitten-Prüfung läuft in TRX-Hz (SignalToTrx kennt Konvention, Pitch und Reverse).
        long? Trx(double eh) => SignalRf(eh) is { } rf
            ? RigTuning.SignalToTrx(rf, Convention, _settings.CwPitchHz, EffReverse) : null;
        // Three guards must all pass: the TAG key is set up, the rig is connected with a positive
        // frequency, and the new call is not blocked.
        if (_rig.ParagonTag is not { } tag                     // Funktaste nicht eingerichtet → aus
         || _rig.Controller is not { Connected: true, FrequencyHz: long rigHz and > 0 }
         || CallFilter.IsBlocked(nc)) return;
        var corTrx = Trx(engineHz);
        // The corrected station needs a known TRX frequency that CorrectionSendsTag accepts
        // against the rig frequency.
        if (corTrx is not { } tuned || !ParagonTagRequest.CorrectionSendsTag(tuned, rigHz)) return;
        // Any other row strictly closer to the rig frequency cancels the TAG, while ties keep it.
        // When r is null, no row is skipped.
        foreach (var o in _store.Rows)                         // ein konkurrierender Spot in der Mitte?
        {
            if (ReferenceEquals(o, r)) continue;
            if (Trx(o.FrequencyHz) is { } ot && Math.Abs(ot - rigHz) < Math.Abs(tuned - rigHz))
                return;
        }
        tag.SetNow(nc);
        ZbLog.Info("Paragon-TAG", $"Correction {nc} on the tuned spot – send immediately");
    }

    private void BlankerFlash(DecoderWorker w)
    {
        // _blankSeen below zero means there is no baseline yet. The first reading then only stores
        // the count and does not flash.
        long b = w.Engine.BlankedFrames;
        // A rising blank count while the blanker is enabled keeps the highlight on for 400 ms from
        // now.
        if (_blankSeen >= 0 && b > _blankSeen && _chkBlanker.Checked)
            _blankUntil = DateTime.Now.AddMilliseconds(400);
        _blankSeen = b;
        bool on = DateTime.Now < _blankUntil;
        // Colours change only on a transition. Visual styles are switched off so that BackColor is
        // actually drawn.
        if (on && _chkBlanker.BackColor != Color.Gold)
        {
            _chkBlanker.UseVisualStyleBackColor = false;
            _chkBlanker.BackColor = Color.Gold;
        }
        else if (!on && _chkBlanker.BackColor == Color.Gold)
        {
            _chkBlanker.BackColor = Color.Empty;
            _chkBlanker.UseVisualStyleBackColor = true;
        }
    }

    private void UpdateSett()
    {
        string tone = CurrentSensitivity switch
        {
            Sensitivity.Low => "vlLow",
            Sensitivity.High => "vlHigh",
            _ => "vlNormal",
        };
        // Default when there is no worker or either edge has no known RF.
        string range = "0.0-0.0";
        if (_worker != null
            && SignalRf(_view.MinHz) is { } lo && SignalRf(_view.MaxHz) is { } hi)
            range = string.Format(CultureInfo.InvariantCulture, "{0:F1}-{1:F1}", Math.Min(lo, hi) / 1000, Math.Max(lo, hi) / 1000);
        // The result looks like "vlNormal CQ 7000.0-7015.0", with a single space instead of " CQ "
        // when telnet is not limited to CQ.
        _host.Sett = $"{tone}{(_settings.TelnetCqOnly ? " CQ " : " ")}{range}";
    }

    // ---- Anzeige-Takt ---------------------------------------------------------

    private void UpdateUi()
    {
        // _tick sets the rhythm. Rows and tiles run every 2 ticks, RX controls, DX view and
        // warnings every 5, stats and Sett every 10, and live data and the call list every 20.
        _tick++;
        double gcP = _gcSampler.Sample();
        if (!double.IsNaN(gcP)) _view.PaintStats.AddGcPause(gcP);
        N1mmSpectrumEnsure();
        if (_wf == null) MeterTick();
        UpdateKhzVisible();
        if (_tick % 2 == 0) SyncTiles();
        if (_tick % 20 == 0) UpdateLive();
        if (_tick % 5 == 0) SyncRxControls();
        // Each new save problem is shown once, for 30. A cleared problem only resets the
        // remembered value.
        if (AppSettings.SaveProblem != _shownSaveProblem)   // hat ein Speichern ein Problem gemeldet?
        {
            _shownSaveProblem = AppSettings.SaveProblem;
            if (_shownSaveProblem is { } msg)
                SetStatus(msg, 30, trx: false);
        }
        FitStatus(false);
        UpdateAbToggle();
        BlinkWait();
        DrainEvents();
        DrainSpots();
        FlushWheel();
        UpdateThrottle();

        var rig = _rig.Controller;
        if (rig != null)
        {
            var (txt, ok) = _rig.StatusLine();
            // A split on a Civ3 rig uses its own text. Otherwise the TX frequency is shown when
            // known.
            if (rig.SplitOn && rig.Civ3)
                txt += rig.Civ3SplitText();
            else if (rig.SplitOn)
                txt += rig.TxFrequencyHz is { } tx ? $" | SPLIT TX {RigController.FormatKHz(tx)}" : " | SPLIT";
            if (rig.SplitStatus.Length > 0)
                txt += " | " + rig.SplitStatus;
            if (rig.Connected && rig.Mode != RigOpMode.Unknown && !_rig.N1mm)
                txt += $" | {rig.Mode}";
            if (rig.Civ3 && rig.Connected && rig.TagLed == true)
                txt += " | TAG";
            _stTrx.Text = txt;
            _stTrx.ForeColor = ok ? StatusOkColor : StatusBadColor;
            // A new split status message is shown in the status line only once, when it changes.
            if (rig.SplitStatus != _lastSplitStatus)
            {
                _lastSplitStatus = rig.SplitStatus;
                if (rig.SplitStatus.Length > 0)
                    SetStatus(rig.SplitStatus, 8, trx: true);
            }
            _txHoldNow = _wf != null && _view.TxActive;
            // The delegate is assigned only once. It reads _txHoldNow, which is refreshed every
            // tick.
            rig.TxHold ??= () => _txHoldNow;
            SplitFollowTick(rig);
            DxSplitTick(rig);
            // The TRX follow ticks run only in SDR mode, with a connected rig, a known frequency
            // and a read that is not stale.
            if (_sdrMode && rig.Connected
                && rig.FrequencyHz is { } trxMonitor && !TrxReadStale(trxMonitor))
            {
                StartTrxTick(trxMonitor);
                BandFollowTick(trxMonitor);
                SdrFollowTrxTick(trxMonitor, rig.SplitOn);
            }
        }
        // When the connection state changes, a source status that came from the TRX is cleared.
        if (rig?.Connected != _lastRigConnected)
        {
            if (_srcStatusTrx) _srcStatus = "";
            _lastRigConnected = rig?.Connected;
        }
        // A pending tune target is done once the rig reports within 10 Hz of it. For example,
        // target 7012000 with rig 7012008 is cleared.
        if (_tuneTarget is { } tt && rig?.FrequencyHz is { } trxNow
            && Math.Abs(trxNow - tt) <= 10)                    // TRX-Antwort kam/stand schon da
        {
            _tuneTarget = null;
            if (_srcStatusTrx) _srcStatus = "";
        }
        // An empty source status also drops any pending tune target, and an expired status is
        // cleared.
        if (_srcStatus.Length == 0) _tuneTarget = null;
        if (_srcStatus.Length > 0 && DateTime.Now > _srcStatusUntil) _srcStatus = "";

        _stSpots.Text = $"Spots: {_host.SpotCount}"
                        + (_telnet != null ? $" | Telnet :{_settings.TelnetPort} {_telnet.ClientCount} client(s)" : "");
        _stRender.Visible = _miStats.Checked;
        // Render statistics are refreshed every 10 ticks and only while the stats menu item is
        // checked.
        if (_miStats.Checked && _tick % 10 == 0)
            _stRender.Text = $"Display {_view.Fps:F0} f/s (clock {_view.VsyncHz:F0} Hz), "
                             + $"frame interval p50 {_view.TickStats.Percentile(0.5):F1} / p99 {_view.TickStats.Percentile(0.99):F1} ms, "
                             + $"paint {_view.RenderMs:F1} ms, text max {_view.TakeTextMs():F1} ms, "
                             + $"history redraw {_view.HistRenderMs:F1} ms ({_view.HistRenders}×)";
        UpdateRecButton();
        ToneGuardTick();
        AutoCalTick();

        if (_tick % 10 == 0)                            // Telnet-Statuszeile + CW-Modus-Taste
        {
            UpdateSett();
            UpdateModeButton();
        }
        if (_tick % 5 == 0) UpdateDxView();        // DX-RST: α altert auch in den Track-Pausen

        // Local copy of the worker for this tick. Without a worker only the source status is
        // shown.
        var w = _worker;
        if (w == null)
        {
            _stInfo.Text = _srcStatus;
            return;
        }

        if (rig is { Connected: true } && rig.FrequencyHz is { } trxHz)
        {
            var (trx, mLo, mHi) = TrxMarkerAbs(trxHz, rig.Mode);   // Signal-Hz im Engine-Raum
            double prevCenter = _view.Window.CenterHz;
            // Outside SDR mode the display always follows. In SDR mode it follows only fresh reads
            // that the view gate accepts, and any gate event is logged.
            _view.FollowAllowed = !_sdrMode || (!TrxReadStale(rig.FrequencyHz.Value) && _viewGate.Accept(rig.FrequencyHz.Value, DateTime.UtcNow));
            string gateEvent = _viewGate.TakeEvent();
            if (gateEvent != null) CatLog(gateEvent);
            // Slice-Linie: im SDR-Betrieb die TRX-Position, sonst der Audio-Pitch.
            _view.TrxLineHz = _sdrMode ? trx - _view.BaseHz : _settings.CwPitchHz;
            // Anzeige ist dem TRX weit gefolgt → protokollieren.
            if (_sdrMode && Math.Abs(_view.Window.CenterHz - prevCenter) > 3000)
                CatLog($"Display follows TRX {FreqDisplay.KHzFull(rig.FrequencyHz.Value)} kHz: span {(_view.BaseHz + prevCenter) / 1000:0.0} → {(_view.BaseHz + _view.Window.CenterHz) / 1000:0.0} kHz");
            else if (_sdrMode && _view.FollowAllowed && (trx - _view.BaseHz < _view.MinHz || trx - _view.BaseHz > _view.MaxHz))
            {
                if (!_trxOutside)
                {
                    _trxOutside = true;
                    CatLog($"TRX {FreqDisplay.KHzFull(rig.FrequencyHz.Value)} kHz outside the receive range – display stays");
                }
            }
            else _trxOutside = false;
            // Passband edges are drawn only in SDR mode and only when both are known. They are
            // converted into view coordinates by subtracting BaseHz.
            _view.SetTrxPassband(_sdrMode && !double.IsNaN(mLo) ? mLo - _view.BaseHz : double.NaN,
                                 _sdrMode && !double.IsNaN(mHi) ? mHi - _view.BaseHz : double.NaN);
            _view.TrxLabel = RigController.FormatKHz(rig.FrequencyHz.Value);
            // Split: TX-Linie an der TX-Frequenz.
            if (_chkSplit.Checked && rig.SplitOn && rig.TxFrequencyHz is { } tx)
            {
                // Outside SDR mode the TX line is the pitch plus the TX–RX offset, with the sign
                // flipped on reverse. For example, pitch 600, trx 7010000 and txSig 7011000 give
                // 1600.
                double txSig = RigTuning.TrxToSignal(tx, Convention, _settings.CwPitchHz, EffReverse);
                _view.TxLineHz = _sdrMode ? txSig - _view.BaseHz
                    : _settings.CwPitchHz + (EffReverse ? trx - txSig : txSig - trx);
                _view.SplitMarks = true;
            }
            else
            {
                _view.TxLineHz = double.NaN;
                _view.SplitMarks = false;
            }
        }
        else
        {
            _view.TrxLineHz = double.NaN;
            _view.TxLineHz = double.NaN;
            _view.SplitMarks = false;
            _view.SetTrxPassband(double.NaN, double.NaN);
        }

        // The monitor prefers the TX line and falls back to the TRX line. It is NaN outside SDR
        // mode.
        _monitor.TxHz = _sdrMode ? (!double.IsNaN(_view.TxLineHz) ? _view.TxLineHz : _view.TrxLineHz) : double.NaN;
        w.Engine.PriorityHz = _view.TrxLineHz;
        FeedTicker(w.Engine.PriorityHz);
        _view.TxActive = w.Engine.TxActive;
        _stTx.Visible = w.Engine.TxActive;
        if (_tick % 2 == 0)
        {
            // In SDR mode rows are taken only when the host results match the current view base.
            // Otherwise the RTTY channels are cleared.
            if (!_sdrMode || SkimmerHost.ResultsMatchView(_host.CenterHz, _view.BaseHz))
            {
                var rows = _host.CwPublished;
                double now = _storeClock.Elapsed.TotalSeconds;
                long t0store = System.Diagnostics.Stopwatch.GetTimestamp();
                _store.Update(rows, now);
                // Store update time in milliseconds, computed from Stopwatch ticks.
                _view.PaintStats.AddStore((System.Diagnostics.Stopwatch.GetTimestamp() - t0store) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                _view.RowsTick();
                SyncUnlikelyPath();
                if (_tick % 20 == 0)
                {
                    _callList.Update(_store.Rows, DateTime.UtcNow, now);
                    _view.RowsSoftChanged();
                }
                DrainRtty();
                // Nested inside the even-tick branch, so the grid refreshes every 4 ticks, and
                // only for visible rows.
                if (_tick % 4 == 0 && !_split.Panel2Collapsed)   // Spaltenliste nur bei sichtbarem Panel
                    UpdateGrid(rows.Where(c => c.Visible).ToList());
            }
            else _view.SetRttyChannels(null);
            UpdateTrxLine();
        }
        if (_tick % 5 == 0)                       // Anzeigen + RSP-Rate
        {
            // Clipping above 0.01 % holds the warning for 3 s and shows the highest fraction seen.
            // The maximum resets to 0 when the warning ends.
            double clip = w.TakeClipFraction();
            if (clip > 0.0001)
            {
                _clipUntil = DateTime.Now.AddSeconds(3);
                _clipShown = Math.Max(clip, _clipShown);
            }
            if (DateTime.Now < _clipUntil)
                SetWarn(_stClip, !_sdrMode
                    ? $"⚠ OVERLOAD ({100 * _clipShown:F1} % clipped) – reduce the AF level at the radio/SCU-17"
                    : (_host.Source is Rsp1Source
                        ? "⚠ RSP OVERLOAD – raise the LNA state or IF reduction"
                        : _host.Source is RtlSdrSource
                            ? "⚠ RTL-SDR OVERLOAD – reduce the gain"
                            : "⚠ SDR-IQ OVERLOAD – raise RF attenuation"));
            else
            {
                SetWarn(_stClip, "");
                _clipShown = 0;
            }
            // Separate level warning whenever the peak is above −3 dBFS.
            SetWarn(_stLevel, w.PeakDbfs > -3f ? $"⚠ Overload ({w.PeakDbfs:F0} dBFS)" : "");
            BlankerFlash(w);

            int signals = _host.CwPublished.Count(c => c.Visible);
            UpdateLoadStatus(w);
            // TX events are shown only for complex input. Dropped counts appear only when
            // non-zero.
            _stInfo.Text = $"{_sourceName} | {signals} signal(s) | AGC {w.Engine.AgcGainDb:+0;-0} dB"
                           + (w.IsComplex ? $" | TX: {w.Engine.TxEvents}×" : "")
                           + (w.Dropped > 0 ? $" | dropped: {w.Dropped}" : "")
                           + (_host.Source is Rsp1Source rspSrc && rspSrc.DroppedBlocks > 0
                               ? $" | RSP blocks dropped: {rspSrc.DroppedBlocks}" : "")
                           + (_srcStatus.Length > 0 ? " | " + _srcStatus : "");
        }
    }
}
