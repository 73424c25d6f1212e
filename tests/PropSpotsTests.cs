/*
 * Tests PropZbFeed: a snapshot of spots goes in, and only secure spots come out, each placed at
 * its callbook grid and on its band. PropQrzLocator looks the calls up through a delegate backed
 * by a dictionary and keeps its results in a JSON file. Lookups finish in the background, so the
 * test counts Changed events until nothing is pending and both spots are present.
 */
using DaldeLia.App;
using DaldeLia.Core.Lookup;
using Xunit;

namespace DaldeLia.Tests;

public class PropSpotsTests
{
    [Fact]
    public void FeedPlacesSecureSpotsAtTheirCallbookGridOnTheirBand()
    {
        string dir = Path.Combine(Path.GetTempPath(), "propspots-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var grids = new Dictionary<string, string> { ["K1ABC"] = "FN42", ["JA1XYZ"] = "PM95" };
        // Calls missing from the dictionary get a result with an error, not an exception.
        using var loc = new PropQrzLocator((call, ct) => Task.FromResult(grids.TryGetValue(call, out var g)
            ? new LookupResult(call, "test", Grid: g) : new LookupResult(call, "test", Error: "not found")),
            Path.Combine(dir, "qrz-standorte.json")) { GapMs = 0 };
        var feed = new PropZbFeed(loc);
        using var located = new SemaphoreSlim(0);
        // The semaphore is released only when no lookups are pending, and the loop below waits on
        // it until both spots are placed.
        feed.Changed += () => { if (feed.Pending == 0) located.Release(); };
        var now = DateTime.UtcNow;
        // The tuple holds call, frequency in Hz, time, CQ and secure. The last flag decides
        // whether a spot is shown or only counted in Unsecured.
        feed.SetSnapshot(new List<(string, double, DateTime, bool, bool)>
        {
            ("K1ABC", 14_025_000, now, true, true),
            ("JA1XYZ", 7_010_000, now.AddMinutes(-1), false, true),
            ("DL9ZZZ", 14_030_000, now, false, false),             // not secure: not shown
        }, expiryMin: 10, rttyCalls: new HashSet<string> { "JA1XYZ" });
        while (feed.Spots.Count < 2) Assert.True(located.Wait(TimeSpan.FromSeconds(10)), "calls not located");

        Assert.Equal(1, feed.Unsecured);
        var k = feed.Spots.Single(s => s.Call == "K1ABC");
        Assert.Equal(5, k.Band);                                    // 20 m
        Assert.True(k.Cq);
        // Maidenhead square FN42 spans 42° to 43° north and 72° to 70° west, and the spot is
        // expected to fall inside it.
        Assert.InRange(k.Lat, 42, 43); Assert.InRange(k.Lon, -72, -70);
        var ja = feed.Spots.Single(s => s.Call == "JA1XYZ");
        Assert.Equal(3, ja.Band);                                   // 40 m
        Assert.True(ja.Rtty);
        // The call is in rttyCalls, so its spot is flagged Rtty and drawn as a square.
        Assert.Equal(PropSpotShape.Square, ja.Shape);
        feed.Detach();
    }
}
