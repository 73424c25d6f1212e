namespace DaldeLia.Core.Display;

// Signal-strength meter geometry and palette. The stored face is the old
// 180 x 96 face grown 1.15x.
public static class SignalMeterStyle
{
    public const int OldWidth = 180, OldHeight = 96;
    public const int OldPlaceCap96 = 210;
    public const double Grow = 1.15;
    /// <summary>
    /// 207 = 180 x 1.15 exactly.
    /// </summary>
    public const int Width = 207;
    /// <summary>
    /// 96 x 1.15 = 110.4, stored rounded to 110.
    /// </summary>
    public const int Height = 110;
    /// <summary>
    /// 210 x 1.15 = 241.5, stored as 242.
    /// </summary>
    public const int PlaceCap96 = 242;

    public static readonly (int, int, int) Face = (0xf6, 0xe8, 0xc4);      // interior parchment #f6e8c4
    public static readonly (int, int, int) DarkPlate = (28, 28, 30);       // plate for contrast above the on-face value
    public static readonly (int, int, int) Text = DarkPlate;               // dark text on the parchment face
    public static readonly (int, int, int) Shadow = (16, 12, 4);           // drop shadow under dark text
    public static readonly (int, int, int) ValueOnDark = (0xff, 0xd7, 0x00);  // value text over the dark plate
}
