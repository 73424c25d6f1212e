/*
 * Holds the settings of a full calculation and a runner that computes all ten bands for one path.
 * PropOptions carries location, transmitter and folder settings, and both runners call Validate
 * first. Unlike PropForecaster, PropHourSweep runs a fixed plan of two or three jobs and collects
 * every grid first. It builds the world maps only after the last job and returns the result once,
 * without publishing along the way.
 */
namespace DaldeLia.Prop;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Optionen einer Vollrechnung.</summary>
public sealed class PropOptions
{
    public string DataRoot { get; set; } = "";
    public double Lat { get; set; } = double.NaN;
    public double Lon { get; set; } = double.NaN;
    public string Call { get; set; } = "";
    public double PowerW { get; set; } = 100;
    /// <summary>Antennengewinn in dBi.</summary>
    public double AntennaGainDbi { get; set; } = 0;
    public ManMadeNoise Noise { get; set; } = ManMadeNoise.Rural;
    public int StepDeg { get; set; } = 15;
    public string? EngineLauncher { get; set; }
    /// <summary>Adresse der SSN-Reihe (essn.json); Vorgabe <see cref="SsnProvider.Url"/>.</summary>
    public string SsnUrl { get; set; } = SsnProvider.Url;

    public TimeSpan EngineTimeout { get; set; } = TimeSpan.FromMinutes(20);
    public string UserAgent { get; set; } = "RENRERA-Skimmer (+https://www.station-skimmer.example)";
    /// <summary>
    /// Passed to every ConfigureAwait; false by default, so continuations do not resume on the
    /// caller's synchronization context.
    /// </summary>
    public bool ContinueOnCapturedContext { get; set; }

    public static readonly int[] Steps = { 15, 10, 5, 3 };
    /// <summary>
    /// Example: StepDeg 7 is not in Steps, so 15 is used.
    /// </summary>
    public int EffectiveStep => Array.IndexOf(Steps, StepDeg) >= 0 ? StepDeg : 15;

    /// <summary>
    /// All folders derive from DataRoot; Validate rejects a blank one.
    /// </summary>
    public string PropDir => Path.Combine(DataRoot, "Ausbreitung");
    public string EngineDir => Path.Combine(PropDir, "iturhfprop");
    public string CacheDir => Path.Combine(PropDir, "cache");

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DataRoot)) throw new InvalidOperationException("DataRoot missing.");
        // An infinite coordinate exceeds the range check, so infinities are rejected as well as
        // NaN.
        if (double.IsNaN(Lat) || double.IsNaN(Lon) || Math.Abs(Lat) > 90 || Math.Abs(Lon) > 180)
            throw new InvalidOperationException("QTH is missing or invalid.");
        // The negated comparison also rejects NaN, since NaN fails every comparison.
        if (!(PowerW > 0) || PowerW > 1e6) throw new InvalidOperationException("Power invalid: " + PowerW);
        if (double.IsNaN(AntennaGainDbi) || Math.Abs(AntennaGainDbi) > 30)
            throw new InvalidOperationException("Antenna gain invalid: " + AntennaGainDbi);
    }
}

/// <summary>
/// Vollrechnung einer Stunde mit allen Bändern in einem Zustand (SP oder LP),
/// als serielle Einzel-Jobs.
/// </summary>
public sealed class PropHourSweep
{
    readonly PropOptions opt;
    readonly Action<string> log;

    /// <summary>Ersatz für den Engine-Prozess.</summary>
    public Func<string, string, string, bool, CancellationToken, Task>? EngineOverride { get; set; }

    public PropHourSweep(PropOptions options, Action<string>? log = null)
    {
        opt = options;
        this.log = log ?? (_ => { });
    }

    /// <summary>Jobplan: Bänder 0–4 und 5–9 je ein Job; bei SP mit Box-Schritt zusätzlich ein Box-Job über alle Bänder.</summary>
    public static List<P533Job> Plan(bool lp, int step)
    {
        var jobs = new List<P533Job>
        {
            new() { Lp = lp, Bands = [0, 1, 2, 3, 4] },
            new() { Lp = lp, Bands = [5, 6, 7, 8, 9] },
        };
        // A box job exists only for SP at steps above 5, matching useBox in RunAsync.
        if (!lp && JobPlanner.UsesBox(step))
            jobs.Add(new P533Job { Box = true, Bands = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9] });
        return jobs;
    }

    /// <param name="t">Rechenstunde (SSN bereits aufgelöst).</param>
    /// <param name="lp">false: SP-Karten; true: LP-Karten.</param>
    public async Task<PropResult> RunAsync(PropTime t, bool lp, CancellationToken ct)
    {
        opt.Validate();
        if (t.Hour is < 1 or > 24) throw new ArgumentOutOfRangeException(nameof(t), "Hour 1…24");
        if (double.IsNaN(t.Ssn) || t.Ssn < 0) throw new ArgumentOutOfRangeException(nameof(t), "SSN missing");

        int step = opt.EffectiveStep;
        // LP maps never use the box.
        bool useBox = !lp && JobPlanner.UsesBox(step);
        // All grids of this run go into this one slot: 0 for SP, 1 for LP.
        int mi = lp ? 1 : 0;

        var res = new PropResult
        {
            Time = t, Lat = opt.Lat, Lon = opt.Lon, StepDeg = step,
            PowerW = opt.PowerW, AntennaGainDbi = opt.AntennaGainDbi, Noise = opt.Noise,
        };

        var inst = new EngineInstaller(opt, log);
        await inst.EnsureAsync(t.Month, ct).ConfigureAwait(opt.ContinueOnCapturedContext);

        var ci = CultureInfo.InvariantCulture;
        string work = Path.Combine(opt.EngineDir, "work",
            "hrs-" + Environment.ProcessId.ToString(ci) + "-" + DateTime.UtcNow.Ticks.ToString(ci));
        Directory.CreateDirectory(work);
        var nb = new NearBox(opt.Lat, opt.Lon);

        var glob = new float[10][,];
        var globS = new float[10][,];
        var box = new float[10][,];
        var boxS = new float[10][,];
        try
        {
            var plan = Plan(lp, step);

            foreach (var j in plan)
            {
                ct.ThrowIfCancellationRequested();
                var a = new JobArea(j, nb, step);
                string inP = Path.Combine(work, j.Name + ".in"), outP = Path.Combine(work, j.Name + ".out");
                await File.WriteAllTextAsync(inP, P533Input.Build(j, a, opt, t, opt.EngineDir), ct)
                    .ConfigureAwait(opt.ContinueOnCapturedContext);

                // The priority flag is always false here, whereas PropForecaster passes j.Prio.
                if (EngineOverride is { } ov) await ov(inst.ExePath, inP, outP, false, ct)
                    .ConfigureAwait(opt.ContinueOnCapturedContext);
                else await EngineProcess.RunAsync(inst.ExePath, inP, outP, false, opt, log, ct)
                    .ConfigureAwait(opt.ContinueOnCapturedContext);

                var g = P533Output.Parse(outP, j, a);
                for (int k = 0; k < j.Bands.Length; k++)
                {
                    int b = j.Bands[k];
                    // Box grids are kept apart; below, they only refine SP maps.
                    if (j.Box) { box[b] = g.Rel[k]; boxS[b] = g.Snr[k]; continue; }
                    glob[b] = g.Rel[k]; globS[b] = g.Snr[k];
                }
            }

            // Weltkarten aus globalem Raster und, falls genutzt, Box bilden.
            for (int b = 0; b < 10; b++)
            {
                if (glob[b] == null) continue;
                float[,]? bx = null;
                // When the box is in use, a band without a box grid gets no map at all rather than
                // one without the box.
                if (useBox) { bx = box[b]; if (bx == null) continue; }
                res.Rel[b, mi] = GridMath.ToWorld(glob[b], step, bx, nb, snr: false);
                var gs = globS[b];
                if (gs != null)
                    res.Snr[b, mi] = GridMath.ToWorld(gs, step, useBox ? boxS[b] : null, nb, snr: true);
                // Counts only the bands of this one path, so at most 10 per run.
                res.Published++;
            }
        }
        finally
        {
            // Cleanup failures are only logged, so they do not replace the result or a pending
            // exception.
            try
            { Directory.Delete(work, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { log("Propagation: working folder not deleted: " + work + " (" + e.Message + ")"); }
        }

        // Set once at the end, since nothing is published earlier.
        res.ComputedUtc = DateTime.UtcNow;
        return res;
    }
}
