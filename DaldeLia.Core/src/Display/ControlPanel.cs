using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeLia.Core.Display;

/// <summary>
/// Control window v0.99.5 — the right side of the control bar (design A.1).
///
/// The control window SHOWS and SETS the settings:
///   • 21 tiles in 11 columns × 2 rows. Column 10 (Start/Stop) is wide and two tile-heights tall.
///     Every tile with a menu has, besides its caption text, a chevron on its right at half height.
///   • Contrast variations change the caption color, toggle tiles are also filled.
///
/// model — a tile's data is fixed:
///   Key       — name of the control item.
///   Row, Col  — position in the grid; 0-based. Col 10 = Start/Stop.
///   Group     — which tiles belong together.
///   Caption   — initial label.
///   Old       — the OG_Application control that does the same (traceability).
///   RightClick — menu of the control, "–" if none.
///   RowSpan   — Start/Stop is 2 tile-heights tall, the others 1.
///   Chevron   — whether a tile with a menu shows its chevron. Default true; SCOPE has a menu
///               but no chevron.
///
/// Data + logic only, no WinForms: geometry, font scale, tile model, contrast numbers and the
/// text lines are pure functions.
/// </summary>
public static class ControlPanel
{
    /// <summary>2 rows × 11 columns on the right side of the control bar.</summary>
    public const int Columns = 11;
    /// <summary>
    /// The 11 × 2 grid has 22 cells, but Tiles holds 21 because STOP at column 10 takes both rows.
    /// </summary>
    public const int Rows    = 2;

    /// <summary>Lowest font scale that still fits (caption narrower or equal to tile minus margin; checked against scale 1).</summary>
    public const double MinFit = 0.7;

    /// <summary>WCAG AA minimum for normal text.</summary>
    public const double MinContrast = 4.5;

    /// <summary>Delay and display time of the tooltip — change it in ONE place (demand #4).</summary>
    public const int TipDelayMs = 2000;
    public const int TipShowMs  = 15000;

    // REC (demand 1 part 2): while local recording is active the REC value blinks — 1 Hz, 500 ms on,
    // 500 ms off; when not recording it shows REC steadily. Paint-driven: no timer of its own, whatever exists repaints.

    /// <summary>Caption of the REC value: blank in the off phase while recording, "REC" otherwise (demand 1 legend).</summary>
    public static string RecBlinkCaption(bool recording, long tickMs)
        => !recording || (tickMs / 500) % 2 == 0 ? "REC" : "";

    /// <summary>Control window font scale: choose 80–150 %, default 100, clamp outside the range.</summary>
    public const int FontPctMin     = 80;
    /// <summary>
    /// StepFontPct example: 145 clamps, then plus 10 gives 155, which clamps to 150. A stored 0
    /// becomes 100 first, then 110. Any positive dir counts as one step.
    /// </summary>
    public const int FontPctMax     = 150;
    public const int FontPctStep    = 10;
    public const int FontPctDefault = 100;

    /// <summary>The font scale stored in settings: 0 or garbage → the default, inside 80–150 %.</summary>
    public static int ClampFontPct(int pct)
        => pct <= 0 ? FontPctDefault : Math.Clamp(pct, FontPctMin, FontPctMax);

    /// <summary>Next font scale (demand #2 1673): chevron up → +10 %, down → −10 %; the setter clamps again.</summary>
    public static int StepFontPct(int pct, int dir)
        => ClampFontPct(ClampFontPct(pct) + Math.Sign(dir) * FontPctStep);

    /// <summary>Font sizes of caption, sub line and slider texts, and the smallest size that still fits.</summary>
    public const float CaptionPt = 10f;
    public const float SubPt     = 7.5f;
    public const float SliderPt  = 9f;
    public const float MinFitPt  = 7.5f;

    /// <summary>Reserve for the menu chevron at the right edge: 7 px narrow, 16 px slot.</summary>
    public const int ChevronSize = 7;
    /// <summary>
    /// ChevronRect repeats 7 and 6 as literals, so changing these constants alone does not move the
    /// drawn chevron.
    /// </summary>
    public const int ChevronMargin = 6;
    public const int ChevronHitW = 16;

    /// <summary>The chevron rectangle (demand #2 1673) at the right edge of the tile, sized by the font scale.</summary>
    public static (int x, int y, int w, int h) ChevronRect(int tileW, int tileH, double scale)
    {
        // The floors of 5, 3 and 2 px keep the chevron visible at small scales. At 50 % the width
        // would round to 4 and is raised to 5.
        int w  = Math.Max(5, (int)Math.Round(7 * scale));
        // Math.Round rounds ties to even, so at 100 % 4.5 becomes 4 and the chevron is 7 × 4 px.
        int h  = Math.Max(3, (int)Math.Round(4.5 * scale));
        int rt = Math.Max(2, (int)Math.Round(6 * scale));
        // Example: an 80 × 30 tile at 100 % gives x = 80 − 6 − 7 = 67 and y = (30 − 4) / 2 = 13.
        // The integer division drops an odd remainder.
        return (tileW - rt - w, (tileH - h) / 2, w, h);
    }

    /// <summary>Whether a tile-local point is inside the chevron hit area (width per font scale).</summary>
    public static bool HitsChevron(int tileW, int tileH, double scale, int x, int y)
    {
        // The hit area is never narrower than 10 px. At 100 % it is 16 px, so on an 80 px tile x =
        // 64..79 hits, which covers the drawn chevron at 67..73.
        int reach = Math.Max(10, (int)Math.Round(ChevronHitW * scale));
        // Coordinates are tile-local. The right and bottom edges are exclusive, and a point above
        // or below the tile never hits.
        return x >= tileW - reach && x < tileW && y >= 0 && y < tileH;
    }

    /// <summary>
    /// Fill treats only Transmitter differently; every other group gets the base fill.
    /// </summary>
    public enum Group
    {
        Source,        // SRC, BAND, PROP, KHZ
        Reception,     // AGC, NB, CLICK, TON
        Run,           // REC, START/STOP
        External,      // N1MM+
        Transmitter,   // TX/DETECT, VFO A/B, SPLIT, DX
        Decoder,       // VITERBI / CLASSIC
        Display        // SCOPE, LIST, EXPAND, CALLS, CALLS ONLY
    }

    /// <summary>
    /// One control tile. Col 10 is the wide START/STOP button over both rows.
    /// </summary>
    public sealed record Tile(
        string Key, int Row, int Col, Group Group, string Caption, string Old, string RightClick,
        int RowSpan = 1, bool Chevron = true)
    {
        /// <summary>The tile has a menu when the control carries a right-click target.</summary>
        public bool HasMenu => RightClick != "–";

        /// <summary>The chevron is drawn only on tiles that have a menu and do not opt out.</summary>
        public bool ShowChevron => HasMenu && Chevron;
    }

    /// <summary>The 21 demand tiles in 2 rows × 11 columns.</summary>
    public static readonly IReadOnlyList<Tile> Tiles = new[]
    {
        new Tile("SRC",   0,  0, Group.Source,      "RSP1+",     "_cbSource (source, device selection)", "–"),
        new Tile("BAND",  0,  1, Group.Source,      "80 m",      "_cbBand (Bar)",                        "–"),
        new Tile("PROP",  0,  2, Group.Source,      "PROP",      "_btnGlobe (Map)",                      "–"),
        new Tile("KHZ",   0,  3, Group.Source,      "3544,0",    "_numCenter (kHz) + _chkF10 (10 Hz)",   "automatic center (as before at the kHz box)"),
        new Tile("AGC",   0,  4, Group.Reception,   "AGC",       "_chkAgc (AGC)",                        "–"),
        new Tile("NB",    0,  5, Group.Reception,   "NB",        "_chkBlanker (NB)",                     "–"),
        new Tile("CLICK", 0,  6, Group.Reception,   "CLICK",     "_chkClicks (Click)",                   "–"),
        new Tile("SPKR",  0,  7, Group.Reception,   "TON",       "_chkMonitor (Ton)",                    "Audio mode (menu as before)"),
        new Tile("REC",   0,  8, Group.Run,         "REC",       "_chkRec (Aufn.)",                      "–"),
        new Tile("N1MM",  0,  9, Group.External,    "N1MM+",     "_chkN1mm (N1MM+)",                     "N1MM+ settings (Setup 4a2)"),
        new Tile("STOP",  0, 10, Group.Run,        "START",    "_btnStart (Start/Stop)",               "–", RowSpan: 2),
        new Tile("TX",    1,  0, Group.Transmitter, "TX/DETECT", "_chkTx (TX-Erk.)",                     "–"),
        new Tile("VFO",   1,  1, Group.Transmitter, "VFO A",     "_chkAB (VFO A/B)",                     "–"),
        new Tile("SPLIT", 1,  2, Group.Transmitter, "SPLIT",     "_chkSplit (Split)",                    "–"),
        new Tile("DX",    1,  3, Group.Transmitter, "DX",        "_chkDx (DX)",                          "–"),
        new Tile("DEC",   1,  4, Group.Decoder,     "VITERBI",   "_chkDecoder (Classic/Viterbi)",        "–"),
        // The bar-scope view has its own SCOPE tile; it has a menu but shows no chevron.
        new Tile("SCOPE", 1,  5, Group.Display,     "SCOPE",     "_chkScope (Scope)",                    "Bar-scope view (spectrum + waterfall, waterfall only, spectrum only)", Chevron: false),
        new Tile("LIST",  1,  6, Group.Display,     "LIST",      "_chkTable (List)",                     "–"),
        new Tile("TXT",   1,  7, Group.Display,     "EXPAND",    "_chkTxt (Txt)",                        "–"),
        new Tile("CALLS", 1,  8, Group.Display,     "CALLS",     "_chkCalls (Rufz.)",                    "–"),
        new Tile("CONLY", 1,  9, Group.Display,     "CALLS ONLY","_chkOnlyCalls (Calls only)",           "–"),
    };

    /// <summary>All captions a tile can ever carry — for contrast checks (logic-test row 12).</summary>
    public static readonly string[] AllCaptions =
    {
        "SOUND", "SDR-IQ", "RTL-SDR", "RSP1+", "SOFTROCK", "160 m", "60 m", "2200 m", "14.025,0",
        "PROP", "AGC", "NB", "CLICK", "TON", "REC", "START", "STOP", "WAIT", "RUN", "CLOSE",
        "N1MM+", "TX/DETECT", "VFO A", "VFO B", "SPLIT", "DX", "VITERBI", "CLASSIC",
        "SCOPE", "LIST", "EXPAND", "CALLS", "CALLS ONLY"
    };

    /// <summary>Whether a tile carries a sub line: only KHZ and DEC do.</summary>
    public static bool HasSub(string key) => key == "KHZ" || key == "DEC";

    /// <summary>Sub line texts (demand final-1 6): "kHz" under the KHZ tile and "Decoder" under the DEC tile.</summary>
    public static readonly string[] AllSubs = { "kHz", "Decoder" };

    /// <summary>The widest captions (logic-test row 15).</summary>
    public static readonly string[] WideCaptions = { "N1MM+", "CALLS ONLY" };

    /// <summary>Core captions; the widest of them decide the tile width.</summary>
    public static readonly string[] BaseCaptions =
        { "SDR-IQ", "RSP1+", "SOUND", "160 m", "14.025,0", "PROP", "CLICK", "TON", "START", "N1MM+", "VFO A", "SPLIT", "VITERBI", "SCOPE", "CALLS" };

    /// <summary>Core subs are "kHz" and the fixed "Decoder".</summary>
    public static readonly string[] BaseSubs = { "kHz", "Decoder" };

    /// <summary>Slider texts of the control window (13).</summary>
    public static readonly string[] SliderBaseTexts =
        { "off", "−44", "−10", "MAX", "400", "AGC", "49,6", "Tone", "IF", "HF", "RTL", "SNR", "Dec." };

    /// <summary>Slider texts of the control window (18).</summary>
    public static readonly string[] SliderAllTexts =
        { "off", "mute", "−40 dB", "+6 dB", "−59", "AGC", "49,6", "−30", "−10", "MAX", "400", "Tone", "IF", "HF", "In", "RTL", "SNR", "Dec." };

    // --- colors (design A.1: fixed control dimensions) ---

    /// <summary>Bar color of the control window: the control bar anthracite.</summary>
    public static readonly (int R, int G, int B) Back     = StyleA2.Bar;
    public static readonly (int R, int G, int B) MenuBack = StyleA2.Bar;
    public static readonly (int R, int G, int B) Border   = StyleA2.Edge;

    /// <summary>Mark of an on state (demand #1671): a frame in the edge color instead of a fill.</summary>
    public static readonly (int R, int G, int B) OnBorder = StyleA2.Edge;

    /// <summary>Fills (demand #1671): the operation red comes from StyleA1.</summary>
    public static readonly (int R, int G, int B) RunFill    = StyleA1.StopFill;
    public static readonly (int R, int G, int B) RunBorder  = StyleA1.StartEdge(StyleA1.StopFill);
    public static readonly (int R, int G, int B) TextOff    = StyleA1.Text;
    /// <summary>
    /// On and off captions share one color; the on state is marked by OnBorder instead.
    /// </summary>
    public static readonly (int R, int G, int B) TextOn     = StyleA1.Text;
    public static readonly (int R, int G, int B) SubText    = StyleA1.Text2;
    public static readonly (int R, int G, int B) TextNa     = StyleA2.TextNa;
    public static readonly (int R, int G, int B) RecFill    = StyleA1.Base;
    public static readonly (int R, int G, int B) FallbackFill = StyleA1.FallbackFill;
    public static readonly (int R, int G, int B) WaitFill     = StyleA1.WaitFill;
    public static readonly (int R, int G, int B) Live       = StyleA1.Text2;
    public static readonly (int R, int G, int B) Value      = StyleA1.SliderValue;
    public static readonly (int R, int G, int B) Chevron    = StyleA2.Text2;
    public static readonly (int R, int G, int B) StartFill  = StyleA1.StartFill;
    public static readonly (int R, int G, int B) StopFill   = StyleA1.StopFill;
    public static readonly (int R, int G, int B) StartStopBorder = StyleA1.StartEdge(StyleA1.StartFill);

    /// <summary>Fill of a tile: the transmitter group has its own fill, all others the base fill.</summary>
    public static (int R, int G, int B) Fill(Group g)
        => g == Group.Transmitter ? StyleA1.TxFill : StyleA1.Base;

    /// <summary>Unavailable settings warning (demand #3): dark red background, white text.</summary>
    public static readonly (int R, int G, int B) WarnBack    = new(140, 0, 0);
    public static readonly (int R, int G, int B) WarnFore    = new(255, 255, 255);
    public static readonly (int R, int G, int B) WarnText    = StyleA1.StatusWarn;
    /// <summary>
    /// Checked against StatusBack in ContrastPairs, so a change here must still reach MinContrast.
    /// </summary>
    public static readonly (int R, int G, int B) WarnTextMild = new(184, 166, 128);
    public static readonly (int R, int G, int B) StatusBack  = StyleA1.Status;

    /// <summary>Gray hint text (demand 1607); 90/90/90 gray on light colors.</summary>
    public static readonly (int R, int G, int B) HintGray = new(90, 90, 90);

    /// <summary>Geometry of the control window for one font scale: tile sizes, gaps and margins, the
    /// slider area, the overall size and the two wide columns (9 and 10).</summary>
    public sealed record Geometry(
        int TileW, int TileH, int Gap, int Margin,
        int SliderColW, int SliderX, int SliderW,
        int Width, int Height, int WideW, int StartW,
        double S, int MarginY, int SliderInset)
    {
        /// <summary>Left edge of a column.</summary>
        public int ColX(int col) => StyleA1.ColX(col, S, TileW, WideW);

        /// <summary>Width of a column (demand #5): 10 = START/STOP, 9 = wide, all others standard.</summary>
        public int ColW(int col) => col == 10 ? StartW : col == 9 ? WideW : TileW;

        /// <summary>The tile rectangle (x, y, w, h) at row/col; RowSpan 2 grows downward over both rows.</summary>
        public (int x, int y, int w, int h) TileRect(int row, int col, int rowSpan = 1)
        {
            // A rowSpan of 0 or below is treated as 1. Example: TileH 28, Gap 3, span 2 gives 59
            // px, so the tall tile ends where row 1 ends (5 + 59 = 36 + 28).
            int h = rowSpan > 1 ? rowSpan * TileH + (rowSpan - 1) * Gap : TileH;
            return (ColX(col), MarginY + row * (TileH + Gap), ColW(col), h);
        }

        /// <summary>
        /// Passing RowSpan here is what gives STOP its height over both rows.
        /// </summary>
        public (int x, int y, int w, int h) TileRect(Tile t) => TileRect(t.Row, t.Col, t.RowSpan);

        /// <summary>Slider area (demand 8): at SliderX with a SliderW width and SliderInset padding top and bottom.</summary>
        public (int x, int y, int w, int h) SliderRect => (SliderX, SliderInset, SliderW, Height - 2 * SliderInset);
    }

    /// <summary>
    /// Computes the geometry for one font scale (demand #8 + #15): tiles as wide as their caption
    /// needs, the wide column and START/STOP wider by their margins. TileH takes the caption and
    /// two-line heights into account.
    /// </summary>
    public static Geometry Compute(double s, int maxCaptionW, int captionH, int subH,
                                   int maxSliderTextW, int sliderCount = 4, int twoLineH = 0)
    {
        int px(double v) => (int)Math.Round(v * s);
        // px rounds to nearest, with ties going to the even value, so at 125 % px(5) is
        // round(6.25) = 6. Example at 100 % with the widest caption 70 px: tile width = max(68,
        // 75) = 75.
        int wide  = Math.Max(px(68), maxCaptionW + px(5));   // standard tile: widest caption + margin
        // Tile height: at least 28 px at 100 %, the one-line caption plus margin, or the two-line height.
        int tileH = Math.Max(px(28), Math.Max(captionH + px(4), twoLineH - px(1)));
        // startW becomes Geometry.WideW (column 9) and stopW becomes Geometry.StartW (column 10);
        // keep the constructor order below in step. Example at 100 % with a 75 px tile: startW =
        // max(96, 87) = 96.
        int startW = Math.Max(px(96), wide + px(12));        // wide column: tile width + margin
        // Example at 100 % with a 75 px tile: stopW = max(84, 91) = 91 for START/STOP.
        int stopW  = Math.Max(px(84), wide + px(16));        // START/STOP (demand 11): tile width + wider margins
        // At 100 % these are 3, 4, 5 and 2 px.
        int gap = px(3), margin = px(4), mY = px(5), sliderInset = px(2);
        // Slider column (demand 2): fitted to the longest one-line slider caption, one slot per slider.
        int sliderColW = Math.Max(px(43), maxSliderTextW + px(6));
        // At 100 % with four 43 px slots, 4 × 43 + 4 is exactly the 176 floor, so the floor only
        // acts when fewer or narrower slots are asked for.
        int sliderW    = Math.Max(px(176), sliderCount * sliderColW + px(4));
        // Compute passes (wide, startW) to StyleA1.ColX in the same order as Geometry.ColX does,
        // so column 10's left edge agrees in both places.
        int sliderX = StyleA1.ColX(10, s, wide, startW) + stopW + px(5);    // slider area right of START/STOP
        // Width ends at START/STOP's right edge plus the margin; SliderW is not added to it.
        int width   = StyleA1.ColX(10, s, wide, startW) + stopW + margin;   // control bar ends with the right inner margin
        // Example: mY 5 and TileH 29 give 5 + 58 + 3 + 5 = 71. SliderRect takes this Height minus
        // twice the inset.
        int height  = mY + 2 * tileH + gap + mY; // two tile rows
        return new Geometry(wide, tileH, gap, margin, sliderColW, sliderX, sliderW, width, height, startW, stopW, s, mY, sliderInset);
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Unknown names are upper-cased invariantly, and null or
    /// empty gives "SOURCE".
    /// </summary>
    public static string SourceCaption(string source) => source switch
    {
        "Sound card" => "SOUND",
        "RSP1(x)"    => "RSP1+",
        "Softrock"   => "SOFTROCK",
        _            => string.IsNullOrEmpty(source) ? "SOURCE" : source.ToUpperInvariant()
    };

    /// <summary>
    /// Slider aid lines (demand M #1672): maps a short german head ("Ton", "ZF", "Eing.", "Dek.")
    /// to its english head; other heads stay as they are.
    /// </summary>
    public static string HeadText(string head) => head switch
    {
        "Ton"    => "Tone",
        "ZF"     => "IF",
        "Eing."  => "In",
        "Dek."   => "Dec.",
        _        => head
    };

    /// <summary>Splits a one-line caption into its head and trailing value (SplitCaption tests).</summary>
    public static (string Head, string Value) SplitCaption(string text, string defaultHead)
    {
        // A null text is treated as empty, and the surrounding spaces are removed before matching.
        text = (text ?? "").Trim();
        // A head only matches when a space follows it, so a bare "IF" is not split and comes back
        // whole as the value. Matching is ordinal and case-sensitive. Example: "ZF 49,6" gives
        // ("IF", "49,6").
        foreach (var head in new[] { "Tone", "Ton", "IF", "ZF", "HF", "In", "Eing.", "RTL", "SNR", "Dec.", "Dek." })
            if (text.StartsWith(head + " ", StringComparison.Ordinal))
                return (HeadText(head), text[(head.Length + 1)..].Trim());
        // Without a known head the whole text becomes the value under defaultHead. Only the two
        // receive words map to "–".
        return text == "Receive" || text == "Receipt" ? (defaultHead, "–") : (defaultHead, text);
    }

    /// <summary>First live line: decoder level, sieve, tuning level, UTC (logic-test row 13).</summary>
    public static string LiveText(double? load, double sieveDb, int level, DateTime utc)
    {
        // load is a fraction, so 0.42 shows as "Decoder 42 %".
        string dec = load is not null ? $"Decoder {100 * load.Value:F0} %" : "Decoder –";
        // The sieve and level parts appear only when load is known. NaN, zero or a negative sieve
        // reads "sieve off".
        string sieve = load is null ? "" : double.IsNaN(sieveDb) || sieveDb <= 0
            ? " · sieve off" : $" · sieve ≥ {sieveDb:F0} dB";
        // A level of zero or below is left out.
        string lvl = load is not null && level > 0 ? $" · level {level}" : "";
        // UTC is always appended, and utc is formatted as passed without conversion. Example:
        // "Decoder 42 % · sieve ≥ 12 dB · level 3 · UTC 14:05", or "Decoder – · UTC 14:05" without
        // load.
        return $"{dec}{sieve}{lvl} · UTC {utc:HH:mm}";
    }

    /// <summary>WCAG 2.x relative luminance of a color (logic-test row 12).</summary>
    public static double RelativeLuminance((int R, int G, int B) c)
    {
        // This applies the sRGB linearisation per channel. Example: a channel of 90 gives about
        // 0.102, and 240 gives about 0.872.
        static double F(int v) { double x = v / 255.0; return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        return 0.2126 * F(c.R) + 0.7152 * F(c.G) + 0.0722 * F(c.B);
    }

    /// <summary>WCAG 2.x contrast ratio between two colors (logic-test row 12).</summary>
    public static double Contrast((int R, int G, int B) a, (int R, int G, int B) b)
    {
        double la = RelativeLuminance(a), lb = RelativeLuminance(b);
        // The result does not depend on argument order and lies in 1..21, with black on white at
        // 1.05 / 0.05 = 21. Example: gray 90 on white is 1.05 / 0.152 ≈ 6.9, and on 240 gray about
        // 6.05. Both pass MinContrast.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>The same color diluted toward black: each channel at 3/4.</summary>
    public static (int R, int G, int B) DimFill((int R, int G, int B) c)
        => (c.R * 3 / 4, c.G * 3 / 4, c.B * 3 / 4);

    /// <summary>Foreground/background pairs for the contrast logic-test: caption on fill, value on field, etc.</summary>
    public static IReadOnlyList<(string NameKey, (int R, int G, int B) A, (int R, int G, int B) B)> ContrastPairs()
        => StyleA1.ContrastPairs().Concat(new[]
        {
            ("Warning white on dark red", WarnFore, WarnBack),
            ("Note muted orange on the status bar", WarnText, StatusBack),
            ("Note mild on the status bar", WarnTextMild, StatusBack),
            // Demand 1607: the gray hint must pass on white and on the light window color.
            ("ESC hint gray on white", HintGray, (255, 255, 255)),
            ("ESC hint gray on window", HintGray, (240, 240, 240)),
        }).ToList();
}
