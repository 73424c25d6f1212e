/*
 * Holds decoder settings as mutable properties with initial values. ApplySensitivity overwrites
 * seven detection and acceptance thresholds in one step from a preset and leaves every other
 * property as it was set.
 */
namespace DaldeLia.Core.Decoding;

/// <summary>Decoder configuration; <see cref="ApplySensitivity"/> maps an operator preset onto the internal thresholds.</summary>
public sealed class SkimmerOptions
{
    /// <summary>
    /// Equals MaxChannelsIq's initial value; nothing in this class clamps MaxChannelsIq to it.
    /// </summary>
    public const int MaxChannelsIqLimit = 400;

    public void ApplySensitivity(Sensitivity s)
    {
        // Sensitivity has a private setter, so this is its only writer; later direct edits to the
        // thresholds leave it unchanged and it then no longer describes them.
        Sensitivity = s;
        // Tuple order is detect dB, min SNR dB, confidence, marks, word threshold, accepted chars
        // and word confidence. Low raises every threshold and High lowers every one; any value
        // other than Low or High, Medium included, takes the middle row.
        var (detect, snr, confidence, marks, word, chars, wordConfidence) = s switch
        {
            Sensitivity.Low => (14d, 8d, 0.75, 12, 0.72, 6, 0.7),
            Sensitivity.High => (10d, 4d, 0.55, 6, 0.55, 3, 0.5),
            _ => (12d, 6d, 0.65, 8, 0.65, 4, 0.6)
        };
        DetectThresholdDb = detect;
        MinSnrDb = snr;
        MinConfidence = confidence;
        MinMarks = marks;
        WordThreshold = word;
        MinAcceptedChars = chars;
        MinWordConfidence = wordConfidence;
    }

    public bool TxDetection { get; set; }
    public int FftSize { get; set; }
    public int Hop { get; set; }
    /// <summary>
    /// Static, so one setting is shared by every SkimmerOptions instance.
    /// </summary>
    public static bool ClickFilter { get; set; }
    public ChannelDecoderFactory DecoderFactory { get; set; }
    public bool AdaptiveLoad { get; set; }
    public bool DisplayThrottle { get; set; }
    public bool PublishSnapshots { get; set; }
    public Sensitivity Sensitivity { get; private set; } = Sensitivity.Medium;
    public double MinSnrDb { get; set; } = 8;
    public double MinConfidence { get; set; } = 0.65;
    public int MinMarks { get; set; } = 8;
    public double WordThreshold { get; set; } = 0.65;
    public int MinAcceptedChars { get; set; } = 4;
    public double MinWordConfidence { get; set; } = 0.6;
    public bool ImpulseBlanker { get; set; } = true;
    public double ConfirmSpanSec { get; set; } = 0.25;
    /// <summary>
    /// Starts as NaN; ordered comparisons with NaN are always false, so a test such as hz &lt;
    /// MinHz never fires until a number is assigned. MaxHz and CenterHz start the same way.
    /// </summary>
    public double MinHz { get; set; } = double.NaN;
    public double MaxHz { get; set; } = double.NaN;
    public double DetectThresholdDb { get; set; } = 12;
    public int ConfirmHits { get; set; } = 4;
    public int MaxChannels { get; set; } = 40;
    public int MaxChannelsIq { get; set; } = 400;
    public double CenterHz { get; set; } = double.NaN;
    public bool CwSegmentsOnly { get; set; } = true;
    public int CwRegion { get; set; } = 1;
    public double MergeHz { get; set; } = 25;
    public double GhostHz { get; set; } = 110;
    public double ClickSpanHz { get; set; } = 600;
    public double ClickRatio { get; set; } = 10;
    public double ChannelTimeoutSec { get; set; } = 20;
    public double HistorySec { get; set; } = 16;
    public double PrimeSec { get; set; } = 12;
    public double CorrectAfterSec { get; set; } = 4;
    public double CarrierHoldSec { get; set; } = 1;
    public bool PersistenceDetection { get; set; } = true;
    public double PersistThresholdDb { get; set; } = 6;
    public double PresenceDb { get; set; } = 3;
    public double MaxDriftHzPerSec { get; set; } = 5;
    public double ChurnCooldownSec { get; set; } = 10;
    public bool GhostFix { get; set; } = true;
    public bool NonCwDetection { get; set; } = true;
    public double VisibleHoldSec { get; set; } = 60;
    public bool TextStability { get; set; } = true;
    public bool PublishHiddenText { get; set; } = true;
}

/// <summary>Engine state/diagnostics exposed to the UI.</summary>
public sealed record EngineDiagnostics(double SignalSec, int Channels, int VisibleChannels,
    long Created, long Removed, double CreatedPerMin, double RemovedPerMin,
    IReadOnlyDictionary<string, long> RemovedByReason,
    long CooldownBlocks, long NonCwBlocks,
    IReadOnlyList<(double Lo, double Hi)> NonCwRegions,
    double Load, int GovernorLevel, string GovernorText, int GovernorMaxLevel,
    double BacklogSec, long HistoryJobs, int Carriers = 0, long CarrierBlocks = 0);
