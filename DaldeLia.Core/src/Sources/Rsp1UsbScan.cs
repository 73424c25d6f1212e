using System.Globalization;
using System.Runtime.InteropServices;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Sources;

/// <summary>Recognising a connected RSP1… from USB instance ids alone, without
/// the SDRplay API. No user interaction.</summary>
public static class Rsp1UsbScan
{
    // cfgmgr32: CM_Get_Device_ID_List_SizeW returns the buffer size in CHARACTERS,
    // CM_Get_Device_ID_ListW fills it; CR_BUFFER_SMALL whenever the list grows in
    // between, then the list is queried again.
    private const uint CmGetIdListFilterEnumerator = 0x00000001; // filter the Filter parameter against enumerator instead of service
    private const uint CmGetIdListFilterPresent = 0x00000100; // CM_GETIDLIST_FILTER_PRESENT – only currently present instances
    private const uint CrBufferSmall = 0x0000001A;

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_List_SizeW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID_List_SizeW(out uint len, string filter, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_ListW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID_ListW(string filter, [Out] char[] buffer, uint len, uint flags);

    /// <summary>USB instance id ("USB\VID_1DF7&amp;PID_2500\…"): vendor and
    /// product id as hex directly after vid_/pid_. Not an RSP1 → null. Pure
    /// text function, testable.</summary>
    public static Rsp1Model? Parse(string? instanceId)
    {
        if (string.IsNullOrEmpty(instanceId)) return null;
        // Upper-casing lets "vid_1df7" match. All searches are ordinal, and only the first VID_
        // and PID_ count.
        string up = instanceId.ToUpperInvariant();
        int v = up.IndexOf("VID_", StringComparison.Ordinal);
        int p = up.IndexOf("PID_", StringComparison.Ordinal);
        // Each prefix must be followed by four hex digits: 4 prefix characters + 4 digits = index
        // + 8.
        if (v < 0 || p < 0 || v + 8 > up.Length || p + 8 > up.Length) return null;
        if (!ushort.TryParse(up.AsSpan(v + 4, 4), NumberStyles.HexNumber, null, out ushort vid)) return null;
        if (!ushort.TryParse(up.AsSpan(p + 4, 4), NumberStyles.HexNumber, null, out ushort pid)) return null;
        return Rsp1Models.FromUsbProduct(vid, pid);
    }

    /// <summary>All recognised RSP1…s from a list of instance ids (mixes of
    /// models are possible, PID disambiguates).</summary>
    public static List<Rsp1Model> ParseList(IEnumerable<string> ids)
    {
        var l = new List<Rsp1Model>();
        foreach (string id in ids)
            if (Parse(id) is { } m) l.Add(m);
        return l;
    }

    /// <summary>Human-readable device text – name plus USB id.</summary>
    public static string DeviceText(Rsp1Model m) => m switch
    {
        Rsp1Model.Rsp1B => "RSP1B (USB ID 1DF7:3050)",
        Rsp1Model.Rsp1A => "RSP1A (USB ID 1DF7:3000)",
        _ => $"RSP1 or compatible device (USB ID 1DF7:2500)",
    };

    /// <summary>Currently present USB enumerator instances (cfgmgr32, see class
    /// comment) recognised as RSP1 models. On any error, none.</summary>
    public static List<Rsp1Model> Present()
    {
        // Off Windows cfgmgr32 is never called, and the result is always empty.
        if (!OperatingSystem.IsWindows()) return new();
        try
        {
            return ParseList(PresentUsbIds());
        }
        catch (Exception ex)
        {
            ZbLog.Ignored("Rsp1UsbScan", ex); // scanning is best effort
            return new();
        }
    }

    // All currently present "USB" enumerator instance ids.
    private static IEnumerable<string> PresentUsbIds()
    {
        // At most three attempts. If the list changes every time, the result is empty rather than
        // an endless loop.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // len counts characters, including the terminating nulls. An error or a zero length
            // means no devices.
            if (CM_Get_Device_ID_List_SizeW(out uint len, "USB", CmGetIdListFilterEnumerator | CmGetIdListFilterPresent) != 0 || len == 0) return Array.Empty<string>();
            var buf = new char[len];
            uint r = CM_Get_Device_ID_ListW("USB", buf, len, CmGetIdListFilterEnumerator | CmGetIdListFilterPresent);
            // CR_BUFFER_SMALL means the list grew after the size query.
            if (r == CrBufferSmall) continue; // list grew between both calls – query again
            if (r != 0) return Array.Empty<string>();
            // The buffer is a null-separated list ending in a double null. RemoveEmptyEntries
            // drops the trailing empty pieces.
            return new string(buf).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        return Array.Empty<string>();
    }
}
