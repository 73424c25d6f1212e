/*
 * Reads a WAV file by walking its RIFF chunks in any order, taking the format from the fmt chunk
 * and the raw bytes from the data chunk. The conversion to one float track is left to
 * SampleConverter.ToMono. WriteMono does the reverse for one channel only, writing a fixed 44-byte
 * header followed by clamped 8- or 16-bit PCM samples.
 */
using System;
using System.IO;

namespace DaldeLia.Core.Audio;

/// <summary>
/// Liest eine WAV-Datei eines beliebigen Formats (8/16/24/32- Bit PCM,
/// 32-Bit Float, beliebig viele Kanäle) ein und liefert eine
/// Mono-Spur (Mix oder ein gewählter Kanal) in <see cref="float"/>- Samples
/// zurück.
/// </summary>
public static class WavFile
{
    /// <summary>Einlesergebnis einer WAV-Datei.</summary>
    public sealed record WavData(int SampleRate, int Channels,
                                 int BitsPerSample, bool IsFloat, float[] Mono);

    public static WavData Read(string path, ChannelSelect select = ChannelSelect.Mix)
    {
        using var br = new BinaryReader(File.OpenRead(path));
        string riff = new string(br.ReadChars(4));             // "RIFF" / "REEF"
        if (riff != "RIFF" && riff != "REEF")
            throw new InvalidDataException("Not a RIFF file.");
        br.ReadInt32();                                          // Puffergröße
        if (new string(br.ReadChars(4)) != "WAVE")
            throw new InvalidDataException("Not a WAVE file.");

        int sampleRate = 0, channels = 0, bits = 0;
        bool isFloat = false;
        byte[] data = null;

        // Runs while a whole 8-byte chunk header still fits; any fewer trailing bytes are ignored.
        while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
        {
            string id = new string(br.ReadChars(4));
            // Read unsigned so sizes above 2 GiB do not turn negative.
            long size = br.ReadUInt32();
            // Odd-sized chunks carry one pad byte, so a 17-byte chunk ends 18 bytes after its
            // header.
            long chunkEnd = br.BaseStream.Position + size + (size & 1); // pad auf gerade Länge
            if (id == "fmt ")
            {
                int fmt = br.ReadUInt16();        // 1 = PCM, 3 = Float, 0xFFFE = Extensible
                channels = br.ReadUInt16();
                sampleRate = br.ReadInt32();
                br.ReadInt32();                   // Byterate
                br.ReadUInt16();                  // Blockalign
                bits = br.ReadUInt16();
                // For the extensible format, the real code is the first 16-bit value of the
                // subformat GUID, read after cbSize, valid bits and channel mask. A shorter chunk
                // keeps 0xFFFE and is rejected below.
                if (fmt == 0xFFFE && size >= 40)  // Extensible: Format-GUID zählt
                {
                    br.ReadUInt16();              // cbSize
                    br.ReadUInt16();              // Gültig-Bits
                    br.ReadInt32();               // Kanal-Maske
                    fmt = br.ReadUInt16();
                }
                isFloat = fmt == 3;
                if (fmt is not (1 or 3))
                    throw new NotSupportedException($"WAV format {fmt} is not supported.");
            }
            else if (id == "data")
            {
                long remain = br.BaseStream.Length - br.BaseStream.Position;
                // A truncated data chunk yields only the bytes actually present.
                data = br.ReadBytes((int)Math.Min(size, remain));
            }
            // A chunk that claims more than the file holds ends the scan, so chunks behind it are
            // never reached.
            if (chunkEnd > br.BaseStream.Length) break;          // Header lügt beim Streaming
            br.BaseStream.Position = chunkEnd;
        }
        // sampleRate stays 0 when no fmt chunk was seen.
        if (data == null || sampleRate == 0)
            throw new InvalidDataException("WAV without fmt/data.");

        return new WavData(sampleRate, channels, bits, isFloat,
            SampleConverter.ToMono(data, bits, channels, isFloat, select));
    }

    /// <summary>
    /// Schreibt Mono-Samples als kanonische PCM-WAV (8 oder 16 Bit).
    /// </summary>
    public static void WriteMono(string path, float[] samples, int sampleRate, int bits = 16)
    {
        if (bits is not (8 or 16)) throw new ArgumentException("8 or 16 bit only.");
        int bytesPer = bits / 8;
        using var bw = new BinaryWriter(File.Create(path));
        bw.Write("RIFF".ToCharArray());
        // The RIFF size counts everything after this field: 4 for WAVE, 24 for the fmt chunk, 8
        // for the data header, plus the samples. For example, 1000 16-bit samples give 2036.
        bw.Write(36 + samples.Length * bytesPer);
        bw.Write("WAVE".ToCharArray());
        bw.Write("fmt ".ToCharArray());
        bw.Write(16);
        bw.Write((short)1);                 // PCM
        bw.Write((short)1);                 // Mono
        bw.Write(sampleRate);
        bw.Write(sampleRate * bytesPer);
        bw.Write((short)bytesPer);
        bw.Write((short)bits);
        bw.Write("data".ToCharArray());
        bw.Write(samples.Length * bytesPer);
        foreach (float f in samples)
        {
            double c = Math.Clamp(f, -1f, 1f);
            // 16-bit maps -1..1 to -32767..32767. 8-bit is unsigned around 128, so -1 gives 1, 0
            // gives 128 and 1 gives 255.
            if (bits == 16) bw.Write((short)Math.Round(c * 32767));
            // 8 Bit: RIFF / offset binary.
            else bw.Write((byte)Math.Clamp(Math.Round(c * 127 + 128), 0, 255));
        }
    }
}

/// <summary>
/// Read passes it to SampleConverter.ToMono unchanged; Mix is the default.
/// </summary>
public enum ChannelSelect
{
    Mix = 0,
    Left = 1,
    Right = 2,
}
