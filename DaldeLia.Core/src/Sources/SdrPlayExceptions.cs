/*
 * Two IOException subtypes report SDRplay API trouble: an installed version below what is
 * required, and a library that could not be found. The too-old exception keeps the installed and
 * required versions as integers scaled by 100 (308 for 3.08) and formats both through
 * SdrPlayLayout.VersionText for its message.
 */
namespace DaldeLia.Core.Sources;

/// <summary>The installed SDRplay API is older than required.</summary>
public sealed class SdrPlayApiTooOldException : IOException
{
    public int Version100 { get; }
    public int Needed100 { get; }

    public SdrPlayApiTooOldException(int v100)
        : base("SDRplay API " + SdrPlayLayout.VersionText(v100)
            + " is too old. DaldeLia needs 3.08 or newer (checked with 3.15); RSP1B from 3.14.")
    {
        Version100 = v100;
        // The one-argument form always records 308 as the requirement, matching the 3.08 named in
        // its message.
        Needed100 = 308;
    }

    public SdrPlayApiTooOldException(int v100, int needed100, string model)
        : base($"{model} needs SDRplay API {SdrPlayLayout.VersionText(needed100)} or newer, " +
            $"installed is {SdrPlayLayout.VersionText(v100)}.")
    {
        Version100 = v100;
        Needed100 = needed100;
    }
}

/// <summary>The SDRplay API library could not be found.</summary>
public sealed class SdrPlayApiMissingException : IOException
{
    public SdrPlayApiMissingException(string detail)
        : base("SDRplay API not found (sdrplay_api.dll). DaldeLia does not ship it. " + detail)
    {
    }
}
