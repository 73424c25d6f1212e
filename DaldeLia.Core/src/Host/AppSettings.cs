using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Dsp;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Sources;

namespace DaldeLia.Core.Host
{
    /// <summary>
    /// The user's settings, kept after closing: band, source, sensitivity.
    /// Serialised as JSON to <see cref="FilePath"/>.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>New-channel SNR threshold in dB above the noise floor. 6 had
        /// been the default from the start (v0.8), 0 applied after the v0.9.8
        /// one-time migration. Multiples of 1 dB, slider -10..+15.</summary>
        public const int MinNewChannelSnrDefaultDb = 6;
        public const int MinNewChannelSnrMigration098Db = 0;
        public const int MinNewChannelSnrOffDb = -10;
        public const int MinNewChannelSnrMaxDb = 15;

        /// <summary>Max-decoders setting: steps of 10, 100..400, 500 removed
        /// (v0.9.9). Existing values on 500 are set to 400.</summary>
        public const int MaxDecodersMin = 100;
        public const int MaxDecodersMax = 400;
        public const int MaxDecodersStep = 10;

        /// <summary>N1MM+ spectrum: refresh interval in ms (20..1000), default 100.</summary>
        public const int N1mmSpectrumIntervalDefaultMs = 100;
        public const int N1mmSpectrumIntervalMinMs = 20;
        public const int N1mmSpectrumIntervalMaxMs = 1000;

        /// <summary>CW pitch in Hz: 300..1000 in steps of 50, default 600.</summary>
        public const int PitchMinHz = 300;
        public const int PitchMaxHz = 1000;
        public const int PitchStepHz = 50;
        public const int PitchDefaultHz = 600;

        // The timer persists settings while controls are moving. It is
        // re-armed by each change and flushed on normal exit.
        private System.Threading.Timer? _saveTimer;
        /// <summary>
        /// This is an int so that Interlocked and Volatile can be used on it: 1 means a save is
        /// waiting.
        /// </summary>
        private int _savePending;

        // --- source and per-device settings ---------------------------------
        // Each SoftRock keeps its own state here, keyed by its device name.

        public string Source { get; set; } = "Sound card";
        public string SoftrockDevice { get; set; } = "";
        public List<SoftrockDeviceSettings> SoftrockDevices { get; set; } = new();

        /// <summary>Copy of the stored side of one SoftRock; unknown devices get defaults.</summary>
        public SoftrockDeviceSettings SoftrockFor(string device)
        {
            SoftrockDevices ??= new();
            // Matching is ordinal and case-sensitive, and a null device counts as "". The caller
            // always gets a copy, so changes to it are not stored until SoftrockStore is called.
            return (SoftrockDevices.FirstOrDefault(d => string.Equals(d.Device, device ?? "", StringComparison.Ordinal))
                    ?? new SoftrockDeviceSettings { Device = device ?? "" }).Copy();
        }

        /// <summary>Store the state of a device.</summary>
        public void SoftrockStore(SoftrockDeviceSettings d)
        {
            SoftrockDevices ??= new();
            // At most one entry per device name is kept. The stored entry is moved to the end of
            // the list and becomes the selected device.
            var n = d.Normalized();
            SoftrockDevices.RemoveAll(x => string.Equals(x.Device, n.Device, StringComparison.Ordinal));
            SoftrockDevices.Add(n);
            SoftrockDevice = n.Device;
        }

        // --- RTL-SDR tuning correction -------------------------------------
        /// <summary>Mixing-oscillator frequency in MHz, e.g. 125.000000 (converter).</summary>
        public double RtlLoOffsetMHz { get; set; } = 0;
        /// <summary>Correction: subtract instead of add (e.g. inverting mixers).</summary>
        public bool RtlLoMinusRf { get; set; } = false;
        /// <summary>Clock correction in ppm.</summary>
        public double RtlPpm { get; set; } = 0;
        /// <summary>RTL-SDR tuner gain in tenths of a dB; -1 = automatic.</summary>
        public int RtlGainTenthDb { get; set; } = -1;

        /// <summary>RTL-SDR receive path ("2 m", "70 cm", "Other").</summary>
        public string RtlBand { get; set; } = "2 m";
        /// <summary>Setting for the "Other" path.</summary>
        public double RtlCenterKHz { get; set; } = 144050;
        /// <summary>Last-used SDR-IQ band and center.</summary>
        public string? SdrIqBand { get; set; }
        public double SdrIqCenterKHz { get; set; }

        public string? DeviceName { get; set; }
        public int ChannelSelect { get; set; }

        /// <summary>Playback gain of the WAV-replay source in dB relative to full scale.
        /// Attenuating (-20 dB) so a strong test recording no longer clips at full-scale
        /// peaks; 0 dB is still selectable.</summary>
        public double InputGainDb { get; set; } = -20;


        // --- SDR-IQ tuning settings ----------------------------------------
        /// <summary>Center frequency in kHz.</summary>
        public double SdrCenterKHz { get; set; } = 7030;
        /// <summary>Sample rate in Hz.</summary>
        public int SdrSampleRate { get; set; } = 55556;
        /// <summary>RF gain in dB.</summary>
        public int SdrRfGainDb { get; set; } = -10;
        /// <summary>IF gain in dB.</summary>
        public int SdrIfGainDb { get; set; } = 12;
        public bool SdrSwapIq { get; set; } = false;

        /// <summary>Per-device SDR-IQ calibration entries (ADC clock, previous for undo).
        /// Keyed by device identity.</summary>
        public List<DaldeLia.Core.Sdr.SdrIqDeviceCal> SdrIqCals { get; set; } = new();

        /// <summary>Device identity of the last opened SDR-IQ, for per-device restore.</summary>
        public string SdrIqLastSerial { get; set; } = "";

        // --- SDRplay RSP1 tuning settings (v0.11) --------------------------
        /// <summary>Tuner gain reduction in dB.</summary>
        public int Rsp1GainReduction { get; set; } = 50;
        /// <summary>LNA state, 0..9.</summary>
        public int Rsp1LnaState { get; set; } = 0;
        /// <summary>Tuner AGC: "Off", "5 Hz", "50 Hz", "100 Hz".</summary>
        public string Rsp1Agc { get; set; } = "Off";
        /// <summary>AGC set point in dBfs, -72..-20. Only effective with tuner AGC on.</summary>
        public int Rsp1AgcSetPointDbfs { get; set; } = -30;
        /// <summary>AGC step used when the tuner AGC is switched on.</summary>
        public string Rsp1AgcOn { get; set; } = "5 Hz";
        public int RtlGainManualTenthDb { get; set; } = 297;
        public bool Rsp1RfNotch { get; set; }
        public bool Rsp1DabNotch { get; set; }
        public bool Rsp1BiasT { get; set; }
        public bool SdrPlayHintDismissed { get; set; }

        /// <summary>True when the loaded settings still named the removed MSI source.</summary>
        public static bool SourceWasMsi { get; private set; }

        /// <summary>Last connected RSP1, for per-device restore.</summary>
        public string Rsp1LastModel { get; set; } = "";
        public string Rsp1LastSerial { get; set; } = "";

        public SdrPlayAgc Rsp1AgcMode => Rsp1Agc switch
        {
            "5 Hz" => SdrPlayAgc.Hz5,
            "50 Hz" => SdrPlayAgc.Hz50,
            "100 Hz" => SdrPlayAgc.Hz100,
            _ => SdrPlayAgc.Off,
        };

        public static string AgcText(SdrPlayAgc a) => a switch
        {
            SdrPlayAgc.Hz5 => "5 Hz",
            SdrPlayAgc.Hz50 => "50 Hz",
            SdrPlayAgc.Hz100 => "100 Hz",
            _ => "Off",
        };

        public DaldeLia.Core.Sources.Rsp1Options Rsp1Options() => new DaldeLia.Core.Sources.Rsp1Options
        {
            GainReduction = Rsp1GainReduction,
            LnaState = Rsp1LnaState,
            Agc = Rsp1AgcMode,
            AgcSetPointDbfs = Rsp1AgcSetPointDbfs,
            RfNotch = Rsp1RfNotch,
            DabNotch = Rsp1DabNotch,
            BiasT = Rsp1BiasT,
            Wide = RttyEnabled,
        };

        // --- frequency ------------------------------------------------------
        /// <summary>Common band of the receiver.</summary>
        public string Band { get; set; } = "40 m";
        /// <summary>true: the receiver tunes to the band's center; false: a manually
        /// entered center is used.</summary>
        public bool CenterFromBand { get; set; } = true;
        /// <summary>Manually entered centers per band in kHz.</summary>
        public Dictionary<string, double> BandManualCenterKHz { get; set; } = new();
        /// <summary>Recently used centers, MRU.</summary>
        public List<double> RecentCentersKHz { get; set; } = new();

        public bool TryManualCenter(string band, out double khz)
        {
            khz = 0;
            // Rejects NaN, infinity and values outside 10..1,766,000 kHz. When the stored value is
            // out of range, khz still holds it while the method returns false, so callers must
            // ignore khz on false.
            return !string.IsNullOrEmpty(band) && BandManualCenterKHz != null
                && BandManualCenterKHz.TryGetValue(band, out khz)
                && double.IsFinite(khz) && khz >= 10 && khz <= 1_766_000;
        }

        public void SetManualCenter(string band, double khz)
        {
            BandManualCenterKHz ??= new();
            // Stored rounded to 0.1 kHz, for example 7025.04 becomes 7025.0.
            BandManualCenterKHz[band] = Math.Round(khz, 1);
        }

        public void ClearManualCenter(string band)
        {
            if (!string.IsNullOrEmpty(band))
                BandManualCenterKHz?.Remove(band);
        }

        // --- record ---------------------------------------------------------
        public string RecordFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DaldeLia", "Aufnahmen");
        /// <summary>recording duration in minutes (0 = until stopped); when it is
        /// over the recording stops by itself.</summary>
        public int RecordMaxMinutes { get; set; } = 10;
        /// <summary>UI scaling, percent.</summary>
        public int UiFontPercent { get; set; } = 100;

        /// <summary>WAV recording as 32-bit float instead of clipping at 1.0.</summary>
        public bool RecordFloat32 { get; set; } = false;

        public bool ParagonTickerEnabled { get; set; }

        /// <summary>Set once the v0.9.8 SNR migration has run.</summary>
        public bool? SnrDefault098 { get; set; }

        // --- decoder --------------------------------------------------------
        /// <summary>Tx Detection: mark transmitting stations automatically.</summary>
        public bool TxDetection { get; set; } = true;

        /// <summary>Tx QRN proof (v0.10).</summary>
        public bool TxQrnProof { get; set; } = true;
        /// <summary>Threshold preset; default "Medium".</summary>
        public string Sensitivity { get; set; } = "Medium";

        /// <summary>Rate-limit layer 3: a brand-new channel must be this much above the current
        /// noise floor to be allowed to start a decoder. -10 = off.
        /// In dB above the noise floor.</summary>
        public int MinNewChannelSnrDb { get; set; } = MinNewChannelSnrDefaultDb;
        public int CivTagLength { get; set; } = 6;

        public static int ClampMinNewChannelSnr(int db) =>
            Math.Clamp(db, MinNewChannelSnrOffDb, MinNewChannelSnrMaxDb);

        /// <summary>Threshold in dB, NaN when switched off.</summary>
        public static double MinNewChannelSnrThreshold(int db)
        {
            int clamped = ClampMinNewChannelSnr(db);
            // At the off value or below, the result is NaN, meaning no threshold. Examples: -12
            // gives NaN, 20 gives 15, -3 gives -3.
            return clamped > MinNewChannelSnrOffDb ? clamped : double.NaN;
        }

        /// <summary>
        /// Maximum decoder count (default 100). Steps of 10, 100..400; values of
        /// older versions are converted by MigrateDecoders.
        /// </summary>
        public int MaxDecoders { get; set; } = 100;

        public bool? DecScaleA12 { get; set; }

        public static void MigrateDecoders(AppSettings s)
        {
            // DecoderScale.Migrate receives the flag as it was in the file. The flag is then set
            // on every load.
            s.MaxDecoders = DecoderScale.Migrate(s.MaxDecoders, s.DecScaleA12);
            s.DecScaleA12 = true;
        }

        public static int ClampMaxDecoders(int n) =>
            Math.Clamp((int)Math.Round(n / 10d) * MaxDecodersStep, MaxDecodersMin, MaxDecodersMax);

        public bool? CallListDefault049 { get; set; }
        public bool ShowNonCwRate { get; set; }
        public int CallListOnlyX { get; set; }
        public int CallListOnlyY { get; set; }
        public int CallListOnlyW { get; set; }
        public int CallListOnlyH { get; set; }
        public int[]? SavedLayoutMain { get; set; }
        public int[]? SavedLayoutCallList { get; set; }
        public int ScaleWidthPx { get; set; }
        public bool? ScaleWidthV0611 { get; set; }

        /// <summary>Hide key clicks; null until migrated from the older settings below.</summary>
        public bool? KeyClicksHidden { get; set; }

        [JsonIgnore]
        public bool EffectiveKeyClicksHidden => KeyClicksHidden.GetValueOrDefault(true);

        /// <summary>
        /// Old key, read only for migration. It is omitted from the file once it has been nulled.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? WaterfallClickSuppress { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? HideKeyClicks { get; set; }

        public void MigrateKeyClicks()
        {
            // The new flag is only derived while it is still null. An old key that is null counts
            // as true, so hiding is on unless both old keys were false.
            if (KeyClicksHidden == null)
                KeyClicksHidden = HideKeyClicks.GetValueOrDefault(true) || WaterfallClickSuppress.GetValueOrDefault(true);
            HideKeyClicks = null;
            WaterfallClickSuppress = null;
        }

        public bool DecoderClickFilter { get; set; }

        /// <summary>Impulse blanker (v0.10).</summary>
        public bool ImpulseBlanker { get; set; } = true;

        /// <summary>RTTY as an own mode (v0.10).</summary>
        public bool RttyEnabled { get; set; } = true;
        /// <summary>True once the RTTY default window has been applied to the
        /// bandwidth — from then on the user choice counts.
        /// </summary>
        public bool RttyWindowApplied { get; set; } = false;

        /// <summary>Span in kHz.</summary>
        public double SpanKHz { get; set; } = 12.5;

        /// <summary>How long a finished trace lingers dimmed, in seconds.</summary>
        public double TextHoldSec { get; set; } = 60;

        /// <summary>Call-list display timer in minutes.</summary>
        public double CallListExpiryMin { get; set; } = 10;

        /// <summary>Show the call list.</summary>
        public bool ShowCallList { get; set; } = true;

        /// <summary>Region whose band plan is drawn ("IARU Region 1"/"2"/"3").</summary>
        public string CwRegion { get; set; } = "IARU Region 1";

        /// <summary>Band scope (v0.9.1). Default on.</summary>
        public bool ShowBandScope { get; set; } = true;

        /// <summary>Text view mode; default "EineZeile" shows one row per track.</summary>
        public string TextView { get; set; } = "EineZeile";

        /// <summary>Working screen: position of the call-list window.
        /// </summary>
        public int CallListX { get; set; } = WerkCallList.X;
        public int CallListY { get; set; } = WerkCallList.Y;
        public int CallListW { get; set; } = WerkCallList.W;
        public int CallListH { get; set; } = WerkCallList.H;

        /// <summary>SCP file written live; empty = off.</summary>
        public string ScpFile { get; set; } = "";

        /// <summary>Like ScpFile, in N1MM+ format.</summary>
        public string N1mmScpFile { get; set; } = "";


        public string Palette { get; set; } = "Green";
        /// <summary>dB above the noise floor for full colour.</summary>
        public int RangeDb { get; set; } = 30;
        /// <summary>Waterfall frames per column: 3 for "Slow", else 1 (see FramesPerColumnOf).
        /// </summary>
        public int FramesPerColumn { get; set; } = 1;

        /// <summary>Frequency span per pixel of the spectrum (v0.9.9). Default 4.</summary>
        public double AudioHzPerPixel { get; set; } = 4.0;

        /// <summary>Spectrum display width in pixels (v0.9.9).</summary>
        public int WaterfallWidthPx { get; set; } = 480;

        /// <summary>Band scope width in pixels (v0.9.9).</summary>
        public int BandScopeWidthPx { get; set; } = 160;

        /// <summary>Presentation mode of band scope (waterfall) and spectrum (v0.9.9):
        /// "Both" or separate.</summary>
        public string BandScopeMode { get; set; } = "Both";

        /// <summary>Widths persisted per mode (v0.9.9).</summary>
        public int BandScopeWidthWfPx { get; set; } = 130;
        public int BandScopeWidthSpecPx { get; set; } = 160;

        /// <summary>Default offset for the Dx Up button in kHz (-20..20).</summary>
        public double DxUpKHz { get; set; } = 2.0;

        /// <summary>SSB RX span width in hertz: 50..3000 Hz, default 200.</summary>
        public int SplitRxBwHz { get; set; } = 200;

        /// <summary>S-meter/SNR meter overlay (v0.9.9), on by default.</summary>
        public bool MeterShow { get; set; } = true;
        public string MeterMode { get; set; } = "SNR";   // "S" or "SNR"
        public int MeterDecayMs { get; set; } = 300;            // 50..2000
        // Position: per-screen layout
        public int? MeterX { get; set; }
        public int? MeterY { get; set; }

        /// <summary>
        /// S-meter calibration per source (v0.9.12). Key: source name,
        /// value: point pairs {level, S value}. Absent source = raw meter.
        /// </summary>
        public Dictionary<string, List<double[]>> SMeterCal { get; set; } = new();

        /// <summary>Per-screen window positions, by screen profile.</summary>
        public Dictionary<string, int[]> WindowPlaces { get; set; } = new();

        /// <summary>Speech output giving new calls out loud (v0.9.12).</summary>
        public bool SpeechEnabled { get; set; } = true;
        public string SpeechVoice { get; set; } = "";       // voice name ("" = system default)
        /// <summary>Voice output volume percent 0..100 (0 = mute).</summary>
        public int SpeechVolume { get; set; } = 100;
        /// <summary>Speech rate, -10..10.</summary>
        public int SpeechRate { get; set; }

        /// <summary>Duck level in dB while speech plays, 0..40.</summary>
        public double SpeechDuckDb { get; set; } = 15;

        /// <summary>DX readout display.</summary>
        public bool DxRstShow { get; set; } = true;

        public string DxCall { get; set; } = "";
        public double DxFreqKHz { get; set; }

        public double DxMinKm { get; set; } = 3000;

        public string MyLocator { get; set; } = "";

        public bool CallListDocked { get; set; }
        public bool CallListDxOnly { get; set; }
        public bool CallListCqOnly { get; set; }

        /// <summary>Waterfall speed: "Slow" (3 frames per column), "Normal", "Fast".</summary>
        public string WaterfallSpeed { get; set; } = "Normal";  // Slow | Normal | Fast

        public static int FramesPerColumnOf(string speed) =>
            speed == "Slow" || speed == "Langsam" ? 3 : 1;

        /// <summary>Maps older speed names to the current ones.</summary>
        public void NormalizeWaterfallSpeed()
        {
            // Old names are mapped first and unknown names become "Normal". A "Normal" speed with
            // FramesPerColumn above 1 becomes "Slow". FramesPerColumn is then recomputed from the
            // final speed. Example: "Normal" with 3 frames becomes "Slow" with 3; "Lesen" becomes
            // "Fast" with 1.
            string speed = WaterfallSpeed switch
            {
                "Sehr langsam" or "Langsam" or "Very slow" => "Slow",
                "Lesen" or "Schnell" or "Fast" => "Fast",
                var other => other,
            };
            if (Array.IndexOf(WaterfallSpeeds, speed) < 0)
                speed = "Normal";
            if (speed == "Normal" && FramesPerColumn > 1)
                speed = "Slow";
            WaterfallSpeed = speed;
            FramesPerColumn = FramesPerColumnOf(speed);
        }

        /// <summary>Spectrum averaging (v0.9.9). Default Medium.</summary>
        public string SpectrumAveraging { get; set; } = "Medium";

        public bool MapAutoZoom { get; set; } = true;

        public bool ShowRenderStats { get; set; }
        public bool RenderStatsChosen { get; set; }
        public int CallColumnWidthPx { get; set; }
        public int CallListCallColumnPx { get; set; }
        public int CallColumnTextWidthPx { get; set; }
        public bool MapLegendOpen { get; set; }
        /// <summary>Addresses of the propagation map's outside services: RBN telnet, RBN spot history, SSN series.</summary>
        public string RbnHost { get; set; } = "telnet.reversebeacon.net";
        public int RbnPort { get; set; } = 7000;
        public string RbnHistoryUrl { get; set; } = "https://www.reversebeacon.net/spots.php";
        public string SsnUrl { get; set; } = "https://prop.kc2g.com/api/essn.json";

        // --- rig control (v0.11) -------------------------------------------
        /// <summary>"None" or "rigctld".</summary>
        public string RigBackend { get; set; } = "None";


        /// <summary>Paragon II: COM port for the CI-V data lines.</summary>
        public string ParagonComPort { get; set; } = "";
        /// <summary>Paragon key gap in ms; 0 = use the default (300).</summary>
        public int ParagonKeyGapMs { get; set; } = 0;

        [JsonIgnore]
        public int EffectiveParagonKeyGapMs =>
            ParagonKeyGapMs <= 0 ? 300 : Math.Clamp(ParagonKeyGapMs, 300, 2000);

        [JsonIgnore]
        public int EffectiveParagonPollMs =>
            RigPollMs <= 0 ? 1500 : Math.Clamp(RigPollMs, 1000, 10000);

        [JsonIgnore]
        public int EffectiveParagonMinGapMs => Math.Max(300, Math.Min(RigMinGapMs, 5000));

        public bool RigctldAutoStart { get; set; }
        public int RigctldOtherModel { get; set; } = 0;
        public string RigctldHost { get; set; } = "127.0.0.1";
        public int RigctldPort { get; set; } = 4532;
        public string RigctldPath { get; set; } = ""; // empty = default path
        public int RigctldModel { get; set; } = 1;
        public string RigctldComPort { get; set; } = "COM1";
        public int RigctldBaud { get; set; } = 9600;
        public string RigctldTimeout { get; set; } = "automatic";
        public string RigctldRetry { get; set; } = "automatic";
        public string RigctldPostWriteDelay { get; set; } = "automatic";
        public string RigctldStopBits { get; set; } = "Default";
        public string RigctldHandshake { get; set; } = "Default";
        public string RigctldDtr { get; set; } = "Default";
        public string RigctldRts { get; set; } = "Default";

        public int RigPollMs { get; set; }
        public int RigModePollSec { get; set; }
        public int RigFreqOnly { get; set; }
        public int RigMinGapMs { get; set; }

        [JsonIgnore]
        public int CatBaud => RigBackend == "rigctld" ? RigctldBaud : 0;

        [JsonIgnore]
        public int EffectiveRigPollMs => CatTiming.PollMs(RigPollMs, CatBaud, CatModel);

        [JsonIgnore]
        public int CatModel => RigBackend == "rigctld" ? RigctldModel : 0;

        [JsonIgnore]
        public int EffectiveRigBusyPollMs => CatTiming.BusyPollMs(RigPollMs, CatBaud, CatModel);

        [JsonIgnore]
        public int EffectiveRigTimeoutMs => CatTiming.TimeoutMs(CatBaud);

        [JsonIgnore]
        public int EffectiveRigMinGapMs =>
            RigBackend == "rigctld" ? CatTiming.MinGapMs(RigMinGapMs, RigctldModel) : 0;

        [JsonIgnore]
        public bool EffectiveRigFreqOnly =>
            RigBackend == "rigctld" && CatTiming.FreqOnly(RigFreqOnly, RigctldModel);

        [JsonIgnore]
        public int EffectiveRigSplitEvery =>
            EffectiveRigFreqOnly ? 0 : CatTiming.SplitEvery(CatBaud, EffectiveRigPollMs, CatModel);

        [JsonIgnore]
        public int EffectiveRigModeEvery =>
            !EffectiveRigFreqOnly || RigModePollSec > 0
                ? CatTiming.ModeEvery(RigModePollSec, CatBaud, EffectiveRigPollMs, CatModel)
                : 0;

        /// <summary>Keys of the file this version does not know; written back unchanged.</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? OtherKeys { get; set; }

        // --- DxLab/OmniRig client settings (default) ------------
        public string DxLabHost { get; set; } = "127.0.0.1";
        public int DxLabPort { get; set; } = 52002;
        /// <summary>CW tone pitch in Hz (standard: 700).</summary>
        public int CwPitchHz { get; set; } = 700;
        public string CwDisplay { get; set; } = "Traeger"; // "Marker"
        public bool CwReverse { get; set; } = false;
        public string RigSetMode { get; set; } = "Unchanged";
        /// <summary>Rig follows the displayed band.</summary>
        public bool TrxFollowBand { get; set; } = false;
        /// <summary>Per-band TRX frequency. Key =
        /// band name, value = RF frequency in Hz.</summary>
        public Dictionary<string, long> BandTrxHz { get; set; } = new();
        /// <summary>Default offset in Hz for the per-band TRX frequency.</summary>
        public int BandDefaultOffsetHz { get; set; } = 25_000;
        /// <summary>Read the transceiver's filter passband into the SSB
        /// bandwidth display.</summary>
        public bool RigReadMode { get; set; } = true;
        /// <summary>SSB span limits (v0.11.1).</summary>
        public int SsbLowHz { get; set; } = 300;
        public int SsbHighHz { get; set; } = 2700;
        /// <summary>Dimming of the inactive scope area in percent.</summary>
        public int ScopeDimPercent { get; set; } = 25;

        // --- telnet output spots (v0.11) -----------------------------------
        public bool TelnetEnabled { get; set; } = false;
        public int TelnetPort { get; set; } = 7901;
        public bool TelnetLocalOnly { get; set; } = false;
        /// <summary>Callsign of the operator at the decoding station. Empty = not set.</summary>
        public string OwnCall { get; set; } = "";
        /// <summary>Drop an identical spot within this window in minutes (0 = off).</summary>
        public double SpotDedupeMinutes { get; set; } = 10;
        /// <summary>Strict vetting of spotted calls.</summary>
        public bool SpotStrict { get; set; } = true;
        public string TelnetPassword { get; set; } = "";
        /// <summary>Offer only CQ calls to remotes.</summary>
        public bool TelnetCqOnly { get; set; } = false;

        // --- remote control via the telnet spot port (v0.9.9) ---------------
        public bool TelnetAllowCommands { get; set; } = true;
        public string TelnetCommandUser { get; set; } = "";
        public int TelnetMaxClients { get; set; } = 20;

        /// <summary>RTTY spots also in the telnet stream (v0.10.1).</summary>
        public bool TelnetRttySpots { get; set; } = true;

        // --- UDP output (v0.11, N1MM+ spots) -------------------------------
        public bool UdpSpotsEnabled { get; set; } = false;
        public string UdpSpotsHost { get; set; } = "127.0.0.1";
        public int UdpSpotsPort { get; set; } = 12060;

        public bool N1mmMode { get; set; }
        public bool? N1mmPrevUdp { get; set; }
        public bool? N1mmPrevTelnet { get; set; }
        public bool? N1mmPrevOnlyCalls { get; set; }

        /// <summary>N1MM+ spectrum protocol (v0.10.1). On by default.
        /// </summary>
        public bool N1mmSpectrumEnabled { get; set; } = true;
        public string N1mmSpectrumHost { get; set; } = "127.0.0.1";
        public int N1mmSpectrumPort { get; set; } = 13064;
        /// <summary>Refresh interval in ms (v0.10.2), 20..1000, default 100.
        /// </summary>
        public int N1mmSpectrumIntervalMs { get; set; } = N1mmSpectrumIntervalDefaultMs;

        public static int ClampN1mmSpectrumIntervalMs(int ms) =>
            ms > 0 ? Math.Clamp(ms, N1mmSpectrumIntervalMinMs, N1mmSpectrumIntervalMaxMs) : N1mmSpectrumIntervalDefaultMs;

        /// <summary>Start N1MM+ Logger automatically (v0.10.2).
        /// </summary>
        public bool N1mmAutoStart { get; set; } = true;
        public string N1mmExePath { get; set; } = "";

        /// <summary>Radio info to N1MM+ (v0.10.1).</summary>
        public bool N1mmRadioInfoEnabled { get; set; } = true;
        public int N1mmRadioInfoPort { get; set; } = 12060;

        // --- Auto callsign lookup (v0.12.x) --------------------------------
        /// <summary>How a clicked callsign is completed: "Off" (default) or an
        /// online service.</summary>
        public string LookupService { get; set; } = "Off";
        /// <summary>Selected call database.</summary>
        public string CallDatabase { get; set; } = "";

        /// <summary>"QRZ.com" or "HamQTH"; other values follow the lookup service.</summary>
        public static string EffectiveDatabase(string db, string service)
        {
            if (db == "QRZ.com" || db == "HamQTH")
                return db;
            // Any stored database other than those two follows the service. Service "HamQTH" gives
            // HamQTH; everything else gives QRZ.com, including "Off".
            return service == "HamQTH" ? "HamQTH" : "QRZ.com";
        }

        /// <summary>Credentials of the chosen XML service.</summary>
        public string QrzUser { get; set; } = "";
        public string QrzPassword { get; set; } = "";
        public string HamQthUser { get; set; } = "";
        public string HamQthPassword { get; set; } = "";
        /// <summary>Addresses of the XML services (QRZ.com, HamQTH; the latter also logs in the HamQTH upload).</summary>
        public string QrzXmlUrl { get; set; } = "https://xmldata.qrz.com/xml/current/";
        public string HamQthXmlUrl { get; set; } = "https://www.hamqth.com/xml.php";

        // --- station and windows ---------------------------------------------
        public string OperatorName { get; set; } = "";
        public string OperatorQth { get; set; } = "";
        public string OperatorGrid { get; set; } = "";

        public bool ShowTable { get; set; }
        public bool FreqTenHz { get; set; }
        public bool Maximized { get; set; }
        public int WindowX { get; set; } = WerkMain.X;
        public int WindowY { get; set; } = WerkMain.Y;
        public int WindowW { get; set; } = WerkMain.W;
        public int WindowH { get; set; } = WerkMain.H;
        public bool MainDockedToList { get; set; } = true;
        public int[]? WindowFrame { get; set; }
        public int[]? CallListFrame { get; set; }
        public int[]? CallListOnlyFrame { get; set; }
        public int[]? OnlyCallsMain { get; set; }
        public Dictionary<string, int[]>? WindowFrames { get; set; }
        public bool QsoFormShown { get; set; }
        public bool QsoFormDocked { get; set; } = true;
        public int[]? QsoFormFrame { get; set; }
        public int[]? LogbookFrame { get; set; }
        public string? LayoutKey { get; set; }
        public bool LayoutV0998 { get; set; }
        public Dictionary<string, Dictionary<string, int[]>>? ScreenLayouts { get; set; }
        public bool ControlsCollapsed { get; set; }

        // --- QSL upload -------------------------------------------------------
        public List<string> QsoUploadChecked { get; set; } = new();
        public bool CtyAutoUpdate { get; set; } = true;
        public bool QslLotwOn { get; set; }
        public string QslTqslPath { get; set; } = "";
        /// <summary>TQSL data folder with station_data; empty = %APPDATA%\TrustedQSL (Linux TQSL keeps it in ~/.tqsl).</summary>
        public string QslTqslDataDir { get; set; } = "";
        public string QslLotwLocation { get; set; } = "Home";
        public bool QslClubLogOn { get; set; }
        public string QslClubLogEmail { get; set; } = "";
        public string QslClubLogPassword { get; set; } = "";
        public string QslClubLogCall { get; set; } = "";
        public string QslClubLogApiKey { get; set; } = "";
        public bool QslEqslOn { get; set; }
        public string QslEqslUser { get; set; } = "";
        public string QslEqslPassword { get; set; } = "";
        public string QslEqslNickname { get; set; } = "";
        public bool QslQrzOn { get; set; }
        public string QslQrzApiKey { get; set; } = "";
        public bool QslHamQthOn { get; set; }
        public string QslHamQthUser { get; set; } = "";
        public string QslHamQthPassword { get; set; } = "";
        public string QslHamQthCall { get; set; } = "";
        public string QslClubLogToken { get; set; } = "";
        public string QslLotwUser { get; set; } = "";
        public string QslLotwPassword { get; set; } = "";
        public bool QslLotwAutoFetch { get; set; } = true;
        /// <summary>Addresses of the QSL services and the LoTW activity list.</summary>
        public string QslClubLogUrl { get; set; } = "https://clublog.org/realtime.php";
        public string QslClubLogRestUrl { get; set; } = "https://clublog.org/api/v1";
        public string QslEqslUrl { get; set; } = "https://www.eqsl.cc/qslcard/ImportADIF.cfm";
        public string QslQrzUrl { get; set; } = "https://logbook.qrz.com/api";
        public string QslHamQthUrl { get; set; } = "https://www.hamqth.com/qso_realtime.php";
        public string QslLotwReportUrl { get; set; } = "https://lotw.arrl.org/lotwuser/lotwreport.adi";
        public string LotwActivityUrl { get; set; } = "https://lotw.arrl.org/lotw-user-activity.csv";

        /// <summary>Colour of manually entered calls.</summary>
        public string ManualCallColor { get; set; } = "#FF40FF";

        /// <summary>CW decoder algorithm.</summary>
        public string CwDecoder { get; set; } = "Viterbi";


        /// <summary>Monitor mode (v0.9.11): "Auto", "narrow" or "wide".</summary>
        public string MonitorMode { get; set; } = "Auto";
        public int MonitorBwHz { get; set; } = 500;

        /// <summary>Monitor tone pitch in Hz, 300 to 1000 in
        /// 50 Hz steps; default 600.
        /// </summary>
        public int MonitorPitchHz { get; set; } = PitchDefaultHz;

        /// <summary>Monitor tone AGC times (Setup of the monitor menu's "Tone AGC").</summary>
        public AgcProfile ToneAgc { get; set; } = new();

        /// <summary>Snaps a pitch to the 50 Hz grid within 300..1000; 0 or less gives the default.</summary>
        public static int SnapPitch(int hz) =>
            hz > 0 ? Math.Clamp((int)Math.Round(hz / 50d) * PitchStepHz, PitchMinHz, PitchMaxHz) : PitchDefaultHz;

        /// <summary>Tone AGC per source (v0.11.2): key = selected source name,
        /// value = Off/Weak/Medium/Strong; Medium applies without entry.</summary>
        public Dictionary<string, string> ToneAgcBySource { get; set; } = new();
        /// <summary>Source name → AGC step (normalized, Medium when unknown).</summary>
        public string ToneAgcFor(string source) =>
            ToneAgcBySource != null && source != null && ToneAgcBySource.TryGetValue(source, out var v)
                ? Dsp.ToneAgc.Normalize(v) : "Medium";
        public double MonitorVolumeDb { get; set; } = 0;

        /// <summary>IQ output to a second device.</summary>
        public bool IqOutEnabled { get; set; } = false;
        public string IqOutDevice { get; set; } = "";

        public AppSettings() { }

        public static readonly (int X, int Y, int W, int H) WerkMain= (402, 0, 1045, 1039);
        public static readonly (int X, int Y, int W, int H) WerkCallList= (9, 0, 408, 1039);

        /// <summary>Allowed waterfall speed values (v0.9.9); old
        /// persisted names are migrated on load.</summary>
        public static readonly string[] WaterfallSpeeds = { "Slow", "Normal", "Fast" };

        /// <summary>Settings that survive a reset to factory defaults.</summary>
        public static readonly string[] KeptOnPreset =
        {
            "Source", "SoftrockDevice", "SoftrockDevices", "DeviceName", "ChannelSelect", "InputGainDb",
            "SdrCenterKHz", "SdrSampleRate", "SdrRfGainDb", "SdrIfGainDb", "SdrSwapIq", "Band", "CenterFromBand",
            "BandManualCenterKHz", "RecentCentersKHz", "RecordFolder", "RecordFloat32", "RtlLoOffsetMHz",
            "RtlLoMinusRf", "RtlPpm", "RtlGainTenthDb", "RtlBand", "RtlCenterKHz", "SdrIqBand", "SdrIqCenterKHz",
            "SdrIqCals", "SdrIqLastSerial", "Rsp1GainReduction", "Rsp1LnaState", "Rsp1Agc", "Rsp1AgcOn",
            "RtlGainManualTenthDb", "Rsp1AgcSetPointDbfs", "Rsp1RfNotch", "Rsp1DabNotch", "Rsp1BiasT",
            "Rsp1LastModel", "Rsp1LastSerial", "SdrPlayHintDismissed", "MonitorPitchHz", "ToneAgcBySource",
            "CwRegion", "CwDecoder", "RttyEnabled", "RttyWindowApplied", "Sensitivity", "ImpulseBlanker",
            "TxDetection", "TxQrnProof", "IqOutDevice", "RigBackend", "RigctldHost", "RigctldPort",
            "RigctldAutoStart", "RigctldPath", "RigctldPathBefore0991", "RigctldModel", "RigctldComPort",
            "RigctldBaud", "RigPollMs", "RigModePollSec", "RigFreqOnly", "RigMinGapMs", "RigctldTimeout",
            "RigctldRetry", "RigctldPostWriteDelay", "RigctldStopBits", "RigctldHandshake", "RigctldDtr",
            "RigctldRts", "RigctldOtherModel", "ParagonComPort", "ParagonKeyGapMs", "DxLabHost", "DxLabPort",
            "CwPitchHz", "CwDisplay", "CwReverse", "RigSetMode", "TrxFollowBand", "BandTrxHz",
            "BandDefaultOffsetHz", "RigReadMode", "SsbLowHz", "SsbHighHz", "SMeterCal", "OwnCall", "MyLocator",
            "OperatorName", "OperatorQth", "OperatorGrid", "TelnetEnabled", "TelnetPort", "TelnetLocalOnly",
            "SpotDedupeMinutes", "SpotStrict", "TelnetPassword", "TelnetCqOnly", "TelnetAllowCommands",
            "TelnetCommandUser", "TelnetMaxClients", "TelnetRttySpots", "ScpFile", "N1mmScpFile",
            "UdpSpotsEnabled", "UdpSpotsHost", "UdpSpotsPort", "N1mmMode", "N1mmPrevUdp", "N1mmPrevTelnet",
            "N1mmPrevOnlyCalls", "N1mmSpectrumEnabled", "N1mmSpectrumHost", "N1mmSpectrumPort",
            "N1mmSpectrumIntervalMs", "N1mmAutoStart", "N1mmExePath", "N1mmRadioInfoEnabled",
            "N1mmRadioInfoPort", "LookupService", "CallDatabase", "QrzUser", "QrzPassword", "HamQthUser",
            "HamQthPassword", "QsoUploadChecked", "CtyAutoUpdate", "QslLotwOn", "QslTqslPath",
            "QslLotwLocation", "QslClubLogOn", "QslClubLogEmail", "QslClubLogPassword", "QslClubLogCall",
            "QslClubLogApiKey", "QslEqslOn", "QslEqslUser", "QslEqslPassword", "QslEqslNickname", "QslQrzOn",
            "QslQrzApiKey", "QslHamQthOn", "QslHamQthUser", "QslHamQthPassword", "QslHamQthCall",
            "QslClubLogToken", "QslLotwUser", "QslLotwPassword", "QslLotwAutoFetch", "OtherKeys",
        };

        private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
        /// <summary>
        /// This lock is static, so saves from every instance and the reset path are serialised
        /// against each other.
        /// </summary>
        private static readonly object SaveLock = new();

        /// <summary>Delay before a requested save is written; 0 or less writes at once.</summary>
        public static int SaveDelayMs { get; set; } = 1500;

        // --- file locations ----------------------------------------------------

        public static string? DirOverride { get; set; }

        private static string Dir =>
            DirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DaldeLia");

        public static string FilePath => Path.Combine(Dir, "settings.json");

        public static string BackupPath => FilePath + ".bak";

        /// <summary>Bundled rigctld if present, else the legacy tools folder, else the bundled path.</summary>
        public static string DefaultRigctldPath(string? exeDir = null, Func<string, bool>? exists = null)
        {
            exists ??= path => File.Exists(path);
            string bundled = BundledRigctldPath(exeDir);
            // The bundled copy wins. The legacy folder is used only if the bundled file is missing
            // and the legacy one exists. Otherwise the bundled path is returned even though it
            // does not exist. The exists predicate defaults to File.Exists.
            if (exists(bundled))
                return bundled;
            string legacy = LegacyRigctldPath(exeDir);
            return exists(legacy) ? legacy : bundled;
        }

        public static string BundledRigctldPath(string? exeDir = null) =>
            Path.Combine((exeDir ?? AppContext.BaseDirectory).TrimEnd('\\', '/'), "hamlib", "rigctld.exe");

        public static string LegacyRigctldPath(string? exeDir = null)
        {
            // The trailing separator is trimmed so that GetDirectoryName returns the parent. With
            // "C:\App\", the legacy path is "C:\Werkzeuge\hamlib\rigctld.exe".
            string dir = (exeDir ?? AppContext.BaseDirectory).TrimEnd('\\', '/');
            return Path.Combine(Path.GetDirectoryName(dir) ?? dir, "Werkzeuge", "hamlib", "rigctld.exe");
        }

        [JsonIgnore]
        public bool RigctldMigratedNow { get; set; }

        public string? RigctldPathBefore0991 { get; set; }

        /// <summary>Replaces a WSJT-X rigctld path by the bundled one; returns a log note or null.</summary>
        public static string? MigrateRigctldPath(AppSettings s, string? exeDir = null, Func<string, bool>? exists = null)
        {
            exists ??= path => File.Exists(path);
            // Surrounding blanks and quotes are ignored when checking for the WSJT-X path.
            string old = (s.RigctldPath ?? "").Trim().Trim('"');
            if (!IsWsjtxRigctld(old))
                return null;
            string bundled = BundledRigctldPath(exeDir);
            // The path is only switched when the bundled rigctld is actually present.
            if (!exists(bundled))
                return null;
            // ??= keeps the first old path across repeated migrations. The empty RigctldPath then
            // makes EffectiveRigctldPath use the default.
            s.RigctldPathBefore0991 ??= old;
            s.RigctldPath = "";
            return $"rigctld: path “{old}” (WSJT-X) switched to the bundled {bundled} (Hamlib 4.7.2); previous value in settings.json “RigctldPathBefore0991”";
        }

        public static bool IsWsjtxRigctld(string? path) =>
            (path ?? "").Trim().Trim('"').Replace('/', '\\')
                .EndsWith("\\wsjtx\\bin\\rigctld-wsjtx.exe", StringComparison.OrdinalIgnoreCase);

        // --- SDR-IQ clock calibration -----------------------------------------

        public SdrIqDeviceCal? SdrIqCalFor(string? identity)
        {
            SdrIqCals ??= new();
            string id = identity?.Trim() ?? "";
            // Only entries of kind "SDR-IQ" are matched. The identity is trimmed and compared
            // ordinally, and null counts as "".
            return SdrIqCals.FirstOrDefault(c => c.Kind == "SDR-IQ" && string.Equals(c.Identity, id, StringComparison.Ordinal));
        }

        /// <summary>ADC clock to open a device with: its own calibration, else the only
        /// stored one when the identity is unknown, else nominal.</summary>
        public uint SdrIqInitialClock(string? identity)
        {
            var cal = SdrIqCalFor(identity);
            if (cal != null && SdrIqCalibration.IsPlausible(cal.AdcClockHz))
                return cal.AdcClockHz;
            SdrIqCals ??= new();
            var plausible = SdrIqCals
                .Where(c => c.Kind == "SDR-IQ" && SdrIqCalibration.IsPlausible(c.AdcClockHz))
                .ToList();
            // A single stored calibration is borrowed only when the identity is unknown. With two
            // or more plausible entries, or a known identity without its own entry, the nominal
            // clock is used.
            if (string.IsNullOrEmpty(identity) && plausible.Count == 1)
                return plausible[0].AdcClockHz;
            return 66_666_667u;
        }

        public uint SdrIqStoreClock(string? identity, uint hz)
        {
            // Implausible clocks are rejected with an exception, so stored values always pass
            // IsPlausible.
            if (!SdrIqCalibration.IsPlausible(hz))
                throw new ArgumentOutOfRangeException(nameof(hz));
            SdrIqCals ??= new();
            string id = identity?.Trim() ?? "";
            var cal = SdrIqCalFor(id);
            if (cal == null)
            {
                cal = new SdrIqDeviceCal { Identity = id };
                SdrIqCals.Add(cal);
            }
            // Previous is updated only when the value changes, so storing the same clock twice
            // keeps the undo value. A stored 0 is recorded as nominal.
            if (cal.AdcClockHz != hz)
                cal.PreviousAdcClockHz = cal.AdcClockHz == 0 ? 66_666_667u : cal.AdcClockHz;
            cal.AdcClockHz = hz;
            return hz;
        }

        public uint SdrIqRestorePrevious(string? identity)
        {
            var cal = SdrIqCalFor(identity);
            if (cal == null)
                return 66_666_667u;
            uint previous = cal.PreviousAdcClockHz.GetValueOrDefault(66_666_667u);
            if (!SdrIqCalibration.IsPlausible(previous))
                previous = 66_666_667u;
            // Current and previous swap, so calling this twice returns to the starting clock. An
            // unknown device gets the nominal clock and no entry is created.
            cal.PreviousAdcClockHz = cal.AdcClockHz == 0 ? 66_666_667u : cal.AdcClockHz;
            cal.AdcClockHz = previous;
            return previous;
        }

        public uint SdrIqResetNominal(string? identity)
        {
            // An entry is created if needed. The old clock goes to previous so
            // SdrIqRestorePrevious can undo the reset.
            var cal = SdrIqCalFor(identity) ?? new SdrIqDeviceCal { Identity = identity?.Trim() ?? "" };
            SdrIqCals ??= new();
            if (!SdrIqCals.Contains(cal))
                SdrIqCals.Add(cal);
            cal.PreviousAdcClockHz = cal.AdcClockHz == 0 ? 66_666_667u : cal.AdcClockHz;
            cal.AdcClockHz = 66_666_667u;
            return 66_666_667u;
        }

        [JsonIgnore]
        public string EffectiveRigctldPath =>
            !string.IsNullOrWhiteSpace(RigctldPath) ? RigctldPath.Trim() : DefaultRigctldPath();

        [JsonIgnore]
        public bool NeedsStationSetup =>
            string.IsNullOrWhiteSpace(OwnCall) || string.IsNullOrWhiteSpace(MyLocator);

        // --- load / save -----------------------------------------------------------

        public static string? LoadProblem { get; private set; }
        public static string? SaveProblem { get; private set; }

        /// <summary>Backs up the current file and writes defaults that keep the station and
        /// device settings. Returns the backup path or null.</summary>
        public static string? ResetToFactory(AppSettings? current = null)
        {
            Directory.CreateDirectory(Dir);
            string? backup = null;
            if (File.Exists(FilePath))
            {
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                backup = Path.Combine(Dir, "settings-" + stamp + ".json");
                // Names never overwrite an earlier file: stamp, then stamp-2, stamp-3 and so on.
                // The Copy call also refuses to overwrite.
                for (int n = 2; File.Exists(backup); n++)
                    backup = Path.Combine(Dir, $"settings-{stamp}-{n}.json");
                File.Copy(FilePath, backup, false);
            }
            // This writes directly through WriteAtomic rather than SaveNow, so NoSave is not
            // consulted here. The old file also ends up as settings.json.bak.
            AppSettings source = current ?? Load();
            lock (SaveLock)
            {
                source._saveTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                System.Threading.Interlocked.Exchange(ref source._savePending, 0);
                WriteAtomic(FilePath, SettingsCompat.Serialize(Preset(source), WriteOptions));
            }
            return backup;
        }

        /// <summary>Fresh defaults with the <see cref="KeptOnPreset"/> values copied from <paramref name="keep"/>.</summary>
        public static AppSettings Preset(AppSettings keep)
        {
            // The new instance is built through its initialisers, so every property not listed in
            // KeptOnPreset gets its declared default.
            var fresh = new AppSettings();
            foreach (string name in KeptOnPreset)
            {
                // Names that are not properties, or are read-only, are skipped quietly. A
                // misspelled entry in KeptOnPreset is therefore simply not kept.
                PropertyInfo? property = typeof(AppSettings).GetProperty(name);
                if (property == null || !property.CanWrite)
                    continue;
                object? value = property.GetValue(keep);
                // The collection types listed here are copied so that the preset does not share
                // them with keep. Values of any other type are assigned as they are, so
                // reference-typed values remain shared with keep.
                if (value is Dictionary<string, long> longs)
                    value = new Dictionary<string, long>(longs);
                if (value is Dictionary<string, double> doubles)
                    value = new Dictionary<string, double>(doubles);
                if (value is Dictionary<string, JsonElement> elements)
                    value = new Dictionary<string, JsonElement>(elements);
                if (value is List<string> strings)
                    value = new List<string>(strings);
                if (value is List<SoftrockDeviceSettings> softrocks)
                    value = softrocks.Select(x => x.Copy()).ToList();
                if (value is List<SdrIqDeviceCal> cals)
                    value = cals.Select(c => new SdrIqDeviceCal
                    {
                        Kind = c.Kind,
                        Identity = c.Identity,
                        AdcClockHz = c.AdcClockHz,
                        PreviousAdcClockHz = c.PreviousAdcClockHz,
                    }).ToList();
                property.SetValue(fresh, value);
            }
            return fresh;
        }

        public void NormalizeSpeech()
        {
            SpeechVoice ??= "";
            SpeechRate = Math.Clamp(SpeechRate, -10, 10);
            SpeechVolume = Math.Clamp(SpeechVolume, 0, 100);
            // NaN or infinity gives 15 dB. Other values are rounded to 0.1 dB and clamped to
            // 0..40, so 12.34 gives 12.3 and 55 gives 40.
            SpeechDuckDb = double.IsFinite(SpeechDuckDb) ? Math.Clamp(Math.Round(SpeechDuckDb, 1), 0, 40) : 15;
        }

        public static AppSettings Load()
        {
            // LoadProblem is static and is cleared on every load, so it only describes the most
            // recent Load call.
            LoadProblem = null;
            if (!File.Exists(FilePath))
                return Finish(new AppSettings
                {
                    CallListDefault049 = true,
                    SnrDefault098 = true,
                    RigBackend = UserDataPath.IsIsolated ? "None" : "rigctld",
                });

            string text;
            try
            {
                text = File.ReadAllText(FilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ZbLog.Error("AppSettings.Load", ex);
                LoadProblem = $"The settings file could not be read ({ex.Message}).\n\n{FilePath}\n\n"
                    + "Default values apply. So that the file is not overwritten, DaldeLia saves nothing in this session.";
                // The file exists but cannot be read. NoSave keeps this session from replacing it
                // with defaults.
                return Finish(new AppSettings { CallListDefault049 = true, NoSave = true });
            }

            if (TryParse(text, out var parsed, out string error))
                return Finish(Migrate(parsed!));

            // Parsing failed. A copy of the damaged file has to exist before anything else
            // happens, because a later save replaces settings.json.
            string? defectCopy = null;
            try
            {
                defectCopy = SaveDefectCopy();
            }
            catch (Exception ex)
            {
                ZbLog.Error("AppSettings.SaveDefectCopy", ex);
            }
            ZbLog.Info("AppSettings.Load", "settings.json bow (" + error + "); Backup: " + (defectCopy ?? "fehlgeschlagen"));
            string copyNote = defectCopy != null ? "It was saved as:\n" + defectCopy : "It could not be saved.";
            // Without a copy, saving would destroy the only version of the damaged file. This
            // session therefore gets NoSave.
            if (defectCopy == null)
            {
                LoadProblem = $"The settings file is damaged ({error}).\n\n{FilePath}\n\n{copyNote}\n\n"
                    + "Defaults apply; DaldeLia will not save anything in this session.";
                return Finish(new AppSettings { CallListDefault049 = true, NoSave = true });
            }

            try
            {
                // The backup is tried only after a defect copy exists. A backup that also fails to
                // parse falls through to defaults.
                if (File.Exists(BackupPath) && TryParse(File.ReadAllText(BackupPath), out var backup, out _))
                {
                    LoadProblem = $"The settings file is damaged ({error}).\n\n{copyNote}\n\n"
                        + "The last good copy applies (settings.json.bak).";
                    return Finish(Migrate(backup!));
                }
            }
            catch (Exception ex)
            {
                ZbLog.Error("AppSettings.LoadBackup", ex);
            }
            LoadProblem = $"The settings file is damaged ({error}).\n\n{copyNote}\n\n"
                + "Default values apply. The backed-up file can be inspected with a text editor.";
            // Defaults here are saveable because the damaged file is kept as the defect copy.
            return Finish(new AppSettings { CallListDefault049 = true });
        }

        private static AppSettings Finish(AppSettings s)
        {
            // In isolated mode the recording folder is forced under the isolated root on every
            // load, whatever the file held.
            if (UserDataPath.IsIsolated && UserDataPath.Root != null)
                s.RecordFolder = Path.Combine(UserDataPath.Root, "Aufnahmen");
            return s;
        }

        private static bool TryParse(string text, out AppSettings? s, out string error)
        {
            error = "";
            try
            {
                // A JSON literal null deserialises to null. It is reported as "empty" and handled
                // like a damaged file. Only JsonException and NotSupportedException are caught;
                // other exceptions reach the caller.
                s = SettingsCompat.Deserialize(text);
                if (s != null)
                    return true;
                error = "empty";
            }
            catch (JsonException ex)
            {
                error = ex.Message;
            }
            catch (NotSupportedException ex)
            {
                error = ex.Message;
            }
            s = null;
            return false;
        }

        /// <summary>True when this load applied the v0.9.8 SNR migration.</summary>
        [JsonIgnore]
        public static bool SnrMigrated098 { get; private set; }

        private static AppSettings Migrate(AppSettings s)
        {
            // This static flag is reset per load, so it reports only the migration done by this
            // Load.
            SnrMigrated098 = false;
            s.N1mmSpectrumIntervalMs = ClampN1mmSpectrumIntervalMs(s.N1mmSpectrumIntervalMs);
            string? rigctldNote = MigrateRigctldPath(s);
            if (rigctldNote != null)
            {
                ZbLog.Info("AppSettings.Load", rigctldNote);
                s.RigctldMigratedNow = true;
            }
            s.NormalizeWaterfallSpeed();
            MigrateDecoders(s);
            // Only values without the "dpapi:" prefix are passed to SecretText.Protect. Values
            // that already have the prefix are left as they are.
            if (!string.IsNullOrEmpty(s.TelnetPassword) && !s.TelnetPassword.StartsWith("dpapi:", StringComparison.Ordinal))
                s.TelnetPassword = SecretText.Protect(s.TelnetPassword);

            // This runs once per file. The call list is switched on and the flag is set so later
            // user choices persist.
            if (s.CallListDefault049 != true)
            {
                s.ShowCallList = true;
                s.CallListDefault049 = true;
            }

            // Model 16009 under rigctld is taken out of service. The backend becomes "None", and
            // the model becomes RigctldOtherModel if that is positive and not 16009, otherwise 1.
            // Autostart is switched off.
            if (string.Equals(s.RigBackend, "rigctld", StringComparison.OrdinalIgnoreCase) && s.RigctldModel == 16009)
            {
                s.RigBackend = "None";
                s.RigctldModel = s.RigctldOtherModel > 0 && s.RigctldOtherModel != 16009 ? s.RigctldOtherModel : 1;
                s.RigctldAutoStart = false;
            }

            // This runs once per file. The stored scale width is reset to 0 and marked done.
            if (s.ScaleWidthV0611 != true)
            {
                s.ScaleWidthPx = 0;
                s.ScaleWidthV0611 = true;
            }

            var other = s.OtherKeys;
            if (other != null && other.Count > 0)
            {
                // Keys starting with "Msi" or containing "Miri" are dropped from the unknown-key
                // set, so they are not written back. ToList is needed because the dictionary is
                // changed during the loop.
                foreach (string key in other.Keys
                    .Where(k => k.StartsWith("Msi", StringComparison.OrdinalIgnoreCase) || k.Contains("Miri", StringComparison.OrdinalIgnoreCase))
                    .ToList())
                    other.Remove(key);
            }

            SourceWasMsi = false;
            // The removed MSI source is mapped to RSP1. The static flag lets the UI tell the user,
            // and the immediate save writes the new source unless this session has NoSave.
            if (string.Equals(s.Source, "MSI-SDR", StringComparison.OrdinalIgnoreCase))
            {
                s.Source = "RSP1";
                SourceWasMsi = true;
                if (!s.NoSave)
                {
                    try
                    {
                        s.Save();
                    }
                    catch (Exception ex)
                    {
                        ZbLog.Error("AppSettings.Rsp1", ex);
                    }
                }
            }

            // This runs after the older keys were read from the file. It folds them into
            // KeyClicksHidden and nulls them, so WhenWritingNull drops them from the next write.
            s.MigrateKeyClicks();
            // This is written as a negated range check so that NaN also fails and is reset to 2
            // kHz.
            if (!(s.DxUpKHz >= -20 && s.DxUpKHz <= 20))
                s.DxUpKHz = 2;
            s.SMeterCal ??= new();
            s.WindowPlaces ??= new();
            // Out-of-range decay falls back to 300 ms, not to the nearest limit.
            if (s.MeterDecayMs < 50 || s.MeterDecayMs > 2000)
                s.MeterDecayMs = 300;
            s.NormalizeSpeech();
            // Out-of-range span falls back to 200 Hz, not to the nearest limit.
            if (s.SplitRxBwHz < 50 || s.SplitRxBwHz > 3000)
                s.SplitRxBwHz = 200;
            s.MonitorPitchHz = SnapPitch(s.MonitorPitchHz);
            s.ToneAgcBySource ??= new();
            // ToList is needed because values are replaced while the keys are enumerated.
            foreach (string key in s.ToneAgcBySource.Keys.ToList())
                s.ToneAgcBySource[key] = Dsp.ToneAgc.Normalize(s.ToneAgcBySource[key]);

            s.Rsp1GainReduction = Rsp1Models.ClampGain(s.Rsp1GainReduction);
            s.Rsp1LnaState = Math.Clamp(s.Rsp1LnaState, 0, 9);
            // A round trip through the enum turns any unknown AGC text into "Off".
            s.Rsp1Agc = AgcText(s.Rsp1AgcMode);
            s.Rsp1AgcSetPointDbfs = Math.Clamp(s.Rsp1AgcSetPointDbfs, -72, -20);
            s.Rsp1LastModel ??= "";
            s.Rsp1LastSerial ??= "";
            if (s.Rsp1AgcOn is not ("5 Hz" or "50 Hz" or "100 Hz"))
                s.Rsp1AgcOn = "5 Hz";
            // Out-of-range manual gain falls back to 297 tenths of a dB.
            if (s.RtlGainManualTenthDb < 0 || s.RtlGainManualTenthDb > 500)
                s.RtlGainManualTenthDb = 297;

            // This runs once per file. Any stored threshold is replaced by 0 dB, the flag is set,
            // and the change is saved at once so it is not applied again on the next start.
            if (s.SnrDefault098 != true)
            {
                int before = s.MinNewChannelSnrDb;
                s.MinNewChannelSnrDb = MinNewChannelSnrMigration098Db;
                s.SnrDefault098 = true;
                SnrMigrated098 = true;
                ZbLog.Info("AppSettings", $"v0.9.8: SNR-Governor one-time {before} → {MinNewChannelSnrMigration098Db} dB (settings.json)");
                if (!s.NoSave)
                {
                    try
                    {
                        s.Save();
                    }
                    catch (Exception ex)
                    {
                        ZbLog.Error("AppSettings.Snr098", ex);
                    }
                }
            }
            return s;
        }

        private static string SaveDefectCopy()
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(Dir, "settings-defekt-" + stamp + ".json");
            // Same naming as ResetToFactory: stamp, then stamp-2 and so on, never overwriting an
            // existing file.
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(Dir, $"settings-defekt-{stamp}-{n}.json");
            File.Copy(FilePath, path, false);
            return path;
        }

        /// <summary>Set when the file could not be loaded; nothing is written then.</summary>
        [JsonIgnore]
        public bool NoSave { get; set; }

        public static int Writes { get; private set; }

        /// <summary>Requests a save; written after <see cref="SaveDelayMs"/> unless re-armed.</summary>
        public void Save()
        {
            // A session that could not load its file never writes, whether delayed or immediate.
            if (NoSave)
                return;
            // With no delay the write is synchronous on the calling thread.
            if (SaveDelayMs <= 0)
            {
                SaveNow();
                return;
            }
            // The flag is raised before the timer is touched, so a tick already running still
            // finds work. Each call pushes the write back by the full delay. With 1500 ms, changes
            // at 0 ms and 1000 ms give a single write at about 2500 ms.
            System.Threading.Interlocked.Exchange(ref _savePending, 1);
            lock (SaveLock)
            {
                // The timer is created lazily and starts disarmed. Change arms it for one shot.
                _saveTimer ??= new System.Threading.Timer(_ => FlushPending(), null,
                    System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                _saveTimer.Change(SaveDelayMs, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>Writes a pending save now.</summary>
        public void Flush()
        {
            // The timer is stopped first so it cannot fire again for the same change. FlushPending
            // then writes only if a save was actually requested. With nothing pending, Flush does
            // nothing.
            lock (SaveLock)
                _saveTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            FlushPending();
        }

        [JsonIgnore]
        public bool SavePending => System.Threading.Volatile.Read(ref _savePending) != 0;

        private void FlushPending()
        {
            // Exchange clears the flag and reads it in one step. If the timer and Flush race, only
            // the first caller sees 1 and writes; the second returns. A Save arriving after the
            // clear sets the flag again and is written by the next tick.
            if (System.Threading.Interlocked.Exchange(ref _savePending, 0) == 0)
                return;
            SaveNow();
        }

        public void SaveNow()
        {
            // NoSave is checked again because SaveNow is also called directly.
            if (NoSave)
                return;
            lock (SaveLock)
            {
                string tmp = FilePath + ".tmp";
                try
                {
                    Directory.CreateDirectory(Dir);
                    // This runs inside the lock and before serialising, so the layout state it
                    // collects is part of this write.
                    DaldeLia.Core.Display.ScreenLayouts.Remember(this);
                    WriteAtomic(FilePath, SettingsCompat.Serialize(this, WriteOptions));
                    // Writes counts successful writes across all instances.
                    Writes++;
                    SaveProblem = null;
                }
                catch (InvalidOperationException ex) when (SaveDelayMs > 0)
                {
                    // Settings changed while serialising: try again later.
                    ZbLog.Ignored("AppSettings.Save.Race", ex);
                    try
                    {
                        if (File.Exists(tmp))
                            File.Delete(tmp);
                    }
                    catch (Exception tmpEx)
                    {
                        ZbLog.Ignored("AppSettings.Save.Tmp", tmpEx);
                    }
                    // Save re-enters SaveLock, which is allowed because C# locks are reentrant. It
                    // only re-arms the timer, so the retry runs later on the timer thread. The
                    // "when SaveDelayMs > 0" filter matters: with no delay, Save would call
                    // SaveNow straight back and could recurse without end. In that case the
                    // exception falls through to the general handler below.
                    Save();
                }
                catch (Exception ex)
                {
                    // Other failures are recorded in SaveProblem and not retried. A successful
                    // write clears it.
                    ZbLog.Error("AppSettings.Save", ex);
                    SaveProblem = "Settings could not be saved (" + ex.Message + ").";
                    try
                    {
                        if (File.Exists(tmp))
                            File.Delete(tmp);
                    }
                    catch (Exception tmpEx)
                    {
                        ZbLog.Ignored("AppSettings.Save.Tmp", tmpEx);
                    }
                }
            }
        }

        /// <summary>Writes to a temporary file and swaps it in, keeping the old file as .bak.</summary>
        internal static void WriteAtomic(string path, byte[] data)
        {
            // This is the same ".tmp" name that SaveNow deletes after a failure. FileMode.Create
            // truncates any leftover from an earlier failed write.
            string tmp = path + ".tmp";
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(data, 0, data.Length);
                // Flush(true) forces the bytes to disk before the swap. The file that replaces
                // settings.json is then complete even if power is lost right after.
                stream.Flush(true);
            }
            if (File.Exists(path))
            {
                // The previous settings.json becomes settings.json.bak (BackupPath), which Load
                // falls back to when the main file is damaged. The fourth argument skips metadata
                // merge errors.
                File.Replace(tmp, path, path + ".bak", true);
                return;
            }
            // The first save has no target to replace, so there is no .bak yet.
            File.Move(tmp, path);
        }
    }
}
