using DaldeLia.Core.Display;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>How sure a shown callsign is, as the call column and the call list shade it.</summary>
internal static class CallShades
{
    /// <summary>Calls confirmed by an active QRZ.COM lookup (set by the main window).</summary>
    public static Func<string, bool>? QrzConfirmed;

    /// <summary>
    /// Hidden for a blocked call; Known when the SCP list makes it sure or QRZ.COM confirms it;
    /// Decoded when it was read repeatedly; Uncertain otherwise.
    /// </summary>
    public static CallShade Of(string call, CallQuality q, Func<string, bool>? qrz)
    {
        if (string.IsNullOrEmpty(call) || CallFilter.IsBlocked(call)) return CallShade.Hidden;
        if (q >= CallQuality.Sure || (qrz ?? QrzConfirmed)?.Invoke(call) == true) return CallShade.Known;
        return q >= CallQuality.Normal ? CallShade.Decoded : CallShade.Uncertain;
    }
}
