/*
 * Computes one hour of maps for all bands on both paths. It installs the engine for the month,
 * then runs the JobPlanner jobs one by one in a temporary work folder, parsing each output and
 * turning it into world grids in a PropResult. After every job the growing result is stored in
 * Current and passed to publish, so callers see the current band first. The work folder is removed
 * however the run ends.
 */
namespace DaldeLia.Prop;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Prognose einer Rechenstunde.
/// </summary>
public sealed class PropForecaster
{
    readonly PropOptions opt;
    readonly System.Action<string> log;

    /// <summary>Ersatz für den Engine-Prozess.</summary>
    public Func<string, string, string, bool, CancellationToken, Task>? EngineOverride { get; set; }

    /// <summary>
    /// The last published result; after a cancelled or failed run it keeps the partial state of the
    /// last finished job.
    /// </summary>
    public PropResult? Current { get; private set; }

    /// <summary>Band (0…9) und Pfad, die zuerst gerechnet werden.</summary>
    public int CurrentBand { get; set; } = 5;
    /// <summary>
    /// CurrentBand and CurrentLp are read once, when RunAsync builds the plan, and only set the job
    /// order; an invalid band falls back to 5 in JobPlanner.
    /// </summary>
    public bool CurrentLp { get; set; }

    public PropForecaster(PropOptions options, System.Action<string>? log = null)
    {
        opt = options;
        this.log = log ?? (_ => { });
    }

    /// <summary>Rechenstunde für eine UTC-Zeit (ab Minute 30 gilt die nächste Stunde; 0 wird 24).</summary>
    public static PropTime TimeFor(DateTime utc, double ssn)
    {
        // Example: 13:29 gives hour 13, 13:30 gives 14, 23:45 gives 24, and 00:10 gives 0, which
        // becomes 24.
        int h = utc.Hour + (utc.Minute >= 30 ? 1 : 0);
        if (h == 0) h = 24;
        // Year and month come from the time 30 minutes later, so 23:45 on a month's last day is
        // filed under the following month at hour 24.
        DateTime ámt = utc.AddMinutes(30);
        return new PropTime(ámt.Year, ámt.Month, h, ssn);
    }

    /// <summary>Nächste Rechenstunden-Grenze in UTC (Minute 30 der laufenden oder nächsten Stunde).</summary>
    public static DateTime NextSwitchUtc(DateTime utc)
    {
        DateTime u = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        DateTime sIn = new(u.Year, u.Month, u.Day, u.Hour, 30, 0, DateTimeKind.Utc);
        // At exactly minute 30 the next boundary is an hour later: 13:10 gives 13:30, while 13:30
        // and 13:45 give 14:30.
        return u < sIn ? sIn : sIn.AddHours(1);
    }

    /// <summary>
    /// Rechnet die Stunde für alle Bänder SP und LP nach <see cref="JobPlanner.Plan"/> (aktuelles Band zuerst)
    /// und veröffentlicht das wachsende Ergebnis nach jedem Job.
    /// </summary>
    public async Task<PropResult> RunAsync(PropTime t, Action<PropResult>? publish, CancellationToken ct)
    {
        opt.Validate();
        if (t.Hour is < 1 or > 24) throw new ArgumentOutOfRangeException(nameof(t), "Hour 1…24");
        if (double.IsNaN(t.Ssn) || t.Ssn < 0) throw new ArgumentOutOfRangeException(nameof(t), "SSN missing");

        int step = opt.EffectiveStep;
        bool useBox = JobPlanner.UsesBox(step);
        var res = new PropResult
        {
            Time = t, Lat = opt.Lat, Lon = opt.Lon, StepDeg = step,
            PowerW = opt.PowerW, AntennaGainDbi = opt.AntennaGainDbi, Noise = opt.Noise,
        };
        var inst = new EngineInstaller(opt, log);
        await inst.EnsureAsync(t.Month, ct).ConfigureAwait(opt.ContinueOnCapturedContext);

        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Process id plus tick count keeps the folders of parallel runs apart.
        string work = System.IO.Path.Combine(opt.EngineDir, "work",
            "map-" + Environment.ProcessId.ToString(ci) + "-" + DateTime.UtcNow.Ticks.ToString(ci));
        System.IO.Directory.CreateDirectory(work);
        var nb = new NearBox(opt.Lat, opt.Lon);
        var glob = new float[PropBands.Count, 2][,];
        var globS = new float[PropBands.Count, 2][,];
        var box = new float[PropBands.Count][,];
        var boxS = new float[PropBands.Count][,];
        try
        {
            foreach (var j in JobPlanner.Plan(CurrentBand, CurrentLp, step))
            {
                ct.ThrowIfCancellationRequested();
                var a = new JobArea(j, nb, step);
                string inP = System.IO.Path.Combine(work, j.Name + ".in"), outP = System.IO.Path.Combine(work, j.Name + ".out");
                System.IO.File.WriteAllText(inP, P533Input.Build(j, a, opt, t, opt.EngineDir));
                if (EngineOverride is { } ov) await ov(inst.ExePath, inP, outP, j.Prio, ct).ConfigureAwait(opt.ContinueOnCapturedContext);
                else await EngineProcess.RunAsync(inst.ExePath, inP, outP, j.Prio, opt, log, ct).ConfigureAwait(opt.ContinueOnCapturedContext);

                var g = P533Output.Parse(outP, j, a);
                // Slot 0 holds SP and slot 1 LP; box jobs take their slot from j.Lp in the same
                // way.
                int mi = j.Lp ? 1 : 0;
                foreach (int k in Enumerable.Range(0, j.Bands.Length))
                {
                    int b = j.Bands[k];
                    if (j.Box) { box[b] = g.Rel[k]; boxS[b] = g.Snr[k]; }
                    else { glob[b, mi] = g.Rel[k]; globS[b, mi] = g.Snr[k]; }
                    // A band is rebuilt whenever a job adds its global grid or its box. Only SP at
                    // a box step merges the box, and until box[b] exists the map is built without
                    // it, then rebuilt when the box job arrives.
                    if (glob[b, mi] == null) continue;
                    bool sp = mi == 0 && useBox;
                    // Published counts each band and path once, however often that map is rebuilt.
                    if (res.Rel[b, mi] == null) res.Published++;
                    res.Rel[b, mi] = GridMath.ToWorld(glob[b, mi], step, sp ? box[b] : null, nb, snr: false);
                    if (globS[b, mi] != null)
                        res.Snr[b, mi] = GridMath.ToWorld(globS[b, mi], step, sp ? boxS[b] : null, nb, snr: true);
                }
                res.ComputedUtc = DateTime.UtcNow;
                Current = res;
                publish?.Invoke(res);
            }
        }
        finally
        {
            // Cleanup failures are only logged, so they do not replace the run's result or its
            // exception.
            try { System.IO.Directory.Delete(work, true); }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            { log("Propagation: working folder not deleted: " + work + " (" + e.Message + ")"); }
        }
        res.ComputedUtc = DateTime.UtcNow;
        Current = res;
        return res;
    }
}
