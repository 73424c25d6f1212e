/*
 * Tests PropController, which computes a propagation map for the hour asked for and then sweeps
 * the remaining hours of the day. Both are written to a cache, and a second controller with the
 * same settings reads them back. The hour sweep is replaced by a delegate that fills every cell
 * with its hour number, so the values read back show which hour ended up in which slot. Two
 * controllers run in turn against the same data root.
 */
using DaldeLia.App;
using DaldeLia.Prop;
using Xunit;

namespace DaldeLia.Tests;

public class PropControllerTests
{
    [Fact]
    public void ControllerComputesTheHourMapAndTheHoursThenServesThemFromTheCache()
    {
        string root = Path.Combine(Path.GetTempPath(), "propctl-" + Guid.NewGuid().ToString("N"));
        var opt = new PropOptions { DataRoot = root };
        Directory.CreateDirectory(opt.EngineDir);
        // The engine program is copied into EngineDir because the controller expects it there,
        // even though the sweep itself is replaced below.
        File.Copy(PropTests.StandInEngine(), Path.Combine(opt.EngineDir, "ITURHFProp"));
        var swept = new List<int>();
        // ctl is declared before the config so that the sweep delegate can read its Lat and Lon.
        // The delegate runs only after the constructor has assigned ctl.
        PropController? ctl = null;
        PropControllerConfig Cfg() => new()
        {
            DataRoot = root, Locator = "JN58TO", Call = "DL1AA",
            FixedTime = new PropTime(2026, 12, 13, 120), HoursAtStart = true,
            // Each swept hour gives a flat map of its hour number, so the table shows which hour landed where.
            HourSweepOverride = (t, lp, ct) =>
            {
                lock (swept) swept.Add(t.Hour);
                // Lat and Lon are copied from the controller, since a result that did not match
                // them could be read as coming from another place.
                var r = new PropResult { Time = t, Lat = ctl!.Lat, Lon = ctl.Lon, StepDeg = 15, PowerW = 100, Noise = ManMadeNoise.Rural };
                for (int b = 0; b < PropBands.Count; b++)
                {
                    var g = new float[61, 121];
                    for (int i = 0; i < 61; i++) for (int j = 0; j < 121; j++) g[i, j] = t.Hour;
                    // Only the slot for the swept path kind is filled (index 1 when lp is true,
                    // else 0), for every band.
                    r.Rel[b, lp ? 1 : 0] = g;
                }
                return Task.FromResult(r);
            },
        };

        ctl = new PropController(Cfg(), null, null);
        PropStatus? last = null; PropMapImage? img = null; PropHoursStatus? hours = null;
        using var done = new ManualResetEventSlim();
        ctl.StatusChanged += s => last = s;
        ctl.ImageReady += i => img = i;
        // The wait ends only when all 24 hours are done and the sweep has stopped, so the status
        // and the image are final by then.
        ctl.HoursChanged += h => { hours = h; if (h.Done == 24 && !h.Running) done.Set(); };
        ctl.Start();
        ctl.RequestMap(5, false, false, 240, 120, 1, 0, 0);
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "hours: " + hours + " status: " + last);
        ctl.Stop();

        Assert.Equal(20, last!.Published);
        Assert.False(last.FromCache);
        Assert.Null(last.Error);
        Assert.True(img!.HasGrid);
        double ny = ctl.ValueAt(5, false, false, 40.7, -74);
        Assert.InRange(ny, 0, 100);
        // The map's hour is 13, and its value is served for hour 13 of the table.
        Assert.Equal(ny, ctl.HoursValueAt(13, 5, false, 40.7, -74), 3);   // the map's hour serves the table
        Assert.Equal(6, ctl.HoursValueAt(6, 5, false, 40.7, -74), 3);
        // Hour 0 reads 24, so the midnight slot is filled by a sweep step whose Hour is 24.
        Assert.Equal(24, ctl.HoursValueAt(0, 5, false, 40.7, -74), 3);
        // Twenty-three hours are computed because the map already supplies the 24th. The sweep
        // starts at 14 and never runs 13.
        Assert.Equal(23, ctl.ComputedHours);
        Assert.Equal(14, swept[0]);                                       // from the hour after the map's on
        Assert.Equal(-1, swept.IndexOf(13));

        var again = new PropController(Cfg(), null, null);
        PropStatus? st2 = null; PropHoursStatus? h2 = null;
        using var done2 = new ManualResetEventSlim();
        again.StatusChanged += s => st2 = s;
        again.HoursChanged += h => { h2 = h; if (h.Done == 24 && !h.Running) done2.Set(); };
        again.Start();
        Assert.True(done2.Wait(TimeSpan.FromSeconds(30)), "hours: " + h2);
        again.Stop();
        // With the same config and data root, everything comes from the cache: nothing is computed
        // and all 23 swept hours are loaded.
        Assert.True(st2!.FromCache);
        Assert.Equal(0, again.ComputedHours);
        Assert.Equal(23, again.CachedHourLoads);
        Assert.Equal(6, again.HoursValueAt(6, 5, false, 40.7, -74), 3);
    }
}
