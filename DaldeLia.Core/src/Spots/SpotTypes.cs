/*
 * Ranks call quality from Uncertain (0) to Sure (3) and lists glue kinds.
 */
namespace DaldeLia.Core.Spots;

public enum CallQuality
{
    Uncertain = 0,
    Suspect = 1,
    Normal = 2,
    Sure = 3,
}

public enum GlueKind
{
    None = 0,
    StripOnly = 1,
    Both = 2,
}
