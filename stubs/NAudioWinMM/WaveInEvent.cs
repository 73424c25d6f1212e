// Stand-in for NAudio.WinMM's WaveInEvent: a capture device of the sound-card stand-in (SoundDevices.cs)
// that plays its WAV file, looped, at real-time pace in blocks of BufferMilliseconds, as 16-bit PCM in the
// format asked for. The file's rate is the device's only rate (another gives MmException WaveBadFormat); a
// mono file feeds both channels of a stereo format, a stereo file is mixed down for a mono one.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveInEvent : IDisposable
{
    private readonly SynchronizationContext? _sync = SynchronizationContext.Current;
    private volatile bool _recording;
    private Thread? _thread;

    public static int DeviceCount => SoundDevices.Inputs.Count;

    public static WaveInCapabilities GetCapabilities(int devNumber)
        => new(SoundDevices.Inputs[SoundDevices.Index(devNumber, DeviceCount, "waveInGetDevCaps")].Name);

    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public int NumberOfBuffers { get; set; } = 3;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_recording) throw new InvalidOperationException("Already recording");
        var devices = SoundDevices.Inputs;
        string file = devices[SoundDevices.Index(DeviceNumber, devices.Count, "waveInOpen")].File;
        var reader = new WaveFileReader(file);
        var fmt = WaveFormat;
        if (reader.WaveFormat.SampleRate != fmt.SampleRate || fmt.BitsPerSample != 16 || fmt.Channels is < 1 or > 2)
        {
            reader.Dispose();
            throw new MmException(MmResult.WaveBadFormat, "waveInOpen");
        }
        _recording = true;
        _thread = new Thread(() => Record(reader, fmt)) { IsBackground = true, Name = "WaveIn stand-in" };
        _thread.Start();
    }

    private void Record(WaveFileReader reader, WaveFormat fmt)
    {
        Exception? error = null;
        try
        {
            var samples = reader.ToSampleProvider();
            int inCh = samples.WaveFormat.Channels, outCh = fmt.Channels;
            int frames = Math.Max(1, fmt.SampleRate * BufferMilliseconds / 1000);
            var inBuf = new float[frames * inCh];
            var clock = Stopwatch.StartNew();
            for (long block = 1; _recording; block++)
            {
                int got = 0;
                while (got < inBuf.Length)
                {
                    int n = samples.Read(inBuf, got, inBuf.Length - got);
                    if (n > 0) { got += n; continue; }
                    if (reader.Position == 0) break;   // an empty file stays silent
                    reader.Position = 0;               // looped
                }
                Array.Clear(inBuf, got, inBuf.Length - got);
                var pcm = new byte[frames * outCh * 2];
                for (int f = 0; f < frames; f++)
                {
                    for (int c = 0; c < outCh; c++)
                    {
                        float v = outCh == inCh ? inBuf[f * inCh + c]
                            : inCh == 1 ? inBuf[f] : (inBuf[f * inCh] + inBuf[f * inCh + 1]) / 2;
                        short s = (short)Math.Max(-32768, Math.Min(32767, Math.Round(v * 32768.0)));
                        pcm[2 * (f * outCh + c)] = (byte)s; pcm[2 * (f * outCh + c) + 1] = (byte)(s >> 8);
                    }
                }
                // A block is there once it has been recorded: block k at k × BufferMilliseconds.
                long due = block * frames * 1000L / fmt.SampleRate;
                while (_recording && clock.ElapsedMilliseconds < due) Thread.Sleep((int)Math.Min(10, due - clock.ElapsedMilliseconds));
                if (!_recording) break;
                DataAvailable?.Invoke(this, new WaveInEventArgs(pcm, pcm.Length));
            }
        }
        catch (Exception e) { error = e; }
        finally { reader.Dispose(); _recording = false; }
        var args = new StoppedEventArgs(error);
        if (_sync == null) RecordingStopped?.Invoke(this, args);
        else _sync.Post(_ => RecordingStopped?.Invoke(this, args), null);
    }

    public void StopRecording() => _recording = false;

    public void Dispose()
    {
        _recording = false;
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
    }
}
