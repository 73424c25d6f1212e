/*
 * Maps transmitter power to a fixed list of steps and to a logarithmic track position, both within
 * 0.1 to 1500 W. Round, Format and StepLog rely on Steps being ascending. FromTrack and ToTrack
 * are inverse log mappings.
 */
namespace DaldeLia.Prop;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Leistungsskale 0.1 bis 1500 W mit diskreten Stufen.
/// </summary>
public static class PropPowerScale
{
    public const double MinW = 0.1;
    public const double MaxW = 1500.0;

    /// <summary>Diskrete Stufen.</summary>
    public static IReadOnlyList<double> Steps { get; } = BuildSteps();

    static double[] BuildSteps()
    {
        // The five ranges give 10+9+18+16+20 = 73 ascending values; the capacity is only an
        // initial size.
        var s = new List<double>(70);
        for (int i = 1; i <= 10; i++) s.Add(i / 10.0);    // 0.1 … 1.0
        for (int i = 2; i <= 10; i++) s.Add(i);           // 2 … 10
        for (int i = 15; i <= 100; i += 5) s.Add(i);      // 15 … 100
        for (int i = 125; i <= 500; i += 25) s.Add(i);    // 125 … 500
        for (int i = 550; i <= 1500; i += 50) s.Add(i);   // 550 … 1500
        return s.ToArray();
    }

    public static double Clamp(double w)
    {
        // NaN and both infinities map to 100 W, not to a bound.
        if (double.IsNaN(w) || double.IsInfinity(w)) return 100;
        return w < MinW ? MinW : (w > MaxW ? MaxW : w);
    }

    /// <summary>Nächste Stufe; bei exakt mittig liegenden Werten die höhere Stufe.</summary>
    public static double Round(double w)
    {
        w = Clamp(w);
        IReadOnlyList<double> steps = Steps;
        double best = steps[0];
        double bestDist = Math.Abs(w - steps[0]);
        for (int i = 1; i < steps.Count; i++)
        {
            double d = Math.Abs(w - steps[i]);
            // The 1e-12 tolerance treats near-equal distances as a tie, and ties take the higher
            // step: 12.5 W lies 2.5 from both 10 and 15 and rounds to 15.
            if (d < bestDist - 1e-12) { best = steps[i]; bestDist = d; }
            else if (d <= bestDist + 1e-12 && steps[i] > best) { best = steps[i]; bestDist = d; }
        }
        return best;
    }

    /// <summary>Anzeige der gerundeten Stufe: unter 10 W mit Nachkommastelle, sonst ganzzahlig;
    /// invariante Kultur.</summary>
    public static string Format(double w)
    {
        w = Round(w);
        // Only fractional steps keep a decimal: 0.5 gives "0.5 W", 2 gives "2 W", and 7.3 rounds
        // to 7 and gives "7 W".
        if (w < 10 && Math.Abs(w - Math.Round(w)) > 1e-9)
            return w.ToString("0.0", CultureInfo.InvariantCulture) + " W";
        return ((int)Math.Round(w)).ToString(CultureInfo.InvariantCulture) + " W";
    }

    /// <summary>Leistung zur Position 0..maxPos auf der logarithmischen Skale.</summary>
    public static double FromTrack(int pos, int maxPos)
    {
        if (maxPos <= 0) return MinW;
        pos = System.Math.Clamp(pos, 0, maxPos);
        double lo = Math.Log(MinW), hi = Math.Log(MaxW);
        // Positions are evenly spaced in log power: 0 gives 0.1 W, maxPos gives 1500 W, and
        // halfway gives about 12.2 W; Clamp catches rounding past the bounds.
        return Clamp(Math.Exp(lo + (double)pos / maxPos * (hi - lo)));
    }

    public static int ToTrack(double w, int maxPos)
    {
        if (maxPos <= 0) return 0;
        w = Clamp(w);
        double lo = Math.Log(MinW), hi = Math.Log(MaxW);
        return System.Math.Clamp((int)Math.Round((Math.Log(w) - lo) / (hi - lo) * maxPos), 0, maxPos);
    }

    /// <summary>Nächste Stufe oberhalb (<paramref name="dir"/> &gt; 0) bzw. unterhalb der Leistung.</summary>
    public static double StepLog(double w, int dir)
    {
        w = Clamp(w);
        IReadOnlyList<double> s = Steps;
        if (dir > 0)
        {
            // Takes the first step beyond w by more than 1e-9: 12 W goes up to 15 and down to 10,
            // and 1500 W going up stays at 1500.
            foreach (double v in s) if (v > w + 1e-9) return v;
            return MaxW;
        }
        for (int i = s.Count - 1; i >= 0; i--) if (s[i] < w - 1e-9) return s[i];
        return MinW;
    }
}
