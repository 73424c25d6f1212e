/*
 * Lazily loads the embedded application icon and caches it in a static field. If the resource is
 * missing or fails to load, the error is logged, null is returned, and the load is retried on the
 * next call.
 */
using System;
using System.Drawing;
using System.IO;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

internal static class AppIcon
{
    private static System.Drawing.Icon? _icon;
    public static Icon? Get()
    {
        if (_icon != null) return _icon;
        try
        {
            using Stream? s = typeof(AppIcon).Assembly.GetManifestResourceStream(
                "DaldeLia.App.daldelia.ico");
            if (s != null)
                _icon = new Icon(s);
        }
        catch (Exception ex) { ZbLog.Ignored("AppIcon.Get", ex); }
        return _icon;
    }
}
