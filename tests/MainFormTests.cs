using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using DaldeLia.App;
using DaldeLia.Core.Host;
using Xunit;

namespace DaldeLia.Tests;

/// <summary>The main window runs its own message loop: it runs alone, after the parallel tests.</summary>
[CollectionDefinition("MainForm", DisableParallelization = true)]
public class MainFormCollection { }

[Collection("MainForm")]
public class MainFormTests
{
    /// <summary>The main window is built from fresh settings, shown, and closed through its normal
    /// shutdown (source stop, host dispose) without an exception on the UI thread.</summary>
    [Fact]
    public void MainWindowOpensAndClosesWithoutException()
    {
        string dir = Path.Combine(Path.GetTempPath(), "mainform-" + Guid.NewGuid().ToString("N"));
        Exception? failure = null;
        bool shown = false, closed = false;
        var ui = new Thread(() =>
        {
            try
            {
                AppSettings.DirOverride = dir;
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (_, e) => failure ??= e.Exception;
                // A start after a clean end, as Program.Main does it; another test of this process
                // may have left the session guard's "unclean" flag set, which would show a notice.
                SessionGuard.EndClean();
                typeof(SessionGuard).GetProperty(nameof(SessionGuard.PreviousSessionUnclean))!.SetValue(null, false);
                var settings = AppSettings.Load();
                settings.NoSave = true;                       // no station dialog, no files written
                // Mono's WindowsFormsSynchronizationContext posts through one control made on the
                // first thread that used it (another window test's thread): continuations of the
                // form's async handlers are posted to this form instead.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                using var form = new MainForm(settings);
                SynchronizationContext.SetSynchronizationContext(new PostToForm(form));
                form.Shown += (_, _) =>
                {
                    shown = true;
                    var t = new System.Windows.Forms.Timer { Interval = 1500 };
                    t.Tick += (_, _) => { t.Stop(); form.Close(); };
                    t.Start();
                };
                form.FormClosed += (_, _) => closed = true;
                Application.Run(form);
            }
            catch (Exception ex) { failure ??= ex; }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(90)), "the window did not close");
        Assert.Null(failure);
        Assert.True(shown);
        Assert.True(closed);
    }

    /// <summary>A telnet client's SKIMMER/STATUS DUPE reaches the main window's call status (grey on the
    /// waterfall and in the call list); another code clears it.</summary>
    [Fact]
    public void ATelnetStatusLineMarksTheCallAndAnotherCodeClearsIt()
    {
        var settings = new AppSettings { OwnCall = "DL0TST", MyLocator = "JO62QM", NoSave = true, TelnetEnabled = true,
            TelnetPort = RigLogTests.FreePort(), TelnetLocalOnly = true };
        Task? client = null;
        var codes = new List<string?>();
        var next = new System.Collections.Concurrent.BlockingCollection<string>();
        LoggingTests.RunMain(settings, main =>
        {
            client ??= Task.Run(() =>
            {
                using var tcp = new TcpClient("127.0.0.1", settings.TelnetPort) { ReceiveTimeout = 10000 };
                var s = tcp.GetStream();
                SpotsTests.ReadUntil(s, "callsign: ");
                SpotsTests.Send(s, "K1TST\r\n");
                SpotsTests.ReadUntil(s, "DaldeLia >");
                foreach (var code in new[] { "DUPE", "NEWCTY", "QRV" })
                {
                    next.TryTake(out _, 10000);                  // the window has shown the last code
                    SpotsTests.Send(s, $"SKIMMER/STATUS K1ABC 7035000 {code}\r\n");
                    SpotsTests.ReadUntil(s, "DaldeLia >");
                }
            });
            string? now = main.TestView.CallStatus?.TryGetValue("k1abc", out var c) == true ? c : null;
            if (codes.Count == 0 || now != codes[^1]) { codes.Add(now); next.Add(""); }
            return codes.Count == 4 || client.IsCompleted;
        });
        client!.Wait(5000);
        Assert.Equal(new[] { null, "DUPE", "NEWCTY", null }, codes);
    }

    /// <summary>The main window comes up at its saved width; computing the minimum width before the
    /// form was laid out widened it at every start.</summary>
    [Fact]
    public void TheMainWindowStartsAtItsSavedWidth()
    {
        var settings = new AppSettings { OwnCall = "DL0TST", NoSave = true, WindowX = 100, WindowY = 50, WindowW = 1200, WindowH = 800 };
        int width = 0;
        LoggingTests.RunMain(settings, main => { if (!main.Visible) return false; width = main.Width; return true; });
        Assert.Equal(1200, width);
    }

    /// <summary>From a fresh start the main window stands flush right of the call list (factory layout),
    /// and follows the list when it moves.</summary>
    [Fact]
    public void TheMainWindowStandsFlushRightOfTheCallListAndFollowsIt()
    {
        var settings = new AppSettings { OwnCall = "DL0TST", NoSave = true };
        var gaps = new List<int>();
        int ticks = 0;
        LoggingTests.RunMain(settings, main =>
        {
            if (Application.OpenForms.OfType<CallListForm>().FirstOrDefault() is not { Visible: true } list || !main.Visible) return false;
            // Docking is armed a moment after the start: wait up to 5 s for each place.
            if (main.Left != list.Right && ++ticks < 25) return false;
            gaps.Add(main.Left - list.Right);
            ticks = 0;
            list.Location = new System.Drawing.Point(list.Left + 60, list.Top + 40);
            return gaps.Count == 2;
        });
        Assert.Equal(new[] { 0, 0 }, gaps);
    }

    /// <summary>A restart places the windows where the last run saved them: the saved main window
    /// neither grows nor moves from one start to the next.</summary>
    [Fact]
    public void TheSavedWindowPlacesSurviveARestart()
    {
        AppSettings.DirOverride = Path.Combine(Path.GetTempPath(), "restart-" + Guid.NewGuid().ToString("N"));
        try
        {
            var saved = new List<string>();
            for (int run = 0; run < 2; run++)
            {
                var settings = AppSettings.Load();
                (settings.OwnCall, settings.MyLocator) = ("DL0TST", "JO62QM");
                int ticks = 0;
                LoggingTests.RunMain(settings, main => main.Visible && ++ticks > 10);
                var s = AppSettings.Load();
                saved.Add(string.Join(",", s.WindowFrame!) + " / " + string.Join(",", s.CallListFrame!));
            }
            Assert.Equal(saved[0], saved[1]);
        }
        finally { AppSettings.DirOverride = null; }
    }

    private sealed class PostToForm(Control form) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => form.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => form.Invoke(d, state);
    }
}
