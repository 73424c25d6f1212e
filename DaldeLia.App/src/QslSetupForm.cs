/*
 * Builds a dialog for the QSL services, with one group box per QslService holding an enable
 * checkbox, text fields keyed by setting name, a connection test button and a result label, plus
 * two standalone option checkboxes. Fields start from AppSettings, and every secret field is
 * filled through SettingsDialog.SecretShown. Test connection builds a QslAccess from the current,
 * unsaved inputs in Current and passes it to QslUpload.TestAsync. Only Apply, run from the OK
 * button, writes back into the settings object, so Cancel leaves it unchanged. A secret field
 * whose text is exactly "(saved)" is read as the stored value rather than as new input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DaldeLia.Core.Host;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Lookup;

namespace DaldeLia.App;

/// <summary>
/// Setup of external QSO destinations: LoTW (TQSL), Club Log, eQSL, QRZ.com, HamQTH.
/// The secrets are stored encrypted in the settings (Windows user account).
/// </summary>
internal sealed class QslSetupForm : Form
{
    private readonly AppSettings _s;
    private readonly QslUpload _up;
    /// <summary>
    /// Setting names of the secret fields; the form itself does not read this array, it is only
    /// handed out through TestSecretKeys.
    /// </summary>
    private static readonly string[] SecretKeys =
        ["QslClubLogPassword", "QslClubLogApiKey", "QslEqslPassword", "QslQrzApiKey", "QslHamQthPassword", "QslClubLogToken", "QslLotwPassword"];
    /// <summary>
    /// Text boxes keyed by setting name and filled only by Group, so every key that Current and
    /// Apply look up must appear in one of the field lists passed to Group, or the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, TextBox> _t = [];
    /// <summary>
    /// Enable checkbox per service, registered by Group and read by Current and Apply.
    /// </summary>
    private readonly Dictionary<QslService, CheckBox> _on = [];
    /// <summary>
    /// Result label per service; the TQSL Browse button also writes its "not found" message here.
    /// </summary>
    private readonly Dictionary<QslService, Label> _res = [];
    // Secret fields with an eye button (LoTW uses QslLotwPassword, not the TQSL password).
    // The eye buttons are registered per field name in their own dict.
    internal static readonly string[] EyeKeys = ["QslLotwPassword"];
    /// <summary>
    /// Eye buttons keyed by TextBox.Name, which Group sets to the setting key.
    /// </summary>
    private readonly Dictionary<string, Button> _eye = [];
    // v0.9.8.1: the DXCC country list import (no longer in the settings dialog).
    private readonly CheckBox _cty = new() { Text = "Load the country list (DXCC) weekly from country-files.com", AutoSize = true };
    /// <summary>
    /// One tooltip shared by all groups and buttons; it is disposed when the form closes.
    /// </summary>
    private readonly ToolTip _tip = new();
    // v0.9.9.8: LoTW confirmations auto fetch (once a day when the logbook opens) – opt-in.
    private readonly CheckBox _lotwAuto = new() { Text = "Fetch LoTW confirmations when opening the logbook (at most once a day)", AutoSize = true };

    /// <summary>
    /// The groups must be built before anything reads _t, _on or _res, because Group is what fills
    /// those dictionaries.
    /// </summary>
    public QslSetupForm(AppSettings s, QslUpload up)
    {
        _s = s;
        _up = up;
        Text = "Setup – QSL (LoTW, Club Log, eQSL, QRZ, HamQTH)";
        Icon = AppIcon.Get();
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 820);
        MinimumSize = new Size(560, 400);

        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
        body.Controls.Add(Group(QslService.Lotw, "LoTW (ARRL Logbook of the World) via TQSL", s.QslLotwOn,
            [("QslTqslPath", "tqsl.exe", s.QslTqslPath, false),
            ("QslLotwLocation", "Stationsort (TQSL)", s.QslLotwLocation, false),
            ("QslLotwUser", "LoTW user (fetch)", s.QslLotwUser, false),
            ("QslLotwPassword", "LoTW password (fetch)", SettingsDialog.SecretShown(s.QslLotwPassword), true)],
            "v0.9.9.4: “Fetch from LoTW” gets the confirmations (lotwreport.adi) with the web login " +
                  "of lotw.arrl.org (not the TQSL password). Upload with the official TQSL command line: " +
                  "tqsl -d -u -a compliant -x -l <station location> <file>. DaldeLia does not ask for and " +
                  "does not store a TQSL password. If the certificate is password-protected, TQSL cannot sign " +
                  "without a window – then remove the password in TQSL or upload in TQSL itself."));
        body.Controls.Add(Group(QslService.ClubLog, "Club Log (REST API with a personal token)", s.QslClubLogOn,
            [("QslClubLogToken", "Club-Log-Token", SettingsDialog.SecretShown(s.QslClubLogToken), true),
            ("QslClubLogEmail", "E-mail (old way)", s.QslClubLogEmail, false),
            ("QslClubLogPassword", "Password", SettingsDialog.SecretShown(s.QslClubLogPassword), true),
            ("QslClubLogCall", "Callsign (log)", s.QslClubLogCall, false),
            ("QslClubLogApiKey", "API key (old way)", SettingsDialog.SecretShown(s.QslClubLogApiKey), true)],
            "v0.9.9.4: You create the token on clublog.org under Settings → API (starts with “cl_”, shown only once). " +
                  "With a token, upload (100 QSOs per request) and the OQRS list use the new REST API; e-mail, password, " +
                  "and API key is then not needed. Callsign (log) empty = own callsign."));
        body.Controls.Add(Group(QslService.Eqsl, "eQSL (ImportADIF)", s.QslEqslOn,
            [("QslEqslUser", "User", s.QslEqslUser, false),
            ("QslEqslPassword", "Password", SettingsDialog.SecretShown(s.QslEqslPassword), true),
            ("QslEqslNickname", "QTH-Nickname (optional)", s.QslEqslNickname, false)], null));
        body.Controls.Add(Group(QslService.Qrz, "QRZ.com logbook (Logbook API, ACTION=INSERT)", s.QslQrzOn,
            [("QslQrzApiKey", "Logbook API key", SettingsDialog.SecretShown(s.QslQrzApiKey), true)],
            "QRZ.com shows the API key in the logbook settings (logbook.qrz.com → Settings)."));
        body.Controls.Add(Group(QslService.HamQth, "HamQTH (real-time upload qso_realtime.php)", s.QslHamQthOn,
            [("QslHamQthUser", "User", s.QslHamQthUser, false),
            ("QslHamQthPassword", "Password", SettingsDialog.SecretShown(s.QslHamQthPassword), true),
            ("QslHamQthCall", "Callsign (empty = user)", s.QslHamQthCall, false)], null));
        _lotwAuto.Checked = s.QslLotwAutoFetch;
        _lotwAuto.Margin = new Padding(6, 8, 3, 3);
        body.Controls.Add(_lotwAuto);
        _cty.Checked = s.CtyAutoUpdate;
        _cty.Margin = new Padding(6, 8, 3, 3);
        body.Controls.Add(_cty);
        // This lookup depends on the LoTW group having been added above. If the path is empty, it
        // is filled from FindTqsl, but only in the text box; it reaches the settings only if the
        // user presses OK.
        if (_t["QslTqslPath"].Text.Trim().Length == 0)
        {
            var found = QslUpload.FindTqsl();
            if (found != null) _t["QslTqslPath"].Text = found;
        }

        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        buttons.Controls.AddRange([cancel, ok]);
        // Cancel never calls Apply, so closing with Cancel or Escape discards every edit.
        ok.Click += (_, _) => Apply();
        AcceptButton = ok;
        CancelButton = cancel;
        // The fill panel is added before the bottom button bar so that it is docked last and takes
        // only the space the bar leaves.
        Controls.Add(body);
        Controls.Add(buttons);
        FormClosed += (_, _) => _tip.Dispose();
    }

    /// <summary>
    /// Each field becomes one three-cell row in a three-column table (label, text box, extra cell),
    /// so every row must add exactly three controls to keep the next row starting in the first
    /// column.
    /// </summary>
    private GroupBox Group(QslService svc, string title, bool on, (string Key, string Label, string Value, bool Secret)[] fields, string? hint)
    {
        var box = new GroupBox { Text = title, MinimumSize = new Size(600, 0), MaximumSize = new Size(600, 0), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8, 4, 8, 6), Margin = new Padding(3, 3, 3, 6) };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true };
        // Each group has its own table, so a fixed label width is what keeps the text boxes of all
        // groups aligned.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        grid.ColumnStyles.Add(new ColumnStyle());
        grid.ColumnStyles.Add(new ColumnStyle());
        var en = new CheckBox { Text = "enable", AutoSize = true, Checked = on, Margin = new Padding(3, 3, 3, 3) };
        _on[svc] = en;
        grid.Controls.Add(en);
        // The checkbox spans all three columns, so the first field row starts on a fresh line.
        grid.SetColumnSpan(en, 3);
        foreach (var (key, label, value, secret) in fields)
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
            // Name is set to the setting key because EyeButton registers its button under tb.Name,
            // and TestEye and TestHasEye look it up by that key.
            var tb = new TextBox { Width = key == "QslTqslPath" ? 250 : 230, Text = value ?? "", UseSystemPasswordChar = secret, Margin = new Padding(3, 2, 3, 2), Name = key };
            if (secret) _tip.SetToolTip(tb, "Stored encrypted only (Windows user account). “(saved)” = present; clear = delete.");
            // Selecting the placeholder on entry makes typing replace it. Appended text would no
            // longer equal "(saved)" and would be taken as a new secret.
            if (secret) tb.Enter += (_, _) => { if (tb.Text == "(saved)") tb.SelectAll(); };
            _t[key] = tb;
            grid.Controls.Add(tb);
            if (key == "QslTqslPath")
            {
                var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                var browse = new Button { Text = "Browse", AutoSize = true };
                var pick = new Button { Text = "…", AutoSize = true };
                // Browse only searches the locations FindTqsl knows; the "…" button opens a file
                // picker. _res[svc] is assigned further down in Group, but it exists by the time a
                // click can happen.
                browse.Click += (_, _) =>
                {
                    var found = QslUpload.FindTqsl();
                    if (found != null) tb.Text = found;
                    else _res[svc].Text = "tqsl.exe not found in the usual places – please choose (…)";
                };
                pick.Click += (_, _) =>
                {
                    // The picker starts at the current path text.
                    using var dlg = new OpenFileDialog { Filter = "tqsl.exe|tqsl.exe|Programs (*.exe)|*.exe", FileName = tb.Text };
                    if (dlg.ShowDialog(this) == DialogResult.OK) tb.Text = dlg.FileName;
                };
                buttons.Controls.AddRange([browse, pick]);
                grid.Controls.Add(buttons);
            }
            else if (EyeKeys.Contains(key)) grid.Controls.Add(EyeButton(tb));
            else grid.Controls.Add(new Label { AutoSize = true });
        }
        var test = new Button { Text = "Test connection", AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
        var res = new Label { AutoSize = true, MaximumSize = new Size(400, 0), Padding = new Padding(0, 9, 0, 0), ForeColor = Color.FromArgb(60, 60, 60) };
        _res[svc] = res;
        grid.Controls.Add(test);
        grid.Controls.Add(res);
        // The result label spans the two columns to the right of the button so long messages have
        // room.
        grid.SetColumnSpan(res, 2);
        // The button is disabled while the await runs, so only one test per service is in flight.
        // The label then turns green for an ok result or red for a failure.
        test.Click += async (_, _) =>
        {
            test.Enabled = false;
            res.ForeColor = Color.FromArgb(60, 60, 60);
            res.Text = "checking …";
            var r = await TestAsync(svc);
            res.Text = r.Message;
            res.ForeColor = r.Ok ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 0, 0);
            test.Enabled = true;
        };
        _tip.SetToolTip(test, "Checks access or TQSL – does not upload a QSO");
        // eQSL and HamQTH pass null and get no hint row.
        if (hint != null)
        {
            var note = new Label { Text = hint, AutoSize = true, MaximumSize = new Size(565, 0), ForeColor = Color.FromArgb(90, 90, 90), Padding = new Padding(0, 4, 0, 0) };
            grid.Controls.Add(note);
            grid.SetColumnSpan(note, 3);
        }

        box.Controls.Add(grid);
        return box;
    }

    /// <summary>Current input values (secrets unchanged = keep stored).</summary>
    private QslAccess Current()
    {
        string T(string k) => _t[k].Text.Trim();
        string S(string k, string stored) => _t[k].Text == "(saved)"
            ? SecretText.Unprotect(stored)
            : _t[k].Text;
        return new QslAccess
        {
            LotwOn = _on[QslService.Lotw].Checked, TqslPath = T("QslTqslPath"), LotwLocation = T("QslLotwLocation"),
            ClubLogOn = _on[QslService.ClubLog].Checked, ClubLogEmail = T("QslClubLogEmail"),
            ClubLogPassword = S("QslClubLogPassword", _s.QslClubLogPassword), ClubLogCall = T("QslClubLogCall"),
            ClubLogApiKey = S("QslClubLogApiKey", _s.QslClubLogApiKey).Trim(), EqslOn = _on[QslService.Eqsl].Checked,
            EqslUser = T("QslEqslUser"), EqslPassword = S("QslEqslPassword", _s.QslEqslPassword),
            EqslNickname = T("QslEqslNickname"), QrzOn = _on[QslService.Qrz].Checked,
            QrzApiKey = S("QslQrzApiKey", _s.QslQrzApiKey).Trim(), HamQthOn = _on[QslService.HamQth].Checked,
            HamQthUser = T("QslHamQthUser"), HamQthPassword = S("QslHamQthPassword", _s.QslHamQthPassword),
            HamQthCall = T("QslHamQthCall"),
            ClubLogToken = S("QslClubLogToken", _s.QslClubLogToken).Trim(),
            LotwUser = T("QslLotwUser"),
            LotwPassword = S("QslLotwPassword", _s.QslLotwPassword),
            OwnCall = _s.OwnCall ?? "",
        };
    }

    /// <summary>
    /// The test uses the unsaved field contents, so a user can check credentials before pressing
    /// OK. Callsigns are not uppercased here, unlike in Apply.
    /// </summary>
    private Task<QslResult> TestAsync(QslService s) => _up.TestAsync(s, Current());

    /// <summary>
    /// Writes every field back into the shared settings object. Club Log and HamQTH callsigns are
    /// stored uppercased with the invariant culture.
    /// </summary>
    private void Apply()
    {
        string T(string k) => _t[k].Text.Trim();
        _s.QslLotwOn = _on[QslService.Lotw].Checked;
        _s.QslTqslPath = T("QslTqslPath");
        _s.QslLotwLocation = T("QslLotwLocation");
        _s.QslClubLogOn = _on[QslService.ClubLog].Checked;
        _s.QslClubLogEmail = T("QslClubLogEmail");
        _s.QslClubLogCall = T("QslClubLogCall").ToUpperInvariant();
        _s.QslEqslOn = _on[QslService.Eqsl].Checked;
        _s.QslEqslUser = T("QslEqslUser");
        _s.QslEqslNickname = T("QslEqslNickname");
        _s.QslQrzOn = _on[QslService.Qrz].Checked;
        _s.QslHamQthOn = _on[QslService.HamQth].Checked;
        _s.QslHamQthUser = T("QslHamQthUser");
        _s.QslHamQthCall = T("QslHamQthCall").ToUpperInvariant();
        // SecretApply receives the field text and the currently stored value. API keys and the
        // token are trimmed before the call; passwords are passed as typed.
        _s.QslClubLogPassword = SettingsDialog.SecretApply(_t["QslClubLogPassword"].Text, _s.QslClubLogPassword);
        _s.QslClubLogApiKey = SettingsDialog.SecretApply(_t["QslClubLogApiKey"].Text.Trim(), _s.QslClubLogApiKey);
        _s.QslEqslPassword = SettingsDialog.SecretApply(_t["QslEqslPassword"].Text, _s.QslEqslPassword);
        _s.QslQrzApiKey = SettingsDialog.SecretApply(_t["QslQrzApiKey"].Text.Trim(), _s.QslQrzApiKey);
        _s.QslHamQthPassword = SettingsDialog.SecretApply(_t["QslHamQthPassword"].Text, _s.QslHamQthPassword);
        _s.CtyAutoUpdate = _cty.Checked;
        _s.QslClubLogToken = SettingsDialog.SecretApply(_t["QslClubLogToken"].Text.Trim(), _s.QslClubLogToken);
        _s.QslLotwUser = T("QslLotwUser");
        _s.QslLotwPassword = SettingsDialog.SecretApply(_t["QslLotwPassword"].Text, _s.QslLotwPassword);
        _s.QslLotwAutoFetch = _lotwAuto.Checked;
    }

    // Eye button that toggles the password display of a secret field (drawn with SettingsDialog.EyeEditor).
    private Button EyeButton(TextBox tb)
    {
        var b = new Button { Width = 30, Height = tb.Height + 2, Margin = new Padding(0, 1, 3, 1), FlatStyle = FlatStyle.Flat, Text = "", TabStop = true, AccessibleName = "Show password" };
        b.FlatAppearance.BorderColor = Color.FromArgb(150, 150, 150);
        // The icon is redrawn on every paint. The last argument is true while the characters are
        // visible.
        b.Paint += (_, e) => SettingsDialog.EyeEditor.DrawEye(e.Graphics, new Rectangle(5, 4, b.Width - 10, b.Height - 8), !tb.UseSystemPasswordChar);
        b.Click += (_, _) =>
        {
            tb.UseSystemPasswordChar = !tb.UseSystemPasswordChar;
            _tip.SetToolTip(b, tb.UseSystemPasswordChar ? "Show password" : "Hide password");
            // Invalidate forces a repaint so the icon matches the new visibility state; the
            // tooltip is switched to the opposite action.
            b.Invalidate();
        };
        _tip.SetToolTip(b, "Show password");
        // Registered under the text box's Name, which Group set to the setting key.
        _eye[tb.Name] = b;
        return b;
    }

    /// <summary>Test seame: Auge per Test bedienen (wie der Nutzer).</summary>
    internal void TestEye(string key) => _eye[key].PerformClick();

    /// <summary>Test-Abfrage: hat ein Geheimnisfeld ein Augen-Symbol?</summary>
    internal bool TestHasEye(string key) => _eye.ContainsKey(key);

    /// <summary>
    /// These internal members let tests fill fields, toggle services and read results through the
    /// same controls a user would touch.
    /// </summary>
    internal void TestSet(string key, string text) => _t[key].Text = text;

    internal string TestGet(string key) => _t[key].Text;

    internal void TestOn(QslService s, bool on) => _on[s].Checked = on;

    /// <summary>
    /// Runs the real test path with whatever the fields currently hold.
    /// </summary>
    internal Task<QslResult> TestTest(QslService s) => TestAsync(s);

    /// <summary>
    /// Writes into the settings exactly as OK would, but without closing the form.
    /// </summary>
    internal void TestApply() => Apply();

    /// <summary>
    /// Reports whether a field currently masks its characters, which the eye button toggles.
    /// </summary>
    internal bool TestIsPassword(string key) => _t[key].UseSystemPasswordChar;

    internal static string[] TestSecretKeys => SecretKeys;
}
