/*
 * Checks that the lookup window shows the reason a login was rejected even when the call is in the
 * logbook. A local Python script answers XML lookups for one user and password, and the test logs
 * in with a wrong password. The ToPort handler sends every request to that local port, whatever
 * the lookup's configured address is.
 */
using DaldeLia.App;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Spots;
using Xunit;

namespace DaldeLia.Tests;

[Collection("MainForm")]  // windows run one at a time
public class QslLookupAppTests
{
    [Fact]
    public async Task LookupWindowShowsARejectedLoginEvenForACallInTheLogbook()
    {
        int port = RigLogTests.FreePort();
        var table = Path.Combine(RigLogTests.TempProfile(), "stations.tsv");
        File.WriteAllText(table, "call\tname\nDL1ABC\tMeier\n");
        using var xml = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
            $"\"{RigLogTests.Stub("qrz-xml.py")}\" {port} dl9xx right \"{table}\"") { UseShellExecute = false })!;
        try
        {
            RigLogTests.Rigctl(port); // waits until the port answers
            // LogbookCalls is static and is reset in finally, so the call being in the logbook
            // does not affect other tests.
            LogbookCalls.Set(new[] { "OH2BH" });
            // The requests go to the stand-in whatever QrzLookup.BaseUrl other tests have set meanwhile.
            using var qrz = new QrzLookup("dl9xx", "wrong", new ToPort(port));
            using var form = new LookupResultForm(await CallLookupFallback.LookupAsync(qrz, "OH2BH"), "OH2BH");
            Assert.Equal("OH2BH: Login rejected: Username/password incorrect", form.TestInfoText);
        }
        finally { xml.Kill(); LogbookCalls.Set(Array.Empty<string>()); }
    }

    private sealed class ToPort(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // Each request URI is rewritten to plain HTTP on the local port with the path
            // /xml/current/, and its query string is kept.
            r.RequestUri = new UriBuilder(r.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port, Path = "/xml/current/" }.Uri;
            return base.SendAsync(r, ct);
        }
    }
}
