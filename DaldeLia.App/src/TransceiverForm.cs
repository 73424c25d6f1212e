/*
 * Builds a modal dialog that edits transceiver-control settings. Values are copied from
 * AppSettings into a model via SettingsDialog.ModelFrom, shown in grouped controls, and written
 * back by Store only when the dialog closes with OK. The selected mode index (0–3) drives which
 * groups are enabled through UpdateEnabled. SwapPort keeps two separate COM-port entries, _parPort
 * for the Paragon mode and _rigPort for the others, behind one combo box. The model list starts
 * from a two-entry fallback and is replaced in the background once HamlibModels.GetAsync returns a
 * catalogue, with 16009 filtered out. The test button probes a serial port, rigctld or a plain TCP
 * endpoint on a worker thread, unless the live-status callback reports that control is already
 * running.
 */
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using static DaldeLia.App.HamlibModels;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;

namespace DaldeLia.App;

/// <summary>Transceiver control: mode menu, device search, interface/query/tune/rigctld/DXLab values, legacy module number 16009 mapped away, device presets. Cancel without OK stores no setting.</summary>
internal sealed class TransceiverForm : Form
{
    /// <summary>
    /// Store turns these positions into the backend strings "None", "rigctld", "DXLab" and
    /// "Paragon", and LoadValues turns them back, so the strings and positions must stay in step.
    /// </summary>
    internal static readonly string[] Modes =
        ["None", "rigctld (Hamlib)", "DXLab Commander", "Direct (COM) – Ten-Tec TT-585 Paragon only"];

    /// <summary>
    /// The direct Paragon entry is always last, so hiding it removes only index 3. With the feature
    /// off, index 3 cannot be selected, and LoadValues moves a stored Paragon backend to rigctld.
    /// </summary>
    internal static string[] ShownModes =>
        Features.ParagonDirect ? Modes : Modes[..^1];

    /// <summary>
    /// Used until the catalogue arrives, and again when a fetched catalogue holds only 16009
    /// entries; each use takes a fresh ToList copy, so changes to _rigs never reach this array.
    /// </summary>
    private static readonly Rig[] Fallback = [new(1, "Hamlib", "Dummy"), new(1024, "Yaesu", "FT-1000MP")];

    // Model-specific presets (baud, stop bits, handshake, poll).
    internal static readonly Dictionary<int, (int Baud, string Stop, string Handshake, string Poll)> Presets =
        new()
        {
            [1024] = (4800, "2", "None", "automatic"), // Yaesu FT-1000MP
            [3013] = (4800, "Default", "Default", "automatic"), // Icom IC-718 / Ten-Tec Paragon
        };

    /// <summary>
    /// Store writes the controls into this model and SettingsDialog.ApplyModel then copies it into
    /// _s; the Paragon port, TAG length and ticker flag bypass the model and go straight to _s.
    /// </summary>
    private readonly SettingsDialog.Model _m;
    private readonly AppSettings _s;
    /// <summary>
    /// Optional callback; when it returns non-null text, TestAsync shows that text and opens no
    /// port or socket.
    /// </summary>
    private readonly Func<string>? _liveStatus;
    private List<Rig> _rigs = Fallback.ToList();
    /// <summary>
    /// Remembered port for modes other than Paragon; only one of _rigPort and _parPort is visible
    /// in _cbPort at a time.
    /// </summary>
    private string _rigPort = "";
    private string _parPort = "";
    /// <summary>
    /// Mode index whose port is currently shown in _cbPort; SwapPort compares it with the new
    /// selection to decide where the typed port text belongs. It stays -1 until LoadValues sets it.
    /// </summary>
    private int _shownMode = -1;
    /// <summary>
    /// Mode indices are hard-coded as 0 none, 1 rigctld, 2 DXLab, 3 Paragon in LoadValues, Store,
    /// UpdateEnabled and TestAsync. Reordering Modes means changing all of them.
    /// </summary>
    private bool Paragon => _cbMode.SelectedIndex == 3;

    /// <summary>
    /// Built from ShownModes, so with the feature off the box has only three entries and index 3
    /// cannot exist.
    /// </summary>
    private readonly ComboBox _cbMode = Combo(ShownModes, false, 330);
    private readonly TextBox _search = new() { Width = 330, PlaceholderText = "Search (e.g. 1000, FT-1000) …" };
    private readonly ListBox _list = new() { Width = 330, Height = 120, IntegralHeight = false };
    private readonly ComboBox _cbPort = Combo([], true, 110);
    private readonly Button _btnPorts = new() { Text = "search again", AutoSize = true };
    private readonly ComboBox _cbBaud = Combo(
        ["1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200"], true, 90);
    private readonly ComboBox _cbData = Combo(["8"], false, 50);
    private readonly ComboBox _cbParity = Combo(["none"], false, 80);
    private readonly ComboBox _cbStop = Combo(CatTiming.StopBitsValues, false, 90);
    private readonly ComboBox _cbHs = Combo(CatTiming.HandshakeValues, false, 100);
    private readonly ComboBox _cbDtr = Combo(CatTiming.LineValues, false, 90);
    private readonly ComboBox _cbRts = Combo(CatTiming.LineValues, false, 90);
    private readonly ComboBox _cbPoll = Combo(["automatic", "400", "600", "1000", "1500", "2000"], true, 110);
    private readonly ComboBox _cbGap = Combo(["automatic", "none", "300", "500"], true, 110);
    private readonly ComboBox _cbModePoll = Combo(["automatic", "only after tuning", "2", "10", "30"], true, 140);
    private readonly ComboBox _cbFreqOnly = Combo(["automatic", "on", "off"], false, 110);
    /// <summary>
    /// The 200–1200 range matches the Math.Clamp in LoadValues; assigning an out-of-range Value to
    /// a NumericUpDown would throw.
    /// </summary>
    private readonly NumericUpDown _numPitch = new() { Minimum = 200, Maximum = 1200, Increment = 10, Width = 70 };
    private readonly ComboBox _cbDisplay = Combo(["Carrier", "BFO"], false, 90);
    private readonly CheckBox _chkRev = new() { Text = "CW-R (opposite sideband)", AutoSize = true };
    private readonly ComboBox _cbSetMode = Combo(["Unchanged", "CW", "CWR"], false, 110);
    private readonly ComboBox _cbTagLen = Combo(["6", "7"], false, 50);
    private readonly CheckBox _chkTicker = new() { Text = "Send scrolling text to the Paragon", AutoSize = true };
    private readonly TextBox _rHost = new() { Width = 120 };
    /// <summary>
    /// Clamped the same way in LoadValues (1–65535) before assignment.
    /// </summary>
    private readonly NumericUpDown _rPort = new() { Minimum = 1, Maximum = 65535, Width = 70 };
    private readonly CheckBox _rAuto = new() { Text = "Start rigctld automatically", AutoSize = true };
    private readonly TextBox _rPath = new() { Width = 330 };
    /// <summary>
    /// Editable boxes: the preset words or typed numbers pass through StoredUi.Show on load and
    /// StoredUi.Store on save.
    /// </summary>
    private readonly ComboBox _rTimeout = Combo(["automatic", "Default"], true, 100);
    private readonly ComboBox _rRetry = Combo(["automatic", "Default"], true, 100);
    private readonly ComboBox _rPost = Combo(["automatic", "Default"], true, 100);
    private readonly TextBox _dHost = new() { Width = 120 };
    private readonly NumericUpDown _dPort = new() { Minimum = 1, Maximum = 65535, Width = 70 };
    private readonly Button _btnPreset = new() { Text = "Device presets", AutoSize = true };
    private readonly Button _btnTest = new() { Text = "Test connection", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(700, 0),
        Padding = new Padding(0, 6, 0, 0) };
    private readonly ToolTip _tip = new() { AutoPopDelay = 20000 };
    /// <summary>
    /// The group fields are assigned in the constructor before LoadValues runs, because
    /// UpdateEnabled toggles them.
    /// </summary>
    private GroupBox _gIf;
    private GroupBox _gPoll;
    private GroupBox _gTune;
    /// <summary>
    /// Holds the rigctld group, not the "Transceiver" list group; UpdateEnabled toggles the list
    /// through _search and _list directly.
    /// </summary>
    private GroupBox _gRig;
    private GroupBox _gDx;
    /// <summary>
    /// Selected Hamlib model number; the list selection sets it, and it drives presets, TAG/ticker
    /// enabling and what Store saves.
    /// </summary>
    private int _model;

    public TransceiverForm(AppSettings s, Func<string>? liveStatus = null)
    {
        TipGuard.Attach(_tip, this);
        _s = s;
        _liveStatus = liveStatus;
        _m = SettingsDialog.ModelFrom(s);
        Text = "Transceiver";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);
        // A stored model text without a number falls back to 1. For 16009, RigctldOtherModel is
        // used when it is positive and not 16009, otherwise 1: stored other model 1024 gives 1024,
        // and 0 gives 1.
        _model = HamlibModels.NumberOf(_m.RigctldModel) ?? 1;
        if (_model == 16009 /* legacy Hamlib module */) _model = s.RigctldOtherModel > 0 && s.RigctldOtherModel != 16009
            ? s.RigctldOtherModel : 1;

        var colA = Column();
        var colB = Column();

        // --- left column ---
        var gMode = Group("Control", Row(_cbMode));
        var gRig = Group("Transceiver", _search, _list);
        var gIf = _gIf = Group("Interface",
            Row(L("COM-Port"), _cbPort, _btnPorts),
            Row(L("Baud"), _cbBaud, L("Data"), _cbData, L("Parity"), _cbParity),
            Row(L("Stop bits"), _cbStop, L("Handshake"), _cbHs),
            Row(L("DTR"), _cbDtr, L("RTS"), _cbRts));
        var gPoll = _gPoll = Group("Query",
            Row(L("Interval (ms)"), _cbPoll, L("Min. gap (ms)"), _cbGap),
            Row(L("Poll mode"), _cbModePoll, L("Frequency only"), _cbFreqOnly));
        var gTune = _gTune = Group("Tune",
            Row(L("CW-Pitch (Hz)"), _numPitch, L("Frequency display in CW"), _cbDisplay),
            Row(_chkRev, L("Set mode"), _cbSetMode),
            Row(L("TAG length (Paragon, model 3013)"), _cbTagLen, L("characters")),
            Row(_chkTicker));
        // Stored in _gRig, so the field name refers to this rigctld group.
        var gRigctld = _gRig = Group("rigctld (Hamlib)",
            Row(L("Host"), _rHost, L("Port"), _rPort, _rAuto),
            Row(L("Path"), _rPath),
            Row(L("Timeout"), _rTimeout, L("Retries"), _rRetry, L("post_write_delay"), _rPost));
        var gDxlab = _gDx = Group("DXLab Commander",
            Row(L("Host"), _dHost, L("Port"), _dPort));

        colA.Controls.AddRange([gMode, gRig, gIf]);
        colB.Controls.AddRange([gPoll, gTune, gRigctld, gDxlab]);

        var columns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        columns.Controls.Add(colA);
        columns.Controls.Add(colB);

        // --- buttons ---
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90 };
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        // The empty 40-pixel panel is only a spacer between the preset/test buttons and OK/Cancel.
        buttons.Controls.AddRange([_btnPreset, _btnTest, new Panel { Width = 40, Height = 1 }, ok, cancel]);

        var root = Column();
        root.Controls.AddRange([columns, _status, buttons]);
        Controls.Add(root);
        // The DialogResult set on OK or Cancel closes the form, and the FormClosing handler reads
        // it to decide whether Store runs.
        AcceptButton = ok;
        CancelButton = cancel;

        _tip.SetToolTip(_cbData, "Hamlib sets data bits and parity per device.");
        _tip.SetToolTip(_cbParity, "Hamlib sets data bits and parity per device.");
        _tip.SetToolTip(_btnTest,
            "Status poll only: rigctld “f” (frequency), DXLab connection setup only. If control is already running, its state is shown.");
        _tip.SetToolTip(_cbPort,
            "COM port. With “Direct (COM) – Paragon”: port of the Paragon (1200 Bd 8N1, own entry). Empty = Paragon off.");
        _tip.SetToolTip(_cbTagLen,
            "RENRERA sends at most this many characters into the Paragon TAG (CI-V 7E 01). 7 only with firmware that can take 7 characters (otherwise the Paragon rejects with FA). If a callsign does not fit, RENRERA uses the base callsign; if that does not fit either, RENRERA sends nothing.");
        _tip.SetToolTip(_chkTicker,
            "Send the decoded text of the channel at the TRX (the one currently selected) as scrolling text to the Paragon (CI-V 7E 05, firmware RENRERA V2.0L). A frequency or mode change clears the buffer. Only rigctld model 3013.");
        _tip.SetToolTip(_btnPreset, "Enter the device presets (e.g. FT-1000MP: 4800 Bd 8N2).");
        // LoadValues runs before any handler below is attached, so filling controls here does not
        // trigger SwapPort, FillList, ApplyPreset or UpdateEnabled through events.
        LoadValues();

        // SwapPort must run first: it reads the old port text before FillPorts replaces it.
        // UpdateEnabled runs last, so the fixed 1200 baud for Paragon overrides any baud that
        // SwapPort restored.
        _cbMode.SelectedIndexChanged += (_, _) => { SwapPort(); FillList(); UpdateEnabled(); };
        _search.TextChanged += (_, _) => FillList();
        _list.SelectedIndexChanged += (_, _) =>
        {
            // Reselecting the same model returns early. This keeps FillList's own reselection, and
            // the placeholder entry, from reapplying presets over values the user edited.
            if (_list.SelectedItem is not Rig r || r.Number == _model) return;
            _model = r.Number;
            // Presets apply automatically only when one exists, so picking a model without presets
            // leaves fields and status alone.
            if (Presets.ContainsKey(r.Number)) ApplyPreset();
            UpdateEnabled();
        };
        _btnPorts.Click += (_, _) => FillPorts(_cbPort.Text);
        _btnPreset.Click += (_, _) => ApplyPreset();
        _btnTest.Click += async (_, _) => await TestAsync();
        // Store only with OK.
        FormClosing += (_, e) => { if (DialogResult == DialogResult.OK) Store(); };

        // Fetch the Hamlib model catalogue in the background.
        var path = s.EffectiveRigctldPath;
        // The catalogue is fetched once the form is shown. ContinueWith runs on a pool thread, so
        // list changes are marshalled back with BeginInvoke. The catch logs anything BeginInvoke
        // throws, for example when the window closed between the IsDisposed check and the call.
        Shown += (_, _) => HamlibModels.GetAsync(path).ContinueWith(t =>
        {
            var all = t.Result;
            if (all is { Count: > 0 } && !IsDisposed) try { BeginInvoke(() =>
            {
                // 16009 is dropped from the new catalogue; an empty result falls back to the two
                // built-in rigs, and FillList reselects _model.
                _rigs = all.Where(x => x.Number != 16009).ToList();
                if (_rigs.Count == 0) _rigs = Fallback.ToList();
                FillList();
            }); } catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("TransceiverForm.Models", ex); }
        });
    }

    private void LoadValues()
    {
        // A stored Paragon backend with the feature off is shown as rigctld (index 1), and the
        // explanatory status is set at the end.
        var lostParagon = _m.Backend == "Paragon" && !Features.ParagonDirect;
        // Any unrecognised backend string maps to index 0 (none).
        _cbMode.SelectedIndex = lostParagon ? 1 : _m.Backend == "Paragon" ? 3 : _m.Backend == "DXLab" ? 2 : _m.Backend == "rigctld" ? 1 : 0;
        _rigPort = _m.RigctldComPort ?? "";
        _parPort = _s.ParagonComPort ?? "";
        // Set before FillPorts so the first later SwapPort knows which port entry is on screen.
        _shownMode = _cbMode.SelectedIndex;
        FillList();
        FillPorts(Paragon ? _parPort : _rigPort);
        // In Paragon mode this stored baud is shown only briefly: UpdateEnabled below replaces it
        // with 1200.
        _cbBaud.Text = _m.RigctldBaud.ToString(CultureInfo.InvariantCulture);
        Pick(_cbStop, _m.RigctldStopBits);
        Pick(_cbHs, _m.RigctldHandshake);
        Pick(_cbDtr, _m.RigctldDtr);
        Pick(_cbRts, _m.RigctldRts);
        // Data bits and parity each have one entry, so index 0 is the only choice.
        _cbData.SelectedIndex = 0;
        _cbParity.SelectedIndex = 0;
        _cbPoll.Text = StoredUi.Show(_m.PollMs);
        _cbGap.Text = StoredUi.Show(_m.MinGap);
        _cbModePoll.Text = StoredUi.Show(_m.ModePoll);
        Pick(_cbFreqOnly, StoredUi.Show(_m.FreqOnly));
        _numPitch.Value = Math.Clamp(_m.CwPitchHz, 200, 1200);
        _cbDisplay.SelectedIndex = _m.CwDisplay == "Bfo" ? 1 : 0;
        _chkRev.Checked = _m.CwReverse;
        Pick(_cbSetMode, StoredUi.Show(_m.SetMode));
        // Any clamped length other than 7 shows as 6.
        _cbTagLen.SelectedIndex = CivTagProtocol.ClampLen(_s.CivTagLength) == 7 ? 1 : 0;
        _chkTicker.Checked = _s.ParagonTickerEnabled;
        _rHost.Text = _m.RigctldHost;
        _rPort.Value = Math.Clamp(_m.RigctldPort, 1, 65535);
        _rAuto.Checked = _m.RigctldAutoStart;
        _rPath.Text = _m.RigctldPath;
        _rTimeout.Text = StoredUi.Show(_m.RigctldTimeout);
        _rRetry.Text = StoredUi.Show(_m.RigctldRetry);
        _rPost.Text = StoredUi.Show(_m.RigctldPostWriteDelay);
        _dHost.Text = _m.DxLabHost;
        _dPort.Value = Math.Clamp(_m.DxLabPort, 1, 65535);
        // UpdateEnabled may write a status text; the lost-Paragon message comes after it so it is
        // the one left visible.
        UpdateEnabled();
        if (lostParagon)
        {
            _status.Text = "Direct Paragon is disabled (firmware civ1 = CI-V): choose rigctld with model 3013 (IC-718), baud rate as set on the Paragon.";
        }
    }

    private void Store()
    {
        var mode = _cbMode.SelectedIndex;
        _m.Backend = mode == 3 ? "Paragon" : mode == 2 ? "DXLab" : mode == 1 ? "rigctld" : "None";
        // Only the port of the current mode is taken from the combo; the other entry was already
        // saved by SwapPort when the mode changed.
        if (Paragon) _parPort = _cbPort.Text.Trim(); else _rigPort = _cbPort.Text.Trim();
        var mod = _model == 16009 ? 1 : _model;
        // The chosen number is kept in RigctldOtherModel, which the constructor uses when the
        // stored model is 16009.
        if (mod != 16009) _s.RigctldOtherModel = mod;
        // Display builds the stored model text from the number and the current catalogue.
        _m.RigctldModel = HamlibModels.Display(mod, _rigs);
        _m.RigctldComPort = _rigPort;
        // In Paragon mode the combo holds the fixed 1200, so the rigctld baud is left unchanged.
        // Text that does not parse, or is zero or negative (e.g. "abc", "0"), also keeps the
        // previous value.
        if (!Paragon && int.TryParse(_cbBaud.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var baud) && baud > 0)
            _m.RigctldBaud = baud;
        _m.RigctldStopBits = _cbStop.Text;
        _m.RigctldHandshake = _cbHs.Text;
        _m.RigctldDtr = _cbDtr.Text;
        _m.RigctldRts = _cbRts.Text;
        _m.PollMs = StoredUi.Store(_cbPoll.Text);
        _m.MinGap = StoredUi.Store(_cbGap.Text);
        _m.ModePoll = StoredUi.Store(_cbModePoll.Text);
        _m.FreqOnly = StoredUi.Store(_cbFreqOnly.Text);
        _m.CwPitchHz = (int)_numPitch.Value;
        // LoadValues checks only for "Bfo", so every other stored value, including "Traeger",
        // shows as Carrier.
        _m.CwDisplay = _cbDisplay.SelectedIndex == 1 ? "Bfo" : "Traeger";
        _m.CwReverse = _chkRev.Checked;
        _m.SetMode = StoredUi.Store(_cbSetMode.Text);
        _m.RigctldHost = _rHost.Text.Trim();
        _m.RigctldPort = (int)_rPort.Value;
        _m.RigctldAutoStart = _rAuto.Checked;
        _m.RigctldPath = _rPath.Text;
        _m.RigctldTimeout = StoredUi.Store(_rTimeout.Text);
        _m.RigctldRetry = StoredUi.Store(_rRetry.Text);
        _m.RigctldPostWriteDelay = StoredUi.Store(_rPost.Text);
        _m.DxLabHost = _dHost.Text.Trim();
        _m.DxLabPort = (int)_dPort.Value;
        SettingsDialog.ApplyModel(_m, _s);
        _s.ParagonComPort = _parPort;
        // Index 1 stores 7, anything else 6.
        _s.CivTagLength = _cbTagLen.SelectedIndex == 1 ? 7 : 6;
        _s.ParagonTickerEnabled = _chkTicker.Checked;
    }

    // Switching between Paragon and other devices: the respective COM port stays, own entry each.
    private void SwapPort()
    {
        // isP tells whether the port currently shown belongs to the Paragon entry.
        var isP = _shownMode == 3;
        // If the move neither enters nor leaves Paragon (e.g. none to rigctld to DXLab), both use
        // _rigPort, so only the shown mode is updated.
        if (isP == Paragon)
        {
            _shownMode = _cbMode.SelectedIndex;
            return;
        }

        // Example: rigctld to Paragon saves the combo text into _rigPort and then shows _parPort;
        // the reverse saves into _parPort.
        if (isP) _parPort = _cbPort.Text.Trim(); else _rigPort = _cbPort.Text.Trim();
        _shownMode = _cbMode.SelectedIndex;
        FillPorts(Paragon ? _parPort : _rigPort);
        // Leaving Paragon restores the stored rigctld baud in place of the 1200 that UpdateEnabled
        // wrote. It restores the stored value, not any unsaved edit.
        if (isP) _cbBaud.Text = _m.RigctldBaud.ToString(CultureInfo.InvariantCulture);
    }

    private void UpdateEnabled()
    {
        var mode = _cbMode.SelectedIndex; // 0 none, 1 rigctld, 2 DXLab, 3 Paragon
        var rigctld = mode == 1;
        _search.Enabled = _list.Enabled = rigctld;
        // In Paragon mode the interface group stays enabled for port, DTR and RTS, while baud,
        // stop bits and handshake are disabled below.
        _gIf.Enabled = rigctld || Paragon;
        _gPoll.Enabled = rigctld || Paragon;
        _gTune.Enabled = mode != 0;
        // The status message set here and the model-3013 one below exclude each other, since the
        // latter needs mode 1.
        if (Paragon)
        {
            // Direct Paragon: fixed 1200 Bd, 8N1.
            _cbBaud.Text = "1200";
            _status.Text = "Direct Paragon: 1200 Bd 8N1 fixed; the callsign appears on the display only when the Paragon AUX display is set to TAG.";
        }

        _gRig.Enabled = mode == 1;
        _gDx.Enabled = mode == 2;
        _cbBaud.Enabled = _cbStop.Enabled = _cbHs.Enabled = rigctld;
        _cbModePoll.Enabled = _cbFreqOnly.Enabled = rigctld;
        // Presets can be applied only under rigctld and only for a model that has an entry.
        _btnPreset.Enabled = rigctld && Presets.ContainsKey(_model);
        _btnTest.Enabled = mode != 0;
        // TAG length and ticker only apply under rigctld model 3013.
        _cbTagLen.Enabled = rigctld && _model == 3013;
        _chkTicker.Enabled = rigctld && _model == 3013;
        if (rigctld && _model == 3013)
        {
            _status.Text = "Model 3013 (IC-718): on a Paragon with firmware civ1, RENRERA sets the callsign (TAG) via rigctld send_raw (CI-V 7E) – only when the Paragon display is set to TAG.";
        }
    }

    private void ApplyPreset()
    {
        // Reached from the preset button or the list. The button is disabled for models without
        // presets, but this message covers other calls.
        if (!Presets.TryGetValue(_model, out var p))
        {
            _status.Text = "No presets are stored for this device – enter the values from the device manual.";
            return;
        }

        _cbBaud.Text = p.Baud.ToString(CultureInfo.InvariantCulture);
        Pick(_cbStop, p.Stop);
        Pick(_cbHs, p.Handshake);
        // The poll box is editable, so its text is set directly; stop bits and handshake are fixed
        // lists and go through Pick.
        _cbPoll.Text = p.Poll;
        _cbData.SelectedIndex = 0; // 8
        _cbParity.SelectedIndex = 0; // none
        _status.Text = $"Presets entered: {p.Baud} Bd, 8 data bits, no parity, {p.Stop} stop bit(s), handshake {p.Handshake}, poll {p.Poll}.";
    }

    private void FillList()
    {
        // Matching is a case-insensitive substring test on Rig.ToString; empty or blank search
        // shows everything.
        var q = _search.Text.Trim();
        var shown = _rigs.Where(r => r.Number != 16009 &&
                                     (q.Length == 0 || r.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)));
        _list.BeginUpdate();
        _list.Items.Clear();
        // At most 2000 matches are listed.
        foreach (var r in shown.Take(2000))
        {
            _list.Items.Add(r);
        }

        // Show an unknown legacy/type number so the selection stays visible.
        if (_rigs.All(r => r.Number != _model))
        {
            _list.Items.Insert(0, new Rig(_model, "Hamlib model", _model.ToString(CultureInfo.InvariantCulture)));
        }

        for (var i = 0; i < _list.Items.Count; i++)
        {
            if (((Rig)_list.Items[i]).Number == _model)
            {
                // Setting SelectedIndex fires the list handler, which returns at once because the
                // number already equals _model.
                _list.SelectedIndex = i;
                break;
            }
        }

        _list.EndUpdate();
    }

    private void FillPorts(string current)
    {
        // Sorted by length, then name, so e.g. COM10 follows COM9;
        // a current entry that is not available yet stays listed so it is not lost.
        var ports = SerialPort.GetPortNames().OrderBy(p => p.Length).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        if (!string.IsNullOrWhiteSpace(current) && !ports.Contains(current, StringComparer.OrdinalIgnoreCase))
        {
            ports.Insert(0, current);
        }

        _cbPort.Items.Clear();
        _cbPort.Items.AddRange(ports.Cast<object>().ToArray());
        // The text is set even when empty or not in the list, so an editable box always shows the
        // remembered port.
        _cbPort.Text = current;
    }

    private async Task TestAsync()
    {
        var live = _liveStatus?.Invoke(); // running control owns the port: show its state instead of probing
        if (live != null) { _status.Text = "Control running: " + live; return; }
        _btnTest.Enabled = false;
        _status.Text = "testing …";
        var mode = _cbMode.SelectedIndex;
        // DXLab uses its own host and port, rigctld its own; the Paragon test ignores both.
        var host = mode == 2 ? _dHost.Text.Trim() : _rHost.Text.Trim();
        var port = mode == 2 ? (int)_dPort.Value : (int)_rPort.Value;
        var comPort = _cbPort.Text.Trim();
        // Any DTR/RTS text other than "OFF" (case-insensitive) counts as on.
        var dtr = !string.Equals(_cbDtr.Text, "OFF", StringComparison.OrdinalIgnoreCase);
        var rts = !string.Equals(_cbRts.Text, "OFF", StringComparison.OrdinalIgnoreCase);
        try
        {
            // All control values are read above on the UI thread, because the probe runs on a pool
            // thread. Mode 0 never reaches here since the button is disabled, so the last branch
            // is the DXLab case.
            _status.Text = await Task.Run(() => mode == 3
                ? TestParagon(comPort, dtr, rts)
                : mode == 1
                    ? TestRigctld(host, port)
                    : TestTcp(host, port));
        }
        catch (Exception ex)
        {
            _status.Text = "Test failed: " + ex.Message;
        }
        finally
        {
            // The dialog may have closed during the await, so the button is only touched if it
            // still exists.
            if (!IsDisposed) _btnTest.Enabled = true;
        }
    }

    // Direct Paragon: status request '\' is answered by a 30-byte frame.
    internal static string TestParagon(string port, bool dtr, bool rts)
    {
        if (port.Length == 0) return "No COM port entered.";
        // The using declaration closes the serial link on every return path, including failed
        // opens.
        using var link = new SerialPortLink(port, dtr, rts);
        try { link.Open(); }
        catch (Exception ex) { return $"{port} cannot be opened ({ex.Message}) – in use?"; }
        try
        {
            // Stale input is dropped so the 30-byte reply starts at buf[0].
            link.DiscardInput();
            link.Write((byte)'\\');
            var buf = new byte[30];
            var got = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Reads until 30 bytes arrive or 1500 ms pass in total. Each Read gets the remaining
            // time, at least 1 ms; e.g. after 900 ms the next read waits up to 600 ms.
            while (got < buf.Length && sw.ElapsedMilliseconds < 1500)
                got += link.Read(buf, got, buf.Length - got,
                    Math.Max(1, (int)(1500 - sw.ElapsedMilliseconds)));
            if (got < buf.Length) return got == 0 ? $"{port}: no reply to '\\' (Paragon off? cable?)" : $"{port}: only {got} of 30 bytes";
            // A null result from Parse means the frame was not recognised, so the raw bytes are
            // shown in hex.
            var status = ParagonStatus.Parse(buf);
            return status is null
                ? $"{port}: reply unreadable ({CivTagProtocol.Hex(buf)})"
                : $"{port}: Paragon answers – {status.Describe()}, AUX {(status.TagActive ? "TAG (bit 0 set)" : "not TAG")}";
        }
        catch (IOException ex) { return $"{port}: {ex.Message}"; }
    }

    internal static string TestRigctld(string host, int port)
    {
        using var tcp = new TcpClient();
        // Waits at most 1500 ms for the connect; Wait returns false on timeout, while a refused
        // connect throws, and TestAsync reports that exception.
        if (!tcp.ConnectAsync(host, port).Wait(1500))
        {
            return $"rigctld {host}:{port} unreachable (is rigctld running? “Start automatically” takes effect after OK)";
        }

        var ns = tcp.GetStream();
        // A Read that exceeds 3000 ms throws an IOException, which TestAsync also turns into a
        // status text.
        ns.ReadTimeout = 3000;
        var q = Encoding.ASCII.GetBytes("f\n");
        ns.Write(q, 0, q.Length);
        var buf = new byte[256];
        // A single Read is taken, so the reply can be partial; only its first line is parsed.
        var n = ns.Read(buf, 0, buf.Length);
        var reply = Encoding.ASCII.GetString(buf, 0, n).Trim();
        // The first line is read as hertz: 14025000 becomes "14025.00 kHz"; anything non-numeric
        // is shown as received.
        return long.TryParse(reply.Split('\n')[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
            out var hz)
            ? $"rigctld replies – {hz / 1000.0:0.00} kHz"
            : $"rigctld replies: “{reply}”";
    }

    /// <summary>
    /// Only the TCP connect is tested here; no data is exchanged.
    /// </summary>
    internal static string TestTcp(string host, int port)
    {
        using var tcp = new TcpClient();
        return tcp.ConnectAsync(host, port).Wait(1500)
            ? $"{host}:{port} available (Commander)"
            : $"{host}:{port} unreachable (is Commander running?)";
    }

    /// <summary>
    /// Editable boxes use DropDown and accept free text; the others use DropDownList and allow only
    /// listed items.
    /// </summary>
    private static ComboBox Combo(string[] items, bool editable, int width)
    {
        var cb = new ComboBox
        {
            DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
            Width = width
        };
        cb.Items.AddRange(items.Cast<object>().ToArray());
        return cb;
    }

    // Selects the shown form of a stored value, else the raw value; editable boxes take the text, lists fall back to the first entry.
    private static void Pick(ComboBox cb, string? v)
    {
        // Example: an empty string matches nothing here or in the raw lookup, so an editable box
        // shows empty text while a fixed list selects its first entry.
        var shown = string.IsNullOrEmpty(v) ? v : StoredUi.Show(v);
        var i = shown == null ? -1 : cb.Items.IndexOf(shown);
        if (i < 0 && v != null) i = cb.Items.IndexOf(v);
        if (i >= 0)
        {
            cb.SelectedIndex = i;
            return;
        }

        if (cb.DropDownStyle != ComboBoxStyle.DropDownList)
        {
            cb.Text = shown ?? v ?? "";
            return;
        }

        if (cb.Items.Count > 0) cb.SelectedIndex = 0;
    }

    private static Label L(string t) =>
        new() { Text = t, AutoSize = true, Padding = new Padding(0, 5, 0, 0), Margin = new Padding(3, 0, 3, 0) };

    /// <summary>
    /// WrapContents off keeps each row on a single line, and AutoSize lets the row grow to fit its
    /// controls.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] c)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 1, 0, 1) };
        row.Controls.AddRange(c);
        return row;
    }

    private static FlowLayoutPanel Column() =>
        new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0, 0, 8, 0)
        };

    private static GroupBox Group(string title, params Control[] c)
    {
        var inner = Column();
        // The inner column sits below the title so the group's AutoSize follows the rows (a
        // docked column keeps Mono's group box at its first size).
        inner.Location = new Point(6, 18);
        inner.Controls.AddRange(c);
        return new GroupBox
        {
            Text = title,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(6, 4, 6, 6),
            Margin = new Padding(0, 0, 0, 6),
            Controls = { inner }
        };
    }
}
