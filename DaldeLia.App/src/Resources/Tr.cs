namespace DaldeLia.App.Resources;

/// <summary>Text lookup: the program ships one language, so a key is its own text.</summary>
internal static class Tr
{
    public static string Get(string key) => key;
}
