/*
 * Records the RTTY parts of a text frame and holds the RTTY channel state they read. DrawRttyMarks
 * puts a mark, call and RTTY tag in the call column for qualifying call-list entries, and
 * DrawRttyTexts puts decoded channel text in the text column. Both first collect the tops of
 * placed labels so they avoid rows already used, and both append hit rectangles to the frame.
 * SetRttyChannels keeps at most 48 snapshots and signals a row change only when the content
 * differs. RttyEntryAt and RttyTextAt return the first stored hit rectangle that contains a point.
 */
using System.Drawing.Drawing2D;
using DaldeLia.Core.Display;
using DaldeLia.Core.Rtty;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>RTTY の印と本文の記録、および RTTY チャネルの受け渡し。</summary>
public sealed partial class SkimmerView
{
    /// <summary>RTTY 印(印の欄)を記録する。置いたラベルと重なる局・非表示の局は出さない。</summary>
    private void DrawRttyMarks(TextFrame f, int callL, int colW, float tip, int lineH, int h)
    {
        // Without a call list, no marks are recorded.
        CallList? calls = Calls;
        if (calls is null) return;
        TextOps ops = f.Ops;
        var hit = f.RttyHit;

        // 置いたラベルとの重なり回避で使う Top の集合
        var taken = _takenBuf; taken.Clear();
        // Only placed labels reserve a row; an unplaced label has just its signal marker.
        foreach (LabelPlacement p in f.Placements) if (p.Placed) taken.Add(p.Top);
        Color ry = CallListForm.RyColor;
        var sel = _rttySel;                                     // 周波数昇順(同値は登録順)
        sel.Clear();
        foreach (CallEntry e in calls.Entries)
            if (e.IsRtty && e.Quality > CallQuality.Uncertain) sel.Add((e.FrequencyHz, sel.Count, e));
        sel.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
        foreach ((_, _, CallEntry e) in sel)
        {
            float y = YOf(e.FrequencyHz);
            // Entries whose frequency maps outside 0..h are skipped.
            if (y < 0 || y > h) continue;
            float top = y - lineH / 2f;
            bool overlaps = false;
            // Any reserved top closer than one line height counts as a clash; with lineH 14 and
            // top 100, a taken 90 clashes but 86 does not.
            foreach (float t in taken) if (Math.Abs(t - top) < lineH) { overlaps = true; break; }
            if (overlaps) continue;
            Color cellFore = CallColorOf(e.Call, e.Quality, null);
            // An empty colour from CallColorOf hides the call: it is counted, and no mark is drawn
            // and no row reserved.
            if (cellFore.IsEmpty) { TestHiddenCalls++; continue; }
            // Reserving the row makes later, higher-frequency entries that overlap it lose to this
            // one.
            taken.Add(top);
            ops.SmoothingMode = SmoothingMode.AntiAlias;
            // The triangle is anti-aliased, then smoothing is turned off again so the rectangles
            // and text after it draw unsmoothed.
            ops.FillPolygon(CachedBrush(ry), Tri(tip, y, tip + 8, y - 5, y + 5));
            ops.SmoothingMode = SmoothingMode.None;
            // The clip keeps long text inside the call cell; ResetClip below removes it.
            ops.SetClip(new Rectangle(callL - 2, (int)top - 1, colW + 2, lineH));
            Color rowBg = Color.FromArgb(14, Gap, 14);
            int cx = callL + 2;
            float cw = Math.Max(1f, _charWidth);
            if (e.Cq)
            {
                ops.DrawText(e.CqWord, _callFont, new Point(cx, (int)top), CqColor, rowBg,
                    TextFormatFlags.Left | TextFormatFlags.NoPadding);
                // Advances by the CQ word plus one space in character widths; for example, "CQ"
                // with cw 9 moves 27 px.
                cx += (int)Math.Round((e.CqWord.Length + 1) * cw);
            }
            bool friend = IsFriend?.Invoke(e.Call) == true;
            Font callFont = friend ? _callFont : _callFontRegular;
            if (friend) TestBoldDrawn++;
            if (_callStatus is not null && _callStatus.TryGetValue(e.Call, out var status))
                cellFore = StatusColor(status, cellFore);
            // Calls longer than 10 characters are cut to their first 10.
            string shown = e.Call.Length > 10 ? e.Call[..10] : e.Call;
            ops.DrawText(shown, callFont, new Point(cx, (int)top), cellFore, rowBg,
                TextFormatFlags.Left | TextFormatFlags.NoPadding);
            // The position comes from the character count times cw, not from a measured text
            // width.
            int tagX = cx + (int)Math.Round(shown.Length * cw) + 3;  // Call の続きに RTTY の印
            ops.DrawText(RttyTag, _ryFont, new Point(tagX, (int)top + 2),
                ry, rowBg, TextFormatFlags.Left | TextFormatFlags.NoPadding);
            ops.ResetClip();
            // The hit area is the whole call cell, not just the drawn text.
            hit.Add((new RectangleF(callL - 2, top - 1, colW + 2, lineH), e));
        }
    }

    /// <summary>RTTY 本文を本文欄に記録する。置いたラベルと重ならない位置に、最新の分だけを描く。</summary>
    private void DrawRttyTexts(TextFrame f, int textL, int textW, int textX0, int maxChars, int lineH, int h, float cw)
    {
        TextOps ops = f.Ops;
        var hit = f.RttyTextHit;
        // Nothing is recorded when text is hidden, RTTY is off or no snapshots exist.
        if (!_showText || !_rttyEnabled || _rttySnaps.Count == 0) return;
        var taken = _takenBuf; taken.Clear();
        foreach (LabelPlacement p in f.Placements) if (p.Placed) taken.Add(p.Top);
        Color ryText = CallListForm.RyColor;                    // 本文の色は印と同じ
        var placements = RttyTextView.Place(_rttySnaps, taken, YOf, lineH, h, true);
        foreach (RttyTextPlacement place in placements)
        {
            string text = place.Text;
            // Keeps the last maxChars characters; for example, a 50-character text with maxChars
            // 40 starts at index 10.
            int start = Math.Max(0, text.Length - maxChars);
            string shown = text[start..];                       // 窓には最新の分だけ
            if (shown.Length == 0) continue;
            int y = (int)place.Top;
            ops.DrawText(shown, _textFont, new Point(textX0, y), ryText, Color.FromArgb(14, Gap, 14),
                TextFormatFlags.Left | TextFormatFlags.NoPadding);
            // The hit returns the full snapshot with the same Id; if none is found, one is rebuilt
            // from the placement with 0 as its fifth argument.
            RttyChannelSnapshot? snap = null;
            foreach (RttyChannelSnapshot s in _rttySnaps)
                if (s.Id == place.Id) { snap = s; break; }
            snap ??= new RttyChannelSnapshot(
                place.Id, place.FrequencyHz, place.SnrDb, place.Text, 0, place.Inverted);
            // The shown substring is stored with the hit, so a lookup knows which part was
            // visible.
            hit.Add((new RectangleF(textL, place.Top - 1, textW, lineH), snap, shown));
        }
    }

    /// <summary>行キーから、呼出符号の右に描く送ったレポートを返す。</summary>
    public Func<int, string?>? GivenReportFor { get; set; }

    public IReadOnlyList<RttyChannelSnapshot> RttyChannels => _rttySnaps;

    public bool RttyEnabled
    {
        get => _rttyEnabled;
        set
        {
            if (_rttyEnabled == value) return;
            _rttyEnabled = value;
            // Turning RTTY off drops the stored snapshots immediately.
            if (!value) _rttySnaps = Array.Empty<RttyChannelSnapshot>();
            _textDirty = true;
            // With no loop the control repaints directly; with a loop, only the dirty flag is set.
            if (_loop is null) Invalidate();
        }
    }

    /// <summary>RTTY チャネルの写しを受け取る(最大 48 件)。変化が無ければ何もしない。</summary>
    public void SetRttyChannels(IReadOnlyList<RttyChannelSnapshot>? snaps)
    {
        IReadOnlyList<RttyChannelSnapshot> next;
        // Disabled, null and empty input all become the shared empty array, so repeated empty
        // updates match by reference in SameRtty.
        if (!_rttyEnabled || snaps is null || snaps.Count == 0) next = Array.Empty<RttyChannelSnapshot>();
        else if (snaps.Count <= 48) next = snaps;
        else next = snaps.Take(48).ToList();
        // An unchanged list skips RowsSoftChanged.
        if (SameRtty(_rttySnaps, next)) return;
        _rttySnaps = next;
        RowsSoftChanged();
    }

    internal static bool SameRtty(IReadOnlyList<RttyChannelSnapshot> a, IReadOnlyList<RttyChannelSnapshot> b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (!Equals(a[i], b[i])) return false;
        return true;
    }

    public CallEntry? RttyEntryAt(Point p)
    {
        // Rectangles are checked in recording order, and the first one that contains the point
        // wins.
        foreach (var (rect, entry) in _rttyHit)
            if (rect.Contains(p)) return entry;
        return null;
    }

    public RttyChannelSnapshot? RttyTextAt(Point p)
    {
        foreach (var (rect, snap, _) in _rttyTextHit)
            if (rect.Contains(p)) return snap;
        return null;
    }
}
