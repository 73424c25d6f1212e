/*
 * Builds a fixed-layout settings form for the RSP1 family and fills its controls from a starting
 * Rsp1Options, clamping values into each control's range. The selected model decides which LNA
 * attenuation table is listed and whether the notch and bias-T boxes are enabled. After
 * construction, every control change runs Changed, which refreshes the total-reduction label and
 * hands a freshly built Options object to the live callback. The _init flag keeps the callback
 * silent during setup. Closing without OK sends the original options back through the callback.
 * After OK the caller reads Model and Options.
 */
using DaldeLia.Core.Sources;

namespace DaldeLia.App;

/// <summary>
/// Configuration for the SDRplay RSP1, RSP1A and RSP1B. Changes are passed to the
/// live callback while the dialog is open.
/// </summary>
internal sealed class Rsp1Dialog : Form
{
    readonly ComboBox _model;
    readonly ComboBox _lna;
    readonly NumericUpDown _gain;
    readonly Label _total;
    readonly ComboBox _agc;
    readonly NumericUpDown _setPoint;
    readonly CheckBox _rfNotch;
    readonly CheckBox _dabNotch;
    readonly CheckBox _biasT;
    readonly Label _onlyA;
    readonly double _rfHz;
    readonly bool _modelFixed;
    readonly Action<Rsp1Options>? _live;
    readonly Rsp1Options _original;
    /// <summary>
    /// Stays true until the constructor has set every value and wired every handler. Changed checks
    /// it to stay silent, and FormClosed checks it too.
    /// </summary>
    bool _init = true;

    /// <summary>
    /// Places a label in the left column, 4 px lower than the control on the same row so the texts
    /// line up.
    /// </summary>
    static Label Label(string v, int top) => new()
    {
        Left = 12,
        Top = top + 4,
        Width = 150,
        Text = v,
    };

    public Rsp1Dialog(Rsp1Options options, Rsp1Model? model, bool modelFixed, double rfHz,
        Action<Rsp1Options>? live)
    {
        _rfHz = rfHz;
        _modelFixed = modelFixed;
        _live = live;
        _original = options;

        Text = "RSP1 / RSP1A / RSP1B";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(500, 400);

        _model = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        _lna = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _gain = new NumericUpDown { Minimum = 20, Maximum = 59, Width = 70 };
        _total = new Label { AutoSize = true };
        _agc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        _setPoint = new NumericUpDown { Minimum = -72, Maximum = -20, Width = 70 };
        _rfNotch = new CheckBox { Text = "Broadcast notch (MW/FM)", AutoSize = true };
        _dabNotch = new CheckBox { Text = "DAB-Notch", AutoSize = true };
        _biasT = new CheckBox { Text = "Bias-T (phantom power at the antenna socket)", AutoSize = true };
        _onlyA = new Label { AutoSize = false, Width = 470, Height = 32, ForeColor = SystemColors.GrayText };

        var info = new Label
        {
            Left = 12,
            Top = 10,
            Width = 476,
            Height = 46,
            Text = "Uses the SDRplay API installed on this PC (sdrplay_api.dll, not part of RENRERA-Skimmer). " +
                   $"Device 2 MHz, filter 200 kHz, RENRERA-Skimmer decimates to 100 kHz. Table for {rfHz / 1e6:0.###} MHz.",
        };

        int y = 62;
        var lblModel = Label("Model", y);
        _model.Left = 170;
        _model.Top = y;
        foreach (var m in new[] { Rsp1Model.Rsp1, Rsp1Model.Rsp1A, Rsp1Model.Rsp1B })
            _model.Items.Add(Rsp1Models.Name(m));
        // A null or unrecognised model falls back to index 0. This order must match the Items
        // added above and the Model property.
        _model.SelectedIndex = model switch
        {
            Rsp1Model.Rsp1B => 2,
            Rsp1Model.Rsp1A => 1,
            _ => 0,
        };
        _model.Enabled = !modelFixed;
        var hint = new Label
        {
            Left = 290,
            Top = y + 4,
            Width = 200,
            ForeColor = SystemColors.GrayText,
            Text = modelFixed ? "detected" : "for the table only; detected at start",
        };

        y += 32;
        var lblLna = Label("LNA state", y);
        _lna.Left = 170;
        _lna.Top = y;

        y += 32;
        var lblGain = Label("IF reduction (dB)", y);
        _gain.Left = 170;
        _gain.Top = y;
        // NumericUpDown throws when given a value outside its range of 20 to 59, so the stored
        // value is clamped first.
        _gain.Value = Rsp1Models.ClampGain(options.GainReduction);
        _total.Left = 250;
        _total.Top = y + 4;

        y += 32;
        var lblAgc = Label("SDRplay-AGC", y);
        _agc.Left = 170;
        _agc.Top = y;
        _agc.Items.AddRange(new object[] { "Off", "5 Hz", "50 Hz", "100 Hz" });
        // The index order must match the Items list and the mapping in Options. Any other value
        // shows as Off.
        _agc.SelectedIndex = options.Agc switch
        {
            SdrPlayAgc.Hz5 => 1,
            SdrPlayAgc.Hz50 => 2,
            SdrPlayAgc.Hz100 => 3,
            _ => 0,
        };
        var lblSetPoint = new Label { Left = 290, Top = y + 4, Width = 70, Text = "Target dBFS" };
        _setPoint.Left = 362;
        _setPoint.Top = y;
        // Clamped to the -72 to -20 range of the control, which rejects anything outside it.
        _setPoint.Value = Math.Clamp(options.AgcSetPointDbfs, -72, -20);

        y += 28;
        var gainHint = new Label
        {
            Left = 12,
            Top = y,
            Width = 476,
            Height = 32,
            ForeColor = SystemColors.GrayText,
            Text = "Recommendation Off: RENRERA-Skimmer controls the level digitally itself, levels across the whole span "
                + "stay comparable. With AGC the API sets the IF reduction itself.",
        };

        y += 38;
        _rfNotch.Left = 12;
        _rfNotch.Top = y;
        _rfNotch.Checked = options.RfNotch;
        _dabNotch.Left = 250;
        _dabNotch.Top = y;
        _dabNotch.Checked = options.DabNotch;
        y += 26;
        _biasT.Left = 12;
        _biasT.Top = y;
        _biasT.Checked = options.BiasT;
        y += 26;
        _onlyA.Left = 12;
        _onlyA.Top = y;
        y += 40;

        var ok = new Button { Text = "OK", Left = 316, Top = y, Width = 80, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 404, Top = y, Width = 84, DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;
        // The height follows the final y. Traced: 62+32+32+32+28+38+26+26+40 gives 316, so the
        // client area is 500 by 352.
        ClientSize = new Size(500, y + 36);

        Controls.AddRange(new Control[]
        {
            info, lblModel, _model, hint,
            lblLna, _lna,
            lblGain, _gain, _total,
            lblAgc, _agc, lblSetPoint, _setPoint,
            gainHint,
            _rfNotch, _dabNotch, _biasT, _onlyA,
            ok, cancel,
        });

        var tips = TipGuard.Attach(new ToolTip(), this);
        tips.SetToolTip(_lna, "LNA state: higher = more attenuation before the mixer (against overload from strong signals).\nThe dB values come from the SDRplay API documentation 3.15 table for model and frequency.");
        tips.SetToolTip(_gain, "IF gain reduction gRdB, 20…59 dB: higher = less gain.");
        tips.SetToolTip(_biasT, "Turn on only if a preamp or an active antenna is to be powered over the coax cable.\nOtherwise leave it off.");

        // Runs after the model index is set, because the LNA table depends on Model. A stored
        // state beyond the table is clamped to its last entry.
        FillLna(options.LnaState);
        UpdateEnables();

        // A model change rebuilds the LNA list and keeps the current state index, clamped if the
        // new table is shorter.
        _model.SelectedIndexChanged += (_, _) => { FillLna(_lna.SelectedIndex); UpdateEnables(); Changed(); };
        _lna.SelectedIndexChanged += (_, _) => Changed();
        _gain.ValueChanged += (_, _) => Changed();
        _agc.SelectedIndexChanged += (_, _) => { UpdateEnables(); Changed(); };
        _setPoint.ValueChanged += (_, _) => Changed();
        foreach (var cb in new[] { _rfNotch, _dabNotch, _biasT })
            cb.CheckedChanged += (_, _) => Changed();

        // Closing without OK hands the original settings back to the live preview.
        FormClosed += (_, _) =>
        {
            // Restores the original only when the dialog was not confirmed, a callback exists and
            // construction has finished.
            if (DialogResult != DialogResult.OK && _live is not null && !_init)
                _live(_original);
        };
        _init = false;
        // Called directly because Changed returns early while _init was set, so the label would
        // otherwise stay empty.
        UpdateTotal();
    }

    /// <summary>
    /// Mirrors the index order used when filling _model.
    /// </summary>
    public Rsp1Model Model => _model.SelectedIndex switch
    {
        1 => Rsp1Model.Rsp1A,
        2 => Rsp1Model.Rsp1B,
        _ => Rsp1Model.Rsp1,
    };

    /// <summary>
    /// Builds a new object on every read. Math.Max turns a SelectedIndex of -1 (no selection) into
    /// LNA state 0. Disabled checkboxes still contribute their Checked state.
    /// </summary>
    public Rsp1Options Options =>
        new()
        {
            GainReduction = (int)_gain.Value,
            LnaState = Math.Max(0, _lna.SelectedIndex),
            Agc = _agc.SelectedIndex switch
            {
                1 => SdrPlayAgc.Hz5,
                2 => SdrPlayAgc.Hz50,
                3 => SdrPlayAgc.Hz100,
                _ => SdrPlayAgc.Off,
            },
            AgcSetPointDbfs = (int)_setPoint.Value,
            RfNotch = _rfNotch.Checked,
            DabNotch = _dabNotch.Checked,
            BiasT = _biasT.Checked,
        };

    /// <summary>
    /// Refills the LNA list from the table for the current model and frequency, then reselects keep
    /// clamped to the table. For example, keep 8 with a 7-entry table selects 6.
    /// </summary>
    void FillLna(int keep)
    {
        IReadOnlyList<int> table = Rsp1Models.LnaTable(Model, _rfHz);
        _lna.BeginUpdate();
        _lna.Items.Clear();
        for (int s = 0; s < table.Count; s++)
            _lna.Items.Add($"{s}  ({table[s]} dB attenuation)");
        _lna.EndUpdate();
        _lna.SelectedIndex = Math.Clamp(keep, 0, table.Count - 1);
    }

    /// <summary>
    /// Notch and bias-T boxes are enabled only where the model supports them. The set point is
    /// editable only with AGC on, and manual IF reduction only with AGC off.
    /// </summary>
    void UpdateEnables()
    {
        bool notch = Rsp1Models.HasNotchAndBiasT(Model);
        _rfNotch.Enabled = _dabNotch.Enabled = _biasT.Enabled = notch;
        _onlyA.Text = notch ? "" : "Notch filter and bias-T exist only on the RSP1A and RSP1B; the RSP1 does not have them.";
        _setPoint.Enabled = _agc.SelectedIndex > 0;
        _gain.Enabled = _agc.SelectedIndex == 0;
    }

    void UpdateTotal()
    {
        // The total is computed from the normalised copy, not from the raw control values.
        var cur = Options.Normalize(Model, _rfHz);
        _total.Text = _agc.SelectedIndex > 0
            ? "(IF is controlled by SDRplay AGC)"
            : $"total {Rsp1Models.TotalReduction(Model, _rfHz, cur.LnaState, cur.GainReduction)} dB reduction";
    }

    void Changed()
    {
        // Ignores events raised while the constructor is still setting values.
        if (_init)
            return;
        UpdateTotal();
        _live?.Invoke(Options);
    }
}
