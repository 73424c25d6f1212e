/*
 * Builds the About dialog. A header label shows the version and a shortened build commit. A
 * read-only, scrollable text box shows the third-party licence text, and a Close button sits at
 * the bottom. Commit and LicenseText are static, so the constructor calls them while it builds its
 * controls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DaldeLia.App;

/// <summary>
/// About dialog: version, build commit and the third-party licence information.
/// </summary>
internal sealed class AboutForm : Form
{
    public const string LicenseFile = "LICENSES-THIRD-PARTY.txt";
    /// <summary>
    /// Takes the part of the informational version after the first '+'. For example, "1.2.0+abc123"
    /// gives "abc123", while "1.2.0", "1.2.0+" or no attribute at all gives "?".
    /// </summary>
    public static string Commit()
    {
        string version = typeof(AboutForm).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        int plus = version.IndexOf('+');
        return plus >= 0 && plus + 1 < version.Length ? version[(plus + 1)..] : "?";
    }

    /// <summary>
    /// An error while reading the side file is logged and swallowed, so the embedded copy is still
    /// tried. A missing resource returns a placeholder line instead of throwing.
    /// </summary>
    public static string LicenseText()
    {
        try
        {
            // Prefer the licence file next to the executable, fall back to the embedded resource.
            string path = Path.Combine(AppContext.BaseDirectory, LicenseFile);
            if (File.Exists(path)) return File.ReadAllText(path, System.Text.Encoding.UTF8);
        }
        catch (Exception ex) { Core.Diagnostics.ZbLog.Ignored("AboutForm.LicenseText", ex); }
        using Stream? res = typeof(AboutForm).Assembly.GetManifestResourceStream(
            "DaldeLia.App." + LicenseFile);
        return res is null ? $"({LicenseFile} missing)" : new StreamReader(res, System.Text.Encoding.UTF8).ReadToEnd();
    }

    public AboutForm(string version)
    {
        Text = "About DaldeLia";
        Font = new Font("Segoe UI", 9);
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 600);
        MinimumSize = new Size(480, 360);
        MinimizeBox = false;
        ShowInTaskbar = false;

        string commit = Commit();
        // Prefixes "v" unless the version already starts with 'V' or is exactly "1.0". Commits
        // longer than 12 characters are cut to their first 12.
        var lbl = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 112,
            Padding = new Padding(10, 8, 10, 0),
            Text = $"DaldeLia {(version.StartsWith('V') || version == "1.0" ? version : "v" + version)}   (Commit {(commit.Length > 12 ? commit[..12] : commit)})\n" +
                   "CW skimmer for SDR-IQ, RTL-SDR, RSP1(x) and sound card.\n" +
                   "© 2026 Example Author, Sample Street 1, 00000 Sampletown, Germany\n" +
                   "Freeware: free use and unchanged redistribution are allowed. DaldeLia itself is not under\n" +
                   "the GPL; bundled or used third-party components keep their own licenses (see below)." };

        // Line endings are first collapsed to LF and then expanded to CRLF, so the multiline
        // TextBox breaks lines correctly without turning existing CRLF into "\r\r\n".
        var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9),
            Text = LicenseText().Replace("\r\n", "\n").Replace("\n", "\r\n") };

        var ok = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 30, DialogResult = DialogResult.OK };
        // WinForms docks the last-added control first, so the Top label and Bottom button claim
        // their space and the Fill box takes the rest.
        Controls.Add(box);
        Controls.Add(lbl);
        Controls.Add(ok);
        // Enter and Esc both trigger the Close button, which closes the dialog with
        // DialogResult.OK.
        AcceptButton = ok;
        CancelButton = ok;
        // Show the licence text from the top without a selection.
        Shown += (_, _) => { box.SelectionStart = 0; box.SelectionLength = 0; ok.Focus(); };
    }
}
