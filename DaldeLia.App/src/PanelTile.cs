/*
 * Draws one clickable tile whose look comes entirely from state properties; each setter stores its
 * value and repaints only on change. OnPaint draws the fill, edge, lamp, accent stripe, optional
 * chevron and speaker glyph, then the caption shrunk to fit, with an optional lower line. Colours
 * and metrics come from StyleA2 and ControlPanel and are scaled by the factor passed to SetFonts.
 * The lamp, accent, fill and text actually used are recorded in read-only properties. Mouse-up and
 * wheel input become LeftClick, RightClick, ChevronClick and Wheel events, and the chevron hit
 * test shares ControlPanel's geometry with the painting.
 */
using DaldeLia.Core.Display;

namespace DaldeLia.App;

/// <summary>
/// One tile of a studio bar (style A²): a box with caption, optional lower line, lamp on the left,
/// accent stripe at the bottom and a ▾ chevron when it has a menu. Clicks and the wheel are raised
/// as plain events; what they do is up to the owner.
/// </summary>
public sealed class PanelTile : Control
{
    /// <summary>
    /// Key selects the accent, the edge colour and whether StyleA2 gives the tile a lamp, and it
    /// cannot change later.
    /// </summary>
    public PanelTile(string key, ControlPanel.Group group = ControlPanel.Group.Display)
    {
        Key = key;
        Group = group;
        Accent = StyleA2.Accent(key);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        // The tile is not selectable, so clicking it does not take the keyboard focus.
        SetStyle(ControlStyles.Selectable, false);
        Cursor = Cursors.Hand;
    }

    public string Key { get; }
    public ControlPanel.Group Group { get; }

    public event Action? LeftClick;
    public event Action? RightClick;
    /// <summary>Click on the ▾ at the right; without a handler the chevron acts as a right-click.</summary>
    public event Action? ChevronClick;
    public event Action<int>? Wheel;

    string _caption = "", _lower = "";
    bool _on, _available = true, _captionDim, _annunc, _showLamp, _hasMenu, _prominent, _speaker;
    Color? _fill, _textOverride, _recLamp;
    Font? _capFont, _subFont;
    /// <summary>
    /// Scale factor for pixel metrics, set by SetFonts; 1 means 96-dpi sizes.
    /// </summary>
    double _scale = 1;

    public string Caption { get => _caption; set { if (_caption != (value ?? "")) { _caption = value ?? ""; Invalidate(); } } }
    public string Lower { get => _lower; set { if (_lower != (value ?? "")) { _lower = value ?? ""; Invalidate(); } } }
    public bool On { get => _on; set { if (_on != value) { _on = value; Invalidate(); } } }
    public bool Available { get => _available; set { if (_available != value) { _available = value; Invalidate(); } } }
    public bool CaptionDim { get => _captionDim; set { if (_captionDim != value) { _captionDim = value; Invalidate(); } } }
    /// <summary>Annunciator: the caption shows in the warning gold.</summary>
    public bool Annunc { get => _annunc; set { if (_annunc != value) { _annunc = value; Invalidate(); } } }
    public bool ShowLamp { get => _showLamp; set { if (_showLamp != value) { _showLamp = value; Invalidate(); } } }
    public bool HasMenu { get => _hasMenu; set { if (_hasMenu != value) { _hasMenu = value; Invalidate(); } } }
    public bool Prominent { get => _prominent; set { if (_prominent != value) { _prominent = value; Invalidate(); } } }
    public bool SpeakerIcon { get => _speaker; set { if (_speaker != value) { _speaker = value; Invalidate(); } } }
    /// <summary>One-off fill and text colours that replace the style's.</summary>
    public Color? Fill { get => _fill; set { if (_fill != value) { _fill = value; Invalidate(); } } }
    public Color? TextOverride { get => _textOverride; set { if (_textOverride != value) { _textOverride = value; Invalidate(); } } }
    /// <summary>The recording lamp's colour of the moment (it blinks); null = the plain lamp.</summary>
    public Color? RecLamp { get => _recLamp; set { if (_recLamp != value) { _recLamp = value; Invalidate(); } } }
    /// <summary>Accent colour of the bottom stripe and the fill tint; null = none.</summary>
    public (int, int, int)? Accent { get; set; }
    /// <summary>Smallest caption size (pt) a long caption may shrink to.</summary>
    public float MinPt { get; set; } = ControlPanel.MinFitPt;
    /// <summary>Caption font used when a lower line is shown.</summary>
    public Font? CapSubFont { get; set; }

    // What the last paint drew (read by the tests).
    public Rectangle LampRect { get; private set; }
    public Color LampDrawn { get; private set; }
    public Rectangle AccentRect { get; private set; }
    public Color AccentDrawn { get; private set; }
    public Color FillColor { get; private set; }
    public Color TextColor { get; private set; }

    public void SetFonts(Font caption, Font sub, double scale)
    {
        // A zero or negative scale falls back to 1, so metrics never collapse to zero or flip
        // sign.
        _capFont = caption; _subFont = sub; _scale = scale > 0 ? scale : 1;
        Invalidate();
    }

    public void Set(string caption, string lower, bool on, bool dim, bool available,
                    bool annunc = false, Color? fill = null, Color? text = null)
    {
        // Each setter repaints only when its own value changes, so calling Set with unchanged
        // state costs nothing. The optional fill and text arguments default to null and therefore
        // clear any earlier overrides.
        Caption = caption; Lower = lower; On = on; CaptionDim = dim; Available = available;
        Annunc = annunc; Fill = fill; TextOverride = text;
    }

    static Color C((int, int, int) c) => Color.FromArgb(c.Item1, c.Item2, c.Item3);
    /// <summary>
    /// Rounds a 96-dpi length to the current scale. Example: at scale 1.5, S(12) = 18.
    /// </summary>
    int S(double v) => (int)Math.Round(v * _scale);
    /// <summary>
    /// A tile has a lamp when ShowLamp asks for one or when the style gives its key a lamp.
    /// </summary>
    bool HasLampNow => _showLamp || StyleA2.HasLamp(Key);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The lit look needs both On and a lamp; On alone on a lampless tile keeps the base fill.
        bool lit = _on && HasLampNow;
        var baseFill = lit ? StyleA2.BaseOn : StyleA2.Base;
        // The accent is mixed into the fill with weight 0.12 when lit and 0.10 otherwise. The DEC
        // tile skips this tint but still gets its stripe below.
        var fill = Accent is { } acc && Key != "DEC" ? StyleA2.Mix(baseFill, acc, lit ? 0.12 : 0.10) : baseFill;
        if (!_available) fill = StyleA2.Dim(fill);
        // An explicit Fill replaces the computed colour entirely, including the dimming for an
        // unavailable tile.
        var back = _fill ?? C(fill);
        FillColor = back;
        using (var b = new SolidBrush(back)) g.FillRectangle(b, ClientRectangle);
        using (var p = new Pen(C(StyleA2.EdgeOf(Key)))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

        if (HasLampNow || _recLamp != null)
        {
            // Unavailable takes precedence over on and off. A RecLamp colour, when set, replaces
            // the result and also draws a lamp on tiles that otherwise have none.
            var lc = !_available ? StyleA2.LampNa : _on ? StyleA2.LampOn : StyleA2.LampOff;
            // The lamp is never smaller than 6×2 pixels, however small the scale.
            LampRect = new Rectangle(S(StyleA2.LampInset), S(StyleA2.LampInset) / 2 + 1, Math.Max(6, S(12)), Math.Max(2, S(StyleA2.LampH)));
            LampDrawn = _recLamp ?? C(lc);
            using var lb = new SolidBrush(LampDrawn);
            g.FillRectangle(lb, LampRect);
        }
        else { LampRect = Rectangle.Empty; LampDrawn = Color.Empty; }

        if (Accent is { } a)
        {
            int h = Math.Max(1, S(StyleA2.AccentH)), inset = S(StyleA2.AccentInset);
            AccentRect = new Rectangle(inset, Height - S(StyleA2.AccentTop) - h, Math.Max(0, Width - 2 * inset), h);
            // The stripe colour mixes from the computed, possibly dimmed fill and not from a Fill
            // override, so it dims along with an unavailable tile.
            AccentDrawn = C(StyleA2.Mix(fill, a, 0.55));
            using var ab = new SolidBrush(AccentDrawn);
            g.FillRectangle(ab, AccentRect);
        }
        else { AccentRect = Rectangle.Empty; AccentDrawn = Color.Empty; }

        int right = Width;
        if (_hasMenu)
        {
            var (cx, cy, cw, ch) = ControlPanel.ChevronRect(Width, Height, _scale);
            using var cb = new SolidBrush(C(_available ? ControlPanel.Chevron : StyleA2.TextNa));
            g.FillPolygon(cb, new[] { new Point(cx, cy), new Point(cx + cw, cy), new Point(cx + cw / 2, cy + ch) });
            // The caption area ends two scaled pixels left of the chevron, so the text does not
            // run under it.
            right = cx - S(2);
        }
        int left = 0;
        if (_speaker)
        {
            int sz = Math.Max(6, S(8)), sx = S(6), sy = (Height - sz) / 2;
            using var sb = new SolidBrush(C(_available ? StyleA2.Text2 : StyleA2.TextNa));
            g.FillPolygon(sb, new[] { new Point(sx, sy + sz / 3), new Point(sx + sz / 3, sy + sz / 3), new Point(sx + sz * 2 / 3, sy),
                                      new Point(sx + sz * 2 / 3, sy + sz), new Point(sx + sz / 3, sy + sz * 2 / 3), new Point(sx, sy + sz * 2 / 3) });
            // The speaker glyph is a box plus a cone, and the caption area starts right after it.
            left = sx + sz;
        }

        // Text colour order: override first, then unavailable grey, annunciator gold, dim colour,
        // and the normal text colour.
        var text = _textOverride ?? C(!_available ? StyleA2.TextNa : _annunc ? StyleA2.Gold : _captionDim ? StyleA2.Text2 : StyleA2.Text);
        TextColor = text;
        // With a lower line, CapSubFont is used when set; otherwise the SetFonts caption font, and
        // finally the control's Font.
        var capBase = (_lower.Length > 0 ? CapSubFont : null) ?? _capFont ?? Font;
        var area = new Rectangle(left, 0, Math.Max(1, right - left), Height);
        const TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                    | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        if (_lower.Length > 0)
        {
            var sub = _subFont ?? Font;
            // The lower line's height is measured on "Ag" to cover ascenders and descenders, and
            // the caption gets the space above it.
            int subH = TextRenderer.MeasureText(g, "Ag", sub, Size.Empty, flags).Height;
            var top = new Rectangle(area.X, 0, area.Width, Height - subH - S(3));
            DrawFit(g, _caption, capBase, top, text, flags);
            TextRenderer.DrawText(g, _lower, sub, new Rectangle(area.X, Height - subH - S(4), area.Width, subH),
                C(_available ? StyleA2.SubOnTile : StyleA2.TextNa), flags);
        }
        else DrawFit(g, _caption, capBase, area, text, flags);
    }

    /// <summary>Draws the caption, shrinking it down to MinPt when it does not fit the width.</summary>
    void DrawFit(Graphics g, string s, Font f, Rectangle r, Color col, TextFormatFlags flags)
    {
        if (s.Length == 0) return;
        var style = _prominent ? f.Style | FontStyle.Bold : f.Style;
        float pt = f.SizeInPoints;
        // A bold copy is made only for prominent tiles; only copies are ever disposed here, never
        // the font passed in.
        Font use = style == f.Style ? f : new Font(f.FontFamily, pt, style);
        try
        {
            // Shrinks in 0.5 pt steps while the text is wider than the area minus a small margin,
            // stopping at MinPt, where the text is drawn even if it still overflows. Example: 9 pt
            // with an 8 pt minimum tries 8.5 and then 8.
            while (pt > MinPt && TextRenderer.MeasureText(g, s, use, Size.Empty, flags).Width > r.Width - S(4))
            {
                pt = Math.Max(MinPt, pt - 0.5f);
                // Each replaced copy is disposed before the next one is created.
                if (use != f) use.Dispose();
                use = new Font(f.FontFamily, pt, style);
            }
            TextRenderer.DrawText(g, s, use, r, col, flags);
        }
        finally { if (use != f) use.Dispose(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing outside the tile cancels the click, so a press dragged off the tile does
        // nothing.
        if (!ClientRectangle.Contains(e.Location)) return;
        if (e.Button == MouseButtons.Left)
        {
            if (_hasMenu && ControlPanel.HitsChevron(Width, Height, _scale, e.X, e.Y))
            {
                // Without a ChevronClick handler, a left click on the chevron behaves like a right
                // click.
                if (ChevronClick != null) ChevronClick();
                else RightClick?.Invoke();
            }
            else LeftClick?.Invoke();
        }
        else if (e.Button == MouseButtons.Right) RightClick?.Invoke();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Marking the wheel event handled stops its default handling after this tile.
        if (e is HandledMouseEventArgs h) h.Handled = true;
        Wheel?.Invoke(e.Delta);
    }
}
