/*
 * Feature switches: one read from the rig library, one settable split flag.
 */
using DaldeLia.Core.Rig;

namespace DaldeLia.App;

internal static class Features
{
    public static bool ParagonDirect => RigFeatures.ParagonDirect;

    public static bool SplitDx = true;
}
