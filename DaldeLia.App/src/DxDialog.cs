/*
 * Modal dialog that asks for a DXpedition callsign and frequency. It returns the cleaned call and
 * the frequency in Hz, or null when cancelled. Input is validated while the form is closing: bad
 * input shows a message and cancels the close, so the user can correct it. TryKHz does the lenient
 * number parsing and reads small values as MHz.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace DaldeLia.App;

internal static class DxDialog
{
    // Feste Kultur für die Anzeige der Frequenzen im Dialog.
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    public static (string Call, long Hz)? Ask(IWin32Window owner, string call, double kHz, double upKHz)
    {
        // (call, freqHz). upKHz = fester Split-Offset in kHz.
        using var f = new Form
        {
            Text = "DXpedition", FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(340, 196),
            Font = new Font("Segoe UI", 9f),
        };
        var lc = new Label { Text = "DXpedition callsign:", AutoSize = true, Location = new Point(10, 10) };
        var tbCall = new TextBox { Text = call, Location = new Point(10, 30), Width = 320,
            Font = new Font("Consolas", 12f, FontStyle.Bold), CharacterCasing = CharacterCasing.Upper };
        var lk = new Label { Text = "DXpedition frequency (kHz):", AutoSize = true, Location = new Point(10, 64) };
        // Shows the current frequency with one or two decimals, or leaves the field blank when it
        // is not positive.
        var tbFreq = new TextBox { Text = kHz > 0 ? kHz.ToString("0.0#", EnUs) : "", Location = new Point(10, 84), Width = 160,
            Font = new Font("Consolas", 12f, FontStyle.Bold) };
        // The sign and UP/DOWN wording both follow the sign of upKHz.
        var hint = new Label
        {
            Text = $"Split: RX on the DX frequency, TX {(upKHz >= 0 ? "+" : "−")}{Math.Abs(upKHz).ToString("0.0#", EnUs)} kHz ({(upKHz >= 0 ? "UP" : "DOWN")}; Setup → DXpedition …).\nSpan 10 kHz (mouse wheel up to 30 kHz).", AutoSize = false,
            Location = new Point(10, 118), Size = new Size(320, 34),
        };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(174, 162), Width = 75 };
        var ca = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(255, 162), Width = 75 };
        f.Controls.AddRange(new Control[] { lc, tbCall, lk, tbFreq, hint, ok, ca });
        f.AcceptButton = ok; f.CancelButton = ca;
        f.Shown += (_, _) => { tbCall.Focus(); tbCall.SelectAll(); };
        (string Call, long Hz)? result = null;
        f.FormClosing += (_, e) =>
        {
            // Cancel closes without validation.
            if (f.DialogResult != DialogResult.OK) return;
            string chk = Core.Spots.CallsignParser.CleanManual(tbCall.Text);
            if (chk.Length == 0) { MessageBox.Show(f, "Please enter the DXpedition callsign.", "DXpedition"); e.Cancel = true; return; }
            // After the MHz conversion, only 100..2,000,000 kHz is accepted.
            if (!TryKHz(tbFreq.Text, out double khz) || khz < 100 || khz > 2_000_000) { MessageBox.Show(f, "Please enter the frequency in kHz (e.g. 14025.5; MHz such as 14.0255 also works).", "DXpedition"); e.Cancel = true; return; }
            // Rounded to whole Hz, e.g. 14025.5 kHz → 14025500.
            result = (chk, (long)Math.Round(khz * 1000));
        };
        return f.ShowDialog(owner) == DialogResult.OK ? result : null;
    }

    // Robust gegen Komma/Punkt, auch bei gemischten Tausender-/Dezimaltrennzeichen:
    // "14.025,4"/"14,025.4" (Tausender + Dezimal) → letztes Trennzeichen = Dezimal,
    // sonst 14025.4 (nur das letzte zählt) und nicht 140254.
    internal static bool TryKHz(string? s, out double kHz)
    {
        kHz = 0;
        // Spaces are removed, so "14 025.5" reads as 14025.5.
        s = (s ?? "").Trim().Replace(" ", "");
        if (s.Length == 0) return false;
        if (s.Count(ch => ch == ',' || ch == '.') > 1)
        {
            int i = Math.Max(s.LastIndexOf('.'), s.LastIndexOf(','));
            s = s[..i].Replace(".", "").Replace(",", "") + "." + s[(i + 1)..];
        }
        else s = s.Replace(',', '.');
        // NumberStyles.Float also accepts a sign and an exponent, such as "1.4e4"; negative and
        // zero values return true and are left to the caller to reject.
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out kHz)) return false;
        if (kHz > 0 && kHz < 100) kHz *= 1000;   // "14.025" (MHz) → 14025 kHz
        return true;
    }
}
