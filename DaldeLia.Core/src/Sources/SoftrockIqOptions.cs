namespace DaldeLia.Core.Sources;

/// <summary>I/Q corrections for Softrock line input.</summary>
public sealed record SoftrockIqOptions
{
    /// <summary>Limit of a plausible gain estimate in dB.</summary>
    public const double GainLimitDb = 3.0;

    /// <summary>Limit of a plausible phase estimate in degrees.</summary>
    public const double PhaseLimitDeg = 10.0;

    /// <summary>Q before I. Our internal order is I, Q.</summary>
    public bool SwapIq { get; init; }

    /// <summary>Q-channel gain in dB.</summary>
    public double GainDb { get; init; }

    /// <summary>Q-channel phase in degrees.</summary>
    public double PhaseDeg { get; init; }

    /// <summary>DC block, on by default.</summary>
    public bool DcBlock { get; init; } = true;
}
