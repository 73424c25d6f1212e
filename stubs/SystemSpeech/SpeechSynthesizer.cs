// Stand-in for the Windows speech engine (System.Speech.Synthesis.SpeechSynthesizer) that hands the
// text on to Debian's espeak-ng (package espeak-ng). Voices are those of `espeak-ng --voices`;
// Rate (-10..10) becomes -s words per minute (175 at 0, ×3 at +10, ÷3 at -10), Volume (0..100)
// becomes -a, SSML goes through -m. Prompts play one after another through espeak-ng to the default
// audio device. Where the environment variable ZB_SPEECH_WAV names a file, each prompt is written to
// that WAV file instead (the newest replaces it); where it names an existing folder, each prompt
// gets its own speech-0001.wav, speech-0002.wav … there.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace System.Speech.Synthesis;

public sealed class SpeechSynthesizer : IDisposable
{
    private static readonly Lazy<List<(VoiceInfo Info, int Priority)>> Voices = new(ReadVoices);
    private readonly object _lock = new();
    private readonly Queue<Prompt> _queue = new();
    private Prompt? _current;
    private Process? _proc;
    private Thread? _worker;
    private bool _disposed;

    public event EventHandler<SpeakStartedEventArgs>? SpeakStarted;
    public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

    public SpeechSynthesizer()
    {
        // espeak-ng's own default is English: the English voice it ranks first, else any.
        var v = Voices.Value.OrderBy(x => x.Priority).ToList();
        Voice = (v.FirstOrDefault(x => x.Info.Culture.TwoLetterISOLanguageName == "en").Info ?? v.FirstOrDefault().Info)
                ?? throw new InvalidOperationException("espeak-ng lists no voices");
    }

    public VoiceInfo Voice { get; private set; }
    public int Rate { get; set; }
    public int Volume { get; set; } = 100;

    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => new(Voices.Value.Select(v => new InstalledVoice(v.Info)).ToList());

    public void SelectVoice(string name) =>
        Voice = Voices.Value.Select(v => v.Info).FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Cannot set voice. No matching voice is installed: " + name, nameof(name));

    /// <summary>The default device is where prompts go unless ZB_SPEECH_WAV names a WAV file or folder.</summary>
    public void SetOutputToDefaultAudioDevice() { }

    public Prompt SpeakAsync(string textToSpeak) => Enqueue(new Prompt(textToSpeak, false));

    public Prompt SpeakSsmlAsync(string textToSpeak) => Enqueue(new Prompt(textToSpeak, true));

    /// <summary>Drops the queued prompts and stops the one playing; each is reported completed as cancelled.</summary>
    public void SpeakAsyncCancelAll()
    {
        var gone = new List<Prompt>();
        lock (_lock)
        {
            if (_current != null) gone.Add(_current);
            gone.AddRange(_queue);
            _queue.Clear();
            _current = null;
            try { _proc?.Kill(); } catch (InvalidOperationException) { } catch (ComponentModel.Win32Exception) { }   // already ended
        }
        foreach (var p in gone) SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(p, null, true));
    }

    public void Dispose()
    {
        lock (_lock) { if (_disposed) return; _disposed = true; Monitor.PulseAll(_lock); }
        SpeakAsyncCancelAll();
    }

    private Prompt Enqueue(Prompt p)
    {
        lock (_lock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SpeechSynthesizer));
            _queue.Enqueue(p);
            if (_worker == null) { _worker = new Thread(Run) { IsBackground = true, Name = "espeak-ng" }; _worker.Start(); }
            Monitor.PulseAll(_lock);
        }
        return p;
    }

    private void Run()
    {
        while (true)
        {
            Prompt p;
            lock (_lock)
            {
                while (_queue.Count == 0 && !_disposed) Monitor.Wait(_lock);
                if (_disposed) return;
                p = _current = _queue.Dequeue();
            }
            SpeakStarted?.Invoke(this, new SpeakStartedEventArgs(p));
            Exception? error = null;
            try { Render(p); } catch (Exception ex) { error = ex; }
            lock (_lock) { if (_current != p) continue; _current = null; }       // cancelled: already reported
            SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(p, error, false));
        }
    }

    private void Render(Prompt p)
    {
        int wpm = (int)Math.Round(175 * Math.Pow(3, Math.Max(-10, Math.Min(10, Rate)) / 10.0));
        var args = $"-b 1 --stdin -v {Voice.Id} -s {wpm} -a {Math.Max(0, Math.Min(100, Volume))}" + (p.Ssml ? " -m" : "");
        string? wav = WavPath();
        if (wav != null) args += " -w \"" + wav + "\"";
        var psi = new ProcessStartInfo("espeak-ng", args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true };
        Process proc;
        lock (_lock) { if (_current != p) return; proc = _proc = Process.Start(psi)!; }
        try
        {
            var bytes = new UTF8Encoding(false).GetBytes(p.Text);
            try { proc.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); proc.StandardInput.Close(); } catch (IOException) { }   // stopped by a cancel
            string err = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            if (proc.ExitCode != 0) throw new InvalidOperationException("espeak-ng exit " + proc.ExitCode + ": " + err.Trim());
        }
        finally { lock (_lock) _proc = null; proc.Dispose(); }
    }

    private static string? WavPath()
    {
        string? set = Environment.GetEnvironmentVariable("ZB_SPEECH_WAV");
        if (string.IsNullOrWhiteSpace(set)) return null;
        if (!Directory.Exists(set)) return set;
        for (int n = 1; ; n++)
        {
            string f = Path.Combine(set, $"speech-{n:D4}.wav");
            if (!File.Exists(f)) return f;
        }
    }

    /// <summary>Lines of `espeak-ng --voices`: Pty, Language, Age/Gender, VoiceName, File, Other languages.</summary>
    private static List<(VoiceInfo, int)> ReadVoices()
    {
        var psi = new ProcessStartInfo("espeak-ng", "--voices") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using var proc = Process.Start(psi)!;
        var list = new List<(VoiceInfo, int)>();
        foreach (var line in proc.StandardOutput.ReadToEnd().Split('\n').Skip(1))
        {
            var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 5 || !int.TryParse(f[0], out int pty)) continue;
            list.Add((new VoiceInfo(f[3].Replace('_', ' '), CultureOf(f[1]), f[4]), pty));
        }
        proc.WaitForExit();
        return list;
    }

    /// <summary>The language tag as a culture, shortened from the end until one exists (en-gb-scotland → en-GB).</summary>
    private static CultureInfo CultureOf(string tag)
    {
        for (var t = tag; t.Length > 0; t = t.Contains('-') ? t.Substring(0, t.LastIndexOf('-')) : "")
            try { return new CultureInfo(t); } catch (CultureNotFoundException) { } catch (ArgumentException) { }
        return CultureInfo.InvariantCulture;
    }
}
