/*
 * Supplies the text layer's per-frame resources: a pool of TextFrame objects that keeps at most
 * two spares and counts live frames, a one-time measurement of the body font's character width, a
 * snapshot of the current layout as TextGeo, and accessors that tests use to read timing and frame
 * state.
 */
using System.Drawing.Imaging;
using DaldeLia.Core.Display;
using DaldeLia.Core.Rtty;

namespace DaldeLia.App;

/// <summary>本体テキスト層のフレーム資材・ジオメトリ・計測と試験用の口。</summary>
public sealed partial class SkimmerView
{
    /// <summary>記録時間の最大値を取り出して 0 に戻す。</summary>
    public double TakeTextMs()
    {
        // Reads the recorded peak and clears it, so each call reports the largest record time
        // since the previous call.
        double ms = _textMs;
        _textMs = 0;
        return ms;
    }

    internal Bitmap? TestTextBitmap => _curFrame?.Bmp;
    internal long TestFrameSeq => _curFrame?.Seq ?? 0;
    internal bool TestFrameSync => _curFrame?.Sync ?? false;
    internal int TestFramesAlive => _framesAlive;
    internal TextLayerWorker TestWorker => _worker;
    internal TextLayerExecutor TestExecutor => _exec;

    /// <summary>
    /// Background recording needs the setting, a running loop and a text layer that is not
    /// disposed.
    /// </summary>
    private bool AsyncText => BackgroundText && _loop is not null && !_textDisposed;

    /// <summary>現在の寸法と表示設定からレイアウトの写しを作る。</summary>
    private TextGeo CurrentTextGeo() =>
        new TextGeo(Math.Max(1, ClientSize.Width), H, Window.TopHz, Window.HzPerPixel,
            MarkerLeft, CallLeft, CallColWidth, TextLeft, TextWidth, LineH,
            _charWidth, _textScale, _showText);

    /// <summary>本文フォントの 1 文字幅を一度だけ測る。</summary>
    private void EnsureCharWidth()
    {
        // A negative width means the font has not been measured yet; once a width is set, it is
        // reused.
        if (_charWidth >= 0f) return;
        using var bmp = new Bitmap(1, 1, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        // Twenty M glyphs are measured and the width divided by 20, which averages out per-glyph
        // rounding; for example, a 180 px run gives 9.0.
        _charWidth = TextRenderer.MeasureText(g, new string('M', 20), _textFont, Size.Empty,
            TextFormatFlags.NoPadding).Width / 20f;
    }

    private TextFrame RentFrame()
    {
        if (_freeFrames.Count > 0) return _freeFrames.Pop();
        // _framesAlive counts each frame created and not yet discarded, whether it is pooled or in
        // use.
        _framesAlive++;
        return new TextFrame();
    }

    /// <summary>フレームを戻す。手元に 2 枚あるか破棄後なら画像ごと捨てる。</summary>
    private void ReleaseFrame(TextFrame f)
    {
        f.Reset();
        // Up to two spare frames are pooled; a third, or any frame released after disposal, loses
        // its bitmap and lowers the live count.
        if (_textDisposed || _freeFrames.Count >= 2)
        {
            f.Bmp?.Dispose();
            f.Bmp = null;
            _framesAlive--;
            return;
        }
        _freeFrames.Push(f);
    }
}
