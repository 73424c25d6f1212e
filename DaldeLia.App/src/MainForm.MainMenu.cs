/*
 * Builds the main window's menu bar and wires each item to the shared `_settings` object. A
 * handler usually changes a setting, calls `Save`, and then pushes the new value into live
 * components such as the static `WaterfallProcessor` and `SkimmerOptions` switches, the waterfall
 * view or an open call list. Menu states come from the settings when the menu is built, and some
 * are refreshed again each time the View menu opens. The rest of the file sizes the control bar
 * and the window's minimum size: `ApplyBarLayout` fits the buttons, sizes the rows, measures the
 * bar and menu, and only then calls `UpdateMinWidth`, which reads the widths just stored. Small
 * helpers map combo indexes, stored strings and slider positions to colors, sensitivity, channel
 * and volume values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows.Forms;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sdr;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Each call adds new items and subscribes handlers again on the shared field items, so calling
    /// it twice would duplicate both.
    /// </summary>
    private void BuildMenu()
    {
        // ===================== Datei ==============================
        var miFile = new ToolStripMenuItem("&File");
        var miRecFolder = new ToolStripMenuItem("Recording folder …");
        var miOpenRecFolder = new ToolStripMenuItem("Open recording folder");
        var miFloat = new ToolStripMenuItem("I/Q recording as 32-bit float")
            { CheckOnClick = true, Checked = _settings.RecordFloat32 };
        var miExit = new ToolStripMenuItem("Exit");
        miFile.DropDownItems.AddRange(new ToolStripItem[]
        {
            _miFile, _miRecord, new ToolStripSeparator(),
            miRecFolder, miOpenRecFolder, miFloat, RecLimitMenu(), new ToolStripSeparator(), miExit
        });
        _miFile.Click += (_, _) => OpenFile();
        _miRecord.Click += (_, _) => ToggleRecording();
        miRecFolder.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Folder for I/Q recordings",
                SelectedPath = _settings.RecordFolder,
                UseDescriptionForTitle = true,
            };
            // A cancelled dialog leaves the stored folder unchanged.
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _settings.RecordFolder = dlg.SelectedPath;
                _settings.Save();
                SetStatus($"Recording folder: {dlg.SelectedPath}", 8);
            }
        };
        miOpenRecFolder.Click += (_, _) =>
        {
            try
            {
                // The folder is created first so the shell has something to open; any failure from
                // either call goes to the status line instead of propagating.
                Directory.CreateDirectory(_settings.RecordFolder);
                Process.Start(new ProcessStartInfo(_settings.RecordFolder) { UseShellExecute = true });
            }
            catch (Exception ex) { SetStatus($"Folder cannot be opened: {ex.Message}", 8); }
        };
        miFloat.CheckedChanged += (_, _) => { _settings.RecordFloat32 = miFloat.Checked; _settings.Save(); };
        miExit.Click += (_, _) => Close();

        // ===================== Ansicht ==============================
        var miView = new ToolStripMenuItem("&View");
        var miHold = new ToolStripMenuItem("Hold text (s)");
        miHold.DropDownItems.Add(new ToolStripControlHost(_numHold));
        var miPal = new ToolStripMenuItem("Colors");
        miPal.DropDownItems.AddRange(new ToolStripItem[] { _miPalGreen, _miPalClassic });
        // Klick setzt sofort, nicht auf das Schließen des Menüs warten: so ist die
        // Farbwahl eines geöffneten Anzeigefensters ohne Extra-Klick sichtbar.
        _miPalGreen.Click += (_, _) => SetPalette("Green");
        _miPalClassic.Click += (_, _) => SetPalette("Classic");

        var miSpeed = new ToolStripMenuItem("Waterfall speed");
        foreach (var (name, tip) in new[]
        {
            ("Slow",   "Average 3 spectra per line (≈ 9 lines/s), a calmer picture"),
            ("Normal", "as before (≈ 27 lines/s)"),
            ("Fast",   "twice as fast (≈ 54 lines/s)"),
        })
        {
            // A null stored speed counts as Normal, so that entry starts checked.
            var mi = new ToolStripMenuItem(name) { ToolTipText = tip, Checked = (_settings.WaterfallSpeed ?? "Normal") == name };
            // The foreach variables are fresh on each pass, so every handler captures its own name
            // and item; the handler stores the name and the derived frames per column, updates the
            // processor and the view live, and then checks only the clicked entry.
            mi.Click += (_, _) =>
            {
                _settings.WaterfallSpeed = name;
                _settings.FramesPerColumn = AppSettings.FramesPerColumnOf(name);
                _settings.Save();
                WaterfallProcessor.Speed = WaterfallProcessor.SpeedOf(name);
                _view.FramesPerColumn = _settings.FramesPerColumn;
                foreach (ToolStripMenuItem o in miSpeed.DropDownItems) o.Checked = o == mi;
            };
            miSpeed.DropDownItems.Add(mi);
        }
        // An unrecognised stored speed leaves every entry unchecked, so index 1 (Normal) is
        // checked as the visible fallback.
        if (miSpeed.DropDownItems.Cast<ToolStripMenuItem>().All(o => !o.Checked))
            ((ToolStripMenuItem)miSpeed.DropDownItems[1]).Checked = true;
        // The stored speed is applied once at build time; before this, only a click changed the
        // processor.
        WaterfallProcessor.Speed = WaterfallProcessor.SpeedOf(_settings.WaterfallSpeed);
        var miManual = new ToolStripMenuItem("Color of set callsigns …");
        miManual.Click += (_, _) => ChooseManualColor();
        var miWinReset = new ToolStripMenuItem("Reset window layout (factory default)");
        miWinReset.Click += (_, _) => ResetWindowLayout();
        var miWinSave = new ToolStripMenuItem("Save window layout");
        miWinSave.Click += (_, _) => SaveWindowLayout();
        var miWinLoad = new ToolStripMenuItem("Restore window layout");
        miWinLoad.Click += (_, _) => RestoreWindowLayout();
        // "← Laden" aktiv, sobald gespeichert wurde – beim Öffnen des Menüs prüfen
        miView.DropDownOpening += (_, _) => miWinLoad.Enabled = _settings.SavedLayoutMain is { Length: 4 };

        var miSpan = ComboMenu("Span", _cbSpan);
        miSpan.ToolTipText = "Waterfall span (also mouse wheel in the waterfall)";
        var miRange = ComboMenu("Range", _cbRange);
        miRange.ToolTipText = "Received range (SDR bandwidth) or audio range of the sound card";
        var miF10 = new ToolStripMenuItem("Show frequency to 10 Hz") { CheckOnClick = true, Checked = _settings.FreqTenHz };
        miF10.ToolTipText = "Off (default): all frequencies rounded to 100 Hz (7,010.1). On: 10 Hz (7,010.12). Full precision internally; spots always 100 Hz.";
        miF10.CheckedChanged += (_, _) =>
        {
            // The static display flag and the setting are assigned together so that every later
            // formatting call sees the new precision.
            FreqDisplay.TenHz = _settings.FreqTenHz = miF10.Checked;
            _settings.Save();
            // The TRX label is reformatted only when it is already showing and the rig reports a
            // frequency, so an empty label stays empty.
            if (_view.TrxLabel is { Length: > 0 } && _rig.Controller?.FrequencyHz is { } hz)
                _view.TrxLabel = RigController.FormatKHz(hz);
            _view.Invalidate();
            if (_callForm is { IsDisposed: false } cf) cf.RefreshList(true);
        };
        var miClear = new ToolStripMenuItem("Clear text");
        miClear.Click += (_, _) => ClearText();
        var miWindowLayout = new ToolStripMenuItem("Window layout");
        miWindowLayout.DropDownItems.AddRange(new ToolStripItem[] { miWinSave, miWinLoad, miWinReset });
        miView.DropDownItems.AddRange(new ToolStripItem[]
        {
            miSpan, miRange, miSpeed, new ToolStripSeparator(),
            miPal, miManual, miHold, _miTextOne, _miTextCol, miF10, miClear, new ToolStripSeparator(),
            _miMeter, _miStats, new ToolStripSeparator(),
            _miQso, _miLogbook, _miOnlyCalls, _miBar, miWindowLayout
        });
        // Tooltips for the view menu
        miView.DropDown.ShowItemToolTips = true;
        // Enabled state at OPEN time
        miView.DropDownOpening += (_, _) =>
        {
            miSpan.Enabled = _cbSpan.Enabled;   // SDR only
            miRange.Enabled = _cbRange.Enabled; // SDR or sound card
        };

        // ===================== Einstellungen-Menü ==============================
        var onHide = _settings.EffectiveKeyClicksHidden;
        // Both the checkbox and the processor start from the effective setting; otherwise the
        // display would filter clicks until the first toggle.
        _chkClicks.Checked = onHide; WaterfallProcessor.HideClicks = onHide;
        _tip.SetToolTip(_chkClicks, "Hide key clicks in the waterfall and Band Scope: damp wide clicks and remove the click sidebands of strong stations (display only, the decoder stays unchanged).");
        _chkClicks.CheckedChanged += (_, _) =>
        {
            var v = _chkClicks.Checked;
            _settings.KeyClicksHidden = v;
            WaterfallProcessor.HideClicks = v;
            _settings.Save();
        };

        // --- Key-click filter in the decoder (global) ---
        _chkDecClicks.Checked = _settings.DecoderClickFilter;
        // The decoder switch is global and static, so it is set here at startup as well as on each
        // change.
        SkimmerOptions.ClickFilter = _settings.DecoderClickFilter;
        _tip.SetToolTip(_chkDecClicks,
            "Key-click filter in the decoder: phantom signals whose keying coincides exactly with the edges of a much stronger\n" +
            "neighbor station (key clicks) are not decoded and not spotted.\n" +
            "Off by default. Unlike “Clicks”, this changes decoding.");
        _chkDecClicks.CheckedChanged += (_, _) =>
        {
            _settings.DecoderClickFilter = _chkDecClicks.Checked;
            SkimmerOptions.ClickFilter = _chkDecClicks.Checked;
            _settings.Save();
            SetStatus(_chkDecClicks.Checked ? "Key-click filter in the decoder on" : "Key-click filter in the decoder off", 4);
        };

        _miStats.CheckedChanged += (_, _) =>
        {
            _settings.ShowRenderStats = _miStats.Checked;
            _settings.RenderStatsChosen = true;      // user chose it -> not automatic
            _settings.Save();
        };
        _miTextOne.Click += (_, _) => SetTextView(false);
        _miTextCol.Click += (_, _) => SetTextView(true);
        // hint only – a contest band becomes very slow in the two-column view
        _miTextCol.ToolTipText = "Note: on a full band (contest) the UI can become sluggish and the waterfall can stutter.";
        // This second Click subscriber runs after `SetTextView(true)` and shows the same warning
        // as the tooltip in the status line.
        _miTextCol.Click += (_, _) => SetStatus("Note: on a full band (contest) the UI can become sluggish and the waterfall can stutter.", 15);
        // A checked bar item means the bar is visible, so the stored flag is its inverse; saving
        // comes before `ApplyCollapsed` relayouts.
        _miBar.CheckedChanged += (_, _) => { _settings.ControlsCollapsed = !_miBar.Checked; _settings.Save(); ApplyCollapsed(); };
        // Flipping `_miBar` raises its CheckedChanged handler above, so the collapse button gets
        // the same save and relayout path.
        _miCollapse.Click += (_, _) => { _miBar.Checked = !_miBar.Checked; };

        // ===================== Hilfe ==============================
        var miHelp = new ToolStripMenuItem("&Help");
        var miDiag = new ToolStripMenuItem("Diagnostics …");
        var miUserGuide = new ToolStripMenuItem("Help …") { ShortcutKeys = Keys.F1 };
        miUserGuide.Click += (_, _) => HelpForm.ShowHelp(this, null);
        var miAbout = new ToolStripMenuItem("About RENRERA-Skimmer …");
        miAbout.Click += (_, _) => ShowAbout();
        miHelp.DropDownItems.AddRange(new ToolStripItem[]
        {
            miUserGuide, new ToolStripSeparator(), miDiag, new ToolStripSeparator(), miAbout
        });
        miDiag.Click += (_, _) => OpenDiagnostics();

        // Order on the menu bar: File, View, Settings, Setup, Help, then the collapse, start and
        // live items.
        _menu.Items.AddRange(new ToolStripItem[] { miFile, miView, BuildSettingsMenu(), BuildSetupMenu(), miHelp,
            _miCollapse, _miStart, _miLive });
        BuildFontButtons();
        BuildTopToggles(miF10);
        _carry.Controls.AddRange(new Control[] { _btnStart, _chkTxt, _chkF10 });
        UpdatePaletteMenu();
    }

    /// <summary>Shows the mode in use in the Tone checkbox tip – also
    /// when settings windows have the menu covered.</summary>
    private string? _toneModeShown;
    /// <summary>
    /// Caches the displayed text so the tooltip and menu text are rewritten only when the mode or
    /// the automatic result changes.
    /// </summary>
    private void UpdateModeButton()
    {
        var now = ToneModeText(EffToneMode());
        // The four explicit modes show just the mode; any other value is treated as automatic,
        // e.g. "Automatic, now CW".
        var shown = _settings.MonitorMode is "CW" or "CWR" or "USB" or "LSB" ? now : $"Automatic, now {now}";
        if (shown == _toneModeShown) return;
        _toneModeShown = shown;
        if (_miToneMode != null) _miToneMode.Text = $"Mode: {shown}";
        var v = _tip.GetToolTip(_chkMonitor) ?? "";
        // Any earlier "\nMode now:" suffix is cut off before the new one is appended, so repeated
        // updates never stack suffixes.
        var c = v.IndexOf("\nMode now:", StringComparison.Ordinal);
        if (c >= 0) v = v[..c];
        // An empty tooltip is left empty, so no tip appears that holds only the mode line.
        if (v.Length > 0) _tip.SetToolTip(_chkMonitor, v + "\nMode now: " + shown);
    }

    /// <summary>Button/slider tips reappear as independent tooltips.</summary>
    private void ApplyBarTooltips()
    {
        // Each short help text is put in front of the existing tooltip. When the tooltip already
        // starts with that text it is kept, so calling this again does not duplicate it.
        foreach (var (c, help) in new (Control, string)[]
        {
            (_chkMonitor, "Tone: monitor the selected signal"),
            (_chkBlanker, "NB: noise blanker (blanks wideband crackle)"),
            (_chkClicks, "Clicks: hide key clicks (display only)"),
            (_chkDx, "DX: DXpedition operation"),
            (_chkScope, "Scope: Band Scope"),
            (_chkTable, "List: table and spots at the bottom"),
            (_chkCalls, "Calls: call list"),
            (_chkTx, "TX det.: TX detection (SDR only) – pauses decoding during your own transmit"),
            (_chkSplit, "Split"),
            (_btnStart, "Start/stop receive (green = running)"),
        })
        {
            var cur = _tip.GetToolTip(c) ?? "";
            _tip.SetToolTip(c, string.IsNullOrEmpty(cur) ? help : cur.StartsWith(help, StringComparison.Ordinal) ? cur : help + "\n" + cur);
        }
        // Clearing the cache makes the following call write the mode suffix again even when the
        // mode has not changed.
        _toneModeShown = null;   // force tip refresh
        UpdateModeButton();
    }
    /// <summary>required bar width (both). On vs. "All SDR bars" switch.</summary>
    internal int BarMinWidth { get; private set; }
    /// <summary>
    /// The older measure: the wider of the menu and the two bar rows, plus four slider columns.
    /// </summary>
    internal int BarMinWidthOld { get; private set; }
    /// <summary>
    /// Controls outside `_sdrItems` always count; SDR-only controls count only while an SDR-type
    /// source is selected.
    /// </summary>
    private bool BarShows(Control c)
        => !_sdrItems.Contains(c) || SdrSelected;

    /// <summary>Cover the Windows right-click text menu (Copy/Undo/Select all) on an entire control.</summary>
    internal static void SuppressWindowsTextMenu(Control c)
    {
        // One shared strip is cancelled on every Opening, so right-click shows nothing; it is
        // attached to the control and to all descendants present at call time, not to controls
        // added later.
        var empty = new ContextMenuStrip();
        empty.Opening += (_, e) => e.Cancel = true;
        void Apply(Control x) { x.ContextMenuStrip = empty; foreach (Control d in x.Controls) Apply(d); }
        Apply(c);
    }

    /// <summary>The frequency field is always visible; just keep the label updated.</summary>
    private void UpdateKhzVisible() => UpdateCenterField();

    /// <summary>Bar visibility, tile widths (equal columns) and window width.</summary>
    private void ApplyBarLayout()
    {
        // dynamic widths of the control bar
        int Need(FlowLayoutPanel p)
        {
            // Sums padding and horizontal margins with preferred widths for AutoSize controls and
            // current widths otherwise, skipping controls that `BarShows` rejects.
            var w = p.Padding.Horizontal;
            foreach (Control c in p.Controls)
                if (BarShows(c)) w += c.Margin.Horizontal + (c.AutoSize ? c.GetPreferredSize(Size.Empty).Width : c.Width);
            return w;
        }
        int H(FlowLayoutPanel p)
        {
            // Unlike `Need`, the height takes the tallest of all child controls, including those
            // hidden for the current source.
            var h = 0;
            foreach (Control c in p.Controls)
                h = Math.Max(h, c.Margin.Vertical + (c.AutoSize ? c.GetPreferredSize(Size.Empty).Height : c.Height));
            return h + p.Padding.Vertical;
        }
        // Auto-size is off – so dock/anchor + AutoScale update reliably.
        // Resize BEFORE refit: group sizes depend on the button heights.
        FitBarButtons();
        // `RowH` is a floor, so a row never gets shorter than it even when its controls are small.
        _row1.Height = Math.Max(RowH, H(_row1L));
        _row2.Height = Math.Max(RowH, H(_row2L));
        _ctlPanel.Height = _row1.Height + _row2.Height;
        int menuW = _menu.Padding.Horizontal + 8;
        foreach (ToolStripItem it in _menu.Items)
            menuW += it.Margin.Horizontal + it.GetPreferredSize(Size.Empty).Width;
        _sliderColW = SliderColumnWidth();
        // Four slider columns plus 4 logical pixels, scaled to the current DPI.
        var extraSliders = 4 * _sliderColW + this.LogicalToDeviceUnits(4);
        BarMinWidthOld = Math.Max(menuW, Math.Max(Need(_row1L), Need(_row2L))) + extraSliders;
        menuW = _menu.Padding.Horizontal + 8;
        foreach (ToolStripItem it in _menu.Items)
            menuW += it.Margin.Horizontal + it.GetPreferredSize(Size.Empty).Width;
        // `BarMinWidth` is taken from `_geo` only after this measurement has run.
        MeasureControlPanel();
        BarMinWidth = _geo.Width;                                          // = bar width
        _menuMinW = menuW;
        UpdateVolCaption();
        SyncRxControls();
        UpdateCenterField();
        UpdateRecToggle();
        UpdateMinWidth();
        LayoutRow2();
        LayoutTop();
    }

    private void UpdateMinWidth()
    {
        // An unlaid view (Mono lays the form out only when it is shown) would count the whole
        // client width as fixed; Shown computes it again.
        if (IsDisposed || _view.Width == 0) return;
        // The difference between the outer width and the client width is the frame, which
        // `MinimumSize` must include.
        var borders = Width - ClientSize.Width;
        // waterfall portion that may shrink: canvas width minus its content floor
        var fixedW = Math.Max(0, ClientSize.Width - _view.Width);
        // The minimum width is the largest of the menu width, the bar width (only while the panel
        // is visible) and the fixed area plus the view's content floor. Example: client 1200, view
        // 900, `MinContentWidth` 400 gives 300 + 400 = 700.
        var need = Math.Max(_menuMinW, Math.Max(_ctlPanel.Visible ? BarMinWidth : 0, fixedW + _view.MinContentWidth));
        var h = Math.Max(MinimumSize.Height, DockedCallListWidth);
        var sz = new Size(need + borders, h);
        // `MinimumSize` is assigned only when the value changes, which avoids needless layout
        // passes.
        if (sz != MinimumSize) MinimumSize = sz;
    }

    private void ApplyCollapsed()
    {
        SyncTiles();
        LayoutTop();
        // ▲ is shown while the bar is visible and ▼ while it is collapsed.
        _miCollapse.Text = _miBar.Checked ? "▲" : "▼";
        UpdateMinWidth();
    }

    private void SetPalette(string p)
    {
        _settings.Palette = p;          // controls set "Classic", otherwise "Green"
        _settings.Save();
        UpdatePaletteMenu();
        // Reapplies the view settings so the new palette shows at once.
        ApplyViewSettings();            // also takes the main control bar
    }
    private void UpdatePaletteMenu()
    {
        // Green is set as the exact complement, so exactly one of the two entries is checked.
        _miPalClassic.Checked = StoredUi.IsClassic(_settings.Palette);
        _miPalGreen.Checked = !_miPalClassic.Checked;
    }

    private static Color ParseColor(string html)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(html))
            {
                var c = ColorTranslator.FromHtml(html.Trim());
                // The parsed RGB is kept and alpha is forced to 255, so a translucent input
                // becomes opaque.
                if (!c.IsEmpty) return Color.FromArgb(255, c);
            }
        }
        catch (Exception ex) { ZbLog.Ignored("MainForm.ParseColor", ex); }
        // Blank input, an unparseable string or an empty color all end at this fixed fallback;
        // parse exceptions are logged and not rethrown.
        return Color.FromArgb(255, 0x40, 0xFF);
    }

    private void ChooseManualColor()
    {
        using var dlg = new ColorDialog { Color = _manualColor, FullOpen = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _manualColor = dlg.Color;
        // Stored as #RRGGBB in hex; alpha is dropped.
        _settings.ManualCallColor = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
        _settings.Save();
        _view.ManualColor = _manualColor;
        // An open call list gets the new color and a forced refresh; a disposed one is skipped.
        if (_callForm is { IsDisposed: false } cf) { _callForm.ManualColor = _manualColor; _callForm.RefreshList(true); }
    }

    /// <summary>
    /// Index 0 is Low and 2 is High; any other index, including -1 when nothing is selected, gives
    /// Medium.
    /// </summary>
    private Sensitivity CurrentSensitivity => _cbSens.SelectedIndex switch
    {
        0 => Sensitivity.Low,
        2 => Sensitivity.High,
        _ => Sensitivity.Medium,
    };
    /// <summary>
    /// Null or blank input trims to "", matches nothing and fails `Enum.TryParse`, so it gives
    /// Medium; other text is matched without regard to case, first against the listed words and
    /// then against the enum names.
    /// </summary>
    private static Sensitivity ParseSensitivity(string? s)
    {
        s = (s ?? "").Trim();
        if (s.Equals("low", StringComparison.OrdinalIgnoreCase)
            || s.Equals("low", StringComparison.OrdinalIgnoreCase)) return Sensitivity.Low;   // language-independent
        if (s.Equals("high", StringComparison.OrdinalIgnoreCase) || s.Equals("up", StringComparison.OrdinalIgnoreCase)) return Sensitivity.High;
        if (s.Equals("medium", StringComparison.OrdinalIgnoreCase) || s.Equals("cure", StringComparison.OrdinalIgnoreCase)) return Sensitivity.Medium;
        return Enum.TryParse(s, true, out Sensitivity v) ? v : Sensitivity.Medium;
    }
    /// <summary>
    /// Index 1 is Left and 2 is Right; 0, -1 or anything else gives Mix.
    /// </summary>
    private ChannelSelect CurrentChannel => _cbChannel.SelectedIndex switch
    {
        1 => ChannelSelect.Left,
        2 => ChannelSelect.Right,
        _ => ChannelSelect.Mix,
    };

    private void UpdateGainLabel() => _lblGain.Text = $"{_tbGain.Value} dB";

    /// <summary>
    /// Every slider position at or below -41 maps to -41, the mute level.
    /// </summary>
    private static double SliderToVolume(int v) => v <= -41 ? -41 : v;   // slider bottom = mute
    /// <summary>
    /// NaN gives 0; other values are rounded and clamped to the slider range, e.g. -50.4 gives -41
    /// (mute) and 3.6 gives 4.
    /// </summary>
    private static int VolumeToSlider(double db) =>
        double.IsNaN(db) ? 0 : (int)Math.Clamp(Math.Round(db), -41, 6);  // restore config values

    /// <summary>
    /// For example, 3 gives "+3 dB", 0 gives "0 dB", -12 gives "−12 dB", and -41 or lower gives
    /// "mute".
    /// </summary>
    private static string VolumeText(int v) => v > -41 ? (v > 0 ? $"+{v} dB" : v == 0 ? "0 dB" : $"−{-v} dB") : "mute";

    // ---------------- radio/SDR settings -------------------------------------------

    /// <summary>"Source" combo: 0 = sound card, 1 = SDR, 2 = RTL, 3 = SDRplay.</summary>
    private bool SdrSelected => _cbSource.SelectedIndex >= 1;
    /// <summary>only the raw SDR range (not RTL/SDRplay).</summary>
    private bool SdrIqSelected => _cbSource.SelectedIndex == 1;
    /// <summary>
    /// True only for index 2; this is one of the cases inside `SdrSelected`.
    /// </summary>
    private bool RtlSelected => _cbSource.SelectedIndex == 2;
    private bool RspSelected => _cbSource.SelectedIndex == 3;

    /// <summary>sync the region combo to the CW region setting.</summary>
    private void SyncRegionCombo()
    {
        // `IndexOf` returns -1 when the region name is not among the combo items, and the guard
        // below then leaves the selection alone.
        var regionIdx = _cbRegion.Items.IndexOf(BandPlan.RegionNames[BandPlan.RegionOf(_settings.CwRegion)]);
        // The flag is true only while the index is being set and is reset in finally, even if the
        // assignment throws.
        _regionSync = true;
        try
        {
            if (regionIdx >= 0 && _cbRegion.SelectedIndex != regionIdx) _cbRegion.SelectedIndex = regionIdx;
        }
        finally { _regionSync = false; }
    }

    /// <summary>RTL-SDR settings (device, tuner gain, extras).</summary>
    private void ShowRtlDialog()
    {
        using var dlg = new RtlSdrDialog(_settings);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Settings are written only after OK; cancelling leaves them unchanged.
        dlg.ApplyTo(_settings);
        _settings.Save();
        // A gain of 0 or more is also copied into the manual gain value; negative values leave it
        // as it was.
        if (_settings.RtlGainTenthDb >= 0) _settings.RtlGainManualTenthDb = _settings.RtlGainTenthDb;
        SyncRxControls();
        // The new settings are applied by a stop and restart, and only when an RTL source is
        // active at the time.
        if (_host.Source is DaldeLia.Core.Sources.RtlSdrSource) { StopAll(); ToggleLive(); }
    }
}
