namespace DaldeLia.App;

/// <summary>
/// Recovers a premultiplied ARGB overlay from two renderings of it, one on black and one on white:
/// alpha = 255 − (white − black), the colour is the rendering on black.
/// </summary>
internal static class OverlayAlpha
{
    /// <returns>The bounding box of the pixels with alpha &gt; 0 (W = 0 when there are none).</returns>
    public static (int X, int Y, int W, int H) Combine(ReadOnlySpan<int> onBlack, ReadOnlySpan<int> onWhite, int[] dst, int w, int h)
    {
        int n = w * h, i = 0;
        foreach (int b in onBlack) { if (i >= n) break; dst[i++] = b; }
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        i = 0;
        foreach (int wp in onWhite)
        {
            if (i >= n) break;
            int b = dst[i];
            // The three channels should agree; their mean evens out rounding.
            int d = (((wp >> 16) & 255) - ((b >> 16) & 255) + ((wp >> 8) & 255) - ((b >> 8) & 255) + (wp & 255) - (b & 255)) / 3;
            int a = Math.Clamp(255 - d, 0, 255);
            if (a == 0) dst[i] = 0;
            else
            {
                int r = Math.Min(a, (b >> 16) & 255), g = Math.Min(a, (b >> 8) & 255), bl = Math.Min(a, b & 255);
                dst[i] = (a << 24) | (r << 16) | (g << 8) | bl;
                int x = i % w, y = i / w;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            i++;
        }
        return maxX < 0 ? (0, 0, 0, 0) : (minX, minY, maxX - minX + 1, maxY - minY + 1);
    }
}
