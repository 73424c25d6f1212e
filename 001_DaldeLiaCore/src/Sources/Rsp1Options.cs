namespace DaldeLia.Core.Sources;

/// <summary>The settable RSP1(x) receive options, as the settings store them and the dialog edits them.</summary>
public sealed record Rsp1Options
{
    public int GainReduction { get; init; } = 50;
    public int LnaState { get; init; }
    public SdrPlayAgc Agc { get; init; }
    public int AgcSetPointDbfs { get; init; } = -30;
    public bool RfNotch { get; init; }
    public bool DabNotch { get; init; }
    public bool BiasT { get; init; }
    /// <summary>Wide mode (RTTY on): 200 kHz instead of 100 kHz after decimation.</summary>
    public bool Wide { get; init; }
}
