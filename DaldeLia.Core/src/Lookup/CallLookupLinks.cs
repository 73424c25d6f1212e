/*
 * Builds QRZ.com and HamQTH profile page addresses from a callsign that is trimmed, uppercased and
 * escaped as a single path segment.
 */
namespace DaldeLia.Core.Lookup;

/// <summary>Web profile pages for a callsign.</summary>
public static class CallLookupLinks
{
    public static string QrzUrl(string call)   => "https://www.qrz.com/db/" + Uri.EscapeDataString(call.Trim().ToUpperInvariant());
    public static string HamQthUrl(string call) => "https://www.hamqth.com/" + Uri.EscapeDataString(call.Trim().ToUpperInvariant());
}
