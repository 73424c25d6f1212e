namespace DaldeLia.Core.Dsp;

/// <summary>A peak found by the detector.</summary>
public readonly record struct SpectralPeak(double FrequencyHz, double LevelDb, double SnrDb);
