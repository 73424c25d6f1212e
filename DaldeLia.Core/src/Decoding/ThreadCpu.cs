using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DaldeLia.Core.Threading;

/// <summary>CPU time used by the calling thread, for the load governor's accounting.</summary>
public static class ThreadCpu
{
    private static bool _failed;

    /// <summary>CPU seconds of the current thread; falls back to the process's CPU time when
    /// the system offers no per-thread clock.</summary>
    public static double NowSec()
    {
        if (!_failed)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    if (GetThreadTimes(GetCurrentThread(), out _, out _, out long kernel, out long user))
                        return (kernel + user) * 1e-7;
                }
                else if (clock_gettime(ClockThreadCpuTime, out var ts) == 0)
                    return ts.Sec + ts.Nsec * 1e-9;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _failed = true;
            }
        }
        return Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds;
    }

    private const int ClockThreadCpuTime = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct TimeSpec
    {
        public long Sec;
        public long Nsec;
    }

    [DllImport("libc", SetLastError = false)]
    private static extern int clock_gettime(int clock, out TimeSpec ts);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("kernel32.dll")]
    private static extern bool GetThreadTimes(IntPtr thread, out long creation, out long exit, out long kernel, out long user);
}
