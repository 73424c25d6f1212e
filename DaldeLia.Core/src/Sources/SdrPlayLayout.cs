/*
 * Mirrors the SDRplay API's native parameter structures as sequential C# structs and checks that
 * mirror in two ways. Offsets measures selected field positions with Marshal.OffsetOf, adding each
 * nested struct's own offset to its parent's, and Verify compares the result with the Expected315
 * table, returning the first mismatch. CheckPlausible reads the defaults the API wrote through raw
 * pointers and rejects values outside each field's range, so a misread layout shows up at run
 * time. Version100, VersionText and Judge turn a float API version into an integer, into text and
 * into an accept, warn or refuse verdict.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace DaldeLia.Core.Sources;

/// <summary>The native-binary part of the SDRplay support – constants of the API
/// and the structure layouts, whose offsets (<c>offsetof/sizeof</c>) are compared
/// against the values measured for API 3.15 in a 64-bit process. A 32-bit pointer
/// layout would differ and is unsupported.</summary>
internal static class SdrPlayLayout
{
    /// <summary>VersionNumber as 100 × VersionNumber – integers, no float compare.</summary>
    public const int VerifiedApi100 = 315;

    /// <summary>
    /// Lowest version Judge does not refuse; SdrPlayAssistant.StateOf also reports a file version
    /// of major 3 below this as too old.
    /// </summary>
    public const int MinApi100 = 308;

    // --- value constants ---
    public const int BwKHz200 = 200; // 200 kHz
    public const int IfZero = 0; // zero IF
    public const int LoAuto = 1;
    /// <summary>
    /// Same value as Rsp1Models.GainReductionMin.
    /// </summary>
    public const int MinGrNormal = 20;

    // --- field masks ---
    public const int TunerA = 1; // tuner selection A
    /// <summary>
    /// Every update mask is a single bit, so several can be OR-ed into one value without overlap:
    /// this one is bit 4, the RF notch bit 5, the DAB notch bit 6, gain bit 15, frequency bit 17
    /// and AGC bit 24.
    /// </summary>
    public const int UpdateRsp1aBiasT = 0x0010;
    public const int UpdateRsp1aRfNotch = 0x0020;
    public const int UpdateRsp1aDabNotch = 0x0040;
    public const int UpdateTunerGr = 0x8000;
    public const int UpdateTunerFrf = 0x0002_0000;
    public const int UpdateCtrlAgc = 0x0100_0000;
    public const int UpdateOverloadAck = 0x0400_0000; // 1 << 26

    // --- EventCallback_t: first parameter eventId ---
    public const int EventGainChange = 0;
    public const int EventPowerOverload = 1;
    public const int EventDeviceRemoved = 2;
    public const int EventRspDuoMode = 3;
    public const int EventDeviceFailure = 4;

    // offsetof(Type, field) per field name.
    private static int Off<T>(string field) where T : struct => Marshal.OffsetOf<T>(field).ToInt32();

    /// <summary>The offset set under fixed comparison names – the names decouple
    /// the comparison from the C# field layout; compared against
    /// <see cref="Expected315" />.</summary>
    public static IReadOnlyDictionary<string, int> Offsets()
    {
        // a and c are where the tuner and control blocks start inside the Rx channel; g, f, d, dec
        // and agc add the nested struct's own offset, so every rx entry counts from the channel
        // start. Example: CtrlParams at 72 plus Decimation at 2, after the two-byte DcOffsetT,
        // gives dec = 74.
        int a = Off<RxChannelHead>(nameof(RxChannelHead.TunerParams));
        int c = Off<RxChannelHead>(nameof(RxChannelHead.CtrlParams));
        int g = a + Off<TunerParamsT>(nameof(TunerParamsT.Gain));
        int f = a + Off<TunerParamsT>(nameof(TunerParamsT.RfFreq));
        int d = a + Off<TunerParamsT>(nameof(TunerParamsT.DcOffsetTuner));
        int dec = c + Off<ControlParamsT>(nameof(ControlParamsT.Decimation));
        int agc = c + Off<ControlParamsT>(nameof(ControlParamsT.Agc));
        // Device entries are measured from the start of DevParamsHead, a separate base from the Rx
        // channel.
        int fs = Off<DevParamsHead>(nameof(DevParamsHead.FsFreq));
        int rsp1a = Off<DevParamsHead>(nameof(DevParamsHead.Rsp1aParams));
        // BiasTEnable is the first and only field of Rsp1aTunerParamsT, so the offset of
        // Rsp1aTunerParams itself serves as that field's offset.
        return new Dictionary<string, int>
        {
            ["rx.bwType"] = a + Off<TunerParamsT>(nameof(TunerParamsT.BwType)),
            ["rx.ifType"] = a + Off<TunerParamsT>(nameof(TunerParamsT.IfType)),
            ["rx.loMode"] = a + Off<TunerParamsT>(nameof(TunerParamsT.LoMode)),
            ["rx.gain.gRdB"] = g + Off<GainT>(nameof(GainT.GRdB)),
            ["rx.gain.LNAstate"] = g + Off<GainT>(nameof(GainT.LnaState)),
            ["rx.gain.minGr"] = g + Off<GainT>(nameof(GainT.MinGr)),
            ["rx.rfFreq.rfHz"] = f + Off<RfFreqT>(nameof(RfFreqT.RfHz)),
            ["rx.dcOffsetTuner.dcCal"] = d + Off<DcOffsetTunerT>(nameof(DcOffsetTunerT.DcCal)),
            ["rx.ctrl.dcOffset"] = c + Off<ControlParamsT>(nameof(ControlParamsT.DcOffset)),
            ["rx.ctrl.decimation.enable"] = dec + Off<DecimationT>(nameof(DecimationT.Enable)),
            ["rx.ctrl.decimation.factor"] = dec + Off<DecimationT>(nameof(DecimationT.DecimationFactor)),
            ["rx.ctrl.agc.enable"] = agc + Off<AgcT>(nameof(AgcT.Enable)),
            ["rx.ctrl.agc.setPoint_dBfs"] = agc + Off<AgcT>(nameof(AgcT.SetPointDbfs)),
            ["rx.ctrl.agc.attack_ms"] = agc + Off<AgcT>(nameof(AgcT.AttackMs)),
            ["rx.ctrl.agc.syncUpdate"] = agc + Off<AgcT>(nameof(AgcT.SyncUpdate)),
            ["rx.ctrl.adsbMode"] = c + Off<ControlParamsT>(nameof(ControlParamsT.AdsbMode)),
            ["rx.rsp1aTunerParams.biasTEnable"] = Off<RxChannelHead>(nameof(RxChannelHead.Rsp1aTunerParams)),
            ["dev.ppm"] = Off<DevParamsHead>(nameof(DevParamsHead.Ppm)),
            ["dev.fsFreq.fsHz"] = fs + Off<FsFreqT>(nameof(FsFreqT.FsHz)),
            ["dev.mode"] = Off<DevParamsHead>(nameof(DevParamsHead.Mode)),
            ["dev.samplesPerPkt"] = Off<DevParamsHead>(nameof(DevParamsHead.SamplesPerPkt)),
            ["dev.rsp1aParams.rfNotchEnable"] = rsp1a + Off<Rsp1aParamsT>(nameof(Rsp1aParamsT.RfNotchEnable)),
            ["dev.rsp1aParams.rfDabNotchEnable"] = rsp1a + Off<Rsp1aParamsT>(nameof(Rsp1aParamsT.RfDabNotchEnable)),
            ["DeviceT.hwVer"] = Off<DeviceT>(nameof(DeviceT.HwVer)),
            ["DeviceT.tuner"] = Off<DeviceT>(nameof(DeviceT.Tuner)),
            ["DeviceT.valid"] = Off<DeviceT>(nameof(DeviceT.Valid)),
            ["DeviceT.rspDuoSampleFreq"] = Off<DeviceT>(nameof(DeviceT.RspDuoSampleFreq)),
            ["DeviceT.dev"] = Off<DeviceT>(nameof(DeviceT.Dev)),
            ["sizeof(DeviceT)"] = Marshal.SizeOf<DeviceT>(),
            ["sizeof(TunerParamsT)"] = Marshal.SizeOf<TunerParamsT>(),
            ["sizeof(ControlParamsT)"] = Marshal.SizeOf<ControlParamsT>(),
        };
    }

    /// <summary>Compares <see cref="Offsets" /> with <see cref="Expected315" />:
    /// null if all match, else the first difference.</summary>
    public static string? Verify()
    {
        // The expected values assume 8-byte pointers; DeviceT.dev and sizeof(DeviceT) depend on
        // IntPtr, so any other bitness is reported before anything is measured.
        if (IntPtr.Size != 8) return "checked for 64-bit process only";
        var actual = Offsets();
        // Only keys of Expected315 are checked; a key missing from the measured set leaves got at
        // 0, so the message reads "0 instead of …".
        foreach (var (name, expected) in Expected315)
        {
            if (!actual.TryGetValue(name, out int got) || got != expected)
                return $"{name}: {got} instead of {expected}";
        }
        // Null means every expected entry matched.
        return null;
    }

    /// <summary>
    /// 3.08f lies slightly below 3.08, so truncating 307.99… would give 307. Rounding gives 308.
    /// </summary>
    /// <summary>
    /// Reads the defaults the API filled into the device parameters and returns why they do not
    /// look like the checked layout (a field holding a value its type never takes), or null.
    /// <paramref name="dev"/> may be null (no device-wide parameters).
    /// </summary>
    public static unsafe string? CheckPlausible(DevParamsHead* dev, RxChannelHead* rx)
    {
        // A null Rx pointer is reported, while a null device pointer only skips the device checks
        // further down.
        if (rx == null) return "no Rx channel";
        // Reading through the pointer copies the struct, so the following checks all see one
        // snapshot.
        var t = rx->TunerParams;
        // bwType and ifType must be one of a fixed set; BwKHz200 and IfZero are among them.
        if (t.BwType is not (200 or 300 or 600 or 1536 or 5000 or 6000 or 7000 or 8000)) return $"bwType {t.BwType}";
        if (t.IfType is not (0 or 450 or 1620 or 2048)) return $"ifType {t.IfType}";
        if (t.LoMode is < 0 or > 4) return $"loMode {t.LoMode}";
        if (t.Gain.GRdB is < 0 or > 59) return $"gRdB {t.Gain.GRdB}";
        // LnaState is a byte, so it can't be negative and needs only the upper bound.
        if (t.Gain.LnaState > 27) return $"LNAstate {t.Gain.LnaState}";
        if (t.Gain.MinGr is < 0 or > 59) return $"minGr {t.Gain.MinGr}";
        // Written as a negated range so that NaN, which fails every comparison, is rejected too;
        // the same holds for ppm and fsHz below.
        if (!(t.RfFreq.RfHz is >= 1e3 and <= 2.1e9)) return $"rfHz {t.RfFreq.RfHz}";
        var c = rx->CtrlParams;
        // DecimationFactor is a byte; only the powers of two from 1 to 32 pass.
        if (c.Decimation.DecimationFactor is not (1 or 2 or 4 or 8 or 16 or 32)) return $"decimationFactor {c.Decimation.DecimationFactor}";
        if (c.Agc.Enable is < 0 or > 4) return $"agc.enable {c.Agc.Enable}";
        if (c.Agc.SetPointDbfs is < -100 or > 0) return $"agc.setPoint {c.Agc.SetPointDbfs}";
        if (dev != null)
        {
            if (!(Math.Abs(dev->Ppm) <= 1000)) return $"ppm {dev->Ppm}";
            if (!(dev->FsFreq.FsHz is >= 1e6 and <= 1.1e7)) return $"fsHz {dev->FsFreq.FsHz}";
        }
        // Null only means no field held an impossible value; a shifted layout whose misread values
        // happen to fall in range would still pass.
        return null;
    }

    /// <summary>
    /// Multiplying in double keeps the float's representation error, which rounding absorbs as long
    /// as it stays below half a hundredth. AwayFromZero matters only on an exact midpoint: 3.125f
    /// gives 312.5 and so 313.
    /// </summary>
    public static int Version100(float v) => (int)Math.Round(v * 100d, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Divides back in double and always prints two decimals with a point, whatever the culture:
    /// 308 gives "3.08", 1000 gives "10.00".
    /// </summary>
    public static string VersionText(int v100) => (v100 / 100d).ToString("0.00", CultureInfo.InvariantCulture);

    public static VersionVerdict Judge(int v100)
    {
        // Only the verified version is accepted outright; for example 314 or 316 gives Warning and
        // 307 gives Refuse.
        if (v100 == VerifiedApi100) return VersionVerdict.Accept;
        return v100 >= MinApi100 ? VersionVerdict.Warning : VersionVerdict.Refuse;
    }

    /// <summary>
    /// Offsets measured for API 3.15 in a 64-bit process; rx keys count from the Rx channel start,
    /// dev keys from the device parameters, DeviceT keys from the start of DeviceT.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> Expected315 = new Dictionary<string, int>
    {
        ["rx.bwType"] = 0,
        ["rx.ifType"] = 4,
        ["rx.loMode"] = 8,
        ["rx.gain.gRdB"] = 12,
        ["rx.gain.LNAstate"] = 16,
        ["rx.gain.minGr"] = 20,
        ["rx.rfFreq.rfHz"] = 40,
        ["rx.dcOffsetTuner.dcCal"] = 56,
        ["rx.ctrl.dcOffset"] = 72,
        ["rx.ctrl.decimation.enable"] = 74,
        ["rx.ctrl.decimation.factor"] = 75,
        ["rx.ctrl.agc.enable"] = 80,
        ["rx.ctrl.agc.setPoint_dBfs"] = 84,
        ["rx.ctrl.agc.attack_ms"] = 88,
        ["rx.ctrl.agc.syncUpdate"] = 96,
        ["rx.ctrl.adsbMode"] = 100,
        ["rx.rsp1aTunerParams.biasTEnable"] = 104,
        ["dev.ppm"] = 0,
        ["dev.fsFreq.fsHz"] = 8,
        ["dev.mode"] = 36,
        ["dev.samplesPerPkt"] = 40,
        ["dev.rsp1aParams.rfNotchEnable"] = 44,
        ["dev.rsp1aParams.rfDabNotchEnable"] = 45,
        ["DeviceT.hwVer"] = 64,
        ["DeviceT.tuner"] = 68,
        ["DeviceT.valid"] = 76,
        ["DeviceT.rspDuoSampleFreq"] = 80,
        ["DeviceT.dev"] = 88,
        ["sizeof(DeviceT)"] = 96,
        ["sizeof(TunerParamsT)"] = 72,
        ["sizeof(ControlParamsT)"] = 32,
    };

    /// <summary>
    /// Fields sit at 0, 4, 8, 10, 12 and 14 and SyncUpdate at 16, size 20; inside ControlParamsT
    /// the block is padded from 5 to 8, which puts it at 80 in the Rx channel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AgcT
    {
        public int Enable;
        public int SetPointDbfs;
        public ushort AttackMs;
        public ushort DecayMs;
        public ushort DecayDelayMs;
        public ushort DecayThresholdDb;
        public int SyncUpdate;
    }

    /// <summary>
    /// Three pointer-sized fields; none of its offsets appear in the compared table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CallbackFnsT
    {
        public IntPtr StreamA;

        public IntPtr StreamB;

        public IntPtr Event;
    }

    /// <summary>
    /// 2 bytes DcOffset, 3 bytes Decimation, padding to 8, 20 bytes Agc and a 4-byte AdsbMode at 28
    /// give the expected size of 32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ControlParamsT
    {
        public DcOffsetT DcOffset;
        public DecimationT Decimation;
        public AgcT Agc;
        public int AdsbMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DcOffsetT
    {
        public byte DcEnable; // Offs = 72

        public byte IqEnable; // 73
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DcOffsetTunerT
    {
        public byte DcCal; // Offs = 56

        public byte SpeedUp; // 57

        /// <summary>
        /// Two bytes, then padding to a four-byte boundary, put TrackTime at 4 in the struct, which
        /// is 12 bytes in all.
        /// </summary>
        public int TrackTime; // @ 60

        public int RefreshRateTime; // @ 64
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DecimationT
    {
        public byte Enable; // Offs = 74

        public byte DecimationFactor; // 75

        public byte WideBandSignal; // 76
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DevParamsHead
    {
        public double Ppm; // Offs = 0

        public FsFreqT FsFreq; // @ 8

        /// <summary>
        /// FsFreqT is a double plus two bytes, padded to 16 by the double's alignment, so
        /// SyncUpdate follows at 24.
        /// </summary>
        public SyncUpdateT SyncUpdate; // @ 24

        public ResetFlagsT ResetFlags; // @ 32

        /// <summary>
        /// ResetFlagsT ends at 35, so Mode is aligned up to 36.
        /// </summary>
        public int Mode; // @ 36

        public uint SamplesPerPkt; // @ 40

        public Rsp1aParamsT Rsp1aParams; // @ 44
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceParamsT
    {
        /// <summary>
        /// In a 64-bit process each of these fields is 8 bytes, 24 in all.
        /// </summary>
        public IntPtr DevParams;

        public IntPtr RxChannelA;

        public IntPtr RxChannelB;
    }

    /// <summary>
    /// The unsafe modifier is needed for the fixed SerNo buffer; its 64 inline bytes put HwVer
    /// directly at 64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct DeviceT
    {
        // SerNo – 64-byte inline array.
        public fixed byte SerNo[64];

        public byte HwVer; // @ 64

        public int Tuner; // @ 68

        public int RspDuoMode; // @ 72

        public byte Valid; // @ 76

        /// <summary>
        /// Valid ends at 77, so the double is aligned up to 80, and Dev at 88 makes the whole
        /// struct 96 bytes.
        /// </summary>
        public double RspDuoSampleFreq; // @ 80

        public IntPtr Dev; // @ 88
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FsFreqT
    {
        public double FsHz; // Offs = 8

        public byte SyncUpdate; // @ 16

        public byte ReCal; // @ 17
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct GainT
    {
        public int GRdB; // Offs = 12

        public byte LnaState; // 16

        public byte SyncUpdate; // 17

        public int MinGr; // 20

        /// <summary>
        /// GainValuesT is three floats, 12 bytes at 12, so GainT is 24 bytes and ends at 36 in the
        /// tuner block; RfFreq is then aligned to 40 for its double.
        /// </summary>
        public GainValuesT GainVals; // 24
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct GainValuesT
    {
        public float Curr;

        public float Max;

        public float Min;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ResetFlagsT
    {
        public byte ResetGainUpdate; // @ 32

        public byte ResetRfUpdate; // @ 33

        public byte ResetFsUpdate; // @ 34
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RfFreqT
    {
        public double RfHz; // Offs = 40

        /// <summary>
        /// The byte after the double is padded out to make RfFreqT 16 bytes, so DcOffsetTuner
        /// starts at 40 + 16 = 56.
        /// </summary>
        public byte SyncUpdate; // @ 48
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rsp1aParamsT
    {
        public byte RfNotchEnable; // Offs = 44

        public byte RfDabNotchEnable; // 45
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rsp1aTunerParamsT
    {
        public byte BiasTEnable; // Offs = 104
    }

    // Leading part of RxChannelParamsT.
    [StructLayout(LayoutKind.Sequential)]
    internal struct RxChannelHead
    {
        public TunerParamsT TunerParams; // Offs = 0

        public ControlParamsT CtrlParams; // = 72

        /// <summary>
        /// CtrlParams ends at 72 + 32 = 104, the value compared as rx.rsp1aTunerParams.biasTEnable.
        /// </summary>
        public Rsp1aTunerParamsT Rsp1aTunerParams; // = 104
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SyncUpdateT
    {
        public uint SampleNum;

        public uint Period;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TunerParamsT
    {
        public int BwType; // Offs = 0

        public int IfType; // @ 4

        public int LoMode; // @ 8

        public GainT Gain; // @ 12

        public RfFreqT RfFreq; // @ 40

        /// <summary>
        /// DcOffsetTuner ends at 68; the double fields make the struct 8-aligned, so its size is
        /// padded to 72.
        /// </summary>
        public DcOffsetTunerT DcOffsetTuner; // @ 56
    }

    public enum VersionVerdict
    {
        Accept,

        Warning,

        Refuse
    }
}
