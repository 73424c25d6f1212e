/*
 * A control that paints one line: a red label at the left, then text right-aligned to the right
 * margin. Committed text is coloured letter by letter as sure, weak or grey, and pending text
 * follows in the pending colour. When the text is too long, only its tail is shown. SetContent
 * stores the content and repaints only on change; with a row key it keeps a high-water length so
 * the line does not shrink within one row.
 */
#nullable enable
using System.Drawing;
using System.Windows.Forms;

namespace DaldeLia.App;

public sealed class TrxTextLine : Control
{
    public static readonly Color SureColor    = Color.FromArgb(230, 180, 70);
    public static readonly Color WeakColor    = Color.FromArgb(125, 145, 175);
    public static readonly Color PendingColor = Color.FromArgb(120, 135, 120);

    private readonly Font _font = new Font("Consolas", 15f, FontStyle.Bold);
    private readonly Font _labelFont = new Font("Consolas", 10.5f, FontStyle.Bold);

    private string _committed = "";
    private string _pending = "";
    private string _label = "";
    private bool[]? _weak;
    private bool[]? _grey;

    /// <summary>
    /// int.MinValue means "no row"; _hw is the longest total length seen for the current row; _cw
    /// is the measured character width, where -1 means not yet measured.
    /// </summary>
    private int _rowKey = int.MinValue;
    private int _hw;
    private float _cw = -1f;

    public TrxTextLine()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(10, 12, 10);
        Height = _font.Height + 10;
    }

    public void SetContent(string label, string committed, string pending, bool[]? weak = null, bool[]? grey = null,
        int rowKey = int.MinValue, Color? overrideColor = null)
    {
        // A new row key, or no key at all, resets the high-water length.
        if (rowKey != _rowKey || rowKey == int.MinValue)
        {
            _rowKey = rowKey;
            _hw = 0;
        }
        int t = committed.Length + pending.Length;
        if (rowKey != int.MinValue)
        {
            // Example: committed "AB" plus pending "C" sets _hw to 3; if the same row later sends
            // only "AB", pending becomes one space, so the right-aligned text keeps its position.
            if (t > _hw) _hw = t;
            else if (t < _hw) pending += new string(' ', _hw - t);
        }
        // Masks are compared by content, not by reference, so an unchanged update does not trigger
        // a repaint.
        if (label == _label && committed == _committed && pending == _pending
            && SameMask(weak, _weak) && SameMask(grey, _grey) && _override == overrideColor)
            return;
        _label = label; _committed = committed; _pending = pending;
        _weak = weak; _grey = grey; _override = overrideColor;
        Invalidate();
    }

    private Color? _override;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        // Measured once, as the average width of 20 'M' characters in the fixed font, so every
        // glyph sits on a fixed grid.
        if (_cw < 0f) _cw = TextRenderer.MeasureText(g, new string('M', 20), _font, Size.Empty, TextFormatFlags.NoPadding).Width / 20f;

        const TextFormatFlags flags = TextFormatFlags.NoPadding;

        var labelSize = TextRenderer.MeasureText(g, _label, _labelFont, Size.Empty, TextFormatFlags.NoPadding);
        int y = (Height - _font.Height) / 2;
        TextRenderer.DrawText(g, _label, _labelFont, new Point(6, (Height - labelSize.Height) / 2),
            Color.FromArgb(255, 90, 90), BackColor, flags);

        int labelEnd = 14 + labelSize.Width, avail = ClientSize.Width - 8;
        // Example: avail 400, labelEnd 100 and _cw 11 give 300/11, which is 27 characters; the Max
        // calls keep this at least 1.
        int capacity = Math.Max(1, (int)((avail - labelEnd) / Math.Max(1f, _cw)));
        string full = _committed + _pending;
        // Keeps the tail: a 40-character string with capacity 27 starts at index 13.
        int start = Math.Max(0, full.Length - capacity);
        string shown = full[start..];
        // Counts the committed characters still visible; this is 0 once all committed text has
        // scrolled off.
        int committedShown = Math.Clamp(_committed.Length - start, 0, shown.Length);
        // Right-aligned: the text ends at the right margin, independent of its length.
        int right = avail - (int)Math.Round(shown.Length * (double)_cw);

        // Runs: committed (sure/weak letter by letter) and pending in one colour.
        int i = 0;
        // Merges consecutive letters of the same kind into one DrawText call. Mask indices are
        // absolute (start + i), so they line up with the full committed string.
        while (i < committedShown)
        {
            int kind = Kind(start + i);
            int j = i + 1;
            while (j < committedShown && Kind(start + j) == kind) j++;
            // An override colour replaces every per-letter colour.
            var c = _override ?? (kind == 2 ? PendingColor : kind == 1 ? WeakColor : SureColor);
            TextRenderer.DrawText(g, shown[i..j], _font, new Point(right + (int)Math.Round(i * (double)_cw), y), c, BackColor, flags);
            i = j;
        }
        if (shown.Length > committedShown)
            TextRenderer.DrawText(g, shown[committedShown..], _font,
                new Point(right + (int)Math.Round(committedShown * (double)_cw), y),
                _override ?? PendingColor, BackColor, flags);
    }

    private bool IsWeak(int i) => _weak != null && i >= 0 && i < _weak.Length && _weak[i];

    private bool IsGrey(int i) => _grey != null && i >= 0 && i < _grey.Length && _grey[i];

    /// <summary>
    /// Grey takes priority over weak; indices outside a mask count as sure (0).
    /// </summary>
    private int Kind(int i) => IsGrey(i) ? 2 : IsWeak(i) ? 1 : 0;

    private static bool SameMask(bool[]? a, bool[]? b)
        => a == b || (a != null && b != null && a.Length == b.Length && a.AsSpan().SequenceEqual(b));

    protected override void Dispose(bool disposing)
    {
        // The control owns both fonts, so it disposes them here.
        if (disposing) { _font.Dispose(); _labelFont.Dispose(); }
        base.Dispose(disposing);
    }
}
