namespace DaldeLia.Core.Decoding;

/// <summary>One spectrum line with its noise estimate, published to the display.</summary>
public sealed record SpectrumFrame(float[] Db, float[] NoiseDb, double FirstBinHz, double BinHz, bool Tx, double TimeSec = 0);
