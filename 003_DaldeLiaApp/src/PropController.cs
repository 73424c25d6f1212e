using System.Net.Http.Json;
using System.Text.Json;
using DaldeLia.Core.Models;
using DaldeLia.Prop;

namespace DaldeLia.App;

/// <summary>Engine path + inputs for <see cref="PropController"/>.</summary>
public sealed class PropControllerConfig
{
    /// <summary>Root folder of the engine's tools and data.</summary>
    public string DataRoot { get; set; } = "";
    /// <summary>The operator's QTH grid.</summary>
    public string Locator { get; set; } = "";
    /// <summary>The operator's callsign.</summary>
    public string Call { get; set; } = "";
    /// <summary>The engine launcher command.</summary>
    public string EngineLauncher { get; set; } = "";
    /// <summary>Clock source; tests inject this.</summary>
    public Func<DateTime> UtcNow { get; set; } = static () => DateTime.UtcNow;
    /// <summary>Shared HTTP client for the SSN fetches.</summary>
    public HttpClient? SsnHttp { get; set; }
    /// <summary>Path of the geo configuration file.</summary>
    public string? GeoJsonPath { get; set; }
    /// <summary>A fixed QTH time; null = now.</summary>
    public PropTime? FixedTime { get; set; }
    /// <summary>
    /// All run-mode flags below default to false.
    /// </summary>
    public bool Repeat { get; set; }
    public bool HoursOnly { get; set; }
    /// <summary>
    /// Null by default; a supplied delegate gets the QTH time, a flag and a cancellation token, and
    /// must produce a PropResult asynchronously.
    /// </summary>
    public Func<PropTime, bool, CancellationToken, Task<PropResult>>? HourSweepOverride { get; set; }
    public bool HoursAtStart { get; set; }
    public bool Background { get; set; }
    /// <summary>
    /// The callback argument is nullable, so a supplied delegate has to cope with being given no
    /// per-result callback.
    /// </summary>
    public Func<PropTime, Action<PropResult>?, CancellationToken, Task<PropResult>>? MapRunOverride { get; set; }
    /// <summary>The publish tick — default 30 s.</summary>
    public TimeSpan Tick { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>Degrees per step — default 15.</summary>
    public int StepDeg { get; set; } = 15;
}

/// <summary>The operator's hours segment status.</summary>
public sealed record PropHoursStatus(bool Wanted, bool Lp, int Done, bool Running, string Error);
/// <summary>
/// Time and ComputedUtc are nullable, so consumers must handle a status that carries neither.
/// </summary>
public sealed record PropStatus(
    bool HasQth, string Qth, double Lat, double Lon, SsnInfo Ssn,
    PropTime? Time, int Published, bool Running, string Activity, string Error,
    DateTime? ComputedUtc, bool FromCache, int Runs, int EngineJobs);
