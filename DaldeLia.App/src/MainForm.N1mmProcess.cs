/*
 * Keeps N1MM+ running while N1MM+ mode is on, and puts the app back into normal mode once N1MM+
 * ends. It finds the N1MM+ executable through registry entries and Start menu shortcuts.
 * SetupTipGuard starts two timers: the watch timer keeps a handle to the N1MM+ process and polls
 * N1mmWatch, and the fast timer feeds N1mmExitWatch, which can show the wait notice, cancel it or
 * start the restore. The restore runs as an ordered step list in N1mmRestoreSteps, whose actions
 * are sent to the UI thread with BeginInvoke. The fields _n1mmProc, _n1mmProcExited,
 * _n1mmRestoring and _n1mmSteps are shared by these paths. The rest sets up the compact
 * Viterbi/Classic decoder button and its fallback colouring, plus test accessors.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DaldeLia.Core.Host;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Exposes the last N1MM+ check result to tests; null until a check has stored one.
        /// </summary>
        internal IReadOnlyList<N1mmCheck.Problem>? TestN1mmProblems => _n1mmProblems;

        /// <summary>
        /// Does nothing when the call list was never created or is already disposed.
        /// </summary>
        private void AutoSizeCallFormHeight()
            { if (_callForm is { IsDisposed: false }) { _callForm.AutoSizeHeight(); } }

        /// <summary>Makes sure N1MM+ runs when N1MM+ mode is entered: starts it minimized
        /// if needed; launcher missing or start declined → status line and warning.</summary>
        private void N1mmAutoStart()
        {
            // The existence test and the candidate list are passed in as delegates, so Ensure
            // decides which candidate path is used; the result carries Outcome, Path and a
            // possibly multi-line Message.
            var r = N1mmLauncher.Ensure(_settings, System.IO.File.Exists, N1mmPathCandidates,
                null, p => N1mmLauncher.Start(p));
            // Newlines are flattened so the launcher message stays on one log line.
            ZbLog.Info("N1MM+", r.Message.Replace("\n", " "));
            // Any outcome not listed here (such as Already) changes neither the status line nor
            // shows a dialog.
            switch (r.Outcome)
            {
                case N1mmLauncher.Outcome.Started:
                    SetStatus("N1MM+ is being started (" + Path.GetFileName(r.Path) + ")", 10.0, false); break;
                case N1mmLauncher.Outcome.NotFound:
                case N1mmLauncher.Outcome.Failed:
                    // Only the first message line fits the status line; the full text goes into
                    // the warning dialog.
                    SetStatus(r.Message.Split('\n')[0], 20.0, false);
                    MessageBox.Show(r.Message, "Start N1MM+", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
            }   // Already: no status
        }

        /// <summary>N1MM+ start paths from the registry (App Paths, Uninstall entries)
        /// and from Start menu shortcuts. Nothing found → empty list.</summary>
        private static System.Collections.Generic.IEnumerable<string> N1mmPathCandidates()
        {
            // Paths are collected without checking existence or removing duplicates; Ensure
            // receives File.Exists for that.
            var paths = new List<string>();
            try
            {
                // All four hive/view pairs are read, because 32-bit and 64-bit installers register
                // under different registry views.
                foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine,
                                             Microsoft.Win32.RegistryHive.CurrentUser })
                foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32,
                                             Microsoft.Win32.RegistryView.Registry64 })
                using (var b = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                {
                    // The App Paths default value holds the full executable path, sometimes
                    // wrapped in quotes.
                    using (var ap = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\N1MMLogger.net.exe"))
                    {
                        if (ap?.GetValue(null) is string d) { paths.Add(d.Trim('"')); }
                    }

                    // The Uninstall key is disposed at the end of each hive/view pass; a missing
                    // key skips to the next pass.
                    using var un = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (un is null) { continue; }
                    foreach (var sub in un.GetSubKeyNames())
                    {
                        using var e = un.OpenSubKey(sub);
                        // Only uninstall entries whose DisplayName contains "N1MM" (any case) are
                        // used.
                        if (e?.GetValue("DisplayName") is not string n
                            || !n.Contains("N1MM", StringComparison.OrdinalIgnoreCase)) { continue; }
                        if (e.GetValue("InstallLocation") is string il && il.Length > 0)
                        { paths.Add(Path.Combine(il.Trim('"'), "N1MMLogger.net.exe")); }
                        // DisplayIcon has the form path,iconIndex, e.g.
                        // "X:\N1MM\N1MMLogger.net.exe",0 becomes X:\N1MM\N1MMLogger.net.exe after
                        // the split and trim.
                        if (e.GetValue("DisplayIcon") is string ic
                            && ic.Contains("N1MMLogger.net.exe", StringComparison.OrdinalIgnoreCase))
                        { paths.Add(ic.Split(',')[0].Trim('"')); }
                    }
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                or UnauthorizedAccessException or IOException) { ZbLog.Ignored("N1MM+ Registry", ex); }

            // Start menu shortcuts (other install layouts; access via COM late
            // binding, without new package reference, no admin right).
            try
            {
                // Without the WScript.Shell ProgID, t is null and the shortcut scan is skipped
                // quietly.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object? sh = t is null ? null : Activator.CreateInstance(t);
                if (sh is not null)
                {
                    foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                                                   Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) })
                    {
                        // GetFolderPath returns an empty string when the special folder is not
                        // available on this system.
                        if (folder.Length == 0 || !Directory.Exists(folder)) { continue; }
                        // The search is recursive; an inaccessible subfolder throws and ends the
                        // whole shortcut scan, but the paths already found are kept.
                        foreach (var lnk in Directory.EnumerateFiles(folder, "*N1MM*.lnk", System.IO.SearchOption.AllDirectories))
                        {
                            // CreateShortcut on an existing .lnk loads that shortcut, so
                            // TargetPath then gives its target.
                            object? sc = sh.GetType().InvokeMember("CreateShortcut",
                                System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                            string? tgt = sc?.GetType().InvokeMember("TargetPath",
                                System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
                            if (tgt is not null && tgt.EndsWith("N1MMLogger.net.exe", StringComparison.OrdinalIgnoreCase))
                            { paths.Add(tgt); }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                            or System.Reflection.TargetInvocationException
                                            or IOException or UnauthorizedAccessException
                                            or MissingMethodException) { ZbLog.Ignored("N1MM+ start menu", ex); }

            // Registry paths come first, then shortcut targets, in discovery order.
            return paths;
        }

        // ── tooltip protection (TipGuard) & N1MM+ window watch ──────────
        private void SetupTipGuard()
        {
            // Minimizing quiets the form's tooltips; any other resize wakes them again.
            Resize += (_, _) =>
            {
                if (WindowState == FormWindowState.Minimized) { TipGuard.QuietForm(this, true); }
                else { TipGuard.Wake(this); }
            };
            VisibleChanged += (_, _) => { if (!Visible) { TipGuard.QuietForm(this, true); } };
            // The sweep timer runs for the whole form lifetime and is stopped and disposed on
            // close.
            _tipSweep.Tick += (_, _) => TipGuard.Sweep();
            _tipSweep.Start();
            FormClosed += (_, _) => { _tipSweep.Stop(); _tipSweep.Dispose(); };

            // Right-click on the N1MM+ button opens its settings.
            _chkN1mm.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) { OpenN1mmSettings(); } };

            // The probe reads _settings.N1mmExePath on every call, so a path changed in setup
            // takes effect without re-creating the watch.
            _n1mmWatch = new N1mmWatch(() => N1mmLauncher.IsRunning(_settings.N1mmExePath, null));
            _n1mmWatchTimer.Tick += (_, _) => N1mmWatchTick();
            _n1mmWatchTimer.Start();
            FormClosed += (_, _) => { _n1mmWatchTimer.Stop(); _n1mmWatchTimer.Dispose(); };

            // Step actions are marshalled to the UI thread; once the form is closing, disposed or
            // has no handle they are dropped.
            _n1mmSteps = new N1mmRestoreSteps(a =>
            {
                if (!IsDisposed && !_closingMain && IsHandleCreated) { BeginInvoke(a); }
            });
            _n1mmFastTimer.Tick += (_, _) => N1mmExitFastTick();
            _n1mmFastTimer.Start();
            // Closing aborts a restore still in progress and releases the process handle.
            FormClosed += (_, _) =>
            {
                _n1mmFastTimer.Stop();
                _n1mmFastTimer.Dispose();
                _n1mmSteps?.Abort();
                N1mmProcDrop();
            };
        }

        /// <summary>Holds a handle to the running N1MMLogger.net process while N1MM+ mode
        /// is on; its Exited event triggers the fast exit tick.</summary>
        private void N1mmProcAttach()
        {
            // With N1MM+ mode off, no process handle is kept.
            if (!_settings.N1mmMode) { N1mmProcDrop(); return; }
            // Already attached: the existing handle and its Exited subscription stay in place.
            if (_n1mmProc is not null) { return; }
            // The first name that has a running process decides; the method returns after it,
            // whether or not the attach worked.
            foreach (var name in N1mmLauncher.Names(_settings.N1mmExePath))
            {
                var all = Process.GetProcessesByName(name);
                var first = all.FirstOrDefault();
                // Only one Process object is kept, so the others returned for this name are
                // disposed right away.
                foreach (var other in all)
                {
                    if (!ReferenceEquals(other, first)) { other.Dispose(); }
                }
                if (first is null) { continue; }
                try
                {
                    first.EnableRaisingEvents = true;
                    // Exited fires on a worker thread, so it only sets the flag and queues the
                    // fast tick on the UI thread.
                    first.Exited += (_, _) =>
                    {
                        _n1mmProcExited = true;
                        if (!IsDisposed && IsHandleCreated) { BeginInvoke(new Action(N1mmExitFastTick)); }
                    };
                    // Read after subscribing, so a process that ended before the subscription is
                    // still seen as exited.
                    _n1mmProcExited = first.HasExited;
                    _n1mmProc = first;
                }
                catch (Exception ex) when (ex is InvalidOperationException
                                                or System.ComponentModel.Win32Exception
                                                or NotSupportedException)
                {
                    // _n1mmProc stays null, so the next watch tick tries to attach again.
                    first.Dispose();
                    ZbLog.Ignored("N1mmProcAttach", ex);
                }
                return;
            }
        }

        /// <summary>
        /// Resets the exit flag together with the handle, so a later attach starts from a clean
        /// state.
        /// </summary>
        private void N1mmProcDrop()
        {
            _n1mmProc?.Dispose();
            _n1mmProc = null;
            _n1mmProcExited = false;
        }

        private void N1mmExitFastTick()
        {
            // The restore-overdue check runs before the click-busy check, so a hanging restore is
            // ended even during a click.
            if (IsDisposed || _closingMain) { return; }
            var steps = _n1mmSteps;
            // While the restore steps run, the exit watch is not fed; only the overdue limit is
            // checked.
            if (steps is { Busy: true })
            {
                if (steps.Overdue(DateTime.UtcNow))
                {
                    steps.Abort();
                    ZbLog.Info("N1MM+", "restore after N1MM+ took longer than 20 s – wait notice ended");
                    EndN1mmRestoreUi();
                }
                return;
            }
            if (_n1mmClickBusy) { return; }
            var proc = _n1mmProc;
            bool exited = _n1mmProcExited;
            // null means there is no live process whose window could be checked, i.e. none
            // attached or it has exited.
            bool? mainVisible = proc is null || exited ? null : N1mmWindows.MainVisible(proc.Id);
            switch (_n1mmExit.Tick(_settings.N1mmMode, mainVisible, exited, DateTime.UtcNow))
            {
                case N1mmExitWatch.Step.ShowWait:
                    ZbLog.Info("N1MM+", "N1MM+ main window closed – wait notice shown, RENRERA is restored when N1MM+ has ended");
                    BeginN1mmRestoreUi();
                    break;
                case N1mmExitWatch.Step.Cancel:
                    ZbLog.Info("N1MM+", "N1MM+ still running (window back or 20 s) – wait notice ended, N1MM+ mode stays on");
                    // Cancel undoes the wait notice: the call list goes back to the N1MM+ list and
                    // N1MM+ mode stays on.
                    _n1mmRestoring = false;
                    if (_callForm is { IsDisposed: false } f) { f.SetN1mmList(true); }
                    ShowN1mm();
                    SyncTiles();
                    break;
                case N1mmExitWatch.Step.Restore:
                    N1mmLeaveStepwise();
                    break;
            }
        }

        /// <summary>N1MM+ has ended: leave N1MM+ mode step by step (like unchecking the button).</summary>
        private void N1mmLeaveStepwise()
        {
            // Guards against re-entry from both timers and against leaving a mode that is already
            // off.
            if (_n1mmSteps is null || _n1mmSteps.Busy || !_settings.N1mmMode) { return; }
            ZbLog.Info("N1MM+", "N1MMLogger.net has ended – N1MM+ mode is turned off automatically (like unchecking the button)");
            // The handle, exit watch and poll watch are reset first, so no tick triggers a second
            // restore.
            N1mmProcDrop();
            _n1mmExit.Reset();
            _n1mmWatch?.Reset();
            // The wait notice may already be up from ShowWait; it is only opened here when it is
            // not.
            if (!_n1mmRestoring) { BeginN1mmRestoreUi(); }
            // Leave reports which of Telnet and UDP spots should run again; the settings are saved
            // before any step runs.
            var (telnet, udp) = N1mmMode.Leave(_settings);
            _settings.Save();
            // Steps run in this order; only the TRX stop runs off the UI thread, and the others do
            // their work synchronously and return null.
            _n1mmSteps.Run(new (string, Func<Task>)[]
            {
                ("TRX stop", () => Task.Run(() => _rig.Stop())),
                ("StartRig", () => { StartRig(); return null!; }),
                ("Telnet/UDP", () =>
                {
                    if (telnet)
                    {
                        var err = _host.StartTelnet();
                        if (err is not null) { MessageBox.Show(this, err, "Telnet", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    }
                    if (udp)
                    {
                        var err = _host.StartUdpSpots();
                        if (err is not null) { MessageBox.Show(this, err, "UDP-Spots", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    }
                    return null!;
                }),
                ("ShowN1mm", () => { ShowN1mm(); return null!; }),
                ("Calls only", () => { N1mmOnlyCalls(false); return null!; }),
                ("spectrum/check", () => { N1mmSpectrumEnsure(); N1mmCheckNow(); return null!; }),
            },
            () =>
            {
                // Runs after the last step: closes the wait notice and reports the finished switch
                // in the status line.
                EndN1mmRestoreUi();
                ZbLog.Info("N1MM+", "N1MM+ mode off: UDP/Telnet as before, TRX is reconnected");
                SetStatus("N1MM+ has ended – N1MM+ mode automatically off: Telnet/UDP as before, main window and “Calls only” as before, transceiver is reconnected, spectrum to N1MM+ off", 30.0, true);
            },
            DateTime.UtcNow,
            m => ZbLog.Info("N1MM+", m));
        }

        private void N1mmWatchTick()
        {
            // Skipped while a button click is being handled or the form is closing.
            if (_n1mmWatch is null || IsDisposed || _closingMain || _n1mmClickBusy) { return; }
            if (_n1mmSteps is { Busy: true }) { return; }
            // Attaching on each tick also picks up an N1MM+ instance started after mode entry.
            N1mmProcAttach();
            // Poll returning true means N1MM+ counts as ended while the mode is on.
            if (_n1mmWatch.Poll(_settings.N1mmMode)) { N1mmLeaveStepwise(); }
        }

        /// <summary>Owner for dialogs: the call list when the main window is hidden,
        /// minimized or in "Calls only" mode.</summary>
        private IWin32Window DialogOwner()
        {
            // Example: in "Calls only" mode with the call list visible, dialogs belong to the call
            // list; if it is hidden, the main form owns them.
            if ((_onlyCalls || WindowState == FormWindowState.Minimized || !Visible)
                && _callForm is { IsDisposed: false, Visible: true } cf) { return cf; }
            return this;
        }

        /// <summary>Setup opens directly at the N1MM+ mode page, shown under its short name.</summary>
        private void OpenN1mmSettings()
        {
            ZbLog.Info("N1MM+", "N1MM+ mode settings opened" + (_onlyCalls ? " (Calls only)" : ""));
            // The filter keeps only the N1MM+ category, and the mapper shows it under
            // N1mmCategoryShown while other names pass through unchanged.
            OpenSettings("Setup – N1MM+ mode",
                (c, _) => c == N1mmCategory,
                c => c == N1mmCategory ? N1mmCategoryShown : c);
        }

        private ToolStripItem N1mmSettingsItem()
        {
            var item = new ToolStripMenuItem("N1MM+ settings …")
            {
                ToolTipText = "Setup → Spots → N1MM+ … (also right-click the N1MM+ button)"
            };
            item.Click += (_, _) => OpenN1mmSettings();
            return item;
        }

        // --- Compact decoder button: shows the active decoder (orange on
        // automatic fallback); click toggles between Viterbi and Classic.
        private Control DecoderButton()
        {
            _chkDecoder.Click += (_, _) => ToggleDecoder();
            _tip.SetToolTip(_chkDecoder, DecoderTip);
            ShowDecoderButton();
            return _chkDecoder;
        }

        private void ToggleDecoder()
        {
            // Index 1 becomes 0 and any other index, including -1, becomes 1.
            _cbDecoder.SelectedIndex = _cbDecoder.SelectedIndex == 1 ? 0 : 1;
        }

        /// <summary>
        /// NaN means no sieve and yields an empty string; 12.4 yields " · sieve ≥ 12 dB".
        /// </summary>
        internal static string SieveStatusText(double sieveDb) =>
            double.IsNaN(sieveDb) ? "" : $" · sieve ≥ {sieveDb:F0} dB";

        internal static string DecoderStatusText(string d) =>
            "Decoder " + d + ": takes effect immediately, including for running signals";

        private void ShowDecoderButton()
        {
            // Without a worker, fallback counts as inactive.
            bool fallback = _worker?.Engine.Governor.ClassicFallback ?? false;
            string text = DecoderButtonText(_settings.CwDecoder, fallback);
            // Fixed width for the wider of both labels, so the row does not jump.
            int w = Math.Max(TextRenderer.MeasureText("CLASSIC", _chkDecoder.Font).Width,
                             TextRenderer.MeasureText("VITERBI", _chkDecoder.Font).Width) + this.LogicalToDeviceUnits(12);
            // Size is only set when the width changes, avoiding needless relayouts on repeated
            // calls.
            if (_chkDecoder.MinimumSize.Width != w)
            {
                _chkDecoder.MinimumSize = new Size(w, _chkDecoder.MinimumSize.Height);
                _chkDecoder.MaximumSize = new Size(w, _chkDecoder.MaximumSize.Height);
            }
            if (_chkDecoder.Text != text) { _chkDecoder.Text = text; }
            // Fallback colours are applied once on entry, and the method returns so the restore
            // branch below cannot run in the same call.
            if (fallback && _chkDecoder.BackColor != DecoderFallbackBack)
            {
                _chkDecoder.UseVisualStyleBackColor = false;
                _chkDecoder.BackColor = DecoderFallbackBack;
                _chkDecoder.ForeColor = Color.White;
                _tip.SetToolTip(_chkDecoder, DecoderTip
                    + "\n\nNOW: automatic fallback active (overload) – Viterbi is selected.");
                return;
            }
            // Leaving fallback restores the system colours and the plain tooltip.
            if (!fallback && _chkDecoder.BackColor == DecoderFallbackBack)
            {
                _chkDecoder.BackColor = SystemColors.Control;
                _chkDecoder.ForeColor = SystemColors.ControlText;
                _chkDecoder.UseVisualStyleBackColor = true;
                _tip.SetToolTip(_chkDecoder, DecoderTip);
            }
        }

        /// <summary>
        /// During fallback the label reads "Classic" even when the stored setting is Viterbi.
        /// </summary>
        internal static string DecoderButtonText(string setting, bool fallback) =>
            fallback || StoredUi.IsClassic(setting) ? "Classic" : "Viterbi";

        /// <summary>
        /// Test accessors for layout, label, stored setting and the band scope.
        /// </summary>
        internal Rectangle TestDecoderBounds => _chkDecoder.Bounds;
        internal Rectangle TestTxBounds => _chkTx.Bounds;
        internal string TestDecoderText => _chkDecoder.Text;
        internal int TestRow2Width => _row2L.ClientSize.Width;
        internal bool TestDecoderInRow2 => _chkDecoder.Visible && ReferenceEquals(_chkDecoder.Parent, _row2L);
        internal void TestDecoderClick() => ToggleDecoder();
        internal string TestDecoderSetting => _settings.CwDecoder;
        internal BandScopeView TestScope => _scope;

        /// <summary>
        /// The font-family lookup runs once; the result is cached in _semi.
        /// </summary>
        internal static string SemiboldFamily =>
            _semi ??= FontFamily.Families.Any(f => f.Name == "Segoe UI Semibold")
                ? "Segoe UI Semibold"
                : "Segoe UI";   // Windows stock

        /// <summary>
        /// Builds an opaque colour from an RGB tuple.
        /// </summary>
        private static Color C((int R, int G, int B) c) => Color.FromArgb(c.R, c.G, c.B);
    }
}
