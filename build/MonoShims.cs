// APIs newer than Mono 6.8's class library that the code calls, mapped onto what Mono has.
// Compiled into every assembly of the build (internal), so no caller changes.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace System
{
    internal enum GCKind { Any, Ephemeral, FullBlocking, Background }

    internal readonly struct GCMemoryInfo
    {
        public long Index => GC.CollectionCount(0);
        public ReadOnlySpan<TimeSpan> PauseDurations => default;
    }
}

namespace System.Collections.Generic
{
    /// <summary>Compares by reference (Mono's own is internal).</summary>
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object? o) => Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o!);
    }
}

namespace System.Numerics
{
    internal static class BitOperations
    {
        public static int LeadingZeroCount(uint v) { int n = 0; while (n < 32 && (v & 0x80000000u) == 0) { v <<= 1; n++; } return n; }
        public static int Log2(uint v) => 31 - LeadingZeroCount(v | 1);
        public static int PopCount(uint v) { int n = 0; while (v != 0) { v &= v - 1; n++; } return n; }
        public static int PopCount(ulong v) { int n = 0; while (v != 0) { v &= v - 1; n++; } return n; }
        public static int TrailingZeroCount(uint v) { if (v == 0) return 32; int n = 0; while ((v & 1) == 0) { v >>= 1; n++; } return n; }
    }
}

namespace System.Runtime.InteropServices
{
    /// <summary>Symbol lookup in a library loaded by handle (GetProcAddress on Windows, dlsym elsewhere).</summary>
    internal static class NativeLibrary
    {
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr handle, string name);
        [DllImport("libdl.so.2", EntryPoint = "dlsym")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        public static IntPtr GetExport(IntPtr handle, string name)
        {
            IntPtr p = Environment.OSVersion.Platform == PlatformID.Win32NT ? GetProcAddress(handle, name) : dlsym(handle, name);
            if (p == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return p;
        }
    }
}

internal static class MonoShims
{
    extension(char)
    {
        public static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';
        public static bool IsAsciiLetterUpper(char c) => c >= 'A' && c <= 'Z';
        public static bool IsAsciiLetter(char c) => (c | 0x20) >= 'a' && (c | 0x20) <= 'z';
        public static bool IsAsciiLetterOrDigit(char c) => char.IsAsciiLetter(c) || char.IsAsciiDigit(c);
    }

    extension(Encoding)
    {
        public static Encoding Latin1 => Encoding.GetEncoding(28591);
    }

    extension(File)
    {
        public static void Move(string from, string to, bool overwrite)
        {
            if (overwrite && File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }
    }

    extension(OperatingSystem)
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static bool IsLinux() => Environment.OSVersion.Platform == PlatformID.Unix;
    }

    extension(GC)
    {
        public static GCMemoryInfo GetGCMemoryInfo(GCKind kind) => default;
        public static TimeSpan GetTotalPauseDuration() => TimeSpan.Zero;
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        public static int ProcessId => Process.GetCurrentProcess().Id;
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(ThreadPool)
    {
        /// <summary>Mono keeps no count of queued work items.</summary>
        public static long PendingWorkItemCount => 0;
        public static int ThreadCount
        {
            get
            {
                ThreadPool.GetMaxThreads(out int max, out _);
                ThreadPool.GetAvailableThreads(out int free, out _);
                return max - free;
            }
        }
    }

    extension(Array)
    {
        public static void Clear(Array a) => Array.Clear(a, 0, a.Length);
    }

    extension(Enum)
    {
        public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
    }

    extension(CompressionLevel)
    {
        public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
    }

    extension(HttpContent c)
    {
        public Task<byte[]> ReadAsByteArrayAsync(CancellationToken ct) => c.ReadAsByteArrayAsync();
        public Task<Stream> ReadAsStreamAsync(CancellationToken ct) => c.ReadAsStreamAsync();
        public Task<string> ReadAsStringAsync(CancellationToken ct) => c.ReadAsStringAsync();
        public Task CopyToAsync(Stream stream, CancellationToken ct) => c.CopyToAsync(stream);
    }

    extension(HttpClient h)
    {
        public async Task<string> GetStringAsync(string url, CancellationToken ct)
        {
            using var r = await h.GetAsync(url, ct).ConfigureAwait(false);
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }

    extension(System.Net.Sockets.TcpClient c)
    {
        /// <summary>Cancelling closes the socket, which ends the pending connect.</summary>
        public async Task ConnectAsync(string host, int port, CancellationToken ct)
        {
            using (ct.Register(c.Close))
                try { await c.ConnectAsync(host, port).ConfigureAwait(false); }
                catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        }
    }

    extension(HttpRequestException e)
    {
        /// <summary>Mono's exception carries no status: every failure reads as a network error.</summary>
        public HttpStatusCode? StatusCode => null;
    }

    extension(Process p)
    {
        public void Kill(bool entireProcessTree) => p.Kill();
        public async Task WaitForExitAsync(CancellationToken ct = default)
        {
            while (!p.HasExited) await Task.Delay(20, ct).ConfigureAwait(false);
        }
    }

    extension(StringBuilder sb)
    {
        public IEnumerable<ReadOnlyMemory<char>> GetChunks() { yield return sb.ToString().AsMemory(); }
        public StringBuilder Append(IFormatProvider? provider, FormattableString text) => sb.Append(text.ToString(provider));
    }

    extension(ref HashCode hc)
    {
        public void AddBytes(ReadOnlySpan<byte> bytes) { foreach (byte b in bytes) hc.Add(b); }
    }

    extension(System.Numerics.Vector)
    {
        public static T Sum<T>(System.Numerics.Vector<T> v) where T : struct => System.Numerics.Vector.Dot(v, System.Numerics.Vector<T>.One);
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] b) => BitConverter.ToString(b).Replace("-", "");
    }

    extension(System.Security.Cryptography.SHA256)
    {
        public static byte[] HashData(Stream s) { using var h = System.Security.Cryptography.SHA256.Create(); return h.ComputeHash(s); }
    }
#if WINFORMS_SHIMS
    /// <summary>Mono's folder dialog has no title option: the description shows inside the dialog.</summary>
    extension(System.Windows.Forms.FolderBrowserDialog d)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Forms.TextBox, string> Placeholders = new();

    /// <summary>Mono's TextBox has no placeholder: the text is kept with the box.</summary>
    extension(System.Windows.Forms.TextBox tb)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(tb, out var s) ? s : "";
            set { Placeholders.Remove(tb); Placeholders.Add(tb, value ?? ""); }
        }
    }

    private static int _screenDpi;

    /// <summary>The screen's DPI, read once; 96 when it cannot be read.</summary>
    private static int ScreenDpi
    {
        get
        {
            if (_screenDpi > 0) return _screenDpi;
            int d = 96;
            try { using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero); if (g.DpiX >= 48) d = (int)Math.Round(g.DpiX); }
            catch (Exception) { }
            return _screenDpi = d;
        }
    }

    /// <summary>Mono's WinForms has no per-control DPI: the screen's DPI stands for it.</summary>
    extension(System.Windows.Forms.Control c)
    {
        public int DeviceDpi => ScreenDpi;
        public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * ScreenDpi / 96.0);
    }
#endif
}

#if WINFORMS_SHIMS
namespace System.Windows.Forms
{
    /// <summary>The arguments of a DPI change (Mono's WinForms raises none).</summary>
    internal sealed class DpiChangedEventArgs : System.ComponentModel.CancelEventArgs
    {
        public DpiChangedEventArgs(int oldDpi, int newDpi) { DeviceDpiOld = oldDpi; DeviceDpiNew = newDpi; }
        public int DeviceDpiOld { get; }
        public int DeviceDpiNew { get; }
    }
}
#endif
