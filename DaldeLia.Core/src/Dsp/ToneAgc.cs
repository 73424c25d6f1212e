using System;

namespace DaldeLia.Core.Dsp
{
    /// <summary>
    /// Speed presets for the CW audio AGC: scalings of a base with 0.002 s attack,
    /// 0.5 s hang, 0.5 dB/s release (= "Medium").
    /// </summary>
    public static class ToneAgc
    {
        public const string Default = "Medium";

        /// <summary>
        /// Only these exact, case-sensitive names pass Normalize unchanged; any other spelling
        /// becomes Default.
        /// </summary>
        public static readonly string[] Names = { "Fast", "Medium", "Slow" };

        /// <summary>Canonical preset name (German aliases accepted); default otherwise.</summary>
        public static string Normalize(string? name)
        {
            // German aliases map to their English presets; null, empty and unknown names all
            // become Default.
            return name switch
            {
                "Schnell" => "Fast",
                "Langsam" => "Slow",
                "Mittel" => Default,
                _ => Array.IndexOf(Names, name ?? "") >= 0 ? name! : Default,
            };
        }

        /// <summary>(attack seconds, hang seconds, release dB/s) for a preset.</summary>
        public static (double Attack, double Hang, double Release) Params(string? name)
        {
            // The last arm covers Medium, which every unrecognised name also reaches through
            // Normalize.
            return Normalize(name) switch
            {
                "Fast" => (0.001, 0.2, 0.25),
                "Slow" => (0.003, 1.0, 1.0),
                _ => (0.002, 0.5, 0.5),
            };
        }

        /// <summary>Per-sample attack coefficient for attackSec at the given sample rate.</summary>
        public static double AttackCoefficient(double attackSec, double rate) =>
            1.0 - Math.Exp(-1.0 / (attackSec * rate));

        /// <summary>Per-second release rate in dB/s.</summary>
        public static double ReleaseDbPerSec(double releaseSec) =>
            20.0 * Math.Log10(Math.E) / releaseSec;
    }
}
