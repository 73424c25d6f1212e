/*
 * Turns a stream of Morse timing into text by running a beam search over hypotheses that are idle,
 * in a mark, in a gap, bridging a dropout or in a long carrier. In frame mode, Level averages
 * ticks into fixed-length frames kept in a ring buffer, and ProcessFrame expands each hypothesis
 * once per frame; in event mode, Mark and Space feed ProcessMark and ProcessSpace instead. After
 * each step, Advance merges equivalent hypotheses, prunes by cost, adapts the timing model from
 * the leader and commits words, which GateWord then checks and passes to the output callback.
 * Until calibration succeeds, input is only buffered; the buffered frames or events are then
 * clustered into dits and dahs to seed the model and replayed. Hypotheses share character and word
 * nodes, and those sharing links are cleared after every commit, flush or beam reset.
 */
namespace DaldeLia.Core.Decoding.Viterbi;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using DaldeLia.Core.Spots;

/// <summary>
/// Morse timing decoder that keeps a beam of competing hypotheses about marks, element gaps,
/// character gaps and word gaps. Durations are scored against a log-normal timing model that
/// adapts to the sending speed; in frame mode every frame's level is also scored against the
/// tone and noise levels. Characters are weighted by a language model, and words that all
/// hypotheses agree on are checked for plausibility before they are output.
/// </summary>
public sealed partial class ViterbiTiming : IMorseTiming
{
    /// <summary>
    /// While true, GateWord outputs nothing and NoteClean records nothing, so a replay pass adapts
    /// the timing model without producing text or display speed.
    /// </summary>
    bool _dry;

    const int MinFrames = 2;
    /// <summary>
    /// Frame f is stored at f % FrameBuf, so only the newest 4096 frames can be replayed; at the
    /// default 5 ms frame that is about 20 s of audio.
    /// </summary>
    const int FrameBuf = 4096;
    /// <summary>
    /// Per-frame accumulators: the sums of reference amplitude, level, time and squelched ticks
    /// grow over ticks until one frame length is reached, then Level resets them.
    /// </summary>
    double _fRef;
    int _fSq;
    /// <summary>
    /// _frameIdx counts the frames produced so far; _curFrame is the frame being decoded, which
    /// lags behind during replay.
    /// </summary>
    long _frameIdx;
    long _curFrame;
    /// <summary>
    /// First frame of words not yet committed; a speed change replays from here.
    /// </summary>
    long _uncommittedStartFrame;
    double _fAcc;
    double _fMs;
    int _fN;

    /// <summary>
    /// Codes carry a leading 1 bit above their elements, so a code of up to MaxLen elements needs 1
    /// &lt;&lt; (MaxLen + 1) table slots.
    /// </summary>
    const int MaxLen = 16;
    /// <summary>
    /// Marker characters inside decoded words: InvalidCh for element sequences with no table
    /// prefix, ErrorCh for runs of seven or more dits, ChRaw for ChCode when the table has no
    /// character for it.
    /// </summary>
    const char InvalidCh = '\u0001';
    const char ErrorCh = '\u0002';
    const char ChRaw = '\u0003';
    const string ChRawS = "\u0003";
    /// <summary>
    /// Node value reached by four dahs (sentinel 1 followed by four 1 bits); it also serves as the
    /// multiplier of the rolling WordHash.
    /// </summary>
    const int ChCode = 31;

    readonly Action<string> _output;
    /// <summary>
    /// Number of valid entries in _margin, set by Margins and read once and cleared by GateWord.
    /// </summary>
    int _marginN;

    [ThreadStatic] static float[] _faD;
    [ThreadStatic] static short[] _faB;
    [ThreadStatic] static double[] _faPm;
    [ThreadStatic] static double[] _faPs;
    [ThreadStatic] static double[] _faDc;

    /// <summary>
    /// Duration kinds: dit, dah, element gap, character gap, word gap; they index _off, _var,
    /// VarMin and VarMax.
    /// </summary>
    const int KDit = 0;
    const int KDah = 1;
    const int KEg = 2;
    const int KCg = 3;
    const int KWg = 4;

    /// <summary>
    /// Set once InitModel has seeded the shadow model; ShadowLearn runs only after that.
    /// </summary>
    bool _hInit;
    /// <summary>
    /// Each kind keeps its last 16 clean durations for the median-based display speed.
    /// </summary>
    const int CleanRing = 16;
    /// <summary>
    /// Log-ratio within which a new unit still counts as the displayed speed; 0.25 allows about 28
    /// % either way.
    /// </summary>
    public const double SameUnitLog = 0.25;
    int _marksSeen;
    /// <summary>
    /// The mark, space and character flag queues keep only the last 24 entries.
    /// </summary>
    const int StatSize = 24;

    /// <summary>When set, diagnostic messages (e.g. every evaluated word with its score) are reported here.</summary>
    public static System.Action<string> Trace { get; set; }

    /// <summary>Also traces individual events including the beam state.</summary>
    public static bool TraceEvents { get; set; }

    /// <summary>Maximum number of hypotheses kept in the beam.</summary>
    public static int BeamWidth { get; set; } = 48;

    /// <summary>Number of pending words after which the oldest one is committed.</summary>
    public static int CommitLagWords { get; set; } = 3;

    static readonly string InvalidS = InvalidCh.ToString();

    /// <summary>Audio ahead of the first calibration mark that is replayed after calibration.</summary>
    public static double CalibLeadMs { get; set; } = 400;

    /// <summary>Should an additional dry pass be run over the replayed audio?</summary>
    public static bool TwoPassCalibration { get; set; } = true;

    /// <summary>Reads a lone X as TU when the surrounding words suggest it.</summary>
    public static bool TuFromX { get; set; } = true;

    /// <summary>Repairs decoded callsigns against the callsign database.</summary>
    public static bool CallRepair { get; set; } = true;

    /// <summary>Provides per-character soft information for call-like words.</summary>
    public static bool SoftEnabled { get; set; } = true;

    /// <summary>
    /// In FinishChar the mean per-frame emission margin (space cost minus mark cost) is divided by
    /// EmissionQGood and clamped to [0, 1]; a margin of 1.5 gives 0.5, and with weight 0.8 the
    /// quality is multiplied by 0.6.
    /// </summary>
    public static double EmissionQWeight { get; set; } = 0.8;
    public static double EmissionQGood { get; set; } = 3.0;

    /// <summary>Word spacing in dot durations.</summary>
    public static double WordGapUnits { get; set; } = 5.0;

    /// <summary>Minimum quality of the error sign to be accepted as such.</summary>
    public static double ErrorSignMinQ { get; set; } = 0.6;

    /// <summary>
    /// Scales the language-model word bonus that FinishWord subtracts from the cost.
    /// </summary>
    public static double WordBonusWeight { get; set; } = 1.0;

    /// <summary>Shortest dot duration accepted.</summary>
    public static double MinDitMs { get; set; } = 20.0;

    /// <summary>
    /// On squelched frames, ProcessFrame pulls the larger of the mark and space costs toward the
    /// smaller by this factor; a negative value instead makes Level add zero for squelched ticks
    /// and never flag the frame.
    /// </summary>
    public static double SquelchWeight { get; set; } = 0.3;

    /// <summary>Hypotheses costing more than this above the best one are dropped.</summary>
    public static double PruneNats { get; set; } = 16;

    /// <summary>
    /// Scales every language-model character cost, including the end-of-word cost.
    /// </summary>
    public static double LmWeight { get; set; } = 1.0;

    /// <summary>Cost of a character that is not a valid Morse code.</summary>
    public static double InvalidCharCost { get; set; } = 7.0;

    /// <summary>Cost of each further element of an invalid character.</summary>
    public static double InvalidElementCost { get; set; } = 2.0;

    /// <summary>
    /// Base cost NoiseCost charges for treating a mark as noise while idle or inside a gap.
    /// </summary>
    public static double NoiseBase { get; set; } = 3.5;

    /// <summary>
    /// Base cost DropCost charges for reading a short space as a dropout inside one mark.
    /// </summary>
    public static double DropBase { get; set; } = 4.5;

    /// <summary>Scale applied to overlong word gaps.</summary>
    public static double WordGapTail { get; set; } = 0.35;

    /// <summary>
    /// For character and word gaps longer than the mean, the cost grows linearly in z beyond this
    /// point instead of quadratically.
    /// </summary>
    public static double HuberK { get; set; } = 1.5;

    /// <summary>Decoder works on level frames instead of mark/space events.</summary>
    public static bool FrameMode { get; set; } = true;

    /// <summary>Length of a single frame.</summary>
    public static double FrameMs { get; set; } = 5.0;

    /// <summary>
    /// Scales the per-frame level cost from Emis; EmissionHuber is the z beyond which that cost
    /// grows linearly.
    /// </summary>
    public static double EmissionWeight { get; set; } = 0.6;

    public static double EmissionHuber { get; set; } = 2.0;

    /// <summary>Cost of starting a new mark from the idle state.</summary>
    public static double FreshStartCost { get; set; } = 1.0;

    /// <summary>
    /// FlushMs takes the larger of the character-gap mean plus FlushCgSigmas standard deviations
    /// and FlushWgFactor times the word-gap mean.
    /// </summary>
    public static double FlushCgSigmas { get; set; } = 4.0;
    public static double FlushWgFactor { get; set; } = 1.6;

    /// <summary>
    /// Both tables are indexed by code: start at 1, shift left and add 1 for a dah or 0 for a dit,
    /// so ".-" goes 1 → 2 → 5.
    /// </summary>
    static readonly bool[] PrefixOk = new bool[1 << (MaxLen + 1)];
    static readonly string[] CharOf = new string[1 << (MaxLen + 1)];

    /// <summary>
    /// Marks every prefix of every table code as valid and stores each character at its final node.
    /// </summary>
    static ViterbiTiming()
    {
        foreach (var (t, c) in MorseTable.All)
        {
            var node = 1;
            foreach (var ch in t)
            {
                node = (node << 1) | (ch == '-' ? 1 : 0);
                PrefixOk[node] = true;
            }
            CharOf[node] = c;
        }
        // The empty code and every run of pure dits up to MaxLen are valid prefixes; runs of seven
        // or more dits map to the error sign, overriding any table entry there.
        PrefixOk[1] = true;
        var arr = 1;
        for (var d = 1; d <= MaxLen; d++)
        {
            arr <<= 1;
            PrefixOk[arr] = true;
            if (d >= 7) CharOf[arr] = ErrorCh.ToString();
        }
    }

    /// <summary>Variance bounds per duration kind.</summary>
    static readonly double[] VarMin = [0.0144, 0.0144, 0.0225, 0.0225, 0.04000000000000001];
    /// <summary>
    /// Learn clamps each _var[k] into [VarMin[k], VarMax[k]], so the log-domain spread can neither
    /// collapse nor widen without limit.
    /// </summary>
    static readonly double[] VarMax = [0.16000000000000003, 0.12249999999999998, 0.16000000000000003, 0.2025, 0.25];

    string _evDesc = "";

    /// <summary>
    /// Per-frame ring buffers of mean level, squelch flag, reference amplitude and hold flag, all
    /// written by Level, even before calibration so that the frames can be replayed.
    /// </summary>
    readonly float[] _frames = new float[FrameBuf];
    readonly bool[] _frameSq = new bool[FrameBuf];
    /// <summary>Reference amplitude per frame for the learn gate.</summary>
    readonly float[] _frameRef = new float[FrameBuf];
    /// <summary>
    /// Start of the replay after calibration: the first calibration mark's frame, backed off by the
    /// mark length plus CalibLeadMs and limited to what the ring still holds.
    /// </summary>
    long _calibStartFrame = -1;
    /// <summary>
    /// Tone level mean and the tone and noise variances used by Emis; the noise mean is taken as
    /// zero.
    /// </summary>
    double _mu1 = 1.0, _var1 = 0.03, _var0 = 0.03;

    public static bool LearnGate { get; set; } = true;
    /// <summary>
    /// LearnMinDb is compared as an amplitude, 10^(dB/20), so 10 dB means a mean reference
    /// amplitude of about 3.16.
    /// </summary>
    public static double LearnMinDb { get; set; } = 10.0;
    public static double FreezeDits { get; set; } = 7.0;

    /// <summary>
    /// When set, only events accepted by the learn gate adapt the decoder's own timing model.
    /// Otherwise accepted events only feed a separate estimator for the displayed speed.
    /// </summary>
    public static bool DecoderLearnGate { get; set; } = false;

    /// <summary>Minimum number of clean elements before a speed is displayed.</summary>
    public static int DisplayMinElements { get; set; } = 20;

    /// <summary>
    /// Shared empty quality array for words without per-character qualities.
    /// </summary>
    static readonly double[] NoQ = [];

    /// <summary>Mark and space use one common level spread.</summary>
    public static bool EmissionTiedSpread { get; set; } = true;

    /// <summary>Keep implausible words when the channel is trusted and the characters are clean.</summary>
    public static bool TrustedKeep { get; set; } = true;
    /// <summary>
    /// Thresholds of the TrustedKeep path in GateWord: word confidence, lowest per-character
    /// quality and plausibility score.
    /// </summary>
    public static double TrustedKeepConf { get; set; } = 0.7;
    public static double TrustedKeepMinQ { get; set; } = 0.6;
    public static double TrustedKeepMinScore { get; set; } = 0.1;

    static readonly IComparer<Hyp> CostCmp = Comparer<Hyp>.Create((a, b) => a.Cost.CompareTo(b.Cost));

    /// <summary>
    /// Learning rates: a dit error moves the log speed by SpeedRate·e, a dah by half of that, an
    /// element gap by a quarter; offsets move by OffsetRate·e.
    /// </summary>
    public static double SpeedRate { get; set; } = 0.08;
    public static double OffsetRate { get; set; } = 0.05;

    /// <summary>
    /// XMeansTu reads X as TU when the following word is in TuBefore or the preceding word is in
    /// TuAfter.
    /// </summary>
    static readonly HashSet<string> TuBefore = new(StringComparer.Ordinal)
        { "73", "5NN", "599", "GL", "BK", "EE", "CU", "SK", "<SK>", "GB", "QRZ?", "TEST", "CQ", "DE" };

    static readonly HashSet<string> TuAfter = new(StringComparer.Ordinal)
        { "R", "5NN", "599", "RR", "BK", "73", "QSL", "TNX", "FB" };

    /// <summary>
    /// Log-ratio by which both the dit and the dah of the recent marks must move in the same
    /// direction to force a model reset, independent of the "big" test.
    /// </summary>
    public static double SpeedShiftBoth { get; set; } = 10;

    readonly WordSoft _sw = new() { Kind = CwDecoderKind.Viterbi };
    /// <summary>
    /// Margins sets up to 64 positions; positions no rival contradicts keep PruneNats.
    /// </summary>
    readonly float[] _margin = new float[64];   // cost gap to the runners-up per position

    /// <summary>
    /// The callback receives each accepted word followed by a space, and "&lt;HH&gt; " for an
    /// accepted error sign.
    /// </summary>
    public ViterbiTiming(Action<string> output)
    {
        _output = output;
    }

    /// <summary>Soft information about the word being output.</summary>
    public WordSoft Soft => _sw;

    /// <summary>
    /// Cost gap per character position between the best hypothesis and the
    /// hypotheses that read this word differently.
    /// </summary>
    void Margins(string w, int idx, Hyp[] hyps, int count, int best)
    {
        _marginN = 0;
        // Soft information is built only for call-like words; leaving _marginN at 0 makes GateWord
        // skip the soft output.
        if (!SoftEnabled || !WordSoft.IsCallLike(w)) return;
        int L = Math.Min(w.Length, _margin.Length);
        for (int i = 0; i < L; i++) _margin[i] = (float)PruneNats;
        _marginN = L;
        double top = hyps[best].Cost;
        for (int h = 0; h < count; h++)
        {
            if (h == best) continue;
            var w2 = NodeAt(hyps[h].Words, idx)?.W;
            if (w2 == w) continue;
            // A rival reading with the same length lowers the margin only where its characters
            // differ; with another length or no word, every position from the first mismatch on is
            // lowered. A rival 3 nats costlier that differs only in the last character sets just
            // that position to 3.
            float gap = (float)Math.Max(0, hyps[h].Cost - top);
            int common = 0;
            if (w2 != null) while (common < L && common < w2.Length && w2[common] == w[common]) common++;
            for (int i = 0; i < L; i++)
                if ((w2 == null || w2.Length != w.Length ? i >= common : w2[i] != w[i]) && gap < _margin[i]) _margin[i] = gap;
        }
    }

    // ---------- timing model (per-unit log model) ----------

    double _s = Math.Log(60);
    /// <summary>
    /// The log duration of kind k has mean _s + _off[k]; the initial model is a 60 ms dit with dah
    /// 3, element gap 1, character gap 3 and word gap 7 dits.
    /// </summary>
    readonly double[] _off = [0, Math.Log(3), 0, Math.Log(3), Math.Log(7)];
    readonly double[] _var = [0.0484, 0.04000000000000001, 0.09, 0.07840000000000001, 0.09];
    /// <summary>
    /// Shadow copy of the model, fed only by gated events, that drives the displayed speed when
    /// DecoderLearnGate is off.
    /// </summary>
    double _hs = Math.Log(60);
    readonly double[] _hoff = [0, Math.Log(3), 0, Math.Log(3), Math.Log(7)];

    double Mean(int k) => _s + _off[k];
    double DitMeasMs => Math.Exp(_s);
    double EgMeasMs => Math.Exp(_s + _off[2]);

    /// <summary>
    /// Negative log-likelihood, up to a constant, of the log duration. With _var 0.0484 (sd 0.22)
    /// and a 60 ms dit mean, 90 ms gives z ≈ 1.84 and a cost of about 1.70 − 1.51 = 0.18.
    /// </summary>
    double DurCost(int k, double ms)
    {
        var sd = Math.Sqrt(_var[k]);
        var z = (Math.Log(Math.Max(ms, 1)) - Mean(k)) / sd;
        // Overlong word gaps are compressed by WordGapTail, so long pauses cost little extra.
        if (k == 4 && z > 0) z *= WordGapTail;
        var a = Math.Abs(z);
        // Dits, dahs, element gaps and any gap shorter than its mean use the plain quadratic cost;
        // only overlong character and word gaps switch to the Huber form.
        if (k < 3 || z < 0) return 0.5 * z * z + Math.Log(sd);
        return (a <= HuberK ? 0.5 * z * z : HuberK * a - 0.5 * HuberK * HuberK) + Math.Log(sd);
    }

    /// <summary>
    /// Gaussian-shaped score in (0, 1] that is 1 at the mean; the sd floor of 0.2 keeps a tight
    /// model from punishing small deviations, and z = 2 gives about 0.37.
    /// </summary>
    double ElQuality(int k, double ms)
    {
        var sd = Math.Max(Math.Sqrt(_var[k]), 0.2);
        var z = (Math.Log(Math.Max(ms, 1)) - Mean(k)) / sd;
        return Math.Exp(-0.25 * z * z);
    }

    /// <summary>
    /// Averages the dit and element-gap estimates so keying weight, which lengthens dits and
    /// shortens gaps equally, cancels; dit 70 and gap 50 give 60 ms, which is 20 WPM.
    /// </summary>
    public double DitMs => Math.Clamp(0.5 * (DitMeasMs + EgMeasMs), MinDitMs, 300);

    /// <summary>
    /// Half the weighting; with dit 70 and gap 50 it is 10 ms, which Learn removes from marks and
    /// adds to spaces.
    /// </summary>
    double BiasMs => 0.5 * (DitMeasMs - EgMeasMs);

    public double Wpm => 1200.0 / DitMs;

    /// <summary>
    /// Shadow estimates, or the decoder's own when DecoderLearnGate makes the decoder model the
    /// gated one.
    /// </summary>
    double HDitMeasMs => DecoderLearnGate ? DitMeasMs : Math.Exp(_hs);

    double HDitMs => DecoderLearnGate
        ? DitMs
        : Math.Clamp(0.5 * (Math.Exp(_hs) + Math.Exp(_hs + _hoff[2])), MinDitMs, 300);

    /// <summary>Reference amplitude of the current input.</summary>
    public double RefAmp { get; set; } = double.NaN;

    /// <summary>Reference amplitude of the last mark.</summary>
    public double MarkRefAmp { get; set; } = double.NaN;

    /// <summary>Clean durations per kind in ring buffers: dit, dah, EG, CG.</summary>
    readonly double[][] _clean = [new double[CleanRing], new double[CleanRing], new double[CleanRing], new double[CleanRing]];
    /// <summary>
    /// _cleanN counts filled ring entries up to CleanRing, _cleanW is the next write position,
    /// _medTmp is scratch for the median.
    /// </summary>
    readonly int[] _cleanN = new int[4];
    readonly int[] _cleanW = new int[4];
    readonly double[] _medTmp = new double[CleanRing];
    double _displayWpm = double.NaN;

    /// <summary>SNR of the current input.</summary>
    public double CurrentSnrDb { get; set; } = 99;

    /// <summary>Minimum plausibility score for a word to be accepted.</summary>
    public double WordThreshold { get; set; } = 0.5;

    /// <summary>
    /// Recent flags of whether learned marks and spaces had plausible unit ratios and whether
    /// output characters were valid; they feed Confidence and ValidCharFraction.
    /// </summary>
    readonly Queue<bool> _markOk = new(), _spaceOk = new(), _charOk = new();
    /// <summary>
    /// Per-word (length, accepted) entries, trimmed in GateWord to about 40 characters;
    /// WordConfidence weights them by length.
    /// </summary>
    readonly Queue<(int n, bool ok)> _wordStats = new();
    /// <summary>Word statistics of the current segment.</summary>
    readonly Queue<(int n, bool ok)> _segStats = new();

    /// <summary>
    /// Taken for every read and write of _pendingText, _wordStats and _segStats.
    /// </summary>
    readonly object _wordLock = new();
    string _pendingText = "";

    // ---------- hypotheses ----------

    Hyp[] _beam = [new Hyp()];
    /// <summary>
    /// Scratch for Advance: _next collects the candidates of one step and doubles when full;
    /// _rcKey, _rcVal and _rcUsed form an open-addressing table where _rcVal holds index + 1, so 0
    /// means empty.
    /// </summary>
    Hyp[] _next = new Hyp[256];
    long[] _rcKey = new long[256];
    int[] _rcVal = new int[256];
    int[] _rcUsed = new int[256];
    double[] _sortKey = new double[256];
    int[] _sortIdx = new int[256];
    int _beamN, _nextN;
    int _rcUsedN;
    /// <summary>
    /// _step grows per event, frame and flush; comparing it with a hypothesis' LastStep tells
    /// whether that hypothesis classified a duration in the current step.
    /// </summary>
    int _ev, _step;
    /// <summary>
    /// Index of the next word to commit; word nodes below it have already been output.
    /// </summary>
    int _nextIndex;
    /// <summary>
    /// Set during replays so CheckSpeedChange cannot trigger recursively.
    /// </summary>
    bool _replaying;
    /// <summary>
    /// Lets Idle flush only once per silence in event mode; ProcessMark re-arms it.
    /// </summary>
    bool _flushedThisSpace;
    /// <summary>
    /// Starts a new word-confidence segment only once per long pause.
    /// </summary>
    bool _pauseMarked;
    int _fHold;

    /// <summary>
    /// Marks and spaces buffered before calibration, with level and SNR, replayed once the model is
    /// seeded.
    /// </summary>
    readonly List<(bool mark, double ms, double level, double snr)> _calib = new();

    /// <summary>Diagnostic log of the last 400 events.</summary>
    readonly List<(int ev, bool mark, double ms, double x, double snr)> _raw = new();
    /// <summary>
    /// Last eight mark durations that CheckSpeedChange clusters.
    /// </summary>
    readonly Queue<double> _recent = new();
    readonly bool[] _frameHold = new bool[FrameBuf];

    /// <summary>
    /// Each character node reuses up to 16 children, the roots form a ring of 64, and after 4096
    /// linked nodes all reuse links are dropped.
    /// </summary>
    const int ReuseSlots = 16;
    const int RootSlots = 64;
    const int MaxLinked = 4096;

    readonly CharNode[] _roots = new CharNode[RootSlots];
    readonly List<CharNode> _linked = [];
    int _rootNext;

    /// <summary>
    /// Snapshot of the leader that UpdatePending compares to skip rebuilding unchanged text.
    /// </summary>
    WordNode _pmWords; CharNode _pmWord; int _pmCode = -1, _pmNext = -1; bool _pmInv;
    /// <summary>
    /// Last output word, used as the preceding context when deciding X → TU.
    /// </summary>
    string _lastOut = "";

    public int GatedLearns { get; private set; }

    /// <summary>
    /// Mean reference amplitude of frames [a, b), limited to frames still in the ring and already
    /// produced; an empty span fails, and a NaN mean (no reference) counts as strong.
    /// </summary>
    bool StrongSpan(long a, long b)
    {
        a = Math.Max(a, Math.Max(0, _frameIdx - FrameBuf + 1)); b = Math.Min(b, _frameIdx);
        if (b <= a) return false;
        double s = 0;
        for (long f = a; f < b; f++) s += _frameRef[f % FrameBuf];
        double m = s / (b - a);
        return double.IsNaN(m) || m >= Math.Pow(10, LearnMinDb / 20);
    }

    /// <summary>
    /// Learn gate: adapt only from events that are long enough and, in frame mode,
    /// carried by a strong enough signal.
    /// </summary>
    bool LearnAllowed(int k, double ms)
    {
        if (!LearnGate) return true;
        // Events shorter than half of the larger of the shadow dit and the displayed dit are
        // rejected.
        var ditRef = double.IsNaN(_displayWpm) ? HDitMeasMs : Math.Max(HDitMeasMs, 1200.0 / _displayWpm);
        if (ms < 0.5 * ditRef) { GatedLearns++; return false; }
        if (!FrameMode) return true;
        var t = _curFrame;
        int n = Math.Max(1, (int)Math.Round(ms / FrameMs));

        bool ok;
        // A mark must itself be carried by strong frames, namely the n frames ending at the
        // current one.
        if (k <= 1) ok = StrongSpan(t - n, t);
        else
        {
            // For a gap starting at frame g, the half dit before it, which ends the preceding
            // mark, must be strong; gaps longer than FreezeDits dits (420 ms at a 60 ms dit and 7)
            // also pass only as word gaps with a strong frame right after.
            var g = t - n;
            var halfDit = Math.Max(1, (int)Math.Round(0.5 * HDitMeasMs / FrameMs));
            var afterStrong = StrongSpan(g - halfDit, g);
            var triple = n * FrameMs > FreezeDits * HDitMs;
            ok = afterStrong && (!triple || (k == 4 && StrongSpan(t, t + 1)));
        }
        if (!ok) GatedLearns++;
        return ok;
    }

    /// <summary>Number of cleanly measured elements.</summary>
    public int CleanEvents { get; private set; }

    /// <summary>Displayed speed in WPM.</summary>
    public double DisplayWpm => _displayWpm;

    /// <summary>Displayed dot duration: <c>Ms = 1200 / WPM</c>.</summary>
    public double DisplayDitMs => double.IsNaN(_displayWpm) ? double.NaN : 1200.0 / _displayWpm;

    /// <summary>
    /// Resets the clean rings and the displayed speed; CleanEvents keeps counting.
    /// </summary>
    void ClearClean()
    {
        for (var k = 0; k < 4; k++) { _cleanN[k] = 0; _cleanW[k] = 0; }
        _displayWpm = double.NaN;
    }

    void NoteClean(int k, double ms)
    {
        // Word gaps and dry passes never feed the display estimator.
        if (_dry || k > 3) return;
        _clean[k][_cleanW[k]] = ms;
        _cleanW[k] = (_cleanW[k] + 1) % CleanRing;
        if (_cleanN[k] < CleanRing) _cleanN[k]++;
        CleanEvents++;

        var nd = _cleanN[0]; var da = _cleanN[1]; var eg = _cleanN[2]; var cg = _cleanN[3];
        // Nothing is displayed until 20 clean durations have been collected, and each kind needs
        // three samples before its median is used.
        if (nd + da + eg + cg < DisplayMinElements) return;
        double dd, ea, ec, cw;
        dd = nd >= 3 ? Med(0) : double.NaN;
        ea = da >= 3 ? Med(1) : double.NaN;
        ec = eg >= 3 ? Med(2) : double.NaN;
        cw = cg >= 3 ? Med(3) : double.NaN;

        // The display is left unchanged when the dah/dit median ratio falls outside 2.2–4.5 or the
        // character gap is under twice the element gap.
        if (!double.IsNaN(dd) && !double.IsNaN(ea)) { if (ea / dd < 2.2 || ea / dd > 4.5) return; }
        if (!double.IsNaN(ec) && !double.IsNaN(cw) && cw < 2 * ec) return;

        // Unit estimates: (dit+EG)/2, (dah+CG)/6 and (dah-dit)/2.
        Span<double> cols = stackalloc double[3]; var c = 0;
        // Three independent unit estimates; dit 65, gap 55, dah 185 and character gap 175 give 60,
        // 60 and 60, so the unit is 60 ms and the display 20 WPM.
        if (!double.IsNaN(dd) && !double.IsNaN(ec)) cols[c++] = 0.5 * (dd + ec);
        if (!double.IsNaN(ea) && !double.IsNaN(cw)) cols[c++] = (ea + cw) / 6.0;
        if (!double.IsNaN(dd) && !double.IsNaN(ea)) cols[c++] = 0.5 * (ea - dd);
        if (c == 0) return;
        var lo = cols[0]; var hi = cols[0];
        for (var i = 1; i < c; i++) { lo = Math.Min(lo, cols[i]); hi = Math.Max(hi, cols[i]); }
        // Estimates that spread by more than 30 % leave the display unchanged, as do units outside
        // 10–400 ms.
        if (hi > 1.3 * lo) return;

        double unit = c switch { 2 => 0.5 * (cols[0] + cols[1]), 1 => cols[0], _ => Median3(cols[0], cols[1], cols[2]) };
        if (unit is < 10 or > 400) return;
        _displayWpm = 1200.0 / unit;
    }

    double Med(int k)
    {
        var n = _cleanN[k];
        // Sorts a copy of the filled part only; ring order does not matter for the median.
        Array.Copy(_clean[k], _medTmp, n);
        Array.Sort(_medTmp, 0, n);
        return (n & 1) == 1 ? _medTmp[n / 2] : 0.5 * (_medTmp[n / 2 - 1] + _medTmp[n / 2]);
    }

    /// <summary>
    /// Middle value of three without sorting.
    /// </summary>
    static double Median3(double a, double b, double c) => Math.Max(Math.Min(a, b), Math.Min(Math.Max(a, b), c));

    public bool Calibrated { get; private set; }
    public int AcceptedChars { get; private set; }
    public int RejectedWords { get; private set; }
    public int KeptProtectedWords { get; private set; }
    public int ErrorSigns { get; private set; }
    public int SpeedResets { get; private set; }

    /// <summary>Number of marks of at least half a dot.</summary>
    public int MarksSeen => _marksSeen;

    public event Action<string, double, bool> WordEvaluated;

    public double[] LastWordCharQ { get; private set; }

    static void Push(Queue<bool> q, bool v)
    {
        q.Enqueue(v);
        if (q.Count > StatSize) q.Dequeue();
    }

    static double Fraction(Queue<bool> q, double empty)
    {
        // The caller chooses what an empty queue counts as.
        if (q.Count == 0) return empty;
        var n = 0;
        foreach (var v in q) if (v) n++;
        return (double)n / q.Count;
    }

    public double ValidCharFraction => Fraction(_charOk, 0.5);

    /// <summary>
    /// Zero unless calibrated at 8–60 WPM; otherwise the mean of the mark and space plausibility
    /// fractions times the valid-character fraction.
    /// </summary>
    public double Confidence => !Calibrated || Wpm < 8 || Wpm > 60
        ? 0
        : 0.5 * (Fraction(_markOk, 0) + Fraction(_spaceOk, 0)) * Fraction(_charOk, 0.5);

    public string PendingWord
    {
        get { lock (_wordLock) return _pendingText; }
    }

    public double WordConfidence
    {
        get
        {
            lock (_wordLock)
            {
                int segN = 0, segOk = 0;
                foreach (var (n, ok) in _segStats) { segN += n; if (ok) segOk += n; }
                // The current segment is used once it holds at least 12 characters; before that,
                // all recent words weighted by length.
                if (segN >= 12) return (double)segOk / segN;
                int all = 0, allOk = 0;
                foreach (var (n, ok) in _wordStats) { all += n; if (ok) allOk += n; }
                return all == 0 ? 0 : (double)allOk / all;
            }
        }
    }

    void NewSegment(bool forgive)
    {
        lock (_wordLock)
        {
            // GateWord appends to both queues together, so the segment's words are the last seg
            // entries of _wordStats; forgiving removes the rejected ones among them.
            if (forgive)
            {
                var seg = _segStats.Count;
                var words = _wordStats.ToList();
                _wordStats.Clear();
                for (var i = 0; i < words.Count; i++)
                    if (i < words.Count - seg || words[i].ok) _wordStats.Enqueue(words[i]);
            }
            _segStats.Clear();
        }
    }

    /// <summary>
    /// One idle hypothesis with an empty code, keeping the given language context; all reuse links
    /// in the character tree are dropped with it.
    /// </summary>
    void ResetBeam(byte l1 = 0, byte l2 = 0)
    {
        _beam = new Hyp[Math.Max(BeamWidth, 1)];
        _beam[0] = new Hyp
        {
            State = St.Fresh,
            Code = 1, L1 = l1, L2 = l2,
            CharSnr = 99,
            WordStartEv = FrameMode ? (int)(_curFrame + 1) : _ev + 1,
            LastKind = -1
        };
        _beamN = 1;
        DropReuseLinks();
    }

    void Emit(in Hyp h)
    {
        // Grows by doubling so a step never runs out of candidate slots.
        if (_nextN == _next.Length) Array.Resize(ref _next, _next.Length * 2);
        _next[_nextN++] = h;
    }

    /// <inheritdoc />
    public void Mark(double ms, double strength)
    {
        // Marks shorter than 8 ms or longer than 2 s are ignored entirely.
        if (ms < 8 || ms > 2000) return;
        var snr = CurrentSnrDb;
        if (!Calibrated)
        {
            // The first calibration mark fixes where replay starts: a 60 ms mark with the default
            // 400 ms lead backs off 92 frames at 5 ms.
            if (_calib.Count == 0)
                _calibStartFrame = Math.Max(0, Math.Max(_frameIdx - FrameBuf + 1,
                    _frameIdx - (long)((ms + CalibLeadMs) / FrameMs)));
            _calib.Add((true, ms, strength, snr));
            TryCalibrate(false);
            return;
        }
        // In frame mode, decoding runs from Level; marks are only counted and checked for a speed
        // change, skipped when both gates are on and the mark was weak.
        if (FrameMode)
        {
            if (ms >= 0.5 * DitMeasMs) _marksSeen++;
            if (!_replaying && !(LearnGate && DecoderLearnGate && MarkRefAmp < Math.Pow(10, LearnMinDb / 20.0))) CheckSpeedChange(ms);
            return;
        }
        // A mark over 12 dits ends the transmission, and pending words are flushed.
        if (ms > 12 * DitMs) { Flush(); return; }
        // CheckSpeedChange replays the logged events first, so this mark is then applied to the
        // rebuilt beam.
        if (!_replaying && CheckSpeedChange(ms)) return;
        ProcessMark(ms, strength, snr);
    }

    /// <inheritdoc />
    public void Space(double ms, double level)
    {
        if (!Calibrated)
        {
            // Spaces before the first calibration mark are dropped, so the buffer always starts
            // with a mark.
            if (_calib.Count > 0) _calib.Add((false, ms, level, 0));
            return;
        }
        if (FrameMode) return;
        ProcessSpace(ms, level);
    }

    /// <inheritdoc />
    public void Idle(double offMs)
    {
        if (!Calibrated)
        {
            // A silence over 2.5 s with at least two buffered marks forces calibration.
            if (offMs > 2500 && _calib.Count(c => c.mark) >= 2) TryCalibrate(true);
            return;
        }
        // A long silence starts a new segment for the word confidence.
        if (offMs >= Math.Max(3000, 20 * DitMs) && !_pauseMarked) { _pauseMarked = true; NewSegment(false); }
        if (FrameMode)
        {
            // In frame mode, a short silence re-arms the pause flag; in event mode ProcessMark
            // does that.
            if (offMs < 50) _pauseMarked = false;
            return;
        }
        if (!_flushedThisSpace && offMs >= FlushMs()) { _flushedThisSpace = true; Flush(); }
    }

    /// <summary>Silence after which the pending words are committed.</summary>
    double FlushMs()
    {
        // At a 60 ms dit, the character gap 180 ms with sd 0.28 gives about 552 ms and the word
        // gap 420 × 1.6 gives 672 ms, so the flush comes after 672 ms, clamped to 250–2500.
        var byCg = Math.Exp(Mean(3) + FlushCgSigmas * Math.Sqrt(_var[3]));
        var byWg = FlushWgFactor * Math.Exp(Mean(4));
        return Math.Clamp(Math.Max(byCg, byWg), 250, 2500);
    }

    /// <summary>
    /// Input was interrupted. Pending words are committed.
    /// </summary>
    public void Interrupt()
    {
        // Before calibration, an interruption discards the buffered events.
        if (!Calibrated) { _calib.Clear(); return; }
        Flush();
    }

    void LogRaw(bool mark, double ms, double x, double snr)
    {
        _raw.Add((_ev, mark, ms, x, snr));
        // Keeps the newest 400 events; CommitOldest also trims committed ones, and event-mode
        // speed changes replay what remains.
        if (_raw.Count > 400) _raw.RemoveRange(0, _raw.Count - 400);
    }

    /// <summary>If set, incoming levels are not counted as signal.</summary>
    public bool Hold { get; set; }

    /// <summary>Level input for frame mode, one call per tick.</summary>
    public void Level(double x, bool squelch, double tickMs)
    {
        if (!FrameMode) return;
        var ignore = (squelch && SquelchWeight < 0) || Hold;
        // Held ticks count as zero level and cannot set the squelch flag.
        if (Hold) { _fHold++; squelch = false; }
        _fAcc += ignore ? 0 : x;
        _fN++; _fMs += tickMs;
        if (squelch) _fSq++;
        _fRef += RefAmp;
        // Time beyond one frame carries over, capped at one frame: with 2 ms ticks a frame closes
        // after 6 ms, carrying 1 ms, and the next after two more ticks.
        if (_fMs + 1e-9 < FrameMs) return;
        var mean = _fAcc / _fN;
        var refMean = (float)(_fRef / _fN); _fRef = 0;
        // Squelch and hold flags are set by a strict majority of the frame's ticks.
        var sq = _fSq * 2 > _fN && SquelchWeight >= 0; _fSq = 0;
        var hold = _fHold * 2 > _fN; _fHold = 0;
        _fAcc = 0; _fN = 0;
        _fMs = Math.Max(0, Math.Min(_fMs - FrameMs, FrameMs));
        var fi = _frameIdx++;
        _frames[fi % FrameBuf] = (float)mean;
        _frameSq[fi % FrameBuf] = sq;
        _frameRef[fi % FrameBuf] = refMean;
        _frameHold[fi % FrameBuf] = hold;
        // Frames are stored before calibration too, so TryCalibrate can replay them.
        if (Calibrated) ProcessFrame(mean, fi);
    }

    public int TrustedKept { get; private set; }

    double Emis(double v, bool mark)
    {
        double mu = _mu1;
        double varOn = mark
            ? _var1 * (mu / _mu1) * (mu / _mu1) + 0.5 * _var0 * (1 - mu / _mu1)
            : _var0;
        // With a tied spread, mark and space use the mean of the two variances; the mark mean is
        // _mu1 and the space mean 0, with a Huber cost beyond EmissionHuber.
        if (EmissionTiedSpread) varOn = 0.5 * (_var1 + _var0);
        double sd = Math.Sqrt(varOn);
        double t = Math.Abs(v - (mark ? mu : 0)) / sd;
        double quad = t <= EmissionHuber ? 0.5 * t * t : EmissionHuber * t - 0.5 * EmissionHuber * EmissionHuber;
        return EmissionWeight * (quad + Math.Log(sd));
    }

    void ProcessFrame(double v, long fi)
    {
        _step++;
        _curFrame = fi;
        double cm = Emis(v, true), cs = Emis(v, false);
        // Squelch shrinks the cost gap: mark 4 and space 1 at weight 0.3 become 1.9 and 1.
        if (_frameSq[fi % FrameBuf]) { var f = Math.Min(cm, cs); cm = f + SquelchWeight * (cm - f); cs = f + SquelchWeight * (cs - f); }
        double snr = CurrentSnrDb;
        _nextN = 0;
        for (var i = 0; i < _beamN; i++) {
            ref var h = ref _beam[i];
            switch (h.State) {
            case St.Fresh:
                {
                    // An idle hypothesis either stays idle on a space-cost frame or starts a mark
                    // here, paying FreshStartCost and marking this frame as the word start.
                    var keep = h;
                    keep.Cost += cs;
                    keep.LastKind = -1;
                    Emit(keep);
                    var m = h;
                    m.State = St.Mark; m.Dur = 1; m.Cost += cm + FreshStartCost;
                    m.EmSum += (float)(cs - cm); m.EmN++;
                    m.WordStartEv = (int)fi;
                    m.PendSnr = snr;
                    m.LastKind = -1;
                    Emit(m);
                    break;
                }
            case St.Mark:
                {
                    var a = h; a.Dur++; a.Cost += cm;
                    a.EmSum += (float)(cs - cm); a.EmN++;
                    a.LastKind = -1; a.PendSnr = Math.Min(a.PendSnr, snr);
                    // A mark longer than CarrierMs becomes a carrier, closing the current
                    // character and word.
                    if (a.Dur * FrameMs > CarrierMs()) { FinishChar(ref a); FinishWord(ref a); a.State = St.Carrier; a.Dur = 0; }
                    Emit(a);
                    // From two frames on, the mark may end as a dit or dah, and this frame becomes
                    // the first frame of the following space.
                    if (h.Dur >= 2)
                        for (int k = 0; k <= 1; k++)
                        {
                            var n = h; n.PendMark = h.Dur * FrameMs;
                            if (!ClassifyMark(ref n, k)) continue;
                            n.State = St.Space; n.Dur = 1; n.Cost += cs;
                            Emit(n);
                        }
                    break;
                }
            case St.Space:
                {
                    var a = h; a.Dur++; a.Cost += cs;
                    a.LastKind = -1;
                    Emit(a);
                    if (h.Dur < 2) break;
                    for (int k = 2; k <= 4; k++)
                    {
                        // An element gap needs a started valid character; an empty code can only
                        // continue as a character or word gap.
                        if (k == 2 && h.Code == 1 && !h.Invalid) continue;
                        var n = h; var ms = h.Dur * FrameMs;
                        n.Cost += DurCost(k, ms);
                        n.LastKind = (sbyte)k; n.LastMs = ms; n.LastStep = _step;
                        if (k == 2) { n.ElSum += ElQuality(2, ms); n.ElN++; }
                        else
                        {
                            // Character and word gaps close the character, word gaps also the
                            // word, and this frame then starts the next mark.
                            FinishChar(ref n);
                            if (k == 4) FinishWord(ref n);
                        }
                        n.State = St.Mark; n.Dur = 1; n.Cost += cm; n.EmSum += (float)(cs - cm); n.EmN++; n.PendSnr = snr;
                        Emit(n);
                    }
                    break;
                }
            case St.Carrier:
                {
                    // A carrier either continues or ends into the idle state.
                    var c1 = h; c1.Cost += cm; c1.LastKind = -1; Emit(c1);
                    var f2 = h; f2.State = St.Fresh; f2.Dur = 0; f2.Cost += cs; f2.LastKind = -1; Emit(f2);
                    break;
                }
            }
        }
        Advance();

        // Level tracking from the leading hypothesis.
        ref var leader = ref _beam[0];
        // Held frames never move the level model, and only a leader at least two frames into a
        // state does.
        if (!_frameHold[fi % FrameBuf])
        {
            if (leader.State == St.Mark && leader.Dur >= 2)
            {
                // Tone frames track the mark level and spread; idle and gap frames track the noise
                // power with zero mean, each by exponential smoothing and within fixed bounds.
                _mu1 = Math.Clamp(_mu1 + 0.03 * (v - _mu1), 0.3, 1.6);
                var d = v - _mu1;
                _var1 = Math.Clamp(_var1 + 0.02 * (d * d - _var1), 0.003, 0.25);
            }
            else if ((leader.State == St.Fresh || leader.State == St.Space) && leader.Dur >= 2)
            {
                _var0 = Math.Clamp(_var0 + 0.01 * (v * v - _var0), 0.003, 0.25);
            }
        }
        // Commit after a long enough gap.
        if (leader.State == St.Space && leader.Dur * FrameMs >= FlushMs()) Flush();
    }

    /// <summary>
    /// At least 1.2 s or six dahs; at a 180 ms dah, six give 1080 ms, so 1200 applies.
    /// </summary>
    double CarrierMs() => Math.Max(1200, 6 * Math.Exp(Mean(1)));

    /// <summary>
    /// Seeds the level model from buffered frames: below 0.35 counts as noise, above 0.6 as tone,
    /// the rest is ignored, and held frames are skipped.
    /// </summary>
    void InitEmission(long from, long to)
    {
        var noise = new List<double>();
        var tone = new List<double>();
        for (var f = from; f < to; f++)
        {
            if (_frameHold[f % FrameBuf]) continue;
            double v = _frames[f % FrameBuf];
            if (v < 0.35) noise.Add(v); else if (v > 0.6) tone.Add(v);
        }
        // At least 20 noise or 10 tone frames are needed; otherwise the current values stay. The
        // tone variance is widened by 1.5.
        if (noise.Count >= 20) _var0 = Math.Clamp(noise.Average(x => x * x), 0.003, 0.25);
        if (tone.Count >= 10) { _mu1 = Math.Clamp(tone.Average(), 0.5, 1.6); _var1 = Math.Clamp(tone.Average(x => (x - _mu1) * (x - _mu1)) * 1.5, 0.003, 0.25); }
        Trace?.Invoke($"Observation: noise σ {Math.Sqrt(_var0):0.00}, tone {_mu1:0.00} ± {Math.Sqrt(_var1):0.00} ({noise.Count}/{tone.Count} frame)");
    }

    void ReplayFrames(long from)
    {
        // Replays every stored frame from the start up to the last produced one; the previous
        // replay flag is restored even on an exception.
        from = Math.Max(from, Math.Max(0, _frameIdx - FrameBuf + 1));
        var to = _frameIdx; var saved = _replaying; _replaying = true;
        try { for (var f = from; f < to; f++) ProcessFrame(_frames[f % FrameBuf], f); }
        finally { _replaying = saved; }
    }

    // ---------- per-event transition ----------

    void ProcessMark(double ms, double str, double snr)
    {
        // Event mode: a mark either extends or bridges the pending mark, is read as noise, or
        // closes the current gap.
        _ev++; _step++;
        LogRaw(true, ms, str, snr);
        if (TraceEvents) _evDesc = $"M {ms:0} ({str:0.00})";
        _flushedThisSpace = false; _pauseMarked = false;
        if (ms >= 0.5 * DitMeasMs) _marksSeen++;
        var noise = NoiseCost(ms, str);
        _nextN = 0;
        for (var i = 0; i < _beamN; i++)
        {
            ref var h = ref _beam[i];
            switch (h.State)
            {
            case St.Fresh:
                { var k = h; k.Cost += noise; k.LastKind = -1; Emit(k);
                  // An idle hypothesis may treat the mark as noise and stay idle, or start a
                  // character at this event.
                  var m = h; m.State = St.Mark; m.PendMark = ms; m.PendSnr = snr; m.WordStartEv = _ev; m.LastKind = -1; Emit(m); break; }
            case St.Mark:
                { var l = h; l.PendMark += ms; l.PendSnr = Math.Min(l.PendSnr, snr); Emit(l); break; }
            case St.Bridge:
                { var b = h; b.PendMark += b.Bridge + ms; b.Bridge = 0; b.State = St.Mark; b.PendSnr = Math.Min(b.PendSnr, snr); b.LastKind = -1; Emit(b); break; }
            case St.Space:
                {
                    // Inside a gap, a mark may be noise that lengthens the gap, or the gap is
                    // closed as an element, character or word gap.
                    var s = h; s.Cost += noise; s.PendSpace += ms; s.LastKind = -1; Emit(s);
                    for (int k = 2; k <= 4; k++)
                    {
                        if (k == 2 && h.Code == 1) continue;

                        var n = h;
                        var sp = n.PendSpace;
                        n.Cost += DurCost(k, sp);
                        n.LastKind = (sbyte)k; n.LastMs = sp; n.LastStep = _step;
                        if (k == 2) { n.ElSum += ElQuality(2, sp); n.ElN++; }
                        else { FinishChar(ref n); if (k == 4) FinishWord(ref n); }
                        n.State = St.Mark; n.PendMark = ms; n.PendSnr = snr;
                        Emit(n);
                    }
                    break;
                }
            }
        }
        Advance();
    }

    void ProcessSpace(double ms, double lvl)
    {
        _ev++; _step++;
        LogRaw(false, ms, lvl, 0);
        if (TraceEvents) _evDesc = $"S {ms:0} ({lvl:0.00})";
        // DropCost is 100 for spaces longer than 1.6 element gaps, so the test below never allows
        // those to bridge.
        var drop = DropCost(ms, lvl);
        _nextN = 0;
        for (var i = 0; i < _beamN; i++)
        {
            ref var h = ref _beam[i];
            switch (h.State)
            {
            case St.Fresh:
                { var k = h; k.LastKind = -1; Emit(k); break; }

            case St.Space:
                { var l = h; l.PendSpace += ms; l.LastKind = -1; Emit(l); break; }

            case St.Bridge:
                { var m = h; m.Bridge += ms; Emit(m); break; }

            case St.Mark:
                {
                    // A mark either becomes a bridge, betting the space is a dropout, or is
                    // classified as dit or dah with this space pending.
                    if (drop < 50) {
                        var k = h; k.Cost += drop; k.State = St.Bridge; k.Bridge = ms; k.LastKind = -1; Emit(k);
                    }
                    for (int j = 0; j <= 1; j++)
                    {
                        var n = h;
                        if (!ClassifyMark(ref n, j)) continue;
                        n.State = St.Space; n.PendSpace = ms;
                        Emit(n);
                    }
                    break;
                }
            }
        }
        Advance();
    }

    // ---------- hypothesis tracking ----------

    /// <summary>Classifies the pending mark as dit (0) or dah (1); false: impossible continuation.</summary>
    bool ClassifyMark(ref Hyp r, int k)
    {
        var ms = r.PendMark;
        // The duration cost and quality are charged before the code is extended, so an invalid
        // continuation still pays its timing cost.
        r.Cost += DurCost(k, ms);
        r.LastKind = (sbyte)k; r.LastMs = ms; r.LastStep = _step;
        r.ElSum += ElQuality(k, ms); r.ElN++;
        r.CharSnr = Math.Min(r.CharSnr, r.PendSnr);
        if (!r.Invalid)
        {
            // Element count so far, the bit length without the sentinel; ".-" is code 5 and gives
            // 2.
            var nb = 31 - BitOperations.LeadingZeroCount((uint)r.Code);
            var child = (r.Code << 1) | (k == 1 ? 1 : 0);
            // Going invalid costs InvalidCharCost once, then InvalidElementCost per further
            // element; more than eight elements after that discards the hypothesis.
            if (nb < MaxLen && PrefixOk[child]) r.Code = child;
            else { r.Invalid = true; r.InvalidN = 1; r.Cost += InvalidCharCost; }
        }
        else
        {
            if (++r.InvalidN > 8) return false;

            r.Cost += InvalidElementCost;
        }
        return true;
    }

    double NoiseCost(double ms, double str)
    {
        // The mark in dits; strong marks cost up to 5 more to dismiss, long ones 2 per dit above
        // 0.6, and very short ones 2.5 less. A 15 ms mark at a 60 ms dit with strength 0.35 costs
        // 1.0.
        var u = ms / DitMeasMs;
        var c = NoiseBase + 5 * Math.Clamp(str - 0.35, 0, 1) + 2 * Math.Max(0, u - 0.6);
        if (u < 0.3) c -= 2.5;
        return Math.Max(c, 0.3);
    }

    double DropCost(double ms, double lvl)
    {
        // The space in element gaps: a 30 ms space at a 60 ms gap with level 0.2 costs 4.5 + 0.25
        // − 0.9 = 3.85; residual level lowers it by up to 1.8.
        var u = ms / EgMeasMs;
        if (u > 1.6) return 100;
        return DropBase + 5 * Math.Max(0, u - 0.45) - 6 * Math.Clamp(lvl - 0.05, 0, 0.3);
    }

    // ---------- character / word completion ----------

    void FinishChar(ref Hyp r)
    {
        // An empty, valid code adds nothing, so a gap right after another gap produces no
        // character.
        if (r.Code == 1 && !r.Invalid) return;   // empty char
        var text = !r.Invalid ? (CharOf[r.Code] ?? (r.Code == ChCode ? ChRawS : InvalidS)) : InvalidS;
        int sym; double lmc;
        // Invalid and raw characters take the language model's symbol 41 at no cost; the error
        // sign takes symbol 0 at cost 1.
        if (text[0] == InvalidCh || text[0] == ChRaw) { sym = 41; lmc = 0; }
        else if (text[0] == ErrorCh) { sym = 0; lmc = 1; }
        else { sym = MorseLanguageModel.Symbol(text); lmc = MorseLanguageModel.CharCost(r.L1, r.L2, sym); }
        r.Cost += LmWeight * lmc;
        r.L1 = r.L2; r.L2 = (byte)sym;
        // The quality starts as the mean element quality, scaled by SNR within 10 dB above the low
        // limit; with hand-key tolerance, strong signals get at least 0.75, and invalid or raw
        // characters get 0.
        var q = r.ElN > 0 ? r.ElSum / r.ElN : 0;
        var snr = Math.Clamp((r.CharSnr - MorseTiming.SnrLowDb) / 10, 0, 1);
        if (MorseTiming.HandKeyTolerance && snr >= 0.9) q = Math.Max(q, 0.75);
        if (text[0] == InvalidCh || text[0] == ChRaw) q = 0;
        else q *= 1 - MorseTiming.SnrWeight + MorseTiming.SnrWeight * snr;
        if (FrameMode && EmissionQWeight > 0 && r.EmN > 0)
        {
            var em = Math.Clamp(r.EmSum / r.EmN / EmissionQGood, 0.0, 1.0);
            q *= 1 - EmissionQWeight + EmissionQWeight * em;
        }
        r.Chars = NextChar(r.Chars, text, q);
        // Rolling hash of the word so far, which Key uses to keep different spellings apart.
        foreach (var ch in text) r.WordHash = r.WordHash * ChCode + (ch == ChRaw ? 1 : ch) + 1;
        // Resets all per-character state for the next character.
        r.Code = 1; r.Invalid = false; r.InvalidN = 0; r.ElSum = 0; r.ElN = 0; r.CharSnr = 99; r.EmSum = 0; r.EmN = 0;
    }

    void FinishWord(ref Hyp r)
    {
        var c = r.Chars; if (c == null) return;
        // Word text and cleaned text are cached on the character node, so shared histories build
        // them once.
        var word = c.Word ??= CharNode.Text(c); var clean = c.Clean ??= CleanWord(word);
        r.Cost += LmWeight * MorseLanguageModel.CharCost(r.L1, r.L2, 0) - WordBonusWeight * MorseLanguageModel.WordBonus(clean); r.L1 = r.L2; r.L2 = 0;
        // The word index is never below _nextIndex, so a new word cannot reuse an already
        // committed index.
        var index = Math.Max(_nextIndex, (r.Words?.Index ?? -1) + 1);
        r.Words = WordFor(c, word, r.Words, index, r.WordStartEv);
        // In frame mode the next word starts two frames before the current one.
        r.Chars = null; r.WordHash = 0; r.WordStartEv = FrameMode ? (int)Math.Max(0, _curFrame - 2) : _ev + 1;
    }

    // ---------- character lists (tree) and word nodes ----------

    void Linked(CharNode c)
    {
        // Registers a node when it first gets children or word links, so DropReuseLinks can clear
        // it; at 4096 registered nodes, all links are dropped first.
        if (c.Children != null || c.Word0 != null) return;
        if (_linked.Count >= MaxLinked) DropReuseLinks();
        _linked.Add(c);
    }

    /// <summary>
    /// Clears only the sharing links; hypotheses keep their own Prev chains and keep decoding, they
    /// just stop sharing new nodes with each other.
    /// </summary>
    void DropReuseLinks()
    {
        foreach (var n in _linked)
        {
            n.Children = null; n.ChildNext = 0;
            n.Word0 = null; n.Words = null; n.WordNext = 0;
        }
        _linked.Clear(); Array.Clear(_roots); _rootNext = 0;
    }

    CharNode NextChar(CharNode prev, string ch, double q)
    {
        // Reuse needs the same string instance and a bit-identical quality; otherwise a new node
        // goes into the next ring slot, overwriting the oldest.
        var qb = BitConverter.DoubleToInt64Bits(q);
        CharNode[] arr;
        if (prev == null) arr = _roots;
        else
        {
            if (prev.Children == null)
            {
                Linked(prev);
                prev.Children = new CharNode[ReuseSlots];
            }
            arr = prev.Children;
        }
        for (var i = 0; i < arr.Length; i++)
        {
            // Slots fill in order, so the first empty one ends the search.
            var c = arr[i]; if (c == null) break;
            if (ReferenceEquals(c.Ch, ch) && BitConverter.DoubleToInt64Bits(c.Q) == qb) return c;
        }
        var n = new CharNode(ch, q, prev);
        if (prev == null) { _roots[_rootNext] = n; _rootNext = (_rootNext + 1) % RootSlots; }
        else { arr[prev.ChildNext] = n; prev.ChildNext = (prev.ChildNext + 1) % ReuseSlots; }
        return n;
    }

    WordNode WordFor(CharNode chars, string word, WordNode prev, int idx, int startEv)
    {
        // The first word on a character list lives in Word0; other contexts (previous word, index,
        // start) go into a four-slot ring.
        var w0 = chars.Word0;
        if (w0 == null) { Linked(chars); return chars.Word0 = new WordNode(word, chars, prev, idx, startEv); }
        if (ReferenceEquals(w0.Prev, prev) && w0.Index == idx && w0.StartEv == startEv) return w0;
        var arr = chars.Words ??= new WordNode[4];
        for (var i = 0; i < arr.Length; i++)
        {
            var w = arr[i]; if (w == null) break;
            if (ReferenceEquals(w.Prev, prev) && w.Index == idx && w.StartEv == startEv) return w;
        }
        var n = new WordNode(word, chars, prev, idx, startEv);
        arr[chars.WordNext] = n; chars.WordNext = (chars.WordNext + 1) % arr.Length;
        return n;
    }

    static string CleanWord(string w)
    {
        // Drops invalid and raw markers and everything up to the last error sign, so A, B, error
        // sign, C, D becomes CD.
        if (w.AsSpan().IndexOfAny(InvalidCh, ChRaw, ErrorCh) < 0) return w;
        var s = w.Replace(InvalidCh.ToString(), "").Replace(ChRawS, "");
        var e = s.LastIndexOf(ErrorCh);
        return e < 0 ? s : s[(e + 1)..];
    }

    // ---------- beam management ----------

    void Advance()
    {
        // Clears only the slots used last time, then enlarges the table so it stays a power of two
        // at least twice the candidate count.
        for (var i = 0; i < _rcUsedN; i++) _rcVal[_rcUsed[i]] = 0;
        _rcUsedN = 0;
        if (_rcVal.Length < 2 * _nextN)
        {
            var sz = _rcVal.Length; while (sz < 2 * _nextN) sz *= 2;
            _rcKey = new long[sz]; _rcVal = new int[sz]; _rcUsed = new int[sz];
        }
        var mask = _rcVal.Length - 1;
        // The multiplicative hash keeps its top bits, selected by shift, and linear probing
        // resolves collisions.
        var shift = 64 - BitOperations.Log2((uint)_rcVal.Length);
        var uniq = 0;
        for (var i = 0; i < _nextN; i++)
        {
            ref var h = ref _next[i];
            var k = Key(h);
            var j = (int)(unchecked((ulong)k * 0x9E3779B97F4A7C15UL) >> shift) & mask;
            var dup = false;
            while (_rcVal[j] != 0)
            {
                if (_rcKey[j] == k) { dup = true; break; }
                j = (j + 1) & mask;
            }
            if (dup)
            {
                var e = _rcVal[j] - 1;
                // Of merged duplicates, only the cheapest survives, in place of the first one
                // seen.
                if (h.Cost < _next[e].Cost) _next[e] = h;
                continue;
            }
            _rcKey[j] = k; _rcVal[j] = uniq + 1; _rcUsed[_rcUsedN++] = j;
            if (uniq != i) _next[uniq] = h;
            uniq++;
        }

        if (_sortKey.Length < uniq) { _sortKey = new double[_next.Length]; _sortIdx = new int[_next.Length]; }
        for (var i = 0; i < uniq; i++) { _sortKey[i] = _next[i].Cost; _sortIdx[i] = i; }
        Array.Sort(_sortKey, _sortIdx, 0, uniq);
        // Candidates more than PruneNats above the best are dropped, and at most BeamWidth are
        // kept in cost order.
        var limit = uniq > 0 ? _sortKey[0] + PruneNats : 0;
        var n = 0;
        if (_beam.Length < BeamWidth) _beam = new Hyp[BeamWidth];
        for (var i = 0; i < uniq && n < BeamWidth; i++)
        {
            if (_sortKey[i] > limit) break;
            _beam[n++] = _next[_sortIdx[i]];
        }
        // Stale slots are cleared so they release their node references.
        for (var i = n; i < _beamN && i < _beam.Length; i++) _beam[i] = default;
        _beamN = n;
        if (_beamN == 0) { ResetBeam(); return; }
        var top = _beam[0].Cost;
        // Costs become relative to the leader, which always has 0, keeping numbers small and
        // making PruneNats a gap.
        for (var i = 0; i < _beamN; i++) _beam[i].Cost -= top;

        // The timing model learns only from the leader and only when it classified a duration in
        // this step.
        if (_beam[0].LastStep == _step && _beam[0].LastKind >= 0) Learn(_beam[0].LastKind, _beam[0].LastMs);
        TryCommit();
        UpdatePending();
        if (TraceEvents && (!FrameMode || (_beam[0].LastStep == _step && _beam[0].LastKind >= 0)))
        {
            if (FrameMode)
            {
                _evDesc = $"F{_curFrame}";
            }
            string[] st = ["dit", "dah", "EP", "ZP", "WP"];
            var tag = _beam[0].LastStep == _step && _beam[0].LastKind >= 0 ? st[_beam[0].LastKind] : _beam[0].State.ToString();
            Trace?.Invoke($"  {_evDesc,-14} → {tag,-6} n={_beamN,2} " +
                $"2.={(_beamN > 1 ? _beam[1].Cost : 0),5:0.0} | {_pendingText}");
        }
    }

    static long Key(in Hyp h)
    {
        // Durations are quantised so that near-identical hypotheses merge.
        static long q(double ms) => (long)Math.Round(ms / 4.0);
        // State, code, language context, word hash and pending durations in 4 ms steps form the
        // key; pending marks of 60 and 61 ms both give 15 and merge.
        return (((((((long)h.State * 31 + h.Code) * 2 + (h.Invalid ? 1 : 0)) * 64 + h.L1) * 64 + h.L2) * 1000003
            + h.WordHash) * 1009 + (h.State is St.Mark or St.Bridge ? q(h.PendMark) : 0)) * 1013
            + (h.State == St.Bridge ? q(h.Bridge) : h.State == St.Space ? q(h.PendSpace) : 0);
    }

    // ---------- speed tracking ----------

    void Learn(int k, double ms)
    {
        var e = Math.Log(Math.Max(ms, 1)) - Mean(k);
        var u = DitMs;
        var b = BiasMs;

        // Marks minus the bias in units: dits should fall in 0.4–2.0, dahs in 1.9–5.5; spaces plus
        // the bias under 4.4 units count as element or character gaps.
        if (k <= 1) { double r = (ms - b) / u; Push(_markOk, k == 0 ? r is >= 0.4 and <= 2.0 : r is >= 1.9 and <= 5.5); }
        else { double r = (ms + b) / u; if (r < 4.4) Push(_spaceOk, r is >= 0.4 and <= 2.1 or (>= 1.8 and <= 4.4)); }

        // In DecoderLearnGate mode a rejected event does not adjust the decoder at all.
        var allow = LearnAllowed(k, ms);
        // With DecoderLearnGate, a rejected event changes nothing; otherwise the decoder always
        // learns, and the gate only decides whether the shadow model does.
        if (DecoderLearnGate)
        {
            if (!allow) return;
            NoteClean(k, ms);
        }
        else if (allow && _hInit) ShadowLearn(k <= 1, ms);

        // The squared error is capped at 1; word gaps update the variance only when shorter than
        // the mean.
        var e2 = Math.Min(e * e, 1); if (k != 4 || e < 0) _var[k] = Math.Clamp(_var[k] + 0.04 * (e2 - _var[k]), VarMin[k], VarMax[k]);
        if (k == 4) e = Math.Min(e, 0.4);
        e = Math.Clamp(e, -.7, 0.7);
        // A dit at 66 ms against a 60 ms mean gives e ≈ 0.095 and moves the dit to about 60.46 ms.
        if (k == 0) _s += SpeedRate * e;
        else if (k == 1) { _s += 0.5 * SpeedRate * e; _off[1] += OffsetRate * e; }
        else if (k == 2) { _s += 0.25 * SpeedRate * e; _off[2] += OffsetRate * e; }
        else _off[k] += OffsetRate * e;
        _s = Math.Clamp(_s, Math.Log(MinDitMs), Math.Log(300));
        ClampOffsets();
    }

    /// <summary>Separate estimator fed only by gated events; drives the displayed speed.</summary>
    void ShadowLearn(bool mark, double ms)
    {
        var lm = Math.Log(Math.Max(ms, 1));
        int k;
        // Marks split at the midpoint of log dit and log dah; 60 and 180 ms divide at about 104
        // ms.
        if (mark) k = lm < 0.5 * (2 * _hs + _hoff[0] + _hoff[1]) ? 0 : 1;
        else
        {
            var eg = _hs + _hoff[2];
            var cg = _hs + _hoff[3];
            var wg = _hs + _hoff[4];
            k = lm < 0.5 * (eg + cg) ? 2 : lm < 0.5 * (cg + wg) ? 3 : 4;
        }
        NoteClean(k, ms);
        var e = lm - (_hs + _hoff[k]);
        if (k == 4) e = Math.Min(e, 0.4);
        e = Math.Clamp(e, -0.7, 0.7);
        if (k == 0) _hs += SpeedRate * e;
        else if (k == 1) { _hs += 0.5 * SpeedRate * e; _hoff[1] += OffsetRate * e; }
        else if (k == 2) { _hs += 0.25 * SpeedRate * e; _hoff[2] += OffsetRate * e; }
        else _hoff[k] += OffsetRate * e;
        _hs = Math.Clamp(_hs, Math.Log(MinDitMs), Math.Log(300));
        ClampOffsets(_hoff);
    }

    void ClampOffsets() => ClampOffsets(_off);

    static void ClampOffsets(double[] off)
    {
        // Keeps dahs at 1.9–5.5 dits, element gaps at 0.3–1.8, character gaps at least 1.4 dits
        // and 1.5 element gaps, word gaps at least 3 dits and 1.25 character gaps, so the gap
        // kinds stay ordered.
        off[1] = Math.Clamp(off[1], Math.Log(1.9), Math.Log(5.5));
        off[2] = Math.Clamp(off[2], Math.Log(0.3), Math.Log(1.8));
        off[3] = Math.Clamp(off[3], Math.Max(Math.Log(1.4), off[2] + Math.Log(1.5)), Math.Log(6));
        off[4] = Math.Clamp(off[4], Math.Max(Math.Log(3), off[3] + Math.Log(1.25)), Math.Log(14));
    }

    // ---------- committing words ----------

    void TryCommit()
    {
        while (true)
        {
            ref var lead = ref _beam[0];
            var depth = 0;
            WordNode oldest = null;
            // Walks the leader's uncommitted words back to the oldest, counting them.
            for (var w = lead.Words; w != null && w.Index >= _nextIndex; w = w.Prev) { depth++; oldest = w; }
            if (oldest == null || oldest.Index != _nextIndex) return;
            var agree = true;
            for (var i = 1; i < _beamN & agree; i++)
            {
                var n = NodeAt(_beam[i].Words, _nextIndex);
                agree = n != null && n.W == oldest.W;
            }
            // The oldest word is committed when CommitLagWords words are pending, or when at least
            // two are and every hypothesis reads it the same; the loop can commit several words in
            // one step.
            if (depth < CommitLagWords && (!agree || depth < 2)) return;
            CommitOldest(oldest);
        }
    }

    static WordNode NodeAt(WordNode w, int index)
    {
        // Word lists run backwards with falling indexes, so the walk stops once it passes the
        // index.
        for (; w != null && w.Index >= index; w = w.Prev)
            if (w.Index == index) return w;
        return null;
    }

    void CommitOldest(WordNode node)
    {
        var idx = node.Index;
        Margins(node.W, idx, _beam, _beamN, 0);
        var n = 0;
        // Keeps the leader and every hypothesis that agrees on the committed word, and cuts their
        // history behind it so committed nodes can be collected.
        for (var i = 0; i < _beamN; i++)
        {
            var w = NodeAt(_beam[i].Words, idx);
            if (i == 0 || (w != null && w.W == node.W))
            {
                if (w != null) w.Prev = null;
                _beam[n++] = _beam[i];
            }
        }
        for (var i = n; i < _beamN; i++) _beam[i] = default;
        _beamN = n;
        _nextIndex = idx + 1;
        node.Prev = null;
        DropReuseLinks();
        // Start of the next uncommitted word; older raw events are dropped.
        var start = NodeAt(_beam[0].Words, _nextIndex)?.StartEv ?? _beam[0].WordStartEv;
        _uncommittedStartFrame = start;
        var drop = 0;
        while (drop < _raw.Count && _raw[drop].ev < start) drop++;
        if (drop > 0) _raw.RemoveRange(0, drop);
        // The following word goes along as context for the X → TU rule.
        GateWord(node.W, node.Q, NodeAt(_beam[0].Words, idx + 1)?.W, false, node.StartEv, start);
    }

    void Flush()
    {
        if (_beamN == 0) { ResetBeam(); return; }
        _step++;
        _nextN = 0;
        // Closes every hypothesis: idle ones stay, carriers go idle, marks are classified both
        // ways, and gaps finish their character and word.
        for (var i = 0; i < _beamN; i++)
        {
            var h = _beam[i];
            if (h.State == St.Fresh) Emit(h);
            else if (h.State == St.Carrier)
            {
                var f = h; f.State = St.Fresh; f.Dur = 0; Emit(f);
            }
            else if (h.State is St.Mark or St.Bridge)
            {
                for (var k = 0; k <= 1; k++)
                {
                    var n = h;
                    if (FrameMode) n.PendMark = n.Dur * FrameMs;
                    if (!ClassifyMark(ref n, k)) continue;
                    FinishChar(ref n); FinishWord(ref n);
                    n.State = St.Fresh;
                    Emit(n);
                }
            }
            else
            {
                var n = h; FinishChar(ref n); FinishWord(ref n); n.State = St.Fresh; Emit(n);
            }
        }
        if (_nextN == 0) { ResetBeam(); UpdatePending(); return; }
        var best = 0;
        // The cheapest closed hypothesis wins; its uncommitted words are gated oldest first.
        for (var i = 1; i < _nextN; i++) if (_next[i].Cost < _next[best].Cost) best = i;
        var b = _next[best];
        if (b.LastStep == _step && b.LastKind >= 0) Learn(b.LastKind, b.LastMs);
        var words = new List<WordNode>();
        for (var w = b.Words; w != null && w.Index >= _nextIndex; w = w.Prev) words.Add(w);
        words.Reverse();
        for (var i = 0; i < words.Count; i++)
        {
            var w = words[i];
            _nextIndex = w.Index + 1;
            Margins(w.W, w.Index, _next, _nextN, best);
            var last = i + 1 == words.Count;
            GateWord(w.W, w.Q, last ? "" : words[i + 1].W, last, w.StartEv, last ? _curFrame + 1 : words[i + 1].StartEv);
        }
        _raw.Clear();
        _uncommittedStartFrame = _curFrame + 1;
        // The language context survives the flush.
        ResetBeam(b.L1, b.L2);
        UpdatePending();
    }

    void UpdatePending()
    {
        ref var h = ref _beam[0];
        // Rebuilds the text only when the leader's words, characters, code or commit index
        // changed.
        if (ReferenceEquals(h.Words, _pmWords) && ReferenceEquals(h.Chars, _pmWord) && h.Code == _pmCode && h.Invalid == _pmInv && _nextIndex == _pmNext) return;
        _pmWords = h.Words; _pmWord = h.Chars; _pmCode = h.Code; _pmInv = h.Invalid; _pmNext = _nextIndex;
        var sb = new StringBuilder();
        var words = new List<string>();
        for (var w = h.Words; w != null && w.Index >= _nextIndex; w = w.Prev) words.Add(w.W);
        for (var i = words.Count - 1; i >= 0; i--) { sb.Append(words[i]); sb.Append(' '); }
        sb.Append(CharNode.Text(h.Chars));
        // Also shows the character being keyed once its code is a complete table entry.
        if (h.Code != 1 && !h.Invalid)
        {
            var c = CharOf[h.Code];
            if (c != null) sb.Append(c);
        }
        var text = sb.ToString().Replace(ErrorCh.ToString(), "").Trim();
        lock (_wordLock) _pendingText = text;
    }

    internal static bool XMeansTu(string prev, string next, bool atEnd)
    {
        var prevCall = prev.Length >= 3 && CallsignParser.IsCallsign(prev);
        var nextCall = next is { Length: >= 3 } && CallsignParser.IsCallsign(next);
        // True when the word before is in TuAfter or a callsign of at least 3 characters, when the
        // next word is in TuBefore or a callsign, or at the end of a transmission after a word;
        // "5NN X 73" qualifies.
        if (!(TuAfter.Contains(prev) | prevCall) && !(next != null && (TuBefore.Contains(next) | nextCall)) && !(atEnd && prev.Length > 0)) return false;
        else return true;
    }

    void GateWord(string w, double[] q, string next = null, bool flushEnd = false, long f0 = -1, long f1 = -1)
    {
        if (_dry) return;
        var decoded = w;
        var marginN = _marginN;
        _marginN = 0;
        if (w == "X" && TuFromX && XMeansTu(_lastOut, string.IsNullOrEmpty(next) ? null : next, flushEnd))
        {
            Trace?.Invoke($"X → TU (before “{next}”, after “{_lastOut}”)");
            w = "TU";
            // TU takes the X's quality for both letters.
            q = q.Length != 0 ? [q[0], q[0]] : q;
        }
        var err = w.LastIndexOf(ErrorCh);
        if (err >= 0)
        {
            // An error sign is accepted only up to 50 WPM, with word confidence at least 0.4 and
            // its quality at least ErrorSignMinQ; then "<HH>" is output and only the text after it
            // goes on.
            if (Wpm <= 50 && WordConfidence >= 0.4 && (err < q.Length ? q[err] : 0) >= ErrorSignMinQ)
            {
                ErrorSigns++;
                Push(_charOk, true);
                NewSegment(true);
                _output("<HH> ");
                w = w[(err + 1)..];
                q = q.Length > err + 1 ? q[(err + 1)..] : NoQ;
                if (w.Length == 0) return;
            }
            else
            {
                // Otherwise error signs become invalid characters with zero quality.
                var chars = w.ToCharArray();
                var qs = (double[])q.Clone();
                for (var i = 0; i < chars.Length; i++)
                {
                    if (chars[i] != ErrorCh) continue;
                    chars[i] = InvalidCh;
                    if (i < qs.Length) qs[i] = 0;
                }
                w = new string(chars);
                q = qs;
            }
        }
        if (CallRepair)
        {
            var repaired = CallsignRepair.Fix(w, c => ScpDatabase.Current?.Contains(c) ?? false);
            if (!ReferenceEquals(repaired, w))
            {
                Trace?.Invoke($"Callsign {w} → {repaired} (ITU)");
                w = repaired;
            }
        }
        foreach (var ch in w)
        {
            // Prosign brackets do not count as characters in the validity statistics.
            if (ch is '<' or '>') continue;
            Push(_charOk, ch != InvalidCh && ch != ChRaw);
        }
        // Repairs or prosigns can change the length; the qualities are then respread to match.
        if (q.Length != w.Length) q = ExpandQ(w, q);
        var score = WordPlausibility.Evaluate(w, q);
        var ok = score >= WordThreshold;
        // Only words of six or more characters are salvaged, and the longest plausible part
        // replaces the word.
        if (!ok && MorseTiming.SalvageWords && w.Length >= 6)
        {
            var (part, partQ, partScore) = Salvage(w, q);
            if (part != null)
            {
                Trace?.Invoke($"Word {MorseTable.HashText(w)} ({score:0.00}) → part {part} ({partScore:0.00})");
                w = part; q = partQ; score = partScore; ok = true;
            }
        }
        if (!ok && TrustedKeep && w.Length >= 1 && WordConfidence >= TrustedKeepConf && w.IndexOf(InvalidCh) < 0 && w.IndexOf(ChRaw) < 0
            && q.Length == w.Length && q.Min() >= TrustedKeepMinQ && score >= TrustedKeepMinScore)
        {
            TrustedKept++;
            ok = true;
            Trace?.Invoke($"Word {MorseTable.HashText(w)} ({score:0.00}) kept (channel trusted)");
        }
        // Protected words are output but still count as failed in the word statistics.
        var kept = !ok && WordPlausibility.Protected(w, score);
        var len = w.Length;
        lock (_wordLock)
        {
            _wordStats.Enqueue((len, ok));
            _segStats.Enqueue((len, ok));
            var segSum = 0;
            foreach (var s in _segStats) segSum += s.n;
            while (_segStats.Count > 1 && segSum - _segStats.Peek().n >= 40) segSum -= _segStats.Dequeue().n;
            var sum = 0;
            foreach (var s in _wordStats) sum += s.n;
            while (_wordStats.Count > 1 && sum - _wordStats.Peek().n >= 40) sum -= _wordStats.Dequeue().n;
        }
        Trace?.Invoke($"Word {MorseTable.HashText(w)} {score:0.00} {(ok ? "OK" : "--")} (dot {DitMeasMs:0} ms, dah {Math.Exp(Mean(1)):0}, EP {EgMeasMs:0}, ZP {Math.Exp(Mean(3)):0}, WP {Math.Exp(Mean(4)):0})");
        LastWordCharQ = q;
        WordEvaluated?.Invoke(MorseTable.HashText(w), score, ok | kept);
        if (kept) KeptProtectedWords++;
        if (!ok && !kept) { RejectedWords++; return; }
        AcceptedChars += len;
        var text = MorseTable.HashText(w);
        var outText = MorseTable.OutText(w, text, WordSoft.IsCallLike);
        _sw.Valid = false;
        // Soft information is attached only when gating left the word unchanged, it is call-like,
        // the margins cover all its characters and FillSoft succeeds.
        if (SoftEnabled && ReferenceEquals(decoded, w) && f0 >= 0 && WordSoft.IsCallLike(text) && marginN == text.Length && FillSoft(text, f0, f1))
        {
            for (var i = 0; i < text.Length; i++) _sw.CharQ[i] = WordSoft.Q(_margin[i]);
            _sw.NChars = text.Length;
            _sw.Word = text;
            _sw.LagSec = (_frameIdx - f1) * FrameMs / 1000;
            _sw.Valid = true;
        }
        _output(outText + " ");
        // _sw is valid only while the output callback runs.
        _sw.Valid = false;
        _lastOut = w.Replace(ChRaw, InvalidCh);
    }

    /// <summary>Spreads per-character qualities over prosigns written as &lt;..&gt;.</summary>
    static double[] ExpandQ(string w, double[] q)
    {
        // Each <...> group consumes one quality value; "<SK>" with q [0.8] becomes four entries of
        // 0.8, and missing values repeat the last one.
        var res = new double[w.Length];
        var src = 0;
        for (var i = 0; i < w.Length; i++)
        {
            var v = src < q.Length ? q[src] : q.Length != 0 ? q[^1] : 0;
            if (w[i] == '<')
            {
                var end = w.IndexOf('>', i);
                if (end < 0) end = w.Length - 1;
                for (var j = i; j <= end; j++) res[j] = v;
                i = end;
                src++;
            }
            else
            {
                res[i] = v;
                src++;
            }
        }
        return res;
    }

    /// <summary>Looks for the longest plausible part of an implausible word.</summary>
    (string part, double[] q, double score) Salvage(string w, double[] q)
    {
        var n = w.Length;
        string best = null;
        double[] bestQ = null;
        double bestScore = 0;
        // Trims at most half of the characters from the two ends combined and keeps parts of at
        // least four; longest parts come first for each start, and after a hit only longer parts
        // are tried.
        for (var s = 0; s <= n / 2; s++)
        {
            for (var e = n; e - s >= 4 && s + (n - e) <= n / 2; e--)
            {
                if (s == 0 && e == n) continue;
                if (best != null && e - s <= best.Length) break;
                var part = w.Substring(s, e - s);
                if (part.Contains(InvalidCh) || part.Contains(ChRaw)) continue;
                var pieces = WordSegmenter.Split(part);
                // All pieces must be known, one must be a call or a non-numeric piece of 3+
                // characters, and one must be a known non-call word of 2+ characters unless the
                // part is a prefix ending at a prosign.
                if (!pieces.All(WordSegmenter.IsKnown)) continue;
                if (!pieces.Any(p => WordSegmenter.IsCall(p) || (p.Length >= 3 && !p.All(char.IsDigit)))) continue;
                if (!pieces.Any(p => p.Length >= 2 && !WordSegmenter.IsCall(p) && WordSegmenter.IsKnown(p) && !p.All(char.IsDigit))
                    && !(s == 0 && e < n && w[e] == '<')) continue;
                // The qualities are sliced only when they match the word length.
                var partQ = q.Length == n ? q[s..e] : q;
                var sc = WordPlausibility.Evaluate(part, partQ);
                if (sc < WordThreshold) continue;
                best = part; bestQ = partQ; bestScore = sc;
            }
        }
        return (best, bestQ, bestScore);
    }

    // ---------- calibration ----------

    void TryCalibrate(bool force)
    {
        var marks = _calib.Where(c => c.mark).Select(c => c.ms).ToList();
        if (marks.Count < 2)
        {
            if (force) _calib.Clear();
            return;
        }
        var cl = Cluster(marks);
        // When the short cluster falls below MinDitMs, marks below 0.75 · MinDitMs plus half that
        // cluster are dropped and clustering is redone; at 20 ms and a cluster of 10 ms the cutoff
        // is 20 ms.
        if (cl.two && cl.dit < MinDitMs)
        {
            var longer = marks.Where(m => m >= 0.75 * MinDitMs + 0.5 * cl.dit).ToList();
            if (longer.Count >= 2) { marks = longer; cl = Cluster(marks); }
        }
        if (TraceEvents) Trace?.Invoke($"Einmessversuch: {string.Join(" ", marks.Select(m => m.ToString("0")))} → {cl}");
        // Unforced calibration needs two clusters, six marks and a dit of at least MinDitMs; a
        // forced one accepts a single cluster but still gives up when the dit is too short.
        if ((!cl.two || marks.Count < 6 || !(cl.dit >= MinDitMs)) && !force) return;
        if (force && cl.dit < MinDitMs) { _calib.Clear(); return; }
        InitModel(cl, _calib.Where(c => !c.mark).Select(c => c.ms).ToList(), true);
        Calibrated = true;
        if (FrameMode)
        {
            var from = Math.Max(_calibStartFrame, Math.Max(0, _frameIdx - FrameBuf + 1));
            InitEmission(from, _frameIdx);
            _curFrame = from - 1;
            ResetBeam();
            _calib.Clear();
            _uncommittedStartFrame = from;
            // The dry pass only refines the timing model; word index, raw log, beam and start are
            // then restored, and the real replay decodes from the same frame.
            if (TwoPassCalibration)
            {
                var idx = _nextIndex;
                _dry = true;
                try { ReplayFrames(from); }
                finally { _dry = false; }
                _nextIndex = idx;
                _raw.Clear();
                _curFrame = from - 1;
                ResetBeam();
                _uncommittedStartFrame = from;
                Trace?.Invoke($"Measuring (2nd pass): dot {DitMeasMs:0} ms, dah {Math.Exp(Mean(1)):0}, EP {EgMeasMs:0}, ZP {Math.Exp(Mean(3)):0}, WP {Math.Exp(Mean(4)):0}");
            }
            ReplayFrames(from);
            return;
        }
        ResetBeam();
        // Event mode replays the buffered events through the public entry points with their
        // recorded SNR.
        var pending = _calib.ToArray();
        _calib.Clear();
        foreach (var (mark, ms, level, snr) in pending)
        {
            if (mark) { CurrentSnrDb = snr; Mark(ms, level); }
            else Space(ms, level);
        }
    }

    void InitModel((bool two, double dit, double dah) cl, List<double> spaces, bool display = true)
    {
        double dit, dah;
        // A single cluster over 200 ms is taken as dahs, otherwise as dits, with the other length
        // assumed three times as long.
        if (cl.two) { dit = cl.dit; dah = cl.dah; }
        else if (cl.dit > 200) { dah = cl.dit; dit = cl.dit / 3; }
        else { dit = cl.dit; dah = 3 * cl.dit; }
        // Dit 70 and dah 190 give unit 60 and bias 10, so element gap 50, character gap 170 and
        // word gap 290 ms; the bias is capped at ±40 % of the unit.
        double u = (dah - dit) / 2;
        double bias = Math.Clamp(dit - u, -0.4 * u, 0.4 * u);
        u = Math.Clamp(dit - bias, 15, 300);
        dit = u + bias;
        _s = Math.Log(Math.Max(dit, 10));
        _off[0] = 0;
        _off[1] = Math.Log(Math.Max(dah, 1.9 * dit) / dit);
        var eg = Math.Max(u - bias, 0.3 * u);
        var cg = 3 * u - bias;
        var wg = WordGapUnits * u - bias;
        // Calibration spaces are sorted by bias-corrected unit ratio; median gaps replace the
        // defaults when each group has enough samples.
        var egs = spaces.Where(s => (s + bias) / u < 2).ToList();
        var cgs = spaces.Where(s => { var r = (s + bias) / u; return r >= 2 && r < 4.2; }).ToList();
        var wgs = spaces.Where(s => { var r = (s + bias) / u; return r >= 4.2 && r < 10; }).ToList();
        if (egs.Count >= 3) eg = Median(egs);
        if (cgs.Count >= 3) cg = Median(cgs);
        if (wgs.Count >= 2) wg = Math.Max(Median(wgs), 1.4 * cg);
        _off[2] = Math.Log(eg / dit);
        _off[3] = Math.Log(cg / dit);
        _off[4] = Math.Log(wg / dit);
        ClampOffsets();
        // The shadow model is reseeded as well, and the displayed speed is cleared unless the new
        // unit is within SameUnitLog of it.
        if (DecoderLearnGate | display || !_hInit)
        {
            _hs = _s;
            Array.Copy(_off, _hoff, _off.Length);
            _hInit = true;
            var sameSpeed = !DecoderLearnGate && !double.IsNaN(_displayWpm) && Math.Abs(Math.Log(u / (1200 / _displayWpm))) < SameUnitLog;
            if (!sameSpeed) ClearClean();
        }
        Trace?.Invoke($"Measuring: dot {dit:0} ms, dah {Math.Exp(Mean(1)):0}, EP {EgMeasMs:0}, ZP {Math.Exp(Mean(3)):0}, WP {Math.Exp(Mean(4)):0}");
    }

    static double Median(List<double> v)
    {
        // Sorts the caller's list in place and returns the upper median.
        v.Sort();
        return v[v.Count / 2];
    }

    /// <summary>Splits mark durations into a short and a long group (dit/dah), trimming outliers.</summary>
    static (bool two, double dit, double dah) Cluster(List<double> marks)
    {
        // Marks over 1 s are ignored, and up to a quarter of the samples may be trimmed from each
        // end, trying smaller trims first.
        var sorted = marks.Where(x => x <= 1000).OrderBy(x => x).ToList();
        if (sorted.Count < 2) return (false, marks.Average(), 0);
        for (int trim = sorted.Count / 4, t = 0; t <= 2 * trim; t++)
        {
            for (var lo = Math.Max(0, t - trim); lo <= Math.Min(t, trim); lo++)
            {
                var hi = t - lo;
                var v = sorted.GetRange(lo, sorted.Count - lo - hi);
                if (v.Count < 2) break;
                var min = v[0];
                var max = v[^1];
                // A spread under 1.8 is one cluster.
                if (max < 1.8 * min) return (false, v.Average(), 0);
                double c0 = Math.Log(min), c1 = Math.Log(max), sum0 = 0, sum1 = 0;
                int n0 = 0, n1 = 0;
                // Two-means on log durations for up to 10 rounds; the clusters return their
                // arithmetic means, and only when the log centres differ by a factor of 1.8 to 6.
                for (var it = 0; it < 10; it++)
                {
                    var mid = 0.5 * (c0 + c1);
                    double l0 = 0, l1 = 0;
                    n0 = n1 = 0;
                    sum0 = sum1 = 0;
                    foreach (var x in v)
                    {
                        var lx = Math.Log(x);
                        if (lx < mid) { l0 += lx; sum0 += x; n0++; }
                        else { l1 += lx; sum1 += x; n1++; }
                    }
                    if (n0 == 0 || n1 == 0) break;
                    c0 = l0 / n0;
                    c1 = l1 / n1;
                }
                if (n0 == 0 || n1 == 0) continue;
                var ratio = Math.Exp(c1 - c0);
                if (!(ratio < 1.8) && !(ratio > 6)) return (true, sum0 / n0, sum1 / n1);
            }
        }
        return (false, marks.Average(), 0);
    }

    /// <summary>Detects a sudden speed change from the last marks and re-decodes with a new model.</summary>
    bool CheckSpeedChange(double ms)
    {
        _recent.Enqueue(ms);
        if (_recent.Count > 8) _recent.Dequeue();
        if (_recent.Count < 8) return false;
        var dit = DitMeasMs;
        var dah = Math.Exp(Mean(1));
        var cl = Cluster(_recent.ToList());
        // The last eight marks must form two clusters with a dit of at least 25 ms or MinDitMs,
        // whichever is more.
        if (!cl.two || cl.dit < Math.Max(MinDitMs, 25)) return false;
        var dDit = Math.Abs(Math.Log(cl.dit / dit));
        var dDah = Math.Abs(Math.Log(cl.dah / dah));
        var sameDir = Math.Sign(cl.dit - dit) == Math.Sign(cl.dah - dah);
        // A big change needs the dit to shift by about 39 % and the dah by about 16 %.
        var big = dDit >= 0.33 && dDah >= 0.15;
        var both = sameDir && dDit >= SpeedShiftBoth && dDah >= SpeedShiftBoth;
        if (!big && !both) return false;
        // With both gates on, a new unit matching the displayed speed is ignored.
        if (LearnGate && DecoderLearnGate && cl.two && !double.IsNaN(_displayWpm) && cl.dah > cl.dit
            && Math.Abs(Math.Log((cl.dah - cl.dit) / 2 / (1200 / _displayWpm))) < SameUnitLog) return false;
        SpeedResets++;
        Trace?.Invoke($"Speed change: dot {dit:0} → {cl.dit:0} ms");
        // The shadow model is reseeded only when the last mark was strong or the gate is off.
        InitModel(cl, new List<double>(), !LearnGate || !(MarkRefAmp < Math.Pow(10, LearnMinDb / 20)));
        _recent.Clear();
        if (FrameMode)
        {
            // Frame mode re-decodes every uncommitted frame with the new model, optionally after a
            // dry pass; every path returns false, so callers go on with the current mark.
            var from = _uncommittedStartFrame;
            if (TwoPassCalibration)
            {
                var idx = _nextIndex;
                _curFrame = from - 1;
                ResetBeam();
                _dry = true;
                try { ReplayFrames(from); }
                finally { _dry = false; }
                _nextIndex = idx;
                _raw.Clear();
                _uncommittedStartFrame = from;
            }
            _curFrame = from - 1;
            ResetBeam();
            ReplayFrames(from);
            return false;
        }
        // Event mode replays the logged events with the replay flag set.
        var raw = _raw.ToArray();
        _raw.Clear();
        ResetBeam();
        _replaying = true;
        try
        {
            foreach (var e in raw)
            {
                if (e.mark) { CurrentSnrDb = e.snr; ProcessMark(e.ms, e.x, e.snr); }
                else ProcessSpace(e.ms, e.x);
            }
        }
        finally { _replaying = false; }
        return false;
    }

    /// <summary>
    /// Immutable list of characters linked back to the first; Len is the total text length, Count
    /// the character count; the other fields are reuse links cleared by DropReuseLinks.
    /// </summary>
    sealed class CharNode
    {
        public readonly string Ch;
        public readonly double Q;
        public readonly CharNode Prev;
        public readonly int Len;
        public readonly int Count;
        public CharNode[] Children;
        public int ChildNext;
        public string Word;
        public string Clean;
        public WordNode Word0;
        public WordNode[] Words;
        public int WordNext;

        public CharNode(string ch, double q, CharNode prev)
        {
            Ch = ch;
            Q = q;
            Prev = prev;
            Len = (prev?.Len ?? 0) + ch.Length;
            Count = (prev?.Count ?? 0) + 1;
        }

        public static string Text(CharNode c)
        {
            if (c == null) return "";
            if (c.Prev == null) return c.Ch;
            // Builds the text in one allocation, filling from the end backwards.
            return string.Create(c.Len, c, (span, node) =>
            {
                var pos = span.Length;
                for (var n = node; n != null; n = n.Prev)
                {
                    pos -= n.Ch.Length;
                    n.Ch.AsSpan().CopyTo(span[pos..]);
                }
            });
        }
    }

    sealed class WordNode
    {
        public readonly string W;
        /// <summary>
        /// Mutable so committing can cut the history behind a committed word.
        /// </summary>
        public WordNode Prev;
        public readonly int Index;
        public readonly int StartEv;
        CharNode _chars;
        double[] _q;

        public WordNode(string w, CharNode chars, WordNode prev, int index, int startEv)
        {
            W = w;
            _chars = chars;
            Prev = prev;
            Index = index;
            StartEv = startEv;
        }

        /// <summary>Per-character qualities, built once from the character list.</summary>
        public double[] Q
        {
            get
            {
                if (_q != null) return _q;
                // Built once, after which the character list is released.
                var q = _chars == null ? NoQ : new double[_chars.Count];
                var i = q.Length;
                for (var c = _chars; c != null; c = c.Prev) q[--i] = c.Q;
                _q = q;
                _chars = null;
                return q;
            }
        }
    }

    /// <summary>
    /// One hypothesis: its cost relative to the leader, the open character as code with sentinel,
    /// event-mode pending mark, space and bridge durations, frame count in frame mode, language
    /// context, and character and word lists.
    /// </summary>
    struct Hyp
    {
        public double Cost;
        public St State;
        public int Code;
        public bool Invalid;
        public int InvalidN;
        public double PendMark;
        public double Bridge;
        public double PendSpace;
        public double PendSnr;
        public byte L1;
        public byte L2;
        public CharNode Chars;
        public int WordHash;
        public double ElSum;
        public int ElN;
        public double CharSnr;
        public float EmSum;
        public short EmN;
        public WordNode Words;
        public int WordStartEv;
        public int Dur;
        public sbyte LastKind;
        public double LastMs;
        public int LastStep;
    }

    /// <summary>
    /// Bridge occurs only in event mode and Carrier only in frame mode.
    /// </summary>
    enum St : byte
    {
        Fresh = 0,
        Mark = 1,
        Bridge = 2,
        Space = 3,
        Carrier = 4,
    }
}
