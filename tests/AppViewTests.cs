using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DaldeLia.App;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using Xunit;

namespace DaldeLia.Tests;

// The window tests run alone, in one collection with the main window test: Mono's WinForms shares its
// X11 driver between threads, and both use the session guard.
[Collection("MainForm")]
public class AppViewTests
{
    /// <summary>Runs a window test on its own STA thread and passes its exception on.</summary>
    static void OnUi(Action body)
    {
        Exception? failure = null;
        var t = new Thread(() => { try { body(); } catch (Exception ex) { failure = ex; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (failure != null) throw new Exception("UI thread: " + failure.Message, failure);
    }

    [Fact]
    public void CallListWindowShowsItsCallsHighestFrequencyFirst()
    {
        var calls = new CallList();
        var now = DateTime.UtcNow;
        calls.UpdateRtty("DL1ABC", 14_080_500, 12, true, false, null, now);
        calls.UpdateRtty("K1ABC", 14_083_000, 15, true, false, null, now);
        OnUi(() =>
        {
            using var f = new CallListForm(calls, hz => (hz / 1000).ToString("F1", CultureInfo.InvariantCulture), 10);
            f.Show();
            Application.DoEvents();
            var rows = f.TestListView.Items.Cast<ListViewItem>().Select(i => ((CallEntry)i.Tag!).Call).ToArray();
            Assert.Equal("K1ABC DL1ABC", string.Join(" ", rows));
        });
    }

    [Fact]
    public void SkimmerViewDrawsTheCallOfAStoreRow()
    {
        static ChannelSnapshot Snap(double hz, string text) => new(3, hz, 24, 18, false, text, text.Length, 0.9, true);
        OnUi(() =>
        {
            Bitmap Render(DisplayTextStore store)
            {
                using var v = new SkimmerView { Width = 700, Height = 500 };
                v.Window.SetRange(14_000_000, 14_100_000);
                v.Window.SetCenter(14_025_000);
                v.StoreClock = () => 11;
                v.SetStore(store);
                var bmp = new Bitmap(v.Width, v.Height);
                v.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                return bmp;
            }
            var store = new DisplayTextStore();
            store.Update(new[] { Snap(14_025_000, "CQ DE DL1ABC ") }, 10);
            store.Update(new[] { Snap(14_025_000, "CQ DE DL1ABC DL1ABC K ") }, 11);
            Assert.Equal("DL1ABC", Assert.Single(store.Rows).Call);
            using var empty = Render(new DisplayTextStore());
            using var withCall = Render(store);
            Assert.True(Differs(empty, withCall), "the call column looks the same with and without the row");
        });
    }

    /// <summary>Off Windows the GDI presenter cannot draw (gdi32/user32/dwmapi are missing) and, once
    /// started, owns the waterfall so the UI path stops drawing it: with a waterfall source the view
    /// must keep drawing on the UI thread.</summary>
    [Fact]
    public void WaterfallRenderLoopStaysOnTheUiThreadOffWindows()
    {
        OnUi(() =>
        {
            using var form = new Form { Width = 600, Height = 400 };
            var v = new SkimmerView { Dock = DockStyle.Fill, WaterfallSource = () => null! };
            form.Controls.Add(v);
            form.Show();
            v.StartRenderLoop();
            var until = DateTime.UtcNow.AddMilliseconds(300);
            while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.False(v.PresenterActive);
        });
    }

    [Fact]
    public void SettingsDialogShowsTheSettingsAndWritesAnEditBackClamped()
    {
        var s = new DaldeLia.Core.Host.AppSettings { DxMinKm = 2500 };
        OnUi(() =>
        {
            using var dlg = new SettingsDialog(s, "Display", (cat, name) => cat.Contains("Display"));
            dlg.Show();
            Application.DoEvents();
            Assert.Equal(2500, dlg.Values.DxMinKm);
            dlg.Values.DxMinKm = 99999;
            dlg.ApplyTo(s);
        });
        Assert.Equal(20000, s.DxMinKm);
        DaldeLia.Core.Host.AppSettings.DirOverride = Path.Combine(Path.GetTempPath(), "dlg-" + Guid.NewGuid().ToString("N"));
        try { s.SaveNow(); Assert.Equal(20000, DaldeLia.Core.Host.AppSettings.Load().DxMinKm); }
        finally { DaldeLia.Core.Host.AppSettings.DirOverride = null; }
    }

    /// <summary>The RBN client logs in with the own call at the server's "call:" prompt and reports
    /// only the spots of the own call.</summary>
    [Fact]
    public void RbnClientLogsInAtThePromptAndReportsOnlyOwnSpots()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        string? login = null;
        var feed = Task.Run(() =>
        {
            using var c = server.AcceptTcpClient();
            var st = c.GetStream();
            void Send(string t) { var b = Encoding.ASCII.GetBytes(t); st.Write(b, 0, b.Length); }
            Send("Welcome to the Reverse Beacon Network.\r\nPlease enter your call: ");
            login = new StreamReader(st, Encoding.ASCII).ReadLine();
            Send("DX de DK8NE-#:     7025.0  OK1XYZ       CW    18 dB  22 WPM  CQ      1233Z\r\n");
            Send("DX de DK8NE-#:     7025.1  DL1ABC       CW    12 dB  24 WPM  CQ      1234Z\r\n");
            Thread.Sleep(2000);
        });
        var got = new List<RbnSpot>();
        var seen = new ManualResetEventSlim();
        using (var rbn = new RbnClient("dl1abc", "127.0.0.1", port))
        {
            rbn.OwnSpot += sp => { lock (got) got.Add(sp); seen.Set(); };
            rbn.Start();
            Assert.True(seen.Wait(10000), "no own spot: " + rbn.Status);
            Assert.Equal(2, rbn.Parsed);
        }
        server.Stop();
        Assert.Equal("DL1ABC", login);
        var spot = Assert.Single(got);
        Assert.Equal("DK8NE", spot.Skimmer);
        Assert.Equal("DL1ABC", spot.Spotted);
        Assert.Equal(7025.1, spot.KHz);
        Assert.Equal(12, spot.SnrDb);
        Assert.Equal(24, spot.Speed);
    }

    /// <summary>The spot history of the own call: a reply that rejects the ID with a new one is
    /// retried once with it; of the spots, only the own call's newest per skimmer and band stay.</summary>
    [Fact]
    public void RbnHistoryTakesTheNewIdAndKeepsTheNewestOwnSpotPerSkimmer()
    {
        var urls = new List<string>();
        RbnHistory.TestSetToken(RbnHistory.StartToken);
        RbnHistory.Fetcher = (url, _) =>
        {
            urls.Add(url);
            return Task.FromResult(url.Contains("h=77aa11")
                ? "{\"spots\":{\"1\":[\"DK8NE-#\",\"7025.0\",\"DL1ABC\",12,24,0,300,0,1]," +
                  "\"2\":[\"DK8NE-#\",\"7025.1\",\"DL1ABC\",15,24,0,60,0,1]," +
                  "\"3\":[\"OH6BG-#\",\"7025.0\",\"OK1XYZ\",20,22,0,60,0,1]}}"
                : "{\"error\":\"invalid id\",\"ver_h\":\"77aa11\"}");
        };
        try
        {
            var (spots, error) = RbnHistory.FetchAsync("dl1abc", 15, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Null(error);
            Assert.Equal(2, urls.Count);
            Assert.Equal("77aa11", RbnHistory.Token);
            var s = Assert.Single(spots);
            Assert.Equal(("DK8NE", 15, "CW"), (s.Skimmer, s.SnrDb, s.Mode));
        }
        finally { RbnHistory.Fetcher = null; RbnHistory.TestSetToken(RbnHistory.StartToken); }
    }

    /// <summary>A run that ends without EndClean leaves its marker: the next start reports the
    /// session as unclean, with the crash recorded after the marker.</summary>
    [Fact]
    public void SessionGuardReportsACrashedRunAtTheNextStart()
    {
        SessionGuard.EndClean();
        SessionGuard.Begin();
        SessionGuard.LogCrash("UI thread", new InvalidOperationException("boom"));
        SessionGuard.Begin();
        Assert.True(SessionGuard.PreviousSessionUnclean);
        Assert.True((SessionGuard.CrashInfo ?? "").Contains("UI thread: InvalidOperationException: boom"), SessionGuard.CrashInfo);
        SessionGuard.EndClean();
        Assert.False(File.Exists(SessionGuard.MarkerPath));
        // later windows in this process start as after a clean end
        typeof(SessionGuard).GetProperty(nameof(SessionGuard.PreviousSessionUnclean))!.SetValue(null, false);
    }

    /// <summary>Our own transmission shows in the receiver as a sudden full-scale broadband signal:
    /// the tone monitor holds the audio until the TX guard has judged it, and mutes those blocks.</summary>
    [Fact]
    public void ToneMonitorMutesOurOwnTransmission()
    {
        const int rate = 48000, blk = 1024;
        var chain = new CwToneChain(rate, complex: true, 500);
        var rnd = new Random(7);
        bool mutedBefore = false, mutedInTx = false, mutedAfter = false;
        for (int b = 0; b < 5 * rate / blk; b++)
        {
            double t = (double)b * blk / rate;
            float amp = t >= 2.0 && t < 3.0 ? 0.95f : 0.002f;
            var data = new float[2 * blk];
            for (int i = 0; i < data.Length; i++) data[i] = (float)((rnd.NextDouble() * 2 - 1) * amp);
            chain.Process(data, data.Length, 700);
            // MutedByTx tells of the blocks just released, which lag the input by the look-ahead.
            if (t < 1.9) mutedBefore |= chain.MutedByTx;
            else if (t >= 2.5 && t < 3.0) mutedInTx |= chain.MutedByTx;
            else if (t >= 4.0) mutedAfter |= chain.MutedByTx;
        }
        Assert.False(mutedBefore, "muted before the transmission");
        Assert.True(mutedInTx, "not muted during the transmission");
        Assert.False(mutedAfter, "still muted after the transmission");
        Assert.Equal(1, chain.TxEpisodes);
    }

    static bool Differs(Bitmap a, Bitmap b)
    {
        for (int y = 0; y < a.Height; y++)
            for (int x = 0; x < a.Width; x++)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) return true;
        return false;
    }
}
