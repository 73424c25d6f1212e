/*
 * Bundles small helpers for the host: per-device Softrock settings with bounds, a recent-centers
 * list with tolerant kHz parsing and per-source range checks, the decoder slider scale, lookup
 * tables and file checks for the settings migration, and a consistency check of the N1MM+
 * settings. The classes do not call each other, apart from CenterHistory.Validate using Range,
 * TryParse and Format, and N1mmCheck.Problems using the host and port checks. Nothing is stored in
 * static state except the lookup tables, compiled regex and constants; CenterHistory edits only
 * the list the caller passes in.
 */
using DaldeLia.Core.Sources;

namespace DaldeLia.Core.Host;

/// <summary>Softrock/Ensemble: Einstellungen dieses Geräts – swap IQ, Gain, Phasenkorrektur, DC-Sperre.</summary>
public sealed class SoftrockDeviceSettings {
    public string Device { get; set; } = "";
    /// <summary>VFO-Frequenz in kHz.</summary>
    public double LoKHz { get; set; } = 7024.0;
    public int SampleRate { get; set; } = 48000;
    public bool SwapIq { get; set; }
    public double GainDb { get; set; }
    public double PhaseDeg { get; set; }
    public bool DcBlock { get; set; } = true;

    /// <summary>
    /// MemberwiseClone is enough for a full copy because every property is a value type or an
    /// immutable string.
    /// </summary>
    public SoftrockDeviceSettings Copy() => (SoftrockDeviceSettings)MemberwiseClone();

    /// <summary>Lo & Abtastrate sicher halten, Gain und Phase begrenzen.</summary>
    public SoftrockDeviceSettings Normalized() {
        // Works on a copy, so the instance it is called on stays as it was.
        var n = Copy();
        n.Device ??= "";
        // A frequency that is not finite or lies outside 10 kHz to 1,766,000 kHz falls back to the
        // default rather than being clamped; e.g. 2,000,000 becomes 7024, not 1,766,000.
        if (!double.IsFinite(n.LoKHz) || n.LoKHz < 10d || n.LoKHz > 1_766_000d) n.LoKHz = 7024d;
        // Three decimals keep 1 Hz resolution, since the value is in kHz.
        n.LoKHz = Math.Round(n.LoKHz, 3);
        // Only rates listed in SoftrockSource.CandidateRates are kept; any other rate becomes
        // 48000.
        if (Array.IndexOf(SoftrockSource.CandidateRates, n.SampleRate) < 0) n.SampleRate = 48000;
        // Finite gain is clamped to ±3 dB and rounded to 0.01; e.g. 4.567 becomes 3, -1.234
        // becomes -1.23, and NaN becomes 0.
        n.GainDb = double.IsFinite(n.GainDb) ? Math.Round(Math.Clamp(n.GainDb, -3d, 3d), 2) : 0d;
        n.PhaseDeg = double.IsFinite(n.PhaseDeg) ? Math.Round(Math.Clamp(n.PhaseDeg, -10d, 10d), 2) : 0d;
        return n;
    }

    /// <summary>
    /// Copies the four IQ values as they stand, with no clamping, so callers that need bounded
    /// values take them from Normalized() first.
    /// </summary>
    public SoftrockIqOptions Options() => new() {
        SwapIq = SwapIq, GainDb = GainDb, PhaseDeg = PhaseDeg, DcBlock = DcBlock,
    };
}

/// <summary>Centerverlauf der Quellen: die letzten 10 eingestellten Zentren in kHz, zuletzt zuerst.</summary>
public static class CenterHistory {
    public const int Max = 10;
    /// <summary>Derselbe Wert jedes weitere Mal nach oben schieben, statt doppelt anzuhaengen.</summary>
    private const double SameKHz = 0.05;

    /// <summary>
    /// Keeps the list newest-first, without near-duplicates, and no longer than Max. Null lists and
    /// values that are NaN, infinite, zero or negative are ignored.
    /// </summary>
    public static void Add(List<double> list, double khz) {
        if (list == null || double.IsNaN(khz) || double.IsInfinity(khz) || khz <= 0d) return;
        // Rounding to 0.1 kHz before the comparison means 7044.04 is stored as 7044.0.
        khz = Math.Round(khz, 1);
        // Also clears NaN and non-positive entries already in the list; e.g. [14074.0, 7044.0]
        // plus 7044.0 gives [7044.0, 14074.0].
        list.RemoveAll(x => Math.Abs(x - khz) < SameKHz || double.IsNaN(x) || x <= 0d);
        list.Insert(0, khz);
        // Drops the oldest entries beyond the tenth.
        if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
    }

    /// <summary>Anzeige in der Liste: “7,124.0 kHz” – mit Tausendertrennzeichen.</summary>
    public static string Format(double khz) =>
        khz.ToString("#,##0.0", System.Globalization.CultureInfo.InvariantCulture) + " kHz";

    /// <summary>
    /// Matches 1–3 digits followed by one or more groups of a comma or dot and exactly three
    /// digits, e.g. "7.044" or "1,766,000".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Thousands =
        new(@"^\d{1,3}([,.]\d{3})+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Frei eingetippter Wert, z.B. “7044.0”, “7'044,5” oder “7.044,5”.
    /// Wird immer als kHz gelesen. Genau drei Stellen hinter Punkt oder Komma (z.B. “7.044”)
    /// sind Tausendertrennzeichen, keine Dezimalstellen. Echte Dezimalstellen bleiben erhalten.</summary>
    public static bool TryParse(string? text, out double khz) {
        khz = double.NaN;
        var s = (text ?? "").Trim();
        // The unit suffix is optional and case-insensitive; "7044 kHz" and "7044KHZ" both parse.
        if (s.EndsWith("khz", StringComparison.OrdinalIgnoreCase)) s = s[..^3].TrimEnd();
        // Spaces, non-breaking spaces and apostrophes are only grouping marks and are dropped
        // before the separators are judged.
        s = s.Replace(" ", "").Replace("\u00A0", "").Replace("'", "");
        // Empty input or input over 16 characters is rejected before any parsing.
        if (s.Length == 0 || s.Length > 16) return false;

        int lastComma = s.LastIndexOf(',');
        int lastDot = s.LastIndexOf('.');
        string normal;
        // With both separators present, the later one is the decimal mark: "7.044,5" gives
        // "7044.5" and "7,044.5" gives "7044.5".
        if (lastComma >= 0 && lastDot >= 0) {
            char dec = lastComma > lastDot ? ',' : '.';
            char thousand = dec == ',' ? '.' : ',';
            normal = s.Replace(thousand.ToString(), "").Replace(dec, '.');
        } else if (Thousands.IsMatch(s)) {
            normal = s.Replace(",", "").Replace(".", "");
        } else {
            // Otherwise a comma is a decimal mark: "7,1" gives 7.1. Input such as "1.2.3" still
            // fails in TryParse below.
            normal = s.Replace(',', '.');
        }
        // AllowDecimalPoint without AllowLeadingSign rejects negative input, but "0" parses; the
        // range check in Validate catches that.
        if (!double.TryParse(normal, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) return false;
        // The result is rounded to 0.1 kHz, the same step Add stores.
        khz = Math.Round(v, 1);
        return true;
    }

    /// <summary>Arbeitsbereich der Quelle in kHz; null = die Quelle hat kein Zentrum,
    /// das der Nutzer wählen kann.</summary>
    public static (double Low, double High)? Range(string? source) {
        var s = (source ?? "").Trim();
        // Names are compared case-insensitively after trimming; any name that starts with "RSP"
        // shares one range.
        if (s.Equals("SDR-IQ", StringComparison.OrdinalIgnoreCase)) return (10d, 30000d);
        if (s.Equals("RTL-SDR", StringComparison.OrdinalIgnoreCase)) return (500d, 1766000d);
        if (s.StartsWith("RSP", StringComparison.OrdinalIgnoreCase)) return (10d, 1766000d);
        return null;
    }

    /// <summary>null = gültig; sonst die Meldung für den Nutzer.</summary>
    public static string? Validate(string? text, string? source, out double khz) {
        khz = double.NaN;
        var r = Range(source);
        // Sources without a range are refused before the text is looked at, so khz stays NaN.
        if (r == null) return "The center of this source cannot be set here.";
        if (!TryParse(text, out khz)) return "Enter the center in kHz, e.g. 7044.0";
        // The bounds are inclusive; e.g. 9.9 kHz fails for "SDR-IQ" while 10.0 passes.
        if (khz < r.Value.Low || khz > r.Value.High)
            return $"Center {Format(khz)} is outside the range of {source} "
                 + $"({r.Value.Low.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture)} – "
                 + $"{r.Value.High.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture)} kHz).";
        return null;
    }
}

/// <summary>Dekodierer-Skala: Rastpositionen Values[p], danach vier Zwischenpositionen
/// und ganz rechts der Automatikmodus.</summary>
public static class DecoderScale {
    public const int Min = 10;
    public const int Max = 400;
    /// <summary>Profilwert für den Automatikmodus (“MAX”).</summary>
    public const int AutoValue = Max + 1;

    /// <summary>Werte der Rastpositionen.</summary>
    public static readonly int[] Values = [10, 11, 12, 13, 14, 16, 18, 20, 22, 25, 28, 32, 36, 40,
        45, 50, 56, 63, 71, 80, 90, 100, 110, 125, 140, 160, 180, 200, 225, 250, 280, 320, 360, 400];

    /// <summary>Beschriftete Stellen des Reglers – genau sechs: 10, 25, 50, 100, 200 und MAX.</summary>
    public static readonly int[] Labeled = [Min, 25, 50, 100, 200, Max];

    /// <summary>Zwischenpositionen zwischen 400 und dem Automatikmodus.</summary>
    public const int GapPositions = 4;

    /// <summary>
    /// Positions 0 to LastLogPos map one-to-one to Values.
    /// </summary>
    public static int LastLogPos => Values.Length - 1;                  // Raster "400" (Index 33)
    /// <summary>Positionszahl des Lineals = letzte Stelle + vier Zwischenpositionen + Automatikmodus.</summary>
    public static int MaxPos => LastLogPos + GapPositions + 1;          // 33 + 4 + 1 = 38
    /// <summary>
    /// 100 is a raster value (index 21), so it maps to a position without rounding.
    /// </summary>
    public const int DefaultValue = 100;
    /// <summary>
    /// Any value above 400 counts as the automatic mode, not only AutoValue.
    /// </summary>
    public static bool IsAuto(int value) => value > Max;

    /// <summary>
    /// Negative positions give 10; positions after the raster, the gap positions 34–37 included,
    /// give AutoValue.
    /// </summary>
    public static int ValueAt(int pos) {
        if (pos <= 0) return Values[0];
        if (pos <= LastLogPos) return Values[pos];
        return AutoValue;
    }

    /// <summary>Logarithmisch nächste Stelle, bei Gleichstand die kleinere.</summary>
    public static int PosOf(int value) {
        // Auto values go straight to the rightmost position, 38.
        if (IsAuto(value)) return MaxPos;
        // Out-of-range values are clamped first, so 0 maps to position 0 (10).
        int v = Math.Clamp(value, Min, Max);
        int best = 0;
        double bestErr = double.MaxValue;
        for (int p = 0; p < Values.Length; p++) {
            // Distance is measured on a log scale; e.g. 15 is ln(15/14)≈0.069 from 14 and
            // ln(16/15)≈0.065 from 16, so it goes to 16 (position 5).
            double err = Math.Abs(Math.Log(Values[p]) - Math.Log(v));
            // The small epsilon keeps an exact tie on the earlier, smaller raster value.
            if (err < bestErr - 1e-12) { bestErr = err; best = p; }
        }
        return best;
    }

    /// <summary>Die vier Zwischenpositionen zwischen 400 und Auto werden übersprungen:
    /// je nach Richtung springt der Regler auf 400 oder auf Auto.</summary>
    public static int Snap(int pos, int previousPos) {
        // Raster and auto positions pass through unchanged.
        if (pos <= LastLogPos || pos >= MaxPos) return pos;
        // A move into the gap from 400 or below jumps on to auto; a move from the auto side falls
        // back to 400. E.g. 33 → 35 gives 38, and 38 → 36 gives 33.
        return previousPos > LastLogPos ? LastLogPos : MaxPos;
    }

    /// <summary>Profilwert → Wert auf der Skala.</summary>
    public static int Migrate(int stored, bool? scaleMigrated) {
        // Without the migration flag, every stored value from 400 up becomes auto, so a stored 400
        // turns into AutoValue here but stays 400 once the flag is set.
        if (scaleMigrated != true) return stored < Max ? ValueAt(PosOf(stored)) : AutoValue;
        // Otherwise the stored value snaps to the nearest raster value; e.g. 15 becomes 16.
        return IsAuto(stored) ? AutoValue : ValueAt(PosOf(stored));
    }

    /// <summary>Beschriftung: “Dec. #”, im Automatikmodus “Dec. MAX”.</summary>
    public static string Caption(int value) => IsAuto(value) ? "Dec. MAX" : $"Dec. {value}";
}

/// <summary>v0.8-Altbestand → Profilordner: Datei-, Ordner- und Wertzuordnungen,
/// Prüfsumme und ADIF-Zählung.</summary>
public static class LegacyMigration {
    /// <summary>Altdatei → neuer Profilname (relativ zum Profilordner).</summary>
    public static readonly (string Old, string New)[] Files = {
        ("logbuch.adi", "logbook.adi"),
        ("logbuch.db", "logbook.db"),
        ("gemerkt.txt", "watchlist.txt"),
        ("freunde.txt", "friends.txt"),
        ("diagnose.log", "diagnostics.log"),
        (@"Ausbreitung/ausbreitung.json", "Propagation/propagation.json"),
        (@"Ausbreitung/qrz-standorte.json", "Propagation/qrz-locations.json"),
        ("DaldeLia-Hilfe.txt", "DaldeLia-Help.txt"),
    };

    /// <summary>Ganze Ordner.</summary>
    public static readonly (string Old, string New)[] Folders = {
        ("Ausbreitung", "Propagation"),
        ("Aufnahmen", "Recordings"),
    };

    /// <summary>Orte im Profil.</summary>
    public static readonly (string Old, string New)[] PlaceKeys = {
        ("Hilfe", "Help"), ("Diagnose", "Diagnostics"), ("Ausbreitung", "Propagation"),
        ("AusbreitungStunden", "PropagationHours"),
    };

    /// <summary>Alte deutsche Einstellungswerte → neue Werte.</summary>
    public static readonly Dictionary<string, string> Values = new(StringComparer.Ordinal) {
        ["Soundkarte"] = "Sound card", ["Grün"] = "Green", ["Klassisch"] = "Classic",
        ["EineZeile"] = "OneLine", ["Beides"] = "Both", ["Keine"] = "None",
        ["automatisch"] = "automatic", ["Unverändert"] = "Unchanged",
        ["Traeger"] = "Carrier", ["Bfo"] = "Bfo", ["Aus"] = "Off", ["Standard"] = "Default",
        ["Aufnahmen"] = "Recordings", ["Textspalte"] = "TextColumn",
        ["Wasserfall"] = "Waterfall", ["Spektrum"] = "Spectrum", ["Leicht"] = "Light",
        ["Stark"] = "Strong", ["Mittel"] = "Medium", ["keine"] = "none", ["ein"] = "on", ["aus"] = "off",
        ["nur nach Abstimmen"] = "only after tuning",
        ["Lesen"] = "Fast", ["Sehr langsam"] = "Slow", ["Langsam"] = "Slow", ["Schnell"] = "Fast",
        ["niedrig"] = "low", ["Niedrig"] = "Low", ["hoch"] = "high", ["Hoch"] = "High",
        ["mittel"] = "medium",
        ["EINGABE"] = "ENTRY", ["LISTE"] = "LIST", ["TRXZIEL"] = "TRX-TARGET",
    };


    /// <summary>
    /// Returns true when the report lists no errors.
    /// </summary>
    public static bool RunOnce(string profileDir, out Report report) {
        report = Run(profileDir);
        return report.Errors.Count == 0;
    }
    /// <summary>
    /// Builds a report marked as skipped that points at the flag file in the profile folder; no
    /// files are read or written.
    /// </summary>
    public static Report Run(string profileDir) => new() {
        // Es wird nichts kopiert; der Lauf gilt als übersprungen.
        FlagPath = Path.Combine(profileDir, FlagFile), Skipped = true,
    };

    public const string FlagFile = "migration-v0a9.done";
    public const string SettingsBackup = "settings.v0a8.json";

    /// <summary>
    /// Hashes the whole file as a stream and returns uppercase hex from Convert.ToHexString.
    /// </summary>
    public static string Sha256(string path) {
        using var f = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f));
    }

    /// <summary>
    /// Counts lines that contain "&lt;eor&gt;" in any case, so each line adds at most one.
    /// </summary>
    public static int CountAdif(string path) {
        int n = 0;
        foreach (var l in File.ReadLines(path)) if (l.IndexOf("<eor>", StringComparison.OrdinalIgnoreCase) >= 0) n++;
        return n;
    }

    /// <summary>Ergebnis eines Migrationslaufs.</summary>
    public sealed class Report {
        public bool Ran { get; set; }
        public bool Skipped { get; set; }
        public string FlagPath { get; init; }
        public List<string> Copied { get; } = new();
        public List<string> Errors { get; } = new();
        public int? AdifOldCount { get; set; }
        public int? AdifNewCount { get; set; }
        public string? AdifOldSha { get; set; }
        public string? AdifNewSha { get; set; }
        /// <summary>
        /// Needs both hashes, with the old one not null, and equal record counts; two null counts
        /// compare equal.
        /// </summary>
        public bool AdifMatch => AdifOldSha != null && AdifOldSha == AdifNewSha && AdifOldCount == AdifNewCount;
    }

    /// <summary>Namen der Einstellungen, die Zugangsdaten tragen.</summary>
    private static readonly HashSet<string> SecretProps = new(StringComparer.OrdinalIgnoreCase) {
        "QrzPassword", "HamQthPassword", "TelnetPassword",
        "QslClubLogPassword", "QslClubLogApiKey", "QslEqslPassword", "QslQrzApiKey",
        "QslHamQthPassword", "QslClubLogToken", "QslLotwPassword", "N1mmScorePassword", "N1mmPassword",
    };

    /// <summary>Alter Wert → neuer Wert; Unbekanntes bleibt, null wird "".</summary>
    public static string MapValue(string? s) => s == null || s.Length == 0 ? s ?? ""
        : Values.TryGetValue(s, out var en) ? en : s;
}

/// <summary>Prüft, ob die Einstellungen für den N1MM+-Modus zusammenpassen
/// (Telnet-Spotserver, UDP-Spots, Spektrum, Frequenz von N1MM+).</summary>
public static class N1mmCheck {
    /// <summary>Kategorietitel der Einstellungen.</summary>
    private const string CatTelnet = "“4 Telnet spots”";
    private const string CatUdp = "“4a UDP spots (N1MM format)”";
    private const string CatN1mm = "“4a2 N1MM+ mode (N1MM+ button)”";

    /// <summary>
    /// Accepts 1 to 65535; port 0 is rejected.
    /// </summary>
    public static bool ValidPort(int p) => p is >= 1 and <= 65535;

    /// <summary>
    /// A host is an IP literal or a DNS-style name from Uri.CheckHostName; blank or whitespace-only
    /// input fails.
    /// </summary>
    public static bool ValidHost(string? h) {
        h = (h ?? "").Trim();
        if (h.Length == 0) return false;
        if (System.Net.IPAddress.TryParse(h, out _)) return true;
        return Uri.CheckHostName(h) == UriHostNameType.Dns && !h.Contains(' ');
    }

    public static bool IsLocal(string? h) {
        h = (h ?? "").Trim();
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return System.Net.IPAddress.TryParse(h, out var a) && System.Net.IPAddress.IsLoopback(a);
    }

    /// <summary>
    /// Two local spellings count as the same host; otherwise the trimmed names must match, ignoring
    /// case.
    /// </summary>
    private static bool SameHost(string? a, string? b) => IsLocal(a) && IsLocal(b)
        || string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <param name="telnetPortBusy">optional: ist der Telnet-Port von einem anderen Programm belegt?</param>
    public static List<Problem> Problems(AppSettings s, Func<int, bool>? telnetPortBusy = null) {
        // Problems are appended in a fixed order (callsign, Telnet, UDP spots, spectrum,
        // frequency, remote access), and Explain numbers them in that order.
        var list = new List<Problem>();
        if (string.IsNullOrWhiteSpace(s.OwnCall))
            list.Add(new Problem("Own callsign is missing – without a callsign the Telnet spot server does not start, N1MM+ gets no spots.",
                "Category “4 Telnet spots”, field “Own callsign”: enter a callsign."));
        // The busy-port probe runs only for a valid port and only when a probe is given.
        if (!ValidPort(s.TelnetPort))
            list.Add(new Problem($"Telnet port {s.TelnetPort} is invalid.",
                "Category “4 Telnet spots”, field “Port”: enter 1–65535 (default 7901) and choose the same port in N1MM+ (Telnet cluster)."));
        else if (telnetPortBusy != null && telnetPortBusy(s.TelnetPort))
            list.Add(new Problem($"Telnet port {s.TelnetPort} is in use by another program – ZB’s spot server cannot listen there.",
                "Category “4 Telnet spots”, field “Port”: choose a free port (e.g. 7901) and enter the same port in N1MM+ (Telnet cluster) – or close the other program."));
        if (s.N1mmMode && !s.TelnetEnabled)
            list.Add(new Problem("The Telnet spot server is off, although N1MM+ mode is on.",
                "Category “4 Telnet spots”, turn on the “Spot server on” field."));
        if (!ValidHost(s.UdpSpotsHost))
            list.Add(new Problem($"UDP spots: address “{s.UdpSpotsHost}” is invalid.",
                "Category “4a UDP spots (N1MM format)”, field “Address”: 127.0.0.1 (N1MM+ on this computer) or the address of the N1MM+ computer."));
        if (!ValidPort(s.UdpSpotsPort))
            list.Add(new Problem($"UDP spots: port {s.UdpSpotsPort} is invalid.",
                "Category “4a UDP spots (N1MM format)”, field “Port”: 12060 (default in N1MM+)."));
        if (s.N1mmMode && !s.UdpSpotsEnabled)
            list.Add(new Problem("UDP spots are off, although N1MM+ mode is on.",
                "Category “4a UDP spots (N1MM format)”, turn on the “Send UDP spots” field."));
        // Spectrum checks run only with the spectrum enabled; a port clash with UDP spots is
        // reported only when both ports are valid and both go to the same host.
        if (s.N1mmSpectrumEnabled) {
            if (!ValidHost(s.N1mmSpectrumHost))
                list.Add(new Problem($"Spectrum to N1MM+: address “{s.N1mmSpectrumHost}” is invalid.",
                    "Category “4a2 N1MM+ mode (N1MM+ button)”, field “Spectrum: address”: 127.0.0.1 or the address of the N1MM+ computer."));
            if (!ValidPort(s.N1mmSpectrumPort))
                list.Add(new Problem($"Spectrum to N1MM+: port {s.N1mmSpectrumPort} is invalid.",
                    "Category “4a2 N1MM+ mode (N1MM+ button)”, field “Spectrum: port”: 13064 (fixed in N1MM+)."));
            else if (ValidPort(s.UdpSpotsPort) && s.UdpSpotsPort == s.N1mmSpectrumPort
                     && SameHost(s.UdpSpotsHost, s.N1mmSpectrumHost))
                list.Add(new Problem($"UDP spots and spectrum go to the same port {s.N1mmSpectrumPort} – N1MM+ expects spots on 12060 and the spectrum on 13064.",
                    "Category “4a UDP spots (N1MM format)”, field “Port”: 12060; category “4a2 N1MM+ mode (N1MM+ button)”, field “Spectrum: port”: 13064."));
        }
        // The frequency port is compared with the spectrum port alone, regardless of host, and
        // only while the spectrum is enabled.
        if (s.N1mmRadioInfoEnabled) {
            if (!ValidPort(s.N1mmRadioInfoPort))
                list.Add(new Problem($"Frequency from N1MM+: UDP port {s.N1mmRadioInfoPort} is invalid.",
                    "Category “4a2 N1MM+ mode (N1MM+ button)”, field “Frequency: UDP port”: 12060 (default in N1MM+, Broadcast Data → Radio)."));
            else if (s.N1mmSpectrumEnabled && s.N1mmRadioInfoPort == s.N1mmSpectrumPort)
                list.Add(new Problem($"Frequency port and spectrum port are both {s.N1mmRadioInfoPort} – double assignment (N1MM+ holds 13064 itself).",
                    "Category “4a2 N1MM+ mode (N1MM+ button)”: field “Frequency: UDP port” 12060, field “Spectrum: port” 13064."));
        }
        // Läuft N1MM+ auf einem anderen Rechner, darf der Telnet-Spotserver nicht nur lokal lauschen.
        var remote = !IsLocal(s.UdpSpotsHost) && ValidHost(s.UdpSpotsHost) ? s.UdpSpotsHost
                   : (s.N1mmSpectrumEnabled && !IsLocal(s.N1mmSpectrumHost) && ValidHost(s.N1mmSpectrumHost)) ? s.N1mmSpectrumHost : null;
        // The remote host is the UDP spots host if it is valid and not local, otherwise the
        // spectrum host under the same conditions and only while the spectrum is on.
        if (s.TelnetLocalOnly && remote != null)
            list.Add(new Problem($"According to the address, N1MM+ is running on another computer ({remote}), but the Telnet spot server only accepts connections from this computer.",
                "Turn off category “4 Telnet spots”, field “Local only (127.0.0.1)” – or set the addresses to 127.0.0.1 if N1MM+ is running here."));
        return list;
    }

    /// <summary>
    /// What describes the mismatch; Fix names the category and field to change.
    /// </summary>
    public sealed record Problem(string What, string Fix);

    /// <summary>
    /// Builds the user message: a singular or plural heading, then one numbered entry per problem
    /// with its remedy, separated by blank lines.
    /// </summary>
    public static string Explain(IReadOnlyList<Problem> p) {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(p.Count == 1
            ? "N1MM+ mode is blocked – a setting does not match N1MM+:"
            : $"N1MM+ mode is blocked – {p.Count} settings do not match N1MM+:");
        sb.AppendLine();
        for (int i = 0; i < p.Count; i++) {
            sb.AppendLine($"{i + 1}. {p[i].What}");
            sb.AppendLine($"   Remedy: Setup → Settings …, {p[i].Fix}");
            sb.AppendLine();
        }
        sb.Append("After the settings are saved, ZB checks again; then the N1MM+ button is free again.");
        return sb.ToString();
    }
}
