/*
 * Collects S-meter calibration points for one band by pairing the spectrum peak in dBFS with the S
 * value the TRX reports. A 250 ms timer polls the read callback, and a point is taken only when
 * the sequence number has changed and a TRX value is present, so each TRX report gives at most one
 * sample. Points is the caller's own list and is changed in place, so Cancel does not undo
 * additions or clearing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DaldeLia.Core.Display;

namespace DaldeLia.App
{
    /// <summary>S-meter calibration – reads live values from the receive spectrum and the TRX and takes a sample whenever the TRX reports a new value (noise, weak, strong). Points are collected in this Form; <see cref="Saved"/> tells the caller whether to keep them.</summary>
    internal sealed class SMeterCalForm : Form
    {
        private readonly Func<(double PeakDbfs, double? TrxSDbm, int Seq, string Status)> _read;
        private readonly Label _info = new() { Dock = DockStyle.Fill, Padding = new Padding(8), Font = new Font("Segoe UI", 9.5f) };
        private readonly System.Windows.Forms.Timer _t = new() { Interval = 250 };
        /// <summary>
        /// Holds the last TRX sequence number seen. It is set from the first read when the form is
        /// shown, so a value reported before the window opened is not sampled.
        /// </summary>
        private int _seq = -1;
        private readonly string _band;
        private string _last = "";

        public List<double[]> Points { get; }
        public bool Saved { get; private set; }

        public SMeterCalForm(string band, List<double[]> pts, Func<(double, double?, int, string)> read)
        {
            Text = "Calibrate S-meter – " + band;
            Icon = AppIcon.Get();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(470, 230);
            Font = new Font("Segoe UI", 9f);
            _band = band;
            Points = pts;
            _read = read;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var save = new Button { Text = "Save", Width = 90 };
            var cancel = new Button { Text = "Cancel", Width = 90 };
            var clear = new Button { Text = "New band", Width = 90 };
            save.Click += (_, _) => { Saved = true; Close(); };
            cancel.Click += (_, _) => Close();
            clear.Click += (_, _) => { Points.Clear(); Show_(); };
            buttons.Controls.AddRange(new Control[] { save, cancel, clear });
            Controls.Add(_info);
            Controls.Add(buttons);

            _t.Tick += (_, _) => Poll();
            Shown += (_, _) => { _seq = _read().Seq; _t.Start(); Show_(); };
            // Disposing the timer on close stops any further polls of the read callback.
            FormClosed += (_, _) => _t.Dispose();
        }

        private void Poll()
        {
            var (peak, trx, seq, st) = _read();
            // A new sequence number without a TRX value takes no point and leaves _seq unchanged.
            // In that case a non-empty status replaces the last message.
            if (seq != _seq && trx.HasValue)
            {
                // The sequence number is used up even when no spectrum peak is available, so that
                // TRX report is skipped rather than retried on later ticks.
                var v = trx.Value; _seq = seq;
                if (!double.IsNaN(peak))
                {
                    SMeterCalibration.Add(Points, peak, v);
                    _last = $"Point: {peak:F1} dBFS ↔ {MeterScale.SText(v)} ({v:+0;−0} dB to S9)";
                }
                else _last = "The TRX reports a value, but there is no spectrum in the RX channel (is the decoder running?)";
            }
            else if (!string.IsNullOrEmpty(st)) _last = st;
            Show_();
        }
        private void Show_()
        {
            var fit = SMeterCalibration.Fit(Points);
            // S9 is shown at −Item1/Item2. For example, Item1 = 50 and Item2 = 0.5 give −100.0
            // dBFS. When Fit returns null, the characteristic text stays empty.
            var chara = fit is { } p ? $"Characteristic: S9 at {-p.Item1 / p.Item2:F1} dBFS, slope {p.Item2:F2}" : "";
            _info.Text = $"Band {_band}: the TRX S-meter is read about every 2 s (only while this window is open).\nTune in turn to noise, weak, and strong signals and leave each for a few seconds.\n\nPoints: {Points.Count} (at least {3})   {chara}\n{_last}";
        }
    }
}
