using SD = System.Drawing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldeLia.App;

/// <summary>
/// Executes recorded <see cref="TextOp"/>s into the offscreen bitmap the
/// screen blits. Owns the GDI objects (font cache, scratch brush, scratch
/// pen) and a per-row bitmap cache, validated on the row's text, geometry,
/// colours and reference keys (see <see cref="DrawRow"/>). The row bitmaps
/// never leave the executor.
/// </summary>
sealed class TextLayerExecutor : IDisposable
{
    /// <summary>Per-snapshot-row bitmap cache entry. Reference-compared
    /// status/SCP items stand in for their content.</summary>
    private sealed class RowCache
    {
        public string Vis = "";
        public string Grey = "";
        public int CEnd;
        public int PEnd;
        public int X0;       // draw origin
        public int TextRight;
        public int LineH;
        public int Fg;       // text colour the strip was built with
        public int Bg;
        public float Cw;     // char width
        public object Status; // reference key for the status map
        public object Scp;    // reference key for the ScpDatabase
        public FontKey Font;
        public SD.Bitmap Bmp;  // the text strip; null before the first build
        public bool Used;
    }

    /// <summary>
    /// The colour of the greyed text runs drawn into the row strip.
    /// </summary>
    private static readonly SD.Color GreyText
        = SD.Color.FromArgb(105, 120, 105);

    /// <summary>Guards cross-thread access to the executor</summary>
    public readonly object Lock = new();
    /// <summary>
    /// Realized GDI fonts, keyed by FontKey value, so equal keys from different recordings share
    /// one Font.
    /// </summary>
    private readonly Dictionary<FontKey, SD.Font> _fonts = new();
    /// <summary>
    /// The brush, pen and triangle array are scratch state mutated by each op. Execute takes no
    /// lock itself, so callers hold Lock around it.
    /// </summary>
    private readonly SD.SolidBrush _brush = new(SD.Color.Black);
    private readonly SD.Pen _pen = new(SD.Color.Black);
    private readonly SD.PointF[] _tri = new SD.PointF[3];

    // --- the row cache ------------------------------------------------
    // Per snapshot row key, a cached row strip, rebuilt on a cache miss
    // (row missing or a validity key changed); entries not drawn in a
    // pass are pruned at its end.
    private readonly Dictionary<int, RowCache>
        _rows = new();

    /// <summary>Cached row strips.</summary>
    internal int CachedRows { get { lock (Lock) return _rows.Count; } }

    /// <summary>GDI fonts realized.</summary>
    internal int FontCount { get { lock (Lock) return _fonts.Count; } }

    private SD.Font F(FontKey k)
    {
        if (!_fonts.TryGetValue(k, out SD.Font fo))
        {
            // Past 24 fonts, every realized font is disposed and the cache is refilled on demand.
            if (_fonts.Count > 24)
            {
                foreach (SD.Font f in _fonts.Values) { f.Dispose(); }
                _fonts.Clear();
            }
            _fonts[k] = fo = new SD.Font(k.Name, k.Size, k.Style, k.Unit);
        }
        return fo;
    }

    private SD.SolidBrush B(SD.Color c)
    {
        // The one brush serves every fill; its colour is changed only when it differs.
        if (_brush.Color != c) _brush.Color = c;
        return _brush;
    }

    private SD.Pen P(SD.Color c, float w)
    {
        if (_pen.Color != c) _pen.Color = c;
        if (_pen.Width != w) _pen.Width = w;
        return _pen;
    }

    /// <summary>
    /// Replay one frame's recording onto its (reused) back bitmap, sized to
    /// the frame's geometry.
    /// </summary>
    public void Execute(TextFrame f)
    {
        // After Dispose the GDI objects are gone, so the frame is marked failed instead of drawn.
        if (_disposed) { f.Failed = true; return; }
        long t0 = Stopwatch.GetTimestamp();

        // The pixel size, floored at 1 (a zero/negative client size
        // must not reach the bitmap constructor).
        int w = Math.Max(1, f.Geo.W);
        int h = Math.Max(1, f.Geo.H);

        // The back bitmap is reallocated only when the pixel size changes, as premultiplied ARGB.
        if (f.Bmp == null || f.Bmp.Width != w || f.Bmp.Height != h)
        {
            f.Bmp?.Dispose();
            f.Bmp = new SD.Bitmap(w, h, SD.Imaging.PixelFormat.Format32bppPArgb);
        }

        // A new Graphics per replay means smoothing and clip state never carry over from the
        // previous frame.
        using (SD.Graphics g = SD.Graphics.FromImage(f.Bmp))
        {
            foreach (TextOp o in f.Ops.Ops)
            {
                Run(g, o, f);
            }
        }

        // Pruning runs after the whole recording, so any row not drawn this frame loses its strip
        // and is rebuilt if it reappears.
        Prune();
        // Timestamp ticks converted to ms, e.g. 25,000 ticks at a Frequency of 10,000,000 is 2.5
        // ms.
        f.ExecMs = (Stopwatch.GetTimestamp() - t0) * 1000.0
            / Stopwatch.Frequency;
    }

    private void Run(SD.Graphics g, in TextOp o, TextFrame f)
    {
        switch (o.Kind)
        {
            // Op kinds without a case are skipped silently.
            default:
                return;
            case TextOpKind.Clear:
                g.Clear(o.C1);
                return;
            case TextOpKind.Smooth:
                g.SmoothingMode = o.Smooth;
                return;
            case TextOpKind.FillRect:
                g.FillRectangle(B(o.C1), o.X, o.Y, o.W, o.H);
                return;
            case TextOpKind.FillTri:
                _tri[0] = new SD.PointF(o.X, o.Y);
                _tri[1] = new SD.PointF(o.W, o.H);
                _tri[2] = new SD.PointF(o.X2, o.Y2);
                g.FillPolygon(B(o.C1), _tri);
                return;
            case TextOpKind.FillEllipse:
                g.FillEllipse(B(o.C1), o.X, o.Y, o.W, o.H);
                return;
            case TextOpKind.DrawEllipse:
                g.DrawEllipse(P(o.C1, o.PenW), o.X, o.Y, o.W, o.H);
                return;
            case TextOpKind.DrawLine:
                // Float coordinates are truncated toward zero on the way back to int.
                g.DrawLine(P(o.C1, o.PenW), (int)o.X, (int)o.Y,
                    (int)o.X2, (int)o.Y2);
                return;
            case TextOpKind.DrawRect:
                g.DrawRectangle(P(o.C1, o.PenW), (int)o.X, (int)o.Y,
                    (int)o.W, (int)o.H);
                return;
            case TextOpKind.Clip:
                g.SetClip(new SD.Rectangle((int)o.X, (int)o.Y, (int)o.W, (int)o.H));
                return;
            case TextOpKind.ResetClip:
                g.ResetClip();
                return;
            case TextOpKind.TextAt:
                TextRenderer.DrawText(g, o.S, F(o.Font),
                    new SD.Point((int)o.X, (int)o.Y), o.C1, o.C2, o.Flags);
                return;
            case TextOpKind.TextIn:
                TextRenderer.DrawText(g, o.S, F(o.Font),
                    new SD.Rectangle((int)o.X, (int)o.Y, (int)o.W, (int)o.H),
                    o.C1, o.C2, o.Flags);
                return;
            case TextOpKind.RowText:
                DrawRow(g, o.Row, f);
                return;
        }
    }

    /// <summary>
    /// Draw a row's text strip, from the cache when every validity key
    /// still matches, otherwise rebuilt first.
    /// </summary>
    private void DrawRow(SD.Graphics g, RowTextOp r, TextFrame f)
    {
        if (!_rows.TryGetValue(r.Key, out RowCache e))
        {
            // A new entry has no bitmap, which forces a miss on its first draw.
            _rows[r.Key] = e = new RowCache();
        }
        // Marks the entry as drawn this pass so Prune keeps it.
        e.Used = true;

        // The row strip runs from one pixel left of the draw origin to
        // the text's right edge; it is drawn at offs.
        int offs = Math.Max(0, r.X0 - 1);
        // For example, X0 = 10 and TextRight = 200 give offs = 9 and w = 200 + 2 - 9 = 193. X0 = 0
        // gives offs = 0.
        int w = Math.Max(1, r.TextRight + 2 - offs);
        int hh = r.LineH;
        string greyKey = GreyKey(r.GreyVis);
        // Every key must match for a hit. Status and Scp are compared by reference, so a change
        // inside the same map or database object does not invalidate the strip; only a new
        // instance does.
        if (e.Bmp != null && e.Bmp.Width == w && e.Bmp.Height == hh
            && e.Vis == r.Vis && e.CEnd == r.CEnd && e.PEnd == r.PEnd
            && e.Grey == greyKey
            && e.X0 == r.X0 && e.TextRight == r.TextRight && e.LineH == hh
            && e.Cw == r.Cw && e.Fg == r.TextCol.ToArgb()
            && e.Bg == r.RowBg.ToArgb()
            && ReferenceEquals(e.Status, r.Status)
            && ReferenceEquals(e.Scp, r.Scp) && e.Font == r.TextFont)
        {
            f.CacheHits++;
            // Drawn at Top - 1 because text sits at y = 1 inside the strip, which lands it on Top.
            g.DrawImageUnscaled(e.Bmp, offs, r.Top - 1);
            return;
        }
        f.CacheMisses++;

        // Rebuild (cache miss for this row).
        if (e.Bmp == null || e.Bmp.Width != w || e.Bmp.Height != hh)
        {
            e.Bmp?.Dispose();
            // The strip has no alpha. It is cleared to the row background and covers what lies
            // beneath it when blitted.
            e.Bmp = new SD.Bitmap(w, hh, SD.Imaging.PixelFormat.Format32bppRgb);
        }
        SD.Font fo = F(r.TextFont);
        using (SD.Graphics sg = SD.Graphics.FromImage(e.Bmp))
        {
            sg.Clear(r.RowBg);
            // The draw origin in strip coordinates, normally 1, or 0 when X0 <= 0.
            int tx = r.X0 - offs;
            int yy = 1;
            string text = r.Vis;
            if (r.CEnd > 0)
            {
                // Vis[0..CEnd) is drawn in the text colour, and [CEnd..PEnd) later in grey.
                string s1 = text.Substring(0, r.CEnd);
                TextRenderer.DrawText(sg, s1, fo, new SD.Point(tx, yy),
                    r.TextCol, r.RowBg, TextFormatFlags.NoPadding);
                if ((r.Status != null && r.Status.Count > 0)
                    || r.Scp != null)
                {
                    // Highlighted words are redrawn over the base text with an opaque row
                    // background.
                    HighlightCalls(sg, s1, tx, yy, r);
                    // The font cache may have been refilled while highlighting, so the base font
                    // is fetched again.
                    fo = F(r.TextFont);
                }
                // Greyed character runs, one draw per run at its char column.
                foreach ((int Start, int End) gv in r.GreyVis)
                {
                    // Runs with End <= Start are skipped. A run's x is Start * Cw rounded to even,
                    // e.g. 3 * 7.5 = 22.5 gives 22.
                    int s = gv.Start, en = gv.End;
                    if (en > s)
                    {
                        TextRenderer.DrawText(sg, text.Substring(s, en - s), fo,
                            new SD.Point(
                                tx + (int)Math.Round((double)(s * r.Cw)), yy),
                            GreyText, r.RowBg, TextFormatFlags.NoPadding);
                    }
                }
            }
            if (r.PEnd > r.CEnd)
            {
                // The tail segment starts at column CEnd, using the same rounding.
                string s2 = text.Substring(r.CEnd, r.PEnd - r.CEnd);
                TextRenderer.DrawText(sg, s2, fo, new SD.Point(
                    tx + (int)Math.Round((double)(r.CEnd * r.Cw)), yy),
                    GreyText, r.RowBg, TextFormatFlags.NoPadding);
            }
        }
        e.Vis = r.Vis;
        e.CEnd = r.CEnd;
        e.PEnd = r.PEnd;
        e.Grey = greyKey;
        e.X0 = r.X0;
        e.TextRight = r.TextRight;
        e.LineH = hh;
        e.Cw = r.Cw;
        e.Fg = r.TextCol.ToArgb();
        e.Bg = r.RowBg.ToArgb();
        e.Status = r.Status;
        e.Scp = r.Scp;
        e.Font = r.TextFont;
        g.DrawImageUnscaled(e.Bmp, offs, r.Top - 1);
    }

    /// <summary>Stable signature of the exact greyed runs to cache/reuse row strips.</summary>
    private static string GreyKey((int Start, int End)[] gv)
    {
        // For example, runs (3,7) and (10,12) give "3,7;10,12;". Order matters, so the same runs
        // in another order miss the cache.
        if (gv.Length == 0) return "";
        System.Text.StringBuilder sb = new();
        foreach ((int Start, int End) r in gv)
        {
            int s = r.Start, en = r.End;
            sb.Append(s).Append(',').Append(en).Append(';');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Redraw the words of <paramref name="text"/> that have a status colour,
    /// or that are callsigns known to the SCP database (in the sure colour
    /// and the bold font).
    /// </summary>
    private void HighlightCalls(
        SD.Graphics g, string text, int x0, int y, RowTextOp r)
    {
        int wt = 0;
        while (wt < text.Length)
        {
            // Words are split on spaces only; any other character belongs to the word.
            while (wt < text.Length && text[wt] == ' ') { wt++; }
            int we = wt;
            while (we < text.Length && text[we] != ' ') { we++; }
            if (we > wt)
            {
                string tok = text.Substring(wt, we - wt);
                SD.Color c = SD.Color.Empty;
                FontKey fk = r.TextFont;
                if (r.Status != null
                    && r.Status.TryGetValue(tok, out string stt))
                {
                    // A status colour wins. The SCP check runs only when no status colour was
                    // found.
                    c = SkimmerView.StatusColor(stt, SD.Color.Empty);
                }
                if (c.IsEmpty && r.Scp != null
                    && DaldeLia.Core.Spots.CallsignParser.IsCallsign(tok)
                    && r.Scp.Contains(tok))
                {
                    c = SkimmerView.SureColor;
                    fk = r.TextFontBold;
                }
                if (!c.IsEmpty)
                {
                    // The word's x is its character index times CharWidth, rounded.
                    TextRenderer.DrawText(g, tok, F(fk),
                        new SD.Point(x0 + (int)Math.Round((double)(wt * r.CharWidth)), y),
                        c, r.RowBg, TextFormatFlags.NoPadding);
                }
            }
            wt = we;
        }
    }

    /// <summary>Row keys to drop in <see cref="Prune"/> (reused).</summary>
    private List<int> _gone;

    /// <summary>
    /// Drop the row strips that were not drawn in this pass.
    /// </summary>
    private void Prune()
    {
        // The list is allocated only once a pass has something to drop, then reused.
        _gone?.Clear();
        foreach ((int k, RowCache e) in _rows)
        {
            // Every survivor's Used is cleared, so the next pass must mark it again to keep it.
            if (!e.Used) { (_gone ??= new List<int>()).Add(k); }
            e.Used = false;
        }
        if (_gone != null)
        {
            foreach (int k in _gone)
            {
                // The strip bitmap is disposed before the entry is removed.
                _rows[k].Bmp?.Dispose();
                _rows.Remove(k);
            }
        }
    }

    /// <summary>
    /// Set once <see cref="Dispose"/> has run; a second call is a no-op and
    /// later <see cref="Execute"/> calls fail the frame.
    /// </summary>
    private bool _disposed;

    public void Dispose()
    {
        lock (Lock)
        {
            // A second Dispose returns here without touching the already disposed objects.
            if (_disposed) { return; }
            _disposed = true;
            foreach (RowCache r in _rows.Values) { r.Bmp?.Dispose(); }
            _rows.Clear();
            foreach (SD.Font f in _fonts.Values) { f.Dispose(); }
            _fonts.Clear();
            _brush.Dispose();
            _pen.Dispose();
        }
    }
}
