namespace DaldeLia.App;

/// <summary>Yes/No question before a change that cannot be undone; No is the default button.</summary>
internal static class Confirm
{
    public static bool Ask(IWin32Window owner, string text, string title) =>
        MessageBox.Show(owner, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
}
