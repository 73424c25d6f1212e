using System.Globalization;
using DaldeLia.Core.Host;

namespace DaldeLia.Core.Display;

/// <summary>
/// Markings of the sliders on the panel (pure data, no GDI): Ton, S/N,
/// DEC and the Zf gain scales, plus the conversion between value and
/// screen position.
/// </summary>
public static class FaderScale
{
    /// <summary>One marking: value, major marking, and label (major marking only).</summary>
    public sealed record Tick(int Value, bool Major, string? Label, bool Mid = false);

    /// <summary>Minus sign for negative values ("−41" instead of "-41").</summary>
    static string M(int v) => v < 0 ? "−" + (-v) : v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Ton: labeled major marks at +6, 0, −10, −20, −30 and −41 dB and
    /// halfway marks at −5, −15, −25 and −35 dB, within the range.
    /// </summary>
    public static IReadOnlyList<Tick> Ton(int min, int max)
    {
        var list = new List<Tick>();
        // Majors are added first and halfway marks second, so the list is not in value order.
        // Values outside min…max are dropped. +6 gets an explicit plus; 0 stays "0".
        foreach (int v in new[] { 6, 0, -10, -20, -30, -41 })
            if (v >= min && v <= max)
                list.Add(new Tick(v, true, v > 0 ? "+" + v : M(v)));
        foreach (int v in new[] { -5, -15, -25, -35 })
            if (v >= min && v <= max)
                list.Add(new Tick(v, false, null, true));   // halfway mark
        return list;
    }

    /// <summary>S/N in 1 dB steps, every 5th labeled.</summary>
    public static IReadOnlyList<Tick> Snr(int min, int max)
    {
        var list = new List<Tick>();
        for (int v = min; v <= max; v++)
            list.Add(v % 5 == 0
                ? new Tick(v, true, M(v))
                : new Tick(v, false, null));
        return list;
    }

    /// <summary>
    /// DEC scale: position <c>v</c> stands for <c>v * step</c>. Labeled major
    /// marking at every multiple of 100, "MAX" from <paramref name="maxValue"/>
    /// on, halfway marking at every multiple of 50, minor marking otherwise.
    /// </summary>
    public static IReadOnlyList<Tick> Dec(int min, int max, int step = 10, int maxValue = 400)
    {
        var list = new List<Tick>();
        for (int v = min; v <= max; v++)
        {
            // With step 10, v = 5 gives 50 (halfway mark), v = 10 gives "100", and v = 40 or more
            // gives "MAX".
            int dec = v * step;
            if (dec % 100 == 0 || dec >= maxValue)
                list.Add(new Tick(v, true, dec >= maxValue ? "MAX" : dec.ToString(CultureInfo.InvariantCulture)));
            else if (dec % 50 == 0)
                list.Add(new Tick(v, false, null, true));
            else
                list.Add(new Tick(v, false, null));
        }
        return list;
    }

    /// <summary>
    /// DEC fader on the console face: grid from <see cref="DecoderScale"/>,
    /// minor marking at every grid position, labeled major marking at the
    /// labeled values, MAX at <see cref="DecoderScale.MaxPos"/>.
    /// </summary>
    public static IReadOnlyList<Tick> DecoderScaleTicks()
    {
        var list = new List<Tick>();
        var g = DecoderScale.Values;
        for (int p = 0; p < g.Length; p++)
        {
            int dB = g[p];
            bool labeled = Array.IndexOf(DecoderScale.Labeled, dB) >= 0;
            list.Add(labeled
                ? new Tick(p, true, dB.ToString(CultureInfo.InvariantCulture))
                : new Tick(p, false, null));
        }
        // MAX is appended after the grid ticks, whatever the grid loop put at MaxPos.
        list.Add(new Tick(DecoderScale.MaxPos, true, "MAX"));
        return list;
    }

    /// <summary>
    /// Gain scales by device kind. <paramref name="sdrIqGains"/> = the gain table
    /// of the SdrIq device, <paramref name="rtlTenthDb"/> = the RTL-SDR gain
    /// table in 0.1 dB. Unknown kinds get no marks.
    /// </summary>
    /// <remarks>
    /// SdrIq: every position labeled with its table value (negative positions
    /// index the table), else <c>pos * 10</c>. Sound and Rsp: labeled every 10
    /// and at the minimum, halfway marks every 5. Rtl: labeled marks at the
    /// table steps nearest to 0/10/20/30/40 dB and at the highest step.
    /// </remarks>
    public static IReadOnlyList<Tick> Zf(string kind, int min, int max,
                                         int[]? sdrIqGains = null, int[]? rtlTenthDb = null)
    {
        var list = new List<Tick>();
        switch (kind)
        {
            case "SdrIq":   // negative positions get their table dB, rest: pos*10
                for (int p = min; p <= max; p++)
                {
                    // Position 0 reads table entry 0 and −2 reads entry 2. Positions above 0 or
                    // beyond the table fall back to pos × 10, so 3 gives "30". Every position is a
                    // labeled major mark.
                    int idx = -p;
                    int dB = sdrIqGains is { Length: > 0 } && idx >= 0 && idx < sdrIqGains.Length
                        ? sdrIqGains[idx] : p * 10;
                    list.Add(new Tick(p, true, M(dB)));
                }
                break;
            case "Sound":
                for (int v = min; v <= max; v++)
                    if (v % 10 == 0 || v == min)
                        list.Add(new Tick(v, true, M(v)));
                    else if (v % 5 == 0)
                        list.Add(new Tick(v, false, null, true));
                break;
            case "Rtl":
                // Without a table the Rtl scale stays empty.
                if (rtlTenthDb is not null)
                {
                    int[] steps = [0, 100, 200, 300, 400];   // 0/10/20/30/40 dB
                    var marked = new HashSet<int>();
                    foreach (int d in steps)
                    {
                        // Strict < keeps the lowest position on ties. With table [0, 90, 140,
                        // 210], the 10 dB target picks position 1 (off by 10). Several targets may
                        // pick the same position; the set absorbs that.
                        int best = min;
                        for (int p = min; p <= max && p < rtlTenthDb.Length; p++)
                            if (Math.Abs(rtlTenthDb[p] - d) < Math.Abs(rtlTenthDb[best] - d))
                                best = p;
                        marked.Add(best);
                    }
                    marked.Add(Math.Min(max, rtlTenthDb.Length - 1));   // highest step
                    // Ticks stop at the table end even when max is larger.
                    for (int p = min; p <= max && p < rtlTenthDb.Length; p++)
                        list.Add(marked.Contains(p)
                            ? new Tick(p, true, (rtlTenthDb[p] / 10.0).ToString("0.#", CultureInfo.GetCultureInfo("en-US")))
                            : new Tick(p, false, null));
                }
                break;
            case "Rsp":
                for (int v = min; v <= max; v++)
                    if (v % 10 == 0 || v == min)
                        list.Add(new Tick(v, true, M(v)));
                    else if (v % 5 == 0)
                        list.Add(new Tick(v, false, null, true));
                break;
            default:
                break;
        }
        return list;
    }

    /// <summary>Position 0…1 of the value in the range (cursor, middle, tuning slider).</summary>
    public static double Pos(int v, int min, int max) =>
        max > min ? Math.Clamp((double)(v - min) / (max - min), 0, 1) : 0;

    /// <summary>
    /// Value at a screen position: <paramref name="y"/> at <paramref name="t1"/>
    /// gives <paramref name="min"/>, at <paramref name="t0"/> gives <paramref name="max"/>.
    /// With <c>t1 &lt;= t0</c> (scale too short), <paramref name="min"/>.
    /// Rounds to the nearest whole value within the range.
    /// </summary>
    public static int ValueAt(double y, double t0, double t1, int min, int max)
    {
        if (t1 <= t0 || max <= min) return min;
        // t1 is the bottom and t0 the top. With t0 = 28, t1 = 228, range 0…100, y = 128 gives 50.
        // Points outside the travel clamp to the ends.
        double t = Math.Clamp((t1 - y) / (t1 - t0), 0, 1);
        // Math.Round rounds halves to even: range 0…5 at t = 0.5 gives 2.5, which becomes 2.
        return Math.Clamp((int)Math.Round(min + t * (max - min)), min, max);
    }
}
