/*
 * Loads the RTL-SDR settings from AppSettings into a self-sizing form and writes them back only
 * when the caller calls ApplyTo, typically after OK. Values are clamped into the control ranges. A
 * stored gain is snapped to the nearest entry of RtlSdrSource.R820tGains. Gain list item 0 means
 * automatic and is stored as -1. Item i maps to R820tGains[i-1], in tenths of a dB.
 */
using System.Globalization;
using System.Windows.Forms;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sources;

namespace DaldeLia.App;

/// <summary>
/// Settings for the RTL-SDR source: an external mixer/upconverter in front of the
/// stick is configured as the LO offset (0 = direct). Writes back into AppSettings —
/// the caller applies.
/// </summary>
internal sealed class RtlSdrDialog : Form
{
    readonly NumericUpDown _lo;
    readonly ComboBox _dir;
    readonly NumericUpDown _ppm;
    readonly ComboBox _gain;

    public RtlSdrDialog(AppSettings s)
    {
        Text = "RTL-SDR";
        Icon = AppIcon.Get();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);

        // Six decimal places in MHz give 1 Hz resolution over 0 to 2000 MHz.
        _lo = new NumericUpDown { DecimalPlaces = 6, Minimum = 0, Maximum = 2000, Increment = 1, Width = 120, ThousandsSeparator = false };
        _dir = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _dir.Items.AddRange(new object[] { "HF + LO (upconverter, default)", "LO − HF (spectrum mirrored)" });
        _ppm = new NumericUpDown { Minimum = -200, Maximum = 200, DecimalPlaces = 2, Increment = 0.01M, Width = 80 };
        _gain = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        _gain.Items.Add("Automatic");
        // Gains are stored in tenths of a dB and formatted with en-US culture so a point is always
        // used, e.g. 496 becomes "49.6 dB".
        foreach (int g in RtlSdrSource.R820tGains)
            _gain.Items.Add((g / 10.0).ToString("0.0", CultureInfo.GetCultureInfo("en-US")) + " dB");

        // Clamped because NumericUpDown throws for values outside its range.
        _lo.Value = (decimal)Math.Clamp(s.RtlLoOffsetMHz, 0, 2000);
        _dir.SelectedIndex = s.RtlLoMinusRf ? 1 : 0;
        // Rounded to the two decimal places the control shows before clamping.
        _ppm.Value = (decimal)Math.Clamp(Math.Round(s.RtlPpm, 2), -200, 200);
        int gi = 0;
        // A negative stored gain selects Automatic. Otherwise the closest table entry wins, and on
        // a tie the earlier entry is kept because the comparison is strict.
        if (s.RtlGainTenthDb >= 0)
        {
            int best = 0;
            for (int i = 0; i < RtlSdrSource.R820tGains.Length; i++)
                if (Math.Abs(RtlSdrSource.R820tGains[i] - s.RtlGainTenthDb) <
                    Math.Abs(RtlSdrSource.R820tGains[best] - s.RtlGainTenthDb))
                    best = i;
            // Shifted by one because item 0 is Automatic.
            gi = best + 1;
        }

        _gain.SelectedIndex = gi;

        var t = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };

        // Adds the label and then the control, so each pair fills one row of the two-column table.
        void Row(string label, Control c)
        {
            var lbl = new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) };
            t.Controls.Add(lbl);
            t.Controls.Add(c);
        }

        Row("Mixer offset (LO, MHz):", _lo);
        Row("Mix direction:", _dir);
        Row("Frequency correction (ppm):", _ppm);
        Row("Tuner gain:", _gain);
        var hint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Padding = new Padding(0, 8, 0, 8),
            Text = "Offset 0 = direct receive (R820T: 24 … 1766 MHz, e.g. 2 m). "
                 + "With an offset (mixer/upconverter), 0.1 … 30 MHz is possible; the stick is then tuned to HF + LO (or LO − HF). "
                 + "Display, spots, and CAT always use the true frequency.",
        };
        // The hint and the button row span both columns.
        t.Controls.Add(hint);
        t.SetColumnSpan(hint, 2);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 80 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        // With right-to-left flow, Cancel is added first and sits rightmost, and OK lands to its
        // left.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        t.Controls.Add(buttons);
        t.SetColumnSpan(buttons, 2);
        Controls.Add(t);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public void ApplyTo(AppSettings s)
    {
        s.RtlLoOffsetMHz = (double)_lo.Value;
        s.RtlLoMinusRf = _dir.SelectedIndex == 1;
        s.RtlPpm = (double)_ppm.Value;
        // Inverse of the constructor mapping: index 0, or -1 with nothing selected, stores -1 for
        // automatic. Any other index reads R820tGains at index minus one.
        s.RtlGainTenthDb = _gain.SelectedIndex <= 0 ? -1 : RtlSdrSource.R820tGains[_gain.SelectedIndex - 1];
    }
}
