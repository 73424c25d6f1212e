/*
 * Swaps settings JSON values and keys between the two sides of fixed pair tables, so the typed
 * AppSettings is only ever bound to or written from a rewritten tree. Deserialize parses the text,
 * runs ToInternal on an object root and then binds; Serialize builds a node tree, runs ToStored
 * and writes it as UTF-8. Apply does the work in both directions: Props values and ToneAgcBySource
 * entries are mapped either way. Window-place renames and the layout-key fix run only in the
 * ToInternal direction. Matching is ordinal and exact, and unmatched text passes through
 * unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DaldeLia.Core.Host;

/// <summary>
/// Übersetzt gespeicherte und interne Einstellungswerte über feste
/// Tabellen; <see cref="Deserialize"/>=<c>ParseStored</c>,
/// <see cref="Serialize"/>=<c>SerializeStored</c>.
/// </summary>
public static class SettingsCompat
{
    /// <summary><c>JsonPropertyName</c>-Name → Übersetzungstabelle.</summary>
    public static readonly IReadOnlyDictionary<string,
        (string Internal, string Stored)[]> Props =
        new Dictionary<string, (string, string)[]>(StringComparer.Ordinal)
        {
            // Only a JSON string that exactly equals one side of a pair is rewritten. Numbers,
            // booleans, null and unknown strings stay as they are.
            ["Source"] = new[] { ("Soundkarte", "Sound card") },
            ["Rsp1Agc"] = new[] { ("Aus", "Off") },
            ["Sensitivity"] = new[]
            {
                ("Niedrig", "Low"), ("Mittel", "Medium"), ("Hoch", "High"),
            },
            ["Palette"] = new[] { ("Grün", "Green"), ("Klassisch",
                "Classic") },
            ["CwDecoder"] = new[] { ("Klassisch", "Classic") },
            ["BandScopeMode"] = new[]
            {
                ("Beides", "Both"), ("Wasserfall", "Waterfall"),
                ("Spektrum", "Spectrum"),
            },
            ["SpectrumAveraging"] = new[]
            {
                ("Aus", "Off"), ("Leicht", "Light"), ("Mittel", "Medium"),
                ("Stark", "Strong"),
            },
            ["WaterfallSpeed"] = new[]
            {
                ("Langsam", "Slow"), ("Schnell", "Fast"),
            },
            ["RigBackend"] = new[] { ("Keine", "None") },
            ["RigctldTimeout"] = new[] { ("automatisch", "automatic"),
                ("Standard", "Default") },
            ["RigctldRetry"] = new[] { ("automatisch", "automatic"),
                ("Standard", "Default") },
            ["RigctldPostWriteDelay"] = new[] { ("automatisch", "automatic"),
                ("Standard", "Default") },
            ["RigctldStopBits"] = new[] { ("Standard", "Default") },
            ["RigctldHandshake"] = new[] { ("Standard", "Default") },
            ["RigctldDtr"] = new[] { ("Standard", "Default") },
            ["RigctldRts"] = new[] { ("Standard", "Default") },
            ["RigSetMode"] = new[] { ("Unverändert", "Unchanged") },
            ["LookupService"] = new[] { ("Aus", "Off"),
                ("QRZ.com, dann HamQTH", "QRZ.com, then HamQTH") },
            ["CwRegion"] = new[]
            {
                ("Keine (hohe Belastung)", "None (high load)"),
            },
        };

    /// <summary>
    /// These pairs map the values inside ToneAgcBySource, while SourceKeys maps its keys.
    /// </summary>
    private static readonly (string Internal, string Stored)[]
        ToneAgcValues =
    {
        ("Schnell", "Fast"), ("Mittel", "Medium"), ("Langsam", "Slow"),
    };

    private static readonly (string Internal, string Stored)[]
        SourceKeys =
    {
        ("Soundkarte", "Sound card"),
    };

    /// <summary>
    /// Used only toward internal: an entry under the second element, such as "Help", is moved to
    /// the first, "Hilfe".
    /// </summary>
    private static readonly (string Internal, string Stored)[]
        WindowPlaceKeys =
    {
        ("Hilfe", "Help"), ("Diagnose", "Diagnostics"),
        ("Ausbreitung", "Propagation"),
        ("AusbreitungStunden", "PropagationHours"),
    };

    /// <summary>
    /// This is a linear search where the first match wins. With toInternal it compares against the
    /// first element and returns the second, so "Mittel" becomes "Medium"; otherwise "Medium"
    /// becomes "Mittel". With no match it returns the same string instance.
    /// </summary>
    private static string Map(string s, (string, string)[] pairs,
        bool toInternal)
    {
        foreach (var (i, st) in pairs)
            if (string.Equals(s, toInternal ? i : st, StringComparison.Ordinal))
                return toInternal ? st : i;
        return s;
    }

    /// <summary>ParseStored-Teil: Übersetzung + Schlüssel-Fix.</summary>
    public static void ToInternal(JsonObject o) => Apply(o, true);

    /// <summary>SerializeStored-Teil: Rückübersetzung.</summary>
    public static void ToStored(JsonObject o) => Apply(o, false);

    private static void Apply(JsonObject o, bool toInternal)
    {
        foreach (var (name, pairs) in Props)
            if (o[name] is JsonValue v && v.TryGetValue<string>(out var s)
                && s is not null)
            {
                var m = Map(s, pairs, toInternal);
                // The property is written only when the value really changed; the ReferenceEquals
                // check cheaply skips the unchanged instance Map returns.
                if (!ReferenceEquals(m, s) && m != s)
                    o[name] = m;
            }
        if (o["ToneAgcBySource"] is JsonObject agc)
        {
            // The keys are copied with ToList because the loop removes and adds entries on the
            // object it walks.
            foreach (var key in agc.Select(c => c.Key).ToList())
            {
                var node = agc[key];
                string? val = node is JsonValue jv
                    && jv.TryGetValue<string>(out var sv) && sv is not null
                    ? Map(sv, ToneAgcValues, toInternal) : null;
                var mk = Map(key, SourceKeys, toInternal);
                if (val is not null)
                {
                    // When an entry is renamed but the target key already holds a non-null node,
                    // the existing entry wins and this one is dropped. When the key is unchanged,
                    // removal frees the slot and the value is written back.
                    agc.Remove(key);
                    if (agc[mk] is null) agc[mk] = val;
                }
                else if (mk != key && agc[mk] is null)
                {
                    // The node is removed before it is reassigned because a JsonNode can have only
                    // one parent.
                    agc.Remove(key);
                    agc[mk] = node;
                }
            }
        }

        // Schlüssel-Fix: „(\d+,-?\d+) free (-?\d+,)" → „... frei ...".
        static string Fix(string cq) => Regex.Replace(cq,
            @"(\d+,-?\d+) free (-?\d+,)", "$1 frei $2");

        // For example, a WindowPlaces entry under "Diagnostics" becomes "Diagnose", but only if
        // "Diagnose" is absent or null; otherwise both stay.
        if (toInternal)
        {
            foreach (var wp in new[] { "WindowPlaces", "WindowFrames" })
                if (o[wp] is JsonObject m)
                    foreach (var (internalKey, storedKey) in WindowPlaceKeys)
                    {
                        var val = m[storedKey];
                        if (val is not null && m[internalKey] is null)
                        {
                            m.Remove(storedKey);
                            m[internalKey] = val;
                        }
                    }
        }

        if (toInternal && o["ScreenLayouts"] is JsonObject sl)
            foreach (var key in sl.Select(c => c.Key).ToList())
            {
                // For example, "1920,1080 free 0,x" becomes "1920,1080 frei 0,x". If the fixed key
                // is already taken, the old key is kept.
                var mk = Fix(key);
                if (mk != key && sl[mk] is null)
                {
                    var node = sl[key];
                    sl.Remove(key);
                    sl[mk] = node;
                }
            }
        // LayoutKey gets the same fix so that it still names a renamed ScreenLayouts entry.
        if (toInternal && o["LayoutKey"] is JsonValue lk
            && lk.TryGetValue<string>(out var ls) && ls is not null
            && Fix(ls) != ls)
            o["LayoutKey"] = Fix(ls);
    }

    /// <summary>ParseStored: JSON-Text → Übersetzung + Schlüssel-Fix
    /// → <see cref="AppSettings"/>. Ein Nicht-Objekt wird direkt
    /// deserialisiert, JSON-<c>null</c> ergibt <c>null</c>.</summary>
    public static AppSettings? Deserialize(string? text)
    {
        // Trailing commas are rejected, so such text fails to parse instead of being bound.
        var root = JsonNode.Parse(text!, null,
            new JsonDocumentOptions { AllowTrailingCommas = false });
        // An array or scalar root is bound straight from the text without translation, and the
        // literal null yields null.
        if (root is not JsonObject o)
            return root is not null
                ? JsonSerializer.Deserialize<AppSettings>(text!,
                    (JsonSerializerOptions?)null)
                : null;
        ToInternal(o);
        return JsonSerializer.Deserialize<AppSettings>(o,
            (JsonSerializerOptions?)null);
    }

    /// <summary>SerializeStored: typisiert → JsonNode → Rückübersetzung
    /// → Buffer.</summary>
    public static byte[] Serialize(AppSettings s, JsonSerializerOptions options)
    {
        // When serialization does not produce an object, the bytes are written directly without
        // ToStored.
        var node = JsonSerializer.SerializeToNode(s, options) as JsonObject;
        if (node is null) return JsonSerializer.SerializeToUtf8Bytes(s, options);
        ToStored(node);
        // The same options are used again, so formatting settings apply to the rewritten tree.
        return JsonSerializer.SerializeToUtf8Bytes(node, options);
    }
}
