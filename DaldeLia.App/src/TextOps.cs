using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldeLia.App;

/// <summary>
/// A recording <see cref="Graphics"/> stand-in for the display's TEXT layer.
/// The text render writes its draw calls here instead of to a screen
/// Graphics; the recording becomes a frame's op list and is replayed into an
/// offscreen bitmap.
/// </summary>
sealed class TextOps
{
    /// <summary>
    /// Clear the recording. The ops list and the per row emits are rebuilt
    /// every frame; the font → <see cref="FontKey"/> cache is kept, but
    /// bounded: on overflow it is dropped and rebuilt lazily on use.
    /// </summary>
    public void Reset()
    {
        // The op list and row list are rebuilt every frame, so both start empty here.
        this.Ops.Clear();
        this.Rows.Clear();
        // This resets only the value the getter reports. No Smooth op is recorded, so replay keeps
        // the mode of its fresh Graphics until a Smooth op appears.
        _smooth = SmoothingMode.None;
        // The cache is keyed by Font reference, so a caller that creates new Font objects grows it
        // every frame. Past 32 entries it is dropped whole and refilled by Key().
        if (_keys.Count > 32)
        {
            _keys.Clear();
        }
    }

    /// <summary>The <see cref="FontKey"/> for <paramref name="f"/></summary>
    public FontKey Key(Font f)
    {
        if (!_keys.TryGetValue(f, out FontKey k))
        {
            // FontKey.Of runs once per Font instance. Two equal fonts that are distinct objects
            // get separate entries.
            _keys[f] = k = FontKey.Of(f);
        }
        return k;
    }

    private static Color Col(Brush b)
    {
        // An op stores only a colour, so brushes other than SolidBrush are refused when recorded
        // rather than when replayed.
        return b is SolidBrush sb ? sb.Color
            : throw new NotSupportedException("TextOps: only SolidBrush");
    }

    /// <summary>
    /// Records a <see cref="TextOpKind.Smooth"/> op
    /// </summary>
    public SmoothingMode SmoothingMode
    {
        get { return _smooth; }
        // Every set records an op, even when the value is unchanged, so replay sees each change in
        // recording order.
        set { _smooth = value; this.Ops.Add(new TextOp { Kind = TextOpKind.Smooth, Smooth = value }); }
    }

    /// <summary>Records a <see cref="TextOpKind.Clear"/> op</summary>
    public void Clear(Color c)
    {
        this.Ops.Add(new TextOp { Kind = TextOpKind.Clear, C1 = c });
    }

    /// <summary>Records a <see cref="TextOpKind.FillRect"/> op</summary>
    public void FillRectangle(Brush b, float x, float y, float w, float h)
    {
        this.Ops.Add(new TextOp { Kind = TextOpKind.FillRect, C1 = Col(b), X = x, Y = y, W = w, H = h });
    }

    /// <inheritdoc cref="FillRectangle(Brush,float,float,float,float)"/>
    public void FillRectangle(Brush b, Rectangle r)
    {
        this.FillRectangle(b, r.X, r.Y, r.Width, r.Height);
    }

    /// <summary>Records a <see cref="TextOpKind.FillTri"/> op</summary>
    public void FillPolygon(Brush b, PointF[] p)
    {
        // Only triangles fit the op's six coordinates.
        if (p.Length != 3)
        {
            throw new NotSupportedException("TextOps: only triangles");
        }

        // W/H carry the second vertex, not a size. The executor unpacks X,Y / W,H / X2,Y2 in this
        // same order.
        this.Ops.Add(new TextOp
        {
            Kind = TextOpKind.FillTri, C1 = Col(b),
            X = p[0].X, Y = p[0].Y, W = p[1].X, H = p[1].Y, X2 = p[2].X, Y2 = p[2].Y
        });
    }

    /// <summary>Records a <see cref="TextOpKind.FillEllipse"/> op</summary>
    public void FillEllipse(Brush b, float x, float y, float w, float h)
    {
        this.Ops.Add(new TextOp { Kind = TextOpKind.FillEllipse, C1 = Col(b), X = x, Y = y, W = w, H = h });
    }

    /// <summary>Records a <see cref="TextOpKind.DrawEllipse"/> op</summary>
    public void DrawEllipse(Pen p, float x, float y, float w, float h)
    {
        // Only the pen's colour and width are recorded. Any other pen setting is not replayed.
        this.Ops.Add(new TextOp { Kind = TextOpKind.DrawEllipse, C1 = p.Color, PenW = p.Width, X = x, Y = y, W = w, H = h });
    }

    /// <summary>Records a <see cref="TextOpKind.DrawLine"/> op</summary>
    public void DrawLine(Pen p, int x1, int y1, int x2, int y2)
    {
        this.Ops.Add(new TextOp { Kind = TextOpKind.DrawLine, C1 = p.Color, PenW = p.Width, X = x1, Y = y1, X2 = x2, Y2 = y2 });
    }

    /// <summary>Records a <see cref="TextOpKind.DrawRect"/> op</summary>
    public void DrawRectangle(Pen p, int x, int y, int w, int h)
    {
        this.Ops.Add(new TextOp { Kind = TextOpKind.DrawRect, C1 = p.Color, PenW = p.Width, X = x, Y = y, W = w, H = h });
    }

    /// <summary>Records a <see cref="TextOpKind.Clip"/> op</summary>
    public void SetClip(Rectangle r)
    {
        this.Ops.Add(new TextOp { Kind = TextOpKind.Clip, X = r.X, Y = r.Y, W = r.Width, H = r.Height });
    }

    /// <summary>Records a <see cref="TextOpKind.ResetClip"/> op</summary>
    public void ResetClip()
    {
        this.Ops.Add(new TextOp { Kind = TextOpKind.ResetClip });
    }

    /// <summary>Records the "text at point" draw call as a replayable op</summary>
    public void DrawText(string s, Font f, Point p, Color fg, Color bg, TextFormatFlags fl)
    {
        this.Ops.Add(new TextOp
        {
            Kind = TextOpKind.TextAt, S = s, Font = this.Key(f),
            X = p.X, Y = p.Y, C1 = fg, C2 = bg, Flags = fl,
        });
    }

    /// <summary>Records the "text in rectangle" draw call as a replayable op</summary>
    public void DrawText(string s, Font f, Rectangle r, Color fg, Color bg, TextFormatFlags fl)
    {
        this.Ops.Add(new TextOp
        {
            Kind = TextOpKind.TextIn, S = s, Font = this.Key(f),
            X = r.X, Y = r.Y, W = r.Width, H = r.Height, C1 = fg, C2 = bg, Flags = fl,
        });
    }

    /// <summary>
    /// Records a whole snapshot-row's text as ONE super-op, and returns the
    /// <see cref="RowTextOp"/> the caller fills with the row's text,
    /// geometry and colours.
    /// </summary>
    public RowTextOp RowText()
    {
        RowTextOp r = new();
        this.Rows.Add(r);
        // The op holds the RowTextOp by reference, so whatever the caller fills in after this
        // returns is what replay draws. It must be filled before the frame is executed.
        this.Ops.Add(new TextOp { Kind = TextOpKind.RowText, Row = r });
        return r;
    }

    // --- font → FontKey cache (avoids re-keying per call) -----------------
    private readonly Dictionary<Font, FontKey>
        _keys = new(ReferenceEqualityComparer.Instance);

    // --- the recording ------------------------------------------------------
    /// <summary>The recorded ops, in recording order</summary>
    public readonly List<TextOp> Ops = new();

    /// <summary>Every emitted row text op this pass</summary>
    public readonly List<RowTextOp> Rows = new();

    /// <summary>The current smoothing mode</summary>
    private SmoothingMode _smooth = SmoothingMode.None;
}
