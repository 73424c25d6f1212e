/*
 * Builds a modal, auto-sized dialog and returns the box's text on OK, or null for any other
 * result, including closing the window. The prompt label, the text box and the OK/Cancel row are
 * stacked in a one-column table and shown over the owner.
 */
namespace DaldeLia.App;

/// <summary>Asks for one line of text; null when cancelled.</summary>
internal static class InputDialog
{
    public static string? Ask(IWin32Window owner, string title, string prompt, string initial)
    {
        using var f = new Form
        {
            Text = title, Font = new Font("Segoe UI", 9F), FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        var box = new TextBox { Text = initial, Width = 260 };
        var ok = new Button { Text = "OK", Width = 90, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        // With right-to-left flow the first control added sits rightmost, so Cancel ends up to the
        // right of OK.
        btns.Controls.AddRange([cancel, ok]);
        var tl = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(12) };
        tl.Controls.Add(new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(360, 0) });
        tl.Controls.Add(box);
        tl.Controls.Add(btns);
        f.Controls.Add(tl);
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // Selecting the whole initial text once the dialog is shown lets the first keystroke
        // replace it.
        f.Shown += (_, _) => { box.Focus(); box.SelectAll(); };
        return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
