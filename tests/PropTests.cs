/*
 * Tests for the propagation code: an hour sweep that runs the engine program, the grid cache, the
 * land outline used to shade the map, and the sunspot-number provider with its cache.
 * StandInEngine finds the engine program built under stubs/iturhfprop by searching upward from the
 * test binaries. Options makes a fresh data root with a copy of that program for each test. The
 * sunspot test starts a local Python server and kills it to check that the cached value stays
 * available.
 */
using DaldeLia.Prop;
using Xunit;

namespace DaldeLia.Tests;

public class PropTests
{
    /// <summary>The engine stand-in that tests/run builds from stubs/iturhfprop.</summary>
    internal static string StandInEngine()
    {
        // Searches from the test output folder up to the file-system root, so the tests find the
        // build wherever the output folder is nested.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            string p = Path.Combine(d.FullName, "stubs", "iturhfprop", "build", "ITURHFProp");
            if (File.Exists(p)) return p;
        }
        throw new FileNotFoundException("engine stand-in not built (tests/run builds it)");
    }

    static PropOptions Options()
    {
        var o = new PropOptions
        {
            DataRoot = Path.Combine(Path.GetTempPath(), "prop-" + Guid.NewGuid().ToString("N")),
            Lat = 48.6, Lon = 11.8, Call = "DL1AA", PowerW = 100, StepDeg = 15,
        };
        // Each call copies the engine into its own fresh data root, so tests never share work
        // files.
        Directory.CreateDirectory(o.EngineDir);
        File.Copy(StandInEngine(), Path.Combine(o.EngineDir, "ITURHFProp"));
        return o;
    }

    [Fact]
    public async Task HourSweepRunsTheEngineAndGivesAWorldMapPerBand()
    {
        var opt = Options();
        // lp is false, so only the short-path slot of each band is filled.
        var res = await new PropHourSweep(opt).RunAsync(new PropTime(2026, 12, 13, 120), lp: false, CancellationToken.None);

        Assert.Equal(10, res.Published);
        // Index 5 is the 20 m band and index 1 the 80 m band, as in the band indices the other
        // tests use.
        var m20 = res.Rel[5, 0]; var m80 = res.Rel[1, 0];
        Assert.Equal(61, m20.GetLength(0)); Assert.Equal(121, m20.GetLength(1));
        Assert.NotNull(res.Snr[5, 0]);
        Assert.Null(res.Rel[5, 1]);
        int differ = 0;
        for (int r = 0; r < 61; r++) for (int c = 0; c < 121; c++)
        {
            Assert.InRange(m20[r, c], 0f, 100f);
            // A cell counts as different when the two bands differ by more than 5 there. Over 500
            // of the 7381 cells must differ, so the bands cannot be copies of one map.
            if (Math.Abs(m20[r, c] - m80[r, c]) > 5) differ++;
        }
        Assert.True(differ > 500, "20 m and 80 m maps alike: " + differ);
        // After the sweep, the work folder either does not exist or has no subfolders, so no run
        // folders are left behind.
        Assert.False(Directory.Exists(Path.Combine(opt.EngineDir, "work")) && Directory.GetDirectories(Path.Combine(opt.EngineDir, "work")).Length > 0);
    }

    [Fact]
    public void CacheWritesAndReadsBackTheGrids()
    {
        var res = new PropResult { Time = new PropTime(2026, 3, 24, 88.4), Lat = 1, Lon = 2, StepDeg = 15, PowerW = 5, Noise = ManMadeNoise.Quiet };
        var g = new float[61, 121];
        // Each cell gets its own value from its position; for example, row 1, column 0 gets 121 %
        // 1000 / 10 = 12.1. This shows whether rows or columns come back swapped.
        for (int r = 0; r < 61; r++) for (int c = 0; c < 121; c++) g[r, c] = (r * 121 + c) % 1000 / 10f;
        res.Rel[3, 1] = g;
        string dir = Path.Combine(Path.GetTempPath(), "propc-" + Guid.NewGuid().ToString("N"));
        PropCache.Save(res, dir);

        // The file name depends on the band and the path kind. Only band 3, slot 1 was filled, and
        // only that one file is written.
        string path = Path.Combine(dir, PropCache.FileName(3, true, false));
        var back = PropCache.Load(path, PropCache.HeaderKey(res, 3, true, false));
        Assert.Equal(g, back);
        Assert.Single(Directory.GetFiles(dir));
        var other = new PropResult { Time = res.Time with { Hour = 1 }, Lat = 1, Lon = 2, StepDeg = 15, PowerW = 5, Noise = ManMadeNoise.Quiet };
        // The same file loaded with a header key for another hour gives null, so stale grids are
        // not used.
        Assert.Null(PropCache.Load(path, PropCache.HeaderKey(other, 3, true, false)));
    }

    [Fact]
    public void ShippedLandFileShadesLandOnTheMap()
    {
        var land = DaldeLia.App.PropLand.Load(Path.Combine(AppContext.BaseDirectory, "ne_110m_land.geojson"));
        Assert.Equal(1, land.Frac(48.6, 11.8));      // Bavaria
        Assert.Equal(0, land.Frac(40, -30));         // North Atlantic
        Assert.Equal(1, land.Frac(-80, 100));        // Antarctica
        // The map is 200 by 100 pixels, so a pixel's index is row × 200 + column.
        var img = DaldeLia.App.PropMap.Render(null, 5, false, false, 200, 100, 48.6, 11.8, new DateTime(2026, 6, 21, 12, 0, 0, DateTimeKind.Utc), land, grayline: false);
        Assert.True(img.Coast.Count > 50);
        // Pixel (row 50, column 107) lies on land and pixel (row 38, column 67) lies on sea, so
        // their colours must differ.
        Assert.NotEqual(img.Px[50 * 200 + 107], img.Px[38 * 200 + 67]);   // Central Africa vs. western Atlantic
    }

    [Fact]
    public async Task SsnComesFromTheServerThenFromTheCacheAndStaysWhenTheServerIsGone()
    {
        string repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(StandInEngine())!, "..", "..", ".."));
        // The port is random, and the server may take a moment to start listening, so the first
        // requests may fail.
        int port = new Random().Next(20000, 60000);
        var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
            $"\"{Path.Combine(repo, "stubs", "ssn", "ssn_server.py")}\" \"{Path.Combine(repo, "stubs", "ssn", "essn.json")}\" {port}")
            { UseShellExecute = false, RedirectStandardError = true })!;
        try
        {
            var opt = new PropOptions { DataRoot = Path.Combine(Path.GetTempPath(), "ssn-" + Guid.NewGuid().ToString("N")), SsnUrl = $"http://127.0.0.1:{port}/api/essn.json" };
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var ssn = new SsnProvider(opt, null, http);
            SsnInfo live = null!;
            // Each try forces a refresh and waits 100 ms after a failure, for at most 50 tries, or
            // about five seconds.
            for (int i = 0; i < 50; i++)            // until the server listens
            {
                live = await ssn.GetAsync(CancellationToken.None, forceRefresh: true);
                if (live.Source == SsnSource.Live) break;
                await Task.Delay(100);
            }
            Assert.Equal(SsnSource.Live, live.Source);
            Assert.Equal(119.7, live.Ssn);          // the newest entry
            // Without forceRefresh, the value just fetched comes from the cache.
            Assert.Equal(SsnSource.Cache, (await ssn.GetAsync(CancellationToken.None)).Source);

            server.Kill(); server.WaitForExit();
            // With the server gone, a forced refresh still returns the cached value, with a note
            // saying the server is offline.
            var offline = await ssn.GetAsync(CancellationToken.None, forceRefresh: true);
            Assert.Equal(SsnSource.Cache, offline.Source);
            Assert.Equal(119.7, offline.Ssn);
            Assert.StartsWith("KC2G offline", offline.Note);
        }
        finally { if (!server.HasExited) server.Kill(); }
    }
}
