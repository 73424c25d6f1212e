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

    /// <summary>
    /// The options as the model can carry them at <paramref name="rfHz"/>: LNA state within the
    /// band's row, gain reduction and AGC set point within their ranges, notches and bias-T only on
    /// the RSP1A/B.
    /// </summary>
    public Rsp1Options Normalize(Rsp1Model model, double rfHz)
    {
        bool extras = Rsp1Models.HasNotchAndBiasT(model);
        return this with
        {
            LnaState = Rsp1Models.ClampLna(model, rfHz, LnaState),
            GainReduction = Rsp1Models.ClampGain(GainReduction),
            AgcSetPointDbfs = Math.Clamp(AgcSetPointDbfs, -72, -20),
            RfNotch = extras && RfNotch,
            DabNotch = extras && DabNotch,
            BiasT = extras && BiasT,
        };
    }
}
