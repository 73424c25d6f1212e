using System.Text;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Logbook;
using static System.Math;

namespace DaldeLia.App;

/// <summary>
/// The result of a callsign lookup in one window: the data found for the call. If the call itself is not
/// listed, the data of its base callsign are shown (<see cref="CallLookupFallback"/>). Action buttons:
/// Watch (<c>gemerkt.txt</c>), Delete (call list/column – it reappears only after a new confirmation),
/// Block (<c>blacklist.txt</c>) and OK. <b>ESC</b> closes the window (OK is the
/// <see cref="Form.AcceptButton"/> and <see cref="Form.CancelButton"/>), <b>ENTER</b> too – the hint
/// "Close with ESC" sits next to the buttons.
/// </summary>
internal sealed class LookupResultForm : Form
{
    /// <summary>Action callbacks from the main window – this window can act on calls on its own (Watch/Delete/Block).</summary>
    internal sealed record CallActions(Func<bool> IsMarked, Action ToggleMark, Action Delete, Action Block);

    /// <summary>Extra information about the call: its region and the most recent QSOs with it, newest first.</summary>
    internal sealed record Extras(IReadOnlyList<QsoHistoryEntry>? Qsos, string? Region);

    /// <summary>At most this many recent QSOs are shown.</summary>
    public const int MaxQsos = 5;

    internal string QsoText { get; private set; } = "";

    internal string RegionText { get; private set; } = "";

    internal int TestLinkCount => CountLinks(this);

    private static int CountLinks(Control c)
        => c.Controls.Cast<Control>().Sum(x => (x is LinkLabel ? 1 : 0) + CountLinks(x));

    internal Label EscHint { get; private set; } = null!;

    /// <summary>
    /// ESC reaches CancelButton through ProcessDialogKey; true means the key was handled.
    /// </summary>
    internal bool TestEsc() => ProcessDialogKey(Keys.Escape);

    /// <summary>
    /// Only the first control with exactly this text is clicked; an unknown text does nothing.
    /// </summary>
    internal void TestClick(string text)
    {
        foreach (var c in Elems(this))
        {
            if (c is ButtonBase b && b.Text == text)
            {
                b.PerformClickSafe();
                return;
            }
        }
    }

    internal IReadOnlyList<string> TestButtons { get; private set; } = Array.Empty<string>();

    internal string TestInfoText { get; private set; } = "";

    internal string Call { get; private set; } = "";

    public LookupResultForm(LookupOutcome? o, string call, CallActions? actions = null, Extras? extras = null)
    {
        // The call is trimmed and upper-cased once here, so the title, every message, tooltip and
        // Call use the same spelling.
        call = call.Trim().ToUpperInvariant();
        // The outcome's base call wins; only without an outcome is it derived from the call
        // itself.
        var baseCall = o?.BaseCall ?? CallLookupFallback.BaseCallOf(call);
        var lr = o?.Result;
        Text = call;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        KeyPreview = true;

        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        // lr is non-null only when o is non-null (lr comes from o?.Result), so o! in the found
        // branch cannot be null.
        var info = lr is null
            ? "No lookup service is set up (QRZ.com XML needs a subscription; HamQTH is free – " +
              "Setup → Callsign lookup …)."
            : lr.Describe().Replace(" (" + lr.Source + ")", "") + (o!.Substitute
                ? $"\n\nFallback match: {call} itself is not listed – the data belong to the base callsign {baseCall}."
                : "");
        TestInfoText = info;
        // Information only for a direct hit; a missing service, a miss or a base-call fallback all
        // show Warning.
        var icon = new PictureBox
        {
            Image = (lr is { Found: true } && !o!.Substitute ? SystemIcons.Information : SystemIcons.Warning).ToBitmap(),
            SizeMode = PictureBoxSizeMode.AutoSize,
            Margin = new Padding(0, 0, 10, 0)
        };
        // Height 0 leaves the height unbounded, so long text wraps at 460 pixels and grows
        // downwards.
        var label = new Label { AutoSize = true, MaximumSize = new Size(460, 0), Text = info, Margin = new Padding(0, 6, 0, 10) };
        var iconRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
        iconRow.Controls.Add(icon);
        iconRow.Controls.Add(label);
        table.Controls.Add(iconRow);

        if (extras is not null)
            AddExtras(table, extras);

        // Closed through both AcceptButton and CancelButton, so ENTER and ESC act exactly like
        // clicking OK.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, Anchor = AnchorStyles.Right, MinimumSize = new Size(80, 0) };
        table.Controls.Add(ButtonRow(call, actions, ok));

        Controls.Add(table);
        AcceptButton = ok;
        CancelButton = ok;
        // Close() also ends a window opened with Show(), where a button's DialogResult alone does
        // not close it.
        ok.Click += (_, _) => Close();
        Call = call;
    }

    /// <summary>The information block next to the lookup result: the call's region and the most recent QSOs with it.</summary>
    private void AddExtras(TableLayoutPanel table, Extras x)
    {
        if (!string.IsNullOrEmpty(x.Region))
        {
            RegionText = x.Region;
            table.Controls.Add(new Label
            {
                AutoSize = true,
                Text = x.Region,
                Margin = new Padding(0, 0, 0, 8),
                Font = new Font(Font, FontStyle.Bold)   // a little more emphasis: it is the other interesting information about the station
            });
        }
        if (x.Qsos is { Count: > 0 })
        {
            // The header counts shown against available, e.g. 8 QSOs give "(5 of 8, newest first)"
            // followed by five lines.
            var sb = new StringBuilder($"Recent QSOs ({Min(MaxQsos, x.Qsos.Count)} of {x.Qsos.Count}, newest first):");
            foreach (var q in x.Qsos.Take(MaxQsos))
                sb.Append('\n').Append($"{q.DateText}  {q.TimeText} UTC  {(q.Band.Length > 0 ? q.Band : "–"),-5}  {q.Call}");
            QsoText = sb.ToString();
            table.Controls.Add(new Label
            {
                AutoSize = true,
                Text = QsoText,
                Margin = new Padding(0, 0, 0, 10),
                Font = new Font("Consolas", Font.SizeInPoints)   // fixed-width so the columns line up
            });
        }
        else
            QsoText = null!;
    }

    /// <summary>The button row: OK to the right; when an <paramref name="a"/> set is there, Watch (checkbox),
    /// Delete and Block to the left, followed by the ESC hint.</summary>
    private TableLayoutPanel ButtonRow(string call, CallActions? a, Button ok)
    {
        var row = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 0) };
        // The percent column takes all spare width, which pushes OK in the AutoSize column to the
        // right edge.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var left = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
        if (a is not null)
            AddActions(left, call, a);
        var hint = new Label
        {
            Text = "Close with ESC",
            AutoSize = true,
            ForeColor = Color.FromArgb(90, 90, 90),   // darker than SystemColors.GrayText: on a light background it nearly went missing
            Font = new Font(Font.FontFamily, Max(9f, Font.SizeInPoints - 1.5f)),
            Margin = new Padding(4, 7, 0, 0)          // nudge it down to the buttons' text line
        };
        left.Controls.Add(hint);
        EscHint = hint;
        ok.Margin = new Padding(12, 3, 0, 3);
        row.Controls.Add(left, 0, 0);
        row.Controls.Add(ok, 1, 0);
        // Taken after the action controls and the hint are added; the hint is a Label, so the
        // order is Watch, Delete, Block, OK, or only OK.
        TestButtons = left.Controls.Cast<Control>().Where(c => c is ButtonBase).Select(c => c.Text).Append(ok.Text).ToList();
        return row;
    }

    /// <summary>The call-action checkbox and the Delete/Block buttons; after Delete/Block the form closes (like OK).</summary>
    private void AddActions(FlowLayoutPanel btns, string call, CallActions a)
    {
        var tip = TipGuard.Attach(new ToolTip(), this);

        var mark = new CheckBox
        {
            Text = "Watch",
            Appearance = Appearance.Button,
            AutoSize = true,
            MinimumSize = new Size(80, 0),
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0, 3, 6, 3)
        };
        void AktualisiereTipp()
            => tip.SetToolTip(mark, mark.Checked
                ? $"{call} is on the watch list (gemerkt.txt, treated as reliable) – click = remove from the watch list"
                : $"Add {call} to the watch list (gemerkt.txt) – then treated as reliable");

        var sync = true;   // no toggling while the initial state is set (no CheckedChanged)
        mark.Checked = a.IsMarked();
        sync = false;
        AktualisiereTipp();
        mark.CheckedChanged += (_, _) =>
        {
            // While sync is set, changes made in code skip ToggleMark, so re-reading the state
            // cannot toggle it a second time.
            if (sync) return;
            try { a.ToggleMark(); } catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("LookupResultForm.Merken", ex); }
            sync = true;
            // If ToggleMark failed, this puts the box back to the state that is really stored.
            mark.Checked = a.IsMarked();   // show the state actually stored
            sync = false;
            AktualisiereTipp();
        };

        var del = new Button { Text = "Delete", AutoSize = true, MinimumSize = new Size(80, 0), Margin = new Padding(0, 3, 6, 3) };
        tip.SetToolTip(del, $"Remove {call} from the call list and the call column – it will reappear only after a new confirmation");
        del.Click += (_, _) =>
        {
            // Cancelling the question leaves the call and the window untouched.
            if (!Confirm.Ask(this, $"Remove {call} from the call list and the call column?\n\nIt will reappear only after a new confirmation.", "Delete callsign"))
                return;
            // The window closes even if Delete throws; the error is only logged.
            try { a.Delete(); } catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("LookupResultForm.Loeschen", ex); }
            DialogResult = DialogResult.OK;   // close (as with OK)
            Close();
        };
        var block = new Button { Text = "Block", AutoSize = true, MinimumSize = new Size(80, 0), Margin = new Padding(0, 3, 6, 3) };
        tip.SetToolTip(block, $"Add {call} to the block list (blacklist.txt) – no longer shown and never spotted");
        block.Click += (_, _) =>
        {
            if (!Confirm.Ask(this, $"Add {call} to the block list (blacklist.txt)?\n\nIt will then no longer be shown and will never be spotted.", "Block callsign"))
                return;
            // The window closes even if Block throws; the error is only logged.
            try { a.Block(); } catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("LookupResultForm.Sperren", ex); }
            DialogResult = DialogResult.OK;
            Close();
        };

        btns.Controls.Add(mark);
        btns.Controls.Add(del);
        btns.Controls.Add(block);
    }

    // Pre-order enumeration of the entire control tree (each control, then its children) – for test clicks by text
    internal static System.Collections.Generic.IEnumerable<Control> Elems(Control r)
    {
        foreach (var c in r.Controls.Cast<Control>())
        {
            yield return c;
            foreach (var x in Elems(c)) yield return x;
        }
    }
}
