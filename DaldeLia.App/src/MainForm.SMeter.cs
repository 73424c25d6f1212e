/*
 * Turns decoder diagnostics into status-bar text, a once-per-minute log line and an on-demand
 * report, keeps the channel grid in step with channel snapshots, and drives a level meter with
 * optional S-meter calibration. Meter data flows in two stages: MeterFrame, on the render thread,
 * stores a peak SNR and a dBFS level from each FFT frame, and MeterTick, on the UI tick, smooths
 * that level into _meterDbfsAvg and moves the needle. AutoCalTick pairs _meterDbfsAvg with the
 * rig's S-meter reading and stores finished points in the settings. UpdateMeterBand must run after
 * a band or calibration change so the meter's Calibrated flag and band text match. Every user
 * change to the meter is written to the settings at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Host;

namespace DaldeLia.App
{
    public sealed partial class MainForm : Form
    {

        /// <summary>
        /// Warns after an unclean exit; the bandwidth sentence is only added when _safeRate is set,
        /// and 55556 / 1000 formatted as "0.0" appears as 55.6 in both the dialog and the status
        /// text.
        /// </summary>
        private void ShowUncleanNotice()
        {
            string limit = _safeRate != null ? "As a precaution, the SDR-IQ starts this time with " + (55556 / 1000.0d).ToString("0.0") + " kHz bandwidth instead of " + (_settings.SdrSampleRate / 1000.0d).ToString("0.0") + " kHz.\nYou can choose the usual bandwidth again under “Bandwidth” at the top; the saved value stays unchanged." : "The settings are unchanged.";
            SetStatus("Last session did not end cleanly – safe start" + (_safeRate != null ? " at " + (55556 / 1000.0d).ToString("0.0") + " kHz" : ""), 60, false);
            // The last error is appended only when SessionGuard.CrashInfo is not null.
            MessageBox.Show(this, "The last RENRERA-Skimmer session did not end properly (crash, hang, or overload).\n\n" + limit + (SessionGuard.CrashInfo == null ? "" : "\n\nLast error:\n" + SessionGuard.CrashInfo), "RENRERA-Skimmer – safe start", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Keeps a one-minute history of the cumulative "Non-CW" removal count and returns the
        /// removal rate per minute, or an empty string when the option is off or the governor is
        /// idle.
        /// </summary>
        private string NonCwRateText(EngineDiagnostics d)
        {
            // A missing "Non-CW" key counts as zero removals.
            long rp0 = d.RemovedByReason.TryGetValue("Non-CW", out var v) ? v : 0;
            DateTime now = DateTime.UtcNow;
            if (_nonCwHist.Count > 0 && rp0 < _nonCwHist.Peek().Removed) _nonCwHist.Clear(); // counter restarted
            // History is updated before the visibility check, so a rate is ready as soon as the
            // option is switched on.
            _nonCwHist.Enqueue((now, rp0));
            while (_nonCwHist.Count > 1 && (now - _nonCwHist.Peek().T).TotalSeconds > 60) _nonCwHist.Dequeue();
            if (!_settings.ShowNonCwRate || d.GovernorLevel <= 0) return "";
            // The oldest sample left is at most about 60 s old; at least one sample always stays,
            // so Peek cannot fail.
            var old = _nonCwHist.Peek();
            double span = (now - old.T).TotalSeconds;
            // Needs 5 s of history; e.g. oldest sample 40 s ago at 100, now 130, gives
            // (130−100)·60/40 = 45 per minute.
            double rate = span >= 5 ? (rp0 - old.Removed) * 60.0 / span : 0;
            return $" · no CW −{rate:F0} per min";
        }

        /// <summary>
        /// For example 12 open channels with a limit of 40 gives " · open 12/40".
        /// </summary>
        internal static string OpenChannelsText(int open, int limit) => $" · open {open}/{limit}";

        /// <summary>
        /// Rebuilds the decoder status label from the published diagnostics, then refreshes the
        /// decoder button and live view and writes the per-minute log line.
        /// </summary>
        private void UpdateLoadStatus(DecoderWorker w)
        {
            EngineDiagnostics d = w.Engine.PublishedDiagnostics;
            // No diagnostics published yet: the label is cleared and nothing else is refreshed.
            if (d == null) { _stLoad.Text = ""; return; }
            string noCw = NonCwRateText(d);
            string sieve = SieveStatusText(w.Engine.Governor.SieveDb);
            // Manual decoder mode takes precedence over the throttle text whenever the governor is
            // enabled.
            bool manual = LoadGovernor.ManualDecoders && w.Engine.Governor.Enabled;
            string open = OpenChannelsText(d.Channels, w.Engine.MaxChannelsDiag);
            _stLoad.Text = $"Decoder {d.Load * 100:F0} %{open}{sieve}" + (manual ? " · throttle off (Dec. manual)" : d.GovernorLevel > 0 ? $" · throttled (level {d.GovernorLevel})" : "")
                         + $" · channels +{d.CreatedPerMin:F0}/−{d.RemovedPerMin:F0} per min" + noCw;
            // Level 3 and above uses the warning colour, levels 1–2 the mild one, level 0 the
            // normal colour.
            _stLoad.ForeColor = d.GovernorLevel >= 3 ? WarnTextColor : d.GovernorLevel > 0 ? WarnTextMildColor : StatusTextColor;
            // The classic-fallback state replaces the whole text and overrides the colours set
            // above with white on dark red.
            if (w.Engine.Governor.ClassicFallback)
            {
                _stLoad.Text = $"⚠ Overload: switched to Classic · Decoder {d.Load * 100:F0} %{open}{sieve}" + (d.GovernorLevel > 0 ? $" · level {d.GovernorLevel}" : "")
                             + $" · channels +{d.CreatedPerMin:F0}/−{d.RemovedPerMin:F0} per min" + noCw;
                _stLoad.ForeColor = Color.White; _stLoad.BackColor = Color.DarkRed;
            }
            else if (_stLoad.BackColor == Color.DarkRed) _stLoad.BackColor = Color.Empty;
            ShowDecoderButton();
            UpdateLive();

            // Local time is compared, so the next line is due 60 s after the previous one was
            // written.
            if (DateTime.Now >= _nextDiagLog)
            {   // one diagnostics log line per minute
                _nextDiagLog = DateTime.Now.AddSeconds(60);
                // The minute fields from the governor receive the result of _gcMinute.Take() and
                // are appended to the main line.
                DiagnosticsLog.Append(DiagnosticsLine(w, d) + " " + w.Engine.Governor.MinuteFields(_gcMinute.Take()));
            }
        }

        /// <summary>
        /// Invariant culture keeps a dot as decimal separator in the log whatever the user's
        /// locale; the 20 arguments map in order to placeholders 0–19.
        /// </summary>
        private string DiagnosticsLine(DecoderWorker w, EngineDiagnostics d) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss} {1} {2:F1}kHz last={3:F2} stufe={4} kanaele={5}/{6} +{7:F0}/-{8:F0}/min sperr={9} nichtcw={10} rueckstand={11:F2}s aufgeholt={12:F1}s bild_p50={13:F1} p99={14:F1} ui_p99={15:F1} gc={16}/{17}/{18} dauertraeger={19}",
                DateTime.Now, _sourceName, w.Engine.SampleRate / 1000.0, d.Load, d.GovernorLevel,
                d.VisibleChannels, d.Channels, d.CreatedPerMin, d.RemovedPerMin, d.CooldownBlocks, d.NonCwBlocks, w.BacklogSec, w.CatchUpDroppedSec,
                _view.TickStats.Percentile(0.5), _view.TickStats.Percentile(0.99), _view.UiDelayStats.Percentile(0.99),
                System.GC.CollectionCount(0), System.GC.CollectionCount(1), System.GC.CollectionCount(2), d.Carriers);

        private void OpenDiagnostics()
        {
            // The pattern also covers a null field; an open window is just brought to the front.
            if (_diagForm is { IsDisposed: false }) { _diagForm.Activate(); return; }
            // The form gets the DiagnosticsText method itself as a delegate, not a fixed string.
            _diagForm = new DiagnosticsForm(DiagnosticsText);
            _diagForm.Show(this);
        }

        private string DiagnosticsText()
        {
            var sb = new System.Text.StringBuilder();
            // Read once so every later line uses the same worker even if the field is replaced
            // meanwhile.
            DecoderWorker w = _worker;
            sb.AppendLine($"RENRERA-Skimmer {Version} – Diagnostics ({DateTime.Now:HH:mm:ss})");
            sb.AppendLine();
            sb.AppendLine("Waterfall (own thread, independent of decoding)");
            // The waterfall section is written even when decoding is stopped.
            sb.AppendLine($"  Frame interval p50 {_view.TickStats.Percentile(0.5):F1} ms  p99 {_view.TickStats.Percentile(0.99):F1} ms  max {_view.TickStats.Max:F1} ms  (target {_view.TickStats.NominalMs:F1} ms, {_view.VsyncHz:F0} Hz)");
            sb.AppendLine($"  missed ticks {_view.TickStats.Missed} of {_view.TickStats.Total}");
            sb.AppendLine($"  UI latency    p50 {_view.UiDelayStats.Percentile(0.5):F1} ms  p99 {_view.UiDelayStats.Percentile(0.99):F1} ms");
            sb.AppendLine($"  Column lag p99 {_view.ColumnLateStats.Percentile(0.99):F1} ms   paint Ø {_view.RenderMs:F1} ms (max {_view.RenderMaxMs:F1} ms)");
            // Skipped while no waterfall processor exists.
            if (_wf != null) sb.AppendLine($"  FFT {_wf.BinCount} bins at {_wf.BinHz:F2} Hz, {_wf.FramesPerSecond:F1} columns/s, load {_wf.Load * 100:F1} %, dropped {_wf.DroppedBlocks}/{_wf.DroppedFrames}");
            sb.AppendLine($"  Garbage collection Gen0/1/2: {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}, mode {System.Runtime.GCSettings.LatencyMode}");
            sb.AppendLine();
            // Without a worker the report ends here, after the waterfall section.
            if (w == null) { sb.AppendLine("Decoder: stopped"); return sb.ToString(); }
            EngineDiagnostics d = w.Engine.PublishedDiagnostics;
            sb.AppendLine($"Decoding ({_sourceName}, {w.Engine.SampleRate / 1000.0:F1} kHz, {Environment.ProcessorCount} cores)");
            if (d != null)
            {
                sb.AppendLine($"  Load {d.Load * 100:F0} % CPU of the decoder cores, level {d.GovernorLevel} ({d.GovernorText}), highest so far {d.GovernorMaxLevel}");
                sb.AppendLine($"  Backlog {w.BacklogSec:F2} s, discarded for catch-up {w.CatchUpDroppedSec:F1} s, queue full {w.Dropped}×");
                sb.AppendLine($"  Channels {d.Channels} (visible {d.VisibleChannels}), history decodes {d.HistoryJobs}");
                sb.AppendLine();
                sb.AppendLine("Channel churn");
                sb.AppendLine($"  created {d.Created} (last minute {d.CreatedPerMin:F0}/min), removed {d.Removed} ({d.RemovedPerMin:F0}/min)");
                // Removal reasons are listed by count, largest first; an empty dictionary shows a
                // dash.
                sb.AppendLine("  removed because of: " + (d.RemovedByReason.Count == 0 ? "–" : string.Join(", ", d.RemovedByReason.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}"))));
                sb.AppendLine($"  prevented by cooldown {d.CooldownBlocks}×, by non-CW range {d.NonCwBlocks}×, outside CW segment ({_settings.CwRegion}) {w.Engine.SegmentBlocks}×");
                // For a complex (IQ) source the limit is the smaller of MaxChannelsIq and
                // UserMaxDecoders, otherwise MaxChannels.
                sb.AppendLine($"  Max. decoders {(w.Engine.IsComplex ? System.Math.Min(w.Engine.Options.MaxChannelsIq, SkimmerEngine.UserMaxDecoders) : w.Engine.Options.MaxChannels)}, decode only in the CW segments of IARU Region 1");
                sb.AppendLine("  Non-CW ranges: " + (d.NonCwRegions.Count == 0 ? "none" : string.Join(", ", d.NonCwRegions.Select(r => _view.FormatFreq(r.Item1) + "–" + _view.FormatFreq(r.Item2)))));
            }
            sb.AppendLine();
            sb.AppendLine($"Log: {DiagnosticsLog.FilePath}");
            return sb.ToString();
        }

        // Incremental refresh: new channels get a row, existing rows are updated in place (no flicker)
        private void UpdateGrid(IReadOnlyList<ChannelSnapshot> chans)
        {
            // _rows maps channel id to grid row across calls; seen collects the ids present in
            // this snapshot so stale rows can be removed afterwards.
            var seen = new HashSet<int>();
            var keep = new Dictionary<int, DisplayRow>();
            // Only display rows with a channel id of 0 or more are indexed; they are used solely
            // for the confirmed check in the Wpm column.
            foreach (DisplayRow dr in _store.Rows) if (dr.ChannelId >= 0) keep[dr.ChannelId] = dr;
            // About 8 px per character with a floor of 20; a 400 px column allows 50 characters.
            int maxChars = Math.Max(20, _grid.Columns["Text"].Width / 8);
            foreach (var c in chans)
            {
                seen.Add(c.Id);
                if (!_rows.TryGetValue(c.Id, out var row)) { row = _grid.Rows[_grid.Rows.Add()]; _rows[c.Id] = row; }
                string txt = MorseTable.Visible(VisibleText(c));
                // Keeps the newest text: 60 characters with maxChars 50 become "…" plus the last
                // 49, 50 in total.
                if (txt.Length > maxChars) txt = "…" + txt.Substring(txt.Length - (maxChars - 1));
                row.Cells["Freq"].Value = _view.FormatFreq(c.FrequencyHz);
                // The WPM value is shown or blanked as UpMarker.ShowWpm decides from speed, SNR
                // and whether the row is confirmed.
                row.Cells["Wpm"].Value = UpMarker.ShowWpm(c.Wpm, c.SnrDb, keep.TryGetValue(c.Id, out var dr) && Confirmed(dr)) ? c.Wpm.ToString("F0") : "";
                row.Cells["Snr"].Value = c.SnrDb.ToString("F0");
                row.Cells["Q"].Value = c.WordConfidence.ToString("F2");
                row.Cells["Text"].Value = txt;
                // The row's Tag holds the raw frequency, apart from the formatted cell text.
                row.Tag = c.FrequencyHz;
                row.DefaultCellStyle.ForeColor = c.KeyDown ? Color.Yellow : Color.Gainsboro;
            }
            // ToList takes a copy of the ids first, because removing from _rows while enumerating
            // its Keys would throw.
            foreach (int id in _rows.Keys.Where(id => !seen.Contains(id)).ToList()) { _grid.Rows.Remove(_rows[id]); _rows.Remove(id); }
            // Sorting is skipped for zero or one row.
            if (_grid.Rows.Count > 1) _grid.Sort(new RowComparer());
        }

        // S-meter instrument

        private void SetupMeter()
        {
            // Adds the meter block to the view, wires placement to resize and width events, builds
            // the context menu and tooltips, then restores visibility and band state from the
            // settings.
            _view.Controls.Add(BuildMeterBlock());
            _view.Resize += (_, _) => PlaceMeter();
            _view.WaterfallWidthChanged += _ => PlaceMeter();
            _view.LayoutWidthChanged += PlaceMeter;

            // Only "S" (any case) selects the S scale; any other stored value means SNR.
            _meter.Mode = string.Equals(_settings.MeterMode, "S", StringComparison.OrdinalIgnoreCase)
                ? SignalMeter.MeterMode.S : SignalMeter.MeterMode.Snr;
            _meter.DecayMs = _settings.MeterDecayMs;
            _meter.ModeSelected += SetMeterMode;
            // Dragging saves the block position, moves the calibration button with it and
            // recomputes the banner indent; a repaint happens only while transmitting.
            _meter.PositionChanged += () =>
            {
                _settings.MeterX = _block.Left; _settings.MeterY = _block.Top;
                _settings.Save();
                PlaceMeterCalButton();                                        // button follows the block
                int indent = _block.Visible ? _block.Right + 2 : 0;
                if (_view.BannerIndent != indent) { _view.BannerIndent = indent; if (_view.TxActive) _view.Invalidate(); }
            };
            // Resetting clears both coordinates and lets PlaceMeter lay the block out again.
            _meter.PositionReset += () => { _settings.MeterX = _settings.MeterY = null; _settings.Save(); PlaceMeter(); };
            var cm = new ContextMenuStrip();
            var miSnr = new ToolStripMenuItem("SNR (dB in 500 Hz, same as the spots)");
            var miS = new ToolStripMenuItem("S-meter (calibrated per band)");
            var mDecay = new ToolStripMenuItem("Decay time");
            foreach (int ms in new[] { 150, 300, 600, 1000 })
            {
                // The Tag keeps the millisecond value so the Opening handler can tick the current
                // choice.
                var mi = new ToolStripMenuItem($"{ms} ms") { Tag = ms };
                mi.Click += (_, _) => { _settings.MeterDecayMs = ms; _meter.DecayMs = ms; _settings.Save(); };
                mDecay.DropDownItems.Add(mi);
            }
            var miAuto = new ToolStripMenuItem("Calibrate the S-meter automatically");
            var miCal = new ToolStripMenuItem("Calibrate S-meter …");
            var miOff = new ToolStripMenuItem("Hide S-meter");
            miSnr.Click += (_, _) => SetMeterMode(SignalMeter.MeterMode.Snr);
            miS.Click += (_, _) => SetMeterMode(SignalMeter.MeterMode.S);
            miCal.Click += (_, _) => ShowSMeterCal();
            miAuto.Click += (_, _) => StartAutoCal();
            // Hiding goes through the menu item, so its CheckedChanged handler saves the setting
            // and re-places the meter.
            miOff.Click += (_, _) => _miMeter.Checked = false;
            var sepMode = new ToolStripSeparator();
            cm.Items.AddRange(new ToolStripItem[] { miSnr, miS, sepMode, mDecay, miAuto, miCal, new ToolStripSeparator(), miOff });
            // Availability is rechecked on every opening; without a readable TRX S-meter all scale
            // and calibration items are hidden.
            cm.Opening += (_, _) =>
            {
                bool sAvail = _meter.SAvailable = MeterSAvailable();
                miS.Visible = miSnr.Visible = miCal.Visible = miAuto.Visible = sepMode.Visible = sAvail;
                // Automatic calibration cannot be started twice.
                miAuto.Enabled = _autoCal == null;
                miSnr.Checked = !_meter.ShowsS;
                miS.Checked = _meter.ShowsS;
                foreach (ToolStripMenuItem mi in mDecay.DropDownItems) mi.Checked = (int)mi.Tag == _settings.MeterDecayMs;
            };
            _meter.ContextMenuStrip = cm;
            _tip.SetToolTip(_meter, "Instrument: level in the RX channel around the TRX frequency from the display spectrum.\n"
                + "SNR in dB referred to 500 Hz like the spots; orange from +8 dB (decodable), green from +20 dB (reliable).\n"
                + "S / SNR box: choose the scale (S only if the TRX S-meter can be read) · right-click: decay time, calibrate S-meter, hide");
            _view.Controls.Add(_btnMeterCal);
            _btnMeterCal.Click += (_, _) => StartAutoCal();
            TipGuard.Volatile(_tip, _btnMeterCal);
            _tip.SetToolTip(_btnMeterCal, "Calibrate the S-meter automatically (per SDR and band): RENRERA reads the TRX S-meter for ≈ 20 s\nand compares it with the level in the RX channel. The status bar blinks during the measurement.");
            // Set before the CheckedChanged handler is attached, so restoring the saved value does
            // not trigger a save.
            _miMeter.Checked = _settings.MeterShow;
            _miMeter.CheckedChanged += (_, _) => { _settings.MeterShow = _miMeter.Checked; _settings.Save(); PlaceMeter(); };
            // The band state must be set before the first placement.
            UpdateMeterBand();
            PlaceMeter();
        }

        // Switch S vs. SNR: save, refresh the band calibration, hint if S is unavailable or uncalibrated.
        private void SetMeterMode(SignalMeter.MeterMode m)
        {
            // A request for S is ignored when the TRX S-meter cannot be read.
            if (m == SignalMeter.MeterMode.S && !MeterSAvailable()) return;
            _meter.Mode = m;
            _settings.MeterMode = m == SignalMeter.MeterMode.S ? "S" : "SNR";
            _settings.Save();
            // Refreshes the band text and Calibrated flag so the hints below refer to the current
            // band.
            UpdateMeterBand();
            if (m == SignalMeter.MeterMode.S && !_meter.SAvailable)
                SetStatus("S-meter: only with TRX control via rigctld (TRX S-meter readable) – SNR is shown", 8, false);
            else if (m == SignalMeter.MeterMode.S && !_meter.Calibrated)
                SetStatus("S-meter: band " + MeterBandKey() + " not calibrated – right-click the instrument → Calibrate S-meter", 8, false);
        }

        private bool MeterSAvailable() => RigController.SMeterUsable(_rig.Controller);

        private string MeterBandKey()
        {
            // The band comes from the TRX line frequency when SignalRf and BandPlan resolve it; a
            // NaN line or an unmatched frequency falls back to the band saved in the settings.
            double rf = _view.TrxLineHz;
            if (!double.IsNaN(rf) && SignalRf(rf) is { } f && BandPlan.ForFrequency(f) is { } b) return b.Name;
            return BandPlan.Find(_settings.Band).Name;
        }

        /// <summary>
        /// Calibration points are keyed by both device and band, so each SDR and band keeps its own
        /// set.
        /// </summary>
        private List<double[]> MeterCal() => SMeterCalibration.Lookup(_settings.SMeterCal, MeterDeviceKey(), MeterBandKey());

        // Start automatic calibration: the TRX S-meter is read alongside the RX-channel level;
        // the status bar blinks during the measurement.
        private void StartAutoCal()
        {
            // Only one automatic calibration runs at a time.
            if (_autoCal != null) return;
            RigController rc = _rig.Controller;
            // Checked in order: rig connected and S-meter readable, waterfall running (the RX
            // level comes from its frames), no manual calibration window open.
            if (rc == null || !rc.Connected || !MeterSAvailable())
            { SetStatus("Calibrate S-meter: TRX not connected or TRX S-meter not readable (rigctld)", 8, true); return; }
            if (_wf == null) { SetStatus("Calibrate S-meter: start receiving first (spectrum in the RX channel is required)", 8); return; }
            if (_calForm is { IsDisposed: false }) { _calForm.Activate(); return; }   // manual window running instead
            _autoCal = new SMeterAutoCal(MeterDeviceKey(), MeterBandKey(), _meterClock.Elapsed.TotalSeconds, rc.StrengthSeq);
            // The info colour is kept so it can be restored after the blinking.
            _autoCalInfoColor = _stInfo.ForeColor;
            // Polling is reset to 0 in AutoCalTick when the calibration ends or is aborted.
            rc.StrengthReadMs = 2000;                 // poll the TRX S-meter during the calibration only
            SetStatus("S-meter is being calibrated – please wait", 2, false);
            ZbLog.Info("S-Metre", "Calibration started: " + _autoCal.Key);
        }

        // Periodic step: blink the status bar and collect a sample; on completion save the result.
        private void AutoCalTick()
        {
            // Reads the field once; StartAutoCal and this method are the only places shown that
            // set it.
            SMeterAutoCal c = _autoCal;
            if (c == null) return;
            RigController rc = _rig.Controller;
            double now = _meterClock.Elapsed.TotalSeconds;
            bool lost = rc == null || !rc.Connected;
            // Feed returns false while more samples are needed; a lost connection skips Feed and
            // goes straight to the end handling.
            if (!lost && !c.Feed(now, _meterDbfsAvg, rc.StrengthDb, rc.StrengthSeq))
            {
                bool on = c.BlinkOn(now);
                // Progress is shown as collected points out of 8.
                SetStatus("S-meter is being calibrated – please wait" + $" ({c.Points.Count}/{8})", 2);
                _stInfo.ForeColor = on ? Color.Firebrick : Color.Gray;
                _btnMeterCal.BackColor = on ? Color.Gold : Color.White;
                return;
            }
            // Any end, success, failure or abort, clears the run, stops the extra polling and
            // restores the colours.
            _autoCal = null;
            if (rc != null) rc.StrengthReadMs = 0;
            _stInfo.ForeColor = _autoCalInfoColor;
            _btnMeterCal.BackColor = Color.White;
            string msg;
            if (lost) msg = "S-meter " + c.Band + ": calibration aborted – TRX disconnected";
            else
            {
                // Only a successful run overwrites the stored points for its device/band key.
                if (c.Ok)
                {
                    _settings.SMeterCal[c.Key] = c.Points; _settings.Save();
                    UpdateMeterBand();                               // the instrument uses the new calibration at once
                }
                msg = c.Result();
            }
            SetStatus(msg, 10);
            // Every end is logged; successful fits with their parameters.
            ZbLog.Info("S-Metre", msg + (c.Ok && SMeterCalibration.Fit(c.Points) is { } f ? $" – S9 at {-f.Offset / f.Slope:F1} dBFS, Lead {f.Slope:F2}" : ""));
        }

        private void UpdateMeterBand()
        {
            // Must run after a band change or a new calibration so the S scale uses the right
            // points.
            _meter.BandText = MeterBandKey();
            _meter.Calibrated = SMeterCalibration.IsCalibrated(MeterCal());
        }

        // Instrument visibility (hidden on a narrow waterfall) and banner indent beside the meter block.
        private void PlaceMeter()
        {
            // The meter is hidden when switched off or when the waterfall is narrower than 120 px.
            int pw = _view.WaterfallPixelWidth;
            bool show = _settings.MeterShow && pw >= 120;
            PlaceMeterBlock(show);
            if (_meter.Visible != show)
            {
                _meter.Visible = show;
                // The needle is reset only when the meter is being hidden.
                if (!show) _meter.ResetNeedle();
            }
            PlaceMeterCalButton();
            // The banner starts 2 px right of the block, or at 0 when the block is hidden; a
            // repaint is needed only while transmitting.
            int indent = _block.Visible ? _block.Right + 2 : 0;
            if (_view.BannerIndent != indent) { _view.BannerIndent = indent; if (_view.TxActive) _view.Invalidate(); }
        }

        // Calibration button below the meter block, right-aligned to the instrument (TRX S-meter or running calibration needed).
        private void PlaceMeterCalButton()
        {
            // The button also stays visible during a running calibration so its blinking remains
            // visible.
            bool show = _meter.Visible && (MeterSAvailable() || _autoCal != null);
            if (show)
            {
                Size bs = LabelButton.SizeFor(_btnMeterCal.Text, _btnMeterCal.Font, this.DeviceDpi);
                // Right-aligned to the meter inside the block and placed 2 px below it.
                Rectangle r = new Rectangle(_block.Left + _meter.Right - bs.Width, _block.Bottom + 2, bs.Width, bs.Height);
                // Bounds are assigned only when they change, avoiding needless layout.
                if (_btnMeterCal.Bounds != r) _btnMeterCal.Bounds = r;
            }
            if (_btnMeterCal.Visible != show) _btnMeterCal.Visible = show;
        }

        // Render thread: displayed level = waterfall noise floor + signal peak around the TRX frequency,
        // taken from the FFT frame regardless of the visible part.
        private void MeterFrame(WaterfallProcessor wf, WaterfallFrame f)
        {
            // Frames are skipped unless the meter is shown or a manual or automatic calibration
            // needs the level.
            if (!_meter.Visible && _calForm == null && _autoCal == null) return;
            double rf = _view.TrxLineHz;
            // Searches ±100 Hz around the TRX line for the peak relative to the noise floor.
            int pk = MeterSignal.PeakBin(f.Rel, f.Length, f.FirstBinHz, f.BinHz, rf, 100.0, out float peak);      // ±100 Hz
            // With no peak both values become NaN, and MeterTick treats them as "no measurement".
            if (pk < 0 || float.IsNaN(peak)) { _meterSnr = _meterDbfs = double.NaN; return; }
            _meterSnr = MeterSignal.Snr500(peak, f.BinHz);                   // referred to 500 Hz like the spot SNR
            float noise = wf.NoiseDbAt(pk);                                  // local noise floor
            // Peak is relative to the noise floor, so adding the local noise gives an absolute
            // display-scale level.
            _meterDbfs = float.IsNaN(noise) ? double.NaN : noise + peak;     // both in the same display scale
            // Counted so MeterTick can tell whether frames arrived since its last run.
            _meterFrames++;
        }

        // UI tick: SNR (or S when calibrated) from the stored values and attack/decay needle travel.
        private void MeterTick()
        {
            // dt is capped at 0.2 s so a stalled tick cannot make the average or needle jump.
            double t = _meterClock.Elapsed.TotalSeconds;
            double dt = Math.Clamp(t - _meterLastSec, 0, 0.2);
            _meterLastSec = t;
            // Values are cleared only when no frames arrived and no waterfall exists.
            if (_meterFrames == 0 && _wf == null) _meterSnr = _meterDbfs = double.NaN; // no frames → no measurement
            _meterFrames = 0;
            if (!double.IsNaN(_meterDbfs))
                _meterDbfsAvg = double.IsNaN(_meterDbfsAvg) ? _meterDbfs : _meterDbfsAvg + (_meterDbfs - _meterDbfsAvg) * Math.Min(1.0, dt / 1.0);
            // The average keeps running while hidden because automatic calibration reads it.
            if (!_meter.Visible) return;                                     // hidden: only the average is kept
            _meter.SAvailable = MeterSAvailable();
            // The button is re-laid out only when its visibility no longer matches.
            if (_btnMeterCal.Visible != (_meter.SAvailable || _autoCal != null)) PlaceMeterCalButton();
            // In S mode the dBFS level goes through the band's calibration; without a mapping the
            // needle gets NaN.
            double value = _meter.ShowsS
                ? (double.IsNaN(_meterDbfs) ? double.NaN : SMeterCalibration.Map(MeterCal(), _meterDbfs) ?? double.NaN)
                : _meterSnr;   // SNR mode: direct measurement of receive quality regardless of calibration
            _meter.Advance(value, dt);
        }
    }
}
