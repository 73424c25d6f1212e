/*
 * A modal dialog asks for the station's callsign and grid square, prefilled from the settings
 * object. It closes with OK only after both values pass validation, while "Later" closes with
 * Cancel and checks nothing. The static checks are public, so other code can use them without
 * opening the form, and callers read the normalized results through Call and Locator.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using DaldeLia.Core.Host;
using DaldeLia.Core.Spots;
namespace DaldeLia.App;

/// <summary>Prompt for the own callsign and gridsquare on first start (or when invalid/empty). “Later” → defaults.</summary>
internal sealed class StationSetupForm : Form
{
    /// <summary>
    /// Two field letters A–R, two digits, then optionally two subsquare letters A–X; only uppercase
    /// matches, so input is normalized before matching, e.g. "jo62qm" becomes "JO62QM" and passes,
    /// while "JO62Q" fails.
    /// </summary>
    private static readonly Regex LocatorRx = new("^[A-R]{2}[0-9]{2}([A-X]{2})?$", RegexOptions.CultureInvariant);
    private readonly TextBox _call, _loc;
    private readonly Label _err;

    public string Call => _call.Text.Trim().ToUpperInvariant();
    public string Locator => NormLocator(_loc.Text);

    /// <summary>
    /// Null becomes an empty string, so LocatorOk(null) returns false instead of throwing.
    /// </summary>
    public static string NormLocator(string s) => (s ?? "").Trim().ToUpperInvariant();
    public static bool LocatorOk(string s) => LocatorRx.IsMatch(NormLocator(s));
    /// <summary>3–15 characters; the longest part between slashes must be a valid callsign (DL1ABC/P, EA8/DL1ABC …).</summary>
    public static bool CallOk(string s)
    {
        s = (s ?? "").Trim().ToUpperInvariant();
        if (s.Length < 3 || s.Length > 15) return false;
        // "EA8/DL1ABC" splits into "EA8" and "DL1ABC", and only "DL1ABC" is checked; on equal
        // lengths the stable sort keeps the first part, and Split always yields at least one
        // element, so First cannot throw.
        return CallsignParser.IsCallsign(s.Split('/').OrderByDescending(p => p.Length).First());
    }

    public StationSetupForm(AppSettings s)
    {
        // MaxLength 15 matches CallOk's upper bound, and MaxLength 6 on the grid box matches the
        // longest locator form.
        _call = new TextBox { Width = 160, CharacterCasing = CharacterCasing.Upper, MaxLength = 15 };
        _loc = new TextBox { Width = 160, CharacterCasing = CharacterCasing.Upper, MaxLength = 6 };
        _err = new Label { AutoSize = true, ForeColor = Color.Firebrick };
        Text = "RENRERA-Skimmer – own station";
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Icon = AppIcon.Get();
        _call.Text = s.OwnCall; _loc.Text = s.MyLocator;
        var tl = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
        tl.Controls.Add(new Label { Text = "Please enter your own callsign and grid. The callsign identifies the spots (CALL-#) and is never spotted itself; the grid is used for “DX only” (distance). Both can later be changed under Setup → Station ….", AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(0, 0, 0, 10) }, 0, 0);
        tl.SetColumnSpan(tl.GetControlFromPosition(0, 0)!, 2);
        tl.Controls.Add(new Label { Text = "Own callsign:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1); tl.Controls.Add(_call, 1, 1);
        tl.Controls.Add(new Label { Text = "Grid (4 or 6 characters):", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2); tl.Controls.Add(_loc, 1, 2);
        tl.Controls.Add(_err, 0, 3); tl.SetColumnSpan(_err, 2);
        // Only "Later" carries a DialogResult, so it closes at once; OK gets its result in the
        // click handler, and only after validation passes.
        var ok = new Button { Text = "OK", Width = 90 }; var cancel = new Button { Text = "Later", Width = 90, DialogResult = DialogResult.Cancel };
        var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
        btns.Controls.AddRange([cancel, ok]);
        tl.Controls.Add(btns, 0, 4); tl.SetColumnSpan(btns, 2);
        Controls.Add(tl); AcceptButton = ok; CancelButton = cancel;
        ok.Click += (_, _) =>
        {
            // On failure the message is shown, focus moves to the offending box and the dialog
            // stays open.
            if (!CallOk(_call.Text)) { _err.Text = "Callsign not recognized (e.g. DL1ABC or DL1ABC/P)."; _call.Focus(); return; }
            if (!LocatorOk(_loc.Text)) { _err.Text = "Grid invalid (e.g. JO62 or JO62QM)."; _loc.Focus(); return; }
            DialogResult = DialogResult.OK; Close();
        };
    }
}
