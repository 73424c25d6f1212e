namespace DaldeLia.App;

/// <summary>A round globe button: blue when it can open the web page, a grey outline otherwise.</summary>
internal sealed class GlobeButton : Control
{
    internal static readonly Color GlobeBlue = Color.FromArgb(30, 115, 225);

    public GlobeButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        TabStop = false;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Cursor and drawing follow the enabled state: a hand and a blue globe, or a default
    /// cursor and a gray outline.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var bg = new SolidBrush(Parent?.BackColor ?? SystemColors.Control))
            e.Graphics.FillRectangle(bg, ClientRectangle);
        int size = Math.Min(Width, Height) - 2;
        if (size < 2) return;   // not laid out yet: GDI+ refuses the zero-size pen and arcs
        var r = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
        if (Enabled)
        {
            // The previous smoothing mode is restored before returning, because the Graphics
            // object belongs to the paint event.
            var smo = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var fill = new SolidBrush(GlobeBlue))
                e.Graphics.FillEllipse(fill, r.X, r.Y, size - 1, size - 1);
            using (var pen = new Pen(Color.White, Math.Max(1.2f, size / 14f)))
            {
                e.Graphics.DrawEllipse(pen, r.X + size * 0.28f, r.Y + 0.5f, size * 0.44f, size - 2); // longitude
                e.Graphics.DrawLine(pen, r.X + 1, r.Y + size / 2f, r.X + size - 2, r.Y + size / 2f); // equator
                e.Graphics.DrawArc(pen, r.X + size * 0.1f, r.Y + size * 0.12f, size * 0.8f, size * 0.30f, 200, 140);
                e.Graphics.DrawArc(pen, r.X + size * 0.1f, r.Y + size * 0.58f, size * 0.8f, size * 0.30f, 20, 140);
            }
            using (var rim = new Pen(Color.FromArgb(10, 60, 150)))
                e.Graphics.DrawEllipse(rim, r.X, r.Y, size - 1, size - 1);
            e.Graphics.SmoothingMode = smo;
            return;
        }

        var oldMode = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var p = new Pen(Color.FromArgb(175, 175, 175), 1.2f))
        {
            e.Graphics.DrawEllipse(p, r.X, r.Y, size - 1, size - 1);
            e.Graphics.DrawEllipse(p, r.X + size * 0.28f, r.Y, size * 0.44f, size - 1);
            e.Graphics.DrawLine(p, r.X, r.Y + size / 2f, r.X + size - 1, r.Y + size / 2f);
        }

        e.Graphics.SmoothingMode = oldMode;
    }
}
