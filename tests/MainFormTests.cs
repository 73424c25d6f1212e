using System.Threading;
using System.Windows.Forms;
using DaldeLia.App;
using DaldeLia.Core.Host;
using Xunit;

namespace DaldeLia.Tests;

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
                LoggingTests.OwnAwaits();                     // its close awaits the source stop
                var settings = AppSettings.Load();
                settings.NoSave = true;                       // no station dialog, no files written
                using var form = new MainForm(settings);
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
}
