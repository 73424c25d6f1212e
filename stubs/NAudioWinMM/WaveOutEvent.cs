// Stand-in for NAudio.WinMM's WaveOutEvent: an output device of the sound-card stand-in (SoundDevices.cs)
// that writes what it plays to a WAV file in the format of its source, <WINMM_STUB_OUT>/<device name>-<n>.wav,
// one file per Play. It takes the source's data at real-time pace as a sound card would: NumberOfBuffers
// buffers of DesiredLatency / NumberOfBuffers each, the first ones at once, every further one when the
// buffer before the last has played out. Playback ends on Stop or when the source returns nothing.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveOutEvent : IDisposable
{
    private readonly SynchronizationContext? _sync = SynchronizationContext.Current;
    private readonly ManualResetEventSlim _stop = new();
    private IWaveProvider? _source;
    private volatile bool _playing;
    private Thread? _thread;

    public int DeviceNumber { get; set; } = -1;
    public int DesiredLatency { get; set; } = 300;
    public int NumberOfBuffers { get; set; } = 2;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider)
    {
        SoundDevices.Index(DeviceNumber, SoundDevices.Outputs.Count, "waveOutOpen");
        _source = waveProvider;
    }

    public void Play()
    {
        if (_source == null) throw new InvalidOperationException("Must call Init first");
        if (_playing) return;
        string dir = SoundDevices.OutFolder!, name = SoundDevices.Outputs[SoundDevices.Index(DeviceNumber, SoundDevices.Outputs.Count, "waveOutOpen")];
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        Directory.CreateDirectory(dir);
        string path;
        for (int n = 1; File.Exists(path = Path.Combine(dir, $"{name}-{n}.wav")); n++) { }
        var writer = new WaveFileWriter(path, _source.WaveFormat);
        _stop.Reset();
        _playing = true;
        _thread = new Thread(() => Run(_source, writer)) { IsBackground = true, Name = "WaveOut stand-in" };
        _thread.Start();
    }

    private void Run(IWaveProvider source, WaveFileWriter writer)
    {
        Exception? error = null;
        try
        {
            int buffers = Math.Max(1, NumberOfBuffers);
            int bufMs = (DesiredLatency + buffers - 1) / buffers;
            var buf = new byte[source.WaveFormat.ConvertLatencyToByteSize(bufMs)];
            var clock = Stopwatch.StartNew();
            for (long k = 0; _playing; k++)
            {
                long due = (k - buffers + 1) * bufMs;
                if (due > 0 && _stop.Wait(TimeSpan.FromMilliseconds(Math.Max(0, due - clock.ElapsedMilliseconds)))) break;
                int n = source.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                writer.Write(buf, 0, n);
                writer.Flush();
            }
        }
        catch (Exception e) { error = e; }
        finally { writer.Dispose(); _playing = false; }
        var args = new StoppedEventArgs(error);
        if (_sync == null) PlaybackStopped?.Invoke(this, args);
        else _sync.Post(_ => PlaybackStopped?.Invoke(this, args), null);
    }

    public void Stop()
    {
        _playing = false;
        _stop.Set();
    }

    public void Dispose()
    {
        Stop();
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
    }
}
