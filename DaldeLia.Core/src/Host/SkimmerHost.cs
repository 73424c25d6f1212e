/*
 * Runs a live skimmer behind a small command and polling interface. Start, StartAudioFile and
 * Retune build a decoder worker, waterfall and optional RTTY worker. OnSamples then fans each
 * sample block out to these, to BlockTap and to an optional I/Q recorder. A background thread
 * wakes every 200 ms and runs ProcessSpots. That pass turns visible CW decoder snapshots, queued
 * manual requests and confirmed RTTY calls into spots and pushes them to Telnet, UDP and a bounded
 * queue that the UI drains. Commands that tear down or rebuild the pipeline are serialized by
 * _cmd, and _spotLock guards the spot engine and the RTTY dedupe table. Source failures are tagged
 * with a generation counter so that late reports from an older source can be recognized.
 */
using DaldeLia.Core.Audio;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Rtty;
using DaldeLia.Core.Sdr;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Spots;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace DaldeLia.Core.Host
{
    /// <summary>
    /// Öffentliches Skimmer-Backend für die UI. Kapselt Quelle, Decoder,
    /// Wasserfall, Rufzeichen-Spots und Aufnahme hinter klaren Ereignissen;
    /// die UI ruft nur Befehle auf und pollt Statusereignisse/Spots.
    /// </summary>
    public sealed class SkimmerHost : IDisposable
    {
        /// <summary>
        /// Incremented on every attach and every detach of the failure handler. The value captured
        /// at attach time rides along in each SourceFailed event, so comparing it with
        /// SourceGeneration tells whether the failure came from the source that is current now.
        /// </summary>
        long _sourceGeneration;
        /// <summary>
        /// Keeps the exact delegate instance that was subscribed to Failed, because unsubscribing
        /// needs that same instance.
        /// </summary>
        Action<string>? _sourceFailure;

        /// <summary>
        /// These fields are written under _cmd but read without a lock from the sample callback,
        /// the spot thread and the UI, hence volatile; readers copy a field to a local before using
        /// it more than once.
        /// </summary>
        volatile ISampleSource? _src;
        volatile DecoderWorker? _worker;
        volatile WaterfallProcessor? _wf;
        volatile AsyncIqRecorder? _rec;
        CancellationTokenSource? _fileCts;
        TelnetSpotServer? _telnet;
        /// <summary>
        /// Post trims this queue to MaxQueued by dropping the oldest entries, so a UI that stops
        /// polling cannot make it grow without bound.
        /// </summary>
        readonly ConcurrentQueue<HostEvent> _events = new();
        readonly ConcurrentQueue<Spot> _spots = new();
        /// <summary>
        /// Serializes Start, StartAudioFile, Stop, Retune and StartRecording so that a teardown
        /// never interleaves with a rebuild.
        /// </summary>
        readonly object _cmd = new();
        /// <summary>
        /// Guards _spotEngine and _rttySpotted, which are shared between the spot thread and the
        /// calls ApplySpotSettings, StartWorker and ForgetCall.
        /// </summary>
        readonly object _spotLock = new();
        readonly Thread _spotThread;
        volatile bool _stop;
        long _spotCount;
        DaldeLia.Core.Spots.UdpSpotSender? _udp;
        volatile RttyWorker? _rtty;
        readonly ConcurrentQueue<DaldeLia.Core.Rtty.RttyCallEvent> _rttyUi = new();
        /// <summary>
        /// Holds the last RTTY spot per callsign as UTC time and kHz, used for dedupe in
        /// ProcessRtty. Keys compare ordinally, so calls that differ only in case are separate
        /// entries.
        /// </summary>
        readonly Dictionary<string, (DateTime Time, double Khz)> _rttySpotted =
            new(StringComparer.Ordinal);

        public AppSettings Settings { get; }
        public string Version { get; }
        public long SourceGeneration => Interlocked.Read(ref _sourceGeneration);
        public UdpSpotSender? UdpSpots => _udp;
        public RttyWorker? Rtty => _rtty;
        /// <summary>
        /// Filled by ProcessRtty with every RTTY call event that is neither blocked nor the own
        /// call, including unconfirmed ones, and trimmed to MaxQueued.
        /// </summary>
        public bool TryGetRttyEvent(out DaldeLia.Core.Rtty.RttyCallEvent e) =>
            _rttyUi.TryDequeue(out e);

        /// <summary>CW-Decoder-Schnappschüsse der laufenden Worker (für die Live-Auswertung).</summary>
        public IReadOnlyList<ChannelSnapshot> CwPublished =>
            _worker?.Engine.Published ?? Array.Empty<ChannelSnapshot>();

        /// <summary>Rufzeichen aus der RTTY-Sperrliste entfernen – alle Treffer.</summary>
        public void ForgetCall(string call)
        {
            // Clears the call both in the RTTY worker and in the local dedupe table, so a later
            // confirmed decode of it is spotted at once instead of waiting out the dedupe window;
            // only the exact ordinal key is removed here.
            _rtty?.Forget(call);
            lock (_spotLock) _rttySpotted.Remove(call);
        }

        public ISampleSource? Source => _src;
        public DecoderWorker? Worker => _worker;
        public WaterfallProcessor? Waterfall => _wf;
        public AsyncIqRecorder? Recording => _rec;
        public TelnetSpotServer? Telnet => _telnet;
        /// <summary>
        /// Caps the event, spot and RTTY UI queues; Dispose also reuses it as a join timeout in
        /// milliseconds.
        /// </summary>
        public const int MaxQueued = 1000;
        /// <summary>
        /// True from StartWorker until StopCore, including WAV playback, where no sample source is
        /// set.
        /// </summary>
        public bool Running => _worker != null;
        public bool SdrMode { get; private set; }
        public double CenterHz { get; private set; }
        public RigManager Rig { get; } = new();

        /// <summary>Ob ein per Ereignis gemeldeter Live-Frequenzbereich zur
        /// Band-Übersicht passt: Gleichheit der Mittenfrequenzen auf 1 Hz.
        /// Andere Werte stammen aus einem älteren Worker; deren Titel dürfen
        /// nicht erscheinen.</summary>
        public static bool ResultsMatchView(double decoderCenterHz, double viewBaseHz) =>
            Math.Abs(decoderCenterHz - viewBaseHz) <= 1.0;

        /// <summary>Sichtbarer Frequenzbereich des CW-Decoders.</summary>
        public double ViewMinHz { get; private set; } = double.NaN;
        /// <summary>
        /// Both stay NaN until the first StartWorker copies the engine's range; StopCore does not
        /// reset them.
        /// </summary>
        public double ViewMaxHz { get; private set; } = double.NaN;
        public string SourceName { get; private set; } = "";

        public bool TryGetEvent(out HostEvent e) => _events.TryDequeue(out e);
        public bool TryGetSpot(out Spot s) => _spots.TryDequeue(out s);
        /// <summary>
        /// Enqueue first, then trim: with 1001 entries the oldest one is dropped. Count is only a
        /// snapshot, so concurrent posts can overshoot briefly before a later trim.
        /// </summary>
        void Post(HostEvent e)
        {
            _events.Enqueue(e);
            while (_events.Count > MaxQueued) _events.TryDequeue(out _);
        }
        void Status(string text, double sec = 8) => Post(new HostEvent(HostEventKind.Status, text, sec));
        public long SpotCount => Interlocked.Read(ref _spotCount);

        /// <summary>Roher Block-Abzweig vor dem Decoder.</summary>
        public Action<float[], int>? BlockTap { get; set; }

        /// <summary>
        /// Read by the Telnet server through SettProvider on each use, so assigning a new string
        /// takes effect without restarting the server.
        /// </summary>
        public volatile string Sett = "vlNormal 0.0-0.0";

        /// <summary>
        /// StartWorker replaces this under _spotLock, so the dedupe history of spots starts empty
        /// after every Start, file start and Retune.
        /// </summary>
        DaldeLia.Core.Spots.SpotEngine _spotEngine = new();
        /// <summary>
        /// Manual spot requests from the UI thread; ProcessSpots drains them on the spot thread
        /// under _spotLock, and Done is invoked there.
        /// </summary>
        readonly ConcurrentQueue<(string Call, double RfHz, double SnrDb, int Wpm, bool Cq,
            Action<bool>? Done)> _manualSpots = new();
        /// <summary>
        /// Last sensitivity from Start or SetSensitivity; Retune rebuilds the worker with it.
        /// </summary>
        Sensitivity _lastSensitivity = Sensitivity.Medium;

        public SkimmerHost(AppSettings settings, string version)
        {
            Settings = settings;
            Version = version;
            // Runs before any worker exists, so here it only sets the decoder kind that workers
            // created later will pick up.
            ApplyDecoderSetting();
            // A background thread, so it never keeps the process alive; it loops until Dispose
            // sets _stop.
            _spotThread = new Thread(SpotLoop) { IsBackground = true, Name = "Spots",
                Priority = ThreadPriority.BelowNormal };
            _spotThread.Start();
        }

        /// <summary>Wendet den „CW-Decoder“-Schalter an; ein bereits laufender
        /// Worker bekommt den Wechsel direkt, aber nur bei geändertem Setting.</summary>
        public void ApplyDecoderSetting()
        {
            // DecoderKind is static on ChannelDecoder, so it applies to every decoder; the running
            // engine is told only when the kind actually changes.
            var kind = StoredUi.IsClassic(Settings.CwDecoder)
                ? CwDecoderKind.Classic : CwDecoderKind.Viterbi;
            bool changed = ChannelDecoder.DecoderKind != kind;
            ChannelDecoder.DecoderKind = kind;
            if (changed) _worker?.Engine.ApplyDecoderKind();
        }

        public CwDisplayConvention Convention =>
            Settings.CwDisplay == "Bfo" ? CwDisplayConvention.Bfo : CwDisplayConvention.Traeger;
        public RigCwMode RigMode => Settings.RigSetMode switch
        {
            "CW" => RigCwMode.CW,
            "CWR" => RigCwMode.CWR,
            _ => RigCwMode.Unchanged,
        };

        public void Start(ISampleSource src, Sensitivity sens, bool blanker, bool txDetection,
                          double gainDb)
        {
            lock (_cmd)
            {
                // The old pipeline goes away first. The new worker is built before OnSamples is
                // subscribed, so the first block already finds a worker. The source is started
                // last, and if Start throws, StopCore unsubscribes and disposes it before the
                // exception is rethrown.
                StopCore();
                StartWorker(src.SampleRate, src.IsComplex, src.Name, src.CenterFrequencyHz,
                    sens, blanker, txDetection, gainDb);
                _src = src;
                src.SamplesAvailable += OnSamples;
                if (src is IDiscontinuitySource disc) disc.Discontinuity += OnDiscontinuity;
                // Status texts from the source are shown for 15 s instead of the default 8 s.
                src.StatusChanged += s => Status(s, 15);
                AttachSourceFailure(src);
                try { src.Start(); }
                catch { StopCore(); throw; }
            }
        }

        /// <summary>Datei-Spiel über den normalen Pfad: die Tonspur geht in
        /// 50-ms-Blöcken in Echtzeit an Wasserfall und Decoder. Kein eigener
        /// Decodierpfad.</summary>
        public void StartAudioFile(WavFile.WavData wav, string name, Sensitivity sens,
                                   bool blanker, double gainDb)
        {
            lock (_cmd)
            {
                StopCore();
                // A WAV file is treated as real audio: not complex, center 0 and no TX detection.
                // Because the source is not complex, no RTTY worker is created for it.
                StartWorker(wav.SampleRate, false, name, 0, sens, blanker, false, gainDb);
                // The loop captures this worker and waterfall directly, since _src stays null
                // here; StopCore cancels the token, which ends the loop.
                var worker = _worker!; var wf = _wf;
                var cts = new CancellationTokenSource(); _fileCts = cts;
                var token = cts.Token;
                Task.Run(async () =>
                {
                    // For 48000 Hz this gives 2400 samples per block; rates that are not multiples
                    // of 20 round down.
                    int block = wav.SampleRate / 20;          // 50 ms
                    var sw = Stopwatch.StartNew();
                    // Pacing: after sending block n the loop waits until n × 50 ms have passed
                    // since the start. For example, at n = 3 with 140 ms elapsed it waits 10 ms;
                    // when it falls behind it skips the wait and catches up.
                    for (int i = 0, n = 0; i < wav.Mono.Length && !token.IsCancellationRequested; n++)
                    {
                        // The last chunk is shorter: 5000 samples give blocks of 2400, 2400 and
                        // 200. ToArray gives each block its own array, separate from wav.Mono.
                        var chunk = wav.Mono.AsSpan(i, Math.Min(block, wav.Mono.Length - i)).ToArray();
                        wf?.Enqueue(chunk, chunk.Length);
                        BlockTap?.Invoke(chunk, chunk.Length);
                        worker.Enqueue(chunk);
                        int wait = (int)(n * 50 - sw.ElapsedMilliseconds);
                        // ContinueWith absorbs the cancellation of Task.Delay, so a Stop ends the
                        // loop through the token check instead of throwing inside the task.
                        if (wait > 0) await Task.Delay(wait, token).ContinueWith(_ => { });
                        i += block;
                    }
                    // Not posted after a cancellation, so stopping or restarting does not report
                    // "File ended".
                    if (!token.IsCancellationRequested) Status("File ended: " + name, 60);
                });
            }
        }

        void StartWorker(double rate, bool complex, string name, double centerHz, Sensitivity sens,
                         bool blanker, bool txDetection, double gainDb)
        {
            // TX detection is only possible on complex streams, and audio streams get a NaN center
            // because they have no RF reference.
            var opt = new SkimmerOptions
            {
                TxDetection = complex && txDetection, AdaptiveLoad = true,
                PublishSnapshots = true, DisplayThrottle = true,
                MaxChannelsIq = 400, CenterHz = complex ? centerHz : double.NaN,
                CwRegion = BandPlan.RegionOf(Settings.CwRegion)
            };
            _lastSensitivity = sens;
            opt.ApplySensitivity(sens);
            opt.ImpulseBlanker = blanker;
            int cwRegion = opt.CwRegion;
            // RTTY needs an I/Q stream with a finite positive center frequency, because spot
            // frequencies are computed as center plus mark.
            bool rttyOn = complex && Settings.RttyEnabled && double.IsFinite(centerHz) && centerHz > 0;
            var worker = new DecoderWorker(rate, complex, opt, ThreadPriority.AboveNormal)
                { GainDb = complex ? 0 : gainDb };
            ViewMinHz = worker.Engine.MinHz; ViewMaxHz = worker.Engine.MaxHz;
            // Any previous RTTY worker is disposed before it is replaced.
            _rtty?.Dispose();
            _rtty = rttyOn
                ? new RttyWorker(rate, new RttyOptions
                {
                    CenterHz = centerHz,
                    CwRegion = cwRegion is >= 1 and <= 3 ? cwRegion : 1,
                    OwnCall = Settings.OwnCall.Trim(),
                    ExtraLock = rf => worker.Engine.IsLockedRf(rf),
                })
                : null;
            _wf = new WaterfallProcessor(rate, complex, ThreadPriority.Normal);
            SdrMode = complex; SourceName = name; CenterHz = centerHz;
            // A new engine picks up the current dedupe, strict and own-call settings and drops the
            // previous history.
            lock (_spotLock)
                _spotEngine = new SpotEngine
                {
                    DedupeMinutes = Settings.SpotDedupeMinutes,
                    Strict = Settings.SpotStrict,
                    OwnCall = Settings.OwnCall
                };
            // Assigned last, so Running and the sample path see the new worker only after the
            // waterfall, RTTY worker and spot engine are in place.
            _worker = worker;
        }

        void OnSamples(float[] data, int count, float peak, float clip)
        {
            // Each consumer is read at the time of the call; a consumer that is null during
            // teardown is simply skipped.
            _wf?.Enqueue(data, count);
            _rtty?.Enqueue(data, count);
            BlockTap?.Invoke(data, count);
            _worker?.Enqueue(data, count, peak, clip);
            // The local copy keeps this block working on one recorder even if another thread
            // clears _rec in the meantime.
            var rec = _rec;
            if (rec != null)
            {
                try { rec.Write(data, count); }
                catch (Exception ex)
                {
                    // Stopping is handed to the thread pool, so disposing the recorder and posting
                    // the event do not run on the sample callback.
                    ThreadPool.QueueUserWorkItem(_ =>
                        StopRecording($"I/Q recording canceled: {ex.Message}"));
                }
                int max = Settings.RecordMaxMinutes;
                // CompareExchange lets only one path claim the recorder; if StopRecording or the
                // Failed handler already cleared _rec, nothing more happens here.
                if (RecordLimit.Reached(rec.Seconds, max) &&
                    Interlocked.CompareExchange(ref _rec, null, rec) == rec)
                {
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        rec.Dispose();
                        Post(new HostEvent(HostEventKind.RecordingStopped,
                            RecordLimit.Message(Path.GetFileName(rec.Path), max)));
                    });
                }
            }
        }

        void AttachSourceFailure(ISampleSource source)
        {
            // Captured per attach, so every failure message from this source carries the
            // generation it was attached under.
            long generation = Interlocked.Increment(ref _sourceGeneration);
            _sourceFailure = message =>
            {
                Post(new HostEvent(HostEventKind.SourceFailed, message,
                    generation, false));
            };
            source.Failed += _sourceFailure;
        }

        void DetachSourceFailure(ISampleSource? source)
        {
            // Detaching also bumps the counter, so failures posted before this point no longer
            // match SourceGeneration.
            Interlocked.Increment(ref _sourceGeneration);
            if (source != null && _sourceFailure != null) source.Failed -= _sourceFailure;
            _sourceFailure = null;
        }

        public void Stop() { lock (_cmd) StopCore(); }

        /// <summary>
        /// Order matters. The recording is closed first, then file playback is canceled and the
        /// source is detached, stopped and disposed; an exception from Stop is logged so disposal
        /// still runs. Only after that are the worker, waterfall and RTTY worker torn down.
        /// SdrMode, CenterHz and the view range are left unchanged.
        /// </summary>
        void StopCore()
        {
            StopRecording();                                 // Datei sauber schließen
            _fileCts?.Cancel(); _fileCts = null;
            var src = _src;
            DetachSourceFailure(src);
            if (src != null)
            {
                src.SamplesAvailable -= OnSamples;
                if (src is IDiscontinuitySource disc) disc.Discontinuity -= OnDiscontinuity;
                try { src.Stop(); } catch (Exception ex) { ZbLog.Ignored($"{nameof(SkimmerHost)}.{nameof(StopCore)}", ex); }
                src.Dispose();
                _src = null;
            }
            _worker?.Dispose(); _worker = null;
            _wf?.Dispose(); _wf = null;
            _rtty?.Dispose(); _rtty = null;
        }

        /// <summary>Laufende Quelle auf neue Mittenfrequenz schieben. Decoder,
        /// Wasserfall und RTTY werden neu aufgebaut; eine laufende Aufnahme
        /// geht in einer neuen Datei weiter.</summary>
        public void Retune(double centerHz)
        {
            lock (_cmd)
            {
                var src = _src;
                // Does nothing without a tunable source or a running worker.
                if (src == null || !src.CanTune || _worker == null) return;
                // The old options carry the blanker and TX-detection choices into the rebuilt
                // worker.
                var old = _worker.Engine.Options;
                // Read before StopRecording clears _rec, so recording can resume into a new file
                // afterwards.
                bool recording = _rec != null;
                DetachSourceFailure(src);
                src.SamplesAvailable -= OnSamples;
                src.Stop();
                StopRecording();
                _worker.Dispose(); _worker = null;
                _wf?.Dispose(); _wf = null;
                _rtty?.Dispose(); _rtty = null;
                // Tuning happens while the source is stopped. StartWorker then reads
                // CenterFrequencyHz as the source reports it after tuning, not the requested
                // value.
                src.Tune(centerHz);
                StartWorker(src.SampleRate, src.IsComplex, src.Name, src.CenterFrequencyHz,
                            _lastSensitivity, old.ImpulseBlanker, old.TxDetection, 0);
                // Sensitivity is also applied directly to the new engine.
                _worker.Engine.SetSensitivity(_lastSensitivity);
                // Mit dem neu aufgebauten Worker wieder anschließen.
                src.SamplesAvailable += OnSamples;
                AttachSourceFailure(src);
                try
                {
                    src.Start();
                    // A new recording gets a new file name built from the new center frequency.
                    if (recording) StartRecording();   // neue Datei, neue Mittenfrequenz
                }
                catch { StopCore(); throw; }
            }
        }

        void OnDiscontinuity(string reason)
        {
            // The worker is told about the gap, and the status text stays for 20 s.
            _worker?.MarkDiscontinuity();
            Status("Data gap: " + reason, 20);
        }
        public void SetGain(double db) { if (_worker != null) _worker.GainDb = db; }
        /// <summary>Schwelle merken (für Retune) und an den laufenden Decoder geben.</summary>
        public void SetSensitivity(Sensitivity s)
        {
            _lastSensitivity = s;
            _worker?.Engine.SetSensitivity(s);
        }
        public void SetBlanker(bool on) { if (_worker != null) _worker.Engine.Options.ImpulseBlanker = on; }
        /// <summary>Einschalten wirkt nur auf SDR-Ströme (komplexe Quelle).</summary>
        public void SetTxDetection(bool on)
        {
            var w = _worker;
            // Stays off for audio sources even when on is requested.
            if (w != null) w.Engine.Options.TxDetection = on && w.IsComplex;
        }
        public void SetCwRegion(int region)
        {
            if (_worker != null) _worker.Engine.Options.CwRegion = region;
        }

        /// <summary>Kontinuierliche I/Q-Aufnahme des laufenden Sendebereichs (WAV,
        /// 16 Bit oder Float32) für SDR-IQ, RTL-SDR oder RSP1.
        /// Die Mittenfrequenz steht im Dateinamen. Gibt den Pfad zurück.</summary>
        public string StartRecording()
        {
            lock (_cmd)
            {
                var src = _src;
                // && binds tighter than ||, so this throws when the source is none of the three
                // SDR types or when no worker is running.
                if (src is not SdrIqSource && src is not RtlSdrSource &&
                    src is not Rsp1Source || _worker == null)
                    throw new InvalidOperationException(
                        "I/Q recording: start the SDR first (SDR-IQ, RTL-SDR, or RSP1)");
                int rate = (int)Math.Round(src.SampleRate);
                Directory.CreateDirectory(Settings.RecordFolder);
                string name = IqWavFile.MakeFileName(src.CenterFrequencyHz, rate, DateTime.Now);
                string path = Path.Combine(Settings.RecordFolder, name);
                // Avoids overwriting: if name.wav exists, it tries name_2.wav, then name_3.wav,
                // and so on.
                for (int n = 2; File.Exists(path); n++)
                    path = Path.Combine(Settings.RecordFolder,
                        Path.GetFileNameWithoutExtension(name) + $"_{n}.wav");
                if (_rec != null) throw new InvalidOperationException("I/Q recording is already running.");
                var recorder = new AsyncIqRecorder(path, rate, src.CenterFrequencyHz, Settings.RecordFloat32);
                _rec = recorder;
                // A recorder failure stops only that recorder: if _rec already points elsewhere or
                // is null, the handler returns without disposing or posting.
                recorder.Failed += message => ThreadPool.QueueUserWorkItem(_ =>
                {
                    if (Interlocked.CompareExchange(ref _rec, null, recorder) != recorder) return;
                    recorder.Dispose();
                    Post(new HostEvent(HostEventKind.RecordingStopped, message));
                });
                return path;
            }
        }

        public void StopRecording(string? reason = null)
        {
            // Exchange makes repeated calls harmless; only the caller that gets the recorder
            // disposes it and posts the event.
            var rec = Interlocked.Exchange(ref _rec, null);
            if (rec == null) return;
            rec.Dispose();
            Post(new HostEvent(HostEventKind.RecordingStopped,
                reason ?? $"Recording saved: {Path.GetFileName(rec.Path)} ({rec.Seconds:F0} s)"));
        }

        /// <summary>TRX-Steuerung starten (Fehlertext oder null).</summary>
        public string? StartRig()
        {
            Rig.Start(Settings);
            return Rig.StartError;
        }

        /// <summary>Signalfrequenz eines CW-Kanals in Hz: bei SDR-Betrieb im
        /// Datenstrom-Bezug (Mittenfrequenz + Audio), sonst über die TRX-Frequenz
        /// und die Tonlage. Null bei unbekannter Grundlage.</summary>
        public double? SignalRf(double hz)
        {
            // In SDR mode the audio offset is added to the center: 7,000,000 Hz + 25,000 Hz =
            // 7,025,000 Hz.
            if (SdrMode) return CenterHz + hz;
            var s = Rig.Controller;
            // Without a controller, a connection or a known TRX frequency there is no basis, so
            // null.
            if (s == null || !s.Connected || s.FrequencyHz == null) return null;
            return RigTuning.AudioToSignal(hz, s.FrequencyHz.Value,
                Convention, Settings.CwPitchHz, Settings.CwReverse);
        }

        /// <summary>TRX auf die Frequenz abstimmen (false ohne Verbindung).</summary>
        public bool Tune(long trxHz)
        {
            var s = Rig.Controller;
            if (s == null || !s.Connected) return false;
            // The mode comes from RigSetMode: CW, CWR or unchanged.
            s.RequestTune(trxHz, RigMode);
            return true;
        }

        /// <summary>Sendefrequenz des TRX setzen (false ohne Verbindung).</summary>
        public bool TuneTx(long trxHz)
        {
            var s = Rig.Controller;
            if (s == null || !s.Connected) return false;
            s.RequestTxTune(trxHz);
            return true;
        }

        /// <summary>Split-Betrieb am TRX schalten (false ohne Steuerung).</summary>
        public bool SetSplit(bool on)
        {
            var s = Rig.Controller;
            // Unlike Tune and TuneTx, this needs only a controller, not a connection.
            if (s == null) return false;
            s.RequestSplit(on);
            return true;
        }

        /// <summary>Startet optional den UDP-Spot-Versand im N1MM-Format. Fehler
        /// als Text statt leiser Schweigen, sonst null.</summary>
        public string? StartUdpSpots()
        {
            // The old sender is always disposed first, so calling this with UDP disabled stops the
            // sending.
            var old = _udp; _udp = null; old?.Dispose();
            if (!Settings.UdpSpotsEnabled) return null;
            if (string.IsNullOrWhiteSpace(Settings.OwnCall))
                return "UDP spots not started: please enter your own callsign first\n" +
                       "(Setup → Station … → Own callsign).";
            try
            {
                // The own call is trimmed and extended with "-#" as the skimmer call; a bad host
                // or port surfaces as an exception and is returned as text.
                _udp = new UdpSpotSender(Settings.UdpSpotsHost, Settings.UdpSpotsPort,
                    Settings.OwnCall.Trim() + "-#")
                { StationName = Settings.OwnCall.Trim() };
                ZbLog.Info("UDP", "UDP-Spots (N1MM-Format) an " + _udp.Target);
                return null;
            }
            catch (Exception ex)
            {
                return $"UDP spots: address “{Settings.UdpSpotsHost}:{Settings.UdpSpotsPort}” invalid:\n{ex.Message}";
            }
        }

        /// <summary>Startet den Telnet-Spot-Server (Fehlertext oder null). Der
        /// Skimmer-Bezugscall ist immer das eigene Rufzeichen mit „-#“.</summary>
        public string? StartTelnet()
        {
            // Same pattern as UDP: any running server is always disposed first, then the server is
            // rebuilt only when enabled.
            _telnet?.Dispose(); _telnet = null;
            if (!Settings.TelnetEnabled) return null;
            if (string.IsNullOrWhiteSpace(Settings.OwnCall))
                return "Telnet spot server not started: please enter your own callsign first\n" +
                       "(Setup → Station … → Own callsign).";
            try
            {
                var t = new TelnetSpotServer(Settings.TelnetPort, Settings.TelnetLocalOnly,
                            Settings.OwnCall.Trim() + "-#")
                {
                    Banner = "DaldeLia " + Version,
                    OperatorName = Settings.OperatorName, OperatorCall = Settings.OwnCall,
                    Qth = Settings.OperatorQth, Grid = Settings.OperatorGrid,
                    Password = Settings.TelnetPassword, CqOnly = Settings.TelnetCqOnly,
                    AllowSkimmerCommands = Settings.TelnetAllowCommands,
                    CommandUser = Settings.TelnetCommandUser,
                    MaxClients = Math.Clamp(Settings.TelnetMaxClients, 1, 100),
                    SettProvider = () => Sett,
                };
                t.StartStopRequested += start => Post(new HostEvent(HostEventKind.TelnetStartStop, "", 0, start));
                t.QsyRequested += khz =>
                {
                    var s = Rig.Controller;
                    if (s == null || !s.Connected)
                    { Post(new HostEvent(HostEventKind.Status, $"Telnet SKIMMER/QSY {khz:F1}: TRX not connected", 10, true)); return; }
                    // kHz to whole Hz: 7025.3 kHz becomes 7,025,300 Hz.
                    long hz = (long)Math.Round(khz * 1000);
                    // If the TRX is already within 5 Hz of the target, no tune request is sent.
                    if (s.FrequencyHz is long current && Math.Abs(current - hz) <= 5)
                    { Post(new HostEvent(HostEventKind.Status,
                              "Telnet: SKIMMER/QSY " + RigController.FormatKHz(hz) + " kHz – TRX is already there, nothing sent", 8, true)); return; }
                    s.RequestTune(hz, RigMode);
                    Post(new HostEvent(HostEventKind.Status,
                        "Telnet: SKIMMER/QSY → TRX " + RigController.FormatKHz(hz) + " kHz", 8, true));
                };
                t.LoFreqRequested += hz => Post(new HostEvent(HostEventKind.TelnetLoFreq, "", hz));
                t.AudioIfRequested += hz => Status($"Telnet: SKIMMER/AUDIOIF {hz} – no effect in DaldeLia (SoftRock IF only)");
                t.StatusReceived += (call, khz, code) => Post(new HostEvent(HostEventKind.TelnetStatus, "", 0, false, call, code));
                t.Start();
                // Set only after Start succeeds; if constructing or starting throws, _telnet stays
                // null and the error text is returned.
                _telnet = t;
                return null;
            }
            catch (Exception ex)
            {
                return $"Telnet spot server could not open port {Settings.TelnetPort}:\n{ex.Message}";
            }
        }

        /// <summary>Spot-Regeln neu laden (nach Einstellungsänderung).</summary>
        public void ApplySpotSettings()
        {
            // Updates the engine in place, so unlike StartWorker the dedupe history survives.
            lock (_spotLock)
            {
                _spotEngine.DedupeMinutes = Settings.SpotDedupeMinutes;
                _spotEngine.Strict = Settings.SpotStrict;
                _spotEngine.OwnCall = Settings.OwnCall;
            }
        }

        /// <summary>Wasserfall-Klick → SKIMMER/STATUS an Telnet-Clients (Rufzeichen und kHz).</summary>
        public void AnnounceClick(string call, double khz) => _telnet?.AnnounceClick(call, khz);

        /// <summary>Manueller SPOT-Befehl aus dem Anzeigebereich. done (optional)
        /// bekommt die tatsächliche Entscheidung erst auf dem Spot-Tick.</summary>
        public void RequestManualSpot(string call, double rfHz, double snrDb, int wpm,
            bool cq, Action<bool>? done = null) =>
            _manualSpots.Enqueue((call, rfHz, snrDb, wpm, cq, done));

        void SpotLoop()
        {
            while (!_stop)
            {
                // Runs about every 200 ms; an exception becomes a status message and the loop
                // keeps going.
                Thread.Sleep(200);
                try { ProcessSpots(); }
                catch (Exception ex) { Status("Spot processing: " + ex.Message, 10); }
            }
        }

        void ProcessSpots()
        {
            // Without a worker there are no CW spots, but manual requests are still drained and
            // answered.
            var worker = _worker;
            List<Spot> spots;
            lock (_spotLock)                              // Spot-Parameter gesperrt halten
            {
                // Only visible channels count; SignalRf turns each audio frequency into RF, either
                // from the SDR center or from the TRX.
                spots = worker == null
                    ? new List<Spot>()
                    : _spotEngine.Process(CwPublished.Where(c => c.Visible).ToList(),
                        c => SignalRf(c.FrequencyHz), DateTime.UtcNow);
                // Manuelle SPOTs (aus dem Anzeigebereich angefordert) in dieselbe
                // Sendung nehmen.
                while (_manualSpots.TryDequeue(out var m))
                {
                    var ms = _spotEngine.ManualSpot(m.Call, m.RfHz, m.SnrDb, m.Wpm,
                        m.Cq, DateTime.UtcNow);
                    if (ms != null) spots.Add(ms);
                    // The callback reports whether the engine accepted the manual spot, and it
                    // runs on the spot thread while _spotLock is held.
                    m.Done?.Invoke(ms != null);
                }
            }
            // Runs outside _spotLock, because ProcessRtty takes the lock itself for each confirmed
            // call.
            var rttySpots = ProcessRtty();
            foreach (var sp in spots)
            {
                // SpotCount includes CW, manual and RTTY spots alike.
                Interlocked.Increment(ref _spotCount);
                _telnet?.Publish(sp);
                // Only CW and manual spots go out over UDP; RTTY spots reach Telnet and the UI
                // queue only.
                _udp?.Publish(sp);
                _spots.Enqueue(sp);
                while (_spots.Count > MaxQueued) _spots.TryDequeue(out _);
            }
            foreach (var sp in rttySpots)
            {
                Interlocked.Increment(ref _spotCount);
                _telnet?.Publish(sp);
                _spots.Enqueue(sp);
                while (_spots.Count > MaxQueued) _spots.TryDequeue(out _);
            }
        }

        /// <summary>RTTY-Rufzeichen: UI-Ereignisse immer (Ergebnisliste),
        /// Telnet-Spot nur bei Bestätigung, nicht für das eigene Rufzeichen;
        /// dedupliziert wie CW.</summary>
        List<Spot> ProcessRtty()
        {
            var result = new List<Spot>();
            var rty = _rtty;
            if (rty == null) return result;
            var now = DateTime.UtcNow;
            string own = Settings.OwnCall.Trim();
            // Drains every pending RTTY event in one pass.
            while (rty.TryGetEvent(out var e))
            {
                // Gesperrte Rufzeichen überspringen.
                if (DaldeLia.Core.Spots.CallFilter.IsBlocked(e.Call)) continue;
                // The own call is compared by its ScpDatabase.BaseCall form, ignoring case, and is
                // neither shown nor spotted.
                if (own.Length > 0 &&
                    string.Equals(ScpDatabase.BaseCall(e.Call), ScpDatabase.BaseCall(own),
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // The UI gets every event that passes the two filters above, confirmed or not.
                _rttyUi.Enqueue(e);
                while (_rttyUi.Count > MaxQueued) _rttyUi.TryDequeue(out _);
                // Spotting needs both a confirmed decode and the TelnetRttySpots setting.
                if (!e.Confirmed || !Settings.TelnetRttySpots) continue;
                // Rounds the mark frequency to 0.1 kHz: 14,080,000 + 1,234 = 14,081,234 Hz, then
                // /100 = 140812.34, rounded to 140812, then /10 = 14081.2 kHz.
                double khz = Math.Round((rty.CenterHz + e.MarkHz) / 100.0) / 10.0;   // Mark, 0,1 kHz
                lock (_spotLock)
                {
                    // Skipped only when the same call was spotted within SpotDedupeMinutes and
                    // less than 0.2 kHz away; moving 0.2 kHz or more, or the window running out,
                    // spots it again.
                    if (_rttySpotted.TryGetValue(e.Call, out var prev) &&
                        (now - prev.Time).TotalMinutes < Settings.SpotDedupeMinutes &&
                        Math.Abs(prev.Khz - khz) < 0.2) continue;
                    _rttySpotted[e.Call] = (now, khz);
                    // Above 256 entries, those older than the dedupe window are pruned; if all are
                    // recent, the table simply stays larger.
                    if (_rttySpotted.Count > 256)
                        foreach (var k in _rttySpotted
                            .Where(kv => (now - kv.Value.Time).TotalMinutes >= Settings.SpotDedupeMinutes)
                            .Select(kv => kv.Key).ToList()) _rttySpotted.Remove(k);
                }
                result.Add(new Spot(e.Call, khz, e.SnrDb, 0, e.Cq ? "CQ" : "",
                    now, "RTTY"));
            }
            return result;
        }

        public void Dispose()
        {
            // Setting _stop first lets the spot loop end after its current sleep; Stop then tears
            // down the pipeline under _cmd, and the join waits at most MaxQueued ms (1000).
            _stop = true;
            Stop();
            Rig.Dispose();
            _telnet?.Dispose();
            _udp?.Dispose();
            _spotThread.Join(MaxQueued);
        }
    }
}
