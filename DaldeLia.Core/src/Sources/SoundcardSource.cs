/*
 * Captures 16-bit audio from a Windows input device through NAudio and delivers it as real-valued
 * mono samples at 48 kHz. Start tries stereo first and falls back to mono, and remembers the
 * channel count that opened. Each buffer is scanned for peak and near-full-scale samples, then
 * reduced to one channel by SampleConverter using the chosen ChannelSelect. GetDevices and
 * FindDefault list devices and pick one.
 */
using NAudio.Wave;
using DaldeLia.Core.Audio;

namespace DaldeLia.Core.Sources;

/// <summary>Soundkarten-Eingang via NAudio (Windows): Stereo/Mono 16 bit → float Mono, 48 kHz.</summary>
public sealed class SoundcardSource : ISampleSource, IDisposable
{
    public const int Rate = 48000;
    private readonly int _device;
    private readonly ChannelSelect _select;
    private WaveInEvent? _waveIn;
    /// <summary>
    /// Channel count that actually opened. OnData passes it to the mono conversion.
    /// </summary>
    private int _channels;

    public SoundcardSource(int deviceIndex, string name, ChannelSelect select)
    {
        _device = deviceIndex;
        _select = select;
        Name = name;
    }

    public string Name { get; }
    public bool IsComplex => false;
    public double SampleRate => Rate;
    public double CenterFrequencyHz => 0;
    public bool CanTune => false;
    public void Tune(double centerHz) { }

    public event Action<float[], int, float, float>? SamplesAvailable;
    public event Action<string>? StatusChanged; // Status-Meldung (Format nach dem Start)
    public event Action<string>? Failed; // Capture mit Fehler beendet (z. B. Gerät entfernt)

    public static List<(int Index, string Name)> GetDevices()
    {
        var l = new List<(int, string)>();
        for (int i = 0; i < WaveInEvent.DeviceCount; i++) { l.Add((i, WaveInEvent.GetCapabilities(i).ProductName)); }
        return l;
    }

    /// <summary>Bevorzugt ein Gerät namens «USB Audio CODEC» (typischer SoftRock-Codec), sonst das erste; -1 ohne Geräte.</summary>
    public static int FindDefault(List<(int Index, string Name)> devices)
    {
        foreach (var d in devices)
        {
            // The first match in list order wins, compared case-insensitively.
            if (d.Name.Contains("USB Audio CODEC", StringComparison.OrdinalIgnoreCase)) { return d.Index; }
        }
        return devices.Count > 0 ? devices[0].Index : -1;
    }

    public void Start()
    {
        Stop();

        // Wave-In bevorzugt mit Stereo versuchen, bei Fehlern auf Mono zurückfallen
        foreach (int ch in new[] { 2, 1 })
        {
            var w = new WaveInEvent
            {
                DeviceNumber = _device,
                WaveFormat = new WaveFormat(Rate, 16, ch),
                BufferMilliseconds = 50,
                NumberOfBuffers = 4,
            };
            w.DataAvailable += OnData;
            // Only a stop with an exception is reported; a plain stop raises nothing.
            w.RecordingStopped += (_, e) => { if (e.Exception != null) { Failed?.Invoke("Audio error: " + e.Exception.Message); } };
            // If stereo fails to start, the exception is caught and mono is tried. A failure on
            // mono is not caught and reaches the caller.
            try
            {
                w.StartRecording();
                _waveIn = w;
                _channels = ch;
                StatusChanged?.Invoke($"{Name}: {Rate} Hz, {(ch == 2 ? "Stereo" : "Mono")}");
                return;
            }
            catch when (ch == 2)
            {
                w.Dispose(); // try mono instead
            }
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        var bytes = e.Buffer.AsSpan(0, e.BytesRecorded);
        int mx = 0, over = 0;
        // Peak and over-count scan every 16-bit sample of all channels, before channel selection.
        for (int i = 0; i + 1 < bytes.Length; i += 2)
        {
            int v = Math.Abs((short)(bytes[i] | (bytes[i + 1] << 8)));
            if (v > mx) { mx = v; }
            if (v >= 32700) { over++; } // fast ganz am Endanschlag (technische Grenze) → Übersteuerung
        }
        var mono = SampleConverter.ToMono(bytes, 16, _channels, false, _select);
        // Divides by the number of 16-bit samples, counting both channels when stereo. Example:
        // 4800 bytes with 24 samples at or above 32700 gives a clip value of 0.01. Max(1, …)
        // avoids division by zero on an empty buffer.
        int frames = Math.Max(1, bytes.Length / 2);
        SamplesAvailable?.Invoke(mono, mono.Length, mx / 32768f, (float)over / frames);
    }

    public void Stop()
    {
        // The field is cleared before stopping, so a second Stop or Dispose returns at once.
        var w = _waveIn;
        _waveIn = null;
        if (w == null) { return; }
        try { w.StopRecording(); }
        catch (Exception e) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("SoundcardSource.Stop", e); }
        w.Dispose();
    }

    public void Dispose() => Stop();
}
