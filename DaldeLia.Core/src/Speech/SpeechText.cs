using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Spots;

namespace DaldeLia.Core.Speech;

public static class SpeechText
{
    public const string NoValue = "no value";
    public const string MutedText = "speech muted";
    public const string UnmutedText = "speech on";
    public const int GroupPauseMs = 300;      // before another callsign part / "slash" / frequency group
    public const int LetterPauseMs = 220;     // letter before next letter in a callsign
    public const string AmText = "A M";
    public const string VfoWord = "VFO";
    public const int VfoLetterPauseMs = 250;  // VFO word to the VFO letter

    public static readonly string[] Digit =
        { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine" };

    public static readonly string[] Icao =
        { "Alfa", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliett",
          "Kilo", "Lima", "Mike", "November", "Oscar", "Papa", "Quebec", "Romeo", "Sierra", "Tango",
          "Uniform", "Victor", "Whiskey", "X-ray", "Yankee", "Zulu" };

    /// <summary>
    /// Every char must be an ASCII digit, which KhzParts yields for positive hz.
    /// </summary>
    static string Digits(string ds) => string.Join(" ", ds.Select(c => Digit[c - '0']));

    /// <summary>Frequency rounded to the kHz display step, as kHz whole part + decimals string.</summary>
    public static (long Khz, string Dec) KhzParts(long hz, bool tenHz)
    {
        // Rounding can carry into kHz: 14025999 Hz with tenHz is 1402600 steps, 14026 kHz, "00";
        // without it 14025347 Hz is 140253 steps, 14025 kHz, "3".
        long step = tenHz ? 10 : 100;            // kHz display: 0.01 kHz steps, then 0.1
        // Halves round up: 14025345 Hz gives 1402535 steps.
        long steps = (long)Math.Round(hz / (double)step, MidpointRounding.AwayFromZero);
        long khz = steps * step / 1000;
        long centi = steps * step % 1000;
        long dec = centi / step;                 // integer kHz part + the hundredths (or tenths) digits
        return (khz, dec.ToString(tenHz ? "00" : "0", CultureInfo.InvariantCulture));
    }

    public static string FrequencyWords(long hz, bool tenHz)
    {
        var (khz, dec) = KhzParts(hz, tenHz);
        return NumberEn.Cardinal(khz) + " point " + Digits(dec);
    }

    /// <summary>F2: frequency in kHz; explicit "no value" when the VFO read failed, never silence.</summary>
    public static SpeechUtterance FrequencyFull(long? hz, bool tenHz) =>
        hz is > 0 ? SpeechUtterance.One(FrequencyWords(hz.Value, tenHz))
                  : SpeechUtterance.Of(GroupPauseMs, "frequency", NoValue);

    /// <summary>F3: only the last two kHz digits and the decimals; "no value" when the VFO read failed.</summary>
    public static SpeechUtterance FrequencyShort(long? hz, bool tenHz)
    {
        if (hz is not > 0)
            return SpeechUtterance.Of(GroupPauseMs, "frequency", NoValue);
        var (khz, dec) = KhzParts(hz.Value, tenHz);
        // Keeps the last two kHz digits: 14025 kHz gives 25.
        return SpeechUtterance.One(NumberEn.Cardinal(khz % 100) + " point " + Digits(dec));
    }

    public static SpeechUtterance Mode(RigOpMode m) => m switch
    {
        RigOpMode.CW => SpeechUtterance.One("CW"),
        RigOpMode.CWR => SpeechUtterance.One("CW R"),
        RigOpMode.USB => SpeechUtterance.One("USB"),
        RigOpMode.LSB => SpeechUtterance.One("LSB"),
        RigOpMode.AM => SpeechUtterance.One(AmText),
        RigOpMode.FM => SpeechUtterance.One("FM"),
        RigOpMode.RTTY => SpeechUtterance.One("RTTY"),
        RigOpMode.Data => SpeechUtterance.One("data"),
        _ => SpeechUtterance.Of(GroupPauseMs, "mode", NoValue),
    };

    /// <summary>F6: VFO letter and split state; with split on, "TX", the other VFO letter
    /// (when the VFO is A or B) and the TX frequency.</summary>
    public static SpeechUtterance VfoSplit(char? vfo, bool split, long? txHz, bool tenHz)
    {
        var parts = new List<string>();
        var pauses = new List<int>();
        // Each pause precedes the part it is added with, so pauses stay one shorter than parts.
        void Add(string t, int pauseBefore) { if (parts.Count > 0) pauses.Add(pauseBefore); parts.Add(t); }
        Add(VfoWord, GroupPauseMs);
        Add(vfo is { } letter ? letter.ToString() : "unknown", VfoLetterPauseMs);
        Add("Split", GroupPauseMs);
        Add(split ? "on" : "off", GroupPauseMs);
        if (split)
        {
            Add("TX", GroupPauseMs);
            // Other letters skip the "VFO x" pair.
            if (vfo is 'A' or 'B')                                    // which side keeps TX under split
            {
                Add(VfoWord, GroupPauseMs);
                Add((vfo == 'A' ? "B" : "A"), VfoLetterPauseMs);
            }
            // Under split the TX part is always spoken, "no value" when its read failed.
            Add(txHz is > 0 ? FrequencyWords(txHz.Value, tenHz) : NoValue, GroupPauseMs);
        }
        return new SpeechUtterance(parts, pauses);
    }

    /// <summary>"VFO, no value": the read failure for the VFO announcement.</summary>
    public static SpeechUtterance VfoNoValue() => SpeechUtterance.Of(GroupPauseMs, VfoWord, NoValue);

    /// <summary>F7: S units from dB relative to S9 (6 dB per S unit, above S9 "S nine plus N");
    /// the other branch reads the SNR in decibels.</summary>
    public static SpeechUtterance Signal(bool sMeter, double valueDb)
    {
        if (!double.IsFinite(valueDb))
            return SpeechUtterance.Of(GroupPauseMs, sMeter ? "S-meter" : "SNR", NoValue);
        if (sMeter)
        {
            // Over S9 needs more than 0.5 dB: 12.4 dB gives plus twelve, 0.4 dB reads S nine.
            if (valueDb > 0.5)
                return SpeechUtterance.One("S nine plus " + NumberEn.Cardinal((long)Math.Round(valueDb)));
            // Math.Round here is to even: -18 dB gives 6, -3 dB gives 8.5 and so 8; -60 dB gives
            // -1, clamped to 0.
            int s = (int)Math.Clamp(Math.Round(9 + valueDb / 6.0), 0, 9);
            return SpeechUtterance.One("S " + NumberEn.Cardinal(s));
        }
        // Halves round away from zero here: 12.5 dB gives 13.
        long rounded = (long)Math.Round(valueDb, MidpointRounding.AwayFromZero);
        return SpeechUtterance.Of(GroupPauseMs, "SNR", NumberEn.Cardinal(rounded) + " decibels");
    }

    /// <summary>
    /// Expects uppercase A-Z and digits; any other char adds nothing, and Replace/Trim tidy the gap
    /// a single one leaves.
    /// </summary>
    static string SpellGroup(string s) => string.Join(" ", s.Select(ch =>
        ch >= 'A' && ch <= 'Z' ? Icao[ch - 'A']
        : ch >= '0' && ch <= '9' ? Digit[ch - '0']
        : ""))
        .Replace("  ", " ").Trim();

    /// <summary>F8: callsign in the ICAO alphabet, spelled in parts with a group pause between;
    /// parts before the main callsign are read with "slash", known suffixes (P, M, MM, AM) as words.</summary>
    public static SpeechUtterance CallIcao(string call)
    {
        // Null reads as empty; only ASCII A-Z, digits and '/' are kept, so "dl1abc/p" becomes
        // "DL1ABC/P".
        var norm = new string((call ?? "").Trim().ToUpperInvariant()
            .Where(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch) || ch == '/').ToArray());
        var parts = norm.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return SpeechUtterance.One("no callsign selected");
        int pfx = 0;                              // main callsign part: letters and digits, longest wins
        for (int i = 0; i < parts.Length; i++)
        {
            bool digEs = parts[i].Any(char.IsDigit) && parts[i].Any(char.IsLetter);
            bool digPfx = parts[pfx].Any(char.IsDigit) && parts[pfx].Any(char.IsLetter);
            // A part with letters and digits beats one without; among equals the longer wins and
            // ties keep the earlier. "EA8/DL1ABC" picks DL1ABC.
            if ((digEs && (!digPfx || parts[i].Length > parts[pfx].Length))
                || (!digPfx && !digEs && parts[i].Length > parts[pfx].Length))
                pfx = i;
        }

        var spoken = new List<string>();
        var pauses = new List<int>();
        void Add(string t, int pauseBefore) { if (spoken.Count > 0) pauses.Add(pauseBefore); spoken.Add(t); }
        for (int i = 0; i < pfx; i++)
        {
            Add(SpellGroup(parts[i]), GroupPauseMs);
            Add("slash", GroupPauseMs);
        }
        var core = parts[pfx];
        // "G4ABC" becomes "Golf four", then Alfa, Bravo, Charlie, with a group pause before Alfa
        // and letter pauses after.
        int cut = core.LastIndexOfAny("0123456789".ToCharArray());
        if (cut >= 0)                              // prefix up to the last digit as one group, then the letters
        {
            Add(SpellGroup(core[..(cut + 1)]), GroupPauseMs);
            bool first = true;
            foreach (var ch in core[(cut + 1)..])
            {
                Add(SpellGroup(ch.ToString()), first ? GroupPauseMs : LetterPauseMs);
                first = false;
            }
        }
        else
            foreach (var ch in core)
                Add(SpellGroup(ch.ToString()), LetterPauseMs);
        for (int i = pfx + 1; i < parts.Length; i++)    // P (=portable), M, MM, AM
        {
            var span = parts[i] switch
            {
                "P" => "portable",
                "M" => "mobile",
                "MM" => "maritime mobile",
                "AM" => "aeronautical mobile",
                _ => null,
            };
            // Unknown suffixes are spelled after "slash".
            if (span is null) { Add("slash", GroupPauseMs); Add(SpellGroup(parts[i]), GroupPauseMs); }
            else Add(span, GroupPauseMs);
        }
        return new SpeechUtterance(spoken, pauses);
    }

    // --- F8: country / bearing / distance ---
    public static long RoundKm(double km) =>
        km < 1000 ? (long)Math.Round(km / 10) * 10                 // rounded to 10 km under 1000
                  : (long)Math.Round(km / 100) * 100;              // rounded to 100 km above

    /// <summary>Country of the callsign, bearing and distance from the home location.</summary>
    public static SpeechUtterance CountryBearing(string call, string country, (double lat, double lon)? me, (double lat, double lon)? there)
    {
        if (string.IsNullOrWhiteSpace(call))
            return SpeechUtterance.One("no callsign selected");
        // A missing country or station position is reported before the home location is checked.
        if (string.IsNullOrWhiteSpace(country) || there is null)
            return SpeechUtterance.One("country unknown");
        string name = CountryNamesDe.Of(country);
        if (me is null)
            return SpeechUtterance.Of(GroupPauseMs, name, "no home locator");
        double brg = Bearing(me.Value.lat, me.Value.lon, there.Value.lat, there.Value.lon);
        double km = DistanceKm(me.Value.lat, me.Value.lon, there.Value.lat, there.Value.lon);
        // 359.6 degrees rounds to 360, which the modulo turns into 0.
        long deg = (long)Math.Round(brg) % 360;
        // RoundKm rounds halves to even: 845 km gives 840, 1250 km gives 1200.
        return SpeechUtterance.Of(GroupPauseMs, name,
            "bearing " + NumberEn.Before(deg) + " degrees",
            "about " + NumberEn.Cardinal(RoundKm(km)) + " kilometers");
    }

    // --- UTC time (hours and minutes) ---
    public static SpeechUtterance UtcTime(DateTime utc)
    {
        // 14:00 is the hour plus "hundred"; 09:05 is nine, "oh", five; the hour never gets a
        // leading "oh".
        string hm = utc.Minute == 0
            ? NumberEn.Cardinal(utc.Hour) + " hundred"
            : NumberEn.Cardinal(utc.Hour) + " " + (utc.Minute < 10 ? "oh " + NumberEn.Cardinal(utc.Minute) : NumberEn.Cardinal(utc.Minute));
        return SpeechUtterance.Of(GroupPauseMs, hm, "UTC");
    }

    // --- pure math ---
    public static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        // Initial great-circle bearing, clockwise from north; atan2's -180..180 is mapped to
        // 0..360. From 0,0 to 0,10: y = sin 10°, x = 0, so 90.
        double p1 = lat1 * Math.PI / 180, p2 = lat2 * Math.PI / 180;
        double dl = (lon2 - lon1) * Math.PI / 180;
        double y = Math.Sin(dl) * Math.Cos(p2);
        double x = Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dl);
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    /// <summary>Distance in km.</summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2) =>
        Cty.DistanceKm(lat1, lon1, lat2, lon2);
}
