using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldeLia.Core.Audio;

/// <summary>
/// Finds and parses a WAV data chunk (fmt anywhere before it) including LIST/INFO comment.
/// The writer creates the "ZB_{kHz}kHz_{rate}Hz" basis name so the reader is unambiguous
/// without reserving the comment field at writing time. Comment and file name agree anyway.
/// </summary>
public static class IqWavFile
{
    /// <summary>
    /// A comma is accepted as the decimal separator, so "ZB_14074,5kHz_96000Hz" also matches.
    /// </summary>
    private static readonly Regex NameRx = new(@"ZB_(?<khz>\d+(?:[.,]\d+)?)kHz_(?<rate>\d+)Hz", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CommentRx = new(@"(?:Mitte|Middle)=(?<hz>\d+(?:\.\d+)?)\s*Hz", RegexOptions.Compiled);

    /// <summary>"ZB_14074.0kHz_96000Hz_20260105_1738.wav"</summary>
    public static string MakeFileName(double centerHz, int rate, DateTime time) =>
        string.Format(CultureInfo.InvariantCulture, "ZB_{0:0.0}kHz_{1}Hz_{2:yyyyMMdd_HHmm}.wav", centerHz / 1e3, rate, time);

    public static double? CenterFromName(string path)
    {
        var m = NameRx.Match(Path.GetFileName(path));
        // The value is in kHz: "14074.5" gives 14074500 Hz.
        return m.Success ? double.Parse(m.Groups["khz"].Value.Replace(',', '.'), CultureInfo.InvariantCulture) * 1e3 : null;
    }

    /// <param name="DataOffset">Offset of the WAV data in the file (after the fmt/JUNK header).</param>
    /// <param name="DataBytes">Number of bytes in the data chunk (reduced at EOF).</param>
    /// <param name="Comment">LIST/INFO ICMT text (e.g. "DaldeLia I/Q; Mitte=14074000 Hz; Rate=96000 Hz").</param>
    public sealed record Info(int SampleRate, int Channels, int Bits, bool IsFloat, long DataOffset, long DataBytes,
                              string Comment, double? CenterHz)
    {
        /// <summary>
        /// Bytes per frame are Channels * Bits / 8. Stereo 16-bit is 4 bytes, so 4000 data bytes
        /// make 1000 frames.
        /// </summary>
        public long Frames => DataBytes / (Channels * Bits / 8);
        public bool LooksLikeIq => Channels == 2 &&
            (Comment.Contains("I/Q", StringComparison.Ordinal) || CenterHz != null);
    }

    public static Info ReadInfo(string path)
    {
        using var br = new BinaryReader(File.OpenRead(path));
        var riff = Encoding.ASCII.GetString(br.ReadBytes(4));
        if (riff is not ("RIFF" or "REEF" or "RF64")) throw new InvalidDataException("Not a RIFF file.");
        // The RIFF size is not used. The data length comes from the data chunk, clamped to the
        // file length.
        br.ReadInt32();
        if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file.");

        int sampleRate = 0, channels = 0, bits = 0; bool isFloat = false;
        long dataOffset = -1, dataBytes = 0;
        string comment = "";
        long len = br.BaseStream.Length;
        long rf64DataBytes = -1;
        while (br.BaseStream.Position + 8 <= len)
        {
            string id = Encoding.ASCII.GetString(br.ReadBytes(4));
            uint size = br.ReadUInt32();
            long body = br.BaseStream.Position;
            // ds64 body holds the RIFF size and then the data size, each 64-bit. Only the data
            // size is kept.
            if (id == "ds64" && size >= 28) { br.ReadUInt64(); rf64DataBytes = checked((long)br.ReadUInt64()); }
            else if (id == "fmt ")
            {
                int format = br.ReadUInt16(); channels = br.ReadUInt16(); sampleRate = br.ReadInt32();
                br.ReadInt32(); br.ReadUInt16(); bits = br.ReadUInt16();
                // For WAVE_FORMAT_EXTENSIBLE, cbSize, valid bits and channel mask are skipped. The
                // first two bytes of the SubFormat GUID carry the real format tag.
                if (format == 0xFFFE && size >= 40) { br.ReadUInt16(); br.ReadUInt16(); br.ReadInt32(); format = br.ReadUInt16(); }
                isFloat = format == 3;
                // Only integer PCM (1) and IEEE float (3) are accepted.
                if (format is not (1 or 3)) throw new NotSupportedException($"WAV format {format} is not supported.");
            }
            else if (id == "LIST" && size >= 4 && Encoding.ASCII.GetString(br.ReadBytes(4)) == "INFO")
            {
                long end = body + size;
                while (br.BaseStream.Position + 8 <= end)
                {
                    string cid = Encoding.ASCII.GetString(br.ReadBytes(4));
                    int cs = br.ReadInt32();
                    string text = Encoding.ASCII.GetString(br.ReadBytes(cs)).TrimEnd('\0');
                    // INFO subchunks are padded to even length.
                    if (cs % 2 == 1) br.ReadByte();
                    if (cid == "ICMT") comment = text;
                }
            }
            else if (id == "data")
            {
                dataOffset = body;
                // A writer interrupted before finalization leaves a placeholder. RF64/ds64 keeps
                // those 64-bit files readable instead of truncating them to a fake 4 GB boundary.
                long declared = riff == "RF64" && size == uint.MaxValue && rf64DataBytes >= 0 ? rf64DataBytes : size;
                // A size of zero or one past EOF means the rest of the file is data. Example: 1000
                // bytes after the header with size 0 gives 1000.
                dataBytes = declared == 0 || body + declared > len ? len - body : declared;
                break;
            }
            // Chunks are word aligned: an odd size is followed by one pad byte.
            long next = body + size + (size & 1);
            // A chunk running past EOF ends the scan.
            if (next > len) break;
            br.BaseStream.Position = next;
        }
        if (dataOffset < 0 || sampleRate == 0) throw new InvalidDataException("WAV without fmt/data.");

        double? center = null;
        var m = CommentRx.Match(comment);
        if (m.Success) center = double.Parse(m.Groups["hz"].Value, CultureInfo.InvariantCulture);
        // The comment takes precedence. The file name is only a fallback.
        center ??= CenterFromName(path);

        return new Info(sampleRate, channels, bits, isFloat, dataOffset, dataBytes, comment, center);
    }

    /// <summary>Decodes into a caller-owned array (no per-buffer allocation on replay).</summary>
    public static int Convert(byte[] src, int bytes, Info info, float[] dst)
    {
        int bPer = info.Bits / 8;
        // Counts single values, not frames: interleaved I/Q stays interleaved in dst. dst must
        // hold bytes / (Bits/8) entries, and a trailing partial value is ignored.
        int frames = bytes / bPer;
        for (int i = 0; i < frames; i++)
        {
            int o = i * bPer;
            dst[i] = info.Bits switch
            {
                16 => BitConverter.ToInt16(src, o) / 32768f,
                32 => info.IsFloat ? BitConverter.ToSingle(src, o) : BitConverter.ToInt32(src, o) / 2147483648f,
                24 => ((src[o] | src[o + 1] << 8 | src[o + 2] << 16) << 8 >> 8) / 8388608f,
                8 => (src[o] - 128) / 128f,
                _ => 0
            };
        }
        return frames;
    }
}
