namespace DaldeLia.Core.Sdr;

/// <summary>The ADC clock calibration of one SDR-IQ, stored per device in the settings.</summary>
public sealed class SdrIqDeviceCal
{
    public string Kind { get; set; } = "SDR-IQ";
    public string Identity { get; set; } = "";
    public uint AdcClockHz { get; set; }
    public uint? PreviousAdcClockHz { get; set; }
}
