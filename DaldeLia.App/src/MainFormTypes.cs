using System.Collections;
using System.Runtime.InteropServices;
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

// Small types of the main window.

/// <summary>Kind of receiver behind the RX slider (gain scale and AGC meaning).</summary>
internal enum RxKind { None, Sound, SdrIq, Rtl, Rsp }

/// <summary>Source choices; the values are the indices of the source combo box (Softrock = 4).</summary>
internal enum SdrSourceChoice { SoundCard = 0, SdrIq = 1, RtlSdr = 2, RspLocal = 3, Softrock = 4 }

/// <summary>Sample-rate entry of the rate combo box.</summary>
internal sealed class RateItem
{
    public RateItem(int rate) => Rate = rate;
    public int Rate { get; }
    public override string ToString() => Rate >= 1000 ? (Rate / 1000.0).ToString("0.###") + " kHz" : Rate + " Hz";
}

/// <summary>Sound-card entry of the device combo box.</summary>
internal sealed class DeviceItem
{
    public DeviceItem(int index, string name) { Index = index; Name = name; }
    public int Index { get; }
    public string Name { get; }
    public override string ToString() => Name;
}

/// <summary>Entry of the spots list: the spot and its formatted line.</summary>
internal sealed class SpotItem
{
    public SpotItem(Spot spot, string text) { Spot = spot; Text = text; }
    public Spot Spot { get; }
    public string Text { get; }
    public override string ToString() => Text;
}

/// <summary>Sorts the decoder table by frequency (row Tag), lowest first.</summary>
internal sealed class RowComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        static double F(object? o) => o is DataGridViewRow { Tag: double hz } ? hz : double.MaxValue;
        return F(x).CompareTo(F(y));
    }
}

/// <summary>Menu item with a number box: typed or stepped values are clamped and reported by Committed.</summary>
internal sealed class NumberItem : ToolStripControlHost
{
    private readonly NumericUpDown _num;

    public NumberItem(string label, double val, double lo, double hi, double step, int dec)
        : base(new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, BackColor = Color.Transparent })
    {
        var panel = (FlowLayoutPanel)Control;
        _num = new NumericUpDown
        {
            Minimum = (decimal)lo, Maximum = (decimal)hi, Increment = (decimal)step, DecimalPlaces = dec, Width = 70,
        };
        _num.Value = (decimal)Math.Max(lo, Math.Min(hi, val));
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 4, 4, 0) });
        panel.Controls.Add(_num);
        _num.ValueChanged += (_, _) => Committed?.Invoke((double)_num.Value);
    }

    public event Action<double>? Committed;

    /// <summary>Shows v (clamped) without reporting it.</summary>
    public void SetValue(double v)
    {
        var d = (decimal)Math.Max((double)_num.Minimum, Math.Min((double)_num.Maximum, v));
        if (_num.Value == d) return;
        var h = Committed; Committed = null;
        _num.Value = d;
        Committed = h;
    }
}

/// <summary>N1MM+ main window: visible or not (Windows only; null where it cannot be told).</summary>
internal static class N1mmWindows
{
    private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

    /// <summary>True when the process has a visible top-level (unowned) window.</summary>
    public static bool? MainVisible(int processId)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            bool visible = false;
            EnumWindows((h, _) =>
            {
                GetWindowThreadProcessId(h, out uint pid);
                if (pid == (uint)processId && GetWindow(h, 4 /* GW_OWNER */) == IntPtr.Zero && IsWindowVisible(h))
                { visible = true; return false; }
                return true;
            }, IntPtr.Zero);
            return visible;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            ZbLog.Ignored("N1mmWindows", ex);
            return null;
        }
    }
}

/// <summary>Monthly update of cty.dat in the profile folder.</summary>
internal static class CtyUpdate
{
    /// <summary>Days after which the profile's cty.dat counts as old.</summary>
    public const int MaxAgeDays = 30;

    /// <summary>Where the update is fetched from: set by DALDELIA_CTY_URL; without it no update runs.</summary>
    public static string? SourceUrl { get; set; } = Environment.GetEnvironmentVariable("DALDELIA_CTY_URL");

    /// <summary>Due when a source is set and dir holds no cty.dat or one older than MaxAgeDays.</summary>
    public static bool Due(string dir, DateTime utcNow)
    {
        if (string.IsNullOrEmpty(SourceUrl)) return false;
        string f = Path.Combine(dir, "cty.dat");
        return !File.Exists(f) || (utcNow - File.GetLastWriteTimeUtc(f)).TotalDays >= MaxAgeDays;
    }
}

/// <summary>Visible text of a committed decoder line and its weak characters.</summary>
internal static class CharQualityText
{
    /// <summary>Characters below this quality are drawn as weak.</summary>
    public const float WeakBelow = 0.5f;

    public static (string text, bool[] quality) Build(string committed, Func<string, float[]> qualityOf)
    {
        string text = MorseTable.Visible(committed);
        bool[] weak = new bool[text.Length];
        int i = 0;
        while (i < committed.Length)
        {
            if (committed[i] == ' ') { i++; continue; }
            int start = i;
            while (i < committed.Length && committed[i] != ' ') i++;
            float[]? q = qualityOf(committed.Substring(start, i - start));
            if (q == null) continue;
            for (int k = 0; k < q.Length; k++)
            {
                if (q[k] >= WeakBelow) continue;
                int v = MorseTable.VisibleIndex(committed, start + k);
                if (v >= 0 && v < weak.Length) weak[v] = true;
            }
        }
        return (text, weak);
    }
}

/// <summary>Friends list (freunde.txt, one call a line, # comments): friends are shown bold.</summary>
internal static class FriendCalls
{
    private static readonly object Gate = new();
    private static HashSet<string> _calls = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>File in use; null until Enable.</summary>
    public static string? Path { get; private set; }

    /// <summary>Creates an empty list file when there is none; true when it was created.</summary>
    public static bool EnsureFile(string path)
    {
        if (File.Exists(path)) return false;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "# Friends: one callsign per line\n");
        return true;
    }

    /// <summary>Uses path from now on and (re)reads it.</summary>
    public static void Enable(string path)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    string c = line.Split('#')[0].Trim();
                    if (c.Length > 0) set.Add(c);
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ZbLog.Ignored("FriendCalls.Enable", ex); }
        lock (Gate) { Path = path; _calls = set; }
    }

    public static bool Contains(string call)
    {
        if (string.IsNullOrEmpty(call)) return false;
        lock (Gate) return _calls.Contains(call);
    }

    /// <summary>Adds or removes call and writes the file; true when it was added.</summary>
    public static bool Toggle(string call)
    {
        string path; bool added;
        lock (Gate)
        {
            path = Path ?? throw new InvalidOperationException("friends list not enabled");
            added = _calls.Add(call);
            if (!added) _calls.Remove(call);
        }
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        if (added) lines.Add(call.ToUpperInvariant());
        else lines.RemoveAll(l => string.Equals(l.Split('#')[0].Trim(), call, StringComparison.OrdinalIgnoreCase));
        File.WriteAllLines(path, lines);
        return added;
    }
}

internal static class CallListFormSize
{
    /// <summary>Lets the call list reach down to the bottom of its screen's working area, so it shows as many rows as fit.</summary>
    public static void AutoSizeHeight(this CallListForm f)
    {
        var work = Screen.FromControl(f).WorkingArea;
        int h = Math.Max(f.MinimumSize.Height, work.Bottom - Math.Max(work.Top, f.Top));
        if (f.Height != h) f.Height = h;
    }
}
