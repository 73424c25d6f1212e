/*
 * Builds the main form's Settings menu and keeps the status strip to one readable line. FitStatus
 * records each status label's full text in _stText. When a text has changed, or the caller forces
 * it, it sizes the labels left to right out of the strip's free width, cutting an over-long text
 * to a prefix plus "…" and keeping the full text in the tooltip. BuildSettingsMenu builds the
 * receiver, input, decoder, tone and transceiver entries. Most entries mirror existing panel
 * controls through ComboMenu or paired CheckedChanged handlers, so the menu and the panel stay in
 * step. Submenus that depend on current state are rebuilt in DropDownOpening.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sdr;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    /// <summary>v0.4.7: ein Status-Feld zeigt immer *eine* Zeile. Passt ein Text nicht mehr in die Statusleiste,
    /// wird er sichtbar gekappt („…“, voller Text im Tooltip) statt am rechten Rand abgeschnitten.
    /// Nur bei echter Änderung neu rechnen.</summary>
    private void FitStatus(bool force)
    {
        // Order matters: a label earlier in this array is sized first, and later labels share only
        // the width that is left.
        var labels = new[] { _stTx, _stTrx, _stClip, _stRec, _stLevel, _stLoad, _stSpots, _stScp, _stInfo, _stRender };
        foreach (var l in labels)
        {
            // A label not yet recorded gets the default Shown "\0", which differs from its Text,
            // so the first call records it and forces a fit.
            var cur = _stText.GetValueOrDefault(l, (Full: "", Shown: "\0")).Shown;      // zuletzt angezeigter Text – daran prüfen
            // A Text that differs from what this method last showed must have been set from
            // outside, so it becomes the new full text. Comparing with Shown rather than Full
            // keeps this method's own shortened text from counting as a change.
            if (l.Text != cur) { _stText[l] = (l.Text ?? "", l.Text ?? ""); force = true; }
        }
        // Returns when nothing changed and the caller did not force a fit; it also returns once
        // the strip is disposed.
        if (!force || _status.IsDisposed) return;
        // The free width is the strip's display width, less 16 px when the sizing grip is shown
        // and a 4 px reserve.
        int avail = _status.DisplayRectangle.Width - (_status.SizingGrip ? 16 : 0) - 4;

        foreach (var l in labels)
        {
            var full = _stText[l].Full;
            l.AutoSize = false;
            l.ToolTipText = full;
            // A hidden or empty label takes no width. Its current Text is stored as Shown so the
            // next call does not see a change.
            if (!l.Visible || full.Length == 0) { l.Width = 0; _stText[l] = (full, l.Text ?? ""); continue; }

            // Padding, margin and 6 px of slack are added to every measured text width.
            int deco = l.Padding.Horizontal + l.Margin.Horizontal + 6;
            int wFull = TextRenderer.MeasureText(full, l.Font).Width + deco;

            string shown = full;
            if (wFull > avail)                                 // zu breit: kürzen + „…“
            {
                // Invariant: a prefix of length lo fits (lo = 0 counts as fitting), and no length
                // above hi fits. Example: a 20-character text where 12 characters plus "…" fit.
                // mid 10 fits, so lo = 10; mid 15 doesn't, so hi = 14; mid 12 fits, so lo = 12;
                // mid 13 doesn't, so hi = 12; the loop stops with lo = 12.
                int lo = 0, hi = full.Length;                  // binär: längstes noch passendes Präfix
                while (lo < hi)
                {
                    // Rounding mid up guarantees progress. When hi = lo + 1, (lo + hi) / 2 would
                    // equal lo, and a fitting mid would loop forever.
                    int mid = (lo + hi + 1) / 2;
                    int w = TextRenderer.MeasureText(full[..mid] + "…", l.Font).Width + deco;
                    if (w <= avail) lo = mid; else hi = mid - 1;
                }
                // A prefix shorter than 6 characters is not shown; the label is blanked and takes
                // no width. After trailing spaces are trimmed, the text is measured again so the
                // reserved width matches what is displayed.
                if (lo >= 6) { shown = full[..lo].TrimEnd() + "…"; wFull = TextRenderer.MeasureText(shown, l.Font).Width + deco; }
                else { shown = ""; wFull = 0; }                // sieht ohnehin niemand
            }
            if (l.Text != shown) l.Text = shown;
            // Width excludes the margin because the layout adds the margin on top of it. The height
            // is set too: with AutoSize off a label keeps its height, and a zero one collapses the strip.
            l.Size = new Size(Math.Max(0, wFull - l.Margin.Horizontal), l.Font.Height + 4);
            // Storing the displayed text lets the next call recognise it as this method's own.
            _stText[l] = (full, shown);
            avail -= wFull;                                    // Rest für die folgenden Felder; leer = rechts Luft
            // Once the width runs out, every later label measures wider than 0 and the search ends
            // at lo = 0, so those labels are blanked.
            if (avail < 0) avail = 0;
        }
        _status.PerformLayout(); // Mono does not lay the strip out again when an item's width changes
    }

    /// <summary>
    /// Attaches handlers to long-lived panel controls (_cbSource, _chkDecClicks and each mirrored
    /// combo), so each call adds another set of those handlers.
    /// </summary>
    private ToolStripMenuItem BuildSettingsMenu()
    {
        var root = new ToolStripMenuItem("&Settings");
        root.DropDown.ShowItemToolTips = true;   // v0.4.7: Tooltips auch von Untermenüeinträgen

        var mRx = new ToolStripMenuItem("Receiver");
        var miDevice = ComboMenu("Device", _cbDevice);                          // v0.4.8
        var miCh = ComboMenu("Channel", _cbChannel);
        var miReload = new ToolStripMenuItem("Reload audio devices");   // v0.4.3: vorher nur beim Programmstart
        miReload.Click += (_, _) => LoadDevices();
        var miRate = ComboMenu("Bandwidth (BW)", _cbRate);
        var miRf = ComboMenu("RF attenuation", _cbRf);
        var miIf = ComboMenu("IF gain", _cbIf);
        var miCal = _miSdrCal = new ToolStripMenuItem("Frequency calibration (ADC clock) …");     // v0.8.6
        miCal.Click += (_, _) => ShowSdrCalDialog();
        var miRtl = _miRtl = new ToolStripMenuItem("RTL-SDR: mixer, ppm, gain …");
        miRtl.Click += (_, _) => ShowRtlDialog();          // v0.4.9: Direct Sampling, PPM, Gain, Bias-T
        var miRsp = _miRsp = new ToolStripMenuItem("RSP1(x): LNA, ZF, AGC, Notch, Bias-T …");
        miRsp.Click += (_, _) => ShowRsp1Dialog();         // v0.4.9
        var miSoftrock = _miSoftrock = new ToolStripMenuItem("Softrock: device, LO, rate, I/Q balance …");     // v0.6.0
        miSoftrock.ToolTipText = "Capture device, fixed LO frequency (kHz), sample rate, swap I/Q, image balance (amplitude/phase), DC offset.";
        miSoftrock.Click += (_, _) => ShowSoftrockDialog();
        var miApi = new ToolStripMenuItem("Check SDRplay API …");                       // v0.4.9
        miApi.Click += (_, _) => SetStatus(CheckSdrPlay(false, null, false) ? "SDRplay API found – source “RSP1(x)” can be started." : "SDRplay API not found.", 15);
        mRx.DropDownItems.AddRange(new ToolStripItem[]
        {
            miDevice, miCh, miReload, miRate, miRf, miIf, _miSwap, miCal,       // v0.8.6: ADC-Kalibrierung
            miRtl, miRsp, miApi, miSoftrock, new ToolStripSeparator(), _miBandAuto
        });
        mRx.DropDownOpening += (_, _) =>
        {
            // Tag holds the source the device list was loaded for. The list reloads only when the
            // configured source differs, including the first open, when Tag holds no string.
            if (_cbDevice.Tag is not string t || t != _settings.Source)
            {
                _cbDevice.Tag = _settings.Source;
                LoadDevices();                          // v0.4.7: beim Öffnen abgleichen (trotz Anlauf-Laden)
            }
            UpdateSourcePanels();                                       // v0.4.9: RTL/RSP-Menüpunkte je nach Gerät ein/aus
            // The menu items' Enabled state is copied from the combo boxes on every open instead
            // of being tracked by events.
            SyncReceiverItems();
        };
        // Menüeinträge folgen dem Zustand der zugehörigen Auswahlfelder
        void SyncReceiverItems()
        {
            miDevice.Enabled = miReload.Enabled = _cbDevice.Enabled;
            miCh.Enabled = _cbChannel.Enabled;
            miRate.Enabled = _cbRate.Enabled;
            miRf.Enabled = _cbRf.Enabled;
            miIf.Enabled = _cbIf.Enabled;
        }
        SyncReceiverItems();
        _cbSource.SelectedIndexChanged += (_, _) =>   // das Gerät liegt jetzt hier im Menü
        {
            // While _srcSwitch is set, a source change does not reload the device list here.
            if (!_srcSwitch) LoadDevices();
        };

        var mGain = new ToolStripMenuItem("Input");
        // Adding _tbGain and _lblGain to this panel's Controls takes them out of any earlier
        // parent, so they live only inside the menu.
        var gainRow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Padding = new Padding(2), Margin = Padding.Empty, BackColor = SystemColors.Window };
        gainRow.Controls.Add(_tbGain); gainRow.Controls.Add(_lblGain);
        mGain.DropDownItems.Add(new ToolStripControlHost(gainRow) { AutoSize = true });
        // Refreshes the gain label once so it shows the current value the first time the row
        // appears.
        void ShowGain() => UpdateGainLabel();
        ShowGain();
        mGain.ToolTipText = "Decoder input level (−40 … 0 dB); no effect when playing back an I/Q file.";

        // Source panels are refreshed on opening the root menu, and again when the Receiver
        // submenu opens.
        root.DropDownOpening += (_, _) => UpdateSourcePanels();     // geteilter Handler der Geräteleiste
        var miDecClicks = new ToolStripMenuItem("Key-click filter in the decoder")
        {
            CheckOnClick = true, Checked = _chkDecClicks.Checked,
            ToolTipText = "Phantom signals whose keying coincides exactly with the edges of a much stronger neighbor station (key clicks)\nare not decoded and not spotted. Off by default. Unlike “Clicks”, this changes decoding."
        };
        // The two handlers mirror each other. The guard on the panel side assigns only when the
        // values differ, which ends the echo after one round.
        miDecClicks.CheckedChanged += (_, _) => _chkDecClicks.Checked = miDecClicks.Checked;     // Menü → Panel
        _chkDecClicks.CheckedChanged += (_, _) => { if (miDecClicks.Checked != _chkDecClicks.Checked) miDecClicks.Checked = _chkDecClicks.Checked; };

        var mDec = ComboMenu("Decoder", _cbDecoder);
        mDec.ToolTipText = "Viterbi (default) or Classic – takes effect immediately, including running signals (like the button on the toolbar).";
        var mTone = new ToolStripMenuItem("Tone (monitor)");
        var miTonM = BuildToneModeMenu();
        mTone.DropDownItems.AddRange(new ToolStripItem[] { miTonM, BuildPitchMenu(), BuildToneAgcMenu(), BuildSsbMenu() });
        mTone.DropDown.ShowItemToolTips = true;
        var miSpkr = BuildSpkrSettingsMenu();
        var miCouple = new ToolStripMenuItem("Follow the transceiver") { CheckOnClick = true, Checked = _settings.TrxFollowBand,
            ToolTipText = "Band chosen here → TRX via CAT to the VFO frequency last used there (otherwise the CW segment). Off: the TRX is never changed. The skimmer always follows a band change on the TRX.\nOn: if the TRX goes into the CW segment outside the received range, the SDR center follows (v0.5.6)." };
        // Each toggle is saved at once and the tiles are refreshed.
        miCouple.CheckedChanged += (_, _) => { _settings.TrxFollowBand = miCouple.Checked; _settings.Save(); SyncTiles(); };
        var miMode = new ToolStripMenuItem("Read mode via CAT") { CheckOnClick = true, Checked = _settings.RigReadMode,
            ToolTipText = "CW/CWR: pitch offset, USB/LSB: passband as a bar, AM/FM: no offset" };
        // Turning mode reading off also retunes the monitor frequency.
        miMode.CheckedChanged += (_, _) => { _settings.RigReadMode = miMode.Checked; _settings.Save(); UpdateModeButton(); if (!miMode.Checked) MonitorFrequency(); };
        // On each opening, both checks are reloaded from the settings. Setting a different value
        // raises CheckedChanged, which saves that same value again.
        root.DropDownOpening += (_, _) => { miMode.Checked = _settings.RigReadMode; miCouple.Checked = _settings.TrxFollowBand; };     // v0.5.6: TRX immer per CAT
        // Ein Knopf für alles Werksseitige (Anzeige/Bedienung/Signalpfad/Decoder/Monitor/Band-Menge) –
        // die Einrichtung (Gerät, TRX-Anbindung, Rufzeichen, Grid, Telnet, Logbesch., Dateipfade) bleibt
        var miDefaults = new ToolStripMenuItem("Factory defaults …")
        {
            ToolTipText = "Reset display and operation to factory defaults (with confirmation).\nDevice, TRX connection, callsign, grid, and Telnet are kept. The current settings.json is backed up first."
        };
        miDefaults.Click += (_, _) => ResetToFactory();
        // The order of this array is the order of the menu.
        root.DropDownItems.AddRange(new ToolStripItem[]
        {
            mRx, mGain, new ToolStripSeparator()
            , mDec, BuildRttyMenuItem(), ComboMenu("Sensitivity", _cbSens), ComboMenu("CW segments", _cbRegion), miDecClicks,
            new ToolStripSeparator(), miSpkr, mTone, new ToolStripSeparator()
            , miCouple, miMode          // v0.4.4: die beiden CAT-Haken als Knöpfe in der Mode-Zeile
            , new ToolStripSeparator()
            , miDefaults
        });
        return root;
    }

    // Menü, das ein Auswahlfeld spiegelt: Titel zeigt den aktuellen Wert, die Einträge werden beim Öffnen gebaut.
    private static ToolStripMenuItem ComboMenu(string title, ComboBox cb)
    {
        var sub = new ToolStripMenuItem(title);
        // With an empty combo text, the submenu shows only its bare title.
        void UpdateTitle() => sub.Text = string.IsNullOrEmpty(cb.Text) ? title : $"{title}: {cb.Text}";
        UpdateTitle();
        cb.SelectedIndexChanged += (_, _) => UpdateTitle();
        // Gives the item a child so it opens as a submenu; the placeholder is replaced on the
        // first opening.
        sub.DropDownItems.Add(new ToolStripMenuItem("…"));           // Platzhalter → beim Öffnen gefüllt
        sub.DropDownOpening += (_, _) =>
        {
            sub.DropDownItems.Clear();
            for (int i = 0; i < cb.Items.Count; i++)
            {
                // Copies the loop index so each click handler captures its own value rather than
                // the shared loop variable.
                int idx = i;
                // With SelectedIndex −1, no entry is checked.
                var m = new ToolStripMenuItem(cb.GetItemText(cb.Items[i])) { Checked = i == cb.SelectedIndex };
                // Selecting through the combo raises its SelectedIndexChanged, which updates this
                // title and runs the panel's own handlers.
                m.Click += (_, _) => cb.SelectedIndex = idx;
                sub.DropDownItems.Add(m);
            }
        };
        return sub;
    }

    private ToolStripMenuItem BuildSsbMenu()
    {
        var miSsb = new ToolStripMenuItem("SSB passband");
        // Fixed presets of low and high offsets in Hz.
        var ssb = new[] { (200, 2600), (300, 2700), (300, 2900), (100, 3000) };
        miSsb.DropDownItems.Add(new ToolStripMenuItem("…"));                     // Platzhalter → beim Öffnen gefüllt
        miSsb.DropDownOpening += (_, _) => { miSsb.DropDownItems.Clear();        // v0.4.0
            foreach (var (lo, hi) in ssb)
            {
                // When the stored pair matches no preset, no entry is checked.
                var m = new ToolStripMenuItem($"{lo}–{hi} Hz above/below the carrier") { Checked = _settings.SsbLowHz == lo && _settings.SsbHighHz == hi };
                m.Click += (_, _) => { _settings.SsbLowHz = lo; _settings.SsbHighHz = hi; _settings.Save(); };
                miSsb.DropDownItems.Add(m); } };
        return miSsb;
    }
    // Aufzählung von außen füllen (Menü-Aufklapper und Rechtsklick auf TONE)
    private void FillToneModeItems(ToolStripItemCollection items)
    {
        items.Clear();                                                         // v0.4.0: jeden Öffnen neu bauen
        // Any stored mode other than CW, CWR, USB or LSB shows the "Auto" entry as checked.
        var sel = _settings.MonitorMode is "CW" or "CWR" or "USB" or "LSB" ? _settings.MonitorMode : "Auto";
        foreach (var (key, label) in ToneModes)
        {
            // The Auto entry also names the mode currently in effect.
            var m = new ToolStripMenuItem(key is "Auto" ? $"{label} – now {ToneModeText(EffToneMode())}" : label) { Checked = key == sel };
            // The new mode is saved first, so the monitor retune, button update and status text
            // all read it.
            m.Click += (_, _) => { _settings.MonitorMode = key; _settings.Save(); MonitorFrequency(); UpdateModeButton(); SetStatus($"Tone: {(key == "Auto" ? "automatic, now " : "")}{ToneModeText(EffToneMode())}", 5, false); };
            items.Add(m);
        }
    }
    private ToolStripMenuItem BuildToneModeMenu()
    {
        var sub = new ToolStripMenuItem("Mode");                 // Platzhalter → beim Öffnen gefüllt
        sub.DropDownItems.Add(new ToolStripMenuItem("…"));
        // The same filler serves the TONE menu, so both lists always match.
        sub.DropDownOpening += (_, _) => FillToneModeItems(sub.DropDownItems);
        _miToneMode = sub;
        return sub;
    }
    private ToolStripMenuItem BuildSpkrSettingsMenu()
    {
        var sub = new ToolStripMenuItem("TONE");
        sub.DropDownItems.Add(new ToolStripMenuItem("…"));
        sub.DropDownOpening += (_, _) => FillToneModeItems(sub.DropDownItems);
        sub.ToolTipText = "Tone mode – the same list as a right-click on TONE and Settings → Tone → Mode.";
        _miSpkrSettings = sub;
        return sub;
    }

    // v0.5.7: Breite des Bandscopes je Ansicht, begrenzt auf 112 … 600 px.
    private int ScopeWidthFor(BandScopeView.ScopeMode mode) => Math.Clamp(mode switch
    {
        BandScopeView.ScopeMode.WfOnly => _settings.BandScopeWidthWfPx,
        BandScopeView.ScopeMode.SpecOnly => _settings.BandScopeWidthSpecPx,
        _ => _settings.BandScopeWidthPx,
    }, 112, 600);
    /// <summary>
    /// Stores the width without clamping. ScopeWidthFor clamps on read, so a stored 80 reads back
    /// as 112. Any mode other than WfOnly and SpecOnly uses BandScopeWidthPx in both methods.
    /// </summary>
    private void SetScopeWidthFor(BandScopeView.ScopeMode mode, int w)
    {
        switch (mode)
        {
            case BandScopeView.ScopeMode.WfOnly: _settings.BandScopeWidthWfPx = w; break;
            case BandScopeView.ScopeMode.SpecOnly: _settings.BandScopeWidthSpecPx = w; break;
            default: _settings.BandScopeWidthPx = w; break;
        }
    }

    // ---- kleine Helfer
    private static FlowLayoutPanel MakeRow() => new() { Dock = DockStyle.None, Padding = Padding.Empty, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
    /// <summary>Eine Zeile der Geräte-/CAT-/Mode-Leiste: oben angedockt, feste Höhe <see cref="RowH"/>.</summary>
    private static FlowLayoutPanel MakeBar() => new() { Dock = DockStyle.Top, Height = RowH, Padding = new Padding(3, 0, 3, 0), WrapContents = false, Margin = Padding.Empty };
    /// <summary>
    /// The optional label comes first, followed by the given controls in order.
    /// </summary>
    private static FlowLayoutPanel Pair(string? label, params Control[] ctls)
    {
        var row = MakeRow(); row.Height = RowH;     // exakt die Zeilenhöhe der Geräteleiste (v0.4.3)
        if (label != null) row.Controls.Add(MakeLabel(label));
        row.Controls.AddRange(ctls); return row;
    }
    private static Label MakeLabel(string text) => new() { Text = text, AutoSize = true, Padding = new Padding(4, 4, 0, 0), Margin = Padding.Empty };
    /// <summary>
    /// A 1 px high panel that serves as a horizontal gap of the given width.
    /// </summary>
    private static Control Spacer(int width = 8) => new Panel { Width = width, Height = 1, Margin = Padding.Empty };
}
