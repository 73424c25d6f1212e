namespace DaldeLia.Core.Decoding.Viterbi;

/// <summary>
/// Character-level language model for Morse: a trigram over the decoder's
/// symbol alphabet, plus a lexical bonus for complete words/callsigns in the
/// Viterbi edit graph.
///
/// The training text is synthesized from Morse-specific grammar (CQ calls,
/// contest exchanges, ragchew QSOs, portable-program calls). There are 40 000
/// lines from a fixed seed. The templates give breadth over
/// callsign/number combinations. The trigram, bigram, unigram and uniform
/// estimates are interpolated, so no character ever has zero probability.
///
/// Synthetic on purpose, not embedded corpus data: costs are derived
/// numerically from the grammar on every run.
/// </summary>
public static class MorseLanguageModel
{
    /// <summary>
    /// Boundary (sentence start/end), 26 letters, 10 digits, punctuation,
    /// and one "other" class for anything else (non-ASCII, rare symbols).
    /// </summary>
    public const int NumSymbols = 42;

    /// <summary>
    /// Space and line start/end share id 0, so word gaps and line edges feed the same trigram
    /// context.
    /// </summary>
    public const int Boundary = 0;
    /// <summary>
    /// Ids run 0..41: letters 1–26, digits 27–36, then / ? = + as 37–40. Other must stay the last
    /// id below NumSymbols. Lower-case letters map to Other, so callers upper-case first.
    /// </summary>
    public const int Other = 41;

    /// <summary>One line in this many sends TU as X.</summary>
    public const int TuAsXRate = 30;

    /// <summary>
    /// Rough size of BonusCache, used to wipe the cache once it passes 20 000 entries.
    /// </summary>
    private static int _bonusN;

    /// <summary>Map one character (upper-cased) to a symbol id.</summary>
    public static int Symbol(char c) => c switch
    {
        >= 'A' and <= 'Z' => 1 + (c - 'A'),
        >= '0' and <= '9' => 27 + (c - '0'),
        '?' => 38,
        '=' => 39,
        '+' => 40,
        '/' => 37,
        ' ' => Boundary,
        _ => Other,
    };

    /// <summary>Map a decoded text chunk (single char or <c>"??"</c>) to a symbol id.</summary>
    public static int Symbol(string s) =>
        s.Length == 1 ? Symbol(s[0]) : Other;

    /// <summary>
    /// Cost of <paramref name="c"/> following <paramref name="a"/> then
    /// <paramref name="b"/> (nats, lower is more likely). Use
    /// <see cref="Symbol(string)"/> for a decoded chunk.
    /// </summary>
    public static double CharCost(int a, int b, int c) =>
        Cost3[(a * NumSymbols + b) * NumSymbols + c];

    /// <summary>
    /// Lexical value of a complete word (nats, bonus magnitude — the caller
    /// subtracts it). Positive for recognized vocabulary words, negative
    /// for clearly invalid noise (single letters, mixed garbage).
    /// </summary>
    public static double WordBonus(string w)
    {
        // An empty word gets no bonus and no cache entry.
        if (w.Length == 0) return 0;
        // The SCP database is read once, so the null check and Contains below use the same
        // instance.
        var scp = Spots.ScpDatabase.Current;
        if (!BonusCache.TryGetValue(w, out double base_))
        {
            base_ = LexicalBonus(w);
            // The cache is bounded by dropping it whole and refilling on demand, not by trimming.
            if (System.Threading.Volatile.Read(ref _bonusN) > 20000)
            {
                BonusCache.Clear();
                System.Threading.Interlocked.Exchange(ref _bonusN, 0);
            }
            // The counter moves only when this call inserted the word, so racing callers for the
            // same word count it once.
            if (BonusCache.TryAdd(w, base_))
                System.Threading.Interlocked.Increment(ref _bonusN);
        }
        // Static lexical cost + live SCP reputation: known contacted
        // stations get extra bonus. Cheap lookup so it's computed per
        // decode call, not cached.
        return base_ + (base_ >= ShortCallBonus && base_ != VocabBonus
                && !(base_ == NumberBonus && IsDigits(w)) && scp is not null && scp.Contains(w)
            ? ScpBonus : 0);
    }

    /// <summary>
    /// The result depends on w and the current bonus properties and is cached by WordBonus.
    /// Changing those properties later leaves old values in use until the next wipe. The SCP test
    /// in WordBonus tells the vocabulary bucket apart by exact value, so a call value equal to
    /// VocabBonus gets no SCP bonus. The number bucket is told apart by value and all-digit shape.
    /// </summary>
    private static double LexicalBonus(string w)
    {
        // Validity priority: vocabulary first, then callsign shape, then
        // plain numbers, so number-like calls stay in the call bucket.
        if (w.Length >= 2 && Vocabulary.Contains(w)) return VocabBonus;
        // One-character vocabulary entries (K, R, ?, =, +) skip the vocabulary test above and end
        // in the single-character rule below with 0.
        if (w.Length >= 3 && WordSegmenter.IsCall(w))
        {
            // Example: a base call DL1ABC has its last digit at index 2, leaving 3 trailing
            // characters, so it gets CallBonus. DL1A leaves 1, so it gets ShortCallBonus.
            bool has_cut_number = SuffixLen(w) >= 2;
            // Two or more characters after the last digit of the base call
            // rate the full call bonus; shorter suffixes get the smaller one.
            return has_cut_number ? CallBonus : ShortCallBonus;
        }
        int n = w.Length;
        // Only 2–4 digits count. A lone digit takes the single-character rule, and 5 or more
        // digits take the unknown penalty. Digit words already in Vocabulary (599, 73) got
        // VocabBonus earlier.
        if (n >= 2 && n <= 4 && IsDigits(w)) return NumberBonus;
        // Single-letter chunks are overwhelmingly noise; K, R and the
        // ? = + signs are legitimate on their own and stay neutral.
        if (w.Length == 1)
            return w == "K" || w == "R" || w == "?" || w == "=" || w == "+" ? 0 : -UnknownPenalty;
        return -UnknownPenalty;
    }

    private static int SuffixLen(string w)
    {
        string baseCall = Spots.ScpDatabase.BaseCall(w);
        // A base call with no digit gives 0, which lands in the short-call bucket.
        int lastDigit = baseCall.LastIndexOfAny("0123456789".ToCharArray());
        return lastDigit >= 0 ? baseCall.Length - lastDigit - 1 : 0;
    }

    private static bool IsDigits(string w)
    {
        // Only ASCII digits pass; other Unicode digits fail.
        foreach (char c in w)
            if (c is < '0' or > '9') return false;
        return true;
    }

    // 42³ nats table (74,088 floats), filled by Train() in the static constructor.
    private static readonly float[] Cost3 = new float[74088];

    /// <summary>
    /// CW/contest vocabulary: structure words, reports, Q-codes, shorthand,
    /// prosigns, contest and program names, and common plain words.
    /// Words here use only the 42-symbol alphabet (A–Z, 0–9, / ? = +).
    /// </summary>
    public static readonly HashSet<string> Vocabulary =
        new(StringComparer.Ordinal)
        {
            // CW/contest structure
            "CQ",
            "DE",
            "K", "KN", "BK", "TU", "73", "72", "88",
            // Signal reports and serial abbreviations
            "5NN", "599", "579", "589", "559", "569", "549", "RST", "UR",
            // Common CW shorthand
            "TNX", "TKS", "FER", "FR", "QSO", "PSE", "AGN", "NAME", "NM", "QTH",
            "RIG", "ANT", "WX", "GM", "GA", "GE", "GN", "ES", "HR",
            "FB", "OM", "YL",
            // Contest/QSO structure
            "TEST", "R", "RR", "NR",
            "DX", "QRZ", "QRL", "QRS", "QRQ", "QSL", "QSB", "QRM", "QRN",
            "QRP", "QRO", "QSY", "QRT", "QRX", "QRV",
            "HW", "CPY", "SRI", "CFM", "OP", "RPRT", "BURO", "VIA",
            "LOTW", "EE", "CUL", "SK", "AR",
            "VY", "UP", "PWR", "W", "WATT", "DR", "GL", "GD", "ABT", "AS", "BTU",
            "TX", "RX",
            "ALL", "INFO", "HPE", "AGE", "YRS", "MNI", "TMW", "CL", "SN", "CW",
            // Queries and signs
            "QRL?", "QRZ?", "AGN?", "?", "HW?", "NR?", "QTH?", "=", "+",
            "TU73", "EEE", "5NN?",
            // Contests and programs
            "CWT", "SST", "MST", "CWOPS", "NAQP", "WPX", "IOTA", "POTA", "SOTA", "WWFF",
            "TEST?", "NIL", "UNK", "HI", "BCNU", "GUD", "LUCK", "CONDX",
            "GMA", "WCA", "COTA", "BOTA", "HEMA", "WAB", "LH", "ILLW",
            "NW", "AHOJ", "HELLO", "SIGS", "QRT?",
            // Cut-number forms
            "TT1", "TTT", "1TT", "ENN", "59N", "5NNN",
            // Station description / prefixes
            "IS", "MY", "THE", "AND", "TO", "IN", "AT", "OK", "SO", "ON", "BEST", "SIG", "LOC",
            "EU", "DXCC", "WAZ", "QRPP", "MM", "AM", "PORTABLE", "SUMMIT", "PARK", "REF",
            // Power levels (telegraphy abbreviations)
            "100W", "5W", "10W", "KW",
            // Antennas
            "DIPOLE", "VERT", "YAGI", "EFHW",
        };

    /// <summary>
    /// Keys compare ordinally. The cache holds only the LexicalBonus part, never the SCP part.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> BonusCache = new();

    /// <summary>Bonus (nats) for a vocabulary word.</summary>
    public static double VocabBonus { get; set; } = 1.6;

    /// <summary>
    /// Bonus for a plausible callsign — below the vocabulary bonus so
    /// common words win against callsign-shaped readings.
    /// </summary>
    public static double CallBonus { get; set; } = 1.3;

    /// <summary>
    /// Bonus for a 2–4 digit serial/RST chunk.
    /// </summary>
    public static double NumberBonus { get; set; } = 0.4;

    /// <summary>
    /// Bonus added to a complete word that is known to SCP (station has
    /// been contacted before). Applied in <see cref="WordBonus"/> only;
    /// the cached vocabulary/call bonus is the session-independent part.
    /// </summary>
    public static double ScpBonus { get; set; } = 0.6;

    /// <summary>
    /// Bonus for a callsign-shaped word with fewer than two characters
    /// after the last digit of its base call.
    /// </summary>
    public static double ShortCallBonus { get; set; } = 0.4;

    /// <summary>
    /// Penalty for a chunk which is NOT in the vocabulary, NOT
    /// callsign-shaped and not a plain number.
    /// </summary>
    public static double UnknownPenalty { get; set; } = 1.0;

    // Callsign prefixes, repeated roughly by how often they are heard.
    private static readonly string[] Prefixes =
    {
        "DL","DL","DL","DK","DK","DJ","DJ","DF","DG","DH","DM","DO","DB","DC",
        "DD","DA","OK","OK","OL","OM","SP","SP","SQ","SN","SO","G","G","M","M",
        "2E","GW","MW","GM","MM","GI","EI","F","F","EA","EA","EB","EC","I","I",
        "IK","IZ","IU","IW","IN","OH","OH","SM","SM","SA","LA","OZ","LY","YL",
        "ES","UA","RA","RN","RU","RW","RX","RZ","R","UR","UT","US","UX","HA",
        "HA","HG","S5","9A","YU","E7","LZ","YO","ON","OT","PA","PD","PE","OE",
        "HB9","HB","CT","EA8","EA6","SV","TA","4X","EU","EW","ER","4O","Z3",
        "T7","LX","OY","TF","W","W","W","K","K","K","N","N","AA","AB","AC",
        "AD","AE","AF","AG","AI","AJ","AK","KA","KB","KC","KD","KE","KF","KG",
        "KI","KJ","KK","KN","KO","WA","WB","WD","VE","VA","JA","JH","JR","JE",
        "BA","BG","BY","VK","ZL","ZS","PY","PU","LU","CE","XE","HK","YV","CX",
        "OA","9H","5B","A6","UN","EX","4L","CN","7X","TK","IS","IT","OD","JY"
    };

    // Common operator names for the NAME part of a QSO.
    private static readonly string[] Names =
    {
        "ROLF","HANS","PETER","JOHN","TOM","BOB","BILL","JIM","MIKE","DAVE",
        "FRANK","KARL","JAN","JOSE","LUIS","PAOLO","MARCO","IVAN","SERGEY",
        "ENRICO","PAVEL","PETR","JIRI","LADA","ANDY","STEVE","GARY","RON",
        "DON","ED","AL","JOE","DAN","RICK","PAUL","MARK","UWE","KLAUS",
        "JUERGEN","WOLF","WERNER","DIETER","GERD","HEINZ","OLE","LARS",
        "JAAN","JUAN","TONI","GIANNI","MILAN","ZDENEK","JOZEF","LASZLO",
        "STAN","VLAD","YURI","ALEX"
    };

    // QTH strings for the location part of a QSO.
    private static readonly string[] Qths =
    {
        "BERLIN","MUNICH","HAMBURG","KOELN","PRAGUE","BRNO","WIEN","PARIS",
        "MADRID","ROMA","MILANO","LONDON","OSLO","HELSINKI","RIGA","SOFIA",
        "ZAGREB","BUDAPEST","WARSAW","KRAKOW","NR BONN","NR KASSEL",
        "BOSTON","DALLAS","OHIO","TEXAS","MOSCOW","KIEV"
    };

    /// <summary>
    /// Section tokens for the exchange templates 23 and 24.
    /// </summary>
    private static readonly string[] States =
    {
        "MA","CT","NY","NJ","PA","OH","MI","IL","CA","TX","FL","GA","VA",
        "NC","WA","OR","CO","AZ","MN","WI","ON","QC","BC","DX"
    };

    /// <summary>
    /// Program names for the portable templates 13, 14 and 25; each is also in Vocabulary.
    /// </summary>
    private static readonly string[] Programs =
    {
        "POTA","SOTA","GMA","WCA","WWFF","COTA","BOTA","IOTA","HEMA","LH"
    };

    /// <summary>
    /// Training runs once, on first use of the class. The fixed seed makes the table identical on
    /// every run. An exception here surfaces as TypeInitializationException, and the class stays
    /// unusable.
    /// </summary>
    static MorseLanguageModel()
    {
        Train(Corpus(new Random(20261029), 40000));
    }

    /// <summary>
    /// Pad, symbolize, and accumulate n-gram counts for a list of training
    /// strings, then fill the cost table.
    /// </summary>
    private static void Train(IEnumerable<string> lines)
    {
        int n = NumSymbols;
        var tri = new double[n * n * n];
        var bi = new double[n * n];
        var uni = new double[n];
        double total = 0;
        foreach (string raw in lines)
        {
            // Every line starts from a (Boundary, Boundary) context, which is also the lookup for
            // a sentence start.
            int a = Boundary, b = Boundary;
            // The trailing space records an end-of-line transition into Boundary.
            string padded = raw + " ";
            foreach (char c in padded)
            {
                int v = Symbol(c);
                // Leading spaces and runs of spaces are dropped, so Boundary never follows
                // Boundary in the counts.
                if (v == Boundary && b == Boundary)
                    continue; // collapse repeated spaces
                tri[(a * n + b) * n + v]++;
                bi[b * n + v]++;
                uni[v]++;
                total++;
                a = b;
                b = v;
            }
        }

        // In-sample statistics overfit badly at order 3, so the conditional
        // probability is blended down the back-off ladder (3 → 2 → 1 → uniform)
        // before converting to a cost.
        const double w3 = 0.62, w2 = 0.25, w1 = 0.09, w0 = 0.04;
        // biTab[v1, v2] counts how often the pair served as a trigram context; it is the order-3
        // denominator.
        var biTab = new double[n * n];
        var uniTab = new double[n];
        for (int v1 = 0; v1 < n; v1++)
            for (int v2 = 0; v2 < n; v2++)
                for (int v3 = 0; v3 < n; v3++)
                    biTab[v1 * n + v2] += tri[(v1 * n + v2) * n + v3];
        // uniTab[v] counts how often v preceded another symbol; it is the order-2 denominator.
        for (int v1 = 0; v1 < n; v1++)
            for (int v2 = 0; v2 < n; v2++)
                uniTab[v1] += bi[v1 * n + v2];

        for (int v1 = 0; v1 < n; v1++)
        for (int v2 = 0; v2 < n; v2++)
        {
            double da = biTab[v1 * n + v2];
            double db = uniTab[v2];
            // An unseen context drops its weight, and weightSum renormalizes the rest. If both
            // contexts are unseen, only w1 and w0 remain and weightSum is 0.13.
            double f3 = da > 0 ? w3 : 0;
            double f2 = db > 0 ? w2 : 0;
            double weightSum = f3 + f2 + w1 + w0;
            for (int v3 = 0; v3 < n; v3++)
            {
                // Each enabled term sums to its weight over v3, so p sums to weightSum and p /
                // weightSum is a proper distribution. The w0 / n floor keeps every p above zero.
                double p = (f3 > 0 ? f3 * tri[(v1 * n + v2) * n + v3] / da : 0)
                         + (f2 > 0 ? f2 * bi[v2 * n + v3] / db : 0)
                         + w1 * uni[v3] / total
                         + w0 / n;
                // Worst case for a seen context and a symbol never seen in training: p = 0.04 / 42
                // ≈ 0.00095, which gives a cost of about 6.96 nats.
                Cost3[(v1 * n + v2) * n + v3] = (float)-Math.Log(p / weightSum);
            }
        }
    }

    private static string Call(Random r)
    {
        var sb = new System.Text.StringBuilder();
        // About 2% of calls get a portable prefix such as EA8/ in front.
        if (r.NextDouble() < 0.02)
            sb.Append(Pick(r, new[] { "EA8/", "EA6/", "OH0/", "SV9/", "HB0/", "DL/", "OE/", "F/",
                                      "I/" }));
        sb.Append(Pick(r, Prefixes));
        sb.Append((char)('0' + r.Next(10)));
        // Suffix length is 1 letter with 18% probability, otherwise 2 or 3 letters with 41% each.
        int suffix = r.NextDouble() < 0.18 ? 1 : r.NextDouble() < 0.5 ? 2 : 3;
        for (int i = 0; i < suffix; i++) sb.Append((char)('A' + r.Next(26)));
        // Cumulative thresholds: /P 6%, /M 1.5%, /QRP 1%, /digit 1%, /MM 0.5%. The other 90% get
        // no suffix.
        double roll = r.NextDouble();
        if (roll < 0.06) sb.Append("/P");
        else if (roll < 0.075) sb.Append("/M");
        else if (roll < 0.085) sb.Append("/QRP");
        else if (roll < 0.095) sb.Append("/" + r.Next(10));
        else if (roll < 0.1) sb.Append("/MM");
        return sb.ToString();
    }

    /// <summary>
    /// The pick is uniform, so duplicate entries in an array raise that entry's weight.
    /// </summary>
    private static string Pick(Random r, string[] a) => a[r.Next(a.Length)];

    private static string Num(Random r, bool cut)
    {
        // Serials: 1..99 or 1..2499, sometimes zero-padded to three digits.
        int v = r.NextDouble() < 0.5 ? r.Next(1, 100) : r.Next(1, 2500);
        // "000" pads only values below 100: 7 becomes "007", while 1234 stays "1234".
        string s = r.NextDouble() < 0.4 ? v.ToString("000") : v.ToString();
        // Cut numerals (T = 0, N = 9) in half of the cut-style serials.
        if (cut && r.NextDouble() < 0.5)
            s = s.Replace('0', 'T').Replace('9', 'N');
        return s;
    }

    /// <summary>
    /// 5NN comes out overall at 0.55 + 0.45 / 8 ≈ 0.61, because the list holds 5NN once more.
    /// </summary>
    private static string Rst(Random r) =>
        r.NextDouble() < 0.55
            ? "5NN"
            : Pick(r, new[] { "599", "599", "579", "589", "559", "569", "449", "5NN" });

    /// <summary>Yield <paramref name="count"/> synthetic contest lines.</summary>
    public static IEnumerable<string> Corpus(Random r, int count)
    {
        // Lines with i = 29, 59, … get the TU→X swap, which is 1 333 of 40 000 lines.
        for (int i = 0; i < count; i++)
        {
            // a, b and name are drawn before the template on every line, even when unused. The
            // corpus and every trained cost depend on this draw order. The template index is
            // r.Next(TuAsXRate): with 30, values 0–28 have cases and 29 takes the default.
            // Changing TuAsXRate changes the template mix as well as the X rate.
            string a = Call(r), b = Call(r), name = Pick(r, Names);
            // One of TuAsXRate line templates per line; every TuAsXRate-th
            // line also sends TU as X.
            string line = r.Next(TuAsXRate) switch
            {
                0 or 1 => $"CQ CQ DE {a} {a} K",
                // cspell:disable-next-line
                2 => $"CQ CQ CQ DE {a} {a} {a} PSE K",
                3 => $"CQ DE {a} {a} K",
                4 or 5 => $"CQ TEST {a} {a}",
                6 => $"TEST {a}",
                7 => $"{a} {Rst(r)} {Num(r, cut: true)}",
                8 => $"TU {a} TEST",
                9 => $"{b} TU {Rst(r)} {Num(r, cut: true)}",
                10 => $"CQ CWT {a} {a}",
                11 => $"{b} {name} {Num(r, cut: false)}",
                12 => $"TU {name} {Num(r, cut: false)} {a}",
                13 => $"CQ {Pick(r, Programs)} DE {a}/P {a}/P K",
                14 => $"CQ CQ {Pick(r, Programs)} DE {a} K",
                15 => $"{b} DE {a} GM ES TNX FER CALL UR RST {Rst(r)} {Rst(r)} NAME {name} {name} QTH {Pick(r, Qths)} HW? {b} DE {a} KN",
                16 => $"{b} DE {a} R TNX FER QSO 73 ES GL TU SK",
                17 => $"R R TU 73 {a} {b} 5NN BK",
                18 => $"{a} DE {b} {Rst(r)} {Rst(r)} TU 73 BK",
                19 => $"QRZ? DE {a} K",
                20 => $"{a} AGN? {a}",
                // cspell:ignore IC7300 FT1000MP FT991
                21 => $"= RIG {Pick(r, new[] { "IC7300", "FT1000MP", "K3", "TS590", "FT991" })} PWR {Pick(r, new[] { "100W", "5W", "10W", "50W", "1KW" })} ANT {Pick(r, new[] { "DIPOLE", "VERT", "YAGI", "EFHW", "GP" })} =",
                22 => $"{b} {b} DE {a} {a} UR {Rst(r)} {Rst(r)} = OP {name} {name} = HW CPY? {b} DE {a} K",
                23 => $"TU {Rst(r)} {Pick(r, States)}",
                24 => $"{a} {Num(r, cut: false)} {Pick(r, States)}",
                25 => $"CQ CQ DE {a}/P {a}/P {Pick(r, Programs)} K",
                26 => $"FB {name} TNX QSO 73 GL CUL SK",
                27 => $"QRL? QRL? DE {a}",
                28 => $"CQ CQ CQ DE {a} {a} {a} K",
                _ => $"TNX FER QSO {name} HPE CUL 73 {b} DE {a} TU EE",
            };
            // TU→X on every TuAsXRate-th line.
            if (i % TuAsXRate == TuAsXRate - 1)
                line = string.Join(' ', line.Split(' ').Select(t => t == "TU" ? "X" : t));
            // Lines are produced lazily while Train enumerates them, never stored.
            yield return line;
        }
    }
}
