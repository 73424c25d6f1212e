namespace DaldeLia.Core.Host;

/// <summary>Host-internes Ereignis mit Art, Text, Wert, Flag,
/// Rufzeichen und Code.</summary>
public sealed record HostEvent(
    HostEventKind Kind, string Text = "", double Value = default,
    bool Flag = default, string? Call = null, string? Code = null);
