/*
 * Records the main text layer into a TextFrame as drawing operations plus hit rectangles.
 * RecordTextFrame paints the column backgrounds, gathers the visible rows from the store, picks
 * the row nearest the transceiver frequency, and lays out labels. For each placement it draws the
 * signal marker, the call cell, a leader line and the windowed body text. It then adds RTTY marks
 * and texts and the DX info, and ends with FinishRecord. FinishRecord turns the timestamps taken
 * at the start, after preparation and after the row loop into milliseconds for the statistics and
 * for the peak read by TakeTextMs.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using DaldeLia.Core.Rtty;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>本体テキスト層のフレーム記録。入力はレーン計算の結果とジオメトリ、
/// 出力はフレームの描画命令とヒット領域。</summary>
public sealed partial class SkimmerView
{
    /// <summary>本体テキスト層を <paramref name="f"/> に記録する: 左欄の塗り、Call 欄
    /// (CQ・符号・UP・RST・送ったレポート)、本文欄、RTTY 印と本文、DX 情報。</summary>
    private void RecordTextFrame(TextFrame f, TextGeo geo)
    {
        // The local H hides the view's H property for the rest of this method.
        int H = geo.H, W = geo.W;                       // 記録時点の寸法で書く
        // The flag is cleared before recording, so a change that sets it during recording causes a
        // further record.
        _textDirty = false;
        TextGate.Built(_clock.ElapsedMilliseconds);
        long gs0 = Stopwatch.GetTimestamp();            // 計測: 開始
        f.Reset();
        // Each record takes a new sequence number from _frameSeq.
        f.Seq = ++_frameSeq;
        f.Geo = geo;
        f.RecordedTicks = gs0;                          // 録った時刻
        TextOps ops = f.Ops;
        var hit = f.Hit; var wHit = f.WordHit; var cHit = f.CallHit; var mHit = f.MarkHit;
        var leaders = f.Leaders;
        Color backBase = BackColor;
        f.Back = backBase;
        ops.Clear(backBase);

        // 左端から: 印の欄 → Call 欄 → 本文欄。
        int textW = TextWidth, markL = MarkerLeft, textL = TextLeft;
        int colW = CallColWidth, callL = CallLeft;
        Color upColor = Color.FromArgb(0, 230, 255);
        // The call column starts 2 px left of callL, matching the call hit rectangles below.
        ops.FillRectangle(CallColBrush, callL - 2, 0, colW + 2, H);
        ops.FillRectangle(MarkColBrush, markL, 0, 16, H);
        if (_showText) ops.DrawLine(TextDivPen, textL - 9, 0, textL - 9, H);
        if (XmasRule.Active)                              // DARC X-MAS: 欄の注記
            ops.DrawText("DARC X-MAS CONTEST – participant hidden", _callFontRegular,
                new Rectangle(callL, H - LineH - 4, colW, LineH + 2),
                Color.FromArgb(255, 170, 60), Color.FromArgb(14, Gap, 14),
                TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        // With no store, the frame holds only backgrounds; all three timestamps are equal, so the
        // preparation and loop times are zero.
        if (_store is null) { FinishRecord(f, gs0, gs0, gs0); return; }

        int lineH = LineH;
        float cw = Math.Max(1f, _charWidth);
        // nowSec falls back to 0 when no store clock is set.
        double nowSec = StoreClock?.Invoke() ?? 0.0;
        var prep = _prep; prep.Clear();
        foreach (DisplayRow row in _store.Rows)
        {
            if (!row.Shown) continue;
            float y = YOf(row.FrequencyHz);
            // Rows up to one line height beyond either edge are kept, so labels cut by the edge
            // still take part in layout.
            if (y < -lineH || y > H + lineH) continue;              // 可視範囲外
            // A row is kept only if it has a call, a manual call, or non-blank body text while
            // text is shown.
            if (row.Call is null && row.ManualCall is null
                && !(_showText && !string.IsNullOrWhiteSpace(row.Line))) continue;
            prep.Add(row, y);
        }
        DisplayRow? cursorRow = null;     // 周波数線上の 1 行
        // A NaN transceiver frequency means no cursor row.
        if (!double.IsNaN(_trxHz))
        {
            double best = double.MaxValue;
            foreach (DisplayRow c in prep.Rows)
            {
                // With a passband, a row qualifies within 50 Hz outside its edges; without one,
                // within 100 Hz of _trxHz. The nearest qualifier wins: at 1500 Hz, rows at 1420
                // and 1560 both qualify and 1560 is chosen.
                bool tx = HasPassband
                    ? c.FrequencyHz >= TrxPassLo - 50
                        && c.FrequencyHz <= TrxPassHi + 50
                    : Math.Abs(c.FrequencyHz - _trxHz) <= 100;
                double d = Math.Abs(c.FrequencyHz - _trxHz);
                if (tx && d < best) { best = d; cursorRow = c; }
            }
        }
        prep.Resolve(Calls, cursorRow, _showText, _flash.ContainsKey);
        // Layout reads prep.Items after Resolve. The placements it produces are stored on the
        // frame, and the RTTY drawing later reads them through f.Placements.
        _labels.Layout(prep.Items, lineH, H, _placeBuf);
        IReadOnlyList<LabelPlacement> placed = f.SetPlacements(_placeBuf);
        long gs1 = Stopwatch.GetTimestamp();            // 計測: 準備

        float markX = markL + 2;
        f.MarkL = markL;
        int textX0 = textL + 4;                                 // 本文欄の左余白
        // Window width in characters, at least 4; for example, textW 410 and cw 8 give 50.
        int maxChars = Math.Max(4, (int)((textW - 10) / cw));
        Color bgDim = CqColor;
        foreach (LabelPlacement lp in placed)
        {
            // IndexOf maps the placement key back to its row in prep.
            int ci = prep.IndexOf[lp.Key];
            DisplayRow row = prep.Rows[ci];
            float signalY = lp.SignalY, top = lp.Top;
            // A row dims when it is inactive and its last activity is older than DimAfterSec.
            bool dim = !row.Active && nowSec - row.LastActivitySec > DimAfterSec;
            bool hover = _hoverKey == row.Key;

            // 標しは周波数軸に置く。
            Color sig = row.KeyDown ? Color.Yellow
                : dim ? Color.FromArgb(80, 120, 80) : Color.FromArgb(120, 230, 120);
            if (hover) sig = Blend(sig, Color.White, 0.55f);
            ops.SmoothingMode = SmoothingMode.AntiAlias;
            ops.FillPolygon(CachedBrush(sig), hover
                ? Tri(markX - 1, signalY, markX + 9, signalY - 6, signalY + 6)     // hover は大きく
                : Tri(markX, signalY, markX + 8, signalY - 5, signalY + 5));
            if (!lp.Placed)                                     // 本体は場所が無い
            {
                ops.SmoothingMode = SmoothingMode.None;
                // A row without a label keeps only its marker hit areas.
                hit.Add((new RectangleF(markL, signalY - 5, 16, 10), row));
                mHit.Add((new RectangleF(markL, signalY - 5, 16, 10), row));
                continue;
            }
            hit.Add((new RectangleF(markL, signalY - 5, 16, 10), row));
            mHit.Add((new RectangleF(markL, signalY - 5, 16, 10), row));
            float py = top;
            float cy = py + lineH / 2f;
            bool isCursor = ReferenceEquals(row, cursorRow);
            ops.SmoothingMode = SmoothingMode.None;

            Color rail = Color.FromArgb(150, 185, 150);
            // The cursor row's background and lane colour are blended toward red by about 27%.
            Color rowBg = isCursor ? Blend(backBase, Color.FromArgb(200, 30, 30), 0.274509817f) : backBase;
            Color laneMask = isCursor ? Blend(Color.FromArgb(14, Gap, 14), Color.FromArgb(200, 30, 30), 0.274509817f)
                : Color.FromArgb(14, Gap, 14);
            if (isCursor)                                       // 行ハイライト
            {
                var wash = CachedBrush(Color.FromArgb(70, 200, 30, 30));
                if (_showText) ops.FillRectangle(wash, textL, py - 1, textW, lineH);
                ops.FillRectangle(wash, callL - 2, py - 1, colW + 2, lineH);
            }
            int cx = callL + 2;
            int callRight = -1;
            // Clips to the call cell; ResetClip below removes it.
            ops.SetClip(new Rectangle(callL - 2, (int)py - 1, colW + 2, lineH));
            CallEntry? me = prep.Entries[ci];
            string? callText = prep.Shown[ci];
            // While a flash is shown, its text replaces the call, and clearing callText skips the
            // CQ word, call, UP and reports.
            if (_flash.TryGetValue(row.Key, out var flash))     // コール入力の着色フラッシュ
            {
                ops.FillRectangle(CachedBrush(_manualColor), callL, py - 1, colW, lineH);
                ops.DrawText(flash.Item1, _callFont, new Point(callL + 2, (int)py),
                    Color.White, _manualColor,
                    TextFormatFlags.Left | TextFormatFlags.NoPadding);
                callText = null;
            }
            Color cellFore = System.Drawing.Color.Empty;
            if (callText is not null)
            {
                // The quality comes from the resolved entry when there is one; otherwise it is
                // computed from the row against the SCP database.
                CallQuality q = me?.Quality ?? DisplayTextStore.Quality(row, ScpDatabase.Current);
                // Manual calls are coloured by quality only; other calls go through CallColorOf,
                // which can hide them.
                cellFore = row.ManualCall is not null
                    ? QualityColor(q) : CallColorOf(callText, q, null);
                if (cellFore.IsEmpty)                       // 非表示なら符号を描かない
                { TestHiddenCalls++; callText = null; }
            }
            if (row.Cq || row.CqHeld)                       // CQ マーク
            {
                // The CQ word is drawn only when a call follows it.
                if (callText is not null)
                {
                    ops.DrawText(row.CqWord, _callFont, new Point(cx, (int)py), bgDim, laneMask,
                        TextFormatFlags.Left | TextFormatFlags.NoPadding);
                    cx += (int)Math.Round((row.CqWord.Length + 1) * cw);
                }
            }
            if (callText is not null)
            {
                // Dim rows move 30% toward the lane colour.
                if (dim) cellFore = Blend(cellFore, Color.FromArgb(14, Gap, 14), 0.3f);
                bool friend = IsFriend?.Invoke(callText) == true;
                Font callFont = friend ? _callFont : _callFontRegular;
                if (friend) TestBoldDrawn++;
                if (_callStatus is not null && _callStatus.TryGetValue(callText, out var nStatus))
                    cellFore = StatusColor(nStatus, cellFore);
                bool mineHead = row.ManualCall is not null;          // 手入力の符号
                // The manual colour overrides any status colour.
                if (mineHead)
                    cellFore = dim ? Blend(_manualColor, Color.FromArgb(14, Gap, 14), 0.3f) : _manualColor;
                rail = cellFore;                                     // 引き出し線 = 行の発色
                string cShown = callText.Length > 10 ? callText[..10] : callText;
                Color cell = laneMask;
                ops.DrawText(cShown, callFont, new Point(cx, (int)py), cellFore, cell,
                    TextFormatFlags.Left | TextFormatFlags.NoPadding);
                cHit.Add((new RectangleF(callL - 2, py - 1, colW + 2, lineH), row, callText));
                // callRight tracks the right edge for the next item; -1 means no call was drawn.
                callRight = cx + (int)Math.Round(cShown.Length * cw);
                if (mineHead)                                       // 手入力の印 = 丸
                {
                    const int sq = 6, gap = 4;
                    float sx = callRight + 3, sy = py + lineH / 2f - sq / 2f;
                    ops.SmoothingMode = SmoothingMode.AntiAlias;
                    if (row.ManualSpotted) ops.FillEllipse(CachedBrush(_manualColor), sx, sy, sq, sq);
                    else ops.DrawEllipse(CachedPen(_manualColor, 1.4f), sx, sy, sq, sq);
                    ops.SmoothingMode = SmoothingMode.None;
                    // Later items move past the circle and its gap.
                    callRight += gap + sq;
                }
                // UP comes from the row for this call; manual rows fall back to the row's UpWord.
                string? upShown = row.UpFor(callText) ?? (mineHead ? row.UpWord : null);
                if (upShown is not null)                       // UP 表示
                {
                    // The gap is 0.6 character widths; for example, cw 10 gives 6 px.
                    int ux = callRight + (int)Math.Round(cw * 0.6);
                    ops.DrawText(upShown, _callFont, new Point(ux, (int)py),
                        dim ? Blend(upColor, Color.FromArgb(14, Gap, 14), 0.3f) : upColor,
                        laneMask, TextFormatFlags.Left | TextFormatFlags.NoPadding);
                    callRight = ux + (int)Math.Round(upShown.Length * cw);
                }
                // Only the first report whose call matches, ignoring case, is drawn. As dt2 rises,
                // 1 - dt2 falls and the colour moves from the lane colour toward RstColor.
                foreach (var (dc, dt, dt2) in _dxReports)       // DX 局の RST(薄→本色)
                    if (string.Equals(dc, callText, StringComparison.OrdinalIgnoreCase))
                    {
                        int dx = callRight + (int)Math.Round(cw * 0.6);
                        ops.DrawText(dt, _callFont, new Point(dx, (int)py),
                            Blend(RstColor, laneMask, 1f - dt2), laneMask,
                            TextFormatFlags.Left | TextFormatFlags.NoPadding);
                        callRight = dx + (int)Math.Round(dt.Length * cw);
                        break;
                    }
                string? given = GivenReportFor?.Invoke(row.Key);  // 送ったレポート
                if (given is not null)
                {
                    int gx = callRight + (int)Math.Round(cw * 0.6);
                    ops.DrawText(given, _reportFont, new Point(gx, (int)py + 1),
                        dim ? Blend(GivenReportColor, laneMask, 0.3f) : GivenReportColor,
                        laneMask, TextFormatFlags.Left | TextFormatFlags.NoPadding);
                    // The report uses a different font, so its width is measured instead of
                    // counted in cw.
                    callRight = gx + TextRenderer.MeasureText(given, _reportFont, System.Drawing.Size.Empty,
                        TextFormatFlags.Left | TextFormatFlags.NoPadding).Width;
                    TestGivenDrawn++;
                }
            }
            ops.ResetClip();
            // A leader is added when a call was drawn or the label was moved off its signal; the
            // cursor row's leader is red.
            if (callRight >= 0 || lp.Displaced)
                leaders.Add((row.Key, signalY, cy, isCursor ? Color.FromArgb(255, 90, 90) : rail));
            if (!_showText)                                     // 本文欄なし
            {
                // Without a text column, the row hit covers the marker and call columns only.
                hit.Add((new RectangleF(markL, py - 1, MarkerCol + colW, lineH), row));
                continue;
            }

            // 本文(描画・ヒット・凍結窓も実際に描く文字数で取る)
            bool frozen = _freezeKey == row.Key;		    // 凍結中の行は窓を動かさない
            string shown;
            int gA, gE;
            List<(int, int)> gRanges;
            // A frozen row reuses its cached window while it still fits in maxChars; otherwise the
            // window is rebuilt and cached again below.
            if (frozen && _frozen is { } fr && fr.Item1.Length <= maxChars)
            {
                shown = fr.Item1; gA = fr.Item2; gE = fr.Item3; gRanges = fr.Item4;
            }
            else
            {
                // 可視列で窓を取る(番兵を含む列のままだと窓がずれる)。
                string vis = MorseTable.Visible(row.Line);
                int vComm = MorseTable.VisibleIndex(row.Line, row.Committed.Length);
                // Committed and pending lengths are converted to visible positions, and then
                // offset by the window start. For example, with 60 visible characters and maxChars
                // 50, start is 10; vComm 45 and vLen 5 give ga 35 and ge 40.
                int vLen = MorseTable.VisibleIndex(row.Line, row.Committed.Length + row.Pending.Length) - vComm;
                int start = Math.Max(0, vis.Length - maxChars);
                string seg = vis[start..];
                int ga = Math.Clamp(vComm - start, 0, seg.Length);
                int ge = Math.Clamp(vComm + vLen - start, ga, seg.Length);
                var gr = _greyBuf; gr.Clear();
                foreach (var (s0, l0) in row.GreyRanges)
                {
                    int vs = MorseTable.VisibleIndex(row.Line, s0);
                    int vl = MorseTable.VisibleIndex(row.Line, s0 + l0) - vs;
                    // Grey ranges are clipped to the window and end no later than ga, the
                    // committed end.
                    int a = Math.Max(vs - start, 0), e = Math.Min(vs + vl - start, ga);
                    if (e > a) gr.Add((a, e));
                }
                // The cache gets a copy because _greyBuf is reused for every row.
                if (frozen) _frozen = (seg, ga, ge, new List<(int, int)>(gr));
                shown = seg; gA = ga; gE = ge; gRanges = gr;
            }
            int x = textX0;
            int x1 = x + (int)Math.Round(shown.Length * cw);
            Color tcol = dim ? Color.FromArgb(140, 137, 130) : row.KeyDown
                ? Color.FromArgb(255, 255, 140) : (row.Cq || row.CqHeld) ? CqColor : WfTextColor;
            // Text is drawn only when gE > 0, meaning some committed or pending character falls in
            // the window.
            if (gE > 0) DrawRowText(ops, row.Key, shown, gA, gE, gRanges, x, (int)py,
                x1, tcol, rowBg, lineH, cw);
            // The row hit runs from the marker column to the right edge; the word hit keeps x and
            // shown, so lookups use the same window that was drawn.
            hit.Add((new RectangleF(markL, py - 1, W - markL, lineH), row));
            wHit.Add((new RectangleF(textL, py - 1, textW, lineH), row, x, shown));
            if (frozen)     // 一時停止印 = 縦棒二本
            {
                var freezeBrush = CachedBrush(Color.FromArgb(200, 200, 120));
                ops.FillRectangle(freezeBrush, textL + 2, py + 2, 2, lineH - 5);
                ops.FillRectangle(freezeBrush, textL + 6, py + 2, 2, lineH - 5);
            }
        }
        long gs2 = Stopwatch.GetTimestamp();            // 計測: 行ループ
        // The RTTY marks and texts are drawn after the row loop because they avoid the rows in
        // f.Placements.
        DrawRttyMarks(f, callL, colW, markX, lineH, H); // RTTY 印(印の欄)
        DrawRttyTexts(f, textL, textW, textX0, maxChars, lineH, H, cw);

        // 捕捉した信号の情報(左下)
        DrawDxInfo(ops, callL, colW, H);
        FinishRecord(f, gs0, gs1, gs2);
    }

    /// <summary>記録の計測。全体・準備・行ループ・後段の時間を統計に加える。</summary>
    private void FinishRecord(TextFrame f, long tText, long tPrep, long tLoop)
    {
        // Converts a span of Stopwatch ticks to milliseconds.
        static double Ms(long a, long b) => (b - a) * 1000.0 / Stopwatch.Frequency;
        long gsEnd = Stopwatch.GetTimestamp();
        double total = Ms(tText, gsEnd);
        // _textMs keeps the largest total until TakeTextMs reads and clears it.
        _textMs = Math.Max(_textMs, total);
        PaintStats.AddText(total);
        // Besides the total, it splits the time into preparation, row loop and the steps after the
        // loop.
        TextStats.AddRecord(total, Ms(tText, tPrep), Ms(tPrep, tLoop), Ms(tLoop, gsEnd));
    }
}
