namespace DaldeLia.Core.Spots;

/// <summary>
/// "UP" glued to a DX station's call ("VP8PJUP" for VP8PJ UP). A call that ends in UP and reads
/// as a call without it is a candidate; <see cref="Resolve"/> (the App's UpCallResolver) decides
/// from the DXpedition calendar, cluster spots or the callbook whether the base call is meant.
/// </summary>
public static class UpCallFix
{
    /// <summary>(call, RF Hz or NaN) → the corrected call, or null to keep it.</summary>
    public static Func<string, double, string?>? Resolve { get; set; }

    /// <summary>Signal frequency (as the display holds it) → RF Hz, NaN when unknown.</summary>
    public static Func<double, double>? RfOf { get; set; }

    public static bool IsCandidate(string call, out string b)
    {
        b = "";
        if (string.IsNullOrEmpty(call) || call.Length < 5 || !call.EndsWith("UP", StringComparison.Ordinal)) return false;
        b = call[..^2];
        return CallsignParser.IsCallsign(b);
    }

    /// <summary>The word, or its correction when it is a candidate the resolver confirms.</summary>
    public static string ApplyRf(string w, double? hz)
    {
        var r = Resolve;
        if (r == null || !IsCandidate(w, out _)) return w;
        return r(w, hz ?? double.NaN) ?? w;
    }
}
