using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NAudio.Wave;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Spots;
using DaldeLia.Core.Rtty;

namespace DaldeLia.App
{
  public sealed partial class MainForm : Form
  {
    private void ShowRsp1Dialog()
    {
      Rsp1Source rsp = _host.Source as Rsp1Source;
      // The model comes from the running source, else from the last saved model name, else null.
      Rsp1Model? model = rsp != null ? rsp.Model
          : Rsp1Models.TryParse(_settings.Rsp1LastModel, out Rsp1Model m) ? m : null;
      double hz = rsp?.CenterFrequencyHz ?? _settings.SdrCenterKHz * 1000.0;
      // Live changes apply only to a running source. A failure is only shown in the status line.
      Action<Rsp1Options> onChange = rsp == null ? null : (o =>
      {
        try { rsp.Apply(o); _monitor.GainChanged(); }
        catch (Exception ex) { SetStatus("RSP: setting not applied: " + ex.Message, 15); }
      });
      using (Rsp1Dialog d = new Rsp1Dialog(_settings.Rsp1Options(), model, rsp != null, hz, onChange))
      {
        if (d.ShowDialog(this) != DialogResult.OK) return;
        var o = d.Options;
        _settings.Rsp1GainReduction = o.GainReduction;
        _settings.Rsp1LnaState = o.LnaState;
        _settings.Rsp1Agc = AppSettings.AgcText(o.Agc);
        _settings.Rsp1AgcSetPointDbfs = o.AgcSetPointDbfs;
        _settings.Rsp1RfNotch = o.RfNotch;
        _settings.Rsp1DabNotch = o.DabNotch;
        _settings.Rsp1BiasT = o.BiasT;
        // The dialog's model choice is stored only when no source is running.
        if (rsp == null) _settings.Rsp1LastModel = Rsp1Models.Name(d.Model);
        // Remembers the last AGC mode that was not Off.
        if (o.Agc != SdrPlayAgc.Off) _settings.Rsp1AgcOn = _settings.Rsp1Agc;
        _settings.Save();
        SyncRxControls();
      }
    }

    /// Assistant opens if missing or If too old (or rechecking on demand).
    private bool CheckSdrPlay(bool atStartup, string detail, bool forceTooOld = false)
    {
      SdrPlayApiState state;
      IReadOnlyList<Rsp1Model> offered;
      try { state = forceTooOld ? SdrPlayApiState.TooOld : SdrPlayAssistant.Probe(); offered = Rsp1UsbScan.Present(); }
      catch (Exception ex) { ZbLog.Ignored("SdrPlay.Probe", ex); return true; }
      if (!SdrPlayAssistant.ShouldShow(state, offered.Count > 0, RspSelected, atStartup,
        _settings.SdrPlayHintDismissed)) return state == SdrPlayApiState.Installed;
      using (SdrPlayAssistantDialog d = new SdrPlayAssistantDialog(state, offered, detail,
        _settings.SdrPlayHintDismissed))
      {
        d.ShowDialog(this);
        // Saved only when the dismiss choice actually changed.
        if (d.DismissAtStartup != _settings.SdrPlayHintDismissed)
        { _settings.SdrPlayHintDismissed = d.DismissAtStartup; _settings.Save(); }
        if (d.ApiFound) SetStatus("SDRplay API found – source “RSP1(x)” can be started.", 15);
        return d.ApiFound;
      }
    }

    /// The SDRplay problem carried as an exception chain (API missing / too old).
    private static Exception SdrPlayApiProblem(Exception ex)
    {
      // Walks the InnerException chain and returns the first SDRplay API exception, or null if
      // there is none.
      for (; ex != null; ex = ex.InnerException)
        if (ex is SdrPlayApiMissingException || ex is SdrPlayApiTooOldException) return ex;
      return null;
    }

    /// "Tone AGC" submenu of the monitor menu (spinners with type-in, as in the signal AGC).
    private ToolStripMenuItem BuildToneAgcMenu()
    {
      ToolStripMenuItem sub = new ToolStripMenuItem("Tone AGC");
      NumberItem Num(string label, double val, double lo, double hi, double step, int dec, Action<double> set)
      {
        NumberItem it = new NumberItem(label, val, lo, hi, step, dec);
        it.Committed += v => { set(v); Remember(); ApplyMonitorSettings(); };
        return it;
      }
      // The items are rebuilt on every opening, because the closures capture the profile object,
      // and Reset replaces it.
      void Rebuild()
      {
        sub.DropDownItems.Clear();
        var t = _settings.ToneAgc;
        sub.DropDownItems.Add(Num("Attack", t.Attack, 0, 500, 1, 0, v => t.Attack = v));
        sub.DropDownItems.Add(Num("Release", t.Release, 50, 2000, 10, 0, v => t.Release = v));
        sub.DropDownItems.Add(Num("Hold", t.Hold, 0, 2000, 10, 0, v => t.Hold = v));
        sub.DropDownItems.Add(new ToolStripSeparator());
        ToolStripMenuItem reset = new ToolStripMenuItem("Reset");
        reset.Click += (s, e) =>
        {
          _settings.ToneAgc = new AgcProfile { Attack = 7, Release = 200, Hold = 68 };
          Remember(); ApplyMonitorSettings(); Rebuild();
        };
        sub.DropDownItems.Add(reset);
      }
      Rebuild();
      sub.DropDownOpening += (s, e) => Rebuild();
      sub.ToolTipText = "Monitor tone only; the decoder is independent of it.\n" +
        "Attack: how fast a strong signal is turned down. Hold: time without recovery (bridges the gaps between characters).\n" +
        "Release: time constant for turning the level back up afterwards.";
      return sub;
    }

    /// "Pitch (CW)" submenu of the monitor menu — CW only, the monitor
    /// falls back to the rig pitch wherever this is not in use.
    private ToolStripMenuItem BuildPitchMenu()
    {
      ToolStripMenuItem sub = new ToolStripMenuItem("Pitch (CW)");
      void Rebuild()
      {
        sub.DropDownItems.Clear();
        // Range 300–1000 Hz in 50 Hz steps. The committed value is cast to int.
        NumberItem num = new NumberItem("Pitch", 300, 300, 1000, 50, 0);
        num.Committed += v => { _settings.MonitorPitchHz = (int)v; Remember(); ApplyMonitorSettings(); };
        num.SetValue(_settings.MonitorPitchHz);
        sub.DropDownItems.Add(num);
        sub.DropDownItems.Add(new ToolStripSeparator());
        ToolStripMenuItem from = new ToolStripMenuItem("Use rig pitch");
        // Zero or below means the rig pitch is used.
        from.Checked = _settings.MonitorPitchHz <= 0;
        from.Click += (s, e) => { _settings.MonitorPitchHz = 0; Remember(); ApplyMonitorSettings(); };
        sub.DropDownItems.Add(from);
      }
      Rebuild();
      sub.DropDownOpening += (s, e) => Rebuild();
      sub.ToolTipText = "CW and CW-R only; on USB/LSB the tone stays as transmitted.";
      return sub;
    }

    private void ApplyMonitorSettings()
    {
      _monitor.PitchHz = _settings.MonitorPitchHz;
      // The tone AGC profile is chosen per source.
      _monitor.AgcProfile = _settings.ToneAgcFor(_settings.Source);
    }

    private void ShowSdrCalDialog()
    {
      string serial = (_host.Source as SdrIqSource)?.Serial ?? _settings.SdrIqLastSerial;
      using (SdrIqCalDialog d = new SdrIqCalDialog(_settings, serial))
      {
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // Running on this receiver: the new clock becomes effective immediately.
        SdrIqSource running = _host.Source as SdrIqSource;
        // Without a serial on the running source, the last remembered serial is used.
        if (running != null) running.ApplyAdcClock(_settings.SdrIqInitialClock(running.Serial ?? _settings.SdrIqLastSerial));
      }
    }

    /// Clock plan for the SDR-IQ source: known serial number, remembered last
    /// one (shown on the dialog before the first connection), factory clock.
    private SdrIqClockPlan SdrClockPlan()
    {
      return new SdrIqClockPlan
      {
        InitialHz = _settings.SdrIqInitialClock(string.IsNullOrEmpty(_settings.SdrIqLastSerial) ? null : _settings.SdrIqLastSerial),
        Resolve = serial => _settings.SdrIqInitialClock(serial),
        OnSerial = serial =>
        {
          // A null serial is stored as "". Saving is posted to the UI thread; if the post throws,
          // the value is set but not saved and the error is logged.
          _settings.SdrIqLastSerial = serial ?? "";
          try { BeginInvoke(new Action(() => _settings.Save())); } catch (Exception ex) { ZbLog.Ignored("MainForm.SdrSerial", ex); }
        }
      };
    }

    private CwDisplayConvention Convention
    {
      get { return _settings.CwDisplay == "Bfo" ? CwDisplayConvention.Bfo : CwDisplayConvention.Traeger; }
    }
    /// Mirroring as on the rig (mode CW-R toggles it via the rig itself).
    private bool EffReverse
    {
      get
      {
        RigController r = _rig.Controller;
        // Rig mode CW-R inverts the stored reverse setting; every other mode and no rig use it as
        // it is.
        return r != null && r.Mode == RigOpMode.CWR ? !_settings.CwReverse : _settings.CwReverse;
      }
    }

    /// TRX marker for the mode: CW as the signal position converted through
    /// the convention; SSB the edges of the range; AM/FM the TRX frequency itself.
    private (double abs, double lo, double hi) TrxMarkerAbs(long trx, RigOpMode mode)
    {
      switch (mode)
      {
        case RigOpMode.USB:
        {
          // Example: TRX 14,200,000 Hz, SsbLowHz 300 and SsbHighHz 2700 give a range of
          // 14,200,300–14,202,700 with the marker at 14,201,500.
          double lo = trx + _settings.SsbLowHz, hi = trx + _settings.SsbHighHz;
          return ((lo + hi) / 2, lo, hi);
        }
        case RigOpMode.LSB:
        {
          // Mirrored below the TRX: the same numbers give 14,197,300–14,199,700.
          double lo = trx - _settings.SsbHighHz, hi = trx - _settings.SsbLowHz;
          return ((lo + hi) / 2, lo, hi);
        }
        case RigOpMode.AM:
        case RigOpMode.FM:
          return (trx, double.NaN, double.NaN);
        default:
          return (RigTuning.TrxToSignal(trx, Convention, _settings.CwPitchHz, EffReverse), double.NaN, double.NaN);
      }
    }

    private BandSync Sync
    {
      get
      {
        BandSync s = _bandSync;
        // Created once from the settings. Later changes to DefaultOffsetHz or TrxFollowBand in the
        // settings are not copied here.
        if (s == null)
          _bandSync = s = new BandSync(_settings.Band ?? BandPlan.Default.Name, _settings.BandTrxHz)
          {
            DefaultOffsetHz = _settings.BandDefaultOffsetHz,
            FollowTrx = _settings.TrxFollowBand
          };
        return s;
      }
    }

    /// Following the TRX: band and SDR center.
    private void BandFollowTick(long trxHz)
    {
      string skBand = _settings.Band;
      // Brings Sync up to date first when the band was changed on the skimmer side.
      if (skBand != null && Sync.CurrentBand != skBand) Sync.SetSkimmerBand(skBand);
      string band = Sync.OnTrxFrequency(trxHz, DateTime.UtcNow);
      // Proactively towards settings.json, but without a write storm on every frame.
      if (DateTime.UtcNow - _bandHzSaved > TimeSpan.FromSeconds(30)) { _bandHzSaved = DateTime.UtcNow; _settings.Save(); }
      if (band == null || band == _settings.Band) return;
      int idx = _cbBand.Items.IndexOf(band);
      // A band the combo box does not list is ignored.
      if (idx < 0) return;
      // Taken before the selection change, because the change updates the band and center in the
      // settings that the log line reads afterwards.
      string fromBand = _settings.Band ?? "?";
      double fromCenter = _settings.SdrCenterKHz;
      // The flag marks the selection as coming from the TRX. finally clears it even if the handler
      // throws.
      _bandFromTrx = true;
      try { _cbBand.SelectedIndex = idx; }
      finally { _bandFromTrx = false; }
      CatLog($"Band from TRX: TRX {RigController.FormatKHz(trxHz)} kHz, band {fromBand} → {band}, center {fromCenter:0.0} → {_settings.SdrCenterKHz:0.0} kHz");
      SetStatus("Band " + band + " taken from the TRX", 4, false);
    }

    /// Diagnostics logging.
    private static void CatLog(string text)
    {
      DiagnosticsLog.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} CAT {text}");
    }

    private void SdrFollowTrxTick(long trxHz, bool split)
    {
      ISampleSource src = _host.Source;
      // No tracking without a tunable source or before a center is known.
      if (!_settings.TrxFollowBand || src == null || !src.CanTune || _host.CenterHz <= 0) return;
      // While working split the center is never moved.
      if (split) return;
      double prevCenter = _settings.SdrCenterKHz;
      double? snapped = _centerFollow.OnTrx(trxHz, _host.CenterHz, src.SampleRate,
        _settings.Band, BandPlan.RegionOf(_settings.CwRegion), DateTime.UtcNow);
      if (snapped == null) return;
      SetCenterKHz(snapped.Value / 1000.0);
      CatLog($"SDR center tracked: TRX {FreqDisplay.KHzFull(trxHz)} kHz, center {prevCenter:0.0} → {_settings.SdrCenterKHz:0.0} kHz (band {_settings.Band})");
      SetStatus("SDR center → " + _settings.SdrCenterKHz.ToString("#,##0.0") + " kHz (TRX " + RigController.FormatKHz(trxHz) + " kHz back in the CW segment)", 8, false);
    }

    /// Band change on the skimmer → TRX to the band's CW/RTTY segment.
    private void BandToTrx(BandPlan.Band b)
    {
      // Sync is told about every band change, even when the TRX is not tuned, so its band state
      // stays in step.
      if (!_settings.TrxFollowBand) { Sync.OnSkimmerBand(b.Name, null, DateTime.UtcNow); return; }
      RigController rig = _rig.Controller;
      if (rig == null || !rig.Connected) { Sync.OnSkimmerBand(b.Name, null, DateTime.UtcNow); return; }
      long? target = Sync.OnSkimmerBand(b.Name, rig.FrequencyHz, DateTime.UtcNow);
      // A null target means no retune.
      if (target == null) return;
      rig.RequestTune(target.Value, RigMode);
      _tuneTarget = target.Value;
      SetStatus("TRX → " + RigController.FormatKHz(target.Value) + " kHz (band " + b.Name + ")", 4, true);
    }

    /// setting → RigCwMode. The selection is not editable, so every value that
    /// reaches here means one of the three modes; unknown values keep their sense.
    private RigCwMode RigMode
    {
      get
      {
        // Any value other than "CW" or "CWR" means Off.
        switch (_settings.RigSetMode)
        {
          case "CW": return RigCwMode.CW;
          case "CWR": return RigCwMode.CWR;
          default: return RigCwMode.Unchanged;
        }
      }
    }

    private void UpdateSourcePanels()
    {
      _miBandAuto.Enabled = SdrSelected && !SoftrockSelected;
      _miSwap.Enabled = SdrIqSelected;
      _miRecord.Enabled = SdrSelected && !SoftrockSelected;   // the host records SDR-IQ, RTL-SDR and RSP1 only
      foreach (Control c in _sdrItems) c.Visible = SdrSelected;
      UpdateCenterField();
      _chkTx.Enabled = SdrSelected;
      if (_miRtl != null) _miRtl.Enabled = RtlSelected;
      if (_miRsp != null) _miRsp.Enabled = RspSelected;
      if (_miSdrCal != null) _miSdrCal.Enabled = SdrIqSelected;
      if (_miSoftrock != null) _miSoftrock.Enabled = SoftrockSelected;
      // BeginInvoke needs a window handle, and the layout runs after the current message has been
      // handled.
      if (IsHandleCreated && Visible) BeginInvoke(new Action(ApplyBarLayout));
    }

    /// View → UI text line mode: one line / text column.
    private void SetTextView(bool column)
    {
      // These strings are the stored values that ApplyTextView compares against.
      _settings.TextView = column ? "Textspalte" : "EineZeile";
      _settings.Save();
      ApplyTextView();
    }

    /// UI mode in both panels: the TRX line hides in text-column mode, the
    /// column always follows the decoder monitor (frozen or newest).
    private void ApplyTextView()
    {
      // Any value other than "Textspalte" (in any case) means one-line mode.
      bool column = string.Equals(_settings.TextView, "Textspalte", StringComparison.OrdinalIgnoreCase);
      _view.ShowTextColumn = column;
      _trxLine.Visible = !column;
      _miTextOne.Checked = !column;
      _miTextCol.Checked = column;
      SyncTopToggles();
    }

    /// Selection (CW triples or RTTY column click). No row on the spot → only
    /// the marker and the frequency; on the next sweep it snaps to the best
    /// row again (SelectionLine).
    private void SelectSignal(DisplayRow r, double hz)
    {
      _selRow = r;
      // The row's frequency takes precedence over the clicked one.
      _selHz = r?.FrequencyHz ?? hz;
    }

    /// Selection line: only real signals. Used row not transmitting anymore →
    /// nearest row back, grey selection with call.
    private void SelectionLine()
    {
      if (double.IsNaN(_selHz)) { _trxLine.SetContent("Selection –", "", "no signal selected"); return; }
      DisplayRow best = null;
      // The row in use is kept while it is still stored and within 300 Hz of the selection.
      // Otherwise only the nearest row with text within 100 Hz is taken.
      if (_selRow != null && _store.Rows.Contains(_selRow) && Math.Abs(_selRow.FrequencyHz - _selHz) <= 300)
      {
        best = _selRow;
      }
      else
      {
        double bestD = double.MaxValue;
        foreach (DisplayRow r in _store.Rows)
        {
          if (r.Committed.Length == 0 && r.Pending.Length == 0) continue;
          double d = Math.Abs(r.FrequencyHz - _selHz);
          if (d < bestD) { bestD = d; best = r; }
        }
        if (bestD > 100) best = null;
        _selRow = best;                         // null = no signal at the frequency
      }
      // Moves the selection onto the row, so the cursor follows a drifting signal.
      if (best != null) _selHz = best.FrequencyHz;  // back track: align cursor
      double hz = best?.FrequencyHz ?? _selHz;
      // In SDR mode the label shows the absolute frequency (BaseHz plus offset) with the dots
      // removed. Otherwise it shows the offset in Hz.
      string label = "Selection " + (_sdrMode ? FreqDisplay.KHz(_view.BaseHz + hz).Replace(".", "") : hz.ToString("F0") + " Hz");
      if (best == null)
      {
        if (SetRttyTrx(label, hz, false, double.NaN, double.NaN)) return;
        _trxLine.SetContent(label, "", "no signal on the selection");
        return;
      }
      string call = best.ManualCall ?? _callList.EntryFor(best)?.Call;
      if (CallFilter.IsBlocked(call)) call = null;
      if (call != null) label += "  " + call;
      SetTrxText(label, best);
    }

    private void UpdateMonitor()
    {
      ISampleSource src = _host.Source;
      if (!_chkMonitor.Checked || src == null || _worker == null)
      {
        if (_monitor.Running) _monitor.Stop();
        _view.SetMonitorBand(double.NaN, double.NaN, 0, null);
        return;
      }
      // A running monitor is not restarted here.
      if (_monitor.Running) return;
      try
      {
        _monitor.Start(src.SampleRate, src.IsComplex);
        MonitorFrequency();
      }
      catch (Exception ex)
      {
        // Stops the monitor after a failed start and unchecks the box, so the next update does not
        // try again.
        _monitor.Stop();
        _chkMonitor.Checked = false;
        SetStatus("Tone: playback device not available – " + ex.Message, 10);
      }
      finally
      {
        // The band marker is cleared whenever the monitor did not end up running, including after
        // a failure.
        if (!_monitor.Running) _view.SetMonitorBand(double.NaN, double.NaN, 0, null);
      }
    }

    /// I/Q output start/stop (complex sources with an I/Q-capable rate; everything else is skipped).
    private void UpdateIqOut()
    {
      ISampleSource src = _host.Source;
      if (!_settings.IqOutEnabled || src == null || !src.IsComplex || _worker == null)
      {
        if (_iqOut.Running) { _iqOut.Stop(); SetStatus("I/Q output off", 4); }
        return;
      }
      double rate = src.SampleRate;
      if (!(src is RtlSdrSource) && Array.IndexOf(SdrIqProtocol.SampleRates, (int)Math.Round(rate)) >= 0)
        rate = 200e6 / 3 / Math.Round(200e6 / 3 / rate);
      int dev = IqOutput.DeviceIndex(_settings.IqOutDevice);
      // The key holds the exact rate ("R" format) and the device index. A running output is
      // restarted only when one of them changes.
      string key = rate.ToString("R") + "|" + dev;
      if (_iqOut.Running && _iqOut.Key == key) return;
      // A negative index means no device is named or the named one was not found. Both cases stop
      // the output and report which one it was.
      if (dev < 0) { _iqOut.Stop(); SetStatus(string.IsNullOrWhiteSpace(_settings.IqOutDevice) ? "I/Q output: no output device selected (Setup → I/Q output …)" : "I/Q output: device “" + _settings.IqOutDevice + "” not found", 10); return; }
      try { _iqOut.Start(rate, dev, key); SetStatus("I/Q output: " + _settings.IqOutDevice + ", " + _iqOut.FormatText, 8); }
      catch (Exception ex) { _iqOut.Stop(); SetStatus("I/Q output: device not available – " + ex.Message, 10); }
    }

    private ToneMode EffToneMode()
    {
      // An explicit monitor mode wins. Otherwise the rig mode decides, and without a connected rig
      // the mode is CW.
      switch (_settings.MonitorMode)
      {
        case "CW": return ToneMode.CW;
        case "CWR": return ToneMode.CWR;
        case "USB": return ToneMode.USB;
        case "LSB": return ToneMode.LSB;
      }
      RigController rig = _rig.Controller;
      if (rig == null || !rig.Connected) return ToneMode.CW;
      switch (rig.Mode)
      {
        case RigOpMode.USB: return ToneMode.USB;
        case RigOpMode.LSB: return ToneMode.LSB;
        case RigOpMode.CW:
        case RigOpMode.CWR: return EffReverse ? ToneMode.CWR : ToneMode.CW;
        default: return ToneMode.CW;       // AM/FM: tone only with explicit USB/LSB setting
      }
    }

    private static string ToneModeText(ToneMode m)
    {
      switch (m)
      {
        case ToneMode.CWR: return "CW-R";
        case ToneMode.USB: return "USB";
        case ToneMode.LSB: return "LSB";
        default: return "CW";
      }
    }

    /// The monitor follows the visible TRX panel (or the selection); SSB range from the
    /// settings.
    private void MonitorFrequency()
    {
      if (!_monitor.Running) return;
      ToneMode mode = EffToneMode();
      var ssb = CwToneDsp.SsbRange(_settings.SsbLowHz, _settings.SsbHighHz);
      int lo = ssb.Lo, hi = ssb.Hi;
      double mhz = _view.TrxLineHz;
      bool live = !double.IsNaN(mhz) && _view.IsShown(mhz);
      // When the TRX frequency is off screen, the monitor uses the selected row if it is still
      // stored, else the selection frequency.
      double hz = live ? mhz : (_selRow != null && _store.Rows.Contains(_selRow) ? _selRow.FrequencyHz : _selHz);
      if (live && (mode == ToneMode.USB || mode == ToneMode.LSB))
      {
        // SSB: start at the passband edge that delivers the setting. On
        // LSB the rig passband is mirrored, so the upper edge is taken
        // plus SsbLowHz, otherwise the lower edge minus SsbLowHz.
        double plo = _view.TrxPassLo, phi = _view.TrxPassHi;
        if (!double.IsNaN(plo) && !double.IsNaN(phi))
        {
          RigController rig2 = _rig.Controller;
          hz = (rig2 != null && rig2.Mode == RigOpMode.LSB) ? phi + _settings.SsbLowHz : (plo - _settings.SsbLowHz);
        }
      }
      _monitor.Mode = mode;
      _monitor.SsbLowHz = lo;
      _monitor.SsbHighHz = hi;
      _monitor.FrequencyHz = hz;
      // A NaN frequency still reaches the monitor, but the band marker is cleared.
      if (double.IsNaN(hz)) { _view.SetMonitorBand(double.NaN, double.NaN, 0, null); return; }
      // The display band is the ACTUALLY heard RF band (monitor pitch and the
      // mirrored CW-R reception included), not the nominal setting. In WIDE
      // mode the marked band equals the nominal one.
      var lohi = CwToneDsp.RfOffsets(mode, _monitor.BandwidthHz, lo, hi, _monitor.PitchHz);
      double blo = lohi.Min, bhi = lohi.Max;
      bool wide = mode == ToneMode.USB || mode == ToneMode.LSB;
      // SSB marks the full set width (hi - lo). Plain CW gets no mode label.
      _view.SetMonitorBand(hz + blo, hz + bhi, wide ? (hi - lo) : _monitor.BandwidthHz, mode == ToneMode.CW ? null : ToneModeText(mode));
    }

    /// Display the TRX: panel shows what is AT the rig frequency; the decoded call sits
    /// at the passband edge first (manual cursor only on fallback).
    private void UpdateTrxLine()
    {
      MonitorFrequency();
      if (!_trxLine.Visible) return;
      double mhz = _view.TrxLineHz;
      if (double.IsNaN(mhz) || !_view.IsShown(mhz)) { SelectionLine(); return; }
      DisplayRow best = null, matched = null;          // best = incl. non-decodable marker band
      double bestD = double.MaxValue;
      double plo = _view.TrxPassLo, phi = _view.TrxPassHi;
      bool pb = !double.IsNaN(plo) && !double.IsNaN(phi);
      foreach (DisplayRow r in _store.Rows)
      {
        if (r.Committed.Length == 0 && r.Pending.Length == 0) continue;
        // With a known passband, rows more than 50 Hz outside it are ignored.
        if (pb && (r.FrequencyHz < plo - 50 || r.FrequencyHz > phi + 50)) continue;
        double d = Math.Abs(r.FrequencyHz - mhz);
        if (d < bestD) { bestD = d; best = r; }
      }
      // Keeps the previous TRX row while it is still stored, still has text and still lies inside
      // the passband margin, and is at most TrxHysteresisHz farther away than the nearest row.
      // Without a passband it must also be within 100 Hz. This stops the line flipping between two
      // close signals.
      if (best != null && _trxRow != null && _trxRow != best && _store.Rows.Contains(_trxRow)
          && (_trxRow.Committed.Length > 0 || _trxRow.Pending.Length > 0)
          && !(pb && (_trxRow.FrequencyHz < plo - 50 || _trxRow.FrequencyHz > phi + 50))
          && Math.Abs(_trxRow.FrequencyHz - mhz) <= bestD + TrxHysteresisHz
          && Math.Abs(_trxRow.FrequencyHz - mhz) <= (pb ? double.MaxValue : 100))
      {
        best = _trxRow;
        bestD = Math.Abs(best.FrequencyHz - mhz);
      }
      _trxRow = best;                                  // also the marker band without a signal
      string label = "TRX " + (_view.TrxLabel?.Length > 0 ? _view.TrxLabel.Replace(".", "") : "");
      // Without a passband, a nearest row more than 300 Hz away counts as no signal. An RTTY
      // station is tried before the empty text is shown.
      if (best == null || (!pb && bestD > 300))
        if (SetRttyTrx(label, mhz, pb, plo, phi)) return;
      if (best == null || (!pb && bestD > 300))
      {
        _trxLine.SetContent(label, "", pb ? "no signal in the passband" : "no signal on the TRX");
        return;
      }
      // The offset is shown only for 100–300 Hz without a passband. A row 150 Hz above the TRX
      // gives "(+150 Hz)".
      if (!pb && bestD > 100) label += $" ({best.FrequencyHz - mhz:+0;-0} Hz)";
      CallEntry e = _callList.EntryFor(best);
      string call = best.ManualCall ?? e?.Call;
      if (call != null) label += "  " + call;
      SetTrxText(label, best);
    }

    /// RTTY strip for the TRX or selection frequency; a matching RTTY entry
    /// adds the call. Without a station within tolerance: nothing.
    private bool SetRttyTrx(string label, double trx, bool pb, double plo, double phi)
    {
      // Inside a passband the tolerance is unlimited, because the passband check below limits the
      // distance instead.
      double tol = pb ? double.MaxValue : 300;
      RttyChannelSnapshot ch = RttyTextView.PickTrx(_view.RttyChannels,
        _settings.RttyEnabled && _view.RttyEnabled, trx, false, tol);
      if (ch == null) return false;                           // no/off RTTY
      double hz = RttyTextView.DisplayHz(ch);
      if (pb && (hz < plo - 50 || hz > phi + 50)) return false;
      double d = Math.Abs(hz - trx);
      if (!pb && d > 100) label += $" ({hz - trx:+0;-0} Hz)";
      // The call comes only from a decodable RTTY entry within 90 Hz of the channel.
      CallEntry e = _callList.Entries.FirstOrDefault(x => x.IsRtty
        && x.Quality > CallQuality.Uncertain && Math.Abs(x.FrequencyHz - hz) <= 90);
      if (e != null) label += "  " + e.Call;
      string strip = RttyTextView.VisibleText(ch.Text);
      // The content key is built from the channel id, e.g. channel 3 gives -1000003.
      _trxLine.SetContent(label, strip, "", null, null, -1000000 - ch.Id, CallListForm.RyColor);
      return true;
    }

    private void SetTrxText(string label, DisplayRow best)
    {
      string committed = best.Committed;
      var cq = CharQualityText.Build(committed, best.CharQualityOf);
      string txt = cq.text;
      bool[] quality = cq.quality;
      bool[] repairAcs = null;
      foreach (var rg in best.GreyRanges)
      {
        int a = rg.Item1;
        // The grey range is clamped to the committed text. Its positions are mapped to visible
        // indices, and a repair mark also greys the character after it. repairAcs stays null when
        // no range covers any character.
        for (int p = Math.Max(0, a); p < a + rg.Item2 && p < committed.Length; p++)
        {
          if (repairAcs == null) repairAcs = new bool[txt.Length];
          int v = MorseTable.VisibleIndex(committed, p);
          if (v >= 0 && v < repairAcs.Length) repairAcs[v] = true;
          if (committed[p] == MorseTable.RepairMark && v + 1 < repairAcs.Length) repairAcs[v + 1] = true;
        }
      }
      _trxLine.SetContent(label, txt, MorseTable.Visible(best.Pending), quality, repairAcs, best.Key);
    }

    /// Bring the toggle (UI, monitor, touching) back in sync with the settings (uncheck without back signal).
    private void ApplyViewSettings()
    {
      ApplyTextView();
      _view.Palette = DaldeLia.Core.Host.StoredUi.IsClassic(_settings.Palette)
        ? WaterfallPalette.Classic : WaterfallPalette.Green;
      _scope.SetPalette(SkimmerView.BuildPalette(_view.Palette));
      _view.RangeDb = _settings.RangeDb;
      _scope.RangeDb = _settings.RangeDb;
      _view.FramesPerColumn = _settings.FramesPerColumn;
    }

    /// Center frequency of the current setup before the first retune: band segment for SDR,
    /// dial frequency for RTL.
    private double CenterRate => SoftrockSelected
        ? SoftrockCurrent.SampleRate
        : BandPlan.CenterRateHz(_settings.Source, EffectiveRate, _settings.RttyEnabled);
    private double AutoCenterKHz() => SoftrockSelected
        ? SoftrockLoKHz
        : BandPlan.CenterFor(BandPlan.Find(_settings.Band), CenterRate) / 1000.0;
  }
}
