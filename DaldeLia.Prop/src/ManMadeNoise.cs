/*
 * Six named kinds of background noise caused by people, in declared order.
 */
namespace DaldeLia.Prop;

/// <summary>Menschgemachter Hintergrund-Lärm.</summary>
public enum ManMadeNoise
{
    City,
    Residential,
    Rural,
    QuietRural,
    Quiet,
    Noisy,
}
