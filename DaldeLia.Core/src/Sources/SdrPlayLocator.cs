using Microsoft.Win32;
using System.Runtime.InteropServices;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Sources;

/// <summary>Finding the SDRplay API's sdrplay_api.dll. Apart from
/// <see cref="Load" />, no native call here – only locating the file and reading
/// its file version.</summary>
public static class SdrPlayLocator
{
    /// <summary>Download page of the SDRplay API.</summary>
    public const string DownloadPage = "https://www.sdrplay.com/api/";

    // Registry keys holding the value "Install_Dir".
    private static readonly string[] Keys = new[]
    {
        @"SOFTWARE\SDRplay\Service\API",
        @"SOFTWARE\WOW6432Node\SDRplay\Service\API",
    };

    // LOAD_WITH_ALTERED_SEARCH_PATH (0x8): the dll's own directory is searched for
    // its dependencies instead of the caller's directory.
    private const uint LoadWithAlteredSearchPath = 0x8u;

    /// <summary>
    /// SetLastError is needed so that Marshal.GetLastWin32Error in Load reports this call's error
    /// code.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryExW(string name, IntPtr file, uint flags);

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string file, int mode);

    /// <summary>Known paths, deduplicated, registry first (the Install_Dir
    /// value, the dll lies in its x64 subdirectory), program files directory
    /// second.</summary>
    public static List<string> Candidates()
    {
        var list = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            foreach (string key in Keys)
            {
                try
                {
                    // A missing key gives a null handle, so dir stays null and the key is skipped
                    // without an exception.
                    using var h = Registry.LocalMachine.OpenSubKey(key);
                    // A value that is not a string (another registry type) also becomes null here
                    // and is ignored.
                    string? dir = h?.GetValue("Install_Dir") as string;
                    if (dir != null && dir.Trim().Length > 0)
                        AddUnique(list, DllIn(dir.Trim().Trim('"')));
                }
                catch (Exception ex)
                {
                    ZbLog.Ignored("SdrPlay.Registry", ex); // not found – fine
                }
            }
        }

        // GetFolderPath returns an empty string when the folder is not available, so that
        // candidate is skipped.
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (pf.Length > 0)
            AddUnique(list, DllIn(Path.Combine(pf, "SDRplay", "API")));
        // Elsewhere the shared library named by SDRPLAY_API_LIB, else the one in the program folder.
        if (!OperatingSystem.IsWindows())
            AddUnique(list, Environment.GetEnvironmentVariable("SDRPLAY_API_LIB") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libsdrplay_api.so"));
        return list;
    }

    /// <summary>Install directory or its x64 directory → path of sdrplay_api.dll.</summary>
    public static string DllIn(string installDir)
    {
        // Trailing separators are removed first so the leaf is the last real segment: "…\API\x64\"
        // gives "x64".
        string d = installDir.TrimEnd('\\', '/');
        // Without any separator, LastIndexOfAny returns -1 and the leaf is the whole string.
        string leaf = d[(d.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
        return string.Equals(leaf, "x64", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(d, "sdrplay_api.dll")
            : Path.Combine(d, "x64", "sdrplay_api.dll");
    }

    private static void AddUnique(List<string> l, string p)
    {
        // Case-insensitive, as Windows paths are. The first entry keeps its place, so registry
        // candidates stay ahead.
        if (!l.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) l.Add(p);
    }

    /// <summary>The first candidate that is an existing file, or null.</summary>
    public static string? Find(Func<string, bool>? exists = null)
    {
        // The existence check can be replaced, for example in tests. By default it is File.Exists.
        exists ??= File.Exists;
        foreach (string p in Candidates())
            if (exists(p)) return p;
        return null;
    }

    /// <summary>Both file version components as plain 100 × value (3.15 → 315).</summary>
    public static int? FileVersion100(string path)
    {
        try
        {
            var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // The minor part is capped at 99 so it cannot spill into the major: 3.150 gives 399,
            // not 450. A major part of 0 counts as unknown.
            return fv.FileMajorPart > 0 ? fv.FileMajorPart * 100 + Math.Min(99, fv.FileMinorPart) : null;
        }
        catch (Exception ex)
        {
            ZbLog.Ignored("SdrPlay.FileVersion", ex); // version readout: nothing
            return null;
        }
    }

    /// <summary>First existing candidate that loads with the altered search path.
    /// All candidates are named by the exception if none loads.</summary>
    internal static IntPtr Load(out string path)
    {
        var tried = new List<string>();
        foreach (string p in Candidates())
        {
            tried.Add(p);
            if (!File.Exists(p)) continue;
            // Off Windows the library is opened with dlopen (RTLD_NOW).
            IntPtr h = OperatingSystem.IsWindows() ? LoadLibraryExW(p, IntPtr.Zero, LoadWithAlteredSearchPath) : dlopen(p, 2);
            if (h != IntPtr.Zero)
            {
                path = p;
                return h;
            }
            ZbLog.Info("RSP1", $"sdrplay_api.dll present, but not loadable: {p} (Bad {Marshal.GetLastWin32Error()})");
        }

        // The list also names candidates that did not exist. With no candidates at all, the
        // message is just "Searched: ".
        throw new SdrPlayApiMissingException("Searched: " + string.Join("; ", tried));
    }
}
