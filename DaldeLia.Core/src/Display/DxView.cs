namespace DaldeLia.Core.Display;

/// <summary>Центрирование вида на DX:
/// upKHz ≥ 0 → центр = DX+spanHz/2−margin (DX у нижнего края с отступом margin);
/// upKHz &lt; 0 → центр = DX−spanHz/2+margin (DX у верхнего края);
/// margin=min(marginHz,span/2): на узком спане DX на середине, а не за краем.</summary>
public static class DxView
{
    /// <summary>Отступ DX от края вида, Гц.</summary>
    public const double MarginHz = 500;

    /// <summary>Новый центр: DX у нижнего (upKHz ≥ 0) / верхнего (&lt;0) края с отступом margin.</summary>
    public static double Center(double dxHz, double spanHz, double upKHz, double marginHz = MarginHz)
    {
        // Example: span 3000 with upKHz ≥ 0 gives center DX+1000, which puts DX 500 Hz above the
        // lower edge. Span 600 gives margin 300 and center DX.
        double margin = Math.Min(marginHz, spanHz / 2.0);
        return upKHz >= 0 ? dxHz + spanHz / 2.0 - margin
                          : dxHz - spanHz / 2.0 + margin;
    }
}
