namespace DaldeLia.Core.Display;

/// <summary>The vertical frequency scale shared by the waterfall and the text panes: the top
/// pixel row shows <see cref="TopHz"/>, each row further down <see cref="HzPerPixel"/> less. A span
/// preset fixes Hz per pixel at a reference height, so a taller window shows more; a free zoom sets
/// Hz per pixel directly. The centre stays inside the range set by <see cref="SetRange"/>.</summary>
public sealed class FrequencyWindow
{
    public static readonly double[] SpanPresetsHz = { 3000, 5000, 7500, 10000, 12500, 15000, 20000, 25000, 30000 };

    const double MinHzPerPixel = 0.25, MaxHzPerPixel = 1000;

    double _minHz = double.NegativeInfinity, _maxHz = double.PositiveInfinity;
    int _refHeight = 600;

    public int Height { get; private set; } = 600;
    public double CenterHz { get; private set; }
    public double HzPerPixel { get; private set; } = 12500 / 600.0;
    /// <summary>The active span preset in Hz, 0 under free zoom.</summary>
    public double SpanPresetHz { get; private set; }
    /// <summary>Largest preset <see cref="StepPreset"/> may reach.</summary>
    public double MaxPresetHz { get; set; } = 15000;
    /// <summary>Rises on every change of the mapping.</summary>
    public int Version { get; private set; }

    public double SpanHz => HzPerPixel * Height;
    public double TopHz => CenterHz + SpanHz / 2;
    public double BottomHz => CenterHz - SpanHz / 2;

    public float YOf(double hz) => (float)((TopHz - hz) / HzPerPixel);
    public double HzOfY(float y) => TopHz - y * HzPerPixel;

    /// <summary>Index of the preset closest to <paramref name="hz"/>.</summary>
    public static int NearestPreset(double hz)
    {
        int best = 0;
        for (int i = 1; i < SpanPresetsHz.Length; i++)
            if (Math.Abs(SpanPresetsHz[i] - hz) < Math.Abs(SpanPresetsHz[best] - hz)) best = i;
        return best;
    }

    /// <summary>How many presets (from the smallest) do not exceed <paramref name="maxHz"/>; at least one.</summary>
    public static int PresetCount(double maxHz) => Math.Max(1, SpanPresetsHz.Count(p => p <= maxHz));

    public void SetRange(double minHz, double maxHz)
    {
        if (minHz == _minHz && maxHz == _maxHz) return;
        _minHz = minHz; _maxHz = maxHz;
        Version++;
        SetCenter(CenterHz);
    }

    public void SetHeight(int height)
    {
        height = Math.Max(1, height);
        if (height == Height) return;
        Height = height;
        Version++;
    }

    public void SetHzPerPixel(double hzpp)
    {
        if (!(hzpp > 0)) return;
        hzpp = Math.Clamp(hzpp, MinHzPerPixel, MaxHzPerPixel);
        SpanPresetHz = 0;
        if (hzpp == HzPerPixel) return;
        HzPerPixel = hzpp;
        Version++;
    }

    public void SetSpanPreset(double spanHz, int referenceHeight)
    {
        if (!(spanHz > 0)) return;
        if (referenceHeight > 0) _refHeight = referenceHeight;
        double hzpp = Math.Clamp(spanHz / _refHeight, MinHzPerPixel, MaxHzPerPixel);
        SpanPresetHz = spanHz;
        if (hzpp == HzPerPixel) return;
        HzPerPixel = hzpp;
        Version++;
    }

    /// <summary>One preset wider (+1) or narrower (−1), within 0 … <see cref="MaxPresetHz"/>; false at the end.</summary>
    public bool StepPreset(int dir)
    {
        int i = NearestPreset(SpanPresetHz > 0 ? SpanPresetHz : SpanHz) + Math.Sign(dir);
        if (i < 0 || i >= PresetCount(MaxPresetHz)) return false;
        SetSpanPreset(SpanPresetsHz[i], _refHeight);
        return true;
    }

    /// <summary>Centre clamped to the range; true when it moved.</summary>
    public bool SetCenter(double hz)
    {
        if (double.IsNaN(hz)) return false;
        if (_minHz <= _maxHz) hz = Math.Clamp(hz, _minHz, _maxHz);
        if (hz == CenterHz) return false;
        CenterHz = hz;
        Version++;
        return true;
    }

    public bool Pan(double deltaHz) => SetCenter(CenterHz + deltaHz);

    /// <summary>Drag by <paramref name="dy"/> pixels: content follows the pointer, so dragging down shows higher frequencies.</summary>
    public bool PanPixels(int dy) => Pan(dy * HzPerPixel);

    /// <summary>Re-centres on <paramref name="hz"/> when it lies outside the inner
    /// <paramref name="inner"/> share of the window; true when it moved.</summary>
    public bool EnsureVisible(double hz, double inner)
    {
        double half = SpanHz / 2 * Math.Clamp(inner, 0, 1);
        return Math.Abs(hz - CenterHz) > half && SetCenter(hz);
    }
}
