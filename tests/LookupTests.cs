using System.Diagnostics;
using DaldeLia.Core.Lookup;
using Xunit;

namespace DaldeLia.Tests;

[Collection("MainForm")]  // sets the lookup services' static addresses, which the main window sets too
public class LookupTests
{
    private static Process Serve(string stub, int port, string args)
    {
        var p = Process.Start(new ProcessStartInfo("python3", $"\"{RigLogTests.Stub(stub)}\" {port} {args}") { UseShellExecute = false })!;
        RigLogTests.Rigctl(port); // waits until the port answers
        return p;
    }

    [Fact]
    public async Task LookupChainFallsBackToTheBaseCallAndReportsAWrongPassword()
    {
        int port = RigLogTests.FreePort();
        var table = Path.Combine(RigLogTests.TempProfile(), "stations.tsv");
        File.WriteAllText(table, "call\tfname\tname\taddr2\tgrid\tdxcc\tland\tcqzone\tlotw\n"
            + "DL1ABC\tHans\tMeier\tBerlin\tJO62qm\t230\tGermany\t14\t1\n");
        using var xml = Serve("qrz-xml.py", port, $"dl9xx \"pass word\" \"{table}\"");
        try
        {
            QrzLookup.BaseUrl = $"http://127.0.0.1:{port}/xml/current/";
            HamQthLookup.BaseUrl = $"http://127.0.0.1:{port}/xml.php";
            // "QRZ.com, then HamQTH" with a wrong QRZ.com password, as the program builds it.
            using var chain = LookupChain.Create("dl9xx", "wrong", "dl9xx", "pass word")!;
            var o = await CallLookupFallback.LookupAsync(chain, "dl1abc/p");
            Assert.Equal(("DL1ABC", true, "HamQTH", "Hans", "Berlin", "JO62qm", 230, 14, "1"),
                (o.BaseCall, o.Substitute, o.Result.Source, o.Result.Name, o.Result.Qth, o.Result.Grid,
                 o.Result.DxccNumber, o.Result.CqZone, o.Result.LotwQsl));
            Assert.Equal(LookupTokens.NotFound, (await CallLookupFallback.LookupAsync(chain, "K9ZZZ/P")).Result.Error);
            Assert.Equal("Login rejected: Username/password incorrect", (await chain.Services[0].LookupAsync("DL1ABC")).Error);
        }
        finally { xml.Kill(); }
    }

    [Fact]
    public async Task LotwServiceLoadsTheActivityListAndMarksACall()
    {
        var profile = RigLogTests.TempProfile();
        int port = RigLogTests.FreePort();
        var csv = Path.Combine(profile, "activity.csv");
        // The service takes a list only when it holds at least 10 000 calls.
        File.WriteAllLines(csv, Enumerable.Range(0, 10_000).Select(i => $"K{i / 26 / 26}{(char)('A' + i / 26 % 26)}{(char)('A' + i % 26)},2026-12-01,10:00:00")
            .Append("DL1ABC,2026-12-02,08:15:00"));
        var cache = Path.Combine(profile, "cache");
        using var lotw = Serve("lotw-report.py", port, $"dl9xx pw \"{Path.Combine(profile, "none.adi")}\" \"{csv}\"");
        try
        {
            var now = new DateTime(2026, 12, 6, 8, 0, 0, DateTimeKind.Utc);
            using var svc = new LotwService(cache) { SourceUrl = $"http://127.0.0.1:{port}/lotw-user-activity.csv", UtcNow = () => now };
            Assert.True(await svc.RefreshIfDueAsync(), svc.Status);
            Assert.True(svc.IsLotw("dl1abc/p"), svc.Status);
            Assert.False(svc.IsLotw("DL2XYZ"));
            // A day later the unchanged list is only checked (304), not fetched again.
            now = now.AddDays(1);
            Assert.True(await svc.RefreshIfDueAsync());
            Assert.Equal((2, 1, 10_001), (svc.Requests, svc.Downloads, svc.Count));
            // The next start marks the call from the cache before any request.
            using var next = new LotwService(cache);
            next.LoadCache();
            Assert.True(next.IsLotw("DL1ABC"));
        }
        finally { lotw.Kill(); }
    }
}
