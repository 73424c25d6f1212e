/*
 * Turns AppSettings into one active rig backend: a RigController for direct Paragon, rigctld or
 * DXLab, or a read-only controller fed by the passive N1MM+ listener. For rigctld with auto start
 * it also adds a RigctldWatchdog that owns the child process. Start calls Stop first, so only one
 * set of controller, listener, watchdog, tag and ticker objects exists at a time. Change events
 * from the controller and the watchdog are passed on through the single Changed event. For rigctld
 * model 3013, the first Paragon snapshot captured after a controller change is kept and queued for
 * restore on the next Stop.
 */
using System.Diagnostics;
using System.Globalization;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Host;

namespace DaldeLia.Core.Rig;

/// <summary>
/// Starts the configured backend (rigctld, direct Paragon, DXLab or the
/// passive N1MM+ listener) and, for rigctld, a watchdog that restarts the
/// process when it exits or stops answering.
/// </summary>
public sealed class RigManager : IDisposable
{
    /// <summary>
    /// Quiet time after the last local key (CW/TUNE) before the next direct
    /// Paragon command/read.
    /// </summary>
    public const int ParagonTuneSettleMs = 350;

    /// <summary>
    /// Stays null when no backend comes up: N1MM+ mode with RadioInfo off, a backend name the
    /// switch does not know, direct Paragon disabled, or no COM port entered.
    /// </summary>
    public RigController? Controller { get; private set; }
    /// <summary>
    /// Set only for rigctld with auto start, and only when the executable path exists.
    /// </summary>
    public RigctldWatchdog? Watchdog { get; private set; }
    /// <summary>
    /// Cleared on each Start; holds the reason the chosen backend could not be brought up, for
    /// display.
    /// </summary>
    public string? StartError { get; private set; }
    public bool N1mm { get; private set; }

    /// <summary>Was rigctld adopted instead of our own child process?</summary>
    public bool ExternalRigctld => Watchdog is { Starts: 0 };
    /// <summary>
    /// Handlers can run on the watchdog's background thread, because the watchdog raises its
    /// Changed from its Tick loop.
    /// </summary>
    public event Action? Changed;

    public void Start(AppSettings s)
    {
        // Stop runs first, so a restart with new settings releases the old controller, listener
        // and rigctld process and queues any Paragon restore before new objects are built.
        Stop();
        StartError = null;
        N1mm = s.N1mmMode;
        // No CAT backend is opened here, so N1MM+ can use the COM port; only the optional UDP
        // RadioInfo listener is started.
        if (s.N1mmMode)
        {
            ZbLog.Info("TRX", "N1MM+ mode: TRX control off, COM port free for N1MM+");
            if (s.N1mmRadioInfoEnabled)
                StartN1mmRadio(s);
            return;
        }
        switch (s.RigBackend)
        {
            case "Paragon":
                // When direct Paragon is unavailable, Controller stays null and StartError tells
                // the user to use rigctld model 3013 instead.
                if (!RigFeatures.ParagonDirect)
                {
                    StartError = "Direct Paragon is disabled (firmware civ1 = CI-V): " +
                                 "Setup → Transceiver → rigctld, choose model 3013 (IC-718)";
                    ZbLog.Info("TRX", StartError);
                    break;
                }
                StartParagon(s);
                break;
            case "rigctld":
                CivTag? civ = null;
                // Model 3013 only: the tag length is clamped once, and the same ParagonTagRequest
                // is exposed as ParagonTag and wrapped in the CivTag that the connection receives.
                if (s.RigctldModel == 3013)
                {
                    var tagLen = CivTagProtocol.ClampLen(s.CivTagLength);
                    var tag = new ParagonTagRequest(c => CivTagProtocol.TagText(c, tagLen))
                        { Reject = c => CivTagProtocol.TagReject(c, tagLen) };
                    ParagonTag = tag;
                    civ = new CivTag(tag) { Log = l => ZbLog.Info("TRX", l), MaxLen = tagLen };
                    ZbLog.Info("TRX",
                        $"rigctld model 3013 (IC-718/Paragon civ1): TAG by way of send_raw CI-V 7E to address 5E, at most {tagLen} characters");
                }
                var civ3 = s.RigctldModel == 3013;
                CivTicker? ticker = null;
                // Hold looks up Controller when it is called, not when it is built, so it reads
                // the current controller's TxHold and yields false when there is none.
                if (s.RigctldModel == 3013 && s.ParagonTickerEnabled)
                {
                    var tk = new CivTicker
                    {
                        Log = l => ZbLog.Info("TRX", l),
                        Hold = () => Controller?.TxHold?.Invoke() ?? false,
                    };
                    Ticker = tk; ticker = tk;
                    ZbLog.Info("TRX", "Scrolling text to the Paragon: CI-V 7E 05 to 5E, frame ≤ 7 characters, ≤ 10 characters/s, 500 ms for FB/FA, no retry");
                }
                if (civ3)
                    ZbLog.Info("TRX", "rigctld model 3013 (Paragon civ3c, v0.9.8.2): split on = mode A→B, 0F 01, frequency A, 07 01, frequency B, 07 00 (ZB ends on VFO A); split off = 0F 00, 07 00, 07 A0; state 7E 00 about every 500 ms (bit 3 VFO A, bit 1 split, bit 0 TAG); no 07 B0/get_grit_freq; Hamlib cache off");
                // The factory reads host and port from the captured settings object each time the
                // controller calls it; CI-V logging is wired only for model 3013.
                Controller = new RigController(() => new RigctldConnection(s.RigctldHost, s.RigctldPort)
                {
                    TimeoutMs = s.EffectiveRigTimeoutMs, MinGapMs = s.EffectiveRigMinGapMs,
                    Tag = civ, Ticker = ticker, Civ3Split = civ3,
                    Log = civ3 ? l => ZbLog.Info("TRX", l) : null,
                }, "rigctld");
                if (civ3)
                {
                    // Model 3013 waits up to 12000 ms for split confirmation; the direct Paragon
                    // path uses 20000 ms.
                    Controller.SplitConfirmMs = 12000;
                    Controller.Civ3 = true;
                    Controller.Civ3Log = l => ZbLog.Info("TRX", l);
                }
                Controller.Changed += () => Changed?.Invoke();
                // TryCaptureBeforeZb runs on every change but keeps only the first non-null
                // snapshot.
                if (civ3) Controller.Changed += TryCaptureBeforeZb;
                // The watchdog is created after the controller because its port check and
                // reconnect closures capture this controller.
                if (s.RigctldAutoStart) StartWatchdog(s);
                break;
            case "DXLab":
                Controller = new RigController(() => new DxLabConnection(s.DxLabHost, s.DxLabPort)
                {
                    TimeoutMs = s.EffectiveRigTimeoutMs,
                }, "DXLab Commander");
                Controller.Changed += () => Changed?.Invoke();
                break;
        }
        // This runs for every backend reached through the switch, direct Paragon included, so
        // these values replace the poll, mode and split values from StartParagon's initializer;
        // the N1MM+ path has already returned and keeps its own.
        if (Controller != null)
        {
            Controller.ReadMode = s.RigReadMode;
            Controller.PollMs = s.EffectiveRigPollMs;
            Controller.BusyPollMs = s.EffectiveRigBusyPollMs;
            Controller.ModeEvery = s.EffectiveRigModeEvery;
            Controller.SplitEvery = s.EffectiveRigSplitEvery;
            // Frequency-only mode turns split off for the controller.
            Controller.SplitAllowed = !s.EffectiveRigFreqOnly;
            ZbLog.Info("TRX", Controller.BackendName + ": " + CatTiming.Describe(
                           Controller.PollMs, s.EffectiveRigTimeoutMs, Controller.ModeEvery)
                       + (s.EffectiveRigFreqOnly ? ", frequency only (no split/TX)" : "")
                       + (s.EffectiveRigMinGapMs > 0 ? $", Mindestpause {s.EffectiveRigMinGapMs} ms" : "")
                       + (s.EffectiveRigBusyPollMs > 0 ? $", during TX/commands {s.EffectiveRigBusyPollMs} ms" : "")
                       + (s.RigBackend == "rigctld" ? $" ({s.RigctldBaud} Bd)" : ""));
        }
    }

    public ParagonTagRequest? ParagonTag { get; private set; }
    /// <summary>Scrolling text on the Paragon 585 (rigctld model 3013).</summary>
    public CivTicker? Ticker { get; private set; }
    /// <summary>Direct Paragon-Link (serial COM) – for PTT.</summary>
    public ParagonConnection? ParagonConn { get; private set; }
    /// <summary>Test/WPF: returns the link <c>(port, dtr, rts)</c>.</summary>
    public Func<string, bool, bool, IParagonLink>? ParagonLinkFactory { get; set; }

    private void StartParagon(AppSettings s)
    {
        // A null or blank port sets StartError and leaves Controller null.
        string port = (s.ParagonComPort ?? "").Trim();
        if (port.Length == 0)
        {
            StartError = "Paragon: no COM port entered (Setup → Transceiver) – control off";
            return;
        }
        // DTR/RTS are on unless set to OFF
        bool dtr = !string.Equals(s.RigctldDtr, "OFF", StringComparison.OrdinalIgnoreCase);
        bool rts = !string.Equals(s.RigctldRts, "OFF", StringComparison.OrdinalIgnoreCase);
        // Keystroke rhythm and pause after a reply before the next command.
        int gap = s.EffectiveParagonKeyGapMs;
        int minGap = s.EffectiveParagonMinGapMs;
        // This one tag request is shared by every connection the factory creates and by the
        // ParagonTag property.
        var tag = ParagonTag = new ParagonTagRequest();
        // Each factory call builds a new ParagonConnection and stores it in ParagonConn, so the
        // property always points to the latest one. Its link comes from ParagonLinkFactory when
        // that returns a link, otherwise from a SerialPortLink on the port.
        Controller = new RigController(() => ParagonConn = new ParagonConnection(
                () => ParagonLinkFactory?.Invoke(port, dtr, rts)
                      ?? new SerialPortLink(port, dtr, rts))
        { KeyGapMs = gap, MinGapMs = minGap, Log = l => ZbLog.Info("TRX", l), Tag = tag, PortName = port },
            "Paragon 585")
        {
            // Keys the radio with ParagonTuneSettleMs of quiet after local keying, and allows up
            // to 20000 ms for split confirmation.
            ReadMode = s.RigReadMode,
            PollMs = s.EffectiveParagonPollMs,
            ModeEvery = 1,
            SplitEvery = 0, SplitAllowed = true,
            SplitConfirmMs = 20000,
            TuneSettleMs = ParagonTuneSettleMs,
        };
        Controller.Changed += () => Changed?.Invoke();
        string k = "TRX";
        ZbLog.Info(k, $"Paragon 585 smack an {port} (1200 Bd 8N1, DTR {(dtr ? "on" : "off")}, RTS {(rts ? "on" : "off")}): " +
                      $"Poll {Controller.PollMs} ms, pause after reply {minGap} ms, per key {gap} ms, tune after {ParagonTuneSettleMs} ms idle");
    }

    private void StartWatchdog(AppSettings s)
    {
        string path = s.EffectiveRigctldPath;
        // A missing executable only sets StartError; the controller created before keeps running
        // without a watchdog.
        if (!File.Exists(path))
        {
            StartError = "rigctld not found: " + path;
            return;
        }
        // The file name without extension is used to look up running processes with that name.
        string exe = Path.GetFileNameWithoutExtension(path);
        string host = s.RigctldHost;
        int port = s.RigctldPort;
        // The local copy keeps the closures bound to this controller even after Controller is
        // replaced or cleared.
        var rc = Controller;
        Watchdog = new RigctldWatchdog(
            () => new WatchedProcess(RigctldStartInfo(path, s)),
            portOpen: () => rc?.Connected == true || RigctldWatchdog.ProbeTcp(host, port),
            externalRunning: () =>
            {
                // If the process list cannot be read, no external rigctld is assumed.
                try { return Process.GetProcessesByName(exe).Length > 0; }
                catch (Exception ex) { ZbLog.Ignored("RigManager.ExternalRunning", ex); return false; }
            })
        { Reconnect = () => rc?.RequestReconnect() };
        Watchdog.Changed += () => Changed?.Invoke();
    }

    /// <summary>StartInfo for rigctld – tested separately.</summary>
    public static ProcessStartInfo RigctldStartInfo(string path, AppSettings s)
    {
        // The working directory is the executable's folder, or empty when the path has no
        // directory part.
        var psi = new ProcessStartInfo(path)
        {
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(path) ?? "",
        };
        // ProcessArgs quotes each item on its own. Invariant culture keeps numbers free of group
        // separators.
        var args = new List<string>
        {
            "-m", s.RigctldModel.ToString(CultureInfo.InvariantCulture),
            "-r", s.RigctldComPort.Trim(),
            "-s", s.RigctldBaud.ToString(CultureInfo.InvariantCulture),
            "-t", s.RigctldPort.ToString(CultureInfo.InvariantCulture),
        };
        // Serial parameters + timing (settings if set, otherwise
        // model-dependent defaults – see CatTiming).
        string? conf = CatTiming.SetConf(s.RigctldStopBits, s.RigctldHandshake, s.RigctldDtr, s.RigctldRts,
            CatTiming.RigctldTiming(s.RigctldTimeout, s.RigctldRetry, s.RigctldPostWriteDelay, s.RigctldModel));
        // -C is added only when CatTiming returns a configuration string.
        if (conf != null) { args.Add("-C"); args.Add(conf); }
        psi.Arguments = ProcessArgs.Join(args);
        return psi;
    }

    /// <summary>One status line for the settings dialog.</summary>
    public (string text, bool ok) StatusLine()
    {
        // Reads Controller once, so the checks below all use the same instance.
        var c = Controller;
        // Without a controller the line still counts as ok, since TRX off or N1MM+ ownership is
        // intended.
        if (c == null) return (N1mm ? "TRX: free for N1MM+ (COM port closed)" : "TRX: off", true);
        if (N1mm)
        {
            // In N1MM+ mode a missing connection is reported as ok, because waiting for RadioInfo
            // packets is expected.
            return c.Connected
                ? ("N1MM+ " + c.Status + N1mmModeSuffix(), true)
                : ("TRX: free for N1MM+ (COM port closed) – " + N1mmMode.RadioWaitText(N1mmRadio), true);
        }
        if (c.Connected) return (c.Status, true);
        var w = Watchdog;
        // When disconnected, the watchdog's status is preferred if it reports a problem; otherwise
        // the controller's own status is shown. Both cases return false.
        return (w != null && !w.Ok) ? ("TRX disconnected – " + w.Status, false) : (c.Status, false);
    }

    /// <summary>Passive N1MM+ frequency listener; <c>null</c> if switched off.</summary>
    public N1mmRadioListener? N1mmRadio { get; private set; }

    private string N1mmModeSuffix()
    {
        // Returns an empty suffix when no packet has arrived yet or the mode has no label.
        if (N1mmRadio?.Current is not { } pkt) return "";
        string label = N1mmModes.Label(pkt.Mode, pkt.FreqHz);
        return !string.IsNullOrEmpty(label) ? " · " + label : "";
    }

    /// <summary>Tests: build a listener without binding a UDP port.</summary>
    public Func<int, N1mmRadioListener>? N1mmRadioFactory { get; set; }

    private void StartN1mmRadio(AppSettings s)
    {
        // Out-of-range ports fall back to 12060; for example, 0 or 70000 both give 12060.
        int port = s.N1mmRadioInfoPort is >= 1 and <= 65535 ? s.N1mmRadioInfoPort : 12060;
        // The factory lets callers supply a listener; otherwise a real one is created on the
        // chosen port.
        var listener = N1mmRadioFactory?.Invoke(port) ?? new N1mmRadioListener(port, true);
        N1mmRadio = listener;
        Controller = new RigController(() => new N1mmRadioConnection(listener), "N1MM+")
        {
            // Frequency comes from the passive N1MM+ RadioInfo, read only
            ReadMode = true,
            PollMs = 250,
            ModeEvery = 1,
            SplitEvery = 0,
            SplitAllowed = false,
        };
        Controller.Changed += () => Changed?.Invoke();
        ZbLog.Info("TRX", $"N1MM+ mode: frequency from N1MM+ RadioInfo (UDP {port}), tune only in N1MM+");
    }

    private ParagonRestore.State? _beforeZb;

    private void TryCaptureBeforeZb()
    {
        // Captures once per Start/Stop cycle; a null capture is retried on the next Changed.
        if (_beforeZb != null || Controller == null) return;
        var snap = ParagonRestore.TryCapture(Controller);
        if (snap != null) _beforeZb = snap;
    }

    public void Stop()
    {
        // The snapshot is taken and cleared before disposal, and is queued only on a model 3013
        // controller, ahead of that controller's Dispose.
        var before = _beforeZb;
        _beforeZb = null;
        if (before != null && Controller is { Civ3: true })
            Controller.QueueParagonRestore(before);
        Controller?.Dispose();
        Controller = null;
        N1mmRadio?.Dispose();
        N1mmRadio = null;
        // Disposing the watchdog stops its thread and kills the rigctld process it launched.
        Watchdog?.Dispose();
        Watchdog = null;
        ParagonTag = null;
        Ticker = null;
        ParagonConn = null;
    }

    public void Dispose() => Stop();
}
