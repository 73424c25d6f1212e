namespace DaldeLia.Core.Display;

/// <summary>One monitor in virtual-screen pixels (primary flag for providers that know it).</summary>
public readonly record struct ScreenInfo(GeoRect Bounds, GeoRect Work, bool Primary);
