namespace DaldeLia.Core.Rig;

/// <summary>
/// Math utilities for CW tuning (pure, without a rig connection). Conversions between
/// <b>Signal frequency</b> (what is displayed/tuned in the App) and <b>TRX frequency</b> (what the
/// device is set to), depending on the <see cref="CwDisplayConvention"/>, the CW pitch and CW reverse.
/// </summary>
public static class RigTuning
{
    /// <summary>Signal → TRX frequency for the <b>tune move</b> to a CW station.</summary>
    public static long SignalToTrx(double signalHz, CwDisplayConvention conv, double pitchHz, bool cwReverse)
        => (long)Math.Round(conv == CwDisplayConvention.Traeger ? signalHz
            : (cwReverse ? signalHz + pitchHz : signalHz - pitchHz));

    /// <summary>TRX frequency (rig readout) → Signal (display).</summary>
    public static double TrxToSignal(double trxHz, CwDisplayConvention conv, double pitchHz, bool cwReverse)
        => conv == CwDisplayConvention.Traeger ? trxHz
            : (cwReverse ? trxHz - pitchHz : trxHz + pitchHz);

    /// <summary>Audio offset (waterfall/Decoder) → Signal frequency, given the TRX tuning and the convention.</summary>
    public static double AudioToSignal(double audioHz, double trxHz, CwDisplayConvention conv,
                                       double pitchHz, bool cwReverse)
    {
        // Signal frequency of a tone heard exactly at the pitch. With Vfo it is the TRX frequency
        // itself.
        var traceRef = TrxToSignal(trxHz, conv, pitchHz, cwReverse);
        // The audio offset from the pitch moves the signal up, or down with CW reverse. Example:
        // TRX 14,025,000, pitch 600, audio 700 gives 14,025,700, or 14,024,300 reversed.
        return cwReverse ? traceRef - (audioHz - pitchHz) : traceRef + (audioHz - pitchHz);
    }
}
