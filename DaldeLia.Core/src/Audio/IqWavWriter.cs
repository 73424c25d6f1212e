/*
 * Writes a stereo WAV of interleaved I/Q floats, either as 32-bit float or 16-bit PCM, whose
 * header stays valid while the file grows. The constructor lays out RIFF, a 28-byte JUNK
 * placeholder, fmt, LIST/INFO and an empty data chunk, then Patch rewrites the size fields in
 * place. Patch runs at creation, every 4 MiB of samples and on Dispose. Once the data passes the
 * threshold it turns the file into RF64 and reuses the JUNK space as ds64. One lock serializes
 * Write and Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DaldeLia.Core.Audio;

/// <summary>
/// Writes float32 or 16-bit I/Q WAVs with a header that is patched while recording.
/// FileShare.Read keeps the file readable for other programs while it is written.
/// Frames are I (left) + Q (right).
/// 
/// File name and LIST/INFO comment carry the center frequency, because WAV has no native center
/// frequency field. Example: "ZB_14074.0kHz_96000Hz_20260105_1738.wav" with comment
/// "DaldeLia I/Q; Mitte=14074000 Hz; Rate=96000 Hz; links=I, rechts=Q".
/// </summary>
public sealed class IqWavWriter : IDisposable
{
    private readonly object _lock = new();
    /// <summary>
    /// Size limit above which Patch switches to RF64. It defaults to the 32-bit RIFF field maximum
    /// and is settable internally.
    /// </summary>
    internal long Rf64ThresholdBytes { get; set; } = uint.MaxValue;
    private readonly FileStream _fs;
    private readonly BinaryWriter _bw;
    private readonly long _riffSizePos, _dataSizePos, _dataStart;
    private readonly bool _float;
    private long _lastPatch;
    public string Path { get; }
    public double CenterHz { get; }
    public int SampleRate { get; }
    public long Frames { get; private set; }
    public double Seconds => (double)Frames / SampleRate;
    /// <summary>
    /// Example: 96000 float frames take 96000 * 2 * 4 = 768000 bytes after the header.
    /// </summary>
    public long FileBytes => _dataStart + Frames * 2 * (_float ? 4 : 2);

    public IqWavWriter(string path, int sampleRate, double centerHz, bool float32 = false)
    {
        Path = path; SampleRate = sampleRate; CenterHz = centerHz; _float = float32;
        // CreateNew throws if the file already exists instead of overwriting it.
        _fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1 << 16);
        _bw = new BinaryWriter(_fs);
        // Bytes per frame for two channels: 8 for float32, 4 for 16-bit.
        int bits = float32 ? 32 : 16, blockAlign = 2 * bits / 8;

        _bw.Write(Encoding.ASCII.GetBytes("RIFF")); _riffSizePos = _fs.Position; _bw.Write(0);
        _bw.Write(Encoding.ASCII.GetBytes("WAVE"));
        // 28 bytes is exactly a ds64 body: RIFF size, data size and sample count as 64-bit values
        // plus a 32-bit table length. Patch can therefore swap it in without moving the data.
        _bw.Write(Encoding.ASCII.GetBytes("JUNK")); _bw.Write(28); _bw.Write(new byte[28]);
        _bw.Write(Encoding.ASCII.GetBytes("fmt ")); _bw.Write(16);
        _bw.Write((short)(float32 ? 3 /*IEEE float*/ : 1 /*PCM*/)); _bw.Write((short)2);
        _bw.Write(sampleRate); _bw.Write(sampleRate * blockAlign); _bw.Write((short)blockAlign); _bw.Write((short)bits);

        // LIST/INFO: center frequency and rate as comment text.
        string comment = string.Format(CultureInfo.InvariantCulture,
            "DaldeLia I/Q; Mitte={0:0} Hz; Rate={1} Hz; links=I, rechts=Q", centerHz, sampleRate);
        var info = new MemoryStream();
        // Each INFO entry carries its text with a NUL terminator, and the length includes that
        // NUL. An odd length gets a pad byte to keep chunks word-aligned.
        static void W(string id, string text, ref MemoryStream info)
        {
            var data = Encoding.ASCII.GetBytes(text + "\0");
            info.Write(Encoding.ASCII.GetBytes(id)); info.Write(BitConverter.GetBytes(data.Length)); info.Write(data);
            if (data.Length % 2 == 1) info.WriteByte(0);
        }
        W("ICMT", comment, ref info); W("ISFT", "DaldeLia", ref info);
        W("ICRD", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture), ref info);
        // The LIST size counts the sub-chunks plus the four "INFO" bytes.
        _bw.Write(Encoding.ASCII.GetBytes("LIST")); _bw.Write((int)info.Length + 4);
        _bw.Write(Encoding.ASCII.GetBytes("INFO")); _bw.Write(info.ToArray());

        _bw.Write(Encoding.ASCII.GetBytes("data")); _dataSizePos = _fs.Position; _bw.Write(0);
        _dataStart = _fs.Position;
        // Writes a correct header for zero data at once, so the file is a valid WAV before the
        // first sample.
        Patch();
    }

    private byte[] _buf = [];

    public void Write(float[] iq, int count)
    {
        lock (_lock)
        {
            // After Dispose the stream is closed and CanWrite is false, so late writes are
            // silently ignored.
            if (!_fs.CanWrite) return;
            int bytes = count * (_float ? 4 : 2);
            if (_buf.Length < bytes) _buf = new byte[bytes];
            if (_float) Buffer.BlockCopy(iq, 0, _buf, 0, bytes);
            else for (int i = 0; i < count; i++)
            {
                // Scales by 32767, rounds and clamps. For example 1.2 gives 39320, which is stored
                // as 32767.
                short v = (short)Math.Clamp(MathF.Round(iq[i] * 32767f), short.MinValue, short.MaxValue);
                _buf[2 * i] = (byte)v; _buf[2 * i + 1] = (byte)(v >> 8);
            }
            _fs.Write(_buf, 0, bytes);
            Frames += count / 2;
            // Re-patches after more than 4 MiB (1 << 22) since the last patch, so a reader sees
            // sizes at most that far behind.
            if (_fs.Position - _lastPatch > 1 << 22) Patch();
        }
    }

    private void Patch()
    {
        long pos = _fs.Position, dataBytes = pos - _dataStart;
        // RF64 is needed once either the RIFF size (file length minus the 8-byte RIFF header) or
        // the data size exceeds the threshold.
        bool rf64 = pos - 8 > Rf64ThresholdBytes || dataBytes > Rf64ThresholdBytes;
        _fs.Position = 0; _bw.Write(Encoding.ASCII.GetBytes(rf64 ? "RF64" : "RIFF"));
        _fs.Position = _riffSizePos; _bw.Write(rf64 ? uint.MaxValue : checked((uint)(pos - 8)));
        // Offset 12 is just past "RIFF", the size field and "WAVE", where the JUNK/ds64 chunk
        // starts.
        _fs.Position = 12; _bw.Write(Encoding.ASCII.GetBytes(rf64 ? "ds64" : "JUNK")); _bw.Write(28);
        if (rf64) { _bw.Write((ulong)(pos - 8)); _bw.Write((ulong)dataBytes); _bw.Write((ulong)Frames); _bw.Write(0); }
        _fs.Position = _dataSizePos; _bw.Write(rf64 ? uint.MaxValue : checked((uint)dataBytes));
        // Returns to the end of the data so the next Write appends, and flushes so other readers
        // see the patched header.
        _fs.Position = pos; _bw.Flush(); _lastPatch = pos;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (!_fs.CanWrite) return;
            // Disposing the BinaryWriter closes the stream, which makes a second Dispose or a
            // later Write return early.
            Patch(); _bw.Dispose();
        }
    }
}
