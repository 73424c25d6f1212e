namespace DaldeLia.Core.Rtty;

/// <summary>A call read from an RTTY channel by the call tracker; <see cref="MarkHz"/> is the mark tone.</summary>
public readonly record struct RttyCallEvent(string Call, int ChannelId, double FrequencyHz, double SnrDb,
    bool Confirmed, bool Cq, string CqWord, int Copies, double TimeSec)
{
    public double MarkHz { get; init; }
}
