using System.Linq;
using System.Text;
using DaldeLia.Core.Host;
using static DaldeLia.Core.Display.StyleA1;

// Style A², second generation: boxed tiles, segmented meters
namespace DaldeLia.Core.Display;

/// <summary>
/// Dark console theme with boxed tiles and fader blocks: layout constants
/// of the tiles and blocks, and the color set that the contrast test checks.
/// </summary>
public static class StyleA2
{
    // --- Tile design ---

    /// <summary>Lamp marker on the left edge: 3 px high, with 7 px inset.</summary>
    public const int LampH = 3;
    public const int LampInset = 7;
    /// <summary>Color stripe at the lower edge: 2 px high, with 5 px inset.</summary>
    public const int AccentH = 2;
    public const int AccentInset = 5;
    /// <summary>The stripe starts this many pixels above the lower edge.</summary>
    public const int AccentTop = 2;

    // --- Boxed blocks, segmented level meters, frame ---

    /// <summary>Remaining grip strip above the block (Windows moving aid).</summary>
    public const int GripH = 18;
    /// <summary>Distance of the block rim from the panel left and right.</summary>
    public const int BlockPad = 10;
    /// <summary>Gap next to the meter pane.</summary>
    public const int MeterGap = 10;
    /// <summary>Minimum width of a fader column.</summary>
    public const int FaderColW = 72;
    /// <summary>Bottom rim: the frame stops 4 px above the window bottom edge.</summary>
    public const int BlockBottom = 4;
    /// <summary>Extra height of the block under the bar.</summary>
    public const int FaderExtra = 16;
    /// <summary>Channel of the fader: visible width (4 px); cap width (22 px) and cap height (12 px).</summary>
    public const int SlotW = 4;
    public const int CapW = 22;
    public const int CapH = 12;
    /// <summary>Top and bottom inset of the fader travel.</summary>
    public const int TrackTop = 28;
    public const int TrackBottom = 26;

    // --- Colors ---

    public static (int R, int G, int B) Hex(string h) => StyleA1.Hex(h);
    /// <summary>
    /// Linear blend per channel from a (t = 0) to b (t = 1). The cast truncates, so 40 + (140 − 40)
    /// × 0.1 gives 50, but 100 + (45 − 100) × 0.1 = 94.5 gives 94. t is not clamped, so values
    /// outside 0…1 leave the span between a and b.
    /// </summary>
    public static (int, int, int) Mix((int, int, int) a, (int, int, int) b, double t) =>
        ((int)(a.Item1 + (b.Item1 - a.Item1) * t),
         (int)(a.Item2 + (b.Item2 - a.Item2) * t),
         (int)(a.Item3 + (b.Item3 - a.Item3) * t));

    /// <summary>
    /// PanelColors and ContrastPairs are built from these fields and from Fill, so changing a value
    /// here changes the color set they report.
    /// </summary>
    public static readonly (int R, int G, int B) Bar = Hex("121E22");
    public static readonly (int R, int G, int B) Base = Hex("28383C");
    public static readonly (int R, int G, int B) BaseOn = Hex("324448");
    public static readonly (int R, int G, int B) Edge = Hex("3E5256");
    public static readonly (int R, int G, int B) Text = Hex("E0D8C6");
    public static readonly (int R, int G, int B) Text2 = Hex("9C9686");
    public static readonly (int R, int G, int B) SubOnTile = Hex("B0AA9A");
    public static readonly (int R, int G, int B) Gold = Hex("E3C35A");
    public static readonly (int R, int G, int B) DecEdge = (110, 95, 48);
    public static readonly (int R, int G, int B) AccSrc = Hex("488C8A");
    public static readonly (int R, int G, int B) AccRx = Hex("608C7A");
    public static readonly (int R, int G, int B) AccProp = Hex("C49456");
    public static readonly (int R, int G, int B) AccView = Hex("708AA8");
    public static readonly (int R, int G, int B) LampOn = Hex("5CC46A");
    public static readonly (int R, int G, int B) LampOff = Hex("2A3A34");
    public static readonly (int R, int G, int B) LampNa = Hex("5A5A58");
    /// <summary>
    /// The recording lamp colors and the fallback fill come from StyleA1, so both styles show the
    /// same values there.
    /// </summary>
    public static readonly (int R, int G, int B) RecLampOn = StyleA1.RecLampOn;
    public static readonly (int R, int G, int B) RecLampOff = StyleA1.RecLampOff;
    public static readonly (int R, int G, int B) TextNa = Hex("9A9C94");
    public static readonly (int R, int G, int B) FallbackFill = StyleA1.FallbackFill;
    public static readonly (int R, int G, int B) Menu = Hex("D2CAB8");
    public static readonly (int R, int G, int B) MenuDisabled = (112, 116, 108);
    public static readonly (int R, int G, int B) MenuHover = Hex("22343A");
    public static readonly (int R, int G, int B) MenuLine = Hex("1E3034");
    public static readonly (int R, int G, int B) Freq = Hex("D8CFB8");
    public static readonly (int R, int G, int B) BlockCase = (28, 42, 46);
    public static readonly (int R, int G, int B) BlockEdge = (70, 92, 94);
    public static readonly (int R, int G, int B) Grip = (44, 57, 60);
    public static readonly (int R, int G, int B) Slot = (8, 12, 14);
    public static readonly (int R, int G, int B) SlotRim = (36, 44, 46);
    public static readonly (int R, int G, int B) Cap = (38, 40, 42);
    public static readonly (int R, int G, int B) CapEdge = (70, 72, 74);
    public static readonly (int R, int G, int B) CapMark = (198, 194, 184);
    public static readonly (int R, int G, int B) TickMajor = (170, 164, 150);
    public static readonly (int R, int G, int B) TickMinor = (108, 106, 96);
    public static readonly (int R, int G, int B) ScaleText = (168, 162, 148);

    /// <summary>
    /// Width of the panel: the tile columns (<see cref="StyleA1.ColX"/>), the
    /// scale width and a scaled 4 px rim.
    /// </summary>
    public static int PanelWidth(double s = 1, int tw = 68, int ww = 96, int sw = 84) =>
        StyleA1.ColX(10, s, tw, ww) + sw + (int)Math.Round(4 * s);

    /// <summary>Tiles with a lamp (ON is lit).</summary>
    public static HashSet<string> LampKeys => StyleA1.LampKeys;
    /// <summary>Tiles without a lamp.</summary>
    public static HashSet<string> NoLampKeys => StyleA1.NoLampKeys;

    /// <summary>Returns whether the tile shows a lamp.</summary>
    public static bool HasLamp(string key) => LampKeys.Contains(key);

    /// <summary>
    /// Color of the lamp on the tile's left edge, or <c>null</c> without lamp.
    /// ON lit, OFF dark, unavailable gray (setting is not applicable).
    /// </summary>
    public static (int R, int G, int B)? Lamp(string key, bool on, bool available) =>
        !HasLamp(key) ? null : !available ? LampNa : on ? LampOn : LampOff;

    /// <summary>RX lamp while recording.</summary>
    public static (int R, int G, int B)? RecLamp(bool recording, long tickMs) =>
        StyleA1.RecLamp(recording, tickMs);

    /// <summary>
    /// Accent of the tile by its key
    /// (tuning/source teal, audio/RX sage, propagation copper, view cool blue,
    /// decoder gold), or <c>null</c> for tiles without accent.
    /// </summary>
    public static (int R, int G, int B)? Accent(string key) => key switch
    {
        "SRC" or "KHZ" or "VFO" or "BAND" => AccSrc,
        "AGC" or "SPKR" or "NB" or "CLICK" => AccRx,
        "PROP" => AccProp,
        "TXT" or "LIST" or "SCOPE" or "CALLS" => AccView,
        "DEC" => Gold,
        _ => null
    };

    /// <summary>
    /// Background fill of a tile: the base color (lighter when a lamp tile is
    /// ON) tinted with the tile's accent. The decoder tile keeps the base color.
    /// </summary>
    public static (int R, int G, int B) Fill(string key, bool on)
    {
        // A lamp-less tile stays on Base even when on is true; only lamp tiles get the lighter
        // BaseOn.
        bool lit = on && HasLamp(key);
        var bg = lit ? BaseOn : Base;
        var acc = Accent(key);
        // DEC keeps the plain background even though its accent is Gold. Other accented tiles take
        // 12 % accent when lit and 10 % otherwise. Keys unknown to Accent get the background
        // unchanged.
        return acc is { } c && key != "DEC" ? Mix(bg, c, lit ? 0.12 : 0.10) : bg;
    }

    /// <summary>
    /// Accent line at the lower edge — the accent mixed into the tile's fill.
    /// <c>null</c> for tiles without accent.
    /// </summary>
    public static (int R, int G, int B)? AccentLine(string key, bool on) =>
        Accent(key) is { } c ? Mix(Fill(key, on), c, 0.55) : null;

    /// <summary>
    /// Edge/frame color of the tile: dark amber for the decoder tile, the
    /// normal edge otherwise.
    /// </summary>
    public static (int R, int G, int B) EdgeOf(string key) =>
        key == "DEC" ? DecEdge : Edge;

    /// <summary>Dimmed variant of a color.</summary>
    public static (int R, int G, int B) Dim((int R, int G, int B) c) =>
        StyleA1.Dim(c);

    // --- Buttons and menus ---

    /// <summary>
    /// Label of the running-instance button: CLOSE while running, WAIT during
    /// a restart pause, RUN otherwise.
    /// </summary>
    public static string RunCaption(bool running, bool wait) =>
        running ? "CLOSE" : wait ? "WAIT" : "RUN";

    /// <summary>
    /// Whether a color is clearly reddish (red channel at least 140 and
    /// at least 60 above both others).
    /// </summary>
    public static bool IsReddish((int R, int G, int B) c) =>
        c.R >= 140 && c.R - Math.Max(c.G, c.B) >= 60;

    /// <summary>Named colors for tests and the palette building.</summary>
    public static IReadOnlyList<(string, (int R, int G, int B))> PanelColors()
    {
        // Names need not be unique: every block color is listed as "Block", and each key's n/a
        // entry is added once per state.
        var list = new List<(string, (int, int, int))>
        {
            ("Bar", Bar), ("Base", Base), ("Base on", BaseOn),
            ("Border", Edge), ("Font", Text),
            ("Nebentext", Text2),
            ("Gold", Gold), ("Lamp on", LampOn), ("Lamp off", LampOff),
            ("Lamp n/a", LampNa), ("Font n/a", TextNa), ("Decoder fallback", FallbackFill), ("Menu", Menu),
            ("Menu off", MenuDisabled), ("Menu hover", MenuHover),
            ("Menu line", MenuLine)
        };
        // Every tile key: fills in both states, their dimmed form and the accent lines.
        foreach (var key in LampKeys.Concat(NoLampKeys))
        {
            // Both states are listed for every key, including lamp-less keys, whose fill does not
            // change with on.
            foreach (bool on in new[] { false, true })
            {
                // The n/a entry dims the same fill, so the dimmed colors follow any change to
                // Fill.
                list.Add(($"{key} fill {(on ? "on" : "off")}", Fill(key, on)));
                list.Add(($"{key} fill n/a", Dim(Fill(key, on))));
                // Keys without an accent add no header line.
                if (AccentLine(key, on) is { } lineC)
                    list.Add(($"{key} header line", lineC));
            }
        }
        // Block and fader colors.
        foreach (var c in new (int, int, int)[] { BlockCase, BlockEdge, Grip,
                                                  Slot, SlotRim, Cap, CapEdge, CapMark,
                                                  TickMajor, TickMinor, ScaleText })
            list.Add(("Block", c));
        return list;
    }

    /// <summary>Color pairs that are drawn on top of each other (text on background).</summary>
    public static IReadOnlyList<(string Case, (int R, int G, int B) Fore, (int R, int G, int B) Back)> ContrastPairs()
    {
        // Fill("DEC", false) is Base, so this case checks Gold against the plain base color.
        var list = new List<(string, (int, int, int), (int, int, int))>
        {
            ("Gold (decoder) on base color", Gold, Fill("DEC", false)),
            ("kHz subline", SubOnTile, Fill("KHZ", false)),
            ("not available", TextNa, Dim(Base)),
            ("not available with accent", TextNa, Dim(Fill("AGC", false))),
            ("Text on decoder fallback fill", Text, FallbackFill),
            ("Menu", Menu, Bar),
            ("Menu hover", Menu, MenuHover),
            ("Fader knob", Text, BlockCase),
            ("Fader unit", Text2, BlockCase),
            ("Fader scale", ScaleText, BlockCase),
            ("Fader value gold", Gold, BlockCase),
            ("Frequency on the scale", Freq, StyleA1.ScaleBack),
            ("Frequency in the table", Freq, StyleA1.GridBack),
            ("Frequency in the table (2nd)", Freq, StyleA1.GridAlt),
            ("Frequency in the call list", Freq, (16, 20, 16))
        };
        // Distinct keeps a key found in both lamp sets from producing its case names twice.
        foreach (var key in LampKeys.Concat(NoLampKeys).Distinct())
            foreach (bool on in new[] { false, true })
                list.Add(($"Text on {key} {(on ? "on" : "off")}", Text, Fill(key, on)));
        return list;
    }
}
