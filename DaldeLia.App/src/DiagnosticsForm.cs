/*
 * Window that shows text from a caller-supplied provider, polls it once per second while open, and
 * offers a button that copies the text to the clipboard.
 */
using DaldeLia.App.Resources;
using System;
using System.Windows.Forms;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

internal sealed class DiagnosticsForm : Form
{
    private readonly TextBox _text = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
        ScrollBars = ScrollBars.Vertical, WordWrap = true,
        Font = new System.Drawing.Font("Consolas", 9.5f),
        BackColor = System.Drawing.Color.FromArgb(16, 20, 16), ForeColor = System.Drawing.Color.FromArgb(190, 230, 190)
    };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly Func<string> _provider;

    public DiagnosticsForm(Func<string> provider)
    {
        _provider = provider;
        Text = "RENRERA-Skimmer – Diagnostics";
        Icon = AppIcon.Get();
        Width = 760; Height = 520;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;

        var copy = new Button { Text = "Copy to clipboard", Dock = DockStyle.Bottom, Height = 28 };
        // Clipboard failures are logged and otherwise ignored.
        copy.Click += (_, _) => { try { Clipboard.SetText(_text.Text); } catch (Exception e) { ZbLog.Ignored("DiagnosticsForm.DiagnosticsForm", e); } };
        Controls.Add(_text);
        Controls.Add(copy);

        _timer.Tick += (_, _) => Refresh_();
        // Refreshes immediately on Shown, then starts the timer, so content appears without
        // waiting a full second.
        Shown += (_, _) => { Refresh_(); _timer.Start(); };
        FormClosed += (_, _) => _timer.Dispose();
        // Merkt sich Position + Größe.
        WindowPlaces.Attach(this, Tr.Get("Diagnose"));
    }

    private void Refresh_()
    {
        string text = _provider();
        // Replaces the text only when it has changed, so the caret does not jump on every tick;
        // the kept caret position is clamped to the new length.
        if (text != _text.Text)
        {
            int keep = _text.SelectionStart;
            _text.Text = text;
            _text.SelectionStart = Math.Min(keep, text.Length);
        }
    }
}
