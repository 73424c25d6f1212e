/*
 * Mutable per-callsign record with no logic of its own beyond IsRtty; every property can be set
 * except Call, which is fixed when the object is initialized.
 */
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Display;

/// <summary>
/// Per-callsign entry kept by the display call list.
/// </summary>
public sealed class CallEntry
{
    public double FrequencyHz { get; set; }
    public string Call { get; init; } = "";
    /// <summary>The CQ word last heard for this callsign.</summary>
    public string CqWord { get; set; } = "CQ";
    public DateTime FirstUtc { get; set; }
    public DateTime LastUtc { get; set; }
    public bool Cq { get; set; }
    public bool CqHeard { get; set; }
    public string? UpWord { get; set; }
    /// <summary>Measured WPM.</summary>
    public double Wpm { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Starts at negative infinity, so it is below every finite time until first set.
    /// </summary>
    public double LastCallSec { get; set; } = double.NegativeInfinity;
    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real timestamp.
    /// </summary>
    public DateTime CqUtc { get; set; } = DateTime.MinValue;
    /// <summary>
    /// CqHz and SnrDb both start as NaN, which compares false with every number, so unset values
    /// need double.IsNaN checks.
    /// </summary>
    public double CqHz { get; set; } = double.NaN;
    public double SnrDb { get; set; } = double.NaN;
    public bool MeasureValid { get; set; }
    public bool FromVisible { get; set; }
    public DaldeLia.Core.Spots.CallQuality Quality { get; set; }
    public CallQuality? BeforeMark { get; set; }
    public double Support { get; set; }
    public bool Manual { get; set; }
    public bool ManualSpotted { get; set; }
    public int RowKey { get; set; } = -1;
    public string Mode { get; set; } = "CW";
    /// <summary>True for RTTY "RY" entries.</summary>
    public bool IsRtty => Mode == "RY";
    public bool Double { get; set; }
    public bool Displaced { get; set; }
}
