/*
 * Checks three outputs of the host: a manual spot sent as an XML datagram to a UDP listener,
 * waterfall frames sent as spectrum datagrams that N1mmSpectrumFormat parses back, and the return
 * to the earlier Telnet and UDP outputs when a launched logger process ends. Listeners bind port
 * 0, so each run gets a free port. The last test launches a renamed copy of an executable and
 * kills it by that name in finally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using Xunit;

namespace DaldeLia.Tests;

public class SpotsOutTests
{
    [Fact]
    public void AManualSpotReachesTheUdpListenerAsN1mmXml()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // With a 3 s timeout a missing datagram makes Receive throw instead of blocking the test.
        listener.Client.ReceiveTimeout = 3000;
        var s = new AppSettings { OwnCall = "DL0TST", UdpSpotsEnabled = true, UdpSpotsHost = "127.0.0.1",
            UdpSpotsPort = ((IPEndPoint)listener.Client.LocalEndPoint!).Port };
        using var host = new SkimmerHost(s, "test");
        Assert.Null(host.StartUdpSpots());
        // 14 025 300 Hz is expected as 14025.3 in kHz; the spotter is the own call with -#
        // appended and the station name the plain own call.
        host.RequestManualSpot("OH2XYZ", 14_025_300, 17, 28, true);
        var from = new IPEndPoint(IPAddress.Any, 0);
        var spot = XElement.Parse(Encoding.UTF8.GetString(listener.Receive(ref from)));
        Assert.Equal("spot", spot.Name.LocalName);
        Assert.Equal("OH2XYZ", (string?)spot.Element("dxcall"));
        Assert.Equal("14025.3", (string?)spot.Element("frequency"));
        Assert.Equal("DL0TST-#", (string?)spot.Element("spottercall"));
        Assert.Equal("DL0TST", (string?)spot.Element("StationName"));
        Assert.Equal("CW", (string?)spot.Element("mode"));
        Assert.Equal("add", (string?)spot.Element("action"));
    }

    [Fact]
    public void WaterfallFramesArriveAsSpectrumDatagramsThatParseBack()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var sender = new N1mmSpectrumSender("127.0.0.1", ((IPEndPoint)listener.Client.LocalEndPoint!).Port)
        { BaseHz = 14_000_000, IntervalMs = 20 };
        sender.Start();
        // 4096 bins of 50 Hz from 14 000 kHz, one carrier 30 dB up at 14 100 kHz.
        var rel = new float[4096];
        rel[2000] = 30;
        // Bin 2000 at 50 Hz per bin is 100 kHz above BaseHz, i.e. 14 100 kHz.
        var frame = new WaterfallFrame(rel, rel.Length, 0, 50, 0);
        var sw = Stopwatch.StartNew();
        // The frame is offered again and again because the sender sends on its own 20 ms interval;
        // the loop stops once a datagram is waiting or after 3 s.
        while (listener.Available == 0 && sw.ElapsedMilliseconds < 3000) { sender.OfferFrame(frame); Thread.Sleep(5); }
        var from = new IPEndPoint(IPAddress.Any, 0);
        var xml = Encoding.UTF8.GetString(listener.Receive(ref from));
        Assert.True(N1mmSpectrumFormat.TryParse(xml, out var name, out var lo, out var hi, out var scaling, out var data), xml);
        Assert.Equal("DaldeLia", name);
        // 4096 bins of 50 Hz span 204.8 kHz, reported as 14000 to 14204 kHz, in 2048 columns, half
        // the bin count.
        Assert.Equal((14000, 14204), (lo, hi));
        Assert.Equal(0.05, scaling);
        Assert.Equal(2048, data.Length);
        int peak = Array.IndexOf(data, data.Max());
        Assert.Equal(1003, peak);      // (14100 − 14000) kHz / (204 kHz / 2048 columns)
        Assert.Equal(600, data[peak]); // 30 dB above the floor / 0.05
    }

    [Fact]
    public void WhenTheLoggerEndsN1mmModeStepsBackToTheEarlierOutputs()
    {
        // A copy of the N1MM+ stand-in under a name of its own: another run of the suite may have
        // an N1MMLogger.net of its own running, so the probe leaves that standard name out.
        var dir = Path.Combine(Path.GetTempPath(), "n1mm-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var name = "N1mmStandIn-" + Guid.NewGuid().ToString("N")[..8];
        var exe = Path.Combine(dir, name);
        File.Copy(RigLogTests.Stub("n1mm/build/N1MMLogger.net"), exe);
        // Makes the copy executable before it is launched.
        Process.Start(new ProcessStartInfo("chmod", $"+x \"{exe}\"") { UseShellExecute = false })!.WaitForExit();
        // The launcher's standard process name is never counted as running, so a logger from
        // another run cannot satisfy the check; any other name is looked up among live processes.
        Func<string, bool> running = n => n != N1mmLauncher.ProcessName && Process.GetProcessesByName(n).Length > 0;
        var s = new AppSettings { OwnCall = "DL0TST", TelnetEnabled = false, UdpSpotsEnabled = false, TelnetPort = RigLogTests.FreePort(),
            UdpSpotsPort = RigLogTests.FreePort(), N1mmAutoStart = true, N1mmExePath = exe };
        using var host = new SkimmerHost(s, "test");
        try
        {
            // Enter must return (true, true) before both services start without error.
            Assert.Equal((true, true), N1mmMode.Enter(s));
            Assert.Null(host.StartTelnet());
            Assert.Null(host.StartUdpSpots());
            // Ensure gets File.Exists, an empty list, the running check and a start delegate, and
            // must report Started.
            var started = N1mmLauncher.Ensure(s, File.Exists, () => Array.Empty<string>(), running, p => N1mmLauncher.Start(p));
            Assert.Equal(N1mmLauncher.Outcome.Started, started.Outcome);

            var watch = new N1mmWatch(() => N1mmLauncher.IsRunning(s.N1mmExePath, running));
            // Waits until the watch has seen the process run while Poll still reports no end.
            Assert.True(SpinWait.SpinUntil(() => !watch.Poll(s.N1mmMode) && watch.SeenRunning, 3000));
            foreach (var p in Process.GetProcessesByName(name)) using (p) p.Kill();
            bool ended = false;
            // The assignment keeps the last Poll result for the final assert.
            Assert.True(SpinWait.SpinUntil(() => ended = watch.Poll(s.N1mmMode), 3000));

            // Leave yields two flags that decide whether each service starts again; afterwards the
            // settings and host must show neither enabled nor running.
            var (telnet, udp) = N1mmMode.Leave(s);
            // The dispatcher runs each action at once, so Run finishes synchronously and done is
            // set before the assert.
            var steps = new N1mmRestoreSteps(a => a());
            bool done = false;
            steps.Run(new (string, Func<Task?>)[]
            {
                ("Telnet/UDP", () =>
                {
                    if (telnet) Assert.Null(host.StartTelnet());
                    if (udp) Assert.Null(host.StartUdpSpots());
                    return null;
                }),
            }, () => done = true, DateTime.UtcNow);
            Assert.True(ended && done);
            Assert.Equal(new[] { "Telnet/UDP" }, steps.Done);
            Assert.False(s.N1mmMode || s.TelnetEnabled || s.UdpSpotsEnabled);
            Assert.Null(host.Telnet);
            Assert.Null(host.UdpSpots);
        }
        finally
        {
            foreach (var p in Process.GetProcessesByName(name)) using (p) p.Kill();
            Directory.Delete(dir, true);
        }
    }
}
