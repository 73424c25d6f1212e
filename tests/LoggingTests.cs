using System.Threading;
using System.Windows.Forms;
using DaldeLia.App;
using DaldeLia.Core.Host;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Spots;
using Xunit;

namespace DaldeLia.Tests;

[Collection("MainForm")]
public class LoggingTests
{
    private static IEnumerable<Control> All(Control p)
    {
        foreach (Control c in p.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    /// <summary>Mono's WindowsFormsSynchronizationContext posts every await continuation to one static
    /// control, made on the first thread that used it; once that thread has ended, a later window's awaits
    /// never resume. The UI thread points that control at itself while its window runs, then puts it back.</summary>
    private static readonly System.Reflection.FieldInfo? AwaitControl = typeof(WindowsFormsSynchronizationContext)
        .GetField("invoke_control", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

    /// <summary>Runs the main window on its own UI thread; <paramref name="tick"/> is called every 200 ms
    /// (also inside modal dialogs) until it returns true, then the window closes through its normal shutdown.</summary>
    internal static void RunMain(AppSettings settings, Func<MainForm, bool> tick)
    {
        Exception? failure = null;
        object? before = null;
        var ui = new Thread(() =>
        {
            try
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (_, e) => failure ??= e.Exception;
                var c = new Control();
                c.CreateControl();
                before = AwaitControl?.GetValue(null);
                AwaitControl?.SetValue(null, c);
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // A start after a clean end, as Program.Main does it (no "did not end properly" notice).
                SessionGuard.EndClean();
                typeof(SessionGuard).GetProperty(nameof(SessionGuard.PreviousSessionUnclean))!.SetValue(null, false);
                using var form = new MainForm(settings);
                var t = new System.Windows.Forms.Timer { Interval = 200 };
                t.Tick += (_, _) =>
                {
                    try { if (!tick(form)) return; }
                    catch (Exception ex) { failure ??= ex; }
                    t.Stop();
                    form.Close();
                };
                t.Start();
                Application.Run(form);
            }
            catch (Exception ex) { failure ??= ex; }
            finally { if (before != null) AwaitControl?.SetValue(null, before); }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(90)), "the window did not close");
        if (failure != null) throw new Exception("UI thread", failure);
    }

    /// <summary>From a fresh start: the station question refuses a malformed call and stores a valid one;
    /// then a QSO opened for a call as a double-click does shows what the HamQTH lookup (stand-in) answers
    /// and is saved into logbuch.db and logbuch.adi.</summary>
    [Fact]
    public void FreshStartAsksForTheStationThenLogsAQsoToDatabaseAndAdif()
    {
        int port = RigLogTests.FreePort();
        var table = Path.Combine(RigLogTests.TempProfile(), "stations.tsv");
        File.WriteAllText(table, "call\tfname\taddr2\tgrid\nK1ABC\tJohn\tBoston\tFN42\n");
        using var xml = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
            $"\"{RigLogTests.Stub("qrz-xml.py")}\" {port} dl9xx pw \"{table}\"") { UseShellExecute = false })!;
        RigLogTests.Rigctl(port); // waits until the port answers
        var settings = new AppSettings { LookupService = "HamQTH", HamQthUser = "dl9xx", HamQthPassword = "pw",
            HamQthXmlUrl = $"http://127.0.0.1:{port}/xml.php" };
        string? refused = null, qth = null;
        int waited = 0;
        LogQso? inDb = null;
        Dictionary<string, string>? inAdi = null;
        RunMain(settings, main =>
        {
            if (Application.OpenForms.OfType<StationSetupForm>().FirstOrDefault() is { } dlg)
            {
                var boxes = All(dlg).OfType<TextBox>().ToList();
                var ok = All(dlg).OfType<Button>().Single(b => b.Text == "OK");
                boxes[0].Text = "K1"; boxes[1].Text = "JO62QM";
                ok.PerformClick();
                Assert.True(dlg.Visible);                             // a malformed call keeps the question open
                refused = All(dlg).OfType<Label>().Last().Text;
                boxes[0].Text = "dl2abc/p";
                ok.PerformClick();
                return false;
            }
            if (refused == null || !main.Visible) return false;
            if (main.TestQsoForm == null) { main.TestOpenQso("k1abc"); return false; }   // as a double-click on the call does
            var f = main.TestQsoForm;
            TextBox Box(string label) => All(f).OfType<FlowLayoutPanel>()
                .Single(p => p.Controls.Count > 1 && p.Controls[0].Text == label).Controls.OfType<TextBox>().Single();
            if (Box("Name").Text != "John" && ++waited < 50) return false;   // the lookup's answer shows in the form
            qth = Box("QTH").Text;
            var on = main.TestQso.StartUtc!.Value.ToString("HHmmss");
            All(f).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            inDb = main.TestLogDb!.Query(null).SingleOrDefault(q => q.Call == "K1ABC" && q.F("TIME_ON") == on);
            inAdi = AdifReader.ReadFile(Path.Combine(UserDataPath.ProfileDir, AdifLog.FileName))
                .LastOrDefault(r => r["CALL"] == "K1ABC" && r["TIME_ON"] == on);
            return true;
        });
        xml.Kill();
        Assert.StartsWith("Callsign not recognized", refused);
        Assert.Equal("Boston", qth);
        Assert.Equal(("DL2ABC/P", "JO62QM"), (settings.OwnCall, settings.MyLocator));
        Assert.NotNull(inDb);
        Assert.Equal(("CW", "John"), (inDb!.Mode, inDb.F("NAME")));
        Assert.NotNull(inAdi);
        Assert.Equal(("CW", "John"), (inAdi!["MODE"], inAdi["NAME"]));
        Assert.True(LogbookCalls.Contains("K1ABC"));                 // the call now counts as worked
    }
}
