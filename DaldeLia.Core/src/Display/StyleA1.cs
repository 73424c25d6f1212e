namespace DaldeLia.Core.Display;

/// <summary>
/// Colours, metrics and lamp keys of the A1 look of the key panel: tiles 68 px wide and
/// 28 px high with 3 px gaps, a 3 px group gap, 5 px block gaps and a 4 px margin at the
/// left edge (all at 96 dpi). TX, SPLIT and DX use the transmit fill and a red lamp; every
/// other key uses one neutral lamp colour. ContrastPairs lists every text/fill pair drawn.
/// </summary>
public static class StyleA1
{
    // layout metrics (96 dpi)
    public const int TileW = 68, TileH = 28, Gap = 3;
    public const int WideW = 96, StartW = 84, SliderW = 176;
    public const int GroupGap = 3;
    public const int BlockGap = 5;
    public const int MarginX = 4, MarginY = 5;
    public const int SliderInset = 2;
    public const int MaxPanelWidth = 1005;
    public const int LampH = 2;
    public const int LampInset = 7;
    public const int RecLampW = 62, RecLampH = 4;
    public const int Radius = 5, StartRadius = 6;
    public const float CaptionPt = 10f, CaptionSubPt = 8.25f, SubPt = 7.5f, StartPt = 11.25f;
    public const float SliderPt = 9f, MenuPt = 9.75f, MinFitPt = 7.5f;
    public const string FontSemibold = "Segoe UI Semibold", FontNormal = "Segoe UI";
    public const int RecBlinkMs = 500;

    /// <summary>
    /// Takes the first six hex digits after any leading '#' and ignores the rest. Fewer digits
    /// throw. Example: "2A2E34" gives (42, 46, 52).
    /// </summary>
    public static (int r, int g, int b) Hex(string h)
    {
        h = h.TrimStart('#');
        return (Convert.ToInt32(h[..2], 16), Convert.ToInt32(h[2..4], 16), Convert.ToInt32(h[4..6], 16));
    }

    // every key with a lamp above the tile
    public static bool HasLamp(string key) => LampKeys.Contains(key);

    // TX, SPLIT and DX lamps stay red because they show transmit state
    public static bool IsTx(string key) => key is "TX" or "SPLIT" or "DX";
    /// <summary>
    /// REC is also in LampKeys, so it gets the lighter fill when on. Its blinking colour comes from
    /// RecLamp.
    /// </summary>
    public static bool IsRecLamp(string key) => key == "REC";

    /// <summary>
    /// The tile fill: the transmit fill for TX, SPLIT and DX, the base fill otherwise;
    /// one light step when a key with a lamp is on.
    /// </summary>
    public static (int r, int g, int b) Fill(string key, bool on)
    {
        // TX, SPLIT and DX are also lamp keys, so their transmit fill lightens when on.
        var c = IsTx(key) ? TxFill : Base;
        return on && HasLamp(key) ? Lighter(c) : c;
    }

    /// <summary>
    /// Each channel rises by 12 % + 6, at most 14, and is clamped at 255. Channels from 67 up get
    /// the full 14. Base (42, 46, 52) becomes (53, 57, 64); TxFill (74, 40, 44) becomes (88, 50,
    /// 55).
    /// </summary>
    public static (int r, int g, int b) Lighter((int r, int g, int b) c) =>
        (Math.Min(255, c.r + Math.Min(14, c.r * 12 / 100 + 6)),
         Math.Min(255, c.g + Math.Min(14, c.g * 12 / 100 + 6)),
         Math.Min(255, c.b + Math.Min(14, c.b * 12 / 100 + 6)));

    /// <summary>Outer border: the transmit edge for the transmit keys, DEC's own warm border, else the normal edge.</summary>
    public static (int r, int g, int b) EdgeOf(string key) => IsTx(key) ? TxEdge : key == "DEC" ? DecEdge : Edge;

    /// <summary>
    /// REC gets the neutral colour here; its blinking colours come from RecLamp.
    /// </summary>
    public static (int r, int g, int b) LampColor(string key) => IsTx(key) ? LampTx : LampNeutral;

    /// <summary>
    /// Example: StartFill (47, 125, 74) becomes (82, 160, 109).
    /// </summary>
    public static (int r, int g, int b) StartEdge((int r, int g, int b) c) =>
        (Math.Min(255, c.r + 35), Math.Min(255, c.g + 35), Math.Min(255, c.b + 35));

    /// <summary>
    /// Integer three quarters: Base (42, 46, 52) becomes (31, 34, 39).
    /// </summary>
    public static (int r, int g, int b) Dim((int r, int g, int b) c) => (c.r * 3 / 4, c.g * 3 / 4, c.b * 3 / 4);

    /// <summary>
    /// On during even 500 ms intervals: ticks 0–499 on, 500–999 off. Null when not recording.
    /// </summary>
    public static (int r, int g, int b)? RecLamp(bool recording, long tickMs) =>
        recording ? tickMs / RecBlinkMs % 2 == 0 ? RecLampOn : RecLampOff : null;

    /// <summary>
    /// Left edge X per column: starts at 4, +71 each on the rectangular columns 0–7, a group
    /// gap (3) from column 4 and another from column 8, then one block gap (5) between the
    /// block groups. Used for the panel width and the drawing.
    /// </summary>
    public static int ColX(int col, double s, int tw, int ww)
    {
        // tw and ww arrive in final pixels. Only the gaps and the margin are scaled here, each
        // rounded on its own.
        int px(double v) => (int)Math.Round(v * s);
        var g = px(Gap);
        var bg = px(BlockGap);
        var gg = px(GroupGap);
        var mx = px(MarginX);
        var pc = Math.Min(col, 8);
        var x = mx + pc * (tw + g) + (pc >= 4 ? gg : 0) + (pc >= 8 ? gg : 0);
        // At scale 1 with a 68 px tile: column 4 is at 291, column 8 at 578, column 9 at 651 and
        // column 10 at 752.
        if (col >= 9) x = mx + 8 * (tw + g) + 2 * gg + tw + bg;
        if (col >= 10) x += ww + bg;
        return x;
    }
    /// <summary>
    /// At scale 1 with the default widths this gives 752 + 84 + 5 + 176 + 4 = 1021. sw and slw are
    /// not scaled here.
    /// </summary>
    public static int PanelWidth(double s = 1, int tw = TileW, int ww = WideW, int sw = StartW, int slw = SliderW)
    {
        int px(double v) => (int)Math.Round(v * s);
        var mx = px(MarginX);
        return ColX(10, s, tw, ww) + sw + px(BlockGap) + slw + mx;
    }

    // ── colours ─────────────────────────────────────────────────────────────────────

    public static readonly (int r, int g, int b) Text       = Hex("D6D3CC");
    public static readonly (int r, int g, int b) Text2      = Hex("96948E");
    public static readonly (int r, int g, int b) SubOnTile  = Hex("9A9892"); // kHz and SRC lines

    public static readonly (int r, int g, int b) Bar        = Hex("16181B");
    public static readonly (int r, int g, int b) Base       = Hex("2A2E34"); // base fill
    public static readonly (int r, int g, int b) Edge       = Hex("3C4047");
    public static readonly (int r, int g, int b) TxFill     = Hex("4A282C");
    public static readonly (int r, int g, int b) TxEdge     = Hex("683A3E");

    public static readonly (int r, int g, int b) StartFill  = Hex("2F7D4A");
    public static readonly (int r, int g, int b) StopFill   = Hex("B23A3A");
    public static readonly (int r, int g, int b) StartStopText = (250, 249, 246);
    public static readonly (int r, int g, int b) WaitFill   = Hex("7A6230");

    public static readonly (int r, int g, int b) Gold       = Hex("E3C35A");
    public static readonly (int r, int g, int b) DecEdge    = (110, 95, 48);
    public static readonly (int r, int g, int b) LampNeutral = Hex("96AABE"); // cool blue-grey
    public static readonly (int r, int g, int b) LampTx      = Hex("CD6E6E");
    public static readonly (int r, int g, int b) RecLampOn  = Hex("FF6048");
    public static readonly (int r, int g, int b) RecLampOff = Hex("5C2822");

    public static readonly (int r, int g, int b) TextNa     = Hex("908E88"); // not available
    public static readonly (int r, int g, int b) FallbackFill = Hex("4E4026"); // decoder fallback

    // slider strip
    public static readonly (int r, int g, int b) SliderBack = (28, 30, 34);
    public static readonly (int r, int g, int b) SliderSep  = (40, 43, 48);
    public static readonly (int r, int g, int b) SliderHead = Hex("B5B1A9");
    public static readonly (int r, int g, int b) SliderValue = Hex("D6D3CC");

    // menu bar
    public static readonly (int r, int g, int b) Menu       = Hex("C9C5BC");
    public static readonly (int r, int g, int b) MenuLine   = (36, 39, 44);
    public static readonly (int r, int g, int b) MenuDisabled = (110, 108, 104);
    public static readonly (int r, int g, int b) MenuHover  = (42, 46, 52);    // selected item background

    // spectrum, waterfall scale and click target
    public static readonly (int r, int g, int b) Scale      = Hex("8A9BB0");
    public static readonly (int r, int g, int b) ScaleFine  = Hex("5C6C7E");
    public static readonly (int r, int g, int b) ScaleBack  = (20, 23, 23);
    public static readonly (int r, int g, int b) Report     = Hex("8A9BB0");
    public static readonly (int r, int g, int b) WfText     = Hex("C9C5BC");

    // call area
    public static readonly (int r, int g, int b) CallSure   = Hex("D6D3CC");
    public static readonly (int r, int g, int b) CallNormal = Hex("B5B1A9");
    public static readonly (int r, int g, int b) CallUncertain = Hex("85827C");

    // instrument faceplate
    public static readonly (int r, int g, int b) MeterCase      = Hex("24262A");
    public static readonly (int r, int g, int b) MeterCaseEdge  = (64, 67, 73);
    public static readonly (int r, int g, int b) MeterFace      = Hex("2C2D2F");
    public static readonly (int r, int g, int b) MeterFaceEdge  = (56, 58, 62);
    public static readonly (int r, int g, int b) MeterArc       = Hex("78808A");
    public static readonly (int r, int g, int b) MeterNumbers   = Hex("B0ACA4");
    public static readonly (int r, int g, int b) MeterOrange    = Hex("B08046");
    public static readonly (int r, int g, int b) MeterGreen     = Hex("68926E");
    public static readonly (int r, int g, int b) MeterNeedle    = Hex("E8E2D4");
    public static readonly (int r, int g, int b) MeterNeedleShadow = (15, 15, 16);
    public static readonly (int r, int g, int b) MeterHub       = (28, 30, 33);

    // bottom line and pop-up menus
    public static readonly (int r, int g, int b) Status     = Hex("1C1E22");
    public static readonly (int r, int g, int b) StatusText = Hex("96948E");
    public static readonly (int r, int g, int b) StatusWarn = Hex("C49458");
    public static readonly (int r, int g, int b) StatusLine = (48, 51, 57);
    // role colours stay green/red
    public static readonly (int r, int g, int b) StatusOk   = (127, 168, 134);
    public static readonly (int r, int g, int b) StatusBad  = Hex("CD6E6E");

    // table and tabs — neutral grey
    public static readonly (int r, int g, int b) TabBack    = Hex("1C1E22");
    public static readonly (int r, int g, int b) TabActive  = Hex("2A2E34");
    public static readonly (int r, int g, int b) TabEdge    = Hex("3C4047");
    public static readonly (int r, int g, int b) GridHead   = Hex("22252A");
    public static readonly (int r, int g, int b) GridHeadText = Hex("96948E");
    public static readonly (int r, int g, int b) GridRow    = Hex("D6D3CC");
    public static readonly (int r, int g, int b) GridBack   = (18, 20, 22);
    public static readonly (int r, int g, int b) GridAlt    = (22, 24, 27);
    public static readonly (int r, int g, int b) GridSelect = (44, 52, 62);

    /// <summary>Text/fill pairs that are actually drawn, for the contrast test.</summary>
    public static IReadOnlyList<(string Label, (int r, int g, int b) Fg, (int r, int g, int b) Bg)>
        ContrastPairs()
    {
        // The "on" and "not available" fills are derived with Lighter and Dim, just as drawing
        // derives them. A pair drawn with other colours is not covered by this list. The dark
        // background (14, 18, 14) appears only as a literal.
        var p = new List<(string Label, (int r, int g, int b) Fg, (int r, int g, int b) Bg)>
        {
            ("Text on base color", Text, Base),
            ("Text on base color (on)", Text, Lighter(Base)),
            ("Text on transmit group", Text, TxFill),
            ("Text on transmit group (on)", Text, Lighter(TxFill)),
            ("Gold (decoder) on base color", Gold, Base),
            ("kHz subline on base color", SubOnTile, Base),
            ("not available", TextNa, Dim(Base)),
            ("not available transmit group", TextNa, Dim(TxFill)),
            ("Text on START", StartStopText, StartFill),
            ("Text on STOP", StartStopText, StopFill),
            ("Text on WAIT", StartStopText, WaitFill),
            ("Text on decoder fallback fill", Text, FallbackFill),
            ("Slider knob", SliderHead, SliderBack),
            ("Slider value", SliderValue, SliderBack),
            ("Menu", Menu, Bar),
            ("Status bar", StatusText, Status),
            ("Status bar warning", StatusWarn, Status),
            ("Status bar TRX ok", StatusOk, Status),
            ("Status bar TRX error", StatusBad, Status),
            ("Table header", GridHeadText, GridHead),
            ("Table row", GridRow, GridBack),
            ("Table row (2nd)", GridRow, GridAlt),
            ("Tab active", Text, TabActive),
            ("Tab", Text2, TabBack),
            ("Scale", Scale, ScaleBack),
            ("Report", Report, (14, 18, 14)),
            ("Wasserfalltext", WfText, (14, 18, 14)),
            ("CQ gold", Gold, (14, 18, 14)),
            ("Instrument numbers", MeterNumbers, MeterFace),
        };
        return p;
    }

    // every key with a lamp above the tile
    public static readonly HashSet<string> LampKeys = new HashSet<string>
    { "AGC", "NB", "CLICK", "REC", "PROP", "SPLIT", "DX", "SCOPE", "TX", "LIST", "TXT", "CALLS", "CONLY", "N1MM" };
    /// <summary>
    /// HasLamp consults only LampKeys, so a key in neither set is treated as having no lamp.
    /// </summary>
    public static readonly HashSet<string> NoLampKeys = new HashSet<string>
    { "DEC", "VFO", "STOP", "BAND", "SRC", "KHZ", "SPKR" };
}
