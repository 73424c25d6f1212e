using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DaldeLia.App;
using DaldeLia.Core.Lookup;
using DaldeLia.Prop;
using Xunit;

namespace DaldeLia.Tests;

[Collection("MainForm")]  // windows run one at a time
public class PropWindowTests
{
    private static void PumpUntil(Func<bool> done, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void MapWindowOpenedAsTheMainWindowDoesComputesLogsInToRbnAndClosesCleanly()
    {
        string root = Path.Combine(Path.GetTempPath(), "propwin-" + Guid.NewGuid().ToString("N"));
        var opt = new PropOptions { DataRoot = root };
        Directory.CreateDirectory(opt.EngineDir);
        File.Copy(PropTests.StandInEngine(), Path.Combine(opt.EngineDir, "ITURHFProp"));
        // The RBN telnet address comes from the setting: here a listener on this machine.
        var rbn = new TcpListener(IPAddress.Loopback, 0);
        rbn.Start();
        PropForm.RbnEndpoint = ("127.0.0.1", ((IPEndPoint)rbn.LocalEndpoint).Port);
        var loc = new PropQrzLocator((c, ct) => Task.FromResult(new LookupResult(c, "QRZ.com", null, null, null, null, "QRZ.com is not set up")),
            Path.Combine(root, "qrz-standorte.json"));
        var cfg = new PropControllerConfig
        {
            DataRoot = root, Locator = "JN58TO", Call = "DL1AA",
            GeoJsonPath = Path.Combine(AppContext.BaseDirectory, "ne_110m_land.geojson"),
            SsnUrl = "http://127.0.0.1:9/api/essn.json",
        };
        var f = new PropForm(cfg, loc);
        f.Show();
        PumpUntil(() => !double.IsNaN(f.TestCtl.ValueAt(5, false, false, 40.7, -74)), 60);
        Assert.InRange(f.TestCtl.ValueAt(5, false, false, 40.7, -74), 0, 100);

        // The RBN view starts the telnet client, which answers the login prompt with the own call.
        f.TestClickRbn();
        var accept = rbn.AcceptTcpClientAsync();
        PumpUntil(() => accept.IsCompleted, 10);
        using var peer = accept.Result;
        var s = peer.GetStream();
        var prompt = System.Text.Encoding.ASCII.GetBytes("Please enter your call: ");
        s.Write(prompt, 0, prompt.Length);
        var login = new StreamReader(s).ReadLineAsync();
        PumpUntil(() => login.IsCompleted, 10);
        Assert.Equal("DL1AA", login.Result?.Trim());

        f.Close();
        Assert.True(f.IsDisposed);
        rbn.Stop();
    }
}
