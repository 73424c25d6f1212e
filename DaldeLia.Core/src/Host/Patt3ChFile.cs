using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Host;

/// <summary>
/// RBN <c>patt3ch.lst</c> (+ parser <see cref="Spots.Patt3Ch"/>): the pattern file is kept
/// current on disk from the RBN download and handed to the parser at startup.
/// </summary>
public static class Patt3ChFile
{
    /// <summary>Download source – official RBN data path.</summary>
    public const string Url = "https://data.reversebeacon.net/downloads/patt3ch/patt3ch.lst";

    /// <summary>File name inside the chosen folder.</summary>
    public const string FileName = "Patt3Ch.lst";

    /// <summary>Superseded copy of the file: written before the download replaced it (see <see cref="EnsureAsync"/>).</summary>
    public const string BackupSuffix = ".bak";

    /// <summary>Timeout of the download.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>Default folder: %AppData%\Afreet\Reference.</summary>
    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Afreet", "Reference");

    /// <summary>What <see cref="EnsureAsync"/> did this run — drives the operator note and the diagnostic.</summary>
    public enum Result
    {
        /// <summary>The local file already matches the download.</summary>
        Present,

        /// <summary>Nothing there, downloaded fine, saved.</summary>
        Downloaded,

        /// <summary>The download was unusable or an error occurred — nothing written, no dialog.</summary>
        Failed,

        /// <summary>A different local file was replaced by the download (old bytes kept as backup).</summary>
        Replaced,
    }

    /// <summary>
    /// Startup hook: ensure the file, then hand the parsed file to
    /// <see cref="Spots.Patt3Ch.Current"/> as the pattern source.
    /// </summary>
    public static async Task<Result> StartAsync(string? dir = null, Func<CancellationToken, Task<byte[]?>>? fetch = null, IFiles? files = null)
    {
        // Null arguments fall back to the real disk and DefaultDir, matching EnsureAsync.
        files ??= Disk;
        dir ??= DefaultDir;
        var result = await EnsureAsync(dir, fetch, files).ConfigureAwait(false);
        // Loading runs whatever the result is, so after Failed an existing local file is still
        // used; without a plausible file, Current becomes null.
        Spots.Patt3Ch.Current = LoadPatterns(dir, files);
        return result;
    }

    /// <summary>
    /// Ensure a <b>current</b> file: download it; if a local file is there with the same
    /// bytes, leave it alone (<see cref="Result.Present"/>); if none is there, write it
    /// (<see cref="Result.Downloaded"/>); if a different one is there, replace it, keeping the
    /// old bytes as <see cref="BackupSuffix"/> (<see cref="Result.Replaced"/>).
    /// <b>An implausible download never overwrites what is there</b>: it reports
    /// <see cref="Result.Failed"/>, and the local file stays as it is.
    /// </summary>
    public static async Task<Result> EnsureAsync(string? dir = null, Func<CancellationToken, Task<byte[]?>>? fetch = null, IFiles? files = null)
    {
        files ??= Disk;
        dir ??= DefaultDir;
        // This is declared outside the try so the catch can report whether a local file is still
        // there.
        string? local = null;
        // Any failure here is the same silent event: nothing written, Failed reported.
        // Nothing may escape into the wire-up.
        try
        {
            files.EnsureDir(dir);
            local = files.Find(dir);

            // The token bounds an injected fetch as well. A cancellation throws, and the catch
            // below turns it into Failed.
            using var cts = new CancellationTokenSource(Timeout);
            var data = fetch is not null
                ? await fetch(cts.Token).ConfigureAwait(false)
                : await Download(cts.Token).ConfigureAwait(false);
            // The check runs before any write, so a null, short or HTML body never touches the
            // disk.
            if (!Plausible(data))
            {
                ZbLog.Info("Patt3Ch", $"Download from {Url} unusable ({data?.Length ?? 0} bytes) – {(local is not null ? "local file kept" : "nothing saved")}");
                return Result.Failed;
            }
            // A new file gets the FileName spelling; an existing one keeps its own case spelling.
            if (local is null)
            {
                var target = Path.Combine(dir, FileName);
                files.Write(target, data!, backup: null);
                ZbLog.Info("Patt3Ch", $"{target} created ({data!.Length:N0} bytes from {Url})");
                return Result.Downloaded;
            }
            // The file already there: identical bytes → nothing to do.
            var current = files.Read(local);
            // For example, a 1,000,000-byte local file against a 1,000,001-byte download differs
            // and is replaced; an identical one is left with no write and no backup.
            if (current.AsSpan().SequenceEqual(data!))
                return Result.Present;
            // A different file: the download replaces it, the old bytes move to the backup name.
            files.Write(local, data!, backup: local + BackupSuffix);
            ZbLog.Info("Patt3Ch", $"{local} replaced by the RBN file ({current.Length:N0} → {data!.Length:N0} bytes), old file kept as {Path.GetFileName(local)}{BackupSuffix}");
            return Result.Replaced;
        }
        catch (Exception ex)
        {
            // This catches everything, including timeouts and non-success HTTP status; nothing has
            // been written at that point except possibly the directory.
            ZbLog.Info("Patt3Ch", $"RBN Patt3Ch.lst not loaded ({ex.GetType().Name}: {ex.Message}) – {(local is not null ? "local file still used" : "no pattern check")}");
            return Result.Failed;
        }
    }

    /// <summary>
    /// Loads the file: exactly what exists, parsed (<see cref="Spots.Patt3Ch"/>).
    /// <c>null</c> when there is none or it does not look like a table
    /// (e.g. a proxy's error page under its name) — no pattern check then.
    /// </summary>
    public static Spots.Patt3Ch? LoadPatterns(string dir, IFiles? files = null)
    {
        files ??= Disk;
        // Same contract as EnsureAsync: a broken or vanished file must never escape it.
        try
        {
            // A missing folder yields null here rather than an exception.
            var local = files.Find(dir);
            if (local is null) return null;
            var data = files.Read(local);
            if (!Plausible(data))
            {
                ZbLog.Info("Patt3Ch", $"{local} unusable ({data.Length} bytes) – no pattern check");
                return null;
            }
            // Bytes above 127 decode as '?' under ASCII.
            var pat = Spots.Patt3Ch.Parse(System.Text.Encoding.ASCII.GetString(data));
            ZbLog.Info("Patt3Ch", $"{pat.CommonCount + pat.SeenCount:N0} patterns ({pat.CommonCount:N0} common), {pat.ExcludedCount} excluded prefixes loaded");
            return pat;
        }
        catch (Exception ex)
        {
            ZbLog.Info("Patt3Ch", $"Patt3Ch.lst not readable ({ex.GetType().Name}: {ex.Message}) – no pattern check");
            return null;
        }
    }

    /// <summary>The matching local file (case-insensitive — the RBN spelling may differ in case), <c>null</c> when there is none.</summary>
    public static string? Existing(string dir)
    {
        if (!Directory.Exists(dir)) return null;
        // The first name match the enumeration yields is returned.
        foreach (var path in Directory.EnumerateFiles(dir))
            if (string.Equals(Path.GetFileName(path), FileName, StringComparison.OrdinalIgnoreCase)) return path;
        return null;
    }

    /// <summary>Proxy error pages (HTML under the file name), empty bodies, tiny stubs: not saved, not loaded. Public: the tests drive it.</summary>
    public static bool Plausible(byte[]? d)
    {
        // Anything under 1024 bytes is rejected; for example, a 1023-byte body fails.
        if (d is null || d.Length < 1024) return false;
        int markers = 0;
        for (int i = 0; i < d.Length; i++)
        {
            if (d[i] == (byte)'@') markers++;
            // A single NUL byte rejects the whole buffer at once.
            if (d[i] == 0) return false;   // binary — the file is plain text
        }
        // Besides the marker count, the opening must not look like markup (HTML error page).
        var head = System.Text.Encoding.ASCII.GetString(d, 0, Math.Min(d.Length, 512)).TrimStart();
        // At least 100 '@' bytes are needed. The head covers the first 512 bytes with leading
        // whitespace trimmed, so "  <html" is also rejected.
        return markers >= 100 && !head.StartsWith('<');
    }

    /// <summary>Download; bounded by the client timeout and the token.</summary>
    static async Task<byte[]?> Download(CancellationToken ct)
    {
        // Each call creates and disposes its own client; its 30 s timeout matches the token's.
        using var http = new System.Net.Http.HttpClient { Timeout = Timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DaldeLia");
        using var resp = await http.GetAsync(Url, ct).ConfigureAwait(false);
        // A non-success status throws here and ends as Failed in EnsureAsync.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>File I/O behind the injection — the tests pass an in-memory fake (<see cref="RealFiles"/> is the Disk implementation).</summary>
    public interface IFiles
    {
        /// <summary>Create <paramref name="dir"/> if missing.</summary>
        void EnsureDir(string dir);

        /// <summary>The matching local file (<see cref="Existing"/> contract), <c>null</c> when there is none.</summary>
        string? Find(string dir);

        /// <summary>The whole file as bytes.</summary>
        byte[] Read(string path);

        /// <summary>
        /// Write <paramref name="data"/> to <paramref name="path"/>; when <paramref name="backup"/>
        /// is set, first preserve whatever <paramref name="path"/> holds there as the backup
        /// (overwriting an older backup).
        /// </summary>
        void Write(string path, byte[] data, string? backup);
    }

    /// <summary>
    /// This is reached only through Disk, its one instance.
    /// </summary>
    sealed class RealFiles : IFiles
    {
        public void EnsureDir(string dir) => Directory.CreateDirectory(dir);
        public string? Find(string dir) => Existing(dir);
        public byte[] Read(string path) => File.ReadAllBytes(path);
        public void Write(string path, byte[] data, string? backup)
        {
            // The copy runs before the write so the old bytes survive; it is skipped when nothing
            // exists at path, and it overwrites an older backup.
            if (backup is not null && File.Exists(path)) File.Copy(path, backup, overwrite: true);
            File.WriteAllBytes(path, data);
        }
    }

    /// <summary>The real file system.</summary>
    public static readonly IFiles Disk = new RealFiles();
}
