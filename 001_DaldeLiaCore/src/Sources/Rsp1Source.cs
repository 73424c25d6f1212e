using System;

namespace DaldeLia.Core.Sources;

public interface ISampleSource : System.IDisposable
{
    string Name { get; }

    bool IsComplex { get; }

    double SampleRate { get; }

    double CenterFrequencyHz { get; }

    bool CanTune { get; }

    void Tune(double centerHz);

    event Action<float[], int, float, float> SamplesAvailable;

    event Action<string> StatusChanged;
    event Action<string> Failed;

    void Start();
    void Stop();
}

/// <summary>
/// Kept apart from ISampleSource, so a source can offer this event without every source having to.
/// </summary>
public interface IDiscontinuitySource
{
    event Action<string> Discontinuity;
}

/// <summary>
/// Ok is first, so an unset verdict reads as Ok.
/// </summary>
public enum IqVerdict { Ok, SameSignal, OneChannelSilent, NoSignal }

public enum SdrPlayApiState { Installed, Missing, TooOld }
