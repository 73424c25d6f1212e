/*
 * Declares the per-channel decoder factory delegate and the enums for decoder kind and
 * sensitivity.
 */
using System.Buffers;

namespace DaldeLia.Core.Decoding;

public delegate IChannelDecoder ChannelDecoderFactory(int id, double sampleRate, double frequencyHz, bool wideband);

public enum CwDecoderKind
{
    Viterbi = 0,
    Classic = 1,
}

public enum Sensitivity
{
    Low = 0,
    Medium = 1,
    High = 2,
}
