using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace DaldeLia.Core.Rig;

/// <summary>
/// One parsed N1MM+ <c>RadioInfo</c> broadcast – the state of one radio window.
/// </summary>
/// <param name="RadioNr">Which radio this window belongs to.</param>
/// <param name="FreqHz">Receive/transmit frequency in hertz (N1MM's <c>Freq</c> counts in
/// 10 Hz steps and is scaled up here, so every consumer sees the rig's units).</param>
/// <param name="TxFreqHz">Transmit frequency, same scale; equals <see cref="FreqHz"/> when
/// N1MM omits <c>TXFreq</c>, we fall back to <c>Freq</c>.</param>
/// <param name="Mode">Raw N1MM mode, upper-cased – <c>USB</c>/<c>LSB</c>/<c>CW</c>/<c>CWR</c> …</param>
/// <param name="IsSplit">Split operation on this radio.</param>
/// <param name="ActiveRadioNr">Which radio is active per the one broadcasting.</param>
/// <param name="StationName">The *sending* station's id – so the caller can ignore its own.</param>
public sealed record N1mmRadioPacket(
    int RadioNr,
    long FreqHz,
    long TxFreqHz,
    string Mode,
    bool IsSplit,
    int ActiveRadioNr,
    string StationName)
{
    /// <summary>True when this window is the one being operated right now.</summary>
    public bool IsActive => ActiveRadioNr <= 0 || RadioNr == ActiveRadioNr;

    /// <summary>
    /// Parse one UDP datagram's XML; null if it isn't a <c>RadioInfo</c> element, the
    /// document is malformed, or the mandatory <c>Freq</c> is missing/zero.
    /// </summary>
    public static N1mmRadioPacket? TryParse(string xml)
    {
        // Cheap substring pre-check, so datagrams without the word RadioInfo anywhere skip the XML
        // parser.
        if (string.IsNullOrEmpty(xml) ||
            xml.IndexOf("RadioInfo", StringComparison.OrdinalIgnoreCase) < 0)
            return null;
        XElement root;
        // A leading byte-order mark decoded as a character would otherwise make the parse throw.
        try { root = XElement.Parse(xml.TrimStart('\uFEFF')); }
        catch (Exception ex) when (ex is XmlException or ArgumentException) { return null; }
        // The pre-check only proves the word occurs somewhere, so the root element itself must
        // also be RadioInfo.
        if (!string.Equals(root.Name.LocalName, "RadioInfo", StringComparison.OrdinalIgnoreCase))
            return null;

        // Matches direct children by local name, ignoring case. The first match wins and the value
        // is trimmed. Returns null when the element is absent.
        string? E(string n)
        {
            foreach (var el in root.Elements())
                if (string.Equals(el.Name.LocalName, n, StringComparison.OrdinalIgnoreCase))
                    return el.Value.Trim();
            return null;
        }
        var inv = CultureInfo.InvariantCulture;
        // N1MM's Freq is in 10 Hz steps – the rest of the app (and every rig backend) speaks Hz.
        if (!long.TryParse(E("Freq"), NumberStyles.Integer, inv, out var f) || f <= 0)
            return null;
        // A missing, unparsable or non-positive TXFreq falls back to Freq, so TxFreqHz is never
        // zero.
        long tx = long.TryParse(E("TXFreq"), NumberStyles.Integer, inv, out var t) && t > 0 ? t : f;
        // RadioNr defaults to 1. ActiveRadioNr defaults to 0, and IsActive treats 0 as "this
        // window is operated".
        int radioNr = int.TryParse(E("RadioNr"), NumberStyles.Integer, inv, out var rn) ? rn : 1;
        int activeNr = int.TryParse(E("ActiveRadioNr"), NumberStyles.Integer, inv, out var an) ? an : 0;
        // Only a case-insensitive "True" counts as split. Anything else, including absent, is
        // false.
        bool split = string.Equals(E("IsSplit"), "True", StringComparison.OrdinalIgnoreCase);
        string mode = (E("Mode") ?? "").ToUpperInvariant();
        // Both frequencies scale from 10 Hz steps to Hz, e.g. Freq 1425000 → 14 250 000 Hz.
        return new N1mmRadioPacket(radioNr, f * 10, tx * 10, mode, split, activeNr, E("StationName") ?? "");
    }
}
