using System.Globalization;
using System.Text;
using DaldeLia.Core.Decoding;

namespace DaldeLia.Core.Diagnostics;

/// <summary>
/// Throttle diagnostics in the diagnostics log: one line per load-governor step ("DROSSEL"), as
/// <see cref="ThrottleDiag"/> collects them, and every 10 s a summary line ("DROSSEL10S") with the
/// worker's state, completed on the UI thread by <see cref="AppendIo"/>.
/// </summary>
public sealed class ThrottleDiagLogger : IDisposable
{
    private const int PeriodMs = 10_000, PollMs = 250;
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    private readonly Action<string> _append;
    private readonly Func<DecoderWorker?> _worker;
    private readonly string _version;
    private Thread? _thread;
    private volatile bool _stop;

    /// <summary>Queues a callback on the UI thread; false when it could not be queued.</summary>
    public Func<Action, bool>? PostUi { get; set; }
    /// <summary>Adds the UI's own meters to a summary line (runs on the UI thread).</summary>
    public Action<StringBuilder>? AppendIo { get; set; }
    public Func<long>? SourceDropped { get; set; }
    public Func<long>? ToneDropped { get; set; }

    public ThrottleDiagLogger(Action<string> append, Func<DecoderWorker?> worker, string version)
    {
        _append = append; _worker = worker; _version = version;
    }

    public void Start()
    {
        if (_thread != null) return;
        ThrottleDiag.Enabled = true;
        _append($"{Stamp()} DROSSEL start version={_version}");
        _thread = new Thread(Run) { IsBackground = true, Name = "ThrottleDiag" };
        _thread.Start();
    }

    private void Run()
    {
        int next = Environment.TickCount + PeriodMs;
        while (!_stop)
        {
            Thread.Sleep(PollMs);
            try
            {
                while (ThrottleDiag.TryTake(out var e)) _append(EventLine(e));
                if (unchecked(Environment.TickCount - next) < 0) continue;
                next += PeriodMs;
                var sb = Summary();
                // The UI meters are read on the UI thread; without it the line goes out as it is.
                var post = PostUi;
                if (post == null || AppendIo == null || !post(() => Finish(sb))) _append(sb.ToString());
            }
            catch (Exception ex) { ZbLog.Ignored("ThrottleDiag.Run", ex); }
        }
    }

    private void Finish(StringBuilder sb)
    {
        try { AppendIo?.Invoke(sb); } catch (Exception ex) { ZbLog.Ignored("ThrottleDiag.AppendIo", ex); }
        _append(sb.ToString());
    }

    private StringBuilder Summary()
    {
        var sb = new StringBuilder(Stamp()).Append(" DROSSEL10S ");
        var w = _worker();
        if (w == null) sb.Append("worker=-");
        else
        {
            var g = w.Engine.Governor;
            sb.AppendFormat(Ci, "stufe={0} anz={1} grund={2} last5={3:F2} rueck={4:F2}s kan={5}/{6} verw={7}",
                g.Level, g.DisplayLevel, g.ReasonKey, g.Load5, w.BacklogSec, w.Engine.ChannelCountDiag, w.Engine.MaxChannelsDiag, w.Dropped);
        }
        if (SourceDropped != null) sb.AppendFormat(Ci, " src_verw={0}", SourceDropped());
        if (ToneDropped != null) sb.AppendFormat(Ci, " ton_verw={0}", ToneDropped());
        return sb;
    }

    private static string EventLine(in ThrottleEvent e) => string.Format(Ci,
        "{0} DROSSEL {1} stufe={2}>{3} anz={4}>{5} tx={6} fb={7} last={8:F2}/{9:F2}/{10:F2} proc={11:F2} rueck={12:F2}s block={13:F1}/{14:F1}ms sig={15:F1}s neu2s={16} hist2s={17} kan={18}/{19} gc={20}/{21}/{22} tp={23}/{24}",
        // Ticks is a Stopwatch timestamp: the event's wall time is now minus its age.
        DateTime.Now.AddSeconds(-(double)(System.Diagnostics.Stopwatch.GetTimestamp() - e.Ticks) / System.Diagnostics.Stopwatch.Frequency)
            .ToString("yyyy-MM-dd HH:mm:ss.fff", Ci), ThrottleDiag.Text(e.Reason),
        e.OldLevel, e.NewLevel, e.OldDisplay, e.NewDisplay, e.Tx ? 1 : 0, e.Fallback ? 1 : 0, e.Load, e.Inst, e.Load10, e.ProcLoad,
        e.BacklogSec, e.BlockMs, e.BlockMax2sMs, e.SignalSec, e.NewCh2s, e.Hist2s, e.Channels, e.MaxCh, e.Gc0, e.Gc1, e.Gc2, e.TpPending, e.TpThreads);

    private static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", Ci);

    public void Dispose()
    {
        _stop = true;
        ThrottleDiag.Enabled = false;
        _thread?.Join(1000);
    }
}
