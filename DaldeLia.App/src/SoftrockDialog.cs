/*
 * Edits the Softrock settings stored per capture device in a modal dialog. When a `SoftrockSource`
 * is running on the selected device, swap, DC and balance changes reach it at once through
 * `Apply`. Control events feed `LoadDevice` (reload from `AppSettings` on a device change),
 * `UpdateRange` and `UpdateTexts` (display only) and `Live` (apply). A `_loading` flag mutes the
 * device handler and `Live` while controls are filled from code. A 500 ms timer refreshes the I/Q
 * check label from the source's `LastCheck`, and `Estimate` copies its suggested balance into the
 * sliders; closing without OK restores the source's options captured at construction.
 */
using System.Globalization;
using DaldeLia.Core.Host;
using DaldeLia.Core.Sources;

namespace DaldeLia.App;

/// <summary>
/// Softrock setup (sound-card dialog): center frequency (LO), sample rate, I/Q swap, amplitude and
/// phase balance, DC filter. Settings are stored per capture device. The controls take effect
/// immediately on a running input; the live IQ check is shown below the controls, and a "Estimate"
/// button derives balance values from 4 s of receive.
/// </summary>
internal sealed class SoftrockDialog : Form
{
    /// <summary>Culture for all the dialog's textual output.</summary>
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");
    private readonly ComboBox _dev, _rate;
    private readonly NumericUpDown _lo;
    private readonly Label _range;
    private readonly CheckBox _swap;
    /// <summary>
    /// Both sliders hold hundredths: gain -300..300 means ±3.00 dB and phase -1000..1000 means
    /// ±10.00°, so every read divides by 100 and every write multiplies by 100.
    /// </summary>
    private readonly TrackBar _gain, _phase;
    private readonly Label _gainText, _phaseText;
    private readonly Button _reset, _estimate;
    private readonly CheckBox _dc;
    private readonly Label _check;
    private readonly ToolTip _tip;
    private readonly System.Windows.Forms.Timer _tick;
    private readonly IReadOnlyList<(int Index, string Name)> _devices;
    private readonly Func<int, List<int>> _rates;
    private readonly SoftrockSource? _live;
    /// <summary>
    /// Snapshot of the running source's options, put back by the FormClosed handler when the dialog
    /// is not closed with OK.
    /// </summary>
    private readonly SoftrockIqOptions? _liveOriginal;
    private readonly AppSettings _s;
    /// <summary>
    /// Set while values are written from code so that the device handler and `Live` do not react to
    /// each half-filled control; `LoadDevice` resets it in a finally block.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The dialog needs the list of capture devices (wave-in index + display name), a callback for
    /// the confirmed sample rates for a wave device, and optionally the running <see cref="SoftrockSource"/>
    /// (then a change takes effect immediately).
    /// </summary>
    public SoftrockDialog(AppSettings s, IReadOnlyList<(int Index, string Name)> devices,
        Func<int, List<int>> rates, SoftrockSource? live)
    {
        _s = s;
        _devices = devices;
        _rates = rates;
        _live = live;
        // Taken before any handler is attached, so it holds the source's state from before the
        // dialog changed anything.
        _liveOriginal = live?.Options;
        Text = "Softrock (sound card)";
        Icon = AppIcon.Get();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);

        _dev = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        foreach (var d in devices) _dev.Items.Add(d.Name);
        // The value is in kHz; three decimals give 1 Hz resolution while the arrows step by 1 kHz.
        // `LoadDevice` clamps stored values to the same 10 … 1,766,000 bounds.
        _lo = new NumericUpDown { DecimalPlaces = 3, Minimum = 10, Maximum = 1_766_000, Increment = 1, Width = 110, ThousandsSeparator = true };
        _rate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        _range = new Label { AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
        _swap = new CheckBox { Text = "Swap I/Q (left = Q, right = I; spectrum mirrored)", AutoSize = true };
        _gain = new TrackBar { Minimum = -300, Maximum = 300, TickFrequency = 50, SmallChange = 1, LargeChange = 10, Width = 260, AutoSize = false, Height = 30 };
        _phase = new TrackBar { Minimum = -1000, Maximum = 1000, TickFrequency = 100, SmallChange = 1, LargeChange = 20, Width = 260, AutoSize = false, Height = 30 };
        _gainText = new Label { AutoSize = true, Padding = new Padding(4, 6, 0, 0), Width = 80 };
        _phaseText = new Label { AutoSize = true, Padding = new Padding(4, 6, 0, 0), Width = 80 };
        _reset = new Button { Text = "Balance 0", AutoSize = true };
        _estimate = new Button { Text = "Estimate", AutoSize = true };
        _dc = new CheckBox { Text = "Remove DC offset (center peak at the LO frequency)", AutoSize = true };
        _check = new Label { AutoSize = true, MaximumSize = new Size(560, 0), Padding = new Padding(0, 6, 0, 0) };
        _tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 400 };
        _tick = new System.Windows.Forms.Timer { Interval = 500 };

        // Each `Add` call fills one row (label left, control right), so the order of the calls
        // below is the order of the rows.
        var t = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        void Add(string label, Control c)
        {
            t.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
            t.Controls.Add(c);
        }
        static FlowLayoutPanel Flow(Control[] cs)
        {
            var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            p.Controls.AddRange(cs);
            return p;
        }
        Add("Capture device:", _dev);
        Add("LO frequency (kHz):", Flow([_lo, _range]));
        Add("Sample rate (Hz):", _rate);
        Add("", _swap);
        Add("Amplitude (Q vs. I):", Flow([_gain, _gainText]));
        Add("Phase (Q vs. I):", Flow([_phase, _phaseText]));
        Add("", Flow([_reset, _estimate]));
        Add("", _dc);
        t.Controls.Add(_check); t.SetColumnSpan(_check, 2);
        var note = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Padding = new Padding(0, 8, 0, 8),
            Text =
                "The Softrock is not tuned via CAT: the LO frequency is fixed, RENRERA computes waterfall, spots, " +
                "and clicks relative to it. Receive is LO ± 0.45 × sample rate. Left = I, right = Q (16 bit). " +
                "In Windows choose 2 channels for the capture device and turn off the signal enhancements; " +
                "set the level there. Image balance: find a strong carrier and set the controls so that its " +
                "image on the other side of the LO is as weak as possible. “Estimate” computes a suggestion " +
                "from the last 4 seconds of receive (only with a running Softrock).",
        };
        t.Controls.Add(note); t.SetColumnSpan(note, 2);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 80 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };
        // With right-to-left flow the first added button sits rightmost, so Cancel ends up right
        // of OK.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        t.Controls.Add(buttons); t.SetColumnSpan(buttons, 2);
        Controls.Add(t);
        AcceptButton = ok;
        CancelButton = cancel;

        _tip.SetToolTip(_dev, "Windows capture device the Softrock is connected to (e.g. “Microphone”). It must provide 2 channels.\nThe settings are stored per device.");
        _tip.SetToolTip(_lo, "Center frequency (LO) of the Softrock in kHz, e.g. 7024. Fixed – RENRERA does not tune the Softrock.");
        _tip.SetToolTip(_rate, "Sound-card sample rate. 48000 Hz yields about LO ± 21.6 kHz. Higher rates appear here only if Windows confirms them for the device\n(2 channels, 16 bit).");
        _tip.SetToolTip(_swap, "If signals appear mirrored (above the LO shows below), swap I and Q. Takes effect immediately.");
        _tip.SetToolTip(_gain, "Amplitude balance: by how many dB the Q channel is stronger than I (±3 dB). Against image signals; takes effect immediately.");
        _tip.SetToolTip(_phase, "Phase balance: how many degrees Q deviates from 90° versus I (±10°). Against image signals; takes effect immediately.");
        _tip.SetToolTip(_reset, "Reset amplitude and phase to 0.");
        _tip.SetToolTip(_estimate, "Suggestion for amplitude and phase from the last 4 seconds of receive (means of I², Q², and I·Q, computed once).\nRequires that the band is busy (noise, many signals). Only with a running Softrock; then check against the image.");
        _tip.SetToolTip(_dc, "Removes the DC offset of both channels (cutoff ≈ 2 Hz) – the line exactly at the LO frequency becomes weaker.");

        // Only swap, DC and the two sliders call `Live`; LO and rate changes just update the range
        // label and take effect through `Current` when the result is read.
        _dev.SelectedIndexChanged += (_, _) => { if (!_loading) LoadDevice(); };
        _rate.SelectedIndexChanged += (_, _) => UpdateRange();
        _lo.ValueChanged += (_, _) => UpdateRange();
        _swap.CheckedChanged += (_, _) => Live();
        _dc.CheckedChanged += (_, _) => Live();
        _gain.ValueChanged += (_, _) => { UpdateTexts(); Live(); };
        _phase.ValueChanged += (_, _) => { UpdateTexts(); Live(); };
        // Setting `Value` raises `ValueChanged`, so a reset also refreshes the texts and applies
        // live.
        _reset.Click += (_, _) => { _gain.Value = 0; _phase.Value = 0; };
        _estimate.Click += (_, _) => Estimate();
        _tick.Tick += (_, _) => UpdateCheck();
        FormClosed += (_, _) =>
        {
            // Stops the check refresh before the possible revert below.
            _tick.Stop();
            // On Cancel the params set in the meantime are reverted to the original ones (if this
            // dialog had applied them immediately to a running source).
            if (DialogResult != DialogResult.OK && _live != null && _liveOriginal != null) _live.Apply(_liveOriginal);
        };

        // Fill: select the committed device (match by name, otherwise "Microphone" as the
        // Windows default device, otherwise the first entry).
        _loading = true;
        // Fallback order: the stored device name, then a name containing one of the two microphone
        // words, then the first entry; e.g. with no stored match and no microphone entry, index 0
        // is selected.
        var i = _devices.ToList().FindIndex(d => d.Name == s.SoftrockDevice);
        if (i < 0) i = _devices.ToList().FindIndex(d => d.Name.Contains("Microphone", StringComparison.OrdinalIgnoreCase));
        if (i < 0) i = _devices.ToList().FindIndex(d => d.Name.Contains("Mikrofon", StringComparison.OrdinalIgnoreCase));
        // With an empty list `i` stays -1 and nothing is selected; `LoadDevice` then uses the
        // settings for the empty name and offers only 48000 Hz.
        if (i < 0 && devices.Count > 0) i = 0;
        if (i >= 0) _dev.SelectedIndex = i;
        _loading = false;
        // Called explicitly because the selection change above was ignored while `_loading` was
        // set.
        LoadDevice();
        UpdateCheck();
        _tick.Start();
    }

    /// <summary>The device selected in the dialog (index and name), if any.</summary>
    private (int Index, string Name)? SelectedDevice =>
        _dev.SelectedIndex >= 0 && _dev.SelectedIndex < _devices.Count ? _devices[_dev.SelectedIndex] : null;

    /// <summary>
    /// Live actions need the running source to use the device chosen here, matched by name, not by
    /// index.
    /// </summary>
    private bool LiveMatches => _live != null && SelectedDevice is { } d && d.Name == _live.DeviceName;

    /// <summary>Load the selected capture device with its stored settings (normalized).</summary>
    private void LoadDevice()
    {
        var d = SelectedDevice;
        // Without a selection the settings are looked up under the empty name.
        var v = _s.SoftrockFor(d?.Name ?? "").Normalized();
        _loading = true;
        try
        {
            // The clamp keeps the value within the control's Minimum/Maximum, which
            // `NumericUpDown` rejects with an exception otherwise.
            _lo.Value = (decimal)Math.Clamp(v.LoKHz, 10, 1_766_000);
            _rate.Items.Clear();
            // 48000 Hz is always offered, placed first when the device's confirmed list lacks it,
            // so index 0 is a valid fallback.
            var list = d is { } x ? _rates(x.Index) : [48000];
            if (!list.Contains(48000)) list.Insert(0, 48000);
            foreach (var r in list) _rate.Items.Add(r.ToString("#,##0", EnUs));
            // A stored rate that is not offered falls back to the first entry, e.g. a stored 96000
            // missing from the list selects 48,000.
            var idx = list.IndexOf(v.SampleRate);
            _rate.SelectedIndex = idx >= 0 ? idx : 0;
            _swap.Checked = v.SwapIq;
            // Example: 1.234 dB becomes slider value 123 and is shown as +1.23 dB.
            _gain.Value = (int)Math.Round(v.GainDb * 100);
            _phase.Value = (int)Math.Round(v.PhaseDeg * 100);
            _dc.Checked = v.DcBlock;
        }
        finally { _loading = false; }
        UpdateTexts();
        UpdateRange();
        // Runs after `_loading` is cleared, so the running source gets one `Apply` with the fully
        // loaded state.
        Live();
    }

    /// <summary>
    /// Parses the displayed text back, e.g. "96,000" → 96000; no selection or an unparsable item
    /// gives 48000.
    /// </summary>
    private int SelectedRate =>
        _rate.SelectedItem is string s && int.TryParse(s.Replace(",", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var r)
            ? r : 48000;

    private void UpdateRange()
    {
        // Half the receive width is 0.45 × rate, in kHz: 48000 Hz gives 21.6, so LO 7024 shows
        // "Receive 7,002.4 … 7,045.6 kHz".
        var lo = (double)_lo.Value; var half = 0.45 * SelectedRate / 1000;
        _range.Text = $"Receive {(lo - half).ToString("#,##0.0", EnUs)} … {(lo + half).ToString("#,##0.0", EnUs)} kHz";
    }

    private void UpdateTexts()
    {
        // Three format sections: positive with "+", negative with a typographic minus, zero as
        // plain "0.00"; e.g. -150 → "−1.50 dB".
        _gainText.Text = (_gain.Value / 100.0).ToString("+0.00;−0.00;0.00", EnUs) + " dB";
        _phaseText.Text = (_phase.Value / 100.0).ToString("+0.00;−0.00;0.00", EnUs) + "°";
    }

    /// <summary>Current device state, normalized.</summary>
    private SoftrockDeviceSettings Current() => new SoftrockDeviceSettings
    {
        Device = SelectedDevice?.Name ?? "",
        LoKHz = (double)_lo.Value,
        SampleRate = SelectedRate,
        SwapIq = _swap.Checked,
        GainDb = _gain.Value / 100.0,
        PhaseDeg = _phase.Value / 100.0,
        DcBlock = _dc.Checked,
    }.Normalized();

    /// <summary>A change is immediately applied on a running input for the same device.</summary>
    private void Live()
    {
        if (_loading) return;
        // Applies the normalized dialog state, so the source sees the same values `Result` would
        // return.
        if (LiveMatches) _live!.Apply(Current().Options());
    }

    /// <summary>Live check display, refreshed every 0.5 s.</summary>
    private void UpdateCheck()
    {
        // The Estimate button is only usable while a matching source runs, and is re-evaluated on
        // every tick.
        _estimate.Enabled = LiveMatches;
        if (!LiveMatches)
        {
            _check.Text = "I/Q check: only with a running Softrock on this device.";
            _check.ForeColor = SystemColors.GrayText;
            return;
        }
        // `LastCheck` stays null until the source has produced its first measurement.
        if (_live!.LastCheck is not { } c)
        {
            _check.Text = "I/Q check: measuring …";
            _check.ForeColor = SystemColors.ControlText;
            return;
        }
        // Correlation, Q/I power ratio and level are shown in both the warning and the OK case.
        var stats = $"Correlation {c.Correlation.ToString("0.00", EnUs)}, Q/I {c.PowerRatioDb.ToString("+0.0;−0.0;0.0", EnUs)} dB, Level {c.LevelDbfs.ToString("0", EnUs)} dBFS";
        if (c.Warning is { } w)
        {
            _check.Text = w + " (" + stats + ")";
            _check.ForeColor = Color.Firebrick;
        }
        else
        {
            _check.Text = "I/Q check: OK – " + stats;
            _check.ForeColor = Color.DarkGreen;
        }
    }

    /// <summary>Take amplitude and phase from the last check's estimate.</summary>
    private void Estimate()
    {
        // Checked again because the call can also come through `TestEstimate`, where the button
        // state does not guard it.
        if (!LiveMatches || _live!.LastCheck is not { } c) return;
        if (!c.EstimatePlausible)
        {
            // The source's own warning takes precedence; only without one is the out-of-range text
            // with the estimated values shown.
            MessageBox.Show(this, c.Warning ??
                $"No usable suggestion: estimated {c.EstGainDb:0.00} dB / {c.EstPhaseDeg:0.00}° is outside ±3 dB / ±10°.\nPlease balance by hand.",
                "Softrock", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Clamped to the slider bounds; the assignments fire `ValueChanged`, which updates the
        // texts and applies the values live.
        _gain.Value = Math.Clamp((int)Math.Round(c.EstGainDb * 100), _gain.Minimum, _gain.Maximum);
        _phase.Value = Math.Clamp((int)Math.Round(c.EstPhaseDeg * 100), _phase.Minimum, _phase.Maximum);
    }

    /// <summary>Write the current device state into the settings (per device).</summary>
    public void ApplyTo(AppSettings s)
    {
        // With no device selected nothing is stored, since the settings are keyed by device name.
        if (SelectedDevice != null) s.SoftrockStore(Current());
    }

    /// <summary>The device state selected in the dialog (normalized).</summary>
    public SoftrockDeviceSettings Result => Current();

    // Test access for the dialog logic.
    internal void TestSet(double gainDb, double phaseDeg, bool swap)
    { _gain.Value = (int)Math.Round(gainDb * 100); _phase.Value = (int)Math.Round(phaseDeg * 100); _swap.Checked = swap; }

    /// <summary>
    /// Returns the rate texts exactly as displayed, with thousands separators.
    /// </summary>
    internal IReadOnlyList<string> TestRates => [.. _rate.Items.Cast<string>()];
    internal string TestRange => _range.Text;
    /// <summary>
    /// Refreshes first so the text does not depend on the timer having ticked.
    /// </summary>
    internal string TestCheckText { get { UpdateCheck(); return _check.Text; } }
    /// <summary>Text of the tooltip on the named control (for UI tests of the tip texts).</summary>
    internal string TestTip(string which) => (which switch { "lo" => _tip.GetToolTip(_lo), "dev" => _tip.GetToolTip(_dev), "est" => _tip.GetToolTip(_estimate), _ => "" }) ?? "";
    internal void TestEstimate() => Estimate();
    /// <summary>
    /// Slider positions converted back to dB and degrees.
    /// </summary>
    internal (double GainDb, double PhaseDeg) TestSliders => (_gain.Value / 100.0, _phase.Value / 100.0);
    /// <summary>Selects a capture device in the dialog (loads `LoadDevice`).</summary>
    internal void TestSelectDevice(int i) => _dev.SelectedIndex = i;
}
