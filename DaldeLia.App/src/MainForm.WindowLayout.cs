using System.Drawing.Drawing2D;
using Microsoft.Win32;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    /// <summary>Opens the S-meter calibration dialog for the current band and device (TRX must be connected via rigctld).</summary>
    private void ShowSMeterCal()
    {
        // A second request only brings the open dialog forward, so there is never more than one
        // calibration window and one meter-read setting in play.
        if (_calForm is { IsDisposed: false }) { _calForm.Activate(); return; }
        var rc = _rig.Controller;
        if (rc is null || !rc.Connected)
        {
            SetStatus("Calibrate S-meter: TRX not connected (rigctld)", 8, true);
            return;
        }
        if (_autoCal is not null)
        {
            SetStatus("S-meter is being calibrated – please wait", 4, false);
            return;
        }
        // The key is computed once here and the close handler uses it, so the result is saved
        // under the band that was active when the dialog opened.
        var band = MeterBandKey(); // locked for the whole calibration
        var dev = MeterDeviceKey();
        var key = SMeterCalibration.Key(dev, band);
        var existing = SMeterCalibration.Lookup(_settings.SMeterCal, dev, band);
        // Deep copy of each point, so edits in the dialog leave the stored calibration untouched
        // unless it is saved.
        var points = existing is not null ? existing.Select(p => (double[])p.Clone()).ToList() : new List<double[]>();
        _calForm = new SMeterCalForm(band, points, () => (_meterDbfsAvg, rc.StrengthDb, rc.StrengthSeq, rc.StrengthStatus));
        // The strength read interval is raised only while the dialog is open. The close handler
        // sets it back to 0 on every close, saved or not.
        rc.StrengthReadMs = 2_000;
        _calForm.FormClosed += (_, _) =>
        {
            rc.StrengthReadMs = 0;
            if (_calForm.Saved)
            {
                // An empty point list removes the entry under the device+band key and any entry
                // stored under the band alone.
                if (_calForm.Points.Count == 0) { _settings.SMeterCal.Remove(key); _settings.SMeterCal.Remove(band); }
                else
                {
                    _settings.SMeterCal[key] = _calForm.Points;
                }
                _settings.Save();
                UpdateMeterBand(); // refresh the band readiness immediately, also for the current band
                SetStatus(SMeterCalibration.IsCalibrated(_calForm.Points)
                    ? $"S-meter {band}: calibrated ({_calForm.Points.Count} points)"
                    : $"S-meter {band}: not calibrated", 6, false);
            }
            // Clearing the reference lets the next call create a fresh dialog.
            _calForm = null;
        };
        _calForm.Show(this);
    }

    // ---------- v0.6.3: SDR split + fixed listen bandwidth ----------

    /// <summary>Wires the split checkbox and the TX wheel/drag events of the spectrum view.</summary>
    private void SetupSplit()
    {
        _splitBw.NormalHz   = _settings.MonitorBwHz;
        _splitBw.SplitHz    = CwToneDsp.Snap(_settings.SplitRxBwHz);
        _chkSplit.CheckedChanged += (_, _) => ApplySplitState();

        // Mouse wheel at the TX line retunes the TX.
        _view.TxWheelTune += TxWheel;
        // Dragging the TX line shows the RF target; releasing it retunes the TX.
        _view.TxDragged += (hz, done) =>
        {
            if (!done)
            {
                var rfD = SignalRf(hz);
                if (rfD is not null)
                    SetStatus("TX marker " + RigController.FormatKHz(rfD.Value) + " kHz – releasing sets the TX", 3, true);
                return;
            }
            TuneTx(hz, "TX marker dragged");
        };
    }

    private void ApplySplitState()
    {
        var on = _chkSplit.Checked;
        _view.SplitWheel = on; // the mouse wheel retunes the TX; the white line shows the split
        // In these tone modes only the split bandwidth state follows the checkbox.
        var tone = EffToneMode();
        // In these modes the monitor bandwidth is never touched, and the normal bandwidth is not
        // persisted.
        if (tone is not (ToneMode.CW or ToneMode.CWR or ToneMode.USB or ToneMode.LSB))
        {
            _splitBw.SetSplit(on);
            return;
        }
        if (!on)
            _splitBw.SetSplit(false);
        else
        {
            // The bandwidth in use right now becomes the normal one, so switching split off
            // returns to it.
            _splitBw.NormalHz = _monitor.BandwidthHz;
            _splitBw.SetSplit(true);
        }
        var eff = _splitBw.EffectiveHz;
        if (eff != _monitor.BandwidthHz)
        {
            _monitor.BandwidthHz = eff;
            MonitorFrequency();
        }
        // Only the normal bandwidth is persisted here, so a split bandwidth never overwrites it.
        if (!on && _settings.MonitorBwHz != eff)
        {
            _settings.MonitorBwHz = eff; // persist the normal listen bandwidth
            _settings.Save();
        }
    }

    /// <summary>Stores a bandwidth chosen in the dialog for the current mode (normal or split).</summary>
    private void RememberMonitorBw(int bw)
    {
        _splitBw.Set(bw);
        // The value is written to the setting of whichever mode is active, so split and normal
        // keep separate remembered bandwidths.
        if (_splitBw.InSplit) _settings.SplitRxBwHz = bw;
        else _settings.MonitorBwHz = bw;
        _settings.Save();
    }

    /// <summary>
    /// Switches split on at the TRX (rigctld, which must be connected): TX = RX + the configured up-shift.
    /// </summary>
    private bool ManualSplitOn()
    {
        var rc = _rig.Controller;
        if (rc is null)
        {
            SetStatus("Split: no TRX control selected (Setup → Transceiver …)", 8, true);
            return false;
        }
        if (!rc.Connected || rc.FrequencyHz is not { } fRx)
        {
            SetStatus("Split not possible: TRX disconnected", 8, true);
            return false;
        }
        // The shift is configured in kHz. For example 1.5 gives 1500 Hz, and a negative value puts
        // TX below RX.
        var shift = (long)Math.Round(_settings.DxUpKHz * 1000);
        var fTx = fRx + shift;
        rc.RequestTxTune(fTx);
        var sign = _settings.DxUpKHz >= 0 ? "+" : "−";
        SetStatus($"Split on: RX {RigController.FormatKHz(fRx)} · TX {RigController.FormatKHz(fTx)} kHz ({sign}{Math.Abs(_settings.DxUpKHz).ToString("0.0#", EnUs)} kHz) – click/wheel/drag = TX, Shift+click = RX", 8, true);
        return true;
    }

    /// <summary>
    /// Mouse wheel over the spectrum view: tunes the <b>TX</b>, RX stays. The step depends on Ctrl/Shift;
    /// notches are batched so rigctld gets throttled commands.
    /// </summary>
    private void TxWheel(int notches, bool ctrl, bool shift)
    {
        var rc = _rig.Controller;
        if (rc is null || !rc.Connected || rc.FrequencyHz is not { } fRx)
        {
            SetStatus("TX tune not possible: TRX disconnected", 8, true);
            return;
        }
        // Anchor = current TX target, or RX + split offset if there is none.
        var fTx = rc.TxFrequencyHz ?? (fRx + (long)Math.Round(_settings.DxUpKHz * 1000));
        var step = WheelTuner.StepHz(ctrl, shift);
        // Set on every call, so notches arriving within this hold time are merged into one target
        // before anything is sent.
        _txWheel.HoldMs = 1_500;
        var target = _txWheel.Wheel(fTx, notches, step, _wheelClock.Elapsed.TotalMilliseconds);
        SetStatus($"TX {RigController.FormatKHz(target)} kHz (mouse wheel, {step} Hz) – RX stays", 3, true);
        FlushWheel();
    }

    /// <summary>Sends the batched TX value once it is due (throttled).</summary>
    private void FlushTxWheel(double now)
    {
        // Poll yields nothing until the batched value is due. The value is dropped if the TRX has
        // disconnected in the meantime.
        if (_txWheel.Poll(now) is not { } f) return;
        var rc = _rig.Controller;
        if (rc is not null && rc.Connected)
            rc.RequestTxTune(f);
    }

    /// <summary>DxPan view: centers the current DX cursor on the tuned center (e.g. after a view change).</summary>
    private void AnchorDxView()
    {
        if (_dx is not { } dx || !_sdrMode) return;
        var span = _view.Window.SpanHz;
        // The DX frequency is converted to an offset from the view's base before centering.
        _view.CenterOn(DxView.Center(dx.Item2 - _view.BaseHz, span, _settings.DxUpKHz, 500));
    }

    /// <summary>
    /// Frame divider of the scope: every 3rd frame, multiplied further by the view's
    /// <see cref="SkimmerView.ThrottleLevel"/>. An active presenter draws every frame.
    /// </summary>
    private int ScopeDivisor
    {
        // For example, throttle level 0 gives every 3rd frame and level 2 gives every 9th.
        // Negative levels count as 0.
        get => _view.PresenterActive ? 1 : 3 * (1 + System.Math.Max(0, _view.ThrottleLevel));
    }

    /// <summary>Takes the display throttle level from the decoder's governor into the view.</summary>
    private void UpdateThrottle()
    {
        var lvl = _worker?.Engine.Governor.DisplayLevel ?? 0;
        if (_view.ThrottleLevel != lvl)
            _view.ThrottleLevel = lvl;
    }

    // ---------- v0.6.3: Windows 11 window handling ----------

    /// <summary>Keeps the main window inside the screens: at startup and whenever the display settings change.</summary>
    private void SetupScreenFit()
    {
        WindowPlaces.Settings = _settings;
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        // SystemEvents is static and keeps its handlers alive, so the subscription must be removed
        // when the form closes.
        FormClosed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        Shown += (_, _) => FitMainWindow();
    }

    private void OnDisplayChanged(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        // Deferred onto the form's message loop. _dockMoving marks the fitting as a programmatic
        // move, not a user drag.
        BeginInvoke(new Action(() =>
        {
            _dockMoving = true;
            try
            {
                FitMainWindow();
                WindowPlaces.FitOpenForms();
            }
            finally { _dockMoving = false; }
        }));
    }

    /// <summary>Pulls a normal (not maximized/minimized) main window into the working area.</summary>
    private void FitMainWindow()
    {
        // Maximized or minimized bounds are not the normal-state rectangle, so they are left
        // alone.
        if (WindowState != FormWindowState.Normal) return;
        var fit = WindowPlaces.Fit(Bounds);
        if (fit != Bounds)
            Bounds = fit;
    }

    // ---------- v0.6.3 follow-up: monitor switch as a speaker icon ----------

    /// <summary>Checkbox-free toggle: flat button with a drawn speaker icon (speaker off = red cross).</summary>
    private void SetupSpeakerIcon()
    {
        _chkMonitor.Text = "";
        _chkMonitor.AutoSize = false;
        // The icon is 20 px at 96 DPI and scales linearly. For example, 144 DPI gives 30 px.
        int s = (int)Math.Round(20 * this.DeviceDpi / 96.0);
        _chkMonitor.Size = new Size(s + 14, 23);
        // Clearing the size limits keeps the new size from being clamped by earlier limits.
        _chkMonitor.MinimumSize = _chkMonitor.MaximumSize = Size.Empty;
        _chkMonitor.ImageAlign = ContentAlignment.MiddleCenter;
        _chkMonitor.AccessibleName = "Tone"; // screen readers still announce "Tone"
        _spkOn = SpeakerIcon(s, true);
        _spkOff = SpeakerIcon(s, false);
        UpdateSpeakerIcon();
    }

    /// <summary>Shows the speaker icon that matches the monitor state.</summary>
    private void UpdateSpeakerIcon()
    {
        if (_spkOn is null) return;
        _chkMonitor.Image = _chkMonitor.Checked ? _spkOn : _spkOff;
    }

    /// <summary>Speaker icon: cone + three sound waves, grey and red cross when off.</summary>
    internal static Bitmap SpeakerIcon(int s, bool on)
    {
        var bmp = new Bitmap(s, s);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Every coordinate below is on a 20-unit design grid. k maps that grid to s pixels.
        float k = s / 20f;
        using var body = new SolidBrush(on ? Color.FromArgb(30, 30, 30) : Color.FromArgb(90, 90, 90));
        g.FillRectangle(body, 2 * k, 7 * k, 4 * k, 6 * k); // rear
        g.FillPolygon(body, new[] { new PointF(5.5f * k, 7 * k), new PointF(10.5f * k, 2.5f * k),
                                    new PointF(10.5f * k, 17.5f * k), new PointF(5.5f * k, 13 * k) });
        if (on)
        {
            using var wave = new Pen(Color.FromArgb(0, 120, 215), Math.Max(1.2f, 1.6f * k)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            for (int i = 0; i < 3; i++)
            {
                float r = (3f + 2.6f * i) * k;
                // Three arcs with radii 3, 5.6 and 8.2 units around a point just right of the
                // cone. Each sweeps from −50° to +50°, so they open to the right.
                g.DrawArc(wave, 10.5f * k - r + 1.5f * k, 10f * k - r, 2 * r, 2 * r, -50f, 100f);
            }
        }
        else
        {
            using var cross = new Pen(Color.FromArgb(170, 40, 30), Math.Max(1.2f, 1.6f * k)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(cross, 13 * k, 7.5f * k, 18 * k, 12.5f * k);
            g.DrawLine(cross, 18 * k, 7.5f * k, 13 * k, 12.5f * k);
        }
        return bmp;
    }

    /// <summary>Sizes the second toolbar row to its wrapped contents (at least RowH).</summary>
    private void LayoutRow2()
    {
        // Changing the heights below triggers layout again. The flag stops that from re-entering.
        if (_row2Layout || IsDisposed) return;
        _row2Layout = true;
        try
        {
            // The floor of 50 keeps the preferred-size query from wrapping against a collapsed or
            // zero width.
            var w = Math.Max(50, _row2.ClientSize.Width);
            var h = Math.Max(RowH, _row2L.GetPreferredSize(new Size(w, 0)).Height);
            if (_row2.Height != h)
            {
                _row2.Height = h;
                _ctlPanel.Height = _row1.Height + _row2.Height;
                LayoutTop();
            }
        }
        finally { _row2Layout = false; }
    }

    private void SetupBoundsMemory()
    {
        // Remember the position whenever the window is moved in normal state,
        // so a move followed by closing the main window still lands on disk.
        LocationChanged += (_, _) =>
        {
            // Only normal-state moves are saved. Maximize, minimize and the move during closing
            // would otherwise overwrite the remembered rectangle.
            if (IsHandleCreated && Visible && !_closingMain && WindowState == FormWindowState.Normal)
                SaveWindowBounds();
        };

        // Readable account of the window sizes at startup.
        Shown += (_, _) => CheckRestoredBounds();
    }

    /// <summary>
    /// At startup: log the windows, restore the saved main-window geometry exactly, then arm the docking.
    /// </summary>
    private void CheckRestoredBounds()
    {
        LogWindows("Start");
        RestoreMainExact();
        // Docking is armed only after this message, once the restored geometry has been applied.
        BeginInvoke(new Action(DockArm));
    }

    /// <summary>Size and position as readable text.</summary>
    private static string Fmt(Rectangle r) => $"{r.Width}×{r.Height} an ({r.X}, {r.Y})";

    /// <summary>The windows as they currently stand. Logged at startup and after restoring a layout.</summary>
    private void LogWindows(string when)
    {
        // RestoreBounds gives the normal-state rectangle while the window is maximized or
        // minimized.
        var main = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        string cl = _callForm is { IsDisposed: false } cf
            ? Fmt(cf.Bounds) + (_settings.CallListDocked ? " docked" : "")
            : "closed";
        // Logical scaling and frame border make the requested size ≠ the size on the screen: log the real frame too.
        var f = WinGeo.Frame(this);
        string frame = f is { } fr ? $", frame {fr}{(WinGeo.IsSnapped(this) ? " snapped" : "")}" : "";
        ZbLog.Info("Window", $"{when}: main window {Fmt(main)} {WindowState}{frame}, DPI {this.DeviceDpi}; call list {cl}");
    }

    /// <summary>Capture a window's remembered rectangle as four ints for the settings file.</summary>
    private static int[] Rect4(Rectangle r) => new[] { r.X, r.Y, r.Width, r.Height };

    /// <summary>
    /// Saves the current layout in its own section (for the case you broke it and want it back).
    /// A floating call list is written as it stands, otherwise its stored position is used.
    /// </summary>
    private void SaveWindowLayout()
    {
        _settings.SavedLayoutMain = Rect4(WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
        // A docked or closed list falls back to the stored position. If the stored width is 100 or
        // less, no list rectangle is saved at all.
        _settings.SavedLayoutCallList = _callForm is { IsDisposed: false } cf && !_settings.CallListDocked
            ? Rect4(cf.WindowState == FormWindowState.Normal ? cf.Bounds : cf.RestoreBounds)
            : _settings.CallListW > 100 ? new[] { _settings.CallListX, _settings.CallListY, _settings.CallListW, _settings.CallListH } : null;
        SaveWindowBounds();
        SaveCallForm();
        _settings.Flush();
        LogWindows("Saved");
        SetStatus("Window layout saved (View → Restore window layout)", 6, false);
    }

    /// <summary>
    /// Brings the windows to the saved layout right now - undo your own tinkering without restarting the program.
    /// </summary>
    private void RestoreWindowLayout()
    {
        if (_settings.SavedLayoutMain is not { Length: 4 } main) { SetStatus("No saved window layout", 6, false); return; }
        // A list entry without exactly four numbers is ignored, and only the main window is
        // restored.
        int[] list = _settings.SavedLayoutCallList is { Length: 4 } l ? l : null;
        _dockMoving = true; // the placement inside is not a drag: the docking follows once afterwards
        try
        {
            ApplyWindowLayout(new Rectangle(main[0], main[1], main[2], main[3]),
                list is null ? null : new Rectangle(list[0], list[1], list[2], list[3]), false);
        }
        finally
        {
            _dockMoving = false;
        }
        MainMovedForDock();
        SetStatus("Window layout restored", 5, false);
    }

    /// <summary>
    /// Resets all window places to the factory layout for the current screens; the call list floats.
    /// </summary>
    private void ResetWindowLayout()
    {
        _settings.WindowPlaces.Clear();
        ScreenLayouts.ApplyDefaults(_settings, WinGeo.Screens(), WinGeo.SystemDpi());
        // Docking reacts only after DockArm. The finally block re-arms it even if the placement
        // throws.
        _dockReady = false; // the new layout must land before the docking is armed again
        try
        {
            WindowState = FormWindowState.Normal;
            WinGeo.Apply(this, MainGeometry(), "Main window (default layout)");
            // The factory layout has a floating list, so the docked flag is cleared both in
            // settings and on the open form.
            if (_settings.CallListDocked)
            {
                _settings.CallListDocked = false;
                if (_callForm is { IsDisposed: false } dc) dc.Docked = false;
            }
            if (_callForm is { IsDisposed: false } cf)
                PlaceCallList(cf, CallListGeometry(), "Call list (factory layout)");
        }
        finally
        {
            DockArm();
        }
        SaveWindowBounds();
        SaveCallForm();
        _settings.Flush();
        LogWindows("Default layout");
        // Dialogs as well: put them onto the main window
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            if (!ReferenceEquals(f, this) && !ReferenceEquals(f, _callForm)
                && f.FormBorderStyle != FormBorderStyle.None && f.WindowState == FormWindowState.Normal)
                f.Location = new Point(Left + (Width - f.Width) / 2, Top + (Height - f.Height) / 2);
        SetStatus("Window layout reset to factory default", 5, false);
    }

    /// <summary>
    /// Bring the main window and the floating call list to the given geometry right now, clamped to the working area. With
    /// <paramref name="screenRelative"/> the rectangles are offsets from the primary screen's work area; without, as is
    /// (the saved layout). A docked call list is undocked first.
    /// </summary>
    private void ApplyWindowLayout(Rectangle main, Rectangle? list, bool screenRelative)
    {
        if (screenRelative)
        {
            // PrimaryScreen can be null, in which case the screen holding this form is used.
            var wa = (Screen.PrimaryScreen ?? Screen.FromControl(this)).WorkingArea;
            Rectangle Rel(Rectangle r)
            {
                // Each rectangle is shrunk to fit the work area and then shifted so its right and
                // bottom edges stay inside. For example, with a work area of 0,0 1920×1040,
                // (1800,100) 400×300 becomes (1520,100). Left and top are not clamped.
                int w = Math.Min(r.Width, wa.Width), h = Math.Min(r.Height, wa.Height);
                return new Rectangle(Math.Min(wa.X + r.X, wa.Right - w), Math.Min(wa.Y + r.Y, wa.Bottom - h), w, h);
            }
            main = Rel(main);
            if (list is { } l) list = Rel(l);
        }
        // Restore the main window first (a maximized window cannot be resized).
        WindowState = FormWindowState.Normal;
        Bounds = WindowPlaces.Fit(main);
        if (list is { } lst)
        {
            var fit = WindowPlaces.Fit(lst);
            _settings.CallListX = fit.X; _settings.CallListY = fit.Y; _settings.CallListW = fit.Width; _settings.CallListH = fit.Height;
            if (_settings.CallListDocked)
            {
                _settings.CallListDocked = false; // floating is what the layout wants; the user can re-dock
                if (_callForm is { IsDisposed: false } dc) dc.Docked = false;
            }
            if (_callForm is { IsDisposed: false } cf)
            {
                // The flag marks this move as programmatic, so the call list's move handling does
                // not treat it as a drag to save again.
                _placingCallForm = true; // our own placement, not a drag to save again
                try
                {
                    cf.WindowState = FormWindowState.Normal;
                    cf.Bounds = fit;
                }
                finally { _placingCallForm = false; }
            }
        }
        SaveWindowBounds();
        SaveCallForm();
        _settings.Flush();
        LogWindows("Arranged");
    }

    // ---------- v0.7.3: "Calls only" - call list alone on screen, everything else hidden ----------

    /// <summary>
    /// Arms "Calls only": the View menu entry, and leaving the mode when the main window is brought back
    /// out of the taskbar or resized.
    /// </summary>
    private void SetupOnlyCalls()
    {
        _miOnlyCalls.Click += (_, _) => SetOnlyCalls(!_onlyCalls);
        SizeChanged += (_, _) =>
        {
            // The main window leaving the minimized state ends Calls only.
            if (_onlyCalls && !_switchingOnlyCalls && WindowState != FormWindowState.Minimized)
                SetOnlyCalls(false);
        };
    }

    /// <summary>Arms the call list for Calls only: its button (CallListForm.OnlyCalls) comes in both directions from here.</summary>
    private void HookOnlyCalls(CallListForm cf)
    {
        cf.OnlyCalls = _onlyCalls;
        // Deferred, so the switch runs after the call list's own event has returned.
        cf.OnlyCallsChanged += on => BeginInvoke(new Action(() => SetOnlyCalls(on)));
    }

    /// <summary>
    /// The Calls-only rectangle of a call list: the stored geometry, otherwise its current bounds (at least its
    /// minimum size), clamped into the working area.
    /// </summary>
    private Rectangle OnlyCallsBounds(CallListForm cf)
    {
        // Target yields null when no usable Calls-only geometry is stored. The current bounds are
        // used instead.
        if (WinGeo.Target(cf, CallListOnlyGeometry(), out _) is { } r) return r;
        var b = cf.WindowState == FormWindowState.Normal ? cf.Bounds : cf.RestoreBounds;
        b.Width = Math.Max(b.Width, cf.MinimumSize.Width);
        b.Height = Math.Max(b.Height, cf.MinimumSize.Height);
        return WindowPlaces.Fit(b);
    }

    /// <summary>Where the call list goes when leaving Calls only: floating window, its own spot, pulled into the working area.</summary>
    private Rectangle FullCallListBounds()
    {
        if (_callForm is { } cf && WinGeo.Target(cf, CallListGeometry(), out _) is { } r) return r;
        // The fallback is a 360×560 window, 10 px in from the main window's right edge and 120 px
        // below its top, with X never negative.
        return new Rectangle(Math.Max(0, Right - 370), Top + 120, 360, 560);
    }

    /// <summary>Remembers the currently shown call-list rectangle as its Calls-only geometry.</summary>
    private void SaveOnlyCallsBounds(CallListForm cf)
    {
        StoreCallListGeometry(cf, true);
    }

    /// <summary>
    /// Switches the Calls-only mode (View → Calls only, Ctrl+O, or from within the call list). Only the call list stays on
    /// screen; entering also switches the call list on, hides every other form and minimizes the main window, leaving puts
    /// them back.
    /// </summary>
    internal void SetOnlyCalls(bool on)
    {
        // A no-op request still pushes the real state back to both buttons, because the one that
        // fired may now show the wrong value.
        if (on == _onlyCalls || _switchingOnlyCalls || IsDisposed || _closingMain)
        {
            // Re-sync the call list button that drove the change, if it drove it
            if (_callForm is { IsDisposed: false } cf) cf.OnlyCalls = _onlyCalls;
            _chkOnlyCalls.Checked = _onlyCalls;
            return;
        }
        _switchingOnlyCalls = true;
        bool mono = Type.GetType("Mono.Runtime") != null;
        try
        {
            if (on)
            {
                // The call list is the whole point: switching it on is part of switching to Calls only
                if (!_chkCalls.Checked) _chkCalls.Checked = true;
                // Returning here still runs the finally block. _onlyCalls has not been set yet, so
                // the mode stays off.
                if (_callForm is not { IsDisposed: false } cf) return; // creation failed: mode stays off
                SaveCallForm();
                // If the main window is already minimized, the remembered state comes from the
                // maximized setting. This keeps leaving the mode from restoring a minimized
                // window.
                _stateBeforeOnly = WindowState == FormWindowState.Minimized ? _settings.Maximized ? FormWindowState.Maximized : FormWindowState.Normal : WindowState;
                StoreMainGeometry();
                // When no live capture is available, the stored main geometry is used.
                _settings.OnlyCallsMain = WinGeo.Capture(this) ?? MainGeometry();
                _onlyCalls = true;
                _chkOnlyCalls.Checked = true;
                // The call list goes floating, sized for "Calls only" (or its current size)
                _placingCallForm = true;
                try
                {
                    // Windows hides owned forms along with a minimized owner, so the list must be
                    // unowned before the main window is minimized. Mono moves a shown form whose
                    // owner changes out of sight: there the list gets a new window after the change.
                    cf.Owner = null; // leave the main window's z-order group while the main window is minimized
                    if (mono) cf.RecreateWindow();
                    if (cf.WindowState != FormWindowState.Normal) cf.WindowState = FormWindowState.Normal;
                    cf.Bounds = OnlyCallsBounds(cf);
                    WinGeo.Apply(cf, CallListOnlyGeometry(), "Call list (Calls only)");
                }
                finally { _placingCallForm = false; }
                _hiddenByOnlyCalls.Clear();
                // Only unowned, visible, non-modal forms are hidden and recorded. Owned forms
                // already go with the minimized main window.
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                    if (!ReferenceEquals(f, this) && !ReferenceEquals(f, cf) && f.Owner is null && f.Visible && !f.Modal)
                    {
                        TipGuard.QuietForm(f, true);
                        f.Hide();
                        _hiddenByOnlyCalls.Add(f);
                    }
                TipGuard.QuietForm(this, true);
                // _onlyCalls is already true and _switchingOnlyCalls is set, so this minimize does
                // not trigger the exit in the SizeChanged handler.
                WindowState = FormWindowState.Minimized; // main window into the taskbar
                cf.OnlyCalls = true;
                _miOnlyCalls.Checked = true;
                cf.Activate();
                SaveOnlyCallsBounds(cf);
                _settings.Save();
                SetStatus("Calls only – return with Ctrl+O or via RENRERA-Skimmer on the taskbar", 10, false);
            }
            else
            {
                // Read before the setting is cleared below.
                int[] restore = _settings.OnlyCallsMain;
                _onlyCalls = false;
                _miOnlyCalls.Checked = false;
                _chkOnlyCalls.Checked = false;
                // The window state comes back first, so the geometry below is applied to a window
                // that is no longer minimized.
                if (WindowState == FormWindowState.Minimized) WindowState = _stateBeforeOnly;
                // The main window geometry remembered on entering comes back at once
                if (restore is not null) WinGeo.Apply(this, restore, "Main window (Calls only → back)");
                _settings.OnlyCallsMain = null; // the next entry remembers again from there
                StoreMainGeometry();
                if (_callForm is { IsDisposed: false } cfb)
                {
                    // This must be saved before the list is moved back, or the full-mode position
                    // would be stored as the Calls-only one.
                    SaveOnlyCallsBounds(cfb); // remember where the call list stood in Calls only
                    cfb.OnlyCalls = false;
                    // Owner and position first, so the list comes back in its place.
                    _placingCallForm = true;
                    try
                    {
                        // Re-owning brings the list back into the main window's z-order group.
                        cfb.Owner = this;
                        if (mono) cfb.RecreateWindow();
                        if (!_settings.CallListDocked) // docked: the docking below places it
                        {
                            cfb.Bounds = FullCallListBounds();
                            WinGeo.Apply(cfb, CallListGeometry(), "Call list (Calls only → back)");
                        }
                    }
                    finally { _placingCallForm = false; }
                    if (_settings.CallListDocked) PlaceDockedCallForm();
                }
                // Forms closed while hidden are skipped.
                foreach (var f in _hiddenByOnlyCalls)
                    if (!f.IsDisposed) f.Show();
                _hiddenByOnlyCalls.Clear();
                _settings.Save();
                Activate();
                // Docking follows after this message, once the restored geometry has settled.
                BeginInvoke(new Action(DockFollow));
            }
        }
        finally
        {
            _switchingOnlyCalls = false;
        }
    }
}
