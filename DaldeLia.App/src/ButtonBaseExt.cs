namespace DaldeLia.App;

/// <summary>Click simulation for buttons and button-style checkboxes.</summary>
internal static class ButtonBaseExt
{
    public static void PerformClickSafe(this ButtonBase b)
    {
        switch (b)
        {
            case Button btn: btn.PerformClick(); break;
            // Toggling Checked raises CheckedChanged; other button types are ignored.
            case CheckBox cb: cb.Checked = !cb.Checked; break;
        }
    }
}
