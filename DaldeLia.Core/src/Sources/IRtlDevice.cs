/*
 * Abstracts an RTL device: it is opened with rate, ppm, gain in tenths of a dB and frequency, then
 * streams byte spans to a handler.
 */
namespace DaldeLia.Core.Sources;

public delegate void RtlDataHandler(System.Span<byte> data);

public interface IRtlDevice
{
    (string Name, string GainText) Open(uint inputRate, int ppmInteger, int gainTenthDb, uint hwFreqHz);
    void SetFrequency(uint hwFreqHz);
    int ReadAsync(RtlDataHandler data);
    void Cancel();
    void Close();
}
