namespace DaldeLia.Core.Sources;

/// <summary>The three RSP1 models, their USB identities and their gain limits – a
/// pure library, nothing here touches the API DLL or the USB bus.</summary>
public static class Rsp1Models
{
    /// <summary>Gain reduction range in dB.</summary>
    public const int GainReductionMin = 20;

    /// <summary>
    /// The range is inclusive at both ends, 20 to 59 dB. ClampGain pulls every gain reduction into
    /// it.
    /// </summary>
    public const int GainReductionMax = 59;

    /// <summary>USB vendor id 1DF7, shared by all three models.</summary>
    public const ushort UsbVendor = 0x1DF7;

    /// <summary>Hardware versions of the three RSP1 models.</summary>
    public static bool IsSupported(byte hwVer)
        => hwVer is 1 or 6 or 255;

    /// <summary>
    /// Any value other than Rsp1B or Rsp1A gets the name "RSP1", including values cast from
    /// undefined integers.
    /// </summary>
    public static string Name(Rsp1Model m) => m switch
    {
        Rsp1Model.Rsp1B => "RSP1B",
        Rsp1Model.Rsp1A => "RSP1A",
        _ => "RSP1",
    };

    public static bool TryParse(string? text, out Rsp1Model model)
    {
        // A null input is treated as an empty string. Input is trimmed and matched
        // case-insensitively, so " rsp1a " parses as Rsp1A.
        switch ((text ?? "").Trim().ToUpperInvariant())
        {
            case "RSP1": model = Rsp1Model.Rsp1; return true;
            case "RSP1A": model = Rsp1Model.Rsp1A; return true;
            case "RSP1B": model = Rsp1Model.Rsp1B; return true;
            // The out value must be assigned even on failure, so it is set to Rsp1 here. Callers
            // must check the return value, not the model.
            default: model = Rsp1Model.Rsp1; return false;
        }
    }

    /// <summary>From which API version 3.xx the model may be addressed – RSP1B
    /// only since 3.14. Comparison value: 100 × VersionNumber.</summary>
    public static int MinApi100(Rsp1Model m) => m == Rsp1Model.Rsp1B ? 314 : 308;

    /// <summary>Bias-T and notches exist only on RSP1A/B.</summary>
    public static bool HasNotchAndBiasT(Rsp1Model m) => m != Rsp1Model.Rsp1;

    /// <summary>The LNA row of the band containing <paramref name="rfHz" /> –
    /// index = LNA state, values are whole-dB reductions.</summary>
    public static IReadOnlyList<int> LnaTable(Rsp1Model m, double rfHz)
    {
        var t = m switch
        {
            Rsp1Model.Rsp1B => Rsp1bTable,
            Rsp1Model.Rsp1A => Rsp1aTable,
            _ => Rsp1Table,
        };
        // Band ends are exclusive. The first row whose end is above f wins, so exactly 420 MHz
        // falls into the next band. The tables must stay in ascending order.
        double f = rfHz / 1e6;
        foreach (var (maxMhz, row) in t)
            if (f < maxMhz) return row;
        // Frequencies at or above the last band end (2000 MHz) use the last row rather than
        // failing.
        return t[^1].Lna;
    }

    /// <summary>
    /// The highest LNA state of the band. An RSP1 always gets 3. An RSP1A at 100 MHz gets 9 (10
    /// entries).
    /// </summary>
    public static int MaxLna(Rsp1Model m, double rfHz) => LnaTable(m, rfHz).Count - 1;

    /// <summary>Clamps the LNA state to the row of the band.</summary>
    public static int ClampLna(Rsp1Model m, double rfHz, int lna) =>
        Math.Clamp(lna, 0, MaxLna(m, rfHz));

    public static int ClampGain(int gRdB) => Math.Clamp(gRdB, GainReductionMin, GainReductionMax);

    public static int TotalReduction(Rsp1Model m, double rfHz, int lna, int gRdB)
    {
        var t = LnaTable(m, rfHz);
        // Both inputs are clamped first. Example: RSP1A at 100 MHz, lna 4, gRdB 30 gives 20 + 30 =
        // 50. With lna 12 and gRdB 70 it becomes 57 + 59 = 116.
        return t[ClampLna(m, rfHz, lna)] + ClampGain(gRdB);
    }

    /// <summary>Maps USB product ids of the 1DF7 vendor onto the model.
    /// Unknown products → nothing.</summary>
    public static Rsp1Model? FromUsbProduct(ushort vid, ushort pid)
    {
        // The vendor is checked first, so a matching product id from another vendor still yields
        // null.
        if (vid != UsbVendor) return null;
        return pid switch
        {
            0x2500 => Rsp1Model.Rsp1,
            0x3000 => Rsp1Model.Rsp1A,
            0x3050 => Rsp1Model.Rsp1B,
            _ => null,
        };
    }

    // RSP1: band end MHz → LNA row.
    private static readonly (double MaxMhz, int[] Lna)[] Rsp1Table =
    {
        (420, new[] { 0, 24, 19, 43 }),
        (1000, new[] { 0, 7, 19, 26 }),
        (2000, new[] { 0, 5, 19, 24 }),
    };

    // RSP1A
    private static readonly (double MaxMhz, int[] Lna)[] Rsp1aTable =
    {
        (60, new[] { 0, 6, 12, 18, 37, 42, 61 }),
        (420, new[] { 0, 6, 12, 18, 20, 26, 32, 38, 57, 62 }),
        (1000, new[] { 0, 7, 13, 19, 20, 27, 33, 39, 45, 64 }),
        (2000, new[] { 0, 6, 12, 20, 26, 32, 38, 43, 62 }),
    };

    // RSP1B
    private static readonly (double MaxMhz, int[] Lna)[] Rsp1bTable =
    {
        (50, new[] { 0, 6, 12, 18, 37, 42, 61 }),
        (60, new[] { 0, 6, 12, 18, 20, 26, 32, 38, 57, 62 }),
        (420, new[] { 0, 6, 12, 18, 20, 26, 32, 38, 57, 62 }),
        (1000, new[] { 0, 7, 13, 19, 20, 27, 33, 39, 45, 64 }),
        (2000, new[] { 0, 6, 12, 20, 26, 32, 38, 43, 62 }),
    };
}
