namespace DaldeLia.Core.Host;

/// <summary>Monitor-tone AGC times in ms: how fast a strong signal is turned down (Attack), how long
/// the level holds without recovery (Hold) and the time constant of the recovery (Release).</summary>
public sealed class AgcProfile
{
    public double Attack { get; set; } = 7;
    public double Release { get; set; } = 200;
    public double Hold { get; set; } = 68;
}
