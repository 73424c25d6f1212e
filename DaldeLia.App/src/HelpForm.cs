using DaldeLia.Core.Host;

namespace DaldeLia.App;

/// <summary>The help text (DaldeLia-Hilfe.txt in the profile folder, else beside the program) in one window; a topic scrolls to
/// its first line.</summary>
internal sealed class HelpForm : Form
{
    private static HelpForm? _open;
    private readonly TextBox _text;

    private HelpForm()
    {
        Text = "RENRERA-Skimmer – Help";
        Icon = AppIcon.Get();
        Font = new Font("Segoe UI", 9F);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 560);
        KeyPreview = true;
        _text = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            WordWrap = true, Font = new Font("Consolas", 10F), BackColor = SystemColors.Window
        };
        Controls.Add(_text);
        string path = Path.Combine(UserDataPath.ProfileDir, "DaldeLia-Hilfe.txt");
        if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "DaldeLia-Hilfe.txt");   // the shipped text
        try { _text.Text = File.Exists(path) ? File.ReadAllText(path) : "No help text found: " + path; }
        catch (Exception ex) { _text.Text = "Help text not readable: " + path + "\r\n" + ex.Message; }
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        FormClosed += (_, _) => { if (ReferenceEquals(_open, this)) _open = null; };
    }

    /// <summary>Shows the help window (one only) and scrolls to the first line holding the topic.</summary>
    public static void ShowHelp(IWin32Window owner, string? topic)
    {
        if (_open is not { IsDisposed: false })
        {
            _open = new HelpForm();
            _open.Show(owner);
        }
        else _open.Activate();
        _open.GoTo(topic);
    }

    private void GoTo(string? topic)
    {
        int at = string.IsNullOrWhiteSpace(topic) ? 0 : _text.Text.IndexOf(topic, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return;
        _text.Select(at, 0);
        _text.ScrollToCaret();
    }
}
