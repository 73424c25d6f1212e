using System.Collections.Concurrent;
using System.Speech.Synthesis;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Speech;
namespace DaldeLia.App;

/// <summary>
/// The app’s own speech output, using the SAPI (<see cref="System.Speech.Synthesis.SpeechSynthesizer"/>) directly – no external process.
/// A dedicated STA thread plays the texts sequentially (queue); a new text replaces the one in progress.
/// </summary>
internal sealed class SpeechOutput : IDisposable
{
    private readonly BlockingCollection<Action<SpeechSynthesizer>> _q = new();
    private readonly Thread _t;
    private int _pending;
    private volatile bool _disposed;
    private Prompt? _ssmlPrompt;      // last SSML prompt – to distinguish its failure (SSML syntax) from transport errors

    public string Error { get; private set; } = "";

    /// <summary>Name of the voice/engine actually in use (after <see cref="Apply"/>) – for the log.</summary>
    public string VoiceName { get; private set; } = "";

    /// <summary>True if speech output is usable (speech engine present and initialized). Null while the thread has not yet determined this. Not <see cref="Muted"/> – muted output and a <em>missing</em> engine are different things.</summary>
    public bool? Available { get; private set; }

    /// <summary>Announcement plays through SSML (pronunciation hints for calls/grids/comma readout) instead of plain text. Off only when sound output is broken.</summary>
    public bool UseSsml { get; set; } = true;

    /// <summary>Last SSML text actually sent – for the diagnostic log.</summary>
    public string LastSsml { get; private set; } = "";
    private string _culture = "en-US";

    /// <summary>Whether output is muted. The tray item toggles it; diagnostics override it (they are rare, explicitly requested and must always be audible – otherwise a miserable control link cannot be diagnosed).</summary>
    public bool Muted { get; set; }

    /// <summary>Speaking started (true) or all queued texts have finished (false).</summary>
    public event Action<bool>? Speaking;

    public int Count { get; private set; }

    /// <summary>true if the SSML path proved unusable for this engine session (announcement is spoken as plain text from then on) – the app logs this once.</summary>
    public bool SsmlFailed { get; private set; }
    private string _ssmlFallback = "";        // plain text of the last SSML prompt – spoken again if rendering fails

    /// <summary>Last announcement – the <see cref="LiveAnnouncer"/> compares it in order to intervene only with real changes.</summary>
    public string LastText { get; private set; } = "";

    public SpeechOutput()
    {
        _t = new Thread(Loop) { IsBackground = true, Name = "Speech" };
        // SAPI is a COM component, so the synthesizer gets its own STA thread, and every call on
        // it goes through Post so that it is only ever touched from this thread.
        _t.SetApartmentState(ApartmentState.STA);
        _t.Start();
    }

    private void Loop()
    {
        SpeechSynthesizer? s = null;
        try
        {
            s = new SpeechSynthesizer();
            s.SetOutputToDefaultAudioDevice();
            s.SpeakStarted += (_, _) => Speaking?.Invoke(true);
            s.SpeakCompleted += (_, e) =>
            {
                // SSML rejected by the engine (syntax): NEVER swallow the announcement – retry the text as plain text, and remember it.
                if (e.Error != null && !e.Cancelled && ReferenceEquals(e.Prompt, _ssmlPrompt))
                {
                    SsmlFailed = true; _ssmlPrompt = null;
                    ZbLog.Info("Speech", "SSML not usable, continuing with plain text: " + e.Error.GetType().Name + ": " + e.Error.Message);
                    var fb = _ssmlFallback;
                    // The retry increments the counter before it starts, so the failed prompt's
                    // own decrement below does not report "finished" while the plain text is still
                    // playing.
                    if (fb.Length > 0) { Interlocked.Increment(ref _pending); try { s.SpeakAsync(fb); } catch (Exception ex) { ZbLog.Error("Speech", ex); Interlocked.Decrement(ref _pending); } }
                }
                // Some texts do not fire SpeakStarted (e.g. queue ended while the previous text was already finished) – deterministically derive ‘speaking’ from the completions.
                if (Interlocked.Decrement(ref _pending) <= 0)
                {
                    // Cancellations can push the counter below zero. Resetting it to 0 keeps the
                    // next text's single increment from being swallowed.
                    Interlocked.Exchange(ref _pending, 0);     // keep defensive
                    Speaking?.Invoke(false);
                }
            };
            Available = true;
        }
        catch (Exception ex)
        {
            Available = false;
            Error = ex.GetType().Name + ": " + ex.Message;
            ZbLog.Info("Speech", "Windows Speech is not available: " + Error);
            s?.Dispose(); s = null;
        }
        // If the engine failed to start, actions are still taken and dropped, so the queue never
        // grows. The loop ends only after CompleteAdding.
        foreach (var a in _q.GetConsumingEnumerable())
            if (s != null) try { a(s); } catch (Exception ex) { ZbLog.Error("Speech", ex); }
        // Queued speech is cancelled before Dispose so that no prompt is left playing on a
        // disposed synthesizer.
        try { s?.SpeakAsyncCancelAll(); s?.Dispose(); } catch (Exception ex) { ZbLog.Ignored("SpeechOutput.Catch1", ex); }
    }

    /// <summary>Apply settings: voice (exact name; otherwise the default voice), rate −10..10, volume 0..100. Works even if speech is not available – then <see cref="Available"/> stays <c>false</c>.</summary>
    public void Apply(string voice, int rate, int volume)
    {
        Post(s =>
        {
            var installed = s.GetInstalledVoices().Where(v => v.Enabled)
                .Select(v => (Name: v.VoiceInfo?.Name ?? "", Culture: v.VoiceInfo?.Culture?.Name ?? "")).Where(v => v.Name.Length > 0).ToList();
            string? pick = SpeechVoicePick.Choose(installed, voice);
            if (pick != null) s.SelectVoice(pick);      // otherwise SAPI default voice

            try { VoiceName = s.Voice?.Name ?? ""; } catch (Exception) { VoiceName = ""; }
            // This culture is passed into the SSML. It falls back to en-US when the voice reports
            // none.
            try { string c = s.Voice?.Culture?.Name ?? ""; _culture = c.Length > 0 ? c : "en-US"; } catch (Exception) { _culture = "en-US"; }
            s.Rate = Math.Clamp(rate, -10, 10);
            s.Volume = Math.Clamp(volume, 0, 100);
            ZbLog.Info("Speech", $"Voice “{VoiceName}”, rate {s.Rate}, volume {s.Volume} %; installed: {string.Join(", ", installed.Select(v => v.Name + " " + v.Culture))}");
        });
    }

    public void Speak(string text, bool force = false) => Speak(SpeechUtterance.One(text), force);

    public void Speak(SpeechUtterance u, bool force = false)
    {
        // Mute is checked when the call is made, not when the queued action runs. The force flag
        // lets diagnostics bypass it.
        if (_disposed || (Muted && !force) || u == null) return;
        string text = u.Text;                                       // plain text (what the user sees)
        if (string.IsNullOrWhiteSpace(text)) return;
        // These are updated even when the engine is unavailable, because only the queued action
        // needs it.
        LastText = text; Count++;
        Post(s =>
        {
            // Each cancelled prompt still raises SpeakCompleted with Cancelled set. That
            // decrements the counter, so a text that was cut off does not keep "speaking" true.
            s.SpeakAsyncCancelAll();                                // new text replaces the one in progress
            // Speaking(true) is raised here for each text because SpeakStarted does not fire for
            // every text. The counter then expects exactly one SpeakCompleted for this text.
            Interlocked.Increment(ref _pending); Speaking?.Invoke(true);
            if (UseSsml && !SsmlFailed && u.Parts.Count > 1)
            {
                // SSML only when there are pronunciation hints. User announcements stay plain text anyway (untrusted content must
                // never become markup); diagnostics carry hints for bare calls like “DU SIX …” – the engine reads the
                // preposition U aloud otherwise.
                string ssml = u.Ssml(_culture);
                LastSsml = ssml;
                // The fallback text is stored before the call so that the completion handler,
                // which matches the prompt by reference, always finds the text belonging to this
                // prompt.
                try { _ssmlFallback = text; _ssmlPrompt = s.SpeakSsmlAsync(ssml); }
                catch (Exception ex)
                {
                    // A synchronous rejection also switches SSML off for all later texts, not just
                    // this one.
                    SsmlFailed = true; _ssmlPrompt = null;
                    ZbLog.Info("Speech", "SSML not usable, continuing with plain text: " + ex.GetType().Name + ": " + ex.Message);
                    s.SpeakAsync(text);
                }
            }
            else { _ssmlPrompt = null; s.SpeakAsync(text); }
        });
    }

    /// <summary>Cancel current and queued announcements (e.g. on mute).</summary>
    public void Cancel() => Post(s => s.SpeakAsyncCancelAll());

    /// <summary>
    /// Dispose can complete the queue between the flag check and Add, and Add then throws
    /// InvalidOperationException.
    /// </summary>
    private void Post(Action<SpeechSynthesizer> a) { if (!_disposed) try { _q.Add(a); } catch (InvalidOperationException ex) { ZbLog.Ignored("SpeechOutput.Catch2", ex); } }

    /// <summary>Installed, enabled voices. Empty on failure.</summary>
    public static string[] InstalledVoices()
    {
        try
        {
            using var s = new SpeechSynthesizer();
            // A short-lived synthesizer of its own, so this works without the instance or its
            // thread.
            return [.. s.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo?.Name ?? "").Where(n => n.Length > 0)];
        }
        catch (Exception) { return []; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _q.CompleteAdding();
        // Waits at most 2 s. The thread is a background thread, so it cannot hold up process exit.
        _t.Join(2000);
    }
}
