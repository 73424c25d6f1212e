using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldeLia.App;

/// <summary>
/// A queued map drawing operation: shapes, text, clipping, smoothing, or a row
/// (<see cref="RowTextOp"/>).
/// </summary>
internal struct TextOp
{
    /// <summary>
    /// Kind selects the operation. As a struct, queued ops are stored inline; only S is a heap
    /// reference.
    /// </summary>
    public TextOpKind Kind;
    public SmoothingMode Smooth;
    public TextFormatFlags Flags;
    public Color C1, C2;
    public float X, Y, W, H, X2, Y2, PenW;
    public string? S;
    public FontKey Font;
    public RowTextOp Row;
}

internal enum TextOpKind : byte
{
    /// <summary>
    /// The byte backing keeps ops small. Clear is the zero value of an unset Kind.
    /// </summary>
    Clear, FillRect, FillTri, FillEllipse, DrawEllipse, DrawLine, DrawRect, TextAt, TextIn,
    Clip, ResetClip, Smooth, RowText
}
