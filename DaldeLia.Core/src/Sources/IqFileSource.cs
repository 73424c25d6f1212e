using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DaldeLia.Core.Audio;

namespace DaldeLia.Core.Sources;

/// <summary>
/// Plays a stereo I/Q WAV recording (left = I, right = Q) as a complex sample source. Reading runs
/// on its own thread and posts blocks of <see cref="PairsPerBlock"/> pairs, paced at the sample rate
/// times <see cref="Speed"/>. The center frequency comes from the caller, else from the file.
/// Playback has no hardware: CanTune = false.
/// </summary>
public sealed class IqFileSource : ISampleSource
{
    private readonly IqWavFile.Info _info;
    private readonly string _path;
    private Thread? _thread;
    private volatile bool _run;

    /// <summary>I/Q pairs per block.</summary>
    public const int PairsPerBlock = 2048;

    public bool Loop { get; set; }
    public double Speed { get; set; } = 1.0;       // 1 = real time, 2 = double
    public double PositionSec { get; private set; }
    public double DurationSec => (double)_info.Frames / _info.SampleRate;

    public IqFileSource(string path, double? centerHz = null)
    {
        _path = path;
        _info = IqWavFile.ReadInfo(path);
        if (_info.Channels != 2)
            throw new InvalidDataException("I/Q playback needs a stereo WAV file (left I, right Q).");
        CenterFrequencyHz = centerHz ?? _info.CenterHz ?? 0;   // explicit wins; else the file's center frequency
    }

    public string Name => Path.GetFileName(_path);
    public bool IsComplex => true;
    public double SampleRate => _info.SampleRate;
    public double CenterFrequencyHz { get; }
    public bool CanTune => false;
    public void Tune(double centerHz) { }          // no hardware; CenterFrequencyHz stays the file's

    public event Action<float[], int, float, float>? SamplesAvailable;
    public event Action<string>? StatusChanged;
    public event Action<string>? Failed;

    public void Start()
    {
        // Stop first so a repeated Start never leaves two threads reading the file.
        Stop();
        _run = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "I/Q playback", Priority = ThreadPriority.Highest };
        _thread.Start();
        StatusChanged?.Invoke($"I/Q playback: {Name}, {CenterFrequencyHz / 1000:F1} kHz, {SampleRate:F0} Hz, {DurationSec:F0} s");
    }

    private void Run()
    {
        try
        {
            // 16-bit samples: 4 bytes per pair, up to 8192 bytes per block.
            int bytesPerPair = _info.Bits / 8 * 2;
            int maxBytes = PairsPerBlock * 2 * (_info.Bits / 8);
            var bytes = new byte[maxBytes];
            var iq = new float[PairsPerBlock * 2];
            do
            {
                // Reopened each pass; ReadWrite sharing lets a file still open for writing
                // elsewhere be played.
                using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fs.Position = _info.DataOffset;
                long remain = _info.DataBytes;
                var sw = Stopwatch.StartNew();
                long sent = 0;
                double dueMs = 0;                         // play time of the sent blocks, each at its own Speed
                while (_run && remain > 0)
                {
                    // Never reads past DataBytes, so trailing chunks are not played as samples.
                    int want = (int)Math.Min(maxBytes, remain);
                    int got = 0;
                    while (got < want)                    // FileStream.Read may return fewer bytes
                    {
                        int k = fs.Read(bytes, got, want - got);
                        if (k <= 0) break;
                        got += k;
                    }
                    if (got <= 0) break;
                    remain -= got;
                    got -= got % bytesPerPair;            // whole I/Q pairs per block
                    int samples = IqWavFile.Convert(bytes, got, _info, iq);
                    float peak = 0, clip = 0;
                    for (int i = 0; i < samples; i++)
                    {
                        float u = Math.Abs(iq[i]);
                        if (u > peak) peak = u;
                        if (u >= 0.999f) clip++;
                    }
                    // iq is refilled for the next block and handlers run on this thread, so they
                    // must copy what they keep.
                    SamplesAvailable?.Invoke(iq, samples, peak, samples > 0 ? clip / samples : 0);   // pairs = samples/2
                    sent += samples / 2;
                    PositionSec = sent / SampleRate;
                    // Lead of the sent pairs over elapsed time, with no sleep when behind: at
                    // 48000 Hz and Speed 1, 2048 pairs are due at 42.7 ms.
                    dueMs += samples / 2 / (SampleRate * Speed) * 1000;
                    double ms = dueMs - sw.ElapsedMilliseconds;
                    if (ms > 1) Thread.Sleep((int)ms);    // pace the playback at SampleRate * Speed
                }
                if (!_run) break;
            } while (Loop);
            // Reported only for a natural end, not after Stop; errors after Stop are likewise
            // silent.
            if (_run)
                StatusChanged?.Invoke("I/Q playback ended: " + Name);
        }
        catch (Exception ex)
        {
            if (_run)
                Failed?.Invoke("I/Q playback: " + ex.Message);
        }
    }

    public void Stop()
    {
        _run = false;
        // A thread cannot usefully join itself, e.g. when Stop is called from an event handler;
        // the join gives up after 1 s.
        if (_thread is not null && _thread != Thread.CurrentThread)
            _thread.Join(1000);
        _thread = null;
    }
    public void Dispose() => Stop();
}
