/*
 * Lets the user set the SDR-IQ ADC clock for a device serial number, either derived from a known
 * reference and its measured frequency or typed in by hand, and saves it in the app settings under
 * that serial. The constructor reads the clock currently stored for the serial as the base and
 * loads the stored previous value. The compute, previous and nominal buttons only fill the manual
 * field and the result text. Only Apply goes through TryCommit, which checks the range and the
 * measurement confirmation before it writes the clock and saves the settings.
 */
using System.Drawing;
using System.Windows.Forms;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sdr;

namespace DaldeLia.App;

/// <summary>SDR-IQ ADC clock calibration: the clock is computed from a known reference and its measured frequency, or entered by hand, and stored per device serial number.</summary>
internal sealed class SdrIqCalDialog : Form {
    private readonly TextBox _id = new() { Width = 160 };
    private readonly NumericUpDown _refHz = new() { Minimum = 1000, Maximum = 33333333, DecimalPlaces = 0, Increment = 1, ThousandsSeparator = true, Width = 140 };
    private readonly NumericUpDown _measHz = new() { Minimum = 1000, Maximum = 33333333, DecimalPlaces = 0, Increment = 1, ThousandsSeparator = true, Width = 140 };
    private readonly NumericUpDown _manual = new() { Minimum = 66533334, Maximum = 66800000, DecimalPlaces = 0, Increment = 1, ThousandsSeparator = true, Width = 140 };
    private readonly CheckBox _confirm = new() { Text = "Measured at 1 Hz, not rounded from the spot and no CW pitch", AutoSize = true };
    private readonly Label _result = new() { AutoSize = true, MaximumSize = new Size(480, 0) };
    private readonly AppSettings _settings;
    /// <summary>
    /// Clock held for the serial when the dialog opened. It is the base for ShowComputed and the
    /// reference that TryCommit uses to tell whether anything was changed.
    /// </summary>
    private readonly uint _told;
    /// <summary>
    /// Falls back to the nominal clock when no previous value is stored or the stored one fails
    /// IsPlausible.
    /// </summary>
    private readonly uint _previous;

    public SdrIqCalDialog(AppSettings s, string? identity) {
        _settings = s;
        Text = "SDR-IQ frequency calibration"; Icon = AppIcon.Get();
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(10);
        // An explicit identity wins, then the last used serial, then an empty string.
        _id.Text = identity ?? s.SdrIqLastSerial ?? "";
        _told = s.SdrIqInitialClock(_id.Text);
        _previous = s.SdrIqCalFor(_id.Text)?.PreviousAdcClockHz is { } pv && SdrIqCalibration.IsPlausible(pv) ? pv : 66666667u;
        // Reference and measurement start equal, so untouched fields give a ratio of 1 and
        // TryCommit sees them as unchanged.
        _manual.Value = _told; _refHz.Value = 10_000_000; _measHz.Value = 10_000_000;

        var tl = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        // Each call fills both columns of one row: the label on the left and the control on the
        // right.
        void Row(string label, Control c) { tl.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }); tl.Controls.Add(c); }
        Row("Device (serial number):", _id);
        Row("Known reference (Hz):", _refHz);
        Row("Measured frequency (Hz):", _measHz);
        Row("ADC clock, manual (Hz):", _manual);
        tl.Controls.Add(_confirm); tl.SetColumnSpan(_confirm, 2);
        tl.Controls.Add(_result); tl.SetColumnSpan(_result, 2);
        var calc = new Button { Text = "Compute clock", AutoSize = true };
        var apply = new Button { Text = "Apply", DialogResult = DialogResult.OK, Width = 110 };
        var prev = new Button { Text = "Previous value", AutoSize = true };
        var def = new Button { Text = "Nominal clock", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90 };
        calc.Click += (_, _) => ShowComputed();
        prev.Click += (_, _) => { _manual.Value = _previous; _result.Text = Describe(_previous, "previous value, not yet written"); };
        def.Click += (_, _) => { _manual.Value = 66666667; _result.Text = Describe(66666667u, "nominal clock, not yet written"); };
        // Apply carries DialogResult.OK, which would close the dialog. Resetting it to None on a
        // failed commit keeps the dialog open so the message in _result can be read.
        apply.Click += (_, _) => { if (!TryCommit()) DialogResult = DialogResult.None; };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { calc, apply, prev, def, cancel });
        tl.Controls.Add(buttons); tl.SetColumnSpan(buttons, 2);
        Controls.Add(tl);
        CancelButton = cancel;
        _result.Text = Describe(_told, "now saved or nominal clock");
    }

    private void ShowComputed() {
        // Returns null together with a message when the inputs are rejected. Example: base
        // 66,666,667 Hz, reference 10,000,000 and measurement 10,000,100 gives about 66,666,000
        // Hz, which lands in the manual field.
        var c = SdrIqCalibration.ClockFromReference(_told, (double)_refHz.Value, (double)_measHz.Value, _confirm.Checked, out string msg);
        if (c is null) { _result.Text = msg; return; }
        _manual.Value = c.Value;
        _result.Text = Describe(c.Value, "computed: previous clock × reference / measurement");
    }

    private bool TryCommit() {
        uint hz = (uint)_manual.Value;
        if (!SdrIqCalibration.IsPlausible(hz)) { _result.Text = "Clock outside the allowed range."; return false; }
        double r = (double)_refHz.Value, m = (double)_measHz.Value;
        // The coarse or pitch-offset check is skipped in three cases: the manual clock still
        // equals _told while reference equals measurement, the confirm box is ticked, or the
        // nominal clock is being written. Otherwise a suspicious measurement blocks the commit.
        if (!(_manual.Value == _told && r == m) && (SdrIqCalibration.LooksCoarse(r, m) || SdrIqCalibration.LooksLikePitchOffset(r, m)) && !_confirm.Checked && hz != 66666667u) {
            _result.Text = "Please confirm the measurement at 1 Hz. Nothing is derived from a spot or a pitch.";
            return false;
        }
        // The trimmed serial is stored first so that the clock is saved under that exact key. Save
        // then persists both values.
        _settings.SdrIqLastSerial = _id.Text.Trim();
        _settings.SdrIqStoreClock(_settings.SdrIqLastSerial, hz);
        _settings.Save();
        return true;
    }

    /// <summary>
    /// The ppm format shows a sign with one decimal for positive and negative values and a plain 0
    /// for zero.
    /// </summary>
    private static string Describe(uint hz, string how)
        => $"ADC clock {hz} Hz ({SdrIqCalibration.Ppm(hz):+0.0;-0.0;0} ppm versus the nominal clock {66666667u} Hz), {how}. "
           + "The value is sent as 0x00B0 at every start of the SDR-IQ, before the frequency is set.";
}
