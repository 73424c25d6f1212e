using System.Text;

namespace DaldeLia.Core.Decoding;

/// <summary>Self-timing automatic CW decoder: measures dot length from the signal itself (two-cluster), assembles
/// elements and characters against the detector's timestamps. Marks are presented with their measured duration in ms.</summary>
public sealed class MorseTiming : IMorseTiming
{
    private const int HistorySize = 30;   // covers both clusters even at 60 WPM with weighting changes
    private const int CalibrationMarks = 6;
    private const int StatSize = 24;      // sliding window for word confidence

    private readonly Action<string> _output;
    private readonly List<double> _marks = new();         // recent mark durations (input to the estimator)
    private readonly List<(bool Mark, double Ms)> _pending = new();
    private int _marksSeen;
    private readonly StringBuilder _elements = new();
    private readonly List<double> _elGaps = new();   // measured intra-character gaps; values near a dot length suggest a missing pause
    private double _egMs;                           // rhythm estimate of the intra-character gap (hand-key tolerance uses it as reference)
    private double _dahUnits = 3;                   // running dash length in dot units (hand-key scoring)
    public const string ErrorToken = "<HH>";
    private bool _charFlushed = true, _wordFlushed = true;

    // soft decoding: mark/gap log with confidence values
    private readonly WordSoft _sw = new() { Kind = CwDecoderKind.Classic };
    private double _swGap;
    private bool _swBoundary, _swBroken;
    public WordSoft Soft => _sw;
    private void SoftReset() { _sw.Reset(); _swGap = 0; _swBoundary = false; _swBroken = false; }

    public static Action<string>? Trace { get; set; }

    // dot classification confidence over sliding windows
    private readonly Queue<bool> _markOk = new();
    private readonly Queue<bool> _spaceOk = new();
    private readonly Queue<bool> _charOk = new();
    private static void Push(Queue<bool> q, bool v) { q.Enqueue(v); if (q.Count > StatSize) q.Dequeue(); }
    /// <summary>
    /// An empty window reports the given default instead of zero.
    /// </summary>
    private static double Fraction(Queue<bool> q, double empty) { if (q.Count == 0) return empty; int ok = 0; foreach (var v in q) if (v) ok++; return (double)ok / q.Count; }

    // current-character candidate data for SNR weighting
    private readonly StringBuilder _word = new();
    private readonly List<double> _wordQ = new();   // similarity per completed character
    private readonly List<double> _charE = new();   // per-interval distance traces
    private double _charSnr = 99;                    // worst SNR within the candidate character

    /// <summary>Current SNR of the signal in dB, set by the detector.</summary>
    public double CurrentSnrDb { get; set; } = 99;

    /// <summary>Minimum plausibility score for a word to be emitted.</summary>
    public double WordThreshold { get; set; } = 0.5;

    public int AcceptedChars { get; private set; }
    public int RejectedWords { get; private set; }
    public int KeptProtectedWords { get; private set; }
    public double[]? LastWordCharQ { get; private set; }
    public event Action<string, double, bool>? WordEvaluated;

    // word confidence: recent characters that stand as hangman-checked words
    private readonly Queue<(int Chars, bool Ok)> _wordStats = new();
    private readonly object _wordLock = new();

    /// <summary>Current word confidence (0…1): the share of characters standing in accepted words.
    /// A character that is part of a word that fails the check does NOT count. A transmission
    /// with uncertain characters shows consistently low confidence, regardless of what it decodes to. No
    /// valid words yet: 0.</summary>
    public double WordConfidence
    {
        get
        {
            // The current segment counts once it holds at least 12 characters; otherwise the
            // window stats are used.
            lock (_wordLock)
            {
                int segChars = 0, segOk = 0;
                foreach (var s in _segStats) { segChars += s.Chars; if (s.Ok) segOk += s.Chars; }
                // A segment of at least 12 characters takes priority, so words from before a break
                // or error sign stop counting quickly.
                if (segChars >= 12) return (double)segOk / segChars;

                int chars = 0, ok = 0;
                foreach (var s in _wordStats) { chars += s.Chars; if (s.Ok) ok += s.Chars; }
                return chars == 0 ? 0 : (double)ok / chars;
            }
        }
    }

    /// <summary>Number of characters in the current confidence window (Hangman-checked words).</summary>
    public int WordStatChars { get { lock (_wordLock) { int n = 0; foreach (var s in _wordStats) n += s.Chars; return n; } } }

    /// <summary>Weight of the SNR-based confidence (0…1): 0 = structure measure only, 1 = SNR only.</summary>
    public static double SnrWeight { get; set; } = 0.4;

    /// <summary>SNR at which the candidate character counts as confident (dB).</summary>
    public static double SnrLowDb { get; set; } = 4;

    /// <summary>Hand-key tolerance: elongated dot-marks remain valid dot candidates, and spacing is judged
    /// more loosely. Fixes automatic timing on manually keyed stations with slow but
    /// valid hand-keyed dots.</summary>
    public static bool HandKeyTolerance { get; set; } = true;

    /// <summary>Bit mask of the hand-key tolerance parts: 1 = mark classification, 2 = structure floor at
    /// good SNR, 4 = character gap from the element gap estimate, 8 = wider element scoring.</summary>
    public static int HandParts { get; set; } = 7;

    private double CharGapMs
    {
        get
        {
            // Midpoint between the 1-unit element gap and the 3-unit character gap, shortened by
            // the bias that marks take from spaces.
            double ideal = 2 * DitMs - BiasMs;
            if (!HandKeyTolerance || (HandParts & 4) == 0 || _egMs <= 0) return ideal;
            // harsh cap 1.8×EG regardless of the reference, otherwise mushy 4+ unit char gaps
            double reference = Math.Clamp(_egMs, 0.5 * DitMs, 1.4 * DitMs);
            // Example: DitMs 60, BiasMs 0 and _egMs 50 give reference 50 and Max(90, 98) = 98,
            // which stays below the ideal 120.
            return Math.Min(ideal, Math.Max(1.8 * reference, reference + 0.8 * DitMs));
        }
    }

    /// <summary>Quick trash signal: share of recent characters that decoded to a valid character.</summary>
    public double ValidCharFraction => Fraction(_charOk, 0.5);

    /// <summary>Number of error characters (&lt;HH&gt;) sent.</summary>
    public int ErrorSigns { get; private set; }

    private readonly Queue<(int Chars, bool Ok)> _segStats = new();

    private void NewSegment(bool forgive)
    {
        // When forgiving, the failed words of the current segment are dropped from the window.
        lock (_wordLock)
        {
            if (forgive)
            {
                // Each EndWord enqueues to both queues, so the segment's words are the last n
                // entries of the window. Older words are kept either way.
                int n = _segStats.Count;
                var keep = _wordStats.ToList();
                _wordStats.Clear();
                for (int i = 0; i < keep.Count; i++)
                    if (i < keep.Count - n || keep[i].Ok) _wordStats.Enqueue(keep[i]);
            }
            _segStats.Clear();
        }
    }

    /// <summary>Characters of the not yet accepted word (for tuning classifications against filtered data).</summary>
    public string PendingWord { get { lock (_wordLock) return _word.ToString(); } }

    public int MarksSeen => _marksSeen;

    /// <summary>Combined decoding confidence (0–1): dot/space classification × character-plausibility.
    /// The similarity virtually vanishes once character classification drops, so the product delivers "uncertain" in noise.</summary>
    public double Confidence
    {
        get
        {
            // Outside 8…60 WPM the estimate is taken as unusable and confidence is zero.
            if (!Calibrated || Wpm is < 8 or > 60) return 0;
            // Space classification is therefore valuable, too, because scrap mostly consists of runs of
            // elements: a plausible character out of dots and dashes has too many stupid spaces otherwise.
            // Neither has to be perfect for valid text to pass.
            return 0.5 * (Fraction(_markOk, 0) + Fraction(_spaceOk, 0)) * Fraction(_charOk, 0.5);
        }
    }

    // --- Deadlock recovery: measurements outside the elementary region --------------------------
    // On sudden rhythm changes, the character and cluster gaps remain at the old values
    // while all durations suddenly contradict them. The decoder would then block for a long time.
    // Recovery applies when the recent marks form a clean two-cluster split that deviates clearly from
    // the current rhythm: reseed on the new clusters, replay the logged raw data.

    public int SpeedResets { get; private set; }
    private readonly Queue<double> _recent = new();
    private readonly List<(bool IsMark, double Ms)> _rawLog = new();
    private bool _replaying;

    private void LogRaw(bool isMark, double ms)
    {
        if (_replaying) return;
        _rawLog.Add((isMark, ms));
        if (_rawLog.Count > 80) _rawLog.RemoveAt(0);
    }

    private bool CheckSpeedChange(double ms)
    {
        if (_replaying) return false;
        _recent.Enqueue(ms);
        if (_recent.Count > 8) _recent.Dequeue();
        if (_recent.Count < 8) return false;

        double invalid = 0;
        // A mark is out of rhythm outside 0.6…5.5 units, and three of the last eight must be out
        // before re-clustering is attempted.
        foreach (double m in _recent) { double u = (m - BiasMs) / DitMs; if (u < 0.6 || u > 5.5) invalid++; }
        if (invalid < 3) return false;   // rhythm still consistent — probably impulse noise or word gaps

        double oldDit = DitMs, oldBias = BiasMs;
        var sorted = new List<double>(_recent);
        sorted.Sort();
        for (int cut = 0; cut <= 1; cut++)
        {
            // candidates: all (first iteration) or parts without the shortest mark (second iteration)
            var data = sorted.GetRange(cut, sorted.Count - cut);
            if (Cluster(data, calibrating: true) != 1) continue;
            double ratio = DitMs / oldDit;
            // In calibrating mode Cluster overwrites DitMs and BiasMs directly, so the old values
            // must be restored whenever no reset follows. A ratio inside 0.7…1.43 (about 1/0.7)
            // counts as the same rhythm.
            if (ratio is > 0.7 and < 1.43) { DitMs = oldDit; BiasMs = oldBias; return false; }  // same rhythm — ignore

            // Cut time: reseed on the new clusters with the measured values, close open markers,
            // replay logged raw data. Recovery runs exactly one nesting level — during replay
            // nothing triggers.
            _marks.Clear(); _marks.AddRange(_recent);
            _recent.Clear();
            SpeedResets++;
            _elements.Clear(); _elGaps.Clear(); _charE.Clear(); _charSnr = 99;
            lock (_wordLock) { _word.Clear(); _wordQ.Clear(); }
            SoftReset();
            _wordFlushed = _charFlushed = true;
            var log = _rawLog.ToArray();
            // While replaying, LogRaw and CheckSpeedChange do nothing, so the replay cannot grow
            // the log or start another reset.
            _replaying = true;
            foreach (var (isMark, rawMs) in log) { if (isMark) Mark(rawMs); else Space(rawMs); }
            _replaying = false;
            return true;
        }
        DitMs = oldDit; BiasMs = oldBias;
        return false;
    }

    /// <summary>
    /// Strength and level are not used by this decoder.
    /// </summary>
    void IMorseTiming.Mark(double ms, double strength) => Mark(ms);
    void IMorseTiming.Space(double ms, double level) => Space(ms);

    /// <summary>
    /// The PARIS convention gives 60 ms per dit at 20 WPM.
    /// </summary>
    public double Wpm => 1200.0 / DitMs;
    public double DitMs { get; private set; } = 60;   // dit length (ms) — estimated, initial set for 20 WPM
    public double BiasMs { get; private set; }        // on-bias in ms
    public bool Calibrated { get; private set; }

    public MorseTiming(Action<string> output) => _output = output;

    // --- input -----------------------------------------------------------------

    public void Mark(double ms)
    {
        // Marks outside 8…2000 ms are dropped before logging.
        if (ms is < 8 or > 2000) return;   // reject absurd values

        // Speed check runs on steady-state marks only.
        if (Calibrated)
        {
            LogRaw(true, ms);
            // LogRaw runs first, so the triggering mark is already in the log and the replay
            // processes it. Returning avoids handling it twice.
            if (CheckSpeedChange(ms)) return;
        }

        if (!Calibrated)
        {
            _pending.Add((true, ms));
            AddToHistory(ms);
            TryCalibrate(false);
            return;
        }

        // A mark of over ten dots ends the current character, and the soft log of this word is no
        // longer used.
        if (ms > 10 * DitMs)   // longer than ten dots: not an element
        {
            FlushChar();       // end clean characters first
            _swBroken = true;
            return;
        }
        if (ms < 0.5 * DitMs) return;      // impulse noise

        if (ms >= 0.5 * DitMs) AddToHistory(ms);   // marks of at least half a dot update the estimate
        UpdateEstimate(false);
        // Same midpoint rule for marks: 2 units plus the bias that lengthens every mark. At 60 ms
        // and bias 6, marks under 126 ms are dots.
        bool dot = ms < 2 * DitMs + BiasMs;
        double units = (ms - BiasMs) / DitMs;
        if (HandKeyTolerance && (HandParts & 1) != 0)
        {
            // hand-key: dot-class marks may stretch up to two units; the dash length in units is
            // tracked as a running average (clamped to 2–5) and used for dash scoring.
            if (!dot) _dahUnits = 0.9 * _dahUnits + 0.1 * Math.Clamp(units, 2.0, 5.0);
            Push(_markOk, dot ? units >= 0.4 && units <= 2.0 : units >= 1.9 && units <= 5.5);
            if ((HandParts & 8) != 0) _charE.Add(dot ? Score(units - 1, 0.6) : Score(units - _dahUnits, 0.45 * _dahUnits));
            else _charE.Add(dot ? Score(units - 1, 0.45) : Score(units - 3, 0.9));
        }
        else
        {
            Push(_markOk, dot ? units >= 0.5 && units <= 1.6 : units >= 2.2 && units <= 4.2);
            _charE.Add(dot ? Score(units - 1, 0.45) : Score(units - 3, 0.9));
        }
        _charSnr = Math.Min(_charSnr, CurrentSnrDb);
        _marksSeen++;
        _elements.Append(dot ? '.' : '-');
        // soft log: mark with measured duration, kind from the decision; the gap belongs to its trailing space
        if (_sw.N < 64)
        {
            // A gap's role is only known once the next mark arrives, so the previous mark's gap is
            // written now. _swGap holds the longest space since that mark.
            if (_sw.N > 0) _sw.Gap[_sw.N - 1] = WordSoft.Llr(_swGap, CharGapMs, _swBoundary);
            _sw.Mark[_sw.N] = WordSoft.Llr(ms, 2 * DitMs + BiasMs, !dot);
            _sw.N++;
        }
        else _swBroken = true;
        _swGap = 0; _swBoundary = false;
        _charFlushed = _wordFlushed = false;
        // After a new mark, the next long pause can start a new segment again.
        _pauseMarked = false;
    }

    public void Space(double ms)
    {
        if (!Calibrated) { _pending.Add((false, ms)); return; }
        LogRaw(false, ms);
        if (ms > _swGap) _swGap = ms;   // gap resolution for the following mark/character/pause

        // Space classification counts for gaps below 4.4 units.
        double units = (ms + BiasMs) / DitMs;
        // Gaps of 4.4 units or more are word spacing and are left out of the classification rate.
        if (units < 4.4)
            Push(_spaceOk, HandKeyTolerance
                ? units >= 0.4 && units <= 2.1 || units >= 1.8 && units <= 4.4
                : units >= 0.5 && units <= 1.6 || units >= 2.2 && units <= 4.4);
        // Element gaps inside a character are recorded for splitting and scored.
        double gap = CharGapMs;
        if (ms < gap && _elements.Length > 0)
        {
            _elGaps.Add(ms);
            _charE.Add(Score(units - 1, HandKeyTolerance && (HandParts & 8) != 0 ? 0.65 : 0.45));
            // The intra-character gap rhythm estimate for the hand-key split.
            _egMs = _egMs <= 0 ? ms : 0.85 * _egMs + 0.15 * ms;
        }

        // Only 2…15 units are learned; intra-character gaps and long pauses would distort the
        // split.
        if (units is >= 2.0 and < 15.0)
            LearnGap(units);
        Gap(ms);
    }
    private readonly Queue<double> _gaps = new();

    /// <summary>Word gap threshold in units, learned from the gap distribution (3.8…6, default 5);
    /// 6 for erratic spacing (no clean gap between character and word spacing).</summary>
    public double WordGapUnits { get; private set; } = 5.0;
    public bool ErraticSpacing { get; private set; }

    /// <summary>Erratic-gap fix: when many gaps sit near the fitted threshold instead of leaving a clean
    /// gap between character and word spacing, the threshold is set to 6 units.</summary>
    public static bool ErraticGapFix { get; set; } = true;

    /// <summary>Secondary check for the erratic-gap fix: a sparse valley around the threshold in a
    /// bimodal distribution keeps the fitted threshold.</summary>
    public static bool ErraticValleyCheck { get; set; } = true;

    /// <summary>Band radius as a factor around the word gap threshold for the valley check.</summary>
    public static double ValleyBand { get; set; } = 1.15;

    /// <summary>Maximum gap share in the band that still counts as a sparse valley.</summary>
    public static double ValleyMaxFraction { get; set; } = 0.1;

    /// <summary>Adaptive word gap threshold (C-02): the threshold
    /// never rises above 6.0, so a true word spacing is not overshot. Disable for A/B tests.</summary>
    public static bool AdaptiveWordGap { get; set; } = true;

    /// <summary>Split invalid element sequences at their widest gaps into known characters.</summary>
    public static bool SplitInvalid { get; set; } = true;

    /// <summary>Salvage rejected words from an inner part made of known words or calls.</summary>
    public static bool SalvageWords { get; set; } = true;

    private int _gapsSinceFit;
    private void LearnGap(double units)
    {
        _gaps.Enqueue(units);
        if (_gaps.Count > 60) _gaps.Dequeue();
        // At least 15 gaps are needed, and the fit is repeated only every fifth new gap.
        if (!AdaptiveWordGap || _gaps.Count < 15 || ++_gapsSinceFit < 5) return;
        _gapsSinceFit = 0;

        // Log-space 2-means: intra-word and inter-word gaps as clusters — without it, single manual sendings
        // with many inter-word gaps settle the threshold in the middle.
        var logs = _gaps.Select(x => Math.Log(x)).OrderBy(x => x).ToArray();
        double bestSse = double.MaxValue;
        int bestBoundary = -1;
        // Each cluster keeps at least three gaps, so with the minimum of 15 gaps k runs from 3 to
        // 12.
        for (int k = 3; k <= logs.Length - 3; k++)
        {
            double m1 = 0, m2 = 0;
            for (int i = 0; i < k; i++) m1 += logs[i];
            for (int i = k; i < logs.Length; i++) m2 += logs[i];
            m1 /= k; m2 /= logs.Length - k;
            double sse = 0;
            for (int i = 0; i < k; i++) sse += (logs[i] - m1) * (logs[i] - m1);
            for (int i = k; i < logs.Length; i++) sse += (logs[i] - m2) * (logs[i] - m2);
            if (sse < bestSse) { bestSse = sse; bestBoundary = k; }
        }
        if (bestBoundary < 0) return;

        // lo and hi are the medians of the lower and upper clusters, and the threshold is their
        // geometric mean. Example: lo 3 and hi 7 give a ratio of 2.33 and a threshold of √21 ≈
        // 4.58 units. A ratio below 1.6 means no clear separation, so 5 is used.
        double lo = Math.Exp(logs[bestBoundary / 2]);
        double hi = Math.Exp(logs[bestBoundary + (logs.Length - bestBoundary) / 2]);
        WordGapUnits = hi / lo >= 1.6 ? Math.Clamp(Math.Sqrt(lo * hi), 3.8, 6.0) : 5.0;

        // Erratic spacing: if at least 30% of the gaps lie within a factor 1.3 of the threshold,
        // there is no clean gap and 6 units are used.
        ErraticSpacing = false;
        if (ErraticGapFix && WordGapUnits < 6)
        {
            double ta = WordGapUnits;
            int near = 0, valley = 0;
            foreach (double g in _gaps)
            {
                // With threshold 4.58 the near band is 3.52…5.95 units.
                if (g >= ta / 1.3 && g <= ta * 1.3) near++;
                if (g >= ta / ValleyBand && g <= ta * ValleyBand) valley++;
            }
            // A bimodal split with a sparse band around the threshold keeps the fitted value even
            // when the wider band is crowded.
            bool overland = ErraticValleyCheck && hi / lo >= 1.6 && valley < ValleyMaxFraction * _gaps.Count;
            if (near >= 0.3 * _gaps.Count && !overland) { WordGapUnits = 6.0; ErraticSpacing = true; }
        }
        Trace?.Invoke($"Word bed vein {WordGapUnits:0.00} E" + (ErraticSpacing ? " (irregular)" : "") +
            $" (medians {lo:0.0}/{hi:0.0} E, n={logs.Length}, gaps {string.Join(" ", _gaps.Select(g => g.ToString("0.0")))})");
    }

    /// <summary>The carrier has been off for <paramref name="offMs"/>. Before calibration a silence of more
    /// than 2.5 s with at least two marks forces calibration; afterwards it is treated as a gap.</summary>
    public void Idle(double offMs)
    {
        if (!Calibrated)
        {
            // A long silence with at least two marks calibrates even without a clean split.
            if (offMs > 2500 && _marks.Count >= 2) TryCalibrate(true);
            return;
        }
        Gap(offMs);
    }

    // A transmission break is marked only once per pause.
    private bool _pauseMarked;

    private void Gap(double ms)
    {
        // A pause of ≥20 E (at least 3 s) is a transmission break and starts a new segment.
        if (ms >= Math.Max(3000, 20 * DitMs) && !_pauseMarked)
        {
            _pauseMarked = true;
            NewSegment(false);
        }

        // The flags keep repeated or growing idle reports from flushing the same character or word
        // twice.
        if (ms >= CharGapMs && !_charFlushed) { FlushChar(); _charFlushed = true; }
        // Word end once the gap reaches the learned word gap threshold.
        if (ms >= WordGapUnits * DitMs - BiasMs && !_wordFlushed) { _wordFlushed = true; EndWord(); }
    }

    /// <summary>End everything pending: the open character and the open word.</summary>
    public void Interrupt()
    {
        // Before calibration, queued input and mark history are discarded.
        if (!Calibrated) { _pending.Clear(); _marks.Clear(); return; }
        FlushChar();
        _charFlushed = true;
        _wordFlushed = true;
        EndWord();
    }

    /// <summary>
    /// Gaussian-shaped: deviation 0 gives 1, and a deviation equal to scale gives e⁻¹ ≈ 0.37.
    /// </summary>
    private static double Score(double dev, double scale) => Math.Exp(-(dev / scale) * (dev / scale));

    /// <summary>Splits an invalid element sequence into two or three known characters at its
    /// widest gaps. A cut gap must exceed the typical inner gap by a quarter dot and by a factor of 1.25;
    /// the split with the largest ratio wins.</summary>
    private string[]? SplitAtGaps(string el, double[] gaps)
    {
        // Gaps are recorded only below CharGapMs, so a count mismatch means the gap data is
        // incomplete and no split is tried.
        if (el.Length < 2 || gaps.Length != el.Length - 1) return null;
        double bestR = 0;
        string[]? best = null;
        // Try one or two separators.
        void Try(int[] cuts)
        {
            // reference: median of gaps that are not separators
            var inner = new List<double>();
            for (int i = 0; i < gaps.Length; i++)
                if (Array.IndexOf(cuts, i + 1) < 0) inner.Add(gaps[i]);
            inner.Sort();
            double typical = inner.Count > 0 ? inner[inner.Count / 2] : _egMs > 0 ? _egMs : DitMs;
            double smallestCut = double.MaxValue;
            foreach (int c in cuts) smallestCut = Math.Min(smallestCut, gaps[c - 1]);
            // absolute invariant: no separator belongs at an ordinary intra-character gap
            if (smallestCut < typical + 0.25 * DitMs) return;
            double r = smallestCut / Math.Max(1, typical);
            if (r < 1.25 || r <= bestR) return;
            var parts = new string[cuts.Length + 1];
            int start = 0;
            for (int i = 0; i < cuts.Length; i++) { parts[i] = MorseTable.Lookup(el[start..cuts[i]]) ?? ""; start = cuts[i]; }
            parts[^1] = MorseTable.Lookup(el[start..]) ?? "";
            // A part is rejected if it is unknown or a bracketed token.
            if (parts.Any(p => p.Length == 0 || p.StartsWith('<'))) return;
            bestR = r; best = parts;
        }
        for (int i = 1; i < el.Length; i++) Try(new[] { i });
        // Two cuts are tried only when no single cut yields known characters.
        if (best == null && el.Length >= 3)
            // covers "QD" and the like
            for (int i = 1; i < el.Length - 1; i++)
                for (int j = i + 1; j < el.Length; j++) Try(new[] { i, j });
        return best;
    }

    private void FlushChar()
    {
        if (_elements.Length == 0) return;

        _swBoundary = true;
        string el = _elements.ToString();
        _elements.Clear();
        double[] gaps = _elGaps.ToArray();
        _elGaps.Clear();

        // A run of seven or more dots at up to 50 WPM with sufficient word confidence is the error sign.
        if (el.Length >= 7 && el.All(e => e == '.') && Wpm <= 50 && WordConfidence >= 0.4)
        {
            // the pending word is dropped and the failed words of the segment are forgiven
            Push(_charOk, true); _charE.Clear(); _charSnr = 99;
            lock (_wordLock) { _word.Clear(); _wordQ.Clear(); }
            SoftReset();
            ErrorSigns++;
            NewSegment(true);
            // Otherwise a speed reset could replay the error dots.
            if (!_replaying) _rawLog.Clear();   // error dots must not reanimate on reseed
            _output(ErrorToken + " ");
            return;
        }

        string? ch = MorseTable.Lookup(el);
        var parts = ch == null && SplitInvalid ? SplitAtGaps(el, gaps) : null;
        Trace?.Invoke($"Character {el} [{string.Join(" ", gaps.Select(g => g.ToString("0")))}] → " +
            $"{(parts == null ? ch ?? "?" : string.Join("+", parts))} (dot {DitMs:0} ms, element gap {_egMs:0}, " +
            $"character threshold {CharGapMs:0}, word threshold {WordGapUnits:0.0} E)");
        if (parts != null) ch = string.Concat(parts);
        Push(_charOk, ch != null);

        // Structure quality: mean of the element scores of this character.
        double structure = 0;
        foreach (double d in _charE) structure += d;
        structure = _charE.Count > 0 ? structure / _charE.Count : 0;

        // Example: with SnrLowDb 4, an SNR of 9 dB gives 0.5. The initial value 99 gives 1 when no
        // mark has set the SNR.
        double snrConf = Math.Clamp((_charSnr - SnrLowDb) / 10, 0, 1);   // SnrLowDb…SnrLowDb+10 dB → 0…1
        // At good SNR the hand-key tolerance raises the structure score to at least 0.75.
        if (HandKeyTolerance && (HandParts & 2) != 0 && snrConf >= 0.9) structure = Math.Max(structure, 0.75);
        // Example: structure 0.8, SnrWeight 0.4 and snrConf 0.5 give 0.8 × (0.6 + 0.2) = 0.64. An
        // unknown character gets 0.
        double conf = ch == null ? 0 : structure * ((1 - SnrWeight) + SnrWeight * snrConf);
        _charE.Clear(); _charSnr = 99;

        lock (_wordLock)
        {
            _word.Append(ch ?? (el == "----" ? "\u0003" : "\u0001"));
            // A split adds one confidence entry per part, each discounted to 90%.
            _wordQ.Add(parts != null ? 0.9 * conf : conf);
            if (parts != null) for (int k = 1; k < parts.Length; k++) _wordQ.Add(0.9 * conf);
        }
    }

    private void EndWord()
    {
        string w;
        double[] q;
        lock (_wordLock)
        {
            // An empty word still clears the soft log so the next word starts fresh.
            if (_word.Length == 0) { SoftReset(); return; }
            w = _word.ToString(); q = _wordQ.ToArray();
            _word.Clear(); _wordQ.Clear();
        }
        double score = WordPlausibility.Evaluate(w, q);
        bool accepted = score >= WordThreshold;
        // A rejected word of at least six characters may be salvaged from its longest inner part that
        // splits into known words or calls and scores at or above the threshold.
        if (!accepted && SalvageWords && w.Length >= 6 && Salvage(w, q) is { Text: { } partText } salv) { Trace?.Invoke($"Word {MorseTable.HashText(w)} ({score:0.00}) → part {partText} ({salv.Score:0.00})"); w = partText; q = salv.Parts!; score = salv.Score; accepted = true; }
        // Protected words are reported as kept and emitted, but they still count as failed in the
        // confidence window.
        bool keep = !accepted && WordPlausibility.Protected(w, score);

        int chars = w.Length;
        lock (_wordLock)
        {
            _wordStats.Enqueue((chars, accepted));
            _segStats.Enqueue((chars, accepted));
            // Keep the segment and the window at about 40 characters, so a single wrong word does not
            // decide the confidence on its own.
            int segN = 0; foreach (var s in _segStats) segN += s.Chars;
            while (_segStats.Count > 1 && segN - _segStats.Peek().Chars >= 40) segN -= _segStats.Dequeue().Chars;
            int n = 0;
            foreach (var s in _wordStats) n += s.Chars;
            while (_wordStats.Count > 1 && n - _wordStats.Peek().Chars >= 40) n -= _wordStats.Dequeue().Chars;
        }
        LastWordCharQ = q;
        WordEvaluated?.Invoke(MorseTable.HashText(w), score, accepted || keep);
        if (keep) KeptProtectedWords++;
        if (!accepted && !keep)
        {
            RejectedWords++;
            SoftReset();
            return;   // scrap: observe only, do not emit text
        }
        if (!_replaying) _rawLog.Clear();   // emitted text is past reception-speed recovery
        AcceptedChars += chars;
        string hashed = MorseTable.HashText(w);
        string text = MorseTable.OutText(w, hashed, WordSoft.IsCallLike);
        // Verified emission: the soft word value only corroborates callsign-shaped words whose
        // soft decoding matches the hard decision.
        if (!_swBroken && _sw.N > 0 && WordSoft.IsCallLike(hashed) && WordSoft.Decode(_sw.Mark, _sw.Gap, _sw.N, _sw.CharQ) == hashed)
        { _sw.Word = hashed; _sw.NChars = hashed.Length; _sw.LagSec = 0; _sw.Valid = true; }
        _output(text + " ");
        SoftReset();
    }

    private (string? Text, double[]? Parts, double Score) Salvage(string w, double[] q)
    {
        int n = w.Length;
        string? best = null;
        double[]? bestQ = null;
        double bestScore = 0;
        // At most half the word is trimmed in total, and the kept part has at least four
        // characters. For each start, longer parts are tried first, so the loop breaks once
        // nothing longer than the best can remain.
        for (int i = 0; i <= n / 2; i++)
        {
            for (int j = n; j - i >= 4 && i + (n - j) <= n / 2; j--)
            {
                if (i == 0 && j == n) continue;
                if (best != null && j - i <= best.Length) break;
                var mid = w[i..j];
                if (mid.Contains('\u0001') || mid.Contains('\u0003')) continue;
                var parts = WordSegmenter.Split(mid);
                // full coverage into known tokens
                if (!parts.All(WordSegmenter.IsKnown)) continue;
                // carrier: a call sign or a real word — a split into remnants alone is not salvage
                if (!parts.Any(p => WordSegmenter.IsCall(p) || (p.Length >= 3 && !p.All(char.IsDigit)))) continue;
                // Besides a call, a known non-call word of two or more letters is required. The
                // exception is a prefix-only trim whose cut stops just before a '<' token. Here j
                // < n, so w[j] is in range.
                if (!parts.Any(p => p.Length >= 2 && !WordSegmenter.IsCall(p) && WordSegmenter.IsKnown(p) && !p.All(char.IsDigit)) && !(i == 0 && w[j] == '<')) continue;
                // q has one entry per character only when no split part added extra characters.
                // Otherwise the whole array is passed.
                var pq = q.Length == n ? q[i..j] : q;
                double ps = WordPlausibility.Evaluate(mid, pq);
                if (ps < WordThreshold) continue;
                best = mid; bestQ = pq; bestScore = ps;
            }
        }
        return (best, bestQ, bestScore);
    }

    private void AddToHistory(double ms)
    {
        _marks.Add(ms);
        if (_marks.Count > HistorySize) _marks.RemoveAt(0);
    }

    // --- estimator ---------------------------------------------------------------

    /// <summary>Switch from pending calibration to running state — also forced at a long silence. Pending
    /// marks and spaces are replayed afterwards.</summary>
    private void TryCalibrate(bool force)
    {
        bool ok = UpdateEstimate(calibrating: true);
        // Without a split or with fewer than six marks, calibration waits, unless it is forced.
        if (!ok || _marks.Count < CalibrationMarks)
        {
            if (!force) return;
        }
        if (!ok)
        {
            // no dot/dash split: mean as initial seed. If it is above 200 ms, assume a dash
            // — otherwise a dot.
            double sum = 0;
            foreach (double m in _marks) sum += m;
            double mean = sum / _marks.Count;
            // Example: a mean of 240 ms is taken as dashes and gives 80 ms. A mean of 90 ms is
            // taken as a dot. Either result is clamped to 20…250 ms.
            DitMs = Math.Clamp(mean > 200 ? mean / 3 : mean, 20, 250);
            BiasMs = 0;
        }
        Calibrated = true;
        var pend = _pending.ToArray();
        _pending.Clear();
        _marks.Clear();
        // Calibrated is already true, so the queued input goes through the normal path and refills
        // the cleared history.
        foreach (var (isMark, ms) in pend) { if (isMark) Mark(ms); else Space(ms); }
    }

    /// <summary>Fits dit and bias to the current mark history by 1D k-means on log-scale-sorted
    /// durations. If the history splits into a dot and a dash cluster, this becomes the new estimate.
    /// During live operation the estimate converges gradually; during calibration and on
    /// timing reset it locks in directly.</summary>
    private bool UpdateEstimate(bool calibrating)
    {
        if (_marks.Count < 2) return false;
        var sorted = new List<double>(_marks);
        sorted.Sort();

        // The shortest marks are dropped one by one (up to a quarter) until a cluster split is found.
        for (int cut = 0; cut <= sorted.Count / 4; cut++)
        {
            var marks = sorted.GetRange(cut, sorted.Count - cut);
            int r = Cluster(marks, calibrating);
            // -1 means a wide range without a valid split, so another short mark is dropped. 0 or
            // 1 is final.
            if (r >= 0) return r == 1;   // cluster found or all one class — done
        }
        return false;
    }

    // Returns -1 when the group spans a wide range but has no valid two-cluster structure,
    // 0 for a single class and 1 when dit and bias were updated.
    private int Cluster(List<double> marks, bool calibrating)
    {
        if (marks.Count < 2) return 0;
        double lo = marks[0], hi = marks[^1];
        // A spread below 1.8 cannot contain both dots and 3-unit dashes.
        if (hi < 1.8 * lo)
        {
            // One class (all dots or all dashes) — no two-cluster split. While running, the dit
            // estimate follows the mean slowly.
            if (calibrating || !Calibrated) return 0;
            double avg = 0; foreach (double m in marks) avg += m;
            avg /= marks.Count;
            // A mean of at least two dots is taken as dashes and divided by three.
            double slow = avg < 2 * DitMs ? avg : avg / 3;   // must not hand over a dash length as an element rhythm
            DitMs += 0.2 * (slow - DitMs);
            return 0;
        }

        double la = Math.Log(lo), ld = Math.Log(hi);
        double lowSum = 0, highSum = 0;
        int lowN = 0, highN = 0;
        for (int iter = 0; iter < 10; iter++)
        {
            // The boundary is the log-space midpoint, i.e. the geometric mean of the two cluster
            // centres, so a 1:3 dot/dash ratio splits evenly at any speed.
            double boundary = 0.5 * (la + ld);
            double la2 = 0, ld2 = 0;
            lowN = highN = 0; lowSum = highSum = 0;
            foreach (double m in marks)
            {
                double lm = Math.Log(m);
                if (lm < boundary) { la2 += lm; lowSum += m; lowN++; }
                else { ld2 += lm; highSum += m; highN++; }
            }
            // An empty side means the log split collapsed, so -1 lets the caller drop another
            // short mark and retry.
            if (lowN == 0 || highN == 0) return -1;
            la = la2 / lowN; ld = ld2 / highN;
        }

        double ratio = Math.Exp(ld - la);
        // A ratio above 6 is too wide for a dot/dash pair.
        if (ratio < 1.8 || ratio > 6.0) return -1;   // below 1.8 it is just rhythm jitter, not a dot/dash split

        double dit = lowSum / lowN;
        // Marks arrive lengthened by the on-bias, so dot = dit + bias and dash = 3·dit + bias, and
        // half the cluster difference is one dit. Example: dot mean 70 ms and dash mean 190 ms
        // give diff 60, bias Clamp(10, −24, 24) = 10 and dit 60 ms.
        double diff = (highSum / highN - dit) / 2;   // half the cluster gap is one dit
        // Bias is limited to 40% of the dit length.
        double bias = Math.Clamp(dit - diff, -0.4 * diff, 0.4 * diff);
        dit = Math.Clamp(dit - bias, 15.0, 300.0);

        if (calibrating)
        {
            DitMs = dit; BiasMs = bias;
        }
        else
        {
            // The live estimate moves 30% toward each new fit.
            DitMs += 0.3 * (dit - DitMs);
            BiasMs += 0.3 * (bias - BiasMs);
        }
        return 1;
    }
}
