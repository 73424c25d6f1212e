namespace DaldeLia.App;

/// <summary>
/// Keeps tooltips from being left on screen: tips of hidden or minimised windows and of moving
/// controls are taken down, and all tips go before a dialog or message box opens.
/// </summary>
internal static class TipGuard
{
    static readonly List<(ToolTip Tip, Control Owner)> _tips = new();

    /// <summary>Registers a tooltip of a window; it is disposed with the window.</summary>
    public static ToolTip Attach(ToolTip tip, Control owner)
    {
        if (!_tips.Exists(x => x.Tip == tip && x.Owner == owner)) _tips.Add((tip, owner));
        owner.Disposed += (_, _) => { _tips.RemoveAll(x => x.Owner == owner); tip.Dispose(); };
        return tip;
    }

    /// <summary>A control that moves or hides: its tip goes with each such change.</summary>
    public static void Volatile(ToolTip tip, Control c)
    {
        void Down(object? s, EventArgs e) { try { tip.Hide(c); } catch (Exception) { } }
        c.Move += Down;
        c.VisibleChanged += Down;
        c.EnabledChanged += Down;
        c.MouseLeave += Down;
    }

    /// <summary>Takes down every tip of the form; <paramref name="quiet"/> keeps them off until <see cref="Wake"/>.</summary>
    public static void QuietForm(Form f, bool quiet)
    {
        foreach (var (tip, owner) in _tips.ToArray())
        {
            if (owner.IsDisposed || (owner as Form ?? owner.FindForm()) != f) continue;
            HideAll(tip, owner);
            if (quiet) tip.Active = false;
        }
    }

    public static void Wake(Form f)
    {
        foreach (var (tip, owner) in _tips.ToArray())
            if (!owner.IsDisposed && (owner as Form ?? owner.FindForm()) == f) tip.Active = true;
    }

    /// <summary>All tips down (before a dialog or message box).</summary>
    public static void QuietAll()
    {
        foreach (var (tip, owner) in _tips.ToArray())
            if (!owner.IsDisposed) HideAll(tip, owner);
    }

    /// <summary>Periodic check: forgets disposed windows, takes down tips of hidden or minimised ones.</summary>
    public static void Sweep()
    {
        _tips.RemoveAll(x => x.Owner.IsDisposed);
        foreach (var (tip, owner) in _tips.ToArray())
        {
            var f = owner as Form ?? owner.FindForm();
            if (!owner.Visible || f is null || !f.Visible || f.WindowState == FormWindowState.Minimized)
                HideAll(tip, owner);
        }
    }

    static void HideAll(ToolTip tip, Control root)
    {
        void Walk(Control c)
        {
            if (!string.IsNullOrEmpty(tip.GetToolTip(c)) && c.IsHandleCreated)
                try { tip.Hide(c); } catch (Exception) { }
            foreach (Control k in c.Controls) Walk(k);
        }
        Walk(root);
    }
}
