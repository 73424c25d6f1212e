// QSO editor — edit a logbook entry: all fields,
// incl. comment, WYSIWYG into the displayed ADIF.

using System.Globalization;
using DaldeLia.Core.Logbook;

namespace DaldeLia.App;

/// <summary>
/// Dialog to edit a logbook entry: every field individually, plus comment. The
/// values land WYSIWYG into the displayed ADIF — start/end need "YYYY-MM-DD
/// HH:MM:SS" (UTC); an empty field is removed, unmapped fields keep their value.
/// </summary>
internal sealed class QsoEditDialog : Form
{
    /// <summary>The edited fields when the dialog is accepted (ADIF spelling, same
    /// format as <c>LogQso.Fields</c>); null when cancelled.</summary>
    public Dictionary<string, string>? Result { get; private set; }

    /// <summary>
    /// Case-insensitive so lookups match regardless of the key spelling used by callers and tests.
    /// </summary>
    private readonly Dictionary<string, TextBox> _tb = new(StringComparer.OrdinalIgnoreCase);
    private readonly LogQso _q;

    // Field order and label — ADIF key ↔ dialog.
    private static readonly (string Key, string Label)[] Fields =
    {
        ("CALL", "Callsign"), ("START", "Start UTC (YYYY-MM-DD HH:MM:SS)"), ("END", "End UTC"),
        ("FREQ", "Frequency MHz"), ("BAND", "Band"), ("MODE", "Mode"),
        ("RST_SENT", "RST sent"), ("RST_RCVD", "RST received"),
        ("NAME", "Name"), ("QTH", "QTH"), ("GRIDSQUARE", "Locator"),
        ("DXCC", "DXCC number"), ("COUNTRY", "Land"),
        ("DARC_DOK", "DOK"), ("STATE", "State"), ("COMMENT", "Note"),
    };

    public QsoEditDialog(LogQso q)
    {
        _q = q;
        Text = $"Edit QSO – {q.Call}";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
        foreach (var (key, label) in Fields)
        {
            table.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Padding = new Padding(0, 5, 8, 0),
            });
            var tb = new TextBox { Width = key is "COMMENT" or "COUNTRY" or "QTH" ? 260 : 170, Margin = new Padding(3, 2, 3, 2) };
            tb.Text = key switch
            {
                "START" => q.StartUtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "",
                "END" => q.EndUtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "",
                _ => q.F(key),
            };
            if (key is "CALL" or "GRIDSQUARE" or "MODE" or "DARC_DOK" or "STATE")
                tb.CharacterCasing = CharacterCasing.Upper;
            _tb[key] = tb;
            table.Controls.Add(tb);
        }

        // None keeps the dialog open when validation fails; only the click handler sets OK, after
        // Build succeeds.
        var ok = new Button { Text = "Save", AutoSize = true, DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        buttons.Controls.AddRange(new Control[] { cancel, ok });

        ok.Click += (_, _) =>
        {
            var result = Build(out var err);
            if (result is null)
            {
                MessageBox.Show(this, err, "Edit QSO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Result = result;
            DialogResult = DialogResult.OK;
        };
        // Enter runs the same validation as clicking Save.
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(table);
        Controls.Add(buttons);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    /// <summary>Builds the final fields into a modified copy of the original; null with an
    /// error message when the entries are invalid. Internal for the unit tests.</summary>
    internal Dictionary<string, string>? Build(out string? err) =>
        BuildFields(_q, _tb.ToDictionary(kv => kv.Key, kv => kv.Value.Text, StringComparer.OrdinalIgnoreCase), out err);

    /// <summary>Test hook: sets a field value — the same check applies to keyboard input.</summary>
    internal void TestSet(string key, string text) => _tb[key].Text = text;

    /// <summary>
    /// Input must hold every key listed in Fields, because each one is read with the indexer, which
    /// throws for a missing key.
    /// </summary>
    internal static Dictionary<string, string>? BuildFields(
        LogQso q, IReadOnlyDictionary<string, string> input, out string? err)
    {
        err = null;
        // Edits go into a copy of the original fields, so keys the dialog does not show keep their
        // values and q.Fields stays untouched.
        var f = new Dictionary<string, string>(q.Fields, StringComparer.OrdinalIgnoreCase);
        var inv = CultureInfo.InvariantCulture;

        // Callsign: required
        var call = input["CALL"].Trim().ToUpperInvariant();
        if (call.Length == 0) { err = "Callsign is missing."; return null; }

        // Start/end: UTC fields; the end is read relative to the start, empty end removes it
        if (!QsoDraft.TryParseUtc(input["START"].Trim(), null, out var start))
        {
            err = "Start is not readable (YYYY-MM-DD HH:MM:SS, UTC).";
            return null;
        }
        f["CALL"] = call;
        // Start is split into ADIF date and time, e.g. 14:05:09 gives TIME_ON "140509".
        f["QSO_DATE"] = start.ToString("yyyyMMdd", inv);
        f["TIME_ON"] = start.ToString("HHmmss", inv);
        var endTxt = input["END"].Trim();
        if (endTxt.Length == 0)
        {
            f.Remove("QSO_DATE_OFF");
            f.Remove("TIME_OFF");
        }
        else if (QsoDraft.TryParseUtc(endTxt, start, out var end))
        {
            f["QSO_DATE_OFF"] = end.ToString("yyyyMMdd", inv);
            f["TIME_OFF"] = end.ToString("HHmmss", inv);
        }
        else
        {
            err = "End is not readable.";
            return null;
        }

        // Frequency: decimal MHz.
        var freq = input["FREQ"].Trim().Replace(',', '.');
        if (freq.Length > 0 && !double.TryParse(freq, NumberStyles.Float, inv, out _))
        {
            err = "Frequency is not readable (MHz, e.g. 7.025).";
            return null;
        }

        var num = input["DXCC"].Trim();
        // NumberStyles.None allows digits only, so "-1", "+5" or "1 2" are rejected; the trimmed
        // text is stored as typed.
        if (num.Length > 0 && !int.TryParse(num, NumberStyles.None, inv, out _))
        {
            err = "DXCC number is not readable.";
            return null;
        }

        // CALL, START, END and FREQ are handled separately and must not appear here.
        var fields = new[] { "BAND", "MODE", "RST_SENT", "RST_RCVD", "NAME", "QTH",
            "GRIDSQUARE", "DXCC", "COUNTRY", "DARC_DOK", "STATE", "COMMENT" };
        foreach (var key in fields)
        {
            var t = input[key].Trim();
            // Band is stored lower-case without spaces, e.g. "20 M" becomes "20m".
            if (key is "BAND") t = t.ToLowerInvariant().Replace(" ", "");
            // An empty entry deletes the key instead of storing an empty value.
            if (t.Length == 0) f.Remove(key); else f[key] = t;
        }
        // FREQ: keep MHz.
        if (freq.Length == 0)
            f.Remove("FREQ");
        else
            f["FREQ"] = freq;
        return f;
    }
}
