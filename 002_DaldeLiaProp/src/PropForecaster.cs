namespace DaldeLia.Prop;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Prognose einer Rechenstunde.
/// </summary>
public sealed class PropForecaster
{
    readonly PropOptions opt;
    readonly System.Action<string> log;

    /// <summary>Ersatz für den Engine-Prozess.</summary>
    public Func<string, string, string, bool, CancellationToken, Task>? EngineOverride { get; set; }

    public PropResult? Current { get; private set; }

    public PropForecaster(PropOptions options, System.Action<string>? log = null)
    {
        opt = options;
        this.log = log ?? (_ => { });
    }

    /// <summary>Rechenstunde für eine UTC-Zeit (ab Minute 30 gilt die nächste Stunde; 0 wird 24).</summary>
    public static PropTime TimeFor(DateTime utc, double ssn)
    {
        int h = utc.Hour + (utc.Minute >= 30 ? 1 : 0);
        if (h == 0) h = 24;
        DateTime ámt = utc.AddMinutes(30);
        return new PropTime(ámt.Year, ámt.Month, h, ssn);
    }

    /// <summary>Nächste Rechenstunden-Grenze in UTC (Minute 30 der laufenden oder nächsten Stunde).</summary>
    public static DateTime NextSwitchUtc(DateTime utc)
    {
        DateTime u = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        DateTime sIn = new(u.Year, u.Month, u.Day, u.Hour, 30, 0, DateTimeKind.Utc);
        return u < sIn ? sIn : sIn.AddHours(1);
    }
}
