namespace DaldeLia.App;

/// <summary>The layout a text frame was recorded for; a frame is reused only while it is equal.</summary>
public readonly record struct TextGeo(int W, int H, double TopHz, double HzPerPixel, int MarkerLeft, int CallLeft,
    int CallColWidth, int TextLeft, int TextWidth, int LineH, float CharWidth, float TextScale, bool ShowText);
