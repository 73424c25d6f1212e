using System.Diagnostics;
using System.Windows.Forms;
using DaldeLia.Core.Host;

namespace DaldeLia.App;

internal static class Program
{
    /// <summary>Set by the factory reset: start the program again after the window closes.</summary>
    public static bool RestartRequested { get; set; }

    [STAThread]
    private static void Main(string[] args)
    {
        // --no-save: this session changes no file of the profile (see UserDataPath).
        if (args.Contains("--no-save")) UserDataPath.Isolate();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SessionGuard.Begin();
        Application.ThreadException += (_, e) => SessionGuard.LogCrash("UI thread", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => SessionGuard.LogCrash("AppDomain", e.ExceptionObject as Exception);
        var settings = AppSettings.Load();
        if (UserDataPath.IsIsolated) settings.NoSave = true;
        Application.Run(new MainForm(settings));
        if (RestartRequested)
        {
            string exe = Application.ExecutablePath;
            if (OperatingSystem.IsWindows()) Process.Start(exe);
            else Process.Start("mono", "\"" + exe + "\"");
        }
    }
}
