namespace DaldeLia.App;

/// <summary>The region choice of the call list: a set of continents, ALL = every one.</summary>
internal static class ContinentFilter
{
    public static IEnumerable<string> Continents { get; } = new[] { "EU", "AF", "AS", "NA", "SA", "OC" };

    /// <summary>
    /// ALL selects every continent; a plain click selects only that one; Ctrl+click adds or
    /// removes it (from ALL it leaves only the others; removing the last one gives ALL again).
    /// </summary>
    public static void Apply(HashSet<string> set, string id, bool ctrl)
    {
        if (string.Equals(id, "ALL", StringComparison.OrdinalIgnoreCase))
        {
            set.Clear();
            set.UnionWith(Continents);
            return;
        }
        if (!ctrl)
        {
            set.Clear();
            set.Add(id);
            return;
        }
        if (!set.Remove(id)) set.Add(id);
        if (set.Count == 0) set.UnionWith(Continents);
    }

    public static bool IsAll(HashSet<string> set) => Continents.All(set.Contains);
}
