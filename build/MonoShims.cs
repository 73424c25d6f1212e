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

    /// <summary>Mono's WinForms does not scale by DPI: logical units are device units.</summary>
    extension(System.Windows.Forms.Control c)
    {
        public int LogicalToDeviceUnits(int value) => value;
    }
#endif
}
