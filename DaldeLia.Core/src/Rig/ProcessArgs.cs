namespace DaldeLia.Core.Rig;

/// <summary>Builds <see cref="System.Diagnostics.ProcessStartInfo.Arguments"/> from single arguments
/// (Mono ignores ArgumentList): each one quoted, so spaces stay inside one argument.</summary>
public static class ProcessArgs
{
    public static string Join(IEnumerable<string> args) =>
        string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
}
