using System;

namespace DaldeLia.Core.Audio;

/// <summary>Converts native PCM/float into mono float. Channel selection for I/Q files.</summary>
public static class SampleConverter
{
    public static float[] ToMono(Span<byte> data, int bitsPerSample, int channels, bool isFloat,
                                 ChannelSelect select = ChannelSelect.Mix)
    {
        int bytesPerSample = bitsPerSample / 8;
        int frame = bytesPerSample * channels;
        if (frame == 0) throw new ArgumentException("Invalid format.");
        // A trailing partial frame is ignored.
        int frames = data.Length / frame;
        var mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            int o = f * frame;
            if (channels == 1) { mono[f] = ReadSample(data, o, bitsPerSample, isFloat); continue; }
            float l = ReadSample(data, o, bitsPerSample, isFloat);
            float r = ReadSample(data, o + bytesPerSample, bitsPerSample, isFloat);
            // Mix averages the first two channels. Any further channels are never read.
            mono[f] = select switch { ChannelSelect.Left => l, ChannelSelect.Right => r, _ => 0.5f * (l + r) };
        }
        return mono;
    }

    /// <summary>
    /// For 24-bit, shifting left 8 and then arithmetically right 8 sign-extends the value. For
    /// example, bytes 00 00 80 give -8388608, which becomes -1.0.
    /// </summary>
    public static float ReadSample(Span<byte> d, int i, int bits, bool isFloat) => bits switch
    {
        8 => (d[i] - 128) / 128f,
        16 => (short)(d[i] | d[i + 1] << 8) / 32768f,
        24 => ((d[i] | d[i + 1] << 8 | d[i + 2] << 16) << 8 >> 8) / 8388608f,
        32 => isFloat ? BitConverter.ToSingle(d.Slice(i, 4)) : BitConverter.ToInt32(d.Slice(i, 4)) / 2147483648f,
        _ => throw new NotSupportedException($"{bits} bits per sample is not supported.")
    };
}
