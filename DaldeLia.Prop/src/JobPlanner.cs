/*
 * Orders the engine jobs for one computing hour so the current band is computed first, on its own
 * path, as a box if the step uses one, and on the opposite path. The remaining bands follow in
 * groups, ordered by distance from the current band. PropForecaster runs the list in order and
 * publishes after each job.
 */
namespace DaldeLia.Prop;

using System.Collections.Generic;

/// <summary>Jobplanung einer Rechenstunde.</summary>
public static class JobPlanner
{
    /// <summary>Box gilt ab Schritt 10°.</summary>
    public static bool UsesBox(int step) => step > 5;

    /// <summary>
    /// Jobs für die Stunde aus aktuellem Band, LP-Wunsch und Schritt.
    /// Eine Zeile je Job (Band + LP/SP; Box mit markiertem Band falls Schritt &gt; 5).
    /// </summary>
    public static List<P533Job> Plan(int curBand, bool curLp, int step)
    {
        // Out-of-range band indexes fall back to index 5.
        int cur = curBand is >= 0 and < PropBands.Count ? curBand : 5;
        bool box = UsesBox(step);

        // Holds all ten indexes once, nearest first, with the upper neighbour before the lower
        // one: cur=5 gives 5,6,4,7,3,8,2,9,1,0.
        var byDist = new List<int> { cur };
        for (int d = 1; d < PropBands.Count; d++)
        {
            if (cur + d < PropBands.Count) byDist.Add(cur + d);
            if (cur - d >= 0) byDist.Add(cur - d);
        }

        var jobs = new List<P533Job>
        {
            new() { Lp = curLp, Bands = [cur], Prio = true },
        };
        if (box)
            jobs.Add(new P533Job { Box = true, Bands = [cur], Prio = true });
        jobs.Add(new P533Job { Lp = !curLp, Bands = [cur], Prio = true });

        // Step 15 with cur=5 splits the nine remaining bands into [6,4,7,3,8] and [2,9,1,0]; step
        // 3 gives pairs.
        int priosPerJob = step >= 10 ? 5 : step == 5 ? 3 : 2;
        var rest = byDist.GetRange(1, 9);
        foreach (bool lp in new[] { curLp, !curLp })                      // Primär, dann Gegen
        {
            for (int i = 0; i < rest.Count; i += priosPerJob)
                jobs.Add(new P533Job {
                    Lp = lp,
                    Bands = rest.GetRange(i, System.Math.Min(priosPerJob, rest.Count - i)).ToArray(),
                });
            // The box job for the remaining bands is added once, after the opposite-path groups.
            if (!lp && box)
                jobs.Add(new P533Job { Box = true, Bands = rest.ToArray() });
        }

        return jobs;
    }
}
