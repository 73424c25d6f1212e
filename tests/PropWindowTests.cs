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

    /// <summary>The map window opens wholly on the screen. With auto zoom on (the default) the map zooms in
    /// on the decoded calls' spots in the USA, Japan and South Africa, and every spot stays on the map.</summary>
    [Fact]
    public void AutoZoomFitsTheSpotsAndKeepsThemOnTheMap()
    {
        string root = Path.Combine(Path.GetTempPath(), "propzoom-" + Guid.NewGuid().ToString("N"));
        var grids = new Dictionary<string, string> { ["K1ABC"] = "FN42", ["JA1XYZ"] = "PM95", ["ZS6ABC"] = "KG33" };
        using var loc = new PropQrzLocator((c, ct) => Task.FromResult(grids.TryGetValue(c, out var g)
            ? new LookupResult(c, "test", Grid: g) : new LookupResult(c, "test", Error: "not found")),
            Path.Combine(root, "qrz-standorte.json")) { GapMs = 0 };
        var f = new PropForm(new PropControllerConfig { DataRoot = root, Locator = "JN58TO", Call = "DL1AA",
            SsnUrl = "http://127.0.0.1:9/api/essn.json" }, loc);
        using var owner = new Form();
        f.FitToOwner(owner);                                     // placed as the main window opens it
        Assert.True(Screen.FromControl(owner).WorkingArea.Contains(f.Bounds), f.Bounds + " off the screen");
        f.Show();
        f.AutoZoom = true;                                       // as the main window sets it (on by default)
        var now = DateTime.UtcNow;
        var spots = grids.Keys.Select(c => (c, 14_025_000.0, now, true, true)).ToList();
        // Pushed again while waiting, as the main window's timer does: a rebuild that started before
        // the last call was located may finish last.
        PumpUntil(() => { f.SetSpots(spots, 10); return f.TestVisibleCalls().Count == 3; }, 10);
        f.TestAutoTick();
        Assert.True(f.TestView.Z > 1.0001, "no zoom");
        foreach (var call in grids.Keys)
        {
            var p = f.TestSpotPoint(call);
            Assert.True(p is { } q && q.X >= 0 && q.Y >= 0 && q.X < f.MapSize.Width && q.Y < f.MapSize.Height, call + " off the map: " + p);
        }
        f.Close();
    }
}
