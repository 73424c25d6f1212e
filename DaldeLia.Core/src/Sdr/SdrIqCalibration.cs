namespace DaldeLia.Core.Sdr;

/// <summary>SDR-IQ ADC clock calibration: the nominal 66.666667 MHz clock may be trimmed by at
/// most ±2000 ppm; a new clock follows from a known reference and where the device shows it.</summary>
public static class SdrIqCalibration
{
    const uint Nominal = 66_666_667u, MinHz = 66_533_334u, MaxHz = 66_800_000u;

    public static bool IsPlausible(uint hz) => hz >= MinHz && hz <= MaxHz;

    /// <summary>Deviation from the nominal clock in ppm.</summary>
    public static double Ppm(uint hz) => (hz - (double)Nominal) / Nominal * 1e6;

    /// <summary>A measurement on a 100 Hz grid (read from a spot, not at 1 Hz).</summary>
    public static bool LooksCoarse(double refHz, double measHz)
        => refHz != measHz && Math.Abs(Math.IEEERemainder(measHz, 100)) < 0.5;

    /// <summary>A difference the size of a CW pitch (300–1000 Hz): the dial, not the carrier, was read.</summary>
    public static bool LooksLikePitchOffset(double refHz, double measHz)
        => Math.Abs(measHz - refHz) is >= 300 and <= 1000;

    /// <summary>The clock that makes <paramref name="measHz"/> read as <paramref name="refHz"/>:
    /// told × ref / meas. Null with a reason when the input is unusable, the result is out of
    /// range, or the reading looks coarse or pitch-shifted and is not confirmed.</summary>
    public static uint? ClockFromReference(uint told, double refHz, double measHz, bool confirmed, out string msg)
    {
        if (!(refHz > 0) || !(measHz > 0)) { msg = "Reference and measured frequency must be above 0 Hz."; return null; }
        if (!confirmed && (LooksCoarse(refHz, measHz) || LooksLikePitchOffset(refHz, measHz)))
        { msg = "The measurement looks rounded or shifted by the CW pitch; measure the carrier at 1 Hz and confirm."; return null; }
        double c = Math.Round((IsPlausible(told) ? told : Nominal) * refHz / measHz);
        if (!(c >= MinHz && c <= MaxHz)) { msg = $"Computed clock {c:F0} Hz is outside the allowed range."; return null; }
        msg = $"ADC clock {c:F0} Hz ({Ppm((uint)c):+0.0;-0.0;0} ppm).";
        return (uint)c;
    }
}
