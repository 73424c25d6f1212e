/*
 * Holds call shading levels and a fixed RTL start centre of 144050 kHz.
 */
namespace DaldeLia.Core.Display;

public enum CallShade
{
    Known = 0,
    Decoded = 1,
    Uncertain = 2,
    Hidden = 3,
}

public static class RtlStart
{
    public const double CenterKHz = 144050;
    public const string Band = "2 m";
}
