/*
 * Tells the user why an RSP1-family source cannot start: the SDRplay API is missing or too old. It
 * offers a button that opens the download page in the browser. A WinForms timer runs
 * SdrPlayAssistant.Probe every two seconds from the moment the dialog is shown. Once the probe
 * reports Installed, the timer stops, ApiFound is set and the dialog closes with OK. The caller
 * reads ApiFound and DismissAtStartup after the dialog has closed.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using DaldeLia.Core.Sources;

namespace DaldeLia.App;

/// <summary>Shows up when the source RSP1 / RSP1A / RSP1B is selected and the SDRplay API on this PC is missing or too old. Offers the download page and checks again every 2 seconds; as soon as the API is there, the dialog closes itself.</summary>
internal sealed class SdrPlayAssistantDialog : Form {
    private const string DownloadUrl = "https://www.sdrplay.com/api/";

    /// <summary>
    /// Set only by the poll tick, so it stays false when the user closes the dialog before the API
    /// shows up.
    /// </summary>
    public bool ApiFound { get; private set; }
    /// <summary>
    /// Reads the checkbox live, so it reflects what the user chose once the dialog is closed.
    /// </summary>
    public bool DismissAtStartup => _dismiss.Checked;

    /// <summary>
    /// A Forms timer ticks on the UI thread, so the tick handler may set DialogResult directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 2000 };
    private readonly Label _state = new() { AutoSize = false, Width = 476, Height = 36 };
    private readonly CheckBox _dismiss = new() { Text = "Do not ask again at startup", AutoSize = true };

    public SdrPlayAssistantDialog(SdrPlayApiState state, IReadOnlyList<Rsp1Model> present, string detail, bool startupHintDismissed) {
        Text = "SDRplay-API";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f); AutoScaleMode = AutoScaleMode.Font;
        // Distinct lists a model only once even if several units of it are plugged in.
        string head = present.Count == 0
            ? "The source RSP1 / RSP1A / RSP1B is selected."
            : "Found on USB: " + string.Join(", ", present.Distinct().Select(Rsp1UsbScan.DeviceText)) + ".";
        // Any state other than TooOld gets the not-installed text.
        string cause = state == SdrPlayApiState.TooOld
            ? "The installed SDRplay API is too old (DaldeLia needs 3.08 or newer, RSP1B from 3.14; checked with 3.15)."
            : "The SDRplay API (sdrplay_api.dll) is not installed on this PC.";
        var info = new Label {
            Left = 12, Top = 12, Width = 476, Height = 150,
            Text = head + "\n\n" + cause + (string.IsNullOrWhiteSpace(detail) ? "" : "\n" + detail)
                + "\n\nOnly the official “SDRplay API” package for Windows is required – SDRuno is not needed. DaldeLia does not ship any of that. After installing, DaldeLia detects the API on its own."
        };
        var link = new Button { Text = "Open the SDRplay download page", Left = 12, Top = 170, Width = 260, Height = 28 };
        link.Click += (_, _) => {
            // UseShellExecute is required so the URL is opened by the default browser and not
            // treated as an executable.
            try { Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "The browser could not be opened:\n" + ex.Message + "\n\n" + DownloadUrl, Text); }
        };
        var url = new Label { Left = 280, Top = 176, Width = 208, Text = DownloadUrl, ForeColor = SystemColors.GrayText };
        _state.Left = 12; _state.Top = 208;
        _state.Text = "Waiting for the installation … (this dialog closes as soon as the API is found)";
        _dismiss.Left = 12; _dismiss.Top = 250; _dismiss.Checked = startupHintDismissed;
        var close = new Button { Text = "Close", Left = 404, Top = 280, Width = 84, DialogResult = DialogResult.Cancel };
        CancelButton = close;
        ClientSize = new Size(500, 320);
        Controls.AddRange(new Control[] { info, link, url, _state, _dismiss, close });

        // Assigning DialogResult on a modal form closes it, so the dialog ends with OK as soon as
        // the probe succeeds.
        _poll.Tick += (_, _) => {
            if (SdrPlayAssistant.Probe() != SdrPlayApiState.Installed) return;
            _poll.Stop();
            ApiFound = true; DialogResult = DialogResult.OK;
        };
        // Polling starts only once the form is visible and stops on close, so no probe runs after
        // the dialog is gone.
        Shown += (_, _) => _poll.Start();
        FormClosed += (_, _) => _poll.Stop();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) _poll.Dispose();
        base.Dispose(disposing);
    }
}
