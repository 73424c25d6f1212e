/*
 * EngineInstaller finds the ITURHFProp executable under the engine folder and checks for the
 * month's coefficient files, only reporting what is missing. EngineProcess starts an executable
 * with "-s" and quoted input and output paths, either directly or behind a configured launcher
 * command. It gathers stdout and stderr into one buffer and waits for exit, a timeout or the
 * caller's cancellation. A hang is killed and raised as TimeoutException. An exit code other than
 * 0, 1000 or 232, or a missing output file, is raised as InvalidOperationException with the
 * output's tail.
 */
namespace DaldeLia.Prop;

using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Sucht ITURHFProp und seine Monatsdaten unter <see cref="PropOptions.EngineDir"/>. Es gibt keine Download-Adresse:
/// eine fehlende Engine wird gemeldet, nicht geholt.</summary>
public sealed class EngineInstaller
{
    readonly PropOptions opt;
    readonly Action<string> log;

    public EngineInstaller(PropOptions options, Action<string>? log = null)
    {
        opt = options;
        this.log = log ?? (_ => { });
    }

    /// <summary>
    /// Names[0] is the fallback on Windows and Names[1] elsewhere; on case-sensitive file systems
    /// the last two are distinct files.
    /// </summary>
    static readonly string[] Names = { "ITURHFProp.exe", "ITURHFProp", "iturhfprop" };

    /// <summary>Pfad der Engine (erster vorhandener Kandidat, sonst der erwartete Pfad).</summary>
    public string ExePath
    {
        get
        {
            // Looks in the engine folder first and then in its bin subfolder, trying each name in
            // order, and the first existing file wins. For example, a file at bin/iturhfprop is
            // found only after all three names failed in the folder itself.
            foreach (string sub in new[] { "", "bin" })
                foreach (string n in Names)
                {
                    string p = Path.Combine(opt.EngineDir, sub, n);
                    if (File.Exists(p)) return p;
                }
            // With no file found, the expected path is returned, so the check in EnsureAsync fails
            // and its message names that path.
            return Path.Combine(opt.EngineDir, OperatingSystem.IsWindows() ? Names[0] : Names[1]);
        }
    }

    /// <summary>Engine muss vorhanden sein; fehlende Monatsdaten werden gemeldet (die Engine selbst bricht dann ab).</summary>
    public Task EnsureAsync(int month, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(opt.EngineDir);
        string exe = ExePath;
        if (!File.Exists(exe))
            throw new FileNotFoundException(
                $"ITURHFProp not found: install the ITU-R P.533 engine as {exe} with its data in {Path.Combine(opt.EngineDir, "Data")}", exe);
        string data = Path.Combine(opt.EngineDir, "Data");
        // Two-digit month, so month 3 looks for COEFF03W.txt or COEFF03W.BIN; when neither is
        // there, this only logs.
        string mm = month.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        if (!File.Exists(Path.Combine(data, "COEFF" + mm + "W.txt")) && !File.Exists(Path.Combine(data, "COEFF" + mm + "W.BIN")))
            log("Propagation: P.533 coefficients for month " + mm + " not found in " + data);
        return Task.CompletedTask;
    }
}

/// <summary>Startet ITURHFProp (oder den Starter aus <see cref="PropOptions.EngineLauncher"/>) auf einer Eingabedatei.</summary>
public static class EngineProcess
{
    public static async Task RunAsync(string exe, string inPath, string outPath, bool prio,
        PropOptions opt, Action<string> log, CancellationToken ct)
    {
        string args = "-s " + Q(inPath) + " " + Q(outPath);
        string file = exe;
        if (!string.IsNullOrWhiteSpace(opt.EngineLauncher))
        {
            // The launcher is split at its first space into program and arguments, and the quoted
            // exe follows. "run -x" gives file "run" and args -x "<exe>" -s "<in>" "<out>".
            string l = opt.EngineLauncher!.Trim();
            int sp = l.IndexOf(' ');
            file = sp < 0 ? l : l[..sp];
            args = (sp < 0 ? "" : l[(sp + 1)..] + " ") + Q(exe) + " " + args;
        }
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
        };
        var outText = new StringBuilder();
        using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Continuations run asynchronously, so the awaiting code does not resume on the thread
        // raising Exited.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        p.Exited += (_, _) => done.TrySetResult(true);
        // Both handlers write one builder from different threads, hence the lock.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (outText) outText.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (outText) outText.AppendLine(e.Data); };
        if (!p.Start()) throw new InvalidOperationException("ITURHFProp did not start: " + file);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        if (!prio)
            try { p.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException) { }

        // Cancels on the caller's token or after EngineTimeout, whichever comes first, and either
        // case cancels the wait below.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(opt.EngineTimeout);
        using (cts.Token.Register(() => done.TrySetCanceled()))
        {
            try { await done.Task.ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Kill errors from an already finished process are ignored. Checking ct next tells
                // the caller's cancellation apart from the timeout.
                try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException("ITURHFProp took longer than " + opt.EngineTimeout + ": " + Path.GetFileName(inPath));
            }
        }
        // With redirected asynchronous reads, this wait also lets the output events finish, so
        // outText is complete.
        p.WaitForExit();
        // ITURHFProp ends with RTN_MAINOK (1000; 232 where exit codes are one byte).
        if (p.ExitCode is not (0 or 1000 or 1000 & 0xFF) || !File.Exists(outPath))
        {
            string tail;
            lock (outText) tail = outText.ToString().Trim();
            // Only the last 400 characters of the combined output go into the log and exception.
            if (tail.Length > 400) tail = tail[^400..];
            log("Propagation: ITURHFProp exit " + p.ExitCode + ": " + tail);
            throw new InvalidOperationException("ITURHFProp failed (exit " + p.ExitCode + ") on " + Path.GetFileName(inPath) + ": " + tail);
        }
    }

    /// <summary>
    /// Wraps in double quotes and backslash-escapes inner quotes: a"b becomes "a\"b".
    /// </summary>
    static string Q(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";
}
